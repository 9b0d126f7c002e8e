/*
 * Describes one detected object by its ObjectType, a Likehood percentage and a list of
 * BaseProperty values. It is kept in two formats: protobuf, through the ProtoMember and
 * ProtoInclude attributes, and RCData, through SerializeData and DeserializeData, where a nested
 * record carries the properties. DescriptorsMatching takes, from a detector's descriptor list, the
 * first entry of this exact runtime type. It passes each of that entry's properties to
 * PropertyMatching, which compares it with the same-named property of this descriptor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using DaltaDor.RCData;
using DaltaDor.LogWriter;
using System.Drawing;
using DaltaDor.Meta.Descriptor;
using DaltaDor.Meta.Descriptor.ObjectProperty;

namespace DaltaDor.Meta.Descriptor
{
    /// <summary>
    /// Tags 100, 200 and 300 pick the subclass inside a protobuf stream, and the RCDataTypeAttr IDs
    /// name it in RCData records. Data already written under a tag or ID no longer comes back as
    /// the same subclass once that tag or ID changes.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.None)]
    [ProtoInclude(100, typeof(DescriptorVehicle))]
    [ProtoInclude(200, typeof(DescriptorHuman))]
    [ProtoInclude(300, typeof(DescriptorUnknown))]
    [RCDataTypeAttr("UnknownDescriptor", typeof(DescriptorUnknown))]
    [RCDataTypeAttr("VehicleDescriptor", typeof(DescriptorVehicle))]
    [RCDataTypeAttr("HumanDescriptor", typeof(DescriptorHuman))]
    public class DescriptorBase : RCDataSerializer
    {
        [ProtoMember(1)]
        [RCDataNameAttr("Likehood")]
        public int Likehood { get; set; }


        [ProtoMember(2)]
        [RCDataNameAttr("ObjectType")]
        public ObjectType ObjectType { get; set; }


        [ProtoMember(3)]
        [RCDataNameAttr("Properties")]
        public List<DaltaDor.Meta.Descriptor.ObjectProperty.BaseProperty> Properties { get; set; }

        /// <summary>
        /// ParentID, Tag and ObjectBound have no ProtoMember or RCDataNameAttr, and SerializeData
        /// does not write them, so neither format keeps them.
        /// </summary>
        public String ParentID { get; set; }

        public String Tag { get; set; }

        public Rectangle ObjectBound { get; set; }

        public DescriptorBase()
        {
            // DeserializeData appends to this list and does not clear it, so reading into a used
            // instance keeps its earlier properties.
            Properties = new List<BaseProperty>();
        }

        public virtual string GetInfo()
        {
            // Each property adds its ToString on its own line; a VEHICLE at 80 with two properties
            // gives "VEHICLE(80%) ", a newline, then the two property lines.
            var property = string.Join(Environment.NewLine, Properties);
            return $"{ObjectType}({Likehood}%) " + Environment.NewLine + property;
        }

        #region Serialization functions

        /// <summary>
        /// The record holds the class name, ObjectType as its integer, Likehood, and a nested
        /// "Properties" record; DescriptorUnknown extends this record with its own field.
        /// </summary>
        public override DaltaDor.RCData.RCData SerializeData()
        {
            DaltaDor.RCData.RCData rcData = new DaltaDor.RCData.RCData();
            SetClassName(rcData);

            rcData.WriteInteger("ObjectType", (int)ObjectType);
            
            rcData.WriteInteger("Likehood", Likehood);
            DaltaDor.RCData.RCData rcPropertyList = CreateRCData(Properties);
            rcData.WriteRCData("Properties", rcPropertyList);
            return rcData;
        }

        /// <summary>
        /// Children are added in list order, each built by that property's own SerializeData; an
        /// empty list yields an empty record and a null list throws.
        /// </summary>
        private DaltaDor.RCData.RCData CreateRCData(List<DaltaDor.Meta.Descriptor.ObjectProperty.BaseProperty> p_Property)
        {
            DaltaDor.RCData.RCData propertyRcData = new DaltaDor.RCData.RCData();
            foreach (DaltaDor.Meta.Descriptor.ObjectProperty.BaseProperty itProp in p_Property)
            {
                propertyRcData.AddRCData(itProp.SerializeData());
            }

            return propertyRcData;
        }

        public override void DeserializeData(DaltaDor.RCData.RCData p_Data)
        {
            // Missing ObjectType or Likehood entries read as 0; each child of "Properties" is
            // rebuilt as a BaseProperty by DeSerializeRCData and appended.
            ObjectType = (ObjectType)p_Data.ReadInteger("ObjectType",0);
            Likehood = p_Data.ReadInteger("Likehood", 0);
            foreach (RCDataItem item in p_Data.ReadRCData("Properties").Items)
            {
                DaltaDor.Meta.Descriptor.ObjectProperty.BaseProperty baseProp = DeSerializeRCData<DaltaDor.Meta.Descriptor.ObjectProperty.BaseProperty>(item.RcItem.asRCData);
                Properties.Add(baseProp);
            }
        }

        #endregion

        /// <summary>
        /// Returns true when the detector property has no allowed values. Otherwise it uses the
        /// first property here with the same Name, and the result is false if there is none. When
        /// this descriptor has no properties, the detector's children must each allow anything: a
        /// null or empty allowed list, or one that holds NOT_APPLICABLE. If the detector property
        /// has no children, that check falls on the property itself.
        /// </summary>
        public bool PropertyMatching(BaseProperty p_DetectorProperty)
        {
            bool rValue = false;

            if (p_DetectorProperty.HasAllowedProp() == false)
                rValue = true;
            else
            {
                if (this.Properties != null && this.Properties.Count > 0)
                {
                    // Check if any property in the detection are not allowed by the user define
                    foreach (var metaProp in this.Properties)
                    {
                        if (metaProp.Name == p_DetectorProperty.Name)
                        {
                            if (metaProp.Properties != null && metaProp.Properties.Count > 0)
                            {
                                foreach (var metaChild in metaProp.Properties)
                                {
                                    // Each child of the matched property must match the detector
                                    // child of the same name; a child the detector lacks counts as
                                    // a match, and the first mismatch ends the loop with false.
                                    var detectorChild = p_DetectorProperty.Properties.Where(p=>p.Name == metaChild.Name).FirstOrDefault();
                                    if (detectorChild != null)
                                    {
                                        rValue = metaChild.IsMatching(detectorChild.AllowedProperties);
                                        if (rValue == false)
                                            break;
                                    }
                                    else
                                    {
                                        rValue = true;
                                    }
                                }
                            }
                            else
                            {
                                rValue = metaProp.IsMatching(p_DetectorProperty.AllowedProperties);
                            }
                            // Only the first property with the detector's name is compared; later
                            // ones with that name are never looked at.
                            break;
                        }
                    }
                }
                else if (p_DetectorProperty.Properties != null && p_DetectorProperty.Properties.Count > 0)
                {
                    foreach (BaseProperty item in p_DetectorProperty.Properties)
                    {
                        rValue = item.AllowedProperties == null || item.AllowedProperties.Count == 0 || item.AllowedProperties.Exists(p => p.PropertyEnum == Property.NOT_APPLICABLE);

                        // If one itreation is false - Stop the for
                        if (rValue == false)
                            break;
                    }
                }
                else
                {
                    rValue = p_DetectorProperty.AllowedProperties == null || p_DetectorProperty.AllowedProperties.Count == 0 || p_DetectorProperty.AllowedProperties.Exists(p => p.PropertyEnum == Property.NOT_APPLICABLE);
                }
            }
            return rValue;
        }

        /// <summary>
        /// Returns true for a null or empty list. Null entries are logged with p_DetectorID and
        /// skipped, and so are entries of a different runtime type, so a DescriptorVehicle never
        /// compares with a plain DescriptorBase. The first same-type entry decides the result: true
        /// if it has no properties, otherwise true only if every non-null property passes
        /// PropertyMatching. With no same-type entry, the result is false.
        /// </summary>
        public bool DescriptorsMatching(List<DescriptorBase> p_DetectorDescriptors, Guid p_DetectorID)
        {
            bool rValue = false;
            if (p_DetectorDescriptors == null || p_DetectorDescriptors.Count == 0)
            {
                rValue = true;
            }
            else
            {
                foreach (var detectorDescriptor in p_DetectorDescriptors)
                {
                    if (detectorDescriptor != null)
                    {
                        // If Descriptor isn't the same type - ignore it
                        if (detectorDescriptor.GetType() != this.GetType())
                            continue;
                        if (detectorDescriptor.Properties != null && detectorDescriptor.Properties.Count > 0)
                        {
                            // Check if any property in the detection are not allowed by the user define
                            foreach (var detectorProp in detectorDescriptor.Properties)
                            {
                                if (detectorProp != null)
                                    rValue = PropertyMatching(detectorProp);
                                else
                                    rValue = true;

                                if (rValue == false)
                                    break;
                            }

                            // Once one same-type descriptor has been checked, any later ones are
                            // ignored.
                            break;
                        }
                        else
                        {
                            rValue = true;
                            break;
                        }
                    }
                    else
                    {
                        Logger.WriteLog(LogLevel.WARN, $"DescriptorsMatching - Detector descriptor is null , count : {p_DetectorDescriptors.Count} {p_DetectorID}");
                    }
                }
            }
            return rValue;
        }

    }
}
