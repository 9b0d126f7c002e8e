/*
 * Builds descriptor objects for the human, vehicle and unknown object types, each tagged with its
 * ObjectType. Humans get one accessory list property and vehicles get one vehicle-category
 * property starting at UNKNOWN, both marked UseInLiveFunction. With p_WithoutAllowing set, the
 * property receives null instead of the default list of allowed values.
 */
using System.Collections.Generic;
using DaltaDor.Meta.Descriptor.ObjectProperty;

namespace DaltaDor.Meta.Descriptor.AI
{
    public static class AIDescriptorCommon
    {
        public static DescriptorBase CreateHumanDescriptor(bool p_WithoutAllowing = false)
        {
            // Each call returns a new descriptor and property, but the allowed list passed in is
            // the shared static DefaultAccessory instance, not a copy.
            return new DescriptorHuman
            {
                ObjectType = ObjectType.HUMAN,
                Properties =
                {                    
                    new AccessoryPropertyList((p_WithoutAllowing)?(null):(DefaultAccessory))
                    {
                        Name = PropertyNames.Accesories,
                        UseInLiveFunction = true
                    }
                }
            };
        }

        public static DescriptorBase CreateVehicleDescriptor(bool p_WithoutAllowing = false)
        {
            // Each call builds a new vehicle descriptor; its category list is the shared
            // DefaultVehicleCategory instance unless p_WithoutAllowing gives null.
            return new DescriptorVehicle
            {
                ObjectType = ObjectType.VEHICLE,
                Properties =
                {
                    new VehicleCategoryProperty((p_WithoutAllowing)?(null):(DefaultVehicleCategory), VehicleCategory.UNKNOWN)
                    {
                        Name = PropertyNames.VehicleCategory,
                        UseInLiveFunction = true
                    }
                }
            };
        }

        public static DescriptorBase CreateUnknownDescriptor(bool p_WithoutAllowing = false)
        {
            // Only the object type is set; no properties are added.
            return new DescriptorUnknown
            {
                ObjectType = ObjectType.UNKNOWN,                
            };
        }

        /// <summary>
        /// Static readonly fields are initialised with the type, before any of its methods run, so
        /// the factories above see these lists filled even though they are declared later.
        /// </summary>
        public static readonly List<VehicleCategory> DefaultVehicleCategory = new List<VehicleCategory>()
        {
            VehicleCategory.UNKNOWN,
            VehicleCategory.TWOWHEELED,
            VehicleCategory.CAR,
            VehicleCategory.BUS,
            VehicleCategory.TRUCK,
            VehicleCategory.TRAIN,
            VehicleCategory.BOAT,
            VehicleCategory.AIRPLANE
        };

        public static readonly List<AccessoryType> DefaultAccessory = new List<AccessoryType>()
        {
            AccessoryType.UNKNOWN,
            AccessoryType.BAG,
            AccessoryType.UMBRELLA,
            AccessoryType.TIE,
            AccessoryType.BASEBALLBAT,
            AccessoryType.SKATEBOARD,
            AccessoryType.BOTTLE,
            AccessoryType.KNIFE,
            AccessoryType.CELLPHONE,
            AccessoryType.BOOK
        };
    }    
}
