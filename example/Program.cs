// The start: a short console program that does the host's part — boots the stand-in, builds a
// session context, runs the one host action that its command line names, and prints the result.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.IntegrationService;
using Kingdee.BOS.BusinessEntity.Integration;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.StandIn;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Every helper below reads the static ctx, so a command can only run after Main has set it from
/// Host.Boot; the exit codes are 2 for a bad command line, 1 for a null or failed operation result
/// and 0 otherwise.
/// </summary>
static class Program
{
    static Context ctx;
    /// <summary>
    /// One service instance serves every command of the run.
    /// </summary>
    static readonly IntegrationService service = new IntegrationService();

    static int Main(string[] args)
    {
        if (args.Length == 0) { Console.Error.WriteLine("usage: integration COMMAND ARGS... (see README.md)"); return 2; }
        var settings = StandInSettings.Load();
        // This folder is appended after the configured ones, and MetaDataService.LoadFolders keys
        // forms by id with later files overwriting earlier ones, so a form here replaces a
        // configured form with the same id.
        settings.FormFolders.Add(Path.Combine(AppContext.BaseDirectory, "Forms"));
        ctx = Host.Boot(settings);
        // Boot gets no database suffix here, so Shutdown drops no database; it only stops the TDS
        // endpoint and clears the connection pools. The finally block makes that happen even when
        // a command throws.
        try { return Run(args[0], args.Skip(1).ToArray()); }
        finally { Host.Shutdown(); }
    }

