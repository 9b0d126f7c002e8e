namespace DaltaDor.Meta.Descriptor.ObjectProperty
{
    using ProtoBuf;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Single-valued age attribute; Value stores the Age enum as an int.
    /// </summary>
    [ProtoContract]
    public class AgeProperty : BaseProperty, IMergeableProperty
    {
        public override object EnumValue
        {
            get
            {
                return (Age)this.Value;
            }
        }

        public AgeProperty() { }
        public AgeProperty(List<Age> p_AllowedProperties, Age p_Value = Age.UNKNOWN) : base(p_AllowedProperties?.Select(p => (int)p).ToList(), (int)p_Value) { }

        /// <summary>
        /// The cast throws if p_MergeFrom is another property type; a null argument leaves this value
        /// unchanged.
        /// </summary>
        public void Merge(object p_MergeFrom)
        {
            this.MergeProperty((AgeProperty)p_MergeFrom);
        }

        public override Type GetPropertyType()
        {
            return typeof(Age);
        }
    }
}
