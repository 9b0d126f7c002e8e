/*
 * Vehicle subclass that adds no data of its own; its constructor only presets ObjectType to
 * VEHICLE.
 */
using ProtoBuf;
using DaltaDor.Meta.Descriptor;
using DaltaDor.Meta.Descriptor.ObjectProperty;

namespace DaltaDor.Meta.Descriptor
{
    [ProtoContract(ImplicitFields = ImplicitFields.None)]
    public class DescriptorVehicle : DescriptorBase
    {
        public DescriptorVehicle()
        {
            ObjectType = ObjectType.VEHICLE;
        }
    }
}
