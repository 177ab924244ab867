/*
 * Rejects a record whose repeat schedule runs more often than hourly. For each entity it reads the
 * first WARNCYCLEDAY row and, unless that row's FIsexecuteonetime value is exactly "0", adds error
 * E1 when the interval's time of day is under one hour.
 */
using System;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Core;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.App.IntegrationService.PlugIn
{
    public class ExcuteCycleValidator : AbstractValidator
    {
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            foreach (var extendedDataEntity in dataEntities)
            {
                var cycleDays = extendedDataEntity["WARNCYCLEDAY"] as Orm.DataEntity.DynamicObjectCollection;
                if (cycleDays.Count == 0)
                {
                    // An entity with no WARNCYCLEDAY rows has nothing to check.
                    continue;
                }
                // Only the first cycle row is checked, and any further rows are ignored.
                var cycleDay = cycleDays[0];
                var isExecuteOneTime = cycleDay["FIsexecuteonetime"] as string;
                // A null value also differs from "0", so a row without this value is checked too.
                if (isExecuteOneTime != "0")
                {
                    // Only the clock part of the stored date-time counts. For example, 00:30 gives
                    // 30 minutes and fails, while 01:00 on any date passes.
                    var interval = Convert.ToDateTime(cycleDay["FIntervalTimeByDay"]).TimeOfDay;
                    if (interval < TimeSpan.FromHours(1))
                    {
                        ValidationErrorInfo validationErrorInfo = new ValidationErrorInfo(extendedDataEntity["Id"].ToString(), extendedDataEntity["Id"].ToString(), extendedDataEntity.DataEntityIndex, extendedDataEntity.RowIndex, "E1", ResManager.LoadKDString("间隔时间不能小于1个小时！", "0025340000006407", Resource.SubSystemType.STX), ResManager.LoadKDString("间隔时间不能小于1个小时！", "0025340000006407", Resource.SubSystemType.STX), ErrorLevel.Error, false, null, null, 0);
                        validateContext.AddError(extendedDataEntity, validationErrorInfo);
                    }
                }
            }
        }
    }
}
