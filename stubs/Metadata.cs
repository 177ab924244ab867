// Stand-in for the host platform: form metadata (forms, entities, fields), built by the
// stand-in's metadata service from plain JSON form definitions.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Metadata
{
    public enum EnumPkFieldType { Int, Long, String, Text, Uniqueidentifier }

    public abstract class AbstractElement
    {
        public string Key { get; set; }
        public LocaleValue Name { get; set; } = new LocaleValue();
        /// <summary>An element reads as its name.</summary>
        public override string ToString() { return (string)Name; }
    }

    /// <summary>The referenced form of a base-data field.</summary>
    public class LookUpObject
    {
        public string FormId { get; set; }
        public string Name { get; set; }
        public string TableName { get; set; }
        public string PkFieldName { get; set; } = "FID";
        public EnumPkFieldType PkFieldType { get; set; } = EnumPkFieldType.Int;
    }

    /// <summary>The root table of a business object.</summary>
    public class RootTableElement
    {
        public Entity Entity { get; set; }
    }

    public class LayoutInfo
    {
        public string Id { get; set; }
    }

    public class BusinessInfo
    {
        private DynamicObjectType _type;
        public Form Form { get; set; }
        public List<Entity> Entrys { get; } = new List<Entity>();
        public List<AbstractElement> Elements { get; } = new List<AbstractElement>();
        public RootTableElement RootTable { get { return new RootTableElement { Entity = Entrys.FirstOrDefault() }; } }
        public Form GetForm() { return Form; }
        public Field GetField(string key)
        {
            return Elements.OfType<Field>().FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));
        }
        public Entity GetEntity(string key)
        {
            return Entrys.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>The type of this form's data objects: the head's properties, each entry as a collection.</summary>
        public DynamicObjectType GetDynamicObjectType()
        {
            if (_type == null)
            {
                var head = Entrys.FirstOrDefault();
                _type = head?.DynamicObjectType ?? new DynamicObjectType(Form?.Id);
            }
            return _type;
        }
    }

    public class FormMetadata
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int ModelTypeId { get; set; }
        public BusinessInfo BusinessInfo { get; set; }
        public LayoutInfo GetLayoutInfo() { return new LayoutInfo { Id = Id }; }
    }
}

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    public class Form : AbstractElement
    {
        public string Id { get; set; }
        public string PkFieldName { get; set; } = "FID";
        public string NumberFieldKey { get; set; }
        public string NameFieldKey { get; set; }
        public string UseOrgFieldKey { get; set; }
        public int StrategyType { get; set; }
        public EnumPkFieldType PkFieldType { get; set; } = EnumPkFieldType.Int;
        public string MasterPKFieldName { get; set; }
        public string FormIdFieldName { get; set; }
        public string FormServiceName { get; set; }
        /// <summary>
        /// In this stub the form yields no plug-ins, only an empty list, whereas the host platform
        /// creates an instance of each plug-in registered on the form.
        /// </summary>
        public List<Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractDynamicFormPlugIn> CreateFormPlugIns() { return new List<Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractDynamicFormPlugIn>(); }
        /// <summary>
        /// The reload argument is ignored in this stub and each call returns a new BillView,
        /// whatever the form, whereas the host platform returns the service provider registered for
        /// that form.
        /// </summary>
        public Kingdee.BOS.Core.DynamicForm.IResourceServiceProvider GetFormServiceProvider(bool reload) { return new Kingdee.BOS.StandIn.BillView(); }
    }
}

namespace Kingdee.BOS.Core.Metadata.EntityElement
{
    public class SplitTable
    {
        public string Suffix { get; set; }
    }

    public class Entity : AbstractElement
    {
        public string TableName { get; set; }
        public string EntryPkFieldName { get; set; }
        public string SeqFieldKey { get; set; }
        public string EntryName { get; set; }
        public DynamicProperty DynamicProperty { get; set; }
        public DynamicObjectType DynamicObjectType { get; set; }
        public List<Field> Fields { get; } = new List<Field>();
        public List<SplitTable> SplitTables { get; } = new List<SplitTable>();
    }

    public class HeadEntity : Entity { }
    public class SubHeadEntity : Entity { }
    public class EntryEntity : Entity { }
    public class SubEntryEntity : EntryEntity
    {
        public Entity ParentEntity { get; set; }
        public string ParentEntityKey { get { return ParentEntity?.Key; } }
    }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    public class DefValue
    {
        public string Value { get; set; }
    }

    public class Field : AbstractElement
    {
        public string FieldName { get; set; }
        public string PropertyName { get; set; }
        public string TableName { get; set; }
        public string Suffix { get; set; }
        public Entity Entity { get; set; }
        public DefValue DefValue { get; set; }
        public string ControlFieldKey { get; set; }
        public DynamicProperty DynamicProperty { get; set; }
    }

    public class BaseDataField : Field
    {
        public LookUpObject LookUpObject { get; set; }
        public DynamicProperty RefIDDynamicProperty { get; set; }
        /// <summary>Whether a form's organisation strategy keeps its data per organisation ("0" shares it).</summary>
        public static bool CheckOrgSeprStrategyType(string strategyType) { return !string.IsNullOrEmpty(strategyType) && strategyType != "0"; }
    }

    public class TextField : Field { }
    public class MultiLangTextField : TextField { }
    public class LargeTextField : TextField { }
    public class CheckBoxField : Field { }
    public class ComboField : Field { }
    public class BillNoField : TextField { }
    public class BillStatusField : ComboField { }
    public class ProxyField : Field { }
    public class CombinedField : Field { }
    public class CreaterField : BaseDataField { }
    public class ModifyerField : BaseDataField { }
    public class LotField : BaseDataField { }
    public class BaseDataTextField : Field { }
    public class BillTypeField : BaseDataField { }
    public class MulBaseDataField : BaseDataField { }
    public class MulAssistantField : BaseDataField { }
    public class OrgField : BaseDataField
    {
        public bool MainOrg { get; set; }
        public bool IsMainOrgField() { return MainOrg; }
    }
    public class ItemClassTypeField : Field
    {
        public List<LookUpObject> LookUpObjectList { get; } = new List<LookUpObject>();
    }
    public class ItemClassField : BaseDataField
    {
        public Field ControlField { get; set; }
    }
    public class RelatedFlexGroupField : BaseDataField
    {
        public LookUpObject BDFlexType { get; set; }
        public BusinessInfo RelateFlexBusinessInfo { get; set; }
    }
}
