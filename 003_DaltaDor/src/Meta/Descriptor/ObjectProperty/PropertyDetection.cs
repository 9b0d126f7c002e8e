/*
 * One allowed option of a property: the enum member as an int, a detection count, and the enum
 * type that Info uses to render the member's name.
 */
namespace DaltaDor.Meta.Descriptor.ObjectProperty
{
    using ProtoBuf;
    using DaltaDor.RCData;
    using System;

    [ProtoContract]
    public class PropertyDetection : RCDataSerializer
    {
        [ProtoMember(1)]
        [RCDataNameAttr("Type")]
        public int PropertyEnum { get; set; }

        public T GetEnum<T>() where T:Enum
        {
            return (T)(object)this.PropertyEnum;
        }

        /// <summary>
        /// Has no ProtoMember, so protobuf-net does not serialize it.
        /// </summary>
        [RCDataNameAttr("DetectionCount")]
        public int DetectionCount { get; set; }

        public Type EnumType { get; set; }

        /// <summary>
        /// Until SetPropertyType assigns an enum type, EnumType stays int and Info reads UNKNOWN
        /// followed by the count.
        /// </summary>
        public string Info => $"{(this.EnumType.IsEnum ? Enum.ToObject(EnumType, this.PropertyEnum).ToString() : "UNKNOWN")} - ({this.DetectionCount})";
        public PropertyDetection()
        {
            this.DetectionCount = 0;
            this.EnumType = typeof(int);
        }

        public PropertyDetection(object p_Value) : this()
        {
            if (p_Value is Enum)
            {
                // Unboxing to int succeeds only for int-backed enums; anything that is not an enum
                // gives 0.
                this.PropertyEnum = (int)p_Value;
            }
            else
            {
                this.PropertyEnum = 0;
            }
        }
    }
}
