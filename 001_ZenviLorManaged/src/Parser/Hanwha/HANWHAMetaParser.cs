/*
 * Turns one Hanwha XML metadata frame into a MetaParserResult holding a list of MetaElement
 * objects and a list of descriptors. ParseXML deserializes the XML through MetaParser and walks
 * every frame object that is not a rule. Each object first goes through GetObjectDescriptor for
 * attributes such as gender, clothing, accessories or vehicle category. When it has a usable
 * bounding box, it also becomes a MetaElement scaled into MetaGeometry's coordinate size. The
 * static helpers map Hanwha's strings onto the shared enums and fall back to UNKNOWN for anything
 * unlisted. ParseXML rewrites the scale and bounding-box values inside the parsed object as it
 * goes, and every element of a frame shares the frame's UTC time.
 */
using DaltaDor;
using DaltaDor.LogWriter;
using DaltaDor.Meta.Descriptor;
using DaltaDor.Meta.Descriptor.HANWHA;
using DaltaDor.Meta.Descriptor.ObjectProperty;

using ZenviLorManaged.Meta;

namespace ZenviLorManaged.Parser.Hanwha
{
    public class HANWHAMetaParser
    {
        /// <summary>
        /// The returned list is empty, not null, when the XML does not parse or the frame has no
        /// objects; Timestamp is then left at its default.
        /// </summary>
        public static MetaParserResult ParseXML(string p_XML)
        {
            var ret = new List<MetaElement>();
            var metaParserResult = new MetaParserResult { ParserResult = ret };
            var xmlObj = MetaParser.ParseXML<MetadataStream>(p_XML);
            if (xmlObj != null)
            {
                // A frame with objects is expected to carry Transformation and Scale, which are
                // used right after this check.
                if (xmlObj.VideoAnalytics != null && xmlObj.VideoAnalytics.Frame != null && xmlObj.VideoAnalytics.Frame.Object != null)
                {
                    var transform = xmlObj.VideoAnalytics.Frame.Transformation;
                    // Scale is halved and made positive once per frame, in place, and each box
                    // coordinate below is multiplied by it and by MetaGeometry.MetaSizeX or
                    // MetaSizeY. A Scale.x of -2 becomes 1, so a left of 0.25 ends up as 0.25
                    // times MetaSizeX.
                    transform.Scale.x = Math.Abs(transform.Scale.x / 2);
                    transform.Scale.y = Math.Abs(transform.Scale.y / 2);

                    foreach (var resultObject in xmlObj.VideoAnalytics.Frame.Object)
                    {
                        // Rule objects produce neither a descriptor nor an element.
                        if (resultObject.Type != "Rule")
                        {
                            // The attribute descriptor is added whether or not the object later
                            // yields an element, so objects without a shape still contribute
                            // descriptors.
                            DescriptorBase desc = GetObjectDescriptor(resultObject);
                            if (desc != null)
                                metaParserResult.Descriptors.Add(desc);

                            MetadataStreamVideoAnalyticsBoundingBox boundingBox = null;

                            var shape = resultObject.Appearance.Shape;
                            // A box is used only with a shape whose center of gravity is not zero;
                            // otherwise the object yields no element.
                            if (shape != null && shape.CenterOfGravity.IsZero() == false)
                                boundingBox = shape.BoundingBox;

                            if (boundingBox != null)
                            {
                                var element = new MetaElement();
                                // An unsupported class type or a center at the origin clears this
                                // flag, and the element is kept only while it stays true.
                                bool bElement = true;
                                element.MetaType = ObjectType.UNKNOWN;
                                if (resultObject.Appearance.Class != null)
                                {
                                    var hanwhaType = resultObject.Appearance.Class.Type.Value;
                                    // Only Vehicle and Human keep the element, each adding a typed
                                    // descriptor whose ParentID is the object's own ID, so a Human
                                    // with body details contributes both this descriptor and the
                                    // BODY one. Any other class drops the element, but its
                                    // descriptor from GetObjectDescriptor stays in the result.
                                    switch (hanwhaType)
                                    {
                                        case "Vehicle":
                                            element.MetaType = ObjectType.VEHICLE;
                                            DescriptorBase typeDesc = new DescriptorVehicle();
                                            typeDesc.ParentID = resultObject.ObjectId.ToString();
                                            // The likelihood becomes a whole percent by
                                            // truncation, so 0.876 becomes 87.
                                            typeDesc.Likehood = (int)(resultObject.Appearance.Class.Type.Likelihood * 100);
                                            typeDesc.Tag = element.MetaType.ToString();
                                            metaParserResult.Descriptors.Add(typeDesc);
                                            break;
                                        case "Human":
                                            element.MetaType = ObjectType.HUMAN;
                                            typeDesc = new DescriptorHuman();
                                            typeDesc.ParentID = resultObject.ObjectId.ToString();
                                            typeDesc.Likehood = (int)(resultObject.Appearance.Class.Type.Likelihood * 100);
                                            typeDesc.Tag = element.MetaType.ToString();
                                            metaParserResult.Descriptors.Add(typeDesc);
                                            break;
                                        default:
                                            bElement = false;
                                            break;
                                    }
                                    // This is set even when the element is being dropped, and it
                                    // only matters for kept elements.
                                    element.Likehood = (int)(resultObject.Appearance.Class.Type.Likelihood * 100);
                                }

                                // These assignments overwrite the parsed box, so the original
                                // fractions are gone once the values are scaled.
                                boundingBox.bottom = boundingBox.bottom * transform.Scale.y * (decimal)MetaGeometry.MetaSizeY;
                                boundingBox.top = boundingBox.top * transform.Scale.y * (decimal)MetaGeometry.MetaSizeY;
                                boundingBox.left = boundingBox.left * transform.Scale.x * (decimal)MetaGeometry.MetaSizeX;
                                boundingBox.right = boundingBox.right * transform.Scale.x * (decimal)MetaGeometry.MetaSizeX;
                                // Casting the decimals to int truncates toward zero. The Region
                                // setter then takes the center as the left and top corner plus
                                // half the width and height.
                                element.Region = System.Drawing.Rectangle.FromLTRB((int)boundingBox.left, (int)boundingBox.top, (int)boundingBox.right, (int)boundingBox.bottom);

                                // A center of (0,0) counts as no position, so a box centered on
                                // the origin is discarded as well.
                                if (element.Center == null || (element.Center.X == 0 && element.Center.Y == 0))
                                    bElement = false;

                                element.MetaID = resultObject.ObjectId.ToString();
                                // Every element in the frame gets the same frame UTC time.
                                element.CenterTimeStamp = xmlObj.VideoAnalytics.Frame.UtcTime;



                                if (bElement == true)
                                {
                                    // This branch runs only when the object has no class at all,
                                    // because any class other than Vehicle or Human has already
                                    // cleared bElement. Such elements get a DescriptorUnknown with
                                    // likelihood 0.
                                    if (element.MetaType == ObjectType.UNKNOWN)
                                    {
                                        element.MetaType = ObjectType.UNKNOWN;
                                        DescriptorBase Unknown = new DescriptorUnknown();
                                        Unknown.ParentID = resultObject.ObjectId.ToString();
                                        Unknown.Likehood = 0;
                                        Unknown.Tag = element.MetaType.ToString();
                                        metaParserResult.Descriptors.Add(Unknown);
                                    }
                                    ret.Add(element);
                                }
                            }
                        }

                    }
                }


            }

            // All elements carry the frame time, so the first one stands for the whole result.
            if (metaParserResult.ParserResult != null && metaParserResult.ParserResult.Count > 0)
                metaParserResult.Timestamp = metaParserResult.ParserResult.FirstOrDefault().CenterTimeStamp;

            return metaParserResult;
        }

