/*
 * Fills a new bill data package from one BillSynObject. Execute creates empty bill data, sets the
 * main business organization from the header row, then maps the header row and, recursively, the
 * matching entry rows. MapProperty writes each ordered field from the main table or from the
 * split-table row with the same key, choosing a setter by field type. MapEntryProperty selects
 * child rows whose foreign key equals the parent's key, recreates the entry rows and calls
 * MapProperty on each. The organization is set before any mapped field, and summary and system
 * data are filled after all mapping.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.IntegrationService.IntegrationInitServer;
using Kingdee.BOS.App.IntegrationService.SaveByMetadata;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.WebApi.FormService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingdee.BOS.App.IntegrationService.SaveByMetadata
{
    /// <summary>
    /// 将同步数据映射到单据数据包，Execute方法为具体执行映射的行为
    /// </summary>
    internal class FieldMapper: BuilderBillData
    {
        public override void Execute()
        {
            this.IsVerifyBaseDataField = true;
            // A request that does not carry a BillSynObject leaves the model untouched.
            var synObj = ServiceContext.RequestDTO as BillSynObject;
            if (synObj == null)
            {
                return;
            }
            Model.BeginIniti();
            Model.CreateNewData();
            Model.EndIniti();
            var orgValue = new Dictionary<string, object>();
            // The main business org is the bill's own org, which the header row carries in the
            // main org field's column; it is set before any mapped field.
            var mainOrgField = BillBusinessInfo.Elements.OfType<OrgField>().FirstOrDefault(org => org.IsMainOrgField());
            // With no main org field the value is null, and UpdateOrgField then finds no field and
            // sets nothing.
            orgValue.Add("FOrgId", mainOrgField == null ? null : synObj.RootSyncEntity.MainTable.Rows[synObj.CurIndex][mainOrgField.FieldName]);
            this.UpdateOrgField(orgValue);
            var currentRow = synObj.RootSyncEntity.MainTable.Rows[synObj.CurIndex];
            // The header maps at row index 0; entry rows get their own indexes inside
            // MapEntryProperty.
            MapProperty(synObj.RootSyncEntity, Model.DataObject, 0, currentRow);
            // Runs only after every header and entry field has been mapped.
            this.SummaryDataAndFill();
            (base.Model as IBillModel).SetSystemData();
        }

#region 简单字段映射方法

        /// <summary>
        /// 设置业务字段值
        /// </summary>
        /// <param name="targetObj">目标对象数据包</param>
        private void MapProperty(BillSyncEntity billSynObj, DynamicObject targetObj, int rowIndex, DataRow curRow)
        {
            if (billSynObj == null)
            {
                return;
            }
            if(targetObj == null)
            {
                return;
            }

            // The row key is the SourcePKFields values joined with commas, for example "100" for
            // FID 100. It selects split-table rows here and child rows in MapEntryProperty.
            var pkValues = new List<string>();
            foreach (var sourcePKField in billSynObj.SourcePKFields)
            {
                var pkFieldValue = curRow[sourcePKField];
                if (pkFieldValue != null)
                {
                    pkValues.Add(pkFieldValue.ToString());
                }
            }
            var pkValue = string.Join(",", pkValues);

            foreach (var key in billSynObj.OrderedFields)
            {
                var field = this.BillBusinessInfo.GetField(key);
                // Field keys unknown to the bill metadata are skipped without error.
                if(field == null)
                {
                    continue;
                }
                var curRowObj = curRow;
                var tableName = IntegrationInitHelper.GetTable(field);
                // Main-table fields read curRow directly because the first test short-circuits.
                // Fields of another table read the row stored under the same key in CurTableDic,
                // and fields whose table or row is missing are skipped.
                if (!billSynObj.MainTable.TableName.Equals(tableName) && !(billSynObj.CurTableDic.TryGetValue(tableName, out var valueDic) && valueDic.TryGetValue(pkValue, out curRowObj)))
                {
                    continue;
                }
                try
                {
                    // The type tests run in order and the first match wins, so the multi-select,
                    // lot and base-data text cases are decided before the general BaseDataField
                    // case.
                    if (field is RelatedFlexGroupField)
                    {
                        // 辅助属性字段
                        // 取出辅助属性ID
                        var flexValue = Convert.ToString(curRowObj[field.FieldName]);
                        // An empty flex value or the id "0" leaves the field unset.
                        if (flexValue == "0" || string.IsNullOrWhiteSpace(flexValue))
                        {
                            continue;
                        }
                        // 获取辅助属性的ValueFieldName字典
                        if (_mapFlexFieldHelper == null)
                        {
                            // The helper is created on first use and reused for later flex fields.
                            _mapFlexFieldHelper = new MapFlexFieldHelper(ServiceContext, Model, BillBusinessInfo);
                        }
                        _mapFlexFieldHelper.SetFlexValue(field as RelatedFlexGroupField, targetObj, curRowObj[field.FieldName], rowIndex);
                    }
                    else if (field is MulBaseDataField || field is MulAssistantField)
                    {
                        // 多选字段
                        SetMulField(field, targetObj, curRowObj[field.FieldName], rowIndex);
                    }
                    else if (field is LotField || field is BaseDataTextField)
                    {
                        SetLotAndBaseDataTextField(field, targetObj, curRowObj[field.FieldName], rowIndex);
                    }
                    else if (field is BaseDataField)
                    {
                        var baseField = field as BaseDataField;
                        var baseFieldValue = new Dictionary<string, object>();
                        // The cell value is handed over as a one-entry dictionary keyed by the
                        // lookup object's primary key field name.
                        baseFieldValue.Add(baseField.LookUpObject.PkFieldName, curRowObj[field.FieldName]);
                        SetBaseDataField(field as BaseDataField, targetObj, baseFieldValue, rowIndex);
                    }                    
                    else if (field is LargeTextField)
                    {
                        // 大文本字段
                    }
                    else if (field is CheckBoxField)
                    {
                        // 复选框字段
                        var strChecked = Convert.ToString(curRowObj[field.FieldName]);
                        // "0", a false bit and an empty cell (DBNull) clear the box; any other value sets it.
                        SetSimpleProperty(field, targetObj, !(strChecked == "0" || strChecked == "" || string.Equals(strChecked, bool.FalseString, StringComparison.OrdinalIgnoreCase)), rowIndex);
                    }
                    else
                    {
                        // 其他简单属性
                        SetSimpleProperty(field, targetObj, curRowObj[field.FieldName] is DBNull ? null : curRowObj[field.FieldName], rowIndex);
                    }
                }
                catch (Exception ex)
                {
                    // The field key is logged before rethrowing, so one failing field ends the
                    // whole mapping and leaves its key in the log.
                    string errMsg = "MapComplexProperty Field Error ：【" + field.Key + "】:" + ObjectUtils.Object2String(ex.Message);
                    Logger.Error("WebAPI", errMsg, ex);
                    throw;
                }

            }
            // 添加复杂属性
            foreach (var childSynObj in billSynObj.ChildSyncEntity)
            {
                // Each child node maps into the entry collection named by its CurEntry.EntryName,
                // matched to this row by pkValue.
                var targetRows = targetObj[childSynObj.CurEntry.EntryName] as DynamicObjectCollection;
                MapEntryProperty(childSynObj, targetRows, pkValue);
            }

        }

        /// <summary>
        /// 设置分录属性值
        /// </summary>
        /// <param name="childSynObj">分录的同步数据结构</param>
        /// <param name="targetRows">目标对象数据包，需要复制的分录的BQ集合的，注意是集合</param>
        /// <param name="sourcePkValue">源单的主键值</param>
        private void MapEntryProperty(BillSyncEntity childSynObj, DynamicObjectCollection targetRows, string sourcePkValue)
        {
            if(childSynObj == null)
            {
                return;
            }
            if(targetRows == null)
            {
                return;
            }
            var entry = childSynObj.CurEntry;

            // Collects the child rows whose ForeignKeys values, joined with commas, equal the
            // parent key. With parent key "100", a row with FK 100 belongs and one with 101 does
            // not.
            var rowDataRows = new List<DataRow>();
            foreach (DataRow item in childSynObj.MainTable.Rows)
            {
                var pkValues = new List<string>();
                foreach (var fk in childSynObj.ForeignKeys)
                {
                    var pkFieldValue = item[fk];
                    if(pkFieldValue != null)
                    {
                        pkValues.Add(pkFieldValue.ToString());
                    }
                }
                var pkValue = string.Join(",", pkValues);
                if (sourcePkValue == pkValue)
                {
                    rowDataRows.Add(item);
                }
            }

            // Existing entry rows are replaced only when at least one row matches; with no match,
            // the collection is left as it was and only re-sorted.
            if(rowDataRows.Count > 0)
            {
                targetRows.Clear();
                // The indexing below expects targetRows to hold the newly created rows, one per
                // matched source row, in order.
                Model.BatchCreateNewEntryRow(entry.Key, rowDataRows.Count);
            }
            
             // 重新按照分录序列进行排序
            ReSortSeqField(targetRows);

            var childTargetDic = new Dictionary<int, DataRow>();
            int start = 0;
            // 按序批量创建源单中复杂属性字段的数据行
            if (IsNumberSearch && !(entry is SubEntryEntity))
            {
                // This branch only records pairs of target row index and source row. A null source
                // row is skipped without using up a target row.
                for (int rowIndex = 0; rowIndex < rowDataRows.Count; rowIndex++)
                {
                    var curRow = rowDataRows[rowIndex];
                    if(curRow == null)
                    {
                        continue;
                    }
                    var newDynamicObject = targetRows[start++];
                    var indexOfEntryRow = targetRows.IndexOf(newDynamicObject);

                    childTargetDic[indexOfEntryRow] = curRow;
                }
            }
            else
            {
                // 按序批量创建源单中复杂属性字段的数据行
                for (int i = 0; i < rowDataRows.Count; i++)
                {
                    var curRow = rowDataRows[i];
                    int indexOfEntryRow = start++;
                    // The entry's current row is set before its fields are mapped, and source row
                    // i fills target row i.
                    Model.SetEntryCurrentRowIndex(childSynObj.CurEntry.Key, indexOfEntryRow); // 先按序新增摘单分录的行，是批量创建过程
                    var newDynamicObject = targetRows[indexOfEntryRow];
                    // The recursion maps this row's own fields and then its child entries, keyed
                    // by this child row's own key.
                    MapProperty(childSynObj,newDynamicObject, i, curRow); // 递归
                }
            }
            // Second pass for the first branch: every target row is made current in turn, but only
            // the rows recorded above get mapped.
            if(childTargetDic.Count > 0)
            {
                for (int indexOfEntryRow = 0; indexOfEntryRow < targetRows.Count; indexOfEntryRow++)
                {
                    var newDynamicObject = targetRows[indexOfEntryRow];
                    Model.SetEntryCurrentRowIndex(childSynObj.CurEntry.Key, indexOfEntryRow);
                    if (!childTargetDic.ContainsKey(indexOfEntryRow))
                    {
                        continue;
                    }
                    var curRow = childTargetDic[indexOfEntryRow];
                    MapProperty(childSynObj, newDynamicObject, indexOfEntryRow, curRow);
                }
            }

        }

#endregion

#region 工具方法

        /// <summary>
        /// 设置主业务组织字段的值
        /// </summary>
        /// <param name="orgValue"></param>
        protected void UpdateOrgField(Dictionary<string, object> orgValue)
        {
            OrgField orgField = null;
            foreach (var element in BillBusinessInfo.Elements)
            {
                if (element is OrgField && (element as OrgField).IsMainOrgField())  // 取第一个主业务组织字段
                {
                    orgField = (OrgField)element;
                    break;
                }
            }
            // Nothing is set when the bill has no main org field or orgValue is null. Otherwise
            // the org goes through SetBaseDataField with no target object and row 0.
            if (null != orgField)
            {
                if (orgValue != null)
                {
                    SetBaseDataField(orgField, null, orgValue, 0);
                }
            }
        }
#endregion

    }
}
