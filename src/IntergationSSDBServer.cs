/*
 * Runs commands against a SQL Server source database through System.Data.SqlClient. InitDBServer
 * builds the connection string that each other method uses to open a fresh connection, so it has
 * to run first. PrepareCommand opens the connection, sets the command text and type, and binds
 * parameters, which must be SqlParameter instances. ExecuteReader leaves the connection open
 * inside the returned reader, while ExecuteDataSet and ExecteNonQuery close it before returning.
 * GetColumns and IsExistsTable are schema queries built on ExecuteReader, and ExecuteDataSetText
 * is a text-command shortcut over ExecuteDataSet.
 */
using Kingdee.BOS.App.IntegrationService;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Kingdee.BOS.App.IntegrationService
{
    /// <summary>
    /// 封装SQLSERVER数据库交互操作
    /// </summary>
    public class IntergationSSDBServer : IIntergationDBServer       
    {
        /// <summary>
        ///  SQLserver连接字符串
        /// </summary>
        public string _connectionString;
       /// <summary>
        /// 初始化数据库服务
       /// </summary>
       /// <param name="dbInitArgs">数据库服务的配置对象，IP，PORT，USERNAME，PASSWORD等</param>
        public void InitDBServer(DBInitArgs dbInitArgs)
        {
            // Slots: {0} gets host,port, the comma form SQL Server uses for a TCP port (e.g. Ip
            // db1, Port 1433 gives db1,1433), {1} gets DataBaseInstance, {2} the user and {3} the
            // password; Instance is not used.
            _connectionString = string.Format(KDConfiguration.Current.SqlServerConnectionStringPattern,
                string.Format("{0},{1}",dbInitArgs.Ip, dbInitArgs.Port), dbInitArgs.DataBaseInstance, dbInitArgs.UserName, dbInitArgs.Password);
        }

        /// <summary>
        ///  测试数据库连接
        /// </summary>
        /// <returns>连接是否成功</returns>
        public bool TestConnection()
        {
            // Returns true when the open succeeds; an open failure is rethrown after closing, not
            // reported as false.
            bool canConnect = true;
            System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(_connectionString);
            try
            {
                conn.Open();
                canConnect = true;
                conn.Close();
            }
            catch (Exception ex)
            {
                conn.Close();
                throw ex;
            }
            return canConnect;
        }
        ///<summary>
        ///准备执行命令，设置参数，打开连接
        /// </summary>
        /// <param name="cmd">运行SQL的命令</param>
        /// <param name="conn">连接</param>
        /// <param name="trans">启动事务</param>
        /// <param name="cmdType">命令类型</param>
        /// <param name="cmdText">SQL</param>
        /// <param name="cmdParms">参数</param>
        private void PrepareCommand(System.Data.SqlClient.SqlCommand cmd, System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction trans, CommandType cmdType,
            string cmdText, DbParameter[] cmdParms)
        {
            //判断数据库连接状态
            if (conn.State != ConnectionState.Open)
                conn.Open();
            //设置执行命令的类型
            cmd.Connection = conn;
            cmd.CommandText = cmdText;

            // A null transaction leaves the command outside any transaction.
            if (trans != null)
                cmd.Transaction = trans;
            cmd.CommandType = cmdType;
            //设置命令中的参数
            if (cmdParms != null)
            {
                // The connection is already open here, so a failed cast leaves it to the caller's
                // catch, finally or using to close.
                foreach (DbParameter parameter in cmdParms)
                {
                    // Any DbParameter that is not a SqlParameter throws InvalidCastException
                    // before the command runs.
                    System.Data.SqlClient.SqlParameter commandParameter = (System.Data.SqlClient.SqlParameter)parameter;
                    cmd.Parameters.Add(commandParameter);
                }
            }
        }
        /// <summary>
        /// 执行SQL,获取一个datareader，先提交链接状态
        /// </summary>
        /// <param name="cmdType">：命令类型(存储过程, 文本, 等等)</param>
        /// <param name="cmdText">：存储过程名称或者SQL命令语句</param>
        /// <param name="commandParameters">执行命令所需的参数</param>
        /// <returns></returns>
        public IDataReader ExecuteReader(CommandType cmdType, string cmdText, params DbParameter[] commandParameters)
        {
            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(_connectionString);
            try
            {
                // cmdType is passed through, so stored procedures can be run by name.
                PrepareCommand(cmd, conn, null, cmdType, cmdText, commandParameters);
                //创建datareader
                System.Data.SqlClient.SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                // A SqlParameter can sit in only one command's collection, so clearing lets the
                // caller reuse the same parameter objects.
                cmd.Parameters.Clear();
                // Disposing the reader closes the connection through CloseConnection, so callers
                // must dispose it, as GetColumns and IsExistsTable do with using.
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
        /// <summary>
        /// 获取指定表的所有字段
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <returns></returns>
        public List<string> GetColumns(string tableName)
        {
            List<string> columns = new List<string>();
            // Matches on table name alone, so same-named tables in different schemas all add their
            // columns, possibly repeating names.
            string sql = "select COLUMN_NAME from [INFORMATION_SCHEMA].[COLUMNS] where TABLE_NAME = @TABLE_NAME";
            DbParameter tableNameParam = new System.Data.SqlClient.SqlParameter("@TABLE_NAME", tableName);
            using (IDataReader reader = ExecuteReader(CommandType.Text, sql, tableNameParam))
            {
                while (reader.Read())
                {
                    columns.Add(reader[0].ToString());
                }
            }
            // Empty when no table of that name is visible to the login.
            return columns;
        }
        /// <summary>
        /// 执行命令，返回一个数据集
        /// </summary>
        /// <param name="cmdType">：命令类型(存储过程, 文本, 等等)</param>
        /// <param name="cmdText">：存储过程名称或者SQL命令语句</param>
        /// <param name="commandParameters">：执行命令所需的参数</param>
        /// <returns></returns>
        public DataSet ExecuteDataSet(CommandType cmdType, string cmdText, params DbParameter[] commandParameters)
        {
            //创建一个SqlCommand对象并且在try/catch/finally结构中执行,
            //使用try/finally结构是为了确保没有异常的情况下关闭连接

            //创建一个SqlCommand对象，设置预参数，打开连接

            System.Data.SqlClient.SqlConnection conn = new
            System.Data.SqlClient.SqlConnection(_connectionString);
            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            try
            {
                PrepareCommand(cmd, conn, null, cmdType, cmdText, commandParameters);
                //创建dataapter和dataset
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter();
                DataSet ds = new DataSet();

                da.SelectCommand = cmd;
                // Fill finds the connection already open and leaves it open, which is why the
                // finally block closes it.
                da.Fill(ds);
                return ds;
            }
            finally
            {
                // Also runs when PrepareCommand or Fill throws, so the connection is released on
                // every path.
                conn.Close();
            }
        }
        /// <summary>
        /// 获取DataSet类型的返回值(ExecuteDataSet的定义不标准需要调整)
        /// </summary>
        /// <param name="cmdText">cmd文本</param>
        /// <param name="commandParameters">参数</param>
        /// <returns></returns>
        public DataSet ExecuteDataSetText(string cmdText, params DbParameter[] commandParameters)
        {
            // Fixes the command type to Text; otherwise the same as ExecuteDataSet.
            return ExecuteDataSet(CommandType.Text, cmdText, commandParameters);   
        }

        /// <summary>
        /// 执行非查询
        /// </summary>
        /// <param name="cmdType"></param>
        /// <param name="cmdText"></param>
        /// <param name="commandParameters"></param>
        /// <returns></returns>
        public int ExecteNonQuery(CommandType cmdType, string cmdText, params DbParameter[] commandParameters)
        {
            //创建SqlCommand对象
            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();

            // using disposes the connection even when ExecuteNonQuery throws.
            using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(this._connectionString))
            {
                PrepareCommand(cmd, conn, null, cmdType, cmdText, commandParameters);
                // Rows affected by INSERT, UPDATE or DELETE; -1 for other statements.
                int val = cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                return val;
            }
        }

        public bool IsExistsTable(string tableName)
        {
            // SYS.OBJECTS holds every kind of object; type 'U' keeps the user tables.
            string sql = "SELECT 1 FROM SYS.OBJECTS WHERE NAME = UPPER(@TABLE_NAME) AND TYPE = 'U'";
            // A null name becomes an empty string and matches no object.
            DbParameter tableNameParam = new System.Data.SqlClient.SqlParameter("@TABLE_NAME", tableName ?? string.Empty);
            using (IDataReader reader = ExecuteReader(CommandType.Text, sql, tableNameParam))
            {
                // Any row means a user table of that name exists; using disposes the reader either
                // way, which also closes the connection.
                if (reader.Read())
                {
                    return true;
                }
            }
            // Reached when no row came back.
            return false;
        }
    }
}