    /// <summary>
    /// Arguments are positional and unchecked: a missing one makes a[i] throw
    /// IndexOutOfRangeException, and a bad number makes long.Parse or int.Parse throw
    /// FormatException. Either escapes Main after Shutdown has run.
    /// </summary>
    static int Run(string command, string[] a)
    {
        switch (command)
        {
            // save FORMID FILE.json: the JSON is turned into a data object of that form, which
            // then goes through the form's Save operation.
            case "save": return Print(OperationRunner.Run(ctx, a[0], "Save", new[] { ObjectJson.FromJson(ctx, a[0], JObject.Parse(File.ReadAllText(a[1]))) }));
            // op FORMID OPERATION PK...: every argument after the operation number is a primary
            // key, converted by Pks.
            case "op": return Print(OperationRunner.Run(ctx, a[0], a[1], Pks(a.Skip(2))));
            case "show": Console.WriteLine(ObjectJson.ToJson(Load(a[0], a[1]))); return 0;
            // sync BILLMAPID [TRIGGER]: when no trigger is given, the call is made as a manual run
            // ("tbManualExcute").
            case "sync": return Print(service.SyncBusiData2Cloud(ctx, Load("BAS_BsBillMap", a[0]), a.Length > 1 ? a[1] : "tbManualExcute"));
            case "fill": return Print(service.FillMulObjs(ctx, Pks(a).ToList()));
            case "fill-bulk": return Print(service.FillMulObjInBulk(ctx, Pks(a).ToList(), "tbManualExcute"));
            case "plan": return Print(service.SyncPlan(ctx, Load("BAS_BsBaseDataSyncPlan", a[0])));
            // This call returns nothing, so the command prints the submitted background tasks
            // instead.
            case "wise": service.ExecutWiseSyncSolution(ctx, Pks(a)); return Tasks();
            case "schedule":
                Console.WriteLine("enabled scheduled objects: " + service.GetEnableScheduleCount(ctx));
                // Runs the schedule with id BAS_BillMap directly, without waiting for a timer,
                // then lists the tasks it submitted.
                service.Run(ctx, new Schedule { ScheduleId = "BAS_BillMap" });
                return Tasks();
            case "automap": return Print(service.AutoMapBaseData(ctx, Load("BAS_BDMap", a[0])));
            case "automap-many": return Print(service.AutoMapBaseDatas(ctx, Form("BAS_BDMap"), Pks(a)));
            // The mapping call returns nothing; to show its effect, the mapping entries are
            // printed joined with their _L rows.
            case "map-number": service.MapByNumber(ctx, Connection(a[0]), MapArgs(a)); return Rows("select * from T_BAS_BDMapEntry T0 left join T_BAS_BDMapEntry_L T1 on T0.FEntryId = T1.FEntryId order by T0.FEntryId");
            case "map-name": service.MapByName(ctx, Connection(a[0]), MapArgs(a)); return Rows("select * from T_BAS_BDMapEntry T0 left join T_BAS_BDMapEntry_L T1 on T0.FEntryId = T1.FEntryId order by T0.FEntryId");
            case "test-connection": Console.WriteLine(service.TestConnection(ctx, Connection(a[0]))); return 0;
            case "dbs": return Lines(service.GetDbList(ctx, Connection(a[0])));
            case "columns": return Lines(service.GetColumns(ctx, Connection(a[0]), a[1]));
            case "pks": return Lines(service.GetPKIds(ctx, Connection(a[0]), a[1]));
            case "table-type": Console.WriteLine(service.GetTableType(ctx, Connection(a[0]), a[1])); return 0;
            case "view-sql": Console.WriteLine(service.GetViewSql(ctx, Connection(a[0]), a[1])); return 0;
            case "data": return Print(service.GetDataTable(ctx, Connection(a[0]), a[1]));
            case "schema": return Print(service.GetSchemaTable(ctx, Connection(a[0]), a[1]));
            case "execute": Console.WriteLine(service.ExecuteIntegration(ctx, Connection(a[0]), a[1])); return 0;
            case "create-view": service.CreateView(ctx, Connection(a[0]), a[1], a[2]); return 0;
            case "field-map": Console.WriteLine(JsonConvert.SerializeObject(service.GetFieldMap(ctx, long.Parse(a[0]), a[1], a[2]))); return 0;
            case "mapped-bd": return Lines(service.GetMappedBDIDs(ctx, long.Parse(a[0]), a.Skip(1).ToList()));
            // map-content MAPID FORMID INT INT [TEXT]: when the fifth argument is missing, an
            // empty string is passed.
            case "map-content": return Print(service.GetBillMapContent(ctx, long.Parse(a[0]), a[1], int.Parse(a[2]), int.Parse(a[3]), a.Length > 4 ? a[4] : ""));
            case "map-count": Console.WriteLine(service.GetBillMapDataCount(ctx, long.Parse(a[0]), a[1], a.Length > 2 ? a[2] : "")); return 0;
            case "edit-map": return Print(EditMap(a));
            // The single CSV table is wrapped in a DataSet, and the table takes its name from
            // a[0].
            case "import-map": { var ds = new DataSet(); ds.Tables.Add(Csv(a[0], a[1])); return Print(service.ImportBDMapContent(ctx, ds)); }
            case "bulk-insert": service.BulkInsertCustomSQL(ctx, Csv(a[0], a[1])); return 0;
            case "save-to-db": return Print(SaveToDb(a));
            default: Console.Error.WriteLine("unknown command " + command); return 2;
        }
    }

    /// <summary>
    /// Each key that parses as a long becomes a long, and any other key stays a string. For
    /// example, "100" becomes 100L, "A01" stays "A01", and "007" becomes 7L, losing its leading
    /// zeros.
    /// </summary>
    static object[] Pks(IEnumerable<string> pks) { return pks.Select(p => long.TryParse(p, out var l) ? (object)l : p).ToArray(); }

    /// <summary>
    /// MetaDataService.Definition returns null for an unknown form id, so an unknown id fails here
    /// with NullReferenceException.
    /// </summary>
    static Kingdee.BOS.Core.Metadata.BusinessInfo Form(string formId) { return MetaDataService.Definition(formId).Metadata.BusinessInfo; }

    /// <summary>A record as the host hands it in: loaded by form id and pk.</summary>
    static DynamicObject Load(string formId, string pk)
    {
        // The primary key is converted the same way Pks converts keys, so a numeric key is looked
        // up as a long. A missing record raises ArgumentException instead of returning null.
        return new ViewService().LoadSingle(ctx, Pks(new[] { pk })[0], Form(formId).GetDynamicObjectType()) ?? throw new ArgumentException(formId + " " + pk + " not found");
    }

