/*
 * Runs a sequence of base data sync solutions described by one plan object. SyncData reads
 * solution ids from the plan's BDSyncPlanScope rows and loads those solutions as objects of the
 * BAS_BsBaseDataSync form type. It orders them by the SEQ of the matching BDSyncPlanOrder rows and
 * hands each one to its own BillMaper, gathering the results into BillOperationResult. The context
 * and plan object must be set through the two-argument constructor or InitSyncInfo before SyncData
 * is called. The parameterless constructor, which NewSync uses, leaves both null.
 */
using System;
using System.Data;
using Kingdee.BOS.Core.Metadata;
using System.Runtime.CompilerServices;
using Kingdee.BOS.Orm;
using System.Collections.Generic;
using Kingdee.BOS.Log;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata.FormElement;
using System.Linq;
using Kingdee.BOS.Util;
using Newtonsoft.Json;
using Kingdee.BOS.JSON;

namespace Kingdee.BOS.App.IntegrationService
{
    internal class BDPlanner : ISync
    {
        private Context _ctx;
        private DynamicObject _billMapDObj;

        public BDPlanner(Context ctx, DynamicObject billMapDObj)
        {
            InnerInitSyncInfo(ctx, billMapDObj);
        }

        public BDPlanner() { }

        public void SyncData()
        {
            IMetaDataService metaDataService = ServiceHelper.GetService<IMetaDataService>();
            // The loaded form's business info supplies the dynamic object type that the solution
            // ids are read back as below.
            BusinessInfo solutionBusinessInfo = ((FormMetadata)metaDataService.Load(_ctx, "BAS_BsBaseDataSync", true)).BusinessInfo;
            DynamicObjectCollection planScopes = _billMapDObj["BDSyncPlanScope"] as DynamicObjectCollection;
            var ids = new List<object>();
            foreach (var scope in planScopes)
            {
                var id = scope["FSyncSolution_Id"];
                // Scope rows without a solution are skipped, and Distinct later removes ids
                // repeated across rows, so each solution is loaded once.
                if (id != null)
                {
                    ids.Add(id);
                }
            }


            IViewService viewService = ServiceHelper.GetService<IViewService>();
            var solutions = viewService.Load(_ctx, ids.Distinct().ToArray(), solutionBusinessInfo.GetDynamicObjectType());
            var orders = _billMapDObj["BDSyncPlanOrder"] as DynamicObjectCollection;

            // Only solutions with a matching order row are kept, and a solution matched by two
            // order rows runs twice. A null SEQ converts to 0, and ties keep their join order
            // because OrderBy is stable.
            var syncSolutions = solutions.
                Join(orders, solution => solution["FBill_Id"] as string, order => order["SeqBaseID_Id"] as string, (solution, order) => new { solution, order }).
                OrderBy(d => Convert.ToInt64(d.order["SEQ"])).
                Select(d => d.solution).ToList();

            foreach (var solution in syncSolutions)
            {
                var billMaper = new BillMaper();
                billMaper.InitSyncInfo(_ctx, solution);
                billMaper.SyncData();
                if (billMaper.BillOperationResult != null)
                {
                    // The first non-null result object is adopted as is, and each later result is
                    // merged into that same object.
                    if (this.BillOperationResult == null)
                    {
                        this.BillOperationResult = billMaper.BillOperationResult;
                    }
                    else
                    {
                        this.BillOperationResult.MergeResult(billMaper.BillOperationResult);
                    }
                }
            }
        }

        public IOperationResult BillOperationResult { get; set; }

        public void InitSyncInfo(Context ctx, DynamicObject billMapDObj)
        {
            InnerInitSyncInfo(ctx, billMapDObj);
        }

        private void InnerInitSyncInfo(Context ctx, DynamicObject billMapDObj)
        {
            this._ctx = ctx;
            this._billMapDObj = billMapDObj;
        }

        public ISync NewSync()
        {
            return new BDPlanner();
        }
    }
}
