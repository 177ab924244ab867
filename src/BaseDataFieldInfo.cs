/*
 * Describes one base data field for integration sync, including the chain of base data fields it
 * refers to, held as child instances in RefBaseDataFieldList. The constructor creates every
 * collection empty, so callers can add to them at once. CopyOtherBDFieldInfo fills an instance
 * from another one. It shares some members and rebuilds the child chain, giving each kept child a
 * freshly generated temp table name.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Log;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.JSON;
using Kingdee.BOS.App.IntegrationService.IntegrationInitServer;

namespace Kingdee.BOS.App.IntegrationService
{
    /// <summary>
    /// 基础资料字段描述，如果是基础资料，会有依赖信息， 如：A.FFk1.FFk2.FFk3
    /// </summary>
    internal class BaseDataFieldInfo
    {
        Context _ctx;

        IDBService _dbService;

        public BaseDataFieldInfo(Context ctx)
        {
            _ctx = ctx;
            this._dbService = ServiceHelper.GetService<IDBService>();

            // KeyFieldMaps matches keys ignoring case, while SourceKeyFieldMaps below uses the
            // default case-sensitive comparer, so "FID" and "fid" are two different keys there.
            this.KeyFieldMaps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            this.RefBaseDataFieldList = new List<BaseDataFieldInfo>();
            this.SourceBillList = new List<string>();
            this.DestBillKeyList = new List<string>();
            this.SourceKeyFieldMaps = new Dictionary<string, string>();  
        }

        public BaseDataField CurBaseDataField { get; set; }

        public Dictionary<string, string> KeyFieldMaps { get; set; }
        
        public Dictionary<string, string> SourceKeyFieldMaps { get; set; }

        public List<string> SourceBillList { get; set; }

        public List<string> DestBillKeyList { get; set; }

        public LookUpObject ActualLookUpObject { get; set; }

        public string SourceKeys { get; set; }

        public string SourceTable { get; set; }
        public string SourceAlias { get; set; }

        public FormMetadata CurFormMetaData { get; set; }

        public BusinessInfo CurBusinessInfo { get; set; }

        public bool HasMap;

        public List<BaseDataFieldInfo> RefBaseDataFieldList { get; set; }

        public string BaseDataMapTable { get; set; }

        public string BaseDataTableTempName { get; set; }

        public string SourceField { get; set; }

        public string SourceFieldType { get; set; }

        /// <summary>
        /// 将其他的资料信息copy过来，主用的是属性的基础资料信息copy
        /// </summary>
        /// <param name="otherBDFieldInfo"></param>
        public void CopyOtherBDFieldInfo(BaseDataFieldInfo otherBDFieldInfo)
        {
            // These two lists are assigned, not copied, so both instances then share the same list
            // objects and a change made through one shows in the other.
            this.SourceBillList = otherBDFieldInfo.SourceBillList;
            this.DestBillKeyList = otherBDFieldInfo.DestBillKeyList;
            this.SourceKeys = otherBDFieldInfo.SourceKeys;
            this.SourceTable = otherBDFieldInfo.SourceTable;
            this.SourceAlias = otherBDFieldInfo.SourceAlias;
            // The receiver's own HasMap, SourceField, CurBaseDataField, KeyFieldMaps and temp
            // table name are not taken from the other instance; only the rebuilt children below
            // receive HasMap, SourceField and CurBaseDataField.
            this.CurBusinessInfo = otherBDFieldInfo.CurBusinessInfo;
            this.CurFormMetaData = otherBDFieldInfo.CurFormMetaData;
            foreach (var fieldInfo in otherBDFieldInfo.RefBaseDataFieldList)
            {
                // Each child is rebuilt by the same method recursively, so the whole chain is
                // copied; new children are appended after any already in this list.
                var copiedFieldInfo = new BaseDataFieldInfo(this._ctx);
                copiedFieldInfo.CopyOtherBDFieldInfo(fieldInfo);
                copiedFieldInfo.HasMap = fieldInfo.HasMap;
                copiedFieldInfo.SourceField = fieldInfo.SourceField;
                copiedFieldInfo.CurBaseDataField = fieldInfo.CurBaseDataField;
                // A child whose field has no lookup object is dropped, together with everything
                // under it. Each kept child gets a newly generated temp table name instead of
                // reusing the source child's name.
                if (copiedFieldInfo.CurBaseDataField != null && copiedFieldInfo.CurBaseDataField.LookUpObject != null)
                {
                    copiedFieldInfo.BaseDataTableTempName = IntegrationInitHelper.GetTempTableName(_ctx, "2");
                    this.RefBaseDataFieldList.Add(copiedFieldInfo);
                }
            }
        }
    }
}
