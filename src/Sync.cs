using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity.Integration;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Core.DynamicForm;
using System.Collections.Concurrent;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.App.IntegrationService.IntegrationInitServer;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App.IntegrationService
{
    #region 数据集成服务

    /// <summary>
    /// 执行方式
    /// </summary>
    internal enum ExcuteType
    {
        ///<summary>
        ///在数据库中执行
        ///</summary>
        ExcuteInSQL = 1,
        /// <summary>
        /// API接口
        /// </summary>
        ExcuteInAPI
    }


    /// <summary>
    /// Takes no arguments and returns nothing, so any data to fill must come through captured
    /// state.
    /// </summary>
    internal delegate void FillDataDelegate();

    /// <summary>
    /// 同步接口
    /// </summary>
    internal interface ISync
    {
        /// <summary>
        /// 初始化同步信息
        /// </summary>
        void InitSyncInfo(Context ctx, DynamicObject billMapDObj);

        /// <summary>
        /// 同步数据方法
        /// </summary>
        /// <returns></returns>
        void SyncData();

        /// <summary>
        /// 同步结果
        /// </summary>
        IOperationResult BillOperationResult
        {
            get;
            set;
        }

        /// <summary>
        ///  新建同步
        /// </summary>
        /// <returns></returns>
        ISync NewSync();
    }

    /// <summary>
    ///  表类型
    /// </summary>
    internal enum TableType
    {
        /// <summary>
        /// 主表
        /// </summary>
        MainTable,
        /// <summary>
        /// 子表(不包含长文本)
        /// </summary>
        SpliteTable,
        /// <summary>
        /// 多语言源表
        /// </summary>
        MLTable

    }

    #endregion
}
