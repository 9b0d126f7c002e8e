/*
 * Keys for the kinds of property an object descriptor can hold, marked for protobuf-net
 * serialization.
 */
using ProtoBuf;
using System.Text.Json.Serialization;

namespace DaltaDor.Meta.Descriptor.ObjectProperty
{
    [ProtoContract(ImplicitFields = ImplicitFields.None)]
    public enum PropertyNames
    {
        [ProtoEnum] Unknown,
        /// <summary>
        /// The explicit 2 leaves 1 unused. The members that follow continue from 3
        /// (VehicleCategory) to 9 (LowerClothing).
        /// </summary>
        [ProtoEnum] Accesories = 2,
        [ProtoEnum] VehicleCategory,
        [ProtoEnum] Gender,
        [ProtoEnum] Age,
        [ProtoEnum] Length,
        [ProtoEnum] Colors,
        [ProtoEnum] UpperClothing,
        [ProtoEnum] LowerClothing
    }
}
