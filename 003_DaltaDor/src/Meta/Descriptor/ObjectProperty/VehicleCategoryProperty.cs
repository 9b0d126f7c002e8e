/*
 * Single vehicle category reading: Value stores a VehicleCategory as an int, and the allowed
 * categories are converted for the base constructor. Merge applies the MergeProperty rule of
 * equal-or-higher Likehood with a nonzero value.
 */
namespace DaltaDor.Meta.Descriptor.ObjectProperty
{
    using ProtoBuf;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    [ProtoContract]
    public class VehicleCategoryProperty : BaseProperty, IMergeableProperty
    {
        public VehicleCategoryProperty()
        {
        }
        public VehicleCategoryProperty(List<VehicleCategory> p_AllowedProperties,  VehicleCategory p_Value = VehicleCategory.UNKNOWN) : base(p_AllowedProperties?.Select(p => (int)p).ToList(), (int)p_Value) { }

        public override object EnumValue
        {
            get
            {
                return (VehicleCategory)this.Value;
            }
        }
        public void Merge(object p_MergeFrom)
        {
            this.MergeProperty((VehicleCategoryProperty)p_MergeFrom);
        }
        /// <summary>
        /// Stamps the allowed options with VehicleCategory so that Info can name them.
        /// </summary>
        public override Type GetPropertyType()
        {
            return typeof(VehicleCategory);
        }
    }
}
