/*
 * Runs an order-sync solution through direct SQL writes and through the save API, then checks the
 * written bills, their entries, the EDI link table and the per-bill run log. Scenario.Orders
 * supplies the connection, the order EDI map id that names the T_EDI_H tables, and the solution;
 * its source holds three orders, SO-3 carrying material M009 that has no target. RecordingPlugIn
 * is registered in T_BAS_INTEGRATIONPLUGIN by type name and records the hook order, including what
 * a temp table holds after ids are assigned. The last test covers two early exits for an
 * incomplete solution.
 */
using System;
using System.Linq;
using Kingdee.BOS.App.IntegrationService;
using Xunit;

namespace IntegrationService.Tests
{
    /// <summary>Each test on new databases: the scenario's records would clash.</summary>
    public class BillSyncTests : IDisposable
    {
        /// <summary>
        /// A fresh fixture per test instance, which the class summary relies on.
        /// </summary>
        private readonly StandInFixture _host = new StandInFixture();
        public void Dispose() { _host.Dispose(); }

        [Fact]
        public void SqlModeWritesBillsEntriesMapAndRunLogOnce()
        {
            // orderMap is the order EDI map id, which names the T_EDI_H table and its FEDIH column
            // checked below.
            var (_, orderMap, solution) = Scenario.Orders(_host);
            var service = new Kingdee.BOS.App.IntegrationService.IntegrationService();

            // "tbManualExcute" runs the sync at once and returns a title with total, success and
            // failure counts.
            var result = service.SyncBusiData2Cloud(_host.Ctx, Scenario.Load(_host, "BAS_BsBillMap", solution), "tbManualExcute");

            Assert.Equal("\"orders\"部分同步成功，合计3条，成功同步2条，失败1条。", result.FormTitle);
            // Customer numbers come through the join, showing the source customer codes were
            // resolved to target customer ids; the note sits in the T_SAL_ORDER_L row.
            var orders = Scenario.Query(_host, "select o.FBILLNO, c.FNUMBER as CUST, l.FNOTE from T_SAL_ORDER o join T_BD_CUSTOMER c on c.FCUSTID = o.FCUSTOMERID join T_SAL_ORDER_L l on l.FID = o.FID order by o.FBILLNO");
            Assert.Equal(new[] { "SO-1|C001|first", "SO-2|C002|second" }, orders.Rows.Cast<System.Data.DataRow>().Select(r => string.Join("|", r.ItemArray)));
            var lines = Scenario.Query(_host, "select o.FBILLNO, e.FSEQ, m.FNUMBER, e.FQTY from T_SAL_ORDERENTRY e join T_SAL_ORDER o on o.FID = e.FID join T_BD_MATERIAL m on m.FMATERIALID = e.FMATERIALID order by o.FBILLNO, e.FSEQ");
            // Quantities are decimals; the 0.## format prints a stored 5 with trailing zeros as 5.
            Assert.Equal(new[] { "SO-1|1|M001|5", "SO-1|2|M002|7", "SO-2|1|M002|1" }, lines.Rows.Cast<System.Data.DataRow>().Select(r => $"{r[0]}|{r[1]}|{r[2]}|{Convert.ToDecimal(r[3]):0.##}"));
            // Each written head has one EDI row whose FEDIH column holds the head's FID, so two
            // rows join.
            Assert.Equal(2L, Convert.ToInt64(Scenario.Scalar(_host, $"select count(*) from T_EDI_H{orderMap} e join T_SAL_ORDER o on o.FID = e.FEDIH{orderMap}")));
            var log = Scenario.Query(_host, "select FSOURCEID, FSTATUS, FMESSAGE from T_BAS_ExcuteStatusEntry order by FSOURCEID");
            // Status 1 for the written SO-1 and SO-2, 0 for SO-3.
            Assert.Equal(new[] { "SO-1|1", "SO-2|1", "SO-3|0" }, log.Rows.Cast<System.Data.DataRow>().Select(r => r[0] + "|" + r[1]));
            // SO-3's failure message names the unresolved value M009 and the material field.
            Assert.Contains("M009", (string)log.Rows[2][2]);
            Assert.Contains("物料", (string)log.Rows[2][2]);

            // A second run writes nothing: it reports failure, and head and entry counts stay at 2
            // and 3.
            var again = service.SyncBusiData2Cloud(_host.Ctx, Scenario.Load(_host, "BAS_BsBillMap", solution), "tbManualExcute");
            Assert.False(again.IsSuccess);
            Assert.Equal(2L, Convert.ToInt64(Scenario.Scalar(_host, "select count(*) from T_SAL_ORDER")));
            Assert.Equal(3L, Convert.ToInt64(Scenario.Scalar(_host, "select count(*) from T_SAL_ORDERENTRY")));
        }
    
