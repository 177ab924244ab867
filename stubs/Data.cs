// Stand-in for the host platform: the host database's data layer (DBUtils and its parameters,
// transaction and session scopes), running the project's SQL on PostgreSQL through Npgsql after
// the SQL translation of SqlTranslator.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Transactions;
using Kingdee.BOS;
using Kingdee.BOS.StandIn;
using Npgsql;
using NpgsqlTypes;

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
        internal List<(string Column, KDDbType Type, string Source)> SetExpressions { get; } = new List<(string, KDDbType, string)>();
        internal List<(string Column, KDDbType Type, string Source)> WhereExpressions { get; } = new List<(string, KDDbType, string)>();
        public void AddSetExpression(string column, KDDbType type, string sourceColumn) { SetExpressions.Add((column, type, sourceColumn)); }
        public void AddWhereExpression(string column, KDDbType type, string sourceColumn, string signList = "") { WhereExpressions.Add((column, type, sourceColumn)); }
    }

    public static class DBUtils
    {
        public static int Execute(Context ctx, string sql) { return Execute(ctx, sql, new List<SqlParam>()); }
        public static int Execute(Context ctx, string sql, SqlParam param) { return Execute(ctx, sql, new List<SqlParam> { param }); }
        public static int Execute(Context ctx, string sql, List<SqlParam> parameters)
        {
            // The context goes on to HostDatabase.Run, which never reads it. Every call uses the
            // single HostDatabase.ConnectionString, whatever database the context would name.
            return HostDatabase.Run(ctx, cmd => { Prepare(cmd, sql, parameters); return cmd.ExecuteNonQuery(); });
        }

        public static IDataReader ExecuteReader(Context ctx, string sql) { return ExecuteReader(ctx, sql, new List<SqlParam>()); }
        public static IDataReader ExecuteReader(Context ctx, string sql, SqlParam param) { return ExecuteReader(ctx, sql, new List<SqlParam> { param }); }
        public static IDataReader ExecuteReader(Context ctx, string sql, List<SqlParam> parameters)
        {
            return HostDatabase.Run(ctx, cmd => { Prepare(cmd, sql, parameters); return HostDatabase.Buffer(cmd); });
        }

        public static DataSet ExecuteDataSet(Context ctx, string sql) { return ExecuteDataSet(ctx, sql, new List<SqlParam>()); }
        public static DataSet ExecuteDataSet(Context ctx, string sql, SqlParam param) { return ExecuteDataSet(ctx, sql, new List<SqlParam> { param }); }
        public static DataSet ExecuteDataSet(Context ctx, string sql, List<SqlParam> parameters)
        {
            return HostDatabase.Run(ctx, cmd => { Prepare(cmd, sql, parameters); return HostDatabase.Fetch(cmd, null); });
        }

        public static void ExecuteBatch(Context ctx, List<string> sqls, int batchSize)
        {
            // batchSize is ignored: each non-blank statement runs alone through Execute, one round
            // trip per statement, rather than batchSize statements at a time.
            foreach (var sql in sqls.Where(s => !string.IsNullOrWhiteSpace(s))) Execute(ctx, sql);
        }

        /// <summary>Inserts the rows of a DataTable into the table it names, column by column name.</summary>
        public static void BulkInserts(Context ctx, DataTable table)
        {
            if (table.Rows.Count == 0) return;
            var columns = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            BulkInserts(ctx, string.Format("insert into {0} ({1}) values ({2})", table.TableName, string.Join(",", columns), string.Join(",", columns.Select(c => "@" + c))), string.Empty, table);
        }

        /// <summary>Runs the insert statement once per row, its @parameters taken from the columns of that name.</summary>
        public static void BulkInserts(Context ctx, string insertSql, string unused, DataTable table)
        {
            HostDatabase.InTransaction(ctx, () =>
            {
                foreach (DataRow row in table.Rows)
                {
                    var parameters = table.Columns.Cast<DataColumn>().Select(c => new SqlParam("@" + c.ColumnName, TypeOf(c.DataType), row[c])).ToList();
                    Execute(ctx, insertSql, parameters);
                }
            });
        }

        public static int BatchUpdate(Context ctx, BatchSqlParam param)
        {
            int count = 0;
            var sql = string.Format("update {0} set {1} where {2}", param.TableName,
                string.Join(", ", param.SetExpressions.Select(e => e.Column + " = @S_" + e.Source)),
                string.Join(" and ", param.WhereExpressions.Select(e => e.Column + " = @W_" + e.Source)));
            HostDatabase.InTransaction(ctx, () =>
            {
                foreach (DataRow row in param.Data.Rows)
                {
                    var parameters = param.SetExpressions.Select(e => new SqlParam("@S_" + e.Source, e.Type, row[e.Source]))
                        .Concat(param.WhereExpressions.Select(e => new SqlParam("@W_" + e.Source, e.Type, row[e.Source]))).ToList();
                    count += Execute(ctx, sql, parameters);
                }
            });
            return count;
        }

        public static bool IsExistTable(Context ctx, string tableName)
        {
            using (var reader = ExecuteReader(ctx, "select 1 from information_schema.tables where table_schema = current_schema() and lower(table_name) = lower(@NAME)",
                new SqlParam("@NAME", KDDbType.String, tableName)))
            {
                return reader.Read();
            }
        }

        /// <summary>Creates a table named from the prefix and a unique suffix; a surrounding SessionScope drops it at its end.</summary>
        public static string CreateSessionTemplateTable(Context ctx, string prefix, string columns)
        {
            var name = prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Execute(ctx, "create table " + name + " " + columns);
            SessionScope.Current?.Tables.Add(name);
            return name;
        }

        /// <summary>
        /// update t set c = '' where c is null: SQL Server stores 0 in a numeric column c; PostgreSQL refuses '', so
        /// for a numeric column the statement sets 0.
        /// </summary>
        private static string EmptyToZero(NpgsqlCommand cmd, string sql)
        {
            var m = System.Text.RegularExpressions.Regex.Match(sql, @"^\s*update\s+(\w+)\s+set\s+(\w+)\s*=\s*''\s+where\s+\2\s+is\s+null\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) return sql;
            using (var type = new NpgsqlCommand("select data_type from information_schema.columns where table_schema = current_schema() and lower(table_name) = lower(@t) and lower(column_name) = lower(@c)", cmd.Connection, cmd.Transaction))
            {
                type.Parameters.AddWithValue("t", m.Groups[1].Value);
                type.Parameters.AddWithValue("c", m.Groups[2].Value);
                var dataType = type.ExecuteScalar() as string;
                return dataType != null && System.Text.RegularExpressions.Regex.IsMatch(dataType, "int|numeric|double|real")
                    ? string.Format("update {0} set {1} = 0 where {1} is null", m.Groups[1].Value, m.Groups[2].Value) : sql;
            }
        }

        private static KDDbType TypeOf(Type type)
        {
            if (type == typeof(int) || type == typeof(short)) return KDDbType.Int32;
            if (type == typeof(long)) return KDDbType.Int64;
            if (type == typeof(decimal) || type == typeof(double) || type == typeof(float)) return KDDbType.Decimal;
            if (type == typeof(DateTime)) return KDDbType.DateTime;
            return KDDbType.AnsiString;
        }

        private static void Prepare(NpgsqlCommand cmd, string sql, List<SqlParam> parameters)
        {
            cmd.CommandText = SqlTranslator.Translate(EmptyToZero(cmd, sql));
            if (Environment.GetEnvironmentVariable("INTEGRATION_SQL_LOG") == "1") Console.Error.WriteLine("[SQL] " + cmd.CommandText);
            foreach (var p in parameters ?? new List<SqlParam>())
            {
                var name = p.Name.TrimStart('@');
                if (cmd.Parameters.Contains(name)) continue;
                var value = p.Value;
                NpgsqlParameter np;
                switch (p.DbType)
                {
                    case KDDbType.udt_inttable:
                    case KDDbType.Int64Array:
                        np = new NpgsqlParameter(name, NpgsqlDbType.Array | NpgsqlDbType.Bigint) { Value = ((IEnumerable)value).Cast<object>().Select(Convert.ToInt64).ToArray() };
                        break;
                    case KDDbType.udt_varchartable:
                        np = new NpgsqlParameter(name, NpgsqlDbType.Array | NpgsqlDbType.Text) { Value = ((IEnumerable)value).Cast<object>().Select(v => Convert.ToString(v)).ToArray() };
                        break;
                    case KDDbType.Int32:
                    case KDDbType.Int64:
                    case KDDbType.Decimal:
                        // Numbers go as untyped text, so the database converts them to the column's type as SQL Server does.
                        np = new NpgsqlParameter(name, NpgsqlDbType.Unknown) { Value = value == null || value is DBNull ? (object)DBNull.Value : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) };
                        break;
                    case KDDbType.DateTime:
                        np = new NpgsqlParameter(name, NpgsqlDbType.Timestamp) { Value = value == null || value is DBNull ? (object)DBNull.Value : Convert.ToDateTime(value) };
                        break;
                    default:
                        // Strings go untyped too: SQL Server converts a string to the type of the column it meets.
                        np = new NpgsqlParameter(name, NpgsqlDbType.Unknown) { Value = value == null || value is DBNull ? (object)DBNull.Value : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) };
                        break;
                }
                cmd.Parameters.Add(np);
            }
        }
    }

    /// <summary>A database transaction: work inside commits with Complete(), is rolled back without it.</summary>
    public class KDTransactionScope : IDisposable
    {
        private readonly bool _owner;
        private bool _complete;
        public KDTransactionScope(TransactionScopeOption option)
        {
            // Only the outermost scope that does not suppress owns a transaction. RequiresNew
            // inside an open scope joins the open transaction instead of starting its own.
            // Suppress makes no scope, so its work still runs in any enclosing transaction. This
            // differs from System.Transactions.TransactionScope, which starts a new transaction
            // for RequiresNew and runs outside any transaction for Suppress.
            _owner = option != TransactionScopeOption.Suppress && HostDatabase.Ambient.Value == null;
            if (_owner) HostDatabase.Ambient.Value = new HostDatabase.Scope();
        }
        public void Complete() { _complete = true; }
        public void Dispose()
        {
            // A nested scope that is disposed without Complete() has no effect here, so the outer
            // scope can still commit all the work. In a TransactionScope, such an inner scope
            // aborts the whole transaction.
            if (!_owner) return;
            var scope = HostDatabase.Ambient.Value;
            HostDatabase.Ambient.Value = null;
            scope.End(_complete);
        }
    }

    /// <summary>A database session: the session tables made inside it are dropped at its end.</summary>
    public class SessionScope : IDisposable
    {
        private static readonly AsyncLocal<SessionScope> _current = new AsyncLocal<SessionScope>();
        private readonly SessionScope _outer;
        internal readonly List<string> Tables = new List<string>();
        internal static SessionScope Current => _current.Value;
        public SessionScope() { _outer = _current.Value; _current.Value = this; }
        public void Dispose()
        {
            _current.Value = _outer;
            foreach (var table in Tables) HostDatabase.Run(null, cmd => { cmd.CommandText = "drop table if exists " + table; return cmd.ExecuteNonQuery(); });
        }
    }
}

