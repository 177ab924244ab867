// Stand-in for the outside source database: a SQL Server can't be had here, so this small TDS
// endpoint on 127.0.0.1 answers what System.Data.SqlClient sends for the project's calls
// (pre-login without encryption, login, SQL batches, sp_executesql with parameters) by running the
// SQL on a PostgreSQL database (the source database) through the same SQL translation as the host,
// and sends back column metadata, rows, row counts and errors.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;

namespace Kingdee.BOS.StandIn
{
    public sealed class TdsEndpoint : IDisposable
    {
        /// <summary>The catalogue views and functions that the project queries on a SQL Server, made in the source database.</summary>
        public const string Catalogue = @"
create schema if not exists sqlserver;
create or replace view sqlserver.columns as select upper(table_name::text) as table_name, upper(column_name::text) as column_name, ordinal_position from information_schema.columns where table_schema = current_schema();
create or replace view sqlserver.tables as select upper(table_name::text) as table_name, table_type::text as table_type from information_schema.tables where table_schema = current_schema();
create or replace view sqlserver.views as select upper(table_name::text) as table_name, 'create view ' || upper(table_name::text) || ' as ' || view_definition::text as view_definition from information_schema.views where table_schema = current_schema();
create or replace view sqlserver.key_column_usage as select upper(table_name::text) as table_name, upper(column_name::text) as column_name, upper(constraint_name::text) as constraint_name from information_schema.key_column_usage where table_schema = current_schema();
create or replace view sqlserver.table_constraints as select upper(constraint_name::text) as constraint_name, upper(table_name::text) as table_name, constraint_type::text as constraint_type from information_schema.table_constraints where table_schema = current_schema();
create or replace view sqlserver.objects as select upper(c.relname::text) as name, case c.relkind when 'r' then 'U' else 'V' end as type from pg_class c join pg_namespace n on n.oid = c.relnamespace where n.nspname = current_schema() and c.relkind in ('r', 'v');
create or replace view sqlserver.sysdatabases as select datname::text as name from pg_database where not datistemplate;
create or replace function sqlserver.has_dbaccess(text) returns integer language sql stable as 'select case when has_database_privilege($1, ''CONNECT'') then 1 else 0 end';";

        private readonly TcpListener _listener;
        private readonly string _sourceConnectionString;
        private readonly Thread _thread;
        private volatile bool _stopped;

        public TdsEndpoint(int port, string sourceConnectionString)
        {
            _sourceConnectionString = sourceConnectionString;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _thread = new Thread(Accept) { IsBackground = true, Name = "tds-endpoint" };
            _thread.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Dispose()
        {
            _stopped = true;
            _listener.Stop();
        }

        private void Accept()
        {
            while (!_stopped)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                new Thread(() => Serve(client)) { IsBackground = true, Name = "tds-session" }.Start();
            }
        }

