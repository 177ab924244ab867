/*
 * Checks mapping records before they are enabled. Each record needs a source system connection,
 * and a record of type "2" that names a custom SQL title must name one found in T_BAS_CUSTOMSQL.
 * All titles in the batch are checked in one query first, then each record is tested in turn and
 * gets at most one error.
 */
using System;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.BOS.App.IntegrationService.PlugIn
{
    /// <summary>
    /// 连接校验器
    /// </summary>
    public class ConnectValidator : AbstractValidator
    {

        #region 重载校验

        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            //获取不存在的自定义SQL标题
            var notExistCustomSqlTitles = GetNotExistCustomSQLTitle(dataEntities, ctx);
            foreach (var dataEntity in dataEntities)
            {
                // A missing connection converts to 0, so null and non-positive ids both get the
                // connection error.
                var connectId = Convert.ToInt64(dataEntity["FConnection_Id"]);
                if (connectId <= 0)
                {
                    AddError(validateContext, dataEntity, ResManager.LoadKDString("请先填写源系统连接！", "0025340000007369"));
                    // Skipping the rest keeps a record without a connection from also getting the
                    // SQL error.
                    continue;
                }

                //自定义SQL不存在时不允许启用

                var bdType = dataEntity["FBDType"];
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(bdType)) //无自定义SQL
                {
                    continue;
                }

                if (bdType.ToString() !=
                    "2") //非基础数据自定义SQL，e.g."基础数据", "业务单据"，只有自定义SQL时才属检查范围内
                {
                    continue;
                }

                var sourceBd = dataEntity["FSourceBD"]; //自定义SQL标题

                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(sourceBd))
                {
                    continue;
                }

                // Only titles the batch query found missing produce an error.
                if (!notExistCustomSqlTitles.Contains(sourceBd.ToString()))
                {
                    continue;
                }

                var allert = string.Format(ResManager.LoadKDString("自定义SQL“{0}”不存在，不能启用！", "0025340000008447"),
                    sourceBd.ToString());

                AddError(validateContext, dataEntity, allert);
            }
        }


        /// <summary>
        /// 获取不存在的自定义SQLTitle
        /// </summary>
        /// <param name="dataEntities"></param>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private static HashSet<string> GetNotExistCustomSQLTitle(ExtendedDataEntity[] dataEntities, Context ctx)
        {
            // Uses the same filters as Validate, so the titles it gathers are the ones Validate
            // tests. Example: titles "A" and "A" with none stored give {"A"}.
            var resultSet = new HashSet<string>();
            var requestedTitles = new List<string>();

            foreach (var dataEntity in dataEntities)
            {
                var bdType = dataEntity["FBDType"];
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(bdType)) continue;
                if (bdType.ToString() != "2") continue;
                var sourceBd = dataEntity["FSourceBD"]; //自定义SQL标题
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(sourceBd)) continue;
                requestedTitles.Add(sourceBd.ToString());
            }

            if (requestedTitles.Count == 0)
            {
                // With no titles requested, the database query is skipped and an empty set is
                // returned.
                return resultSet;
            }

            var existSqlTitles = new HashSet<string>();
            
            // Returns the stored titles that equal any requested title.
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

            // Walks requestedTitles, which may hold duplicates; the HashSet result removes them.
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
            string pkValue = dataEntity["Id"].ToString();
            // The record's Id fills both key values and the error id; the bill number is passed
            // along with the message.
            string number = dataEntity.BillNo;
            ValidationErrorInfo errorInfo = new ValidationErrorInfo(pkValue, pkValue,
                dataEntity.DataEntityIndex, dataEntity.RowIndex, pkValue, allert, number, ErrorLevel.FatalError);
            validateContext.AddError(dataEntity.DataEntity, errorInfo);
        }
        #endregion
    }
}
