/*
 * Single length reading, also used as the Length child of clothing: Value holds a Length member as
 * an int. Merge keeps the incoming reading when its Likehood is at least as high and its value is
 * nonzero.
 */
namespace DaltaDor.Meta.Descriptor.ObjectProperty
{
    using ProtoBuf;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    [ProtoContract]
    public class LengthProperty : BaseProperty, IMergeableProperty
    {
        public LengthProperty()
        {
        }
        public LengthProperty(List<Length> p_AllowedProperties, Length p_Value = Length.UNKNOWN) : base(p_AllowedProperties?.Select(p => (int)p).ToList(), (int)p_Value) { }

        public override object EnumValue
        {
            get
            {
                return (Length)this.Value;
            }
        }
        public void Merge(object p_MergeFrom)
        {
            // The cast throws when given any other property type.
            this.MergeProperty((LengthProperty)p_MergeFrom);
        }

        public override Type GetPropertyType()
        {
            return typeof(Length);
        }
    }
}
