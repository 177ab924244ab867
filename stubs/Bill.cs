// Stand-in for the host platform: the bill view and its model (a bill opened without a screen),
// on the stand-in's data objects, metadata and operation runner.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.StandIn;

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
    }
}

namespace Kingdee.BOS.StandIn
{
    public class BillModel : IBillModel
    {
        private readonly Context _ctx;
        private readonly BusinessInfo _info;
        private readonly Dictionary<string, int> _currentRows = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public BillModel(Context ctx, BusinessInfo info) { _ctx = ctx; _info = info; }
        public DynamicObject DataObject { get; private set; }
        public void BeginIniti() { }
        public void EndIniti() { }
        public void CreateNewData() { DataObject = new DynamicObject(_info.GetDynamicObjectType()); }
        public void Load(object pkValue) { DataObject = new ViewService().LoadSingle(_ctx, pkValue, _info.GetDynamicObjectType()); }
        public IOperationResult Save() { return OperationRunner.Run(_ctx, _info.GetForm().Id, "Save", new[] { DataObject }); }

        /// <summary>Sets a field on the head, or on the row of the field's entry at the row index.</summary>
        public void SetValue(string fieldKey, object value, int rowIndex)
        {
            var field = _info.GetField(fieldKey) ?? throw new ArgumentException("no field " + fieldKey);
            var target = Row(field.Entity, rowIndex);
            // In this stub a base-data field only has its _Id property set and nothing else runs;
            // the host's model also loads the referenced data object into the field and raises the
            // value-changed events.
            if (field is BaseDataField) target[field.PropertyName + "_Id"] = value;
            else if (field is MultiLangTextField) target[field.PropertyName] = value == null ? null : new LocaleValue(value.ToString(), _ctx.UserLocale.LCID);
            else target[field.PropertyName] = value;
        }

        private DynamicObject Row(Entity entity, int rowIndex)
        {
            if (entity == null || entity is HeadEntity) return DataObject;
            var rows = Rows(entity);
            return rows[rowIndex];
        }

        private DynamicObjectCollection Rows(Entity entity)
        {
            var def = MetaDataService.ByType(entity.DynamicObjectType);
            var parent = def.Parents[entity.Key];
            var owner = parent is HeadEntity ? DataObject : Row(parent, _currentRows.TryGetValue(parent.Key, out var i) ? i : 0);
            return (DynamicObjectCollection)owner[entity.EntryName];
        }

        public void BatchCreateNewEntryRow(string entryKey, int count)
        {
            var entity = _info.GetEntity(entryKey);
            var rows = Rows(entity);
            for (int i = 0; i < count; i++) rows.Add(new DynamicObject(entity.DynamicObjectType));
        }

        public void SetEntryCurrentRowIndex(string entryKey, int rowIndex) { _currentRows[entryKey] = rowIndex; }

        /// <summary>The host fills creator and dates here; the stand-in's forms have none.</summary>
        public void SetSystemData() { }
    }

    /// <summary>The bill view of a form, as the form's service provider hands it out.</summary>
    public class BillView : IBillView, IDynamicFormView, IDynamicFormViewService, IResourceServiceProvider
    {
        public BusinessInfo BillBusinessInfo { get; private set; }
        public IBillModel Model { get; private set; }
        public void Initialize(Kingdee.BOS.Core.Bill.BillOpenParameter openParameter, IResourceServiceProvider provider)
        {
            BillBusinessInfo = openParameter.FormMetaData.BusinessInfo;
            Model = new BillModel(openParameter.Context, BillBusinessInfo);
            Model.CreateNewData();
        }
        /// <summary>Field update rules (the host's value-changed services): the stand-in's forms define none.</summary>
        public void InvokeFieldUpdateService(string fieldKey, int rowIndex) { }
        public object GetService(Type serviceType) { return serviceType == typeof(IDynamicFormView) ? new BillView() : null; }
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
        void Initialize(Kingdee.BOS.Core.Bill.BillOpenParameter openParameter, IResourceServiceProvider provider);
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
        public PreOpenFormEventArgs(Context ctx, Kingdee.BOS.Core.Bill.BillOpenParameter openParameter) { Context = ctx; OpenParameter = openParameter; }
        public Context Context { get; }
        public Kingdee.BOS.Core.Bill.BillOpenParameter OpenParameter { get; }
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
