/*
 * Static factory for descriptors: each method returns a new human, vehicle or unknown descriptor,
 * typed as DescriptorBase, with ObjectType already set to the matching value.
 */
using DaltaDor.Meta.Descriptor.HIK;

namespace DaltaDor.Meta.Descriptor.HIK
{
    public class HIKDescriptorCommon
    {
        public static DescriptorBase CreateHumanDescriptor()
        {
            return new DescriptorHuman() { ObjectType = ObjectType.HUMAN };
        }

        public static DescriptorBase CreateVehicleDescriptor()
        {
            return new DescriptorVehicle() { ObjectType = ObjectType.VEHICLE };
        }

        public static DescriptorBase CreateUnknownDescriptor()
        {
            return new DescriptorUnknown() { ObjectType = ObjectType.UNKNOWN };
        }
    }
}
