// Stand-in for the host platform: the batch save API that SaveProxy and FieldMapper extend.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.WebApi.FormService
{
    public class ServiceContext
    {
        public object RequestDTO { get; set; }
    }

    public class MapFlexFieldHelper
    {
        public MapFlexFieldHelper(ServiceContext serviceContext, IBillModel model, BusinessInfo businessInfo) { }
        public void SetFlexValue(RelatedFlexGroupField field, DynamicObject target, object value, int rowIndex)
        { throw new NotSupportedException("save API: not yet stood in"); }
    }

    public static class ResultConvertor
    {
        public static object ResultConvert(IOperationResult result)
        {
            return new Dictionary<string, object> { { "IsSuccess", result.IsSuccess }, { "Errors", result.OperateResult } };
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
        protected void SetMulField(Field field, DynamicObject target, object value, int rowIndex) { throw new NotSupportedException("save API: not yet stood in"); }
        protected void SetLotAndBaseDataTextField(Field field, DynamicObject target, object value, int rowIndex) { throw new NotSupportedException("save API: not yet stood in"); }
        protected void SetBaseDataField(BaseDataField field, DynamicObject target, Dictionary<string, object> value, int rowIndex) { throw new NotSupportedException("save API: not yet stood in"); }
        protected void SetSimpleProperty(Field field, DynamicObject target, object value, int rowIndex) { throw new NotSupportedException("save API: not yet stood in"); }
        protected void ReSortSeqField(DynamicObjectCollection rows) { throw new NotSupportedException("save API: not yet stood in"); }
        protected void SummaryDataAndFill() { throw new NotSupportedException("save API: not yet stood in"); }
    }

    /// <summary>Saves request objects as bills of one form, one model each, through its builder.</summary>
    public class BatchSaveService
    {
        protected Context _ctx;
        protected bool _ignoreSingleError;
        protected bool _isDeleteEntry;
        protected int _threadCount = 1;
        protected List<IOperationResult> results = new List<IOperationResult>();
        public BatchSaveService(Context ctx, string formId) { _ctx = ctx; FormId = formId; }
        public string FormId { get; }
        public BusinessInfo BillBusinessInfo { get; protected set; }
        protected virtual BuilderBillData GetBillDataBuilder() { return new BuilderBillData(); }
        protected IOperationResult Save(List<object> dataObjects, bool invokeSynSave, bool needUpdateFields) { throw new NotSupportedException("save API: not yet stood in"); }
        protected void CreateResult(Dictionary<string, object> saveResult) { throw new NotSupportedException("save API: not yet stood in"); }
    }
}
