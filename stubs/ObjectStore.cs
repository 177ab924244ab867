// Stand-in for the host platform: the ORM — data objects loaded from and saved to the tables of
// their form (head, entries, sub-entries, split and _L tables), and the host's id sequences.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Npgsql;

namespace Kingdee.BOS.StandIn
{
    public class DBService : IDBService
    {
        public IDataReader ExecuteReader(Context ctx, string sql, List<SqlParam> parameters) { return DBUtils.ExecuteReader(ctx, sql, parameters); }

        /// <summary>The next ids of a table, on a connection of their own, so a rolled-back transaction never hands them out again.</summary>
        public IEnumerable<long> GetSequenceInt64(Context ctx, string tableName, int count)
        {
            if (count <= 0) return new long[0];
            using (var connection = new NpgsqlConnection(HostDatabase.ConnectionString))
            {
                connection.Open();
                using (var cmd = new NpgsqlCommand("insert into t_standin_sequence (ftable, fnext) values (@t, 100001 + @n) on conflict (ftable) do update set fnext = t_standin_sequence.fnext + @n returning fnext", connection))
                {
                    cmd.Parameters.AddWithValue("t", tableName.ToUpperInvariant());
                    cmd.Parameters.AddWithValue("n", (long)count);
                    long next = (long)cmd.ExecuteScalar();
                    return Enumerable.Range(0, count).Select(i => next - count + i).ToArray();
                }
            }
        }
    }

    public class ViewService : IViewService
    {
        public DynamicObject[] Load(Context ctx, object[] pks, DynamicObjectType type)
        {
            var def = MetaDataService.ByType(type) ?? throw new ArgumentException("unknown data object type " + type?.Name);
            return ObjectStore.Load(ctx, def, pks, 0);
        }

        public DynamicObject LoadSingle(Context ctx, object pk, DynamicObjectType type) { return Load(ctx, new[] { pk }, type).FirstOrDefault(); }
    }

    public class SaveService : ISaveService
    {
        /// <summary>The business save: objects with an empty must-input field are refused with a validation error, the others saved.</summary>
        public IOperationResult Save(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataEntities)
        {
            // Only must-input fields are checked in this stub, whereas the host platform's save
            // operation also runs the form's other validators and its operation plug-ins.
            var result = new OperationResult();
            var def = MetaDataService.Definition(businessInfo.GetForm().Id);
            var valid = new List<DynamicObject>();
            for (int i = 0; i < dataEntities.Length; i++)
            {
                var errors = ObjectStore.Validate(ctx, def, dataEntities[i], i);
                result.ValidationErrors.AddRange(errors);
                if (errors.Count == 0) valid.Add(dataEntities[i]);
            }
            result.IsSuccess = result.ValidationErrors.Count == 0;
            var saved = Save(ctx, valid.ToArray());
            foreach (var obj in saved)
            {
                result.OperateResult.Add(new OperateResult { SuccessStatus = true, PKValue = obj["Id"], Number = Convert.ToString(obj["Number"] ?? obj["FNumber"]) });
                result.MapSuccessDataEnityIndex[obj["Id"]] = obj;
            }
            result.SuccessDataEnity = saved;
            return result;
        }

        public DynamicObject[] Save(Context ctx, DynamicObject[] dataEntities)
        {
            HostDatabase.InTransaction(ctx, () => { foreach (var obj in dataEntities) ObjectStore.Save(ctx, obj); });
            return dataEntities;
        }

        public DynamicObject[] Save(Context ctx, DynamicObject dataEntity) { return Save(ctx, new[] { dataEntity }); }
    }

