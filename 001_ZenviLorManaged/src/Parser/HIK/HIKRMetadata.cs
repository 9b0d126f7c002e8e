/*
 * Maps a camera's target-detection XML document onto serializable classes and turns it into parser
 * results. HIKMetaParser.ParseXML hands the text to MetaParser.ParseXML<Metadata> and keeps the
 * document only when type is activityTarget and subType is behaviorAnalysis. It then walks
 * TargetDetection.TargetList. Each target with at least four Region corners becomes a MetaElement
 * whose Region is the corners' bounding box scaled by Scale, plus one descriptor chosen from
 * targetType. Targets with fewer corners are logged and dropped. The recognition and targetType
 * properties share one backing field, so either element in the XML can set the class used later.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;
using System.Drawing.Imaging;
using ZenviLorManaged.Meta;
using ZenviLorManaged.Parser.Hanwha;
using System.Xml.Linq;
using DaltaDor.LogWriter;
using DaltaDor.Meta.Descriptor;

namespace ZenviLorManaged.Parser.HIK
{
    /// <summary>
    /// Root element of the document. ParseXML reads only type, subType and TargetDetection from it.
    /// The time value stays raw text, and version comes from an attribute on the root rather than
    /// from a child element.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.isapi.org/ver20/XMLSchema")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://www.isapi.org/ver20/XMLSchema", IsNullable = false)]
    public class Metadata
    {

        private string typeField;

        private string subTypeField;

        private string timeField;

        private MetadataDevInfo devInfoField;

        private MetadataTargetDetection targetDetectionField;

        private decimal versionField;

        public string type
        {
            get
            {
                return this.typeField;
            }
            set
            {
                this.typeField = value;
            }
        }

        public string subType
        {
            get
            {
                return this.subTypeField;
            }
            set
            {
                this.subTypeField = value;
            }
        }

        public string time
        {
            get
            {
                return this.timeField;
            }
            set
            {
                this.timeField = value;
            }
        }

        public MetadataDevInfo DevInfo
        {
            get
            {
                return this.devInfoField;
            }
            set
            {
                this.devInfoField = value;
            }
        }

        public MetadataTargetDetection TargetDetection
        {
            get
            {
                return this.targetDetectionField;
            }
            set
            {
                this.targetDetectionField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public decimal version
        {
            get
            {
                return this.versionField;
            }
            set
            {
                this.versionField = value;
            }
        }
    }

    /// <summary>
    /// Details of the source device, carried in DevInfo. The portNo and channel elements must hold
    /// integer text or deserialization fails.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.isapi.org/ver20/XMLSchema")]
    public class MetadataDevInfo
    {

        private string ipAddressField;

        private int portNoField;

        private string macAddressField;

        private int channelField;

        public string ipAddress
        {
            get
            {
                return this.ipAddressField;
            }
            set
            {
                this.ipAddressField = value;
            }
        }

        public int portNo
        {
            get
            {
                return this.portNoField;
            }
            set
            {
                this.portNoField = value;
            }
        }

        public string macAddress
        {
            get
            {
                return this.macAddressField;
            }
            set
            {
                this.macAddressField = value;
            }
        }

        public int channel
        {
            get
            {
                return this.channelField;
            }
            set
            {
                this.channelField = value;
            }
        }
    }

    #region target detecton

    /// <summary>
    /// Holder for the detected targets. ParseXML reads TargetList from it for every document that
    /// passes its type filter.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.isapi.org/ver20/XMLSchema")]
    public class MetadataTargetDetection
    {
        /// <summary>
        /// Targets sit inside a TargetList wrapper, and each entry is a Target element.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("Target", IsNullable = false)]
        public MetadataTargetDetectionTarget[] TargetList { get; set; }
    }

    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.isapi.org/ver20/XMLSchema")]
    public class MetadataTargetDetectionTargetRegionList
    {
        /// <summary>
        /// Repeated Region elements, one polygon corner each, without a wrapper element.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Region")]
        public MetadataTargetDetectionTargetRegionListRegion[] Region { get; set; }
    }

    /// <summary>
    /// One polygon corner in integer source coordinates. ParseXML multiplies each value by Scale,
    /// so a coordinate of 1000 maps onto MetaGeometry.MetaSizeX.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.isapi.org/ver20/XMLSchema")]
    public class MetadataTargetDetectionTargetRegionListRegion
    {
        public int x { get; set; }

        public int y { get; set; }
    }

    /// <summary>
    /// One detected object. Its targetID becomes the MetaID of the result element and the ParentID
    /// of its descriptor. The targetType and recognition properties are two views of one stored
    /// number.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.isapi.org/ver20/XMLSchema")]
    public class MetadataTargetDetectionTarget
    {

        private int targetIDField;

        private int targetTypeField;

        public int targetID
        {
            get
            {
                return this.targetIDField;
            }
            set
            {
                this.targetIDField = value;
            }
        }

        public int targetType
        {
            get
            {
                return this.targetTypeField;
            }
            set
            {
                this.targetTypeField = value;
            }
        }

        /// <summary>
        /// Maps text to targetType: any value other than human, vehicle or nonMotor becomes unknown,
        /// and the getter returns the enum name of the stored number.
        /// </summary>
        public string recognition {
            // A stored number that matches no HIKTypes member is still cast, and ToString then
            // returns its digits instead of a name.
            get
            {
                return ((HIKTypes)this.targetTypeField).ToString();
            }
            set
            {
                // Matching is exact and case-sensitive, so text such as Human or NonMotor falls
                // through to the default and stores unknown.
                switch (value)
                {
                    case "human":
                        this.targetTypeField = (int)HIKTypes.human; // Human Object
                        break;
                    case "vehicle":
                        this.targetTypeField = (int)HIKTypes.vehicle; // Vehicle Object
                        break;
                    case "nonMotor":
                        this.targetTypeField = (int)HIKTypes.nonMotor; // Bicycle or other non-motor vehicle
                        break;
                    case "unknown":
                        this.targetTypeField = (int)HIKTypes.unknown; // unknow object or something else
                        break;
                    default:
                        this.targetTypeField = (int)HIKTypes.unknown;
                        break;
                }
            }
        }

        /// <summary>
        /// ParseXML needs Region to hold at least four corners. With fewer, the target is logged
        /// and skipped.
        /// </summary>
        private MetadataTargetDetectionTargetRegionList regionListField;

        public MetadataTargetDetectionTargetRegionList RegionList
        {
            get
            {
                return this.regionListField;
            }
            set
            {
                this.regionListField = value;
            }
        }
    }
    #endregion


    public class HIKMetaParser
    {
        /// <summary>
        /// Maps a source coordinate of 1000 onto MetaGeometry.MetaSizeX. The float cast comes
        /// before the division so the factor keeps its fraction. For example, a source x of 500
        /// lands at half of MetaSizeX.
        /// </summary>
        private static readonly float Scale = ((float)MetaGeometry.MetaSizeX) / 1000;

        #region targetdetection
        #region Serializer

        /// <summary>
        /// Returns a result whose ParserResult and Descriptors lists are filled in step, with one
        /// entry each per kept target. When the filter fails or no target survives, both lists are
        /// empty and Timestamp keeps its default value.
        /// </summary>
        public static MetaParserResult ParseXML(string p_XML)
        {
            var result = new List<MetaElement>();
            // The result variable is the same list object as ParserResult, so adding to result
            // below fills the returned value.
            MetaParserResult returner = new MetaParserResult() { ParserResult = result };

            // Malformed XML, or a root element that does not match Metadata, surfaces as an
            // exception from the serializer. Nothing in this method catches it.
            Metadata obj_HIK = MetaParser.ParseXML<Metadata>(p_XML);
            // Only behaviorAnalysis events of type activityTarget are converted. Any other type or
            // subType yields an empty result.
            if (obj_HIK != null && obj_HIK.type != null && obj_HIK.type == "activityTarget" && obj_HIK.type != null && obj_HIK.subType == "behaviorAnalysis") // Check if metadata from analytics event is not live metadata
            {
                foreach (var obj in obj_HIK.TargetDetection.TargetList)
                {
                    MetaElement mObj = new MetaElement();
                    mObj.MetaID = obj.targetID.ToString();
                    mObj.CenterTimeStamp = DateTime.Now; // HIk Metadata does not contain timestamps

                    // check if we have a polygon or two points (rect) for the region of the object to analyze
                    if (obj.RegionList.Region.Length >= 4)
                    {
                        // The rectangle is the axis-aligned box around all corners. For example,
                        // corners (100,200), (300,200), (300,400) and (100,400) give X=100, Y=200,
                        // Width=200 and Height=200 before scaling. Each value is then multiplied
                        // by Scale and truncated toward zero by the int cast.
                        RectangleF RectFromPoints = CreateRectangleFromPoints(obj.RegionList.Region.Select(p => new Point(p.x, p.y)).ToList());
                        mObj.Region = new Rectangle((int)(RectFromPoints.X * Scale), (int)(RectFromPoints.Y * Scale), (int)(RectFromPoints.Width * Scale), (int)(RectFromPoints.Height * Scale));
                    }
                    else
                    {
                        Logger.WriteLog(LogLevel.WARN, $"Too few polygon points exist for the given Metadata : {obj.RegionList.Region.Length} pcs - {mObj.MetaID}");
                        // Skipping here means the target gets neither a MetaElement nor a
                        // descriptor, so the two lists stay aligned.
                        continue;
                    }

                    // These defaults stand when targetType matches none of the cases below: an
                    // UNKNOWN element paired with a DescriptorUnknown of likelihood 0.
                    mObj.MetaType = ObjectType.UNKNOWN;
                    DescriptorBase metaobj = new DescriptorUnknown();
                    metaobj.ParentID = obj.targetID.ToString();
                    metaobj.Likehood = 0;
                    metaobj.Tag = mObj.MetaType.ToString();
                    switch (obj.targetType)
                    {
                        case (int)HIKTypes.human:
                            mObj.MetaType = ObjectType.HUMAN;
                            metaobj = new DescriptorHuman();
                            metaobj.ParentID = obj.targetID.ToString();
                            metaobj.Likehood = 100;
                            metaobj.Tag = mObj.MetaType.ToString();
                            break;
                        case (int)HIKTypes.vehicle:
                        // Targets of type nonMotor are reported as VEHICLE. Only human gets a type
                        // of its own.
                        case (int)HIKTypes.nonMotor:
                            mObj.MetaType = ObjectType.VEHICLE;
                            metaobj = new DescriptorVehicle();
                            metaobj.ParentID = obj.targetID.ToString();
                            metaobj.Likehood = 100;
                            metaobj.Tag = mObj.MetaType.ToString();
                            break;
                    }
                    // Descriptors are added in the same order as elements, so index i of
                    // Descriptors belongs to index i of ParserResult. Each descriptor's ParentID
                    // repeats the element's MetaID.
                    returner.Descriptors.Add(metaobj);
                    // The element's likelihood is 100 for every kept target, even when its
                    // descriptor is the unknown one at 0.
                    mObj.Likehood = 100;
                    result.Add(mObj);
                }
            }
            if (returner.ParserResult != null && returner.ParserResult.Count > 0)
            {
                // Timestamp is the CenterTimeStamp of the first kept target, which is the local
                // clock time at which that target was converted.
                returner.Timestamp = returner.ParserResult.FirstOrDefault().CenterTimeStamp;
            }
            return returner;
        }

        /// <summary>
        /// Create new rectangle around the corner points
        /// </summary>
        /// <param name="p_Corners">List of four or more points</param>
        public static RectangleF CreateRectangleFromPoints(List<Point> p_Corners)
        {
            // Fewer than four corners gives RectangleF.Empty. ParseXML checks the count itself
            // before calling, so it never reaches this branch.
            if (p_Corners.Count < 4)
            {
                // Error: At least 4 points are required
                return RectangleF.Empty;
            }

            // Für x: Minimum (x1) und Maximum (x2)
            var x1 = p_Corners.Min(p => p.X);
            var x2 = p_Corners.Max(p => p.X);

            // Für y: Minimum (y1) und Maximum (y2)
            var y1 = p_Corners.Min(p => p.Y);
            var y2 = p_Corners.Max(p => p.Y);

            // Width and height are maximum minus minimum. A polygon that is not a rectangle
            // therefore still yields its bounding box, and duplicate corners change nothing.
            return new RectangleF(x1, y1, x2 - x1, y2 - y1);
        }
        #endregion
        #endregion
    }
}
