/*
 * Drives the order scenario end to end: customers and materials are mapped by number, then
 * SaveBillDataToDB reads the source orders and their lines and saves them as SAL_Order bills.
 * Bills whose base data maps are saved, one whose line has no material is refused, and the run
 * records an execution status and the failed line. The fixture is created per test.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.BusinessEntity.Integration;
using Xunit;

namespace IntegrationService.Tests
{
    public class SaveBillDataToDBTests : IDisposable
    {
        private readonly StandInFixture _host = new StandInFixture();
        public void Dispose() { _host.Dispose(); }

        [Fact]
        public void SourceBillsAreSavedWithMappedBaseDataAndUnmappedOnesReported()
        {
            // Only the connection and the solution id are needed here. The returned order map id
            // is discarded.
            var (conn, _, solution) = Scenario.Orders(_host);
            var service = new Kingdee.BOS.App.IntegrationService.IntegrationService();
            var connection = Browse.Connection(_host, conn);
            // Each base-data map is matched by number with the given SQL. The BDMapId is read from
            // the map record that Orders saved for that form.
            foreach (var (form, sql) in new[] { ("BD_Customer", "select FCUSTNO as FCUSTID, FCUSTNO as FNUMBER, FCUSTNAME as FNAME from SRC_CUSTOMER"), ("BD_Material", "select FMATNO as FMATERIALID, FMATNO as FNUMBER, FMATNAME as FNAME from SRC_MATERIAL") })
                service.MapByNumber(_host.Ctx, connection, new BDMaperInitArgs { BaseDataId = form, BDSqlStr = sql, BDMapId = Convert.ToInt64(Scenario.Scalar(_host, $"select FID from T_BAS_BDMap where FBASE = '{form}'")) });
            // BDSqlStr holds one select per entity, in the order of EntityDic's indexes: 0 for the
            // head and 1 for the lines. Aliases of the form FSrcPKId_<entity> mark source keys,
            // and the line select repeats the head key to link lines to their bill.
            // DctEntityFieldsCache maps each source column to its target field, per entity.
            var args = new BillMaperInitArgs
            {
                BaseDataId = "SAL_Order", Connection = conn, BillMapId = solution, UseOrgId = 0,
                BDSqlStr = "select FBILLNO as FSrcPKId_FBillHead, FBILLNO, FDATE, FCUSTNO from SRC_ORDER;select FENTRYKEY as FSrcPKId_FEntity, FBILLNO as FSrcPKId_FBillHead, FMATNO, FQTY from SRC_ORDERENTRY",
                EntityDic = new Dictionary<int, string> { { 0, "FBillHead" }, { 1, "FEntity" } },
                DctEntityFieldsCache = new Dictionary<int, Dictionary<string, string>>
                {
                    { 0, new Dictionary<string, string> { { "FBILLNO", "FBillNo" }, { "FDATE", "FDate" }, { "FCUSTNO", "FCustomerId" } } },
                    { 1, new Dictionary<string, string> { { "FMATNO", "FMaterialId" }, { "FQTY", "FQty" } } },
                },
            };

            var result = service.SaveBillDataToDB(_host.Ctx, connection, args, Scenario.Load(_host, "BAS_BsBillMap", solution));

            // One of three bills fails, so the run as a whole reports failure while keeping its
            // per-bill results.
            Assert.False(result.IsSuccess);
            Assert.Equal(new[] { "SO-1|同步成功", "SO-2|同步成功" }, result.OperateResult.Where(r => r.SuccessStatus).Select(r => r.Name + "|" + r.Message));
            // SO-3's only line uses M009, which has no saved material, so the failure names that
            // line and its FMATNO field.
            Assert.Contains("内码为\"SO-3-1\"的记录，\"FMATNO\"字段", result.OperateResult.Single(r => !r.SuccessStatus).Message);
            Assert.Equal("SO-3-1", Scenario.Scalar(_host, "select FSOURCEID from T_BAS_ExcuteStatusEntry"));
            // SO-1 keeps its two lines and SO-2 its one, each with the customer id that its source
            // number mapped to.
            Assert.Equal("SO-1|100001|2,SO-2|100002|1", string.Join(",", Scenario.Query(_host,
                "select o.FBILLNO, o.FCUSTOMERID, count(e.FENTRYID) from T_SAL_ORDER o join T_SAL_ORDERENTRY e on e.FID = o.FID group by o.FBILLNO, o.FCUSTOMERID order by o.FBILLNO").Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray))));
            // The status row sums up the run: 3 in total, 1 failed, 2 succeeded.
            Assert.Equal("BM-SO|1|合计3条，失败1条，成功2条", string.Join("|", Scenario.Query(_host, "select FBILLNUMBER, FEXCUTESTATUS, FEXCUTEREMARKS from T_BAS_ExcuteStatus").Rows[0].ItemArray));
        }
    }
}
