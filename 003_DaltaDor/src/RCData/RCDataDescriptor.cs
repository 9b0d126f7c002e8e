/*
 * Reflection cache for RCData serialization, filled once in the constructor from every type that
 * derives from RCDataSerializer in three assemblies loaded from the executing assembly's
 * directory. For each such type it records the properties marked with RCDataNameAttr and their
 * attributes. It also records the RCDataTypeAttr lists along the type's base chain, which map
 * subtype IDs to types, and its RCDataIgnoreAttr names. The lookup methods only read these
 * dictionaries, so types outside the scanned assemblies are unknown to them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;

namespace DaltaDor.RCData
{
    public class RCDataDescriptor
    {
        /// <summary>
        /// Per type, the public properties carrying RCDataNameAttr, one per name; DescriptorBase
        /// gets Likehood, ObjectType and Properties but not ParentID, Tag or ObjectBound.
        /// </summary>
        private Dictionary<System.Type, List<PropertyInfo>> m_RCProperties;
        /// <summary>
        /// Per type, the RCDataNameAttr of each PropertyInfo listed in m_RCProperties, read by
        /// GetAttributeName.
        /// </summary>
        private Dictionary<System.Type, Dictionary<PropertyInfo, RCDataNameAttr>> m_NameAttributes;
        /// <summary>
        /// Per type on a scanned base chain, the RCDataTypeAttr entries declared on that type
        /// itself, or null when it declares none.
        /// </summary>
        private Dictionary<System.Type, List<RCDataTypeAttr>> m_TypeAttributes;
        /// <summary>
        /// Per scanned type, one RCDataIgnoreAttr that merges all its own ignore names, or null
        /// when it has none.
        /// </summary>
        private Dictionary<System.Type, RCDataIgnoreAttr> m_IgnoreAttributes;

        /// <summary>
        /// Registration runs here, so creating an instance loads the assemblies; Assembly.LoadFrom
        /// throws when a file is missing, and the constructor then fails.
        /// </summary>
        public RCDataDescriptor()
        {
            m_RCProperties = new Dictionary<System.Type, List<PropertyInfo>>();
            m_NameAttributes = new Dictionary<System.Type, Dictionary<PropertyInfo, RCDataNameAttr>>();
            m_TypeAttributes = new Dictionary<System.Type, List<RCDataTypeAttr>>();
            m_IgnoreAttributes = new Dictionary<System.Type, RCDataIgnoreAttr>();

            RegisterRCDataObjects();
        }

        private void RegisterRCDataObjects()
        {
            List<string> assembliesToRegisterSplitted = new List<string>() { "ZenviLorManaged.dll", "ZenviLorAIAnalytics.dll", "DaltaDor.dll" };
            var currentAssemblyDirectoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            foreach (var iNameAssembly in assembliesToRegisterSplitted)
            {
                var assembly = Assembly.LoadFrom(Path.Combine(currentAssemblyDirectoryName, iNameAssembly));
                var definedTypes = assembly.DefinedTypes;
                foreach (var iDynType in definedTypes)
                {
                    if (IsRCDataObject(iDynType))
                    {
                        CollectPropertyNames(iDynType);
                        CollectInheritedTypes(iDynType);
                        CollectIgnoreProperty(iDynType);
                    }
                }

            }
        }

        /// <summary>
        /// GetProperties also returns inherited public properties, so DescriptorUnknown gets the
        /// three names from DescriptorBase plus UnknownType. When two returned properties share a
        /// name, only the first is kept.
        /// </summary>
        private void CollectPropertyNames(System.Type p_TypeToSerial)
        {
            if (!m_RCProperties.ContainsKey(p_TypeToSerial))
            {
                List<PropertyInfo> propInfoList = new List<PropertyInfo>();
                Dictionary<PropertyInfo, RCDataNameAttr> AttrPerPropInfo = new Dictionary<PropertyInfo, RCDataNameAttr>();
                PropertyInfo[] propInfoArr = p_TypeToSerial.GetProperties();
                foreach (var iPropInfo in propInfoArr)
                {
                    var nameAttribute = iPropInfo.GetCustomAttribute<RCDataNameAttr>(true);
                    if (nameAttribute != null && !propInfoList.Exists(p => p.Name == iPropInfo.Name))
                    {
                        propInfoList.Add(iPropInfo);
                        AttrPerPropInfo.Add(iPropInfo, nameAttribute);
                    }
                }
                m_RCProperties.Add(p_TypeToSerial, propInfoList);
                m_NameAttributes.Add(p_TypeToSerial, AttrPerPropInfo);
            }
        }

        /// <summary>
        /// Walks from p_Type up its base chain, stopping before RCDataSerializer or object.
        /// Scanning DescriptorVehicle records null for it and a list of the Unknown, Vehicle and
        /// Human entries for DescriptorBase. Later scans reach DescriptorBase again, and the
        /// Contains check keeps repeats out of its list.
        /// </summary>
        private void CollectInheritedTypes(System.Type p_Type)
        {
            if (!m_TypeAttributes.ContainsKey(p_Type))
            {
                System.Type currType = p_Type;
                while (currType != null && currType != typeof(object) && currType != typeof(RCDataSerializer))
                {
                    var arrAttrs = System.Attribute.GetCustomAttributes(currType, typeof(RCDataTypeAttr), false);
                    if (arrAttrs != null && arrAttrs.Length != 0)
                    {
                        if (!m_TypeAttributes.ContainsKey(currType))
                        {
                            m_TypeAttributes.Add(currType, new List<RCDataTypeAttr>());
                        }

                        foreach (RCDataTypeAttr itAttr in arrAttrs)
                        {
                            if (m_TypeAttributes[currType] == null)
                            {
                                m_TypeAttributes[currType] = new List<RCDataTypeAttr>();
                            }

                            if (!m_TypeAttributes[currType].Contains(itAttr))
                            {
                                m_TypeAttributes[currType].Add(itAttr);
                            }
                        }

                    }
                    else if (!m_TypeAttributes.ContainsKey(currType))
                    {
                        m_TypeAttributes.Add(currType, null);
                    }

                    currType = currType.BaseType;
                }
            }
        }


        /// <summary>
        /// The names of every RCDataIgnoreAttr declared directly on the type are kept together;
        /// inherited ones are not looked at.
        /// </summary>
        private void CollectIgnoreProperty(System.Type p_baseType)
        {
            if (!m_IgnoreAttributes.ContainsKey(p_baseType))
            {
                var arrAttrs = System.Attribute.GetCustomAttributes(p_baseType, typeof(RCDataIgnoreAttr), false);
                if (arrAttrs != null && arrAttrs.Length != 0)
                {
                    m_IgnoreAttributes.Add(p_baseType, new RCDataIgnoreAttr(arrAttrs.SelectMany(a => ((RCDataIgnoreAttr)a).IgnoreList).ToArray()));
                }
                else
                {
                    if (!m_IgnoreAttributes.ContainsKey(p_baseType))
                    {
                        m_IgnoreAttributes.Add(p_baseType, null);
                    }
                }
            }
        }


        /// <summary>
        /// The walk starts at the base type, so RCDataSerializer itself gives false, while a class
        /// deriving from it at any depth gives true.
        /// </summary>
        public static bool IsRCDataObject(System.Type p_PropertyType)
        {
            bool rValue = false;
            System.Type iType = p_PropertyType.BaseType;
            while (iType != null)
            {
                if (iType == typeof(RCDataSerializer))
                {
                    rValue = true;
                    break;
                }

                iType = iType.BaseType;
            }

            return rValue;
        }

        /// <summary>
        /// Falls back to the C# property name when the type or PropertyInfo was never recorded, or
        /// when the attribute's name is null or empty.
        /// </summary>
        public string GetAttributeName(System.Type p_classType, PropertyInfo p_PropInfo)
        {
            if (m_NameAttributes.ContainsKey(p_classType) && m_NameAttributes[p_classType].ContainsKey(p_PropInfo))
            {
                string attrName = m_NameAttributes[p_classType][p_PropInfo].Name;
                if (!string.IsNullOrEmpty(attrName))
                {
                    return attrName;
                }
                else
                {
                    return p_PropInfo.Name;
                }
            }
            else
            {
                return p_PropInfo.Name;
            }
        }

        /// <summary>
        /// True only for a type that declares RCDataTypeAttr itself, such as DescriptorBase;
        /// DescriptorVehicle is stored with null and gives false.
        /// </summary>
        public bool IsInheritedType(System.Type p_InheritedType)
        {
            return m_TypeAttributes.ContainsKey(p_InheritedType) && m_TypeAttributes[p_InheritedType] != null;
        }

        /// <summary>
        /// Returns the ID of the first entry whose MyType is the given type, such as
        /// "VehicleDescriptor" for DescriptorVehicle, or null when no list names it.
        /// </summary>
        public string GetInheritedTypeName(System.Type p_InheritedType)
        {
            foreach (var item in m_TypeAttributes.Values)
            {
                var foundClass = item?.Where(a => a.MyType == p_InheritedType).FirstOrDefault();
                if (foundClass != null)
                {
                    return foundClass.ID;
                }
            }
            return null;
        }

        /// <summary>
        /// Reverse lookup within one declaring base type: DescriptorBase with "HumanDescriptor"
        /// gives DescriptorHuman, and an unknown ID gives null.
        /// </summary>
        public System.Type GetInheritedType(System.Type p_BaseType, string p_TypeStr)
        {
            if (m_TypeAttributes.ContainsKey(p_BaseType))
            {
                var foundClass = m_TypeAttributes[p_BaseType]?.Where(a => a.ID == p_TypeStr).FirstOrDefault();
                if (foundClass != null)
                {
                    return foundClass.MyType;
                }
            }
            return null;
        }

        /// <summary>
        /// A closed generic type is looked up under its open definition, the form in which the
        /// assembly's types were registered. An unregistered type makes the indexer throw
        /// KeyNotFoundException.
        /// </summary>
        public List<PropertyInfo> GetPropertyList(System.Type p_Type)
        {
            if (p_Type.IsGenericType == true)
            {
                p_Type = p_Type.GetGenericTypeDefinition();
            }
            return m_RCProperties[p_Type];
        }

        /// <summary>
        /// Null both for a type without ignore attributes and for one never registered.
        /// </summary>
        public string[] GetIgnoreList(System.Type p_Type)
        {
            if (m_IgnoreAttributes.ContainsKey(p_Type))
            {
                if (m_IgnoreAttributes[p_Type] != null)
                {
                    return m_IgnoreAttributes[p_Type].IgnoreList;
                }
            }
            return null;
        }
    }
}
