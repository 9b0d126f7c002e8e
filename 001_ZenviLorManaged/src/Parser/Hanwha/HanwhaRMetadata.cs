/*
 * Serializable classes mirror an ONVIF metadata stream document in the ONVIF schema namespace,
 * from the MetadataStream root down to each detected object. The chain runs from MetadataStream to
 * VideoAnalytics to a single Frame. The Frame carries a UtcTime attribute, an optional
 * Transformation and repeated Object elements. Each object has an integer ObjectId and an optional
 * Parent link. It also has an Appearance holding its Shape (bounding box and center of gravity), a
 * class guess with likelihood, colors, and vehicle, face and body details. Coordinates and
 * likelihoods are decimals, so the camera's text is kept without binary rounding. The only method
 * in these types is IsZero.
 */
using ZenviLorManaged.Meta;
using System;
using System.Drawing;
using System.Xml.Serialization;

namespace ZenviLorManaged.Parser.Hanwha
{
    /// <summary>
    /// One analytics frame, with the capture time, an optional coordinate transformation and the
    /// objects seen in it.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.onvif.org/ver10/schema")]
    public class MetadataStreamVideoAnalyticsFrame
    {

        /// <summary>
        /// Optional Translate and Scale pair. Nothing in these classes applies it to the
        /// coordinates.
        /// </summary>
        private MetadataStreamVideoAnalyticsFrameTransformation transformationField;

        private MetadataStreamVideoAnalyticsFrameObject[] objectField;

        private System.DateTime utcTimeField;

        public MetadataStreamVideoAnalyticsFrameTransformation Transformation
        {
            get
            {
                return this.transformationField;
            }
            set
            {
                this.transformationField = value;
            }
        }

        /// <summary>
        /// Because Object uses XmlElement, objects appear as repeated Object children of Frame with
        /// no wrapper element around them.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Object")]
        public MetadataStreamVideoAnalyticsFrameObject[] Object
        {
            get
            {
                return this.objectField;
            }
            set
            {
                this.objectField = value;
            }
        }

        /// <summary>
        /// Read from the UtcTime attribute as xs:dateTime text. A frame without the attribute
        /// leaves DateTime.MinValue.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public System.DateTime UtcTime
        {
            get
            {
                return this.utcTimeField;
            }
            set
            {
                this.utcTimeField = value;
            }
        }
    }

    /// <summary>
    /// A 2D point read from the x and y attributes. It is used for the center of gravity and for
    /// the Translate and Scale values of a transformation.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.onvif.org/ver10/schema")]
    public class MetadataStreamVideoAnalyticsPoint
    {

        private decimal xField;

