/*
 * Top-level class of a detected object for protobuf-net: 0 UNKNOWN, 1 HUMAN, 2 VEHICLE.
 */
using ProtoBuf;

namespace DaltaDor.Meta.Descriptor
{
    [ProtoContract(ImplicitFields = ImplicitFields.None)]
    public enum ObjectType
    {
        [ProtoEnum] UNKNOWN,
        [ProtoEnum] HUMAN,
        [ProtoEnum] VEHICLE
    }
}
