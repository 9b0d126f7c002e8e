using System.Collections.Generic;
using DaltaDor.Meta.Descriptor;
using DaltaDor.Meta.Descriptor.ObjectProperty;

namespace DaltaDor.Meta.Descriptor.HANWHA
{
    /// <summary>
    /// Descriptor factories for this analytics source. The Default lists are the allowed values
    /// that each property receives unless the caller asks for properties without them.
    /// </summary>
    public class HANWHADescriptorCommon
    {
        /// <summary>
        /// Az alapértelmezett szín adatstruktúra
        /// </summary>
        public static readonly List<ObjectColor> DefaultColor = new List<ObjectColor>()
        {
            ObjectColor.UNKNOWN,
            ObjectColor.BLACK,
            ObjectColor.GRAY,
            ObjectColor.WHITE,
            ObjectColor.RED,
            ObjectColor.ORANGE,
            ObjectColor.YELLOW,
            ObjectColor.GREEN,
            ObjectColor.BLUE,
            ObjectColor.PURPLE
        };

        /// <summary>
        /// Az alapértelmezett jármű típus adatstruktúra
        /// </summary>
        public static readonly List<VehicleCategory> DefaultVehicleCategory = new List<VehicleCategory>()
        {
            VehicleCategory.UNKNOWN,
            VehicleCategory.TWOWHEELED,
            VehicleCategory.CAR,
            VehicleCategory.BUS,
            VehicleCategory.TRUCK
        };

        /// <summary>
        /// Az alapértelmezett "hosszúság" adatstruktúra
        /// </summary>
        public static readonly List<Length> DefaultLength = new List<Length>()
        {
            Length.UNKNOWN,
            Length.SHORT,
            Length.LONG
        };

        /// <summary>
        /// Az alapértelmezett nem adatstruktúra
        /// </summary>
        public static readonly List<Gender> DefaultGender = new List<Gender>()
        {
            Gender.UNKNOWN,
            Gender.MALE,
            Gender.FEMALE
        };

        /// <summary>
        /// Az alapértelmezett kor adatstruktúra
        /// </summary>
        public static readonly List<Age> DefaultAge = new List<Age>()
        {
            Age.UNKNOWN,
            Age.YOUNG,
            Age.ADULT,
            Age.MIDDLE,
            Age.SENIOR
        };

        /// <summary>
        /// Az alapértelmezett tárgy típus adatstruktúra
        /// </summary>
        public static readonly List<AccessoryType> DefaultAccessory = new List<AccessoryType>()
        {
            AccessoryType.UNKNOWN,
            AccessoryType.HAT,
            AccessoryType.EYEGLASSES,
            AccessoryType.MASK,
            AccessoryType.BAG,
        };

        /// <summary>
        /// Ember típusú leírókat készítő haláló
        /// </summary>
        /// <param name="p_WithoutAllowing">Paraméter nélküli mezők használatának engedélyezése</param>
        public static DescriptorBase CreateHumanDescriptor(bool p_WithoutAllowing = false)
        {
            // The human descriptor holds gender, age, lower clothing, upper clothing and
            // accessories, in that order. With p_WithoutAllowing set, every property receives null
            // instead of its Default list, and the single-value properties still start at UNKNOWN.
            // Each call builds new property objects, but the allowed-value lists are the shared
            // static Default instances, not copies.
            return new DescriptorHuman
            {
                ObjectType = ObjectType.HUMAN,
                Properties =
                {
                    new GenderProperty((p_WithoutAllowing)?(null):(DefaultGender), Gender.UNKNOWN)
                    {
                        // The property name is the key that identifies this field, so both
                        // clothing entries below differ only in their name.
                        Name = PropertyNames.Gender
                    },
                    new AgeProperty((p_WithoutAllowing)?(null):(DefaultAge), Age.UNKNOWN)
                    {
                        Name = PropertyNames.Age
                    },
                    new ClothingProperty((p_WithoutAllowing) ? (null) : (DefaultLength), (p_WithoutAllowing) ? (null) : (DefaultColor), Length.UNKNOWN)
                    {
                        Name = PropertyNames.LowerClothing
                    },
                    new ClothingProperty((p_WithoutAllowing) ? (null) : (DefaultLength), (p_WithoutAllowing) ? (null) : (DefaultColor), Length.UNKNOWN)
                    {
                        Name = PropertyNames.UpperClothing
                    },
                    new AccessoryPropertyList((p_WithoutAllowing)?(null):(DefaultAccessory))
                    {
                        Name = PropertyNames.Accesories
                    }
                }
            };
        }

        /// <summary>
        /// Jármű típusú leírókat készítő haláló
        /// </summary>
        /// <param name="p_WithoutAllowing">Paraméter nélküli mezők használatának engedélyezése</param>
        public static DescriptorBase CreateVehicleDescriptor(bool p_WithoutAllowing = false)
        {
            // The vehicle descriptor holds a colour list and a vehicle category. Only the category
            // is marked for the live function.
            return new DescriptorVehicle
            {
                ObjectType = ObjectType.VEHICLE,
                Properties =
                {
                    new ColorPropertyList(((p_WithoutAllowing)?(null):(DefaultColor)))
                    {
                        // The colour list uses the same DefaultColor list as the clothing colours
                        // of the human descriptor.
                        Name = PropertyNames.Colors
                    },
                    new VehicleCategoryProperty((p_WithoutAllowing)?(null):(DefaultVehicleCategory), VehicleCategory.UNKNOWN)
                    {
                        Name = PropertyNames.VehicleCategory,
                        UseInLiveFunction = true
                    }
                }
            };
        }

        /// <summary>
        /// Ismeretlen típusú leírókat készítő haláló
        /// </summary>
        /// <param name="p_WithoutAllowing">Paraméter nélküli mezők használatának engedélyezése</param>
        public static DescriptorBase CreateUnknownDescriptor(bool p_WithoutAllowing = false)
        {
            // The unknown descriptor has no properties, so p_WithoutAllowing has no effect here.
            return new DescriptorUnknown
            {
                ObjectType = ObjectType.UNKNOWN
            };
        }
    }
}
