/*
 * Copies rows of integration data from DataTables into a bill view, one entity level at a time.
 * MapCollectionProperty walks a list of rows for one entity and passes each row, with its
 * position, to MapComplexProperty. MapComplexProperty maps each column that EntityFieldCache links
 * to a field, then recurses into child entities. Child rows are found through GenEntryRowDic,
 * which groups each child DataTable's rows by the parent key value they carry. Fields are written
 * with view.Model.SetValue followed by InvokeFieldUpdateService, so the view's update logic runs
 * after each write.
 */
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Serialization;
using Kingdee.BOS.Log;
using Kingdee.BOS.Core.Metadata.EntityElement;

namespace Kingdee.BOS.App.IntegrationService.IntegrationInitServer
{
    class IntegrationMapPropertyService
    {  

        /// <summary>
        /// Case-insensitive string set, one per instance.
        /// </summary>
        HashSet<string> _hasBaseControlField = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// 基础资料元数据缓存字典
        /// </summary>
        private static Dictionary<string, FormMetadata> _dctBaseDataMeta
            = new Dictionary<string, FormMetadata>(StringComparer.OrdinalIgnoreCase);


        /// <summary>
        /// Builds the child-row index once for this entity level, then maps each row. A row's
        /// position in rowList becomes the row index for every SetValue, so rowList must be in the
        /// order the entry rows should take in the view.
        /// </summary>
        protected void MapCollectionProperty(EntityRefInfo entityRefInfo, List<DataRow> rowList, IBillView view)
        {
            var entryRowDic = GenEntryRowDic(entityRefInfo);

            foreach (DataRow rowData in rowList)
            {
                // IndexOf compares by reference and returns the first match, e.g. the third of
                // three distinct rows maps to row index 2.
                this.MapComplexProperty(entityRefInfo, rowData, view, rowList.IndexOf(rowData), entryRowDic);
            }
        }


        /// <summary>
        /// Maps one row. For each column of CurEntityDT that has a field key in EntityFieldCache,
        /// it picks a setter by the field's type; columns without a cache entry are ignored. Then,
        /// for each child entity, it takes the rows grouped under this row's primary key and maps
        /// them as a collection.
        /// </summary>
        public void MapComplexProperty(EntityRefInfo entityRefInfo, DataRow curRow, IBillView view, int rowIndex, Dictionary<string, Dictionary<long, List<DataRow>>> entryRowDic)
        {
            var entity = view.BillBusinessInfo;
            // Holds the last property reached so the error log can name the failing field; it
            // stays empty if the failure comes before any field is matched.
            string dynamicPropertyName = "";
            try
            {
                // according to dbColumnName set entitys property value
                foreach (DataColumn column in entityRefInfo.CurEntityDT.Columns)
                {
                    var dbFieldName = column.ColumnName;

                    if (entityRefInfo.EntityFieldCache.TryGetValue(dbFieldName, out var fieldKey))
                    {
                        var fieldMeta = entity.GetField(fieldKey);
                        var dynamicProperty = fieldMeta.DynamicProperty;
                        dynamicPropertyName = dynamicProperty.Name;

                        var attributes = dynamicProperty.GetCustomAttributes(typeof(DataContractAttribute), true);
                        string fieldName = string.Empty;
                        if (0 < attributes.Length)
                        {
                            DataContractAttribute attribute =
                              (DataContractAttribute)attributes[0];
                            fieldName = attribute.Name;
                        }

                        // The type checks run in order and the first match wins. Org and base-data
                        // fields share one setter, and any other field falls through to
                        // MapSimpleProperty.
                        if (fieldMeta is RelatedFlexGroupField)
                            //relatedFlexGroupField字段类型的特殊处理
                            this.SetRelatedFlexGroupField(dbFieldName, fieldMeta, curRow, view, rowIndex);
                        else if (fieldMeta is MulBaseDataField || fieldMeta is MulAssistantField)
                            //多选资料类和辅助资料类字段
                            this.SetMulField(dbFieldName, fieldMeta, curRow, view, rowIndex);
                        else if (fieldMeta is OrgField)
                            this.SetBaseDataField(dbFieldName, fieldMeta, curRow, view, rowIndex);
                        else if (fieldMeta is BaseDataField)
                            //资料类字段
                            this.SetBaseDataField(dbFieldName, fieldMeta, curRow, view, rowIndex);
                        else
                        {
                            //一般控件
                            this.MapSimpleProperty(dbFieldName, fieldMeta, curRow, view, rowIndex);
                        }
                    }
                }
            }
            #region catch
            catch (Exception ex)
            {
                // Logs the property name and rethrows, so a failure stops mapping of this row and
                // its children.
                Logger.Error("webservice:", $"property {dynamicPropertyName} setvalue occured error.", ex);
                throw ex;
            }
            #endregion


            //下分录部分
            if (entityRefInfo.EntityRefInfos == null)
            {
                return;
            }
            foreach (var childRefInfo in entityRefInfo.EntityRefInfos)
            {
                // Read from the current row's primary key column, e.g. a row with key 1001 selects
                // the child rows grouped under 1001.
                long id = Convert.ToInt64(curRow[entityRefInfo.CurEntity.EntryPkFieldName]);
                // GenEntryRowDic only adds a key for collections whose CurEntityDT is non-null, so a
                // child collection without a DataTable has no rows to map.
                if (entryRowDic.TryGetValue(childRefInfo.CurEntity.Key, out var childRows) && childRows.TryGetValue(id, out List<DataRow> rowList))
                {
                    this.MapCollectionProperty(childRefInfo, rowList, view);
                }
            }
        }

