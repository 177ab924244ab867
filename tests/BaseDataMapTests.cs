/*
 * Checks how the service pairs source base-data records with existing target records, both through
 * field-matching solutions and through number or name lists. MapSolution builds what every
 * matching run needs: an enabled EDI map naming the source key and target field, and a BAS_BDMap
 * whose FieldMapEntity rows name the fields that must match. AutoMapBaseData and AutoMapBaseDatas
 * fill the EDI map's own table with one row per source record and stamp FExecuteTime, while
 * MapByNumber and MapByName fill BDMap entries instead. Result titles and those tables are read
 * back for counts, repeats and organisation limits.
 */
using System;
using System.Linq;
using Kingdee.BOS.BusinessEntity.Integration;
using Xunit;

namespace IntegrationService.Tests
{
    public class BaseDataMapTests : IDisposable
    {
        /// <summary>
        /// A fresh fixture per test, since xUnit creates the class once for each test.
        /// </summary>
        private readonly StandInFixture _host = new StandInFixture();
        private readonly Kingdee.BOS.App.IntegrationService.IntegrationService _service = new Kingdee.BOS.App.IntegrationService.IntegrationService();
        public void Dispose() { _host.Dispose(); }

        /// <summary>
        /// Creates the enabled EDI map and the BAS_BDMap for form over the source table; match is
        /// the source field compared with the target field dest, and key, defaulting to match, is
        /// the source key written to the '0' and '1' key rows and to FSourceBDPKField. Returns the
        /// BAS_BDMap id.
        /// </summary>
        private long MapSolution(long conn, string form, string table, string match, string dest, string key = null)
        {
            key = key ?? match;
            Scenario.Enable(_host, "Bas_BillEDIMap", _host.SaveId("Bas_BillEDIMap", $@"{{ 'FNumber': 'EDI-{form}', 'FObjectType': '{form}', 'FConnection': {conn}, 'FBDType': '1', 'FSourceBD': '{table}',
                'FBillKeyFieldEDIMap': [ {{ 'FKeyType': '0', 'FKeyField': '{key}' }}, {{ 'FKeyType': '1', 'FKeyField': '{key}' }}, {{ 'FKeyType': '2', 'FKeyField': '{dest}' }} ] }}"));
            return _host.SaveId("BAS_BDMap", $@"{{ 'FNumber': 'BDM-{form}', 'FName': '{form}', 'FBase': '{form}', 'FDBConnection': {conn}, 'FBDType': '1', 'FSourceBD': '{table}', 'FSourceBDPKField': '{key}',
                'FieldMapEntity': [ {{ 'SourceFieldKey': '{match}', 'DestFieldKey': '{dest}', 'Matching': true }} ] }}");
        }

