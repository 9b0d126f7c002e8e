/*
 * Colors a detected object can be tagged with, as a protobuf-net enum. The values run in declared
 * order from 0 (UNKNOWN) to 9 (PURPLE).
 */
using ProtoBuf;
using System.Text.Json.Serialization;

namespace DaltaDor.Meta.Descriptor.ObjectProperty
{
    [ProtoContract(ImplicitFields = ImplicitFields.None)]
    public enum ObjectColor
    {
        [ProtoEnum] UNKNOWN,
        [ProtoEnum] BLACK,
        [ProtoEnum] GRAY,
        [ProtoEnum] WHITE,
        [ProtoEnum] RED,
        [ProtoEnum] ORANGE,
        [ProtoEnum] YELLOW,
        [ProtoEnum] GREEN,
        [ProtoEnum] BLUE,
        [ProtoEnum] PURPLE
    }
}
