/*
 * Saves integration cycles and checks that a repeating cycle whose day interval is under an hour
 * is refused, that a run-once cycle is not checked, and that one error is tied to the right object
 * when several cycles are saved together.
 */
using System.Linq;
using Xunit;

namespace IntegrationService.Tests
{
    public class ExcuteCycleTests : IClassFixture<StandInFixture>
    {
        private readonly StandInFixture _host;
        public ExcuteCycleTests(StandInFixture host) { _host = host; }

        /// <summary>
        /// String.Format template: {0} is the number, {1} is FIsexecuteonetime ("1" repeats, "0"
        /// runs once) and {2} is the hh:mm interval. Braces are doubled so they survive formatting.
        /// </summary>
        private const string Cycle = @"{{ 'FNumber': '{0}', 'FName': 'cycle', 'FUnit': 'Hour', 'FInterval': 1,
            'WARNCYCLEDAY': [ {{ 'FIsexecuteonetime': '{1}', 'FIntervalTimeByDay': '2026-01-01T{2}:00' }} ] }}";

        [Fact]
        public void SaveRefusesARepeatingIntervalUnderOneHour()
        {
            var refused = _host.Save("BAS_IntegrateCycle", string.Format(Cycle, "C1", "1", "00:30"));
            Assert.False(refused.IsSuccess);
            Assert.Equal("间隔时间不能小于1个小时！", refused.ValidationErrors.Single().Message);

            // Exactly one hour passes, so the limit includes one hour.
            Assert.True(_host.Save("BAS_IntegrateCycle", string.Format(Cycle, "C2", "1", "01:00")).IsSuccess);
            // Run once: the interval is not checked.
            Assert.True(_host.Save("BAS_IntegrateCycle", string.Format(Cycle, "C3", "0", "00:10")).IsSuccess);
        }

        [Fact]
        public void ACycleWithoutDayRowsDoesNotEndTheCheckOfTheOthers()
        {
            var ctx = _host.Ctx;
            // This cycle has no day rows and comes first in the batch.
            var empty = Kingdee.BOS.StandIn.ObjectJson.FromJson(ctx, "BAS_IntegrateCycle", Newtonsoft.Json.Linq.JObject.Parse("{ 'FNumber': 'C4', 'FUnit': 'Hour' }"));
            var tooShort = Kingdee.BOS.StandIn.ObjectJson.FromJson(ctx, "BAS_IntegrateCycle", Newtonsoft.Json.Linq.JObject.Parse(string.Format(Cycle, "C5", "1", "00:20")));
            var result = Kingdee.BOS.StandIn.OperationRunner.Run(ctx, "BAS_IntegrateCycle", "Save", new[] { empty, tooShort });
            // The only error points at index 1, the too-short cycle, so the empty first object
            // neither raised an error nor stopped the check of the second.
            Assert.Equal(1, result.ValidationErrors.Single().DataEntityIndex);
        }
    }
}