        [Fact]
        public void ApiModeSavesSubmitsAndAuditsTheBillsThroughTheSaveApi()
        {
            // ExcuteInAPI selects the save-API path, and the extra entry maps source FCLOSED to
            // the target FClosed field.
            var (_, orderMap, solution) = Scenario.Orders(_host, "ExcuteInAPI", ", { 'DestFieldKey': 'FClosed', 'DestFieldFieldName': 'FCLOSED', 'SourceFieldKey': 'FCLOSED' }");
            // SO-1 is marked closed; SO-4 is added with a NULL customer and one entry.
            Scenario.Source("alter table SRC_ORDER add FCLOSED varchar(1); update SRC_ORDER set FCLOSED = '1' where FBILLNO = 'SO-1';" +
                            "insert into SRC_ORDER values ('SO-4','2026-12-04',null,'no customer'); insert into SRC_ORDERENTRY values ('SO-4-1','SO-4','M001',3);");
            _host.SaveId("ORG_Organizations", "{ 'Id': 2, 'FNumber': '200', 'FName': 'Branch' }");
            // The solution's use organisation is set to 2 straight in its table; the written
            // orders then carry sale organisation 2.
            Scenario.Query(_host, $"update T_BAS_BsBillMap set FUSEORGID = 2 where FID = {solution}");

            var result = new Kingdee.BOS.App.IntegrationService.IntegrationService().SyncBusiData2Cloud(_host.Ctx, Scenario.Load(_host, "BAS_BsBillMap", solution), "tbManualExcute");

            // Four orders: SO-1 and SO-2 written, SO-3 failing on M009 and SO-4 on the missing
            // customer.
            Assert.Equal("\"orders\"部分同步成功，合计4条，成功同步2条，失败2条。", result.FormTitle);
            var log = Scenario.Query(_host, "select FSOURCEID, FSTATUS, FMESSAGE from T_BAS_ExcuteStatusEntry order by FSOURCEID");
            Assert.Equal(new[] { "SO-1|1", "SO-2|1", "SO-3|0", "SO-4|0" }, log.Rows.Cast<System.Data.DataRow>().Select(r => r[0] + "|" + r[1]));
            // The required-field phrase appears exactly once in SO-4's log text.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches((string)log.Rows[3][2], "是必录项"));
            // Both saved orders end in document status C under sale organisation 2, and FCLOSED
            // follows the source: 1 for SO-1, 0 for SO-2.
            Assert.Equal(new[] { "SO-1|C|2|1", "SO-2|C|2|0" }, Scenario.Query(_host, "select FBILLNO, FDOCUMENTSTATUS, FSALEORGID, FCLOSED from T_SAL_ORDER order by FBILLNO").Rows.Cast<System.Data.DataRow>().Select(r => string.Join("|", r.ItemArray)));
            Assert.Equal(3L, Convert.ToInt64(Scenario.Scalar(_host, "select count(*) from T_SAL_ORDERENTRY e join T_SAL_ORDER o on o.FID = e.FID")));
            // Both API-saved heads are linked in the EDI table just as in SQL mode.
            Assert.Equal(2L, Convert.ToInt64(Scenario.Scalar(_host, $"select count(*) from T_EDI_H{orderMap} e join T_SAL_ORDER o on o.FID = e.FEDIH{orderMap}")));
        }

