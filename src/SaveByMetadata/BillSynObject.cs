/*
 * Loads staged rows from temporary tables into a tree of BillSyncEntity nodes that mirrors a
 * target bill's header and entries, then hands out one BillSynObject per header row. GetSyncEntity
 * builds each node from its EntryInfo and recurses into child entries, while FillSplitTableDic
 * indexes the rows of each extra table by the node's joined source key. GenMessageDT gives the
 * root an empty message table whose columns follow the source bill key fields. All objects from
 * one InitSynObject call share the same root, so only CurIndex tells them apart.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.IntegrationService.IntegrationInitServer;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingdee.BOS.App.IntegrationService.SaveByMetadata
{
    /// <summary>
    /// 同步单据的数据结构
    /// </summary>
    internal class BillSynObject
    {
        /// <summary>
        /// Row of RootSyncEntity.MainTable that this object stands for.
        /// </summary>
        public int CurIndex { get; set; }

        public BillSyncEntity RootSyncEntity { get; set; }

        #region 以下为初始化方法

        /// <summary>
        /// Builds the whole tree first, then copies the bill key settings onto the root only; child
        /// nodes keep these properties null.
        /// </summary>
        public static List<BillSynObject> InitSynObject(Context ctx, EntryInfo rootEntryInfo,
            BusinessInfo bdBusinessInfo,
            string messageTableName)
        {
            // 生成目标单据数据结构
            var rootSyncEntity = GetSyncEntity(ctx, rootEntryInfo, bdBusinessInfo);
            GenMessageDT(rootSyncEntity, rootEntryInfo, messageTableName);
            rootSyncEntity.SourceBillPKBaseDataFields = rootEntryInfo.SourceBillPKBaseDataFields;
            rootSyncEntity.SourceBillPKFields = rootEntryInfo.SourceBillPKFields;
            rootSyncEntity.SourceTempPKFieldMap = rootEntryInfo.SourceTempPKFieldMap;

            var synObjs = new List<BillSynObject>();
            // A header table with N rows yields N objects with CurIndex 0 to N-1, and an empty
            // table yields an empty list.
            for (int i = 0; i < rootSyncEntity.MainTable.Rows.Count; i++)
            {
                synObjs.Add(new BillSynObject { CurIndex = i, RootSyncEntity = rootSyncEntity });
            }
            
            return synObjs; // 每行数据对应一个同步对象
        }
        /// <summary>
        /// Columns are added in this order: one per source bill key field, named through
        /// SourceTempPKFieldMap; then every key field of each key base-data field; then five fixed
        /// columns. Only the first two groups also go into MessageFields, and a key field missing
        /// from the map makes the dictionary lookup throw.
        /// </summary>
        private static void GenMessageDT(BillSyncEntity billSyncEntity, EntryInfo rootEntryInfo,
            string messageTableName)
        {
            DataTable dt = new DataTable();
            dt.TableName = messageTableName;
            billSyncEntity.MessageTable = dt;
            DataColumn dc;
            foreach (var pkField in rootEntryInfo.SourceBillPKFields)
            {
                var mapFieldName = rootEntryInfo.SourceTempPKFieldMap[pkField];
                dc = new DataColumn();
                dc.DataType = typeof(string);
                dc.AllowDBNull = true;//必须允许NULL，不然目标单据编码会出现空白时，保存不到临时表
                dc.ColumnName = mapFieldName;
                dt.Columns.Add(dc);
                billSyncEntity.MessageFields.Add(mapFieldName);
            }
            foreach (var baseDataInfo in rootEntryInfo.SourceBillPKBaseDataFields)
            {
                foreach (var kField in baseDataInfo.KeyFieldMaps.Values)
                {
                    dc = new DataColumn();
                    dc.DataType = typeof(string);
                    dc.AllowDBNull = true;//必须允许NULL，不然目标单据编码会出现空白时，保存不到临时表
                    dc.ColumnName = kField;
                    dt.Columns.Add(dc);
                    billSyncEntity.MessageFields.Add(kField);
                }
            }
            // FTable, FField, FBaseDataType, FDetail and FDetailType are nullable strings that are
            // not listed in MessageFields.
            dc = new DataColumn();
            dc.DataType = typeof(string);
            dc.AllowDBNull = true;
            dc.ColumnName = "FTable";
            dt.Columns.Add(dc);

            dc = new DataColumn();
            dc.DataType = typeof(string);
            dc.AllowDBNull = true;
            dc.ColumnName = "FField";
            dt.Columns.Add(dc);

            dc = new DataColumn();
            dc.DataType = typeof(string);
            dc.AllowDBNull = true;
            dc.ColumnName = "FBaseDataType";
            dt.Columns.Add(dc);

            dc = new DataColumn();
            dc.DataType = typeof(string);
            dc.AllowDBNull = true;
            dc.ColumnName = "FDetail";
            dt.Columns.Add(dc);

            dc = new DataColumn();
            dc.DataType = typeof(string);
            dc.AllowDBNull = true;
            dc.ColumnName = "FDetailType";
            dt.Columns.Add(dc);

        }
        /// <summary>
        /// Copies the entry's metadata lists and loads its whole temporary table as MainTable. It
        /// then recurses, so each child EntryInfo becomes a child node in the same order.
        /// </summary>
        private static BillSyncEntity GetSyncEntity(Context ctx, EntryInfo entryInfo, BusinessInfo bdBusinessInfo)
        {
            BillSyncEntity syncEntity = new BillSyncEntity();
            syncEntity.CurEntry = entryInfo.CurEntry;
            syncEntity.ForeignKeys.AddRange(entryInfo.SourceFKFields.Keys);
            // SourcePKFields must be filled before FillSplitTableDic runs, because that method
            // builds its row keys from them.
            syncEntity.SourcePKFields.AddRange(entryInfo.SourcePKFields);
            syncEntity.OrderedFields.AddRange(entryInfo.TargetBillFields);
            syncEntity.MainTable = DBUtils.ExecuteDataSet
                (ctx, string.Format("select * from {0}", entryInfo.TempTable)).Tables[0]; // 初始化单据主体数据库表，每条数据为一个预订过账的结果集
            syncEntity.MainTable.TableName = entryInfo.TargetTable; // 更改表名为目标单据的表名
            FillSplitTableDic(ctx, syncEntity, entryInfo, bdBusinessInfo);

            foreach (var item in entryInfo.EntityInfos)
            {
                syncEntity.ChildSyncEntity.Add(GetSyncEntity(ctx, item, bdBusinessInfo));
            }
            return syncEntity;
        }

        /// <summary>
        /// For each extra table of the entry, loads its temporary table and renames it to the
        /// target table. It then stores the rows in CurTableDic under that name, each keyed by the
        /// row's source key values joined with commas.
        /// </summary>
        private static void FillSplitTableDic(Context ctx, BillSyncEntity billSyncEntity, EntryInfo entryInfo, BusinessInfo bdBusinessInfo)
        {
            var tableInfos = entryInfo.TableInfoList;
            foreach (var tableInfo in tableInfos)
            {
                DataTable table = DBUtils.ExecuteDataSet(ctx, string.Format("select * from {0}", tableInfo.TempTable)).Tables[0];
                table.TableName = tableInfo.TargetTable;
                var rowsDic = new Dictionary<string, DataRow>();
                foreach (DataRow dr in table.Rows)
                {
                    var pkValues = new List<string>();
                    foreach (var sourcePKField in billSyncEntity.SourcePKFields)
                    {
                        var pkFieldValue = dr[sourcePKField];
                        if(pkFieldValue != null)
                        {
                            pkValues.Add(pkFieldValue.ToString());
                        }
                    }
                    // Example: SourcePKFields FID and FEntryID with values 100 and 3 give the key
                    // "100,3", the same form MapProperty builds for a main-table row.
                    var pkValue = string.Join(",", pkValues);
                    // Two rows with the same key make Dictionary.Add throw, so each key may occur
                    // only once per table; the same holds for a target table name repeated in
                    // TableInfoList at CurTableDic.Add.
                    rowsDic.Add(pkValue, dr);
                }
                billSyncEntity.CurTableDic.Add(tableInfo.TargetTable, rowsDic);
            }
        }
        #endregion

    }
}
