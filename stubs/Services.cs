// Stand-in for the host platform: service contracts, the service registry and the host helpers
// that src/ calls.
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Contracts
{
    public interface IDBService
    {
        IDataReader ExecuteReader(Context ctx, string sql, List<SqlParam> parameters);
        IEnumerable<long> GetSequenceInt64(Context ctx, string tableName, int count);
    }

    public interface IMetaDataService
    {
        object Load(Context ctx, string formId, bool loadReferences = true);
        object LoadBaseObjectMetaData(Context ctx, string formId, bool loadReferences);
    }

    public interface IViewService
    {
        DynamicObject[] Load(Context ctx, object[] pks, DynamicObjectType type);
        DynamicObject LoadSingle(Context ctx, object pk, DynamicObjectType type);
    }

    public interface ISaveService
    {
        IOperationResult Save(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataEntities);
        DynamicObject[] Save(Context ctx, DynamicObject[] dataEntities);
        DynamicObject[] Save(Context ctx, DynamicObject dataEntity);
    }

    public interface IBusinessDataService
    {
        List<string> GetListBillNO(Context ctx, BusinessInfo businessInfo, string formId, int count, string billTypeId, string orgId);
    }

    public interface IBackAppService
    {
        void SubmitTask(Context ctx, Kingdee.BOS.Computing.BackAppTask task);
    }

    public interface IIntegrationService
    {
        void SyncBusiSysDt2Cloud(Context ctx, DataTable dt, BusinessInfo businessInfo, string keyField, string curFID, long useOrgId);
        List<string> GetMappedBDIDs(Context ctx, long ConnectionId, List<string> bdIDs);
    }

    public interface IScheduleService
    {
        void Run(Context ctx, Kingdee.BOS.Core.Schedule schedule);
    }

    /// <summary>The registry of the host's services, by contract.</summary>
    public static class ServiceFactory
    {
        private static readonly Dictionary<Type, Func<object>> _services = new Dictionary<Type, Func<object>>();
        public static void Register<T>(Func<object> create) { _services[typeof(T)] = create; }
        public static T GetService<T>(Context ctx) { return Kingdee.BOS.App.ServiceHelper.GetService<T>(); }
        internal static object Create(Type type)
        {
            if (_services.TryGetValue(type, out var create)) return create();
            throw new NotSupportedException("no service registered for " + type.FullName);
        }
    }
}

namespace Kingdee.BOS.App
{
    public static class ServiceHelper
    {
        public static T GetService<T>() { return (T)Kingdee.BOS.Contracts.ServiceFactory.Create(typeof(T)); }
    }
}

namespace Kingdee.BOS.Computing
{
    public enum ComputeStatus { TODO, RUNNING, COMPLETED, FAILED }
    public enum ComputePriority { NORMAL }

    public interface IComputeTaskExecutor
    {
        void Execute(ComputeContext ctx);
    }

    public class BackAppTask
    {
        public Context BOSContext { get; set; }
        public long OriginatorId { get; set; }
        public Type ExecutorType { get; set; }
        public string Title { get; set; }
        public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();
        public ComputeStatus Status { get; set; }
        public ComputePriority Priority { get; set; }
        /// <summary>The host keeps a task's properties with the task; the stand-in keeps them in memory.</summary>
        public void SerializeProperties() { }
    }

    public class ComputeContext
    {
        public ComputeContext(BackAppTask task) { Task = task; }
        public BackAppTask Task { get; }
        public int Progress { get; private set; }
        public void UpdateProgress(int progress) { Progress = progress; }
    }
}

namespace Kingdee.BOS.Core
{
    public enum ScheduleStatus { Disable, Enable, BUSINESS_DATA_SYNCHRONIZATION, DATA_REMOVAL }

    public class Schedule
    {
        public string ScheduleId { get; set; }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    using Kingdee.BOS.Core;
    public static class ScheduleBusinessServiceHelper
    {
        public static readonly Dictionary<string, ScheduleStatus> Statuses = new Dictionary<string, ScheduleStatus>();
        public static void UpdateScheduleStatus(Context ctx, string scheduleId, ScheduleStatus status) { Statuses[scheduleId] = status; }
    }

    public static class BusinessDataServiceHelper
    {
        public static IOperationResult Submit(Context ctx, BusinessInfo businessInfo, object[] pks, string operationNumber, Kingdee.BOS.Orm.OperateOption option)
        { return Kingdee.BOS.StandIn.OperationRunner.Run(ctx, businessInfo.GetForm().Id, operationNumber, pks); }
        public static IOperationResult Audit(Context ctx, BusinessInfo businessInfo, object[] pks, Kingdee.BOS.Orm.OperateOption option)
        { return Kingdee.BOS.StandIn.OperationRunner.Run(ctx, businessInfo.GetForm().Id, "Audit", pks); }
    }
}

namespace Kingdee.BOS.Util
{
    public class KDConfiguration
    {
        public static KDConfiguration Current { get; set; } = new KDConfiguration();
        public string SqlServerConnectionStringPattern { get; set; }
        public string OracleConnectionStringPattern { get; set; }
    }

    public static class ObjectUtils
    {
        public static bool IsNullOrEmptyOrWhiteSpace(object value) { return value == null || value is DBNull || string.IsNullOrWhiteSpace(value.ToString()); }
        public static string Object2String(object value) { return value == null ? null : value.ToString(); }
    }

    public static class StringUtils
    {
        public static bool IsEmpty(string value) { return string.IsNullOrEmpty(value); }
        public static string ReplaceFirst(string text, string oldValue, string newValue)
        {
            int i = text.IndexOf(oldValue, StringComparison.Ordinal);
            return i < 0 ? text : text.Substring(0, i) + newValue + text.Substring(i + oldValue.Length);
        }
    }

    public static class CacheUtil
    {
        private static readonly Dictionary<string, object> _cache = new Dictionary<string, object>();
        public static object GetCache(string dbId, string region, string key) { lock (_cache) return _cache.TryGetValue(dbId + "|" + region + "|" + key, out var v) ? v : null; }
        public static void SetCache(string dbId, string region, string key, object value) { lock (_cache) _cache[dbId + "|" + region + "|" + key] = value; }
        public static void Clear() { lock (_cache) _cache.Clear(); }
    }

    public static class ConfidentialDataSecurityUtil
    {
        public static string CipherText(string plainText) { throw new NotSupportedException("cipher: not yet stood in"); }
    }
}

namespace Kingdee.BOS.Core.Warn.Time
{
    public enum ExecuteIntervalUnit { Minute, Hour, Day, Week, Month }

    /// <summary>Next run time of an execution cycle.</summary>
    public class WarnScheduleTime
    {
        public static WarnScheduleTime GetInstance(ExecuteIntervalUnit unit) { throw new NotSupportedException("schedule: not yet stood in"); }
        public void LoadData(DynamicObject cycle) { throw new NotSupportedException("schedule: not yet stood in"); }
        public DateTime GetNextDateTime(DateTime executeTime, DateTime now) { throw new NotSupportedException("schedule: not yet stood in"); }
    }
}

namespace Kingdee.BOS.Core.Util
{
    public static class IntegrationUtil
    {
        /// <summary>The name of the property that carries an entity's source key: the prefix and the entity key.</summary>
        public static string GetSrcFieldName(string prefix, Kingdee.BOS.Core.Metadata.EntityElement.Entity entity) { return prefix + entity.Key; }
    }
}