    public static class ObjectStore
    {
        /// <summary>An error for each must-input field left empty on the object or its entry rows, keyed by that row's id; the object gets its ids first, as a save gives them.</summary>
        internal static List<Kingdee.BOS.Core.Validation.ValidationErrorInfo> Validate(Context ctx, FormDefinition def, DynamicObject obj, int index)
        {
            var head = def.Metadata.BusinessInfo.Entrys[0];
            if (Empty(obj["Id"])) obj["Id"] = new DBService().GetSequenceInt64(ctx, head.TableName, 1).First();
            foreach (var entity in def.Metadata.BusinessInfo.Entrys.Where(e => !(e is HeadEntity)))
                foreach (var row in Rows(def, obj, entity).Where(r => Empty(r["Id"])))
                    row["Id"] = new DBService().GetSequenceInt64(ctx, entity.TableName, 1).First();
            var errors = new List<Kingdee.BOS.Core.Validation.ValidationErrorInfo>();
            foreach (var field in def.MustInput)
            {
                var rows = field.Entity is HeadEntity ? new List<DynamicObject> { obj } : Rows(def, obj, field.Entity);
                for (int r = 0; r < rows.Count; r++)
                    if (Empty(field is BaseDataField ? rows[r][field.PropertyName + "_Id"] : rows[r][field.PropertyName]))
                        errors.Add(new Kingdee.BOS.Core.Validation.ValidationErrorInfo(field.Key, rows[r]["Id"].ToString(), index, r, "MustInput",
                            "“" + field.Name + "”是必录项", def.Metadata.Name, Kingdee.BOS.Core.Validation.ErrorLevel.Error));
            }
            return errors;
        }

        private static List<DynamicObject> Rows(FormDefinition def, DynamicObject obj, Entity entity)
        {
            var parent = def.Parents[entity.Key];
            var owners = parent is HeadEntity ? new List<DynamicObject> { obj } : Rows(def, obj, parent);
            return owners.SelectMany(o => (DynamicObjectCollection)o[entity.EntryName]).ToList();
        }

        private const int ReferenceDepth = 3;

        private static bool Empty(object id) { return id == null || id is DBNull || string.IsNullOrWhiteSpace(id.ToString()) || id.ToString() == "0"; }

        internal static DynamicObject[] Load(Context ctx, FormDefinition def, object[] pks, int depth)
        {
            var head = def.Metadata.BusinessInfo.Entrys[0];
            var result = new List<DynamicObject>();
            foreach (var pk in pks.Where(p => !Empty(p)).Select(p => p.ToString()).Distinct())
            {
                var rows = DBUtils.ExecuteDataSet(ctx, "select * from " + head.TableName + " where cast(" + head.EntryPkFieldName + " as varchar(100)) = @PK",
                    new SqlParam("@PK", KDDbType.String, pk.ToString())).Tables[0];
                foreach (DataRow row in rows.Rows) result.Add(Build(ctx, def, head, row, depth));
            }
            return result.ToArray();
        }

        private static DynamicObject Build(Context ctx, FormDefinition def, Entity entity, DataRow row, int depth)
        {
            var obj = new DynamicObject(entity.DynamicObjectType);
            var id = row[entity.EntryPkFieldName];
            obj["Id"] = id;
            if (entity.SeqFieldKey != null) obj["Seq"] = row[entity.SeqFieldKey];
            if (entity is HeadEntity && def.ObjectTypeProperty != null) obj[def.ObjectTypeProperty] = row[def.ObjectTypeColumn] as string;
            DataTable ml = null;
            foreach (var field in entity.Fields)
            {
                if (field is MultiLangTextField)
                {
                    ml = ml ?? DBUtils.ExecuteDataSet(ctx, "select * from " + entity.TableName + "_L where " + entity.EntryPkFieldName + " = @PK", new SqlParam("@PK", KDDbType.String, id.ToString())).Tables[0];
                    var value = new LocaleValue();
                    foreach (DataRow mlRow in ml.Rows) value[Convert.ToInt32(mlRow["FLOCALEID"])] = mlRow[field.FieldName] as string;
                    obj[field.PropertyName] = value;
                    continue;
                }
                object raw;
                if (!string.IsNullOrEmpty(field.Suffix))
                {
                    var split = DBUtils.ExecuteDataSet(ctx, "select " + field.FieldName + " from " + field.TableName + " where " + entity.EntryPkFieldName + " = @PK", new SqlParam("@PK", KDDbType.String, id.ToString())).Tables[0];
                    raw = split.Rows.Count > 0 ? split.Rows[0][0] : null;
                }
                else raw = row[field.FieldName];
                if (raw is DBNull) raw = null;
                if (field is BaseDataField bd)
                {
                    obj[field.PropertyName + "_Id"] = raw;
                    var lookup = MetaDataService.Definition(bd.LookUpObject.FormId);
                    obj[field.PropertyName] = Empty(raw) || lookup == null || depth >= ReferenceDepth ? null : Load(ctx, lookup, new[] { raw }, depth + 1).FirstOrDefault();
                }
                else if (field is CheckBoxField) obj[field.PropertyName] = raw as string == "1";
                else obj[field.PropertyName] = raw is string s ? s.TrimEnd() : raw;
            }
            var info = def.Metadata.BusinessInfo;
            foreach (var child in info.Entrys.Where(e => def.Parents.TryGetValue(e.Key, out var p) && p == entity))
            {
                var rows = (DynamicObjectCollection)obj[child.EntryName];
                var order = child.SeqFieldKey != null ? child.SeqFieldKey + ", " + child.EntryPkFieldName : child.EntryPkFieldName;
                var table = DBUtils.ExecuteDataSet(ctx, "select * from " + child.TableName + " where " + def.ParentColumns[child.Key] + " = @PK order by " + order, new SqlParam("@PK", KDDbType.String, id.ToString())).Tables[0];
                foreach (DataRow childRow in table.Rows) rows.Add(Build(ctx, def, child, childRow, depth));
            }
            return obj;
        }

