/*
 * Runs the service's configuration forms (EDI maps, bill solutions, base-data sync plans,
 * integration connections) through OperationRunner against a shared StandInFixture, with source
 * tables created directly in the source database. Most tests first save a connection with
 * Scenario.Connection and then save or enable records that point at it. The checks cover error
 * messages, status fields, schedule statuses and the tables and columns that enabling creates.
 * Because the fixture is shared across the class, each test makes its own connection and source
 * table so that uniqueness checks and stored rows from other tests do not collide.
 */
using System;
using System.Linq;
using Kingdee.BOS.Core;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.StandIn;
using Xunit;

namespace IntegrationService.Tests
{
    /// <summary>The operations of the service's own configuration forms, run as a user runs them.</summary>
    public class ConfigurationFormTests : IClassFixture<StandInFixture>
    {
        /// <summary>
        /// Shared by every test in the class through IClassFixture, so records saved by one test
        /// stay visible to the others.
        /// </summary>
        private readonly StandInFixture _host;
        public ConfigurationFormTests(StandInFixture host) { _host = host; }

        /// <summary>
        /// Returns the JSON of an EDI map with a source key row of type 1 and a target key row of
        /// type 2. A conn of 0 drops FConnection entirely, which gives a map with no connection.
        /// Doubled braces in the interpolated string come out as single braces.
        /// </summary>
        private string Map(string number, long conn, string form = "BD_Customer", string bdType = "1", string source = "SRC_CUST2") =>
            $@"{{ 'FNumber': '{number}', 'FObjectType': '{form}', {(conn == 0 ? "" : $"'FConnection': {conn},")} 'FBDType': '{bdType}', 'FSourceBD': '{source}',
                 'FBillKeyFieldEDIMap': [ {{ 'FKeyType': '1', 'FKeyField': 'FCUSTNO' }}, {{ 'FKeyType': '2', 'FKeyField': 'FNumber' }} ] }}";

        /// <summary>
        /// Collects only the message texts, so an assertion can compare whole lists, including
        /// their order.
        /// </summary>
        private string[] Errors(Kingdee.BOS.Core.DynamicForm.IOperationResult r) => r.ValidationErrors.Select(e => e.Message).ToArray();

        [Fact]
        public void EdiMapIsUniqueThenEnableBuildsItsTableAndDisableDropsItOnlyWhenEmpty()
        {
            // The map's key fields are read from this table, so column types set here carry over
            // into the EDI table that enabling builds.
            Scenario.Source("create table SRC_CUST2 (FCUSTNO varchar(20) primary key, FCUSTNAME varchar(50), FCREDIT numeric(18,2))");
            var conn = Scenario.Connection(_host);
            // The Replace targets the only "] }" in Map's text, which closes the key array. It
            // adds FCUSTID as a second type-2 key and FCREDIT as a type-3 key, so this map has
            // four key rows.
            var id = _host.SaveId("Bas_BillEDIMap", Map("EDI-1", conn).Replace("] }", ", { 'FKeyType': '2', 'FKeyField': 'FCUSTID' }, { 'FKeyType': '3', 'FKeyField': 'FCREDIT' } ] }"));

            // Same number, connection and form as the saved map, so two errors are expected in
            // order: one for the number and one for the connection-and-form pair.
            var again = _host.Save("Bas_BillEDIMap", Map("EDI-1", conn));
            Assert.Equal(new[] { "方案编码为“EDI-1”的映射关系设置已存在！", "源系统连接“source system”下，“客户”的映射关系设置已存在！" }, Errors(again));
            // Saves several objects in one operation, so uniqueness is also checked among the new
            // objects, not only against stored ones.
            Kingdee.BOS.Core.DynamicForm.IOperationResult Batch(params string[] maps) => OperationRunner.Run(_host.Ctx, "Bas_BillEDIMap", "Save",
                maps.Select(m => ObjectJson.FromJson(_host.Ctx, "Bas_BillEDIMap", Newtonsoft.Json.Linq.JObject.Parse(m))).ToArray());
            // Both new maps clash on the connection-and-form pair, with EDI-1 and with each other,
            // so each of the two reports that error.
            Assert.Equal(2, Errors(Batch(Map("EDI-6", conn), Map("EDI-7", conn))).Count(e => e.Contains("“客户”的映射关系设置已存在")));
            // Same number but different forms on the connection gives only the number error, once
            // per object. No pair error appears, because no map exists yet for material or order
            // on this connection.
            Assert.Equal(new[] { "方案编码为“EDI-8”的映射关系设置已存在！", "方案编码为“EDI-8”的映射关系设置已存在！" }, Errors(Batch(Map("EDI-8", conn, "BD_Material"), Map("EDI-8", conn, "SAL_Order"))));

            // Enabling is the step that assigns FMapField to each key row and creates the table
            // checked below.
            Scenario.Enable(_host, "Bas_BillEDIMap", id);
            var map = Scenario.Load(_host, "Bas_BillEDIMap", id);
            Assert.Equal($"T_EDI_H{id}", map["FEDITable"]);
            Assert.Equal($"FEDIH{id}", map["FEDIPKField"]);
            // Maps each key field to the column name that enabling gave it, so the column checks
            // do not depend on the generated names.
            var keys = ((Kingdee.BOS.Orm.DataEntity.DynamicObjectCollection)map["FBillKeyFieldEDIMap"]).ToDictionary(r => (string)r["FKeyField"], r => (string)r["FMapField"]);
            // PostgreSQL stores unquoted names in lower case, so the table name is queried in
            // lower case. Column names are upper-cased to match FMapField. Type and length are
            // joined as text: varchar(20) gives "character varying20", and bigint, whose length is
            // null, gives just "bigint".
            var columns = Scenario.Query(_host, $"select column_name, data_type, character_maximum_length from information_schema.columns where table_name = 't_edi_h{id}'")
                .Rows.Cast<System.Data.DataRow>().ToDictionary(r => ((string)r[0]).ToUpperInvariant(), r => r[1] + "" + r[2]);
            // The source key column keeps the length of SRC_CUST2.FCUSTNO, varchar(20).
            Assert.Equal("character varying20", columns[keys["FCUSTNO"]]);
            Assert.Equal("character varying100", columns[keys["FNumber"]]);
            Assert.Equal("bigint", columns[$"FEDIH{id}"]);
            // FCUSTID is a type-2 key like FNumber, yet it gets bigint while FNumber gets
            // varchar(100), so the column type follows the field and not the key type.
            Assert.Equal("bigint", columns[keys["FCUSTID"]]);
            // The type-3 key FCREDIT keeps the scale 2 of the source numeric(18,2) column.
            Assert.Equal(2, Convert.ToInt32(Scenario.Scalar(_host, $"select numeric_scale from information_schema.columns where table_name = 't_edi_h{id}' and column_name = '{keys["FCREDIT"].ToLowerInvariant()}'")));

            // One row in the map table is enough to block disabling.
            Scenario.Query(_host, $"insert into T_EDI_H{id} (FID) values (1)");
            var refused = OperationRunner.Run(_host.Ctx, "Bas_BillEDIMap", "Disable", new object[] { id });
            Assert.False(refused.IsSuccess);
            // The single refusal message names the map's form, 客户 for BD_Customer.
            Assert.Contains("客户", Errors(refused).Single());
            Scenario.Query(_host, $"delete from T_EDI_H{id}");
            Assert.True(OperationRunner.Run(_host.Ctx, "Bas_BillEDIMap", "Disable", new object[] { id }).IsSuccess);
            // Scalar returns null when the query finds no row, so null means the table was
            // dropped.
            Assert.Null(Scenario.Scalar(_host, $"select 1 from information_schema.tables where table_name = 't_edi_h{id}'"));
        }

        [Fact]
        public void EnableRefusesAMapWithoutConnectionOrWithAMissingCustomSql()
        {
            var conn = Scenario.Connection(_host);
            // Map with conn 0 carries no FConnection at all.
            var noConnection = _host.SaveId("Bas_BillEDIMap", Map("EDI-2", 0, "BD_Material"));
            // Base-data type "2" makes the source a custom SQL looked up by its title, and this
            // title has no record.
            var missingSql = _host.SaveId("Bas_BillEDIMap", Map("EDI-3", conn, "SAL_Order", "2", "no such title"));
            Assert.Equal(new[] { "请先填写源系统连接！" }, Errors(OperationRunner.Run(_host.Ctx, "Bas_BillEDIMap", "Enable", new object[] { noConnection })));
            Assert.Equal(new[] { "自定义SQL“no such title”不存在，不能启用！" }, Errors(OperationRunner.Run(_host.Ctx, "Bas_BillEDIMap", "Enable", new object[] { missingSql })));
        }

        [Fact]
        public void BillSolutionEnablesOnlyWithAnEnabledMapAndItsCustomSql()
        {
            // The table exists so that the enabled map EDI-4 below has a source to read.
            Scenario.Source("create table SRC_CUST3 (FCUSTNO varchar(20) primary key)");
            var conn = Scenario.Connection(_host);
            // The solution maps the customer number from the source column FCUSTNO. BDType and
            // SourceBill are parameters, so the same shape serves both the table case and the
            // custom SQL case.
            string Solution(string number, string bdType, string source) => $@"{{ 'FNumber': '{number}', 'FName': 'customers', 'FBill': 'BD_Customer', 'FDBConnection': {conn},
                'EMapEntity': [ {{ 'TargetEntity': 'FBillHead', 'SourceBill': '{source}', 'BDType': '{bdType}', 'BillMapEntry': [ {{ 'DestFieldKey': 'FNumber', 'DestFieldFieldName': 'FNUMBER', 'SourceFieldKey': 'FCUSTNO' }} ] }} ] }}";
            var solution = _host.SaveId("BAS_BsBillMap", Solution("S-1", "1", "SRC_CUST3"));
            var refused = OperationRunner.Run(_host.Ctx, "BAS_BsBillMap", "Enable", new object[] { solution });
            Assert.False(refused.IsSuccess);
            // After the refusal, StartStatus stays "B". A successful enable sets it to "A".
            Assert.Equal("B", Scenario.Load(_host, "BAS_BsBillMap", solution)["StartStatus"]);

            Scenario.Enable(_host, "Bas_BillEDIMap", _host.SaveId("Bas_BillEDIMap", Map("EDI-4", conn, "BD_Customer", "1", "SRC_CUST3")));
            // Statuses is static, so it is cleared first to make sure the value read below comes
            // from this enable.
            ScheduleBusinessServiceHelper.Statuses.Clear();
            Assert.True(OperationRunner.Run(_host.Ctx, "BAS_BsBillMap", "Enable", new object[] { solution }).IsSuccess);
            Assert.Equal("A", Scenario.Load(_host, "BAS_BsBillMap", solution)["StartStatus"]);
            // Enabling a bill solution records DATA_REMOVAL under the key "BAS_BillMap".
            Assert.Equal(ScheduleStatus.DATA_REMOVAL, ScheduleBusinessServiceHelper.Statuses["BAS_BillMap"]);

            // The connection now has an enabled customer map, so the only thing left to fail is
            // the custom SQL title that has no record.
            var customSql = _host.SaveId("BAS_BsBillMap", Solution("S-2", "2", "missing title"));
            Assert.Contains("missing title", Errors(OperationRunner.Run(_host.Ctx, "BAS_BsBillMap", "Enable", new object[] { customSql })).Single());
        }

        [Fact]
        public void PlanEnablesOnlyWhenItsBaseDataIsMappedAndARunningPlanKeepsItsSolutionsEnabled()
        {
            // The plan's solution maps orders whose FCUSTNO points at a customer, so the plan
            // needs a customer map on its connection.
            Scenario.Source("create table SRC_CUST4 (FCUSTNO varchar(20) primary key); create table SRC_ORD4 (FBILLNO varchar(20), FCUSTNO varchar(20))");
            var conn = Scenario.Connection(_host);
            var solution = _host.SaveId("BAS_BsBaseDataSync", $@"{{ 'FNumber': 'BDS-1', 'FName': 'orders by plan', 'FBill': 'SAL_Order', 'FDBConnection': {conn},
                'EMapEntity': [ {{ 'TargetEntity': 'FBillHead', 'SourceBill': 'SRC_ORD4', 'BDType': '1', 'BillMapEntry': [
                    {{ 'DestFieldKey': 'FCustomerId', 'DestFieldFieldName': 'FCUSTOMERID', 'SourceFieldKey': 'FCUSTNO' }} ] }} ] }}");
            var plan = _host.SaveId("BAS_BsBaseDataSyncPlan", $@"{{ 'FNumber': 'PLAN-1', 'FName': 'plan', 'FConnection': {conn}, 'BDSyncPlanScope': [ {{ 'FSyncSolution': {solution} }} ],
                'BDSyncPlanOrder': [ {{ 'FSeqBaseID': 'SAL_Order', 'SEQ': 1 }} ] }}");

            // No customer map exists yet, so the single error names the customer form.
            var refused = OperationRunner.Run(_host.Ctx, "BAS_BsBaseDataSyncPlan", "Enable", new object[] { plan });
            Assert.Contains("客户", Errors(refused).Single());
            // A refused plan keeps FStatus "A". A plan that is enabled becomes "R".
            Assert.Equal("A", Scenario.Load(_host, "BAS_BsBaseDataSyncPlan", plan)["FStatus"]);

            // The map is only saved, never enabled, and that is enough for the plan to enable.
            _host.SaveId("Bas_BillEDIMap", Map("EDI-5", conn, "BD_Customer", "1", "SRC_CUST4"));
            ScheduleBusinessServiceHelper.Statuses.Clear();
            Assert.True(OperationRunner.Run(_host.Ctx, "BAS_BsBaseDataSyncPlan", "Enable", new object[] { plan }).IsSuccess);
            Assert.Equal("R", Scenario.Load(_host, "BAS_BsBaseDataSyncPlan", plan)["FStatus"]);
            Assert.Equal(ScheduleStatus.Disable, ScheduleBusinessServiceHelper.Statuses["BAS_BillMap"]);

            // While the plan is running, its solution cannot be disabled, and the error names the
            // plan by its number.
            var stillRunning = OperationRunner.Run(_host.Ctx, "BAS_BsBaseDataSync", "Disable", new object[] { solution });
            Assert.Contains("PLAN-1", Errors(stillRunning).Single());
            // Moving all localized plan rows to another locale still yields the plan number in the
            // message, so the message does not rest on a name row for the user's locale.
            Scenario.Query(_host, "update T_BAS_BDSYNCPLAN_L set FLOCALEID = 1033");
            Assert.Contains("PLAN-1", Errors(OperationRunner.Run(_host.Ctx, "BAS_BsBaseDataSync", "Disable", new object[] { solution })).Single());
            // Disabling the plan first frees its solution. The schedule status then records
            // BUSINESS_DATA_SYNCHRONIZATION.
            Assert.True(OperationRunner.Run(_host.Ctx, "BAS_BsBaseDataSyncPlan", "Disable", new object[] { plan }).IsSuccess);
            Assert.True(OperationRunner.Run(_host.Ctx, "BAS_BsBaseDataSync", "Disable", new object[] { solution }).IsSuccess);
            Assert.Equal(ScheduleStatus.BUSINESS_DATA_SYNCHRONIZATION, ScheduleBusinessServiceHelper.Statuses["BAS_BillMap"]);
        }

        [Fact]
        public void ConnectionSaveStoresThePasswordCipheredOnceAndASyncReadsItBack()
        {
            var conn = Scenario.Connection(_host);
            // Scenario.Connection saves the source database's own password, so the stored value
            // must differ from the typed one.
            var stored = (string)Scenario.Load(_host, "BAS_DBConnection", conn)["Password"];
            Assert.NotEqual("postgres", stored);
            // The first UTF-16 code unit of the stored text has high byte 0x4E, which is the range
            // the typed-password case below also starts in.
            Assert.Equal(0x4E, System.Text.Encoding.BigEndianUnicode.GetBytes(stored)[0]);

            var record = Scenario.Load(_host, "BAS_DBConnection", conn);
            // Saving the loaded record again must leave the stored value unchanged, so an already
            // ciphered password is not ciphered a second time.
            Assert.True(OperationRunner.Run(_host.Ctx, "BAS_DBConnection", "Save", new[] { record }).IsSuccess);
            Assert.Equal(stored, Scenario.Load(_host, "BAS_DBConnection", conn)["Password"]);

            var service = new Kingdee.BOS.App.IntegrationService.IntegrationService();
            // TestConnection opens the source with the stored password, which shows that the
            // service reads the cipher back to the typed password.
            Assert.True(service.TestConnection(_host.Ctx, Browse.Connection(_host, conn)));

            // A typed password that starts with a character of U+4E00..U+4EFF is ciphered too.
            Scenario.Source("do $$ begin if not exists (select from pg_roles where rolname = 'src_cn') then create role src_cn login; end if; end $$; alter role src_cn password '丁pw'");
            // Port and database are those of the source endpoint. Only the role and its password
            // differ from Scenario.Connection.
            var cn = _host.SaveId("BAS_DBConnection", $@"{{ 'FNumber': 'SRC-CN', 'FName': 'source system', 'DBType': '0', 'ConnectionIP': '127.0.0.1', 'Port': '{_host.Settings.TdsPort}',
                'UserName': 'src_cn', 'Password': '丁pw', 'DBEntity': '{new Npgsql.NpgsqlConnectionStringBuilder(Host.SourceDatabase).Database}' }}");
            // Even though the typed password starts in the same range as the cipher, it is still
            // ciphered on its first save.
            Assert.NotEqual("丁pw", Scenario.Load(_host, "BAS_DBConnection", cn)["Password"]);
            Assert.True(service.TestConnection(_host.Ctx, Browse.Connection(_host, cn)));
        }
    }
}
