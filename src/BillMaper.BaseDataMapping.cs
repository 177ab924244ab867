/*
 * Builds and runs the SQL that turns base-data references in a staged record set into destination
 * internal IDs by matching them through the integration map tables. FillBaseDataInfos prepares
 * this work: it picks unique column names and records them in each BaseDataFieldInfo's
 * KeyFieldMaps and SourceKeyFieldMaps, and it adds join fragments and select expressions to shared
 * lists and to the TableInfo. MapBaseDatas then walks the entry tree and runs update statements
 * built by MapBaseDataField and MapFlexValueField, which read those maps with indexers, so the
 * fill step must come first. FindInChildDBInfo builds the nested joins for referenced base data,
 * and both the mapping updates and RecordExistsRecords use it. RecordMessage merges the existing
 * and unmatched record queries into _messageTempTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Log;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.App.IntegrationService.IntegrationInitServer;

namespace Kingdee.BOS.App.IntegrationService
{
    //简单实现表头
    internal partial class BillMaper : ISync
    {
        /// <summary>
        /// 处理基础资料字段信息（含弹性域参考基础资料）
        /// </summary>
        /// <param name="entryInfo"></param>
        /// <param name="tbInfo"></param>
        /// <param name="tempInnerJoinOns"></param>
        /// <param name="sourceInnerJoinOns"></param>
        /// <param name="baseDataFieldInfos"></param>
        /// <param name="schemaInnerJoins"></param>
        /// <param name="parentBaseDataInfo"></param>
        /// <param name="middleSourceTable"></param>
        /// <param name="middleDestTable"></param>
        /// <param name="parentTable"></param>
        private void FillBaseDataInfos(EntryInfo entryInfo, TableInfo tbInfo,
            List<string> tempInnerJoinOns,
            List<string> sourceInnerJoinOns,
            List<BaseDataFieldInfo> baseDataFieldInfos,
            List<string> schemaInnerJoins,
            BaseDataFieldInfo parentBaseDataInfo = null,
            string middleSourceTable = "",
            string middleDestTable = "", string parentTable = "")
        {
            // For each field info, registers columns and join fragments in the shared lists and in
            // tbInfo. Each generated column name is drawn against entryInfo.DestAllFields and
            // added to that set at once, which keeps names unique across the entry. When
            // parentBaseDataInfo is set, as in the recursive call for referenced base data, the
            // joins and selects hang off the parent's temp alias instead of the target table or
            // the source alias.
            LookUpObject lk;//用于弹性域
            string keyField = "";//用于显示唯一标识
            bool hasML;
            Field sField;
            foreach (BaseDataFieldInfo item in baseDataFieldInfos)
            {
                // An explicit ActualLookUpObject overrides the field's own lookup, so table, key
                // and form all come from it. MapBaseDataField and FindInChildDBInfo resolve the
                // lookup the same way.
                lk = item.ActualLookUpObject == null ? item.CurBaseDataField.LookUpObject : item.ActualLookUpObject;
                // Only mapped fields get lookup joins and unique-key columns. The internal ID
                // column further down is added for every item, mapped or not.
                if (item.HasMap)//映射，可能没映射
                {
                    //这是调式的临时表连接
                    tempInnerJoinOns.Add(string.Format(" inner join {0} {4} on {4}.{1} = {2}.{3} ", lk.TableName, lk.PkFieldName, parentBaseDataInfo == null ? tbInfo.TargetTable : parentBaseDataInfo.BaseDataTableTempName, item.CurBaseDataField.FieldName, item.BaseDataTableTempName));
                    //这是源单据的临时表连接，这里的结果集要进行合并
                    sourceInnerJoinOns.Add(string.Format(" left join {0} {4} on {4}.{1} = {2}.{3} ", item.SourceTable, item.SourceKeys, parentBaseDataInfo == null ? entryInfo.SourceAlias : parentBaseDataInfo.BaseDataTableTempName, parentBaseDataInfo == null ? item.CurBaseDataField.FieldName : item.SourceField, item.BaseDataTableTempName));
                    //这是源单据的物理表连接
                    if (!string.IsNullOrWhiteSpace(item.SourceField))
                    {
                        // Unlike the source temp join above, this physical join is always keyed
                        // from entryInfo.SourceAlias by item.SourceField, even for nested items.
                        schemaInnerJoins.Add(string.Format(" left join {0} {4} on {4}.{1} = {2}.{3} ", item.SourceTable, item.SourceKeys, entryInfo.SourceAlias, item.SourceField, item.BaseDataTableTempName));
                        //处理唯一键
                        foreach (string sourceKey in item.SourceBillList)
                        {
                            // A source key that already has a column keeps it and adds no second
                            // select expression.
                            if (!item.SourceKeyFieldMaps.ContainsKey(sourceKey))
                            {
                                // The name is drawn against DestAllFields and added to it right
                                // after, so a later draw cannot reuse it.
                                keyField = IntegrationInitHelper.GetRandomString(entryInfo.DestAllFields);
                                item.SourceKeyFieldMaps.Add(sourceKey, keyField);
                                entryInfo.DestAllFields.Add(keyField);
                                //加到映射的别名里
                                string value = string.Format(" {0}.{1} as {2} ", item.BaseDataTableTempName, sourceKey, keyField);
                                Logger.Info("集成平台", "随机字段：基础资料（" + item.CurBaseDataField.FieldName + "," + lk.Name + "," + lk.Name + "）源唯一标识：" + value, true);
                                // The same expression goes to SourceFields and
                                // NeededAddSourceColumns. MapBaseDataField later matches this
                                // column against the map table through SourceKeyFieldMaps.
                                tbInfo.SourceFields.Add(value);
                                tbInfo.NeededAddSourceColumns.Add(value);
                            }
                        }
                        //处理目标的唯一标识是多语言的情况
                        hasML = false;
                        // Destination unique keys only reserve a column in the source select,
                        // filled with a literal. The real value is read from the lookup alias
                        // through NeededAddDestColumns.
                        foreach (string bizKey in item.DestBillKeyList)
                        {
                            if (!item.KeyFieldMaps.ContainsKey(bizKey))
                            {
                                sField = item.CurBusinessInfo.GetField(bizKey);
                                if (sField is MultiLangTextField)
                                {
                                    hasML = true;
                                }
                                string bizKeyRandom = IntegrationInitHelper.GetRandomString(entryInfo.DestAllFields);
                                // The literal sets the placeholder's kind: ' ' for text keys, or 0
                                // when the key is itself a base-data field whose lookup key is Int
                                // or Long.
                                var selectSql = string.Format(" ' ' as {0} ", bizKeyRandom);
                                if (item.CurBusinessInfo.GetField(bizKey) is BaseDataField)
                                {
                                    BaseDataField dataField = item.CurBusinessInfo.GetField(bizKey) as BaseDataField;
                                    if (dataField.LookUpObject.PkFieldType == EnumPkFieldType.Int || dataField.LookUpObject.PkFieldType == EnumPkFieldType.Long)
                                    {
                                        selectSql = string.Format(" 0 as {0} ", bizKeyRandom);
                                    }
                                }
                                Logger.Info("集成平台", "随机字段：基础资料（" + item.CurBaseDataField.FieldName + "," + lk.Name + "," + lk.Name + "）目标唯一标识：" + selectSql, true);
                                // FindInChildDBInfo later reads this name through
                                // KeyFieldMaps[bizKey] to build its null-safe match against the
                                // map table.
                                item.KeyFieldMaps.Add(bizKey, bizKeyRandom);
                                entryInfo.DestAllFields.Add(bizKeyRandom);
                                tbInfo.SourceFields.Add(selectSql);
                                // Multi-language keys are read from the alias with the _L suffix,
                                // which is the language-table join added below when hasML is set.
                                tbInfo.NeededAddDestColumns.Add(string.Format(" {0}.{1} as {2} ",
                                    (sField is MultiLangTextField ? item.BaseDataTableTempName + "_L" : item.BaseDataTableTempName), sField.FieldName, bizKeyRandom));//增加的目标唯一标识
                            }
                        }
                        // hasML is reset for each item, so each item gets at most one _L join,
                        // however many of its keys are multi-language.
                        if (hasML)
                        {
                            // As a left join, it keeps lookup rows that have no language row.
                            tempInnerJoinOns.Add(string.Format(" left join {0}_L as {2}_L on {2}.{1} = {2}_L.{1} ", lk.TableName, lk.PkFieldName, item.BaseDataTableTempName));
                        }
                        //处理弹性域的参考基础资料
                        FillBaseDataInfos(entryInfo, tbInfo, tempInnerJoinOns, sourceInnerJoinOns, item.RefBaseDataFieldList, schemaInnerJoins, item, "", "", "");
                    }
                }
                //处理内码
                keyField = item.CurBaseDataField.FieldName;
                // Maps the field's own name to a new column that carries the referenced internal
                // ID as read from the source side. Dictionary.Add throws on a repeated key, so
                // each item may pass through here only once.
                string keyFieldRandom = IntegrationInitHelper.GetRandomString(entryInfo.DestAllFields);
                item.KeyFieldMaps.Add(keyField, keyFieldRandom);
                entryInfo.DestAllFields.Add(keyFieldRandom);
                // Top-level items read the field name from entryInfo.SourceAlias. Nested items
                // read item.SourceField from the parent's temp alias, which matches the left join
                // added to sourceInnerJoinOns.
                string keyFieldStr = string.Format(" {0}.{1} as {2} ", parentBaseDataInfo == null ? entryInfo.SourceAlias : parentBaseDataInfo.BaseDataTableTempName, parentBaseDataInfo == null ? item.CurBaseDataField.FieldName : item.SourceField, keyFieldRandom);
                Logger.Info("集成平台", "随机字段：基础资料（" + item.CurBaseDataField.FieldName + "," + lk.Name + "," + lk.Name + "）字段：" + keyFieldStr, true);
                tbInfo.SourceFields.Add(keyFieldStr);
                if (parentBaseDataInfo != null && string.IsNullOrWhiteSpace(parentBaseDataInfo.SourceField))
                {
                    // Nested items need the parent's source table joined in the physical schema so
                    // that the parent alias exists. A parent with a source field was joined under
                    // that alias already; otherwise it is joined to parentTable, or to the entry
                    // alias when that is empty.
                    schemaInnerJoins.Add(string.Format(
                        " inner join {0} {1} on {1}.{2} = {3}.{4} ",
                        parentBaseDataInfo.SourceTable,
                        parentBaseDataInfo.BaseDataTableTempName,
                        parentBaseDataInfo.SourceKeys,
                        parentTable == "" ? entryInfo.SourceAlias : parentTable,
                        parentBaseDataInfo.SourceField
                        ));
                }
                // With a source field, the ID column is filled from the source side. Without one,
                // it is taken from the target table, and an ALTER TABLE redefines it as nullable
                // varchar(36) for string keys or int otherwise.
                if (!string.IsNullOrWhiteSpace(item.SourceField))
                {
                    tbInfo.NeededAddSourceColumns.Add(string.Format("{2}.{0} as {1}", item.SourceField, keyFieldRandom, parentBaseDataInfo == null ? entryInfo.SourceAlias : parentBaseDataInfo.BaseDataTableTempName));
                }
                else
                {
                    tbInfo.NeededAddDestColumns.Add(string.Format(" {0}.{1} as {2} ", tbInfo.TargetTable, keyField, keyFieldRandom));
                    tbInfo.NeededAddColumns.Add(string.Format(" ALTER TABLE {0} alter column {1} {2} null ", tbInfo.TempTable, keyFieldRandom, lk.PkFieldType == EnumPkFieldType.String ? " varchar(36) " : " int "));
                }
            }
        }

        /// <summary>
        /// 执行基础资料映射
        /// </summary>
        private void MapBaseDatas()
        {
            // Runs each generated update separately, in list order, so deeper entries are mapped
            // before their parents (see MapBaseData). Fields with no mapping or no source field
            // produce no statement.
            List<string> allMapSqls = MapBaseData(_rootEntryInfo);
            foreach (string sql in allMapSqls)//执行表头的基础资料映射
            {
                DBUtils.Execute(_ctx, sql);
            }
        }

        /// <summary>
        /// Collects statements in post-order: child entries first, then the entry's TableInfoList,
        /// then the entry itself, passed where a TableInfo is expected. For a root with one child
        /// C, the list holds C's statements, then the root's table infos, then the root's own.
        /// </summary>
        private List<string> MapBaseData(EntryInfo entryInfo)
        {
            List<string> allMapSqls = new List<string>();
            //处理头和孙子的对象
            foreach (EntryInfo child in entryInfo.EntityInfos)
            {
                allMapSqls.AddRange(MapBaseData(child));
            }
            //处理分录 和 First协议的对象
            foreach (TableInfo tbInfo in entryInfo.TableInfoList)
            {
                allMapSqls.AddRange(MapTbBaseData(tbInfo));
            }
            //处理本身
            allMapSqls.AddRange(MapTbBaseData(entryInfo));
            return allMapSqls;
        }

        /// <summary>
        /// 基础资料映射
        /// </summary>
        /// <param name="tbInfo">表信息</param>
        /// <returns>基础资料映射的更新语句</returns>
        private List<string> MapTbBaseData(TableInfo tbInfo)
        {
            // Works in three groups in a fixed order: plain base-data fields, the base-data
            // choices under each item-class field, then flex-value fields. For the item-class
            // choices, the control field key is passed so the update also writes the form ID. An
            // empty string from any builder means there is nothing to map, and it is dropped.
            List<string> sqls = new List<string>();
            string sql;
            foreach (BaseDataFieldInfo item in tbInfo.BaseDataFieldInfos)
            {
                sql = MapBaseDataField(item, tbInfo);
                if (sql != string.Empty)
                {
                    sqls.Add(sql);
                }
            }
            //处理辅助资料
            string cf;
            foreach (ItemClassFieldInfo item in tbInfo.ItemClassFieldInfos)
            {
                cf = item.CurItemClassField.ControlFieldKey;
                foreach (BaseDataFieldInfo itemField in item.BaseDataInfoList)
                {
                    sql = MapBaseDataField(itemField, tbInfo, cf);
                    if (sql != string.Empty)
                    {
                        sqls.Add(sql);
                    }
                }
            }
            //处理弹性域参考基础资料
            string flexSql;
            foreach (FlexValueFieldInfo item in tbInfo.FlexValueList)
            {
                flexSql = MapFlexValueField(item, tbInfo);
                if (flexSql != string.Empty)
                {
                    sqls.Add(flexSql);
                }
            }
            return sqls;
        }

        /// <summary>
        /// 弹性域参考基础资料映射
        /// </summary>
        /// <param name="flexValueInfo">弹性域参考信息</param>
        /// <param name="tbInfo">电子表格信息</param>
        /// <returns>Sql语句</returns>
        private string MapFlexValueField(FlexValueFieldInfo flexValueInfo, TableInfo tbInfo)
        {
            // Both guards return an empty string, which MapTbBaseData drops: without a mapping or
            // a source field there is nothing to resolve.
            if (!flexValueInfo.HasMap)
            {
                return string.Empty;
            }
            if (string.IsNullOrWhiteSpace(flexValueInfo.SourceField))
            {
                return string.Empty;
            }
            // The root entity of the flex business info is the table whose entry key gets written
            // into the flex field.
            Entity tableEntity = flexValueInfo.CurFlexValueField.RelateFlexBusinessInfo.RootTable.Entity;
            List<string> sqlStr = new List<string>();
            //构建映射表关系
            var editableParam = new EDIMapTableInfo()
            {
                Formid = flexValueInfo.CurFlexValueField.RelateFlexBusinessInfo.GetForm().Id,
                IsOnlyGetInfos = true,
                ConnectId = _connectId
            };
            // This is the map table for the flex form under the current connection. In this file
            // the "2" field map is indexed by destination fields and the "1" map by source keys.
            string mapTable = IntegrationInitHelper.GetEDITableFromCache(_ctx, editableParam);
            Dictionary<string, string> mapDic2 = IntegrationInitHelper.GetFieldMap(_ctx, mapTable, "2");
            Dictionary<string, string> mapDic1 = IntegrationInitHelper.GetFieldMap(_ctx, mapTable, "1");
            sqlStr.Add(string.Format(" {0} inner join {1} on ", tableEntity.TableName, mapTable));
            string fieldKey, sourceFieldStr, sourceWhereStr;
            foreach (BaseDataFieldInfo item in flexValueInfo.BaseDataInfoList)
            {
                if (item.HasMap)
                {
                    fieldKey = item.CurBaseDataField.FieldName;
                    sourceFieldStr = mapDic2[fieldKey];
                    // The null-safe equality lets a dimension that is empty on both sides still
                    // match. For fields F1 and F2 the FROM becomes "T inner join M on (T.F1 = M.c1
                    // or both null) and (T.F2 = M.c2 or both null)".
                    sourceWhereStr = string.Format(" ( {0}.{1} = {2}.{3} or ({0}.{1} is null and {2}.{3} is null) ) ",
                        tableEntity.TableName, fieldKey, mapTable, sourceFieldStr);
                    
                        // sqlStr[0] is the FROM head ending in "on". That is why the " and "
                        // prefix is added only once the list holds more than that head.
                        if (sqlStr.Count > 1)
                        {
                            sourceWhereStr = " and " + sourceWhereStr;
                        }                    
                        sqlStr.Add(sourceWhereStr);
                    
                }
            }
            //构建条件
            List<string> whereStr = new List<string>();
            string sourceFlexStrField, tempFlexStrField;
            // Ties map rows to the temp row on each source PK field: mapDic1 gives the map column
            // and tempDic gives the temp column.
            foreach (string item in flexValueInfo.SourceBillPKFields)
            {
                sourceFlexStrField = mapDic1[item];
                tempFlexStrField = flexValueInfo.tempDic[item];
                whereStr.Add(string.Format(" {0}.{1} = {2}.{3} ", mapTable, sourceFlexStrField, tbInfo.TempTable, tempFlexStrField));
            }
            // The row-value update writes the matched entity's entry key only where the flex field
            // is still null, so existing values are kept. The subquery must match at most one row,
            // and no match leaves null.
            string sql = string.Format("update {1} set ({0}) = (select {2}.{3} from {4} where {5}) where {0} is null", flexValueInfo.CurFlexValueField.FieldName,
                tbInfo.TempTable, tableEntity.TableName, tableEntity.EntryPkFieldName, string.Join(" ", sqlStr), string.Join(" and ", whereStr));
            return sql;
        }


     
        /// <summary>
        /// 基础资料映射
        /// </summary>
        /// <param name="basedataInfo">基础资料映射对象</param>
        /// <param name="tbInfo">表信息</param>
        /// <param name="ControlField">控制字段（辅助资料）</param>
        /// <returns>基础资料映射的更新语句</returns>
        private string MapBaseDataField(BaseDataFieldInfo basedataInfo, TableInfo tbInfo, string ControlField = "")
        {
            // There is nothing to update for an unmapped field, a field without a source field, or
            // a lookup form with no map table. Each case returns an empty string that callers
            // skip.
            if (!basedataInfo.HasMap || string.IsNullOrWhiteSpace(basedataInfo.SourceField))
            {
                return string.Empty;
            }
            LookUpObject lk = basedataInfo.ActualLookUpObject == null ? basedataInfo.CurBaseDataField.LookUpObject : basedataInfo.ActualLookUpObject;
            //构建映射表关系
            var editableParam = new EDIMapTableInfo()
            {
                Formid = lk.FormId,
                IsOnlyGetInfos = true,
                ConnectId = _connectId
            };
            string mapTable = IntegrationInitHelper.GetEDITableFromCache(_ctx, editableParam);
            if (mapTable == string.Empty)
            {
                return string.Empty;
            }
            basedataInfo.BaseDataMapTable = mapTable;
            Dictionary<string, string> mapDic1 = IntegrationInitHelper.GetFieldMap(_ctx, mapTable, "1");
            Dictionary<string, string> mapDic2 = IntegrationInitHelper.GetFieldMap(_ctx, mapTable, "2");
            string tableName = lk.TableName; string pk = lk.PkFieldName; string keyField = basedataInfo.CurBaseDataField.FieldName;
            List<string> whereSqls = new List<string>();
            List<string> joinSqls = new List<string>();
            joinSqls.Add(mapTable);
            string sourceFields, sourceKeyField;
            // Source side: each source key's temp column, read by indexer so FillBaseDataInfos
            // must have created it, must equal its map column. For example, key K with temp column
            // R1 and map column C1 gives " Temp.R1 = Map.C1 ".
            foreach (string item in basedataInfo.SourceBillList)
            {
                sourceFields = basedataInfo.SourceKeyFieldMaps[item];
                sourceKeyField = mapDic1[item];
                whereSqls.Add(string.Format(" {0}.{1} = {2}.{3} ", tbInfo.TempTable, sourceFields, mapTable, sourceKeyField));
            }
            List<string> whereSqls2 = new List<string>();
            List<string> destWhereSqls = new List<string>();
            string destKeyField;
            Field fd;
            // Destination keys split by type. Multi-language keys compare against the lookup's
            // language table, limited to the context's default locale. Other keys compare against
            // the table that GetTable returns for the field.
            foreach (string item in basedataInfo.DestBillKeyList)
            {
                destKeyField = mapDic2[item];
                fd = basedataInfo.CurBusinessInfo.GetField(item);
                if (fd is MultiLangTextField)
                {
                    whereSqls2.Add(string.Format(" {0}.{1} = {2}.{3} and {2}.FLOCALEID = {4}  ", mapTable, destKeyField, IntegrationInitHelper.GetTable(fd), item, _ctx.DefaultLocale.LCID));
                }
                else
                {
                    destWhereSqls.Add(string.Format(" {0}.{1} = {2}.{3} ", mapTable, destKeyField, IntegrationInitHelper.GetTable(fd), item));
                }
            }
            // The join shape depends on the kinds of key present. With plain keys only, the lookup
            // table is joined. With both kinds, the lookup and its _L table are linked by entry
            // key. With language keys only, the _L table stands alone, and the key is then also
            // selected from it.
            if (destWhereSqls.Count > 0)
            {
                joinSqls.Add(string.Format(" inner join {0} on {1} ", tableName, string.Join(" and ", destWhereSqls)));
            }
            if (whereSqls2.Count > 0 && destWhereSqls.Count > 0)
            {
                joinSqls.Add(string.Format(" inner join {0}_L on {0}.{1} = {0}_L.{1} and {2} ", tableName, basedataInfo.CurBusinessInfo.RootTable.Entity.EntryPkFieldName, string.Join(" and ", whereSqls2)));
            }
            else if (whereSqls2.Count > 0)
            {
                joinSqls.Add(string.Format(" inner join {0}_L on {1} ", tableName, string.Join(" and ", whereSqls2)));
            }
            // Each referenced base-data field appends a left-join subquery to joinSqls and
            // null-safe conditions to whereSqls, so its destination keys must match as well.
            foreach (BaseDataFieldInfo item in basedataInfo.RefBaseDataFieldList)
            {
                //递归处理基础资料 ← 上述的参数是为了让它与为这个上级做嵌套
                //所有结构的字段都在temp表里，一定要对新结构的基础资料进行更新，因为存在存储的可能，所以不能仅仅只是临时表
                FindInChildDBInfo(joinSqls, whereSqls, item, basedataInfo, mapTable/*这个给下级提供 source 临时表，因为source的映射是在基础资料的，引用的基础资料还不知道这个映射*/,
                    item.BaseDataTableTempName, tbInfo.TempTable, new HashSet<string>(), false, "",false);
            }
            // With a control field (the item-class case), the update writes two columns: the key,
            // and the control field set to the lookup's FormId as a string literal. For key FK,
            // control FC, primary key FID and form X, this gives "set (FK,FC) = (select T.FID,'X'
            // ...)".
            Field controlFd = basedataInfo.CurBusinessInfo.GetField(ControlField);
            // Only temp rows whose key column is still null are updated. The subquery must return
            // at most one row for each of them.
            string sql = string.Format("update {1} set ({0}) = (select {2}.{3} from {4} where {5}) where {1}.{6} is null",
                controlFd == null ? keyField : keyField + "," + controlFd.FieldName,
                tbInfo.TempTable,
                destWhereSqls.Count == 0 ? tableName + "_L" : tableName, controlFd == null ? pk : pk + ",'" + lk.FormId + "'", string.Join(" ", joinSqls), string.Join(" and ", whereSqls), keyField);
            return sql;
        }

        /// <summary>
        /// 构造出select和inner join部分
        /// </summary>
        /// <param name="bdJoinOn">关联部分</param>
        /// <param name="tempJoinOn">条件部分</param>
        /// <param name="basedataInfo">基础资料映射对象</param>
        /// <param name="parentBDInfo">上级基础资料映射对象</param>
        /// <param name="parentMapTable">上级映射表，用于最外面层的融合</param>
        /// <param name="rootTempTable">最外层基础资料的别名</param>
        /// <param name="tempTable">目标临时表</param>
        /// <param name="allFields">已使用的字段名</param>
        /// <param name="isTemp">联动表是否临时表</param>
        /// <param name="mapTempTable">上级映射表的别名</param>
        /// <param name="isChild">当前映射是否上级的引用</param>
        /// <param name="needPhysicalTable">是否需要物理表作为映射调整</param>
        /// <param name="parentEntryTmpTable">上级的临时表别名</param>
        private List<string> FindInChildDBInfo(List<string> bdJoinOn/*最外面一层可以放值*/, List<string> tempJoinOn/*最外面一次不用放值*/, 
            BaseDataFieldInfo basedataInfo, BaseDataFieldInfo parentBDInfo, string parentMapTable, string rootTempTable, string tempTable
            ,HashSet<string> allFields, bool isTemp=true,
            string mapTempTable="", bool isChild = false,bool needPhysicalTable=true, string parentEntryTmpTable="")
        {
            // Builds, for one referenced base-data field and its nested references, the select
            // columns and joins that expose each level's destination keys from the map tables. A
            // top-level call (isChild false) wraps all levels in one left-join subquery aliased by
            // its own temp alias. Child calls add their joins to that subquery and return their
            // select columns. Each destination key also adds a null-safe condition to tempJoinOn.
            List<string> bdInnerJoinOn = new List<string>();
            if (!isChild)//判断是否是最上层，如果是，重构allFields，避免循环执行要素代号的问题
            {
                // Copying means names drawn in this call and its children do not flow back into
                // the caller's set.
                HashSet<string> parentFields = allFields;
                allFields = new HashSet<string>();
                foreach (var f in parentFields)
                {
                    allFields.Add(f);
                }
            }
            LookUpObject lk = basedataInfo.ActualLookUpObject == null ? basedataInfo.CurBaseDataField.LookUpObject : basedataInfo.ActualLookUpObject;
            //构建映射表关系
            var editableParam = new EDIMapTableInfo()
            {
                Formid = lk.FormId,
                IsOnlyGetInfos = true,
                ConnectId = _connectId
            };
            // When the lookup form has no map table, this level adds nothing and its references
            // are not visited.
            string mapTable = IntegrationInitHelper.GetEDITableFromCache(_ctx, editableParam);
            if (mapTable == string.Empty)
            {
                return bdInnerJoinOn;
            }
            string tableName = lk.TableName;
            // A fresh alias for this level's physical lookup table. Children receive it as
            // parentEntryTmpTable.
            string lookupTableAlias = IntegrationInitHelper.GetTempTableName(_ctx, "I");
            basedataInfo.BaseDataMapTable = mapTable;
            IntegrationInitHelper.GetFieldMap(_ctx, mapTable, "1");
            Dictionary<string, string> mapDic2 = IntegrationInitHelper.GetFieldMap(_ctx, mapTable, "2");
            // parentMapDic is indexed by this field's Key, not its FieldName, to find the parent
            // map column that holds this reference.
            Dictionary<string, string> parentMapDic = IntegrationInitHelper.GetFieldMap(_ctx, parentMapTable, "2");
            // Keeps the caller's list. For a top-level call, bdJoinOn is replaced below by the
            // subquery's own join list, and the finished subquery is appended here at the end.
            List<string> innerJoinOn = bdJoinOn;
            
            List<string> whereSql = new List<string>();
            string keyFieldRandom, sourceKeyField, fieldRandom;
            if (!isChild)
            {
                // The top-level alias becomes the root: every nested column is selected through
                // this one subquery, so all tempJoinOn conditions refer to rootTempTable.
                rootTempTable = basedataInfo.BaseDataTableTempName;
                keyFieldRandom = IntegrationInitHelper.GetRandomString(allFields);
                allFields.Add(keyFieldRandom);
                // Selects the map row's FID under a new name. whereSql ties that column to the
                // parent map column and becomes the subquery's ON condition.
                bdInnerJoinOn.Add(string.Format(" {0}.FID as {1}",
                    basedataInfo.BaseDataTableTempName,
                    keyFieldRandom));
                bdJoinOn = new List<string>();
                whereSql.Add(string.Format(" {0}.{1} = {2}.{3} ", basedataInfo.BaseDataTableTempName, keyFieldRandom, mapTempTable == "" ? parentMapTable : mapTempTable, parentMapDic[basedataInfo.CurBaseDataField.Key]));
            }
            else
            {
                // A child joins its own map table on FID against the column that parentMapDic
                // names in the parent level's alias.
                bdJoinOn.Add(string.Format(" inner join {0} {3} on {3}.FID = {1}.{2} ",
                mapTable, mapTempTable == "" ? parentMapTable : mapTempTable, parentMapDic[basedataInfo.CurBaseDataField.Key], basedataInfo.BaseDataTableTempName));
            }
            // Each destination key exposes its map column under a new name and compares it
            // null-safely with the column that FillBaseDataInfos stored in KeyFieldMaps. Key K
            // with temp column R1 and new name R9 gives "(Temp.R1 = Root.R9 or (Temp.R1 is null
            // and Root.R9 is null))".
            foreach (string item in basedataInfo.DestBillKeyList)
            {
                keyFieldRandom = basedataInfo.KeyFieldMaps[item];
                sourceKeyField = mapDic2[item];//FID是固有字段
                fieldRandom = IntegrationInitHelper.GetRandomString(allFields);
                allFields.Add(fieldRandom);
                bdInnerJoinOn.Add(string.Format(" {0}.{1} as {2}", basedataInfo.BaseDataTableTempName, sourceKeyField, fieldRandom));
                tempJoinOn.Add(string.Format(" ({0}.{1} = {2}.{3} or ({0}.{1} is null and {2}.{3} is null) )", tempTable, keyFieldRandom, rootTempTable, fieldRandom));
            }
            if (parentBDInfo != null)
            {
                // This block also joins the lookup table itself. Every mapped column of the map
                // row must equal the lookup field with the same key, and multi-language fields are
                // matched on the _L table instead.
                if (needPhysicalTable)//如果需要物理表作为映射调整
                {
                    LookUpObject parentLk = parentBDInfo.ActualLookUpObject == null ? parentBDInfo.CurBaseDataField.LookUpObject : parentBDInfo.ActualLookUpObject;
                    // Recursive calls pass isTemp true and so use the parent's lookup alias.
                    // Top-level calls in this file pass false and use the parent lookup's physical
                    // table.
                    string tmpTableName= isTemp ? parentEntryTmpTable : parentLk.TableName;
                    BusinessInfo bs = basedataInfo.CurBusinessInfo;
                    string parentFieldTag;
                    List<string> whereIds = new List<string>();
                    List<string> whereLangIds = new List<string>();
                    Field langFd;
                    foreach (string item in mapDic2.Keys)
                    {
                        parentFieldTag = mapDic2[item];
                        langFd = bs.GetField(item);
                        if (langFd is MultiLangTextField)
                        {
                            // Each language condition carries its own leading " and ", because it
                            // follows the locale filter in the _L join below.
                            whereLangIds.Add(string.Format(" and {0}.{1} = {2}_L.{3} ", basedataInfo.BaseDataTableTempName, parentFieldTag, lookupTableAlias, langFd.FieldName));
                        }
                        else
                        {
                            whereIds.Add(string.Format(" {0}.{1} = {2}.{3} ", basedataInfo.BaseDataTableTempName, parentFieldTag, lookupTableAlias, langFd.FieldName));
                        }
                    }
                    if (isChild)
                    {
                        // A child's lookup is also tied to the parent's table or alias by this
                        // level's PkFieldName.
                        whereIds.Add(string.Format(" {0}.{1} = {2}.{1} ", tmpTableName, lk.PkFieldName, lookupTableAlias));
                        
                        bdJoinOn.Add(string.Format(" inner join {0} {1} on {4} ", tableName, lookupTableAlias, tmpTableName
                            , lk.PkFieldName, string.Join(" and ", whereIds)));
                    }
                    else
                        {
                            // Top-level: selects the lookup key under a new name, taken from the
                            // _L alias when only language fields matched, and requires it to equal
                            // the parent table's key.
                            keyFieldRandom = IntegrationInitHelper.GetRandomString(allFields);
                            allFields.Add(keyFieldRandom);
                            if (whereIds.Count > 0)
                            {
                                bdInnerJoinOn.Add(string.Format(" {0}.{1} as {2}", lookupTableAlias, lk.PkFieldName, keyFieldRandom));
                                bdJoinOn.Add(string.Format(" inner join {0} {1} on {2} "
                                    , tableName, lookupTableAlias, string.Join(" and ", whereIds)));
                            }
                            else if(whereLangIds.Count > 0)
                            {
                                bdInnerJoinOn.Add(string.Format(" {0}_L.{1} as {2}", lookupTableAlias, lk.PkFieldName, keyFieldRandom));
                            }
                            whereSql.Add(string.Format(" {0}.{1} = {2}.{3} "
                                , basedataInfo.BaseDataTableTempName, keyFieldRandom
                                    , tmpTableName, lk.PkFieldName));
                        }
                    // With plain conditions, the _L table is tied to the lookup by key. Without
                    // them it stands alone, filtered by locale and language conditions. One
                    // language field gives " inner join T_L I_L on I_L.FLOCALEID = <LCID>  and A.c
                    // = I_L.FName ".
                    if(whereLangIds.Count > 0)
                    {
                        if (whereIds.Count > 0)
                        {
                            bdJoinOn.Add(string.Format(" inner join {0}_L {1}_L on {1}.{2} = {1}_L.{2} and {1}_L.FLOCALEID = {4} {3} ", tableName, lookupTableAlias, lk.PkFieldName, string.Join(" ",whereLangIds), this._ctx.DefaultLocale.LCID));
                        }
                        else
                        {
                            bdJoinOn.Add(string.Format(" inner join {0}_L {1}_L on {1}_L.FLOCALEID = {3} {2} ", tableName, lookupTableAlias, string.Join(" ", whereLangIds), this._ctx.DefaultLocale.LCID));
                        }
                    }
                }
            }
            //递归处理基础资料 ← 上述的参数是为了让它与为这个上级做嵌套
            foreach (BaseDataFieldInfo item in basedataInfo.RefBaseDataFieldList)
            {
                // Children share bdJoinOn (for a top-level call, the subquery's list), tempJoinOn,
                // rootTempTable and allFields. They receive this level's map table, its temp alias
                // as mapTempTable and its lookup alias as parentEntryTmpTable.
                bdInnerJoinOn.AddRange(FindInChildDBInfo(
                    bdJoinOn, tempJoinOn,
                    item, basedataInfo, mapTable/*这个给下级提供 source 临时表，因为source的映射是在基础资料的，引用的基础资料还不知道这个映射*/,
                    rootTempTable, tempTable,
                    allFields, true, basedataInfo.BaseDataTableTempName, true, needPhysicalTable, lookupTableAlias
                    ));

            }
            if (!isChild)
            {
                // A finished fragment looks like " left join (select A.FID as R1, A.c1 as R2 from
                // M A <child joins>) A on A.R1 = P.c0 ", where P is parentMapTable or
                // mapTempTable.
                innerJoinOn.Add(string.Format(" left join (select {5} from {0} {3} {4}) {3} on {6} ", mapTable, mapTempTable == "" ? parentMapTable : mapTempTable, parentMapDic[basedataInfo.CurBaseDataField.Key], basedataInfo.BaseDataTableTempName
                    , string.Join(" ", bdJoinOn), string.Join(", ", bdInnerJoinOn), string.Join(" and ", whereSql)));
            }
            // Top-level callers in this file ignore this list; only the recursion uses it.
            return bdInnerJoinOn;
        }


        /// <summary>
        /// 记录同步消息
        /// </summary>
        private void RecordMessage()
        {
            //以PK为唯一键记录,存在的记录，存储在EDIErrMsg中
            List<string> sqls = new List<string>();
            //已经存在于目标的数据
            sqls.Add(RecordExistsRecords());
            // The parts are merged with union, so every branch must yield the same columns in the
            // same order, and identical rows appear once. The existing-records part is always
            // included; the other two are added only when they return SQL.
            string inTargetSql = RecordExistsInTarget();
            if (inTargetSql != string.Empty)
            {
                sqls.Add(inTargetSql);
            }
            //未匹配到的记录
            string notSql = RecordNotMatchedRecords();
            if (!string.IsNullOrWhiteSpace(notSql))
            {
                sqls.Add(notSql);
            }
            // select into creates _messageTempTable from the merged rows.
            DBUtils.Execute(_ctx, string.Format("/*dialect*/select * into {1} from ({0}) T0 ", string.Join(" union ", sqls), _messageTempTable));
        }
   
        /// <summary>
        ///找到目标单据中已经存在的数据，在基础资料时可以通过、在交易单据中不可以通过，因为基础资料有组织的概念（电子表格中描述了哪个单据存下相关的信息）
        /// </summary>
        /// <returns></returns>
        private string RecordExistsRecords()
        {
            // Finds temp rows whose source PK already appears in the connection's map table: each
            // PK field's temp column must equal its map column.
            List<string> matchConditions = new List<string>();
            List<string> selectFieldSqls = new List<string>();
            string tempField;
            foreach (string key in _rootEntryInfo.SourceBillPKFields)
            {
                tempField = _rootEntryInfo.SourceTempPKFieldMap[key];
                selectFieldSqls.Add(tempField);
                // The indexer requires every source PK field to have an entry in _sourceFieldDic.
                string sourceField = _sourceFieldDic[key];//源唯一标识
                matchConditions.Add(string.Format("{0}.{1} = {2}.{3}", _rootEntryInfo.TempTable, tempField, _mapTable, sourceField));
            }
            List<string> joinSqls = new List<string>();
            //找到基础资料映射的表
            joinSqls.Add(_mapTable);
            // PK fields that are base data add their key columns to the output. Through
            // FindInChildDBInfo they also add a left-join subquery and null-safe conditions, so
            // their destination keys must match too. With no parent, the lookup-table joins are
            // skipped.
            foreach (BaseDataFieldInfo key in _rootEntryInfo.SourceBillPKBaseDataFields)
            {
                selectFieldSqls.Add(string.Join(",", key.KeyFieldMaps.Values));
                FindInChildDBInfo(joinSqls
                    , matchConditions, key, null, _mapTable, key.BaseDataTableTempName, _rootEntryInfo.TempTable, new HashSet<string>(), false, "", false, false);
            }
            // Produces "select <PK and key columns>, <template columns> from Temp where EXISTS
            // (select 1 from Map <joins> where <conditions>)". The template columns carry the
            // localized message that the record was already synchronized.
            return string.Format(" select {3}, {4} from {0} where EXISTS ( select 1 from {1} where {2})",
                _rootEntryInfo.TempTable,//找到临时表中存在的记录
                 string.Join(" ", joinSqls),//找到映射表&& 保存目标PK
                 string.Join(" and ", matchConditions),//判断第一张临时表是标记表，各列关联就好了

                 string.Join(", ", selectFieldSqls),//展现出源唯一标识  // 存储原始错误的PK
                 string.Format(selectFieldTemplate, "", "", "", "''", ResManager.LoadKDString("该数据已经做了同步，若需要调整建议删除数据后再同步！", "0022882000007899", SubSystemType.SL))
                );
        }

    }
}
