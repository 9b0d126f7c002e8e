/*
 * Carries one parse run's elements and descriptors and converts them to and from RCData.
 * SerializeData writes the class name, the fixed detector ID and a nested Data record holding
 * TimeStamp and Figures. DeserializeData reads only that nested record back, so CameraID and
 * Descriptors do not survive a round trip.
 */
using DaltaDor.RCData;
using System;
using System.Collections.Generic;
using ZenviLorManaged.Meta;
using DaltaDor.Meta.Descriptor;

namespace ZenviLorManaged.Parser
{
    public class MetaParserResult : RCDataSerializer
    {
        public Guid CameraID { get; set; }
        public DateTime Timestamp { get; set; }
        public List<MetaElement> ParserResult { get; set; }
        public List<DescriptorBase> Descriptors { get; set; }

        public MetaParserResult()
        {
            Descriptors = new List<DescriptorBase>();
        }

        public override void DeserializeData(RCData p_SetData)
        {
            RCData setdata = p_SetData.ReadRCData("Data");

            Timestamp = setdata.ReadUTCTime("TimeStamp");
            ParserResult = RCDataSerializer.GetList<MetaElement>(setdata.ReadRCData("Figures"));
        }

        public override RCData SerializeData()
        {
            RCData data = new RCData();
            data.WriteString(DaltaDor.RCData.RCDataSerializer.ClassName, "ZenviLorData");
            data.WriteGUIDBytes("DetectorID", ParserDetectorID);

            RCData setData = new RCData();
            setData.WriteUTCTime("TimeStamp", Timestamp);
            setData.WriteRCData("Figures", RCDataSerializer.SerializeDataList(ParserResult));
            data.WriteRCData("Data", setData);

            return data;
        }

        /// <summary>
        /// Being static, the GUID is parsed only once. SerializeData writes its 16 bytes as
        /// DetectorID in every record.
        /// </summary>
        public static readonly byte[] ParserDetectorID = System.Guid.Parse("72224BC3-CBB1-4E53-802D-264420B2CE92").ToByteArray();
    }

}