        private decimal yField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public decimal x
        {
            get
            {
                return this.xField;
            }
            set
            {
                this.xField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public decimal y
        {
            get
            {
                return this.yField;
            }
            set
            {
                this.yField = value;
            }
        }

        /// <summary>
        /// True only when both coordinates are exactly zero. Decimal comparison treats 0 and 0.0
        /// alike, and a point whose element had no x or y attributes also reports zero.
        /// </summary>
        public bool IsZero()
        {
            return this.xField == 0 && this.yField == 0;
        }

    }

    /// <summary>
    /// One tracked object inside a frame. ObjectId and Type are attributes, and Parent refers to
    /// another object's id when it is present.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.onvif.org/ver10/schema")]
    public class MetadataStreamVideoAnalyticsFrameObject
    {

        private MetadataStreamVideoAnalyticsFrameObjectAppearance appearanceField;

        private int objectIdField;

        /// <summary>
        /// The object type kept as free attribute text, with no mapping to a fixed set.
        /// </summary>
        private string typeField;

        private int parentField;

        /// <summary>
        /// Set by the serializer when the Parent attribute was present. Parent alone cannot tell a
        /// missing attribute from a value of 0.
        /// </summary>
        private bool parentFieldSpecified;

        public MetadataStreamVideoAnalyticsFrameObjectAppearance Appearance
        {
            get
            {
                return this.appearanceField;
            }
            set
            {
                this.appearanceField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int ObjectId
        {
            get
            {
                return this.objectIdField;
            }
            set
            {
                this.objectIdField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Type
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

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int Parent
        {
            get
            {
                return this.parentField;
            }
            set
            {
                this.parentField = value;
            }
        }

        /// <summary>
        /// The XmlIgnore attribute plus the Specified suffix follows the XmlSerializer convention.
        /// When serializing, Parent is written only while this is true.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ParentSpecified
        {
            get
            {
                return this.parentFieldSpecified;
            }
            set
            {
                this.parentFieldSpecified = value;
            }
        }
    }

    /// <summary>
    /// Everything the camera reported about how the object looks. Any child may be absent, and its
    /// property then stays null.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.onvif.org/ver10/schema")]
    public class MetadataStreamVideoAnalyticsFrameObjectAppearance
    {

        private MetadataStreamVideoAnalyticsObjectShape shapeField;

        private MetadataStreamVideoAnalyticsColorCluster[] colorField;

        private MetadataStreamVideoAnalyticsObjectClass classField;

        private MetadataStreamVideoAnalyticsFrameObjectAppearanceVehicleInfo vehicleInfoField;

        private MetadataStreamVideoAnalyticsFrameObjectAppearanceHumanFace humanFaceField;

        private MetadataStreamVideoAnalyticsFrameObjectAppearanceHumanBody humanBodyField;

        private string imageRefField;

        private MetadataStreamVideoAnalyticsObjectShape imageRefShapeField;

        public MetadataStreamVideoAnalyticsObjectShape Shape
        {
            get
            {
                return this.shapeField;
            }
            set
            {
                this.shapeField = value;
            }
        }

        /// <summary>
        /// Color is a wrapper element whose ColorCluster children become the array entries.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("ColorCluster", IsNullable = false)]
        public MetadataStreamVideoAnalyticsColorCluster[] Color
        {
            get
            {
                return this.colorField;
            }
            set
            {
                this.colorField = value;
            }
        }

        /// <summary>
        /// The best class guess. Its Type holds the class name as text together with the
        /// likelihood.
        /// </summary>
        public MetadataStreamVideoAnalyticsObjectClass Class
        {
            get
            {
                return this.classField;
            }
            set
            {
                this.classField = value;
            }
        }

        public MetadataStreamVideoAnalyticsFrameObjectAppearanceVehicleInfo VehicleInfo
        {
            get
            {
                return this.vehicleInfoField;
            }
            set
            {
                this.vehicleInfoField = value;
            }
        }

        public MetadataStreamVideoAnalyticsFrameObjectAppearanceHumanFace HumanFace
        {
            get
            {
                return this.humanFaceField;
            }
            set
            {
                this.humanFaceField = value;
            }
        }

        public MetadataStreamVideoAnalyticsFrameObjectAppearanceHumanBody HumanBody
        {
            get
            {
                return this.humanBodyField;
            }
            set
            {
                this.humanBodyField = value;
            }
        }

        public string ImageRef
        {
            get
            {
                return this.imageRefField;
            }
            set
            {
                this.imageRefField = value;
            }
        }

        public MetadataStreamVideoAnalyticsObjectShape ImageRefShape
        {
            get
            {
                return this.imageRefShapeField;
            }
            set
            {
                this.imageRefShapeField = value;
            }
        }
    }

    /// <summary>
    /// Document root. Only the VideoAnalytics child is mapped, so the serializer skips any other
    /// stream sections in the XML.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.onvif.org/ver10/schema")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://www.onvif.org/ver10/schema", IsNullable = false)]
    public class MetadataStream
    {
        public MetadataStreamVideoAnalytics VideoAnalytics { get; set; }
    }

    /// <summary>
    /// Maps a single Frame. The type has no array for several frames.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.onvif.org/ver10/schema")]
    public class MetadataStreamVideoAnalytics
    {
        public MetadataStreamVideoAnalyticsFrame Frame { get; set; }
    }

    /// <summary>
    /// Translate and Scale are both plain points read from x and y attributes.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.onvif.org/ver10/schema")]
    public class MetadataStreamVideoAnalyticsFrameTransformation
    {
        public MetadataStreamVideoAnalyticsPoint Translate { get; set; }

        public MetadataStreamVideoAnalyticsPoint Scale { get; set; }
    }

    /// <summary>
    /// One shape given two ways: as a bounding box and as a center-of-gravity point.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.onvif.org/ver10/schema")]
    public class MetadataStreamVideoAnalyticsObjectShape
    {
        public MetadataStreamVideoAnalyticsBoundingBox BoundingBox { get; set; }

        public MetadataStreamVideoAnalyticsPoint CenterOfGravity { get; set; }
    }

    /// <summary>
    /// Box edges as decimal attributes. The classes keep them as read and do not check that left is
    /// below right or that top is below bottom.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.onvif.org/ver10/schema")]
    public class MetadataStreamVideoAnalyticsBoundingBox
    {
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public decimal left { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public decimal top { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public decimal right { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public decimal bottom { get; set; }
    }

    /// <summary>
    /// Wrapper around one Type child that carries the object class.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.onvif.org/ver10/schema")]
    public class MetadataStreamVideoAnalyticsObjectClass
    {
        public MetadataStreamVideoAnalyticsObjectClassType Type { get; set; }
    }

    /// <summary>
    /// A class or type name as element text, with the camera's confidence (0..1) as attribute.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.onvif.org/ver10/schema")]
    public class MetadataStreamVideoAnalyticsObjectClassType
    {
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public decimal Likelihood { get; set; }

        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value { get; set; }
    }

    /// <summary>
    /// Vehicle type with its likelihood, plus the vehicle's colors in the same ColorCluster wrapper
    /// used by Appearance.Color.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.onvif.org/ver10/schema")]
    public class MetadataStreamVideoAnalyticsFrameObjectAppearanceVehicleInfo
    {
        public MetadataStreamVideoAnalyticsObjectClassType Type { get; set; }

        [System.Xml.Serialization.XmlArrayItemAttribute("ColorCluster", IsNullable = false)]
        public MetadataStreamVideoAnalyticsColorCluster[] Color { get; set; }
    }

    /// <summary>
    /// Face details as plain text plus accessories. Gender and AgeType are not restricted to any
    /// set of values here.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.onvif.org/ver10/schema")]
    public class MetadataStreamVideoAnalyticsFrameObjectAppearanceHumanFace
    {
        public string Gender { get; set; }

        public string AgeType { get; set; }

        public MetadataStreamVideoAnalyticsFrameObjectAppearanceHumanFaceAccessory Accessory { get; set; }
    }

    /// <summary>
    /// Each accessory is a Wear flag. A missing accessory element leaves its property null, which
    /// is not the same as Wear being false.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.onvif.org/ver10/schema")]
    public class MetadataStreamVideoAnalyticsFrameObjectAppearanceHumanFaceAccessory
    {
        public MetadataStreamVideoAnalyticsWear Hat { get; set; }

        public MetadataStreamVideoAnalyticsWear Mask { get; set; }

        public MetadataStreamVideoAnalyticsWear Opticals { get; set; }
    }

    /// <summary>
    /// Wear is read as xs:boolean text. Values such as true, false, 1 or 0 parse, and other text
    /// makes deserialization fail.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.onvif.org/ver10/schema")]
    public class MetadataStreamVideoAnalyticsWear
    {
        public bool Wear { get; set; }
    }

    /// <summary>
    /// Body details: gender text, clothing and carried items.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.onvif.org/ver10/schema")]
    public class MetadataStreamVideoAnalyticsFrameObjectAppearanceHumanBody
    {
        public string Gender { get; set; }

        public MetadataStreamVideoAnalyticsFrameObjectAppearanceHumanBodyClothing Clothing { get; set; }

        public MetadataStreamVideoAnalyticsFrameObjectAppearanceHumanBodyBelonging Belonging { get; set; }
    }

    /// <summary>
    /// Hat reuses the Wear flag, while Tops and Bottoms share one piece type that holds a length
    /// and colors.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.onvif.org/ver10/schema")]
    public class MetadataStreamVideoAnalyticsFrameObjectAppearanceHumanBodyClothing
    {
        public MetadataStreamVideoAnalyticsWear Hat { get; set; }

        public MetadataStreamVideoAnalyticsFrameObjectAppearanceHumanBodyClothingPiece Tops { get; set; }

        public MetadataStreamVideoAnalyticsFrameObjectAppearanceHumanBodyClothingPiece Bottoms { get; set; }
    }

    /// <summary>
    /// Tops or bottoms: the length as text (Short or Long) and the colors.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.onvif.org/ver10/schema")]
    public class MetadataStreamVideoAnalyticsFrameObjectAppearanceHumanBodyClothingPiece
    {
        public string Length { get; set; }

        [System.Xml.Serialization.XmlArrayItemAttribute("ColorCluster", IsNullable = false)]
        public MetadataStreamVideoAnalyticsColorCluster[] Color { get; set; }
    }

    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.onvif.org/ver10/schema")]
    public class MetadataStreamVideoAnalyticsFrameObjectAppearanceHumanBodyBelonging
    {
        public MetadataStreamVideoAnalyticsFrameObjectAppearanceHumanBodyBelongingBag Bag { get; set; }
    }

    /// <summary>
    /// The bag Category is kept as raw text.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.onvif.org/ver10/schema")]
    public class MetadataStreamVideoAnalyticsFrameObjectAppearanceHumanBodyBelongingBag
    {
        public string Category { get; set; }
    }

    /// <summary>
    /// One color of an object, named by the camera (Black, Gray, White, Red, ...).
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.onvif.org/ver10/schema")]
    public class MetadataStreamVideoAnalyticsColorCluster
    {
        /// <summary>
        /// The color name stays raw text, and no mapping to a color value happens here.
        /// </summary>
        public string ColorString { get; set; }
    }
}
