/*
 * Accessory kinds a detected object can carry, marked for protobuf-net. With no explicit values
 * the members run from 0 (UNKNOWN) to 12 (MASK), so their order fixes the serialized numbers.
 */
using ProtoBuf;
using System.Text.Json.Serialization;

namespace DaltaDor.Meta.Descriptor.ObjectProperty
{
    [ProtoContract(ImplicitFields = ImplicitFields.None)]
    public enum AccessoryType
    {
        [ProtoEnum] UNKNOWN,
        [ProtoEnum] HAT,
        [ProtoEnum] BAG,
        [ProtoEnum] UMBRELLA,
        [ProtoEnum] EYEGLASSES,
        [ProtoEnum] TIE,
        [ProtoEnum] BASEBALLBAT,
        [ProtoEnum] SKATEBOARD,
        [ProtoEnum] BOTTLE,
        [ProtoEnum] KNIFE,
        [ProtoEnum] CELLPHONE,
        [ProtoEnum] BOOK,
        [ProtoEnum] MASK
    }
}
