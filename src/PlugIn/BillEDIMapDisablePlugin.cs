/*
 * Cleans up the per-record EDI result tables when base info settings are disabled. Before the
 * operation transaction, each selected record's EDI table name is read. If the name is set and the
 * table exists, truncate and drop statements are queued, and all of them are sent in a single
 * batch. MapDataValidator is registered on the header entity.
 */
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.ElementService;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.WebApi.ServicesStub;
using Kingdee.BOS.Log;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Util;
using Kingdee.BOS.Contracts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Kingdee.BOS.App.IntegrationService.PlugIn
{
    [Description("基本信息设置禁用插件")]
    public class BillEDIMapDisablePlugin : AbstractOperationServicePlugIn
    {
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            e.Validators.Add(new MapDataValidator() { EntityKey = "FBillHead" });
            base.OnAddValidators(e);
        }

        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // FEDITable holds the table name stored by the enable plug-in; loading it is what lets
            // DropEDITables find the table.
            e.FieldKeys.Add("FEDITable");
            e.FieldKeys.Add("FObjectType");
            base.OnPreparePropertys(e);
        }

        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            DropEDITables(e.SelectedRows);
            base.BeforeExecuteOperationTransaction(e);
        }

        private void DropEDITables(IEnumerable<ExtendedDataEntity> selectedRows)
        {
            List<string> sqlList = new List<string>();
            foreach (var selectedRow in selectedRows)
            {
                string ediTable = selectedRow["FEDITable"] as string;

                // Blank names and tables that no longer exist are skipped, so a record that was
                // never enabled, or is disabled twice, issues no statements.
                if (!string.IsNullOrWhiteSpace(ediTable) && DBUtils.IsExistTable(Context, ediTable))
                {
                    // For each table, truncate is queued first and drop second.
                    sqlList.Add(string.Format("TRUNCATE TABLE {0}", ediTable));
                    sqlList.Add(string.Format("drop table {0}", ediTable));
                }
            }

            if (sqlList.Count > 0)
            {
                // The batch size equals the statement count, so everything goes in one batch; when
                // there is nothing to clean, nothing is executed.
                DBUtils.ExecuteBatch(Context, sqlList, sqlList.Count);
            }
        }
    }
}
