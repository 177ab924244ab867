// Stand-in for the host platform: the bill view and its model (a bill opened without a screen).
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.Bill
{
    /// <summary>The data of an open bill: one data object, its entries, and the actions on it.</summary>
    public interface IBillModel
    {
        DynamicObject DataObject { get; }
        void BeginIniti();
        void EndIniti();
        void CreateNewData();
        void Load(object pkValue);
        IOperationResult Save();
        void SetValue(string fieldKey, object value, int rowIndex);
        void BatchCreateNewEntryRow(string entryKey, int count);
        void SetEntryCurrentRowIndex(string entryKey, int rowIndex);
        void SetSystemData();
    }

    public interface IBillView
    {
        BusinessInfo BillBusinessInfo { get; }
        IBillModel Model { get; }
        void InvokeFieldUpdateService(string fieldKey, int rowIndex);
    }

    public enum CreateFrom { Default }

    public class BillOpenParameter
    {
        private readonly Dictionary<string, object> _custom = new Dictionary<string, object>();
        public BillOpenParameter(string formId, string layoutId) { FormId = formId; LayoutId = layoutId; }
        public string FormId { get; }
        public Context Context { get; set; }
        public string ServiceName { get; set; }
        public string PageId { get; set; }
        public FormMetadata FormMetaData { get; set; }
        public string LayoutId { get; set; }
        public OperationStatus Status { get; set; }
        public object PkValue { get; set; }
        public CreateFrom CreateFrom { get; set; }
        public long ParentId { get; set; }
        public string GroupId { get; set; }
        public string DefaultBillTypeId { get; set; }
        public string DefaultBusinessFlowId { get; set; }
        public void SetCustomParameter(string key, object value) { _custom[key] = value; }
        public object GetCustomParameter(string key) { return _custom.TryGetValue(key, out var v) ? v : null; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    public static class FormConst
    {
        public const string PlugIns = "PlugIns";
    }

    public interface IDynamicFormView { }

    public interface IDynamicFormViewService
    {
        void Initialize(BillOpenParameter openParameter, IResourceServiceProvider provider);
    }

    public interface IResourceServiceProvider
    {
        object GetService(Type serviceType);
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.Args
{
    public class PreOpenFormEventArgs
    {
        public PreOpenFormEventArgs(Context ctx, BillOpenParameter openParameter) { Context = ctx; OpenParameter = openParameter; }
        public Context Context { get; }
        public BillOpenParameter OpenParameter { get; }
        public bool Cancel { get; set; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn
{
    public abstract class AbstractDynamicFormPlugIn
    {
        public virtual void PreOpenForm(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.PreOpenFormEventArgs e) { }
    }
}
