/*
 * Reads one EDI map record in the constructor and indexes its field settings into lists and
 * dictionaries that callers then query. LoadBillHeadInfos walks the FBillKeyFieldEDIMap rows. It
 * groups each source-to-target field pair by its FKeyType code and also appends the source field
 * to the list for that code. The "0" fields become the primary-key list stored under "FBillHead".
 * LoadEntryInfos then adds a primary-key list and a source-to-parent field dictionary for each
 * FEntity row. Both loaders run before any getter can be called.
 */
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Kingdee.BOS.App.IntegrationService
{
    /// <summary>
    /// EDI映射
    /// </summary>
    public class EDIMapServer
    {
        /// <summary>
        /// 主键字段
        /// </summary>
        public const string SourcePkFieldType = "0";
        /// <summary>
        /// 源单键
        /// </summary>
        public const string SourceBillPkFieldType = "1";
        /// <summary>
        /// 目标单键
        /// </summary>
        public const string TargetBillPkFieldType = "2";
        /// <summary>
        /// 查询
        /// </summary>
        public const string SourceViewFieldType = "3";
        /// <summary>
        /// 返回
        /// </summary>
        public const string TargetViewFieldType = "4";

        /// <summary>
        /// The raw map record, read only by the two loaders; the constructor sets it first because
        /// both loaders read from it.
        /// </summary>
        DynamicObject _ediMap { get; set; }

        /// <summary>
        /// 目标单据PK编码
        /// </summary>
        public List<string> TargetBillPKFields { get; private set; }
        /// <summary>
        /// 原单据PK编码
        /// </summary>
        public List<string> SourceBillPKFields { get; private set; }
        /// <summary>
        /// 查询
        /// </summary>
        public List<string> SourceViewFields { get; private set; }
        /// <summary>
        /// 返回
        /// </summary>
        public List<string> TargetViewFields { get; private set; }
        /// <summary>
        /// {FKeyType,{FSourceFieldKey,FTargetFieldKey}
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _fieldMapDic { get; set; }

        /// <summary>
        /// 目标字段对应字段映射
        /// </summary>
        /// <param name="keyType"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetFieldMap(string keyType)
        {
            // TryGetValue leaves fieldMap null when the key type is absent, so an unknown key type
            // returns null here, unlike GetSourcePKFields and GetSourceFKFields, which return an
            // empty collection.
            _fieldMapDic.TryGetValue(keyType, out Dictionary<string, string> fieldMap);
            return fieldMap;
        }

        /// <summary>
        /// 目标关键字段
        /// </summary>
        public string TargetMapPkField { get; private set; }

        /// <summary>
        /// 单据来源
        /// </summary>
        public string MapTable { get; private set; }

        /// <summary>
        /// Keyed by entity id: "FBillHead" for the head key-type "0" fields, and each FEntity value
        /// for entry rows.
        /// </summary>
        private Dictionary<string, List<string>> _sourcePKFieldDic = new Dictionary<string, List<string>>();
        /// <summary>
        /// Keyed by entry FEntity value; each inner map goes from an entry field to its
        /// FPSourceField value. Entries with no such links still get an empty map.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _sourceFKFieldDic = new Dictionary<string, Dictionary<string, string>>();

        public EDIMapServer(DynamicObject ediMap)
        {
            _ediMap = ediMap;
            LoadBillHeadInfos();
            LoadEntryInfos();
        }
        /// <summary>
        /// 加载单据头基本信息
        /// </summary>
        private void LoadBillHeadInfos()
        {
            // If this property is not a DynamicObjectCollection, `as` yields null and the foreach
            // below throws a NullReferenceException.
            var entrys = _ediMap["FBillKeyFieldEDIMap"] as DynamicObjectCollection;
            TargetBillPKFields = new List<string>();
            var sourcePkFields = new List<string>();//源单主键

            SourceBillPKFields = new List<string>();
            SourceViewFields = new List<string>();
            TargetViewFields = new List<string>();
            //字段键值
            _fieldMapDic = new Dictionary<string, Dictionary<string, string>>();


            TargetMapPkField = _ediMap["FEDIPKField"] as string;

            MapTable = _ediMap["FEDITable"] as string;

            foreach (var entry in entrys)
            {
                var keyType = entry["FKeyType"] as string;
                var sourceMapField = entry["FKeyField"] as string;
                var targetMapField = entry["FMapField"] as string;
                // The first row of each key type creates that type's inner dictionary; later rows
                // of the same type reuse it.
                if (!this._fieldMapDic.TryGetValue(keyType, out Dictionary<string, string> fieldMap))
                {
                    fieldMap = new Dictionary<string, string>();
                    this._fieldMapDic.Add(keyType, fieldMap);
                }
                // Dictionary.Add throws ArgumentException if the same FKeyField appears twice
                // under one key type, so duplicate rows stop the whole load.
                fieldMap.Add(sourceMapField, targetMapField);
                // A key type outside "0" to "4" is still recorded in _fieldMapDic but is added to
                // none of the lists.
                switch (keyType)
                {
                    case SourcePkFieldType:
                        {
                            sourcePkFields.Add(sourceMapField);
                            break;
                        }
                    case SourceBillPkFieldType:
                        {
                            this.SourceBillPKFields.Add(sourceMapField);
                            break;
                        }
                    case TargetBillPkFieldType:
                        {
                            //2 目标业务单据关键字段
                            TargetBillPKFields.Add(sourceMapField);
                            break;
                        }
                    case SourceViewFieldType:
                        {
                            this.SourceViewFields.Add(sourceMapField);
                            break;
                        }
                    case TargetViewFieldType:
                        {
                            TargetViewFields.Add(sourceMapField);
                            break;
                        }
                }
            }
            // The head key list is stored even when empty, so GetSourcePKFields("FBillHead")
            // returns the stored list rather than a new one.
            _sourcePKFieldDic.Add("FBillHead", sourcePkFields);
        }
        /// <summary>
        /// 加载单据体基本信息
        /// </summary>
        private void LoadEntryInfos()
        {
            var entrys = _ediMap["FEDIBillEntry"] as DynamicObjectCollection;
            foreach (var entry in entrys)
            {
                var entryId = entry["FEntity"] as string;
                var sourcePKFields = new List<string>();
                var sourceFKFields = new Dictionary<string, string>();
                // Add throws if two entry rows share an FEntity value, or if one of them is
                // "FBillHead", which is already present.
                _sourcePKFieldDic.Add(entryId, sourcePKFields);
                _sourceFKFieldDic.Add(entryId, sourceFKFields);
                var fields = entry["FEDIBillFields"] as DynamicObjectCollection;
                foreach (var field in fields)
                {
                    // Convert.ToBoolean turns a null FIsEntityKey into false, so such fields are
                    // not treated as keys.
                    var isKeyField = Convert.ToBoolean(field["FIsEntityKey"]);
                    var sourceField = field["FSourceField"] as string;
                    var pSourcekeyField = field["FPSourceField"] as string;
                    if (isKeyField)
                    {
                        sourcePKFields.Add(sourceField);
                    }
                    // For example, a field FMATERIALID with FPSourceField FID is stored as
                    // {FMATERIALID: FID}. Adding the same source field twice in one entry throws.
                    if (!string.IsNullOrWhiteSpace(pSourcekeyField))
                    {
                        sourceFKFields.Add(sourceField, pSourcekeyField);
                    }
                }
            }
        }

        public List<string> GetSourcePKFields(string entryId)
        {
            // An unknown entity id gets a new empty list that is not stored, so adding to it has
            // no effect on later calls.
            if (!this._sourcePKFieldDic.TryGetValue(entryId, out List<string> pkFields))
            {
                pkFields = new List<string>();
            }
            return pkFields;
        }
        public Dictionary<string, string> GetSourceFKFields(string entryId)
        {
            if (!this._sourceFKFieldDic.TryGetValue(entryId, out Dictionary<string, string> fkFields))
            {
                fkFields = new Dictionary<string, string>();
            }
            return fkFields;
        }
    }
}
