/*
 * Handles enabling business-document mapping records. It loads the entry fields FBDType and
 * FSourceBill and adds a check with two parts. First, every entry that names a custom SQL title
 * must name one that exists in T_BAS_CUSTOMSQL. Second, the record's connection and bill must
 * match a row in T_BAS_BILLEDIMAP whose start status is "A". The titles for the whole batch are
 * checked in one query and the mapping status is read in one joined query, then each record is
 * tested against both results. If no error is recorded, the schedule status for "BAS_BillMap" is
 * set to data removal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App.IntegrationService.PlugIn
{
    /// <summary>
    /// 业务单据启用插件
    /// </summary>
    [Description("业务单据启用插件")]
    public class BsBillMapEnablePlugin : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 添加要显示的字段名
        /// </summary>
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // These entry fields are read under the keys BDType and SourceBill when the entry's
            // custom SQL title is worked out.
            e.FieldKeys.Add("FBDType");
            e.FieldKeys.Add("FSourceBill");

            base.OnPreparePropertys(e);
        }

        /// <summary>
        /// 添加校验器
        /// </summary>
        /// <param name="e"></param>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            base.OnAddValidators(e);
            e.Validators.Add(new EDIExistsValidator() { EntityKey = "FBillHead" });
        }
    }

    /// <summary>
    /// 启用检查器
    /// </summary>
    public class EDIExistsValidator : AbstractValidator
    {
        /// <summary>
        /// 操作校验
        /// </summary>
        /// <param name="dataEntities">当前单据数据包，一次操作可能多张单据</param>
        /// <param name="validateContext">校验器上下文</param>
        /// <param name="ctx">上下文信息</param>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            var ids = dataEntities.Select(dataEntity => Convert.ToInt64(dataEntity["Id"])).Distinct().ToArray();
            var enabledSet = new HashSet<long>();
            // Each batch record is matched to mapping rows through its database connection and
            // bill; a record with no matching row returns nothing.
            string sql = " select A.FID, C.FSTARTSTATUS from T_BAS_BsBillMap A inner join TABLE(fn_StrSplit(@IDS,',',1)) B on A.FID = B.FID inner join T_BAS_BILLEDIMAP C on A.FDBCONNECTION = C.FCONNECTID AND A.FBILL = C.FFORMID ";

            var sqlParam = new SqlParam("@IDS", KDDbType.udt_inttable, ids);
            var disabledSet = new HashSet<long>();

            // 检查平台是否存在自定义SQL
            var notExistCustomSqlTitles = GetNotExistCustomSQLTitle(dataEntities, ctx);
            
            using (var reader = DBUtils.ExecuteReader(ctx,sql, sqlParam))
            {
                while (reader.Read())
                {
                    // Only "A" counts as enabled; any other value, null included, counts as
                    // disabled. A record with several mapping rows can land in both sets.
                    var openStatus = reader["FSTARTSTATUS"] as string;
                    if (openStatus == "A")
                    {
                        enabledSet.Add(Convert.ToInt64(reader["FID"]));
                    }
                    else
                    {
                        disabledSet.Add(Convert.ToInt64(reader["FID"]));
                    }
                }
            }
            foreach (var dataEntity in dataEntities)
            {
                var id = Convert.ToInt64(dataEntity["Id"]);
                var entityMaps = dataEntity["EMapEntity"] as DynamicObjectCollection;
                
                // The missing-title error and a mapping error can both be added to the same
                // record.
                var missingSqlTitles = VerifyNotExistCustomSQL(entityMaps, notExistCustomSqlTitles);
                if (missingSqlTitles.Count > 0)
                {
                    var message = new StringBuilder();
                    message.AppendLine(ResManager.LoadKDString("以下自定义SQL不存在，不能启用！","0025340000008504"));
                    message.AppendLine(string.Join(", ", missingSqlTitles));
                    AddError(validateContext, dataEntity, message.ToString());
                }
                // A record with only disabled mappings gets the "enable" error; one with no
                // mapping at all gets the "set up" error.
                if (disabledSet.Contains(id))
                {
                    // The disabled test comes first, so a record found in both sets gets the
                    // "enable first" error.
                    AddError(validateContext, dataEntity, ResManager.LoadKDString("请先启用映射关系设置！", "0025340000007299"));
                }
                else if (!enabledSet.Contains(id))
                {
                    AddError(validateContext, dataEntity, ResManager.LoadKDString("请先进行映射关系设置！", "0025340000007300"));
                }
            }
            //计划状态修改
            if (!validateContext.HaveError())
            {
                ScheduleStatus dbStatus = ScheduleStatus.DATA_REMOVAL;
                Kingdee.BOS.ServiceHelper.ScheduleBusinessServiceHelper.UpdateScheduleStatus(base.Context, "BAS_BillMap", dbStatus);
            }
        }
        /// <summary>
        /// 验证不存在的自定义SQL
        /// </summary>
        /// <param name="eMapEntity"></param>
        /// <param name="notExistCustomSqlTitles"></param>
        /// <returns></returns>
        private List<string> VerifyNotExistCustomSQL(DynamicObjectCollection eMapEntity, HashSet<string> notExistCustomSqlTitles)
        {
            var returnList = new List<string>();
            foreach (var dataEntity in eMapEntity)
            {
                var sourceBd = GetCustomSqlTitle(dataEntity);
                // Blank titles, meaning the entry is not a custom SQL entry, are never reported.
                if (!string.IsNullOrWhiteSpace(sourceBd) && notExistCustomSqlTitles.Contains(sourceBd))
                {
                    returnList.Add(sourceBd);
                }
            }

            return returnList;
        }

        /// <summary>
        /// 获取自定义SQL标题
        /// </summary>
        /// <param name="dataEntity"></param>
        /// <returns></returns>
        private string GetCustomSqlTitle(DynamicObject dataEntity)
        {
            // Returns an empty string for a missing type, a type other than "2", or a blank title,
            // so callers test the result with IsNullOrWhiteSpace.
            var bdType = dataEntity["BDType"];
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(bdType))
            {
                return string.Empty;
            }

            if (bdType.ToString() !=
                "2") //非基础数据自定义SQL，e.g."基础数据", "业务单据"，只有自定义SQL时才属检查范围内
            {
                return string.Empty;
            }

            var sourceBill = dataEntity["SourceBill"]; //自定义SQL标题
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(sourceBill))
            {
                return string.Empty;
            }

            return sourceBill.ToString();
        }

        /// <summary>
        /// 获取不存在的自定义SQLTitle
        /// </summary>
        /// <param name="dataEntities"></param>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private HashSet<string> GetNotExistCustomSQLTitle(ExtendedDataEntity[] dataEntities, Context ctx)
        {
            // Example: entries request "A", "B", "A" and only "A" is stored, so the result is
            // {"B"}.
            var resultSet = new HashSet<string>();
            var requestedTitles = new List<string>();
            
            // 获取所有自定义SQL标题
            foreach (var dataEntity in dataEntities)
            {
                var entityMaps = dataEntity["EMapEntity"] as DynamicObjectCollection;
                foreach (var item in entityMaps)
                {
                    var requestedTitle = GetCustomSqlTitle(item);
                    if (!string.IsNullOrWhiteSpace(requestedTitle))
                    {
                        requestedTitles.Add(requestedTitle);
                    }
                }
            }
            
            if (requestedTitles.Count == 0)
            {
                // With no titles requested, the database query is skipped and an empty set is
                // returned.
                return resultSet;
            }

            var existSqlTitles=new HashSet<string>();

            // Returns the stored titles that equal any requested title; titles not returned are
            // treated as missing.
            const string sql = "SELECT FSQLTITLE FROM T_BAS_CUSTOMSQL WHERE EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@SQLTITLES,',',3)) B WHERE B.FID=T_BAS_CUSTOMSQL.FSQLTITLE) ";
            using (var reader = DBUtils.ExecuteReader(ctx, sql, new SqlParam("@SQLTITLES", KDDbType.udt_varchartable, requestedTitles.Distinct().ToArray())))
            {
                while (reader.Read())
                {
                    var title = reader["FSQLTITLE"];
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(title))
                    {
                        continue;
                    }
                    
                    existSqlTitles.Add(title.ToString());
                }
            }

            // Duplicates in requestedTitles collapse in the result set.
            foreach (var requestedTitle in requestedTitles)
            {
                if (existSqlTitles.Contains(requestedTitle))
                {
                    continue;
                }
                resultSet.Add(requestedTitle);
            }

            return resultSet;
        }

        /// <summary>
        /// 添加错误
        /// </summary>
        /// <param name="validateContext"></param>
        /// <param name="dataEntity"></param>
        /// <param name="allert"></param>
        private void AddError(ValidateContext validateContext, ExtendedDataEntity dataEntity, string allert)
        {
            // The record's Id serves as both key values and as the error id, and its Number is
            // passed along with the message.
            string pkValue = dataEntity["Id"].ToString();
            string number = dataEntity["Number"].ToString();
            ValidationErrorInfo errorInfo = new ValidationErrorInfo(pkValue, pkValue,
                dataEntity.DataEntityIndex, dataEntity.RowIndex, pkValue, allert, number, ErrorLevel.FatalError);
            validateContext.AddError(dataEntity.DataEntity, errorInfo);
        }
    }
}
