/*
 * Gender of a detected object, as a protobuf-net enum: 0 UNKNOWN, 1 MALE, 2 FEMALE.
 */
using ProtoBuf;
using System.Text.Json.Serialization;

namespace DaltaDor.Meta.Descriptor.ObjectProperty
{
    [ProtoContract(ImplicitFields = ImplicitFields.None)]
    public enum Gender
    {
        [ProtoEnum] UNKNOWN,
        [ProtoEnum] MALE,
        [ProtoEnum] FEMALE
    }
}
