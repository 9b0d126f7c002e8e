/*
 * List of color readings that reports its EnumValue as a list of ObjectColor values. It merges by
 * color, appending new colors and raising the Likehood of existing ones.
 */
namespace DaltaDor.Meta.Descriptor.ObjectProperty
{
    using ProtoBuf;
    using System;
    using System.Collections.Generic;
    using System.Linq;


    [ProtoContract]
    public class ColorPropertyList : BasePropertyList,IMergeableProperty
    {
        public override object EnumValue => this.Value?.Select(p => (p as ColorProperty).EnumValue)?.ToList();

        public ColorPropertyList() { }
        public ColorPropertyList(List<ObjectColor> p_AllowedProperties, List<ColorProperty> p_Value = null) : base(p_AllowedProperties?.Select(p => (int)p)?.ToList(), p_Value?.Cast<BaseProperty>().ToList()){ }

        public void Merge(object p_MergeFrom)
        {
            // An argument of any other type becomes null and leaves the list unchanged.
            MergePropertyList((p_MergeFrom as ColorPropertyList)?.Value);
        }
        public override Type GetPropertyType()
        {
            return typeof(ObjectColor);
        }
    }
}
