// Stand-in for the host platform: the boot that a host does before it calls the service: settings,
// the host database (fresh when asked), its helpers, the services and a session context.
using System;
using System.IO;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Util;
using Npgsql;

namespace Kingdee.BOS.StandIn
{
    public static class Host
    {
        public static StandInSettings Settings { get; private set; }
        /// <summary>Npgsql connection string of the source database behind the TDS endpoint.</summary>
        public static string SourceDatabase { get; private set; }
        private static TdsEndpoint _endpoint;
        private static readonly System.Collections.Generic.List<string> _madeDatabases = new System.Collections.Generic.List<string>();

        /// <summary>Boots the stand-in; with a database suffix, on new, empty databases of that suffix.</summary>
        public static Context Boot(StandInSettings settings, string databaseSuffix = null)
        {
            Settings = settings;
            HostDatabase.ConnectionString = Prepare(settings.HostDatabase, databaseSuffix);
            SourceDatabase = Prepare(settings.SourceDatabase, databaseSuffix);
            using (var connection = new NpgsqlConnection(SourceDatabase))
            {
                connection.Open();
                using (var cmd = new NpgsqlCommand(TdsEndpoint.Catalogue, connection)) cmd.ExecuteNonQuery();
            }
            _endpoint?.Dispose();
            _endpoint = new TdsEndpoint(settings.TdsPort, SourceDatabase);
            KDConfiguration.Current = new KDConfiguration
            {
                SqlServerConnectionStringPattern = settings.SqlServerConnectionStringPattern,
                OracleConnectionStringPattern = settings.OracleConnectionStringPattern,
            };
            CacheUtil.Clear();
            BackAppService.Tasks.Clear();
            Kingdee.BOS.ServiceHelper.ScheduleBusinessServiceHelper.Statuses.Clear();
            var ctx = new Context();
            DBUtils.Execute(ctx, "create table if not exists t_standin_sequence (ftable varchar(255) primary key, fnext bigint)");
            RegisterServices();
            MetaDataService.LoadFolders(settings.FormFolders);
            MetaDataService.Deploy(ctx);
            RegisterObjectTypes(ctx);
            foreach (var folder in settings.FormFolders.Where(Directory.Exists))
                foreach (var file in Directory.GetFiles(folder, "*.sql").OrderBy(f => f, StringComparer.Ordinal))
                    DBUtils.Execute(ctx, File.ReadAllText(file));
            return ctx;
        }

        /// <summary>Each deployed form becomes a business object (BOS_ObjectType) that base-data fields can name.</summary>
        private static void RegisterObjectTypes(Context ctx)
        {
            var objectType = MetaDataService.Definition("BOS_ObjectType");
            if (objectType == null) return;
            var type = objectType.Metadata.BusinessInfo.GetDynamicObjectType();
            foreach (var id in MetaDataService.FormIds)
            {
                if (new ViewService().LoadSingle(ctx, id, type) != null) continue;
                var obj = new Kingdee.BOS.Orm.DataEntity.DynamicObject(type);
                obj["Id"] = id;
                obj["Name"] = new LocaleValue(MetaDataService.Definition(id).Metadata.Name, ctx.UserLocale.LCID);
                new SaveService().Save(ctx, obj);
            }
        }

        /// <summary>The host's services, and the service this plug-in provides (loaded by its name, as the host loads a plug-in).</summary>
        private static void RegisterServices()
        {
            ServiceFactory.Register<IMetaDataService>(() => new MetaDataService());
            ServiceFactory.Register<IViewService>(() => new ViewService());
            ServiceFactory.Register<ISaveService>(() => new SaveService());
            ServiceFactory.Register<IDBService>(() => new DBService());
            ServiceFactory.Register<IBackAppService>(() => new BackAppService());
            ServiceFactory.Register<IBusinessDataService>(() => new BusinessDataService());
            var service = Type.GetType("Kingdee.BOS.App.IntegrationService.IntegrationService, Kingdee.BOS.App.IntegrationService");
            if (service != null) ServiceFactory.Register<IIntegrationService>(() => Activator.CreateInstance(service));
        }

        /// <summary>Stops the TDS endpoint and drops the databases that a boot with a suffix made.</summary>
        public static void Shutdown()
        {
            _endpoint?.Dispose();
            _endpoint = null;
            NpgsqlConnection.ClearAllPools();
            foreach (var connectionString in _madeDatabases)
            {
                var builder = new NpgsqlConnectionStringBuilder(connectionString);
                var admin = new NpgsqlConnectionStringBuilder(connectionString) { Database = "postgres", Pooling = false };
                using (var connection = new NpgsqlConnection(admin.ConnectionString))
                {
                    connection.Open();
                    using (var cmd = new NpgsqlCommand("drop database if exists \"" + builder.Database + "\" with (force)", connection)) cmd.ExecuteNonQuery();
                }
            }
            _madeDatabases.Clear();
        }

        /// <summary>Makes the database of the connection string (renamed with the suffix, new and empty) and its helpers.</summary>
        public static string Prepare(string connectionString, string databaseSuffix)
        {
            var builder = new NpgsqlConnectionStringBuilder(connectionString);
            if (databaseSuffix != null) builder.Database = builder.Database + "_" + databaseSuffix;
            var admin = new NpgsqlConnectionStringBuilder(builder.ConnectionString) { Database = "postgres", Pooling = false };
            using (var connection = new NpgsqlConnection(admin.ConnectionString))
            {
                connection.Open();
                bool exists;
                using (var cmd = new NpgsqlCommand("select 1 from pg_database where datname = @n", connection))
                {
                    cmd.Parameters.AddWithValue("n", builder.Database);
                    exists = cmd.ExecuteScalar() != null;
                }
                if (exists && databaseSuffix != null)
                {
                    NpgsqlConnection.ClearAllPools();
                    using (var cmd = new NpgsqlCommand("drop database \"" + builder.Database + "\" with (force)", connection)) cmd.ExecuteNonQuery();
                    exists = false;
                }
                if (!exists)
                    using (var cmd = new NpgsqlCommand("create database \"" + builder.Database + "\"", connection)) cmd.ExecuteNonQuery();
            }
            using (var connection = new NpgsqlConnection(builder.ConnectionString))
            {
                connection.Open();
                using (var cmd = new NpgsqlCommand(SqlTranslator.Helpers, connection)) cmd.ExecuteNonQuery();
            }
            if (databaseSuffix != null) _madeDatabases.Add(builder.ConnectionString);
            return builder.ConnectionString;
        }
    }
}
