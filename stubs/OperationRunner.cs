// Stand-in for the host platform: the operation runner — a form operation on selected objects,
// with the plug-ins that the form definition names, their validators, and the operation's own work.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.StandIn
{
    public static class OperationRunner
    {
        /// <summary>Runs the operation on objects loaded by their pks.</summary>
        public static IOperationResult Run(Context ctx, string formId, string operation, object[] pks)
        {
            var def = MetaDataService.Definition(formId) ?? throw new ArgumentException("unknown form " + formId);
            return Run(ctx, formId, operation, new ViewService().Load(ctx, pks, def.Metadata.BusinessInfo.GetDynamicObjectType()));
        }

        public static IOperationResult Run(Context ctx, string formId, string operation, DynamicObject[] objects)
        {
            var def = MetaDataService.Definition(formId) ?? throw new ArgumentException("unknown form " + formId);
            var op = def.Operation(operation);
            if (op == null && !string.Equals(operation, "Save", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("form " + formId + " has no operation " + operation);
            var info = def.Metadata.BusinessInfo;
            var plugIns = PlugInUtil<AbstractOperationServicePlugIn>.CreatePlugIns(((JArray)op?["plugins"] ?? new JArray()).Select(p => (string)p));
            foreach (var plugIn in plugIns) plugIn.Context = ctx;

            var prepare = new PreparePropertysEventArgs();
            foreach (var plugIn in plugIns) plugIn.OnPreparePropertys(prepare);
            var validators = new AddValidatorsEventArgs();
            foreach (var plugIn in plugIns) plugIn.OnAddValidators(validators);

            var number = info.GetForm().NumberFieldKey;
            var selected = objects.Select((o, i) => new ExtendedDataEntity(o, i, 0) { BillNo = number == null ? null : Convert.ToString(o[number]) }).ToArray();
            var result = new OperationResult();
            var validateContext = new ValidateContext { BusinessInfo = info };
            foreach (var validator in validators.Validators)
            {
                validator.Context = ctx;
                validator.Validate(selected, validateContext, ctx);
            }
            for (int i = 0; i < objects.Length; i++) validateContext.Errors.AddRange(ObjectStore.Validate(ctx, def, objects[i], i));
            if (validateContext.HaveError())
            {
                result.IsSuccess = false;
                result.ValidationErrors.AddRange(validateContext.Errors);
                return result;
            }

            foreach (var plugIn in plugIns) plugIn.BeforeExecuteOperationTransaction(new BeforeExecuteOperationTransaction(selected));
            HostDatabase.InTransaction(ctx, () =>
            {
                foreach (var plugIn in plugIns) plugIn.BeginOperationTransaction(new BeginOperationTransactionArgs(objects));
                foreach (var set in ((JObject)op?["set"])?.Properties() ?? Enumerable.Empty<JProperty>())
                    foreach (var obj in objects) obj[set.Name] = (string)set.Value;
                new SaveService().Save(ctx, objects);
            });
            foreach (var obj in objects)
            {
                result.OperateResult.Add(new OperateResult { SuccessStatus = true, PKValue = obj["Id"], Number = number == null ? null : Convert.ToString(obj[number]), Name = operation });
                result.MapSuccessDataEnityIndex[obj["Id"]] = obj;
            }
            result.SuccessDataEnity = objects;
            return result;
        }
    }
}
