using System;
using System.Collections.Generic;
using System.Linq;
using DaltaDor.RCData;
using ZenviLorManaged.Meta;
using DaltaDor.Meta;
using DaltaDor.Meta.Descriptor;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Xml.Serialization;
using System.Runtime.InteropServices;


namespace ZenviLorManaged.Calculator
{
    /// Base class for any Detector class. Any geometry and type of event
    /// determination is performed in the classes, extending this type.
    [DaltaDor.RCData.RCDataTypeAttr("SmartSearchArea", typeof(AreaDetector))]
    [DaltaDor.RCData.RCDataTypeAttr("SmartSearchMotion", typeof(MotionDetector))]
    [DaltaDor.RCData.RCDataTypeAttr("SmartSearchLine", typeof(LineDetector))]
    [DaltaDor.RCData.RCDataTypeAttr("SmartSearchDirection", typeof(DirectionDetector))]
    [DaltaDor.RCData.RCDataTypeAttr("SmartSearchMoveless", typeof(MovelessDetector))]
    [DaltaDor.RCData.RCDataTypeAttr("SmartLiveArea", typeof(AreaLiveDetector))]
    [DaltaDor.RCData.RCDataTypeAttr("SmartLiveMotion", typeof(MotionLiveDetector))]
    [DaltaDor.RCData.RCDataTypeAttr("SmartLiveLine", typeof(LineLiveDetector))]
    [DaltaDor.RCData.RCDataTypeAttr("SmartLiveDirection", typeof(DirectionLiveDetector))]
    [DaltaDor.RCData.RCDataTypeAttr("SmartLiveMoveless", typeof(MovelessLiveDetector))]
    public abstract class BaseDetector : RCDataSerializer
    {
        /// <summary>
        /// Common properties for all classes extending this one.
        /// </summary>
        [RCDataNameAttr("CameraID")]
        public Guid CameraID { get { return new Guid(CameraIDByte); } set { CameraIDByte = value.ToByteArray(); } }

        /// <summary>
        /// The Guid properties read and write this array. A null or wrong-length array makes
        /// reading CameraID throw.
        /// </summary>
        public byte[] CameraIDByte { get; set; }

        [RCDataNameAttr("DetectorID")]
        public Guid DetectorID { get { return new Guid(DetectorIDByte); } set { DetectorIDByte = value.ToByteArray(); } }

        public byte[] DetectorIDByte { get; set; }

        [RCDataNameAttr("ViolationTimeSec")]
        public double ViolationTimeSec { get; set; }

        // Should calculation be done using artificial intelligence
        [RCDataNameAttr("AIAnalytics")]
        public AIMode UseAI { get; set; }

        // Filter for analysis verification via AI
        [RCDataNameAttr("Descriptors")]
        public List<DaltaDor.Meta.Descriptor.DescriptorBase> ObjectDescriptors { get; set; }

        /// Locations for detector for thread processing of Meta File. 
        abstract public List<SPoint> GetDetectorLocations();

        /// Returns instance of calculator for particular type of detector
        abstract public Calculator.BaseProcessor GetCalculator();

        abstract public List<SPoint> GetDetectorPolygon();

        public BaseDetector()
        { }

        /// Gets serializable detector object.
        /// Add Class name which identifies specific type of detector. 
        public DaltaDor.RCData.RCData GetDetectorData()
        {
            RCData res = SerializeData();
            RCData resout = new RCData();
            // The class name is copied to the outer level, so a reader can pick the concrete
            // detector type before it reads Data.
            resout.WriteString("Class", res.ReadString("Class", ""));
            resout.WriteRCData("Data", res);
            return resout;
        }
    }

    public class Query : RCDataSerializer
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public int RequiredQuantity { get; set; }

