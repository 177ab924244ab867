/*
 * Holds localized captions used as sequence keys for header, entry, sub-header and sub-entry rows,
 * loaded through ResManager.LoadKDString.
 */
using Kingdee.BOS;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.App.IntegrationService
{
    /// <summary>
    /// 定义同步涉及的系统字段
    /// </summary>
    public class FieldDefine
    {
        /// <summary>
        /// Instances carry no state; every key is a static field, filled once when the type is
        /// first used.
        /// </summary>
        public FieldDefine(){}
        /// <summary>
        /// 表体序号键
        /// </summary>
        public static string EntrySeq = ResManager.LoadKDString("表体序号", "0022882030028409", SubSystemType.KDBD);
        /// <summary>
        /// 表头序号键
        /// </summary>
        public static string HeaderSeq = ResManager.LoadKDString("表头序号", "0022882030028410", SubSystemType.KDBD);
        /// <summary>
        /// 子表体序号键
        /// </summary>
        public static string SubEntrySeq = ResManager.LoadKDString("子表体序号", "0022882030028411", SubSystemType.KDBD);
        /// <summary>
        /// 子表头序号键
        /// </summary>
        public static string SubHeaderSeq = ResManager.LoadKDString("子表头序号", "0022882030028412", SubSystemType.KDBD);
    }
}
