/*
 * Adds two checks to saving a mapping record, and each rejects a record whose key clashes with
 * another stored mapping row or with another record in the same batch. The first check keys on the
 * scheme code and queries T_BAS_BILLEDIMAP for matching codes, leaving out the batch's own ids.
 * The second keys on the source connection plus the object type, copying the batch into a
 * temporary table and joining it against the same table. Each check gathers the clashing keys into
 * a set, plus a map from each key to the form id behind the clash. It then walks the batch again
 * and adds one fatal error to each record whose key is in the set, with the WISE wording when that
 * form id is "Bas_WiseBillEDIMap".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App.IntegrationService.PlugIn
{
    /// <summary>
    /// 基本信息设置保存插件
    /// </summary>
    [Description("基本信息设置保存插件")]
    public class BillEDIMapSavePlugins : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 添加校验器
        /// </summary>
        /// <param name="e"></param>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            //添加校验器：【方案编码】
            e.Validators.Add(new BillEDIMapNumberUniqueValidator() { EntityKey = "FBillHead" });
            // Both checks run on the header entity and do not depend on each other, so a record
            // can get an error from each.
            e.Validators.Add(new BillEDIConnectFormIdUniqueValidator() { EntityKey = "FBillHead" });
            base.OnAddValidators(e);
        }
    }

    /// <summary>
    /// Rejects a record whose FNumber is already held by a stored mapping row with another id, or
    /// by another record in the same save.
    /// </summary>
    class BillEDIMapNumberUniqueValidator : AbstractValidator
    {
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // Ids are collected so that a record being saved again is not matched against its own
            // stored row.
            List<long> ids = new List<long>();
            List<string> numbers = new List<string>();
            foreach (var dataEntity in dataEntities)
            {
                numbers.Add(dataEntity["FNumber"] as string);
                ids.Add(Convert.ToInt64(dataEntity["Id"]));
            }
            List<SqlParam> parameters = new List<SqlParam>();
            // The lists are passed as table-valued parameters after removing duplicates, so the
            // query sees each code or id once.
            parameters.Add(new SqlParam("@Numbers", KDDbType.udt_varchartable, numbers.Distinct().ToArray()));
            parameters.Add(new SqlParam("@IDS", KDDbType.udt_inttable, ids.Distinct().ToArray()));
            HashSet<string> existNumberSet = new HashSet<string>();
            Dictionary<string, string> existNumberTypeMap = new Dictionary<string, string>();
            // Example: a batch record Id 7 with code "M01", and stored rows Id 7 and Id 9 that
            // both hold "M01". The NOT EXISTS on @IDS drops row 7, row 9 is returned, and "M01"
            // becomes a clash.
            using (var reader = DBUtils.ExecuteReader(ctx, "select FNUMBER, FOBJECTTYPEID from T_BAS_BILLEDIMAP where EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@Numbers, ',',3)) B WHERE B.FID=T_BAS_BILLEDIMAP.FNUMBER) and not EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@IDS, ',',1)) B WHERE B.FID=T_BAS_BILLEDIMAP.FID) ", parameters))
            {
                while (reader.Read())
                {
                    var number = reader["FNumber"] as string;
                    existNumberSet.Add(number);
                    // Several stored rows may share a FNUMBER; any of them names the clash.
                    existNumberTypeMap[number] = reader["FOBJECTTYPEID"].ToString();
                }
            }
            // A scheme code given to more than one record of the batch clashes as well.
            foreach (var number in numbers.GroupBy(n => n).Where(g => g.Count() > 1).Select(g => g.Key))
            {
                existNumberSet.Add(number);
                // Within-batch duplicates take the id of the form doing the save, which replaces
                // any form id read from the database for that code.
                existNumberTypeMap[number] = validateContext.BusinessInfo.GetForm().Id;
            }
            foreach (var dataEntity in dataEntities)
            {
                string number = dataEntity["FNumber"] as string;
                if (existNumberSet.Contains(number))
                {
                    // Every code put in the set was also given a map entry, so this lookup finds a
                    // value.
                    var formId = existNumberTypeMap[number];
                    string allert;
                    if (formId == "Bas_WiseBillEDIMap")
                        allert = string.Format(ResManager.LoadKDString("方案编码为“{0}”的WISE映射关系设置已存在！", "0025340000007878"), number);
                    else
                        allert = string.Format(ResManager.LoadKDString("方案编码为“{0}”的映射关系设置已存在！", "0025340000007879"), number);
                    // Each record holding a clashing code gets its own error, so both records of a
                    // duplicated pair fail.
                    ValidationErrorInfo errorInfo = new ValidationErrorInfo(dataEntity["Id"].ToString(), dataEntity["Id"].ToString(),
                        dataEntity.DataEntityIndex, dataEntity.RowIndex, "E1", allert, number, ErrorLevel.FatalError);
                    validateContext.AddError(dataEntity, errorInfo);
                }
            }
        }
    }

    /// <summary>
    /// Rejects a record whose pair of connection and object type is already used by another stored
    /// mapping row, or by another record in the same save.
    /// </summary>
    class BillEDIConnectFormIdUniqueValidator : AbstractValidator
    {
        /// <summary>
        /// The DataTable takes the temporary table's name because the bulk insert gets no other
        /// target name.
        /// </summary>
        private DataTable GetTable(string tmpTable)
        {
            DataTable table = new DataTable(tmpTable);

            DataColumn column = new DataColumn();
            column.DataType = typeof(long);
            column.ColumnName = "FCONNECTID";
            table.Columns.Add(column);

            column = new DataColumn();
            column.DataType = typeof(string);
            column.ColumnName = "FFORMID";
            table.Columns.Add(column);

            column = new DataColumn();
            column.DataType = typeof(long);
            column.ColumnName = "FID";
            table.Columns.Add(column);

            return table;
        }

        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            var service = ServiceHelper.GetService<IDBService>();
            // A fresh temporary table name is taken for this run; the try below drops that table
            // on both the normal and the failing path.
            string tmpTable = IntegrationInitServer.IntegrationInitHelper.GetTempTableName(ctx, "1");
            try
            {
                DataTable table = GetTable(tmpTable);
                foreach (ExtendedDataEntity dataEntity in dataEntities)
                {
                    DataRow row = table.NewRow();
                    // Reference ids are copied as they are from each record, one row per record,
                    // with the record's own Id so the join can exclude it.
                    row["FCONNECTID"] = dataEntity["FConnection_Id"];
                    row["FFORMID"] = dataEntity["FObjectType_Id"];
                    row["FID"] = dataEntity["Id"];
                    table.Rows.Add(row);
                }
                // The table must exist before BulkInserts fills it, so creation waits until the
                // rows are ready.
                DBUtils.Execute(ctx, string.Format("create table {0}(FID int, FCONNECTID int, FFORMID varchar(36))", tmpTable));
                DBUtils.BulkInserts(ctx, table);
                HashSet<string> connectAndFormIds = new HashSet<string>();
                Dictionary<string, string> connectAndFormMap = new Dictionary<string, string>();
                // Example: batch record Id 5 with pair (100, "X"). A stored row Id 5 with that
                // pair is skipped by T0.FID != T1.FID, while a stored row Id 8 with it makes
                // "100,X" a clash.
                using (var reader = DBUtils.ExecuteReader(ctx,
                    string.Format(
                        "select T0.FCONNECTID, T0.FFORMID, FOBJECTTYPEID from T_BAS_BILLEDIMAP T0 inner join {0} T1 on T0.FCONNECTID = T1.FCONNECTID and T0.FFORMID =  T1.FFORMID and T0.FID != T1.FID",
                        tmpTable)))
                {
                    while (reader.Read())
                    {
                        // The key is "connectId,formId". The entity loop below builds its key the
                        // same way, so the two formats must stay identical.
                        var connectAndFormId = reader["FCONNECTID"].ToString() + "," + reader["FFORMID"].ToString();
                        connectAndFormIds.Add(connectAndFormId);
                        // One pair may match more than one stored row or more than one batch row;
                        // any of them names the clash.
                        connectAndFormMap[connectAndFormId] = reader["FOBJECTTYPEID"].ToString();
                    }
                }
                // A connection-plus-form pair given to more than one record of the batch clashes as well.
                foreach (var pair in dataEntities.GroupBy(d => d["FConnection_Id"] + "," + d["FObjectType_Id"]).Where(g => g.Count() > 1).Select(g => g.Key))
                {
                    // The current form id replaces any stored form id for the same pair.
                    connectAndFormIds.Add(pair);
                    connectAndFormMap[pair] = validateContext.BusinessInfo.GetForm().Id;
                }
                foreach (var dataEntity in dataEntities)
                {
                    var connectId = dataEntity["FConnection_Id"].ToString();
                    var formId = dataEntity["FObjectType_Id"].ToString();

                    string connectAndFormId = connectId + "," + formId;
                    string number = dataEntity["FNumber"] as string;
                    if (connectAndFormIds.Contains(connectAndFormId))
                    {
                        var objType = connectAndFormMap[connectAndFormId];
                        // If no connection object is loaded, the connection name in the message is
                        // empty.
                        string fConnectName = (dataEntity["FConnection"] as DynamicObject) == null ? "" : (dataEntity["FConnection"] as DynamicObject)["Name"].ToString();
                        string fObjectTypeName = (dataEntity["FObjectType"] as DynamicObject)["Name"].ToString();
                        string allert;
                        // The form id recorded for the clash decides between the WISE message and
                        // the general one.
                        if (objType == "Bas_WiseBillEDIMap")
                            allert = string.Format(ResManager.LoadKDString("源系统连接“{0}”下，“{1}”的WISE映射关系设置已存在！", "0025340000007880"), fConnectName, fObjectTypeName);
                        else
                            allert = string.Format(ResManager.LoadKDString("源系统连接“{0}”下，“{1}”的映射关系设置已存在！", "0025340000007881"), fConnectName, fObjectTypeName);

                        ValidationErrorInfo errorInfo = new ValidationErrorInfo(dataEntity["Id"].ToString(), dataEntity["Id"].ToString(),
                            dataEntity.DataEntityIndex, dataEntity.RowIndex, "E1", allert, number, ErrorLevel.FatalError);
                        validateContext.AddError(dataEntity, errorInfo);
                    }
                }
                // On success the temporary table is emptied and dropped before the method returns.
                if (DBUtils.IsExistTable(ctx, tmpTable))
                {
                    DBUtils.Execute(ctx, string.Format("TRUNCATE TABLE {0}", tmpTable));
                    DBUtils.Execute(ctx, string.Format("drop table {0}", tmpTable));
                }
            }
            catch (Exception ex)
            {
                // The same cleanup runs on failure, and the exception is rethrown so the save
                // still fails.
                if (DBUtils.IsExistTable(ctx, tmpTable))
                {
                    DBUtils.Execute(ctx, string.Format("TRUNCATE TABLE {0}", tmpTable));
                    DBUtils.Execute(ctx, string.Format("drop table {0}", tmpTable));
                }
                throw ex;
            }
        }
    }
}
