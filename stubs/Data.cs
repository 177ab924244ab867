// Stand-in for the host platform: the host database's data layer (DBUtils and its parameters,
// transaction and session scopes).
using System;
using System.Collections.Generic;
using System.Data;
using System.Transactions;
using Kingdee.BOS;

namespace Kingdee.BOS.App.Data
{
    public enum KDDbType { AnsiString, String, Int32, Int64, DateTime, Decimal, Int64Array, udt_inttable, udt_varchartable }

    public class SqlParam
    {
        public SqlParam(string name, KDDbType dbType, object value) { Name = name; DbType = dbType; Value = value; }
        public string Name { get; }
        public KDDbType DbType { get; }
        public object Value { get; }
    }

    /// <summary>An update of one table from the rows of a DataTable: set columns, matched by where columns.</summary>
    public class BatchSqlParam
    {
        public BatchSqlParam(string tableName, DataTable data, string definedSignList = "") { TableName = tableName; Data = data; }
        public string TableName { get; }
        public DataTable Data { get; }
        public List<(string Column, KDDbType Type, string Source)> SetExpressions { get; } = new List<(string, KDDbType, string)>();
        public List<(string Column, KDDbType Type, string Source)> WhereExpressions { get; } = new List<(string, KDDbType, string)>();
        public void AddSetExpression(string column, KDDbType type, string sourceColumn) { SetExpressions.Add((column, type, sourceColumn)); }
        public void AddWhereExpression(string column, KDDbType type, string sourceColumn, string signList = "") { WhereExpressions.Add((column, type, sourceColumn)); }
    }

    public static class DBUtils
    {
        public static int Execute(Context ctx, string sql) { return Execute(ctx, sql, new List<SqlParam>()); }
        public static int Execute(Context ctx, string sql, SqlParam param) { return Execute(ctx, sql, new List<SqlParam> { param }); }
        public static int Execute(Context ctx, string sql, List<SqlParam> parameters) { throw new NotSupportedException("host database: not yet stood in"); }
        public static IDataReader ExecuteReader(Context ctx, string sql) { return ExecuteReader(ctx, sql, new List<SqlParam>()); }
        public static IDataReader ExecuteReader(Context ctx, string sql, SqlParam param) { return ExecuteReader(ctx, sql, new List<SqlParam> { param }); }
        public static IDataReader ExecuteReader(Context ctx, string sql, List<SqlParam> parameters) { throw new NotSupportedException("host database: not yet stood in"); }
        public static DataSet ExecuteDataSet(Context ctx, string sql) { return ExecuteDataSet(ctx, sql, new List<SqlParam>()); }
        public static DataSet ExecuteDataSet(Context ctx, string sql, SqlParam param) { return ExecuteDataSet(ctx, sql, new List<SqlParam> { param }); }
        public static DataSet ExecuteDataSet(Context ctx, string sql, List<SqlParam> parameters) { throw new NotSupportedException("host database: not yet stood in"); }
        public static void ExecuteBatch(Context ctx, List<string> sqls, int batchSize) { throw new NotSupportedException("host database: not yet stood in"); }
        public static void BulkInserts(Context ctx, DataTable table) { throw new NotSupportedException("host database: not yet stood in"); }
        public static void BulkInserts(Context ctx, string insertSql, string unused, DataTable table) { throw new NotSupportedException("host database: not yet stood in"); }
        public static int BatchUpdate(Context ctx, BatchSqlParam param) { throw new NotSupportedException("host database: not yet stood in"); }
        public static bool IsExistTable(Context ctx, string tableName) { throw new NotSupportedException("host database: not yet stood in"); }
        public static string CreateSessionTemplateTable(Context ctx, string prefix, string columns) { throw new NotSupportedException("host database: not yet stood in"); }
    }

    /// <summary>A database transaction: work inside commits with Complete(), is rolled back without it.</summary>
    public class KDTransactionScope : IDisposable
    {
        public KDTransactionScope(TransactionScopeOption option) { }
        public void Complete() { }
        public void Dispose() { }
    }

    /// <summary>A database session: session tables live until it ends.</summary>
    public class SessionScope : IDisposable
    {
        public void Dispose() { }
    }
}
