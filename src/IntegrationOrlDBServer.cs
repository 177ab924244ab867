/*
 * Runs commands against an Oracle source database through the managed Oracle client. InitDBServer
 * must run first, because it builds the connection string that every other method uses to open a
 * new connection. PrepareCommand opens that connection and binds parameters. ExecuteReader hands
 * the open connection to the returned reader, while ExecuteDataSet and ExecteNonQuery close it
 * before returning. GetColumns lists a table's columns through ExecuteReader, and IsExistsTable is
 * not supported here.
 */
using Kingdee.BOS.App.IntegrationService;
using Kingdee.BOS.Util;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Kingdee.BOS.App.IntegrationService
{
    /// <summary>
    /// 封装Oracle数据库交互操作
    /// </summary>
    internal class IntegrationOrlDBServer : IIntergationDBServer
    {
        /// <summary>
        /// Oracle连接字符串
        /// </summary>
        public string _connectionString;
        /// <summary>
        /// EXCUTE STOREDPROCEDURE
        /// </summary>
        /// <param name="cmd">cmd</param>
        /// <param name="conn">conn</param>
        /// <param name="trans">trans</param>
        /// <param name="cmdType">cmdType</param>
        /// <param name="cmdText">cmdText</param>
        /// <param name="commandParameters">commandParameters</param>
        private static void PrepareCommand(OracleCommand cmd, OracleConnection conn, OracleTransaction trans, CommandType cmdType,
            string cmdText, OracleParameter[] commandParameters)
        {
            // Opens only when not already open; closing stays with the calling method.
            if (conn.State != ConnectionState.Open)
                conn.Open();

            cmd.Connection = conn;
            cmd.CommandText = cmdText;
            cmd.CommandType = cmdType;

            if (trans != null)
                cmd.Transaction = trans;

            // A null array binds nothing.
            if (commandParameters != null)
            {
                foreach (OracleParameter parm in commandParameters)
                    cmd.Parameters.Add(parm);
            }
        }

        public void InitDBServer(DBInitArgs dbInitArgs)
        {
            // Pattern slots: {0} user, {1} password, {2} data source as host:port/instance, e.g.
            // Ip db1, Port 1521, Instance ORCL gives db1:1521/ORCL; DataBaseInstance is not used.
            _connectionString = string.Format(KDConfiguration.Current.OracleConnectionStringPattern, dbInitArgs.UserName, dbInitArgs.Password, string.Format("{0}:{1}/{2}",dbInitArgs.Ip,dbInitArgs.Port,dbInitArgs.Instance));}
        /// <summary>
        ///  测试数据库连接
        /// </summary>
        /// <returns></returns>
        public bool TestConnection()
        {
            // Returns true when the open succeeds; an open failure is rethrown after closing, not
            // turned into false.
            bool canConnect = true;
            OracleConnection conn = new OracleConnection(_connectionString);
            try
            {
                conn.Open();
                canConnect = true;
                conn.Close();
            }
            catch(Exception ex)
            {
                conn.Close();
                throw ex ;
            }
            
            return canConnect;
        }

        /// <summary>
        /// The returned reader owns the connection through CommandBehavior.CloseConnection, so the
        /// caller must dispose it, as GetColumns does with using.
        /// </summary>
        public IDataReader ExecuteReader(CommandType cmdType, string cmdText, params DbParameter[] commandParameters)
        {
            OracleCommand cmd = new OracleCommand();
            OracleConnection conn = new OracleConnection(_connectionString);
            try
            {
                // The as-cast yields parameters only when the array's runtime type is
                // OracleParameter[]; any other array type binds none.
                PrepareCommand(cmd, conn, null, CommandType.Text, cmdText, commandParameters as OracleParameter[]);
                OracleDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                // Detaches the parameter objects from this command so the same instances can be
                // added to another command.
                cmd.Parameters.Clear();
                return reader;
            }
            catch
            {
                // No reader exists yet to close the connection, so it is closed here before
                // rethrowing.
                conn.Close();
                throw;
            }
        }

        public List<string> GetColumns(string tableName)
        {
            List<string> columns = new List<string>();
            // user_tab_columns covers only tables owned by the connected user.
            string sql = "select column_name from user_tab_columns where table_name=:TABLE_NAME";
            // Built as an OracleParameter[] so the cast in ExecuteReader keeps the binding; a null
            // name becomes an empty string, which Oracle treats as NULL, so no row matches.
            OracleParameter[] tableNameParams = new OracleParameter[] { new OracleParameter("TABLE_NAME", tableName ?? string.Empty) };
            using (IDataReader reader = ExecuteReader(CommandType.Text, sql, tableNameParams))
            {
                while (reader.Read())
                {
                    columns.Add(reader[0].ToString());
                }
            }
            // Empty when the table is missing or not owned by this user.
            return columns;
        }

        /// <summary>
        /// Fill runs the command on the open connection; the connection is closed afterwards.
        /// </summary>
        public DataSet ExecuteDataSet(CommandType cmdType, string cmdText, params DbParameter[] commandParameters)
        {
            //创建一个OracleCommand对象，并对其进行预处理
            OracleConnection conn = new OracleConnection(_connectionString);
            OracleCommand cmd = new OracleCommand();
            try
            {
                PrepareCommand(cmd, conn, null, CommandType.Text, cmdText, commandParameters as OracleParameter[]);

                //创建OracleDataAdapter和dataset。
                OracleDataAdapter da = new OracleDataAdapter();
                DataSet ds = new DataSet();
                da.SelectCommand = cmd;
                // Fill adds one DataTable per result set, named Table, Table1 and so on.
                da.Fill(ds);
                return ds;
            }
            finally
            {
                conn.Close();
            }
        }

        public int ExecteNonQuery(CommandType cmdType, string cmdText, params DbParameter[] commandParameters)
        {
            OracleCommand cmd = new OracleCommand();

            // using disposes the connection even when ExecuteNonQuery throws.
            using (OracleConnection conn = new OracleConnection(this._connectionString))
            {
                PrepareCommand(cmd, conn, null, cmdType, cmdText, commandParameters as OracleParameter[]);
                int val = cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                return val;
            }
        }

        public bool IsExistsTable(string tableName)
        {
            // On Oracle, callers get NotSupportedException instead of an answer.
            throw new NotSupportedException();
        }
    }
}
