/*
 * Sets up what the tests start from, the way a user would: it writes rows into the source database
 * and saves connections, organizations, base data, EDI maps, base-data maps and bill solutions
 * through their forms, enabling the ones that must be enabled. Orders chains these steps in the
 * order they depend on one another: source rows, connection, base data, maps, then the solution.
 * Query, Scalar and Load read back what the host stored, and Enable throws, so a broken setup
 * stops a test at once.
 */
using System;
using System.Data;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.StandIn;
using Npgsql;

namespace IntegrationService.Tests
{
    /// <summary>
    /// The input a user brings, entered as the user does: source rows put into the source database,
    /// records saved through their forms, maps enabled, base data auto-mapped.
    /// </summary>
    public static class Scenario
    {
        /// <summary>
        /// M009 has no matching material in Orders, so order SO-3 cannot be mapped in full.
        /// </summary>
        public const string SourceRows = @"
create table SRC_CUSTOMER (FCUSTNO varchar(20) primary key, FCUSTNAME varchar(50));
create table SRC_MATERIAL (FMATNO varchar(20) primary key, FMATNAME varchar(50));
create table SRC_ORDER (FBILLNO varchar(20) primary key, FDATE timestamp, FCUSTNO varchar(20), FNOTE varchar(100));
create table SRC_ORDERENTRY (FENTRYKEY varchar(30) primary key, FBILLNO varchar(20), FMATNO varchar(20), FQTY numeric(18,2));
insert into SRC_CUSTOMER values ('C001','Customer one'),('C002','Customer two');
insert into SRC_MATERIAL values ('M001','Bolt'),('M002','Nut'),('M009','Unknown');
insert into SRC_ORDER values ('SO-1','2026-12-01','C001','first'),('SO-2','2026-12-02','C002','second'),('SO-3','2026-12-03','C001','bad line');
insert into SRC_ORDERENTRY values ('SO-1-1','SO-1','M001',5),('SO-1-2','SO-1','M002',7),('SO-2-1','SO-2','M002',1),('SO-3-1','SO-3','M009',2);";

        public static void Source(string sql)
        {
            // Runs directly on the source database, outside the host, so source tables are made
            // the way an outside system would make them.
            using (var c = new NpgsqlConnection(Host.SourceDatabase)) { c.Open(); using (var cmd = new NpgsqlCommand(sql, c)) cmd.ExecuteNonQuery(); }
        }

        /// <summary>
        /// Runs on the host's own database and returns the first result table.
        /// </summary>
        public static DataTable Query(StandInFixture host, string sql) { return DBUtils.ExecuteDataSet(host.Ctx, sql).Tables[0]; }

        /// <summary>
        /// Returns null when the query finds no row, and the first cell otherwise.
        /// </summary>
        public static object Scalar(StandInFixture host, string sql) { var t = Query(host, sql); return t.Rows.Count == 0 ? null : t.Rows[0][0]; }

        /// <summary>The connection record: the source database behind the TDS endpoint, password as typed.</summary>
        public static long Connection(StandInFixture host, string password = null, int? port = null)
        {
            // The user name, password and database come from the source database's own connection
            // string.
            var db = new NpgsqlConnectionStringBuilder(Host.SourceDatabase);
            // Each call saves a new record under a fresh number, so a test can call it as often as
            // it needs. The port defaults to the host's TDS endpoint.
            return host.SaveId("BAS_DBConnection", $@"{{ 'FNumber': 'SRC{Guid.NewGuid():N}', 'FName': 'source system', 'DBType': '0', 'ConnectionIP': '127.0.0.1',
                'Port': '{port ?? host.Settings.TdsPort}', 'UserName': '{db.Username}', 'Password': '{password ?? db.Password}', 'DBEntity': '{db.Database}' }}");
        }

