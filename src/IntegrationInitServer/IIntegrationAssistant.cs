/*
 * Declares the contract for a point-to-point data initialization assistant. It reports a map table
 * name and a form ID, and says whether the form ID must be looked up in the bill map. It builds
 * the source query SQL and parsed field text from a bill row, then runs SynData against an
 * integration connection. Form metadata and context are passed in through write-only properties
 * and never read back through this interface.
 */
using System.Collections.Generic;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using System.Data.Common;
using Kingdee.BOS.BusinessEntity.Integration;
using Kingdee.BOS.Core.Metadata.ElementService;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS;
using Kingdee.BOS.Util;
using Kingdee.BOS.App;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.Metadata;
using Kingdee.BOS.Core;
using Kingdee.BOS.Log;
using Kingdee.BOS.WebApi.FormService;
using Kingdee.BOS.App.IntegrationService.SaveByMetadata;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Contracts;
using System.Security.Cryptography.X509Certificates;

namespace Kingdee.BOS.App.IntegrationService.IntegrationInitServer
{
    /// <summary>
    /// 数据装配处理接口
    /// 实现类需要点对点实现数据初始化业务逻辑
    /// </summary>
    internal interface IIntegrationAssistant
    {
        /// <summary>
        /// Read-only name of the table that holds this assistant's bill mapping.
        /// </summary>
        string BillMapTable { get; }

        /// <summary>
        /// Read-only form ID; NeedGetFormIDFromMap tells whether the bill map supplies it instead.
        /// </summary>
        string FormID { get; }

        /// <summary>
        /// 是否需要从单据对照关系中获取FormID
        /// </summary>
        bool NeedGetFormIDFromMap { get; }

        /// <summary>
        /// 复杂的解析处理
        /// </summary>
        /// <param name="bill">当前数据行</param>
        /// <param name="businessInfo">业务信息</param>
        string GetField(DynamicObject bill, BusinessInfo businessInfo);

        /// <summary>
        /// 源数据 查询Sql
        /// </summary>
        /// <returns></returns>
        string GetSql(List<string> fields, DynamicObject dObj, BusinessInfo businessInfo);

        /// <summary>
        /// Write-only; the caller injects the form metadata the assistant works against.
        /// </summary>
        FormMetadata BillFormMetadata { set; }

        /// <summary>
        /// Runs the sync for one bill map object over the given connection and reports success and
        /// messages as an IOperationResult.
        /// </summary>
        IOperationResult SynData(Context ctx, IntegrationConnection integrationConnection, BillMaperInitArgs billMaperInitArgs, DynamicObject billmapObj);

        /// <summary>
        /// Tells the caller whether SynData should run inside a transaction.
        /// </summary>
        bool NeedTransaction { get; }

        /// <summary>
        /// Write-only context, pushed in by the caller like BillFormMetadata.
        /// </summary>
        Context CTX { set; }
    }
}