        internal static void Save(Context ctx, DynamicObject obj)
        {
            var def = MetaDataService.ByType(obj.DynamicObjectType) ?? throw new ArgumentException("unknown data object type " + obj.DynamicObjectType?.Name);
            var head = def.Metadata.BusinessInfo.Entrys[0];
            if (Empty(obj["Id"])) obj["Id"] = new DBService().GetSequenceInt64(ctx, head.TableName, 1).First();
            Delete(ctx, def, head, new[] { obj["Id"] });
            Insert(ctx, def, head, obj, null);
        }

        private static void Delete(Context ctx, FormDefinition def, Entity entity, IEnumerable<object> ids)
        {
            var info = def.Metadata.BusinessInfo;
            foreach (var id in ids)
            {
                foreach (var child in info.Entrys.Where(e => def.Parents.TryGetValue(e.Key, out var p) && p == entity))
                {
                    var childIds = new List<object>();
                    using (var r = DBUtils.ExecuteReader(ctx, "select " + child.EntryPkFieldName + " from " + child.TableName + " where " + def.ParentColumns[child.Key] + " = @PK", new SqlParam("@PK", KDDbType.String, id.ToString())))
                        while (r.Read()) childIds.Add(r[0]);
                    Delete(ctx, def, child, childIds);
                }
                var p1 = new SqlParam("@PK", KDDbType.String, id.ToString());
                foreach (var table in entity.Fields.Where(f => !string.IsNullOrEmpty(f.Suffix)).Select(f => f.TableName).Distinct())
                    DBUtils.Execute(ctx, "delete from " + table + " where " + entity.EntryPkFieldName + " = @PK", p1);
                if (entity.Fields.Any(f => f is MultiLangTextField))
                    DBUtils.Execute(ctx, "delete from " + entity.TableName + "_L where " + entity.EntryPkFieldName + " = @PK", p1);
                DBUtils.Execute(ctx, "delete from " + entity.TableName + " where " + entity.EntryPkFieldName + " = @PK", p1);
            }
        }

        private static object ColumnValue(Field field, DynamicObject obj)
        {
            object value;
            if (field is BaseDataField)
            {
                value = obj[field.PropertyName + "_Id"];
                if (Empty(value) && obj[field.PropertyName] is DynamicObject reference) value = reference["Id"];
                if (field is BaseDataField bd && Empty(value) && (bd.LookUpObject.PkFieldType == EnumPkFieldType.Int || bd.LookUpObject.PkFieldType == EnumPkFieldType.Long)) value = 0L;
            }
            else value = obj[field.PropertyName];
            if (value == null && field.DefValue != null) obj[field.PropertyName] = value = field.DefValue.Value;
            if (value is bool b) return b ? "1" : "0";
            if (value is string s && s.Length == 0 && !(field is TextField || field is ComboField)) return null;
            return value;
        }

