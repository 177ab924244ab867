using Kingdee.BOS.Core.Metadata;
using System.Collections.Generic;

namespace Kingdee.BOS.App.IntegrationService.IntegrationInitServer
{
    /// <summary>
    /// 单据数据实体
    /// </summary>
    class EDIMapTableInfo
    {
        public EDIMapTableInfo()
        {
            // Only this list starts non-null; the other list properties stay null until assigned.
            BaseDataSourceFields = new List<string>();
        }

        /// <summary>
        /// 单据
        /// </summary>
        public string Formid { get; set; }

        /// <summary>
        /// 连接ID
        /// </summary>
        public long ConnectId { get; set; }

        /// <summary>
        /// 原单据的字段
        /// </summary>
        public List<string> SourceFields { get; set; }

        /// <summary>
        /// 用于取基础资料属性的字段，如果没有这个字段，那么需要去基础资料的编码属性
        /// </summary>
        public List<string> BaseDataSourceFields { get; set; }

        /// <summary>
        /// 目标Dest字段集合
        /// </summary>
        public List<string> DestFields { get; set; }
        /// <summary>
        /// 目标业务对象
        /// </summary>
        public BusinessInfo BDBusiness { get; set; }
        /// <summary>
        /// 集成数据服务
        /// </summary>
        public IIntergationDBServer DBIntergationDBServer { get; set; }

        /// <summary>
        /// 表名
        /// </summary>
        public string SourceTable { get; set; }

        /// <summary>
        /// 是否仅取SQL信息
        /// </summary>
        public bool IsOnlyGetInfos { get; set; }

        /// <summary>
        /// 用于同一传参的Table别名
        /// </summary>
        public string TableAlias { get; set; }

    }
}
