/*
 * Blocks the operation for a mapping object while its mapping table still holds rows. For each
 * entity it reads the table name from FEDITable, and if that table exists and a one-row probe
 * returns anything, it adds error E1 naming the table and the object type.
 */
using System.Linq;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.App.IntegrationService.PlugIn
{
    public class MapDataValidator : AbstractValidator 
    {
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            foreach (var extendedDataEntity in dataEntities)
            {
                var tableName = extendedDataEntity["FEDITable"] as string;
                // Blank names and tables not present in the database are skipped without a query.
                if (!string.IsNullOrWhiteSpace(tableName) && DBUtils.IsExistTable(ctx,tableName))
                {
                    using (var reader = DBUtils.ExecuteReader(ctx, string.Format("select top 1 FID from {0}", tableName)))
                    {
                        if (reader.Read())
                        {
                            // The message puts the table name in {0} and the Name of the
                            // FObjectType object in {1}.
                            ValidationErrorInfo validationErrorInfo = new ValidationErrorInfo(extendedDataEntity["Id"].ToString(), extendedDataEntity["Id"].ToString(), extendedDataEntity.DataEntityIndex, extendedDataEntity.RowIndex, "E1", string.Format(ResManager.LoadKDString("“{1}”对应的映射表{0}存在数据，请先在映射关系查询手工清空映射数据再停用。", "0025340000007883", Resource.SubSystemType.STX),tableName,(extendedDataEntity["FObjectType"] as Orm.DataEntity.DynamicObject)["Name"]), tableName, ErrorLevel.Error, false, null, null, 0);
                            validateContext.AddError(extendedDataEntity, validationErrorInfo);
                        }
                    }
                }
            }
        }
    }
}
