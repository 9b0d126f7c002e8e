/*
 * Vehicle kinds for a detected object, as a protobuf-net enum. The values run in declared order
 * from 0 (UNKNOWN) to 9 (TWOWHEELED).
 */
using ProtoBuf;
using System.Text.Json.Serialization;

namespace DaltaDor.Meta.Descriptor.ObjectProperty
{
    [ProtoContract(ImplicitFields = ImplicitFields.None)]
    public enum VehicleCategory
    {
        [ProtoEnum] UNKNOWN,
        [ProtoEnum] BICYCLE,
        [ProtoEnum] MOTORCYCLE,
        [ProtoEnum] BUS,
        [ProtoEnum] TRUCK,
        [ProtoEnum] CAR,
        [ProtoEnum] TRAIN,
        [ProtoEnum] BOAT,
        [ProtoEnum] AIRPLANE,
        [ProtoEnum] TWOWHEELED
    }
}
