/*
 * Loads the source data for one bill form into one DataTable per entity, using one SQL statement
 * per entity taken from a semicolon-separated string. GetRootSQLRefInfo arranges the statements
 * into a tree, with the head entity at the root, ordinary entries below it and sub-entries under
 * their parent entry. ObtainDatas runs the head query, capped at amendThreshold rows, and passes
 * the head keys down. ObtainChildDatas then loads each child's rows by its parent's keys and
 * recurses. Each table lands in the slot matching its entity's position in EntityDic.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity.Integration;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingdee.BOS.App.IntegrationService.IntegrationInitServer
{
    internal class PartDataGetAssistant : IGetDataAssistant
    {
        /// <summary>
        /// Database context used by every query; it must be set before GetDatas is called.
        /// </summary>
        public Context CTX { private get; set; }

        /// <summary>
        /// Upper limit on head rows fetched per call, applied as a TOP clause.
        /// </summary>
        const int amendThreshold = 100;

        const string deleteSqlTemplate = @"delete {0} WHERE EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@IDS,',',1)) B WHERE B.FID= {0}.{1})";

        string formId;

        public List<DataTable> GetDatas(BusinessInfo businessInfo, IIntergationDBServer dbServer, BillMaperInitArgs billMaperInitArgs)
        {
            // Statement i of the split string belongs to EntityDic[i], so the string must hold at
            // least as many statements as there are entities. Slots whose query never runs stay
            // null in the returned list, e.g. every child slot when the head query returns no
            // rows.
            formId = billMaperInitArgs.BaseDataId;
            string[] sourceSQLs = billMaperInitArgs.BDSqlStr.Split(';');
            DataTable[] dts = new DataTable[billMaperInitArgs.EntityDic.Count];

            var rootSqlRefInfo = GetRootSQLRefInfo(sourceSQLs, businessInfo, billMaperInitArgs);
            
            this.ObtainDatas(rootSqlRefInfo, dts);

            return dts.ToList();
        }

        /// <summary>
        /// Sub-entries are collected by ParentEntityKey in a first pass and attached to their
        /// parent entry in a second pass, so the order of EntityDic does not matter for them.
        /// Sub-entries whose parent key matches no entry are not attached and are never queried.
        /// </summary>
        private SQLRefInfo GetRootSQLRefInfo(string[] sourceSQLs, BusinessInfo businessInfo, BillMaperInitArgs billMaperInitArgs)
        {
            int entityCount = billMaperInitArgs.EntityDic.Count;

            SQLRefInfo rootSQLRefInfo = new SQLRefInfo();
            List<SQLRefInfo> headSQLRefs = new List<SQLRefInfo>();
            Dictionary<string, List<SQLRefInfo>> dctEntrySQLRefs = new Dictionary<string, List<SQLRefInfo>>();

            for (int i = 0; i < entityCount; i++)
            {
                var entityKey = billMaperInitArgs.EntityDic[i];

                var curEntity = businessInfo.GetEntity(entityKey);
                if (curEntity is HeadEntity)
                {
                    rootSQLRefInfo.Index = i;
                    rootSQLRefInfo.SQL = sourceSQLs[i];
                    rootSQLRefInfo.CurEntity = curEntity;
                    // The root holds a reference to the headSQLRefs list, so entries added to it
                    // later in the loop are visible from the root.
                    rootSQLRefInfo.ChildSQLRefInfo = headSQLRefs;
                }
                else if (curEntity is SubEntryEntity)
                {
                    var entryEntity = curEntity as SubEntryEntity;
                    var pKey = entryEntity.ParentEntityKey;
                    if (!dctEntrySQLRefs.TryGetValue(pKey, out List<SQLRefInfo> entrySQLRefs))
                    {
                        entrySQLRefs = new List<SQLRefInfo>();
                        dctEntrySQLRefs.Add(pKey, entrySQLRefs);
                    }

                    SQLRefInfo addSQLRef = new SQLRefInfo();
                    addSQLRef.Index = i;
                    addSQLRef.SQL = sourceSQLs[i];
                    addSQLRef.CurEntity = curEntity;
                    entrySQLRefs.Add(addSQLRef);
                }
                else
                {
                    SQLRefInfo addSQLRef = new SQLRefInfo();
                    addSQLRef.Index = i;
                    addSQLRef.SQL = sourceSQLs[i];
                    addSQLRef.CurEntity = curEntity;
                    headSQLRefs.Add(addSQLRef);
                }
            }

            for (int i = 0; i < headSQLRefs.Count; i++)
            {
                var headRef = headSQLRefs[i];
                var key = headRef.CurEntity.Key;
                if (dctEntrySQLRefs.TryGetValue(key, out List<SQLRefInfo> sqlRefs))
                {
                    headRef.ChildSQLRefInfo = sqlRefs;
                    // SQLRefInfo is a struct, so headRef is a copy; writing it back is what stores
                    // the child list in headSQLRefs.
                    headSQLRefs[i] = headRef;
                }
            }

            return rootSQLRefInfo;
        }

        private void ObtainDatas(SQLRefInfo root, DataTable[] dts)
        {
            string curPKName = root.CurEntity.EntryPkFieldName;

            string currentFormTableName = string.Empty;

            // Every lowercase "select" in the source SQL gets a TOP clause, e.g. "select FID from
            // T" becomes "select top 100  FID from T". The outer query keeps only rows with an
            // FDESTID match whose FStatus is '0'.
            string headDataSQL = string.Format(
                @"select * from ({0}) as {2}  WHERE EXISTS (select 1 from {1} where {1}.FDESTID = {2}.{3} and {1}.FStatus = '0') ",
                    root.SQL.Replace("select", $"select top {amendThreshold} "), currentFormTableName, root.CurEntity.TableName, root.CurEntity.EntryPkFieldName);
            var headDataDS = DBUtils.ExecuteDataSet(CTX, headDataSQL);
            DataTable head = headDataDS.Tables[0];

            dts[root.Index] = head;

            List<long> ids = new List<long>();

            foreach (DataRow row in head.Rows)
            {
                long id = Convert.ToInt64(row[curPKName]);

                ids.Add(id);
            }

            // With no head rows, no child query runs.
            if (ids.Count == 0)
            {
                return;
            }

            // 递归关联数据
            foreach (var subRoot in root.ChildSQLRefInfo)
            {
                this.ObtainChildDatas(subRoot, dts, ids, root);
            }
        }

        /// <summary>
        /// Removes the given keys from the entity's main table and from each split table, named
        /// table_suffix.
        /// </summary>
        private void DeleteCurData(SQLRefInfo sqlRefInfo, List<long> ids)
        {
            DBUtils.Execute(CTX, string.Format(deleteSqlTemplate, sqlRefInfo.CurEntity.TableName,
                sqlRefInfo.CurEntity.EntryPkFieldName), 
                new SqlParam("@IDS", KDDbType.udt_inttable, ids.ToArray()));

            foreach (var splitTable in sqlRefInfo.CurEntity.SplitTables)
            {
                DBUtils.Execute(CTX, string.Format(deleteSqlTemplate, $"{sqlRefInfo.CurEntity.TableName}_{splitTable.Suffix}",
                    sqlRefInfo.CurEntity.EntryPkFieldName),
                    new SqlParam("@IDS", KDDbType.udt_inttable, ids.ToArray()));
            }
        }

        private void ObtainChildDatas(SQLRefInfo sqlRefInfo, DataTable[] dts, List<long> ids, SQLRefInfo parentSqlRefInfo)
        {
            string curPKName = sqlRefInfo.CurEntity.EntryPkFieldName;
            // Prepends the parent's key column, qualified by this entity's table name, to the
            // select list so each child row carries its parent key. It then keeps only rows whose
            // parent key is in @IDS.
            string dataSQL = string.Format(
                @"select * from ({0}) as {1} WHERE EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@IDS,',',1)) B WHERE B.FID= {1}.{2})",
                sqlRefInfo.SQL.Replace("select", $"select {sqlRefInfo.CurEntity.TableName}.{parentSqlRefInfo.CurEntity.EntryPkFieldName},"), sqlRefInfo.CurEntity.TableName,
                parentSqlRefInfo.CurEntity.EntryPkFieldName);

            //去掉分表
            foreach(var splitTable in sqlRefInfo.CurEntity.SplitTables)
            {
                // Drops any copy of the parent key column qualified by a split table name, along
                // with its trailing comma.
                dataSQL = dataSQL.Replace($"{sqlRefInfo.CurEntity.TableName}_{splitTable.Suffix}.{parentSqlRefInfo.CurEntity.EntryPkFieldName},", "");
            }

            DataTable childTable = DBUtils.ExecuteDataSet(CTX, dataSQL,
                new SqlParam("@IDS", KDDbType.udt_inttable, ids.ToArray())).Tables[0];

            dts[sqlRefInfo.Index] = childTable;

            List<long> childIds = new List<long>();
            foreach (DataRow row in childTable.Rows)
            {
                // Keys of this level become the filter for the next level down.
                childIds.Add(Convert.ToInt64(row[curPKName]));
            }

            if (childIds.Count == 0) return;

            // Sub-entries, and entries without sub-entries, have a null child list, which ends the
            // recursion.
            if (sqlRefInfo.ChildSQLRefInfo == null) return;
            foreach (var subRoot in sqlRefInfo.ChildSQLRefInfo)
            {
                this.ObtainChildDatas(subRoot, dts, childIds, sqlRefInfo);
            }
        }

        /// <summary>
        /// One node of the query tree: Index is the entity's position in EntityDic and in the
        /// result array, and ChildSQLRefInfo lists the nodes loaded by this node's keys.
        /// </summary>
        private struct SQLRefInfo
        {
            public int Index;
            public string SQL;
            public Entity CurEntity;
            public List<SQLRefInfo> ChildSQLRefInfo;
        }
    }
}
