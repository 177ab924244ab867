/*
 * Declares the contract for objects that pull source rows for data initialization. A caller hands
 * over a context through the write-only CTX property. It then asks GetDatas for a list of
 * DataTables, built from a form's business metadata, a database server object and the mapping init
 * arguments.
 */
using System.Collections.Generic;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using System.Data;
using System.Data.Common;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.BusinessEntity.BusinessPackage;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.Metadata;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.UI;
using Kingdee.BOS.Log;
using Kingdee.BOS.Core.Enum;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.Metadata.ElementService;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.BusinessEntity.Integration;
using Kingdee.BOS.BusinessEntity;
using Kingdee.BOS.Core;
using Kingdee.BOS;

namespace Kingdee.BOS.App.IntegrationService.IntegrationInitServer
{
    internal interface IGetDataAssistant
    {
        /// <summary>
        /// Set-only, so the context is pushed in by the caller and cannot be read back through this
        /// interface.
        /// </summary>
        Context CTX { set; }
        /// <summary>
        /// Returns the fetched data as DataTables; the dbServer argument is the object the
        /// implementation can query through.
        /// </summary>
        List<DataTable> GetDatas(BusinessInfo businessInfo, IIntergationDBServer dbServer, BillMaperInitArgs billMaperInitArgs);
    }
}
