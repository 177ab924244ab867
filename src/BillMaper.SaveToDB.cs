/*
 * Moves data from an external integration database into bills of a target form and records how
 * each run went. SaveBillDataToDB runs the configured source SQL and turns the result tables into
 * bill objects through DynamicObjectHelper. It saves them in one batch, relabels the results with
 * bill values, and writes an execution-status record with one entry per validation error.
 * RepairDatas instead reloads existing bills one at a time in an edit-mode bill view, maps a
 * source row onto each, saves it, and flags the saved rows in the EDI table. GetEntityRelationShip
 * arranges the source tables into the head, entry and sub-entry tree that this repair path maps
 * from.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.IntegrationService.IntegrationInitServer;
using Kingdee.BOS.BusinessEntity.Integration;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingdee.BOS.App.IntegrationService
{
    internal partial class BillMaper : ISync
    {
        /// <summary>
        /// Returns the columns of a database table as a map from upper-case name to the name as
        /// stored. Results are cached per table name in _tableDic. Only SQL Server and the three
        /// Oracle database types are queried.
        /// </summary>
        private Dictionary<string, string> GetDBTableColumn(string table)
        {
            Dictionary<string, string> ret;
            if (_tableDic.TryGetValue(table, out ret))
            {
                return ret;
            }
            ret = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string sqltxt;
            if (_ctx.DatabaseType == DatabaseType.MS_SQL_Server)
            {
                sqltxt = "/*dialect*/ select COLUMN_NAME from [INFORMATION_SCHEMA].[COLUMNS] where TABLE_NAME = @TABLE_NAME";
            }
            else if ((_ctx.DatabaseType == DatabaseType.Oracle) || (_ctx.DatabaseType == DatabaseType.Oracle11) || (_ctx.DatabaseType == DatabaseType.Oracle18))
            {
                sqltxt = "/*dialect*/ select COLUMN_NAME from USER_TAB_COLUMNS where TABLE_NAME = @TABLE_NAME";
            }
            else
            {
                // Any other database type gets an empty map that is not cached, so callers match
                // no columns and the query is never run.
                return ret;
            }
            using (IDataReader reader = DBUtils.ExecuteReader(_ctx, sqltxt, new SqlParam("@TABLE_NAME", KDDbType.AnsiString, table)))
            {
                while (reader.Read())
                {
                    // The key is upper-cased and the map ignores case, so callers can look up any
                    // casing and still get back the real spelling as the value.
                    ret.Add(reader[0].ToString().ToUpper(), reader[0].ToString());
                }
            }
            // A table with no matching columns is cached as an empty map, so it is not queried
            // again.
            _tableDic.Add(table, ret);
            return ret;
        }
        /// <summary>
        /// 根据表实体的关系与数据，获得字段列表
        /// </summary>
        private void GetFields(EntityRefInfo entityRefInfo, out HashSet<string> fieldList, string table)
        {
            // Keeps only the data-table columns that exist in the database table, in their stored
            // spelling. For example, a column "fname" matches the database column "FName", and
            // "FName" is added to the set.
            Dictionary<string, string> dbFields = GetDBTableColumn(table);
            fieldList = new HashSet<string>();
            DataTable items = entityRefInfo.CurEntityDT;
            foreach (DataColumn dc in items.Columns)
            {
                string fieldName = dc.ColumnName.ToUpper();
                // Both sides are upper-cased, so the FSrcPKId_ prefix is skipped whatever its
                // casing.
                if (fieldName.StartsWith("FSrcPKId_".ToUpper()))
                {
                    continue;
                }
                if (dbFields.TryGetValue(fieldName, out string realFieldName))
                {
                    fieldList.Add(realFieldName);
                }
            }
        }
        /// <summary>
        /// 生成同步结果
        /// </summary>
        private IOperationResult GetResult(bool isSuccess, BusinessInfo businessinfo, string message = "")
        {
            // Always returns exactly one OperateResult entry, named after the form, and an empty
            // message is replaced by the localized default. A failure entry has SuccessStatus
            // false and type Normal; a success entry is typed Info and leaves SuccessStatus unset.
            IOperationResult opResult = new OperationResult();
            if (!isSuccess)
            {
                if (message == "")
                {
                    message = ResManager.LoadKDString("同步失败", "0022882030028708", SubSystemType.BOS);
                }
                opResult.IsSuccess = false;
                opResult.OperateResult.Add(new OperateResult()
                {
                    Message = message,
                    Name = businessinfo.GetForm().Name,
                    SuccessStatus = false,
                    MessageType = MessageType.Normal
                });
            }
            else
            {
                if (message == "")
                {
                    message = ResManager.LoadKDString("同步成功", "0022882030028385", SubSystemType.BOS);
                }
                opResult.IsSuccess = true;
                opResult.OperateResult.Add(new OperateResult()
                {
                    Message = message,
                    Name = businessinfo.GetForm().Name,
                    MessageType = MessageType.Info
                });
            }
            return opResult;
        }
        private EntityRefInfo GetEntityRelationShip(BillMaperInitArgs billMaperInitArgs, IGetDataAssistant getDataAssistant)
        {
            // The assistant must have the context before GetDatas runs.
            getDataAssistant.CTX = _ctx;
            FormMetadata fm;
            // Uses BillFormMetadata when it is set; otherwise loads the form by BaseDataId without
            // storing it.
            if (BillFormMetadata == null)
            {
                var metaDataService = ServiceHelper.GetService<IMetaDataService>();
                fm = metaDataService.Load(_ctx, billMaperInitArgs.BaseDataId) as FormMetadata;
            }
            else
            {
                fm = BillFormMetadata;
            }
            BusinessInfo bi = fm.BusinessInfo;
            bi.GetForm();
            // The tables must line up by index with EntityDic, because EntityDic[i] decides which
            // entity table i belongs to.
            List<DataTable> dts = getDataAssistant.GetDatas(bi, _dbIntergationDBServer, billMaperInitArgs);
            int entityCount = dts.Count;
            EntityRefInfo retInfo = new EntityRefInfo();
            List<EntityRefInfo> baseEntityRelationShips = new List<EntityRefInfo>();
            Dictionary<string, List<EntityRefInfo>> subEntityRelationShips = new Dictionary<string, List<EntityRefInfo>>();

            for (int i = 0; i < entityCount; i++)
            {
                string targetEntityCode = billMaperInitArgs.EntityDic[i];
                Entity curEntity = bi.GetEntity(targetEntityCode);
                if (curEntity is HeadEntity)
                {
                    // The head becomes the root. Its EntityRefInfos is the same list object as
                    // baseEntityRelationShips, so entities added to that list later in the loop
                    // still appear under it.
                    retInfo.CurEntity = curEntity;
                    retInfo.CurEntityDT = dts[i];
                    retInfo.EntityFieldCache = GetFieldDic(curEntity);
                    retInfo.EntityRefInfos = baseEntityRelationShips;
                }
                else if (curEntity is SubEntryEntity)
                {
                    // Sub-entries are grouped by parent key and attached only after the loop,
                    // because their parent may come later in the table order.
                    SubEntryEntity subEntryEntity = curEntity as SubEntryEntity;
                    string parentEntityKey = subEntryEntity.ParentEntity.Key;
                    if (!subEntityRelationShips.TryGetValue(parentEntityKey, out List<EntityRefInfo> lstRefInfo))
                    {
                        lstRefInfo = new List<EntityRefInfo>();
                        subEntityRelationShips.Add(parentEntityKey, lstRefInfo);
                    }
                    EntityRefInfo entityRefInfo = new EntityRefInfo()
                    {
                        CurEntity = subEntryEntity,
                        CurEntityDT = dts[i],
                        EntityFieldCache = GetFieldDic(curEntity)
                    };
                    lstRefInfo.Add(entityRefInfo);
                }
                else
                {
                    // Every other entity, such as an entry or a sub-head, sits directly under the
                    // head.
                    EntityRefInfo entityRefInfo = new EntityRefInfo()
                    {
                        CurEntity = curEntity,
                        CurEntityDT = dts[i],
                        EntityFieldCache = GetFieldDic(curEntity)
                    };
                    baseEntityRelationShips.Add(entityRefInfo);
                }
            }
            foreach (EntityRefInfo entityRefInfo in baseEntityRelationShips)
            {
                string key = entityRefInfo.CurEntity.Key;
                // A sub-entry group whose parent key matches no base entity is left out of the
                // tree.
                if (subEntityRelationShips.TryGetValue(key, out List<EntityRefInfo> lstRef))
                {
                    entityRefInfo.EntityRefInfos = lstRef;
                }
            }
            // If no table belonged to a head entity, CurEntity stays null; RepairDatas checks for
            // this.
            return retInfo;

        }
        private Dictionary<string, string> GetFieldDic(Entity curEntity)
        {
            // Maps each upper-case database field name to the field key, ignoring case. Fields
            // that lack a key or a field name are skipped.
            Dictionary<string, string> ret = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Field fd in curEntity.Fields)
            {
                if (string.IsNullOrWhiteSpace(fd.Key))
                {
                    continue;
                }
                if (string.IsNullOrWhiteSpace(fd.FieldName))
                {
                    continue;
                }
                ret.Add(fd.FieldName.ToUpper(), fd.Key);
            }
            return ret;
        }
        public List<string> GetAllSourceColumns(string sql)
        {
            List<string> ret = new List<string>();
            // Only the schema of the result is read: the column names are returned in order and no
            // rows are consumed.
            using (IDataReader dr = _dbIntergationDBServer.ExecuteReader(CommandType.Text, sql, null))
            {
                int fieldCount = dr.FieldCount;
                for (int i = 0; i < fieldCount; i++)
                {
                    ret.Add(dr.GetName(i));
                }
            }
            return ret;

        }
        public IOperationResult SaveBillDataToDB(BillMaperInitArgs billMaperInitArgs)
        {
            IMetaDataService metaDataService = ServiceHelper.GetService<IMetaDataService>();
            // Fills _billMapBusiness and _billMapForm from the target form. Failure results and
            // error messages later in this method depend on them.
            _billMapBusiness = (metaDataService.Load(_ctx, _destFormId) as FormMetadata).BusinessInfo;
            _billMapForm = _billMapBusiness.GetForm();
            // With no source SQL, the method returns a failure before any data is read or saved.
            if (string.IsNullOrWhiteSpace(_sourceSql))
            {
                return GetResult(false, _billMapBusiness);
            }
            DynamicObjectHelper helper = new DynamicObjectHelper(this._ctx);
            helper.DBDic = DBDic;
            helper.TargetOrgId = billMaperInitArgs.UseOrgId;
            helper.Connection = billMaperInitArgs.Connection;
            // _sourceSql may hold several statements separated by ';'. Each non-blank one runs
            // separately and only its first table is kept, so the order of ret follows the
            // statement order, which must match the entity and field caches and EntityDic.
            string[] sql = _sourceSql.Split(';');
            var ret = new List<DataTable>();
            foreach (string s in sql)
            {

                if (!string.IsNullOrWhiteSpace(s))
                {
                    DataSet ds = _dbIntergationDBServer.ExecuteDataSet(CommandType.Text, s);
                    ret.Add(ds.Tables[0]);
                }
            }
            var objs = helper.LoadDynamicObj(_dctEntityFieldsCache, _entityDic, ret, _billMapBusiness);
            // If no bill objects were built, nothing is saved and no status record is written.
            if (objs.Count == 0)
            {
                return GetResult(false, _billMapBusiness);
            }
            ISaveService saveService = ServiceHelper.GetService<ISaveService>();
            // All bills are saved in one call; saveRet carries the per-bill results and the
            // validation errors.
            IOperationResult saveRet = saveService.Save(_ctx, _billMapBusiness, objs.ToArray());
            Dictionary<string, Dictionary<string, DynamicObject>> dctPks = new Dictionary<string, Dictionary<string, DynamicObject>>(); // 记录单据各实体行内码与目标对象
            // Starting from the head entity, fills dctPks for every entry and sub-entry level so
            // that a primary key can later lead back to its bill object.
            GetBillDic(objs, _billMapBusiness.RootTable.Entity, _billMapBusiness.Entrys, 0, dctPks, helper);
            foreach (OperateResult operateResult in saveRet.OperateResult)
            {
                // Each result with a key is renamed to the value of the head object's PK field and
                // given the success text. If the key is not found in dctPks, Name is left
                // unchanged.
                if (operateResult.PKValue != null)
                {
                    string pkfieldName = helper.GetPKFieldName(_billMapBusiness.GetEntity("FBillHead"));
                    if (dctPks.TryGetValue("FBillHead", out Dictionary<string, DynamicObject> obNumDct)
                        && obNumDct.TryGetValue(operateResult.PKValue.ToString(), out DynamicObject dObj))
                    {
                        operateResult.Name = dObj[pkfieldName] == null ? "" : dObj[pkfieldName].ToString();
                    }
                    ;
                    operateResult.Message = ResManager.LoadKDString("同步成功", "0022882030028385", SubSystemType.BOS);
                }
            }
            Dictionary<string, Dictionary<string, string>> dbEntityField = new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, string> tableEntity = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Index i of the source tables is paired with EntityDic[i] and
            // DctEntityFieldsCache[i], so all three must be in the same order.
            for (int i = 0; i < ret.Count; i++)
            {
                var tblName = ret[i].TableName;
                string entityNumber = billMaperInitArgs.EntityDic[i];
                tableEntity.Add(entityNumber, tblName);
                var fieldDic = billMaperInitArgs.DctEntityFieldsCache[i];
                Dictionary<string, string> dic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in fieldDic.Keys)
                {
                    // Inverts the field map so its values become keys; validation errors look up
                    // their DisplayToFieldKey here to find the field name reported in the message.
                    dic.Add(fieldDic[item], item);
                }
                dbEntityField.Add(entityNumber, dic);
            }
            FormMetadata billMetadata = metaDataService.Load(_ctx, "BAS_ExcuteStatus") as FormMetadata;
            int totalcount = objs.Count;
            // Failures are the built objects minus those saved. For example, 10 built and 7 saved
            // gives "合计10条，失败3条，成功7条".
            int successCount = saveRet.SuccessDataEnity == null ? 0 : saveRet.SuccessDataEnity.Count();
            BusinessInfo log = billMetadata.BusinessInfo;
            DynamicObject statusRecord = log.GetDynamicObjectType().CreateInstance() as DynamicObject;
            statusRecord["ExcuteTime"] = DateTime.Now;
            statusRecord["BillNumber"] = this.BillMapDobj["Number"];
            statusRecord["BillName"] = this.BillMapDobj["Name"];
            // "0" when the whole save succeeded, "1" otherwise.
            statusRecord["ExcuteStatus"] = saveRet.IsSuccess ? "0" : "1";
            string mapFormId = BillMapDobj["FFormId"] as string;
            // The two base-data sync map forms log under BAS_BDExcuteStatus; all other map forms
            // log under BAS_ExcuteStatus.
            if (mapFormId == "BAS_WiseBaseDataSync" || mapFormId == "BAS_BsBaseDataSync")
            {
                statusRecord["FFormId"] = "BAS_BDExcuteStatus";
            }
            else
            {
                statusRecord["FFormId"] = "BAS_ExcuteStatus";
            }
            statusRecord["ExcuteRemarks"] = string.Format(ResManager.LoadKDString("合计{0}条，失败{1}条，成功{2}条", "0022882000007898", SubSystemType.BOS), totalcount, totalcount - successCount, successCount);
            DynamicObjectCollection entitys = statusRecord["Entity"] as DynamicObjectCollection;
            // 如果保存失败了，则需要将错误信息归集到执行结果里
            foreach (ValidationErrorInfo validationErrorInfo in saveRet.ValidationErrors)
            {
                // DisplayToFieldKey may name no field of the target form, in which case field is
                // null.
                Field field = _billMapBusiness.GetField(validationErrorInfo.DisplayToFieldKey);
                // An error not tied to a field belongs to the bill head.
                Entity entity = field == null ? _billMapBusiness.RootTable.Entity : field.Entity;
                string entityKey = entity.Key;
                DynamicObject statusEntry = entitys.DynamicCollectionItemPropertyType.CreateInstance() as DynamicObject;
                string pkfieldName = helper.GetPKFieldName(entity);
                DynamicObject billDObj = null;
                // SourceId is filled only when dctPks holds a row for this entity and BillPKID.
                // Otherwise it stays empty and the message quotes an empty id.
                if (dctPks.TryGetValue(entityKey, out Dictionary<string, DynamicObject> errDPks) &&
                    errDPks.TryGetValue(validationErrorInfo.BillPKID, out billDObj))
                {
                    statusEntry["SourceId"] = billDObj[pkfieldName];
                }
                statusEntry["Name"] = validationErrorInfo.Title;
                statusEntry["Status"] = "0";
                string message;
                // The message names the source field and row when the field key is in the entity's
                // source map. If the field exists but is not in that map, the message reports it
                // as an unmapped target field instead.
                if (dbEntityField.TryGetValue(entityKey, out Dictionary<string, string> dct_fields)
                    && dct_fields.TryGetValue(validationErrorInfo.DisplayToFieldKey, out string fldName))
                {
                    message = string.Format(ResManager.LoadKDString("目标单据实体{1}对应的源表中，内码为{0}的记录，{2}字段为空或格式不对！（{3}）",
                                "0022882030028402", SubSystemType.BOS),
                                billDObj == null ? "" : "\"" + billDObj[pkfieldName] + "\"",
                                "\"" + entity.Name + "\"",
                                "\"" + fldName + "\"",
                                validationErrorInfo.Message);
                }
                else
                {
                    // An error not tied to a field keeps its own message.
                    message = field == null ? validationErrorInfo.Message : string.Format(ResManager.LoadKDString("目标单据实体{0}的表字段名{1}未做映射配置！（{2}）",
                        "0022882030028388", SubSystemType.BOS),
                        "\"" + entity.Name + "\"",
                        "\"" + field.Name + "\"",
                        validationErrorInfo.Message);
                }
                statusEntry["Message"] = message;
                entitys.Add(statusEntry);
                // Each error is also added as a failed OperateResult, so the caller sees it next
                // to the per-bill results.
                OperateResult failedResult = new OperateResult();
                failedResult.Message = message;
                failedResult.Name = validationErrorInfo.Title;
                failedResult.SuccessStatus = false;
                failedResult.MessageType = MessageType.Normal;
                saveRet.OperateResult.Add(failedResult);
            }
            ISaveService saveService1 = ServiceHelper.GetService<ISaveService>();
            // The status record is saved after all errors are collected. Its own save result is
            // not checked, so the returned result is only that of the bill save.
            saveService1.Save(this._ctx, new DynamicObject[]
            {
                statusRecord
            });
            return saveRet;
        }
        /// <summary>
        /// Records each object through FillBillDic under curEntity, then descends. At level 0 it
        /// goes into every sub-head and entry collection. At level 1 it goes only into sub-entries
        /// whose parent is the current entry. Level 2 goes no further, and entitys is rescanned in
        /// full at every level.
        /// </summary>
        private void GetBillDic(List<DynamicObject> dObjs, Entity curEntity, List<Entity> entitys, int level, Dictionary<string, Dictionary<string, DynamicObject>> billDic, DynamicObjectHelper helper)
        {
            foreach (DynamicObject observers in dObjs)
            {
                FillBillDic(observers, billDic, helper, curEntity);
                foreach (Entity ety in entitys)
                {
                    switch (level)
                    {
                        case 0:
                            if (ety is SubHeadEntity || ety is EntryEntity)
                            {
                                DynamicObjectCollection subds = observers[ety.DynamicProperty] as DynamicObjectCollection;
                                GetBillDic(subds.ToList(), ety, entitys, level + 1, billDic, helper);
                            }
                            break;
                        case 1:
                            if (ety is SubEntryEntity subEntity && subEntity.ParentEntity.Key == curEntity.Key)
                            {
                                DynamicObjectCollection subds = observers[ety.DynamicProperty] as DynamicObjectCollection;
                                GetBillDic(subds.ToList(), ety, entitys, level + 1, billDic, helper);
                            }
                            break;
                    }

                }
            }
        }
        #region 补偿更新
        private void UpdateStatus(List<long> ids, string ediTable)
        {
            // The EDI table name is formatted into updateStatusSqlTemplate, and all ids are passed
            // as a single Int64 array parameter, @IDS.
            string sql = string.Format(updateStatusSqlTemplate, ediTable);
            DBUtils.Execute(_ctx, sql, new SqlParam("@IDS", KDDbType.Int64Array, ids.ToArray()));
        }
        public IOperationResult RepairDatas(BillMaperInitArgs billMaperInitArgs)
        {
            // Cleared first so that a name left by an earlier call is not reused; UpdateStatus
            // receives whatever ediTable holds at the end.
            ediTable = string.Empty; // EDI表名称
            PartDataGetAssistant partDataGetAssistant = new PartDataGetAssistant();
            var entityRelation = GetEntityRelationShip(billMaperInitArgs, partDataGetAssistant);
            // Without a head entity there are no bills to repair, so a failure is returned.
            if (entityRelation.CurEntity == null)
            {
                return GetResult(false, _billMapBusiness);
            }
            // CreateOpenParameter reads BillFormMetadata directly, so it must be loaded here
            // before the view is built.
            if (BillFormMetadata == null)
            {
                var metaDataService = ServiceHelper.GetService<IMetaDataService>();
                BillFormMetadata = metaDataService.Load(_ctx, billMaperInitArgs.BaseDataId) as FormMetadata;
            }
            var metadata = BillFormMetadata;
            Kingdee.BOS.Core.Metadata.FormElement.Form form = metadata.BusinessInfo.GetForm();
            IResourceServiceProvider formService = form.GetFormServiceProvider(false);
            IDynamicFormViewService dynamicFormViewService = formService.GetService(typeof(IDynamicFormView)) as IDynamicFormViewService;
            // The view opens in edit status so that each Model.Load brings in an existing bill to
            // be changed.
            BillOpenParameter openParam = CreateOpenParameter(OperationStatus.EDIT);
            dynamicFormViewService.Initialize(openParam, formService);
            IBillView billView = dynamicFormViewService as IBillView;
            IntegrationMapPropertyService mapService = new IntegrationMapPropertyService();
            // The row cache is built once from the whole tree and reused for every row.
            var rowCache = mapService.GenEntryRowDic(entityRelation);
            IOperationResult ret = new OperationResult();
            // The root entity's EntryPkFieldName names the column in the head table that holds
            // each bill's primary key.
            string pkFldName = billView.BillBusinessInfo.RootTable.Entity.EntryPkFieldName;
            // With no rows, the result is marked as failed, the loop does nothing, and FormTitle
            // reports that no data was found.
            if (entityRelation.CurEntityDT.Rows.Count == 0)
            {
                ret.IsSuccess = false;
            }
            List<long> toUpdate = new List<long>();
            foreach (DataRow dr in entityRelation.CurEntityDT.Rows)
            {
                object pkValue = dr[pkFldName];
                // One shared view is used, so each row's bill replaces the one loaded before it.
                billView.Model.Load(pkValue);
                IOperationResult result;
                try
                {
                    mapService.MapComplexProperty(entityRelation, dr, billView, 0, rowCache);
                    result = billView.Model.Save();
                    if (result.IsSuccess)
                    {
                        // Only bills saved through the view are queued for the EDI status update.
                        toUpdate.Add(Convert.ToInt64(pkValue));
                    }
                }
                catch (Exception ex)
                {
                    // An exception from mapping or saving becomes a failure result carrying the
                    // exception message and is logged; the row then goes through the failure path
                    // below.
                    result = GetResult(false, _billMapBusiness, ex.Message);
                    Logger.Error("IntegrationService", "RepairDatas", ex);
                }
                if (!result.IsSuccess)
                {
                    // On failure, the view's current data object is saved directly through
                    // ISaveService. That save's outcome is not merged, so ret still records the
                    // failure.
                    var saveService = ServiceHelper.GetService<ISaveService>();
                    saveService.Save(_ctx, new DynamicObject[] { billView.Model.DataObject });
                }
                ret.MergeResult(result);
            }
            // EDI rows are flagged only when at least one bill was saved.
            if (toUpdate.Count > 0)
            {
                UpdateStatus(toUpdate, ediTable);
            }
            int successCount = toUpdate.Count;
            int totalcount = entityRelation.CurEntityDT.Rows.Count;
            // For example, 5 rows with 3 saved gives "合计5条，失败2条，成功3条".
            ret.FormTitle = totalcount == 0 ? ResManager.LoadKDString("没有查到需要同步的数据！", "0022882030028712", SubSystemType.BOS) : string.Format(ResManager.LoadKDString("合计{0}条，失败{1}条，成功{2}条", "0022882000007898", SubSystemType.BOS), totalcount, totalcount - successCount, successCount);
            return ret;
        }
        /// <summary>
        /// Builds edit-view open parameters for the form in BillFormMetadata: a fresh page id, the
        /// layout from the metadata, no primary key, and the org-change confirmation dialog turned
        /// off.
        /// </summary>
        private BillOpenParameter CreateOpenParameter(OperationStatus status)
        {
            Context ctx = _ctx;
            // 初始化IBillView
            FormMetadata meta = BillFormMetadata;
            Kingdee.BOS.Core.Metadata.FormElement.Form billPageId = meta.BusinessInfo.GetForm();
            BillOpenParameter openParam = new BillOpenParameter(billPageId.Id, string.Empty);
            openParam.Context = ctx;
            openParam.ServiceName = billPageId.FormServiceName;
            openParam.PageId = Guid.NewGuid().ToString();
            openParam.FormMetaData = meta;
            openParam.LayoutId = meta.GetLayoutInfo().Id;
            openParam.Status = status;
            openParam.PkValue = null;
            openParam.CreateFrom = CreateFrom.Default;
            openParam.ParentId = 0;
            openParam.GroupId = "";
            openParam.DefaultBillTypeId = null;
            openParam.DefaultBusinessFlowId = null;
            openParam.SetCustomParameter("ShowConfirmDialogWhenChangeOrg", false);
            // The plugins are created once, stored in the parameter and given PreOpenForm. If any
            // of them sets Cancel, the method throws KDBusinessException instead of returning.
            List<AbstractDynamicFormPlugIn> plugIns = billPageId.CreateFormPlugIns();
            openParam.SetCustomParameter(FormConst.PlugIns, plugIns);
            Kingdee.BOS.Core.DynamicForm.PlugIn.Args.PreOpenFormEventArgs preOpenArgs = new Kingdee.BOS.Core.DynamicForm.PlugIn.Args.PreOpenFormEventArgs(ctx, openParam);
            foreach (AbstractDynamicFormPlugIn plugin in plugIns)
            {
                plugin.PreOpenForm(preOpenArgs);
            }
            if (preOpenArgs.Cancel)
            {
                throw new KDBusinessException("####", ResManager.LoadKDString("在插件中，操作被终止？？", "002518030015592", SubSystemType.BOS));
            }
            return openParam;
        }
        #endregion
    }
}