        [Fact]
        public void AutoMapAddsEachSourceRecordOnceAndCountsNewMappedAndUnmatched()
        {
            // Three source materials, of which M009 has no target record with that number.
            Scenario.Source("create table SRC_MAT (FMATNO varchar(20) primary key); insert into SRC_MAT values ('M001'),('M002'),('M009')");
            var conn = Scenario.Connection(_host);
            _host.SaveId("BD_Material", "{ 'FNumber': 'M001', 'FName': 'Bolt' }");
            _host.SaveId("BD_Material", "{ 'FNumber': 'M002', 'FName': 'Nut' }");
            var solution = MapSolution(conn, "BD_Material", "SRC_MAT", "FMATNO", "FNumber");

            // First run: M001 and M002 match and M009 does not, giving 3 rows, 2 successes and 1
            // failure in the title.
            var first = _service.AutoMapBaseData(_host.Ctx, Scenario.Load(_host, "BAS_BDMap", solution));
            Assert.Equal("存在不成功的基础资料值映射，共3条数据，成功2条，失败1条，详见映射查询结果。", first.FormTitle);
            // The EDI map stores the name of its mapping table in FEDITable; three rows there show
            // that the unmatched record gets a row too.
            var table = (string)Scenario.Load(_host, "Bas_BillEDIMap", Scenario.Scalar(_host, "select FID from T_BAS_BILLEDIMAP"))["FEDITable"];
            Assert.Equal(3L, Convert.ToInt64(Scenario.Scalar(_host, $"select count(*) from {table}")));
            // A completed run stamps the solution's FExecuteTime.
            Assert.NotNull(Scenario.Load(_host, "BAS_BDMap", solution)["FExecuteTime"]);

            // Rerun with no new source rows: every record already has a row, so the title reports
            // that all were synced before.
            Assert.Equal("所有的基础资料之前已经同步过!", _service.AutoMapBaseData(_host.Ctx, Scenario.Load(_host, "BAS_BDMap", solution)).FormTitle);
            // M003 is added on both sides so the next run has exactly one new record that can
            // match.
            Scenario.Source("insert into SRC_MAT values ('M003')");
            _host.SaveId("BD_Material", "{ 'FNumber': 'M003', 'FName': 'Washer' }");
            // Of 4 source records only M003 is new and matched; M001, M002 and M009 already have
            // rows and count as failed, 3 of them previously synced, so the earlier unmatched M009
            // is not retried.
            Assert.Equal("存在不成功的基础资料值映射，共4条数据，成功1条，失败3条（其中3条是之前已经同步过），详见映射查询结果。",
                _service.AutoMapBaseData(_host.Ctx, Scenario.Load(_host, "BAS_BDMap", solution)).FormTitle);
            // Four rows, one per source record: reruns add no duplicates.
            Assert.Equal(4L, Convert.ToInt64(Scenario.Scalar(_host, $"select count(*) from {table}")));
        }

        [Fact]
        public void AutoMapOfSeveralSolutionsMergesAndBlanksADuplicateTargetKey()
        {
            // Customers A and B share the name Same, and the customer map matches on FNAME, so
            // both point at the single target C1.
            Scenario.Source("create table SRC_CUS (FCUSTNO varchar(20) primary key, FNAME varchar(50)); insert into SRC_CUS values ('A','Same'),('B','Same');" +
                            "create table SRC_MAT (FMATNO varchar(20) primary key); insert into SRC_MAT values ('M001')");
            var conn = Scenario.Connection(_host);
            _host.SaveId("BD_Customer", "{ 'FNumber': 'C1', 'FName': 'Same' }");
            _host.SaveId("BD_Material", "{ 'FNumber': 'M001', 'FName': 'Bolt' }");
            var customers = MapSolution(conn, "BD_Customer", "SRC_CUS", "FNAME", "FName", "FCUSTNO");
            var materials = MapSolution(conn, "BD_Material", "SRC_MAT", "FMATNO", "FNumber");

            // AutoMapBaseDatas takes the BAS_BDMap business info and several solution ids and
            // returns one operate result per solution, in the order given.
            var result = _service.AutoMapBaseDatas(_host.Ctx, Kingdee.BOS.StandIn.MetaDataService.Definition("BAS_BDMap").Metadata.BusinessInfo, new object[] { customers, materials });

            // Both customers count as mapped, so the messages alone do not show the clash.
            Assert.Equal(new[] { "基础资料映射成功，共2条数据，成功2条。", "基础资料映射成功，共1条数据，成功1条。" }, result.OperateResult.Select(r => r.Message));
            var customerTable = Scenario.Query(_host, "select FEDITABLE, FID from T_BAS_BILLEDIMAP where FFORMID = 'BD_Customer'").Rows[0][0];
            // The key row of type '2' holds the column that stores the target key in the EDI
            // table.
            var destColumn = Scenario.Scalar(_host, "select k.FMAPFIELD from T_BAS_BILLKEYFIELDEDIMAP k join T_BAS_BILLEDIMAP m on m.FID = k.FID where m.FFORMID = 'BD_Customer' and k.FKEYTYPE = '2'");
            // By FID, the first source customer keeps Same as its target key and the second, which
            // would repeat it, is left NULL.
            Assert.Equal(new object[] { "Same", DBNull.Value }, Scenario.Query(_host, $"select {destColumn} from {customerTable} order by FID").Rows.Cast<System.Data.DataRow>().Select(r => r[0]));
            // Every solution in the batch gets its FExecuteTime stamped.
            Assert.Equal(0L, Convert.ToInt64(Scenario.Scalar(_host, "select count(*) from T_BAS_BDMap where FEXECUTETIME is null")));
        }

