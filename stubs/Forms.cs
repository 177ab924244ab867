// Stand-in for the host platform: the metadata service (forms built from plain JSON form
// definitions), the deployment of their tables, and the data object types of their entities.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.StandIn
{
    /// <summary>What the stand-in keeps of a form beyond its metadata: operations and how each entity is stored.</summary>
    public class FormDefinition
    {
        public string Id;
        public JObject Json;
        public FormMetadata Metadata;
        public string ObjectTypeColumn;
        public string ObjectTypeProperty;
        /// <summary>entity key → the column that links its rows to the parent row.</summary>
        public Dictionary<string, string> ParentColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Entity> Parents = new Dictionary<string, Entity>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Fields that a save refuses to leave empty ("mustInput").</summary>
        public List<Field> MustInput = new List<Field>();
        public JObject Operation(string number)
        {
            var ops = (JObject)Json["operations"];
            return ops?.Properties().FirstOrDefault(p => string.Equals(p.Name, number, StringComparison.OrdinalIgnoreCase))?.Value as JObject;
        }
    }

    public class MetaDataService : IMetaDataService
    {
        private static readonly Dictionary<string, JObject> _json = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, FormDefinition> _forms = new Dictionary<string, FormDefinition>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<DynamicObjectType, FormDefinition> _byType = new Dictionary<DynamicObjectType, FormDefinition>();

        /// <summary>Reads every form definition (*.json) of the folders; a later folder's form replaces an earlier one.</summary>
        public static void LoadFolders(IEnumerable<string> folders)
        {
            lock (_forms)
            {
                _json.Clear(); _forms.Clear(); _byType.Clear();
                foreach (var folder in folders.Where(Directory.Exists))
                    foreach (var file in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
                    {
                        var json = JObject.Parse(File.ReadAllText(file));
                        _json[(string)json["id"]] = json;
                    }
            }
        }

        public static IEnumerable<string> FormIds { get { lock (_forms) return _json.Keys.ToList(); } }

        /// <summary>
        /// This stub ignores the context and loadReferences and returns the metadata built from the
        /// JSON definition; LoadBaseObjectMetaData below does exactly the same.
        /// </summary>
        public object Load(Context ctx, string formId, bool loadReferences = true) { return Definition(formId)?.Metadata; }
        public object LoadBaseObjectMetaData(Context ctx, string formId, bool loadReferences) { return Definition(formId)?.Metadata; }

        public static FormDefinition Definition(string formId)
        {
            if (formId == null) return null;
            lock (_forms)
            {
                if (_forms.TryGetValue(formId, out var def)) return def;
                if (!_json.TryGetValue(formId, out var json)) return null;
                def = new FormDefinition { Id = formId, Json = Resolve(json) };
                _forms[formId] = def;
                Build(def);
                return def;
            }
        }

        public static FormDefinition ByType(DynamicObjectType type)
        {
            lock (_forms) return _byType.TryGetValue(type, out var def) ? def : null;
        }

        /// <summary>A form may name a "base" form whose entities, fields and operations it takes, then override.</summary>
        private static JObject Resolve(JObject json)
        {
            var baseId = (string)json["base"];
            if (baseId == null || !_json.TryGetValue(baseId, out var baseJson)) return json;
            var merged = (JObject)Resolve(baseJson).DeepClone();
            foreach (var p in json.Properties()) if (p.Name != "base") merged[p.Name] = p.Value.DeepClone();
            return merged;
        }

        private static void Build(FormDefinition def)
        {
            var json = def.Json;
            var info = new BusinessInfo();
            var form = new Form
            {
                Id = def.Id,
                Key = def.Id,
                Name = new LocaleValue((string)json["name"] ?? def.Id),
                NumberFieldKey = (string)json["numberField"],
                NameFieldKey = (string)json["nameField"],
                UseOrgFieldKey = (string)json["useOrgField"],
                StrategyType = (int?)json["strategyType"] ?? 0,
                FormIdFieldName = (string)json["formIdField"],
                MasterPKFieldName = (string)json["masterPkField"],
                PkFieldType = Enum.Parse<EnumPkFieldType>((string)json["pkType"] ?? "Int"),
            };
            info.Form = form;
            def.ObjectTypeColumn = (string)json["objectTypeColumn"];
            def.ObjectTypeProperty = (string)json["objectTypeProperty"];
            def.Metadata = new FormMetadata { Id = def.Id, Name = (string)json["name"] ?? def.Id, ModelTypeId = (int?)json["modelTypeId"] ?? 0, BusinessInfo = info };

            foreach (JObject e in json["entities"])
            {
                var kind = (string)e["kind"] ?? "head";
                Entity entity = kind == "head" ? new HeadEntity() : kind == "subentry" ? new SubEntryEntity() : kind == "subhead" ? new SubHeadEntity() : (Entity)new EntryEntity();
                entity.Key = (string)e["key"];
                entity.Name = new LocaleValue((string)e["name"] ?? entity.Key);
                entity.TableName = (string)e["table"];
                entity.EntryPkFieldName = (string)e["pk"] ?? "FID";
                entity.SeqFieldKey = (string)e["seq"];
                entity.EntryName = (string)e["property"] ?? entity.Key;
                entity.DynamicObjectType = new DynamicObjectType(def.Id + "." + entity.Key);
                var intPk = kind != "head" || (string)json["pkType"] == null || (string)json["pkType"] == "Int" || (string)json["pkType"] == "Long";
                entity.DynamicObjectType.Register(new DynamicProperty("Id") { DefaultValue = intPk ? (object)0L : "" });
                if (e["splitTables"] != null) foreach (var s in e["splitTables"]) entity.SplitTables.Add(new SplitTable { Suffix = (string)s });
                info.Entrys.Add(entity);
                info.Elements.Add(entity);
                if (entity is HeadEntity) form.PkFieldName = entity.EntryPkFieldName;
                else
                {
                    var parent = info.GetEntity((string)e["parent"]) ?? info.Entrys[0];
                    def.Parents[entity.Key] = parent;
                    def.ParentColumns[entity.Key] = (string)e["parentColumn"] ?? parent.EntryPkFieldName;
                    if (entity is SubEntryEntity sub) sub.ParentEntity = parent;
                    var property = new DynamicProperty(entity.EntryName) { CollectionItemType = entity.DynamicObjectType };
                    entity.DynamicProperty = parent.DynamicObjectType.Register(property);
                    parent.DynamicObjectType.Alias(entity.Key, property);
                }
                if (entity.SeqFieldKey != null) entity.DynamicObjectType.Register(new DynamicProperty("Seq"));
            }
            if (def.ObjectTypeProperty != null) info.Entrys[0].DynamicObjectType.Register(new DynamicProperty(def.ObjectTypeProperty));

            foreach (JObject f in json["fields"] ?? new JArray())
            {
                var field = CreateField(f);
                var entity = info.GetEntity((string)f["entity"]) ?? info.Entrys[0];
                field.Key = (string)f["key"];
                field.Name = new LocaleValue((string)f["name"] ?? field.Key);
                field.PropertyName = (string)f["property"] ?? field.Key;
                field.FieldName = (string)f["column"] ?? field.Key.ToUpperInvariant();
                field.Suffix = (string)f["suffix"];
                field.TableName = string.IsNullOrEmpty(field.Suffix) ? entity.TableName : entity.TableName + "_" + field.Suffix;
                field.Entity = entity;
                if (f["default"] != null) field.DefValue = new DefValue { Value = (string)f["default"] };
                field.DynamicProperty = entity.DynamicObjectType.Register(new DynamicProperty(field.PropertyName));
                if (!string.Equals(field.Key, field.PropertyName, StringComparison.OrdinalIgnoreCase))
                    entity.DynamicObjectType.Alias(field.Key, field.DynamicProperty);
                if (field is BaseDataField bd)
                {
                    var lookupId = (string)f["lookup"];
                    var lookupJson = lookupId != null && _json.TryGetValue(lookupId, out var lj) ? Resolve(lj) : null;
                    var head = (JObject)lookupJson?["entities"]?.First;
                    bd.LookUpObject = new LookUpObject
                    {
                        FormId = lookupId,
                        Name = (string)lookupJson?["name"] ?? lookupId,
                        TableName = (string)head?["table"],
                        PkFieldName = (string)head?["pk"] ?? "FID",
                        PkFieldType = Enum.Parse<EnumPkFieldType>((string)lookupJson?["pkType"] ?? "Int"),
                    };
                    // Unset, the id reads as the empty value of its key: 0 for a numeric key.
                    var numericKey = bd.LookUpObject.PkFieldType == EnumPkFieldType.Int || bd.LookUpObject.PkFieldType == EnumPkFieldType.Long;
                    bd.RefIDDynamicProperty = entity.DynamicObjectType.Register(new DynamicProperty(field.PropertyName + "_Id") { DefaultValue = numericKey ? (object)0L : null });
                }
                if (field is OrgField org) org.MainOrg = (bool?)f["mainOrg"] ?? false;
                if ((bool?)f["mustInput"] == true) def.MustInput.Add(field);
                entity.Fields.Add(field);
                info.Elements.Add(field);
            }
            foreach (var entity in info.Entrys) lock (_forms) _byType[entity.DynamicObjectType] = def;
        }

        private static Field CreateField(JObject f)
        {
            switch ((string)f["type"] ?? "text")
            {
                case "multilang": return new MultiLangTextField();
                case "largetext": return new LargeTextField();
                case "checkbox": return new CheckBoxField();
                case "combo": return new ComboField();
                case "billno": return new BillNoField();
                case "billstatus": return new BillStatusField();
                case "basedata": return new BaseDataField();
                case "org": return new OrgField();
                case "integer": case "decimal": case "date": return new Field();
                default: return new TextField();
            }
        }

        /// <summary>The SQL type of a field's column.</summary>
        public static string ColumnType(Field field, JObject f)
        {
            var type = (string)f?["type"] ?? "text";
            if (field is BaseDataField bd) return bd.LookUpObject.PkFieldType == EnumPkFieldType.Int || bd.LookUpObject.PkFieldType == EnumPkFieldType.Long ? "bigint" : "varchar(100)";
            switch (type)
            {
                case "integer": return "int";
                case "decimal": return "numeric(23,10)";
                case "date": return "timestamp";
                case "checkbox": return "char(1)";
                case "largetext": return "text";
                default: return "varchar(" + ((int?)f?["size"] ?? 255) + ")";
            }
        }

        /// <summary>Creates the tables of every loaded form (head, entries, split and _L tables), as the host does when it deploys a form.</summary>
        public static void Deploy(Context ctx)
        {
            foreach (var id in FormIds)
            {
                var def = Definition(id);
                var info = def.Metadata.BusinessInfo;
                var fieldJson = ((JArray)def.Json["fields"] ?? new JArray()).Cast<JObject>().ToDictionary(f => (string)f["key"], StringComparer.OrdinalIgnoreCase);
                foreach (var entity in info.Entrys)
                {
                    var pkType = entity is HeadEntity && info.GetForm().PkFieldType != EnumPkFieldType.Int && info.GetForm().PkFieldType != EnumPkFieldType.Long ? "varchar(100)" : "bigint";
                    var columns = new List<string> { entity.EntryPkFieldName + " " + pkType + " not null primary key" };
                    if (def.ParentColumns.TryGetValue(entity.Key, out var parentColumn)) columns.Add(parentColumn + " bigint");
                    if (entity.SeqFieldKey != null) columns.Add(entity.SeqFieldKey + " int");
                    if (entity is HeadEntity && def.ObjectTypeColumn != null) columns.Add(def.ObjectTypeColumn + " varchar(100)");
                    var mlColumns = new List<string>();
                    var split = new Dictionary<string, List<string>>();
                    foreach (var field in entity.Fields)
                    {
                        var column = field.FieldName + " " + ColumnType(field, fieldJson.GetValueOrDefault(field.Key));
                        if (field is MultiLangTextField) mlColumns.Add(column);
                        else if (!string.IsNullOrEmpty(field.Suffix)) { if (!split.TryGetValue(field.TableName, out var l)) split[field.TableName] = l = new List<string>(); l.Add(column); }
                        else columns.Add(column);
                    }
                    EnsureTable(ctx, entity.TableName, columns);
                    foreach (var s in split) EnsureTable(ctx, s.Key, new[] { entity.EntryPkFieldName + " bigint not null primary key" }.Concat(s.Value).ToList());
                    if (mlColumns.Count > 0)
                        EnsureTable(ctx, entity.TableName + "_L", new[] { "FPKID bigint not null primary key", entity.EntryPkFieldName + " " + pkType, "FLOCALEID int" }.Concat(mlColumns).ToList());
                }
            }
        }

        /// <summary>Creates the table, or adds the columns it lacks.</summary>
        public static void EnsureTable(Context ctx, string table, List<string> columns)
        {
            if (!DBUtils.IsExistTable(ctx, table))
            {
                DBUtils.Execute(ctx, "create table " + table + " (" + string.Join(", ", columns) + ")");
                return;
            }
            foreach (var column in columns)
            {
                var name = column.Split(' ')[0];
                using (var r = DBUtils.ExecuteReader(ctx, "select 1 from information_schema.columns where table_schema = current_schema() and lower(table_name) = lower(@T) and lower(column_name) = lower(@C)",
                    new List<SqlParam> { new SqlParam("@T", KDDbType.String, table), new SqlParam("@C", KDDbType.String, name) }))
                    if (r.Read()) continue;
                DBUtils.Execute(ctx, "alter table " + table + " add " + column.Replace(" not null primary key", ""));
            }
        }
    }
}
