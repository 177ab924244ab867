using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.StandIn;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IntegrationService.Tests
{
    /// <summary>Boots the stand-in as the example does, on new databases for each test class.</summary>
    public class StandInFixture : IDisposable
    {
        public StandInFixture()
        {
            Settings = StandInSettings.Load();
            Settings.FormFolders.Add(System.IO.Path.Combine(AppContext.BaseDirectory, "Forms"));
            Ctx = Host.Boot(Settings, "t" + Environment.ProcessId + "_" + Guid.NewGuid().ToString("N").Substring(0, 6));
        }

        public void Dispose() { Host.Shutdown(); }

        public StandInSettings Settings { get; }
        public Context Ctx { get; }

        /// <summary>Saves a record as a user does: the form's Save operation on the object built from JSON.</summary>
        public IOperationResult Save(string formId, string json)
        {
            return OperationRunner.Run(Ctx, formId, "Save", new[] { ObjectJson.FromJson(Ctx, formId, JObject.Parse(json)) });
        }

        public long SaveId(string formId, string json)
        {
            var result = Save(formId, json);
            Assert.True(result.IsSuccess, string.Join("; ", result.ValidationErrors.Select(e => e.Message)));
            return Convert.ToInt64(result.OperateResult[0].PKValue);
        }
    }
}