        [Fact]
        public void AutoMapMatchesABaseDataFieldThroughItsOwnMap()
        {
            // Source material M001 belongs to organisation 200 and M002 to 100.
            Scenario.Source("create table SRC_ORG (FORGNO varchar(20) primary key); insert into SRC_ORG values ('100'),('200');" +
                            "create table SRC_MAT (FMATNO varchar(20) primary key, FORGNO varchar(20)); insert into SRC_MAT values ('M001','200'),('M002','100')");
            var conn = Scenario.Connection(_host);
            _host.SaveId("ORG_Organizations", "{ 'Id': 1, 'FNumber': '100', 'FName': 'One' }");
            _host.SaveId("ORG_Organizations", "{ 'Id': 2, 'FNumber': '200', 'FName': 'Two' }");
            // Two target materials share number M001, one under organisation 1 and one, kept as
            // m1, under organisation 2, so only the organisation tells them apart.
            _host.SaveId("BD_Material", "{ 'FNumber': 'M001', 'FName': 'Bolt', 'FUseOrgId': 1 }");
            var m1 = _host.SaveId("BD_Material", "{ 'FNumber': 'M001', 'FName': 'Bolt', 'FUseOrgId': 2 }");
            // Organisations are mapped first so that source organisation numbers already have
            // target ids when materials are matched.
            var orgs = MapSolution(conn, "ORG_Organizations", "SRC_ORG", "FORGNO", "FNumber");
            Assert.True(_service.AutoMapBaseData(_host.Ctx, Scenario.Load(_host, "BAS_BDMap", orgs)).IsSuccess);
            var materials = MapSolution(conn, "BD_Material", "SRC_MAT", "FMATNO", "FNumber");
            var solution = Scenario.Load(_host, "BAS_BDMap", materials);
            // A second matching row is added in code, source FORGNO against target FUseOrgId,
            // which is resolved through the organisation map just filled.
            var row = ((Kingdee.BOS.Orm.DataEntity.DynamicObjectCollection)solution["FieldMapEntity"]).DynamicCollectionItemPropertyType.CreateInstance() as Kingdee.BOS.Orm.DataEntity.DynamicObject;
            row["SourceFieldKey"] = "FORGNO"; row["DestFieldKey"] = "FUseOrgId"; row["Matching"] = true;
            ((Kingdee.BOS.Orm.DataEntity.DynamicObjectCollection)solution["FieldMapEntity"]).Add(row);
            // FTargetWhere limits the target rows searched and the solution runs under use
            // organisation 2; saving through the Save operation stores both.
            solution["FTargetWhere"] = "T_BD_MATERIAL.FNUMBER like 'M%'";
            solution["UseOrgId_Id"] = 2L;
            Kingdee.BOS.StandIn.OperationRunner.Run(_host.Ctx, "BAS_BDMap", "Save", new[] { solution });

            var result = _service.AutoMapBaseData(_host.Ctx, Scenario.Load(_host, "BAS_BDMap", materials));

            // Of two source rows, M001 matches and M002 fails, since no target material M002
            // exists.
            Assert.Equal("存在不成功的基础资料值映射，共2条数据，成功1条，失败1条，详见映射查询结果。", result.FormTitle);
            var table = (string)Scenario.Scalar(_host, "select FEDITABLE from T_BAS_BILLEDIMAP where FFORMID = 'BD_Material'");
            // The EDI table column named FEDIH plus the EDI map's FID holds the target id; its
            // filled value is m1, the M001 under organisation 2, to which source organisation 200
            // maps.
            Assert.Equal(m1, Convert.ToInt64(Scenario.Scalar(_host, $"select FEDIH{Scenario.Scalar(_host, "select FID from T_BAS_BILLEDIMAP where FFORMID = 'BD_Material'")} from {table} where FEDIH{Scenario.Scalar(_host, "select FID from T_BAS_BILLEDIMAP where FFORMID = 'BD_Material'")} is not null")));
        }

