/*
 * Reads, edits and imports the rows of the customer EDI map table filled by Scenario.Orders,
 * through the integration service's map-content calls. Each test gets a new fixture, because xUnit
 * makes a new instance per test and Dispose releases it, so edits from one test never reach
 * another. The constructor finds the customer map's table and the column that holds the target
 * number, and the tests read and write that column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Xunit;

namespace IntegrationService.Tests
{
    /// <summary>Reading, editing and importing mapping results, on the customers' map of the order scenario.</summary>
    public class MappingResultTests : IDisposable
    {
        private readonly StandInFixture _host = new StandInFixture();
        private readonly Kingdee.BOS.App.IntegrationService.IntegrationService _service = new Kingdee.BOS.App.IntegrationService.IntegrationService();
        private readonly long _conn;
        private readonly string _table, _target;
        public void Dispose() { _host.Dispose(); }

        public MappingResultTests()
        {
            _conn = Scenario.Orders(_host).Connection;
            // The map table name is read from the stored map record, not built from the map id.
            _table = (string)Scenario.Scalar(_host, "select FEDITABLE from T_BAS_BILLEDIMAP where FFORMID = 'BD_Customer'");
            // The type-"2" field map gives the generated column that holds the target FNumber.
            _target = _service.GetFieldMap(_host.Ctx, _conn, "BD_Customer", "2")["FNumber"];
        }

        /// <summary>
        /// Lists target values in FID order, for example "C001,C002" right after setup.
        /// </summary>
        private string Targets() => string.Join(",", Scenario.Query(_host, $"select {_target} from {_table} order by FID").Rows.Cast<DataRow>().Select(r => r[0]));

        [Fact]
        public void FieldMapsAndMappedFormsOfAConnection()
        {
            // Key type "0" gives the order map's source key and key type "2" gives its target key.
            // Type "4" has no row, and the call returns an empty map rather than null.
            Assert.Equal(new[] { "FBILLNO" }, _service.GetFieldMap(_host.Ctx, _conn, "SAL_Order", "0").Keys);
            Assert.Equal(new[] { "FBillNo" }, _service.GetFieldMap(_host.Ctx, _conn, "SAL_Order", "2").Keys);
            Assert.Empty(_service.GetFieldMap(_host.Ctx, _conn, "SAL_Order", "4"));
            // BD_Supplier has no map on this connection, so only the two mapped forms come back.
            Assert.Equal(new[] { "BD_Customer", "SAL_Order" }, _service.GetMappedBDIDs(_host.Ctx, _conn, new List<string> { "BD_Customer", "BD_Supplier", "SAL_Order" }).OrderBy(x => x));
        }

        [Fact]
        public void ContentPagesAndCounts()
        {
            // Called with 1 and 5, it returns only the second row, C002.
            var page = _service.GetBillMapContent(_host.Ctx, _conn, "BD_Customer", 1, 5, "");
            Assert.True(page.IsSuccess);
            Assert.Equal(_table, page.EdiTable);
            Assert.Equal(new[] { "C002" }, page.MapData.Rows.Cast<DataRow>().Select(r => r[_target]));
            Assert.Equal(2, _service.GetBillMapDataCount(_host.Ctx, _conn, "BD_Customer", ""));
            // The filter is a SQL condition on the map table, so it names the generated column.
            Assert.Equal(1, _service.GetBillMapDataCount(_host.Ctx, _conn, "BD_Customer", $"{_target} = 'C001'"));

            var missing = _service.GetBillMapContent(_host.Ctx, _conn, "BD_Supplier", 0, 5, "");
            Assert.False(missing.IsSuccess);
            // A form with no map fails with a message rather than an exception, and its count is
            // 0.
            Assert.Equal("当前基础资料映射方案未执行。", missing.ResultMessage);
            Assert.Equal(0, _service.GetBillMapDataCount(_host.Ctx, _conn, "BD_Supplier", ""));
        }

        [Fact]
        public void ContentNestsTheMapsOfItsBaseDataKeys()
        {
            Scenario.Source("create table SRC_ORG (FORGNO varchar(20)); create table SRC_MAT2 (FMATNO varchar(20))");
            var conn = Scenario.Connection(_host);
            // Saves a map whose key rows come in as raw JSON text. The form name is part of the
            // number, so each form's map has its own number.
            long Map(string form, string source, string keys) => _host.SaveId("Bas_BillEDIMap", $"{{ 'FNumber': 'N-{form}', 'FObjectType': '{form}', 'FConnection': {conn}, 'FBDType': '1', 'FSourceBD': '{source}', 'FBillKeyFieldEDIMap': [ {keys} ] }}");
            var org = Map("ORG_Organizations", "SRC_ORG", "{ 'FKeyType': '1', 'FKeyField': 'FORGNO' }, { 'FKeyType': '2', 'FKeyField': 'FNumber' }");
            // The type-4 key FUseOrgId is an organization field, which is what makes the content
            // nest the organization map.
            var material = Map("BD_Material", "SRC_MAT2", "{ 'FKeyType': '1', 'FKeyField': 'FMATNO' }, { 'FKeyType': '2', 'FKeyField': 'FNumber' }, { 'FKeyType': '4', 'FKeyField': 'FUseOrgId' }");
            Scenario.Enable(_host, "Bas_BillEDIMap", org);
            Scenario.Enable(_host, "Bas_BillEDIMap", material);

            var content = _service.GetBillMapContent(_host.Ctx, conn, "BD_Material", 0, 10, "");

            var orgColumn = _service.GetFieldMap(_host.Ctx, conn, "BD_Material", "4")["FUseOrgId"];
            // The nested map is keyed by the material table's column for FUseOrgId, and it carries
            // the organization map's table and its type-1 and type-2 keys.
            var nested = content.BillMapRefInfos[orgColumn];
            Assert.Equal($"T_EDI_H{org}", nested.EdiTable);
            Assert.Equal(new[] { "FORGNO" }, nested.SourceMapFieldDic.Keys);
            Assert.Equal(new[] { "FNumber" }, nested.DestMapFieldDic.Keys);
            Assert.Equal("FUseOrgId", content.BaseDataFieldDic.Single().Key);
        }

        /// <summary>
        /// Builds the object SaveBDMapContent reads: an Entity collection with one row that holds
        /// the row's FID as MapId and the new value under the target column.
        /// </summary>
        private DynamicObject Edited(long mapId, string value)
        {
            var rowType = new DynamicObjectType("MapContent.Entity");
            var type = new DynamicObjectType("MapContent");
            type.Register(new DynamicProperty("Entity") { CollectionItemType = rowType });
            var obj = new DynamicObject(type);
            var row = new DynamicObject(rowType);
            row["MapId"] = mapId;
            row[_target] = value;
            ((DynamicObjectCollection)obj["Entity"]).Add(row);
            return obj;
        }

        [Fact]
        public void EditChangesOnlyTheEditedRowAndRefusesADuplicateTarget()
        {
            var ids = Scenario.Query(_host, $"select FID from {_table} order by FID").Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r[0])).ToArray();
            // Setting the first row to C002 would repeat the second row's target, so the save is
            // refused and both rows stay as they were.
            var refused = _service.SaveBDMapContent(_host.Ctx, new List<string> { _target }, Edited(ids[0], "C002"), _table);
            Assert.False(refused.IsSuccess);
            Assert.StartsWith("在映射查询结果中，发现以下金蝶云基础资料存在重复数据", refused.FormTitle);
            Assert.Equal("C001,C002", Targets());

            // C009 has no saved customer, yet the edit is accepted, so editing checks for
            // duplicates but not for existence.
            Assert.True(_service.SaveBDMapContent(_host.Ctx, new List<string> { _target }, Edited(ids[0], "C009"), _table).IsSuccess);
            Assert.Equal("C009,C002", Targets());
        }

        [Fact]
        public void ImportRefusesUnknownValuesAndIdsAndUpdatesOtherwise()
        {
            var ids = Scenario.Query(_host, $"select FID from {_table} order by FID").Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r[0])).ToArray();
            DataSet Import(params (long Id, string Value)[] rows)
            {
                // The table name carries the form and the connection, joined by a comma.
                var table = new DataTable("BD_Customer," + _conn);
                table.Columns.Add("FMapID"); table.Columns.Add(_target);
                foreach (var r in rows) table.Rows.Add(r.Id, r.Value);
                var ds = new DataSet(); ds.Tables.Add(table); return ds;
            }
            // One row has a value with no customer and one has an id with no map row. Both are
            // listed in FormTitle, and nothing is changed.
            var refused = _service.ImportBDMapContent(_host.Ctx, Import((ids[0], "NOPE"), (999, "C001")));
            Assert.Matches("以下数据在金蝶云中找不到，无法引入：\\s*\\(NOPE\\)", refused.FormTitle);
            Assert.Matches("以下数据的内码在映射表里面没有找到，无法引入：\\s*999", refused.FormTitle);
            Assert.Equal("C001,C002", Targets());

            // C003 must exist as a customer before an import may point a row at it.
            _host.SaveId("BD_Customer", "{ 'FNumber': 'C003', 'FName': 'Customer three' }");
            Assert.True(_service.ImportBDMapContent(_host.Ctx, Import((ids[1], "C003"))).IsSuccess);
            Assert.Equal("C001,C003", Targets());
        }

        [Fact]
        public void BulkInsertPutsATableIntoItsTable()
        {
            // The DataTable's name is the table the rows go into, and its columns match that
            // table's columns.
            var table = new DataTable("T_BAS_CustomSQL");
            table.Columns.Add("FID", typeof(long)); table.Columns.Add("FSQLTitle"); table.Columns.Add("FCUSTOMSQL");
            table.Rows.Add(7L, "orders", "select * from SRC_ORDER");
            _service.BulkInsertCustomSQL(_host.Ctx, table);
            Assert.Equal("orders|select * from SRC_ORDER", string.Join("|", Scenario.Query(_host, "select FSQLTitle, FCUSTOMSQL from T_BAS_CustomSQL where FID = 7").Rows[0].ItemArray));
        }
    }
}