        /// <summary>The source SQL: the host's translation, with the SQL Server catalogue names mapped to the views above.</summary>
        public static string Translate(string sql)
        {
            var literals = new List<string>();
            var text = SqlTranslator.Mask(sql, literals);
            text = Regex.Replace(text, @"\[([^\]]+)\]", "$1");
            text = Regex.Replace(text, @"\bINFORMATION_SCHEMA\s*\.\s*(COLUMNS|TABLES|VIEWS|KEY_COLUMN_USAGE|TABLE_CONSTRAINTS)\b", "sqlserver.$1", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\bSYS\s*\.\s*OBJECTS\b", "sqlserver.objects", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\bsysdatabases\b", "sqlserver.sysdatabases", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\bHAS_DBACCESS\s*\(", "sqlserver.has_dbaccess(", RegexOptions.IgnoreCase);
            return SqlTranslator.Translate(SqlTranslator.Unmask(text, literals));
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                NpgsqlConnection pg = null;
                try
                {
                    while (!_stopped)
                    {
                        var (type, payload) = ReadMessage(stream);
                        if (payload == null) return;
                        switch (type)
                        {
                            // The pre-login reply is built the same way for every client, whatever
                            // options the client's own pre-login message asked for.
                            case 0x12: Send(stream, 0x04, PreLoginResponse()); break;
                            case 0x10:
                                var reply = Login(payload, out pg);
                                Send(stream, 0x04, reply);
                                if (pg == null) return;
                                break;
                            case 0x01: Send(stream, 0x04, Run(pg, Encoding.Unicode.GetString(payload, Headers(payload), payload.Length - Headers(payload)), null, false)); break;
                            case 0x03: Send(stream, 0x04, Rpc(pg, payload)); break;
                            // An attention is acknowledged without cancelling anything, unlike SQL
                            // Server, which stops the running request; requests here are read only
                            // after the previous reply has been sent.
                            case 0x06: { var t = new TokenWriter(); t.Done(0xFD, 0x0020, 0, 0); Send(stream, 0x04, t.ToArray()); break; }
                            // Any request type not listed, including transaction manager requests
                            // that SQL Server serves, gets an error here.
                            default: Send(stream, 0x04, Error("unsupported request type " + type, 0xFD)); break;
                        }
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
                finally { pg?.Dispose(); }
            }
        }

        private static (byte, byte[]) ReadMessage(Stream stream)
        {
            var body = new MemoryStream();
            byte type = 0;
            var header = new byte[8];
            while (true)
            {
                if (!ReadExactly(stream, header, 8)) return (0, null);
                type = header[0];
                int length = (header[2] << 8) | header[3];
                var data = new byte[length - 8];
                if (!ReadExactly(stream, data, data.Length)) return (0, null);
                body.Write(data, 0, data.Length);
                if ((header[1] & 0x01) != 0) return (type, body.ToArray());
            }
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        private static void Send(Stream stream, byte type, byte[] payload)
        {
            // Packets always stay at 4096 bytes, whatever packet size the client's login asked
            // for, and the login reply reports 4096 as both old and new size.
            const int max = 4096 - 8;
            int offset = 0;
            byte packetId = 1;
            do
            {
                int n = Math.Min(max, payload.Length - offset);
                var packet = new byte[n + 8];
                packet[0] = type;
                packet[1] = (byte)(offset + n >= payload.Length ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8); packet[3] = (byte)((n + 8) & 0xFF);
                packet[6] = packetId++;
                Buffer.BlockCopy(payload, offset, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < payload.Length);
            stream.Flush();
        }

        private static byte[] PreLoginResponse()
        {
            // VERSION (6 bytes), ENCRYPTION = not supported, INSTOPT = OK, THREADID (empty), MARS = off.
            var options = new (byte Token, byte[] Data)[]
            {
                (0x00, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }),
                (0x01, new byte[] { 0x02 }),
                (0x02, new byte[] { 0x00 }),
                (0x03, new byte[0]),
                (0x04, new byte[] { 0x00 }),
            };
            var ms = new MemoryStream();
            int offset = options.Length * 5 + 1;
            foreach (var o in options)
            {
                ms.WriteByte(o.Token);
                ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
                ms.WriteByte((byte)(o.Data.Length >> 8)); ms.WriteByte((byte)o.Data.Length);
                offset += o.Data.Length;
            }
            ms.WriteByte(0xFF);
            foreach (var o in options) ms.Write(o.Data, 0, o.Data.Length);
            return ms.ToArray();
        }

        private static string LoginString(byte[] p, int at, bool password = false)
        {
            int offset = BitConverter.ToUInt16(p, at), chars = BitConverter.ToUInt16(p, at + 2);
            var bytes = new byte[chars * 2];
            Buffer.BlockCopy(p, offset, bytes, 0, bytes.Length);
            if (password)
                for (int i = 0; i < bytes.Length; i++) { int b = bytes[i] ^ 0xA5; bytes[i] = (byte)(((b & 0x0F) << 4) | (b >> 4)); }
            return Encoding.Unicode.GetString(bytes);
        }

        /// <summary>LOGIN7: opens the source database with the login's user, password and database; a refusal is a login error.</summary>
        private byte[] Login(byte[] p, out NpgsqlConnection pg)
        {
            var user = LoginString(p, 40);
            var password = LoginString(p, 44, true);
            var database = LoginString(p, 68);
            var builder = new NpgsqlConnectionStringBuilder(_sourceConnectionString) { Username = user, Password = password, Pooling = false };
            if (!string.IsNullOrEmpty(database)) builder.Database = database;
            pg = new NpgsqlConnection(builder.ConnectionString);
            try { pg.Open(); }
            catch (Exception e)
            {
                pg.Dispose(); pg = null;
                var w = new TokenWriter();
                w.Error(18456, 14, "Login failed for user '" + user + "'. " + e.Message);
                w.Done(0xFD, 0x0002, 0, 0);
                return w.ToArray();
            }
            var t = new TokenWriter();
            // The old database in this change is always "master", whatever database the session
            // really started in.
            t.EnvChange(1, builder.Database, "master");
            t.EnvChangeBytes(7, Collation, new byte[0]);
            // The acknowledged TDS and server versions are fixed here; SQL Server answers with the
            // TDS version that the client's login asked for.
            t.LoginAck();
            t.EnvChange(4, "4096", "4096");
            t.Done(0xFD, 0, 0, 0);
            return t.ToArray();
        }

        internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private static int Headers(byte[] payload) { return payload.Length >= 4 ? (int)BitConverter.ToUInt32(payload, 0) : 0; }

        /// <summary>RPC: sp_executesql with its statement, declarations and parameter values.</summary>
        private byte[] Rpc(NpgsqlConnection pg, byte[] payload)
        {
            var r = new TdsReader(payload, Headers(payload));
            int nameLength = r.UShort();
            string proc = nameLength == 0xFFFF ? "#" + r.UShort() : r.Unicode(nameLength);
            r.UShort();
            var values = new List<(string Name, object Value)>();
            while (!r.End)
            {
                var name = r.Unicode(r.Byte());
                // The parameter status flags are skipped, so output parameters never get a
                // RETURNVALUE back, unlike SQL Server.
                r.Byte();
                values.Add((name, r.TypedValue()));
            }
            // Only sp_executesql is served, by name or by procedure id 10; SQL Server runs any
            // stored procedure called over RPC.
            if (proc != "#10" && !string.Equals(proc, "sp_executesql", StringComparison.OrdinalIgnoreCase))
                return Error("only sp_executesql is served, not " + proc, 0xFE);
            var sql = (string)values[0].Value;
            // The second value, the parameter declaration string, is ignored, so parameter types
            // come only from the values sent.
            var parameters = values.Skip(2).ToList();
            return Run(pg, sql, parameters, true);
        }

        private static byte[] Error(string message, byte doneToken)
        {
            var w = new TokenWriter();
            w.Error(50000, 16, message);
            w.Done(doneToken, 0x0002, 0, 0);
            return w.ToArray();
        }

        /// <summary>Runs the SQL and writes its result sets, row counts and errors.</summary>
        private static byte[] Run(NpgsqlConnection pg, string sql, List<(string Name, object Value)> parameters, bool rpc)
        {
            var w = new TokenWriter();
            byte inner = rpc ? (byte)0xFF : (byte)0xFD;
            try
            {
                using (var cmd = new NpgsqlCommand(Translate(sql), pg))
                {
                    if (Environment.GetEnvironmentVariable("INTEGRATION_SQL_LOG") == "1") Console.Error.WriteLine("[SOURCE SQL] " + cmd.CommandText);
                    foreach (var (name, value) in parameters ?? new List<(string, object)>())
                    {
                        var np = new NpgsqlParameter(name.TrimStart('@'), value ?? DBNull.Value);
                        if (value is string) np.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Unknown;
                        cmd.Parameters.Add(np);
                    }
                    using (var reader = cmd.ExecuteReader())
                    {
                        do
                        {
                            // A statement with no result set gets no DONE token of its own, while
                            // SQL Server sends one per statement; only the last DONE carries the
                            // reader's RecordsAffected for the whole batch.
                            if (reader.FieldCount == 0) continue;
                            var columns = reader.GetColumnSchema().Cast<System.Data.Common.DbColumn>().ToList();
                            var rows = new List<object[]>();
                            while (reader.Read())
                            {
                                var values = new object[reader.FieldCount];
                                reader.GetValues(values);
                                rows.Add(values);
                            }
                            w.Result(columns, rows);
                            w.Done(inner, 0x0011, 0xC1, rows.Count);
                        } while (reader.NextResult());
                        int affected = reader.RecordsAffected;
                        if (rpc) { w.ReturnStatus(0); w.Done(0xFE, affected >= 0 ? (ushort)0x0010 : (ushort)0, 0xE0, Math.Max(affected, 0)); }
                        else w.Done(0xFD, affected >= 0 ? (ushort)0x0010 : (ushort)0, 0, Math.Max(affected, 0));
                    }
                }
            }
            catch (PostgresException e)
            {
                w = new TokenWriter();
                // Only an undefined table maps to SQL Server's error 208; every other PostgreSQL
                // error is reported as 50000, where SQL Server would give its own error number.
                w.Error(e.SqlState == "42P01" ? 208 : 50000, 16, e.MessageText);
                w.Done(rpc ? (byte)0xFE : (byte)0xFD, 0x0002, 0, 0);
            }
            return w.ToArray();
        }
    }
}
