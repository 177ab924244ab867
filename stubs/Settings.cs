// Stand-in for the host platform: the stand-in's settings (settings.json beside the program),
// each value overridable by an environment variable.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.StandIn
{
    public class StandInSettings
    {
        /// <summary>Npgsql connection string of the host database (env INTEGRATION_HOST_DB).</summary>
        public string HostDatabase { get; set; }
        /// <summary>Npgsql connection string of the source database behind the TDS endpoint (env INTEGRATION_SOURCE_DB).</summary>
        public string SourceDatabase { get; set; }
        /// <summary>Port of the TDS endpoint on 127.0.0.1 (env INTEGRATION_TDS_PORT).</summary>
        public int TdsPort { get; set; }
        /// <summary>Folders of form definitions, separated by ';' (env INTEGRATION_FORM_FOLDERS).</summary>
        public List<string> FormFolders { get; set; } = new List<string>();
        /// <summary>SQL Server connection string pattern: {0} "ip,port", {1} database, {2} user, {3} password.</summary>
        public string SqlServerConnectionStringPattern { get; set; }
        public string OracleConnectionStringPattern { get; set; }

        public static StandInSettings Load(string file = null)
        {
            file = file ?? Path.Combine(AppContext.BaseDirectory, "settings.json");
            var json = JObject.Parse(File.ReadAllText(file));
            var s = new StandInSettings
            {
                HostDatabase = Env("INTEGRATION_HOST_DB") ?? (string)json["HostDatabase"],
                SourceDatabase = Env("INTEGRATION_SOURCE_DB") ?? (string)json["SourceDatabase"],
                TdsPort = int.Parse(Env("INTEGRATION_TDS_PORT") ?? (string)json["TdsPort"]),
                SqlServerConnectionStringPattern = (string)json["SqlServerConnectionStringPattern"],
                OracleConnectionStringPattern = (string)json["OracleConnectionStringPattern"],
            };
            var folders = Env("INTEGRATION_FORM_FOLDERS");
            if (folders != null) s.FormFolders.AddRange(folders.Split(';', StringSplitOptions.RemoveEmptyEntries));
            else foreach (var f in json["FormFolders"]) s.FormFolders.Add((string)f);
            for (int i = 0; i < s.FormFolders.Count; i++)
                if (!Path.IsPathRooted(s.FormFolders[i])) s.FormFolders[i] = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), s.FormFolders[i]));
            return s;
        }

        private static string Env(string name)
        {
            var v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(v) ? null : v;
        }
    }
}
