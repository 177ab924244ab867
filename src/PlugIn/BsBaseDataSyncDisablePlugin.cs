/*
 * Handles disabling base-data sync schemes. It loads each scheme's name and number and adds a
 * check that blocks disabling any scheme named in the scope of a sync plan whose status is 'R'.
 * The check reads all matching plans in one query keyed by scheme id, then gives one error to each
 * scheme found. When the context holds no error afterwards, the schedule status for "BAS_BillMap"
 * is set to business data synchronization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.App.IntegrationService.PlugIn
{
    /// <summary>
    /// 更新计划状态插件
    /// </summary>
    public class BsBaseDataSyncDisablePlugin : AbstractOperationServicePlugIn
    {

        //添加属性FName，验证插件中取值

        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // Both fields are loaded so the check can put the scheme's name and number into its
            // message.
            e.FieldKeys.Add("FName");
            e.FieldKeys.Add("FNumber");
            base.OnPreparePropertys(e);
        }

        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            e.Validators.Add(new RefPlanEnableValidator() { EntityKey = "FBillHead" });
            base.OnAddValidators(e);
        }
    }
    /// <summary>
    /// 基础数据同步方案被计划引用检查器
    /// </summary>
    public class RefPlanEnableValidator:AbstractValidator
    {
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // Duplicate ids are removed before the ids are passed as an int table parameter.
            var ids = dataEntities.Select(dataEntity => Convert.ToInt64(dataEntity["Id"])).Distinct().ToArray();
            var refPlanNotDisableIds = new HashSet<long>();
            var sql = new StringBuilder();
            sql.AppendLine(" select T2.FID, T0.FNUMBER, T0_L.FNAME from T_BAS_BDSYNCPLAN T0 inner join T_BAS_BDSYNCPLANSCOPE T1 on T0.FID = T1.FID ");
            // T2.FID equals the scope's FSYNCSOLUTION, so every result row is keyed by the
            // referenced scheme's id and not by the plan's.
            sql.AppendLine(" inner join TABLE(fn_StrSplit(@IDS,',',1)) T2 on T2.FID=T1.FSYNCSOLUTION ");
            // The locale filter sits in the left join, so a plan with no name row in the current
            // locale still blocks, with an empty name.
            sql.AppendLine(" left join T_BAS_BDSYNCPLAN_L T0_L on T0.FID=T0_L.FID AND T0_L.FLOCALEID = @FLOCALEID where T0.FSTATUS = 'R' ");
            var sqlParams = new List<SqlParam>();
            sqlParams.Add(new SqlParam("@IDS", KDDbType.udt_inttable, ids));
            sqlParams.Add(new SqlParam("@FLOCALEID", KDDbType.Int32, ctx.DefaultLocale.LCID));

            var refPlanNoDisabledNumber = new Dictionary<long, string>();
            var refPlanNoDisabledName = new Dictionary<long, string>();

            using (var reader = DBUtils.ExecuteReader(ctx, sql.ToString(),sqlParams))
            {
                while (reader.Read())
                {
                    // If several active plans reference one scheme, each later row overwrites the
                    // earlier one, so the message names the last plan read.
                    var id =Convert.ToInt64( reader["FID"]);
                    var number = reader["FNUMBER"] as string;
                    var name = reader["FNAME"] as string;
                    refPlanNotDisableIds.Add(id);
                    refPlanNoDisabledNumber[id] = number;
                    refPlanNoDisabledName[id] = name;
                }
            }

            foreach (var dataEntity in dataEntities)
            {
                var id = Convert.ToInt64(dataEntity["Id"]);
                if (!refPlanNotDisableIds.Contains(id))
                {
                    continue;
                }

                string planNumber;
                // The three collections are filled together, so a referenced id finds its plan
                // number and name here.
                refPlanNoDisabledNumber.TryGetValue(id, out planNumber);
                string planName;
                refPlanNoDisabledName.TryGetValue(id, out planName);
                var number = dataEntity["FNumber"] as string;
                var name = dataEntity["FName"];
                var allert =
                    string.Format(
                        ResManager.LoadKDString("同步方案{0}（编码为{1}）由于被启用状态的计划{2}(编码为{3})引用，而不能停用！",
                            "0025340000007882"),name,number,planName,planNumber
                        );
                AddError(validateContext, dataEntity, allert,number,id);
            }

            //计划状态修改
            if (!validateContext.HaveError())
            {
                // The status update is skipped as soon as the context holds any error.
                ScheduleStatus dbStatus = ScheduleStatus.BUSINESS_DATA_SYNCHRONIZATION;
                Kingdee.BOS.ServiceHelper.ScheduleBusinessServiceHelper.UpdateScheduleStatus(base.Context, "BAS_BillMap", dbStatus);
            }
        }

        /// <summary>
        /// 添加错误
        /// </summary>
        /// <param name="validateContext"></param>
        /// <param name="dataEntity"></param>
        /// <param name="allert"></param>
        /// <param name="number"></param>
        /// <param name="solutionId">方案ID</param>
        private void AddError(ValidateContext validateContext, ExtendedDataEntity dataEntity, string allert, string number, long solutionId)
        {
            // The scheme id serves as both key values and as the error id.
            string pkValue = solutionId.ToString();
            ValidationErrorInfo errorInfo = new ValidationErrorInfo(pkValue, pkValue,
                dataEntity.DataEntityIndex, dataEntity.RowIndex, pkValue, allert, number, ErrorLevel.FatalError);
            validateContext.AddError(dataEntity.DataEntity, errorInfo);
        }
    }
}
