/*
 * Extends the integration plug-in base with settable properties for a database service, form
 * metadata, a mapping header data packet, the context and a target-to-temporary-table lookup.
 * Nothing here assigns them, so callers must set them before derived code reads them. BDInfo holds
 * string maps and field data and nests child BDInfo objects, forming a tree.
 */
using Kingdee.BOS.Core.Integration.PlugIn;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.App.IntegrationService;
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.EntityElement;

namespace Kingdee.BOS.App.IntegrationService
{
    /// <summary>
    /// 扩展集成基类
    /// </summary>
    public class AbstractIntegrationPlugInEx : AbstractIntegrationPlugIn
    {
        /// <summary>
        /// 数据库业务方法
        /// </summary>
        public IIntergationDBServer DBIntergationDBServer { get; set; }

        /// <summary>
        /// 当前表单Meta数据
        /// </summary>
        public FormMetadata BillFormMetadata { get; set; }

        /// <summary>
        /// 映射关系单头数据包
        /// </summary>
        public DynamicObject BillMapDObj { get; set; }

        /// <summary>
        /// 当前上下文
        /// </summary>
        public Context CTX { get; set; }

        /// <summary>
        /// 目标表与临时表的对应
        /// </summary>
        public Dictionary<string, string> BillTempTableDic { get; set; }
    }
    internal class BDInfo
    {
        /// <summary>
        /// Creates every collection up front, so none starts null and callers can add entries
        /// without checks.
        /// </summary>
        public BDInfo()
        {
            // Keys compare ordinally ignoring case, so "FNumber" and "FNUMBER" are the same key
            // and adding both throws.
            SourceDestDic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            DestMapField = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            MapDestField = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each child gets its own empty collections from this constructor.
            BDInfoList = new List<BDInfo>();
        }
        public BusinessInfo CurBusinessInfo { get; set; }
        public Dictionary<string, string> SourceDestDic { get; set; }
        public Dictionary<string, string> DestMapField { get; set; }
        /// <summary>
        /// Nothing here keeps this and DestMapField inverse to each other, so code filling one must
        /// fill the other.
        /// </summary>
        public Dictionary<string, string> MapDestField { get; set; }
        public List<BDInfo> BDInfoList { get; set; }
        public BaseDataField CurBDField { get; set; }
        public string MapTable { get; set; }
        /// <summary>
        /// Defaults to false until set.
        /// </summary>
        public bool IsFilter { get; set; }
    }
}
