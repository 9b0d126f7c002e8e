/*
 * Composite clothing attribute: its Properties hold a Length child and a Colors list child,
 * reached by name through the accessors. The setters copy into the existing child rather than
 * replacing it, and EnumValue renders both children. Merge combines the children one by one, or
 * adopts a child this instance lacks.
 */
namespace DaltaDor.Meta.Descriptor.ObjectProperty
{
    using ProtoBuf;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    [ProtoContract]
    public class ClothingProperty : BaseProperty,IMergeableProperty
    {
        /// <summary>
        /// Null when Properties is null or has no entry named Length.
        /// </summary>
        public LengthProperty Length
        {
            get
            {
                return BaseProperty.GetProperty<LengthProperty>(PropertyNames.Length, this.Properties);
            }
            set
            {
                // Copies Value and Likehood into the existing Length child; if that child or the
                // value is missing, nothing is replaced and an error is logged.
                BaseProperty.SetPropertyValue(PropertyNames.Length, value, this.Properties);
            }
        }

        public ColorPropertyList Colors
        {
            get
            {
                return BaseProperty.GetProperty<ColorPropertyList>(PropertyNames.Colors, this.Properties);
            }
            set
            {
                // ColorPropertyList is not a List<BaseProperty>, so this resolves to the copying
                // overload, which replaces the existing child's list and Likehood.
                BaseProperty.SetPropertyValue(PropertyNames.Colors, value, this.Properties);
            }
        }


        /// <summary>
        /// Formats as the length name, a comma, then the color names joined by commas; a null color
        /// list leaves only the trailing comma inside the parentheses.
        /// </summary>
        public override object EnumValue => $"({(Length)this.Length.EnumValue},{String.Join(',', (this.Colors.EnumValue as IEnumerable<object>) ?? Enumerable.Empty<object>())})";
        public ClothingProperty()
        {
        }

        public ClothingProperty(List<Length> p_UsableLength, List<ObjectColor> p_UsableColor, Length p_ValueLength = DaltaDor.Meta.Descriptor.ObjectProperty.Length.UNKNOWN,List<ColorProperty> p_ValueColor = null)
        {
            // Both children get their Name here, and that name is the key every accessor and
            // SetPropertyValue use to look them up.
            this.Properties = new List<BaseProperty>() { new LengthProperty(p_UsableLength,p_ValueLength) {Name = PropertyNames.Length},
                                                         new ColorPropertyList(p_UsableColor,p_ValueColor){Name = PropertyNames.Colors} };
        }
        public override string ToString()
        {
            string iColorString = BaseProperty.GetProperty<ColorPropertyList>(PropertyNames.Colors, this.Properties).ToString();
            string iLengthString = BaseProperty.GetProperty<LengthProperty>(PropertyNames.Length, this.Properties).ToString();
            return $"Clothing : {this.Colors} colors , ({this.Length} length)";
        }

        public void Merge(object p_MergeFrom)
        {
            // Another type or null is ignored; a null incoming child leaves the matching own child
            // unchanged.
            if (p_MergeFrom is ClothingProperty iClothingProp)
            {
                if (this.Length != null)
                {
                    this.Length.Merge(iClothingProp.Length);
                }
                else if (iClothingProp.Length != null)
                {
                    (this.Properties ??= new List<BaseProperty>()).Add(iClothingProp.Length);
                }
                if (this.Colors != null)
                {
                    this.Colors.Merge(iClothingProp.Colors);
                }
                else if (iClothingProp.Colors != null)
                {
                    (this.Properties ??= new List<BaseProperty>()).Add(iClothingProp.Colors);
                }
            }
        }

        public override Type GetPropertyType()
        {
            return typeof(ClothingProperty);
        }
    }
}
