/*
 * Supplies the ways integration initialisation builds and runs its source queries.
 * AllDataGetAssistant runs a semicolon-separated SQL batch through the integration DB server and
 * keeps the first table of each result. BillAssistant, BillRepairDataAssistant and
 * SaveBillAssistant each name a bill-map table and form. Each builds select expressions in
 * GetField and a query in GetSql. In SynData each passes itself to
 * IntegrationInitHelper.InitBillMaper and calls a sync, repair or save routine on the mapper it
 * returns. CTX must be set before BillAssistant.GetField or the repair GetSql run, because they
 * read locale and database type from it.
 */
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity.Integration;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace Kingdee.BOS.App.IntegrationService.IntegrationInitServer
{
    /// <summary>
    /// 通过DBServer获取数据的方式
    /// </summary>
    class AllDataGetAssistant : IGetDataAssistant
    {
        /// <summary>
        /// Each non-blank segment of BDSqlStr between ';' characters runs as its own command. Empty
        /// segments, such as the one after the trailing ';' that GetSql adds, are skipped.
        /// </summary>
        public virtual List<DataTable> GetDatas(BusinessInfo businessInfo, IIntergationDBServer dbServer, BillMaperInitArgs billMaperInitArgs)
        {
            var sqlstr = billMaperInitArgs.BDSqlStr;//存执行的SQL语句，每一句SQL语句执行集合数据中的一条
            string[] sqllist = sqlstr.Split(';');
            var retLists = new List<DataTable>();
            DataSet dataSet;
            foreach (var sql in sqllist)
            {
                if (!string.IsNullOrWhiteSpace(sql))
                {
                    dataSet = dbServer.ExecuteDataSet(CommandType.Text, sql, new DbParameter[0]);
                    // Only the first result table of each statement is kept, in the order the
                    // statements appear.
                    retLists.Add(dataSet.Tables[0]);
                }
            }
            return retLists;
        }

        public Context CTX { private get; set; }
    }

    /// <summary>
    /// 通过DBServer获取数据的方式
    /// </summary>
    class BillAssistant : IIntegrationAssistant
    {
        public string BillMapTable
        {
            get
            {
                return "T_BAS_BsBillMap";

            }
        }

        public string FormID
        {
            get
            {
                return "BAS_BsBillMap";
            }
        }

        /// <summary>
        /// Returns false here, while SaveBillAssistant returns true.
        /// </summary>
        public bool NeedGetFormIDFromMap { get { return false; } }
        /// <summary>
        /// 获取SQL
        /// </summary>
        /// <param name="sourceBillFields">billmap的源单字段{字段key，字段类型}</param>
        /// <param name="dObj">billmap的Dobj</param>
        /// <returns></returns>
        public virtual string GetSql(List<string> fields, DynamicObject dObj, BusinessInfo businessInfo)
        {
            // For example, fields ["A as FX","B as FY"] with SourceBill "T_SRC" give "select A as
            // FX,B as FY from T_SRC;". The trailing ';' is what AllDataGetAssistant splits on.
            var tableName = dObj["SourceBill"] as string;
            return string.Format("select {0} from {1};", string.Join(",", fields), tableName);
        }

        public virtual IOperationResult SynData(Context ctx, IntegrationConnection integrationConnection, BillMaperInitArgs billMaperInitArgs, DynamicObject billmapObj)
        {
            var tableMapServer = IntegrationInitHelper.InitBillMaper(ctx, integrationConnection, billMaperInitArgs, this);
            // The map record and form metadata are set on the mapper after InitBillMaper returns
            // and before the sync call reads them.
            tableMapServer.BillMapDobj = billmapObj;
            tableMapServer.BillFormMetadata = this.BillFormMetadata;
            return tableMapServer.SyncBusiData2Cloud(billMaperInitArgs);
        }

        public FormMetadata BillFormMetadata { protected get; set; }
        /// <summary>
        /// 获取字段
        /// </summary>
        /// <param name="sourceBillFields">billmap的源单字段{字段key，字段类型}</param>
        /// <param name="dObj">billmap的Dobj</param>
        ///  <param name="businessInfo">当前单据的业务对象</param>
        /// <returns></returns>
        public virtual string GetField(DynamicObject bill, BusinessInfo businessInfo)
        {

            var fieldName = bill["DestFieldFieldName"] as string;//当前字段名称
            var sourceKey = bill["SourceFieldKey"] as string;//源单字段
            // CheckRule must be a LocaleValue, and CTX must be set, or this throws. The rule text
            // is taken for the context's default locale.
            var checkRule = (bill["CheckRule"] as LocaleValue)[CTX.DefaultLocale.LCID];//字段检查规则,不需要从界面上注入，从数据库读取Dobj足够
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return string.Empty;
            }
            // The alias is upper-cased, so every expression returned below ends in an upper-case
            // column alias.
            fieldName = fieldName.ToUpper();
            if (string.IsNullOrWhiteSpace(sourceKey) && string.IsNullOrWhiteSpace(checkRule))
            {
                return string.Empty;
            }
            //{SQLField}和{ValueField}均为空，则返回空
            if (string.IsNullOrWhiteSpace(sourceKey))
            {
                // With no source field, the check rule itself is the selected expression, e.g. "0
                // as FQTY".
                return checkRule + " as " + fieldName;
            }
            if (string.IsNullOrWhiteSpace(checkRule))
            {
                return sourceKey + " as " + fieldName;
            }
            // The inner Format builds "rule as NAME", and the outer one puts sourceKey into the
            // rule's {0}. For example, rule "ISNULL({0},0)", sourceKey "FQTY" and field "fqty"
            // give "ISNULL(FQTY,0) as FQTY". Braces in the rule that are not valid placeholders
            // make string.Format throw.
            return string.Format(string.Format("{0} as {1}", checkRule, fieldName), sourceKey);//当前字段与源单字段的组合字符串
        }

        public virtual bool NeedTransaction { get { return false; } }
        public Context CTX { protected get; set; }
    }

    /// <summary>
    /// 辅助工具
    /// </summary>
    class BillRepairDataAssistant : BillAssistant
    {
        /// <summary>
        /// Unlike the base, only BillMapDobj is set on the mapper, and RepairDatas runs instead of
        /// SyncBusiData2Cloud.
        /// </summary>
        public override IOperationResult SynData(Context ctx, IntegrationConnection integrationConnection, BillMaperInitArgs billMaperInitArgs, DynamicObject billmapObj)
        {
            var tableMapServer = IntegrationInitHelper.InitBillMaper(ctx, integrationConnection, billMaperInitArgs, this);
            tableMapServer.BillMapDobj = billmapObj;
            return tableMapServer.RepairDatas(billMaperInitArgs);
        }


        /// <summary>
        /// 获取SQL
        /// </summary>
        /// <param name="sourceBillFields">billmap的源单字段{字段key，字段类型}</param>
        /// <param name="dObj">billmap的Dobj</param>
        /// <param name="businessInfo">当前单据的业务对象</param>
        /// <returns></returns>
        public override string GetSql(List<string> fields, DynamicObject dObj, BusinessInfo businessInfo)
        {
            // The set is used for lookups in GetDBTableColumn, which compares upper-cased column
            // names against it, so only upper-case field names match.
            var fieldHash = new HashSet<string>();
            foreach (var field in fields)
            {
                fieldHash.Add(field);
            }
            //tablename 代表的是当前entry表（如T_SAL_ORDERENTRY），不是单据头
            var tableName = dObj["TargetEntity"] as string;
            // TargetEntity holds an entity key, which is resolved here to the entity whose table
            // and split tables are queried.
            var targetEntity = businessInfo.GetEntity(tableName);
            //获取当前实体中数据表
            var dbTableName = targetEntity.TableName;
            StringBuilder sbFrom = new StringBuilder();
            var selectFields = GetDBTableColumn(dbTableName, fieldHash);
            // The entry primary key column is always selected, whether or not it was among the
            // requested fields.
            selectFields.Add(dbTableName + "." + targetEntity.EntryPkFieldName);
            var whereList = new List<string>();
            // Each split table is named "<table>_<suffix>" and joined on the entry key. For
            // example, T_SAL_ORDERENTRY with suffix "F" adds ", T_SAL_ORDERENTRY_F" to the FROM
            // list and the condition "T_SAL_ORDERENTRY.FENTRYID = T_SAL_ORDERENTRY_F.FENTRYID".
            foreach (SplitTable item in targetEntity.SplitTables)
            {
                var entryPkField = targetEntity.EntryPkFieldName.ToUpper();
                var splitTableName = string.Format("{0}_{1}", dbTableName, item.Suffix);
                selectFields.AddRange(GetDBTableColumn(splitTableName, fieldHash));
                sbFrom.Append(string.Format(", {0}", splitTableName));
                whereList.Add(string.Format(" {0}.{1} = {2}.{1}", dbTableName, entryPkField, splitTableName));
            }
            string whereStr = string.Empty;
            if (whereList.Count > 0)
            {
                whereStr = string.Format("where {0}", string.Join(" and ", whereList));
            }
            // For example, this gives "select T.A,T.FENTRYID,T_F.B from T , T_F where  T.FENTRYID
            // = T_F.FENTRYID;". With no split tables, the FROM and WHERE extras are empty.
            return string.Format("select {0} from {1} {2} {3};", string.Join(",", selectFields), dbTableName, sbFrom.ToString(), whereStr);
        }


        /// <summary>
        /// 获取字段
        /// </summary>
        /// <param name="sourceBillFields">billmap的源单字段{字段key，字段类型}</param>
        /// <param name="dObj">billmap的Dobj</param>
        ///  <param name="businessInfo">当前单据的业务对象</param>
        /// <returns></returns>
        public override string GetField(DynamicObject bill, BusinessInfo businessInfo)
        {
            var fieldName = bill["DestFieldFieldName"] as string;//当前字段名称
            // Rows without a field name, and fields whose name starts with "FSrcPKId_", are left
            // out of the repair select.
            if (string.IsNullOrWhiteSpace(fieldName) || fieldName.StartsWith("FSrcPKId_"))
            {
                return string.Empty;
            }
            return fieldName;
        }
        /// <summary>
        /// 取消孤立数据的 事务处理
        /// </summary>
        public override bool NeedTransaction { get { return true; } }

        private List<string> GetDBTableColumn(string table, HashSet<string> fieldHash)
        {
            List<string> columns = new List<string>();
            string sql = "";
            // Column names are read from the catalog view for SQL Server, or from USER_TAB_COLUMNS
            // for Oracle, DM and KDB. Any other database type returns an empty list, so only the
            // entry key column is selected.
            if (CTX.DatabaseType == DatabaseType.MS_SQL_Server)
            {
                sql = "/*dialect*/ select COLUMN_NAME from [INFORMATION_SCHEMA].[COLUMNS] where TABLE_NAME = @TABLE_NAME";
            }
            else if (CTX.DatabaseType == DatabaseType.Oracle || CTX.DatabaseType == DatabaseType.DM || CTX.DatabaseType == DatabaseType.KDB)
            {
                sql = "/*dialect*/ select COLUMN_NAME from USER_TAB_COLUMNS where TABLE_NAME = @TABLE_NAME";
            }
            else
            {
                return columns;
            }

            using (IDataReader st = DBUtils.ExecuteReader(CTX, sql, new SqlParam("@TABLE_NAME", KDDbType.AnsiString, table)))
            {
                while (st.Read())
                {
                    // Catalog names are upper-cased before the lookup, so matching does not depend
                    // on how the catalog stores their case.
                    string fieldName = st[0].ToString().ToUpper();
                    if (fieldHash.Contains(fieldName))
                    {
                        // Each column is qualified with its table name, because the base table and
                        // its split tables are joined in one select.
                        columns.Add(table + "." + fieldName);
                    }
                }
            }
            return columns;
        }
    }


    /// <summary>
    /// 通过DBServer获取数据的方式
    /// </summary>
    class SaveBillAssistant : IIntegrationAssistant
    {
        public string BillMapTable
        {
            get
            {
                return "T_BAS_BillMap";
            }
        }

        public string FormID
        {
            get
            {
                return "BAS_BillMap";
            }
        }

        /// <summary>
        /// Returns true here, while BillAssistant returns false.
        /// </summary>
        public bool NeedGetFormIDFromMap
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// 获取SQL
        /// </summary>
        /// <param name="sourceBillFields">billmap的源单字段{字段key，字段类型}</param>
        /// <param name="dObj">billmap的Dobj</param>
        /// <returns></returns>
        public string GetSql(List<string> fields, DynamicObject dObj, BusinessInfo businessInfo)
        {
            // Builds the same single-table select as BillAssistant.GetSql, from the fields
            // GetField produced.
            var tableName = dObj["SourceBill"] as string;
            return string.Format("select {0} from {1};", string.Join(",", fields), tableName);
        }

        public virtual IOperationResult SynData(Context ctx, IntegrationConnection integrationConnection, BillMaperInitArgs billMaperInitArgs, DynamicObject billmapObj)
        {
            var tableMapServer = IntegrationInitHelper.InitBillMaper(ctx, integrationConnection, billMaperInitArgs, this);
            tableMapServer.BillMapDobj = billmapObj;
            tableMapServer.BillFormMetadata = this.BillFormMetadata;
            // This strategy ends in SaveBillDataToDB rather than a sync or repair.
            return tableMapServer.SaveBillDataToDB(billMaperInitArgs);
        }


        public FormMetadata BillFormMetadata { private get; set; }

        /// <summary>
        /// 获取字段
        /// </summary>
        /// <param name="sourceBillFields">billmap的源单字段{字段key，字段类型}</param>
        /// <param name="dObj">billmap的Dobj</param>
        ///  <param name="businessInfo">当前单据的业务对象</param>
        /// <returns></returns>
        public string GetField(DynamicObject bill, BusinessInfo businessInfo)
        {
            var destFieldKey = bill["DestFieldKey"] as string;
            var sourceKey = bill["SourceFieldKey"] as string;
            // Both the target field key and the source field are required; a row missing either
            // adds no column.
            if (string.IsNullOrWhiteSpace(destFieldKey) || string.IsNullOrWhiteSpace(sourceKey))
            {
                return string.Empty;
            }
            // The key is resolved to a field of the business object. A key not found there leaves
            // destField null, and the next line would then throw.
            var destField = businessInfo.GetField(destFieldKey);
            if (string.IsNullOrWhiteSpace(destField.FieldName))
            {
                return string.Empty;
            }
            // The source expression is aliased to the target field's database column, e.g. "FSRCNO
            // as FNUMBER".
            return sourceKey + " as " + destField.FieldName;
        }

        public bool NeedTransaction { get { return false; } }
        public Context CTX { protected get; set; }
    }

}