    /// <summary>The connection settings that the host hands in, from a BAS_DBConnection record.</summary>
    static IntegrationConnection Connection(string pk)
    {
        // CONNECTION on every command line is the primary key of a BAS_DBConnection record, not a
        // connection string.
        var c = Load("BAS_DBConnection", pk);
        // Each value is read with "as string", so any property that holds something other than a
        // string gives null.
        return new IntegrationConnection
        {
            DBType = c["DBType"] as string, Ip = c["ConnectionIP"] as string, Port = c["Port"] as string, Instance = c["DBName"] as string,
            UserName = c["UserName"] as string, Password = c["Password"] as string, DataBaseInstance = c["DBEntity"] as string,
        };
    }

    /// <summary>map-number/map-name CONNECTION FORMID SOURCESQL BDMAPID [ORGID]</summary>
    static BDMaperInitArgs MapArgs(string[] a)
    {
        // a[0] is the connection, which the caller uses itself. For example, "5 BD_Customer SQL
        // 12" gives BaseDataId BD_Customer and BDMapId 12, with OrgId 0 when no fifth argument is
        // given.
        return new BDMaperInitArgs { BaseDataId = a[1], BDSqlStr = a[2], BDMapId = long.Parse(a[3]), OrgId = a.Length > 4 ? long.Parse(a[4]) : 0 };
    }

