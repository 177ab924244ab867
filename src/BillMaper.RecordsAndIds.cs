/*
 * Produces the SQL that checks, prunes and assigns ids to the staged rows of a bill integration
 * before they reach the target tables. RecordExistsInTarget and RecordNotMatchedRecords build
 * SELECTs that list source rows already present in the target, or rows holding base-data,
 * item-class or flex values that did not resolve. They walk the EntryInfo tree through
 * GetRecordNotMatchedPKsSQLs and its per-table helpers. DeleteUselessRecord removes root rows
 * listed in the message table and cascades the removal to child entries and side tables by key.
 * UpdateIDs reserves new ids, writes them into the temp tables by row number and copies parent ids
 * down to child entries, raising plug-in events around the work.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.IntegrationService.IntegrationInitServer;
using Kingdee.BOS.Core.Integration.PlugIn;
using Kingdee.BOS.Core.Integration.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.App.IntegrationService
{
    internal partial class BillMaper : ISync
    {
        /// <summary>
        /// Returns a SELECT over the root temp table listing rows that already have a target row
        /// with equal target key values but no map-table row for their source PK values. It returns
        /// an empty string when there are no source bill PK fields or no target match columns.
        /// Example: with target PK FNUMBER, temp table T1 and target table T2, the EXISTS clause is
        /// "T1.FNUMBER = T2.FNUMBER".
        /// </summary>
        private string RecordExistsInTarget()
        {
            if (_rootEntryInfo.SourceBillPKFields.Count == 0)
            {
                return string.Empty;
            }
            // targetConditions feeds the EXISTS clause, sourceFields the output columns, and
            // targetValues the key text spliced into the message.
            List<string> targetConditions = new List<string>();
            List<string> sourceFields = new List<string>();
            List<string> targetValues = new List<string>();
            // Target PK columns are matched by the same name on the temp and target tables and
            // rendered as nvarchar text for the message.
            foreach (string pkField in _rootEntryInfo.TargetBillPKFields)
            {
                targetValues.Add("convert(nvarchar(2000),isnull(" + pkField + ", ''))");
                targetConditions.Add(string.Format("{0}.{2} = {1}.{2}", _rootEntryInfo.TempTable, _rootEntryInfo.TargetTable, pkField));
            }
            List<string> mapConditions = new List<string>();
            List<string> mapTables = new List<string>();
            mapTables.Add(_mapTable);
            // Each source PK resolves through SourceTempPKFieldMap to its temp column and through
            // _sourceFieldDic to its map-table column, so both lookups need an entry for every
            // field listed.
            foreach (string pkField in _rootEntryInfo.SourceBillPKFields)
            {
                string tempField = _rootEntryInfo.SourceTempPKFieldMap[pkField];
                sourceFields.Add(tempField);
                string mapField = _sourceFieldDic[pkField];
                mapConditions.Add(string.Format("{0}.{1} = {2}.{3}", _rootEntryInfo.TempTable, tempField, _mapTable, mapField));
            }
            // Base-data PK fields contribute their mapped key columns to the output, and mapTables
            // and mapConditions are passed to FindInChildDBInfo, so anything it adds to them ends
            // up in the NOT EXISTS clause.
            foreach (BaseDataFieldInfo baseDataInfo in _rootEntryInfo.SourceBillPKBaseDataFields)
            {
                sourceFields.Add(string.Join(",", baseDataInfo.KeyFieldMaps.Values));
                FindInChildDBInfo(mapTables, mapConditions, baseDataInfo, null, _mapTable, baseDataInfo.BaseDataTableTempName, _rootEntryInfo.TempTable, new HashSet<string>(), false, "", false, false, "");
            }
            foreach (BaseDataFieldInfo baseDataInfo in _rootEntryInfo.DestBillPKBaseDataFields)
            {
                string fieldName = baseDataInfo.CurBaseDataField.FieldName;
                // The isnull default has to fit the column type before conversion to nvarchar: ''
                // for forms with string keys and 0 otherwise.
                if (baseDataInfo.CurBusinessInfo.GetForm().PkFieldType == EnumPkFieldType.String)
                {
                    targetValues.Add("convert(nvarchar(2000),isnull(" + fieldName + ", ''))");
                }
                else
                {
                    targetValues.Add("convert(nvarchar(2000),isnull(" + fieldName + ", 0))");
                }
                targetConditions.Add(string.Format("{0}.{2} = {1}.{2}", _rootEntryInfo.TempTable, _rootEntryInfo.TargetTable, fieldName));
            }
            // Without any match condition the EXISTS clause would have nothing to compare, so no
            // statement is produced.
            if (targetConditions.Count == 0)
            {
                return string.Empty;
            }
            // The localized text contains "' + {0} + '", so after formatting it becomes a SQL
            // string expression that splices each row's target key values, separated by commas,
            // into the message.
            string message = string.Format(
                ResManager.LoadKDString("在金蝶云已经存在相应数据（' + {0} + '），若需要调整建议删除数据后再同步！", "0022882000007892", SubSystemType.BOS),
                string.Join(" + ',' + ", targetValues));
            // The alias, field and lookup slots of selectFieldTemplate stay blank and the value
            // slot is the literal '' because the key values are already inside the message.
            string selectField = string.Format(selectFieldTemplate, "", "", "", "''", message);
            // mapTables are joined with spaces rather than commas, and all map conditions must
            // hold together for a row to count as mapped.
            return string.Format(
                " select {3}, {4} from {0} where EXISTS (select 1 from {1} where {2}) and NOT EXISTS (select 1 from {5} where {6})",
                _rootEntryInfo.TempTable,
                _rootEntryInfo.TargetTable,
                string.Join(" and ", targetConditions),
                string.Join(", ", sourceFields),
                selectField,
                string.Join(" ", mapTables),
                string.Join(" and ", mapConditions));
        }

        /// <summary>
        /// Wraps the union from GetRecordNotMatchedPKsSQLs so that each root row with an unresolved
        /// value anywhere beneath it is listed once per failing check. Each listing carries the
        /// root's source PK temp columns and parentSelectField. It returns an empty string when
        /// there is nothing to check.
        /// </summary>
        private string RecordNotMatchedRecords()
        {
            string notMatchedSql = GetRecordNotMatchedPKsSQLs(_rootEntryInfo, null);
            if (string.IsNullOrWhiteSpace(notMatchedSql))
            {
                return string.Empty;
            }
            List<string> sourceFields = new List<string>();
            foreach (string pkField in _rootEntryInfo.SourceBillPKFields)
            {
                sourceFields.Add(_rootEntryInfo.SourceTempPKFieldMap[pkField]);
            }
            foreach (BaseDataFieldInfo baseDataInfo in _rootEntryInfo.SourceBillPKBaseDataFields)
            {
                sourceFields.Add(string.Join(",", baseDataInfo.KeyFieldMaps.Values));
            }
            // {3} is the column list and {4} the message columns, so the output keeps the same
            // column order as the other SELECTs built here.
            string sqlTemplate = " select {3}, {4} from {0} inner join ({1}) T0 on {2}";
            List<string> joinConditions = new List<string>();
            // Rows are joined on SourcePKFields, while the output columns come from
            // SourceBillPKFields and base-data key columns.
            foreach (string pkField in _rootEntryInfo.SourcePKFields)
            {
                joinConditions.Add(string.Format(" {0}.{1} = T0.{1} ", _rootEntryInfo.TempTable, pkField));
            }
            return string.Format(sqlTemplate,
                _rootEntryInfo.TempTable,
                notMatchedSql,
                string.Join(" and ", joinConditions),
                string.Join(", ", sourceFields),
                parentSelectField);
        }

        /// <summary>
        /// Works recursively. For the root it returns the UNION of all checks, selecting
        /// SourcePKFields. For a nested entry it wraps that union to return distinct FK columns, so
        /// the caller can join one level up. Example: header H with entry E whose FK FID points to
        /// H.FID. A failing E row becomes a row with E's FID, and H then joins T0.FID = H.FID to
        /// report H's keys.
        /// </summary>
        private string GetRecordNotMatchedPKsSQLs(EntryInfo entryInfo, EntryInfo parentEntryInfo)
        {
            List<string> sqls = new List<string>();
            List<string> pkFields = new List<string>();
            List<string> joinConditions = new List<string>();
            foreach (string pkField in entryInfo.SourcePKFields)
            {
                pkFields.Add(string.Format("{0}.{1}", entryInfo.TempTable, pkField));
                joinConditions.Add(string.Format(" {0}.{1} = T0.{1} ", entryInfo.TempTable, pkField));
            }
            // Children are resolved first, and a child with no checks is skipped so that no empty
            // subquery is joined.
            foreach (EntryInfo childEntry in entryInfo.EntityInfos)
            {
                string childSql = GetRecordNotMatchedPKsSQLs(childEntry, entryInfo);
                if (string.IsNullOrWhiteSpace(childSql))
                {
                    continue;
                }
                List<string> fkConditions = new List<string>();
                // SourceFKFields maps each child FK column to the parent column it references.
                foreach (string fkField in childEntry.SourceFKFields.Keys)
                {
                    string parentField = childEntry.SourceFKFields[fkField];
                    fkConditions.Add(string.Format("T0.{0} = {1}.{2}", fkField, entryInfo.TempTable, parentField));
                }
                sqls.Add(string.Format("select {0}, {4} from {1} inner join ({2}) T0 on {3}",
                    string.Join(", ", pkFields),
                    entryInfo.TempTable,
                    childSql,
                    string.Join(" and ", fkConditions),
                    parentSelectField));
            }
            // The entry itself is passed as a TableInfo so that its own base-data, item-class and
            // flex fields are checked against its own temp table.
            sqls.AddRange(GetRecordNotMatchedPKsSQL(entryInfo, entryInfo));
            foreach (TableInfo tableInfo in entryInfo.TableInfoList)
            {
                sqls.AddRange(GetRecordNotMatchedPKsSQL(tableInfo, entryInfo));
            }
            if (sqls.Count == 0)
            {
                return string.Empty;
            }
            // UNION, not UNION ALL, drops identical rows coming from different checks.
            string unionSql = string.Join(" Union ", sqls);
            // Nested level: the union rows are mapped back through this entry's PK to its distinct
            // FK values.
            if (parentEntryInfo != null)
            {
                List<string> fkFields = new List<string>();
                foreach (string fkField in entryInfo.SourceFKFields.Keys)
                {
                    fkFields.Add(fkField);
                }
                unionSql = string.Format("select distinct {0}, {4} from {1} inner join ({2}) T0 on {3}",
                    string.Join(", ", fkFields),
                    entryInfo.TempTable,
                    unionSql,
                    string.Join(" and ", joinConditions),
                    parentSelectField);
            }
            return unionSql;
        }

        /// <summary>
        /// Side tables carry the entry's PK column names, so each check selects those columns
        /// qualified by the table's own temp table.
        /// </summary>
        private List<string> GetRecordNotMatchedPKsSQL(TableInfo tableInfo, EntryInfo entryInfo)
        {
            List<string> sqls = new List<string>();
            List<string> fields = new List<string>();
            foreach (string pkField in entryInfo.SourcePKFields)
            {
                fields.Add(string.Format("{0}.{1}", tableInfo.TempTable, pkField));
            }
            // The order of these calls sets the order of the checks inside the union.
            GetBaseDataPKsSQL(tableInfo, sqls, fields);
            GetItemClassPKsSQL(tableInfo, sqls, fields);
            GetFlexPKsSQL(tableInfo, sqls, fields);
            return sqls;
        }

        /// <summary>
        /// Adds one SELECT per flex field, listing rows whose resolved flex column is still null.
        /// </summary>
        private void GetFlexPKsSQL(TableInfo tableInfo, List<string> sqls, List<string> fields)
        {
            foreach (FlexValueFieldInfo flexInfo in tableInfo.FlexValueList)
            {
                List<string> values = new List<string>();
                foreach (BaseDataFieldInfo baseDataInfo in flexInfo.BaseDataInfoList)
                {
                    string formName = (string)baseDataInfo.CurBusinessInfo.GetForm().Name;
                    int position = 0;
                    // Example: form F with keys K1 and K2 yields "'[F:' + convert(K1)" and
                    // "convert(K2) + ']'". With a single key, both the prefix and the suffix land
                    // on the same piece.
                    int keyCount = baseDataInfo.KeyFieldMaps.Values.Count;
                    foreach (string keyField in baseDataInfo.KeyFieldMaps.Values)
                    {
                        StringBuilder builder = new StringBuilder();
                        position++;
                        if (position == 1)
                        {
                            builder.Append("'[" + formName + ":' + ");
                        }
                        builder.Append("convert(nvarchar(2000),isnull(" + keyField + ", ''))");
                        if (position == keyCount)
                        {
                            builder.Append(" + ']'");
                        }
                        values.Add(builder.ToString());
                    }
                }
                // The last piece names the flex type followed by the current flex field value.
                values.Add(string.Format("'{0}:' + convert(nvarchar(2000),isnull({1}, ''))", flexInfo.CurFlexValueField.BDFlexType.Name, flexInfo.CurFlexValueField.FieldName));

                string message;
                string valueExpression;
                // The source values are shown only when a map exists. Otherwise the value column
                // is empty and the message says no map exists.
                if (flexInfo.HasMap)
                {
                    message = ResManager.LoadKDString("维度数据值同步不完全", "0022882000001772", SubSystemType.BOS);
                    valueExpression = string.Format(" {0} ", string.Join(" + ',' + ", values));
                }
                else
                {
                    message = ResManager.LoadKDString("维度数据值未同步", "0022882000001773", SubSystemType.BOS);
                    valueExpression = "''";
                }
                // Only the flex column itself is tested for null. Unlike the base-data checks,
                // there is no guard on the key columns.
                string sqlTemplate = "select {0}, {3} from {1} where {2} is null ";
                string selectField = string.Format(selectFieldTemplate,
                    tableInfo.CurEntryInfo.SourceAlias,
                    flexInfo.CurFlexValueField.Name,
                    flexInfo.CurFlexValueField.BDFlexType.Name,
                    valueExpression,
                    message);
                sqls.Add(string.Format(sqlTemplate,
                    string.Join(", ", fields),
                    tableInfo.TempTable,
                    flexInfo.CurFlexValueField.FieldName,
                    selectField));
            }
        }

        /// <summary>
        /// For each item-class field, adds one SELECT per candidate base-data type. A row is
        /// reported when the item-class column is null while any of that type's key columns holds a
        /// value.
        /// </summary>
        private void GetItemClassPKsSQL(TableInfo tableInfo, List<string> sqls, List<string> fields)
        {
            foreach (ItemClassFieldInfo itemClassInfo in tableInfo.ItemClassFieldInfos)
            {
                BaseDataField itemClassField = itemClassInfo.CurItemClassField;
                // Entries without an item-class field produce no check.
                if (itemClassField == null)
                {
                    continue;
                }
                foreach (BaseDataFieldInfo baseDataInfo in itemClassInfo.BaseDataInfoList)
                {
                    List<string> values = new List<string>();
                    List<string> notNullConditions = new List<string>();
                    // The OR of the not-null tests means one non-empty source key is enough to
                    // report the row.
                    foreach (string key in baseDataInfo.KeyFieldMaps.Keys)
                    {
                        string keyField = baseDataInfo.KeyFieldMaps[key];
                        values.Add("convert(nvarchar(2000),isnull(" + keyField + ", ''))");
                        notNullConditions.Add(string.Format(" {0} is not null ", keyField));
                    }
                    string message;
                    string valueExpression;
                    if (baseDataInfo.HasMap)
                    {
                        message = ResManager.LoadKDString("基础资料的值未映射", "0022882000001774", SubSystemType.BOS);
                        valueExpression = string.Format(" {0} ", string.Join(" + ',' + ", values));
                    }
                    else
                    {
                        // Without a map, the message separates lookups whose form id is in
                        // forbidMapHashs from ones that were never mapped.
                        if (forbidMapHashs.Contains(baseDataInfo.CurBaseDataField.LookUpObject.FormId))
                        {
                            message = ResManager.LoadKDString("基础资料映射已被禁用", "0022882000001936", SubSystemType.BOS);
                        }
                        else
                        {
                            message = ResManager.LoadKDString("基础资料未映射", "0022882000001775", SubSystemType.BOS);
                        }
                        valueExpression = "''";
                    }
                    string sqlTemplate = "select {0}, {4} from {1} where {2} is null and {3} ";
                    string selectField = string.Format(selectFieldTemplate,
                        tableInfo.CurEntryInfo.SourceAlias,
                        itemClassField.Name,
                        baseDataInfo.ActualLookUpObject.Name,
                        valueExpression,
                        message);
                    sqls.Add(string.Format(sqlTemplate,
                        string.Join(", ", fields),
                        tableInfo.TempTable,
                        itemClassField.FieldName,
                        string.Format("({0})", string.Join(" or ", notNullConditions)),
                        selectField));
                }
            }
        }

        /// <summary>
        /// Adds one SELECT per base-data field. A row is reported when the resolved field is null
        /// but its own source key column is not null, so empty source values are not reported.
        /// </summary>
        private void GetBaseDataPKsSQL(TableInfo tableInfo, List<string> sqls, List<string> fields)
        {
            foreach (BaseDataFieldInfo baseDataInfo in tableInfo.BaseDataFieldInfos)
            {
                BaseDataField baseDataField = baseDataInfo.CurBaseDataField;
                if (baseDataField == null)
                {
                    continue;
                }
                List<string> values = new List<string>();
                List<string> notNullConditions = new List<string>();
                foreach (string key in baseDataInfo.KeyFieldMaps.Keys)
                {
                    string keyField = baseDataInfo.KeyFieldMaps[key];
                    // The label for each key is searched in three places: the base data's own
                    // business info, then the bill's business info, and finally the raw key name.
                    // The continue statements keep the fallback from adding a second entry.
                    if (baseDataInfo.CurBusinessInfo != null)
                    {
                        Field field = baseDataInfo.CurBusinessInfo.GetField(key);
                        if (field != null)
                        {
                            values.Add("'" + baseDataInfo.CurBusinessInfo.GetForm()
                                + ResManager.LoadKDString("的", "0022882000007900", SubSystemType.BOS)
                                + (string)field.Name
                                + ResManager.LoadKDString("字段值：", "0022882000007903", SubSystemType.BOS)
                                + "' + convert(nvarchar(2000),isnull(" + keyField + ", ''))");
                            continue;
                        }
                    }
                    if (_billBusinessInfo != null)
                    {
                        Field billField = _billBusinessInfo.GetField(key);
                        if (billField != null)
                        {
                            values.Add("'" + _billBusinessInfo.GetForm()
                                + ResManager.LoadKDString("的", "0022882000007900", SubSystemType.BOS)
                                + (string)billField.Name
                                + ResManager.LoadKDString("字段值：", "0022882000007903", SubSystemType.BOS)
                                + "' + convert(nvarchar(2000),isnull(" + keyField + ", ''))");
                            continue;
                        }
                    }
                    values.Add("'" + key + "：' + convert(nvarchar(2000),isnull(" + keyField + ", ''))");
                }
                // Only the key column mapped from the field's own FieldName gates the row, so
                // KeyFieldMaps needs an entry for that name.
                notNullConditions.Add(string.Format(" {0} is not null ", baseDataInfo.KeyFieldMaps[baseDataInfo.CurBaseDataField.FieldName]));

                string message;
                string valueExpression;
                if (baseDataInfo.HasMap)
                {
                    message = ResManager.LoadKDString("基础资料的值未映射", "0022882000001774", SubSystemType.BOS);
                    valueExpression = string.Format(" {0} ", string.Join(" + ',' + ", values));
                }
                else
                {
                    if (forbidMapHashs.Contains(baseDataInfo.CurBaseDataField.LookUpObject.FormId))
                    {
                        message = ResManager.LoadKDString("基础资料映射已被禁用", "0022882000001936", SubSystemType.BOS);
                    }
                    else
                    {
                        message = ResManager.LoadKDString("基础资料未映射", "0022882000001775", SubSystemType.BOS);
                    }
                    valueExpression = "''";
                }
                string sqlTemplate = "select {0}, {4} from {1} where {2} is null and ({3}) ";
                // The selectField slots get labelled text: the source alias, the field name and
                // the lookup object name.
                string selectField = string.Format(selectFieldTemplate,
                    ResManager.LoadKDString("源系统资料：", "0022882000007893", SubSystemType.BOS) + tableInfo.CurEntryInfo.SourceAlias,
                    ResManager.LoadKDString("字段名：", "0022882000007902", SubSystemType.BOS) + (string)baseDataField.Name,
                    ResManager.LoadKDString("基础资料名：", "0022882000007904", SubSystemType.BOS) + baseDataField.LookUpObject.Name,
                    valueExpression,
                    message);
                sqls.Add(string.Format(sqlTemplate,
                    string.Join(", ", fields),
                    tableInfo.TempTable,
                    baseDataField.FieldName,
                    string.Join(" or ", notNullConditions),
                    selectField));
            }
        }

        /// <summary>
        /// Runs each delete statement separately, in list order, so a later statement sees the rows
        /// removed by earlier ones.
        /// </summary>
        private void DeleteUselessRecord()
        {
            List<string> sqls = new List<string>();
            sqls.AddRange(DeleteNotMatchedPKs());
            if (sqls.Count == 0)
            {
                return;
            }
            foreach (string sql in sqls)
            {
                DBUtils.Execute(_ctx, sql);
            }
        }

        /// <summary>
        /// The root delete comes first so that the child deletes, which test for surviving parent
        /// rows, cascade from it.
        /// </summary>
        private List<string> DeleteNotMatchedPKs()
        {
            List<string> sqls = new List<string>();
            string rootSql = DeleteTableNotMatchedPKs();
            if (!string.IsNullOrWhiteSpace(rootSql))
            {
                sqls.Add(rootSql);
            }
            sqls.AddRange(DeleteChildTableNotMatchedPKs(_rootEntryInfo));
            return sqls;
        }

        /// <summary>
        /// Works pre-order. Each child is pruned against its parent before its own descendants are
        /// pruned against it, and then the entry's side tables are pruned against the entry.
        /// </summary>
        private List<string> DeleteChildTableNotMatchedPKs(EntryInfo entryInfo)
        {
            List<string> sqls = new List<string>();
            foreach (EntryInfo childEntry in entryInfo.EntityInfos)
            {
                sqls.Add(DeleteChildTableNotMatchedRecords(entryInfo, childEntry));
                sqls.AddRange(DeleteChildTableNotMatchedPKs(childEntry));
            }
            foreach (TableInfo tableInfo in entryInfo.TableInfoList)
            {
                sqls.Add(DeleteChildTableNotMatchedRecords(entryInfo, tableInfo));
            }
            return sqls;
        }

        /// <summary>
        /// Side-table rows are removed when no entry row shares all of the entry's PK values.
        /// </summary>
        private string DeleteChildTableNotMatchedRecords(EntryInfo entryInfo, TableInfo tbInfo)
        {
            List<string> conditions = new List<string>();
            string sqlTemplate = "delete from {0} where not Exists (select 1 from {1} where {2})";
            foreach (string pkField in entryInfo.SourcePKFields)
            {
                conditions.Add(string.Format(" {0}.{1} = {2}.{1} ", entryInfo.TempTable, pkField, tbInfo.TempTable));
            }
            return string.Format(sqlTemplate, tbInfo.TempTable, entryInfo.TempTable, string.Join(" and ", conditions));
        }

        /// <summary>
        /// This overload is chosen for child EntryInfo arguments. Child rows are removed when no
        /// parent row matches all FK-to-parent column pairs.
        /// </summary>
        private string DeleteChildTableNotMatchedRecords(EntryInfo entryInfo, EntryInfo childEntryInfo)
        {
            List<string> conditions = new List<string>();
            string sqlTemplate = "delete from {0} where not Exists (select 1 from {1} where {2})";
            foreach (string fkField in childEntryInfo.SourceFKFields.Keys)
            {
                string parentField = childEntryInfo.SourceFKFields[fkField];
                conditions.Add(string.Format(" {0}.{1} = {2}.{3} ", childEntryInfo.TempTable, fkField, entryInfo.TempTable, parentField));
            }
            return string.Format(sqlTemplate, childEntryInfo.TempTable, entryInfo.TempTable, string.Join(" and ", conditions));
        }

        private string DeleteTableNotMatchedPKs()
        {
            // A root row is deleted when its source bill PK values match a row in the message
            // table, meaning it was reported as already existing or unmapped. With no PK fields
            // no row can be matched, so no statement is produced.
            string sqlTemplate = " delete {0} where EXISTS ( select 1 from {1} T1 where {2} ) ";
            // The message table T1 must carry the same temp column names as the root temp table
            // for the match.
            List<string> conditions = new List<string>();
            foreach (string pkField in _rootEntryInfo.SourceBillPKFields)
            {
                string tempField = _rootEntryInfo.SourceTempPKFieldMap[pkField];
                conditions.Add(string.Format(" {0}.{1} = T1.{1} ", _rootEntryInfo.TempTable, tempField));
            }
            if (conditions.Count == 0)
            {
                return string.Empty;
            }
            return string.Format(sqlTemplate, _rootEntryInfo.TempTable, _messageTempTable, string.Join(" and ", conditions));
        }

        /// <summary>
        /// Every plug-in receives the same new dictionary instance, so an entry added by one
        /// plug-in is visible to the others. It starts empty here.
        /// </summary>
        public void InitPlugIn()
        {
            Dictionary<string, string> billTempTableDic = new Dictionary<string, string>();
            foreach (AbstractIntegrationPlugInEx plugIn in _plugIns)
            {
                plugIn.CTX = _ctx;
                plugIn.BillTempTableDic = billTempTableDic;
                plugIn.DBIntergationDBServer = _dbIntergationDBServer;
                plugIn.BillFormMetadata = _billFormMetadata;
                plugIn.BillMapDObj = _billMapDObj;
            }
        }

        /// <summary>
        /// Recursively maps each target table to its temp table: first the entry, then its side
        /// tables, then its children. Dictionary.Add throws ArgumentException if a target table
        /// appears twice.
        /// </summary>
        private void GetTableDic(EntryInfo entryInfo, Dictionary<string, string> tableDic)
        {
            tableDic.Add(entryInfo.TargetTable, entryInfo.TempTable);
            foreach (TableInfo tableInfo in entryInfo.TableInfoList)
            {
                tableDic.Add(tableInfo.TargetTable, tableInfo.TempTable);
            }
            foreach (EntryInfo childEntry in entryInfo.EntityInfos)
            {
                GetTableDic(childEntry, tableDic);
            }
        }

        /// <summary>
        /// Runs in this order: BeforeUpdateIds, building the statements, executing them, then
        /// AfterUpdateIds. Ids are reserved and written into the id temp tables while the
        /// statements are built, before any of them executes. The early return also skips
        /// AfterUpdateIds.
        /// </summary>
        private void UpdateIDs()
        {
            foreach (AbstractIntegrationPlugIn plugIn in _plugIns)
            {
                plugIn.BeforeUpdateIds(new BeforeUpdateIdsEventArgs());
            }
            // The entry tree's id statements run before the root's map-id statement.
            List<string> sqls = UpdateID(_rootEntryInfo, null);
            string mapIdSql = UpdateMapID(_rootEntryInfo);
            if (mapIdSql != string.Empty)
            {
                sqls.Add(mapIdSql);
            }
            if (sqls.Count == 0)
            {
                return;
            }
            foreach (string sql in sqls)
            {
                DBUtils.Execute(_ctx, sql);
            }
            foreach (AbstractIntegrationPlugIn plugIn in _plugIns)
            {
                plugIn.AfterUpdateIds(new AfterUpdateIdsEventArgs());
            }
        }

        /// <summary>
        /// Deletes root temp rows that have no target row matching on
        /// _ediMapServer.TargetBillPKFields, then assigns map ids to the rows that survive. The
        /// delete must come first because UpdateMapID counts rows to decide how many ids to
        /// reserve.
        /// </summary>
        private void UpdateMapID()
        {
            string targetTable = _rootEntryInfo.TargetTable;
            string condition = "";
            foreach (string pkField in _ediMapServer.TargetBillPKFields)
            {
                // " and " is inserted only between conditions, never before the first one.
                if (!string.IsNullOrWhiteSpace(condition))
                {
                    condition += " and ";
                }
                condition += string.Format(" {0}.{1} = {2}.{1} ", _rootEntryInfo.TempTable, pkField, _rootEntryInfo.TargetTable);
            }
            DBUtils.Execute(_ctx, string.Format("delete {0} where not exists (select 1 from {1} where {2})", _rootEntryInfo.TempTable, targetTable, condition));
            string mapIdSql = UpdateMapID(_rootEntryInfo);
            if (string.IsNullOrWhiteSpace(mapIdSql))
            {
                return;
            }
            DBUtils.Execute(_ctx, mapIdSql);
        }

        /// <summary>
        /// Returns 0 when the reader yields no row.
        /// </summary>
        private int GetRecordCount(string tableName)
        {
            int count = 0;
            using (IDataReader reader = DBUtils.ExecuteReader(_ctx, string.Format("select count(*) from {0}", tableName)))
            {
                if (reader.Read())
                {
                    count = Convert.ToInt32(reader[0]);
                }
            }
            return count;
        }

        /// <summary>
        /// Placeholders: {0} temp table, {1} column to set, {2} t01 key list, {3} join conditions,
        /// {4} id table with fid, {5} key list used for ordering. Temp rows numbered by key are
        /// paired with ids numbered by fid. Example: keys A, B, C and ids 101, 102, 103 give A=101,
        /// B=102, C=103. Each row gets its own id only when its key values are unique in the temp
        /// table.
        /// </summary>
        private const string AssignIdSqlTemplate = "/*dialect*/\r\n                with t01 as(\r\n                select row_number() over (order by {5}) rowNumber,{5} from {0}),\r\n                t02 as(\r\n                select row_number() over (order by fid) rowNumber,fid from {4}),\r\n                t03 as\r\n                (select t01.{2}, t02.fid as d1 from t01 join t02 on t01.rowNumber=t02.rowNumber)\r\n                update u set u.{1}=d1 from {0} u\r\n                join t03 on {3};";

        /// <summary>
        /// Reserves as many ids as the temp table has rows, drawn against the entry's target table,
        /// and stores them in _mapIDTempTable. The returned statement writes them into the MapID
        /// column. For an empty table it returns an empty string and reserves nothing.
        /// </summary>
        private string UpdateMapID(EntryInfo entryInfo)
        {
            int count = GetRecordCount(entryInfo.TempTable);
            if (count == 0)
            {
                return string.Empty;
            }
            List<string> conditions = new List<string>();
            foreach (string pkField in entryInfo.SourcePKFields)
            {
                // The null-safe comparison lets rows whose key columns are null still pair with
                // their numbered row.
                conditions.Add(string.Format(" (t03.{0} = u.{0}  or (t03.{0} is null and  u.{0} is null)) ", pkField));
            }
            long[] ids = IntegrationInitHelper.GetEntryIds(_ctx, count, entryInfo.TargetTable);
            IntegrationInitHelper.FillIDs(_ctx, ids, _mapIDTempTable);
            // The ",t01." separator qualifies every key after the first, and the template supplies
            // the first "t01.". Example: FID and FSEQ become "FID,t01.FSEQ", read as
            // "t01.FID,t01.FSEQ".
            return string.Format(AssignIdSqlTemplate,
                entryInfo.TempTable,
                entryInfo.MapID,
                string.Join(",t01.", entryInfo.SourcePKFields),
                string.Join(" and ", conditions),
                _mapIDTempTable,
                string.Join(",", entryInfo.SourcePKFields));
        }

        /// <summary>
        /// Returns this entry's statements in execution order: assign its own ids, then for each
        /// child copy the parent id down and add the child's statements, then the side-table
        /// statements.
        /// </summary>
        private List<string> UpdateID(EntryInfo entryInfo, EntryInfo parentEntryInfo)
        {
            // An entry without a PK column produces no statements, and neither do its descendants.
            if (string.IsNullOrWhiteSpace(entryInfo.CurEntry.EntryPkFieldName))
            {
                return new List<string>();
            }
            int count = GetRecordCount(entryInfo.TempTable);
            List<string> sqls = new List<string>();
            // An empty temp table also skips all descendants, since recursion happens only below
            // this point.
            if (count == 0)
            {
                return sqls;
            }
            List<string> conditions = new List<string>();
            foreach (string pkField in entryInfo.SourcePKFields)
            {
                conditions.Add(string.Format(" (t03.{0} = u.{0}  or (t03.{0} is null and  u.{0} is null)) ", pkField));
            }
            string idTable = entryInfo.TargetTable;
            // Entries that are not sub-entries, sub-heads or entry entities draw their ids from
            // T_BAS_ITEM when the form's ModelTypeId is 400. All others draw from their own target
            // table.
            if (!(entryInfo.CurEntry is SubEntryEntity)
                && !(entryInfo.CurEntry is SubHeadEntity)
                && !(entryInfo.CurEntry is EntryEntity)
                && _billFormMetadata.ModelTypeId == 400)
            {
                idTable = "T_BAS_ITEM";
            }
            // The number of ids equals the row count, so the row-number pairing in the template
            // matches every row.
            long[] ids = IntegrationInitHelper.GetEntryIds(_ctx, count, idTable);
            IntegrationInitHelper.FillIDs(_ctx, ids, entryInfo.IDTempTable);
            string sql = string.Format(AssignIdSqlTemplate,
                entryInfo.TempTable,
                entryInfo.CurEntry.EntryPkFieldName,
                string.Join(",t01.", entryInfo.SourcePKFields),
                string.Join(" and ", conditions),
                entryInfo.IDTempTable,
                string.Join(",", entryInfo.SourcePKFields));
            sqls.Add(sql);

            // Each child temp row receives the parent's new id through a correlated subquery on
            // the FK pairs. This runs after the parent's assignment and before the child's own
            // statements, so the FK matching must find at most one parent row.
            foreach (EntryInfo childEntry in entryInfo.EntityInfos)
            {
                List<string> fkConditions = new List<string>();
                foreach (string fkField in childEntry.SourceFKFields.Keys)
                {
                    string parentField = childEntry.SourceFKFields[fkField];
                    fkConditions.Add(string.Format(" {2}.{0} = {3}.{1} ", fkField, parentField, childEntry.TempTable, entryInfo.TempTable));
                }
                sql = string.Format("update {0} set {1} = (select {1} from {2} where {3});",
                    childEntry.TempTable,
                    entryInfo.CurEntry.EntryPkFieldName,
                    entryInfo.TempTable,
                    string.Join(" and ", fkConditions));
                sqls.Add(sql);
                sqls.AddRange(UpdateID(childEntry, entryInfo));
            }
            foreach (TableInfo tableInfo in entryInfo.TableInfoList)
            {
                // Multi-language tables get both an id statement and the UpdateMLID statement,
                // which is added only when not empty. Other side tables use UpdateSplitTableID,
                // the only builder here that is also given the parent entry.
                if (tableInfo.CurTableType == TableType.MLTable)
                {
                    sqls.Add(UpdateID(tableInfo, entryInfo));
                    sql = UpdateMLID(tableInfo, entryInfo);
                    if (sql != string.Empty)
                    {
                        sqls.Add(sql);
                    }
                }
                else
                {
                    sqls.Add(UpdateSplitTableID(tableInfo, entryInfo, parentEntryInfo));
                }
            }
            return sqls;
        }
    }
}
