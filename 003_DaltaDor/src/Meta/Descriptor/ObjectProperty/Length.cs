/*
 * Length classes as a protobuf-net enum: UNKNOWN is 0, SHORT is 1 and LONG is set to 3.
 */
using ProtoBuf;
using System.Text.Json.Serialization;

namespace DaltaDor.Meta.Descriptor.ObjectProperty
{
    [ProtoContract(ImplicitFields = ImplicitFields.None)]
    public enum Length
    {
        [ProtoEnum] UNKNOWN,
        [ProtoEnum] SHORT,
        /// <summary>
        /// The explicit 3 means no member has the value 2.
        /// </summary>
        [ProtoEnum] LONG = 3
    }
}