        [Fact]
        public void MapByNumberAndByNameFillTheMapEntriesOnceAndOnlyWithinTheOrganisation()
        {
            // Four source materials without a key: M001 and M002 exist under organisation 1, M003
            // only under organisation 2 and M009 nowhere.
            Scenario.Source("create table SRC_MAT (FMATNO varchar(20), FMATNAME varchar(50)); insert into SRC_MAT values ('M001','Bolt'),('M002','Nut'),('M003','Washer'),('M009','Unknown')");
            var conn = Scenario.Connection(_host);
            _host.SaveId("ORG_Organizations", "{ 'Id': 1, 'FNumber': '100', 'FName': 'One' }");
            _host.SaveId("ORG_Organizations", "{ 'Id': 2, 'FNumber': '200', 'FName': 'Two' }");
            var m1 = _host.SaveId("BD_Material", "{ 'FNumber': 'M001', 'FName': 'Bolt', 'FUseOrgId': 1 }");
            var m2 = _host.SaveId("BD_Material", "{ 'FNumber': 'M002', 'FName': 'Nut', 'FUseOrgId': 1 }");
            _host.SaveId("BD_Material", "{ 'FNumber': 'M003', 'FName': 'Washer', 'FUseOrgId': 2 }");
            // Gives m1 a second name row under another locale, copied from its existing row with a
            // shifted FPKID; the expected rows still show a single entry named Bolt.
            Scenario.Query(_host, $"insert into T_BD_MATERIAL_L (FPKID, FMATERIALID, FLOCALEID, FNAME) select FPKID + 1000, FMATERIALID, 1033, 'Bolt (en)' from T_BD_MATERIAL_L where FMATERIALID = {m1}");
            // Two empty BDMaps receive the number and the name entries separately.
            var byNumber = _host.SaveId("BAS_BDMap", $"{{ 'FNumber': 'N', 'FName': 'by number', 'FBase': 'BD_Material', 'FDBConnection': {conn} }}");
            var byName = _host.SaveId("BAS_BDMap", $"{{ 'FNumber': 'L', 'FName': 'by name', 'FBase': 'BD_Material', 'FDBConnection': {conn} }}");
            var connection = Browse.Connection(_host, conn);
            // The SQL renames source columns to FMATERIALID, FNUMBER and FNAME, with the source
            // number also serving as the source id.
            const string sql = "select FMATNO as FMATERIALID, FMATNO as FNUMBER, FMATNAME as FNAME from SRC_MAT";

            // MapByNumber runs twice on the same map; the four expected rows show the second run
            // adds no entries.
            _service.MapByNumber(_host.Ctx, connection, new BDMaperInitArgs { BaseDataId = "BD_Material", BDSqlStr = sql, BDMapId = byNumber, OrgId = 1 });
            _service.MapByNumber(_host.Ctx, connection, new BDMaperInitArgs { BaseDataId = "BD_Material", BDSqlStr = sql, BDMapId = byNumber, OrgId = 1 });
            _service.MapByName(_host.Ctx, connection, new BDMaperInitArgs { BaseDataId = "BD_Material", BDSqlStr = sql, BDMapId = byName, OrgId = 1 });

            // Lists a map's entries joined with their name rows as "source id|dest id|dest
            // number|source name|dest name", in source id order.
            string Rows(long map) => string.Join(";", Scenario.Query(_host, $"select e.FSOURCEID, e.FDESTID, e.FDESTNUMBER, l.FSOURCENAME, l.FDESTNAME from T_BAS_BDMapEntry e join T_BAS_BDMapEntry_L l on l.FEntryId = e.FEntryId where e.FID = {map} order by e.FSOURCEID")
                .Rows.Cast<System.Data.DataRow>().Select(r => string.Join("|", r.ItemArray)));
            // M003 lies outside organisation 1 and M009 has no target, so both entries keep the
            // source name with empty target fields.
            var expected = $"M001|{m1}|M001|Bolt|Bolt;M002|{m2}|M002|Nut|Nut;M003|||Washer|;M009|||Unknown|";
            Assert.Equal(expected, Rows(byNumber));
            // MapByName keeps only the two matched entries, M001 and M002; unmatched names add no
            // entry.
            Assert.Equal(string.Join(";", expected.Split(';').Take(2)), Rows(byName));
        }
    }
}
