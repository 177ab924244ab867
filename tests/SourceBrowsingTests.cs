/*
 * Tests share one host fixture, but each starts from the same source table and view, rebuilt in
 * the constructor. Through the service they check connection tests, metadata and data reads,
 * writes and view creation. They then drive the server object directly for parameterized queries,
 * session release and table checks.
 */
using System;
using System.Data;
using System.Linq;
using Kingdee.BOS.App.IntegrationService;
using Kingdee.BOS.StandIn;
using Xunit;

namespace IntegrationService.Tests
{
    /// <summary>The source-database calls, through the real SQL Server client and the TDS endpoint.</summary>
    public class SourceBrowsingTests : IClassFixture<StandInFixture>
    {
        private readonly StandInFixture _host;
        private readonly Kingdee.BOS.App.IntegrationService.IntegrationService _service = new Kingdee.BOS.App.IntegrationService.IntegrationService();
        /// <summary>
        /// Runs before every test. The delete and insert restore the rows that the browsing test's
        /// update renames, and the server test relies on this when it expects B.
        /// </summary>
        public SourceBrowsingTests(StandInFixture host)
        {
            _host = host;
            Scenario.Source("create table if not exists SRC_ITEM (FID int primary key, FNUMBER varchar(20) unique, FQTY numeric(18,2), FDATE timestamp, FOK boolean);" +
                            "delete from SRC_ITEM; insert into SRC_ITEM values (1,'A',1.5,'2026-01-02 03:04:05',true),(2,'B',null,null,false);" +
                            "create or replace view V_ITEM as select FID, FNUMBER from SRC_ITEM");
        }

        [Fact]
        public void TestConnectionAcceptsTheStoredPasswordAndThrowsForAWrongOneOrPort()
        {
            Assert.True(_service.TestConnection(_host.Ctx, Browse.Connection(_host, Scenario.Connection(_host))));
            Assert.Contains("Login failed", Assert.ThrowsAny<Exception>(() => _service.TestConnection(_host.Ctx, Browse.Connection(_host, Scenario.Connection(_host, "wrong")))).Message);
            // A null password with port 1 must also throw rather than return false.
            Assert.ThrowsAny<Exception>(() => _service.TestConnection(_host.Ctx, Browse.Connection(_host, Scenario.Connection(_host, null, 1))));
        }

