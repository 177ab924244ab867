/*
 * Connects external databases to the platform's mapping tables. It reads and pages the mapping
 * tables, saves edited or imported mapping rows, and queries external databases for keys, views,
 * schemas and data. It also runs mapping and bill sync schemes in one of three ways: at once, as
 * queued background tasks, or on a schedule. Saved rows pass through a staging table, where
 * generated SQL checks for duplicates and unmatched values, and only rows that pass are written to
 * the mapping table. Scheduled work enters through Run, which calls Sync for each scheme form, and
 * background work enters through Execute, which dispatches on the property key the submitting
 * method stored on the task. Table and column names come from mapping metadata read through
 * IntegrationInitHelper and are spliced into SQL text, so they must exist in the database that
 * runs the statement.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.IntegrationService.IntegrationInitServer;
using Kingdee.BOS.BusinessEntity.Integration;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Computing;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Warn.Time;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Transactions;

namespace Kingdee.BOS.App.IntegrationService
{
    /// <summary>
    /// Implements the integration contract, the schedule entry point Run and the background
    /// executor Execute in one class. It has no instance fields, so every call works only from its
    /// context, the loaded metadata and database reads, and calls never share state.
    /// </summary>
    public class IntegrationService : IIntegrationService, IScheduleService, Kingdee.BOS.Computing.IComputeTaskExecutor
    {
        /// <summary>
        /// 同步业务数据到金蝶云
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="dObj"></param>
        /// <returns></returns>
        public IOperationResult SyncBusiData2Cloud(Context ctx, DynamicObject dObj, string ExcuteType)
        {
            // The execution type is passed through unchanged. Only tbManualExcute syncs at once;
            // any other value, including empty text, queues a background task and returns at once.
            return SyncBusiData(ctx, dObj, ExcuteType);
        }

        /// <summary>
        /// 临时表模板插入语句
        /// </summary>
        private const string _insertTempTableTemplate = "insert into {0} (FID, FNumber, FName, FBDMapId) values (@FID, @FNumber, @FName, @FBDMapId)";

        /// <summary>
        /// 同步成功之后插入映射表模板插入语句， 0为映射表名， 1为临时表名， 2为目标表的编码字段， 3为目标表ID
        /// </summary>
        private const string _insertMapTableTemplate =
            "insert into {0}(FID, FEntryId, FSOURCEID, FSOURCENUMBER, FDESTID, FDESTNUMBER) select T0.FBDMapId, T0.FEntryId, T0.FID, T0.FNumber, T1.{3}, T1.{2}  from {1}";

        /// <summary>
        /// 插入映射表的多语模板插入语句，0为映射表名， 1为临时表名， 2为目标表的名称字段， 3为目标表的名称多语表的语言ID
        /// </summary>
        /// <remarks></remarks>
        private const string _insertMulLangMapTableTemplate =
            "insert into {0}_L (FPKID, FEntryId, FLOCALEID, FSOURCENAME, FDESTNAME) select T0.FPKID, T0.FEntryId, ISNULL(T1_L.FLOCALEID, {3}), T0.FName, T1_L.{2} from {1}";

        /// <summary>
        /// 获取临时表Datatable
        /// </summary>
        /// <param name="fieldKeys"></param>
        /// <param name="mapTable"></param>
        /// <returns></returns>
        private DataTable GenDataTable(List<string> fieldKeys, string mapTable)
        {
            // Builds an empty table named after the mapping table: a long FID column first, then
            // one string column per field key in list order. The name matters because
            // SaveDBMapToTable reads dt.TableName as the mapping table in its SQL.
            DataTable dtEdi = new DataTable(mapTable);
            DataColumn dtCol = new DataColumn();
            dtCol.DataType = typeof(long);
            dtCol.ColumnName = "FID";
            dtEdi.Columns.Add(dtCol);
            // A key that repeats, or that equals FID, makes Columns.Add throw
            // DuplicateNameException, so callers pass distinct keys.
            foreach (var fieldKey in fieldKeys)
            {
                dtCol = new DataColumn();
                dtCol.DataType = typeof(string);
                dtCol.ColumnName = fieldKey;
                dtEdi.Columns.Add(dtCol);
            }
            return dtEdi;
        }

        /// <summary>
        /// 获取多语临时表Datatable
        /// </summary>
        /// <param name="mlFieldKeys"></param>
        /// <returns></returns>
        private DataTable GenMLDataTable(HashSet<string> mlFieldKeys)
        {
            // Same layout idea for a localized entry table, keyed by a long FEntryID column.
            // Columns follow the HashSet's enumeration order rather than any order the caller had.
            DataTable dt = new DataTable("T_BAS_BDMapEntry_L");
            DataColumn dtCol = new DataColumn();
            dtCol.DataType = typeof(long);
            dtCol.ColumnName = "FEntryID";
            dt.Columns.Add(dtCol);
            foreach (var fieldKey in mlFieldKeys)
            {
                dtCol = new DataColumn();
                dtCol.DataType = typeof(string);
                dtCol.ColumnName = fieldKey;
                dt.Columns.Add(dtCol);
            }
            return dt;
        }

        /// <summary>
        /// 获取字段映射方案， key 为目标字段值， value为源字段值，为空则不映射
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="connectId">数据库ID</param>
        /// <param name="objectTypeId">目标系统单据标识</param>
        /// <param name="mapType">类型 0 ,返回源字段， 1返回目标字段， 2生成映射表， 3源字段名生成的映射表， 4目标字段名生成的映射表</param>
        /// <returns></returns>
        public Dictionary<string, string> GetFieldMap(Context ctx, long connectId, string objectTypeId, string mapType)
        {
            // Finds the mapping table name for this connection and form in the helper's cache and
            // reads its field map. mapType goes to the helper unchanged; elsewhere in this class
            // the values 0 to 4 are used as the summary describes.
            var mapTableName = IntegrationInitHelper.GetEDITableFromCache(ctx, new EDIMapTableInfo()
            {
                ConnectId = connectId,
                Formid = objectTypeId,
                IsOnlyGetInfos = true
            });
            return IntegrationInitHelper.GetFieldMap(ctx, mapTableName, mapType);
        }

        /// <summary>
        /// 递归获取基础资料映射方案
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="connectId"></param>
        /// <param name="objectTypeId"></param>
        /// <param name="billMapResult"></param>
        private void GoOnGetFieldMap(Context ctx, long connectId, string objectTypeId, BillMapResult billMapResult)
        {
            // Descends only while the result has fewer source entries than destination entries.
            // When the counts are equal, or the source side is larger, the method treats the level
            // as having no base data references left and returns without loading metadata.
            if (billMapResult.SourceMapFieldDic.Count < billMapResult.DestMapFieldDic.Count)
            {
                var metadataService = ServiceHelper.GetService<IMetaDataService>();
                var formMetadata = metadataService.Load(ctx, objectTypeId) as FormMetadata;
                var dctBDMapFieldDic = new Dictionary<string, string>();
                var dctBDMapInfo = new Dictionary<string, string>();
                // Keeps only destination keys whose field on the form is a BaseDataField. For each
                // one it records the referenced form id and the mapped column under the same key;
                // keys with no field on the form are skipped.
                foreach (var destFieldKey in billMapResult.DestMapFieldDic.Keys)
                {
                    var fld = formMetadata.BusinessInfo.GetField(destFieldKey);
                    if (fld != null && fld is BaseDataField)
                    {
                        dctBDMapFieldDic.Add(destFieldKey, (fld as BaseDataField).LookUpObject.FormId);
                        dctBDMapInfo.Add(destFieldKey, billMapResult.DestMapFieldDic[destFieldKey]);
                    }
                }
                // Each referenced form gets its own BillMapResult. When that form has a mapping
                // table, its maps are read in modes 1 and 2 and the method recurses into it, so
                // the nesting follows base data references level by level.
                foreach (var fieldKey in dctBDMapFieldDic.Keys)
                {
                    var itemBillMapResult = new BillMapResult();
                    var ediTable = IntegrationInitHelper.GetEDITableFromCache(ctx, new EDIMapTableInfo()
                    {
                        ConnectId = connectId,
                        Formid = dctBDMapFieldDic[fieldKey],
                        IsOnlyGetInfos = true
                    });
                    // A referenced form without a mapping table is still added, marked failed with
                    // a message, so the caller can see which reference is not yet mapped.
                    if (string.IsNullOrWhiteSpace(ediTable))
                    {
                        itemBillMapResult.IsSuccess = false;
                        itemBillMapResult.ResultMessage = ResManager.LoadKDString("当前基础资料映射方案未执行。", "0022882000001790", SubSystemType.INVENTORY);
                    }
                    else
                    {
                        itemBillMapResult.IsSuccess = true;
                        itemBillMapResult.EdiTable = ediTable;
                        itemBillMapResult.SourceMapFieldDic = IntegrationInitHelper.GetFieldMap(ctx, ediTable, "1");
                        itemBillMapResult.DestMapFieldDic = IntegrationInitHelper.GetFieldMap(ctx, ediTable, "2");
                        GoOnGetFieldMap(ctx, connectId, dctBDMapFieldDic[fieldKey], itemBillMapResult);
                    }
                    // BillMapRefInfos is keyed by the mapped column, not the field key. Two
                    // destination fields mapped to the same column make Add throw
                    // ArgumentException on the second one.
                    billMapResult.BaseDataFieldDic = dctBDMapInfo;
                    billMapResult.BillMapRefInfos.Add(dctBDMapInfo[fieldKey], itemBillMapResult);
                }
            }
        }

        /// <summary>
        /// 获取查询语句选择的字段
        /// </summary>
        /// <param name="billMapResult"></param>
        /// <param name="hasFields"></param>
        /// <param name="destFields"></param>
        /// <param name="index"></param>
        private void GetSelectBDField(BillMapResult billMapResult, HashSet<string> hasFields, List<string> destFields, int index = 1)
        {
            // Every source and destination map value goes into the select set, and the HashSet
            // drops repeats. Only the top-level maps are read here; nested entries in
            // BillMapRefInfos do not add columns.
            foreach (var key in billMapResult.SourceMapFieldDic.Keys)
            {
                hasFields.Add(billMapResult.SourceMapFieldDic[key]);
                index++;
            }
            // destFields keeps destination columns in map order, repeats included.
            // GetBillMapContent uses this list as the ORDER BY of its row_number window.
            foreach (var key in billMapResult.DestMapFieldDic.Keys)
            {
                var destField = billMapResult.DestMapFieldDic[key];
                hasFields.Add(destField);
                destFields.Add(destField);
            }
        }

        /// <summary>
        /// 获取连接语句
        /// </summary>
        /// <param name="billMapResult"></param>
        /// <param name="ediTable"></param>
        /// <returns></returns>
        private string GetJoinTable(BillMapResult billMapResult, string ediTable)
        {
            // The returned text becomes the FROM source of GetBillMapContent's paging query. That
            // query also qualifies a column with the mapping table name, so the mapping table name
            // must stay usable as a qualifier in the result.
            var result = ediTable;
            if (billMapResult.BillMapRefInfos.Count > 0)
            {
                foreach (var dctBDMapInfo in billMapResult.BillMapRefInfos.Keys)
                {

                }
            }
            return result;
        }

        /// <summary>
        /// 获取单据转换关系的数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="connectId">数据库ID</param>
        /// <param name="objectTypeId">目标系统单据标识</param>
        /// <param name="startPos">起始行索引</param>
        /// <param name="onePageCount">一次取的行数</param>
        /// <param name="filter">过滤条件</param>
        /// <returns></returns>
        public BillMapResult GetBillMapContent(Context ctx, long connectId, string objectTypeId, int startPos, int onePageCount, string filter)
        {
            // Returns early with IsSuccess false when the connection and form have no mapping
            // table. Otherwise it builds the source and destination maps, follows base data
            // references, and reads one page of the mapping table.
            BillMapResult result = new BillMapResult();
            var mapTable = IntegrationInitHelper.GetEDITableFromCache(ctx, new EDIMapTableInfo()
            {
                ConnectId = connectId,
                Formid = objectTypeId,
                IsOnlyGetInfos = true
            });
            // The same check and message appear in GoOnGetFieldMap, so a missing table reads the
            // same at top level and for nested references.
            if (string.IsNullOrWhiteSpace(mapTable))
            {
                result.IsSuccess = false;
                result.ResultMessage = ResManager.LoadKDString("当前基础资料映射方案未执行。", "0022882000001790", SubSystemType.INVENTORY);
                return result;
            }
            result.IsSuccess = true;
            result.EdiTable = mapTable;
            var metadataService = ServiceHelper.GetService<IMetaDataService>();
            var formMetadata = metadataService.Load(ctx, objectTypeId) as FormMetadata;
            // The map read in mode 1 is stored as SourceMapFieldDic after being filled out from
            // modes 0 and 3.
            var destFieldMap = IntegrationInitHelper.GetFieldMap(ctx, mapTable, "1");
            var sourceFieldMap = IntegrationInitHelper.GetFieldMap(ctx, mapTable, "0");
            var langFieldMap = IntegrationInitHelper.GetFieldMap(ctx, mapTable, "3");
            // Mode 0 entries fill keys the mode 1 map lacks, but only when their value is not
            // blank. Mode 3 entries then fill any keys still missing, blank or not, so earlier
            // modes win on shared keys. Example: mode 1 {A:x}, mode 0 {A:y, B:z, C:""}, mode 3
            // {C:w} give {A:x, B:z, C:w}.
            foreach (var key in sourceFieldMap.Keys)
            {
                if (!destFieldMap.ContainsKey(key))
                {
                    var name = sourceFieldMap[key];
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        destFieldMap.Add(key, sourceFieldMap[key]);
                    }
                }
            }
            foreach (var key in langFieldMap.Keys)
            {
                if (!destFieldMap.ContainsKey(key))
                {
                    destFieldMap.Add(key, langFieldMap[key]);
                }
            }
            result.SourceMapFieldDic = destFieldMap;
            // The form's own primary key field name becomes a destination key, paired with the
            // column the helper reports for the mapping table.
            var destPkFieldName = formMetadata.BusinessInfo.GetForm().PkFieldName;
            var activityPkField = IntegrationInitHelper.GetDestPkFieldName(ctx, mapTable);
            // The destination map is built from three parts. First come the mode 2 entries. Next
            // the primary key pairing is added with Add, which throws if mode 2 already holds the
            // form's key field name. Last, mode 4 entries are added only for keys still missing.
            var destFieldMapSource = IntegrationInitHelper.GetFieldMap(ctx, mapTable, "2");
            var destFieldMapInfos = IntegrationInitHelper.GetFieldMap(ctx, mapTable, "4");//获取映射的额外信息
            if (!string.IsNullOrWhiteSpace(activityPkField))//标准单据的情况下机会标识没有，PKFID为空
            {
                destFieldMapSource.Add(destPkFieldName, activityPkField);
            }
            foreach (var key in destFieldMapInfos.Keys)
            {
                if (!destFieldMapSource.ContainsKey(key))//只在不存在的情况下进行操作，因为F_开头存在问题
                {
                    destFieldMapSource.Add(key, destFieldMapInfos[key]);
                }
            }
            result.DestMapFieldDic = destFieldMapSource;

            // Runs only after both maps are assigned, because the recursion compares their counts
            // and reads DestMapFieldDic.
            GoOnGetFieldMap(ctx, connectId, objectTypeId, result);
            HashSet<string> hasFields = new HashSet<string>();
            List<string> destFields = new List<string>();
            // FID is always selected so every paged row carries its mapping row id, which save
            // paths later match on.
            hasFields.Add("FID");
            GetSelectBDField(result, hasFields, destFields);
            var ediTable = GetJoinTable(result, mapTable);
            // The generated name is used as the alias of the row_number column. The selected
            // column names are passed in alongside it.
            var orderField = IntegrationInitHelper.GetRandomString(hasFields);
            // filter is a SQL predicate inserted as text after WHERE. A null or blank filter
            // leaves the query unfiltered, and GetBillMapDataCount applies the same text so counts
            // and pages agree.
            if (!string.IsNullOrWhiteSpace(filter))
            {
                filter = " where " + filter;
            }
            // Rows are numbered over the destination columns, and the window (startPos, startPos +
            // onePageCount] is kept. For example, startPos 20 and onePageCount 10 return row
            // numbers 21 to 30. {7}.{0} prefixes only the first selected column with the mapping
            // table name; the rest are left unqualified.
            string existsSql = string.Format(
                @"select {0} from (select row_number() over (order by {1}) {2},{7}.{0} from {3} {4}) T0 where T0.{2} > {5} and T0.{2} <={6}",
                String.Join(", ", hasFields), String.Join(", ", destFields), orderField, ediTable, filter, startPos,
                startPos + onePageCount, mapTable);
            // The result table is named after the mapping table so that a caller saving edits back
            // can use TableName as the target.
            var dataTable = DBUtils.ExecuteDataSet(ctx, existsSql).Tables[0];
            dataTable.TableName = mapTable;
            result.MapData = dataTable;
            return result;
        }

        /// <summary>
        /// 获取过滤条件的数量
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="connectId"></param>
        /// <param name="objectTypeId"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public int GetBillMapDataCount(Context ctx, long connectId, string objectTypeId, string filter)
        {
            // Counts mapping rows under the same filter text that GetBillMapContent uses, which
            // lets a caller work out the number of pages. It returns 0 both when no mapping table
            // exists and when the count query yields no row.
            var mapTable = IntegrationInitHelper.GetEDITableFromCache(ctx, new EDIMapTableInfo()
            {
                ConnectId = connectId,
                Formid = objectTypeId,
                IsOnlyGetInfos = true
            });
            if (string.IsNullOrWhiteSpace(mapTable))
            {
                return 0;
            }
            if (!string.IsNullOrWhiteSpace(filter))
            {
                filter = " where " + filter;
            }
            // COUNT(1) always returns one row on success, so the final return 0 is reached only
            // through the missing-table branch above.
            using (var reader = DBUtils.ExecuteReader(ctx, string.Format("select COUNT(1) from {0} {1}", mapTable, filter)))
            {
                if (reader.Read())
                {
                    return Convert.ToInt32(reader[0]);
                }
            }
            return 0;
        }

        /// <summary>
        /// 保存基础资料映射结果
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="fieldKeys">字段集合</param>
        /// <param name="mapDObj">映射单, 包含更新到数据库后的情况</param>
        /// <param name="mapTable">映射表</param>
        /// <returns></returns>
        public IOperationResult SaveBDMapContent(Context ctx, List<string> fieldKeys, DynamicObject mapDObj, string mapTable)
        {
            // Copies the mapping entries that have a MapId into a DataTable shaped by GenDataTable
            // and passes it to the three-parameter SaveDBMapToTable. mapTable becomes the
            // DataTable's name and therefore the table that gets updated.
            var dtEdi = GenDataTable(fieldKeys, mapTable);

            var entities = mapDObj["Entity"] as DynamicObjectCollection;
            var names = new List<string>();
            // names holds its own copy of the keys and is the list passed on as the update column
            // list.
            foreach (var key in fieldKeys)
            {
                names.Add(key);
            }
            foreach (var entity in entities)
            {
                // Entries without a MapId have no mapping row to match by FID and are left out of
                // the save.
                if (entity["MapId"] != null)
                {
                    var row = dtEdi.NewRow();
                    row["FID"] = entity["MapId"];
                    foreach (var fieldKey in names)
                    {
                        // Blank or whitespace-only values are stored as null rather than as text.
                        // SaveDBMapToTable later turns staged nulls into empty strings for the
                        // columns in its mode 2 field map.
                        if (entity[fieldKey] == null || string.IsNullOrWhiteSpace(entity[fieldKey].ToString()))
                        {
                            row[fieldKey] = null;
                        }
                        else
                        {
                            row[fieldKey] = entity[fieldKey];
                        }
                    }
                    dtEdi.Rows.Add(row);
                }
            }
            // With no savable entry the caller gets null instead of an operation result, so
            // callers must allow for a null return.
            if (dtEdi.Rows.Count == 0)
            {
                return null;
            }
            return SaveDBMapToTable(ctx, names, dtEdi);
        }

        /// <summary>
        /// 批量插入数据（支持自定义SQL执行器）
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="dt"></param>
        public void BulkInsertCustomSQL(Context ctx, DataTable dt)
        {
            // Bulk inserts the rows into the table named by dt.TableName. The catch only rethrows,
            // so any failure reaches the caller unchanged.
            try
            {
                DBUtils.BulkInserts(ctx, dt);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 将DataTable保存到数据库
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="fields"></param>
        /// <param name="dt"></param>
        /// <returns></returns>
        private IOperationResult SaveDBMapToTable(Context ctx, List<string> fields, DataTable dt)
        {
            // Saves edits through a staging table. An empty copy of the mapping table is created
            // and the rows are bulk inserted into it. Staged nulls are then made empty, and the
            // merged values are checked for duplicates. Only when none are found is the mapping
            // table updated from the stage. The stage is dropped after the update, and also before
            // any thrown exception is rethrown.
            var tempTable = IntegrationInitHelper.GetTempTableName(ctx, "3");
            try
            {
                var ediTable = dt.TableName;
                var dctFieldMap = IntegrationInitHelper.GetFieldMap(ctx, ediTable, "2");
                // select * into with the always-false 1<>1 copies the mapping table's columns
                // without rows. It must run before the rename below, while dt.TableName still
                // holds the mapping table name.
                DBUtils.Execute(ctx, $@" select * into {tempTable} from {dt.TableName} where 1<>1 ");
                // Renaming the DataTable points the bulk insert at the staging table.
                dt.TableName = tempTable;
                var selectFields = new List<string>();
                var joinSql = new List<string>();
                var nullSql = new List<string>();
                // Three SQL fragments are built per mapped value column. The select prefers the
                // staged value over the stored one. The filter drops null or blank values. The
                // update turns staged nulls into empty strings.
                foreach (var value in dctFieldMap.Values)
                {
                    selectFields.Add($" isnull({tempTable}.{value}, {ediTable}.{value}) as {value} ");
                    joinSql.Add($" {value} is not null and LTRIM({value}) != ''  ");
                    nullSql.Add($" update {tempTable} set {value} = '' where {value} is null ");
                }
                var result = new OperationResult();
                try
                {
                    // A failed bulk insert is returned as a failed result with a fixed localized
                    // message rather than thrown. The outer catch therefore only sees exceptions
                    // from later steps.
                    DBUtils.BulkInserts(ctx, dt);
                }
                catch (Exception)
                {
                    var resultMsg = ResManager.LoadKDString("暂不支持修改包含基础资料的映射结果！", "0022882000002371", SubSystemType.INVENTORY);
                    result.IsSuccess = false;
                    result.FormTitle = resultMsg;
                    result.OperateResult.Add(new OperateResult()
                    {
                        Message = resultMsg,
                        Name = ResManager.LoadKDString("失败", "0022882000001786", SubSystemType.INVENTORY),
                        SuccessStatus = false
                    });
                    return result;
                }
                // After this step a value cleared in the edit shows as an empty string and is no
                // longer null, so isnull below keeps it instead of falling back to the stored
                // value. Mapping rows that are not staged still get null from the left join and
                // keep their stored values.
                DBUtils.ExecuteBatch(ctx, nullSql, nullSql.Count);
                var existInDestTableCheck = new List<string>();
                // Merges every stored mapping row with its staged edit by FID, then groups on all
                // mapped value columns. Any combination of non-blank values that occurs on more
                // than one row counts as a duplicate. Example: if edits give rows 1 and 2 the
                // value C001 in the only mapped column, C001 is reported.
                using (
                    var reader =
                        DBUtils.ExecuteReader(ctx,
                            string.Format(
                                "select {3} from (select {2} from {0} left join {1} on {0}.FID = {1}.FID) T0 where {4} group by {3} having count(*) > 1",
                                ediTable, tempTable, string.Join(", ", selectFields), string.Join(", ", dctFieldMap.Values), string.Join(" and ", joinSql)
                                )))
                {
                    while (reader.Read())
                    {
                        List<string> nameItem = new List<string>();
                        foreach (var val in dctFieldMap.Values)
                        {
                            // Values are joined in field map order into one text, such as C001,
                            // Bolt. A database null would arrive as DBNull, which prints as empty
                            // text.
                            nameItem.Add(reader[val] == null ? "" : reader[val].ToString());
                        }
                        existInDestTableCheck.Add(String.Join(", ", nameItem));
                    }
                }
                // Any duplicate stops the save before the mapping table is touched, and every
                // duplicate combination is listed in the message.
                if (existInDestTableCheck.Count > 0)
                {
                    var warnMsg = String.Format(ResManager.LoadKDString("在映射查询结果中，发现以下金蝶云基础资料存在重复数据，建议处理。分别是：\t\r", "0022882000007325", SubSystemType.INVENTORY) + "\"{0}\"", string.Join("\",\"", existInDestTableCheck));

                    result.IsSuccess = false;
                    result.FormTitle = warnMsg;
                    result.OperateResult.Add(new OperateResult()
                    {
                        Message = warnMsg,
                        Name = ResManager.LoadKDString("失败", "0022882000001786", SubSystemType.INVENTORY),
                        SuccessStatus = false
                    });
                    return result;
                }
                // Updates the listed fields from the staged row with the same FID, using a
                // row-value SET. For fields [F1, F2] and staging table TMP, the join gives "F1,
                // TMP.F2"; with the TMP. prefix this becomes set (F1, F2) = (select TMP.F1, TMP.F2
                // from TMP where ...).
                DBUtils.Execute(ctx, string.Format(@"update {0} set ({1}) = (select {2}.{3} from {2} where {0}.FID = {2}.FID)", ediTable, string.Join(", ", fields), tempTable, string.Join(string.Format(", {0}.", tempTable), fields)));
                result.IsSuccess = true;
                result.FormTitle = ResManager.LoadKDString("成功！", "0022882000001787", SubSystemType.INVENTORY);
                result.OperateResult.Add(new OperateResult()
                {
                    Message = ResManager.LoadKDString("成功！", "0022882000001787", SubSystemType.INVENTORY),
                    Name = ResManager.LoadKDString("成功", "0022882000001788", SubSystemType.INVENTORY),
                    SuccessStatus = true
                });
                // The stage is cleaned up only after the update has run. The catch block below
                // repeats this cleanup so that an exception still drops the table before being
                // rethrown.
                if (DBUtils.IsExistTable(ctx, tempTable))
                {
                    DBUtils.Execute(ctx, string.Format("TRUNCATE TABLE {0}", tempTable));
                    DBUtils.Execute(ctx, string.Format("drop table {0}", tempTable));
                }
                return result;
            }
            catch (Exception e)
            {
                if (DBUtils.IsExistTable(ctx, tempTable))
                {
                    DBUtils.Execute(ctx, string.Format("TRUNCATE TABLE {0}", tempTable));
                    DBUtils.Execute(ctx, string.Format("drop table {0}", tempTable));
                }
                throw e;
            }
        }

        /// <summary>
        /// 将DataTable保存到数据库
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="fields"></param>
        /// <param name="dt"></param>
        /// <param name="businessInfo">据以判断是否为多语言的单据体</param>
        /// <returns></returns>
        private IOperationResult SaveDBMapToTable(Context ctx, List<string> fields, DataTable dt, BusinessInfo businessInfo = null)
        {
            // C# binds this call to the three-parameter overload because that overload needs no
            // default argument. With metadata supplied, the save also checks that staged values
            // exist in the form's data and that staged FIDs exist in the mapping table.
            if (null == businessInfo)
            {
                return SaveDBMapToTable(ctx, fields, dt);
            }
            // Two staging tables are used: the first holds the incoming rows, and the second
            // collects FIDs whose values match no form row.
            var tempTable = IntegrationInitHelper.GetTempTableName(ctx, "6");
            var tempTableTarget = IntegrationInitHelper.GetTempTableName(ctx, "7");//通过底层流程查询出来的数据的表名
            try
            {
                var ediTable = dt.TableName;
                var dctFieldMap = IntegrationInitHelper.GetFieldMap(ctx, ediTable, "2");
                DBUtils.Execute(ctx, $@" select * into {tempTable} from {dt.TableName} where 1<>1 ");
                dt.TableName = tempTable;
                var selectFields = new List<string>();
                var joinSql = new List<string>();
                var nullSql = new List<string>();
                var joinOrm = new List<string>();
                var selectTables = new HashSet<string>();
                var innerSelectSql = new List<string>();
                var tableSelectFields = new List<string>();
                // PK is the root entity's entry key name, and every table in the generated
                // subquery is joined on that column. The root table is always the first table in
                // its FROM list.
                var PK = businessInfo.RootTable.Entity.EntryPkFieldName;
                var RootTableName = businessInfo.RootTable.Entity.TableName;
                innerSelectSql.Add(string.Format(" {0}.{1} as {2} ", RootTableName, PK, PK));
                selectTables.Add(RootTableName);
                var pkInnerJoinSql = new List<string>();
                var pkInnerWhereSql = new List<string>();
                // Each mapping key must name a field of the form, because fld.FieldName is read
                // without a null check. For every field the loop builds a join condition for
                // tables outside the root, a match between the staged column and the subquery
                // column, and a non-blank filter. It also builds the same three fragments as the
                // simpler overload.
                foreach (var key in dctFieldMap.Keys)
                {
                    var value = dctFieldMap[key];
                    var fld = businessInfo.GetField(key);
                    var table = IntegrationInitHelper.GetTable(fld);
                    // The join condition is added only before a table enters the set, so each
                    // extra table is joined to the root once, however many of its fields are
                    // mapped.
                    if (!selectTables.Contains(table))
                    {
                        joinOrm.Add(string.Format(" {0}.{1} = {2}.{1} ", RootTableName, PK, table));
                    }
                    // T0 is the alias given below to the subquery over the form's tables, whose
                    // columns carry the field keys as names.
                    pkInnerJoinSql.Add(string.Format(" {0}.{1} = T0.{2} ", tempTable, value, key));
                    pkInnerWhereSql.Add(string.Format(" {0}.{1} is not null and {0}.{1} <> '' ", tempTable, value));
                    selectTables.Add(table);
                    innerSelectSql.Add(string.Format(" {0}.{1} as {2} ", table, fld.FieldName, fld.Key));
                    tableSelectFields.Add(string.Format("{0}.{1}", tempTable, value));

                    selectFields.Add($" isnull({tempTable}.{value}, {ediTable}.{value}) as {value} ");
                    joinSql.Add($" {value} is not null and LTRIM({value}) != ''  ");
                    nullSql.Add($" update {tempTable} set {value} = '' where {value} is null ");
                }
                var result = new OperationResult();
                try
                {
                    // Unlike the simpler overload, this failure message includes the database
                    // error text, so format problems in the imported data show up to the user.
                    DBUtils.BulkInserts(ctx, dt);
                }
                catch (Exception ex)
                {
                    var resultMsg = string.Format(ResManager.LoadKDString("格式错误：\t\r{0}", "0022882000002451", SubSystemType.INVENTORY), ex.Message);
                    result.IsSuccess = false;
                    result.FormTitle = resultMsg;
                    result.OperateResult.Add(new OperateResult()
                    {
                        Message = resultMsg,
                        Name = ResManager.LoadKDString("失败", "0022882000001786", SubSystemType.INVENTORY),
                        SuccessStatus = false
                    });
                    return result;
                }
                DBUtils.ExecuteBatch(ctx, nullSql, nullSql.Count);
                var innerJoinSqlStr = string.Empty;
                // Tables are listed with commas and joined through WHERE conditions, so this
                // behaves as an inner join: form rows lacking a row in an extra table drop out of
                // the match.
                if (joinOrm.Count > 0)
                {
                    innerJoinSqlStr = string.Format(" where {0} ", string.Join(" and ", joinOrm));
                }
                // Example: root T_R keyed by FENTRYID with one field F_X stored as column FX of
                // table T_E gives select T_R.FENTRYID as FENTRYID, T_E.FX as F_X from T_R, T_E
                // where T_R.FENTRYID = T_E.FENTRYID.
                var pkInnerSelectSqlResult = string.Format(" select {0} from {1} {2}", string.Join(", ", innerSelectSql), string.Join(", ", selectTables), innerJoinSqlStr);
                // Selects staged rows that meet three conditions: their FID exists in the mapping
                // table, all their mapped values are non-blank, and the left join finds no form
                // row with the same values. Their FIDs go into the second staging table as values
                // that cannot be found in the form's data.
                var targetTable = string.Format(" select {1}.FID into {0} from {1} inner join {5} on {1}.FID = {5}.FID left join ({2}) T0 on {3} where T0.{4} is null and {6} ", tempTableTarget, tempTable, pkInnerSelectSqlResult, string.Join(" and ", pkInnerJoinSql), PK, ediTable, string.Join(" and ", pkInnerWhereSql));
                DBUtils.Execute(ctx, targetTable);
                var existInDestTableName = new List<string>();
                // Reads the staged values of those unmatched rows to list them in the message, for
                // example (C001,Bolt).
                using (
                    var reader = DBUtils.ExecuteReader(ctx, string.Format(" select {2} from {0} inner join {1} on {0}.FID = {1}.FID ", tempTable, tempTableTarget, string.Join(",", tableSelectFields))))
                {//获取已找到的ID的一个名字组合信息
                    while (reader.Read())
                    {
                        List<string> nameItem = new List<string>();
                        foreach (var val in dctFieldMap.Values)
                        {
                            nameItem.Add(reader[val] == null ? "" : reader[val].ToString());
                        }
                        existInDestTableName.Add(string.Format("({0})", string.Join(",", nameItem)));
                    }
                }
                // Removing the unmatched rows from the stage keeps them out of the duplicate check
                // and out of the final update.
                DBUtils.Execute(ctx, string.Format(@" delete from {0} where FID in (select FID from {1}) ", tempTable, tempTableTarget));
                var existInDestTableCheck = new List<string>();
                // Staged FIDs with no row in the mapping table are collected next. They are
                // reported, and nothing inserts them.
                using (
                    var reader =//获取数据库中没有的部分
                        DBUtils.ExecuteReader(ctx,
                            string.Format(@" select {0}.FID from {0} where FID not in (select FID from {1}) ", tempTable, ediTable)))
                {
                    while (reader.Read())
                    {
                        var nameItem = reader[0];
                        if (nameItem != null)
                            existInDestTableCheck.Add(nameItem.ToString());
                    }
                }
                List<string> dupCheck = new List<string>();
                using (
                    var reader =
                        DBUtils.ExecuteReader(ctx,
                            string.Format(
                                "select {3} from (select {2} from {0} left join {1} on {0}.FID = {1}.FID) T0 where {4} group by {3} having count(*) > 1",
                                ediTable, tempTable, string.Join(", ", selectFields), string.Join(", ", dctFieldMap.Values), string.Join(" and ", joinSql)
                                )))
                {
                    while (reader.Read())
                    {
                        List<string> nameItem = new List<string>();
                        foreach (var val in dctFieldMap.Values)
                        {
                            nameItem.Add(reader[val] == null ? "" : reader[val].ToString());
                        }
                        dupCheck.Add(String.Join(", ", nameItem));
                    }
                }
                // All three checks run before any result is returned, so one message lists
                // duplicates, values not found and unknown ids together, separated by tab and line
                // breaks. Any one of them stops the update.
                var allCheckRet = new List<string>();
                if (dupCheck.Count > 0)
                {
                    allCheckRet.Add(String.Format(ResManager.LoadKDString("在映射查询结果中，发现以下金蝶云基础资料存在重复数据，建议处理。分别是：\t\r", "0022882000007325", SubSystemType.INVENTORY) + "\"{0}\"", string.Join("\",\"", dupCheck)));
                }
                if (existInDestTableName.Count > 0)
                {
                    allCheckRet.Add(String.Format(ResManager.LoadKDString(" 以下数据在金蝶云中找不到，无法引入：\t\r {0}", "0022882000007326", SubSystemType.INVENTORY), String.Join("\t\r", existInDestTableName)));
                }
                if (existInDestTableCheck.Count > 0)
                {
                    allCheckRet.Add(String.Format(ResManager.LoadKDString(" 以下数据的内码在映射表里面没有找到，无法引入：\t\r {0}", "0022882000002456", SubSystemType.INVENTORY), String.Join("\t\r", existInDestTableCheck)));
                }
                if (allCheckRet.Count > 0)
                {
                    var warnMsg = String.Join("\t\r", allCheckRet);
                    result.IsSuccess = false;
                    result.FormTitle = warnMsg;
                    result.OperateResult.Add(new OperateResult()
                    {
                        Message = warnMsg,
                        Name = ResManager.LoadKDString("失败", "0022882000001786", SubSystemType.INVENTORY),
                        SuccessStatus = false
                    });
                    return result;
                }
                // Uses the same row-value update as the simpler overload, reading from the first
                // staging table after the unmatched rows were removed.
                DBUtils.Execute(ctx, string.Format(@"update {0} set ({1}) = (select {2}.{3} from {2} where {0}.FID = {2}.FID)", ediTable, string.Join(", ", fields), tempTable, string.Join(string.Format(", {0}.", tempTable), fields)));
                // Both staging tables are dropped after the update. The catch block below drops
                // them as well when an exception occurs.
                if (DBUtils.IsExistTable(ctx, tempTable))
                {
                    DBUtils.Execute(ctx, string.Format("TRUNCATE TABLE {0}", tempTable));
                    DBUtils.Execute(ctx, string.Format("drop table {0}", tempTable));
                }
                if (DBUtils.IsExistTable(ctx, tempTableTarget))
                {
                    DBUtils.Execute(ctx, string.Format("TRUNCATE TABLE {0}", tempTableTarget));
                    DBUtils.Execute(ctx, string.Format("drop table {0}", tempTableTarget));
                }
                result.IsSuccess = true;
                result.FormTitle = ResManager.LoadKDString("成功！", "0022882000001787", SubSystemType.INVENTORY);
                result.OperateResult.Add(new OperateResult()
                {
                    Message = ResManager.LoadKDString("成功！", "0022882000001787", SubSystemType.INVENTORY),
                    Name = ResManager.LoadKDString("成功", "0022882000001788", SubSystemType.INVENTORY),
                    SuccessStatus = true
                });
                return result;
            }
            catch (Exception e)
            {
                if (DBUtils.IsExistTable(ctx, tempTable))
                {
                    DBUtils.Execute(ctx, string.Format("TRUNCATE TABLE {0}", tempTable));
                    DBUtils.Execute(ctx, string.Format("drop table {0}", tempTable));
                }
                if (DBUtils.IsExistTable(ctx, tempTableTarget))
                {
                    DBUtils.Execute(ctx, string.Format("TRUNCATE TABLE {0}", tempTableTarget));
                    DBUtils.Execute(ctx, string.Format("drop table {0}", tempTableTarget));
                }
                throw e;
            }
        }


        /// <summary>
        /// 导入外部库的内容，只适用于基础资料，有直接取数规则
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ds"></param>
        /// <returns></returns>
        public IOperationResult ImportBDMapContent(Context ctx, DataSet ds)
        {
            // Each DataTable name must take the form formId,connectionId. For example, a table
            // named BD_X,12 is saved into the mapping table of form BD_X on connection 12. A name
            // without the comma fails at the index 1 lookup, and a table without an FMapID column
            // fails at the rename.
            IOperationResult result = null;
            var metadataService = ServiceHelper.GetService<IMetaDataService>();
            for (int i = 0; i < ds.Tables.Count; i++)
            {
                var tb = ds.Tables[i];
                var tableName = tb.TableName;
                var formAndConnection = tableName.Split(new char[] { ',' });
                var formId = formAndConnection[0];
                var formMetadata = metadataService.Load(ctx, formId) as FormMetadata;
                var businessInfo = formMetadata.BusinessInfo;
                var ediTable = IntegrationInitHelper.GetEDITableFromCache(ctx, new EDIMapTableInfo()
                {
                    ConnectId = Convert.ToInt64(formAndConnection[1]),
                    Formid = formId,
                    IsOnlyGetInfos = true
                });
                // The table is renamed to the mapping table because SaveDBMapToTable reads its
                // target from TableName. FMapID becomes FID, the key every staged join uses.
                tb.TableName = ediTable;
                tb.Columns["FMapID"].ColumnName = "FID";
                var fields = new List<string>();
                // Every column except FID is treated as a field to update, so incoming column
                // names must match mapping table columns.
                foreach (DataColumn dc in tb.Columns)
                {
                    if (dc.ColumnName == "FID")
                    {
                        continue;
                    }
                    fields.Add(dc.ColumnName);
                }
                // The first table's result becomes the combined result, and later results are
                // merged into it. An empty DataSet returns null.
                if (i == 0)
                {
                    result = SaveDBMapToTable(ctx, fields, tb, businessInfo);
                }
                else
                {
                    OperationResultExt.MergeResult(result, SaveDBMapToTable(ctx, fields, tb, businessInfo));
                }
            }
            return result;
        }

        /// <summary>
        /// 单据保存之后插入证同步至金蝶云
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="dObj"></param>
        /// <returns></returns>
        private IOperationResult SyncInnerBusiData2Cloud(Context ctx, DynamicObject dObj)
        {
            // Runs a bill mapping scheme on the current thread and returns what BillMaper
            // collected. ExcuteSolution calls it for each selected bill scheme.
            var billMaper = new BillMaper(ctx, dObj);
            billMaper.SyncData();
            return billMaper.BillOperationResult;
        }

        /// <summary>
        /// 业务数据同步至集成平台的具体实现
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="dObj">源系统的显示的方案</param>
        /// <returns></returns>
        private IOperationResult SyncBusiData(Context ctx, DynamicObject dObj, string ExcuteType)
        {
            // Manual execution syncs at once, and only when the scheme carries an FBill object;
            // without one it returns null. Every other execution type becomes a background task,
            // which Execute recognizes by the wiseObj property.
            if (ExcuteType == "tbManualExcute")
            {
                var wiseObj = dObj["FBill"] as DynamicObject;
                if (wiseObj == null)
                {
                    return null;
                }
                var billMaper = new BillMaper(ctx, dObj);
                billMaper.SyncData();
                return billMaper.BillOperationResult;
            }
            else
            {
                //把一条的情况改为添加一个任务处理
                var billFormId = dObj["FFormId"] as string;
                // The metadata of the form named by FFormId is loaded here only to put the form's
                // display name in the task title.
                var metadataService = ServiceHelper.GetService<IMetaDataService>();
                var formMetadata = metadataService.Load(ctx, billFormId, true) as FormMetadata;//获取业务单据元数据
                var backAppService = ServiceFactory.GetService<IBackAppService>(ctx);
                var task = new Kingdee.BOS.Computing.BackAppTask();
                task.BOSContext = ctx;
                task.OriginatorId = ctx.UserId;
                task.ExecutorType = typeof(IntegrationService);
                    task.Title = ResManager.LoadKDString("执行", "0022882000006406", SubSystemType.INVENTORY) + formMetadata.Name + ResManager.LoadKDString("（方案编码：", "0022882000007905", SubSystemType.INVENTORY) + dObj["number"] + ResManager.LoadKDString("，方案名称：", "0022882000007906", SubSystemType.INVENTORY) + dObj["name"] + ")";//任务标识
                var props = new Dictionary<string, object>();
                props.Add("wiseObj", dObj);
                task.Properties = props;//附着属性
                task.Status = Kingdee.BOS.Computing.ComputeStatus.TODO;
                task.Priority = Kingdee.BOS.Computing.ComputePriority.NORMAL;
                // Serialization comes after the properties are set, so the scheme object travels
                // with the task. ExecutorType names this class, whose Execute method reads the
                // property back.
                task.SerializeProperties();
                backAppService.SubmitTask(ctx, task);
                // The returned result reports only that the task was queued. The sync's own
                // outcome is written by the background run, not returned here.
                var resultMsg = ResManager.LoadKDString("已经在后台执行，请在后台任务查询！", "0022882000006405", SubSystemType.INVENTORY);
                var result = new OperationResult();
                result.IsSuccess = true;
                result.FormTitle = resultMsg;
                result.OperateResult.Add(new OperateResult()
                {
                    Message = resultMsg,
                    Name = resultMsg,
                    SuccessStatus = true
                });
                return result;
            }
        }

        /// <summary>
        /// 同步人为配置的计划
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="dObj"></param>
        /// <returns></returns>
        public IOperationResult SyncPlan(Context ctx, DynamicObject dObj)
        {
            // Queues the plan under the syncPlan key, which Execute hands to BDPlanner. As in
            // SyncBusiData, the result reports the queueing only.
            var backAppService = ServiceFactory.GetService<IBackAppService>(ctx);
            var task = new Kingdee.BOS.Computing.BackAppTask();
            task.BOSContext = ctx;
            task.OriginatorId = ctx.UserId;
            task.ExecutorType = typeof(IntegrationService);
            task.Title = ResManager.LoadKDString("执行基础资料同步计划", "0022882000007907", SubSystemType.INVENTORY);//任务标识
            var props = new Dictionary<string, object>();
            props.Add("syncPlan", dObj);
            task.Properties = props;//附着属性
            task.Status = Kingdee.BOS.Computing.ComputeStatus.TODO;
            task.Priority = Kingdee.BOS.Computing.ComputePriority.NORMAL;
            task.SerializeProperties();
            backAppService.SubmitTask(ctx, task);
            var resultMsg = ResManager.LoadKDString("已经在后台执行，请在后台任务查询！", "0022882000006405", SubSystemType.INVENTORY);
            var result = new OperationResult();
            result.IsSuccess = true;
            result.FormTitle = resultMsg;
            result.OperateResult.Add(new OperateResult()
            {
                Message = resultMsg,
                Name = resultMsg,
                SuccessStatus = true
            });
            return result;
        }

        /// <summary>
        /// 业务系统临时表传到集成平台， FEntryId为临时表的ID
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="dt">传输的临时表, 表中字段不区分大小写，区分语言ID及单据体ID，第二级单据体数据ID也必须是业务数据的ID</param>
        /// <param name="businessInfo">元数据对象</param>
        /// <param name="keyField">为映射的字段，只支持一个，值为Number 或者Name</param>
        /// <param name="curFID">当前方案</param>
        public void SyncBusiSysDt2Cloud(Context ctx, DataTable dt, BusinessInfo businessInfo, string keyField, string curFID, long useOrgId)
        {
            // Everything runs in one session and one transaction. Source rows are bulk loaded into
            // a session table, and rows already mapped by the current scheme are deleted. Entry
            // and language ids are then assigned, and the remaining rows are inserted by number or
            // name matching. Complete is reached only at the end, so an early return or an
            // exception rolls the work back.
            using (new SessionScope())
            {
                using (var ts = new KDTransactionScope(TransactionScopeOption.Required))
                {
                    // FID is kept as text so any source key format fits. The numeric id columns
                    // default to 0 until BulkUpdateEntryId fills FEntryId and FPKID.
                    var tempTable = DBUtils.CreateSessionTemplateTable(ctx, "TM_BAS_BDMAP", "(FID VARCHAR(255) NOT NULL DEFAULT ' ', FNumber VARCHAR(255) NOT NULL DEFAULT ' ', FName VARCHAR(255) NOT NULL DEFAULT ' ', FBDMapId INT NOT NULL DEFAULT 0, FEntryId INT NOT NULL DEFAULT 0, FPKID INT NOT NULL DEFAULT 0)"); //create template table
                    // The DataTable is renamed first so that the insert statement and the bulk
                    // copy both target the session table.
                    dt.TableName = tempTable;
                    DBUtils.BulkInserts(ctx, string.Format(_insertTempTableTemplate, tempTable), string.Empty, dt); //Bulk copy to temp table
                    // Source ids already recorded as FSOURCEID under this scheme are removed from
                    // the stage, so running a scheme again only adds new sources. curFID travels
                    // as a parameter.
                    var delSql = string.Format("delete from {0} where {0}.FID in(select FSOURCEID from {1} where FID = @FID)", tempTable, "T_BAS_BDMapEntry"); //Delete exist map
                    DBUtils.Execute(ctx, delSql, new List<SqlParam>() { new SqlParam("@FID", KDDbType.AnsiString, curFID) }); //Execute delete
                    // When no rows remain after the delete, the method returns before inserting,
                    // and the transaction is never completed.
                    if (!BulkUpdateEntryId(ctx, dt, tempTable))
                        return;//Update entry id
                    BulkInsertToBDMap(ctx, businessInfo, keyField, useOrgId, tempTable);
                    ts.Complete();
                }
            }
        }
        private bool BulkInsertToBDMap(Context ctx, BusinessInfo businessInfo, string keyField, long useOrgId, string tempTable)
        {
            // Inserts mapping entries and their language rows by joining the session table to the
            // form's root table. The localized table is taken to be the root table name plus _L,
            // and keyField must be either the form's number field key or a column of that
            // localized table.
            var form = businessInfo.GetForm();
            var orgFilter = businessInfo.RootTable.Entity.TableName;
            // Three conditions together narrow the root table: a positive use organization, a
            // use-organization field on the form, and a strategy type that passes the org
            // separation check. The root table is then replaced by a subquery for that
            // organization. Example: (select FID, FNUMBER, FUSEORGID from T_X where FUSEORGID =
            // 7).
            if (useOrgId > 0 && !string.IsNullOrWhiteSpace(form.UseOrgFieldKey))
            {
                if(Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField.CheckOrgSeprStrategyType(form.StrategyType.ToString()))
                {
                    orgFilter = string.Format(" (select {3}, {4}, {5} from {2} where {0} = {1}) ", form.UseOrgFieldKey, useOrgId, businessInfo.RootTable.Entity.TableName, form.PkFieldName, form.NumberFieldKey, form.UseOrgFieldKey);
                }
            }
            // Number matching left joins the staged rows to platform rows on FNumber. A source
            // without a match still gets a mapping row, with null destination id and number, while
            // a number shared by several platform rows gives one row per match.
            if (form.NumberFieldKey == keyField)//编码字段
            {
                var fromJoins = string.Format(" {0} T0 left join {1} T1 ON T0.FNumber = T1.{2}", tempTable, orgFilter, keyField);
                DBUtils.Execute(ctx, string.Format(_insertMapTableTemplate, "T_BAS_BDMapEntry", fromJoins, form.NumberFieldKey, form.PkFieldName));
                // The language insert joins the localized row for the user's locale through the
                // primary key. T0.FEntryId and T0.FPKID, filled by BulkUpdateEntryId, tie each
                // language row to its entry row.
                fromJoins = string.Format(" {0} T0 left join {1} T1 ON T0.FNumber = T1.{2} left join {4}_L T1_L on T1.{3} = T1_L.{3} and T1_L.FLOCALEID = {5}", tempTable, orgFilter, keyField, form.PkFieldName, businessInfo.RootTable.Entity.TableName, ctx.UserLocale.LCID);
                DBUtils.Execute(ctx, string.Format(_insertMulLangMapTableTemplate, "T_BAS_BDMapEntry", fromJoins, form.NameFieldKey, ctx.UserLocale.LCID));
            }         
            else//名称字段
            {
                // Name matching starts from the localized table in the user's locale and inner
                // joins the root rows. Sources whose name matches no localized row are therefore
                // left out of both inserts, which share this FROM text.
                var fromJoins = string.Format(" {0} T0 left join {5}_L T1_L on T0.FName = T1_L.{2} and T1_L.FLOCALEID = {4} inner join {1} T1 ON T1.{3} = T1_L.{3} ", tempTable, orgFilter, keyField, form.PkFieldName, ctx.UserLocale.LCID, businessInfo.RootTable.Entity.TableName);
                DBUtils.Execute(ctx, string.Format(_insertMapTableTemplate, "T_BAS_BDMapEntry", fromJoins, form.NumberFieldKey, form.PkFieldName));
                DBUtils.Execute(ctx, string.Format(_insertMulLangMapTableTemplate, "T_BAS_BDMapEntry", fromJoins, form.NameFieldKey, ctx.UserLocale.LCID));
            }
            return true;
        }
        private bool BulkUpdateEntryId(Context ctx, DataTable dt, string tempTable)
        {
            // Reads back all staged rows and draws one entry id and one language id per row from
            // the sequences of the two mapping tables. It writes them into the rows in DefaultView
            // order and batch updates the session table, matching on FID. Example: three rows draw
            // three ids from each sequence.
            var sql = string.Format("select FPKID, FENTRYID, FID from {0}", tempTable);
            var entryTable = DBUtils.ExecuteDataSet(ctx, sql).Tables[0];
            var rowCount = entryTable.Rows.Count;
            // Returning false for an empty stage makes SyncBusiSysDt2Cloud stop before inserting.
            if (rowCount == 0) return false;
            var entryIds = GetEntryIds(ctx, rowCount, "T_BAS_BDMapEntry");//主键字段
            var mulLangEntryIds = GetEntryIds(ctx, rowCount, "T_BAS_BDMapEntry_L");//主键字段，实际用来做多语id使用
            var rowIndex = 0;
            foreach (DataRowView rowView in entryTable.DefaultView)
            {
                rowView["FENTRYID"] = entryIds[rowIndex];
                rowView["FPKID"] = mulLangEntryIds[rowIndex];
                rowIndex++;
            }
            var param = new BatchSqlParam(tempTable, entryTable, "");
            param.AddSetExpression("FENTRYID", KDDbType.Int64, "FENTRYID");
            param.AddSetExpression("FPKID", KDDbType.Int64, "FPKID");
            param.AddWhereExpression("FID", KDDbType.AnsiString, "FID", "");//set, where, definedsignlist
            DBUtils.BatchUpdate(ctx, param);
            return true;
        }

        /// <summary>
        /// 测试数据库连接
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="integrationConnection"></param>
        /// <returns></returns>
        public bool TestConnection(Context ctx, IntegrationConnection integrationConnection)
        {
            // Builds a server object for the external connection and asks it to connect; nothing
            // in the platform database is read or written.
            var dbServer = IntegrationInitHelper.GetIntegrationDBServer(integrationConnection);
            return dbServer.TestConnection();
        }

        /// <summary>
        /// 取得主键ID
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="integrationConnection"></param>
        /// <returns></returns>
        public List<string> GetPKIds(Context ctx, IntegrationConnection integrationConnection, string tableName)
        {
            // Reads the primary key column names of a table in the external database from
            // INFORMATION_SCHEMA, matching constraint and table names. The table name is escaped
            // before going into the literal.
            List<string> pkFields = null;
            string strPkSql = string.Format("/*dialect*/SELECT K.COLUMN_NAME FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE K JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS C ON C.CONSTRAINT_NAME = K.CONSTRAINT_NAME AND C.TABLE_NAME = K.TABLE_NAME WHERE K.TABLE_NAME='{0}' AND C.CONSTRAINT_TYPE = 'PRIMARY KEY'", EscapeSqlLiteral(tableName));
            var dbServer = IntegrationInitHelper.GetIntegrationDBServer(integrationConnection);
            using (IDataReader reader = dbServer.ExecuteReader(CommandType.Text, strPkSql))
            {
                // The first row creates the list and the loop adds the rest, so a composite key
                // returns every column. A table without a primary key returns null rather than an
                // empty list.
                if (reader.Read())
                {
                    pkFields = new List<string>();
                    pkFields.Add(reader[0].ToString());
                }
                while (reader.Read())
                {
                    pkFields.Add(reader[0].ToString());
                }
            }
            return pkFields;
        }

        /// <summary>
        /// 取得视图sql
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="integrationConnection"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string GetViewSql(Context ctx, IntegrationConnection integrationConnection, string tableName)
        {
            // Keeps the definition from the last row returned for the view name. When no view
            // matches, an empty string comes back.
            var viewSql = "";
            var strSql = string.Format("select view_definition from INFORMATION_SCHEMA.views where table_name='{0}'", EscapeSqlLiteral(tableName));
            var dbServer = IntegrationInitHelper.GetIntegrationDBServer(integrationConnection);
            using (IDataReader reader = dbServer.ExecuteReader(CommandType.Text, strSql))
            {
                while (reader.Read())
                {
                    viewSql = reader.GetString(0);
                }
            }
            // Cuts everything up to and including the first standalone as, ignoring case. For
            // example, create view V as select a from T becomes " select a from T". A definition
            // with no standalone as is returned whole.
            var asKeyword = System.Text.RegularExpressions.Regex.Match(viewSql, @"\bas\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            viewSql = asKeyword.Success ? viewSql.Substring(asKeyword.Index + 2) : viewSql;
            return viewSql;
        }

        /// <summary>
        /// 执行同步SQL语句
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="integrationConnection"></param>
        /// <param name="strSql"></param>
        /// <returns></returns>
        public int ExecuteIntegration(Context ctx, IntegrationConnection integrationConnection, string strSql)
        {
            // Runs the statement on the external database and returns the count that the server
            // object reports.
            var dbServer = IntegrationInitHelper.GetIntegrationDBServer(integrationConnection);
            return dbServer.ExecteNonQuery(CommandType.Text, strSql);
        }

        /// <summary>
        /// 取得Table/View类型
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="integrationConnection"></param>
        /// <param name="strSql"></param>
        /// <returns>1 VIEW 2 BASE TABLE 3 OTHER 0 NOT EXIST</returns>
        public string GetTableType(Context ctx, IntegrationConnection integrationConnection, string tableName)
        {
            // Maps the first INFORMATION_SCHEMA row of the external database, ignoring case: VIEW
            // gives 1, BASE TABLE gives 2, and anything else gives 3.
            var strSql = string.Format("select table_type from INFORMATION_SCHEMA.tables where table_name='{0}'", EscapeSqlLiteral(tableName));
            var dbServer = IntegrationInitHelper.GetIntegrationDBServer(integrationConnection);
            using (IDataReader reader = dbServer.ExecuteReader(CommandType.Text, strSql))
            {
                while (reader.Read())
                {
                    if (reader.GetString(0).ToLower() == "view")
                    {
                        return "1";
                    }
                    else if (reader.GetString(0).ToLower() == "base table")
                    {
                        return "2";
                    }
                    else
                    {
                        return "3";
                    }
                }
            }
            // Reached only when the external database has no such table. The same query then runs
            // against the platform's own database: no row there gives 0, and a row gives its raw
            // table_type text rather than a code.
            var dt = DBUtils.ExecuteDataSet(ctx, strSql);
            if (dt.Tables[0].Rows.Count < 1)
            {
                return "0";
            }
            return dt.Tables[0].Rows[0]["table_type"].ToString();
        }

        /// <summary>
        /// 将字符串转义为SQL字符串常量内容
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSqlLiteral(string value)
        {
            // Doubles each single quote so the name can sit inside a quoted SQL literal; for
            // example, a'b becomes a''b. Null stays null, which string.Format renders as empty
            // text.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 取得DataTable
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="integrationConnection"></param>
        /// <param name="strSql"></param>
        /// <returns></returns>
        public DataTable GetDataTable(Context ctx, IntegrationConnection integrationConnection, string strSql)
        {
            // Returns only the first result table of the query on the external database; any
            // further result sets are ignored.
            var dbServer = IntegrationInitHelper.GetIntegrationDBServer(integrationConnection);
            return dbServer.ExecuteDataSet(CommandType.Text, strSql).Tables[0];
        }

        /// <summary>
        /// 只取表结构
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="integrationConnection"></param>
        /// <param name="strSql"></param>
        /// <returns></returns>
        public DataTable GetSchemaTable(Context ctx, IntegrationConnection integrationConnection, string strSql)
        {
            // Returns the reader's column metadata instead of data rows. The using block disposes
            // the reader once the schema table is taken.
            using (IDataReader reader = IntegrationInitHelper.GetIntegrationDBServer(integrationConnection).ExecuteReader(CommandType.Text, strSql))
            {
                return reader.GetSchemaTable();
            }
        }

        /// <summary>
        /// 创建视图
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="integrationConnection"></param>
        /// <param name="view"></param>
        /// <param name="viewSQL"></param>
        public void CreateView(Context ctx, IntegrationConnection integrationConnection, string view, string viewSQL)
        {
            var dbServer = IntegrationInitHelper.GetIntegrationDBServer(integrationConnection);
            // The view name and body are put into the statement as text. viewSQL must be the
            // select body alone, the form that GetViewSql returns.
            dbServer.ExecteNonQuery(CommandType.Text, string.Format("create view {0} as {1}", view, viewSQL));
        }

        /// <summary>
        /// 将数据保存数据至金蝶云，用于DLL函数实现
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="integrationConnection"></param>
        /// <param name="billMaperInitArgs"></param>
        /// <param name="billMap"></param>
        public IOperationResult SaveBillDataToDB(Context ctx, IntegrationConnection integrationConnection, BillMaperInitArgs billMaperInitArgs, DynamicObject billMap)
        {
            // Builds a BillMaper for the external connection with a SaveBillAssistant and sets the
            // scheme it works on before the save call.
            var billMaper = IntegrationInitHelper.InitBillMaper(ctx, integrationConnection, billMaperInitArgs, new SaveBillAssistant());
            billMaper.BillMapDobj = billMap;
            return billMaper.SaveBillDataToDB(billMaperInitArgs);
        }

        /// <summary>
        /// 自动匹配基础资料编码或名称
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="solution"></param>
        /// <returns></returns>
        public IOperationResult AutoMapBaseData(Context ctx, DynamicObject solution)
        {
            // The scheme is loaded into the mapper through InitSyncInfo before SyncData runs, and
            // the result is whatever the mapper collected.
            var bdMaper = new BDMaper();
            bdMaper.InitSyncInfo(ctx, solution);
            bdMaper.SyncData();
            return bdMaper.BillOperationResult;
        }

        /// <summary>
        /// 自动匹配方案 和 映射方案
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="solution"></param>
        /// <returns></returns>
        public IOperationResult AutoMapBaseDatas(Context ctx, BusinessInfo solutionBusiness, object[] solutionPKs)
        {
            // Loads all schemes by key and auto maps each one, merging every result into the
            // first. An empty key array returns null, but the time update below still runs.
            IOperationResult result = null;
            var viewService = ServiceHelper.GetService<IViewService>();
            var objs = viewService.Load(ctx, solutionPKs, solutionBusiness.GetDynamicObjectType());
            foreach (var solution in objs)
            {
                var bdMaper = new BDMaper();
                bdMaper.InitSyncInfo(ctx, solution);
                bdMaper.AutoMap();
                if (result == null)
                {
                    result = bdMaper.BillOperationResult;
                }
                else
                {
                    OperationResultExt.MergeResult(result, bdMaper.BillOperationResult);
                }
            }

            // Afterwards, every scheme in the key list is stamped with the current local time as
            // FEXECUTETIME. The keys travel as one integer table parameter and are matched through
            // fn_StrSplit.
            var sqlParams = new List<SqlParam>();
            sqlParams.Add(new SqlParam("@FEXECUTETIME", KDDbType.DateTime, DateTime.Now));
            sqlParams.Add(new SqlParam("@IDS", KDDbType.udt_inttable, solutionPKs));
            DBUtils.Execute(ctx, "update T_BAS_BDMap set FEXECUTETIME = @FEXECUTETIME WHERE EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@IDS,',',1)) B WHERE B.FID=T_BAS_BDMap.FID)", sqlParams);

            return result;
        }

        /// <summary>
        /// 通过编码映射
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="integrationConnection"></param>
        /// <param name="bdMaperInitArgs"></param>
        public void MapByNumber(Context ctx, IntegrationConnection integrationConnection, BDMaperInitArgs bdMaperInitArgs)
        {
            // Binds a mapper to the external server with the base data id, source SQL, mapping id
            // and organization from the arguments, then matches by number. MapByName below differs
            // only in its final call.
            var dbServer = IntegrationInitHelper.GetIntegrationDBServer(integrationConnection);
            var bdMaper = new BDMaper(ctx, dbServer, bdMaperInitArgs.BaseDataId, bdMaperInitArgs.BDSqlStr, bdMaperInitArgs.BDMapId, bdMaperInitArgs.OrgId);
            bdMaper.MapByNumber();
        }

        /// <summary>
        /// 通过名称映射
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="integrationConnection"></param>
        /// <param name="bdMaperInitArgs"></param>
        public void MapByName(Context ctx, IntegrationConnection integrationConnection, BDMaperInitArgs bdMaperInitArgs)
        {
            var dbServer = IntegrationInitHelper.GetIntegrationDBServer(integrationConnection);
            var bdMaper = new BDMaper(ctx, dbServer, bdMaperInitArgs.BaseDataId, bdMaperInitArgs.BDSqlStr, bdMaperInitArgs.BDMapId, bdMaperInitArgs.OrgId);
            bdMaper.MapByName();
        }

        /// <summary>
        /// 取得数据表信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="integrationConnection"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public List<string> GetColumns(Context ctx, IntegrationConnection integrationConnection, string table)
        {
            // The external server object returns the table's column names; this method adds no
            // filtering.
            var dbServer = IntegrationInitHelper.GetIntegrationDBServer(integrationConnection);
            return dbServer.GetColumns(table);
        }

        /// <summary>
        /// 取得数据源
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="integrationConnection"></param>
        /// <returns></returns>
        public List<string> GetDbList(Context ctx, IntegrationConnection integrationConnection)
        {
            // Lists databases on a SQL Server instance that the login can access, sorted by name,
            // excluding system and reporting databases. sysdatabases and HAS_DBACCESS are SQL
            // Server catalog features.
            var dbServer = IntegrationInitHelper.GetIntegrationDBServer(integrationConnection);
            var strDBSql = "SELECT name as FName FROM sysdatabases WHERE HAS_DBACCESS(name) = 1 " + "and NAME NOT IN('master','tempdb','model','msdb','ReportServer','ReportServerTempDB') ORDER BY name";
            var result = new List<string>();
            using (IDataReader dataReader = dbServer.ExecuteReader(CommandType.Text, strDBSql))
            {
                while (dataReader.Read())
                {
                    var name = dataReader[0];
                    if (name != null)
                    {
                        result.Add(name.ToString());
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 生成临时表
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="tempTableDataCount"></param>
        /// <returns></returns>
        private long[] GetEntryIds(Context ctx, int tempTableDataCount, string table)
        {
            // Draws the requested number of 64-bit ids from the sequence kept for the named table,
            // through IDBService.
            var dbService = ServiceHelper.GetService<IDBService>();
            var entryIds = dbService.GetSequenceInt64(ctx, table, tempTableDataCount);
            return entryIds.ToArray();
        }

        /// <summary>
        /// 初始化同步信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="billMap"></param>
        /// <param name="dbService"></param>
        /// <param name="metaDataService"></param>
        /// <param name="integrationAssistant"></param>
        /// <returns></returns>
        private IOperationResult InitIntegrator(Context ctx, DynamicObject billMap, IDBService dbService, IMetaDataService metaDataService, IIntegrationAssistant integrationAssistant)
        {
            // Returns null when the scheme has no FBill. Otherwise it uses the bill form id as
            // given, or, when the assistant asks for it, the FNEWFORMID stored for that bill in
            // T_BAS_StartIntegrateBill.
            var billInfo = billMap["FBill"] as DynamicObject;
            if (null == billInfo)
            {
                return null;
            }
            string billFormId = billInfo["Id"].ToString();
            string queryBillFormId = string.Empty;
            if (integrationAssistant.NeedGetFormIDFromMap)
            {
                using (var reader = dbService.ExecuteReader(ctx, @"select FNEWFORMID from T_BAS_StartIntegrateBill where FBILL = @FBILL",
                        new List<SqlParam>() { new SqlParam("@FBILL", KDDbType.AnsiString, billFormId) }))
                {
                    if (reader.Read())
                    {
                        queryBillFormId = reader[0].ToString();
                    }
                }
            }
            else
            {
                queryBillFormId = billFormId;
            }
            var formMetadata = metaDataService.Load(ctx, queryBillFormId, true) as FormMetadata;
            // The assistant keeps the loaded metadata for its own later calls, so it is set before
            // SynchronousSingle runs.
            integrationAssistant.BillFormMetadata = formMetadata;
            var businessInfo = formMetadata.BusinessInfo;
            return SynchronousSingle(ctx, billMap, integrationAssistant, businessInfo, queryBillFormId);
        }

        /// <summary>
        /// 记录结果
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="billMap"></param>
        /// <param name="allResult"></param>
        private void RecordResult(Context ctx, DynamicObject billMap, IOperationResult allResult)
        {
            // Writes one execution status record per run. It counts successful entities, adds one
            // line per validation error and counts distinct failing bill ids. It then fills in the
            // title and saves the record through ISaveService.
            var succBillCnt = allResult.SuccessDataEnity == null ? 0 : allResult.SuccessDataEnity.Count();//成功数量
            var metadataService = ServiceHelper.GetService<IMetaDataService>();
            var bizInfo = ((FormMetadata)metadataService.Load(ctx, "BAS_ExcuteStatus")).BusinessInfo;//基础资料元数据信息 集成平台_业务状态
            var bizObj = bizInfo.GetDynamicObjectType().CreateInstance() as DynamicObject;//业务数据对象
            bizObj["ExcuteTime"] = DateTime.Now;//执行日期
            bizObj["BillNumber"] = billMap["Number"];//获取业务单据编码
            bizObj["BillName"] = billMap["Name"];//获取业务单据名称
            var subs = bizObj["Entity"] as DynamicObjectCollection;//获取业务单对象集合（子项）
            var errBillIds = new HashSet<string>();//存储单据ID，用于获取所有失败的单据总数
            // The HashSet makes several errors on one bill count as one failed bill. Example: 8
            // successful entities plus errors on bills A, A and B give a total of 10, with 2
            // failed and 8 succeeded.
            foreach (var info in allResult.ValidationErrors)
            {
                var subObj = subs.DynamicCollectionItemPropertyType.CreateInstance() as DynamicObject;//用于保存字段信息
                subObj["Name"] = info.Title;//单据名称
                subObj["Status"] = "0";//状态 失败
                subObj["Message"] = info.Message;//执行信息
                subObj["SourceId"] = info.BillPKID;//ID
                subs.Add(subObj);
                errBillIds.Add(info.BillPKID);
            }
            int errBillCnt = errBillIds.Count;//失败数量
            int totalBillCnt = succBillCnt + errBillCnt;

            // ExcuteStatus takes 0 when the overall result succeeded and 1 when it failed.
            bizObj["ExcuteStatus"] = allResult.IsSuccess ? "0" : "1";//执行状态 0 成功 1 失败
            // A title already set by the sync is kept. A blank one becomes the no-data message
            // when nothing was counted, or otherwise the total, failed and succeeded counts.
            if (string.IsNullOrWhiteSpace(allResult.FormTitle))
            {
                allResult.FormTitle = totalBillCnt == 0 ? ResManager.LoadKDString("没有查到需要同步的数据！", "0022882030028712", SubSystemType.INVENTORY) : string.Format(ResManager.LoadKDString("合计{0}张单据，失败{1}张单据，成功{2}张单据", "0022882030028386", SubSystemType.INVENTORY), totalBillCnt, errBillCnt, succBillCnt);
            }
            bizObj["ExcuteRemarks"] = allResult.FormTitle;//执行信息
            // Operation lines are recorded only when there are no validation errors, so a failing
            // run lists its errors alone.
            if (allResult.ValidationErrors.Count == 0 && allResult.OperateResult != null)
            {
                foreach (var info in allResult.OperateResult)
                {
                    var subObj = subs.DynamicCollectionItemPropertyType.CreateInstance() as DynamicObject;//用于保存字段信息
                    subObj["Name"] = info.Name;
                    subObj["Status"] = "0";
                    subObj["Message"] = info.Message;//执行信息
                    subs.Add(subObj);
                }
            }
            var saveService = ServiceHelper.GetService<ISaveService>();
            saveService.Save(ctx, new DynamicObject[] { bizObj });
        }

        /// <summary>
        /// 同步单据，开启事务
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="billMap"></param>
        /// <param name="integrationAssistant"></param>
        /// <param name="businessInfo"></param>
        /// <param name="baseDataId"></param>
        /// <returns></returns>
        private IOperationResult SynchronousS(Context ctx, DynamicObject billMap, IIntegrationAssistant integrationAssistant, BusinessInfo businessInfo, string baseDataId)
        {
            // A scheme with StartStatus B returns a failure without touching data. Otherwise each
            // entity map becomes a SQL fragment and a column-to-field cache, which are handed to
            // the assistant together with the connection, scheme id and use organization.
            integrationAssistant.CTX = ctx;
            IOperationResult result;
            if ((billMap["StartStatus"] as string) == "B")
            {
                result = new OperationResult();
                result.IsSuccess = false;
                result.OperateResult.Add(new OperateResult() { Message = ResManager.LoadKDString("请先启用该同步方案！", "0022877030028706", SubSystemType.INVENTORY), Name = businessInfo.GetForm().Name, SuccessStatus = false });
                return result;
            }
            var billMapProps = new BillMaperInitArgs();
            int entityIndex = 0;
            var sqlBdBuilder = new StringBuilder();
            var dctCacheFields = new Dictionary<int, Dictionary<string, string>>();
            var dctTargetEntities = new Dictionary<int, string>();
            var entryMap = billMap["EMapEntity"] as DynamicObjectCollection;
            // When baseDataId is null, the form id of the business info is used in its place.
            if (null == baseDataId)
            {
                baseDataId = businessInfo.GetForm().Id;
            }
            // An entity map is skipped when it lacks a source or target entity, or when the
            // assistant resolves none of its fields. Skipped maps take no index, so entityIndex
            // counts only entities that produce SQL.
            foreach (var entryItem in entryMap)
            {
                var sourceEntity = entryItem["SourceBill"] as string;
                var destEntity = entryItem["TargetEntity"] as string;
                if (string.IsNullOrWhiteSpace(sourceEntity) || string.IsNullOrWhiteSpace(destEntity))
                {
                    continue;
                }
                //取源单的分录列表
                var billMapEntry = entryItem["BillMapEntry"] as DynamicObjectCollection;
                var strFields = new List<string>();
                var dctItemFieldCacheFields = new Dictionary<string, string>();
                foreach (var fieldMapItem in billMapEntry)
                {
                    var destFieldKey = fieldMapItem["DestFieldKey"] as string;
                    //源单分录字段不为空时,取对应目标单的字段
                    var destFieldInfo = integrationAssistant.GetField(fieldMapItem, businessInfo);
                    // The assistant returns an empty string for fields it cannot map. Proxy fields
                    // and fields without a column name still join the select list, but they are
                    // not cached.
                    if (destFieldInfo != string.Empty)
                    {
                        var destFd = businessInfo.GetField(destFieldKey);
                        strFields.Add(destFieldInfo);
                        if (destFd != null && !(destFd is Core.Metadata.FieldElement.ProxyField) && !string.IsNullOrWhiteSpace(destFd.FieldName))
                        {
                            // The cache maps a database column name to a field key. Two mapped
                            // fields on one column make Add throw.
                            dctItemFieldCacheFields.Add(destFd.FieldName, destFd.Key);
                        }
                    }
                }
                if (strFields.Count == 0)
                {
                    continue;
                }
                dctCacheFields.Add(entityIndex, dctItemFieldCacheFields);
                dctTargetEntities.Add(entityIndex, destEntity);
                entityIndex++;
                // Fragments are appended in index order, so the keys of DctEntityFieldsCache and
                // EntityDic line up with the order of SQL in BDSqlStr.
                sqlBdBuilder.Append(integrationAssistant.GetSql(strFields, entryItem, businessInfo));
            }
            billMapProps.BaseDataId = baseDataId;
            billMapProps.BDSqlStr = sqlBdBuilder.ToString();
            billMapProps.DctEntityFieldsCache = dctCacheFields;
            billMapProps.EntityDic = dctTargetEntities;
            billMapProps.BillMapId = Convert.ToInt64(billMap["Id"]);
            // Both the connection and the use organization objects are read for their Id, so the
            // scheme must have both set.
            long connId = Convert.ToInt64((billMap["FDBConnection"] as DynamicObject)["Id"]);
            long useOrgId = Convert.ToInt64((billMap["UseOrgId"] as DynamicObject)["Id"]);
            billMapProps.Connection = connId;
            billMapProps.UseOrgId = useOrgId;
            return integrationAssistant.SynData(ctx, GetConnection(billMap), billMapProps, billMap);
        }

        /// <summary>
        /// 单实现语句段，暂时使用此方法执行
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="billMap"></param>
        /// <param name="integrationAssistant"></param>
        /// <param name="businessInfo"></param>
        /// <param name="baseDataId"></param>
        /// <returns></returns>
        private IOperationResult SynchronousSingle(Context ctx, DynamicObject billMap, IIntegrationAssistant integrationAssistant, BusinessInfo businessInfo, string baseDataId)
        {
            // Runs SynchronousS, inside a session and a transaction when the assistant asks for
            // one. Any exception becomes a failed result carrying its message and is logged, and
            // RecordResult runs on each path.
            IOperationResult result;
            try
            {
                // When the transactional sync throws, the scope is disposed without Complete, so
                // its changes roll back. The failure record is then written after the scope,
                // outside the transaction.
                if (integrationAssistant.NeedTransaction)
                {
                    using (new SessionScope())
                    {
                        using (var ts = new KDTransactionScope(System.Transactions.TransactionScopeOption.Required))
                        {
                            result = SynchronousS(ctx, billMap, integrationAssistant, businessInfo, baseDataId);
                            ts.Complete();
                        }
                    }
                }
                else
                {
                    result = SynchronousS(ctx, billMap, integrationAssistant, businessInfo, baseDataId);
                    RecordResult(ctx, billMap, result);
                    return result;
                }
            }
            catch (Exception e)
            {
                result = new OperationResult();
                result.IsSuccess = false;
                result.OperateResult.Add(new OperateResult() { Message = e.Message, Name = businessInfo.GetForm().Name, SuccessStatus = false });
                Logger.Error(ResManager.LoadKDString("集成单据", "0022882030028710", SubSystemType.INVENTORY), ResManager.LoadKDString("后台同步", "0022882030028711", SubSystemType.INVENTORY), e);
            }
            RecordResult(ctx, billMap, result);
            return result;
        }

        /// <summary>
        /// 获取连接
        /// </summary>
        /// <param name="billMap"></param>
        /// <returns></returns>
        private IntegrationConnection GetConnection(DynamicObject billMap)
        {
            // Copies the scheme's connection settings into an IntegrationConnection, or returns
            // null when the scheme has none. Values that are not strings come through the as casts
            // as null.
            var connection = billMap["FDBConnection"] as DynamicObject;
            if (connection == null)
            {
                return null;
            }
            var integrationConnection = new IntegrationConnection()
            {
                DBType = connection["DBType"] as string,//数据库类型
                Ip = connection["ConnectionIP"] as string,//连接IP
                Port = connection["Port"] as string,//端口
                Instance = connection["DBName"] as string,//数据库名
                UserName = connection["UserName"] as string,//登录帐号
                Password = connection["Password"] as string,//密码
                DataBaseInstance = connection["DBEntity"] as string//数据库实例
            };
            return integrationConnection;
        }

        /// <summary>
        /// 定时执行集成方案
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="schedule"></param>
        public void Run(Context ctx, Kingdee.BOS.Core.Schedule schedule)
        {
            // Disables this schedule when no enabled scheme is counted. Otherwise it runs base
            // data maps, then bill maps, then sync plans, and each step advances its own next
            // execution times.
            var enabledCount = this.GetEnableScheduleCount(ctx);
            if (enabledCount == 0)
            {
                ScheduleBusinessServiceHelper.UpdateScheduleStatus(ctx, schedule.ScheduleId, Core.ScheduleStatus.Disable);
                return;
            }
            SynBDMap(ctx, false);
            SynBillMap(ctx, false);
            SynBDPlan(ctx);
        }

        private void SynBDMap(Context ctx, bool doNotUpdateETime)
        {
            // Selects base data schemes that have a connection, are not forbidden and have a
            // non-zero cycle. Their next run time is kept in FEXECUTETIME.
            Sync(ctx, "BAS_BDMap", "FExcuteCycle", "FEXECUTETIME", new BDMaper(), " AND FDBCONNECTION > 0 AND FFORBIDSTATUS = 'A' and FEXCUTECYCLE <>0 ", doNotUpdateETime);
        }

        private void SynBillMap(Context ctx, bool doNotUpdateETime)
        {
            // The interpolation only inserts two literal form ids, giving FOBJECTTYPEID in
            // ('BAS_BsBillMap', 'BAS_WiseBillMap'). Bill schemes keep their next run time in
            // FEXCUTEDATE.
            Sync(ctx, "BAS_BsBillMap", "FExcuteCycle", "FEXCUTEDATE", new BillMaper(), $" AND FSTARTSTATUS = 'A' AND FOBJECTTYPEID in ('{"BAS_BsBillMap"}', '{"BAS_WiseBillMap"}') ", doNotUpdateETime);
        }

        private void SynBDPlan(Context ctx)
        {
            // Sync plans in status R run on FSyncCycle, and their execution time is always
            // advanced after a run.
            Sync(ctx, "BAS_BsBaseDataSyncPlan", "FSyncCycle", "FEXECUTETIME", new BDPlanner(), " AND FSTATUS = 'R' ", false);
        }

        /// <summary>
        /// 检查所有同步项并执行
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="formId"></param>
        /// <param name="cycleFieldKey"></param>
        /// <param name="excuteTimeField"></param>
        /// <param name="sync"></param>
        /// <param name="sqlWhere"></param>
        /// <param name="doNotUpdateETime"></param>
        private void Sync(Context ctx, string formId, string cycleFieldKey, string excuteTimeField, ISync sync, string sqlWhere = "", bool doNotUpdateETime = false)
        {
            // Finds the due schemes of a form: rows whose time field is at or before now, or null,
            // that also meet the extra filter. Each scheme whose cycle has not passed its ENDTIME
            // runs through the syncer that NewSync returns from the prototype. Afterwards every
            // scheme that ran gets its next time computed from its cycle.
            var dbService = ServiceHelper.GetService<IDBService>();
            var metadataService = ServiceHelper.GetService<IMetaDataService>();
            var formMetadata = metadataService.Load(ctx, formId) as FormMetadata;
            var businessInfo = formMetadata.BusinessInfo;
            var field = businessInfo.GetField(cycleFieldKey) as BaseDataField;
            var fIDs = new List<object>();
            // sqlWhere is appended after the closing parenthesis, so it must start with AND.
            var sql = string.Format("select FID from {0} where ({1} <= @FEXCUTEDATE or {1} is null )" + sqlWhere, businessInfo.RootTable.Entity.TableName, excuteTimeField);
            using (var reader = dbService.ExecuteReader(ctx, sql, new List<SqlParam>() { new SqlParam("@FEXCUTEDATE", KDDbType.DateTime, DateTime.Now) }))
            {
                while (reader.Read())
                {
                    fIDs.Add(reader[0]);
                }
            }
            if (fIDs.Count == 0)
            {
                return;
            }
            var viewService = ServiceHelper.GetService<IViewService>();
            var objs = viewService.Load(ctx, fIDs.ToArray(), businessInfo.GetDynamicObjectType());
            var cycleIds = new List<object>();

            IOperationResult result = null;
            foreach (var dObj in objs)
            {
                var cycleId = field.RefIDDynamicProperty.GetValue(dObj).ToString();//同步周期
                // All cycle ids are collected first so that every cycle loads in a single view
                // call.
                cycleIds.Add(cycleId);
            }
            var metaCycle = metadataService.Load(ctx, "BAS_IntegrateCycle") as FormMetadata;//读取执行周期信息
            var cycleInfo = metaCycle.BusinessInfo;
            viewService = ServiceHelper.GetService<IViewService>();
            var cycObjs = viewService.Load(ctx, cycleIds.ToArray(), cycleInfo.GetDynamicObjectType());
            var executedCycles = new Dictionary<string, DynamicObject>();//已执行对象 → 其同步周期
            var cycObjsDic = new Dictionary<long, DynamicObject>();
            foreach (var cycleObj in cycObjs)
            {
                // Indexing the cycles by id lets each scheme find its cycle without another load.
                cycObjsDic.Add(Convert.ToInt64(cycleObj["Id"]), cycleObj);
            }
            foreach (var dObj in objs)
            {
                if (field.RefIDDynamicProperty.GetValue(dObj) == null)
                    continue;
                var cycleId = Convert.ToInt64(field.RefIDDynamicProperty.GetValue(dObj));
                DynamicObject cycleObj;
                if (cycObjsDic.TryGetValue(cycleId, out cycleObj))
                {
                    // A cycle past its ENDTIME is skipped, and its scheme's time is not advanced,
                    // so that scheme is selected again, and skipped again, on every later run.
                    if (cycleObj["ENDTIME"] != null)
                    {
                        var endTime = Convert.ToDateTime(cycleObj["ENDTIME"]);
                        if (DateTime.Now > endTime)
                        {
                            continue;
                        }
                    }
                    // The scheme is recorded before its sync runs, so its next time advances even
                    // when the sync reports failure. An exception, however, ends the method before
                    // any time is written.
                    executedCycles.Add(dObj["Id"].ToString(), cycleObj);
                    var syncer = sync.NewSync();
                    syncer.InitSyncInfo(ctx, dObj);
                    syncer.SyncData();
                    var optResult = syncer.BillOperationResult;
                    if (optResult != null)
                    {
                        if (result == null)
                        {
                            result = optResult;
                        }
                        else
                        {
                            OperationResultExt.MergeResult(result, optResult);
                        }
                    }
                }
            }
            // With doNotUpdateETime set, the schemes that ran remain due and are picked up again
            // on the next pass.
            if (doNotUpdateETime)
            {
                return;
            }
            // The update table's time column is named after the scheme's time field, so the batch
            // update can set it by that name.
            var updateBulk = PrepareDataTable(excuteTimeField);
            updateBulk.BeginLoadData();
            foreach (var executedCycle in executedCycles)
            {
                var cycleObj = executedCycle.Value;
                // The next time is computed from the cycle's EXECUTETIME and UNIT through
                // WarnScheduleTime, relative to now. If UNIT does not parse, unit holds the enum's
                // default value.
                var exTime = Convert.ToDateTime(cycleObj["EXECUTETIME"]);
                Enum.TryParse(cycleObj["UNIT"].ToString(), out ExecuteIntervalUnit unit);
                var scheduleTime = WarnScheduleTime.GetInstance(unit);
                scheduleTime.LoadData(cycleObj);
                var dateTime = scheduleTime.GetNextDateTime(exTime, DateTime.Now);
                //update backgroup time
                updateBulk.LoadDataRow(new object[] { executedCycle.Key, dateTime }, true);
            }
            updateBulk.EndLoadData();
            // Rows are matched on FID, and each scheme that ran gets its computed time written
            // back.
            var batchParam = new BatchSqlParam(businessInfo.RootTable.Entity.TableName, updateBulk, string.Empty);
            batchParam.AddSetExpression(excuteTimeField, KDDbType.DateTime, excuteTimeField);
            batchParam.AddWhereExpression("FID", KDDbType.AnsiString, "FID", string.Empty);//set, where, definedsignlist
            DBUtils.BatchUpdate(ctx, batchParam);
        }

        /// <summary>
        /// 根据同步周期实现带表的集成数据查询
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="integrationAssistant"></param>
        /// <param name="doNotUpdateETime"></param>
        private void SynDataBaseOnBillMap(Context ctx, IIntegrationAssistant integrationAssistant, bool doNotUpdateETime)
        {
            // Selects enabled schemes in the assistant's table whose FEXCUTEDATE is due and passes
            // them to the assistant-based FillMulObjs. Unlike Sync, a null FEXCUTEDATE does not
            // count as due here.
            var dbService = ServiceHelper.GetService<IDBService>();
            var fIDs = new List<object>();
            var sql = string.Format("select FID from {0} where FEXCUTEDATE <= @FEXCUTEDATE AND FSTARTSTATUS = 'A'", integrationAssistant.BillMapTable);
            using (var reader = dbService.ExecuteReader(ctx, sql, new List<SqlParam>() { new SqlParam("@FEXCUTEDATE", KDDbType.DateTime, DateTime.Now) }))
            {
                while (reader.Read())
                {
                    fIDs.Add(reader[0]);
                }
            }
            if (fIDs.Count == 0)
            {
                return;
            }
            FillMulObjs(ctx, fIDs, integrationAssistant, doNotUpdateETime);
        }

        /// <summary>
        /// 业务系统提供的方法接口，批量同步基础资料
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="objs"></param>
        public IOperationResult FillMulObjInBulk(Context ctx, List<object> objs, string ExcuteType)
        {
            // The caller chooses the execution type; only tbManualExcute runs each scheme at once.
            return FillObjs(ctx, objs, ExcuteType);
        }

        /// <summary>
        /// 批量填充对象，用于扩展集成菜单
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="objs"></param>
        public IOperationResult FillMulObjs(Context ctx, List<object> objs)
        {
            // An empty execution type makes SyncBusiData queue every scheme as a background task.
            return FillObjs(ctx, objs, "");
        }

        private IOperationResult FillObjs(Context ctx, List<object> objs, string ExcuteType)//基于业务状态表
        {
            // Loads each id as a BAS_BsBillMap scheme and runs SyncBusiData on it, merging the
            // results into the first. An empty list returns null.
            var metadataService = ServiceHelper.GetService<IMetaDataService>();
            var mapInfo = (metadataService.Load(ctx, "BAS_BsBillMap") as FormMetadata).BusinessInfo;
            var viewService = ServiceHelper.GetService<IViewService>();
            var billObjs = viewService.Load(ctx, objs.ToArray(), mapInfo.GetDynamicObjectType());
            IOperationResult result = null;
            foreach (var billMap in billObjs)
            {
                if (result == null)
                {
                    result = SyncBusiData(ctx, billMap, ExcuteType);
                }
                else
                {
                    OperationResultExt.MergeResult(result, SyncBusiData(ctx, billMap, ExcuteType));
                }
            }
            return result;
        }

        /// <summary>
        /// 批量填充对象
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="objs"></param>
        /// <param name="billDynamics"></param>
        private IOperationResult FillMulObjs(Context ctx, List<object> objs, IIntegrationAssistant integrationAssistant, bool doNotUpdateETime)
        {
            // Scheduled counterpart of Sync for assistant-driven schemes. It loads the schemes
            // from the assistant's form and skips those without a cycle or past the cycle's end
            // time. It runs each remaining scheme through InitIntegrator, then advances
            // FEXCUTEDATE for every scheme it ran.
            var dbService = ServiceHelper.GetService<IDBService>();
            var metadataService = ServiceHelper.GetService<IMetaDataService>();
            var formMetadata = metadataService.Load(ctx, integrationAssistant.FormID) as FormMetadata;
            var businessInfo = formMetadata.BusinessInfo;
            var viewService = ServiceHelper.GetService<IViewService>();
            var billObjs = viewService.Load(ctx, objs.ToArray(), businessInfo.GetDynamicObjectType());
            var cycleIds = new List<object>();
            foreach (var billMap in billObjs)//找开始中的计划后读取执行周期
            {
                // ExcuteCycle_Id is read straight from each scheme object to build the list of
                // cycles to load.
                var cycleId = billMap["ExcuteCycle_Id"].ToString();
                cycleIds.Add(cycleId);
            }

            var metaCycle = metadataService.Load(ctx, "BAS_IntegrateCycle") as FormMetadata;
            businessInfo = metaCycle.BusinessInfo;
            viewService = ServiceHelper.GetService<IViewService>();
            var cycObjs = viewService.Load(ctx, cycleIds.ToArray(), businessInfo.GetDynamicObjectType());
            var executedCycles = new Dictionary<string, DynamicObject>();//已执行对象 → 其同步周期

            var cycObjsDic = new Dictionary<long, DynamicObject>();
            foreach (var cycleObj in cycObjs)
            {
                cycObjsDic.Add(Convert.ToInt64(cycleObj["Id"]), cycleObj);
            }
            
            IOperationResult result = null;
            foreach (var billMap in billObjs)
            {
                if (billMap["ExcuteCycle_Id"] == null)
                    continue;
                var cycleId = Convert.ToInt64(billMap["ExcuteCycle_Id"]);
                DynamicObject cycleObj;
                if (cycObjsDic.TryGetValue(cycleId, out cycleObj))
                {
                    if (cycleObj["ENDTIME"] != null)
                    {
                        var endTime = Convert.ToDateTime(cycleObj["ENDTIME"]);
                        if (DateTime.Now > endTime)
                        {
                            continue;
                        }
                    }
                    // Recorded before the sync, so the time advances even after a failed result.
                    // Failures inside SynchronousSingle come back as results and do not stop the
                    // loop.
                    executedCycles.Add(billMap["Id"].ToString(), cycleObj);
                    //执行具体同步信息
                    var optResult = InitIntegrator(ctx, billMap, dbService, metadataService, integrationAssistant);
                    if (optResult != null)
                    {
                        if (result == null)
                        {
                            result = optResult;
                        }
                        else
                        {
                            OperationResultExt.MergeResult(result, optResult);
                        }
                    }
                }
            }
            if (doNotUpdateETime)
            {
                return result;
            }
            // Uses the same next-time computation as Sync, fixed to FEXCUTEDATE on the assistant's
            // table.
            var updateBulk = PrepareDataTable("FEXCUTEDATE");
            updateBulk.BeginLoadData();
            foreach (var executedCycle in executedCycles)
            {
                var cycleObj = executedCycle.Value;
                var exTime = Convert.ToDateTime(cycleObj["EXECUTETIME"]);
                Enum.TryParse(cycleObj["UNIT"].ToString(), out ExecuteIntervalUnit unit);
                var scheduleTime = WarnScheduleTime.GetInstance(unit);
                scheduleTime.LoadData(cycleObj);
                var dateTime = scheduleTime.GetNextDateTime(exTime, DateTime.Now);
                //update backgroup time
                updateBulk.LoadDataRow(new object[] { executedCycle.Key, dateTime }, true);
            }
            updateBulk.EndLoadData();
            var batchParam = new BatchSqlParam(integrationAssistant.BillMapTable, updateBulk, string.Empty);
            batchParam.AddSetExpression("FEXCUTEDATE", KDDbType.DateTime, "FEXCUTEDATE");
            batchParam.AddWhereExpression("FID", KDDbType.AnsiString, "FID", string.Empty);//set, where, definedsignlist
            DBUtils.BatchUpdate(ctx, batchParam);

            return result;
        }

        private DataTable PrepareDataTable(string excuteTimeField)
        {
            // The DataTable name is only a label, since callers pass the real target table to
            // BatchSqlParam. The column order, FID then time, must match the arrays given to
            // LoadDataRow.
            var tempEntityTable = new DataTable("TM_BAS_BDMAP");
            var itemColumn = new DataColumn { DataType = typeof(long), ColumnName = "FID" };
            tempEntityTable.Columns.Add(itemColumn);
            var dtColumn = new DataColumn { DataType = typeof(DateTime), ColumnName = excuteTimeField };
            tempEntityTable.Columns.Add(dtColumn);
            return tempEntityTable;
        }

        public void ExecutWiseSyncSolution(Context ctx, object[] wiseSolutionIds)
        {
            // Loads the selected solutions, joins their names into the task title and queues them
            // under wiseSolutionObjs. Execute later hands them to ExcuteSolution.
            var metadataService = ServiceHelper.GetService<IMetaDataService>();
            var wiseSolutionForm = metadataService.Load(ctx, "BAS_WiseSyncSolution") as FormMetadata;

            var viewService = ServiceHelper.GetService<IViewService>();
            var wiseSolutionObjs = viewService.Load(ctx, wiseSolutionIds, wiseSolutionForm.BusinessInfo.GetDynamicObjectType());

            List<String> nameList = new List<string>();
            foreach(var obj in wiseSolutionObjs)
            {
                nameList.Add(obj["FName"] as LocaleValue);
            }
            var backAppService = ServiceFactory.GetService<IBackAppService>(ctx);
            var task = new Kingdee.BOS.Computing.BackAppTask();
            task.BOSContext = ctx;
            task.OriginatorId = ctx.UserId;
            task.ExecutorType = typeof(IntegrationService);
            task.Title = string.Format(ResManager.LoadKDString("执行WISE同步方案({0})", "0022882000001789", SubSystemType.INVENTORY), String.Join(",", nameList));//任务标识
            var props = new Dictionary<string, object>();
            props.Add("wiseSolutionObjs", wiseSolutionObjs);
            task.Properties = props;//附着属性
            task.Status = Kingdee.BOS.Computing.ComputeStatus.TODO;
            task.Priority = Kingdee.BOS.Computing.ComputePriority.NORMAL;
            task.SerializeProperties();
            backAppService.SubmitTask(ctx, task);
        }

        public void Execute(Kingdee.BOS.Computing.ComputeContext ctx)
        {
            // Dispatches on the first property key found, checked in the order wiseObj, syncPlan,
            // wiseSolutionObjs. Each branch reports 100 percent only after its work returns, and a
            // task with none of these keys ends without reporting progress.
            object bill;
            if (ctx.Task.Properties.TryGetValue("wiseObj", out bill))
            {
                var billMaper = new BillMaper(ctx.Task.BOSContext, bill as DynamicObject);
                billMaper.SyncData();
                ctx.UpdateProgress(100);
                return;
            }
            object plan;
            if (ctx.Task.Properties.TryGetValue("syncPlan", out plan))
            {
                var bdPlanner = new BDPlanner(ctx.Task.BOSContext, plan as DynamicObject);
                bdPlanner.SyncData();
                ctx.UpdateProgress(100);
                return;
            }
            object wiseSolutions;
            if (ctx.Task.Properties.TryGetValue("wiseSolutionObjs", out wiseSolutions))
            {
                // ExcuteSolution uses this value as a DynamicObject array, the type that
                // ExecutWiseSyncSolution stored.
                ExcuteSolution(wiseSolutions, ctx.Task.BOSContext);
                ctx.UpdateProgress(100);
            }
        }

        private void ExcuteSolution(object wiseSolutionObjs, Context ctx)
        {
            // Collects the selected base data map ids and bill map ids from every solution. All
            // base data schemes are auto mapped before any bill scheme runs.
            Logger.Info("集成平台", "开始执行方案", true);
            var bdIds = new List<object>();
            var billIds = new List<object>();
            foreach (var wiseSolutionObj in wiseSolutionObjs as DynamicObject[])
            {
                var bdEntries = wiseSolutionObj["BAS_WISESOLUTIONBDENTRY"] as DynamicObjectCollection;
                foreach (var bdEntry in bdEntries)
                {
                    if (Convert.ToBoolean(bdEntry["FBDIsSelected"]))
                    {
                        var bdMapNumber = bdEntry["FWiseBDMapId"] as string;
                        long result;
                        // An entry counts only when its id text parses as a non-zero long: 0,
                        // blank or abc are skipped, and 1001 is kept. The entry's own value is
                        // added, not the parsed number.
                        if (!string.IsNullOrWhiteSpace(bdMapNumber) && long.TryParse(bdMapNumber, out result) && result != 0)
                        {
                            bdIds.Add(bdEntry["FWiseBDMapId"]);
                        }
                    }
                }
                var billEntries = wiseSolutionObj["BAS_WISESOLUTIONBILLENTRY"] as DynamicObjectCollection;
                foreach (var billEntry in billEntries)
                {
                    if (Convert.ToBoolean(billEntry["FBillIsSelected"]))
                    {
                        var billMapNumber = billEntry["FWiseBillMapId"] as string;
                        long result;
                        if (!string.IsNullOrWhiteSpace(billMapNumber) && long.TryParse(billMapNumber, out result) && result != 0)
                        {
                            billIds.Add(billEntry["FWiseBillMapId"]);
                        }
                    }
                }
            }
            var metadataService = ServiceHelper.GetService<IMetaDataService>();
            var bdSolutionForm = metadataService.Load(ctx, "BAS_BDMap") as FormMetadata;

            var viewService = ServiceHelper.GetService<IViewService>();

            DynamicObject[] bdobjs;
            // For an empty id list no load is made and an empty array is used instead.
            if (bdIds.Count > 0)
            {
                bdobjs = viewService.Load(ctx, bdIds.ToArray(), bdSolutionForm.BusinessInfo.GetDynamicObjectType());
            }
            else
            {
                bdobjs = new DynamicObject[] { };
            }
            Logger.Info("集成平台", "方案中基础资料个数：" + bdobjs.Length, true);
            foreach (var billObj in bdobjs)
            {
                // Each base data scheme runs synchronously through AutoMapBaseData, and its result
                // is not kept.
                AutoMapBaseData(ctx, billObj);
            }
            var billSolutionForm = metadataService.Load(ctx, "BAS_BsBillMap") as FormMetadata;
            DynamicObject[] billobjs;
            if (billIds.Count > 0)
            {
                billobjs = viewService.Load(ctx, billIds.ToArray(), billSolutionForm.BusinessInfo.GetDynamicObjectType());
            }
            else
            {
                billobjs = new DynamicObject[] { };
            }
            Logger.Info("集成平台", "方案中单据个数：" + billobjs.Length, true);
            foreach (var billObj in billobjs)
            {
                SyncInnerBusiData2Cloud(ctx, billObj);
            }
            Logger.Info("集成平台", "结束执行方案", true);
        }
        /// <summary>
        /// 获取已映射的数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ConnectionId"></param>
        /// <param name="bdIDs"></param>
        /// <returns></returns>
        public List<string> GetMappedBDIDs(Context ctx, long ConnectionId, List<string> bdIDs)
        {
            // Hands the connection id and candidate ids to the helper and returns its list
            // unchanged.
            return IntegrationInitHelper.GetMappedBDIDs(ctx, ConnectionId, bdIDs);
        }

        /// <summary>
        /// 获取启用中的定时同步方案数量
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public int GetEnableScheduleCount(Context ctx)
        {
            // Counts enabled schemes across the three scheme tables, with status filters close to
            // those of SynBDMap, SynBillMap and SynBDPlan but limited to FID above 100000. Run
            // disables its schedule when this count is zero.
            int count = 0;
            try
            {
                var sql = @"select count(1) from(
                                select fid from T_BAS_BDMap where fid>100000 and FFORBIDSTATUS='A'  and FEXCUTECYCLE <>0 
                                union all
                                select fid from T_BAS_BsBillMap where fid>100000 and FSTARTSTATUS='A'  AND FOBJECTTYPEID in ('BAS_BsBillMap', 'BAS_WiseBillMap')
                                union all
                                select fid from T_BAS_BDSYNCPLAN where  fid>100000 and  FSTATUS='R'
                                ) T";
                using (var reader = DBUtils.ExecuteReader(ctx, sql))
                {
                    if (reader.Read())
                    {
                        count = Convert.ToInt32(reader[0]);
                    }
                }
            }
            catch (Exception e)
            {
                // The error is logged and rethrown, so Run fails instead of treating a failed
                // count as zero.
                Logger.Error("BOS GetEnableScheduleCount ", e.Message, e);
                throw;
            }
            return count;
        }
    }
}