        /// <summary>
        /// Writes the source primary key into the view: into "id" on the data object for the head,
        /// otherwise into "Id" of the entry row at rowIndex.
        /// </summary>
        private void SetPKValue(EntityRefInfo entityRefInfo, DataRow curRow, IBillView view, int rowIndex)
        {
            var entryPKName = entityRefInfo.CurEntity.EntryPkFieldName;
            if (entityRefInfo.CurEntity is HeadEntity)
            {
                view.Model.DataObject["id"] = curRow[entryPKName];
                return;
            }

            var dynamicCollection = view.Model.DataObject[entityRefInfo.CurEntity.DynamicProperty]
                as DynamicObjectCollection;

            // A new entry item is appended only when rowIndex equals the current count, so rows
            // must arrive with consecutive indexes from the collection's current size; a larger
            // index fails on the indexer.
            if (dynamicCollection.Count == rowIndex)
            {
                dynamicCollection.Add(dynamicCollection.DynamicCollectionItemPropertyType.CreateInstance()
                    as DynamicObject);
            }

            dynamicCollection[rowIndex]["Id"] = curRow[entryPKName];
        }


        /// <summary>
        /// Builds, for each child entity key, a map from parent key to that parent's child rows.
        /// Child rows are grouped by the column named after the current entity's primary key, e.g.
        /// values 1, 1, 2 in that column give {1: [r1, r2], 2: [r3]}. Returns an empty map when
        /// there are no child entities.
        /// </summary>
        public Dictionary<string, Dictionary<long, List<DataRow>>> GenEntryRowDic(EntityRefInfo entityRefInfo)
        {
            Dictionary<string, Dictionary<long, List<DataRow>>> dctEntryData
                = new Dictionary<string, Dictionary<long, List<DataRow>>>();

            if (entityRefInfo.EntityRefInfos == null)
            {
                return dctEntryData;
            }

            string entryPKName = entityRefInfo.CurEntity.EntryPkFieldName;
            foreach (EntityRefInfo childRefInfo in entityRefInfo.EntityRefInfos)
            {
                Dictionary<long, List<DataRow>> entryDetailDic = new Dictionary<long, List<DataRow>>();
                if (childRefInfo.CurEntityDT != null)
                {
                    foreach (DataRow entryRow in childRefInfo.CurEntityDT.Rows)
                    {
                        long entryId = Convert.ToInt64(entryRow[entryPKName]);
                        if (!entryDetailDic.TryGetValue(entryId, out List<DataRow> entryRows))
                        {
                            entryRows = new List<DataRow>();
                            entryDetailDic.Add(entryId, entryRows);
                        }

                        entryRows.Add(entryRow);
                    }

                    // Add throws if two child entities share a Key.
                    dctEntryData.Add(childRefInfo.CurEntity.Key, entryDetailDic);
                }
            }

            return dctEntryData;
        }

        /// <summary>
        /// The multi-select, flex-group, base-data and simple setters all write the cell at
        /// rowIndex and then run the field's update service.
        /// </summary>
        private void SetMulField(string dbFieldName, Field field, DataRow curRow, IBillView view, int rowIndex)
        {
            var objValue = curRow[dbFieldName];

            if (objValue != null)
            {
                // SetValue comes first so the update service sees the new value.
                view.Model.SetValue(field.Key, objValue, rowIndex);
                view.InvokeFieldUpdateService(field.Key, rowIndex);
            }
        }

        private void SetRelatedFlexGroupField(string dbFieldName, Field field, DataRow curRow, IBillView view, int rowIndex)
        {
            var objValue = curRow[dbFieldName];
            if (objValue != null)
            {
                view.Model.SetValue(field.Key, objValue, rowIndex);
                view.InvokeFieldUpdateService(field.Key, rowIndex);
            }
        }

        private void SetBaseDataField(string dbFieldName, Field field, DataRow curRow, IBillView view, int rowIndex)
        {
            // 屏蔽创建人和修改人
            if (!(field is ModifyerField || field is CreaterField))
            {
                var objValue = curRow[dbFieldName];
                if (objValue != null)
                {
                    view.Model.SetValue(field.Key, objValue, rowIndex);
                    view.InvokeFieldUpdateService(field.Key, rowIndex);
                }
            }
        }

        private void MapSimpleProperty(string dbFieldName, Field field, DataRow curRow, IBillView view, int rowIndex)
        {
            object objValue = curRow[dbFieldName];
            if (objValue != null)
            {
                view.Model.SetValue(field.Key, objValue, rowIndex);
                view.InvokeFieldUpdateService(field.Key, rowIndex);
            }
        }
    }
}
