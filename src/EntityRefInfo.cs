/*
 * Pairs an entity's data table with its metadata and a string-keyed field cache.
 */
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS;

namespace Kingdee.BOS.App.IntegrationService
{
    public class EntityRefInfo
    {
        public DataTable CurEntityDT { get; set; }

        public Core.Metadata.EntityElement.Entity CurEntity { get; set; }

        public Dictionary<string, string> EntityFieldCache { get; set; }

        /// <summary>
        /// Child entries of the same type, so instances can nest into a tree.
        /// </summary>
        public List<EntityRefInfo> EntityRefInfos { get; set; }
    }
}
