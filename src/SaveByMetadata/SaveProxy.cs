/*
 * Saves a batch of bills one object at a time through the base BatchSaveService. Each bill that
 * saves is then submitted, and each one that submits is audited. The results of every step are
 * gathered per object. For sync objects, GenMessage turns any failure into a row of the root
 * entity's message table, and that table is bulk-inserted once after the loop. Failures are
 * reported inside the returned dictionary rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.WebApi.FormService;
using Kingdee.BOS.App.Data;

namespace Kingdee.BOS.App.IntegrationService.SaveByMetadata
{
    /// <summary>
    /// 批量保存服务类
    /// </summary>
    public class SaveProxy : BatchSaveService
    {
        /// <summary>
        /// Placeholders {0}, {1}, {2} and {4} are quoted as string literals, while {3} is inserted
        /// raw, so FDetail takes whatever expression is supplied.
        /// </summary>
        string selectFieldTemplate = " '{0}' as FTable, '{1}' as FField,  '{2}' as FBaseDataType, {3} as FDetail, '{4}' as FDetailType ";
        /// <summary>
        /// All setup goes to the base constructor; _ctx and BillBusinessInfo used below come from
        /// BatchSaveService.
        /// </summary>
        public SaveProxy(Context ctx, string formId) : base(ctx, formId)
        {

        }

        /// <summary>
        /// Always returns a dictionary with the single key "Result", whose value is the saveResult
        /// dictionary filled below.
        /// </summary>
        public Dictionary<string, object> SaveBills(List<object> dataObjects)
        {
            var saveResult = new Dictionary<string, object>();
            var response = new Dictionary<string, object>();
            // saveResult is added before it is filled; because it is the same object, later
            // entries show up in the returned response.
            response.Add("Result", saveResult);
            try
            {
                var invokeSynSave = true;
                var needUpDateFields = true;
                _ignoreSingleError = false;

                // A null list returns at once with a failed ResponseStatus and a sample Model
                // format. An empty list instead skips the loop and reaches CreateResult.
                if (dataObjects == null)
                {
                    IOperationResult operationResult = new SaveOperationResult();
                    operationResult.IsSuccess = false;
                    operationResult.OperateResult.Add(new OperateResult()
                    {
                        SuccessStatus = false,
                        Message = ResManager.LoadKDString("Model参数没有正确提供，请提供正确格式的Model数据包。格式例如", "0025340000007884",
                            SubSystemType.IMP) + "\"Model\":[{\"FID\":\"0\"},{\"FID\":\"0\"}]"
                    });
                    saveResult.Add("ResponseStatus", ResultConvertor.ResultConvert(operationResult));
                    return response;
                }

                _isDeleteEntry = true;
                // The thread count is capped at 10 only when there are more than 10 objects, e.g.
                // 11 objects gives 10. With 10 or fewer, the base value stays.
                if (dataObjects.Count > 10)
                {
                    _threadCount = 10;
                }

                BillSyncEntity billSyncEntity = null;
                foreach (var data in dataObjects)
                {
                    var resultCollection = new List<IOperationResult>();
                    try
                    {
                        // Each object is saved in its own one-item list, so a throw for one object
                        // is caught below and the loop moves on to the next.
                        var saveResultInfo = Save(new List<object>() { data }, invokeSynSave, needUpDateFields);
                        resultCollection.Add(saveResultInfo);
                        //需要审核
                        if (saveResultInfo.IsSuccess)
                        {
                            // Only the keys the save reported in MapSuccessDataEnityIndex are
                            // submitted.
                            var submitResult = BusinessDataServiceHelper.Submit(_ctx, BillBusinessInfo, saveResultInfo.MapSuccessDataEnityIndex.Keys.ToArray(),
                                              FormOperationEnum.Submit.ToString(), null);
                            resultCollection.Add(submitResult);

                            if (submitResult.IsSuccess)
                            {
                                // Audit runs only on the keys that submit reported as successful.
                                var auditResult = BusinessDataServiceHelper.Audit(_ctx, BillBusinessInfo, submitResult.MapSuccessDataEnityIndex.Keys.ToArray(),
                                               OperateOption.Create());

                                resultCollection.Add(auditResult);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Results already added for this object, such as a successful save before
                        // a failed submit, are kept next to this error entry.
                        IOperationResult errorSaveResultInfo = new SaveOperationResult();
                        errorSaveResultInfo.IsSuccess = false;
                        errorSaveResultInfo.OperateResult.Add(new OperateResult() { SuccessStatus = false, Name = ex.Message, Message = ex.StackTrace });
                        resultCollection.Add(errorSaveResultInfo);
                    }
                    var syncObj = data as BillSynObject;
                    // Only BillSynObject items get a message row and have their results added to
                    // results; the results of other objects are not added here.
                    if (syncObj != null)
                    {
                        // Remembers the last sync object's root entity, whose MessageTable is
                        // bulk-inserted once after the loop.
                        billSyncEntity = syncObj.RootSyncEntity;
                        GenMessage(syncObj, resultCollection);
                        results.AddRange(resultCollection);
                    }
                }

                // Null when no BillSynObject was processed, and then nothing is inserted.
                if (billSyncEntity != null)
                {
                    DBUtils.BulkInserts(_ctx, billSyncEntity.MessageTable);
                }

                //变化集合转换
                CreateResult(saveResult);

                return response;

            }
            catch (Exception ex)
            {
                // Catches errors outside the per-object catch, such as from GenMessage or
                // BulkInserts, and reports them as a failed ResponseStatus.
                IOperationResult errorResult = new SaveOperationResult();
                errorResult.IsSuccess = false;
                errorResult.OperateResult.Add(new OperateResult() { SuccessStatus = false, Name = ex.Message, Message = ex.StackTrace });
                saveResult.Add("ResponseStatus", ResultConvertor.ResultConvert(errorResult));
                return response;
            }

        }


        /// <summary>
        /// 生成消息表
        /// </summary>
        private void GenMessage(BillSynObject billSynObject, List<IOperationResult> resultCollection)
        {
            // One message row per document whose steps failed, as the message table holds the
            // failures; key columns are copied from the source main-table row at CurIndex.
            var newMsgRow = billSynObject.RootSyncEntity.MessageTable.NewRow();
            // Each name in MessageFields must be a column of both MainTable and MessageTable,
            // since values are copied from the current source row to the message row by name.
            foreach (var field in billSynObject.RootSyncEntity.MessageFields)
            {
                newMsgRow[field] = billSynObject.RootSyncEntity.MainTable.Rows[billSynObject.CurIndex][field];
            }

            // Messages are gathered in the order of resultCollection (save, submit, audit, or an
            // error entry), with validation errors before operate results for each, one per line.
            var messageBuilder = new StringBuilder();
            //结果集中的消息
            foreach (var operationResult in resultCollection)
            {
                if (operationResult.ValidationErrors != null)
                {
                    foreach (var validationError in operationResult.ValidationErrors)
                    {
                        messageBuilder.AppendLine(validationError.Message);
                    }
                }
                if (operationResult.OperateResult != null)
                {
                    foreach (var operateResult in operationResult.OperateResult)
                    {
                        messageBuilder.AppendLine(operateResult.Message);
                    }
                }
            }

            // The four descriptive columns are blanked, and the whole combined text goes into
            // FDetailType.
            newMsgRow["FTable"] = "";
            newMsgRow["FField"] = "";
            newMsgRow["FBaseDataType"] = "";
            newMsgRow["FDetail"] = "";
            newMsgRow["FDetailType"] = messageBuilder.ToString();

            //增加日志
            if (resultCollection.Any(result => !result.IsSuccess))
            {
                billSynObject.RootSyncEntity.MessageTable.Rows.Add(newMsgRow);
            }
        }

        /// <summary>
        /// Supplies FieldMapper as the builder the base service uses to turn data objects into bill
        /// data.
        /// </summary>
        protected override BuilderBillData GetBillDataBuilder()
        {
            return new FieldMapper();
        }
    }
}
