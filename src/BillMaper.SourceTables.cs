/*
 * Builds the column lists, filters, temp tables and base-data mapping records used to copy rows
 * from an integration source into temp tables before they are written to a target bill.
 * FillSourceTable reads one entity's field-mapping rows and, for each destination field, adds an
 * inner expression and an outer expression to the TableInfo for the field's physical table.
 * Base-data fields go through FillBaseDataFields, and GetBaseDataDObj looks up their mappings;
 * found and missing forms are cached in _baseDataMapDic and emptyForms. FillSourceDatasToTempTBs
 * then adds uniquely named helper columns for source keys, view fields and key base data to
 * _rootEntryInfo, and calls FillSourceDatasToTempTB.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.IntegrationService.IntegrationInitServer;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.BusinessEntity.BusinessFlow.BusinessFlowService;
using Kingdee.BOS.Core.Metadata.SubSystemElement;
using Kingdee.BOS.Core.Metadata.QueryElement;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.BusinessFlow.ServiceArgs;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Contracts.BusinessFlow;
using Kingdee.BOS.WebApi.FormService;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Log;

namespace Kingdee.BOS.App.IntegrationService
{
    internal partial class BillMaper : ISync
    {
        /// <summary>
        /// Records one base-data destination field, with its mapping lookup, in bdFieldInfos, which
        /// defaults to the table's own BaseDataFieldInfos. When mustMap is true, a field whose
        /// lookup form has no active mapping throws instead of being recorded; the key-field
        /// callers in FillSourceTable pass true. When it is false, the field is still added, with
        /// HasMap false.
        /// </summary>
        private void FillBaseDataFields(BaseDataField baseDataField, TableInfo tableInfo, DynamicObject fieldMap, string sourceField, List<BaseDataFieldInfo> bdFieldInfos = null, bool mustMap = false)
        {
            if (bdFieldInfos == null)
            {
                bdFieldInfos = tableInfo.BaseDataFieldInfos;

            }
            // Callers pass "destField as BaseDataField", so any non-base-data field arrives as
            // null and is ignored here.
            if (baseDataField == null)
            {
                return;
            }
            //辅助属性直接映射到关键字段，不能再转换
            if (baseDataField is ItemClassField)
            {
                FillItemClassFields(baseDataField as ItemClassField, tableInfo, fieldMap, sourceField);
                return;
            }

            // Queues a statement that makes the temp-table column nullable, typed to match the
            // lookup form's key: varchar(36) for a GUID key, otherwise int. Mapped codes can then
            // be replaced by key values later.
            string rBillFormId = baseDataField.LookUpObject.FormId;
            tableInfo.NeededAddColumns.Add(string.Format(" ALTER TABLE {0} alter column {1} {2} null ",
                    tableInfo.TempTable,
                    baseDataField.FieldName,
                    baseDataField.LookUpObject.PkFieldType == EnumPkFieldType.Uniqueidentifier ? " varchar(36) " : " int ")
                );

            BaseDataFieldInfo bdInfo = new BaseDataFieldInfo(_ctx);
            bdInfo.SourceField = sourceField;
            bdInfo.CurBaseDataField = baseDataField;
            // A field that looks up the bill being imported, with no source column, is remembered
            // as the parent field. FillSourceTable checks _parentField right after this call, on
            // the same mapping row.
            if (rBillFormId.Equals(_billFormMetadata.Id, StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(sourceField))
            {
                _parentField = bdInfo;
            }

            // GetBaseDataDObj also fills bdInfo with the mapping's source table, key columns and
            // metadata; on false, bdInfo keeps only the values set above.
            if (GetBaseDataDObj(rBillFormId, bdInfo, mustMap))
            {
                bdInfo.HasMap = true;
            }
            else
            {
                bdInfo.HasMap = false;
            }

            if (!bdInfo.HasMap)
            {
                if (mustMap)
                {
                    var lk = bdInfo.CurBaseDataField.LookUpObject;
                    throw new KDBusinessException("####",
                    string.Format(ResManager.LoadKDString("{0}({1})未做映射！", "0022882000002560", SubSystemType.BOS), lk.Name
                    , lk.FormId
                                  ));
                }
            }
            bdFieldInfos.Add(bdInfo);
        }
        /// <summary>
        /// Resolves the mapping for base-data form formId into baseDataFieldInfo and returns
        /// whether a usable mapping exists. Results are cached per form. A form with no active key
        /// column goes into emptyForms and returns false at once on later calls. A mapped form goes
        /// into _baseDataMapDic, and later fields for the same form copy it instead of querying
        /// again.
        /// </summary>
        private bool GetBaseDataDObj(string formId, BaseDataFieldInfo baseDataFieldInfo, bool mustMap)
        {
            if (emptyForms.Contains(formId))
            {
                return false;
            }

            BaseDataFieldInfo tempDObj;
            if (_baseDataMapDic.TryGetValue(formId, out tempDObj))
            {
                // A cache hit shares the mapping details but gets its own "E" temp-table name, so
                // two fields that look up the same form do not write to one table.
                baseDataFieldInfo.CopyOtherBDFieldInfo(tempDObj);
                baseDataFieldInfo.BaseDataTableTempName = IntegrationInitHelper.GetTempTableName(_ctx, "E");
                return true;
            }
            List<SqlParam> list = new List<SqlParam>();
            list.Add(new SqlParam(@"@FBase", KDDbType.AnsiString, formId));
            list.Add(new SqlParam(@"@FDBCONNECTION", KDDbType.Int64, _connectId));

            string sourceKeyField = string.Empty;

            string sourceTable = string.Empty;
            string sourceTableOriginal = string.Empty;
            //SourceTable只能拿到第一个，如果有多个，就不说了;

            List<string> sourceBillpks = new List<string>();

            // Metadata is loaded before the mapping query, so CurBusinessInfo and CurFormMetaData
            // are set even when the method later returns false.
            FormMetadata rBillFormMetadata = _metaDataService.Load(_ctx, formId, true) as FormMetadata;
            BusinessInfo rBusinessInfo = rBillFormMetadata.BusinessInfo;
            baseDataFieldInfo.CurBusinessInfo = rBusinessInfo;
            baseDataFieldInfo.CurFormMetaData = rBillFormMetadata;

            Dictionary<string, string> refBaseDataFieldKeys = new Dictionary<string, string>();

            // Each row pairs the mapping header for this form and connection with one key-field
            // entry. FKEYTYPE "0" gives the source key column, "1" a source bill key and "2" a
            // destination bill key.
            using (var dr = DBUtils.ExecuteReader(_ctx, @"select T0.FBDTYPE, T1.FKEYTYPE, T1.FKEYFIELD, T0.FSOURCEBD, T0.FSTARTSTATUS from T_BAS_BILLEDIMAP T0 inner join T_BAS_BILLKEYFIELDEDIMAP T1 on T0.FID = T1.FID where T0.FFORMID = @FBase and T0.FCONNECTID = @FDBCONNECTION", list))
            {
                while (dr.Read())
                {
                    string fstatus = dr["FSTARTSTATUS"] as string;
                    // Rows whose mapping status is not "A" are skipped, and the form is noted in
                    // forbidMapHashs. If every row is skipped, sourceKeyField stays empty and the
                    // form is treated as unmapped below.
                    if (fstatus != "A")
                    {
                        forbidMapHashs.Add(formId);
                        continue;
                    }
                    string fKEYTYPE = dr["FKEYTYPE"].ToString();

                    string fKEYFIELD = dr["FKEYFIELD"].ToString();
                    if (fKEYTYPE == "0")
                        sourceKeyField = fKEYFIELD;
                    // The source table is taken from the first active row whose FSOURCEBD is not
                    // empty; later rows do not change it.
                    if (sourceTable == string.Empty)
                    {
                        string fBDTYPE = dr["FBDTYPE"].ToString();
                        sourceTable = dr["FSOURCEBD"].ToString();
                        sourceTableOriginal = sourceTable;
                        // Type "2" means FSOURCEBD holds custom SQL. BuildCustomSQL expands it,
                        // and any error text is kept as a warning rather than raised. The original
                        // text is then removed from the expansion, and that original text is kept
                        // in SourceAlias.
                        if (fBDTYPE == "2")
                        {
                            string sourceErrorMessage;
                            sourceTable = IntegrationInitHelper.BuildCustomSQL(_ctx, sourceTable, out sourceErrorMessage, true);

                            if (sourceErrorMessage != string.Empty)
                                warnings.Add(sourceErrorMessage);
                            sourceTable = sourceTable.Replace(sourceTableOriginal, "");
                        }
                    }
                    if (fKEYTYPE == "1")
                    {
                        baseDataFieldInfo.SourceBillList.Add(fKEYFIELD);
                    }
                    if (fKEYTYPE == "2")
                    {
                        baseDataFieldInfo.DestBillKeyList.Add(fKEYFIELD);
                    }
                }
            }
            // Without a source key column the mapping cannot join source rows to base data, so the
            // form is cached as empty.
            if (string.IsNullOrWhiteSpace(sourceKeyField))
            {
                emptyForms.Add(formId);
                return false;
            }

            // The entry is added to the cache before its fields are set. Because the cached object
            // is the same instance, later cache hits still see the values assigned below.
            _baseDataMapDic.Add(formId, baseDataFieldInfo);
            baseDataFieldInfo.SourceKeys = sourceKeyField;
            baseDataFieldInfo.SourceTable = sourceTable;
            baseDataFieldInfo.BaseDataTableTempName = IntegrationInitHelper.GetTempTableName(_ctx, "F");
            baseDataFieldInfo.SourceAlias = sourceTableOriginal;

            foreach (var sourceBillPK in sourceBillpks)
            {
                string refFieldKey;
                if (refBaseDataFieldKeys.TryGetValue(sourceBillPK, out refFieldKey))
                {
                    BaseDataFieldInfo refBaseDataFieldInfo = new BaseDataFieldInfo(_ctx);
                    refBaseDataFieldInfo.SourceField = sourceBillPK;
                    refBaseDataFieldInfo.CurBaseDataField = rBusinessInfo.GetField(refFieldKey) as BaseDataField;
                    if (refBaseDataFieldInfo.CurBaseDataField != null && refBaseDataFieldInfo.CurBaseDataField.LookUpObject != null)
                    {
                        string nextFormId = refBaseDataFieldInfo.CurBaseDataField.LookUpObject.FormId;
                        if (GetBaseDataDObj(nextFormId, refBaseDataFieldInfo, mustMap))
                        {
                            refBaseDataFieldInfo.HasMap = true;
                        }
                        else
                        {
                            refBaseDataFieldInfo.HasMap = false;
                        }

                        if (!refBaseDataFieldInfo.HasMap)
                        {
                            if (mustMap)
                            {
                                var lk = refBaseDataFieldInfo.CurBaseDataField.LookUpObject;
                                throw new KDBusinessException("####",
                                string.Format(ResManager.LoadKDString("{0}({1})未做映射！", "0022882000002560", SubSystemType.BOS), lk.Name
                                , lk.FormId
                                              ));
                            }
                        }
                        baseDataFieldInfo.RefBaseDataFieldList.Add(refBaseDataFieldInfo);
                    }
                }

            }
            return true;
        }
        /// <summary>
        /// Prepares one entity for import from its mapping object entityMap: its BillMapEntry rows,
        /// its SourceBill alias and its BDType. Every mapped destination field is routed to the
        /// TableInfo for its physical table. For each one the method builds the inner select
        /// expression, the outer select expression, and any WHERE predicate. Unmapped organisation
        /// and bill-status fields get constant values. Key fields that are base data are then
        /// registered with mustMap set, so a missing mapping throws.
        /// </summary>
        private void FillSourceTable(DynamicObject entityMap, EntryInfo entryInfo)
        {
            DynamicObjectCollection billMapEntrys = entityMap["BillMapEntry"] as DynamicObjectCollection;
            string sourceBill = entityMap["SourceBill"] as string;
            string bDType = entityMap["BDType"] as string;
            string sourceTable = sourceBill;
            // BDType "2" means SourceBill is custom SQL. The expanded query becomes SourceTable,
            // and the raw text stays as SourceAlias, used to qualify columns.
            if (bDType == "2")
            {
                string sourceErrorMessage;
                sourceTable = IntegrationInitHelper.BuildCustomSQL(_ctx, sourceBill, out sourceErrorMessage, true);
                if (sourceErrorMessage != string.Empty)
                    warnings.Add(sourceErrorMessage);
            }
            entryInfo.TargetTable = entryInfo.CurEntry.TableName;
            entryInfo.CurEntryInfo = entryInfo;
            entryInfo.SourceTable = sourceTable;
            entryInfo.SourceAlias = sourceBill;
            entryInfo.TempTable = IntegrationInitHelper.GetTempTableName(_ctx, "G");
            entryInfo.IDTempTable = IntegrationInitHelper.GetTempTableName(_ctx, "H");
            // The ID temp table is created in the database right away, not queued with the column
            // changes, so it exists for whatever runs next.
            DBUtils.Execute(_ctx, string.Format("create table {0} (FID int)", entryInfo.IDTempTable));
            entryInfo.CurTableType = TableType.MainTable;
            // These four dictionaries, plus dicDestKeySourceKeyField, hold only base-data mappings
            // that have a source column. They are keyed without case by source or destination key
            // and used below for the key-field pass. The first mapping row for a given source key
            // wins.
            Dictionary<string, BaseDataField> sourceCheckBdFieldDic = new Dictionary<string, BaseDataField>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, DynamicObject> sourceEntryMapCheckBdFieldDic = new Dictionary<string, DynamicObject>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, BaseDataField> destCheckBdFieldDic = new Dictionary<string, BaseDataField>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, DynamicObject> destEntryMapCheckBdFieldDic = new Dictionary<string, DynamicObject>(StringComparer.OrdinalIgnoreCase);

            Dictionary<string, TableInfo> tableInfoDic = new Dictionary<string, TableInfo>();
            TableInfo multiLangTextTableInfo = null;
            Dictionary<string, string> dicDestKeySourceKeyField = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            entryInfo.SourcePKFields = _ediMapServer.GetSourcePKFields(entryInfo.CurEntry.Key);
            entryInfo.SourceFKFields = _ediMapServer.GetSourceFKFields(entryInfo.CurEntry.Key);
            foreach (DynamicObject curFieldMap in billMapEntrys)
            {
                string destFieldKey = curFieldMap["DestFieldKey"] as string;
                if (!string.IsNullOrWhiteSpace(destFieldKey))
                {
                    entryInfo.TargetBillFields.Add(destFieldKey);
                }
                string destFieldFieldName = curFieldMap["DestFieldFieldName"] as string;
                var destField = _billBusinessInfo.GetField(destFieldKey);
                string sourceFieldKey = curFieldMap["SourceFieldKey"] as string;
                if (destField is BaseDataField && !string.IsNullOrWhiteSpace(sourceFieldKey))
                {
                    if (!sourceCheckBdFieldDic.ContainsKey(sourceFieldKey))
                    {
                        sourceCheckBdFieldDic.Add(sourceFieldKey, destField as BaseDataField);
                        sourceEntryMapCheckBdFieldDic.Add(sourceFieldKey, curFieldMap);

                        destCheckBdFieldDic.Add(destFieldKey, destField as BaseDataField);
                        destEntryMapCheckBdFieldDic.Add(destFieldKey, curFieldMap);
                        dicDestKeySourceKeyField.Add(destFieldKey, sourceFieldKey);
                    }
                }
                string checkRule = curFieldMap["CheckRule"] as string;
                // Default outer expression: read the column back from the inner query under its
                // destination name. For example, alias S and FNAME give "S.FNAME".
                string sourceField = sourceBill + "." + destFieldFieldName;
                string sourceFilter = curFieldMap["SourceFilter"] as string;
                string defValue = curFieldMap["Default"] as string;

                if (!string.IsNullOrWhiteSpace(destFieldFieldName))
                {
                    // Base-data and flex fields are not copied in the outer select, because their
                    // values are resolved through mappings. They yield null, or the default only
                    // where the inner value is null. For example, default 1 gives "(CASE WHEN
                    // S.FDEPT is null THEN 1 ELSE null End) as FDEPT".
                    if (destField is BaseDataField || destField is RelatedFlexGroupField)
                    {
                        if (string.IsNullOrWhiteSpace(defValue))
                        {
                            sourceField = string.Format(" null as {0}", destFieldFieldName);
                        }
                        else
                        {
                            sourceField = string.Format(@"(CASE WHEN {2}.{0} is null THEN {1} ELSE null End) as {0}", destFieldFieldName, defValue, sourceBill);
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(defValue))
                    {
                        // Plain fields with a default fall back to it. For example, default 'X'
                        // gives "ISNULL(S.FNAME, 'X') as FNAME".
                        sourceField = string.Format(@"ISNULL({2}.{0}, {1}) as {0}", destFieldFieldName, defValue, sourceBill);
                    }
                    TableInfo fieldTableInfo;
                    // All multi-language text fields share one lazily created TableInfo. Fields
                    // without a table suffix stay on the entry's main table. Each other physical
                    // table gets one TableInfo, found through tableInfoDic by table name.
                    if (destField is MultiLangTextField)
                    {
                        if (multiLangTextTableInfo == null)
                        {
                            multiLangTextTableInfo = new TableInfo();
                            FillTableInfo(multiLangTextTableInfo, destField);

                            entryInfo.TableInfoList.Add(multiLangTextTableInfo);
                            multiLangTextTableInfo.CurEntryInfo = entryInfo;
                        }
                        fieldTableInfo = multiLangTextTableInfo;
                    }
                    else if (destField == null || string.IsNullOrWhiteSpace(destField.Suffix))
                    {
                        fieldTableInfo = entryInfo;
                    }
                    else if (!tableInfoDic.TryGetValue(destField.TableName, out fieldTableInfo))
                    {
                        fieldTableInfo = new TableInfo();
                        FillTableInfo(fieldTableInfo, destField);

                        entryInfo.TableInfoList.Add(fieldTableInfo);
                        fieldTableInfo.CurEntryInfo = entryInfo;

                        tableInfoDic.Add(destField.TableName, fieldTableInfo);
                    }
                    fieldTableInfo.SourceFields.Add(sourceField);

                    string tempFieldMap;
                    string tempField;
                    // Inner expression for the field. It is null when there is neither a source
                    // column nor a check rule, and the rule on its own when there is no source
                    // column. When both are present, the rule is a format string whose {0}
                    // receives the qualified source column. For example, "UPPER({0})" with S.FCODE
                    // gives "UPPER(S.FCODE) as FNUMBER".
                    if (string.IsNullOrWhiteSpace(sourceFieldKey) && string.IsNullOrWhiteSpace(checkRule))
                    {
                        tempFieldMap = " null as " + destFieldFieldName;
                    }
                    else if (string.IsNullOrWhiteSpace(sourceFieldKey))
                    {
                        tempFieldMap = checkRule + " as " + destFieldFieldName;
                    }
                    else if (string.IsNullOrWhiteSpace(checkRule))
                    {
                        tempFieldMap = sourceBill + "." + sourceFieldKey + " as " + destFieldFieldName;
                    }
                    else
                    {
                        tempFieldMap = string.Format("{0} as {1}", string.Format(checkRule, sourceBill + "." + sourceFieldKey), destFieldFieldName);
                    }

                    // Same four cases as above, without the alias. The result is compared with the
                    // parent field's source field below.
                    if (string.IsNullOrWhiteSpace(sourceFieldKey) && string.IsNullOrWhiteSpace(checkRule))
                    {
                        tempField = " null ";
                    }
                    else if (string.IsNullOrWhiteSpace(sourceFieldKey))
                    {
                        tempField = checkRule;
                    }
                    else if (string.IsNullOrWhiteSpace(checkRule))
                    {
                        tempField = sourceBill + "." + sourceFieldKey;
                    }
                    else
                    {
                        tempField = string.Format("{0}", string.Format(checkRule, sourceBill + "." + sourceFieldKey));
                    }

                    fieldTableInfo.InnerSourceFields.Add(tempFieldMap);
                    entryInfo.DestAllFields.Add(destFieldFieldName);
                    fieldTableInfo.DestFields.Add(destFieldFieldName);
                    // Must run before the parent check below, because this call may set
                    // _parentField for the current row.
                    FillBaseDataFields(destField as BaseDataField, fieldTableInfo, curFieldMap, sourceFieldKey);
                    if (destField is RelatedFlexGroupField)
                    {
                        FillFlexValueFields(destField as RelatedFlexGroupField, fieldTableInfo, curFieldMap, sourceFieldKey);
                    }

                    // When a parent field is known and a message temp table is set, source rows
                    // are limited to keys listed there, matched on the first source key column.
                    if (_parentField != null && !string.IsNullOrWhiteSpace(_messageTempTable) && _parentField.SourceField == tempField)
                    {
                        fieldTableInfo.Wheres.Add(string.Format(" {2}.{0} in (select {3} from {1}) ", sourceFieldKey, _messageTempTable, sourceBill, entryInfo.SourcePKFields[0]));
                    }
                    else if (!string.IsNullOrWhiteSpace(sourceFieldKey) && !string.IsNullOrWhiteSpace(sourceFilter) && !sourceFilter.Trim().StartsWith("("))
                    {
                        fieldTableInfo.Wheres.Add(string.Format(" {2}.{0} {1} ", sourceFieldKey, sourceFilter, sourceBill));
                    }
                    else if (!string.IsNullOrWhiteSpace(sourceFilter))
                    {
                        fieldTableInfo.Wheres.Add(sourceFilter);
                    }
                }
            }


            // Entity fields that no mapping row filled are set to constants. Organisation fields
            // get the current _orgId. Bill-status fields get their quoted default, if they have
            // one. Fields on suffixed tables that got no TableInfo above are skipped.
            foreach (Field curEntryField in entryInfo.CurEntry.Fields)
            {
                TableInfo curTableInfo;
                if (curEntryField == null || string.IsNullOrWhiteSpace(curEntryField.Suffix))
                {
                    curTableInfo = entryInfo;
                }
                else if (!tableInfoDic.TryGetValue(curEntryField.TableName, out curTableInfo))
                {
                    continue;
                }
                if (!entryInfo.DestAllFields.Contains(curEntryField.FieldName) && !string.IsNullOrWhiteSpace(curEntryField.FieldName))
                {
                    if (curEntryField is OrgField)
                    {
                        entryInfo.DestAllFields.Add(curEntryField.FieldName);
                        curTableInfo.DestFields.Add(curEntryField.FieldName);
                        curTableInfo.SourceFields.Add(string.Format(" {0} as {1} ", _orgId, curEntryField.FieldName));
                        continue;
                    }
                    else if (curEntryField is BillStatusField)
                    {
                        if (curEntryField.DefValue != null && !string.IsNullOrWhiteSpace(curEntryField.DefValue.Value))
                        {
                            entryInfo.DestAllFields.Add(curEntryField.FieldName);
                            curTableInfo.DestFields.Add(curEntryField.FieldName);
                            curTableInfo.SourceFields.Add(string.Format(" '{0}' as {1} ", curEntryField.DefValue.Value, curEntryField.FieldName));
                            continue;
                        }
                    }
                }
            }
            entryInfo.SourceViewFields = _ediMapServer.SourceViewFields;

            // Target key fields that are mapped base data are registered with mustMap true in
            // DestBillPKBaseDataFields. Other key fields are kept as plain column names. Keys
            // whose base data is handled here are remembered, so the source loop does not register
            // them again.
            HashSet<string> destPKBaseDataKeys = new HashSet<string>();
            foreach (string destPKField in _ediMapServer.TargetBillPKFields)
            {
                BaseDataField destBaseDataField;
                if (!destCheckBdFieldDic.TryGetValue(destPKField, out destBaseDataField))
                {
                    entryInfo.TargetBillPKFields.Add(destPKField);
                    continue;
                }
                destPKBaseDataKeys.Add(destBaseDataField.Key);
                string sourceField = dicDestKeySourceKeyField[destPKField];
                FillBaseDataFields(destBaseDataField, entryInfo, destEntryMapCheckBdFieldDic[destPKField], sourceField, entryInfo.DestBillPKBaseDataFields, true);
            }
            foreach (string sourceBillPKField in _ediMapServer.SourceBillPKFields)
            {
                BaseDataField srcBaseDataField;
                if (!sourceCheckBdFieldDic.TryGetValue(sourceBillPKField, out srcBaseDataField))
                {
                    entryInfo.SourceBillPKFields.Add(sourceBillPKField);
                    continue;
                }
                DynamicObject curFieldMap = sourceEntryMapCheckBdFieldDic[sourceBillPKField];
                // A source key whose base-data field is already a target key was registered in the
                // loop above.
                if (destPKBaseDataKeys.Contains(srcBaseDataField.Key))
                {
                    continue;
                }

                FillBaseDataFields(srcBaseDataField, entryInfo, curFieldMap, sourceBillPKField, entryInfo.SourceBillPKBaseDataFields, true);
            }
        }

        /// <summary>
        /// Adds hidden helper columns to the root entity before its source rows are copied. Each
        /// name is random and checked against DestAllFields, and is added to that set at once so
        /// the next one cannot collide. The MapID column starts at 0 for every row. Each source key
        /// and view column is copied by the inner select under its random name and read back by the
        /// outer select.
        /// </summary>
        private void FillSourceDatasToTempTBs()
        {
            string randomName = IntegrationInitHelper.GetRandomString(_rootEntryInfo.DestAllFields);
            _rootEntryInfo.DestAllFields.Add(randomName);
            _rootEntryInfo.NeededAddColumns.Add(string.Format(" ALTER TABLE {0} ADD {1} int NOT NULL DEFAULT 0;", _rootEntryInfo.TempTable, randomName));
            _rootEntryInfo.MapID = randomName;
            Logger.Info("集成平台", "随机字段：记录映射内码的字段：" + randomName, true);
            foreach (string sourceKeyField in _rootEntryInfo.SourceBillPKFields)
            {
                if (string.IsNullOrWhiteSpace(sourceKeyField))
                {
                    continue;
                }
                randomName = IntegrationInitHelper.GetRandomString(_rootEntryInfo.DestAllFields);
                Logger.Info("集成平台", "随机字段：源唯一标识：" + string.Format(" {2}.{0} as {1} ", sourceKeyField, randomName, _rootEntryInfo.SourceAlias), true);
                _rootEntryInfo.DestAllFields.Add(randomName);
                // SourceTempPKFieldMap and SourceViewTempFieldDic map each real source column to
                // its random temp column, so the temp column can be found later by the real name.
                _rootEntryInfo.SourceTempPKFieldMap.Add(sourceKeyField, randomName);
                _rootEntryInfo.InnerSourceFields.Add(string.Format(" {2}.{0} as {1} ", sourceKeyField, randomName, _rootEntryInfo.SourceAlias));
                _rootEntryInfo.SourceFields.Add(string.Format(" {1}.{0} ", randomName, _rootEntryInfo.SourceAlias));
                _rootEntryInfo.NeededAddSourceColumns.Add(string.Format(" {2}.{0} as {1} ", sourceKeyField, randomName, _rootEntryInfo.SourceAlias));
            }
            foreach (string sourceField in _rootEntryInfo.SourceViewFields)
            {
                if (string.IsNullOrWhiteSpace(sourceField))
                {
                    continue;
                }
                randomName = IntegrationInitHelper.GetRandomString(_rootEntryInfo.DestAllFields);
                Logger.Info("集成平台", "随机字段：源查看字段：" + string.Format(" {2}.{0} as {1} ", sourceField, randomName, _rootEntryInfo.SourceAlias), true);
                _rootEntryInfo.DestAllFields.Add(randomName);
                _rootEntryInfo.SourceViewTempFieldDic.Add(sourceField, randomName);
                _rootEntryInfo.InnerSourceFields.Add(string.Format(" {2}.{0} as {1} ", sourceField, randomName, _rootEntryInfo.SourceAlias));
                _rootEntryInfo.SourceFields.Add(string.Format(" {1}.{0} ", randomName, _rootEntryInfo.SourceAlias));
                _rootEntryInfo.NeededAddSourceColumns.Add(string.Format(" {2}.{0} as {1} ", sourceField, randomName, _rootEntryInfo.SourceAlias));
            }

            // Key base-data columns are added last, after the plain key and view columns, and
            // before the copy runs, so the copy's column lists include them.
            foreach (BaseDataFieldInfo bdInfo in _rootEntryInfo.SourceBillPKBaseDataFields)
            {
                AdjustOutputAccordBDInfo(bdInfo, null);
            }
            foreach (BaseDataFieldInfo bdInfo in _rootEntryInfo.DestBillPKBaseDataFields)
            {
                AdjustDestOutputAccordBDInfo(bdInfo, null);
            }

            FillSourceDatasToTempTB(_rootEntryInfo, null, null);
        }

        /// <summary>
        /// Walks a base-data mapping tree depth first. Each node is adjusted, with its parent
        /// passed in, before its referenced children.
        /// </summary>
        private void GetChildBDInfos(BaseDataFieldInfo bdInfo, BaseDataFieldInfo parentDBInfo)
        {
            AdjustOutputAccordBDInfo(bdInfo, parentDBInfo);
            foreach (BaseDataFieldInfo baseDataInfo in bdInfo.RefBaseDataFieldList)
            {
                GetChildBDInfos(baseDataInfo, bdInfo);
            }
        }

        /// <summary>
        /// Adds a hidden column that will hold the target's existing key value for one base-data
        /// key field. The field name maps to the random column in KeyFieldMaps. The outer select
        /// seeds it with a placeholder whose type matches the lookup key: ' ' for GUID keys, 0
        /// otherwise. NeededAddDestColumns records the matching target-table expression.
        /// </summary>
        private void AdjustDestOutputAccordBDInfo(BaseDataFieldInfo bdInfo, BaseDataFieldInfo parentbdInfo)
        {
            // An actual lookup object set on the info takes precedence over the field's declared
            // one, so the key type and log text follow the actual form.
            LookUpObject lookupObj = bdInfo.ActualLookUpObject == null ?
                      bdInfo.CurBaseDataField.LookUpObject : bdInfo.ActualLookUpObject;

            string sourceField = bdInfo.CurBaseDataField.FieldName;

            string randomName = IntegrationInitHelper.GetRandomString(_rootEntryInfo.DestAllFields);
            _rootEntryInfo.DestAllFields.Add(randomName);

            bdInfo.KeyFieldMaps.Add(sourceField, randomName);
            if (lookupObj.PkFieldType == EnumPkFieldType.Uniqueidentifier)
            {
                _rootEntryInfo.SourceFields.Add(string.Format(" ' ' as {0} ", randomName));
            }
            else
            {
                _rootEntryInfo.SourceFields.Add(string.Format(" 0 as {0} ", randomName));
            }
            Logger.Info("集成平台", "随机字段：基础资料（" + bdInfo.CurBaseDataField.FieldName + "," + lookupObj.Name + "," + lookupObj.FormId + "）目标PKValue：" + string.Format(" {0}.{1} as {2} ", _rootEntryInfo.TargetTable, sourceField, randomName), true);
            _rootEntryInfo.NeededAddDestColumns.Add(string.Format(" {0}.{1} as {2} ", _rootEntryInfo.TargetTable, sourceField, randomName));
        }
    }
}
