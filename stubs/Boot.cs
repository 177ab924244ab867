// Stand-in for the host platform: the boot that a host does before it calls the service: settings,
// the host database (fresh when asked), its helpers, the services and a session context.
using System;
using Kingdee.BOS.Util;
using Npgsql;

namespace Kingdee.BOS.StandIn
{
    public static class Host
    {
        public static StandInSettings Settings { get; private set; }

        /// <summary>Boots the stand-in; with a database suffix, on new, empty databases of that suffix.</summary>
        public static Context Boot(StandInSettings settings, string databaseSuffix = null)
        {
            Settings = settings;
            HostDatabase.ConnectionString = Prepare(settings.HostDatabase, databaseSuffix);
            KDConfiguration.Current = new KDConfiguration
            {
                SqlServerConnectionStringPattern = settings.SqlServerConnectionStringPattern,
                OracleConnectionStringPattern = settings.OracleConnectionStringPattern,
            };
            CacheUtil.Clear();
            return new Context();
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
            return builder.ConnectionString;
        }
    }
}
