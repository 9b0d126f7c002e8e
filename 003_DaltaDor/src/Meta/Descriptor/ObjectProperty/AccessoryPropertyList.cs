/*
 * Accessory-typed list property that narrows BasePropertyList to AccessoryType. It converts the
 * allowed enums to ints for the base constructor, and it merges by appending values it has not
 * seen or raising the confidence of values already present.
 */
namespace DaltaDor.Meta.Descriptor.ObjectProperty
{
    using ProtoBuf;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    [ProtoContract]
    public class AccessoryPropertyList : BasePropertyList,IMergeableProperty
    {
        public override object EnumValue
        {
            get
            {
                // Each element's EnumValue is gathered and then unboxed to AccessoryType; a null
                // Value list yields null.
                return Value?.Select(p => (p as AccessoryProperty).EnumValue)?.ToList()?.Cast<AccessoryType>()?.ToList();
            }
        }
        public AccessoryPropertyList() { }
        public AccessoryPropertyList(List<AccessoryType> p_AllowedProperties, List<AccessoryProperty> p_Value = null) : base(p_AllowedProperties?.Select(p => (int)p)?.ToList(), p_Value?.Cast<BaseProperty>().ToList()) { }

        public void Merge(object p_MergeFrom)
        {
            MergePropertyList((p_MergeFrom as AccessoryPropertyList)?.Value);
        }

        public override Type GetPropertyType()
        {
            return typeof(AccessoryType);
        }
    }
}