        /// <summary>
        /// Returns null when the object has no class or class type, for Head and LicensePlate, and
        /// when the matching body, face or vehicle block is missing. ParentID is the parent's ID
        /// when Parent is non-zero, otherwise the object's own ID.
        /// </summary>
        static DescriptorBase GetObjectDescriptor(MetadataStreamVideoAnalyticsFrameObject p_Target)
        {
            DescriptorBase ret = null;

            if (p_Target.Appearance.Class != null && p_Target.Appearance.Class.Type != null)
            {
                var Type = p_Target.Appearance.Class.Type.Value;
                switch (Type)
                {
                    case "Human":
                        // A body block is expected to carry Clothing with Hat, Tops and Bottoms,
                        // and Belonging, since all of them are read here. A bag counts only when
                        // its category text is not empty.
                        if (p_Target.Appearance.HumanBody != null)
                        {
                            ret = HANWHADescriptorCommon.CreateHumanDescriptor(true);
                            var body = ret;
                            body.ParentID = (p_Target.Parent != 0) ? p_Target.Parent.ToString() : p_Target.ObjectId.ToString();
                            ret.Likehood = (int)(p_Target.Appearance.Class.Type.Likelihood * 100);
                            ret.Tag = "BODY";
                            BaseProperty.SetPropertyValue(PropertyNames.Gender, new GenderProperty(null, GetGender(p_Target.Appearance.HumanBody.Gender)), ret.Properties);
                            var accList = new List<BaseProperty>();
                            if (p_Target.Appearance.HumanBody.Clothing.Hat.Wear == true)
                                accList.Add(new AccessoryProperty(null, AccessoryType.HAT));
                            if (p_Target.Appearance.HumanBody.Belonging.Bag != null && string.IsNullOrEmpty(p_Target.Appearance.HumanBody.Belonging.Bag.Category) == false)
                                accList.Add(new AccessoryProperty(null, AccessoryType.BAG));
                            // The accessory list is stored even when empty, so a body descriptor
                            // always has this property.
                            BaseProperty.SetPropertyValue(PropertyNames.Accesories, accList, ret.Properties);
                            BaseProperty.SetPropertyValue(PropertyNames.UpperClothing, new ClothingProperty(null, null, GetLength(p_Target.Appearance.HumanBody.Clothing.Tops.Length), GetColors(p_Target.Appearance.HumanBody.Clothing.Tops.Color)), ret.Properties);
                            BaseProperty.SetPropertyValue(PropertyNames.LowerClothing, new ClothingProperty(null, null, GetLength(p_Target.Appearance.HumanBody.Clothing.Bottoms.Length), GetColors(p_Target.Appearance.HumanBody.Clothing.Bottoms.Color)), ret.Properties);
                        }
                        break;
                    case "Head":
                    case "LicensePlate":
                        break;
                    case "Face":
                        if (p_Target.Appearance.HumanFace != null)
                        {
                            ret = HANWHADescriptorCommon.CreateHumanDescriptor(true);
                            var face = ret;
                            face.ParentID = (p_Target.Parent != 0) ? p_Target.Parent.ToString() : p_Target.ObjectId.ToString();
                            ret.Likehood = (int)(p_Target.Appearance.Class.Type.Likelihood * 100);
                            ret.Tag = "FACE";
                            BaseProperty.SetPropertyValue(PropertyNames.Gender, new GenderProperty(null, GetGender(p_Target.Appearance.HumanFace.Gender)), ret.Properties);
                            BaseProperty.SetPropertyValue(PropertyNames.Age, new AgeProperty(null, GetAge(p_Target.Appearance.HumanFace.AgeType)), ret.Properties);

                            var accList = new List<BaseProperty>();
                            if (p_Target.Appearance.HumanFace.Accessory.Hat.Wear == true)
                                accList.Add(new AccessoryProperty(null, AccessoryType.HAT));
                            if (p_Target.Appearance.HumanFace.Accessory.Mask.Wear == true)
                                accList.Add(new AccessoryProperty(null, AccessoryType.MASK));
                            if (p_Target.Appearance.HumanFace.Accessory.Opticals.Wear == true)
                                accList.Add(new AccessoryProperty(null, AccessoryType.EYEGLASSES));
                            BaseProperty.SetPropertyValue(PropertyNames.Accesories, accList, ret.Properties);
                            // A face without a specified parent is only logged; the descriptor is
                            // still returned with the ParentID chosen above.
                            if (p_Target.ParentSpecified == false)
                                Logger.WriteLog(DaltaDor.LogWriter.LogLevel.DEBUG, $"Hanwha Face has not Parent : {p_Target.Parent}");
                        }

                        break;
                    case "Vehicle":
                        // A vehicle descriptor gets its category from the exact type text and its
                        // colors through GetBaseColors.
                        if (p_Target.Appearance.VehicleInfo != null)
                        {
                            ret = HANWHADescriptorCommon.CreateVehicleDescriptor(true);
                            var vehicle = ret;
                            vehicle.ParentID = (p_Target.Parent != 0) ? p_Target.Parent.ToString() : p_Target.ObjectId.ToString();
                            ret.Likehood = (int)(p_Target.Appearance.Class.Type.Likelihood * 100);
                            ret.Tag = "VEHICLE";
                            BaseProperty.SetPropertyValue(PropertyNames.VehicleCategory, new VehicleCategoryProperty(null, GetVehicleType(p_Target.Appearance.VehicleInfo.Type.Value)), ret.Properties);
                            BaseProperty.SetPropertyValue(PropertyNames.Colors, GetBaseColors(p_Target.Appearance.VehicleInfo.Color), ret.Properties);
                        }

                        break;
                    default:
                        // Unlisted types still return a descriptor: a DescriptorUnknown holding
                        // the raw type text, with no ParentID or likelihood, after a warning is
                        // logged.
                        Logger.WriteLog(DaltaDor.LogWriter.LogLevel.WARN, "Unknown HANWHA object type : " + p_Target.Appearance.Class.Type.Value);
                        ret = new DescriptorUnknown() { UnknownType = p_Target.Appearance.Class.Type.Value };
                        break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Matching on the age group text is exact and case-sensitive, and null or any other value
        /// gives Age.UNKNOWN.
        /// </summary>
        private static Age GetAge(string p_AgeType)
        {
            switch (p_AgeType)
            {
                case "Young":
                    return Age.YOUNG;
                case "Adult":
                    return Age.ADULT;
                case "Middle":
                    return Age.MIDDLE;
                case "Senior":
                    return Age.SENIOR;
            }
            return Age.UNKNOWN;
        }

        /// <summary>
        /// Exact, case-sensitive match. Motorcycle and Bicycle share the two-wheeled category, and
        /// unlisted types give Unknown.
        /// </summary>
        static VehicleCategory GetVehicleType(string p_Type)
        {
            switch (p_Type)
            {
                case "Car":
                    return VehicleCategory.CAR;
                case "Bus":
                    return VehicleCategory.BUS;
                case "Truck":
                    return VehicleCategory.TRUCK;
                case "Motorcycle":
                    return VehicleCategory.TWOWHEELED;
                case "Bicycle":
                    return VehicleCategory.TWOWHEELED;
            }
            return VehicleCategory.UNKNOWN;
        }

        /// <summary>
        /// Both checks are exact and case-sensitive, so anything else, including null, stays
        /// Gender.UNKNOWN.
        /// </summary>
        static Gender GetGender(string p_Gender)
        {
            var ret = Gender.UNKNOWN;
            if (p_Gender == "Male")
                ret = Gender.MALE;

            if (p_Gender == "Female")
                ret = Gender.FEMALE;

            return ret;
        }

        /// <summary>
        /// The copy into a List&lt;BaseProperty&gt; is needed because C# generic lists are
        /// invariant and List&lt;ColorProperty&gt; does not convert to it; the vehicle Colors
        /// property is set with this wider list.
        /// </summary>
        static List<BaseProperty> GetBaseColors(MetadataStreamVideoAnalyticsColorCluster[] color)
        {
            var ret = new List<BaseProperty>();
            ret.AddRange(GetColors(color));
            return ret;
        }

        /// <summary>
        /// One ColorProperty is produced per cluster, preserving order and duplicates. Unlisted
        /// names become UNKNOWN. A null array gives an empty list.
        /// </summary>
        static List<ColorProperty> GetColors(MetadataStreamVideoAnalyticsColorCluster[] p_Colors)
        {
            var ret = new List<ColorProperty>();
            if (p_Colors != null)
            {
                foreach (var color_can in p_Colors)
                {
                    var color = ObjectColor.UNKNOWN;
                    // Matching is exact and case-sensitive, so black or BLACK becomes UNKNOWN.
                    switch (color_can.ColorString)
                    {
                        case "Black":
                            color = ObjectColor.BLACK;
                            break;
                        case "Gray":
                            color = ObjectColor.GRAY;
                            break;
                        case "White":
                            color = ObjectColor.WHITE;
                            break;
                        case "Red":
                            color = ObjectColor.RED;
                            break;
                        case "Orange":
                            color = ObjectColor.ORANGE;
                            break;
                        case "Yellow":
                            color = ObjectColor.YELLOW;
                            break;
                        case "Green":
                            color = ObjectColor.GREEN;
                            break;
                        case "Blue":
                            color = ObjectColor.BLUE;
                            break;
                        case "Purple":
                            color = ObjectColor.PURPLE;
                            break;
                    }
                    ret.Add(new ColorProperty(null, color));
                }
            }
            return ret;
        }

        /// <summary>
        /// The input is lowercased first, so Short, SHORT and short all give Length.SHORT. It must
        /// not be null, since ToLower is called on it.
        /// </summary>
        static Length GetLength(string p_Length)
        {
            p_Length = p_Length.ToLower();
            var ret = Length.UNKNOWN;
            switch (p_Length)
            {
                case "short":
                    ret = Length.SHORT;
                    break;
                case "long":
                    ret = Length.LONG;
                    break;
            }
            return ret;
        }
    }
}
