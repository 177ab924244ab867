// Stand-in for the host platform: the data objects (a property bag typed by its form) and their
// collections.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    /// <summary>One property of a data object type.</summary>
    public class DynamicProperty
    {
        public DynamicProperty(string name) { Name = name; }
        public string Name { get; }
        /// <summary>What a new object holds until the property is set.</summary>
        public object DefaultValue { get; set; }
        /// <summary>For an entry collection: the type of its rows.</summary>
        public DynamicObjectType CollectionItemType { get; set; }
        public object GetValue(Kingdee.BOS.Orm.DataEntity.DynamicObject obj) { return obj[Name]; }
        public object[] GetCustomAttributes(Type attributeType, bool inherit) { return Array.Empty<object>(); }
        public void SetValue(Kingdee.BOS.Orm.DataEntity.DynamicObject obj, object value) { obj[Name] = value; }
    }

    /// <summary>The type of a data object: its name and properties.</summary>
    public class DynamicObjectType
    {
        private readonly Dictionary<string, DynamicProperty> _byName = new Dictionary<string, DynamicProperty>(StringComparer.OrdinalIgnoreCase);
        public DynamicObjectType(string name) { Name = name; }
        public string Name { get; }
        public List<DynamicProperty> Properties { get; } = new List<DynamicProperty>();
        public DynamicProperty Register(DynamicProperty property)
        {
            if (_byName.TryGetValue(property.Name, out var existing)) return existing;
            _byName[property.Name] = property;
            Properties.Add(property);
            return property;
        }
        public DynamicProperty GetProperty(string name) { return _byName.TryGetValue(name, out var p) ? p : null; }
        /// <summary>Another name for a property (a field key beside its property name).</summary>
        public void Alias(string name, DynamicProperty property) { if (!_byName.ContainsKey(name)) _byName[name] = property; }
        public object CreateInstance() { return new Kingdee.BOS.Orm.DataEntity.DynamicObject(this); }
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    /// <summary>A data object: values by property name; entry collections are created on first read.</summary>
    public class DynamicObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DynamicObject(DynamicObjectType type) { DynamicObjectType = type; }
        public DynamicObjectType DynamicObjectType { get; }

        public object this[string name]
        {
            get
            {
                var property = DynamicObjectType?.GetProperty(name);
                if (property != null) name = property.Name;
                if (_values.TryGetValue(name, out var value)) return value;
                if (property?.CollectionItemType != null)
                {
                    var rows = new DynamicObjectCollection(property.CollectionItemType, this);
                    _values[name] = rows;
                    return rows;
                }
                return property?.DefaultValue;
            }
            set { _values[DynamicObjectType?.GetProperty(name)?.Name ?? name] = value; }
        }

        public object this[DynamicProperty property]
        {
            get { return this[property.Name]; }
            set { this[property.Name] = value; }
        }

    }

    /// <summary>The rows of an entry.</summary>
    public class DynamicObjectCollection : Collection<DynamicObject>
    {
        public DynamicObjectCollection(DynamicObjectType itemType, DynamicObject parent = null)
        {
            DynamicCollectionItemPropertyType = itemType;
        }
        public DynamicObjectType DynamicCollectionItemPropertyType { get; }
    }
}

namespace Kingdee.BOS.Orm
{
    public class OperateOption
    {
        public static OperateOption Create() { return new OperateOption(); }
    }
}
