// Stand-in for the host platform: background tasks (run at once through their executor) and bill
// numbers.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Computing;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;

namespace Kingdee.BOS.StandIn
{
    public class BackAppService : IBackAppService
    {
        /// <summary>The tasks submitted since the boot, with the progress their executors reported.</summary>
        public static readonly List<ComputeContext> Tasks = new List<ComputeContext>();

        public void SubmitTask(Context ctx, BackAppTask task)
        {
            var context = new ComputeContext(task);
            lock (Tasks) Tasks.Add(context);
            task.Status = ComputeStatus.RUNNING;
            var executor = (IComputeTaskExecutor)Activator.CreateInstance(task.ExecutorType);
            try
            {
                executor.Execute(context);
                task.Status = ComputeStatus.COMPLETED;
            }
            catch (Exception e)
            {
                task.Status = ComputeStatus.FAILED;
                Kingdee.BOS.Log.Logger.Error("BackAppService", task.Title, e);
            }
        }
    }

    public class BusinessDataService : IBusinessDataService
    {
        /// <summary>New bill numbers of a form: its id and a number from the form's own sequence.</summary>
        public List<string> GetListBillNO(Context ctx, BusinessInfo businessInfo, string formId, int count, string billTypeId, string orgId)
        {
            return new DBService().GetSequenceInt64(ctx, "BILLNO_" + formId, count).Select(n => formId + n.ToString("D6")).ToList();
        }
    }
}
