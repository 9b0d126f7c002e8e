/*
 * Maps the properties of subclasses to and from RCData containers by reflection. SerializeData
 * walks the properties that the shared RCDataDescriptor lists for the runtime type and writes each
 * under its descriptor name; nested serializable objects and List<T> properties become nested
 * containers, and a "Class" item records the subtype when the descriptor names one.
 * Deserialization runs the other way: DeserializeRCObject creates an instance, choosing a subtype
 * from the "Class" item when the base type is registered as inherited, and DeserializeData then
 * matches each stored item to a property by name. The byte-array entry points go through
 * RCData.WriteToBytes and LoadFromBytes and log failures instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DaltaDor.LogWriter;

namespace DaltaDor.RCData
{
    /// <summary>
    /// Deserialization creates instances with Activator.CreateInstance, so subclasses need a public
    /// parameterless constructor.
    /// </summary>
    public class RCDataSerializer
    {
        /// <summary>
        /// Shared by every instance and static method; it supplies the property lists, names,
        /// ignore lists and subtype lookups.
        /// </summary>
        private static RCDataDescriptor m_Descriptor = null;

        /// <summary>
        /// Name of the item that holds the type name written by SetClassName and read back by
        /// DeserializeRCObject; DeserializeData skips it without a warning.
        /// </summary>
        public readonly static string ClassName = "Class";

        static RCDataSerializer()
        {
            m_Descriptor = new RCDataDescriptor();
        }

        public RCDataSerializer()
        {
        }

        /// <summary>
        /// The static constructor already creates the descriptor, so this recreates it only when it
        /// is null.
        /// </summary>
        public static void Init()
        {
            if(m_Descriptor == null)
            {
                m_Descriptor = new RCDataDescriptor();
            }
        }

        #region "Deserialize"
        /// <summary>
        /// Casts the untyped result of GetList, which is a List&lt;T&gt; created by reflection.
        /// </summary>
        protected static List<T> GetList<T>(RCData p_SetData)
        {
            return (List<T>)GetList(p_SetData, typeof(T));
        }
        /// <summary>
        /// Builds a List of the given element type. Class elements are read from nested containers;
        /// string and value-type elements are taken directly from each item's value.
        /// </summary>
        static IList GetList(RCData p_ListData, Type p_ItemType)
        {
            // Creates List<p_ItemType> through its parameterless constructor, so the result can be
            // assigned to a property of exactly that type.
            IList res = (IList)typeof(List<>).MakeGenericType(p_ItemType).GetConstructor(Type.EmptyTypes).Invoke(null);

            foreach (RCDataItem item in p_ListData.Items)
            {
                // Strings are classes but are stored as plain values, hence the exclusion. A class
                // element whose subtype cannot be resolved is added as null.
                if (p_ItemType.IsClass && p_ItemType != typeof(string))
                {
                    object subClassRC = DeserializeRCObject(item.RcItem.asRCData, p_ItemType);
                    res.Add(subClassRC);
                }
                else
                {
                    res.Add(item.RcItem.asObject);
                }

            }
            return res;
        }
        #endregion

        #region "Serialize"
        public virtual RCData SerializeData()
        {
            object obj = this;
            Type obj_type = obj.GetType();

            RCData res = new RCData();
            string[] ignoreList = m_Descriptor.GetIgnoreList(obj_type);
            SetClassName(res);
            foreach (var field in m_Descriptor.GetPropertyList(obj_type))
            {
                string rcname = m_Descriptor.GetAttributeName(obj_type, field);

                // The ignore list is matched against the descriptor name, not the property name.
                if ((ignoreList != null) && (ignoreList.Contains(rcname)))
                    continue;

                // Int16 is widened to Int32, so both read back through asInteger and are narrowed
                // again by Convert.ChangeType in DeserializeData.
                if (field.PropertyType == typeof(Int16) || field.PropertyType == typeof(Int32))
                {
                    res.WriteInteger(rcname, Convert.ToInt32(field.GetValue(obj)));
                    continue;
                }
                if (field.PropertyType == typeof(Int64))
                {
                    res.WriteLong(rcname, (Int64)field.GetValue(obj));
                    continue;
                }
                // Maps values above Int64.MaxValue to negatives, as a two's-complement
                // reinterpretation would: UInt64.MaxValue becomes 0 - 1 = -1, and 2^63 becomes
                // Int64.MinValue.
                if (field.PropertyType == typeof(UInt64))
                {
                    Int64 v = 0;
                    unchecked
                    {
                        UInt64 val = (UInt64)field.GetValue(obj);
                        if (val <= Int64.MaxValue)
                            v = (Int64)val;
                        else
                            v = (Int64)(val - UInt64.MaxValue) - 1;
                    }
                    res.WriteLong(rcname, v);
                    continue;
                }
                if (field.PropertyType == typeof(Double))
                {
                    res.WriteDouble(rcname, (Double)field.GetValue(obj));
                    continue;
                }
                if (field.PropertyType == typeof(bool))
                {
                    res.WriteBoolean(rcname, (bool)field.GetValue(obj));
                    continue;
                }
                if (field.PropertyType == typeof(string))
                {
                    res.WriteString(rcname, (string)field.GetValue(obj));
                    continue;
                }
                if (field.PropertyType == typeof(DateTime))
                {
                    res.WriteUTCTime(rcname, (DateTime)field.GetValue(obj));
                    continue;
                }
                if (field.PropertyType == typeof(Guid))
                {
                    res.WriteGUID(rcname, (Guid)field.GetValue(obj));
                    continue;
                }
                // Enums are stored as int through an unboxing cast, which requires int as the
                // underlying type.
                if (field.PropertyType.IsEnum)
                {
                    res.WriteInteger(rcname, (int)field.GetValue(obj));
                    continue;
                }
                if (RCDataDescriptor.IsRCDataObject(field.PropertyType))
                {
                    // A null nested object is left out, as a null list element is.
                    if (field.GetValue(obj) != null)
                        res.WriteRCData(rcname, ((RCDataSerializer)field.GetValue(obj)).SerializeData());
                    continue;
                }
                // A null list reaches SerializeDataList as null, and an empty container is written
                // for it.
                if (field.PropertyType.IsGenericType && field.PropertyType.GetGenericTypeDefinition() == typeof(List<>))
                {
                    RCData listData = SerializeDataList(field.GetValue(obj) as ICollection);
                    res.WriteRCData(rcname, listData);
                    continue;
                }
                // Properties of any other type are logged and left out of the output.
                LogWriter.Logger.WriteLog(LogLevel.WARN, $"RCDATA - Unknown type serialization : {field.PropertyType}");
            }

            return res;
        }

        /// <summary>
        /// Writes the descriptor's inherited-type name for the runtime type, when there is one;
        /// DeserializeRCObject uses it to pick the subtype to create.
        /// </summary>
        public void SetClassName(RCData rCData)
        {
            string cname = m_Descriptor.GetInheritedTypeName(GetType());
            if (!string.IsNullOrEmpty(cname))
                rCData.WriteString(ClassName, cname);
        }

        /// <summary>
        /// Serializes into a temporary container, converts it with WriteToBytes, and empties the
        /// container's list afterwards.
        /// </summary>
        byte[] SerializeDataByte()
        {
            RCData res = SerializeData();
            var bytes =  res.WriteToBytes();
            res.Items.Clear();
            return bytes;
        }

        /// <summary>
        /// Null elements are skipped. RCDataSerializer elements and nested lists become nested
        /// containers; other elements, such as strings, are added by value. A null list yields an
        /// empty container.
        /// </summary>
        public static RCData SerializeDataList(ICollection p_List)
        {
            RCData res = new RCData();
            if (p_List != null)
                foreach (object item in p_List)
                {
                    if(item != null)
                    {
                        if (item is RCDataSerializer)
                        {
                            RCData c = (item as RCDataSerializer).SerializeData();
                            // AddRCObject recognizes the RCData and appends it as an unnamed
                            // nested container.
                            res.AddRCObject(c);
                        }
                        else if (item is ICollection)
                        {
                            res.AddRCObject(SerializeDataList(item as ICollection));
                        }
                        else
                        {
                            // Other elements go through AddRCObject's type dispatch, and
                            // unsupported types add nothing.
                            res.AddRCObject(item);
                        }
                    }
                }
            return res;
        }
        /// <summary>
        /// A value that is not an RCDataSerializer turns the as-cast into null, so the call throws,
        /// the error is logged, and null is returned.
        /// </summary>
        public static byte[] SerializeRCData(object p_ToSave)
        {
            byte[] res = null;

            try
            {
                res = (p_ToSave as RCDataSerializer).SerializeDataByte();
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, "RCDATA- Error in Serialize() ");
            }
            return res;
        }
        #endregion

        #region "Deserialize"
        /// <summary>
        /// A failure while setting one property, such as an overflow in Convert.ChangeType for an
        /// Int16, is logged, and the remaining items are still processed.
        /// </summary>
        public virtual void DeserializeData(RCData p_SetData)
        {
            Type obj_type = GetType();
            string[] ignoreList = m_Descriptor.GetIgnoreList(obj_type);

            foreach (RCDataItem item in p_SetData.Items)
            {
                if ((ignoreList != null) && (ignoreList.Contains(item.RcName)))
                    continue;

                // The property list is searched again for every item, matching on the descriptor
                // name, and the first match is used.
                var field = (from f in m_Descriptor.GetPropertyList(obj_type)
                    where m_Descriptor.GetAttributeName(obj_type, f) == item.RcName
                    select f).FirstOrDefault();
                if (field != null)
                {
                    try
                    {
                        if (field.PropertyType == typeof(Int16) || field.PropertyType == typeof(Int32))
                        {
                            field.SetValue(this, Convert.ChangeType(item.RcItem.asInteger, field.PropertyType));
                        }
                        else
                        if (field.PropertyType == typeof(Int64))
                        {
                            field.SetValue(this, item.RcItem.asLong);
                        }
                        else
                        if (field.PropertyType == typeof(UInt64))
                        {
                            // Reverses the UInt64 mapping in SerializeData: under unchecked
                            // arithmetic a stored -1 comes back as UInt64.MaxValue.
                            UInt64 v = (UInt64)item.RcItem.asLong;
                            field.SetValue(this, v);
                        }
                        else
                        if (field.PropertyType == typeof(Double))
                        {
                            field.SetValue(this, item.RcItem.asDouble);
                        }
                        else
                        if (field.PropertyType == typeof(bool))
                        {
                            field.SetValue(this, item.RcItem.asBoolean);
                        }
                        else
                        if (field.PropertyType == typeof(string))
                        {
                            field.SetValue(this, item.RcItem.asString);
                        }
                        else
                        if (field.PropertyType == typeof(DateTime))
                        {
                            field.SetValue(this, RCUTCTime.dateFromUtc(item.RcItem.asUTCTime, true));
                        }
                        else
                        if (field.PropertyType == typeof(Guid))
                        {
                            field.SetValue(this, item.RcItem.asGUID);
                        }
                        else
                        if (field.PropertyType.IsEnum)
                        {
                            field.SetValue(this, item.RcItem.asInteger);
                        }
                        else
                        if (RCDataDescriptor.IsRCDataObject(field.PropertyType))
                        {
                            var subClassRC = DeserializeRCObject(item.RcItem.asRCData, field.PropertyType);
                            field.SetValue(this, subClassRC);
                        }
                        else
                        if (field.PropertyType.IsGenericType && field.PropertyType.GetGenericTypeDefinition() == typeof(List<>))
                        {
                            Type itemType = field.PropertyType.GetGenericArguments()[0];
                            // GetList builds a List of the declared element type from the nested
                            // container.
                            field.SetValue(this, GetList(item.RcItem.asRCData, itemType));
                        }
                        else
                        {
                            LogWriter.Logger.WriteLog(LogLevel.WARN, $"RCDATA - Unknown type DeSerialization : {field.PropertyType}");
                        }
                        continue;
                    }
                    catch(Exception e)
                    {
                        LogWriter.Logger.WriteLog(e, "RCDATA - Error RcName : " + item.RcName + " - Property : "+field.Name);
                        continue;
                    }
                    
                }
                // Reached only when no property matched; the class-name item is expected to land
                // here and is not reported.
                if(item.RcName != ClassName )
                    LogWriter.Logger.WriteLog(LogLevel.WARN, "RCDATA - Unknown name DeSerialization : " + item.RcName);

            }
        }
        /// <summary>
        /// Errors are logged and default(T) is returned, which is null for reference types.
        /// </summary>
        public static T DeSerializeRCData<T>(byte[] p_Data)
        {
            try
            {
                Type obj_type = typeof(T);
                return (T)DeserializeRCObject(p_Data, obj_type);
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, "Error in DeSerializeRCData()", true);
            }
            return default(T);
        }

        public static T DeSerializeRCData<T>(RCData p_Data)
        {
            try
            {
                Type obj_type = typeof(T);
                return (T)DeserializeRCObject(p_Data, obj_type);
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, "Error in DeSerializeRCData()");
            }
            return default(T);
        }

        /// <summary>
        /// Parses the bytes into a temporary container, deserializes from it, and then empties its
        /// Items list.
        /// </summary>
        static object DeserializeRCObject(byte[] p_Data, Type p_baseType)
        {
            RCData rcdata = new RCData();
            rcdata.LoadFromBytes(p_Data);

            object res = DeserializeRCObject(rcdata, p_baseType);
            rcdata.Items.Clear();
            return res;
        }

        static object DeserializeRCObject(RCData rcObject, Type p_baseType)
        {
            object subClassRC = null;
            // For a registered inherited base type, the concrete type comes from the "Class" item.
            // If that item is missing or unknown, no instance is created, and unless the base type
            // is a List, a warning is logged and null is returned.
            if (m_Descriptor.IsInheritedType(p_baseType))
            {
                string ccname = rcObject.ReadString(ClassName, null);
                if (!string.IsNullOrEmpty(ccname))
                {
                    Type subType = m_Descriptor.GetInheritedType(p_baseType, ccname);
                    if (subType != null)
                        subClassRC = Activator.CreateInstance(subType);
                }                    
            }
            else
                subClassRC = Activator.CreateInstance(p_baseType);

            // Instances that are not RCDataSerializer, including a List created by Activator, fall
            // through to the list branch, which replaces the instance with one filled by GetList.
            if (subClassRC is RCDataSerializer)
            {
                if (subClassRC != null)
                    (subClassRC as RCDataSerializer).DeserializeData(rcObject);
            }
            else if (p_baseType.IsGenericType && p_baseType.GetGenericTypeDefinition() == typeof(List<>))
            {
                subClassRC = GetList(rcObject, p_baseType.GetGenericArguments()[0]);
            }
            else
            {
                LogWriter.Logger.WriteLog(LogLevel.WARN, $"RCDATA - Unknown type DeSerialization : {p_baseType}");
            }
            
            return subClassRC;
        }
    }
        #endregion
}
