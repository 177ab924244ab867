/*
 * Pairs one item class field with the base data fields that belong to it; the list starts empty.
 */
using System.Collections.Generic;
using Kingdee.BOS.Core.Metadata.FieldElement;

namespace Kingdee.BOS.App.IntegrationService
{
    /// <summary>
    /// 辅助属性基础资料字段
    /// </summary>
    internal class ItemClassFieldInfo
    {
        public ItemClassField CurItemClassField { get; set; }
        public List<BaseDataFieldInfo> BaseDataInfoList { get; set; }

        public ItemClassFieldInfo()
        {
            this.BaseDataInfoList = new List<BaseDataFieldInfo>();
        }
    }
}
