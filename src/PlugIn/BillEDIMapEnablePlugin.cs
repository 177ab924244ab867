/*
 * Builds a per-record EDI result table when base info settings are enabled. Before the operation
 * transaction, GenEDIInfos creates two in-memory tables, and GenEDIInfo fills them for each
 * selected record while producing the DDL. GenEDIInfos then batch-updates the stored table and
 * column names and runs the DDL. GenEDIInfo names the table from the record Id and gives each
 * key-field row a column alias. It passes the source-side and target-side aliases to two helpers,
 * which probe the real columns and emit add-column and index statements. ConnectValidator is
 * registered on the header entity.
 */
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.ElementService;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.WebApi.ServicesStub;
using Kingdee.BOS.Log;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Util;
using Kingdee.BOS.Contracts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Kingdee.BOS.App.IntegrationService.PlugIn
{
    [Description("基本信息设置启用插件")]
    public class BillEDIMapEnablePlugin : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// Every EDI table starts with a single int FID column; all other columns are added
        /// afterwards by statements built from probed schemas.
        /// </summary>
        private const string EDICreateSQL = "Create Table {0} (FID int NOT NULL)";

        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FConnection");
            e.FieldKeys.Add("FObjectType");
            e.FieldKeys.Add("FBDType");
            e.FieldKeys.Add("FSourceBD");
            e.FieldKeys.Add("FEDITable");
            e.FieldKeys.Add("FEDIPKField");
            e.FieldKeys.Add("FKeyType");
            e.FieldKeys.Add("FKeyField");
            e.FieldKeys.Add("FMapField");
            base.OnPreparePropertys(e);
        }

        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            // The generated names are written onto the selected entities inside GenEDIInfos, so
            // they are set before the base hook and the rest of the operation run.
            GenEDIInfos(e.SelectedRows);
            base.BeforeExecuteOperationTransaction(e);
        }

        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            e.Validators.Add(new ConnectValidator() { EntityKey = "FBillHead" });
            base.OnAddValidators(e);
        }

        /// <summary>
        /// 生存EDI表的信息
        /// </summary>
        private void GenEDIInfos(IEnumerable<ExtendedDataEntity> selectedRows)
        {
            List<string> sqlList = new List<string>();

            // EDI表头
            DataTable headTable = GetHeadTable();

            // EDI单据关键字字段
            DataTable fieldsTable = GetFieldsTable();

            // 循环数据
            foreach (var selectedRow in selectedRows)
            {
                // Each call adds one head row and that record's field rows to the shared tables,
                // and returns the record's statements in execution order.
                sqlList.AddRange(GenEDIInfo(selectedRow.DataEntity, headTable, fieldsTable));
            }

            // 更新EDI表头记录
            if (headTable.Rows.Count > 0)
            {
                // Writes FEDITABLE and FEDIPKFIELD back to the stored map header, matched on FID,
                // one row per record processed.
                var updateBatchParamHead = new BatchSqlParam("T_BAS_BILLEDIMAP", headTable);
                updateBatchParamHead.AddSetExpression("FEDITABLE", KDDbType.AnsiString, "FEDITABLE");
                updateBatchParamHead.AddSetExpression("FEDIPKFIELD", KDDbType.AnsiString, "FEDIPKFIELD");
                updateBatchParamHead.AddWhereExpression("FID", KDDbType.Int64, "FID");

                DBUtils.BatchUpdate(Context, updateBatchParamHead);
            }

            // 更新EDI关键字段映射
            if (fieldsTable.Rows.Count > 0)
            {
                // Writes each key-field row's generated alias into FMAPFIELD, matched on its
                // FPKID.
                var updateBatchParamField = new BatchSqlParam("T_BAS_BILLKEYFIELDEDIMAP", fieldsTable);
                updateBatchParamField.AddSetExpression("FMAPFIELD", KDDbType.AnsiString, "FMAPFIELD");
                updateBatchParamField.AddWhereExpression("FPKID", KDDbType.Int64, "FPKID");
                DBUtils.BatchUpdate(Context, updateBatchParamField);
            }

            // 创建结果表
            if (sqlList.Count > 0)
            {
                // Statements run in list order: create table, primary key, source columns and
                // indexes, then target columns and indexes. A column must exist before an index on
                // it is created.
                DBUtils.ExecuteBatch(Context, sqlList, sqlList.Count);
            }
        }

        /// <summary>
        /// 生成EDI关键字段信息
        /// </summary>
        /// <returns></returns>
        private DataTable GetFieldsTable()
        {
            // The schema mirrors the two columns the batch update reads: FPKID as the match key
            // and FMAPFIELD as the value.
            DataTable fieldsTable = new DataTable("T_BAS_BILLKEYFIELDEDIMAP"); // EDI关键字段

            // 构建Schema
            DataColumn column;
            column = new DataColumn();
            column.DataType = typeof(long);
            column.ColumnName = "FPKID";
            fieldsTable.Columns.Add(column);

            column = new DataColumn();
            column.DataType = typeof(string);
            column.ColumnName = "FMAPFIELD";
            fieldsTable.Columns.Add(column);

            return fieldsTable;
        }

        /// <summary>
        /// 生成EDI表头信息
        /// </summary>
        /// <returns></returns>
        private DataTable GetHeadTable()
        {
            // Column names here must match those used in the set and where expressions of the
            // header batch update.
            DataTable headTable = new DataTable("T_BAS_BILLEDIMAP"); // EDI表头

            // 构建Schema
            DataColumn column;
            column = new DataColumn();
            column.DataType = typeof(long);
            column.ColumnName = "FID";
            headTable.Columns.Add(column);

            column = new DataColumn();
            column.DataType = typeof(string);
            column.ColumnName = "FEDITABLE";
            headTable.Columns.Add(column);

            column = new DataColumn();
            column.DataType = typeof(string);
            column.ColumnName = "FEDIPKFIELD";
            headTable.Columns.Add(column);
            return headTable;
        }

        /// <summary>
        /// 生存EDI表的信息
        /// </summary>
        private List<string> GenEDIInfo(DynamicObject selectedRow, 
            DataTable headTable, DataTable fieldsTable)
        {
            // SQL描述
            // 1. EDI头表
            // 2. EDI源表、元表索引
            // 3. EDI源表、元表索引
            // 4. EDI源表、元表主键
            List<string> sqlList = new List<string>();
            // The record Id drives every generated name; for example, Id 1001 gives table
            // T_EDI_H1001, constraint PK_EDI_H1001, index prefix IDX_EDI_H1001 and head key column
            // FEDIH1001.
            long billMapId = Convert.ToInt64(selectedRow["Id"]);

            // 单据对象
            DynamicObject objType = selectedRow["FObjectType"] as DynamicObject;
            // Without a form object, no head row or field rows are added and no DDL is produced
            // for this record.
            if (objType == null)
            {
                return sqlList;
            }

            string formId = objType["Id"].ToString();

            var service = ServiceHelper.GetService<IMetaDataService>();
            var formMetadata = service.Load(Context, formId, true) as FormMetadata;
            BusinessInfo tempBusinessInfo = formMetadata?.BusinessInfo;
            if (tempBusinessInfo == null)
            {
                return sqlList;
            }
            // This is the root entity's primary key column. When it is blank, no head key column
            // is mapped and the _DP index is skipped.
            string formIdPkName = tempBusinessInfo.RootTable.Entity.EntryPkFieldName;

            string ediHeadIndex = $"IDX_EDI_H{billMapId}";
            string ediPKMapHeadField = $"FEDIH{billMapId}";
            if (string.IsNullOrWhiteSpace(formIdPkName))
            {
                ediPKMapHeadField = string.Empty;
            }

            // 翻写表头
            var headRow = headTable.NewRow();
            string ediHeadTable = $"T_EDI_H{billMapId}";
            headRow["FID"] = billMapId;
            headRow["FEDITABLE"] = ediHeadTable;
            headRow["FEDIPKFIELD"] = ediPKMapHeadField;
            // The head row is queued for the batch update here, although the table itself is
            // created only later by the DDL batch.
            headTable.Rows.Add(headRow);
            // The same names are written onto the entity so that it matches what is stored in
            // T_BAS_BILLEDIMAP.
            selectedRow["FEDITable"] = ediHeadTable;
            selectedRow["FEDIPKField"] = ediPKMapHeadField;

            // EDI表
            sqlList.Add(string.Format(EDICreateSQL, ediHeadTable));
            // FID is the primary key, so every EDI row needs a distinct, non-null FID.
            sqlList.Add($" alter table {ediHeadTable} add constraint PK_EDI_H{billMapId} primary key (FID) ");

            // EDI关键字段信息
            HashSet<string> sourceBillPKFields = new HashSet<string>();  // 源表单据主键字段
            HashSet<string> sourceTablePKFields = new HashSet<string>();  // 源表表体主键字段
            HashSet<string> destBillPKFields = new HashSet<string>();     // 目标表单据主键字段

            List<string> sourceFields = new List<string>();  // 源表字段集合
            Dictionary<string, string> destFieldDic = new Dictionary<string, string>();  // 目标表字段组装（EDI字段 → 目标字段）

            // 字段全集合（包括关联字段）
            HashSet<string> allFields = new HashSet<string>();

            // The target root key is mapped to the head key column, so the target select includes
            // it and an index can be built on it.
            if (!string.IsNullOrWhiteSpace(formIdPkName))
            {
                destFieldDic.Add(ediPKMapHeadField, formIdPkName);
                allFields.Add(ediPKMapHeadField);
            }

            // 字段描述
            DynamicObjectCollection ediTableFields = selectedRow["FBillKeyFieldEDIMap"] as DynamicObjectCollection;
            foreach (DynamicObject billKeyFieldEDIMap in ediTableFields)
            {
                // The alias is generated, and its field row queued, before the key type is
                // examined, so every row gets FMAPFIELD written whatever its type.
                string ediFieldName = GenEDIFieldInfo(billKeyFieldEDIMap, fieldsTable);

                string keyType = billKeyFieldEDIMap["FKeyType"]  as string;
                string keyField = billKeyFieldEDIMap["FKeyField"] as string;
                // Types 0, 1 and 3 become source columns, selected as keyField aliased to the EDI
                // name; types 2 and 4 become target columns. Types 0, 1 and 2 also join the _SP,
                // _SB or _DB index. Any other value only enters allFields and yields no column.
                switch (keyType)
                {
                    case "0": // 源表表体主键
                        sourceTablePKFields.Add(ediFieldName);
                        sourceFields.Add($" {keyField} as {ediFieldName} ");
                        break;
                    case "1": // 源单单据主键
                        sourceBillPKFields.Add(ediFieldName);
                        sourceFields.Add($" {keyField} as {ediFieldName} ");
                        break;
                    case "2": // 目标单据主键
                              // 目标单据选中行的时候，需要根据该字段制作字典
                        destBillPKFields.Add(ediFieldName);
                        // Dictionary.Add throws on a repeated alias; the head key uses the FEDIH
                        // prefix and rows use FEDIF, so those two kinds never clash.
                        destFieldDic.Add(ediFieldName, keyField);
                        break;
                    case "3":
                        sourceFields.Add($" {keyField} as {ediFieldName} ");
                        break;
                    case "4":
                        destFieldDic.Add(ediFieldName, keyField);
                        break;
                }
                // allFields is the filter both helpers use to decide which probed columns become
                // EDI columns.
                allFields.Add(ediFieldName);
            }

            // Source statements are listed before target statements, so source columns are added
            // to the table first.
            sqlList.AddRange(GetSourceFieldSqlList(selectedRow, sourceBillPKFields, sourceTablePKFields, sourceFields, ediHeadTable, ediHeadIndex, allFields));
            sqlList.AddRange(GetDestFieldSqlList(selectedRow, destBillPKFields, destFieldDic, tempBusinessInfo, ediHeadTable, ediHeadIndex, ediPKMapHeadField, allFields));

            return sqlList;
        }

        // 获取来源CreateSQL
        private List<string> GetSourceFieldSqlList(DynamicObject selectedRow, 
            HashSet<string> sourceBillPKFields, HashSet<string> sourceTablePKFields, List<string> sourceFields, string ediTable, string ediIndex,
            HashSet<string> allFields)
        {
            List<string> sqlList = new List<string>();
            List<string> tempSBIndexs = new List<string>();
            List<string> tempSPIndexs = new List<string>();

            // 引用列句柄
            DynamicObject integrationConnection = selectedRow["FConnection"] as DynamicObject;
            // This is the database handle for the integration connection; the source schema is
            // probed there, not in the local database.
            IIntergationDBServer intergationDBServer = IntegrationInitServer.IntegrationInitHelper.GetIntegrationDBServer(integrationConnection);

            string bdType = selectedRow["FBDType"] as string;  // 1:来源是元表；2：来源是自定义
            string sourceBD = selectedRow["FSourceBD"] as string; // 对象Key或者语句
            // For type 2, the stored text is a custom statement converted by BuildCustomSQL, which
            // then stands in place of a table name in the FROM clause.
            if (bdType == "2")
            {
                // 自定义转换
                sourceBD = IntegrationInitServer.IntegrationInitHelper.BuildCustomSQL(base.Context, sourceBD, out string err, true);
            }

            // 探源列的类型
            string sql = $" select {string.Join(", ", sourceFields)} from {sourceBD} ";
            // Each source key is selected under its alias; for example, keyField X on row Id 5 is
            // selected as X as FEDIF5, so the probed column is named FEDIF5.
            DataTable columnSchema = IntegrationInitServer.IntegrationInitHelper.GetSchemaTable(base.Context, intergationDBServer, sql);

            foreach (DataRow columnRow in columnSchema.Rows)
            {
                string columnName = columnRow["ColumnName"] as string;
                // Probed column names are matched exactly against allFields; any column that does
                // not carry a known alias is ignored.
                if (!allFields.Contains(columnName))
                {
                    continue;
                }

                if (sourceBillPKFields.Contains(columnName))
                {
                    tempSBIndexs.Add(columnName);
                }

                if (sourceTablePKFields.Contains(columnName))
                {
                    tempSPIndexs.Add(columnName);
                }

                // The add-column statement is built by the helper from this probed schema row.
                sqlList.Add(IntegrationInitServer.IntegrationInitHelper.GetAddColumnSQL(columnRow, ediTable));
            }

            // 索引
            if (tempSBIndexs.Count > 0)
            {
                // This is one composite index over all source bill key columns, for example
                // IDX_EDI_H1001_SB; the _SP index below does the same for source entry key
                // columns.
                sqlList.Add($" CREATE INDEX {ediIndex + "_SB"} ON {ediTable}({string.Join(",", tempSBIndexs)});");
            }

            if (tempSPIndexs.Count > 0)
            {
                sqlList.Add($" CREATE INDEX {ediIndex + "_SP"} ON {ediTable}({string.Join(",", tempSPIndexs)});");
            }
            return sqlList;
        }

        // 获取目标CreateSQL
        private List<string> GetDestFieldSqlList(DynamicObject selectedRow,
            HashSet<string> destBillPKFields, Dictionary<string, string> destFieldDic, 
            BusinessInfo businessInfo, string ediTable, string ediIndex, string destPKMapFieldName, 
            HashSet<string> allFields)
        {
            List<string> sqlList = new List<string>();
            List<string> tempDBIndexs = new List<string>();

            // 目标表默认是自身
            string rootTable = businessInfo.RootTable.Entity.TableName;
            // Target columns are read from the form's root table; other tables are joined in only
            // when a mapped field is stored elsewhere.
            HashSet<string> destFields = new HashSet<string>();
            HashSet<string> joinTables = new HashSet<string>();
            string joinSql = rootTable;
            string rootPKFieldName = businessInfo.RootTable.Entity.EntryPkFieldName;

            foreach (var destFieldAlias in destFieldDic.Keys)
            {
                string destFieldKey = destFieldDic[destFieldAlias];
                var field = businessInfo.GetField(destFieldKey); 
                // A key that is not a field of the form is used as a raw column of the root table.
                // A field uses its own table and column name; for example, a field stored in table
                // T_X as FCOL selects T_X.FCOL as FEDIF7.
                destFields.Add($"{(field == null ? rootTable : IntegrationInitServer.IntegrationInitHelper.GetTable(field))}.{(field == null ? destFieldKey : field.FieldName)} as {destFieldAlias}");

                // 追踪表：关联表
                if (field != null && rootTable != IntegrationInitServer.IntegrationInitHelper.GetTable(field))
                {
                    joinTables.Add(IntegrationInitServer.IntegrationInitHelper.GetTable(field));
                }
            }

            // 组装SQL
            foreach (var joinTable in joinTables)
            {
                // Each extra table is joined on a column named like the root primary key, so every
                // joined table must have that column.
                joinSql += $" inner join {joinTable} on {rootTable}.{rootPKFieldName} = {joinTable}.{rootPKFieldName}  ";
            }

            // 获取SQL结构
            string sql = $"/*dialect*/ select {string.Join(", ", destFields)} from {joinSql} where 1<>1";
            DataTable columnSchema = null;
            // The 1<>1 condition returns no rows; the reader is opened only to read the result's
            // column schema.
            using (IDataReader resultReader = DBUtils.ExecuteReader(base.Context, sql))
            {
                 columnSchema = resultReader.GetSchemaTable();
            }
            foreach (DataRow columnRow in columnSchema.Rows)
            {
                string columnName = columnRow["ColumnName"] as string;
                if (!allFields.Contains(columnName))
                {
                    continue;
                }

                if (destBillPKFields.Contains(columnName))
                {
                    tempDBIndexs.Add(columnName);
                }

                // Target columns are added through the same helper as source columns, but from the
                // local database's schema.
                sqlList.Add(IntegrationInitServer.IntegrationInitHelper.GetAddColumnSQL(columnRow, ediTable));
            }

            // 索引
            if (tempDBIndexs.Count > 0)
            {
                // _DB indexes the target bill key columns; _DP below indexes the head key column
                // alone when the form has a root primary key.
                sqlList.Add($" CREATE INDEX {ediIndex + "_DB"} ON {ediTable}({string.Join(",", tempDBIndexs)});");
            }

            if (!string.IsNullOrWhiteSpace(destPKMapFieldName))
            {
                sqlList.Add($" CREATE INDEX {ediIndex + "_DP"} ON {ediTable}({destPKMapFieldName});");
            }
            
            return sqlList;
        }

        /// <summary>
        /// 生存EDI关键字段信息
        /// </summary>
        /// <param name="billKeyFieldEDIMap"></param>
        /// <param name="fieldsTable"></param>
        private string GenEDIFieldInfo(
            DynamicObject billKeyFieldEDIMap, DataTable fieldsTable)
        {
            // 映射行ID
            long pkID = Convert.ToInt64(billKeyFieldEDIMap["Id"]);
            // The alias comes from the key-field row Id; for example, Id 5 gives FEDIF5.
            string ediFieldName = $"FEDIF{pkID}";

            // 翻写关键字段
            var fieldRow = fieldsTable.NewRow();
            fieldRow["FPKID"] = pkID;
            fieldRow["FMAPFIELD"] = ediFieldName;
            fieldsTable.Rows.Add(fieldRow);
            // The alias is also written to the entity's FMapField, so the entity agrees with the
            // batch-updated T_BAS_BILLKEYFIELDEDIMAP row.
            billKeyFieldEDIMap["FMapField"] = fieldRow["FMAPFIELD"];

            return ediFieldName;
        }
    }
}
