/*
 * Single gender reading stored as an int Value, with the allowed genders converted to ints for the
 * base constructor and Merge delegating to the Likehood rule in MergeProperty.
 */
namespace DaltaDor.Meta.Descriptor.ObjectProperty
{
    using ProtoBuf;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    [ProtoContract]
    public class GenderProperty : BaseProperty, IMergeableProperty
    {
        public GenderProperty()
        {
        }
        public GenderProperty(List<Gender> p_AllowedProperties, Gender p_Value = Gender.UNKNOWN) : base(p_AllowedProperties?.Select(p => (int)p)?.ToList(), (int)p_Value) { }

        public override object EnumValue
        {
            get
            {
                return (Gender)Value;
            }
        }
        public void Merge(object p_MergeFrom)
        {
            // The cast throws for other property types; a null argument changes nothing.
            this.MergeProperty((GenderProperty)p_MergeFrom);
        }

        public override Type GetPropertyType()
        {
            return typeof(Gender);
        }
    }
}
