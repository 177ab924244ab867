using System;
using System.Data;
using System.Linq;
using Kingdee.BOS.Core;
using Kingdee.BOS.ServiceHelper;
using Xunit;

namespace IntegrationService.Tests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own host, which Dispose releases
    /// afterwards.
    /// </summary>
    public class ScheduleTests : IDisposable
    {
        private readonly StandInFixture _host = new StandInFixture();
        private readonly Kingdee.BOS.App.IntegrationService.IntegrationService _service = new Kingdee.BOS.App.IntegrationService.IntegrationService();
        public void Dispose() { _host.Dispose(); }

        /// <summary>
        /// Saves an hourly cycle and returns its id. A null end leaves FEndTime out of the record,
        /// so that cycle never ends.
        /// </summary>
        private long Cycle(string number, DateTime start, DateTime? end) =>
            _host.SaveId("BAS_IntegrateCycle", $@"{{ 'FNumber': '{number}', 'FName': '{number}', 'FUnit': 'Hour', 'FInterval': 1, 'FExecuteTime': '{start:yyyy-MM-ddTHH:mm:ss}'{(end == null ? "" : $", 'FEndTime': '{end:yyyy-MM-ddTHH:mm:ss}'")},
                'WARNCYCLEDAY': [ {{ 'FIsexecuteonetime': '1', 'FIntervalTimeByDay': '2026-01-01T01:00:00' }} ] }}");

        [Fact]
        public void ScheduledRunRunsWhatIsDueOnceAndWritesItsNextTime()
        {
            // A run with no enabled schedules is expected to turn the schedule itself off and
            // leave the enabled count at zero.
            _service.Run(_host.Ctx, new Schedule { ScheduleId = "BAS_BillMap" });
            Assert.Equal(ScheduleStatus.Disable, ScheduleBusinessServiceHelper.Statuses["BAS_BillMap"]);
            Assert.Equal(0, _service.GetEnableScheduleCount(_host.Ctx));

            var (conn, _, solution) = Scenario.Orders(_host);
            var start = DateTime.Now.AddMinutes(-30);
            var hourly = Cycle("HOURLY", start, null);
            // This cycle closed yesterday, so nothing tied to it may run.
            var ended = Cycle("ENDED", start.AddDays(-2), DateTime.Now.AddDays(-1));
            Scenario.Query(_host, $"update T_BAS_BDMap set FEXCUTECYCLE = {hourly}, FEXECUTETIME = null");
            Scenario.Query(_host, $"update T_BAS_BsBillMap set FEXCUTECYCLE = {hourly} where FID = {solution}");
            var late = _host.SaveId("BAS_BsBillMap", $"{{ 'FNumber': 'BM-ENDED', 'FName': 'ended', 'FBill': 'SAL_Order', 'FDBConnection': {conn}, 'FStartStatus': 'A', 'FExcuteCycle': {ended} }}");
            // The plan is next due in an hour, so this run must skip it and leave its time in the
            // future.
            var plan = _host.SaveId("BAS_BsBaseDataSyncPlan", $"{{ 'FNumber': 'PLAN-LATER', 'FName': 'later', 'FConnection': {conn}, 'FStatus': 'R', 'FSyncCycle': {hourly}, 'FExecuteTime': '{DateTime.Now.AddHours(1):yyyy-MM-ddTHH:mm:ss}' }}");
            Assert.Equal(5, _service.GetEnableScheduleCount(_host.Ctx));

            _service.Run(_host.Ctx, new Schedule { ScheduleId = "BAS_BillMap" });

            // Due items started 30 minutes ago, so their next time is start plus one hour. With
            // now at 10:00, start is 09:30 and next is 10:30, and each check allows one second.
            var next = start.AddHours(1);
            DateTime Time(string sql) => Convert.ToDateTime(Scenario.Scalar(_host, sql));
            Assert.Equal(next, Time("select min(FEXECUTETIME) from T_BAS_BDMap"), TimeSpan.FromSeconds(1));
            Assert.Equal(next, Time("select max(FEXECUTETIME) from T_BAS_BDMap"), TimeSpan.FromSeconds(1));
            Assert.Equal(next, Time($"select FEXCUTEDATE from T_BAS_BsBillMap where FID = {solution}"), TimeSpan.FromSeconds(1));
            Assert.Equal(DBNull.Value, Scenario.Scalar(_host, $"select FEXCUTEDATE from T_BAS_BsBillMap where FID = {late}"));
            Assert.Equal(2L, Convert.ToInt64(Scenario.Scalar(_host, "select count(*) from T_SAL_ORDER")));
            // Only BM-SO has a status row, so the solution ran exactly once and BM-ENDED did not
            // run.
            Assert.Equal(new object[] { "BM-SO" }, Scenario.Query(_host, "select FBILLNUMBER from T_BAS_ExcuteStatus").Rows.Cast<DataRow>().Select(r => r[0]));
            Assert.True(Time($"select FEXECUTETIME from T_BAS_BDSYNCPLAN where FID = {plan}") > DateTime.Now);
        }
    }
}