namespace Kingdee.BOS.StandIn
{
    using Kingdee.BOS.App.Data;

    /// <summary>The host database: connections, the ambient transaction, buffered readers with upper-case column names.</summary>
    public static class HostDatabase
    {
        public static string ConnectionString { get; set; }

        internal class Scope
        {
            public NpgsqlConnection Connection;
            public NpgsqlTransaction Transaction;
            public void End(bool commit)
            {
                if (Connection == null) return;
                if (commit) Transaction.Commit(); else Transaction.Rollback();
                Connection.Dispose();
            }
        }

        internal static readonly AsyncLocal<Scope> Ambient = new AsyncLocal<Scope>();

        internal static T Run<T>(Context ctx, Func<NpgsqlCommand, T> work)
        {
            var scope = Ambient.Value;
            if (scope != null)
            {
                if (scope.Connection == null)
                {
                    scope.Connection = new NpgsqlConnection(ConnectionString);
                    scope.Connection.Open();
                    scope.Transaction = scope.Connection.BeginTransaction();
                }
                using (var cmd = new NpgsqlCommand { Connection = scope.Connection, Transaction = scope.Transaction })
                {
                    // A failed statement would abort the whole PostgreSQL transaction; a savepoint keeps it usable, as on SQL Server.
                    using (var sp = new NpgsqlCommand("savepoint s", scope.Connection, scope.Transaction)) sp.ExecuteNonQuery();
                    try
                    {
                        var result = work(cmd);
                        using (var rel = new NpgsqlCommand("release savepoint s", scope.Connection, scope.Transaction)) rel.ExecuteNonQuery();
                        return result;
                    }
                    catch
                    {
                        using (var rb = new NpgsqlCommand("rollback to savepoint s", scope.Connection, scope.Transaction)) rb.ExecuteNonQuery();
                        throw;
                    }
                }
            }
            using (var connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                using (var cmd = new NpgsqlCommand { Connection = connection }) return work(cmd);
            }
        }

