/*
 * Operation service plug-in with no overrides, so every operation event it hooks runs only the
 * base AbstractOperationServicePlugIn behaviour: it loads no extra fields, adds no validators and
 * runs no SQL.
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
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.WebApi.ServicesStub;
using Kingdee.BOS.Log;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Util;
using Kingdee.BOS.Contracts;

namespace Kingdee.BOS.App.IntegrationService.PlugIn
{
    /// <summary>
    /// Any field keys or validators added here would follow the same override pattern as the enable
    /// plug-in below.
    /// </summary>
    public class BaseDataSyncPlanDisablePlugin : AbstractOperationServicePlugIn
    {
    }
}
