/*
 * Single color reading: Value stores an ObjectColor as an int, and the allowed colors are
 * converted to ints for the base. Merge keeps whichever reading has equal or higher Likehood and a
 * nonzero value.
 */
namespace DaltaDor.Meta.Descriptor.ObjectProperty
{
    using ProtoBuf;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    [ProtoContract]
    public class ColorProperty : BaseProperty,IMergeableProperty
    {
        public ColorProperty()
        {
        }
        public ColorProperty(List<ObjectColor> p_AllowedProperties, ObjectColor p_Value = ObjectColor.UNKNOWN) : base(p_AllowedProperties?.Select(p => (int)p).ToList(), (int)p_Value) { }


        public override object EnumValue
        {
            get {
                return (ObjectColor)this.Value;
            }
        }
        /// <summary>
        /// The cast throws if p_MergeFrom is another type; null leaves this value unchanged.
        /// </summary>
        public void Merge(object p_MergeFrom)
        {
            this.MergeProperty((ColorProperty)p_MergeFrom);
        }
        /// <summary>
        /// Allowed options are stamped with ObjectColor, so their Info shows color names.
        /// </summary>
        public override Type GetPropertyType()
        {
            return typeof(ObjectColor);
        }
    }
}
