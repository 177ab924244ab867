/*
 * Builds target bill objects from source DataTables. LoadDynamicObj walks the tables in index
 * order. It creates a head object for each head row and attaches each entry row to a parent object
 * that has already been built, found by source key. SetValue writes each mapped column, turning
 * base data ids into target ids through DBDic and wrapping text as locale values. A parent
 * entity's table must come before its children's tables, or the child rows are skipped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.App.IntegrationService
{
    /// <summary>
    /// 根据源数据表构建目标单据数据包
    /// </summary>
    internal class DynamicObjectHelper
    {
        /// <summary>
        /// Used only to get the user locale for multilingual text values.
        /// </summary>
        private readonly Context _ctx;

        public DynamicObjectHelper(Context ctx)
        {
            _ctx = ctx;
        }

        /// <summary>
        /// 基础资料映射：基础资料表单 → {源内码, 目标内码}
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> DBDic { get; set; }

        /// <summary>
        /// 目标组织
        /// </summary>
        public long TargetOrgId { get; set; }

        /// <summary>
        /// 源系统连接
        /// </summary>
        public long Connection { get; set; }

        /// <summary>
        /// Builds one head object per row of the head's source table. The tables, EntityDic and
        /// DctEntityFieldsCache are matched by index; each row carries its source key in the
        /// entity's FSrcPKId_ column, and an entry row names its parent row by the parent's
        /// FSrcPKId_ column. Base-data values are turned into target ids through DBDic (an
        /// unmapped value stays empty), organisation fields get TargetOrgId.
        /// </summary>
        public List<DynamicObject> LoadDynamicObj(Dictionary<int, Dictionary<string, string>> dctEntityFieldsCache, Dictionary<int, string> entityDic, List<DataTable> sourceTables, BusinessInfo targetBusinessInfo)
        {
            var heads = new List<DynamicObject>();
            // Maps an entity key, matched without regard to case, to that entity's built objects
            // keyed by source key. Child rows use it to find their parent object.
            var rowsByEntity = new Dictionary<string, Dictionary<string, DynamicObject>>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < sourceTables.Count; i++)
            {
                Entity entity = targetBusinessInfo.GetEntity(entityDic[i]);
                var rows = new Dictionary<string, DynamicObject>();
                rowsByEntity[entity.Key] = rows;
                // A sub-entry hangs from its parent entry, and every other entry hangs from the
                // root head. For a head entity this value is not used.
                Entity parent = entity is SubEntryEntity subEntry ? subEntry.ParentEntity : targetBusinessInfo.RootTable.Entity;
                string pkFieldName = GetPKFieldName(entity);
                foreach (DataRow row in sourceTables[i].Rows)
                {
                    DynamicObject dObj;
                    if (entity is HeadEntity)
                    {
                        dObj = targetBusinessInfo.GetDynamicObjectType().CreateInstance() as DynamicObject;
                        heads.Add(dObj);
                    }
                    else
                    {
                        // Rows whose parent row is not among the source rows have no bill to join.
                        if (!rowsByEntity.TryGetValue(parent.Key, out var parents) || !parents.TryGetValue(Convert.ToString(row[GetPKFieldName(parent)]), out var parentObj))
                        {
                            continue;
                        }
                        // The parent's collection for this entry; the new row is created from the
                        // collection's item type so it has the right properties.
                        var entryRows = parentObj[entity.DynamicProperty] as DynamicObjectCollection;
                        dObj = entryRows.DynamicCollectionItemPropertyType.CreateInstance() as DynamicObject;
                        entryRows.Add(dObj);
                    }
                    // The source key is stored on the object and registered for child lookup. For
                    // example, a head row with key 100 is registered under "100", and an entry row
                    // whose parent key column holds 100 attaches to it. A repeated key replaces
                    // the earlier registration.
                    string sourcePk = Convert.ToString(row[pkFieldName]);
                    dObj[pkFieldName] = sourcePk;
                    rows[sourcePk] = dObj;
                    // Each cache entry pairs a source column name with a target field key.
                    foreach (var columnField in dctEntityFieldsCache[i])
                    {
                        Field field = targetBusinessInfo.GetField(columnField.Value);
                        object value = row[columnField.Key];
                        // Unknown target fields and database nulls are skipped, so those
                        // properties keep their defaults.
                        if (field == null || value is DBNull)
                        {
                            continue;
                        }
                        SetValue(dObj, field, value);
                    }
                    // Organisation fields always get TargetOrgId, whatever the source row holds.
                    // This is why SetValue ignores them.
                    foreach (Field field in entity.Fields)
                    {
                        if (field is OrgField)
                        {
                            ((OrgField)field).RefIDDynamicProperty.SetValue(dObj, TargetOrgId);
                        }
                    }
                }
            }
            return heads;
        }

        private void SetValue(DynamicObject dObj, Field field, object value)
        {
            if (field is OrgField)
            {
                return;
            }
            if (field is BaseDataField baseDataField)
            {
                // destId stays null when DBDic is null, the form has no map, or the source id is
                // unmapped; a null reference id is then written. For example, with a map of 5 to 9
                // for the form, a source value 5 becomes 9.
                string destId = null;
                if (DBDic != null && DBDic.TryGetValue(baseDataField.LookUpObject.FormId, out var idDic))
                {
                    idDic.TryGetValue(Convert.ToString(value), out destId);
                }
                baseDataField.RefIDDynamicProperty.SetValue(dObj, destId);
                return;
            }
            if (field is MultiLangTextField)
            {
                dObj[field.DynamicProperty] = new LocaleValue(Convert.ToString(value), _ctx.UserLocale.LCID);
                return;
            }
            dObj[field.DynamicProperty] = value;
        }

        /// <summary>
        /// 实体行记录源内码的属性名
        /// </summary>
        public string GetPKFieldName(Entity entity)
        {
            // The property name is built from the FSrcPKId_ prefix and the entity.
            return Kingdee.BOS.Core.Util.IntegrationUtil.GetSrcFieldName("FSrcPKId_", entity);
        }
    }
}
