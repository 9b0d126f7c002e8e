/*
 * Age bands for a detected object, as a protobuf-net enum. The values run in declared order from 0
 * (UNKNOWN) to 4 (SENIOR).
 */
using ProtoBuf;
using System.Text.Json.Serialization;

namespace DaltaDor.Meta.Descriptor.ObjectProperty
{
    [ProtoContract(ImplicitFields = ImplicitFields.None)]
    public enum Age
    {
        [ProtoEnum] UNKNOWN,
        [ProtoEnum] YOUNG,
        [ProtoEnum] ADULT,
        [ProtoEnum] MIDDLE,
        [ProtoEnum] SENIOR
    }
}