        public Query()
        {
            // The default window is the last hour of local time, taken when the object is built.
            DateFrom = DateTime.Now.AddMinutes(-60);
            DateTo = DateTime.Now;
        }
    }

    public class Request : RCDataSerializer
    {
        public Query Query { get; set; }
        public BaseDetector Detector { get; set; }
        public Request()
        { }

        public Request(Query p_Query, BaseDetector p_Detector)
        {
            this.Query = p_Query;
            Detector = p_Detector;
        }
    }
    // Describes detector processing result. 
    public class DetectorResultElement : RCDataSerializer
    {
        // Object ID 
        public ulong TargetID { get; set; }

        // ULONG target id as string
        public string TargetIDString => TargetID.ToString().Remove(0, 12);

        // Saves timestamp, when this event detection was finished. 
        public DateTime Timestamp { get; set; }

        // Life of MetaElements
        public EventType EventType { get; set; }

        // Indexes in the LifeCycle collection for element, creating an event.
        // We use indexes, because one Life can have more then 1 event.
        public List<int> EventLifeCycleIndx { get; set; }

        /// <summary>
        /// This is an index into LifeCycle, not into EventLifeCycle.
        /// </summary>
        public int EventIndex { get; set; }

        // First meta, making event. 
        public MetaElement EventMeta { get; set; }


        // Custom calculated elements of Event Life Cycle. 
        // Via EventLifeCycleIndx
        public List<MetaElement> EventLifeCycle
        {
            // Indexes that fall past the end of LifeCycle are skipped. A negative index, such as
            // -1 from IndexOf, would throw. This getter throws if LifeCycle is null while indexes
            // are set.
            get
            {
                List<MetaElement> life = new List<MetaElement>();
                if (EventLifeCycleIndx != null)
                {
                    foreach (int i in EventLifeCycleIndx)
                    {
                        if (LifeCycle.Count > i)
                        {
                            life.Add(LifeCycle[i]);
                        }
                    }
                }
                return life;
            }
        }

        // Complete Life, from first detection to the last one. Could be bigger then MetaCache when
        // Global Ids are not preloaded.
        public List<MetaElement> LifeCycle { get; set; }

        /// Info string on generated result.
        public string Description
        {
            get
            {
                return Timestamp.ToString("yyyy.MM.dd HH:mm:ss.fff");
            }
        }

        // Detector saves target classification info, if there was any. 
        public List<DaltaDor.Meta.Descriptor.DescriptorBase> Descriptors { get; set; }

        // Result could have validate descriptors attached, but not passes the response of them. 
        public bool AINotPassed { get; internal set; }
        public bool AIValidated { get; set; }

        public DetectorResultElement()
        {
            Timestamp = DateTime.MinValue;
            AIValidated = false;
        }
        

        /// <summary>
        /// EventMeta must be set, or serialization throws. Descriptors are written as an empty
        /// block when there are none.
        /// </summary>
        public override RCData SerializeData()
        {
            RCData data = new RCData();

            // The unsigned ID is stored through a signed long cast. The reverse cast on read
            // restores the same bits.
            data.WriteLong("TargetID", (long)TargetID);
            data.WriteBoolean("AIValidated", AIValidated);
            data.WriteUTCTime("TimeStamp", Timestamp);
            data.WriteInteger("EventType", (int)EventType);
            data.WriteRCData("EventMeta", EventMeta.SerializeData());


            RCData desc = new RCData();

            if (Descriptors != null)
            {
                foreach (DescriptorBase d in Descriptors)
                {
                    if (d != null)
                    {
                        desc.AddRCObject(d.SerializeData());
                    }
                }
            }

            data.WriteRCData("Descriptors", desc);

            // The life data is written only when a debugger is attached. Otherwise a round trip
            // gives LifeCycle and EventLifeCycleIndx as null and EventIndex as 0.
            if (Debugger.IsAttached) // Write graphical life steps only if debugger is attached. 
            {
                RCData life = new RCData();
                foreach (MetaElement smd in LifeCycle)
                {
                    RCData o = smd.SerializeData();
                    life.AddRCObject(o);
                }

                RCData lifeIndx = new RCData();
                foreach (int indLife in EventLifeCycleIndx)
                {
                    lifeIndx.AddRCObject(indLife);
                }

                data.WriteRCData("Lifecycle", life);
                data.WriteRCData("EventLifeIndx", lifeIndx);
                data.WriteInteger("EventIndx", EventIndex);
            }
            return data;
        }

        /// <summary>
        /// This needs a Descriptors block to be present; a missing block would fail on Items. The
        /// writer always provides it.
        /// </summary>
        public override void DeserializeData(RCData p_Data)
        {
            TargetID = (ulong)p_Data.ReadLong("TargetID", 0);
            AIValidated = p_Data.ReadBoolean("AIValidated", false);
            Timestamp = p_Data.ReadUTCTime("TimeStamp");
            EventType = (EventType)p_Data.ReadInteger("EventType", 0);
            EventMeta = DeSerializeRCData<MetaElement>(p_Data.ReadRCData("EventMeta"));

            Descriptors = new List<DaltaDor.Meta.Descriptor.DescriptorBase>();

            foreach (RCDataItem itm in p_Data.ReadRCData("Descriptors").Items)
            {
                RCData desc = itm.RcItem.asRCData;
                Descriptors.Add(DeSerializeRCData<DaltaDor.Meta.Descriptor.DescriptorBase>(desc));
            }

            // Both writer and reader check the debugger separately. A payload written without a
            // debugger, then read with one attached, looks for Lifecycle blocks that are not
            // there.
            if (Debugger.IsAttached) // if debugger is attached - load all data. There could be a lot of data, so Stream draws only returned Event. 
            {
                LifeCycle = new List<MetaElement>();
                foreach (RCDataItem itm in p_Data.ReadRCData("Lifecycle").Items)
                {
                    RCData d = itm.RcItem.asRCData;
                    MetaElement s = new MetaElement();
                    s.DeserializeData(d);
                    LifeCycle.Add(s);
                }

                EventLifeCycleIndx = new List<int>();
                foreach (RCDataItem itm in p_Data.ReadRCData("EventLifeIndx").Items)
                {
                    int i = itm.RcItem.asInteger;
                    EventLifeCycleIndx.Add(i);
                }

                EventIndex = p_Data.ReadInteger("EventIndx", 0);

            }
        }


        /// Info on the result.
        public string GetInfo()
        {
            string s = "";
            s += IDInfo() + Environment.NewLine;
            s += LifeInfo() + Environment.NewLine;
            s += GetDescriptorInfo();
            return s;
        }

        public string IDInfo()
        {
            return
                $"TargetID :    {TargetIDString}\n" +
                $"Event :       {EventType.ToString()}\n" +
                $"Time :   {this.Timestamp.ToString("HH:mm:ss.ff")}";
        }

        public string LifeInfo()
        {
            string res = "";
            if (EventLifeCycle != null && EventLifeCycle.Count > 0)
            {
                // The two spans differ. Lifetime covers the whole LifeCycle, while Event Life
                // covers only the event elements.
                res +=
                $"Type :        {EventLifeCycle.First().MetaType} \n" +
                $"Lifetime :    {MetaGeometry.CalculateAbsTimeSec(LifeCycle.First().CenterTimeStamp, LifeCycle.Last().CenterTimeStamp).ToString()} sec\n" +
                $"Event Life :  {MetaGeometry.CalculateAbsTimeSec(EventLifeCycle.First().CenterTimeStamp, EventLifeCycle.Last().CenterTimeStamp)} sec";
            }
            return res;
        }

        public string GetDescriptorInfo()
        {
            string res = "";
            if (Descriptors != null)
            {
                foreach (DescriptorBase d in Descriptors)
                {
                    if (d != null)
                    {
                        res += d.GetInfo() + Environment.NewLine + "----------------------------" + Environment.NewLine;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// This is a deep copy made by a serialize round trip, so it follows the debugger rule
        /// above. Without a debugger, the copy has no LifeCycle.
        /// </summary>
        public DetectorResultElement GetCopy()
        {
            DetectorResultElement resEl = new DetectorResultElement();
            resEl.DeserializeData(this.SerializeData());
            return resEl;
        }
    }

    /// The entity is returned by the processor on the call for FindMovementEvents
    /// - getting its related detectors, related the camera.
    public class QueryResult : RCDataSerializer
    {
        /// Camera id reference
        public Guid CameraID { get; set; }

        /// Detector that generated this result
        public Guid DetectorID { get; set; }

        /// A list of results for the call of FindMovenentEvents method.
        public List<DetectorResultElement> ResultList { get; set; }

        public override void DeserializeData(RCData p_SetData)
        {
            // The element order must match what SerializeData writes, under the same keys.
            ResultList = GetList<DetectorResultElement>(p_SetData.ReadRCData("Events"));
            DetectorID = p_SetData.ReadGUID("DetectorID");
            CameraID = p_SetData.ReadGUID("CameraID");
        }

        public override RCData SerializeData()
        {
            RCData format_Data = new RCData();

            format_Data.WriteRCData("Events", SerializeDataList(this.ResultList));
            format_Data.WriteGUID("DetectorID", this.DetectorID);
            format_Data.WriteGUID("CameraID", this.CameraID);

            return format_Data;
        }
    }
}
