/*
 * Accessory property that keeps its value and allowed values as plain integers in BaseProperty and
 * reads them as AccessoryType. The list constructor turns each AccessoryType into its int and
 * keeps a null list null. EnumValue casts back, and ToString shows the value's name followed by
 * the likelihood in percent. Merge passes another AccessoryProperty to MergeProperty; an object of
 * any other type throws InvalidCastException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using DaltaDor.RCData;
using DaltaDor.Meta.Descriptor.ObjectProperty;

namespace DaltaDor.Meta.Descriptor.ObjectProperty
{
    [ProtoContract(ImplicitFields = ImplicitFields.None)]
    public class AccessoryProperty : BaseProperty, IMergeableProperty
    {
        public override object EnumValue
        {
            get
            {
                return (AccessoryType)this.Value;
            }
        }

        public AccessoryProperty() { }

        public AccessoryProperty(List<AccessoryType> p_AllowedProperties, AccessoryType p_Value = AccessoryType.UNKNOWN)
            : base(p_AllowedProperties?.Select(p => (int)p).ToList(), (int)p_Value)
        {
        }

        public override string ToString()
        {
            return $"{EnumValue}({Likehood}%)";
        }

        public void Merge(object p_MergeFrom)
        {
            MergeProperty((AccessoryProperty)p_MergeFrom);
        }

        public override Type GetPropertyType()
        {
            return typeof(AccessoryType);
        }
    }
}
