/*
 * Holds what sync needs for one target table and, through EntryInfo, for one entry of a bill. That
 * covers target and source column lists, temp table names, filter strings, and the base data, item
 * class and flex field descriptions. EntryInfo extends TableInfo with key mappings between source
 * and target, nested entries in EntityInfos and extra tables in TableInfoList, so entries form a
 * tree. Both constructors create their collections empty, so callers can append without null
 * checks. Names, entities and the table type are left unset for callers to fill.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;

namespace Kingdee.BOS.App.IntegrationService
{
    /// <summary>
    /// 表信息
    /// </summary>
    internal class TableInfo
    {
        /// <summary>
        /// 目标表
        /// </summary>
        public string TargetTable { get; set; }

        /// <summary>
        /// 数据存储临时表
        /// </summary>
        public string TempTable { get; set; }

        /// <summary>
        /// 表类型
        /// </summary>
        public TableType CurTableType { get; set; }

        /// <summary>
        /// 目标字段集
        /// </summary>
        public List<string> DestFields { get; set; }

        /// <summary>
        /// 需要新增的单据列
        /// </summary>
        public List<string> NeededAddColumns { get; set; }

        /// <summary>
        /// 需要新增的目标列
        /// </summary>
        public List<string> NeededAddDestColumns { get; set; }

        /// <summary>
        /// 需要新增源列
        /// </summary>
        public List<string> NeededAddSourceColumns { get; set; }

        /// <summary>
        /// 源单映射列
        /// </summary>
        public List<string> SourceFields { get; set; }

        /// <summary>
        /// 临时id表名
        /// </summary>
        public string IDTempTable { get; set; }

        /// <summary>
        /// 当前单据分录
        /// </summary>
        public EntryInfo CurEntryInfo { get; set; }

        /// <summary>
        /// 内部使用的源映射字段
        /// </summary>
        public List<string> InnerSourceFields { get; set; }

        /// <summary>
        /// 过滤条件
        /// </summary>
        public List<string> Wheres { get; set; }

        /// <summary>
        /// 单据源临时表
        /// </summary>
        public string SourceTempTable { get; set; }

        /// <summary>
        /// 资料字段列表
        /// </summary>
        public List<BaseDataFieldInfo> BaseDataFieldInfos { get; set; }

        /// <summary>
        /// 辅助属性资料字段列表
        /// </summary>
        public List<ItemClassFieldInfo> ItemClassFieldInfos { get; set; }

        /// <summary>
        /// 凭证辅助项
        /// </summary>
        public List<FlexValueFieldInfo> FlexValueList { get; set; }
        public TableInfo()
        {
            // All ten list properties of TableInfo are created here. The string properties and
            // CurEntryInfo stay null, and CurTableType stays at the enum's zero value.
            this.DestFields = new List<string>();
            this.SourceFields = new List<string>();

            // Wheres starts empty, so a table with no conditions has an empty list rather than
            // null.
            this.Wheres = new List<string>();

            this.BaseDataFieldInfos = new List<BaseDataFieldInfo>();
            this.ItemClassFieldInfos = new List<ItemClassFieldInfo>();

            this.NeededAddColumns = new List<string>();
            this.NeededAddSourceColumns = new List<string>();
            this.NeededAddDestColumns = new List<string>();
            this.FlexValueList = new List<FlexValueFieldInfo>();
            this.InnerSourceFields = new List<string>();

        }
    }

    /// <summary>
    /// 分录表信息
    /// </summary>
    internal class EntryInfo : TableInfo
    {
        /// <summary>
        /// 目标单据字段集，需要根据目标表ID来关联
        /// </summary>
        public List<string> TargetBillFields { get; set; }

        /// <summary>
        /// 映射ID
        /// </summary>
        public string MapID { get; set; }

        /// <summary>
        /// 当前单据分录
        /// </summary>
        public Entity CurEntry { get; set; }

        /// <summary>
        /// 源单关联的Pk
        /// </summary>
        public List<string> SourcePKFields { get; set; }

        /// <summary>
        /// 源单关联的Pk对应的映射
        /// </summary>
        public Dictionary<string, string> SourcePkFieldTempDic { get; set; }

        /// <summary>
        /// 源单关联的外键
        /// </summary>
        public Dictionary<string, string> SourceFKFields { get; set; }

        /// <summary>
        /// 目标单据Pk
        /// </summary>
        public List<string> TargetBillPKFields { get; set; }

        /// <summary>
        /// 源单Pk
        /// </summary>
        public List<string> SourceBillPKFields { get; set; }

        /// <summary>
        /// 源单视图中包含的字段
        /// </summary>
        public List<string> SourceViewFields { get; set; }

        /// <summary>
        /// 源单视图映射临时表
        /// </summary>
        public Dictionary<string, string> SourceViewTempFieldDic { get; set; }
        /// <summary>
        /// 源单Pk基础资料字段
        /// </summary>
        public List<BaseDataFieldInfo> SourceBillPKBaseDataFields { get; set; }

        /// <summary>
        /// 目标单Pk基础资料字段
        /// </summary>
        public List<BaseDataFieldInfo> DestBillPKBaseDataFields { get; set; }

        /// <summary>
        /// 目标单据全部字段
        /// </summary>
        public HashSet<string> DestAllFields { get; set; }

        /// <summary>
        /// 源单中的主键对映射字段
        /// </summary>
        public Dictionary<string, string> SourceTempPKFieldMap { get; set; }

        /// <summary>
        /// 当前单据源单表
        /// </summary>
        public string SourceTable { get; set; }

        /// <summary>
        /// 当前源单表的别名
        /// </summary>
        public string SourceAlias { get; set; }

        /// <summary>
        /// 当前单据多层分录
        /// </summary>
        public List<EntryInfo> EntityInfos { get; set; }

        /// <summary>
        /// 多语言字段列表
        /// </summary>
        public List<MultiLangTextField> MLFields { get; set; }

        /// <summary>
        /// 组合字段
        /// </summary>
        public List<CombinedField> ComFields { get; set; }

        /// <summary>
        /// 当前分录下的表列表
        /// </summary>
        public List<TableInfo> TableInfoList { get; set; }

        /// <summary>
        /// The base constructor runs first, so the inherited lists are ready too. SourceViewFields,
        /// MLFields, ComFields, MapID, CurEntry, SourceTable and SourceAlias are not created here
        /// and stay null until set.
        /// </summary>
        public EntryInfo()
        {
            // EntityInfos holds child entries, each an EntryInfo with its own child list, which
            // lets a bill's entries nest to any depth.
            this.EntityInfos = new List<EntryInfo>();

            this.TargetBillFields = new List<string>();
            this.TableInfoList = new List<TableInfo>();
            // The set is seeded with four column names and ignores case. Adding one of them again
            // in any casing, for example "ftable", returns false and leaves the set unchanged.
            this.DestAllFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "FTable", "FField", "FBaseDataType", "FDetail" };

            this.SourcePKFields = new List<string>();
            // SourceFKFields here and SourceTempPKFieldMap below match keys ignoring case.
            // SourceViewTempFieldDic and SourcePkFieldTempDic use the default case-sensitive
            // comparer, so "FID" and "fid" are two keys there.
            this.SourceFKFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            this.TargetBillPKFields = new List<string>();
            this.SourceBillPKFields = new List<string>();
            this.SourceViewTempFieldDic = new Dictionary<string, string>();

            // The two base data field lists start empty, one for source key fields and one for
            // target key fields.
            this.SourceBillPKBaseDataFields = new List<BaseDataFieldInfo>();
            this.SourceTempPKFieldMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            this.DestBillPKBaseDataFields = new List<BaseDataFieldInfo>();
            this.SourcePkFieldTempDic = new Dictionary<string, string>();
        }
    }
}
