// Stand-in for the host platform: the batch save API that SaveProxy and FieldMapper extend — one
// model per request object, filled by the builder, saved through the form's Save operation.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.StandIn;

namespace Kingdee.BOS.WebApi.FormService
{
    public class ServiceContext
    {
        public object RequestDTO { get; set; }
    }

    public class MapFlexFieldHelper
    {
        public MapFlexFieldHelper(ServiceContext serviceContext, IBillModel model, BusinessInfo businessInfo) { }
        public void SetFlexValue(RelatedFlexGroupField field, DynamicObject target, object value, int rowIndex) { target[field.PropertyName + "_Id"] = value; }
    }

    public static class ResultConvertor
    {
        public static object ResultConvert(IOperationResult result)
        {
            return new Dictionary<string, object>
            {
                { "IsSuccess", result.IsSuccess },
                { "Errors", result.ValidationErrors.Select(e => e.Message).Concat(result.OperateResult.Where(r => !r.SuccessStatus).Select(r => r.Message)).ToList() },
                { "SuccessEntitys", result.OperateResult.Where(r => r.SuccessStatus).Select(r => r.PKValue).ToList() },
            };
        }
    }

    /// <summary>Builds one bill's data package from one request object.</summary>
    public class BuilderBillData
    {
        public ServiceContext ServiceContext { get; set; }
        public IBillModel Model { get; set; }
        public BusinessInfo BillBusinessInfo { get; set; }
        public bool IsVerifyBaseDataField { get; set; }
        public bool IsNumberSearch { get; set; }
        protected MapFlexFieldHelper _mapFlexFieldHelper;
        public virtual void Execute() { }

        private DynamicObject Target(DynamicObject target) { return target ?? Model.DataObject; }
        protected void SetMulField(Field field, DynamicObject target, object value, int rowIndex) { Target(target)[field.PropertyName] = value is DBNull ? null : value; }
        protected void SetLotAndBaseDataTextField(Field field, DynamicObject target, object value, int rowIndex) { Target(target)[field.PropertyName] = value is DBNull ? null : value; }
        /// <summary>Sets a base-data field from its referenced object's values (its pk among them).</summary>
        protected void SetBaseDataField(BaseDataField field, DynamicObject target, Dictionary<string, object> value, int rowIndex)
        {
            var pkName = field.LookUpObject?.PkFieldName ?? "FID";
            var id = value.FirstOrDefault(p => string.Equals(p.Key, pkName, StringComparison.OrdinalIgnoreCase) || string.Equals(p.Key, field.Key, StringComparison.OrdinalIgnoreCase)).Value ?? value.Values.FirstOrDefault();
            Target(target)[field.PropertyName + "_Id"] = id is DBNull ? null : id;
        }
        protected void SetSimpleProperty(Field field, DynamicObject target, object value, int rowIndex)
        {
            Target(target)[field.PropertyName] = field is MultiLangTextField && value != null ? new LocaleValue(value.ToString()) : value;
        }
        protected void ReSortSeqField(DynamicObjectCollection rows) { for (int i = 0; i < rows.Count; i++) rows[i]["Seq"] = i + 1; }
        /// <summary>The host sums entry amounts into head totals here; the stand-in's forms define no totals.</summary>
        protected void SummaryDataAndFill() { }
    }

    /// <summary>Saves request objects as bills of one form, one model each, through its builder.</summary>
    public class BatchSaveService
    {
        protected Context _ctx;
        protected bool _ignoreSingleError;
        protected bool _isDeleteEntry;
        protected int _threadCount = 1;
        protected List<IOperationResult> results = new List<IOperationResult>();

        public BatchSaveService(Context ctx, string formId)
        {
            _ctx = ctx;
            BillBusinessInfo = MetaDataService.Definition(formId)?.Metadata.BusinessInfo ?? throw new ArgumentException("unknown form " + formId);
        }

        public BusinessInfo BillBusinessInfo { get; protected set; }
        protected virtual BuilderBillData GetBillDataBuilder() { return new BuilderBillData(); }

        /// <summary>Builds each request object's bill and saves it; one result for all.</summary>
        protected IOperationResult Save(List<object> dataObjects, bool invokeSynSave, bool needUpdateFields)
        {
            var result = new OperationResult();
            foreach (var request in dataObjects)
            {
                var builder = GetBillDataBuilder();
                builder.ServiceContext = new ServiceContext { RequestDTO = request };
                builder.Model = new BillModel(_ctx, BillBusinessInfo);
                builder.BillBusinessInfo = BillBusinessInfo;
                builder.Execute();
                if (builder.Model.DataObject == null) continue;
                result.MergeResult(builder.Model.Save());
            }
            return result;
        }

        /// <summary>Puts the collected results into the response.</summary>
        protected void CreateResult(Dictionary<string, object> saveResult)
        {
            var all = new OperationResult();
            foreach (var r in results) all.MergeResult(r);
            saveResult["ResponseStatus"] = ResultConvertor.ResultConvert(all);
        }
    }
}
