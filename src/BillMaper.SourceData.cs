/*
 * Part of BillMaper that builds the SQL pieces for copying source bill data into temporary tables,
 * and then fills those tables. AdjustOutputAccordBDInfo walks a base-data field and its referenced
 * fields recursively, and gives every selected column a random alias. It appends join clauses,
 * select columns and ALTER TABLE statements to shared lists on _rootEntryInfo and on this class.
 * GetMapTable loads the mapping table and its two field dictionaries. FillSourceDatasToTempTB goes
 * through the entry tree depth first: a parent's primary keys get their aliases before its
 * children resolve foreign keys against them.
 */
using Kingdee.BOS.App.IntegrationService.IntegrationInitServer;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.FormBusiness;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.MultiLanguage;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Proxy;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.Report.PlugIn.Args;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.WebApi.Client;
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.App.IntegrationService
{
    /// <summary>
    /// 单据转换适配器
    /// </summary>
    internal partial class BillMaper : ISync
    {
        /// <summary>
        /// 调整转换输出
        /// </summary>
        /// <param name="bdInfo"></param>
        /// <param name="parentbdInfo"></param>
        private void AdjustOutputAccordBDInfo(BaseDataFieldInfo bdInfo, BaseDataFieldInfo parentbdInfo)
        {
            // Links the base-data source table, aliased by BaseDataTableTempName, to its parent
            // row. At the top level the parent is the root source alias and the field's own
            // column. For example, table T_BD, key FID, alias s, field FMATERIALID and temp name
            // bd1 give " left join T_BD bd1 on bd1.FID = s.FMATERIALID ". For a nested field, the
            // parent's temp alias and SourceField are used.
            string join = string.Format
                (
                " left join {0} {4} on {4}.{1} = {2}.{3} ",
                bdInfo.SourceTable,
                bdInfo.SourceKeys,
                parentbdInfo == null ? _rootEntryInfo.SourceAlias : parentbdInfo.BaseDataTableTempName,
                parentbdInfo == null ? bdInfo.CurBaseDataField.FieldName : bdInfo.SourceField,
                bdInfo.BaseDataTableTempName
                );
            innerJoins.Add(join);
            // ActualLookUpObject overrides the field's declared lookup object when set. The chosen
            // object supplies the destination table, PK column and PK type used below.
            LookUpObject lookupObj = bdInfo.ActualLookUpObject == null ? bdInfo.CurBaseDataField.LookUpObject : bdInfo.ActualLookUpObject;
            // Only mapped fields get destination joins and key columns. The PK alias at the end of
            // the method is added either way.
            if (bdInfo.HasMap)
            {
                // Joins the lookup table to the target table through the field's column, under the
                // same temp alias used on the source side.
                innerDestJoins.Add(string.Format(" inner join {0} {4} on {4}.{1} = {2}.{3} ",
                    lookupObj.TableName,
                    lookupObj.PkFieldName,
                    _rootEntryInfo.TargetTable,
                    bdInfo.CurBaseDataField.FieldName,
                    bdInfo.BaseDataTableTempName));

                // Set when any destination key is a multi-language text field. The join to the _L
                // language table is then added once, after the loop.
                bool hasMultiLanguageLocal = false;
                foreach (var key in bdInfo.SourceBillList)
                {
                    // Each random alias is added to DestAllFields right after it is made, so the
                    // set passed to later GetRandomString calls includes it.
                    var sqlFieldName = IntegrationInitHelper.GetRandomString(_rootEntryInfo.DestAllFields);
                    Log.Logger.Info("集成平台", $"随机字段：基础资料（{bdInfo.CurBaseDataField.FieldName},{lookupObj.Name},{lookupObj.FormId}）的源唯一标识：{string.Format(" {0}.{1} as {2} ", bdInfo.BaseDataTableTempName, key, sqlFieldName)}", true);
                    _rootEntryInfo.DestAllFields.Add(sqlFieldName);
                    bdInfo.SourceKeyFieldMaps.Add(key, sqlFieldName);

                    // The same aliased column goes both into the select list and into the columns
                    // to be added from the source side.
                    _rootEntryInfo.SourceFields.Add(string.Format(" {0}.{1} as {2} ", bdInfo.BaseDataTableTempName, key, sqlFieldName));
                    _rootEntryInfo.NeededAddSourceColumns.Add(string.Format(" {0}.{1} as {2} ", bdInfo.BaseDataTableTempName, key, sqlFieldName));
                }

                // The schema join is needed only when source key columns were selected from the
                // base-data alias.
                if (bdInfo.SourceBillList.Count > 0)
                {
                    string selectJoin = string.Format
                        (
                        " left join {0} {4} on {4}.{1} = {2}.{3} ",
                        bdInfo.SourceTable,
                        bdInfo.SourceKeys,
                        parentbdInfo == null ? _rootEntryInfo.SourceAlias : parentbdInfo.BaseDataTableTempName,
                        bdInfo.SourceField,
                        bdInfo.BaseDataTableTempName
                        );
                    _schemaInnerJoins.Add(selectJoin);
                }

                // Destination key columns are read from the lookup table, or from its _L language
                // table when the field is MultiLangTextField.
                foreach (var key in bdInfo.DestBillKeyList)
                {
                    var destField = bdInfo.CurBusinessInfo.GetField(key);

                    if (destField is MultiLangTextField)
                    {
                        hasMultiLanguageLocal = true;
                    }

                    var sqlFieldName = IntegrationInitHelper.GetRandomString(_rootEntryInfo.DestAllFields);
                    bdInfo.KeyFieldMaps.Add(key, sqlFieldName);
                    _rootEntryInfo.DestAllFields.Add(sqlFieldName);
                    Log.Logger.Info("集成平台", $"随机字段：基础资料（{bdInfo.CurBaseDataField.FieldName},{lookupObj.Name},{lookupObj.FormId}）的目标唯一标识：{string.Format(" {0}.{1} as {2} ", destField is MultiLangTextField ? bdInfo.BaseDataTableTempName + "_L" : bdInfo.BaseDataTableTempName, destField.FieldName, sqlFieldName)}", true);
                    // The alias prefix is chosen per key here, while the language join itself is
                    // added only after the loop.
                    _rootEntryInfo.NeededAddDestColumns.Add(string.Format(" {0}.{1} as {2} ", destField is MultiLangTextField ? bdInfo.BaseDataTableTempName + "_L" : bdInfo.BaseDataTableTempName, destField.FieldName, sqlFieldName));
                    // Each destination key column in the temp table is widened to a nullable
                    // varchar(255).
                    _rootEntryInfo.NeededAddColumns.Add(string.Format(" ALTER TABLE {0} alter column {1} varchar(255) null ", _rootEntryInfo.TempTable, sqlFieldName));
                }
                
                // Referenced base-data fields recurse with this field as parent, so their joins
                // chain off this field's temp alias. Their fragments are appended before this
                // field's language join.
                foreach (BaseDataFieldInfo refFieldInfo in bdInfo.RefBaseDataFieldList)
                {
                    AdjustOutputAccordBDInfo(refFieldInfo, bdInfo);
                }
                if (hasMultiLanguageLocal)
                {
                    // Joins the language table on the lookup PK, under the alias temp name plus _L
                    // that the key columns above refer to.
                    innerDestJoins.Add(string.Format(" left join {0}_L as {2}_L on {2}.{1} = {2}_L.{1} ", lookupObj.TableName, lookupObj.PkFieldName, bdInfo.BaseDataTableTempName));
                }
            }

            var fieldName = bdInfo.CurBaseDataField.FieldName;
            // The field's own key value gets a random alias, stored in KeyFieldMaps under the
            // field name. This happens whether or not the field is mapped.
            var sqlPkFieldName = IntegrationInitHelper.GetRandomString(_rootEntryInfo.DestAllFields);
            _rootEntryInfo.DestAllFields.Add(sqlPkFieldName);
            bdInfo.KeyFieldMaps.Add(fieldName, sqlPkFieldName);
            Log.Logger.Info("集成平台", $"随机字段：基础资料（{bdInfo.CurBaseDataField.FieldName},{lookupObj.Name},{lookupObj.FormId}）的源唯一标识：{string.Format(" {0}.{1} as {2} ", parentbdInfo == null ? _rootEntryInfo.SourceAlias : parentbdInfo.BaseDataTableTempName, parentbdInfo == null ? fieldName : bdInfo.SourceField, sqlPkFieldName)}", true);
            _rootEntryInfo.SourceFields.Add(string.Format(" {0}.{1} as {2} ", parentbdInfo == null ? _rootEntryInfo.SourceAlias : parentbdInfo.BaseDataTableTempName, parentbdInfo == null ? fieldName : bdInfo.SourceField, sqlPkFieldName));

            // With a SourceField, the key comes from the source side. Without one, it is read from
            // the target table and its temp column is retyped.
            if (!string.IsNullOrWhiteSpace(bdInfo.SourceField))
            {
                if (parentbdInfo != null)
                {
                    // A nested field also needs its parent's source table joined in the schema
                    // query, under the parent's temp alias.
                    _schemaInnerJoins.Add(string.Format(" inner join {0} {1} on {1}.{2} = {3} ", parentbdInfo.SourceTable, parentbdInfo.BaseDataTableTempName, parentbdInfo.SourceKeys, parentbdInfo.SourceField));
                }
                _rootEntryInfo.NeededAddSourceColumns.Add(string.Format("{2}.{0} as {1}", bdInfo.SourceField, sqlPkFieldName, parentbdInfo == null ? _rootEntryInfo.SourceAlias : parentbdInfo.BaseDataTableTempName));
            }
            else
            {
                _rootEntryInfo.NeededAddDestColumns.Add(string.Format(" {0}.{1} as {2} ", _rootEntryInfo.TargetTable, fieldName, sqlPkFieldName));
                // The column type follows the lookup PK type: varchar(36) for text keys, int for
                // anything else.
                _rootEntryInfo.NeededAddColumns.Add(string.Format(" ALTER TABLE {0} alter column {1} {2} null ", _rootEntryInfo.TempTable, sqlPkFieldName, lookupObj.PkFieldType == EnumPkFieldType.Text ? " varchar(36) " : " int "));
            }

        }

        /// <summary>
        /// Builds the mapping-table request from the target bill's PK fields plus the keys of its
        /// base-data PK fields. Base-data source fields are passed as an empty list.
        /// </summary>
        private void GetMapTable()
        {
            List<string> baseDataSourceFields = new List<string>();

            List<string> destFields = new List<string>();

            destFields.AddRange(_rootEntryInfo.TargetBillPKFields);
            foreach (var item in _rootEntryInfo.DestBillPKBaseDataFields)
            {
                destFields.Add(item.CurBaseDataField.Key);
            }

            EDIMapTableInfo command = new EDIMapTableInfo
            {
                BDBusiness = _billBusinessInfo,
                Formid = _billBusinessInfo.GetForm().Id,
                ConnectId = _connectId,
                IsOnlyGetInfos = false,
                DBIntergationDBServer = _dbIntergationDBServer,
                SourceTable = _rootEntryInfo.SourceTable,
                TableAlias = _rootEntryInfo.SourceAlias,
                SourceFields = _rootEntryInfo.SourceBillPKFields,
                BaseDataSourceFields = baseDataSourceFields,
                DestFields = destFields
            };

            // The map table comes through IntegrationInitHelper's cache, keyed by the request
            // built above.
            _mapTable = IntegrationInitHelper.GetEDITableFromCache(_ctx, command);

            // The same map table is read twice: the call with "1" fills _sourceFieldDic, and the
            // call with "2" fills _destFieldDic.
            _sourceFieldDic = IntegrationInitHelper.GetFieldMap(_ctx, _mapTable, "1");
            _destFieldDic = IntegrationInitHelper.GetFieldMap(_ctx, _mapTable, "2");
        }

        /// <summary>
        /// 填充源单数据到临时表
        /// </summary>
        /// <param name="entryInfo"></param>
        /// <param name="parentEntryInfo"></param>
        /// <param name="parentSourcePKDic"></param>
        private void FillSourceDatasToTempTB(EntryInfo entryInfo, EntryInfo parentEntryInfo = null, Dictionary<string, string> parentSourcePKDic = null)
        {
            #region 查询数据获取数据集

            // The current entry is filled first. Its returned map from source PK names to aliases
            // is what each child needs to resolve its foreign keys.
            Dictionary<string, string> sourcePKDic = FillSourceDataToTempTB(entryInfo, parentEntryInfo, parentSourcePKDic);

            // Recurses depth first, so every level of nested entries is filled after its parent.
            foreach (var childEntryInfo in entryInfo.EntityInfos)
            {
                FillSourceDatasToTempTB(childEntryInfo, entryInfo, sourcePKDic);
            }

            #endregion
        }

        /// <summary>
        /// 填充源数据到临时表
        /// </summary>
        /// <param name="entryInfo"></param>
        /// <param name="parentEntryInfo"></param>
        /// <param name="parentSourcePKDic"></param>
        /// <returns></returns>
        private Dictionary<string, string> FillSourceDataToTempTB(EntryInfo entryInfo, EntryInfo parentEntryInfo, Dictionary<string, string> parentSourcePKDic)
        {
            // Case-insensitive, so a child's foreign-key target such as "fid" still finds the
            // parent's "FID".
            Dictionary<string, string> sourcePkDic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            List<string> keys = new List<string>();

            #region 获取主键随机名称

            // Each source PK column gets one alias, and the same select fragments are copied to
            // the entry and to every table in TableInfoList.
            foreach (var key in entryInfo.SourcePKFields)
            {
                var sqlFieldName = IntegrationInitHelper.GetRandomString(entryInfo.DestAllFields);
                entryInfo.DestAllFields.Add(sqlFieldName);
                // Keeps the reverse mapping, from alias back to the real column, for later use.
                entryInfo.SourcePkFieldTempDic.Add(sqlFieldName, key);
                keys.Add(sqlFieldName);
                sourcePkDic.Add(key, sqlFieldName);
                Log.Logger.Info("集成平台", $"随机字段：单据实体（{(string)entryInfo.CurEntry.Name},{entryInfo.CurEntry.Key}）的源主键：{string.Format(" {2}.{0} as {1} ", key, sqlFieldName, entryInfo.SourceAlias)}", true);
                entryInfo.InnerSourceFields.Add(string.Format(" {2}.{0} as {1} ", key, sqlFieldName, entryInfo.SourceAlias));
                entryInfo.SourceFields.Add(string.Format(" {1}.{0} ", sqlFieldName, entryInfo.SourceAlias));
                entryInfo.NeededAddSourceColumns.Add(string.Format(" {2}.{0} as {1} ", key, sqlFieldName, entryInfo.SourceAlias));

                foreach (var tableInfo in entryInfo.TableInfoList)
                {
                    tableInfo.InnerSourceFields.Add(string.Format(" {2}.{0} as {1} ", key, sqlFieldName, entryInfo.SourceAlias));
                    tableInfo.SourceFields.Add(string.Format(" {1}.{0} ", sqlFieldName, entryInfo.SourceAlias));
                    tableInfo.NeededAddSourceColumns.Add(string.Format(" {2}.{0} as {1} ", key, sqlFieldName, entryInfo.SourceAlias));
                }
            }

            // SourcePKFields is replaced by the alias names. For example, ["FID"] with alias AbC12
            // becomes ["AbC12"], and a second run on the same entry would alias the aliases.
            entryInfo.SourcePKFields = keys;

            #endregion

            #region 处理外键
            // Foreign keys are handled only for child entries. The root has no parent and no
            // parentSourcePKDic.
            if (parentEntryInfo != null)
            {
                Dictionary<string, string> sourceFKDic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                #region 获取外键随机名称
                foreach (var key in entryInfo.SourceFKFields.Keys)
                {
                    var sqlFieldName = IntegrationInitHelper.GetRandomString(entryInfo.DestAllFields);
                    Log.Logger.Info("集成平台", $"随机字段：单据实体（{(string)entryInfo.CurEntry.Name},{entryInfo.CurEntry.Key}）的源外键：{string.Format(" {2}.{0} as {1} ", key, sqlFieldName, entryInfo.SourceAlias)}", true);
                    string parentPKField = entryInfo.SourceFKFields[key];
                    // The indexer throws KeyNotFoundException if the parent PK named by the
                    // foreign key was not aliased when the parent was filled.
                    string sqlPkFieldName = parentSourcePKDic[parentPKField];

                    // Stores child alias to parent alias. With FK FParentID pointing at FID and
                    // parent alias AbC12, a new alias XyZ9 gives {XyZ9: AbC12}.
                    sourceFKDic.Add(sqlFieldName, sqlPkFieldName);

                    entryInfo.DestAllFields.Add(sqlFieldName);

                    entryInfo.InnerSourceFields.Add(string.Format(" {2}.{0} as {1} ", key, sqlFieldName, entryInfo.SourceAlias));

                    entryInfo.SourceFields.Add(string.Format(" {1}.{0} ", sqlFieldName, entryInfo.SourceAlias));
                    entryInfo.NeededAddSourceColumns.Add(string.Format(" {2}.{0} as {1} ", key, sqlFieldName, entryInfo.SourceAlias));

                    foreach (var tableInfo in entryInfo.TableInfoList)
                    {
                        tableInfo.InnerSourceFields.Add(string.Format(" {2}.{0} as {1} ", key, sqlFieldName, entryInfo.SourceAlias));
                        tableInfo.SourceFields.Add(string.Format(" {1}.{0} ", sqlFieldName, entryInfo.SourceAlias));
                        tableInfo.NeededAddSourceColumns.Add(string.Format(" {2}.{0} as {1} ", key, sqlFieldName, entryInfo.SourceAlias));
                    }

                }

                // SourceFKFields now holds alias-to-alias pairs in place of real column names, so
                // FillTempTB can join child rows to parent rows in the temp tables.
                entryInfo.SourceFKFields = sourceFKDic;
                #endregion
            }
            #endregion

            #region 插入数据
            // Inserts rows only after all PK and FK aliases are in the field lists. The entry
            // itself is filled first, then each extra table.
            FillTempTB(entryInfo, parentEntryInfo, entryInfo);

            foreach (var tableInfo in entryInfo.TableInfoList)
            {
                FillTempTB(entryInfo, parentEntryInfo, tableInfo);
            }
            #endregion

            // Returns original PK names mapped to aliases, for the child entries' foreign-key
            // lookup.
            return sourcePkDic;

        }
    }
}
