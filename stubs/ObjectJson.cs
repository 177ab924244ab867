// Stand-in for the host platform: what a user types into a form, given as JSON (field keys or
// property names; base data by id; entries as arrays), turned into the form's data object, and
// a data object printed back as JSON.
using System;
using System.Linq;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.StandIn
{
    public static class ObjectJson
    {
        public static DynamicObject FromJson(Context ctx, string formId, JObject json)
        {
            var def = MetaDataService.Definition(formId) ?? throw new ArgumentException("unknown form " + formId);
            return Fill(ctx, def, def.Metadata.BusinessInfo.Entrys[0], json);
        }

        private static DynamicObject Fill(Context ctx, FormDefinition def, Entity entity, JObject json)
        {
            var obj = new DynamicObject(entity.DynamicObjectType);
            foreach (var p in json.Properties())
            {
                if (string.Equals(p.Name, "Id", StringComparison.OrdinalIgnoreCase)) { obj["Id"] = ((JValue)p.Value).Value; continue; }
                var child = def.Metadata.BusinessInfo.Entrys.FirstOrDefault(e => def.Parents.TryGetValue(e.Key, out var parent) && parent == entity
                    && (string.Equals(e.Key, p.Name, StringComparison.OrdinalIgnoreCase) || string.Equals(e.EntryName, p.Name, StringComparison.OrdinalIgnoreCase)));
                if (child != null)
                {
                    var rows = (DynamicObjectCollection)obj[child.EntryName];
                    foreach (JObject row in p.Value) rows.Add(Fill(ctx, def, child, row));
                    continue;
                }
                var field = entity.Fields.FirstOrDefault(f => string.Equals(f.Key, p.Name, StringComparison.OrdinalIgnoreCase) || string.Equals(f.PropertyName, p.Name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException(def.Id + "." + entity.Key + " has no field " + p.Name);
                var value = p.Value.Type == JTokenType.Null ? null : ((JValue)p.Value).Value;
                if (field is MultiLangTextField) obj[field.PropertyName] = value == null ? null : new LocaleValue(value.ToString(), ctx.UserLocale.LCID);
                else if (field is BaseDataField bd)
                {
                    // As on the form's screen: the reference is shown (loaded) along with its id.
                    obj[field.PropertyName + "_Id"] = value;
                    var lookup = MetaDataService.Definition(bd.LookUpObject.FormId);
                    if (value != null && lookup != null) obj[field.PropertyName] = new ViewService().LoadSingle(ctx, value, lookup.Metadata.BusinessInfo.GetDynamicObjectType());
                }
                else if (field is CheckBoxField) obj[field.PropertyName] = value != null && (value is bool b ? b : value.ToString() == "1" || value.ToString().Equals("true", StringComparison.OrdinalIgnoreCase));
                else obj[field.PropertyName] = value is string s && p.Value.Type == JTokenType.Date ? DateTime.Parse(s) : value;
            }
            return obj;
        }

        public static JObject ToJson(DynamicObject obj, int depth = 0)
        {
            var json = new JObject();
            foreach (var property in obj.DynamicObjectType.Properties)
            {
                var value = obj[property.Name];
                if (value is DynamicObjectCollection rows) json[property.Name] = new JArray(rows.Select(r => ToJson(r, depth)));
                else if (value is DynamicObject reference) json[property.Name] = depth > 0 ? (JToken)Convert.ToString(reference["Id"]) : ToJson(reference, depth + 1);
                else if (value is LocaleValue lv) json[property.Name] = (string)lv;
                else json[property.Name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            }
            return json;
        }
    }
}
