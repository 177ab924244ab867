/*
 * Drives the integration service through its background and batch entry points and checks both the
 * queued tasks and the rows those runs leave behind. Each test builds its records on the fixture
 * held in _host, calls one service method, then reads BackAppService.Tasks and the fixture's
 * tables. Scenario.Orders supplies a ready order-sync solution whose source holds three orders,
 * two of which can be written, while the plan test builds two base-data solutions through
 * BaseDataSolution. Task and row counts are read right after the call returns, so the checks rely
 * on queued tasks having finished by then.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.StandIn;
using Xunit;

namespace IntegrationService.Tests
{
    /// <summary>Background runs, sync plans and multi-solution runs.</summary>
    public class BackgroundTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own fixture, and
        /// Dispose releases it afterwards.
        /// </summary>
        private readonly StandInFixture _host = new StandInFixture();
        private readonly Kingdee.BOS.App.IntegrationService.IntegrationService _service = new Kingdee.BOS.App.IntegrationService.IntegrationService();
        public void Dispose() { _host.Dispose(); }

        /// <summary>
        /// Counts written sales-order heads; comparing it after reruns shows whether a rerun added
        /// bills.
        /// </summary>
        private long Orders() => Convert.ToInt64(Scenario.Scalar(_host, "select count(*) from T_SAL_ORDER"));

        [Fact]
        public void QueuedSolutionsRunAsBackgroundTasksAndBulkRunsAtOnce()
        {
            var (_, _, solution) = Scenario.Orders(_host);
            // With "tbBackground" the call returns only the queued notice as its title; the task
            // list and order count are checked right away, so the queued work has already run to
            // 100 here.
            var queued = _service.SyncBusiData2Cloud(_host.Ctx, Scenario.Load(_host, "BAS_BsBillMap", solution), "tbBackground");
            Assert.Equal("已经在后台执行，请在后台任务查询！", queued.FormTitle);
            var task = BackAppService.Tasks.Single();
            Assert.Equal("执行业务单据同步方案（方案编码：BM-SO，方案名称：orders)", task.Task.Title);
            Assert.Equal(100, task.Progress);
            // Two of the scenario's three source orders are written.
            Assert.Equal(2L, Orders());

            // FillMulObjs queues one more background task for the same solution, so the list grows
            // to two.
            _service.FillMulObjs(_host.Ctx, new List<object> { solution });
            Assert.Equal(2, BackAppService.Tasks.Count);
            // FillMulObjInBulk with "tbManualExcute" runs at once and adds no task; every order is
            // either already written or still unresolvable, so the title counts 3 of 3 as failed
            // and the order count stays at 2.
            var bulk = _service.FillMulObjInBulk(_host.Ctx, new List<object> { solution }, "tbManualExcute");
            Assert.Equal(2, BackAppService.Tasks.Count);
            Assert.Equal("\"orders\"同步失败，合计3条，失败3条。", bulk.FormTitle);
            Assert.Equal(2L, Orders());
        }

        /// <summary>
        /// Builds one enabled base-data sync solution for form over the source table on connection
        /// conn: an enabled EDI map whose '0' and '1' key rows name the source key and whose '2'
        /// row names FNumber, and a solution that copies key into FNumber and name into FName under
        /// use organisation 1. Returns the solution id for a plan's scope.
        /// </summary>
        private long BaseDataSolution(long conn, string form, string table, string key, string name)
        {
            Scenario.Enable(_host, "Bas_BillEDIMap", _host.SaveId("Bas_BillEDIMap", $@"{{ 'FNumber': 'EDI-{form}', 'FObjectType': '{form}', 'FConnection': {conn}, 'FBDType': '1', 'FSourceBD': '{table}',
                'FBillKeyFieldEDIMap': [ {{ 'FKeyType': '0', 'FKeyField': '{key}' }}, {{ 'FKeyType': '1', 'FKeyField': '{key}' }}, {{ 'FKeyType': '2', 'FKeyField': 'FNumber' }} ] }}"));
            var id = _host.SaveId("BAS_BsBaseDataSync", $@"{{ 'FNumber': 'BDS-{form}', 'FName': '{form}', 'FBill': '{form}', 'FDBConnection': {conn}, 'FUseOrgId': 1,
                'EMapEntity': [ {{ 'TargetEntity': 'FBillHead', 'SourceBill': '{table}', 'BDType': '1', 'BillMapEntry': [
                    {{ 'DestFieldKey': 'FNumber', 'DestFieldFieldName': 'FNUMBER', 'SourceFieldKey': '{key}' }}, {{ 'DestFieldKey': 'FName', 'DestFieldFieldName': 'FNAME', 'SourceFieldKey': '{name}' }} ] }} ] }}");
            Scenario.Enable(_host, "BAS_BsBaseDataSync", id);
            return id;
        }

        [Fact]
        public void PlanRunsItsSolutionsInItsOrder()
        {
            // Seeds the source database with the scenario's standard rows, which include the
            // SRC_CUSTOMER and SRC_MATERIAL tables read here.
            Scenario.Source(Scenario.SourceRows);
            var conn = Scenario.Connection(_host);
            // Organisation 1 must exist because both solutions name it as their use organisation.
            _host.SaveId("ORG_Organizations", "{ 'Id': 1, 'FNumber': '100', 'FName': 'Head office' }");
            var customers = BaseDataSolution(conn, "BD_Customer", "SRC_CUSTOMER", "FCUSTNO", "FCUSTNAME");
            var materials = BaseDataSolution(conn, "BD_Material", "SRC_MATERIAL", "FMATNO", "FMATNAME");
            // The scope lists customers before materials while BDSyncPlanOrder gives materials SEQ
            // 1 and customers SEQ 2, so the run order shows which of the two the plan follows.
            var plan = _host.SaveId("BAS_BsBaseDataSyncPlan", $@"{{ 'FNumber': 'PLAN-1', 'FName': 'plan', 'FConnection': {conn},
                'BDSyncPlanScope': [ {{ 'FSyncSolution': {customers} }}, {{ 'FSyncSolution': {materials} }} ],
                'BDSyncPlanOrder': [ {{ 'FSeqBaseID': 'BD_Customer', 'SEQ': 2 }}, {{ 'FSeqBaseID': 'BD_Material', 'SEQ': 1 }} ] }}");

            Assert.Equal("已经在后台执行，请在后台任务查询！", _service.SyncPlan(_host.Ctx, Scenario.Load(_host, "BAS_BsBaseDataSyncPlan", plan)).FormTitle);

            Assert.Equal("执行基础资料同步计划", BackAppService.Tasks.Single().Task.Title);
            // Logs by FID come out material first, so the solutions ran in SEQ order, each adding
            // one BAS_BDExcuteStatus log.
            var logs = Scenario.Query(_host, "select FBILLNUMBER, FOBJECTTYPEID, FEXCUTESTATUS from T_BAS_ExcuteStatus order by FID").Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray));
            Assert.Equal(new[] { "BDS-BD_Material|BAS_BDExcuteStatus|0", "BDS-BD_Customer|BAS_BDExcuteStatus|0" }, logs);
            Assert.Equal("C001,C002", string.Join(",", Scenario.Query(_host, "select FNUMBER from T_BD_CUSTOMER order by FNUMBER").Rows.Cast<DataRow>().Select(r => r[0])));
            // All three materials land under organisation 1, the use organisation set in
            // BaseDataSolution.
            Assert.Equal(3L, Convert.ToInt64(Scenario.Scalar(_host, "select count(*) from T_BD_MATERIAL where FUSEORGID = 1")));
        }

        [Fact]
        public void WiseSolutionRunsOnlyItsSelectedMapsAndSolutions()
        {
            var (conn, _, solution) = Scenario.Orders(_host);
            // A second order solution for the same bill, which the wise solution leaves
            // unselected.
            var other = _host.SaveId("BAS_BsBillMap", $"{{ 'FNumber': 'BM-OTHER', 'FName': 'other', 'FBill': 'SAL_Order', 'FDBConnection': {conn} }}");
            // Clearing every base-data map's execute time means a time present afterwards was set
            // by this wise run.
            Scenario.Query(_host, "update T_BAS_BDMap set FEXECUTETIME = null");
            var customerMap = Scenario.Scalar(_host, "select FID from T_BAS_BDMap where FBASE = 'BD_Customer'");
            var materialMap = Scenario.Scalar(_host, "select FID from T_BAS_BDMap where FBASE = 'BD_Material'");
            // One entry of each pair is selected: the customer map and the orders solution run,
            // the material map and BM-OTHER do not.
            var wise = _host.SaveId("BAS_WiseSyncSolution", $@"{{ 'FNumber': 'W1', 'FName': 'wise',
                'BAS_WISESOLUTIONBDENTRY': [ {{ 'FBDIsSelected': true, 'FWiseBDMapId': '{customerMap}' }}, {{ 'FBDIsSelected': false, 'FWiseBDMapId': '{materialMap}' }} ],
                'BAS_WISESOLUTIONBILLENTRY': [ {{ 'FBillIsSelected': true, 'FWiseBillMapId': '{solution}' }}, {{ 'FBillIsSelected': false, 'FWiseBillMapId': '{other}' }} ] }}");

            _service.ExecutWiseSyncSolution(_host.Ctx, new object[] { wise });

            // All selected parts run inside one background task titled with the wise solution's
            // name.
            Assert.Equal("执行WISE同步方案(wise)", BackAppService.Tasks.Single().Task.Title);
            // The map stamped by this run is the customer map rather than the unselected material
            // map.
            Assert.Equal(customerMap, Scenario.Scalar(_host, "select FID from T_BAS_BDMap where FEXECUTETIME is not null"));
            Assert.Equal(2L, Orders());
            // BM-SO alone has a run log, so BM-OTHER was skipped.
            Assert.Equal(new object[] { "BM-SO" }, Scenario.Query(_host, "select FBILLNUMBER from T_BAS_ExcuteStatus").Rows.Cast<DataRow>().Select(r => r[0]));
        }
    }
}