        /// <summary>Source rows, base data, maps of customers and materials (auto-mapped), the order's enabled map and its solution.</summary>
        public static (long Connection, long OrderMap, long Solution) Orders(StandInFixture host, string excuteType = "ExcuteInSQL", string headFields = "")
        {
            Source(SourceRows);
            var conn = Connection(host);
            // Organization 1 is the one that the materials and the solution below refer to through
            // FUseOrgId.
            host.SaveId("ORG_Organizations", "{ 'Id': 1, 'FNumber': '100', 'FName': 'Head office' }");
            host.SaveId("BD_Customer", "{ 'FNumber': 'C001', 'FName': 'Customer one' }");
            host.SaveId("BD_Customer", "{ 'FNumber': 'C002', 'FName': 'Customer two' }");
            host.SaveId("BD_Material", "{ 'FNumber': 'M001', 'FName': 'Bolt', 'FUseOrgId': 1 }");
            host.SaveId("BD_Material", "{ 'FNumber': 'M002', 'FName': 'Nut', 'FUseOrgId': 1 }");
            // Customers and materials both get an enabled EDI map with key types 0, 1 and 2, and a
            // base-data map that matches the source key to FNumber. AutoMapBaseData then fills the
            // map table.
            foreach (var (form, table, key) in new[] { ("BD_Customer", "SRC_CUSTOMER", "FCUSTNO"), ("BD_Material", "SRC_MATERIAL", "FMATNO") })
            {
                Enable(host, "Bas_BillEDIMap", host.SaveId("Bas_BillEDIMap", $@"{{ 'FNumber': 'EDI-{form}', 'FObjectType': '{form}', 'FConnection': {conn}, 'FBDType': '1', 'FSourceBD': '{table}',
                    'FBillKeyFieldEDIMap': [ {{ 'FKeyType': '0', 'FKeyField': '{key}' }}, {{ 'FKeyType': '1', 'FKeyField': '{key}' }}, {{ 'FKeyType': '2', 'FKeyField': 'FNumber' }} ] }}"));
                var bdMap = host.SaveId("BAS_BDMap", $@"{{ 'FNumber': 'BDM-{form}', 'FName': '{form}', 'FBase': '{form}', 'FDBConnection': {conn}, 'FBDType': '1', 'FSourceBD': '{table}',
                    'FieldMapEntity': [ {{ 'SourceFieldKey': '{key}', 'DestFieldKey': 'FNumber', 'Matching': true }} ] }}");
                new Kingdee.BOS.App.IntegrationService.IntegrationService().AutoMapBaseData(host.Ctx, Load(host, "BAS_BDMap", bdMap));
            }
            // The lines entry marks FENTRYKEY as the line's own key and links each line to its
            // order through FBILLNO.
            var orderMap = host.SaveId("Bas_BillEDIMap", $@"{{ 'FNumber': 'EDI-SO', 'FObjectType': 'SAL_Order', 'FConnection': {conn}, 'FBDType': '1', 'FSourceBD': 'SRC_ORDER',
                'FBillKeyFieldEDIMap': [ {{ 'FKeyType': '0', 'FKeyField': 'FBILLNO' }}, {{ 'FKeyType': '1', 'FKeyField': 'FBILLNO' }}, {{ 'FKeyType': '2', 'FKeyField': 'FBillNo' }} ],
                'FEDIBillEntry': [ {{ 'FEntity': 'FEntity', 'FEDIBillFields': [ {{ 'FIsEntityKey': true, 'FSourceField': 'FENTRYKEY' }}, {{ 'FIsEntityKey': false, 'FSourceField': 'FBILLNO', 'FPSourceField': 'FBILLNO' }} ] }} ] }}");
            Enable(host, "Bas_BillEDIMap", orderMap);
            // headFields is placed directly after the last head field, so a non-empty value must
            // begin with a comma.
            var solution = host.SaveId("BAS_BsBillMap", $@"{{ 'FNumber': 'BM-SO', 'FName': 'orders', 'FBill': 'SAL_Order', 'FDBConnection': {conn}, 'FUseOrgId': 1, 'FExcuteType': '{excuteType}',
              'EMapEntity': [
                {{ 'TargetEntity': 'FBillHead', 'SourceBill': 'SRC_ORDER', 'BDType': '1', 'BillMapEntry': [
                    {{ 'DestFieldKey': 'FBillNo', 'DestFieldFieldName': 'FBILLNO', 'SourceFieldKey': 'FBILLNO' }},
                    {{ 'DestFieldKey': 'FDate', 'DestFieldFieldName': 'FDATE', 'SourceFieldKey': 'FDATE' }},
                    {{ 'DestFieldKey': 'FCustomerId', 'DestFieldFieldName': 'FCUSTOMERID', 'SourceFieldKey': 'FCUSTNO' }},
                    {{ 'DestFieldKey': 'FNote', 'DestFieldFieldName': 'FNOTE', 'SourceFieldKey': 'FNOTE' }}{headFields} ] }},
                {{ 'TargetEntity': 'FEntity', 'SourceBill': 'SRC_ORDERENTRY', 'BDType': '1', 'BillMapEntry': [
                    {{ 'DestFieldKey': 'FMaterialId', 'DestFieldFieldName': 'FMATERIALID', 'SourceFieldKey': 'FMATNO' }},
                    {{ 'DestFieldKey': 'FQty', 'DestFieldFieldName': 'FQTY', 'SourceFieldKey': 'FQTY' }} ] }} ] }}");
            // Enabling the solution needs the order map to be enabled already, which is why that
            // enable comes first.
            Enable(host, "BAS_BsBillMap", solution);
            return (conn, orderMap, solution);
        }

        public static void Enable(StandInFixture host, string formId, long id)
        {
            var result = OperationRunner.Run(host.Ctx, formId, "Enable", new object[] { id });
            // Joins all validation messages into one exception, so a failed setup shows why it
            // failed.
            if (!result.IsSuccess) throw new InvalidOperationException(string.Join("; ", result.ValidationErrors.Select(e => e.Message)));
        }

        public static Kingdee.BOS.Orm.DataEntity.DynamicObject Load(StandInFixture host, string formId, object id)
        {
            // Loads with the dynamic object type from the form's own metadata, so every field of
            // the form can be read by key.
            return new ViewService().LoadSingle(host.Ctx, id, MetaDataService.Definition(formId).Metadata.BusinessInfo.GetDynamicObjectType());
        }
    }
}
