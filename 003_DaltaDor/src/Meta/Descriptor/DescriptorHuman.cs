/*
 * Human subclass that adds no data of its own; it only presets ObjectType to HUMAN.
 */
using ProtoBuf;
using DaltaDor.Meta.Descriptor.ObjectProperty;

namespace DaltaDor.Meta.Descriptor
{
    [ProtoContract(ImplicitFields = ImplicitFields.None)]
    public class DescriptorHuman : DescriptorBase
    {
        public DescriptorHuman()
        {
            ObjectType = ObjectType.HUMAN;
        }
    }
    
}
