/*
 * Connects to external databases, loads base-data ID mappings and keeps mapping tables, named
 * T_EDI_..., in step with the fields a caller needs. GetEDITableFromCache reads a per-database
 * cache that GetEDITable fills, and reloads it when a connection or form is missing from it. When
 * a table is found and the request is not info-only, AddMapField adds a column and an index for
 * each field that has no mapping record yet. It then inserts the records and refreshes both
 * field-map caches. Both temp-table name generators share one counter under one lock. Other
 * helpers build column DDL from reader schema rows, bulk-insert ID lists and wrap stored custom
 * SQL as subqueries.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;

namespace Kingdee.BOS.App.IntegrationService.IntegrationInitServer
{
    /// <summary>
    /// All members are static. The only mutable shared state is TempTableCount, which is guarded by
    /// TempTableLockObj, plus cache entries keyed by ctx.DBId under the region returned by
    /// GetRegion.
    /// </summary>
    internal class IntegrationInitHelper
    {
        /// <summary>
        /// Reads only active mapping rows (FSTARTSTATUS 'A'). Each row gives the record ID, the
        /// form, the connection and the mapping table name, and GetEDITable turns these into the
        /// cached dictionaries.
        /// </summary>
        const string EDISQL = @"select FID, FFORMID, FCONNECTID, FEDITABLE from T_BAS_BILLEDIMAP where FSTARTSTATUS = 'A' ";
        /// <summary>
        /// Reads the generated column name of every key-field record in every mapping table, with
        /// no filter. GetEDITable caches this as the set that AddMapField extends.
        /// </summary>
        const string EDIPKFieldSQL = @"select FMAPFIELD from T_BAS_BILLKEYFIELDEDIMAP";
        /// <summary>
        /// Cache key for the connection ID → (form ID → mapping table) dictionary, read by
        /// GetEDITableForCheckFromCache.
        /// </summary>
        const string EDITableDicCacheKey = "EDITableDic";
        /// <summary>
        /// Cache key for the set of table names with "T_EDI_" removed, written by GetEDITable.
        /// </summary>
        const string EDITableHashSetCacheKey = "EDITableHashSet";
        /// <summary>
        /// Cache key for the set of all generated column names, which AddMapField adds to as it
        /// creates columns.
        /// </summary>
        const string EDIMapFieldHashSetCacheKey = "EDIMapFieldHashSet";
        /// <summary>
        /// Cache key for the mapping table name → record ID dictionary, which AddMapField uses as
        /// FID for new key-field records.
        /// </summary>
        const string EDITableIDHashSetCacheKey = "EDITableIDHashSetCacheKey";
        //根据链接检查是否映射了该基础资料类型
        const string EDIEXISTSSQL = @"SELECT FFORMID FROM T_BAS_BILLEDIMAP WHERE FCONNECTID = @FCONNECTID AND EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@IDS,',',2)) B WHERE B.FID=T_BAS_BILLEDIMAP.FFORMID)";

        /// <summary>
        /// Limit for TempTableCount, 100000. After the increment reaches it, the counter is reset
        /// to 0, so the hex part of a name runs from 1 to 186A0 and then wraps.
        /// </summary>
        const int TempTableTotalCount = 10_0000;
        /// <summary>
        /// Shared by GetTempTableName and GetTempSourceTableName and changed only while
        /// TempTableLockObj is held.
        /// </summary>
        private static int TempTableCount = 0;
        private static object TempTableLockObj = new object();

        /// <summary>
        /// Characters allowed after the first character of a generated column name.
        /// </summary>
        private const string _randomNameChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_";
        /// <summary>
        /// Letters only, so a generated column name never starts with a digit or an underscore.
        /// </summary>
        private const string _randomNameFirstChars = "ABCDEGHIJKLMNOPQRSTUVWXYZ";


        /// <summary>
        /// 获取已经映射了的BD ID
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="ConnectionId"></param>
        /// <param name="bdIDs"></param>
        public static List<string> GetMappedBDIDs(Context ctx, long ConnectionId, List<string> bdIDs)
        {
            var mappedBDIDs = new List<string>();
            // An empty list returns an empty result without touching the database.
            if (bdIDs.Count == 0)
            {
                return mappedBDIDs;
            }
            var parameters = new List<SqlParam>();
            parameters.Add(new SqlParam("@FCONNECTID", KDDbType.Int64, ConnectionId));
            // Duplicates are removed before the list is sent as a table-valued parameter. The
            // result is not de-duplicated, so each matching mapping row adds its form ID.
            parameters.Add(new SqlParam("@IDS", KDDbType.udt_varchartable, bdIDs.Distinct().ToArray()));
            using (var reader = DBUtils.ExecuteReader(ctx, EDIEXISTSSQL, parameters))
            {
                while (reader.Read())
                {
                    // The "as string" cast yields null for a database null, and blank values are
                    // skipped.
                    var formId = reader["FFORMID"] as string;
                    if (!string.IsNullOrWhiteSpace(formId))
                    {
                        mappedBDIDs.Add(formId);
                    }
                }
            }
            return mappedBDIDs;
        }

        /// <summary>
        /// 临时表插入数据
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="ids">集合</param>
        /// <param name="idTempTable">临时数据表</param>
        public static void FillIDs(Context ctx, long[] ids, string idTempTable)
        {
            // The DataTable carries the temp table's name, so BulkInserts writes into that table.
            // The temp table must therefore have a bigint FID column.
            var table = PrepareTable(idTempTable);
            foreach (var id in ids)
            {
                var row = table.NewRow();
                row["FID"] = id;
                table.Rows.Add(row);
            }
            // All rows go in one bulk call, and an empty ids array still reaches BulkInserts with
            // zero rows.
            DBUtils.BulkInserts(ctx, table);
        }

        /// <summary>
        /// Builds the in-memory layout used by FillIDs: one Int64 column named FID.
        /// </summary>
        private static DataTable PrepareTable(string tableName)
        {
            var table = new DataTable(tableName);
            var column = new DataColumn();
            column.DataType = typeof(long);
            column.ColumnName = "FID";
            table.Columns.Add(column);
            return table;
        }

        public static string GetCreateColumnSQL(DataRow row)
        {
            // The row comes from a reader's schema table, as GetSchemaTable returns it. For
            // example, DataTypeName nvarchar, ColumnSize 50 and ColumnName AB12 give " AB12
            // nvarchar(50) ".
            var columnType = row["DataTypeName"] as string;
            if (columnType == "varchar" || columnType == "nvarchar" || columnType == "char")
            {
                columnType = string.Format("{0}({1})", columnType, Convert.ToInt64(row["ColumnSize"]));
            }
            // Decimal types keep their precision and scale, so fractions are not rounded away.
            else if (columnType == "decimal" || columnType == "numeric")
            {
                columnType = string.Format("{0}({1},{2})", columnType, Convert.ToInt64(row["NumericPrecision"]), Convert.ToInt64(row["NumericScale"]));
            }

            // This check runs after the formatting above, which leaves "uniqueidentifier"
            // unchanged. Every other type, such as int or datetime, is used as it is.
            if (columnType == "uniqueidentifier")
            {
                throw new KDBusinessException("####", string.Format(ResManager.LoadKDString("暂时不支持类型为{0}的字段", "0022882000002468", SubSystemType.INVOICE), "\"uniqueidentifier\""));
            }
            return string.Format(" {0} {1} ", row["ColumnName"], columnType);
        }

        public static string GetAddColumnSQL(DataRow row, string table)
        {
            // Uses the same type rules as GetCreateColumnSQL but returns a whole statement. For
            // example, decimal with precision 23 and scale 10, column KQ3 and table T_EDI_X give "
            // ALTER TABLE T_EDI_X ADD KQ3 decimal(23,10) ;".
            var columnType = row["DataTypeName"] as string;
            if (columnType == "varchar" || columnType == "nvarchar" || columnType == "char")
            {
                columnType = string.Format("{0}({1})", columnType, Convert.ToInt64(row["ColumnSize"]));
            }
            // Decimal types keep their precision and scale, so fractions are not rounded away.
            else if (columnType == "decimal" || columnType == "numeric")
            {
                columnType = string.Format("{0}({1},{2})", columnType, Convert.ToInt64(row["NumericPrecision"]), Convert.ToInt64(row["NumericScale"]));
            }
            if (columnType == "uniqueidentifier")
            {
                throw new KDBusinessException("####", string.Format(ResManager.LoadKDString("暂时不支持类型为{0}的字段", "0022882000002468", SubSystemType.INVOICE), "\"uniqueidentifier\""));
            }
            return string.Format(" ALTER TABLE {0} ADD {1} {2} ;", table, row["ColumnName"], columnType);
        }

        /// <summary>
        /// 根据来源名称得到自定义SQL
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="sourceName">自定义SQL标题</param>
        /// <param name="warning">找不到时判断使用</param>
        /// <param name="needAlias">是否需要根据来源名称进行别名</param>
        /// <returns>返回自定义SQL语句</returns>
        public static string BuildCustomSQL(Context ctx, string sourceName, out string warning, bool needAlias = true)
        {
            // Only the first matching row is read if the title is not unique.
            var sql = string.Empty;
            warning = string.Empty;
            var parameters = new List<SqlParam>();
            // The title is passed as a parameter here but is also placed unquoted after the
            // subquery as its alias.
            parameters.Add(new SqlParam("@FSQLTitle", KDDbType.AnsiString, sourceName));
            using (var reader = DBUtils.ExecuteReader(ctx, @"select FCUSTOMSQL from T_BAS_CustomSQL where FSQLTitle = @FSQLTitle", parameters))
            {
                if (reader.Read())
                {
                    sql = reader[0] as string;
                }
            }
            // If no row or an empty SQL text is found, the title is returned in warning and the
            // result wraps an empty string.
            if (string.IsNullOrWhiteSpace(sql))
            {
                warning = string.Format("{0}", sourceName);
            }
            // With title S1 and stored text "select 1 a", the result is "(select 1 a)", or
            // "(select 1 a) S1" when an alias is wanted.
            if (!needAlias)
            {
                return string.Format("({0})", sql);
            }
            return string.Format("({0}) {1}", sql, sourceName);
        }

        /// <summary>
        /// 初始化基础资料映射
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="integrationConnection"></param>
        /// <param name="billMaperInitArgs"></param>
        /// <param name="integrationAssistant"></param>
        /// <returns></returns>
        public static BillMaper InitBillMaper(Context ctx, Kingdee.BOS.BusinessEntity.Integration.IntegrationConnection integrationConnection, Kingdee.BOS.BusinessEntity.Integration.BillMaperInitArgs billMaperInitArgs, IIntegrationAssistant integrationAssistant)
        {
            // The database server is built from integrationConnection, but the mapping dictionary
            // is loaded for the connection ID and organization held in billMaperInitArgs.
            var dbServer = GetIntegrationDBServer(integrationConnection);
            return new BillMaper(ctx, dbServer, billMaperInitArgs) { DBDic = LoadBDDatas(ctx, billMaperInitArgs.Connection, billMaperInitArgs.UseOrgId, integrationAssistant) };
        }


        public static IIntergationDBServer GetIntegrationDBServer(DynamicObject connectDObj)
        {
            // The field values are read from the dynamic object by property name. Apart from that,
            // this overload follows the same steps as the one that takes an IntegrationConnection.
            var dbType = connectDObj["DBType"] as string;

            var initArgs = new DBInitArgs();
            initArgs.Ip = connectDObj["ConnectionIP"] as string;
            initArgs.Port = connectDObj["Port"] as string;
            initArgs.Instance = connectDObj["DBName"] as string;
            initArgs.UserName = connectDObj["UserName"] as string;
            initArgs.Password = connectDObj["Password"] as string;
            initArgs.DataBaseInstance = connectDObj["DBEntity"] as string;

            // The password is inspected as UTF-16 big-endian bytes. Only when the first byte is
            // 0x4e is it passed through DoProclaimText; otherwise it is used as stored.
            var passwordBytes = System.Text.Encoding.BigEndianUnicode.GetBytes(initArgs.Password);
            if (passwordBytes.Length > 0 && passwordBytes[0] == 0x4e)
            {
                initArgs.Password = DoProclaimText(initArgs.Password);
            }

            // The factory chooses the implementation from the DBType string. InitDBServer is
            // applied before the server is returned, so callers receive a server they can use
            // directly.
            IIntergationDBServer dbServer = DBServerFactory.GetDBServerInstance(dbType);
            dbServer.InitDBServer(initArgs);
            return dbServer;
        }

        /// <summary>
        /// 解密函数，跟数据库取出来的字符复合才可以解密成功
        /// </summary>
        /// <param name="CipherText">密文</param>
        /// <returns>返回明文</returns>
        private static string DoProclaimText(string CipherText)
        {
            // Null or empty input is returned unchanged.
            if (Kingdee.BOS.Util.StringUtils.IsEmpty(CipherText))
            {
                return CipherText;
            }

            // Each character is two bytes. Each group of four bytes (two characters) yields two
            // output bytes (one character), so the output is half the input's length.
            byte[] encBytes = System.Text.Encoding.BigEndianUnicode.GetBytes(CipherText);
            int length = encBytes.Length;
            byte[] pwdBytes = new byte[length / 2];
            for (int i = 0; i < length; i += 4)
            {
                // Only the low bytes at i+1 and i+3 are used. The bytes at i and i+2 are ignored.
                byte h1 = encBytes[i + 1];
                byte seed = encBytes[i + 3];
                int val1 = (h1 & 0xF) << 4;
                int val2 = h1 & 0xF0;
                int val3 = seed & 0xF;
                int val4 = (seed & 0xF0) >> 4;
                // Nibbles are regrouped. For example, h1 = 0x12 and seed = 0x34 give val1 = 0x20,
                // val2 = 0x10, val3 = 0x4 and val4 = 0x3, so the output bytes are 0x23 and 0x14.
                pwdBytes[i / 2] = Convert.ToByte(val1 | val4);
                pwdBytes[i / 2 + 1] = Convert.ToByte(val2 | val3);
            }

            return System.Text.Encoding.BigEndianUnicode.GetString(pwdBytes, 0, pwdBytes.Length);
        }

        public static IIntergationDBServer GetIntegrationDBServer(Kingdee.BOS.BusinessEntity.Integration.IntegrationConnection integrationConnection)
        {
            var dbType = integrationConnection.DBType;

            var initArgs = new DBInitArgs();
            initArgs.Ip = integrationConnection.Ip;
            initArgs.Port = integrationConnection.Port;
            initArgs.Instance = integrationConnection.Instance;
            initArgs.UserName = integrationConnection.UserName;
            initArgs.Password = integrationConnection.Password;
            initArgs.DataBaseInstance = integrationConnection.DataBaseInstance;

            // Uses the same 0x4e first-byte test as the DynamicObject overload to decide whether
            // the password is transformed.
            var passwordBytes = System.Text.Encoding.BigEndianUnicode.GetBytes(initArgs.Password);
            if (passwordBytes.Length > 0 && passwordBytes[0] == 0x4e)
            {
                initArgs.Password = DoProclaimText(initArgs.Password);
            }

            // The server is initialized before it is returned, exactly as in the other overload.
            IIntergationDBServer dbServer = DBServerFactory.GetDBServerInstance(dbType);
            dbServer.InitDBServer(initArgs);
            return dbServer;
        }

        /// <summary>
        /// 加载基础资料映射关系
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="connectionId"></param>
        /// <param name="useOrgId">目标组织</param>
        /// <param name="integrationAssistant"></param>
        /// <returns></returns>
        public static Dictionary<string, Dictionary<string, string>> LoadBDDatas(Context ctx, long connectionId, long useOrgId, IIntegrationAssistant integrationAssistant)
        {
            var parameters = new List<SqlParam>();
            // Loads every mapping entry for the connection. Organization filtering happens in code
            // below, because it depends on each form's strategy type.
            var sql = string.Format(@"select T0.FBase, T0.FUSEORGID, T1.FSOURCEID, T1.FDESTID from  T_BAS_BDMap T0 inner join T_BAS_BDMapEntry T1 on T0.FID = T1.FID where T0.FDBCONNECTION = @FDBCONNECTION");
            parameters.Add(new SqlParam("@FDBCONNECTION", KDDbType.Int64, connectionId));
            // The result maps form ID → (source ID → target ID), and source IDs are compared
            // case-insensitively.
            var mappedBDDatas = new Dictionary<string, Dictionary<string, string>>();

            // Caches the strategy type per form for this call only, so metadata is loaded once per
            // form and not once per row.
            var initializedBDFlexStrategyTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var metaDataService = ServiceHelper.GetService<IMetaDataService>();
            var table = DBUtils.ExecuteDataSet(ctx, sql, parameters).Tables[0];
            foreach (DataRow row in table.Rows)
            {
                // DataRow returns DBNull for database nulls: rows without a form, source or target
                // id are skipped.
                if (row["FBase"] is DBNull || row["FSOURCEID"] is DBNull || row["FDESTID"] is DBNull)
                {
                    continue;
                }
                var fBase = row["FBase"].ToString();
                var fsourceid = row["FSOURCEID"].ToString();
                var fdestid = row["FDESTID"].ToString();
                // FUSEORGID is converted without a DBNull check, unlike the three columns above.
                var fuseOrgId = Convert.ToInt64(row["FUSEORGID"]);
                if (!initializedBDFlexStrategyTypes.TryGetValue(fBase, out var strategyType))
                {
                    var metadata = (FormMetadata)metaDataService.LoadBaseObjectMetaData(ctx, fBase, false);
                    strategyType = metadata.BusinessInfo.GetForm().StrategyType.ToString();
                    initializedBDFlexStrategyTypes.Add(fBase, strategyType);
                }

                // For forms with an organization-separated strategy, only rows whose FUSEORGID
                // equals useOrgId are kept. For any other form, rows from all organizations are
                // kept.
                if (BaseDataField.CheckOrgSeprStrategyType(strategyType))
                {
                    if (fuseOrgId != useOrgId)
                    {
                        continue;
                    }
                }

                Dictionary<string, string> dic;
                if (!mappedBDDatas.TryGetValue(fBase, out dic))
                {
                    dic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    mappedBDDatas.Add(fBase, dic);
                }
                // The first target wins for a repeated source ID. For example, rows A→X then a→Y
                // keep only A→X. The query has no ORDER BY, so the database decides which row
                // comes first.
                if (!dic.ContainsKey(fsourceid))
                {
                    dic.Add(fsourceid, fdestid);
                }
            }
            return mappedBDDatas;
        }

        private static string GetRegion()
        {
            // All cache entries of this helper share one region, the class's full name, for each
            // database ID.
            return typeof(IntegrationInitHelper).FullName;
        }

        /// <summary>
        /// 从缓存中获取中间数据表，找不到返回空
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="ediMapTableInfo">中间表信息</param>
        /// <returns></returns>
        public static string GetEDITableFromCache(Context ctx, EDIMapTableInfo ediMapTableInfo)
        {
            // Returns the mapping table name, or an empty string when the form has none for the
            // connection. A found table may have its schema extended before it is returned.
            var mapTable = GetEDITableForCheckFromCache(ctx, ediMapTableInfo);
            if (!string.IsNullOrEmpty(mapTable))
            {
                AddMapField(ctx, ediMapTableInfo, mapTable);
            }
            return mapTable;
        }

        private static string GetEDITableForCheckFromCache(Context ctx, EDIMapTableInfo ediMapTableInfo)
        {
            var formId = ediMapTableInfo.Formid;
            bool hasEDITableReload = false;
            // A missing cache entry, connection or form forces a reload. GetEDITable rewrites all
            // four cache entries in that reload.
            Dictionary<long, Dictionary<string, string>> dic = CacheUtil.GetCache(ctx.DBId, GetRegion(), EDITableDicCacheKey) as Dictionary<long, Dictionary<string, string>>;
            Dictionary<string, string> mapTableDic;
            string value = string.Empty;
            if (dic == null || !dic.TryGetValue(ediMapTableInfo.ConnectId, out mapTableDic) || !mapTableDic.TryGetValue(formId, out value))
            {
                dic = GetEDITable(ctx);
                hasEDITableReload = true;
            }
            // Info-only requests are answered from the dictionary, reloaded or not, and never
            // trigger AddMapField.
            if (ediMapTableInfo.IsOnlyGetInfos)
            {
                if (!dic.TryGetValue(ediMapTableInfo.ConnectId, out mapTableDic))
                {
                    return string.Empty;
                }
                if (!mapTableDic.TryGetValue(formId, out value))
                {
                    return string.Empty;
                }
                return value;
            }
            // An empty value means no active mapping row links this form to this connection.
            if (!dic.TryGetValue(ediMapTableInfo.ConnectId, out mapTableDic) || !mapTableDic.TryGetValue(formId, out value))
            {
                //没找到，但如果已经重读过那就没找到就是没找到了
                if (!hasEDITableReload)
                {
                    dic = GetEDITable(ctx);
                    if (!dic.TryGetValue(ediMapTableInfo.ConnectId, out mapTableDic) || !mapTableDic.TryGetValue(formId, out value))
                    {
                        value = "";
                    }
                }
                else if (hasEDITableReload)
                {
                    value = "";
                }
            }
            return value;
        }

        public static string GetTempTableName(Context ctx, string flag)
        {
            // Monitor.Enter with lockTaken lets the finally block release the lock only if it was
            // actually acquired.
            bool lockTaken = false;
            try
            {
                Monitor.Enter(TempTableLockObj, ref lockTaken);
                TempTableCount++;
                // The format order is {0}, {2}, {1}. For example, count 26, flag SRC and ticks 1F4
                // give "T_EDI__1A_SRC_1F4". The ticks count from midnight, so the counter is what
                // keeps names apart within a process.
                var tableName = string.Format("T_EDI__{0}_{2}_{1}", TempTableCount.ToString("X"), DateTime.Now.TimeOfDay.Ticks.ToString("X"), flag);
                Kingdee.BOS.Log.Logger.Info("集成平台", "产生临时表：" + tableName, true);
                // Only the name is returned. A leftover table with that name is truncated and then
                // dropped in one batch, so the caller can create the table fresh.
                if (Kingdee.BOS.App.Data.DBUtils.IsExistTable(ctx, tableName))
                {
                    Logger.Info("集成平台", "临时表已存在：" + tableName, false);
                    var sqls = new List<string>();
                    sqls.Add(string.Format("TRUNCATE TABLE {0}", tableName));
                    sqls.Add(string.Format("drop table {0}", tableName));
                    DBUtils.ExecuteBatch(ctx, sqls, sqls.Count);
                    Logger.Info("集成平台", "临时表已删除：" + tableName, false);
                }
                // The reset happens after the name is built, so the next call starts again at 1.
                if (TempTableCount >= TempTableTotalCount)
                {
                    TempTableCount = 0;
                }
                return tableName;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(TempTableLockObj);
                }
            }
        }

        /// <summary>
        /// 获取外部连接来源临时表
        /// </summary>
        /// <param name="intergationDBServer">来源连接</param>
        /// <param name="flag">标志符</param>
        /// <returns></returns>
        public static string GetTempSourceTableName(IIntergationDBServer intergationDBServer, string flag)
        {
            bool lockTaken = false;
            try
            {
                // Uses the same lock and counter as GetTempTableName, so names from both methods
                // do not repeat while the counter climbs.
                Monitor.Enter(TempTableLockObj, ref lockTaken);
                TempTableCount++;
                var tableName = string.Format("T_EDI__{0}_{2}_{1}", TempTableCount.ToString("X"), DateTime.Now.TimeOfDay.Ticks.ToString("X"), flag);
                Kingdee.BOS.Log.Logger.Info("集成平台", "产生源临时表：" + tableName, true);
                // The existence check and the removal run on the external database through the
                // given server, not on the application database.
                if (intergationDBServer.IsExistsTable(tableName))
                {
                    Logger.Info("集成平台", "源临时表已存在：" + tableName, false);
                    intergationDBServer.ExecteNonQuery(CommandType.Text, string.Format("TRUNCATE TABLE {0}", tableName), null);
                    intergationDBServer.ExecteNonQuery(CommandType.Text, string.Format("DROP TABLE {0}", tableName), null);
                    Logger.Info("集成平台", "源临时表已删除：" + tableName, false);
                }

                if (TempTableCount >= TempTableTotalCount)
                {
                    TempTableCount = 0;
                }
                return tableName;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(TempTableLockObj);
                }
            }
        }

        /// <summary>
        /// 产生唯一字段名
        /// </summary>
        /// <param name="fields"></param>
        public static string GetRandomString(HashSet<string> fields)
        {
            // Next(5, 15) picks a length from 5 to 14, so the first name is 6 to 15 characters
            // including its leading letter.
            var rand = new Random((int)DateTime.Now.Ticks);
            int length = rand.Next(5, 15);
            //字母后数据
            string str = GetRandomString(1, _randomNameFirstChars) + GetRandomString(length, _randomNameChars);
            // Retries until the name is not in fields. Each retry has a fixed length: one letter
            // plus 5 characters, for example "KA_9Q2".
            while (fields.Contains(str))
            {
                str = GetRandomString(1, _randomNameFirstChars) + GetRandomString(5, _randomNameChars);
            }
            return str;
        }

        private static string GetRandomString(int length, string chars)
        {
            // A length of 0 returns an empty string. Each character is drawn independently from
            // chars.
            string randomString = string.Empty;
            var rand = new Random((int)DateTime.Now.Ticks);
            for (int i = 0; i < length; i++)
            {
                // Next(n) returns values from 0 to n - 1, so every index of the bound string can
                // be chosen.
                randomString = randomString + chars[rand.Next(chars.Length)];
            }

            return randomString;
        }

        private static DataTable PreDataTable()
        {
            // The in-memory layout matches T_BAS_BILLKEYFIELDEDIMAP for bulk insert. FPKID is a
            // sequence value, FID is the mapping table's record ID, FKEYTYPE is "1" or "2",
            // FKEYFIELD is the business field and FMAPFIELD is the generated column.
            var table = new DataTable();
            table.TableName = "T_BAS_BILLKEYFIELDEDIMAP";
            var column = new DataColumn();
            column.DataType = typeof(long);
            column.ColumnName = "FPKID";
            table.Columns.Add(column);

            column = new DataColumn();
            column.DataType = typeof(long);
            column.ColumnName = "FID";
            table.Columns.Add(column);

            column = new DataColumn();
            column.DataType = typeof(string);
            column.ColumnName = "FKEYTYPE";
            table.Columns.Add(column);

            column = new DataColumn();
            column.DataType = typeof(string);
            column.ColumnName = "FKEYFIELD";
            table.Columns.Add(column);

            column = new DataColumn();
            column.DataType = typeof(string);
            column.ColumnName = "FMAPFIELD";
            table.Columns.Add(column);
            return table;
        }

        private static Dictionary<string, string> RefreshFieldMapCache(Context ctx, string mapTable, string fieldType)
        {
            // The cache key holds both table and type, for example "EDIFieldMap_T_EDI_ABC_1".
            var cacheKey = string.Format("EDIFieldMap_{0}_{1}", mapTable, fieldType);
            // The map is field → generated column, with field names compared case-insensitively.
            var fieldMapDic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var parameters = new List<SqlParam>();
            parameters.Add(new SqlParam("@FEDITABLE", KDDbType.AnsiString, mapTable));
            parameters.Add(new SqlParam("@FKEYTYPE", KDDbType.AnsiString, fieldType));
            var sql = string.Format(@"select T1.FKEYFIELD, T1.FMAPFIELD from T_BAS_BILLEDIMAP T0 inner join T_BAS_BILLKEYFIELDEDIMAP T1 on T0.FID = T1.FID where T0.FEDITABLE = @FEDITABLE and T1.FKEYTYPE = @FKEYTYPE ");
            using (var dataReader = DBUtils.ExecuteReader(ctx, sql, parameters))
            {
                while (dataReader.Read())
                {
                    // Two records with the same FKEYFIELD for one table and type, compared
                    // case-insensitively, make Dictionary.Add throw.
                    fieldMapDic.Add(dataReader["FKEYFIELD"] as string, dataReader["FMAPFIELD"] as string);
                }
            }
            // The cache entry is rewritten on every call with the rows just read.
            CacheUtil.SetCache(ctx.DBId, GetRegion(), cacheKey, fieldMapDic);
            return fieldMapDic;
        }

        /// <summary>
        /// 根据中间表名得到目标单的主键
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="mapTable"></param>
        /// <returns></returns>
        public static string GetDestPkFieldName(Context ctx, string mapTable)
        {
            var parameters = new List<SqlParam>();
            parameters.Add(new SqlParam("@FEDITABLE", KDDbType.AnsiString, mapTable));

            // Returns the FEDIPKFIELD of the first matching row, or an empty string when none
            // match.
            using (var dataReader = DBUtils.ExecuteReader(ctx, @"select FEDIPKFIELD from T_BAS_BILLEDIMAP where FEDITABLE = @FEDITABLE ", parameters))
            {
                while (dataReader.Read())
                {
                    return dataReader[0].ToString();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// 从缓存中取得字段映射字典
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="mapTable"></param>
        /// <param name="fieldType">字段类型，1为来源单据主键，2为目标单据主键（0～4同映射关系设置的关键字段类型）</param>
        /// <returns></returns>
        public static Dictionary<string, string> GetFieldMap(Context ctx, string mapTable, string fieldType)
        {
            // Each call queries the database and rewrites the cache entry. AddMapField uses "1"
            // for source fields and "2" for destination fields.
            return RefreshFieldMapCache(ctx, mapTable, fieldType);
        }

        /// <summary>
        /// 获取序列
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="tempTableDataCount"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public static long[] GetEntryIds(Context ctx, int tempTableDataCount, string table)
        {
            var dbService = ServiceHelper.GetService<IDBService>();
            // Reserves tempTableDataCount consecutive sequence values for the named table.
            // AddMapField uses one value per new key-field record.
            return dbService.GetSequenceInt64(ctx, table, tempTableDataCount).ToArray();
        }

        public static string GetTable(Field bdField)
        {
            // Multilingual text fields are stored in the table with the _L suffix, so TableName
            // T_X gives T_X_L.
            if (bdField is MultiLangTextField)
            {
                return bdField.TableName + "_L";
            }
            return bdField.TableName;
        }


        /// <summary>
        /// This adds a generated column to the mapping table for every source, destination or
        /// base-data field that has no column yet. It records each new column in
        /// T_BAS_BILLKEYFIELDEDIMAP, where key type 1 means source and 2 means destination, and
        /// then refreshes both field-map caches.
        /// </summary>
        private static void AddMapField(Context ctx, EDIMapTableInfo ediMapTableInfo, string mapTable)
        {
            // Info-only requests never change the schema or the records.
            if (ediMapTableInfo.IsOnlyGetInfos)
            {
                return;
            }
            // Both maps are read fresh from the database, and their keys show which fields already
            // have a generated column.
            var sourceMapField = GetFieldMap(ctx, mapTable, "1");
            var destMapField = GetFieldMap(ctx, mapTable, "2");

            // This ID map is written by GetEDITable in the same pass as the table dictionary that
            // yielded mapTable.
            var tableIDDic = CacheUtil.GetCache(ctx.DBId, GetRegion(), EDITableIDHashSetCacheKey) as Dictionary<string, long>;
            var tableID = tableIDDic[mapTable];
            var sourceFields = new List<string>();
            foreach (var field in ediMapTableInfo.SourceFields)
            {
                if (!sourceMapField.ContainsKey(field))
                {
                    sourceFields.Add(field);
                }
            }
            var destFields = new List<string>();
            foreach (var field in ediMapTableInfo.DestFields)
            {
                if (!destMapField.ContainsKey(field))
                {
                    destFields.Add(field);
                }
            }
            var baseDataFields = new List<string>();
            foreach (var field in ediMapTableInfo.BaseDataSourceFields)
            {
                // Base-data source fields are source fields: they are counted against the source
                // map, as they are checked below.
                if (!sourceMapField.ContainsKey(field))
                {
                    baseDataFields.Add(field);
                }
            }
            //新加字段数量
            var newFieldCount = sourceFields.Count + destFields.Count + baseDataFields.Count;
            // The set of all generated names across every mapping table. New names are added to it
            // so the schema filters below can recognize them.
            var existRandomFields = CacheUtil.GetCache(ctx.DBId, GetRegion(), EDIMapFieldHashSetCacheKey) as HashSet<string>;
            var dt = PreDataTable();

            // Names already used in this table, which keep new random names unique within it.
            var fields = new HashSet<string>();
            foreach (var str in sourceMapField.Values)
            {
                fields.Add(str);
            }
            foreach (var str in destMapField.Values)
            {
                fields.Add(str);
            }
            // The existing column count becomes the starting suffix for new index names.
            var mapTableFieldCount = fields.Count;
            // When nothing is new, the method returns before any IDs are reserved, any DDL runs or
            // the caches are refreshed.
            if (newFieldCount == 0)
            {
                return;
            }
            var fieldIds = IntegrationInitHelper.GetEntryIds(ctx, newFieldCount, "T_BAS_BILLKEYFIELDEDIMAP");
            var row = 0;

            var joinList = new HashSet<string>();

            var joins = new HashSet<string>();

            // The probe query starts from the base business root table, and any other tables are
            // joined on its entry primary key.
            var sourceTable = ediMapTableInfo.BDBusiness.RootTable.Entity.TableName;
            var fromSql = sourceTable;
            var fromAlias = sourceTable;
            var sourcePk = ediMapTableInfo.BDBusiness.RootTable.Entity.EntryPkFieldName;
            var bdFields = new List<string>();
            // Destination fields come first. Base-data fields get an int column later. Other
            // fields are selected with the random name as alias, so the schema query reports their
            // real type.
            foreach (var field in ediMapTableInfo.DestFields)
            {
                if (!destMapField.ContainsKey(field))
                {
                    var dataRow = dt.NewRow();
                    dataRow["FPKID"] = fieldIds[row];
                    dataRow["FID"] = tableID;
                    dataRow["FKEYTYPE"] = "2";
                    dataRow["FKEYFIELD"] = field;
                    var randomField = IntegrationInitHelper.GetRandomString(fields);
                    existRandomFields.Add(randomField);
                    dataRow["FMAPFIELD"] = randomField;
                    fields.Add(randomField);
                    dt.Rows.Add(dataRow);
                    row++;
                    var bdField = ediMapTableInfo.BDBusiness.GetField(field);
                    if (bdField is BaseDataField)
                    {
                        bdFields.Add(randomField);
                    }
                    else
                    {
                        // A field missing from the business info is read directly from the root
                        // table under its own name.
                        joinList.Add(string.Format("{0}.{1} as {2}", bdField == null ? fromAlias : IntegrationInitHelper.GetTable(bdField), bdField == null ? field : bdField.FieldName, randomField));
                        if (bdField != null && fromAlias != IntegrationInitHelper.GetTable(bdField))
                        {
                            joins.Add(IntegrationInitHelper.GetTable(bdField));
                        }
                    }
                }
            }
            foreach (var s in joins)
            {
                // Each extra table is joined on the key, for example " inner join T_B_L on T_B.FID
                // = T_B_L.FID ".
                fromSql += string.Format(" inner join {0} on {1}.{2} = {0}.{2}  ", s, fromAlias, sourcePk);
            }
            var selectSql = new List<string>();
            // Source fields are key type 1, and their types are probed on the external source
            // table through the caller's alias.
            foreach (var field in ediMapTableInfo.SourceFields)
            {
                if (!sourceMapField.ContainsKey(field))
                {
                    var dataRow = dt.NewRow();
                    dataRow["FPKID"] = fieldIds[row];
                    dataRow["FID"] = tableID;
                    dataRow["FKEYTYPE"] = "1";
                    dataRow["FKEYFIELD"] = field;
                    var randomField = IntegrationInitHelper.GetRandomString(fields);
                    existRandomFields.Add(randomField);
                    dataRow["FMAPFIELD"] = randomField;
                    fields.Add(randomField);
                    dt.Rows.Add(dataRow);
                    selectSql.Add(string.Format("{0}.{1} as {2}", ediMapTableInfo.TableAlias, field, randomField));
                    row++;
                }
            }
            // Base-data source fields are also key type 1, but they skip the type probe and get an
            // int column.
            foreach (var field in ediMapTableInfo.BaseDataSourceFields)
            {
                if (!sourceMapField.ContainsKey(field))
                {
                    var dataRow = dt.NewRow();
                    dataRow["FPKID"] = fieldIds[row];
                    dataRow["FID"] = tableID;
                    dataRow["FKEYTYPE"] = "1";
                    dataRow["FKEYFIELD"] = field;
                    var randomField = IntegrationInitHelper.GetRandomString(fields);
                    existRandomFields.Add(randomField);
                    dataRow["FMAPFIELD"] = randomField;
                    fields.Add(randomField);
                    dt.Rows.Add(dataRow);
                    bdFields.Add(randomField);
                    row++;
                }
            }
            // For example, mapTable T_EDI_ABC with 4 existing columns gives index names
            // IDX_EDI_ABC_4, IDX_EDI_ABC_5, and so on.
            row = mapTableFieldCount;
            var indexName = StringUtils.ReplaceFirst(mapTable, "T_EDI_", "IDX_EDI_") + "_";
            var sqls = new List<string>();
            //添加来源字段
            if (joinList.Count > 0)
            {
                // The condition 1<>1 returns no rows, so only the schema of the aliased columns is
                // read.
                var sql = string.Format("/*dialect*/ select {0} from {1} where 1<>1", string.Join(", ", joinList), fromSql);
                DataTable table;
                using (var reader = DBUtils.ExecuteReader(ctx, sql))
                {
                    table = reader.GetSchemaTable();
                }
                foreach (DataRow schemaRow in table.Rows)
                {
                    var fieldName = schemaRow["ColumnName"] as string;
                    // Only aliases that are known generated names become new columns, each with
                    // its own index.
                    if (existRandomFields.Contains(fieldName))
                    {
                        sqls.Add(IntegrationInitHelper.GetAddColumnSQL(schemaRow, mapTable));
                        sqls.Add(string.Format(" CREATE INDEX {1} ON {0}({2});", mapTable, indexName + row, fieldName));
                        row++;
                    }
                }
            }
            if (selectSql.Count > 0)
            {
                var sql = string.Format("select {0} from {1} where 1<>1", string.Join(", ", selectSql), ediMapTableInfo.SourceTable);
                // Source columns live on the external database, so their schema is read through
                // that connection.
                var table = IntegrationInitHelper.GetSchemaTable(ctx, ediMapTableInfo.DBIntergationDBServer, sql);
                foreach (DataRow schemaRow in table.Rows)
                {
                    var fieldName = schemaRow["ColumnName"] as string;
                    if (existRandomFields.Contains(fieldName))
                    {
                        sqls.Add(IntegrationInitHelper.GetAddColumnSQL(schemaRow, mapTable));
                        sqls.Add(string.Format(" CREATE INDEX {1} ON {0}({2});", mapTable, indexName + row, fieldName));
                        row++;
                    }
                }
            }
            // Base-data columns are always int and need no schema probe.
            foreach (var field in bdFields)
            {
                sqls.Add(string.Format(" ALTER TABLE {0} ADD {1} int;", mapTable, field));
                sqls.Add(string.Format(" CREATE INDEX {1} ON {0}({2});", mapTable, indexName + row, field));
                row++;
            }
            // The key-field records are inserted only after the DDL batch has added their columns,
            // and only when some DDL was produced.
            if (sqls.Count > 0)
            {
                DBUtils.ExecuteBatch(ctx, sqls, sqls.Count);
                DBUtils.BulkInserts(ctx, dt);
            }
            // Rewrites the cached maps for both key types so they include the records just
            // inserted.
            RefreshFieldMapCache(ctx, mapTable, "1");
            RefreshFieldMapCache(ctx, mapTable, "2");
        }

        /// <summary>
        /// 获取表头及单据体DataTable
        /// </summary>
        /// <param name="dbIntergationDBServer"></param>
        /// <param name="strSql">使用 1<>1 方法获取，不会产生影响</param>
        /// <returns></returns>
        public static DataTable GetSchemaTable(Context ctx, IIntergationDBServer dbIntergationDBServer, string strSql)
        {

            // The query runs on the external server, and the reader is disposed once its schema
            // table has been read.
            using (var reader = dbIntergationDBServer.ExecuteReader(CommandType.Text, strSql, new DbParameter[0]))
            {
                return reader.GetSchemaTable();
            }
        }

        /// <summary>
        /// 获取所有的中间数据表
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private static Dictionary<long, Dictionary<string, string>> GetEDITable(Context ctx)
        {
            // Rebuilds all four cache entries from two queries. The entries are written only after
            // both reads have finished.
            var dict = new Dictionary<long, Dictionary<string, string>>();
            var tableIDDic = new Dictionary<string, long>();
            var ediTableHashSet = new HashSet<string>();
            var pkFieldHashSet = new HashSet<string>();
            using (var reader = DBUtils.ExecuteReader(ctx, EDISQL))
            {
                while (reader.Read())
                {
                    var connectId = Convert.ToInt64(reader["FCONNECTID"]);
                    Dictionary<string, string> connectDict;
                    if (!dict.TryGetValue(connectId, out connectDict))
                    {
                        connectDict = new Dictionary<string, string>();
                        dict.Add(connectId, connectDict);
                    }

                    // A second active row for the same form and connection, or a repeated table
                    // name at the tableIDDic Add below, makes Dictionary.Add throw.
                    connectDict.Add(reader["FFORMID"].ToString(), reader["FEDITABLE"].ToString());
                    // Every "T_EDI_" in the name is removed, so "T_EDI_ABC" is stored as "ABC".
                    ediTableHashSet.Add(reader["FEDITABLE"].ToString().Replace("T_EDI_", ""));
                    tableIDDic.Add(reader["FEDITABLE"].ToString(), Convert.ToInt64(reader["FID"]));
                }
            }
            using (var reader = DBUtils.ExecuteReader(ctx, EDIPKFieldSQL))
            {
                while (reader.Read())
                {
                    var field = reader["FMAPFIELD"] as string;
                    // A database null becomes a null entry in the set.
                    pkFieldHashSet.Add(field);
                }
            }
            // A failed read above leaves the previous cache entries in place.
            CacheUtil.SetCache(ctx.DBId, GetRegion(), EDITableDicCacheKey, dict);
            CacheUtil.SetCache(ctx.DBId, GetRegion(), EDITableHashSetCacheKey, ediTableHashSet);
            CacheUtil.SetCache(ctx.DBId, GetRegion(), EDITableIDHashSetCacheKey, tableIDDic);
            CacheUtil.SetCache(ctx.DBId, GetRegion(), EDIMapFieldHashSetCacheKey, pkFieldHashSet);
            return dict;
        }
    }
}
