/*
 * Base for every detected object attribute: one int Value holds an enum member, alongside a
 * Likehood score, the allowed enum options and, for composite attributes, named child Properties.
 * Constructors stamp each allowed option with the subclass's enum type, and MergeProperty keeps
 * the more confident reading. The static helpers look up children and copy values by
 * PropertyNames, with SetPropertyValue walking the input and output trees in parallel by name.
 * HasAllowedProp recurses through the children, and IsMatching compares the value against filter
 * lists of PropertyDetection.
 */
namespace DaltaDor.Meta.Descriptor.ObjectProperty
{
    using ProtoBuf;
    using DaltaDor.RCData;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// protobuf-net subtype tags: each number identifies a concrete subclass on the wire, so
    /// renumbering breaks reading data written earlier; the list subtypes nest their own tags under
    /// 100.
    /// </summary>
    [ProtoInclude(100, typeof(BasePropertyList))]
    [ProtoInclude(200, typeof(AccessoryProperty))]
    [ProtoInclude(300, typeof(AgeProperty))]
    [ProtoInclude(500, typeof(ClothingProperty))]
    [ProtoInclude(600, typeof(ColorProperty))]
    [ProtoInclude(700, typeof(GenderProperty))]
    [ProtoInclude(800, typeof(LengthProperty))]
    [ProtoInclude(900, typeof(VehicleCategoryProperty))]
    [RCDataTypeAttr("AccessoryPropertyList",typeof(AccessoryPropertyList))]
    [RCDataTypeAttr("AccessoryProperty", typeof(AccessoryProperty))]
    [RCDataTypeAttr("AgeProperty", typeof(AgeProperty))]
    [RCDataTypeAttr("ClothingProperty", typeof(ClothingProperty))]
    [RCDataTypeAttr("ColorProperty", typeof(ColorProperty))]
    [RCDataTypeAttr("GenderProperty", typeof(GenderProperty))]
    [RCDataTypeAttr("LengthProperty", typeof(LengthProperty))]
    [RCDataTypeAttr("VehicleCategoryProperty", typeof(VehicleCategoryProperty))]
    [RCDataTypeAttr("ColorPropertyList", typeof(ColorPropertyList))]
    [ProtoContract(ImplicitFields = ImplicitFields.None)]
    public abstract class BaseProperty: RCDataSerializer
    {
        /// <summary>
        /// Stores the enum member as its int; MergeProperty treats 0 as no reading.
        /// </summary>
        [ProtoMember(1)]
        public int Value { get; set; }

        /// <summary>
        /// Exposes Value as a one-item list under the Values name; setting keeps only the first
        /// item, so [4, 7] sets Value to 4, and null or empty sets 0.
        /// </summary>
        [RCDataNameAttr("Values")]
        public virtual List<int> LANBENEXValues
        {
            get => new List<int>() { Value };
            set 
            {
                if(value == null || value.Count == 0)
                {
                    Value = 0;
                }
                else
                {
                    Value = value[0];
                }
            }
        }

        [ProtoMember(2)]
        [RCDataNameAttr("Likehood")]
        public int Likehood { get; set; }
        [ProtoMember(3)]
        [RCDataNameAttr("LiveAllowed")]
        public bool UseInLiveFunction { get; set; }
        [ProtoMember(4)]
        [RCDataNameAttr("Options")]
        public List<PropertyDetection> AllowedProperties { get; set; }
        [ProtoMember(5)]
        [RCDataNameAttr("Properties")]
        public List<BaseProperty> Properties { get; set; }

        [ProtoMember(6)]
        [RCDataNameAttr("Name")]
        public PropertyNames Name { get; set; }

        public abstract object EnumValue { get; }

        /// <summary>
        /// This path leaves AllowedProperties null, unlike the other constructor, which always
        /// builds a list.
        /// </summary>
        public BaseProperty()
        {
            this.AllowedProperties = null;
            UseInLiveFunction = false;
        }

        public BaseProperty(List<int> p_AllowedPropertyEnums, int p_Value = 0)
        {
            this.Value = p_Value;
            this.AllowedProperties = new List<PropertyDetection>();
            if (p_AllowedPropertyEnums != null)
            {
                foreach (int iProp in p_AllowedPropertyEnums)
                {
                    this.AllowedProperties.Add(new PropertyDetection() { PropertyEnum = iProp, DetectionCount = 0 });
                }
            }
            // GetPropertyType is abstract, so the subclass override runs here before the subclass
            // constructor body; the overrides shown only return a fixed type.
            this.SetPropertyType();

        }

