// Stand-in for the host platform: the integration data packets shared with the host, the
// integration plug-in base and its event arguments, and the plug-in loader.
using System;
using System.Collections.Generic;
using System.Data;

namespace Kingdee.BOS.BusinessEntity.Integration
{
    /// <summary>Connection settings of an outside source database.</summary>
    public class IntegrationConnection
    {
        public string DBType { get; set; }
        public string Ip { get; set; }
        public string Port { get; set; }
        public string Instance { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string DataBaseInstance { get; set; }
    }

    public class BillMaperInitArgs
    {
        public string BaseDataId { get; set; }
        public string BDSqlStr { get; set; }
        public Dictionary<int, Dictionary<string, string>> DctEntityFieldsCache { get; set; }
        public Dictionary<int, string> EntityDic { get; set; }
        public long BillMapId { get; set; }
        public long Connection { get; set; }
        public long UseOrgId { get; set; }
    }

    public class BDMaperInitArgs
    {
        public string BaseDataId { get; set; }
        public string BDSqlStr { get; set; }
        public long BDMapId { get; set; }
        public long OrgId { get; set; }
    }

    /// <summary>The content of one form's mapping table, nested for its base-data fields.</summary>
    public class BillMapResult
    {
        public bool IsSuccess { get; set; }
        public string ResultMessage { get; set; }
        public string EdiTable { get; set; }
        public Dictionary<string, string> SourceMapFieldDic { get; set; }
        public Dictionary<string, string> DestMapFieldDic { get; set; }
        public Dictionary<string, string> BaseDataFieldDic { get; set; }
        public Dictionary<string, BillMapResult> BillMapRefInfos { get; } = new Dictionary<string, BillMapResult>();
        public DataTable MapData { get; set; }
    }
}

namespace Kingdee.BOS.Core.Integration.PlugIn.Args
{
    public class BeforeSynToBillEventArgs { }
    public class AfterSynToBillEventArgs { }
    public class BeforeUpdateIdsEventArgs { }
    public class AfterUpdateIdsEventArgs { }
}

namespace Kingdee.BOS.Core.Integration.PlugIn
{
    using Kingdee.BOS.Core.Integration.PlugIn.Args;
    /// <summary>An integration plug-in: a sync calls it before and after it writes the bills and their ids.</summary>
    public abstract class AbstractIntegrationPlugIn
    {
        public virtual void BeforeSynToBill(BeforeSynToBillEventArgs e) { }
        public virtual void AfterSynToBill(AfterSynToBillEventArgs e) { }
        public virtual void BeforeUpdateIds(BeforeUpdateIdsEventArgs e) { }
        public virtual void AfterUpdateIds(AfterUpdateIdsEventArgs e) { }
    }
}

namespace Kingdee.BOS.Util
{
    public static class PlugInUtil<T> where T : class
    {
        /// <summary>Creates one instance of each class named (full type name, optionally ",assembly": a loaded one or a DLL in the program's folder).</summary>
        public static List<T> CreatePlugIns(IEnumerable<string> classNames)
        {
            var result = new List<T>();
            foreach (var name in classNames)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                var type = Type.GetType(name.Trim());
                if (type == null)
                {
                    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        type = assembly.GetType(name.Trim());
                        if (type != null) break;
                    }
                }
                var parts = name.Split(',');
                if (type == null && parts.Length > 1)
                {
                    // A plug-in's assembly beside the program is loaded by the name it is registered under.
                    var file = System.IO.Path.Combine(AppContext.BaseDirectory, parts[1].Trim() + ".dll");
                    if (System.IO.File.Exists(file)) type = System.Reflection.Assembly.LoadFrom(file).GetType(parts[0].Trim());
                }
                if (type == null) throw new TypeLoadException("plug-in class not found: " + name);
                result.Add((T)Activator.CreateInstance(type));
            }
            return result;
        }
    }
}
