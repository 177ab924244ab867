// Stand-in for the host platform: operation results, validators and the operation plug-in base
// with its event arguments.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core
{
    /// <summary>One selected data object of an operation, with its place in the selection.</summary>
    public class ExtendedDataEntity
    {
        public ExtendedDataEntity(DynamicObject dataEntity, int dataEntityIndex, int rowIndex)
        {
            DataEntity = dataEntity; DataEntityIndex = dataEntityIndex; RowIndex = rowIndex;
        }
        public DynamicObject DataEntity { get; }
        public int DataEntityIndex { get; }
        public int RowIndex { get; }
        public string BillNo { get; set; }
        public object this[string name]
        {
            get { return DataEntity[name]; }
            set { DataEntity[name] = value; }
        }
    }
}

namespace Kingdee.BOS.Core.Validation
{
    public enum ErrorLevel { Warning, Error, FatalError }

    public class ValidationErrorInfo
    {
        public ValidationErrorInfo(string displayToFieldKey, string billPKID, int dataEntityIndex, int rowIndex, string id, string message, string title, ErrorLevel level, bool flag = false, object extra1 = null, object extra2 = null, int extra3 = 0)
        {
            DisplayToFieldKey = displayToFieldKey; BillPKID = billPKID; DataEntityIndex = dataEntityIndex; RowIndex = rowIndex;
            Id = id; Message = message; Title = title; Level = level;
        }
        public string DisplayToFieldKey { get; set; }
        public string BillPKID { get; set; }
        public int DataEntityIndex { get; set; }
        public int RowIndex { get; set; }
        public string Id { get; set; }
        public string Message { get; set; }
        public string Title { get; set; }
        public ErrorLevel Level { get; set; }
    }

    public class ValidateContext
    {
        public BusinessInfo BusinessInfo { get; set; }
        public List<ValidationErrorInfo> Errors { get; } = new List<ValidationErrorInfo>();
        public void AddError(object dataEntity, ValidationErrorInfo error) { Errors.Add(error); }
        public bool HaveError() { return Errors.Count > 0; }
    }

    public abstract class AbstractValidator
    {
        public string EntityKey { get; set; }
        /// <summary>The session of the operation that runs the validator.</summary>
        public Kingdee.BOS.Context Context { get; set; }
        public virtual void Validate(Kingdee.BOS.Core.ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Kingdee.BOS.Context ctx) { }
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    public enum MessageType { Normal, Info, Success, Warning, Attention }
    public enum OperationStatus { ADDNEW, EDIT, VIEW }
    public enum FormOperationEnum { Save, Submit, Audit }

    public class OperateResult
    {
        public bool SuccessStatus { get; set; }
        public string Name { get; set; }
        public string Message { get; set; }
        public MessageType MessageType { get; set; }
        public object PKValue { get; set; }
        public string Number { get; set; }
    }

    public class OperateResultCollection : List<OperateResult> { }

    public interface IOperationResult
    {
        bool IsSuccess { get; set; }
        string FormTitle { get; set; }
        OperateResultCollection OperateResult { get; }
        List<ValidationErrorInfo> ValidationErrors { get; }
        IEnumerable<DynamicObject> SuccessDataEnity { get; set; }
        Dictionary<object, DynamicObject> MapSuccessDataEnityIndex { get; }
    }

    public class OperationResult : IOperationResult
    {
        public OperationResult() { }
        public OperationResult(DynamicObject[] dataEntities) { SuccessDataEnity = dataEntities; }
        public bool IsSuccess { get; set; } = true;
        public string FormTitle { get; set; }
        public OperateResultCollection OperateResult { get; } = new OperateResultCollection();
        public List<ValidationErrorInfo> ValidationErrors { get; } = new List<ValidationErrorInfo>();
        public IEnumerable<DynamicObject> SuccessDataEnity { get; set; }
        public Dictionary<object, DynamicObject> MapSuccessDataEnityIndex { get; } = new Dictionary<object, DynamicObject>();
    }

    public class SaveOperationResult : OperationResult { }

    public static class OperationResultExt
    {
        /// <summary>Adds the other result's rows, errors and objects to the first; success only while both succeed.</summary>
        public static void MergeResult(this IOperationResult result, IOperationResult other)
        {
            if (result == null || other == null) return;
            result.IsSuccess = result.IsSuccess && other.IsSuccess;
            result.OperateResult.AddRange(other.OperateResult);
            result.ValidationErrors.AddRange(other.ValidationErrors);
            if (other.SuccessDataEnity != null)
                result.SuccessDataEnity = (result.SuccessDataEnity ?? Enumerable.Empty<DynamicObject>()).Concat(other.SuccessDataEnity).ToArray();
            foreach (var pair in other.MapSuccessDataEnityIndex) result.MapSuccessDataEnityIndex[pair.Key] = pair.Value;
        }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.Args
{
    public class PreparePropertysEventArgs
    {
        public List<string> FieldKeys { get; } = new List<string>();
    }
    public class AddValidatorsEventArgs
    {
        public List<AbstractValidator> Validators { get; } = new List<AbstractValidator>();
    }
    public class BeforeExecuteOperationTransaction
    {
        public BeforeExecuteOperationTransaction(IEnumerable<Kingdee.BOS.Core.ExtendedDataEntity> selectedRows) { SelectedRows = selectedRows; }
        public IEnumerable<Kingdee.BOS.Core.ExtendedDataEntity> SelectedRows { get; }
    }
    public class BeginOperationTransactionArgs
    {
        public BeginOperationTransactionArgs(DynamicObject[] dataEntitys) { DataEntitys = dataEntitys; }
        public DynamicObject[] DataEntitys { get; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn
{
    using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
    public abstract class AbstractOperationServicePlugIn
    {
        public Kingdee.BOS.Context Context { get; set; }
        public virtual void OnPreparePropertys(PreparePropertysEventArgs e) { }
        public virtual void OnAddValidators(AddValidatorsEventArgs e) { }
        public virtual void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e) { }
        public virtual void BeginOperationTransaction(BeginOperationTransactionArgs e) { }
    }
}
