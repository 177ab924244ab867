/*
 * Copies data described by one bill-mapping scheme from an external source database into the
 * target form's tables, batch by batch. SyncData drives the work: it raises plug-in events,
 * validates the scheme with CheckMapDatas, and then for each batch creates ID temp tables,
 * rebuilds the entry tree with BuildEntryAndTableRef, fills source temp tables and maps base data.
 * It then writes the rows either with SQL inside one transaction or through a save proxy. The
 * private fields are state shared by these steps, and some counters and temp table names are reset
 * or renamed on each batch. The flex-value and item-class helpers record, per target table, which
 * base data fields have an enabled mapping scheme.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.IntegrationService.IntegrationInitServer;
using Kingdee.BOS.App.IntegrationService.SaveByMetadata;
using Kingdee.BOS.BusinessEntity.IAPService;
using Kingdee.BOS.BusinessEntity.IntegrationService;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Integration.PlugIn;
using Kingdee.BOS.Core.Integration.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Transactions;

namespace Kingdee.BOS.App.IntegrationService
{
    /// <summary>
    /// 普通单据同步
    /// </summary>
    internal partial class BillMaper : ISync
    {
        /// <summary>
        /// 每次操作的最大数据量
        /// </summary>
        private const int CountInOnce = 200;

        /// <summary>
        /// Slots are the table, the column list and a parameter name; the template adds the @
        /// itself, so each statement binds exactly one value.
        /// </summary>
        private const string _insertTempTableTemplate = "insert into {0} ({1}) values (@{2})";

        private const string _plugInTable = "T_BAS_INTEGRATIONPLUGIN";

        /// <summary>
        /// Unlike the parameterised template above, the values slot is pasted in verbatim, so
        /// callers must supply ready SQL literals or expressions.
        /// </summary>
        private const string sqlTemplate = "insert into {0}({1}) values ({2})";

        private const string _insertMapTableTemplate = "/*dialect*/insert into {0}({1}) select {2} from {3}";

        #region Fields

        /// <summary>
        /// Set by BuildEntryAndTableRef when a scheme row targets the head entity; SyncData
        /// abandons the run while it is still null.
        /// </summary>
        private EntryInfo _rootEntryInfo;

        /// <summary>
        /// Advanced by SyncData after every finished batch.
        /// </summary>
        private int _curIndex;
        private Context _ctx;
        private IDBService _dbService;
        private IIntergationDBServer _dbIntergationDBServer;
        /// <summary>
        /// Sent as the FDBCONNECTION parameter and as EDIMapTableInfo.ConnectId when
        /// FillFlexValueFields looks up mapping schemes, so lookups stay scoped to this connection.
        /// </summary>
        private long _connectId;
        private BusinessInfo _billMapBusiness;
        private IViewService _viewService;
        private string _mapTable;
        private string _rowNumField;
        /// <summary>
        /// The two batch loops in SyncData keep running until these flags become true: the inner
        /// loop checks _isEnded and the outer loop checks _isParentEnded.
        /// </summary>
        private bool _isEnded;
        private bool _isParentEnded;
        /// <summary>
        /// Both counters are set back to zero by ControlSynDataByLic at the start of each batch, so
        /// they only ever count within one batch.
        /// </summary>
        private int _count;
        private int _mapCount;
        /// <summary>
        /// The value "B" makes CheckMapDatas reject the sync.
        /// </summary>
        private string _connectionStatus;
        /// <summary>
        /// Empty or whitespace makes CheckMapDatas reject the sync.
        /// </summary>
        private string _connectionName;
        private BaseDataFieldInfo _parentField;

        //当前行映射关系的主键字段
        private long _resultId;

        private Form _billMapForm;

        private string _sourceSql;

        /// <summary>
        /// Taken as is from BillMaperInitArgs by the argument-based constructor.
        /// </summary>
        private Dictionary<int, Dictionary<string, string>> _dctEntityFieldsCache;
        private Dictionary<string, List<string>> _sourcePKFieldDic = new Dictionary<string, List<string>>();
        private Dictionary<string, Dictionary<string, string>> _sourceFKFieldDic = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Keys compare case-insensitively, so table names differing only in letter case share one
        /// entry.
        /// </summary>
        private Dictionary<string, string> _tmpTableDic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, List<string>> _mulFieldsDic = new Dictionary<string, List<string>>();
        private Dictionary<string, List<string>> _baseDataFieldsDic = new Dictionary<string, List<string>>();
        private Dictionary<string, BaseDataFieldInfo> _baseDataMapDic = new Dictionary<string, BaseDataFieldInfo>();
        private List<AbstractIntegrationPlugIn> _plugIns = new List<AbstractIntegrationPlugIn>();
        /// <summary>
        /// Stays ExcuteInSQL unless the scheme's FExcuteType holds a valid enum name.
        /// </summary>
        private ExcuteType _excuteType = ExcuteType.ExcuteInSQL;
        private string _licMessage = string.Empty;
        private Dictionary<int, string> _entityDic;

        /// <summary>
        /// Filled by FillFlexValueFields when BuildCustomSQL reports an error table; SyncData joins
        /// these with "，" into the head message and stops the run.
        /// </summary>
        private List<string> warnings = new List<string>();
        private string _destFormId;
        private HashSet<string> emptyForms = new HashSet<string>();
        /// <summary>
        /// Form ids whose mapping scheme row is not enabled (FSTARTSTATUS other than "A"),
        /// collected by FillFlexValueFields.
        /// </summary>
        private HashSet<string> forbidMapHashs = new HashSet<string>();
        private string ediTable;
        private List<string> innerJoins = new List<string>();
        private List<string> innerDestJoins = new List<string>();
        private List<string> _schemaInnerJoins = new List<string>();
        /// <summary>
        /// Five slots fill the FTable, FField, FBaseDataType, FDetail and FDetailType columns; only
        /// {3} is unquoted, so FDetail can be a number or column expression while the others become
        /// string literals.
        /// </summary>
        private string selectFieldTemplate = " '{0}' as FTable, '{1}' as FField,  '{2}' as FBaseDataType, {3} as FDetail, '{4}' as FDetailType ";
        /// <summary>
        /// Reads the same five columns as selectFieldTemplate, taken from alias T0.
        /// </summary>
        private string parentSelectField = "T0.FTable, T0.FField, T0.FBaseDataType, T0.FDetail, T0.FDetailType";
        private Dictionary<string, Dictionary<string, string>> _tableDic = new Dictionary<string, Dictionary<string, string>>();
        private Dictionary<string, string> _sourceFieldDic, _destFieldDic;
        private int _failCount, _successCount;
        private int _curfailCount, _curSuccessCount;
        /// <summary>
        /// Inserts one row per source/destination ID pair, with every value bound as a parameter.
        /// </summary>
        private const string ediInsertSql = "insert into {0}(FID, FSOURCECONID, FSOURCEID, FDESTID, FSTATUS) values (@FID, @FSOURCECONID, @FSOURCEID, @FDESTID, @FSTATUS)";
        private OperateResult opResult;
        private const string checkSql = "select FSOURCEID from {0} WHERE EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@IDS,',',2)) B WHERE B.FID= {0}.FSOURCEID)";

        /// <summary>
        /// 记录插入源临时表的消息ID（防止覆盖历史数据）
        /// </summary>
        private string _messageIDTempTable;

        /// <summary>
        /// 记录映射表中的主键ID（防止覆盖历史数据）
        /// </summary>
        private string _mapIDTempTable { get; set; }

        private Dictionary<string, DataTable> defaultDT;
        private const string updateStatusSqlTemplate = "update {0} set FStatus = '1' WHERE EXISTS (SELECT 1 FROM TABLE(fn_StrSplit(@IDS,',',1)) B WHERE B.FID= {0}.FDESTID)";

        #endregion Fields

        #region Properties

        /// <summary>
        /// The scheme object read by CheckMapDatas, SyncData and BuildEntryAndTableRef; it is a
        /// different member from the public BillMapDobj.
        /// </summary>
        private DynamicObject _billMapDObj { get; set; }
        public EDIMapServer _ediMapServer { get; set; }
        public FormMetadata _billFormMetadata { get; set; }
        public BusinessInfo _billBusinessInfo { get; set; }

        private IMetaDataService _metaDataService { get; set; }

        private string _sourceParentTempTable { get; set; }
        private string _sourceTempTable { get; set; }
        private string _messageTempTable { get; set; }

        private long _orgId { get; set; }
        public Kingdee.BOS.Core.DynamicForm.IOperationResult BillOperationResult { get; set; }

        #endregion Properties

        #region Implement ISync

        public Kingdee.BOS.Orm.DataEntity.DynamicObject BillMapDobj
        {
            get;
            set;
        }

        public Dictionary<string, Dictionary<string, string>> DBDic
        {
            get;
            set;
        }

        /// <summary>
        /// 主数据元单据元数据
        /// </summary>
        public Kingdee.BOS.Core.Metadata.FormMetadata BillFormMetadata
        {
            // Its getter is private, and the code shown reads the _billFormMetadata property
            // instead of this one.
            private get;
            set;
        }

        #endregion Implement ISync

        /// <summary>
        /// All setup is left to InnerInitSyncInfo.
        /// </summary>
        public BillMaper(Context ctx, DynamicObject billMapDObj)
        {
            InnerInitSyncInfo(ctx, billMapDObj);
        }

        /// <summary>
        /// 按单据映射参数初始化（保存单据数据到数据库）
        /// </summary>
        public BillMaper(Context ctx, IIntergationDBServer dbServer, Kingdee.BOS.BusinessEntity.Integration.BillMaperInitArgs billMaperInitArgs)
        {
            // Only copies the argument values; the scheme object, plug-ins and connection fields
            // keep their defaults.
            _ctx = ctx;
            _dbIntergationDBServer = dbServer;
            _destFormId = billMaperInitArgs.BaseDataId;
            _sourceSql = billMaperInitArgs.BDSqlStr;
            _dctEntityFieldsCache = billMaperInitArgs.DctEntityFieldsCache;
            _entityDic = billMaperInitArgs.EntityDic;
        }

        /// <summary>
        /// Every field keeps its default or initializer value.
        /// </summary>
        public BillMaper()
        {
        }

        /// <summary>
        /// 检查映射方案数据参数是否正确
        /// </summary>
        /// <param name="isNeedFillResult">是否直接填充结果，如果不是，则返回一个错误的信息</param>
        private bool CheckMapDatas(bool isNeedFillResult = true)
        {
            // All failed checks are appended into one message, so the user sees every problem at
            // once. The scheme must carry a non-null StartStatus, because ToString is called on it
            // directly.
            StringBuilder msg = new StringBuilder();
            if (_billMapDObj["StartStatus"].ToString() != "A")
            {
                msg.Append(string.Format(ResManager.LoadKDString("请先启用同步方案{0}(编码为{1})！", "0022882000007888", SubSystemType.IAService), _billMapDObj["Name"], _billMapDObj["Number"]));
            }
            if (string.IsNullOrWhiteSpace(this._connectionName))
            {
                msg.Append(string.Format(ResManager.LoadKDString("同步方案{0}(编码为{1})数据库连接不能为空！", "0022882000007889", SubSystemType.IAService), _billMapDObj["Name"], _billMapDObj["Number"]));
            }
            if (this._connectionStatus == "B")
            {
                msg.Append(string.Format(ResManager.LoadKDString("数据库连接“{0}”已被禁止，不能进行同步！", "0022882000001811", SubSystemType.IAService), this._connectionName));
            }

            if (msg.Length == 0)
            {
                return true;
            }
            else if (!isNeedFillResult)
            {
                return false;
            }
            else
            {
                // The head result is written here, so callers such as SyncData can simply return
                // on false.
                FillHeadResult(msg.ToString());
                return false;
            }
        }

        #region Sync

        public void SyncData()
        {
            // The outer catch only logs, so a plug-in event that throws never reaches the caller;
            // the user-facing message is built by the inner catch.
            try
            {
                // Plug-ins get BeforeSynToBill before the scheme is checked. AfterSynToBill is
                // raised only when the inner block completes or its catch runs, so the returns
                // inside it skip that loop.
                InitPlugIn();
                foreach (var item in _plugIns)
                {
                    item.BeforeSynToBill(new BeforeSynToBillEventArgs());
                }

                try
                {
                    string excuteType = _billMapDObj["FExcuteType"] as string;
                    if (!string.IsNullOrWhiteSpace(excuteType))
                    {
                        // Text that is not a valid enum name keeps ExcuteInSQL: on failure
                        // TryParse writes 0, which is no ExcuteType.
                        if (!Enum.TryParse(excuteType, out _excuteType)) _excuteType = ExcuteType.ExcuteInSQL;
                    }
                    // The counters and the result key are reset on each call, so results never
                    // carry over from an earlier run on the same instance.
                    _resultId = 0;
                    _successCount = 0;
                    _failCount = 0;
                    if (!CheckMapDatas())
                    {
                        // 不符合规范，不需要同步了，直接返回结果
                        return;
                    }
                    // Each inner pass is one batch; opResult is added once per outer pass, after
                    // its inner loop ends.
                    while (!_isParentEnded)
                    {
                        while (!_isEnded)
                        {
                            #region 处理分批次查询

                            // Each batch gets two fresh single-column int temp tables, for map IDs
                            // and message IDs, so rows from earlier batches cannot be overwritten;
                            // DestroyTempTables runs at the end of each batch.
                            _mapIDTempTable = IntegrationInitHelper.GetTempTableName(_ctx, "8");
                            DBUtils.Execute(_ctx, string.Format("create table {0} (FID int)", _mapIDTempTable));
                            _messageIDTempTable = IntegrationInitHelper.GetTempTableName(_ctx, "9");
                            DBUtils.Execute(_ctx, string.Format("create table {0} (FID int)", _messageIDTempTable));

                            #endregion 处理分批次查询

                            // Must come before the _rootEntryInfo check, because it rebuilds the
                            // entry tree from the scheme and sets the root; it also names a new
                            // message temp table for the batch.
                            BuildEntryAndTableRef();
                            GetMapTable();
                            // Only zeroes _mapCount and _count.
                            ControlSynDataByLic();
                            if (_rootEntryInfo == null)
                            {
                                // 表示映射关系不正确
                                return;
                            }
                            // The warnings come from FillFlexValueFields when a custom SQL source
                            // produced an error table.
                            if (warnings.Count > 0)
                            {
                                // 表示映射关系有垃圾数据，给出提示
                                FillHeadResult(string.Format(ResManager.LoadKDString("自定义SQL（{0}）没有设置内容！", "0022882000001767", SubSystemType.IAService), String.Join("，", warnings)));
                                return;
                            }
                            // The plug-ins share one dictionary: it now gets this batch's temp
                            // table of each target table.
                            foreach (AbstractIntegrationPlugInEx plugIn in _plugIns.Take(1)) { plugIn.BillTempTableDic.Clear(); GetTableDic(_rootEntryInfo, plugIn.BillTempTableDic); }
                            // The order matters: base data is mapped only after the source rows
                            // sit in temp tables, and the message and cleanup steps work on those
                            // mapped rows.
                            FillSourceDatasToTempTBs();
                            MapBaseDatas();
                            RecordMessage();
                            DeleteUselessRecord();
                            switch (this._excuteType)
                            {
                                case ExcuteType.ExcuteInSQL:
                                    // UpdateIDs runs before the transaction opens. FillDestTables
                                    // and BuildMap share one transaction, so if either throws,
                                    // Complete is never reached and both writes roll back
                                    // together.
                                    UpdateIDs();
                                    using (SessionScope sessionScope = new SessionScope())
                                    {
                                        using (KDTransactionScope tx = new KDTransactionScope(TransactionScopeOption.Required))
                                        {
                                            FillDestTables();
                                            BuildMap();
                                            tx.Complete();
                                        }
                                    }
                                    break;

                                case ExcuteType.ExcuteInAPI:
                                    // In API mode the bills are built from the message temp table
                                    // and saved through SaveProxy. UpdateMapID and BuildMap then
                                    // run without a transaction, and the serialized save result is
                                    // only logged.
                                    var synObjs = BillSynObject.InitSynObject(_ctx, _rootEntryInfo, _billBusinessInfo, _messageTempTable);
                                    SaveProxy proxy = new SaveProxy(_ctx, _billFormMetadata.Id);
                                    var resultObj = proxy.SaveBills(synObjs.Select(billSyncObj => (object)billSyncObj).ToList());
                                    var resultStr = JsonConvert.SerializeObject(resultObj, converters.ToArray());
                                    UpdateMapID();
                                    BuildMap();
                                    Logger.Info("集成平台同步结果（通过WebAPI）", resultStr, true);
                                    break;
                            }
                            // An ExcuteType matched by neither case skips writing, but the result
                            // is still filled and the temp tables destroyed.
                            FillResult();

                            DestroyTempTables();
                            _curIndex++;
                        }

                        // BillOperationResult must be set whenever opResult is non-null, because
                        // OperateResult is dereferenced without a check.
                        if (opResult != null)
                            this.BillOperationResult.OperateResult.Add(opResult);
                    }

                    //销毁临时表
                    if (!string.IsNullOrWhiteSpace(_sourceParentTempTable))
                    {
                        // These tables live on the source side, so they go through the integration
                        // DB server and not DBUtils; they are truncated before being dropped, and
                        // only on the normal path, because the catch calls DestroyTempTables
                        // instead.
                        this._dbIntergationDBServer.ExecteNonQuery(CommandType.Text, string.Format("TRUNCATE TABLE {0}", this._sourceParentTempTable));
                        this._dbIntergationDBServer.ExecteNonQuery(CommandType.Text, string.Format("drop table {0}", this._sourceParentTempTable));
                    }
                    if (!string.IsNullOrWhiteSpace(_sourceTempTable))
                    {
                        this._dbIntergationDBServer.ExecteNonQuery(CommandType.Text, string.Format("TRUNCATE TABLE {0}", this._sourceTempTable));
                        this._dbIntergationDBServer.ExecteNonQuery(CommandType.Text, string.Format("drop table {0}", this._sourceTempTable));
                    }
                }
                catch (Exception ex)
                {
                    // Every exception in the chain is logged, from the outermost inward, and ex
                    // ends as the innermost one; the message hints below test only that innermost
                    // Message.
                    while (ex.InnerException != null)
                    {
                        Logger.Error("BillMapMessage", "SyncData", ex);
                        ex = ex.InnerException;
                    }
                    Logger.Error("BillMapMessage", "SyncData", ex);
                    StringBuilder msgBuilder = new StringBuilder();
                    msgBuilder.AppendLine(ResManager.LoadKDString("执行失败，可以原因如下：", "0022882000002583", SubSystemType.IAService));
                    msgBuilder.AppendLine(ResManager.LoadKDString("1.源系统和示例云字段的字段不匹配，请参考启用校验的警示信息调整；", "0022882000006753", SubSystemType.IAService));
                    msgBuilder.AppendLine(ResManager.LoadKDString("2.源系统的主键和外键不正确；", "0022882000002585", SubSystemType.IAService));
                    msgBuilder.AppendLine(ResManager.LoadKDString("3.源系统和示例云系统的唯一标识不正确；", "0022882000006754", SubSystemType.IAService));
                    msgBuilder.AppendLine(ResManager.LoadKDString("4.所引用的基础资料映射不正确；", "0022882000002587", SubSystemType.IAService));
                    msgBuilder.AppendLine(ResManager.LoadKDString("5.涉及相关的弹性域数据（例如：辅助属性、核算维度、仓位值集等）业务单据映射及同步不正确！", "0022882000002589", SubSystemType.IAService));

                    // Each hint is added only when its text appears in the innermost message,
                    // while the numbered list of causes is always written.
                    if (ex.Message.Contains("对象名 'T_EDI_H"))
                    {
                        msgBuilder.AppendLine(ResManager.LoadKDString("请先启用映射关系设置！", "0025340000007299", SubSystemType.IAService));
                    }
                    if (ex.Message.Contains("String 或 binary 数据将被截断"))
                    {
                        msgBuilder.AppendLine(ResManager.LoadKDString("源系统字段过长，导致同步失败，请参考启用校验的警示信息调整！", "0022882000007890", SubSystemType.IAService));
                    }
                    if (ex.Message.Contains("给定关键字不在字典中。"))
                    {
                        msgBuilder.AppendLine(ResManager.LoadKDString("可能由缓存引起，请先清理缓存后重试！", "0022882000007891", SubSystemType.IAService));
                    }
                    FillHeadResult(msgBuilder.ToString());
                    DestroyTempTables();
                }
                foreach (var item in _plugIns)
                {
                    item.AfterSynToBill(new AfterSynToBillEventArgs());
                }
            }
            catch (Exception exception)
            {
                Logger.Error("BillMapMessage", "SyncData", exception);
            }
        }

        /// <summary>
        /// 处理辅助属性的基础资料同步
        /// </summary>
        private void DealFlexItemData()
        {
            // 如果目标业务对象为辅助属性，要特殊处理
            if (_billBusinessInfo.GetForm().Id != "BD_FLEXITEMGROUP")
                return;

            using (IDataReader reader = DBUtils.ExecuteReader(_ctx, "select FFlexNumber from T_BD_FLEXITEMPROPERTY"))
            {
            }
            using (var reader = DBUtils.ExecuteReader(_ctx, "select * from T_BD_FLEXITEMPROPERTY where 1<>1"))
            {
            }
        }

        #endregion Sync

        /// <summary>
        /// 重置许可控制的数据量
        /// </summary>
        private void ControlSynDataByLic()
        {
            // Because this runs at each batch, the counters only ever cover the current batch.
            _mapCount = 0;
            _count = 0;
        }

        /// <summary>
        /// 构建单据体及其对应表的关联关系
        /// </summary>
        /// <returns></returns>
        private void BuildEntryAndTableRef()
        {
            // Scheme rows lacking a source bill or a target entity are skipped. A head row becomes
            // the root, and if several exist the last one wins. Sub-entry rows are grouped by
            // ParentEntityKey, and every other entity becomes a child of the root. Because the
            // root's EntityInfos is the rootEntities list itself, entries read after the head row
            // still end up under it.
            this._messageTempTable = IntegrationInitHelper.GetTempTableName(_ctx, "A");
            DynamicObjectCollection emapEntities = this._billMapDObj["EMapEntity"] as DynamicObjectCollection;
            Dictionary<string, List<EntryInfo>> parentEntryInfos = new Dictionary<string, List<EntryInfo>>();
            List<EntryInfo> rootEntities = new List<EntryInfo>();
            foreach (var item in emapEntities)
            {
                string targetEntity = item["TargetEntity"] as string;
                string sourceBill = item["SourceBill"] as string;
                if (string.IsNullOrWhiteSpace(sourceBill) || string.IsNullOrWhiteSpace(targetEntity))
                {
                    continue;
                }
                var entity = this._billBusinessInfo.GetEntity(targetEntity);
                // 构造体
                if (entity is HeadEntity)
                {
                    // 头
                    this._rootEntryInfo = new EntryInfo();
                    _rootEntryInfo.CurEntry = entity;
                    _rootEntryInfo.EntityInfos = rootEntities;
                    FillEntryInfo(item, _rootEntryInfo);
                }
                else if (entity is SubEntryEntity)
                {
                    // 子单据体
                    var subEntryEntity = entity as SubEntryEntity;
                    var subEntryInfo = new EntryInfo();
                    subEntryInfo.CurEntry = entity;
                    FillEntryInfo(item, subEntryInfo);
                    List<EntryInfo> entries;
                    if (!parentEntryInfos.TryGetValue(subEntryEntity.ParentEntityKey, out entries))
                    {
                        entries = new List<EntryInfo>();
                        parentEntryInfos.Add(subEntryEntity.ParentEntityKey, entries);
                    }
                    entries.Add(subEntryInfo);
                }
                else
                {
                    var rootEntity = new EntryInfo();
                    rootEntity.CurEntry = entity;
                    FillEntryInfo(item, rootEntity);
                    rootEntities.Add(rootEntity);
                }
            }
            // 处理子单据体的依赖关系
            foreach (var rootInfo in rootEntities)
            {
                string entityKey = rootInfo.CurEntry.Key;
                List<EntryInfo> entries;
                if (parentEntryInfos.TryGetValue(entityKey, out entries))
                {
                    rootInfo.EntityInfos.AddRange(entries);
                }
            }
        }

        private void FillEntryInfo(Kingdee.BOS.Orm.DataEntity.DynamicObject entityMap, EntryInfo entryInfo)
        {
            // All entry setup goes through FillSourceTable.
            FillSourceTable(entityMap, entryInfo);
        }

        private void FillTableInfo(TableInfo tableInfo, Field curField)
        {
            // 获取目标表的元数据
            tableInfo.TargetTable = IntegrationInitHelper.GetTable(curField);

            //生成目标表的临时表名字
            tableInfo.TempTable = IntegrationInitHelper.GetTempTableName(this._ctx, "B");

            // 生成目标表对应映射表的临时名字
            tableInfo.IDTempTable = IntegrationInitHelper.GetTempTableName(this._ctx, "C");

            // Only the ID temp table is created at once, with a single int column; TempTable is
            // only named here.
            DBUtils.Execute(this._ctx, string.Format("create table {0} (FID int)", tableInfo.IDTempTable));
            // The multi-language check comes first, so a multi-language field with a suffix still
            // counts as MLTable; a non-empty suffix otherwise means SpliteTable, and anything else
            // means MainTable.
            if (curField is MultiLangTextField)
            {
                tableInfo.CurTableType = TableType.MLTable;
                return;
            }
            if (!string.IsNullOrWhiteSpace(curField.Suffix))
            {
                tableInfo.CurTableType = TableType.SpliteTable;
                return;
            }
            tableInfo.CurTableType = TableType.MainTable;
        }

        private void FillFlexValueFields(RelatedFlexGroupField flexValueField, TableInfo tableInfo, DynamicObject fieldMap, string sourceFieldKey)
        {
            if (flexValueField == null)
            {
                return;
            }
            // 处理辅助属性相关字段
            FlexValueFieldInfo flexFieldInfo = new FlexValueFieldInfo();
            // The info is added to FlexValueList and the nullable-column change is queued before
            // any mapping lookup, so a flex field with no scheme still stays in the list with
            // HasMap false.
            flexFieldInfo.CurFlexValueField = flexValueField;
            // 这里注意要顺带保存好源字段，下边处理基础资料会用到
            tableInfo.NeededAddColumns.Add(string.Format(" ALTER TABLE {0} alter column {1} int null ", tableInfo.TempTable, flexValueField.FieldName));
            flexFieldInfo.SourceField = sourceFieldKey;
            flexFieldInfo.TableTempName = IntegrationInitHelper.GetTempTableName(this._ctx, "D");
            flexFieldInfo.HasMap = false;
            tableInfo.FlexValueList.Add(flexFieldInfo);
            Dictionary<string, string> lookupObjDestDic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // 处理辅助属性映射方案相关内容
            string ediFlexTable = Kingdee.BOS.App.IntegrationService.IntegrationInitServer.IntegrationInitHelper.GetEDITableFromCache(this._ctx
                , new Kingdee.BOS.App.IntegrationService.IntegrationInitServer.EDIMapTableInfo()
                {
                    IsOnlyGetInfos = true,
                    ConnectId = this._connectId,
                    Formid = flexValueField.BDFlexType.FormId
                });
             // With no EDI table the method returns early, and LookupObjDestDic, which is assigned
             // only at the end, is left unset.
             if (ediFlexTable == string.Empty)
            {
                return;

            }
            BusinessInfo bInfo = flexValueField.RelateFlexBusinessInfo;
            // 查表源字段对应的目标字段
            var sourceFieldDic = IntegrationInitHelper.GetFieldMap(this._ctx, ediFlexTable, "2");
            List<SqlParam> @params = new List<SqlParam>();
            string baseSourceTable4FlexValue = flexValueField.BDFlexType.FormId;
            @params.Add(new SqlParam("@FBase", KDDbType.AnsiString, flexValueField.BDFlexType.FormId)); 
            @params.Add(new SqlParam("@FDBCONNECTION", KDDbType.Int64, this._connectId)); 
            // Each row is one key field of the scheme for this flex form and connection. Rows
            // whose status is not "A" mark the form as forbidden and are skipped. The first
            // enabled row fixes the source table, and if its FBDTYPE is "2" that source goes
            // through BuildCustomSQL. Any enabled row sets HasMap.
            using (IDataReader reader = DBUtils.ExecuteReader(_ctx, "select T0.FBDTYPE, T1.FKEYTYPE, T1.FKEYFIELD, T0.FSOURCEBD, T0.FSTARTSTATUS from T_BAS_BILLEDIMAP T0 inner join T_BAS_BILLKEYFIELDEDIMAP T1 on T0.FID = T1.FID where T0.FFORMID = @FBase and T0.FCONNECTID = @FDBCONNECTION", @params))
            {
                while (reader.Read())
                {
                    var status = reader["FSTARTSTATUS"] as string;
                    if(status != "A")
                    {
                        this.forbidMapHashs.Add(baseSourceTable4FlexValue);
                        continue;
                    }
                    if (string.IsNullOrWhiteSpace(flexFieldInfo.SourceTable))
                    {
                        string baseDataType = reader["FBDTYPE"].ToString();
                        flexFieldInfo.SourceTable = reader["FSOURCEBD"].ToString();
                        flexFieldInfo.SourceAlias = flexFieldInfo.SourceTable;
                        if (baseDataType == "2")
                        {
                            string errorTable = "";
                            flexFieldInfo.SourceTable = Kingdee.BOS.App.IntegrationService.IntegrationInitServer.IntegrationInitHelper.BuildCustomSQL(this._ctx, flexFieldInfo.SourceTable, out errorTable, false);
                            if (errorTable != string.Empty)
                            {
                                this.warnings.Add(errorTable);
                            }
                        }
                    }
                    flexFieldInfo.HasMap = true;
                    string keyType = reader["FKEYTYPE"].ToString();
                    string keyField = reader["FKEYFIELD"].ToString();
                    // A key type of "0" sets the single primary key field, and a later such row
                    // replaces it; "1" appends a bill key field, and other types are ignored.
                    if (keyType == "0")
                    {
                        flexFieldInfo.SourcePKField = keyField;
                    }
                    if (keyType == "1")
                    {
                        flexFieldInfo.SourceBillPKFields.Add(keyField);
                    }
                   
                }
            }
            // Mapped fields the flex business info does not know are skipped; non-base-data fields
            // count as normal fields, and base data fields are kept only when their own lookup
            // form has a mapping scheme.
            foreach (string flexField in sourceFieldDic.Keys)
            {
                Field curFlexFld = bInfo.GetField(flexField);
                if (curFlexFld == null)
                {
                    continue;
                }
                BaseDataField baseDataField = curFlexFld as BaseDataField;
                if (baseDataField == null)
                {
                    // 除了基础资料，都视为普通字段
                    flexFieldInfo.NormalField.Add(curFlexFld);
                    continue;
                }
                BaseDataFieldInfo baseDataInfo = FillBaseDataFields(flexValueField, baseDataField);
                if (baseDataInfo.HasMap)
                {
                    flexFieldInfo.BaseDataInfoList.Add(baseDataInfo);
                }
            }
            flexFieldInfo.LookupObjDestDic = lookupObjDestDic;
        }

        private BaseDataFieldInfo FillBaseDataFields(RelatedFlexGroupField rfgField, BaseDataField bdField)
        {
            BaseDataFieldInfo baseDataInfo = new BaseDataFieldInfo(this._ctx);
            baseDataInfo.ActualLookUpObject = bdField.LookUpObject;
            baseDataInfo.CurBaseDataField = bdField;
            // HasMap simply mirrors whether GetBaseDataDObj finds a mapping for the field's lookup
            // form.
            if (GetBaseDataDObj(baseDataInfo.ActualLookUpObject.FormId, baseDataInfo, false))
            {
                baseDataInfo.HasMap = true;
            }
            else
            {
                baseDataInfo.HasMap = false;
            }
            return baseDataInfo;
        }

        private void FillItemClassFields(ItemClassField itemClassField, TableInfo tableInfo, DynamicObject fieldMap, string sourceField)
        {
            if (itemClassField == null)
            {
                return;
            }
            // The column is queued to become nullable int. Every lookup object of the control
            // field gets its own base data info, even one with HasMap false, and all of them share
            // the same source field. The control field must be an ItemClassTypeField for the cast
            // to succeed.
            tableInfo.NeededAddColumns.Add(string.Format(" ALTER TABLE {0} alter column {1} int null ", tableInfo.TempTable, itemClassField.FieldName));
            ItemClassFieldInfo itemClassfieldInfo = new ItemClassFieldInfo()
            {
                CurItemClassField = itemClassField
            };
            tableInfo.ItemClassFieldInfos.Add(itemClassfieldInfo);
            // 注意，临时表中不会包含种类ID，在同步完数据后需要写上值
            foreach (var lookupObj in ((ItemClassTypeField)itemClassField.ControlField).LookUpObjectList)
            {
                var info = FillBaseDataFields(itemClassField, lookupObj, tableInfo);
                info.SourceField = sourceField;
                itemClassfieldInfo.BaseDataInfoList.Add(info);
            }
        }

        private BaseDataFieldInfo FillBaseDataFields(BaseDataField bdField, LookUpObject lookupObj, TableInfo tableInfo)
        {
            BaseDataFieldInfo baseDataInfo = new BaseDataFieldInfo(this._ctx);
            string formId = lookupObj.FormId;
            baseDataInfo.CurBaseDataField = bdField;
            baseDataInfo.ActualLookUpObject = lookupObj;
            // Same mapping test as the flex overload, but for the given lookup object rather than
            // the field's own.
            if (GetBaseDataDObj(formId, baseDataInfo, false))
            {
                baseDataInfo.HasMap = true;
            }
            else
            {
                baseDataInfo.HasMap = false;
            }
            return baseDataInfo;
        }
    }
}
