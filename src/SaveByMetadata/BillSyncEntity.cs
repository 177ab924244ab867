/*
 * Holds one node of the sync tree: the entry's metadata, its staged rows, the rows of its extra
 * tables keyed by table and row key, and the field lists that FieldMapper walks. The list
 * properties are created empty and have only getters, so builders fill them in place.
 */
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.App.IntegrationService.SaveByMetadata
{
    internal class BillSyncEntity
    {
        public Entity CurEntry { get; set; }

        // 主键为转换后的目标表表名，内容为行主键与数据行的映射表，值为DataRow

        private Dictionary<string, Dictionary<string, System.Data.DataRow>> _curTableDic =
                            new Dictionary<string, Dictionary<string, System.Data.DataRow>>(
                                StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Table names are compared ignoring case, so a lookup with different casing still finds
        /// the rows.
        /// </summary>
        public Dictionary<string, Dictionary<string, System.Data.DataRow>> CurTableDic
        {
            get
            {
                return _curTableDic;
            }
        }

        public System.Data.DataTable MainTable { get; set; }
        public System.Data.DataTable MessageTable { get; set; }

        /// <summary>
        /// MessageFields returns this same list, so changes made through either name are shared.
        /// </summary>
        public List<string> _messageFields = new List<string>();

        public List<string> MessageFields
        {
            get { return _messageFields; }
        }

        private List<string> _sourcePKFields = new List<string>();

        public List<string> SourcePKFields
        {
            get { return _sourcePKFields; }
        }

        public List<string> SourceBillPKFields { get; set; }

        public List<BaseDataFieldInfo> SourceBillPKBaseDataFields { get; set; }

        public Dictionary<string, string> SourceTempPKFieldMap { get; set; }

        private List<string> _foreignKeys = new List<string>();

        /// <summary>
        /// Child-row columns whose joined values must equal the parent row's key for the row to
        /// belong to that parent.
        /// </summary>
        public List<string> ForeignKeys
        {
            get { return _foreignKeys; }
        }

        private List<string> _orderedFields = new List<string>();

        /// <summary>
        /// Target field keys, in the order MapProperty sets them.
        /// </summary>
        public List<string> OrderedFields
        {
            get { return _orderedFields; }
        }

        private List<BillSyncEntity> _childSyncEntity = new List<BillSyncEntity>();

        public List<BillSyncEntity> ChildSyncEntity
        {
            get { return _childSyncEntity; }
        }
    }
}