        /// <summary>Runs the work in the ambient transaction, or in one of its own.</summary>
        internal static void InTransaction(Context ctx, Action work)
        {
            using (var tx = new KDTransactionScope(TransactionScopeOption.Required)) { work(); tx.Complete(); }
        }

        /// <summary>Reads all result sets into memory, so the connection is free again; column names in upper case.</summary>
        public static IDataReader Buffer(System.Data.Common.DbCommand cmd)
        {
            var schemas = new List<DataTable>();
            return new BufferedReader(Fetch(cmd, schemas), schemas);
        }

        /// <summary>All result sets of the command, column names in upper case, with each set's schema when asked.</summary>
        public static DataSet Fetch(System.Data.Common.DbCommand cmd, List<DataTable> schemas)
        {
            var ds = new DataSet();
            using (var reader = cmd.ExecuteReader())
            {
                do
                {
                    var schema = schemas != null && reader.FieldCount > 0 ? reader.GetSchemaTable() : null;
                    var table = new DataTable();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var name = reader.GetName(i).ToUpperInvariant();
                        var unique = name; int n = 1;
                        while (table.Columns.Contains(unique)) unique = name + (n++);
                        table.Columns.Add(unique, reader.GetFieldType(i));
                    }
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        table.Rows.Add(values);
                    }
                    if (schema != null)
                    {
                        schema = schema.Copy();
                        for (int i = 0; i < schema.Rows.Count; i++)
                        {
                            schema.Rows[i]["ColumnName"] = table.Columns[i].ColumnName;
                            schema.Rows[i]["DataTypeName"] = SqlServerTypeName(schema.Rows[i]["DataTypeName"] as string);
                        }
                    }
                    // A command that returns no columns still leaves one empty table, so Tables[0]
                    // always exists. Filling a DataSet through a DataAdapter adds no table for
                    // such a command.
                    if (reader.FieldCount > 0 || ds.Tables.Count == 0) { ds.Tables.Add(table); schemas?.Add(schema); }
                } while (reader.NextResult());
            }
            return ds;
        }

        /// <summary>The host reports column types by their SQL Server names, as on the database that Context.DatabaseType names.</summary>
        private static string SqlServerTypeName(string name)
        {
            switch (name)
            {
                case "character varying": return "varchar";
                case "character": return "char";
                case "integer": return "int";
                case "numeric": return "decimal";
                case "timestamp without time zone": return "datetime";
                case "boolean": return "bit";
                case "double precision": return "float";
                case "real": return "real";
                default: return name;
            }
        }

        private class BufferedReader : System.Data.Common.DbDataReader
        {
            private readonly DataTableReader _inner;
            private readonly List<DataTable> _schemas;
            private int _index;
            public BufferedReader(DataSet ds, List<DataTable> schemas) { _inner = ds.CreateDataReader(); _schemas = schemas; }
            public override DataTable GetSchemaTable() { return _schemas[_index] ?? _inner.GetSchemaTable(); }
            public override bool NextResult() { var more = _inner.NextResult(); if (more) _index++; return more; }
            public override bool Read() { return _inner.Read(); }
            public override int Depth => 0;
            public override bool IsClosed => _inner.IsClosed;
            /// <summary>
            /// This is always -1, even after an insert or update, whereas a provider's reader
            /// reports the number of rows changed.
            /// </summary>
            public override int RecordsAffected => -1;
            public override int FieldCount => _inner.FieldCount;
            public override bool HasRows => _inner.HasRows;
            public override object this[int ordinal] => _inner[ordinal];
            public override object this[string name] => _inner[name];
            public override bool GetBoolean(int i) => _inner.GetBoolean(i);
            public override byte GetByte(int i) => _inner.GetByte(i);
            public override long GetBytes(int i, long o, byte[] b, int bo, int l) => _inner.GetBytes(i, o, b, bo, l);
            public override char GetChar(int i) => _inner.GetChar(i);
            public override long GetChars(int i, long o, char[] b, int bo, int l) => _inner.GetChars(i, o, b, bo, l);
            public override string GetDataTypeName(int i) => _inner.GetDataTypeName(i);
            public override DateTime GetDateTime(int i) => _inner.GetDateTime(i);
            public override decimal GetDecimal(int i) => _inner.GetDecimal(i);
            public override double GetDouble(int i) => _inner.GetDouble(i);
            public override Type GetFieldType(int i) => _inner.GetFieldType(i);
            public override float GetFloat(int i) => _inner.GetFloat(i);
            public override Guid GetGuid(int i) => _inner.GetGuid(i);
            public override short GetInt16(int i) => _inner.GetInt16(i);
            public override int GetInt32(int i) => _inner.GetInt32(i);
            public override long GetInt64(int i) => _inner.GetInt64(i);
            public override string GetName(int i) => _inner.GetName(i);
            public override int GetOrdinal(string name) => _inner.GetOrdinal(name);
            public override string GetString(int i) => _inner.GetString(i);
            public override object GetValue(int i) => _inner.GetValue(i);
            public override int GetValues(object[] values) => _inner.GetValues(values);
            public override bool IsDBNull(int i) => _inner.IsDBNull(i);
            public override IEnumerator GetEnumerator() => ((IEnumerable)_inner).GetEnumerator();
            public override void Close() { _inner.Close(); }
        }
    }
}
