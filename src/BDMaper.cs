/*
 * Builds mappings between base-data records in an external integration database and matching
 * records in the cloud, and stores them in the cloud map table. InitSyncInfo loads the solution,
 * its connection, its organisation and its field map; SyncData then runs AutoMap. AutoMap checks
 * the statuses, builds and runs a source select with left joins for nested base data, and
 * bulk-copies the rows into a temp table. It then deletes rows that are already mapped, assigns
 * new FIDs and writes one map row per remaining source row through a grouped insert joined to the
 * cloud tables. The list and set fields filled while building the source SQL are only ever added
 * to, and every later step reads them, so the steps must run in this order on a fresh instance.
 * The second constructor and the members after it form a separate path that passes id, number and
 * name rows to IIntegrationService.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.DataEntity;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.App.IntegrationService.IntegrationInitServer;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.App.IntegrationService
{

    /// <summary>
    /// 数据同步器 先同步基础资料
    /// </summary>
    class BDMaper : ISync
    {
        private const string _insertTempTableTemplate = "insert into {0} ({1}) values (@{2})";
        /// <summary>
        /// {0} is the map table, {1} the target columns, {2} the select expressions, {3} the FROM
        /// text with its joins, and {4} the temp table's ID column. Grouping by that ID column
        /// yields one map row per source row, which is why every other select expression is wrapped
        /// in max().
        /// </summary>
        private const string _insertMapTableTemplate = "/*dialect*/insert into  {0}({1}) select {2} from {3} group by {4}";
        /// <summary>
        /// 临时表名
        /// </summary>
        private string _TempTable;
        private Context _ctx;

        /// <summary>
        /// The base-data map solution record. It is read through keys such as FBase,
        /// FieldMapEntity, BDType, SourceBD, FTargetWhere, Name and Id.
        /// </summary>
        private DynamicObject _solution;
        /// <summary>
        /// ForbidStatus of the connection. Verify rejects any value other than "A".
        /// </summary>
        private string _connectionStatus;
        /// <summary>
        /// ForbidStatus of the solution itself, checked by Verify in the same way as the connection
        /// status.
        /// </summary>
        private string _mapStatus;
        private string _connectionName;
        /// <summary>
        /// Server for the external source database. GetSourceTable and the temp-table schema query
        /// run against it, while all other statements go through DBUtils on the cloud context.
        /// </summary>
        private IIntergationDBServer _dbServer;
        private Form _form;
        private BusinessInfo _businessInfo;
        private FormMetadata _formMetadata;
        /// <summary>
        /// Temp-table column names, kept in the same order as _excuteSourceFieldKeys.
        /// FillToTempTable uses them both as insert columns and as parameter names.
        /// </summary>
        private List<string> _sourceFieldList = new List<string>();
        /// <summary>
        /// Source columns of plain matching fields. Each one becomes an equality between the temp
        /// table and the cloud root table in the left join built by BulkInsertToBDMap.
        /// </summary>
        private List<string> _filterFieldList = new List<string>();
        /// <summary>
        /// The first entry is the source table or its custom SQL; the rest are left-join texts
        /// added by FillBDBaseDataSource. They are concatenated without separators into the source
        /// FROM clause.
        /// </summary>
        private List<string> _joinTables = new List<string>();
        /// <summary>
        /// Holds the main map table name followed by the left-join texts from GenMapTableInfos.
        /// They are concatenated into the EXISTS subquery of DeleteUselessRecord.
        /// </summary>
        private List<string> _mapTables = new List<string>();
        /// <summary>
        /// Root of the mapping tree. Its SourceDestDic holds the matching plain fields, and its
        /// BDInfoList holds one node per matching base-data field, each node possibly having nested
        /// children.
        /// </summary>
        private BDInfo _rootBDInfo = new BDInfo();

        /// <summary>
        /// Equality conditions that are ANDed together inside the EXISTS of the delete in
        /// DeleteUselessRecord.
        /// </summary>
        private List<string> _fieldRef = new List<string>();
        /// <summary>
        /// Join texts from GenInsertPartSqls, appended after the root table inside the derived
        /// table of the map insert.
        /// </summary>
        private List<string> _insertInnerJoins = new List<string>();
        /// <summary>
        /// Conditions that compare temp-table columns with aliased map-table columns of filtering
        /// nodes. BulkInsertToBDMap adds them to the ON clause of its left join.
        /// </summary>
        private List<string> _wheres = new List<string>();
        /// <summary>
        /// Extra select expressions with random aliases. They are added to the select list of the
        /// derived table in the map insert.
        /// </summary>
        private List<string> _fields = new List<string>();
        private long _connectId;
        private long _orgId;
        private long _bdMapId;
        /// <summary>
        /// Names already used in the derived table's select list. GetRandomString picks aliases
        /// outside this set, and each new alias is added back so that later aliases avoid it.
        /// </summary>
        HashSet<string> _allFields = new HashSet<string>();

        /// <summary>
        /// Created with IsSuccess true by InnerInitSyncInfo. RecordFailMessage clears it, and
        /// BulkInsertToBDMap sets the final outcome. FillToCloud reads it after DeleteUselessRecord
        /// to decide whether to stop.
        /// </summary>
        public IOperationResult BillOperationResult { set; get; }
        private IDBService _dbService;

        /// <summary>
        /// Select expressions of the source query, each qualified by the source alias. Nested
        /// fields are renamed to random aliases.
        /// </summary>
        List<string> _excuteSourceFieldKeys = new List<string>();
        /// <summary>
        /// Maps a source column to its destination field key; lookups ignore case.
        /// </summary>
        Dictionary<string, string> _filterFieldMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Column names of the temp table. Random aliases and the ID column are chosen outside this
        /// set.
        /// </summary>
        HashSet<string> _allSourceFields = new HashSet<string>();
        /// <summary>
        /// 基础资料映射服务
        /// </summary>
        public EDIMapServer _ediMapServer { get; set; }

        private string _sourceSQL;
        private IMetaDataService _metaDataService;
        /// <summary>
        /// Random name of the temp-table column that receives the new FIDs. It is also the GROUP BY
        /// key of the map insert.
        /// </summary>
        private string _mapID;
        /// <summary>
        /// Warnings returned by BuildCustomSQL. Any entry makes AutoMap stop before the source is
        /// read.
        /// </summary>
        List<string> warnings = new List<string>();
        /// <summary>
        /// A single-column table that holds the FIDs reserved for the new map rows.
        /// </summary>
        private string _mapIDTempTable { get; set; }

        /// <summary>
        /// Used by NewSync; all state is then filled by InitSyncInfo.
        /// </summary>
        public BDMaper()
        {
        }

        /// <summary>
        /// 初始化基础资料信息
        /// </summary>
        private void InitFormInfo()
        {

            // FBase is a reference object whose Id is the form id of the base data being mapped.
            // The loaded metadata supplies _form and _businessInfo to the later steps.
            string formId = (_solution["FBase"] as DynamicObject)["Id"] as string;
            this._metaDataService = ServiceHelper.GetService<IMetaDataService>();
            this._formMetadata = this._metaDataService.Load(this._ctx, formId, true) as FormMetadata;
            this._businessInfo = this._formMetadata.BusinessInfo;
            this._form = this._businessInfo.GetForm();
        }

        /// <summary>
        /// Marks the whole result as failed, uses the message as the form title, and appends an
        /// entry named after the solution. Repeated calls append further entries, and the title
        /// keeps the last message.
        /// </summary>
        private void RecordFailMessage(string failMessage)
        {
            BillOperationResult.IsSuccess = false;
            BillOperationResult.FormTitle = failMessage;

            OperateResultCollection results = BillOperationResult.OperateResult;
            var addResult = new OperateResult
            {
                Message = failMessage,
                Name = _solution["Name"].ToString(),
                SuccessStatus = false,
                MessageType = MessageType.Normal
            };
            results.Add(addResult);
        }

        private bool _dbConnIsNull;


        /// <summary>
        /// 校验连接是否禁用， 是否先进行映射，存储过程是否存在
        /// </summary>
        /// <returns></returns>
        private bool Verify()
        {
            // Messages are collected so that connection and solution problems are reported
            // together in a single failure entry.
            StringBuilder errorInfos = new StringBuilder();
            // When the connection is missing, its status was never read, so only the null message
            // is added here.
            if (_dbConnIsNull)
            {
                errorInfos.AppendLine(ResManager.LoadKDString("数据库连接为空，不能进行同步！", "0022882000002628", SubSystemType.INTSERVICE));
            }
            else
            if (_connectionStatus != "A")
            {
                errorInfos.AppendLine(string.Format(ResManager.LoadKDString("数据库连接“{0}”已被禁止，不能进行同步！", "0022882000001811", SubSystemType.INTSERVICE), _connectionName));
            }
            // The solution status is checked even when the connection is missing.
            if (_mapStatus != "A")
            {
                errorInfos.AppendLine(string.Format(ResManager.LoadKDString("数据库连接“{0}”已被禁止，不能进行同步！", "0022882000001811", SubSystemType.INTSERVICE), _connectionName));
            }
            if (errorInfos.Length > 0)
            {
                RecordFailMessage(errorInfos.ToString());
                return false;
            }

            // Asks the cache for the map table of this form under this connection. An empty or
            // blank result means no field mapping has been set up.
            string tableName = IntegrationInitHelper.GetEDITableFromCache(_ctx, new EDIMapTableInfo { IsOnlyGetInfos = true, ConnectId = _connectId, Formid = _form.Id });

            //没有映射方案
            if (string.IsNullOrWhiteSpace(tableName))
            {
                string errorInfo = ResManager.LoadKDString("请先进行映射关系设置！", "0025340000007300", SubSystemType.INTSERVICE);
                RecordFailMessage(errorInfo);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 自动映射
        /// </summary>
        public void AutoMap()
        {
            // Every exception raised during the sync is caught below and turned into a failure
            // entry, so callers learn of failures only through BillOperationResult.
            try
            {
                if (!Verify())
                {
                    return;
                }

                // Warnings are collected while the SQL is built, which is why they are checked
                // only after this call.
                _sourceSQL = GetSourceSQL();
                if (warnings.Count > 0)
                {
                    string warningMessage = string.Format(ResManager.LoadKDString("自定义SQL（{0}）没有设置内容！", "0022882000001767", SubSystemType.INTSERVICE), string.Join("，", warnings));
                    RecordFailMessage(warningMessage);
                    return;
                }

                // The whole source result is read into memory before any cloud table is touched.
                DataTable sourceTable = GetSourceTable();
                FillToCloud(sourceTable);
            }
            catch (Exception e)
            {
                RecordFailMessage(e.Message);
            }
        }

        private void CreateTempTable()
        {
            // The two suffixes give the data table and the ID table different names.
            _TempTable = IntegrationInitHelper.GetTempTableName(_ctx, "4");
            _mapIDTempTable = IntegrationInitHelper.GetTempTableName(_ctx, "5");
            // Receives the FIDs that BulkUpdateEntryId reserves.
            DBUtils.Execute(_ctx, string.Format("create table {0} (FID int)", _mapIDTempTable));
            // Column definitions come from the schema of the source query itself, so the
            // temp-table columns match the fetched columns.
            DataTable dt = IntegrationInitHelper.GetSchemaTable(_ctx, _dbServer, _sourceSQL);
            List<string> schemaInfos = new List<string>();
            foreach (DataRow schemaRow in dt.Rows)
            {
                schemaInfos.Add(IntegrationInitHelper.GetCreateColumnSQL(schemaRow));
            }
            // The ID column gets a random name that is not already in _allSourceFields, so it cannot
            // collide with a source column of the same name. It is added to the set so later
            // random names avoid it too.
            _mapID = IntegrationInitHelper.GetRandomString(_allSourceFields);
            schemaInfos.Add(string.Format(" {0} int ", _mapID));
            _allSourceFields.Add(_mapID);
            //创建表
            DBUtils.Execute(_ctx, string.Format("CREATE TABLE {0} ({1})", _TempTable, string.Join(",", schemaInfos)));
        }

        /// <summary>
        /// The ID column is not among _sourceFieldList, so it stays null until BulkUpdateEntryId
        /// fills it.
        /// </summary>
        private void FillToTempTable(DataTable sourceTable)
        {
            sourceTable.TableName = _TempTable;
            //插入数据 
            DBUtils.BulkInserts(_ctx, string.Format(_insertTempTableTemplate, _TempTable, string.Join(",", _sourceFieldList), string.Join(",@", _sourceFieldList)), string.Empty, sourceTable);
        }

        /// <summary>
        /// 根据基础资料映射方案删除临时表垃圾数据
        /// </summary>
        private void DeleteUselessRecord()
        {
            // The code uses the type "1" map from source key field to map column, and the type "2"
            // map from destination field name to map column.
            Dictionary<string, string> srcFieldMap = _ediMapServer.GetFieldMap("1");
            Dictionary<string, string> destFieldMap = _ediMapServer.GetFieldMap("2");
            _mapTables.Add(_ediMapServer.MapTable);
            // Adds one equality per source key field. For example, key FNUMBER mapped to column
            // FSRCNUMBER gives "temp.FNUMBER = map.FSRCNUMBER".
            foreach (string sourceBillPKField in _ediMapServer.SourceBillPKFields)
            {
                string srcField = srcFieldMap[sourceBillPKField];
                _fieldRef.Add(string.Format("{2}.{0} = {3}.{1}", sourceBillPKField, srcField, _TempTable, _ediMapServer.MapTable));
            }

            // Each nested node adds a left join and its own conditions. On failure the method
            // returns without deleting, and FillToCloud then sees IsSuccess false and drops the
            // temp tables.
            foreach (var bdInfo in _rootBDInfo.BDInfoList)
            {
                if (!GenMapTableInfos(bdInfo, _ediMapServer.MapTable, destFieldMap))
                {
                    return;
                }
            }
            string joinSql = string.Join("", _mapTables);
            string whereSql = string.Format(" where {0} ", string.Join(" AND ", _fieldRef));
            // Removes every temp row for which a map row matches on all conditions, so only source
            // rows that are not yet mapped remain.
            string deleteSql = string.Format("delete from {0} where EXISTS ( select 1 from {1} {2})", _TempTable, joinSql, whereSql);
            DBUtils.Execute(_ctx, deleteSql);
        }

        /// <summary>
        /// Finds the map table of this node's form and stores it in bdInfo.MapTable, where
        /// GenInsertPartSqls reads it later. If the parent map has no column for this base-data
        /// field, it returns true without adding any join or condition.
        /// </summary>
        private bool GenMapTableInfos(BDInfo bdInfo, string mapTable, Dictionary<string, string> destDic)
        {

            string formid = bdInfo.CurBusinessInfo.GetForm().Id;//业务对象中的表单Id
            EDIMapTableInfo info = new EDIMapTableInfo { Formid = formid, IsOnlyGetInfos = true, ConnectId = this._connectId };
            string nestedMapTable = IntegrationInitHelper.GetEDITableFromCache(_ctx, info);
            // An empty table name means the nested form has not been mapped under this connection.
            if (nestedMapTable == string.Empty)
            {
                RecordFailMessage(string.Format("\"{0}\"" + ResManager.LoadKDString("还未做映射或映射了还未执行，请先映射并执行！", "0022882000001990", SubSystemType.INTSERVICE), bdInfo.CurBusinessInfo.GetForm().Name));
                return false;
            }

            bdInfo.MapTable = nestedMapTable;
            string destKey;
            // destDic is keyed by the field's database name (FieldName), not by its key.
            if (!destDic.TryGetValue(bdInfo.CurBDField.FieldName, out destKey))
                return true;

            // The nested map row is reached through the parent map column that holds its FID.
            _mapTables.Add(string.Format(" left join {0} on {0}.FID = {2}.{1} ", nestedMapTable, destKey, mapTable));
            Dictionary<string, string> mapSrcFieldMap = IntegrationInitHelper.GetFieldMap(_ctx, nestedMapTable, "2");
            foreach (string srcKey in bdInfo.SourceDestDic.Keys)
            {
                // Compares each key of the nested record, held in the temp table under a random
                // alias, with the nested map's stored column.
                string destCloudKey = bdInfo.SourceDestDic[srcKey];
                string srcCloudKey = mapSrcFieldMap[destCloudKey];
                string destField = bdInfo.MapDestField[destCloudKey];
                _fieldRef.Add(string.Format("{2}.{0} = {3}.{1}", destField, srcCloudKey, _TempTable, nestedMapTable));
            }
            return true;
        }

        /// <summary>
        /// Counts the remaining temp rows, reserves that many ids for the map table, writes them
        /// into the ID table, and pairs each id with one temp row by row number.
        /// </summary>
        private bool BulkUpdateEntryId(DataTable dt)
        {
            List<string> pkFields = new List<string>();
            List<string> wheres = new List<string>();
            foreach (var pkField in _ediMapServer.SourceBillPKFields)
            {
                // The ID column is skipped because it is the column being updated and is still
                // null.
                if (pkField == _mapID)
                {
                    continue;
                }
                pkFields.Add(pkField);
                // Null-safe equality, so a row whose key value is null still finds its own
                // numbered row.
                wheres.Add(string.Format(" (t03.{0} = u.{0}  or (t03.{0} is null and  u.{0} is null)) ", pkField));
                
               
            }


            int count = 0;
            using (IDataReader ir = DBUtils.ExecuteReader(_ctx, string.Format("select count(*) from {0}", _TempTable)))
            {
                if (ir.Read())
                {
                    count = Convert.ToInt32(ir[0]);
                }
            }

            // When every row was already mapped there is nothing to number. It returns true so
            // that the insert step still runs and reports the outcome.
            if (count == 0) { return true; }

            // For example, 3 remaining rows give 3 ids, say 101, 102 and 103.
            long[] ids = IntegrationInitHelper.GetEntryIds(_ctx, count, _ediMapServer.MapTable);

            IntegrationInitHelper.FillIDs(_ctx, ids, _mapIDTempTable);

            // t01 numbers the temp rows by the ID column, which is still all null, so the database
            // decides their order; t02 numbers the reserved ids; t03 pairs them by row number. The
            // update joins back on the key fields, so each temp row gets its own id only if its
            // key values are unique among the temp rows.
            string template = @"/*dialect*/
                with t01 as(
                select row_number() over (order by {1}) rowNumber,{2} from {0}),
                t02 as(
                select row_number() over (order by fid) rowNumber,fid from {4}),
                t03 as
                (select t01.{2}, t02.fid as d1 from t01 join t02 on t01.rowNumber=t02.rowNumber)
                update u set u.{1}=d1 from {0} u
                join t03 on {3};";
            string sql = string.Format(template, _TempTable, _mapID, string.Join(",", pkFields), string.Join(" and ", wheres), _mapIDTempTable);
            DBUtils.Execute(_ctx, sql);
            return true;
        }

        /// <summary>
        /// The order matters: the temp tables must exist before the bulk copy, stale rows must be
        /// deleted before ids are counted, and the FIDs must exist before the insert and the
        /// duplicate cleanup.
        /// </summary>
        private void FillToCloud(DataTable sourceTable)
        {
            try
            {
                CreateTempTable();
                FillToTempTable(sourceTable);
                // Counts all rows read from the source, before any are deleted; the result
                // messages compare against this count.
                _totalCount = sourceTable.Rows.Count;
                DeleteUselessRecord();
                // DeleteUselessRecord reports failure only through RecordFailMessage, so success
                // is checked here.
                if (!BillOperationResult.IsSuccess)
                {
                    DestroyTempTable();
                    return;
                }
                if (!BulkUpdateEntryId(sourceTable))
                {
                    return;
                }
                BulkInsertToBDMap();
                ClearDuplicateData();
                DestroyTempTable();
            }
            catch (Exception e)
            {
                // The temp tables are dropped first, then the exception is rethrown to AutoMap,
                // which records its message.
                DestroyTempTable();
                throw e;
            }
        }

        /// <summary>
        /// 清空重复的数据
        /// </summary>
        private void ClearDuplicateData()
        {
            // Groups map rows by their type "2" destination columns. Within each group it keeps
            // the row with the smallest FID and sets those columns to null on the others. For
            // example, if FIDs 5 and 9 both point to the same cloud record, row 9 loses its
            // destination values.
            Dictionary<string, string> fieldMap = _ediMapServer.GetFieldMap("2");
            List<string> updateFieldKeys = new List<string>();

            List<string> nullWheres = new List<string>();

            List<string> joinConditions = new List<string>();

            List<string> groupByFields = new List<string>();
            // Excludes the kept row itself from being cleared.
            joinConditions.Add(string.Format(" T0.FID != {0}.FID ", _ediMapServer.MapTable));
            foreach (string destCloudField in fieldMap.Values)
            {
                updateFieldKeys.Add(string.Format(" {0} = null ", destCloudField));
                // A row takes part if any one destination column is non-blank. The equality joins
                // below never match a null, so a row with a null destination column is not matched
                // by any group.
                nullWheres.Add(string.Format(" ({0} is not null and LTrim({0}) != '') ", destCloudField));
                joinConditions.Add(string.Format(" {0}.{1} = T0.{1} ", _ediMapServer.MapTable, destCloudField));
                groupByFields.Add(destCloudField);
            }
           

            DBUtils.Execute(_ctx, string.Format("update {0} set {1} where exists (select 1 from (select min(FID) as FID,{4} from {0} where {3} group by {2}) T0 where {5})",
                _ediMapServer.MapTable,
                string.Join(",", updateFieldKeys),
                string.Join(",", groupByFields),
                string.Join(" or ", nullWheres),
                string.Join(",", groupByFields),
                string.Join(" and ", joinConditions)
                ));

        }

        /// <summary>
        /// 销毁临时表
        /// </summary>
        private void DestroyTempTable()
        {
            // Each table is checked for existence, so this can run from the catch after a partial
            // creation; it also runs when the list is empty.
            List<string> cmds = new List<string>();
            if (!string.IsNullOrWhiteSpace(_TempTable)
                && DBUtils.IsExistTable(_ctx, _TempTable))
            {
                cmds.Add(string.Format("TRUNCATE TABLE {0}", _TempTable));
                cmds.Add(string.Format("drop table {0}", _TempTable));
            }
            if (!string.IsNullOrWhiteSpace(_mapIDTempTable)
                && DBUtils.IsExistTable(_ctx, _mapIDTempTable))
            {
                cmds.Add(string.Format("TRUNCATE TABLE {0}", _mapIDTempTable));
                cmds.Add(string.Format("drop table {0}", _mapIDTempTable));
            }
            DBUtils.ExecuteBatch(_ctx, cmds, cmds.Count);
        }

        /// <summary>
        /// 批量插入总账系统中间表
        /// </summary>
        /// <returns></returns>
        private bool BulkInsertToBDMap()
        {
            // The five maps are used by type: "0" for source pk fields, "1" for source key fields,
            // "2" for destination key fields, "3" for source view fields, and "4" for destination
            // view fields.
            Dictionary<string, string> billMapFieldMap = _ediMapServer.GetFieldMap("0");
            Dictionary<string, string> srcBillPKFieldMap = _ediMapServer.GetFieldMap("1");
            Dictionary<string, string> destBillPKFieldMap = _ediMapServer.GetFieldMap("2");
            Dictionary<string, string> srcViewFieldMap = _ediMapServer.GetFieldMap("3");
            Dictionary<string, string> destViewFieldMap = _ediMapServer.GetFieldMap("4");
            string rootTable = _businessInfo.RootTable.Entity.TableName;
            string rootTablePkField = _businessInfo.RootTable.Entity.EntryPkFieldName;
            List<string> destFields = new List<string>();
            List<string> srcFields = new List<string>();
            List<string> destFieldWithoutAlias = new List<string>();
            HashSet<string> destFieldWithTableName = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            List<string> srcFromTables = new List<string>();
            srcFromTables.Add(_TempTable);
            // Root matching plain fields only enter the derived table's select list here; their
            // comparison comes from _filterFieldList.
            foreach (string rootKey in _rootBDInfo.SourceDestDic.Keys)
            {
                string destKey = _rootBDInfo.SourceDestDic[rootKey];
                Field destField = _businessInfo.GetField(destKey);
                string destFieldName = destField == null ? destKey : destField.FieldName;
                string srcFieldName = string.Format("{0}.{1}", _TempTable, rootKey);
                string destFieldWithTable = string.Format("{0}.{1}", rootTable, destFieldName);
                // GetTable returns the table that holds the field, so multilingual values are read
                // from the _L table that is joined below.
                destFieldWithTableName.Add(string.Format("{0}.{1}", IntegrationInitHelper.GetTable(destField), destFieldName));
                _allFields.Add(destFieldName);
                if (destField is MultiLangTextField)
                {
                    // destFieldWithoutAlias is read only for its count, which decides whether the
                    // _L join is added.
                    destFieldWithoutAlias.Add(string.Format("{0}, {1}", srcFieldName, destFieldWithTable));
                }
            }
            // The derived table is aliased with the root table's own name, so the
            // rootTable-qualified expressions in the outer select refer to columns of that derived
            // table.
            foreach (string destBillPKField in _ediMapServer.TargetBillPKFields)
            {
                Field destField = _businessInfo.GetField(destBillPKField);
                string destFieldName = destField == null ? destBillPKField : destField.FieldName;
                destFields.Add(string.Format("{0}", destBillPKFieldMap[destBillPKField]));

                // max() is needed because the insert groups by the ID column. When a source row
                // matches several cloud rows, each column takes its own maximum independently.
                srcFields.Add(string.Format(" max({0}.{1}) ", rootTable, destFieldName));
                destFieldWithTableName.Add(string.Format("{0}.{1}", IntegrationInitHelper.GetTable(destField), destFieldName));
                _allFields.Add(destFieldName);
                if (destField is MultiLangTextField)
                {
                    destFieldWithoutAlias.Add(string.Format("{0}", destFieldName));
                }
            }
            foreach (string destViewField in _ediMapServer.TargetViewFields)
            {
                Field destField = _businessInfo.GetField(destViewField);
                string destFieldName = destField == null ? destViewField : destField.FieldName;
                destFields.Add(string.Format("{0}", destViewFieldMap[destViewField]));
               
                srcFields.Add(string.Format(" max({0}.{1}) ", rootTable, destFieldName));
                destFieldWithTableName.Add(string.Format("{0}.{1}", IntegrationInitHelper.GetTable(destField), destFieldName));
                _allFields.Add(destFieldName);
                if (destField is MultiLangTextField)
                {
                    destFieldWithoutAlias.Add(string.Format("{0}", destFieldName));
                }
            }

          

            // A blank map value skips the field.
            foreach (var mapPKField in _ediMapServer.GetSourcePKFields(_businessInfo.RootTable.Entity.Key))
            {
                string cloudPKField = billMapFieldMap[mapPKField];
                if (!string.IsNullOrWhiteSpace(cloudPKField))
                {
                    destFields.Add(string.Format("{0}", cloudPKField));
                    srcFields.Add(string.Format(" max({0}.{1}) ", _TempTable, mapPKField));
                    _allFields.Add(mapPKField);
                }
            }
            foreach (string srcBillPKField in _ediMapServer.SourceBillPKFields)
            {
                destFields.Add(string.Format("{0}", srcBillPKFieldMap[srcBillPKField]));
                srcFields.Add(string.Format(" max({0}.{1}) ", _TempTable, srcBillPKField));
                _allFields.Add(srcBillPKField);
            }
            foreach (string srcViewField in _ediMapServer.SourceViewFields)
            {
                destFields.Add(string.Format("{0}", srcViewFieldMap[srcViewField]));
                srcFields.Add(string.Format(" max({0}.{1}) ", _TempTable, srcViewField));
                _allFields.Add(srcViewField);
            }

            // When configured, this column receives the primary key of the matched cloud record.
            if (!string.IsNullOrWhiteSpace(_ediMapServer.TargetMapPkField))
            {
                destFields.Add(string.Format("{0}", _ediMapServer.TargetMapPkField));
                srcFields.Add(string.Format(" max({0}.{1}) ", rootTable, _businessInfo.RootTable.Entity.EntryPkFieldName));
                destFieldWithTableName.Add(string.Format(" {0}.{1} ", rootTable, _businessInfo.RootTable.Entity.EntryPkFieldName));
                _allFields.Add(_businessInfo.RootTable.Entity.EntryPkFieldName);
            }

            string filterField;

            //查询字段
            foreach (var bdInfo in _rootBDInfo.BDInfoList)
            {
                // Each nested node exposes its map table's FID under a fresh alias inside the
                // derived table.
                filterField = IntegrationInitHelper.GetRandomString(_allFields);
                _allFields.Add(filterField);
                _fields.Add(string.Format(" {0}.FID as {1} ", bdInfo.MapTable, filterField));
                GenInsertPartSqls(bdInfo, rootTable);
                destFieldWithTableName.Add(string.Format(" {0}.{1} ", rootTable, bdInfo.CurBDField.FieldName));
                _allFields.Add(bdInfo.CurBDField.FieldName);
            }
            // The new map row takes the FID assigned by BulkUpdateEntryId.
            destFields.Add("FID");
            srcFields.Add(string.Format("{0}.{1}", _TempTable, _mapID));

            List<string> innerJoins = new List<string>();

            foreach (string fieldKey in _filterFieldList)
            {
                string cloudFieldKey = _filterFieldMap[fieldKey];
                Field cloudField = _businessInfo.GetField(cloudFieldKey);

                string leftTableField = string.Format("{0}.{1}", _TempTable, fieldKey);
                string rightTableField = string.Format("{0}.{1}", rootTable, cloudField.FieldName);
                innerJoins.Add(string.Format("{0} = {1}", leftTableField, rightTableField));
            }

            bool hasOrgId = false;
            // The organisation filter applies only when an organisation is set, the form has a
            // use-org field, and CheckOrgSeprStrategyType accepts the form's strategy type.
            if (_orgId > 0 && !string.IsNullOrWhiteSpace(_form.UseOrgFieldKey))
            {
                int orgSeprStrategyType = _form.StrategyType;
                if (BaseDataField.CheckOrgSeprStrategyType(orgSeprStrategyType.ToString()))
                {
                    hasOrgId = true;
                }
            }
            _fields.ForEach(it => destFieldWithTableName.Add(it));
            // The literal "{0}" is left as a placeholder for the FROM text that is filled in next.
            string middleSql = string.Format(" select {0} from {1} ", string.Join(", ", destFieldWithTableName), "{0}");
            string sourceWhere = _solution["FTargetWhere"] as string;
            if (destFieldWithoutAlias.Count > 0)
            {
                // Multilingual fields are matched in the context's default locale.
                middleSql = string.Format(middleSql, string.Format(" {0} inner join {0}_L on  {0}.{1} = {0}_L.{1} and {0}_L.FLOCALEID = {2} ", rootTable, rootTablePkField, _ctx.DefaultLocale.LCID));
            }
            else
            {
                middleSql = string.Format(middleSql, string.Format(" {0} ", rootTable));
            }

            // The joins of nested base data come before the target filter and the organisation
            // filter, which share one WHERE.
            if (_insertInnerJoins.Count > 0)
            {
                middleSql += string.Join(" ", _insertInnerJoins);
            }
            if (!string.IsNullOrWhiteSpace(sourceWhere))
            {
                // Parentheses keep any OR inside the target filter grouped.
                middleSql = middleSql + " where (" + sourceWhere + ")";
            }
            List<SqlParam> sqlParams = new List<SqlParam>();
            if (hasOrgId)
            {
                // The keyword is "where" when no target filter was added, and "and" otherwise; the
                // organisation id is passed as a parameter.
                middleSql += string.Format(" {2} {0}.{1} = @OrgId ", rootTable, _form.UseOrgFieldKey, string.IsNullOrWhiteSpace(sourceWhere) ? "where" : "and");
                sqlParams.Add(new SqlParam("@OrgId", KDDbType.Int64, _orgId));
            }

            innerJoins.AddRange(_wheres);
            // A left join, so temp rows without a cloud match are still inserted, with null
            // destination columns; such rows are later counted as errors.
            srcFromTables.Add(string.Format(" left join ({0}) {2}  on {1} ", middleSql, string.Join(" and ", innerJoins), rootTable));
            List<string> whereConditions = new List<string>();
            // A new map row counts as failed when every destination key column is null.
            foreach (string pkField in destBillPKFieldMap.Values)
            {
                whereConditions.Add(string.Format(" {0}.{1} is null ", _ediMapServer.MapTable, pkField));
            }
            string sqlcmd = string.Format(_insertMapTableTemplate,
                _ediMapServer.MapTable,
                string.Join(", ", destFields),
                string.Join(", ", srcFields),
                string.Join(" ", srcFromTables),
                string.Format("{0}.{1}", _TempTable, _mapID)
                );
            DBUtils.Execute(_ctx, sqlcmd, sqlParams);
            // After the delete, the temp table holds only rows that were not mapped before, and
            // grouping inserts each of them once, so this count equals the rows inserted.
            int insertedCount = 0;//插入映射表的记录数
            using (IDataReader ir = DBUtils.ExecuteReader(_ctx, string.Format("select count(*) from {0}", _TempTable)))
            {
                if (ir.Read())
                {
                    insertedCount = Convert.ToInt32(ir[0]);
                }
            }

            int errorCount = 0;
            // Counts the new map rows, joined on the assigned FID, that found no cloud record.
            using (IDataReader ir = DBUtils.ExecuteReader(_ctx, string.Format(" select count(*) from {0} inner join {1} on {0}.{2} = {1}.FID where {3} ", _TempTable, _ediMapServer.MapTable, _mapID, string.Join(" and ", whereConditions))))
            {
                if (ir.Read())
                {
                    errorCount = Convert.ToInt32(ir[0]);
                }
            }

            MessageType messageType = MessageType.Normal;
            // Starts as failed; only the full-success branch sets it to true.
            BillOperationResult.IsSuccess = false;
            //找不到源数据
            string cmdResult = "";
            // For example, with 10 read, 8 inserted and 3 errors, the last branch reports 5
            // successes and 5 failures, 2 of which were synced before.
            if (_totalCount == 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(ResManager.LoadKDString("执行失败，可能原因如下：", "0022882000007885", SubSystemType.INTSERVICE));
                sb.AppendLine(ResManager.LoadKDString("1、源系统中未发现需要同步的基础资料；", "0022882000007886", SubSystemType.INTSERVICE));
                sb.AppendLine(ResManager.LoadKDString("2、云平台系统已存在基础资料映射关系！", "0022882000007887", SubSystemType.INTSERVICE));

                cmdResult = sb.ToString();
            }
            else if (insertedCount == 0)
            {
                cmdResult = ResManager.LoadKDString("所有的基础资料之前已经同步过!", "0022882000001778", SubSystemType.INTSERVICE);
            }
            else if (errorCount == 0 && _totalCount == insertedCount)
            {
                messageType = MessageType.Success;
                BillOperationResult.IsSuccess = true;
                cmdResult = string.Format(ResManager.LoadKDString("基础资料映射成功，共{0}条数据，成功{0}条。", "0022882000001779", SubSystemType.INTSERVICE), _totalCount);
            }
            else if (errorCount == _totalCount && _totalCount == insertedCount)
            {
                cmdResult = string.Format(ResManager.LoadKDString("基础资料映射不成功，共{0}条数据，失败{0}条，详见映射查询结果。", "0022882000001780", SubSystemType.INTSERVICE), _totalCount);
            }
            else if (_totalCount == insertedCount)
            {
                messageType = MessageType.Warning;
                cmdResult = string.Format(ResManager.LoadKDString("存在不成功的基础资料值映射，共{0}条数据，成功{1}条，失败{2}条，详见映射查询结果。", "0022882000001781", SubSystemType.INTSERVICE), _totalCount, _totalCount - errorCount, errorCount);
            }
            else if (errorCount == insertedCount)
            {
                cmdResult = string.Format(ResManager.LoadKDString("基础资料映射不成功，共{0}条数据，失败{0}条（其中{1}条是之前已经同步过），详见映射查询结果。", "0022882000001782", SubSystemType.INTSERVICE), _totalCount, _totalCount - insertedCount);
            }
            else
            {
                cmdResult = string.Format(ResManager.LoadKDString("存在不成功的基础资料值映射，共{0}条数据，成功{1}条，失败{2}条（其中{3}条是之前已经同步过），详见映射查询结果。", "0022882000001783", SubSystemType.INTSERVICE), _totalCount, insertedCount - errorCount, _totalCount - insertedCount + errorCount, _totalCount - insertedCount);
            }

            BillOperationResult.FormTitle = cmdResult;

            OperateResultCollection results = BillOperationResult.OperateResult;
            var addResult = new OperateResult
            {
                Message = cmdResult,
                Name = _solution["Name"].ToString(),
                SuccessStatus = BillOperationResult.IsSuccess,
                MessageType = messageType
            };
            results.Add(addResult);

            return true;
        }

        /// <summary>
        /// 生成插入部分的表的语句
        /// </summary>
        private void GenInsertPartSqls(BDInfo bdInfo, string table)
        {
            string rootTable = _businessInfo.RootTable.Entity.TableName;
            // The type "2" map gives the map column compared with the cloud field; the type "1"
            // map gives the column exposed for filtering.
            Dictionary<string, string> mapSrcFieldMap = IntegrationInitHelper.GetFieldMap(_ctx, bdInfo.MapTable, "2");
            Dictionary<string, string> mapDestFieldMap = IntegrationInitHelper.GetFieldMap(_ctx, bdInfo.MapTable, "1");

            Entity entity = bdInfo.CurBusinessInfo.RootTable.Entity;
            List<string> onTables = new List<string>();

            bool isMultiLang = false;

            //联合主键
            foreach (string key in bdInfo.SourceDestDic.Keys)
            {
                string destCloudKey = bdInfo.SourceDestDic[key];
                string destField = bdInfo.MapDestField[destCloudKey];
                string destMapField = mapSrcFieldMap[destCloudKey];
                string srcMapField = mapDestFieldMap[key];
                Field field = bdInfo.CurBusinessInfo.GetField(destCloudKey);
                if (field is MultiLangTextField)
                {
                    isMultiLang = true;
                }
                // GetTable selects the _L table for multilingual fields, and isMultiLang adds that
                // table's join.
                onTables.Add(string.Format(" {0}.{1} = {2}.{3} ", bdInfo.MapTable, destMapField, IntegrationInitHelper.GetTable(field), field.FieldName));
                // For a filtering node, the map's column is exposed under a fresh alias and must
                // equal the temp table's random column for the same key.
                if (bdInfo.IsFilter)
                {
                    string filterField = IntegrationInitHelper.GetRandomString(_allFields);
                    _allFields.Add(filterField);
                    _fields.Add(string.Format(" {0}.{1} as {2} ", bdInfo.MapTable, srcMapField, filterField));
                    _wheres.Add(string.Format(" {0}.{1} = {2}.{3} ", _TempTable, destField, rootTable, filterField));
                }
            }

            //链式fk
            foreach (var childInfo in bdInfo.BDInfoList)
            {
                string foreignKeyName = childInfo.CurBDField.Key;
                string desField = bdInfo.MapDestField[foreignKeyName];
                GenInsertPartSqls(childInfo, entity.TableName);
                // Links the node's map column for the child to the child map's FID.
                onTables.Add(string.Format(" {0}.{1} = {2}.FID ", bdInfo.MapTable, desField, childInfo.MapTable));
            }
            string inner = string.Empty;
            if (isMultiLang)
            {
                inner = string.Format(" inner join {0}_L on {0}.{1} = {0}_L.{1} and {0}_L.FLOCALEID = {2} ", entity.TableName, entity.EntryPkFieldName, _ctx.DefaultLocale.LCID);
            }

            // Placeholder {4} is filled with an empty string; {7} holds the optional multilingual
            // join.
            _insertInnerJoins.Add(string.Format(" inner join {0} on {1}.{2} = {0}.{3} {7} {4} inner join {5} on {6} ",
                entity.TableName, table, bdInfo.CurBDField.FieldName, entity.EntryPkFieldName,
                "",
                bdInfo.MapTable,
                string.Join(" and ", onTables),
                inner
                ));
        }

        /// <summary>
        /// 由基础资料配置构造临时表
        /// </summary>
        /// <returns></returns>
        private DataTable GetSourceTable()
        {

            // Runs on the source server with no parameters and returns the first result table.
            return _dbServer.ExecuteDataSet(CommandType.Text, _sourceSQL, new DbParameter[0]).Tables[0];
        }

        /// <summary>
        /// 构造同步基础资料需要的SQL
        /// </summary>
        /// <returns></returns>
        private string GetSourceSQL()
        {
            // Walks the field map rows. Plain destinations become selected columns; matching
            // base-data destinations become BDInfo nodes that add joins to nested sources.
            var entrys = _solution["FieldMapEntity"] as DynamicObjectCollection;
            string bdType = _solution["BDType"] as string;
            _sourceName = _solution["SourceBD"] as string;
            // The raw SourceBD text is kept as the qualifier even when BDType "2" replaces the
            // FROM text with built custom SQL.
            _sourceAlias = _sourceName;
            if (bdType == "2")
            {
                _sourceName = IntegrationInitHelper.BuildCustomSQL(_ctx, _sourceName, out string warning, true);
                if (warning != string.Empty)
                {
                    warnings.Add(warning);
                }
            }

            _joinTables.Add(_sourceName);
            _rootBDInfo.CurBusinessInfo = this._businessInfo;
            HashSet<string> srcHashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DynamicObject entry in entrys)
            {
                string sourceFieldKey = entry["SourceFieldKey"] as string;
                srcHashSet.Add(sourceFieldKey);
                string destFieldKey = entry["DestFieldKey"] as string;
                // Matching marks a field as part of the key used to find the cloud record.
                bool matching = Convert.ToBoolean(entry["Matching"]);
                if (string.IsNullOrWhiteSpace(sourceFieldKey)
                    || string.IsNullOrWhiteSpace(destFieldKey))
                {
                    continue;
                }

                BaseDataField bdfield = this._businessInfo.GetField(destFieldKey) as BaseDataField;
                if (bdfield == null)
                {
                    _excuteSourceFieldKeys.Add(_sourceAlias + "." + sourceFieldKey);
                    _sourceFieldList.Add(sourceFieldKey);
                    _allSourceFields.Add(sourceFieldKey);
                    if (matching)
                    {
                        // Dictionary.Add throws on a repeated source key, and AutoMap turns that
                        // exception into a failure message.
                        _rootBDInfo.SourceDestDic.Add(sourceFieldKey, destFieldKey);
                        _filterFieldList.Add(sourceFieldKey);
                        _filterFieldMap.Add(sourceFieldKey, destFieldKey);
                    }
                }
                else
                {
                    // Base-data destinations that are not matching are not used.
                    if (matching)
                    {
                        var bd = new BDInfo();
                        bd.IsFilter = matching;
                        _rootBDInfo.BDInfoList.Add(bd);
                        FillBDBaseDataSource(bdfield, sourceFieldKey, bd);
                    }
                }
            }

            // Source key, primary-key and view fields that are not configured are still selected,
            // once each, because the map-table insert reads them from the temp table.
            foreach (string srcBillPKField in _ediMapServer.SourceBillPKFields)
            {
                if (srcHashSet.Add(srcBillPKField))
                {
                    _allSourceFields.Add(srcBillPKField);
                    _sourceFieldList.Add(srcBillPKField);
                    _excuteSourceFieldKeys.Add(_sourceAlias + "." + srcBillPKField);
                }
            }
            foreach (string pkField in _ediMapServer.GetSourcePKFields(_businessInfo.RootTable.Entity.Key))
            {
                if (srcHashSet.Add(pkField))
                {
                    _allSourceFields.Add(pkField);
                    _sourceFieldList.Add(pkField);
                    _excuteSourceFieldKeys.Add(_sourceAlias + "." + pkField);
                }
            }
            foreach (string srcViewField in _ediMapServer.SourceViewFields)
            {
                if (srcHashSet.Add(srcViewField))
                {
                    _allSourceFields.Add(srcViewField);
                    _sourceFieldList.Add(srcViewField);
                    _excuteSourceFieldKeys.Add(_sourceAlias + "." + srcViewField);
                }
            }

            // For example, alias S with fields A and B gives "select S.A, S.B from S" followed by
            // any join texts.
            return string.Format("select {0} from {1}", string.Join(", ", _excuteSourceFieldKeys), string.Join("", _joinTables));
        }

        /// <summary>
        /// Reads the map solution of the looked-up form under the same connection, together with
        /// its field entries. The first row supplies the source pk field and the source. Each plain
        /// entry is selected under a random alias, and each base-data entry recurses. Finally a
        /// left join of this source, on its pk equal to _sourceAlias.sourceFieldKey, is appended.
        /// </summary>
        private void FillBDBaseDataSource(BaseDataField bdfield, string sourceFieldKey, BDInfo curBDInfo)
        {
            // The exception is caught by AutoMap and recorded as a failure.
            if (bdfield.LookUpObject == null)
            {
                throw new KDBusinessException("####", string.Format(ResManager.LoadKDString("{0}字段的基础资料类型为配置。", "0022882000001959", SubSystemType.INTSERVICE), bdfield.Name));
            }
            string currDestFormId = bdfield.LookUpObject.FormId;
            List<SqlParam> pars = new List<SqlParam>();
            pars.Add(new SqlParam("@FBase", KDDbType.AnsiString, currDestFormId));
            pars.Add(new SqlParam("@FDBCONNECTION", KDDbType.Int64, this._connectId));


            string srcBDPk = string.Empty;
            string sourceBdSQL = string.Empty;
            string currSourceName = string.Empty;
            FormMetadata currMetadata = this._metaDataService.Load(_ctx, currDestFormId, true) as FormMetadata;
            BusinessInfo currBusinessInfo = currMetadata.BusinessInfo;
            curBDInfo.CurBusinessInfo = currBusinessInfo;
            curBDInfo.CurBDField = bdfield;
            using (IDataReader dr = DBUtils.ExecuteReader(_ctx, "select T0.FBDType, T0.FSourceBD, T0.FSOURCEBDPKFIELD, T1.FSOURCEFIELDKEY, T1.FDESTFIELDKEY from T_BAS_BDMap T0 inner join T_BAS_FieldMapEntity T1 on T0.FID = T1.FID where FBase = @FBase and FDBCONNECTION = @FDBCONNECTION", pars))
            {
                while (dr.Read())
                {
                    if (srcBDPk == string.Empty)
                    {
                        srcBDPk = dr["FSOURCEBDPKFIELD"].ToString();
                    }
                    if (sourceBdSQL == string.Empty)
                    {
                        string bdType = dr["FBDType"].ToString();
                        sourceBdSQL = dr["FSourceBD"].ToString();
                        currSourceName = sourceBdSQL;
                        // As for the root, BDType "2" builds custom SQL and any warning stops
                        // AutoMap.
                        if (bdType == "2")
                        {
                            sourceBdSQL = IntegrationInitHelper.BuildCustomSQL(_ctx, sourceBdSQL, out string warning, true);
                            if (warning != string.Empty)
                            {
                                warnings.Add(warning);
                            }
                        }
                    }

                    string srcBDFieldKey = dr["FSOURCEFIELDKEY"].ToString();
                    string destBDFieldKey = dr["FDESTFIELDKEY"].ToString();

                    BaseDataField nestedBDField = currBusinessInfo.GetField(destBDFieldKey) as BaseDataField;
                    if (nestedBDField == null)
                    {
                        // A random alias keeps columns of different sources apart in the temp
                        // table even when they share a name.
                        string randomKey = IntegrationInitHelper.GetRandomString(_allSourceFields);
                        _allSourceFields.Add(randomKey);
                        _excuteSourceFieldKeys.Add(currSourceName + "." + srcBDFieldKey + " as " + randomKey);
                        _sourceFieldList.Add(randomKey);
                        // Both directions are stored: MapDestField finds a destination key's
                        // column, and DestMapField the reverse.
                        curBDInfo.DestMapField.Add(randomKey, destBDFieldKey);
                        curBDInfo.MapDestField.Add(destBDFieldKey, randomKey);
                        curBDInfo.SourceDestDic.Add(srcBDFieldKey, destBDFieldKey);
                    }
                    else
                    {
                        var newBD = new BDInfo();
                        curBDInfo.BDInfoList.Add(newBD);
                        // Nested nodes inherit the parent's filter flag.
                        newBD.IsFilter = curBDInfo.IsFilter;
                        FillBDBaseDataSource(nestedBDField, srcBDFieldKey, newBD);
                    }
                }
            }

            // Recursion runs first, so the joins of nested children come before this node's own
            // join.
            _joinTables.Add(string.Format(" left join {0} on {1}.{2} = {3}.{4} ", sourceBdSQL, currSourceName, srcBDPk, _sourceAlias, sourceFieldKey));
        }

        #region 老代码

        /// <summary>
        /// 业务对象中的表单名
        /// </summary>
        private string _sourceName;//源业务对象的表单名
        private string _sourceAlias;
        private int _totalCount;//总记录数

        /// <summary>
        /// Stores the query that FillDataTable runs on the old path.
        /// </summary>
        public string SourceSql
        {
            set
            {
                this._sourceSql = value;
            }
        }

        public long OrgId
        {
            set
            {
                this._orgId = value;
            }
        }

        /// <summary>
        /// 同步单据数据到总账代理服务器的对应表中
        /// </summary>
        /// <param name="destFormId"></param>
        /// <param name="sourceSql"></param>
        /// <param name="bdMapId"></param>
        /// <param name="orgId">使用组织Id，一般是一组总账的主组织Id，此时气球是以主组织来做同步的。对于跨组织，可能指定了具体的组织来作出来</param>
        public BDMaper(Context ctx, IIntergationDBServer dbServer,
            string destFormId,
            string sourceSql,
            long bdMapId,
            long orgId)
        {
            // Sets only what the old path reads: business info for destFormId, server, context,
            // query, map id and organisation.
            IMetaDataService s = ServiceHelper.GetService<IMetaDataService>();
            _businessInfo = (s.Load(ctx, destFormId, true) as FormMetadata).BusinessInfo;
            _form = this._businessInfo.GetForm();
            _dbServer = dbServer;
            _ctx = ctx;
            _sourceSql = sourceSql;
            _bdMapId = bdMapId;
            _orgId = orgId;
        }

        private string _sourceSql;

        /// <summary>
        /// 构造用以放置数据的临时表
        /// </summary>
        /// <returns></returns>
        private DataTable PrepareDataTable()
        {
            // Four columns whose order must match the positional array built in FillDataTable.
            DataTable dt = new DataTable("TM_BAS_BDMAP");
            DataColumn dc = new DataColumn();
            dc.DataType = typeof(string);
            dc.ColumnName = "FID";
            dt.Columns.Add(dc);

            dc = new DataColumn();
            dc.DataType = typeof(string);
            dc.ColumnName = "FNumber";
            dt.Columns.Add(dc);

            dc = new DataColumn();
            dc.DataType = typeof(string);
            dc.ColumnName = "FName";
            dt.Columns.Add(dc);

            dc = new DataColumn();
            dc.DataType = typeof(long);
            dc.ColumnName = "FBDMapId";
            dt.Columns.Add(dc);

            return dt;
        }

        /// <summary>
        /// 读取物料数据填充到 <paramref name="dt"/>
        /// </summary>
        /// <param name="dt"></param>
        private void FillDataTable(DataTable dt)
        {
            // The query runs on the source server without parameters.
            using (IDataReader dr = this._dbServer.ExecuteReader(CommandType.Text, this._sourceSql, null))
            {
                // BeginLoadData suspends notifications, index maintenance and constraints until
                // EndLoadData.
                dt.BeginLoadData();
                while (dr.Read())
                {
                    // Values are read by the form's pk, number and name field names, so the query
                    // must return columns with those names; DBNull becomes an empty string through
                    // ToString.
                    var row = new object[] {
                        dr[this._form.PkFieldName].ToString(),
                        dr[this._form.NumberFieldKey].ToString(),
                        dr[this._form.NameFieldKey].ToString(),
                        this._bdMapId
                    };
                    // The table has no primary key, so every row is appended and accepted.
                    dt.LoadDataRow(row, true);
                }
                dt.EndLoadData();
            }
        }

        /// <summary>
        /// 同步接入系统的基础资料到云平台
        /// </summary>
        /// <param name="keyField">
        /// 取 <see cref="Form.NumberFieldKey"/> 表示按照编码进行同步
        /// 去 <see cref="Form.NameFieldKey"/> 表示按照名称进行同步
        /// </param>
        private void SyncBusiSysDt2Cloud(string keyField)
        {
            // keyField tells the service which column to match on; the map id is passed as a
            // string.
            var dt = PrepareDataTable();
            FillDataTable(dt);
            IIntegrationService iSvr = ServiceFactory.GetService<IIntegrationService>(_ctx);
            iSvr.SyncBusiSysDt2Cloud(_ctx, dt, this._businessInfo, keyField, this._bdMapId.ToString(), _orgId);
        }

        /// <summary>
        /// 以<see cref="Form.NumberFieldKey"/>进行同步
        /// </summary>
        public void MapByNumber()
        {
            this.SyncBusiSysDt2Cloud(this._form.NumberFieldKey);
        }

        /// <summary>
        /// 以<see cref="Form.NameFieldKey"/>进行同步
        /// </summary>
        public void MapByName()
        {
            this.SyncBusiSysDt2Cloud(this._form.NameFieldKey);
        }

        #endregion

        /// <summary>
        /// The ISync entry point, which must be called before SyncData.
        /// </summary>
        public void InitSyncInfo(Context ctx, DynamicObject dObj)
        {
            InnerInitSyncInfo(ctx, dObj);
        }

        private void InnerInitSyncInfo(Context ctx, DynamicObject dObj)
        {
            this._dbService = ServiceHelper.GetService<IDBService>();
            this._ctx = ctx;
            this._solution = dObj;
            // A fresh result marked as successful; later steps only ever clear it or set the final
            // state.
            BillOperationResult = new OperationResult();
            BillOperationResult.IsSuccess = true;//初始成功
            this._mapStatus = this._solution["ForbidStatus"] as string;
            this._bdMapId = Convert.ToInt64(this._solution["Id"]);
            var useOrgObj = this._solution["UseOrgId"] as DynamicObject;

            DynamicObject dbConn = this._solution["DBConnection"] as DynamicObject;
            // Without a connection only the flag is set, and Verify reports it before _form is
            // ever read.
            if (dbConn != null)
            {
                this._dbServer = IntegrationInitHelper.GetIntegrationDBServer(dbConn);
                _connectId = Convert.ToInt64(dbConn["Id"]);
                this._connectionStatus = dbConn["ForbidStatus"] as string;
                this._connectionName = (string)(dbConn["Name"] as LocaleValue);
                if (useOrgObj == null)
                {
                    // An org id of 0 disables the organisation filter in BulkInsertToBDMap.
                    _orgId = 0;
                }
                else
                {
                    _orgId = Convert.ToInt64(useOrgObj["Id"]);
                }
                InitFormInfo();

                // The metadata of Bas_BillEDIMap supplies the dynamic object type used to load the
                // field-map record.
                BusinessInfo businessInfo = (_metaDataService.Load(ctx, "Bas_BillEDIMap", true) as FormMetadata).BusinessInfo;
                List<SqlParam> parameters = new List<SqlParam>();
                parameters.Add(new SqlParam("@FCONNECTID", KDDbType.Int64, dbConn["Id"]));
                parameters.Add(new SqlParam("@FFORMID", KDDbType.String, _formMetadata.Id));
                long fieldMapId = 0;
                // Only the first matching record is used.
                using (IDataReader dr = DBUtils.ExecuteReader(ctx, "select FID from T_BAS_BILLEDIMAP where FCONNECTID = @FCONNECTID and FFORMID = @FFORMID", parameters))
                {
                    if (dr.Read())
                    {
                        fieldMapId = Convert.ToInt64(dr[0]);
                    }
                }

                // When no record is found, _ediMapServer stays null.
                if (fieldMapId > 0)
                {
                    IViewService service = ServiceHelper.GetService<IViewService>();
                    _ediMapServer = new EDIMapServer(service.Load(ctx, new object[] { fieldMapId }, businessInfo.GetDynamicObjectType())[0]);
                }
            }
            else
            {
                this._dbConnIsNull = true;
            }
        }

        /// <summary>
        /// AutoMap catches its own exceptions, so the execution time is written whatever the sync
        /// outcome.
        /// </summary>
        public void SyncData()
        {
            this.AutoMap();
            List<SqlParam> parameters = new List<SqlParam>();
            parameters.Add(new SqlParam("@FEXECUTETIME", KDDbType.DateTime, DateTime.Now));
            parameters.Add(new SqlParam("@FID", KDDbType.Int64, this._solution["Id"]));
            DBUtils.Execute(_ctx, "update T_BAS_BDMap set FEXECUTETIME = @FEXECUTETIME where FID = @FID", parameters);
        }
        /// <summary>
        /// A new instance is needed for each run because the collected lists are never cleared.
        /// </summary>
        public ISync NewSync()
        {
            return new BDMaper();
        }
    }
}