        public override string ToString()
        {
            return this.Name.ToString() + " - " + this.EnumValue.ToString();
        }

        public void MergeProperty(BaseProperty p_MergeFrom)
        {
            // The incoming reading wins on equal or higher Likehood, but only with a nonzero
            // Value. Current 3 at 40 with incoming 5 at 40 gives 5 at 40, while incoming 0 at 90
            // changes nothing.
            if (p_MergeFrom != null && p_MergeFrom.Likehood >= this.Likehood && p_MergeFrom.Value > 0)
            {
                this.Value = p_MergeFrom.Value;
                this.Likehood = p_MergeFrom.Likehood;
            }
        }

        public void SetPropertyType()
        {
            this.AllowedProperties.ForEach(p => p.EnumType = this.GetPropertyType());
        }

        public abstract Type GetPropertyType();

        /// <summary>
        /// Copies an input property into the output entry of the same name. Leaf entries take
        /// Value, or the whole list for list inputs, plus Likehood. Entries with children recurse
        /// child by child, pairing input children by name. A missing entry on either side logs an
        /// error.
        /// </summary>
        public static void SetPropertyValue(PropertyNames p_PropertyName, BaseProperty p_InputProperty, List<BaseProperty> p_OutputProperties)
        {
            BaseProperty iOutProperty = p_OutputProperties.Where(p => p.Name == p_PropertyName).FirstOrDefault();

            if (iOutProperty != null && p_InputProperty != null)
            {
                if (iOutProperty.Properties == null || iOutProperty.Properties.Count == 0)
                {
                    if (p_InputProperty is BasePropertyList)
                    {
                        (iOutProperty as BasePropertyList).Value = (p_InputProperty as BasePropertyList).Value;
                    }
                    else
                    {
                        iOutProperty.Value = p_InputProperty.Value;
                    }
                    iOutProperty.Likehood = p_InputProperty.Likehood;
                }
                else
                {

                    foreach (BaseProperty ioutProp in iOutProperty.Properties)
                    {
                        // A child missing from the input arrives as null and is logged by the else
                        // branch instead of copied.
                        SetPropertyValue(ioutProp.Name, p_InputProperty.Properties?.Where(ip => ip.Name == ioutProp.Name).FirstOrDefault(), iOutProperty.Properties);
                    }
                }
            }
            else
            {
                LogWriter.Logger.WriteLog(LogWriter.LogLevel.ERROR, $"{p_PropertyName} - Property does not exist in the {p_InputProperty?.GetType().Name} descriptor !!!", false);
            }
        }

        public static void SetPropertyValue(PropertyNames p_PropertyName, List<BaseProperty> p_Value, List<BaseProperty> p_Properties)
        {
            if ((p_Properties.Where(p => p.Name == p_PropertyName).FirstOrDefault() as BasePropertyList) is BasePropertyList iOutProperty)
            {
                iOutProperty.Value = p_Value;
            }
        }

        /// <summary>
        /// Returns the first entry with the given name cast to T; a null list or no match gives
        /// default, and an entry that is not a T throws InvalidCastException.
        /// </summary>
        public static T GetProperty<T>(PropertyNames p_PropertyName, List<BaseProperty> p_Properties)
        {
            if(p_Properties != null)
            {
                BaseProperty iProp = p_Properties.Where(p => p.Name == p_PropertyName).FirstOrDefault();
                if(iProp != null)
                {
                    return (T)(object)iProp;
                }
            }
            return default;
        }

        /// <summary>
        /// A node with children is allowed when any child is, recursively, and its own options are
        /// then ignored; a leaf is allowed when it has at least one option.
        /// </summary>
        public bool HasAllowedProp()
        {
            bool bAllowed = false;
            if(this.Properties != null && this.Properties.Count > 0)
            {
                foreach (var item in this.Properties)
                {
                    bAllowed = item.HasAllowedProp();
                    if(bAllowed)
                    {
                        break;
                    }
                }
            }else if(this.AllowedProperties != null && this.AllowedProperties.Count > 0)
            {
                bAllowed = true;
            }

            return bAllowed;
        }

        /// <summary>
        /// A null or empty filter matches everything; otherwise some filter enum must equal Value,
        /// so filter [2, 5] matches Value 5.
        /// </summary>
        public virtual bool IsMatching(List<PropertyDetection> p_DetectorFilter)
        {
            return p_DetectorFilter == null || p_DetectorFilter.Count == 0 ||  (p_DetectorFilter.Exists(p => p.PropertyEnum == this.Value));
        }
    }
}
