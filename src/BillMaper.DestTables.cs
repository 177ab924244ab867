/*
 * Moves staged rows from temporary tables into a form's target tables, records a map between
 * source and target keys, and saves a run-status record with per-record lines. FillDestTables
 * walks the entry tree from _rootEntryInfo and runs one insert-select per table. The ID helpers
 * return update statements that set new primary keys in temp tables, pairing rows by row number
 * with IDs allocated into an ID temp table. BuildMap writes one map row per target row joined back
 * to the root temp table, and GenInsertPartSqls builds left-join chains from a base data field to
 * its map table. FillResult saves the status head from row counts, then writes the detail lines
 * under that head's ID.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.IntegrationService.IntegrationInitServer;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.App.IntegrationService
{
    internal partial class BillMaper : ISync
    {
        /// <summary>
        /// Returns an update that copies the entry's primary key from the entry temp table into
        /// this table's temp table, matching rows on every source key column. With a parent entry
        /// it also copies the parent entry's key in the same statement through a row-value
        /// assignment. For source keys K1 and K2 the where clause reads tb.K1 = entry.K1 and tb.K2
        /// = entry.K2.
        /// </summary>
        private string UpdateSplitTableID(TableInfo tbInfo, EntryInfo entryInfo, EntryInfo parentEntryInfo)
        {
            List<string> onStrings = new List<string>();
            foreach (string sPkField in entryInfo.SourcePKFields)
            {
                onStrings.Add(string.Format(" {0}.{1} = {2}.{1} ", tbInfo.TempTable, sPkField, entryInfo.TempTable));
            }
            if (parentEntryInfo == null)
            {
                return string.Format("update {0} set {1} = (select {1} from {2} where {3});", tbInfo.TempTable, entryInfo.CurEntry.EntryPkFieldName, entryInfo.TempTable, string.Join(" and ", onStrings));
            }
            else
            {
                return string.Format("update {0} set ({1}, {4}) = (select {2}.{1}, {2}.{4} from {2} where {3});", tbInfo.TempTable, entryInfo.CurEntry.EntryPkFieldName, entryInfo.TempTable, string.Join(" and ", onStrings), parentEntryInfo.CurEntry.EntryPkFieldName);
            }
        }

        /// <summary>
        /// Allocates new IDs for every row of the temp table and returns the update that writes
        /// them. When the temp table is empty it returns an empty string and allocates nothing. The
        /// allocation and the fill of IDTempTable happen while the statement is being built, so the
        /// returned SQL relies on IDTempTable still holding those IDs when it runs.
        /// </summary>
        private string UpdateMLID(TableInfo tbInfo, EntryInfo entryInfo)
        {
            int rowCount = 0;
            // Counts the temp rows to know how many IDs to request; a reader with no row leaves
            // the count at 0.
            using (IDataReader reader = DBUtils.ExecuteReader(_ctx, string.Format(@"select count(*) from {0}", tbInfo.TempTable)))
            {
                if (reader.Read())
                {
                    rowCount = Convert.ToInt32(reader[0]);
                }
            }
            if (rowCount == 0)
            {
                return string.Empty;
            }

            List<string> onStrings = new List<string>();
            foreach (string sPkField in entryInfo.SourcePKFields)
            {
                // Keys match when they are equal or when both are null, so rows whose key columns
                // are null still get their allocated ID.
                onStrings.Add(string.Format(" (t03.{0} = u.{0}  or (t03.{0} is null and  u.{0} is null)) ", sPkField));
            }

            // Requests rowCount IDs for the target table and stores them in IDTempTable. For
            // example, 3 temp rows give 3 IDs, which the update pairs with the rows in key order.
            var retIDs = IntegrationInitHelper.GetEntryIds(_ctx, rowCount, tbInfo.TargetTable);
            IntegrationInitHelper.FillIDs(_ctx, retIDs, tbInfo.IDTempTable);

            // Gives each temp row a newly allocated ID in FPKID. Rows ordered by the source key
            // columns are paired by row number with allocated IDs ordered by fid. The pairing is
            // only one-to-one when the ID table holds exactly rowCount IDs and the key columns
            // do not repeat.
            string updateMLIDTemplate = @"/*dialect*/
                with t01 as(
                select row_number() over (order by {2}) rowNumber,{2} from {0}),
                t02 as(
                select row_number() over (order by fid) rowNumber,fid from {4}),
                t03 as
                (select t01.{2}, t02.fid as d1 from t01 join t02 on t01.rowNumber=t02.rowNumber)
                update u set u.FPKID=d1 from {0} u
                join t03 on {3};";

            // Fills the template with the temp table ({0}), the comma-joined source key columns
            // used for ordering and selection ({2}), the null-safe key match ({3}) and the ID temp
            // table ({4}).
            return string.Format(updateMLIDTemplate, tbInfo.TempTable, entryInfo.CurEntry.EntryPkFieldName, string.Join(",", entryInfo.SourcePKFields), string.Join(" and ", onStrings), tbInfo.IDTempTable);
        }

        /// <summary>
        /// Same update as UpdateSplitTableID without a parent: sets the entry key column in this
        /// table's temp table from the entry temp table by equal source key values. Rows with no
        /// match get null from the subquery, and a scalar subquery that returns more than one row
        /// raises a database error.
        /// </summary>
        private string UpdateID(TableInfo tbInfo, EntryInfo entryInfo)
        {
            List<string> onStrings = new List<string>();
            foreach (string sPkField in entryInfo.SourcePKFields)
            {
                onStrings.Add(string.Format(" {0}.{1} = {2}.{1} ", tbInfo.TempTable, sPkField, entryInfo.TempTable));
            }
            return string.Format("update {0} set {1} = (select {1} from {2} where {3});", tbInfo.TempTable, entryInfo.CurEntry.EntryPkFieldName, entryInfo.TempTable, string.Join(" and ", onStrings));
        }

        /// <summary>
        /// Runs the insert statements from FillDestTable one at a time in list order; an exception
        /// from any statement stops the ones after it.
        /// </summary>
        private void FillDestTables()
        {
            List<string> items = FillDestTable(_rootEntryInfo);
            foreach (string item in items)
            {
                DBUtils.Execute(_ctx, item);
            }
        }

        /// <summary>
        /// Collects insert statements depth-first: all child entries' statements come first, then
        /// the entry's own table, then its extra tables in TableInfoList. For a root with one child
        /// C, the order is C, C's extra tables, root, root's extra tables.
        /// </summary>
        private List<string> FillDestTable(EntryInfo entryInfo)
        {
            List<string> retStrings = new List<string>();
            foreach (EntryInfo item in entryInfo.EntityInfos)
            {
                retStrings.AddRange(FillDestTable(item));
            }
            // The entry itself is passed as a TableInfo, so its own temp and target tables are
            // filled like any other.
            retStrings.Add(FillDestTB(entryInfo));
            foreach (TableInfo tInfo in entryInfo.TableInfoList)
            {
                retStrings.Add(FillDestTB(tInfo));
            }
            return retStrings;
        }

        /// <summary>
        /// Builds an insert into the target table that selects columns of the same names from the
        /// temp table, so the temp columns must carry the target column names. FillMasterId may
        /// append one more column pair to both lists.
        /// </summary>
        private string FillDestTB(TableInfo tb)
        {
            string sqlTemplate = "insert into {0}({1}) select {3} from {2}";
            List<string> destFields = new List<string>();
            destFields.AddRange(tb.DestFields);
            List<string> sourceFields = new List<string>();
            sourceFields.AddRange(tb.DestFields);
            FillMasterId(destFields, sourceFields, tb);
            return string.Format(sqlTemplate, tb.TargetTable, string.Join(", ", destFields), tb.TempTable, string.Join(", ", sourceFields));
        }

        /// <summary>
        /// Adds the form's master key column only for the table whose target equals the root
        /// entry's table, and only when the form defines one. Its value comes from the temp table's
        /// primary key column. With dest fields [A, B], master key M and key K, the insert lists A,
        /// B, M and selects A, B, K.
        /// </summary>
        private void FillMasterId(List<string> targetFields, List<string> sourceFields, TableInfo tb)
        {
            if (_rootEntryInfo.CurEntry.TableName != tb.TargetTable)
            {
                return;
            }
            var form = _billBusinessInfo.GetForm();
            if (string.IsNullOrWhiteSpace(form.MasterPKFieldName))
            {
                return;
            }

            targetFields.Add(form.MasterPKFieldName);
            sourceFields.Add(form.PkFieldName);
        }

        /// <summary>
        /// Writes the key map rows. For each target row joined back to its root temp row it inserts
        /// the temp MapID as FID, plus source keys, source view values, target keys, target view
        /// values, target base data keys and the target map key. Column names and select
        /// expressions are appended in pairs, so position n in one list always belongs to position
        /// n in the other.
        /// </summary>
        private void BuildMap()
        {
            List<string> indexCollFields = new List<string>();//目标索引表列

            indexCollFields.Add(" FID ");

            List<string> indexSelectFields = new List<string>();//目标索引表值

            indexSelectFields.Add(string.Format(" {0}.{1} ", _rootEntryInfo.TempTable, _rootEntryInfo.MapID));

            // Field maps are read from the map table with the codes "0", "3" and "4"; a key
            // missing from any of these dictionaries throws KeyNotFoundException in the loops
            // below.
            Dictionary<string, string> fieldMapInfoSource = IntegrationInitHelper.GetFieldMap(_ctx, _mapTable, "0");

            Dictionary<string, string> fieldMapInfoSourceView = IntegrationInitHelper.GetFieldMap(_ctx, _mapTable, "3");

            Dictionary<string, string> fieldMapInfoTargetView = IntegrationInitHelper.GetFieldMap(_ctx, _mapTable, "4");

            //主键转换
            foreach (string sKey in _rootEntryInfo.SourcePKFields)
            {
                // A source key whose mapped column name is empty or whitespace is left out of both
                // lists.
                string mapField = fieldMapInfoSource[_rootEntryInfo.SourcePkFieldTempDic[sKey]];
                if (!string.IsNullOrWhiteSpace(mapField))
                {
                    indexCollFields.Add(mapField);
                    indexSelectFields.Add(string.Format("{0}.{1}", _rootEntryInfo.TempTable, sKey));
                }
            }
            foreach (string sKey in _rootEntryInfo.SourceBillPKFields)
            {
                indexCollFields.Add(_sourceFieldDic[sKey]);
                indexSelectFields.Add(string.Format("{0}.{1}", _rootEntryInfo.TempTable, _rootEntryInfo.SourceTempPKFieldMap[sKey]));
            }
            foreach (string sKey in _rootEntryInfo.SourceViewFields)
            {
                indexCollFields.Add(fieldMapInfoSourceView[sKey]);
                indexSelectFields.Add(string.Format("{0}.{1}", _rootEntryInfo.TempTable, _rootEntryInfo.SourceViewTempFieldDic[sKey]));
            }

            HashSet<string> joinTables = new HashSet<string>();
            string rootTable = _rootEntryInfo.TargetTable;
            foreach (string sKey in _rootEntryInfo.TargetBillPKFields)
            {
                Field curField = _billBusinessInfo.GetField(sKey);
                indexCollFields.Add(_destFieldDic[sKey]);
                // A field not found on the form is read from the root target table under its own
                // key. Any other field is read from the table that holds it, and that table is
                // added once to the join set.
                string curTable = curField == null ? rootTable : IntegrationInitHelper.GetTable(curField);
                string curFieldName = curField == null ? sKey : curField.FieldName;
                indexSelectFields.Add(string.Format("{0}.{1}", curTable, curFieldName));
                if (curTable != rootTable)
                {
                    joinTables.Add(curTable);
                }

            }
            // Target view fields use the same table lookup as the target keys, with column names
            // taken from the "4" map.
            foreach (string sKey in _ediMapServer.TargetViewFields)
            {
                Field curField = _billBusinessInfo.GetField(sKey);
                indexCollFields.Add(fieldMapInfoTargetView[sKey]);
                string curTable = curField == null ? rootTable : IntegrationInitHelper.GetTable(curField);
                string curFieldName = curField == null ? sKey : curField.FieldName;
                indexSelectFields.Add(string.Format("{0}.{1}", curTable, curFieldName));
                if (curTable != rootTable)
                {
                    joinTables.Add(curTable);
                }
            }

            foreach (BaseDataFieldInfo bdInfo in _rootEntryInfo.DestBillPKBaseDataFields)
            {
                string curTable = bdInfo.CurBaseDataField == null ? rootTable : IntegrationInitHelper.GetTable(bdInfo.CurBaseDataField);
                string curFieldName = bdInfo.CurBaseDataField.FieldName;
                indexCollFields.Add(_destFieldDic[bdInfo.CurBaseDataField.Key]);
                indexSelectFields.Add(string.Format(" {0}.{1} ", curTable, curFieldName));
                if (curTable != rootTable)
                {
                    joinTables.Add(curTable);
                }
            }
            // The target map key column receives the root entry's primary key, read from the root
            // entry's table.
            if (!string.IsNullOrWhiteSpace(_ediMapServer.TargetMapPkField))
            {
                indexCollFields.Add(_ediMapServer.TargetMapPkField);
                indexSelectFields.Add(string.Format("{0}.{1}", _rootEntryInfo.CurEntry.TableName, _rootEntryInfo.CurEntry.EntryPkFieldName));
            }

            // Join condition between the root temp table and the root target table, with one
            // equality per target bill key joined by and. For example, keys X and Y give temp.X =
            // target.X and temp.Y = target.Y.
            string destCollBillPkFields = "";
            foreach (var targetPKField in _ediMapServer.TargetBillPKFields)
            {
                if (!string.IsNullOrWhiteSpace(destCollBillPkFields))
                {
                    destCollBillPkFields += " and ";
                }
                destCollBillPkFields += string.Format(" {0}.{1} = {2}.{1} ", _rootEntryInfo.TempTable, targetPKField, _rootEntryInfo.TargetTable);
            }

            // The from clause starts at the target table, joins the temp table on the bill keys,
            // then joins each other field table on the entry primary key. These inner joins keep
            // only target rows that have a temp row and a row in every joined table.
            rootTable += string.Format(" inner join {0} on {1}", _rootEntryInfo.TempTable, destCollBillPkFields);
            foreach (string tableName in joinTables)
            {
                rootTable += string.Format(" inner join {0} on {0}.{1} = {2}.{1} ", tableName, _rootEntryInfo.CurEntry.EntryPkFieldName, _rootEntryInfo.TargetTable);
            }

            // _insertMapTableTemplate receives the map table, the column list, the select list and
            // the from clause, in that order.
            DBUtils.Execute(_ctx, string.Format(_insertMapTableTemplate, _mapTable, string.Join(",", indexCollFields), string.Join(",", indexSelectFields), rootTable));
        }

        /// <summary>
        /// Adds the left joins that resolve one base data field to its map table row, and returns
        /// the map table alias. It joins the base data table under BaseDataTableTempName on the
        /// field value, and joins its _L table for the default locale when any match key is
        /// multilingual. It then recurses into referenced base data and finally joins the map table
        /// where every match key and every resolved reference lines up. Returns an empty string,
        /// adding no joins, when no map table can be found.
        /// </summary>
        private string GenInsertPartSqls(BaseDataFieldInfo bdInfo, string table, List<string> insertInnerJoins, bool isSource)
        {
            if (string.IsNullOrWhiteSpace(bdInfo.BaseDataMapTable))
            {
                EDIMapTableInfo editInfo = new EDIMapTableInfo()
                {
                    Formid = bdInfo.CurFormMetaData.Id,
                    IsOnlyGetInfos = true,
                    ConnectId = _connectId
                };
                // The map table name that is found is stored on bdInfo, so later calls for the
                // same field skip the cache lookup.
                string mapTableName = IntegrationInitHelper.GetEDITableFromCache(_ctx, editInfo);
                if (mapTableName == string.Empty)
                {
                    return string.Empty;
                }
                bdInfo.BaseDataMapTable = mapTableName;
            }


            // A new temp name, used only as the alias of the map table in this join chain, so
            // nested calls do not clash.
            string tName = IntegrationInitHelper.GetTempTableName(_ctx, "J");
            //基础资料映射转换信息集
            Dictionary<string, string> indexCollFieldsTarget = IntegrationInitHelper.GetFieldMap(_ctx, bdInfo.BaseDataMapTable, "1");
            Dictionary<string, string> indexCollFieldsSource = IntegrationInitHelper.GetFieldMap(_ctx, bdInfo.BaseDataMapTable, "2");


            Entity de = bdInfo.CurBusinessInfo.RootTable.Entity;

            List<string> joinFields = new List<string>();
            List<string> wheres = new List<string>();
            var hasMLTField = false;
            foreach (var destKey in bdInfo.DestBillKeyList)
            {
                // Each destination key compares the map table column named by the "2" map with the
                // base data column; multilingual fields compare against the _L alias.
                string sourceKey = indexCollFieldsSource[destKey];
                Field curField = bdInfo.CurBusinessInfo.GetField(destKey);
                if (curField is MultiLangTextField)
                {
                    wheres.Add(string.Format(" {0}.{1} = {2}_L.{3} ", tName, sourceKey, bdInfo.BaseDataTableTempName, curField.FieldName));
                }
                else
                {
                    wheres.Add(string.Format(" {0}.{1} = {2}.{3} ", tName, sourceKey, bdInfo.BaseDataTableTempName, curField.FieldName));
                }
                if (curField is MultiLangTextField)
                {
                    hasMLTField = true;
                }

            }
            if (hasMLTField)
            {
                // Only one _L join is added, however many multilingual keys there are; it matches
                // on the entry key and the default locale LCID.
                joinFields.Add(string.Format(" left join {3}_L as {0}_L on {0}.{1} = {0}_L.{1} and {0}_L.FLOCALEID = {2} ", bdInfo.BaseDataTableTempName, de.EntryPkFieldName, _ctx.DefaultLocale.LCID, de.TableName));
            }
            // The base data join is added before the recursive calls, so nested joins that refer
            // to this alias come after it in insertInnerJoins.
            insertInnerJoins.Add(string.Format(" left join {0} as {5} on {1}.{2} = {5}.{3} {4} ", de.TableName, table, bdInfo.CurBaseDataField.FieldName, de.EntryPkFieldName, string.Join(" ", joinFields), bdInfo.BaseDataTableTempName));

            foreach (BaseDataFieldInfo item in bdInfo.RefBaseDataFieldList)
            {
                string fieldKey = item.CurBaseDataField.Key;
                // In a top-level source call the map column comes from the "1" map, keyed by this
                // field's column name. In nested calls it comes from the "2" map, keyed by the
                // referenced field's key. The lookup runs before the recursion and throws if the
                // key is absent.
                string indexCollField = isSource ? indexCollFieldsTarget[bdInfo.CurBaseDataField.FieldName] : indexCollFieldsSource[fieldKey];
                string temp = GenInsertPartSqls(item, bdInfo.BaseDataTableTempName, insertInnerJoins, false);
                // Referenced base data without a mapping table has no row to match.
                if (string.IsNullOrEmpty(temp))
                {
                    continue;
                }
                // The nested call returns its map table alias; the reference matches when this map
                // column equals that map row's FID.
                wheres.Add(string.Format(" {0}.{1} = {2}.FID ", tName, indexCollField, temp));

            }
            // The map table join comes last for this field, after all nested joins, so every alias
            // in its condition is already joined.
            insertInnerJoins.Add(string.Format(" left join {0} as {2} on {1} ", bdInfo.BaseDataMapTable, string.Join(" and ", wheres), tName));
            return tName;
        }

        /// <summary>
        /// The head must be saved first, because its ID becomes the parent of every detail line.
        /// </summary>
        private void FillResult()
        {
            long parentId = FillHeadResult();
            FillDetailResult(parentId);
        }

        /// <summary>
        /// Saves one status head for the run and returns its ID. The first call creates the head;
        /// later calls reload it by _resultId and overwrite it. _successCount and _failCount grow
        /// across calls, so the message and status describe all runs so far, while _curSuccessCount
        /// and _curfailCount hold only this call's counts for FillDetailResult.
        /// </summary>
        private long FillHeadResult(string msg = "")
        {
            _curfailCount = 0;
            _curSuccessCount = 0;
            FormMetadata meta = _metaDataService.Load(_ctx, "BAS_ExcuteStatus", true) as FormMetadata;
            Orm.Metadata.DataEntity.DynamicObjectType dynamicObjectType = meta.BusinessInfo.GetDynamicObjectType();
            DynamicObject dObj;
            if (_resultId == 0)
            {
                dObj = dynamicObjectType.CreateInstance() as DynamicObject;
                dObj["BillNumber"] = _billMapDObj["Number"];
                dObj["BillName"] = _billMapDObj["Name"];
                dObj["IsShow"] = true;
            }
            else
            {
                IViewService vs = ServiceHelper.GetService<IViewService>();
                dObj = vs.LoadSingle(_ctx, _resultId, dynamicObjectType);
            }
            string syncType = _billMapDObj["FFormId"] as string;
            // Both listed base data sync types are recorded under the base data status form id;
            // any other type, including null, uses the regular status form id.
            if (syncType == "BAS_WiseBaseDataSync" || syncType == "BAS_BsBaseDataSync")
            {
                dObj["FFormId"] = "BAS_BDExcuteStatus";
            }
            else
            {
                dObj["FFormId"] = "BAS_ExcuteStatus";
            }
            dObj["ExcuteTime"] = DateTime.Now;
            ISaveService vsvs = ServiceHelper.GetService<ISaveService>();

            // A non-empty msg marks the run as failed. It saves only the cut-down remark (at most
            // 2000 characters) and returns 0, skipping the counts. FillDetailResult then has no
            // head ID to attach to.
            if (msg != "")
            {
                dObj["ExcuteStatus"] = "1";
                dObj["ExcuteRemarks"] = msg.Length > 2000 ? msg.Substring(0, 2000) : msg;
                vsvs.Save(_ctx, dObj);

                BillOperationResult.IsSuccess = false;
                BillOperationResult.FormTitle = msg;
                BillOperationResult.OperateResult.Add(
                    new OperateResult
                    {
                        Message = msg,
                        Name = string.Format("\"{0}\"" + Kingdee.BOS.Resource.ResManager.LoadKDString("同步失败!", "0022882000001759", Kingdee.BOS.Resource.SubSystemType.SCM), _billMapDObj["Number"]),
                        SuccessStatus = false,
                        MessageType = Core.DynamicForm.MessageType.Normal
                    });
                return 0;
            }

            // Every row still in the root temp table counts as a success.
            using (IDataReader reader = DBUtils.ExecuteReader(_ctx, string.Format(@"select count(*) from {0}", _rootEntryInfo.TempTable)))
            {
                if (reader.Read())
                {
                    _successCount += Convert.ToInt32(reader[0]);
                    _curSuccessCount += Convert.ToInt32(reader[0]);
                }
            }

            List<string> pkFields = new List<string>();
            foreach (string pk in _rootEntryInfo.SourceBillPKFields)
            {
                string pkField = _rootEntryInfo.SourceTempPKFieldMap[pk];
                pkFields.Add(pkField);
            }

            List<string> concatPKs = new List<string>();
            foreach (string pkField in pkFields)
            {
                // Null key parts become empty strings, so the concatenation does not turn the
                // whole key null.
                concatPKs.Add(string.Format(" cast(case when {0} is null then '' else {0} end as nvarchar(2000)) ", pkField));
            }

            // Failures are counted per distinct source bill key, not per message row. Key parts A
            // and B are joined as 'A||B', so five messages about one record count once.
            using (IDataReader reader = DBUtils.ExecuteReader(_ctx, string.Format(@"/*dialect*/select count(distinct {1}) from {0}", _messageTempTable, string.Join(" + '||' +  ", concatPKs))))
            {
                if (reader.Read())
                {
                    _failCount += Convert.ToInt32(reader[0]);
                    _curfailCount = Convert.ToInt32(reader[0]);
                }
            }
            var type = Core.DynamicForm.MessageType.Normal;
            // Status codes: "1" when both totals are zero or when nothing succeeded, "0" when
            // everything succeeded, and "2" when results are mixed. For example, 8 successes and 2
            // failures give status "2" and a total of 10.
            if (_successCount == 0 && _failCount == 0)//没有成功也没有未同步的
            {
                type = Core.DynamicForm.MessageType.Normal;
                dObj["ExcuteStatus"] = "1";
                msg = string.Format("\"{0}\"" + Kingdee.BOS.Resource.ResManager.LoadKDString("未同步，源系统中未发现需要同步数据。", "0022882000007894", Kingdee.BOS.Resource.SubSystemType.SCM), _billMapDObj["Name"]);
            }
            else if (_successCount == 0)
            {
                type = Core.DynamicForm.MessageType.Normal;
                dObj["ExcuteStatus"] = "1";
                msg = string.Format("\"{1}\"" + Kingdee.BOS.Resource.ResManager.LoadKDString("同步失败，合计{0}条，失败{0}条。", "0022882000007895", Kingdee.BOS.Resource.SubSystemType.SCM), _failCount, _billMapDObj["Name"]);
            }
            else if (_failCount == 0)
            {
                type = Core.DynamicForm.MessageType.Success;
                dObj["ExcuteStatus"] = "0";
                msg = string.Format("\"{1}\"" + Kingdee.BOS.Resource.ResManager.LoadKDString("同步成功，合计{0}条，成功同步{0}条。", "0022882000007896", Kingdee.BOS.Resource.SubSystemType.SCM), _successCount, _billMapDObj["Name"]);
            }
            else
            {
                type = Core.DynamicForm.MessageType.Attention;
                dObj["ExcuteStatus"] = "2";
                msg = string.Format("\"{3}\"" + Kingdee.BOS.Resource.ResManager.LoadKDString("部分同步成功，合计{0}条，成功同步{1}条，失败{2}条。", "0022882000007897", Kingdee.BOS.Resource.SubSystemType.SCM), _failCount + _successCount, _successCount, _failCount, _billMapDObj["Name"]);
            }

            // A non-empty license message is appended after a tab and a newline.
            if (_licMessage != string.Empty)
            {
                msg += "\t\n" + _licMessage;
            }
            dObj["ExcuteRemarks"] = msg;
            DynamicObject[] resultObjs = vsvs.Save(_ctx, dObj);
            // The saved head's Id is kept, so the next call updates this head instead of creating
            // a new one.
            if (resultObjs.Length > 0)
            {
                _resultId = Convert.ToInt64(resultObjs[0]["Id"]);
            }
            // Success needs at least one synced record and no failures; when both totals are zero
            // the run is reported as not successful.
            BillOperationResult.IsSuccess = _failCount == 0 && _successCount > 0;
            BillOperationResult.FormTitle = msg;
            opResult = new OperateResult()
            {
                Message = msg,
                Name = _billMapDObj["Name"].ToString(),
                SuccessStatus = _failCount == 0 && _successCount > 0,
                MessageType = type
            };

            return Convert.ToInt64(dObj["Id"]);
        }

        /// <summary>
        /// Writes detail lines under the head parentId: one failure line per distinct source bill
        /// key in the message temp table, then one success line per root temp row. Each group
        /// allocates as many entry IDs as the counts from FillHeadResult and pairs them with rows
        /// by row number; because the join is inner, rows past the allocated count get no line.
        /// </summary>
        private void FillDetailResult(long parentId)
        {
            List<string> items = new List<string>();
            items.Add(DeleteUselessInfo());

            List<string> pkFields = new List<string>();//生成明细分录行唯一标识报错显示的原因
            List<string> pkJoinFields = new List<string>();
            List<string> pkJoinOnFields = new List<string>();
            foreach (string pk in _rootEntryInfo.SourceBillPKFields)
            {
                string pkField = _rootEntryInfo.SourceTempPKFieldMap[pk];
                pkFields.Add(pkField);
                // Key parts, with null written as empty, are joined with '||' to form the source
                // ID text stored in FSOURCEID for failures.
                pkJoinFields.Add(string.Format(" convert(varchar(2000),case when {0} is null then '' else {0} end) ", pkField));
                // Null-safe match between the outer grouped row and the inner message rows, used
                // by each string-aggregation subquery.
                pkJoinOnFields.Add(string.Format(" (t.{1}={0}.{1} or (t.{1} is null and {0}.{1} is null))  ", _messageTempTable, pkField));
            }
            List<SqlParam> sqlParams = new List<SqlParam>();
            sqlParams.Add(new SqlParam("@FID", KDDbType.Int64, parentId));
            // The form's name in the default locale is written into FNAME on every line.
            var name = _billBusinessInfo.GetForm().Name[_ctx.DefaultLocale.LCID];
            sqlParams.Add(new SqlParam("@FNAME", KDDbType.String, name));

            #region 处理失败的数据
            if (_curfailCount > 0)
            {
                long[] procIds = IntegrationInitHelper.GetEntryIds(_ctx, _curfailCount, "T_BAS_ExcuteStatusEntry");
                IntegrationInitHelper.FillIDs(_ctx, procIds, _messageIDTempTable);
                // Builds one message per failed key from three nested FOR XML PATH aggregations.
                // The first gathers details per key, type, table, field and base data type. The
                // second builds the bracketed table||field||type entries per key and detail type,
                // adding the unmapped values for two detail types. The third joins all detail
                // types per key. stuff(...,1,1,'') removes the first separator character from each
                // aggregate.
                string insertFailSql = string.Format(@"/*dialect*/
                        insert into T_BAS_ExcuteStatusEntry (FNAME, FEntryID, FID, FSTATUS, FSOURCEID, FMESSAGE)
                        select @FNAME, T1.FID, @FID, '0', T0.FKey, substring(T0.FMessage, 0, 2000) from
                        (select {2} as FKey, FMessage = stuff((select case when FDetailType like '%若需要调整建议删除数据后再同步！' then ' ' + FDetailType else ' 存在'+FDetailType + '，分别是：' + FMessage end from (
                        select {1}, FDetailType, FMessage = stuff((select case when FDetailType = '基础资料的值未映射' or FDetailType = '维度数据值同步不完全' then ';['+FTable+ '||' +FField+ '||' +FBaseDataType + '||未映射的值为：' + FDetails + ']' else ';['+FTable+ '||' +FField+ '||' +FBaseDataType + ']' end from (
                        select {1}, FDetailType, FTable, FField, FBaseDataType,FDetails = stuff((select ' ('+ convert(nvarchar(2000),FDetail) + ')' from {0} t where {3} 
                        and t.FDetailType={0}.FDetailType
                        and t.FTable={0}.FTable
                        and t.FField={0}.FField
                        and t.FBaseDataType={0}.FBaseDataType
                        for xml path('')), 1, 1, '') from {0} group by {1}, FDetailType, FTable, FField, FBaseDataType) t where {3}
                        and t.FDetailType={0}.FDetailType
                        for xml path('')), 1, 1, '') from 
                        {0}
                        group by {1}, FDetailType
                        ) t where {3} for xml path('')), 1, 1, ''), 
                        row_number() over (order by {1}) rowNumber from 
                        {0} 
                        group by {1}) T0 
                        inner join (select FID, row_number() over (order by FID) rowNumber from {4} ) T1
                        on T0.rowNumber = T1.rowNumber"
                    , _messageTempTable
                    , string.Join(",", pkFields)
                    , string.Join("+ '||' +", pkJoinFields)
                    , string.Join(" and ", pkJoinOnFields)
                    , _messageIDTempTable);
                // @FID and @FNAME supply the head ID and the form name for the insert.
                DBUtils.Execute(_ctx, insertFailSql, sqlParams);

                List<SqlParam> likeParams = new List<SqlParam>();
                likeParams.Add(new SqlParam("@FLIKEMESSAGE", KDDbType.String, "%" + Kingdee.BOS.Resource.ResManager.LoadKDString("若需要调整建议删除数据后再同步！", "0022882000002576", Resource.SubSystemType.SCM) + "%"));
                // For messages that contain the localized delete-and-resync phrase, keeps the text
                // up to and including the first full-width exclamation mark. The filter is the
                // pattern alone, not the head ID, so every matching row in the table is updated.
                DBUtils.Execute(_ctx, @"update T_BAS_ExcuteStatusEntry set FMESSAGE = substring(FMESSAGE, 0, CharIndex('！', FMESSAGE) + 1) where FMessage like @FLIKEMESSAGE", likeParams);
            }
            #endregion
            #region 处理成功的数据
            if (_curSuccessCount > 0)
            {
                // Clears the failure IDs first, so the row numbers pair only with the newly
                // allocated success IDs.
                DBUtils.Execute(_ctx, string.Format(@"delete from {0}", _messageIDTempTable));
                long[] procIds = IntegrationInitHelper.GetEntryIds(_ctx, _curSuccessCount, "T_BAS_ExcuteStatusEntry");
                IntegrationInitHelper.FillIDs(_ctx, procIds, _messageIDTempTable);

                // Success lines carry status '1' and the source key from the root temp table,
                // numbered in key-column order.
                string insertSuccessSql = string.Format(@"
                insert into T_BAS_ExcuteStatusEntry (FNAME, FEntryID, FID, FSTATUS, FSOURCEID) 
                select @FNAME, T1.FID, @FID, '1', T0.FKey from (select {1} as FKey, row_number() over (order by {1}) rowNumber from {0}) T0 inner join (select FID, row_number() over (order by FID) rowNumber from {2} ) T1 on T0.rowNumber = T1.rowNumber "
                    , _rootEntryInfo.TempTable, string.Join(",", pkFields), _messageIDTempTable);
                DBUtils.Execute(_ctx, insertSuccessSql, sqlParams);
            }
            #endregion
        }

        /// <summary>
        /// Returns, without running it, a delete that removes message rows whose source bill keys
        /// appear in the map table and whose FTable is not empty. The key columns are compared
        /// under the same names in both tables.
        /// </summary>
        private string DeleteUselessInfo()
        {
            List<string> pkJoinOnFields = new List<string>();
            foreach (string pk in _rootEntryInfo.SourceBillPKFields)
            {
                pkJoinOnFields.Add(string.Format(" {0}.{1} = {2}.{1} ", _messageTempTable, pk, _mapTable));
            }
            string delString = string.Format(@"delete {0} where exists (select 1 from {1} where {2}) and FTable <> ''", _messageTempTable, _mapTable, string.Join(" and ", pkJoinOnFields));
            return delString;
        }
    }
}