        [Fact]
        public void BrowsingCallsReadAndChangeTheSourceDatabase()
        {
            var conn = Browse.Connection(_host, Scenario.Connection(_host));
            // The list holds the source database itself and leaves out the template0 system
            // database.
            Assert.Contains(new Npgsql.NpgsqlConnectionStringBuilder(Host.SourceDatabase).Database, _service.GetDbList(_host.Ctx, conn));
            Assert.DoesNotContain("template0", _service.GetDbList(_host.Ctx, conn));
            Assert.Equal(new[] { "FID", "FNUMBER", "FQTY", "FDATE", "FOK" }, _service.GetColumns(_host.Ctx, conn, "SRC_ITEM"));
            Assert.Equal(new[] { "FID" }, _service.GetPKIds(_host.Ctx, conn, "SRC_ITEM"));
            // A view has no primary key, so the call returns null rather than an empty list.
            Assert.Null(_service.GetPKIds(_host.Ctx, conn, "V_ITEM"));
            // Table type is "2" for a source table, "1" for a view and "0" for an unknown name.
            // t_bas_bdmap comes back as the text BASE TABLE instead.
            Assert.Equal("2", _service.GetTableType(_host.Ctx, conn, "SRC_ITEM"));
            Assert.Equal("1", _service.GetTableType(_host.Ctx, conn, "V_ITEM"));
            Assert.Equal("BASE TABLE", _service.GetTableType(_host.Ctx, conn, "t_bas_bdmap"));
            Assert.Equal("0", _service.GetTableType(_host.Ctx, conn, "NO_SUCH_TABLE"));
            // The stored definition comes back rewritten, with the table name lower-cased. An
            // unknown view gives an empty string rather than an error.
            Assert.Contains("FROM src_item", _service.GetViewSql(_host.Ctx, conn, "V_ITEM"));
            Assert.Equal("", _service.GetViewSql(_host.Ctx, conn, "NO_SUCH_VIEW"));

            var data = _service.GetDataTable(_host.Ctx, conn, "select * from SRC_ITEM order by FID");
            // Values keep the numeric(18,2) scale, so 1.5 reads as 1.50, and the boolean reads as
            // True.
            Assert.Equal("1|A|1.50|2026-01-02 03:04:05|True", string.Join("|", data.Rows[0].ItemArray.Select(v => v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(v))));
            Assert.Equal(DBNull.Value, data.Rows[1]["FQTY"]);
            var schema = _service.GetSchemaTable(_host.Ctx, conn, "select * from SRC_ITEM");
            // Schema rows report SQL Server type names for the source types, so varchar(20)
            // appears as nvarchar with ColumnSize 20.
            Assert.Equal(new[] { "int", "nvarchar", "decimal", "datetime", "bit" }, schema.Rows.Cast<DataRow>().Select(r => (string)r["DataTypeName"]));
            Assert.Equal(20, Convert.ToInt32(schema.Rows[1]["ColumnSize"]));

            // Returns the affected row count, 2 here. The source's own || concatenation turns A
            // and B into Ax and Bx, which the new view then reads.
            Assert.Equal(2, _service.ExecuteIntegration(_host.Ctx, conn, "update SRC_ITEM set FNUMBER = FNUMBER || 'x'"));
            _service.CreateView(_host.Ctx, conn, "V_ITEM2", "select FNUMBER from SRC_ITEM where FID = 2");
            Assert.Equal("Bx", _service.GetDataTable(_host.Ctx, conn, "select * from V_ITEM2").Rows.Cast<DataRow>().Single()[0]);
            Assert.Contains("where", _service.GetViewSql(_host.Ctx, conn, "V_ITEM2"), StringComparison.OrdinalIgnoreCase);
            _service.CreateView(_host.Ctx, conn, "V_BASE", "select FID from SRC_ITEM");
            Assert.StartsWith("select", _service.GetViewSql(_host.Ctx, conn, "V_BASE").Trim(), StringComparison.OrdinalIgnoreCase);
            // Source errors reach the caller as the SQL Server client's SqlException.
            var error = Assert.ThrowsAny<Exception>(() => _service.GetDataTable(_host.Ctx, conn, "select * from NO_SUCH_TABLE"));
            Assert.Equal("SqlException", error.GetType().Name);
        }

        [Fact]
        public void ServerObjectRunsTextQueriesWithParameters()
        {
            var server = new IntergationSSDBServer();
            var db = new Npgsql.NpgsqlConnectionStringBuilder(Host.SourceDatabase);
            server.InitDBServer(new DBInitArgs { Ip = "127.0.0.1", Port = _host.Settings.TdsPort.ToString(), DataBaseInstance = db.Database, UserName = db.Username, Password = db.Password });
            // Counts open sessions on the source database so the test can tell whether the server
            // object closes its connections.
            long Sessions() => Convert.ToInt64(Scenario.Scalar(_host, $"select count(*) from pg_stat_activity where datname = '{db.Database}'"));
            var before = Sessions();
            // The @ID parameter selects row 2, whose FNUMBER is B again after the constructor's
            // reset.
            var ds = server.ExecuteDataSetText("select FNUMBER from SRC_ITEM where FID = @ID", new System.Data.SqlClient.SqlParameter("@ID", 2));
            server.ExecuteDataSetText("select 1");
            Assert.Equal("B", ds.Tables[0].Rows[0][0]);
            // A closed session may linger briefly, so this polls up to 50 times at 100 ms, about 5
            // seconds, before comparing.
            for (int i = 0; i < 50 && Sessions() > before; i++) System.Threading.Thread.Sleep(100);
            Assert.Equal(before, Sessions());
            // Only a real table counts: the view v_item and an unknown name both give false.
            Assert.True(server.IsExistsTable("src_item"));
            Assert.False(server.IsExistsTable("v_item"));
            Assert.False(server.IsExistsTable("nope"));
        }
    }
}