        [Fact]
        public void IntegrationPlugInIsCalledAroundTheSyncAndTheIdUpdateWithTheTempTables()
        {
            var (_, _, solution) = Scenario.Orders(_host);
            // Registers RecordingPlugIn by full type name for SAL_Order with FStatus '1'.
            Scenario.Query(_host, "insert into T_BAS_INTEGRATIONPLUGIN (FID, FPLUGIN, FStatus, FObjectTypeId) values (1, 'IntegrationService.Tests.RecordingPlugIn', '1', 'SAL_Order')");
            // Calls is static and outlives each test, so it is emptied before the run.
            RecordingPlugIn.Calls.Clear();

            new Kingdee.BOS.App.IntegrationService.IntegrationService().SyncBusiData2Cloud(_host.Ctx, Scenario.Load(_host, "BAS_BsBillMap", solution), "tbManualExcute");

            // The hooks come in this order, and AfterUpdateIds already sees the two writable heads
            // with ids in the head temp table.
            Assert.Equal(new[] { "BeforeSynToBill", "BeforeUpdateIds", "AfterUpdateIds 2 staged heads", "AfterSynToBill" }, RecordingPlugIn.Calls);
        }

        [Fact]
        public void ASolutionWithoutItsBillGivesNoResultAndOneWithoutConnectionIsRefused()
        {
            var service = new Kingdee.BOS.App.IntegrationService.IntegrationService();
            // A solution without FBill makes the call return null instead of a result.
            var solution = _host.SaveId("BAS_BsBillMap", "{ 'FNumber': 'NOBILL', 'FName': 'no bill' }");
            Assert.Null(service.SyncBusiData2Cloud(_host.Ctx, Scenario.Load(_host, "BAS_BsBillMap", solution), "tbManualExcute"));
            // With a bill but no FDBConnection, the call refuses with a title naming the solution
            // and its number.
            var noConnection = _host.SaveId("BAS_BsBillMap", "{ 'FNumber': 'NOCONN', 'FName': 'no connection', 'FBill': 'SAL_Order', 'FStartStatus': 'A' }");
            Assert.Equal("同步方案no connection(编码为NOCONN)数据库连接不能为空！", service.SyncBusiData2Cloud(_host.Ctx, Scenario.Load(_host, "BAS_BsBillMap", noConnection), "tbManualExcute").FormTitle);
        }
    }

    /// <summary>An integration plug-in as a user writes one: it records the calls and what it sees.</summary>
    public class RecordingPlugIn : AbstractIntegrationPlugInEx
    {
        /// <summary>
        /// Static so the test can read what the plug-in instance used by the service recorded.
        /// </summary>
        public static readonly System.Collections.Generic.List<string> Calls = new System.Collections.Generic.List<string>();
        public override void BeforeSynToBill(Kingdee.BOS.Core.Integration.PlugIn.Args.BeforeSynToBillEventArgs e) { Calls.Add("BeforeSynToBill"); }
        public override void BeforeUpdateIds(Kingdee.BOS.Core.Integration.PlugIn.Args.BeforeUpdateIdsEventArgs e) { Calls.Add("BeforeUpdateIds"); }
        public override void AfterUpdateIds(Kingdee.BOS.Core.Integration.PlugIn.Args.AfterUpdateIdsEventArgs e)
        {
            // BillTempTableDic gives this run's temp table for T_SAL_ORDER; counting heads with
            // FID > 0 yields the two orders that received ids.
            var staged = Kingdee.BOS.App.Data.DBUtils.ExecuteDataSet(CTX, "select count(*) from " + BillTempTableDic["T_SAL_ORDER"] + " where FID > 0").Tables[0].Rows[0][0];
            Calls.Add("AfterUpdateIds " + staged + " staged heads");
        }
        public override void AfterSynToBill(Kingdee.BOS.Core.Integration.PlugIn.Args.AfterSynToBillEventArgs e) { Calls.Add("AfterSynToBill"); }
    }
}
