/*
 * Blocks enabling a sync plan when its sync solutions map values into base-data fields whose base
 * data is neither produced by another solution in the same plan nor already mapped on the plan's
 * connection. The operation plug-in loads the needed fields and registers BDRefValidator on the
 * header. For each plan, the validator collects the lookup form ids of the mapped base-data fields
 * and drops those the plan syncs itself. It then asks the integration service which of the rest
 * are unmapped. Leftover ids become one error per plan, named from the metadata name table. The
 * schedule status is updated only when no record failed.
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
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.WebApi.ServicesStub;
using Kingdee.BOS.Log;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Util;
using Kingdee.BOS.Contracts;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingdee.BOS.App.IntegrationService.PlugIn
{
    public class BaseDataSyncPlanEnablePlugin : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// Field keys added here are loaded onto the entities passed to the validator, which reads
        /// the scope entries, the connection id, each solution's form and the number shown in the
        /// error.
        /// </summary>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            e.FieldKeys.Add("FBDSyncPlanScope");
            e.FieldKeys.Add("FConnection");
            e.FieldKeys.Add("FSyncSolution");
            e.FieldKeys.Add("FBill");
            e.FieldKeys.Add("FNumber");

            base.OnPreparePropertys(e);
        }

        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            base.BeforeExecuteOperationTransaction(e);
        }

        /// <summary>
        /// The validator is bound to the header entity, so each ExtendedDataEntity it receives is
        /// one whole sync plan.
        /// </summary>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            base.OnAddValidators(e);
            e.Validators.Add(new BDRefValidator() { EntityKey = "FBillHead" });
        }
    }

    public class BDRefValidator : AbstractValidator
    {
        /// <summary>
        /// Every plan is checked before the shared context is inspected, so a single failing plan
        /// anywhere in the batch stops the status update.
        /// </summary>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            foreach (ExtendedDataEntity dataEntity in dataEntities)
            {
                // 初始化基础资料信息
               VerifyBDRefInfos(validateContext, dataEntity, validateContext.BusinessInfo);
            }

            // The status update runs once for the whole batch, after all plans are checked, and is
            // skipped if the context holds any error.
            if (!validateContext.HaveError())
            {
                // 如果启用状态没有错误，修改同步方案状态
                Kingdee.BOS.Core.ScheduleStatus sysStatus = Kingdee.BOS.Core.ScheduleStatus.Disable;
                // Sets the schedule keyed by BAS_BillMap to ScheduleStatus.Disable through the
                // schedule service helper.
                Kingdee.BOS.ServiceHelper.ScheduleBusinessServiceHelper.UpdateScheduleStatus(base.Context, "BAS_BillMap", sysStatus);
            }
        }


        /// <summary>
        /// 验证基础资料引用
        /// 1. 验证基础资料是否已生成
        /// 2. 验证基础资料是否有映射
        /// </summary>
        /// <returns></returns>
        private bool VerifyBDRefInfos(ValidateContext validateContext, ExtendedDataEntity dataEntity, BusinessInfo businessInfo)
        {
            List<string> notExistBDIDs = new List<string>();
            // Form ids written by the plan's own solutions. A base-data reference to one of these
            // counts as satisfied, because the plan itself produces that data.
            HashSet<string> syncPlanOrderHash = new HashSet<string>();

            // 计划明细
            DynamicObjectCollection syncPlanOrders = dataEntity["BDSyncPlanScope"] as DynamicObjectCollection;
            // This first pass must finish before the second loop starts, because each entry's
            // check needs the forms of all entries, not only those above it.
            foreach (DynamicObject syncPlanOrder in syncPlanOrders)
            {
                DynamicObject syncSolution = syncPlanOrder["FSyncSolution"] as DynamicObject;
                if (syncSolution != null)
                {
                    string formId = syncSolution["FBill_Id"] as string;
                    if (!string.IsNullOrWhiteSpace(formId))
                    {
                        syncPlanOrderHash.Add(formId);
                    }
                }
            }

            // 验证基础资料是否有生成生成
            foreach(DynamicObject syncPlanOrder in syncPlanOrders)
            {
                // Ids are appended as found, so the same lookup form can appear several times; for
                // example, two mapping entries referencing one form add it twice. Duplicates are
                // removed only when names are queried.
                notExistBDIDs.AddRange(VerifyBDRefInfo(syncPlanOrder, syncPlanOrderHash));
            }

            // 基础资料映射验证
            List<string> bdMapNotExistInfos = VerifyBDMapInfo(dataEntity, notExistBDIDs);
            // An empty result means every reference is produced by the plan or already mapped, or
            // there was no connection to check, so the plan passes.
            if (bdMapNotExistInfos.Count == 0)
            {
                return true;
            }

            // 报错提示
            string allert = ShowErrMessage(bdMapNotExistInfos);
            // The error is recorded against this plan, using its number and its Id converted to
            // long.
            AddError(validateContext, dataEntity, allert, dataEntity["FNumber"] as string, 
                Convert.ToInt64(dataEntity["Id"]));

            return false;
        }

        /// <summary>
        /// 显示报错信息
        /// </summary>
        /// <param name="bdMapNotExistInfos"></param>
        /// <returns></returns>
        private string ShowErrMessage(List<string> bdMapNotExistInfos)
        {
            StringBuilder message = new StringBuilder();
            message.Append(ResManager.LoadKDString("计划不能启用，存在引用的基础资料不符合下面的启用条件：", "0025340000007874",
                SubSystemType.BOS));

            List<string> formNames = new List<string>();

            List<SqlParam> parameters = new List<SqlParam>();
            parameters.Add(new SqlParam("@FLOCALEID", KDDbType.Int64, Context.DefaultLocale.LCID));
            // Distinct ids are passed as a varchar table parameter, so each form is named once
            // however many entries referenced it.
            parameters.Add(new SqlParam("@IDS", KDDbType.udt_varchartable, bdMapNotExistInfos.Distinct().ToArray()));

            // The name lookup is limited to the context's default locale; an id with no name row
            // for that locale adds nothing to the list.
            string queryBillInfo = "select FNAME from T_META_OBJECTTYPE_L where FLOCALEID = @FLOCALEID" +
                " AND EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@IDS,',',2)) B WHERE B.FID=T_META_OBJECTTYPE_L.FID) ";
            using (IDataReader objectReader = DBUtils.ExecuteReader(Context, queryBillInfo, parameters))
            {
                while (objectReader.Read())
                {
                    formNames.Add(objectReader["FNAME"] as string);
                }
            }

            // Names are wrapped in corner brackets and joined; for example, names A and B give
            // 【A】, 【B】. If no names were found, the line is just 【】.
            message.AppendLine($"【{string.Join("】, 【", formNames)}】");

            message.AppendLine(ResManager.LoadKDString("引用的基础资料要满足的启用条件如下：", "0025340000007875",
                SubSystemType.BOS));

            message.AppendLine(ResManager.LoadKDString("1、金蝶云已有基础资料数据，需做基础资料映射；", "0025340000007876",
                SubSystemType.BOS));

            message.AppendLine(ResManager.LoadKDString("2、金蝶云还没有基础资料数据，需要执行基础资料同步方案或者将同步方案加入该同步计划中。", "0025340000007877",
                SubSystemType.BOS));

            return message.ToString();
        }

        /// <summary>
        /// 验证基础资料映射是否存在
        /// </summary>
        /// <returns></returns>
        private List<string> VerifyBDMapInfo(ExtendedDataEntity dataEntity, List<string> notExistBDIDs)
        {
            List<string> mapNotExistBDIDs = new List<string>();
            // With no unresolved references there is nothing to ask the integration service, so no
            // call is made.
            if (notExistBDIDs.Count == 0)
            {
                return mapNotExistBDIDs;
            }

            // 集成连接
            long connectionID = Convert.ToInt64(dataEntity["FConnection_Id"]);
            // With no connection set, the method reports no missing ids, so such a plan passes
            // this check.
            if (connectionID == 0)
            {
                return mapNotExistBDIDs;
            }

            // 存在
            var integrationService = ServiceFactory.GetService<IIntegrationService>(base.Context);
            var mapExistBDIDs = integrationService.GetMappedBDIDs(Context, connectionID, notExistBDIDs);

            HashSet<string> existBill = new HashSet<string>();
            foreach (var item in mapExistBDIDs)
            {
                existBill.Add(item);
            }

            // Every remaining occurrence not reported as mapped is kept, so duplicates survive;
            // for example, [A, B, A] with B mapped yields [A, A].
            mapNotExistBDIDs = notExistBDIDs
                .Where(t => !existBill.Contains(t))
                .ToList();

            return mapNotExistBDIDs;
        }

        /// <summary>
        /// 验证基础资料引用是否存在
        /// </summary>
        /// <param name="syncPlanOrder"></param>
        /// <returns></returns>
        private List<string> VerifyBDRefInfo(DynamicObject syncPlanOrder, HashSet<string> syncPlanOrderHash)
        {
            // An empty list is returned whenever the solution, its form id, its metadata or its
            // mapping entity is missing, so an incomplete entry never raises an error.
            List<string> notExistBDIDs = new List<string>();
            DynamicObject syncSolution = syncPlanOrder["FSyncSolution"] as DynamicObject;
            if (syncSolution == null)
            {
                return notExistBDIDs;
            }

            // 引用的FormID
            string formId = syncSolution["FBill_Id"] as string;
            if (string.IsNullOrWhiteSpace(formId))
            {
                return notExistBDIDs;
            }

            // 引用的MetaData
            var service = ServiceHelper.GetService<IMetaDataService>();
            // A form that cannot be loaded as FormMetadata is skipped without error.
            var metaData = service.Load(Context, formId, true) as FormMetadata;
            if (metaData == null)
            {
                return notExistBDIDs;
            }

            BusinessInfo billBusinessInfo = metaData.BusinessInfo;

            // 字段映射
            DynamicObjectCollection billMaps = syncSolution["EMapEntity"] as DynamicObjectCollection;
            if (billMaps == null)
            {
                return notExistBDIDs;
            }

            foreach (DynamicObject billMap in billMaps)
            {
                DynamicObjectCollection billMapEntries = billMap["BillMapEntry"] as DynamicObjectCollection;

                if (billMapEntries != null)
                {
                    foreach (DynamicObject billMapEntry in billMapEntries)
                    {
                        string destFieldKey = billMapEntry["DestFieldKey"] as string;
                        if (string.IsNullOrWhiteSpace(destFieldKey))
                        {
                            continue;
                        }

                        string sourceFieldKey = billMapEntry["SourceFieldKey"] as string;
                        string checkRule = billMapEntry["CheckRule"] as string;
                        // An entry with neither a source field nor a check rule brings no value
                        // into the target field, so its base-data reference needs no check.
                        if (string.IsNullOrWhiteSpace(sourceFieldKey) && string.IsNullOrWhiteSpace(checkRule))
                        {
                            // 没有映射可基础资料对照
                            continue;
                        }

                        // 查找目标字段
                        BaseDataField destField = billBusinessInfo.GetField(destFieldKey) as BaseDataField;

                        // 当前单据key
                        if (destField != null && destField.LookUpObject != null)
                        {
                            // Only base-data fields with a lookup object count; the lookup's form
                            // id is what must be generated or mapped.
                            string lookBillKey = destField.LookUpObject.FormId;
                            // A lookup into a form synced by one of this plan's own solutions is
                            // accepted without checking mappings.
                            if (!syncPlanOrderHash.Contains(lookBillKey))
                            {
                                notExistBDIDs.Add(lookBillKey);
                            }
                        }
                    }
                }
            }

            return notExistBDIDs;
        }

        private void AddError(ValidateContext validateContext, ExtendedDataEntity dataEntity, string allert, string number, long solutionId)
        {
            // Both the field key and entity key slots receive the plan Id as text; for example, Id
            // 100023 gives "100023" for each.
            string sFieldKey = solutionId.ToString();
            string sEntityKey = solutionId.ToString();

            ValidationErrorInfo info = new ValidationErrorInfo(sFieldKey,
                sEntityKey, dataEntity.DataEntityIndex, dataEntity.RowIndex, sEntityKey, allert, number,
                Kingdee.BOS.Core.Validation.ErrorLevel.Error);

            // Attaching the error to the plan's data entity is what makes HaveError true in
            // Validate.
            validateContext.AddError(dataEntity.DataEntity, info);
        }
    }
}
