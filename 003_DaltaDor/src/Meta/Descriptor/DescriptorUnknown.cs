using ProtoBuf;
using DaltaDor.Meta.Descriptor.ObjectProperty;
using DaltaDor.RCData;

namespace DaltaDor.Meta.Descriptor
{
    [ProtoContract(ImplicitFields = ImplicitFields.None)]
    public class DescriptorUnknown : DescriptorBase
    {
        /// <summary>
        /// UnknownType has no ProtoMember, so it is lost in protobuf form and travels only in the
        /// RCData record, which SerializeData and DeserializeData below extend with it.
        /// </summary>
        [RCDataNameAttr("UnknownType")]
        public string UnknownType { get; set; }

        public DescriptorUnknown()
        {
            Likehood = 0;
            ObjectType = ObjectType.UNKNOWN;
            UnknownType = "UNKNOWN";
        }

        public DescriptorUnknown(string p_UnknownType):this()
        {
            UnknownType = p_UnknownType;
        }

        public override DaltaDor.RCData.RCData SerializeData()
        {
            DaltaDor.RCData.RCData rcData = base.SerializeData();
            rcData.WriteString("UnknownType", UnknownType);
            return rcData;
        }

        public override void DeserializeData(DaltaDor.RCData.RCData p_Data)
        {
            base.DeserializeData(p_Data);
            UnknownType = p_Data.ReadString("UnknownType", UnknownType);
        }

        /// <summary>
        /// Overrides the base text, so properties and Likehood are not shown.
        /// </summary>
        public override string GetInfo()
        {
            return $"Unknown type detected : {UnknownType}";
        }
    }
}