        private static void Insert(Context ctx, FormDefinition def, Entity entity, DynamicObject obj, object parentId, int seq = 1)
        {
            if (Empty(obj["Id"])) obj["Id"] = new DBService().GetSequenceInt64(ctx, entity.TableName, 1).First();
            var id = obj["Id"];
            var columns = new List<string> { entity.EntryPkFieldName };
            var parameters = new List<SqlParam> { Param(id) };
            if (parentId != null) { columns.Add(def.ParentColumns[entity.Key]); parameters.Add(Param(parentId, parameters.Count)); }
            if (entity.SeqFieldKey != null)
            {
                columns.Add(entity.SeqFieldKey);
                parameters.Add(Param(obj["Seq"] ?? seq, parameters.Count));
            }
            if (entity is HeadEntity && def.ObjectTypeColumn != null)
            {
                if (obj[def.ObjectTypeProperty] == null) obj[def.ObjectTypeProperty] = def.Id;
                columns.Add(def.ObjectTypeColumn); parameters.Add(Param(obj[def.ObjectTypeProperty]));
            }
            var split = new Dictionary<string, (List<string> Columns, List<SqlParam> Values)>();
            foreach (var field in entity.Fields.Where(f => !(f is MultiLangTextField)))
            {
                if (!string.IsNullOrEmpty(field.Suffix))
                {
                    if (!split.TryGetValue(field.TableName, out var s)) split[field.TableName] = s = (new List<string> { entity.EntryPkFieldName }, new List<SqlParam> { Param(id) });
                    s.Columns.Add(field.FieldName); s.Values.Add(Param(ColumnValue(field, obj), s.Values.Count));
                }
                else { columns.Add(field.FieldName); parameters.Add(Param(ColumnValue(field, obj), parameters.Count)); }
            }
            InsertRow(ctx, entity.TableName, columns, parameters);
            foreach (var s in split) InsertRow(ctx, s.Key, s.Value.Columns, s.Value.Values);
            var mlFields = entity.Fields.OfType<MultiLangTextField>().ToList();
            if (mlFields.Count > 0)
            {
                var locales = mlFields.SelectMany(f => (obj[f.PropertyName] as LocaleValue)?.Keys ?? Enumerable.Empty<int>()).Distinct().DefaultIfEmpty(ctx.UserLocale.LCID);
                foreach (var lcid in locales)
                {
                    var mlColumns = new List<string> { "FPKID", entity.EntryPkFieldName, "FLOCALEID" };
                    var mlValues = new List<SqlParam> { Param(new DBService().GetSequenceInt64(ctx, entity.TableName + "_L", 1).First()), Param(id, 1), Param(lcid, 2) };
                    foreach (var f in mlFields)
                    {
                        var v = obj[f.PropertyName];
                        mlColumns.Add(f.FieldName);
                        mlValues.Add(Param(v is LocaleValue lv ? lv[lcid] : v?.ToString(), mlValues.Count));
                    }
                    InsertRow(ctx, entity.TableName + "_L", mlColumns, mlValues);
                }
            }
            var info = def.Metadata.BusinessInfo;
            foreach (var child in info.Entrys.Where(e => def.Parents.TryGetValue(e.Key, out var p) && p == entity))
            {
                var rows = ((DynamicObjectCollection)obj[child.EntryName]).ToList();
                for (int i = 0; i < rows.Count; i++) Insert(ctx, def, child, rows[i], id, i + 1);
            }
        }

        private static SqlParam Param(object value, int index = 0)
        {
            return value is DateTime ? new SqlParam("@P" + index, KDDbType.DateTime, value) : new SqlParam("@P" + index, KDDbType.String, value);
        }

        private static void InsertRow(Context ctx, string table, List<string> columns, List<SqlParam> values)
        {
            var named = values.Select((v, i) => new SqlParam("@P" + i, v.DbType, v.Value)).ToList();
            DBUtils.Execute(ctx, "insert into " + table + " (" + string.Join(", ", columns) + ") values (" + string.Join(", ", named.Select(p => p.Name)) + ")", named);
        }
    }
}
