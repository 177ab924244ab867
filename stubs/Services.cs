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
        /// <summary>
        /// The stored form of a confidential text: each byte pair of its big-endian UTF-16 text
        /// becomes two characters of U+4E00..U+4EFF whose low bytes carry the pair's nibbles
        /// crosswise. The service's DoProclaimText reads it back.
        /// </summary>
        public static string CipherText(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return plainText;
            var bytes = System.Text.Encoding.BigEndianUnicode.GetBytes(plainText);
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < bytes.Length; i += 2)
            {
                int p0 = bytes[i], p1 = bytes[i + 1];
                sb.Append((char)(0x4E00 | (p1 & 0xF0) | (p0 >> 4)));
                sb.Append((char)(0x4E00 | ((p0 & 0x0F) << 4) | (p1 & 0x0F)));
            }
            return sb.ToString();
        }
    }
}

namespace Kingdee.BOS.Core.Warn.Time
{
    public enum ExecuteIntervalUnit { Minute, Hour, Day, Week, Month }

    /// <summary>Next run time of an execution cycle: its start time moved on by whole intervals past now.</summary>
    public class WarnScheduleTime
    {
        private readonly ExecuteIntervalUnit _unit;
        private int _interval = 1;
        private WarnScheduleTime(ExecuteIntervalUnit unit) { _unit = unit; }
        public static WarnScheduleTime GetInstance(ExecuteIntervalUnit unit) { return new WarnScheduleTime(unit); }
        public void LoadData(DynamicObject cycle)
        {
            var interval = cycle["INTERVAL"];
            _interval = interval == null || Convert.ToInt32(interval) < 1 ? 1 : Convert.ToInt32(interval);
        }
        public DateTime GetNextDateTime(DateTime executeTime, DateTime now)
        {
            var next = executeTime;
            while (next <= now)
            {
                switch (_unit)
                {
                    case ExecuteIntervalUnit.Minute: next = next.AddMinutes(_interval); break;
                    case ExecuteIntervalUnit.Hour: next = next.AddHours(_interval); break;
                    case ExecuteIntervalUnit.Day: next = next.AddDays(_interval); break;
                    case ExecuteIntervalUnit.Week: next = next.AddDays(7 * _interval); break;
                    default: next = next.AddMonths(_interval); break;
                }
            }
            return next;
        }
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
