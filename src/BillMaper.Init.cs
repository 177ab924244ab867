/*
 * Prepares a BillMaper sync from one business-object mapping record. InitSyncInfo hands off to
 * InnerInitSyncInfo, which stores the context and platform services, reads the record's source
 * connection, organization and target form, and loads that form's metadata. It then builds the
 * source database server and looks up an EDI mapping for the same connection and form. Next it
 * creates the single operation result and runs CheckMapDatas. Only when that check passes does it
 * load the integration plug-ins registered for the form with status 1. FillBillDic groups data
 * objects by entity key and then by ID, and NewSync returns a fresh instance for another sync.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.IntegrationService;
using Kingdee.BOS.BusinessEntity;
using Kingdee.BOS.BusinessEntity.SaveAtOnce;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.API;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.DataEntity.Elements;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Exceptions;
using Kingdee.BOS.Core.Integration;
using Kingdee.BOS.Core.Integration.PlugIn;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata.FormElement.EntityElement;
using Kingdee.BOS.Core.Metadata.FormElement.TableElement;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.FormEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingdee.BOS.App.IntegrationService
{
    partial class BillMaper : ISync
    {
        /// <summary>
        /// Static, so one set is shared by every BillMaper in the process.
        /// </summary>
        private static HashSet<JsonConverter> converters = new HashSet<JsonConverter>();

        #region Private

        /// <summary>
        /// 填充单据字典
        /// </summary>
        /// <param name="dObj"></param>
        /// <param name="billDic"></param>
        /// <param name="helper"></param>
        private void FillBillDic(DynamicObject dObj, Dictionary<string, Dictionary<string, DynamicObject>> billDic, DynamicObjectHelper helper, Core.Metadata.EntityElement.Entity entity)
        {
            //按照实体标识进行单据分类
            Dictionary<string, DynamicObject> entityDic;
            // An entity key gets its inner dictionary on first use, so billDic holds only keys
            // that have at least one object.
            if (!billDic.TryGetValue(entity.Key, out entityDic))
            {
                entityDic = new Dictionary<string, DynamicObject>();
                billDic.Add(entity.Key, entityDic);
            }

            // Dictionary.Add throws ArgumentException if the same ID is added twice under one
            // entity key, so each object may be filled only once; the key is the ID's text, e.g.
            // ID 1001 gives "1001".
            entityDic.Add(dObj["ID"].ToString(), dObj);
        }
        /// <summary>
        /// 初始化业务对象映射信息
        /// </summary>
        /// <param name="billMapDObj"></param>
        void InnerInitSyncInfo(Context ctx, DynamicObject billMapDObj)
        {
            DynamicObject dbConn;

            _ctx = ctx;

            _metaDataService = ServiceHelper.GetService<IMetaDataService>();
            _dbService = ServiceHelper.GetService<IDBService>();
            _viewService = ServiceHelper.GetService<IViewService>();

            _billMapDObj = billMapDObj;

            //连接信息
            dbConn = billMapDObj["FDBConnection"] as DynamicObject;
            // With no connection the name is blank and _connectionStatus is not assigned here; the
            // remaining steps still run.
            if (dbConn == null)
            {
                //数据库连接为空将不能进行EDI映射
                _connectionName = string.Empty;
            }
            else
            {
                _connectionName = (string)(dbConn["Name"] as LocaleValue);
                _connectionStatus = dbConn["ForbidStatus"] as string;
            }

            //业务对象映射
            _billMapBusiness = (_metaDataService.Load(_ctx, "BAS_BsBillMap", true) as FormMetadata).BusinessInfo;
            //业务对象映射表单
            _billMapForm = _billMapBusiness.GetForm();
            //单据所属组织
            _orgId = Convert.ToInt64(billMapDObj["UseOrgId_Id"]);

            //单据业务信息
            string formId = (_billMapDObj["FBill"] as DynamicObject)["Id"] as string;
            // formId is the Id of the record's FBill object and names the form whose metadata is
            // loaded.
            _billFormMetadata = _metaDataService.Load(_ctx, formId, true) as FormMetadata;
            _billBusinessInfo = _billFormMetadata.BusinessInfo;


            // Without a connection there is no source server; CheckMapDatas reports the empty
            // connection.
            _dbIntergationDBServer = dbConn == null ? null : IntegrationInitServer.IntegrationInitHelper.GetIntegrationDBServer(dbConn);
            // Used with formId as the key pair for the EDI mapping lookup below.
            _connectId = Convert.ToInt64(billMapDObj["FDBConnection_Id"]);

            //EDI映射信息
            BusinessInfo ediMapBusiness = (_metaDataService.Load(ctx, "Bas_BillEDIMap", true) as FormMetadata).BusinessInfo;
            List<SqlParam> sqlParam = new List<SqlParam>();
            sqlParam.Add(new SqlParam("@FCONNECTID", KDDbType.Int64, _connectId));
            sqlParam.Add(new SqlParam("@FFORMID", KDDbType.String, formId));

            // Stays 0 when no row matches; only the first row read is used.
            var ediMapId = 0L;
            using (IDataReader ediMapReader = DBUtils.ExecuteReader(ctx, "select FID from T_BAS_BILLEDIMAP where FCONNECTID = @FCONNECTID and FFORMID = @FFORMID", sqlParam))
            {
                if (ediMapReader.Read())
                {
                    ediMapId = Convert.ToInt64(ediMapReader[0]);
                }
            }

            // Without a match, _ediMapServer is not assigned here.
            if (ediMapId > 0)
            {
                // Load returns an array for the single ID, and its first element feeds
                // EDIMapServer.
                _ediMapServer = new EDIMapServer(_viewService.Load(ctx, new object[] { ediMapId }, ediMapBusiness.GetDynamicObjectType())[0]);
            }

            //一个同步只有一个操作结果
            BillOperationResult = new OperationResult(new[] { _billMapDObj });


            // When the check fails, setup stops here: no plug-ins are loaded, but everything set
            // above, including BillOperationResult, stays in place.
            if (!this.CheckMapDatas(false))
            {
                return;
            }

            List<string> pluginString = new List<string>();

            // Only the constant status 1 is formatted into the SQL text; the form ID is bound as a
            // parameter, and _plugInTable gives the table name.
            using (IDataReader ds = DBUtils.ExecuteReader(_ctx,
                string.Format(" select FPLUGIN from {0} where FStatus = '{1}' and FObjectTypeId = @FObjectTypeId", _plugInTable, 1),
                new SqlParam("@FObjectTypeId", KDDbType.AnsiString, _billMapDObj["FBill_Id"])))
            {
                while (ds.Read())
                {
                    // Each non-null FPLUGIN value is collected in read order.
                    if (ds[0] != null)
                    {
                        pluginString.Add(ds[0].ToString());
                    }
                }
            }

            // AddRange appends, so plug-ins already in _plugIns are kept alongside the new ones.
            _plugIns.AddRange(PlugInUtil<AbstractIntegrationPlugIn>.CreatePlugIns(pluginString));
        }


        #endregion  Private

        #region Public

        /// <summary>
        /// 初始化业务对象映射信息
        /// </summary>
        /// <param name="billMapDObj">业务对象同步动态对象</param>
        public void InitSyncInfo(Context ctx, DynamicObject billMapDObj)
        {
            // Public entry point; all the work, including the early stop on a failed map check,
            // happens in InnerInitSyncInfo.
            this.InnerInitSyncInfo(ctx, billMapDObj);
        }

        #endregion Public

        #region EDI映射
        /// <summary>
        /// Pairs a source field name with the target property it maps to.
        /// </summary>
        private struct sourceTargeMap
        {
            public string SourceField { get; set; }
            public string TargetProperty { get; set; }
        }
        #endregion EDI映射

        /// <summary>
        /// The new instance carries none of this instance's state and needs its own InitSyncInfo
        /// call.
        /// </summary>
        public ISync NewSync()
        {
            return new BillMaper();
        }
    }
}
