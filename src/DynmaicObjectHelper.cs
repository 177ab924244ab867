using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.App.IntegrationService
{
    /// <summary>
    /// Builds target-bill data objects from the per-entity source tables of the helper path.
    /// </summary>
    internal class DynmaicObjectHelper
    {
        private readonly Context _ctx;

        public DynmaicObjectHelper(Context ctx)
        {
            _ctx = ctx;
        }

        public Dictionary<string, Dictionary<string, string>> DBDic { get; set; }

        public long TargetOrgId { get; set; }

        public long Connection { get; set; }

        public List<DynamicObject> LoadDynamicObj(Dictionary<int, Dictionary<string, string>> dctEntityFieldsCache, Dictionary<int, string> entityDic, List<DataTable> sourceTables, BusinessInfo targetBusinessInfo)
        {
            throw new NotImplementedException();
        }

        public string GetPKFieldName(Entity entity)
        {
            throw new NotImplementedException();
        }
    }
}
