/*
 * Adds the execution-cycle check, applied to the header entity, to the save operation, then leaves
 * the remaining validator registration to the base class.
 */
using System.ComponentModel;

using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.App.IntegrationService;

namespace Kingdee.BOS.App.IntegrationService.PlugIn
{
    /// <summary>
    /// 执行周期保存插件
    /// </summary>
    [Description("执行周期保存插件")]
    public class CycleSavePlugin : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractOperationServicePlugIn
    {
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            e.Validators.Add(new ExcuteCycleValidator() { EntityKey = "FBillHead" });
            base.OnAddValidators(e);
        }
    }
}