    /// <summary>edit-map FORMID CONNECTION FILE.csv: the rows (MapId and the edited field keys) as the mapping-result screen hands them in.</summary>
    static IOperationResult EditMap(string[] a)
    {
        // The CSV header row gives the column names, and empty cells arrive as DBNull.
        var table = Csv("edit", a[2]);
        // The edited field keys are all the columns except MapId, kept in header order.
        var keys = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).Where(c => c != "MapId").ToList();
        // The head type has a single collection property, Entity, whose rows are built from
        // rowType. The row values are set by column name below.
        var type = new Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType("MapContent");
        var rowType = new Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType("MapContent.Entity");
        type.Register(new Kingdee.BOS.Orm.Metadata.DataEntity.DynamicProperty("Entity") { CollectionItemType = rowType });
        var obj = new DynamicObject(type);
        var rows = (DynamicObjectCollection)obj["Entity"];
        foreach (DataRow r in table.Rows)
        {
            var row = new DynamicObject(rowType);
            foreach (DataColumn c in table.Columns) row[c.ColumnName] = r[c];
            rows.Add(row);
        }
        // The form id and the map id are swapped compared with the command line. The content is
        // fetched with 0, 1 and an empty string, and only its EdiTable is used, as the table that
        // the save writes to.
        var map = service.GetBillMapContent(ctx, long.Parse(a[1]), a[0], 0, 1, "");
        return service.SaveBDMapContent(ctx, keys, obj, map.EdiTable);
    }

    /// <summary>save-to-db CONNECTION BILLMAP FORMID USEORGID ENTITY=SQL... (one per entity, in order; fields as SOURCE:TARGETKEY,...)</summary>
    static IOperationResult SaveToDb(string[] a)
    {
        // a[0] is parsed here as the connection's id and also passed to Connection below, which
        // loads the same record.
        var args = new BillMaperInitArgs { Connection = long.Parse(a[0]), BillMapId = long.Parse(a[1]), BaseDataId = a[2], UseOrgId = long.Parse(a[3]),
            EntityDic = new Dictionary<int, string>(), DctEntityFieldsCache = new Dictionary<int, Dictionary<string, string>>() };
        var sqls = new List<string>();
        // The loop reads triples starting at a[4]. With ten arguments, i is 4 and then 7 (since 9
        // < 10), which gives entities 0 and 1. Any incomplete triple left over at the end is
        // ignored.
        for (int i = 4; i + 2 < a.Length; i += 3)
        {
            int n = args.EntityDic.Count;
            args.EntityDic[n] = a[i];
            sqls.Add(a[i + 1]);
            // "FA:FKeyA,FB:FKeyB" becomes {FA: FKeyA, FB: FKeyB}. A repeated source key makes
            // ToDictionary throw, and a pair without a colon throws IndexOutOfRangeException.
            args.DctEntityFieldsCache[n] = a[i + 2].Split(',').Select(p => p.Split(':')).ToDictionary(p => p[0], p => p[1]);
        }
        // The SQL statements are joined in the same order as the EntityDic indices, so statement n
        // belongs to entity n.
        args.BDSqlStr = string.Join(";", sqls);
        return service.SaveBillDataToDB(ctx, Connection(a[0]), args, Load("BAS_BsBillMap", a[1]));
    }

    /// <summary>A CSV file as a table: a field may be double-quoted, so that it holds commas (a doubled quote inside stands for one quote).</summary>
    static DataTable Csv(string name, string file)
    {
        var table = new DataTable(name);
        using (var parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(file) { Delimiters = new[] { "," }, HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = false })
        {
            // Header names are trimmed, but values are not (TrimWhiteSpace is false). An empty
            // file makes ReadFields return null, so this foreach throws. A data row with more
            // fields than there are headers makes Rows.Add throw.
            foreach (var h in parser.ReadFields()) table.Columns.Add(h.Trim());
            while (!parser.EndOfData) table.Rows.Add(parser.ReadFields().Select(v => v.Length == 0 ? (object)DBNull.Value : v).ToArray());
        }
        return table;
    }

    static int Tasks()
    {
        // The list holds every task submitted since boot, so one command can print the same tasks
        // more than once, for example once after each operation result.
        foreach (var t in BackAppService.Tasks) Console.WriteLine("task: " + t.Task.Title + " | " + t.Task.Status + " | progress " + t.Progress);
        return 0;
    }

    /// <summary>
    /// A null list prints nothing and still returns 0.
    /// </summary>
    static int Lines(IEnumerable<string> lines) { foreach (var l in lines ?? Enumerable.Empty<string>()) Console.WriteLine(l); return 0; }

    static int Rows(string sql) { return Print(Kingdee.BOS.App.Data.DBUtils.ExecuteDataSet(ctx, sql).Tables[0]); }

    static int Print(DataTable table)
    {
        Console.WriteLine(string.Join(" | ", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
        // Convert.ToString turns DBNull into an empty string, so empty cells show as nothing
        // between the separators.
        foreach (DataRow r in table.Rows) Console.WriteLine(string.Join(" | ", r.ItemArray.Select(v => Convert.ToString(v))));
        return 0;
    }

    static int Print(BillMapResult result)
    {
        Console.WriteLine((result.IsSuccess ? "ok" : "not ok") + " " + result.ResultMessage + " table " + result.EdiTable);
        Console.WriteLine("source " + JsonConvert.SerializeObject(result.SourceMapFieldDic) + " dest " + JsonConvert.SerializeObject(result.DestMapFieldDic) + " base data " + JsonConvert.SerializeObject(result.BaseDataFieldDic));
        foreach (var r in result.BillMapRefInfos) Console.WriteLine("nested " + r.Key + ": " + r.Value.EdiTable);
        // The exit code comes from printing MapData; when there is no MapData it is 0, even if
        // IsSuccess is false.
        return result.MapData == null ? 0 : Print(result.MapData);
    }

    static int Print(IOperationResult result)
    {
        // A null result counts as a failure for the exit code.
        if (result == null) { Console.WriteLine("(no result)"); return 1; }
        Console.WriteLine((result.IsSuccess ? "success" : "failure") + (result.FormTitle == null ? "" : ": " + result.FormTitle));
        foreach (var r in result.OperateResult) Console.WriteLine("  " + (r.SuccessStatus ? "ok" : "error") + " | " + r.PKValue + " | " + r.Number + " | " + r.Name + " | " + r.Message);
        foreach (var e in result.ValidationErrors) Console.WriteLine("  validation | " + e.BillPKID + " | " + e.Message);
        Tasks();
        // Success is decided by IsSuccess alone, even when individual rows or validation errors
        // were printed above.
        return result.IsSuccess ? 0 : 1;
    }
}
