/*
 * Declares attributes for RC data mapping: one gives a class, struct, property or field a name,
 * one lists names to ignore on a class, and one pairs a string ID with a type on a class. The last
 * two may be applied several times to the same class.
 */
using ObjectProperty = DaltaDor.Meta.Descriptor.ObjectProperty;
using System;

namespace DaltaDor.RCData
{
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field)]
  public class RCDataNameAttr : Attribute
  {
    public string Name { get; set; }
    public RCDataNameAttr(string p_Name = null)
    {
      Name = p_Name;
    }
    /// <summary>
    /// The stored name is the enum member's name as returned by ToString, so passing
    /// PropertyNames.Unknown gives the name "Unknown".
    /// </summary>
    public RCDataNameAttr(ObjectProperty.PropertyNames p_Name = ObjectProperty.PropertyNames.Unknown)
    {
      Name = p_Name.ToString();
    }
  }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public class RCDataIgnoreAttr : Attribute
  {
    public string[] IgnoreList { get; set; }
    /// <summary>
    /// With no arguments, IgnoreList is an empty array rather than null.
    /// </summary>
    public RCDataIgnoreAttr(params string[] p_IgnoreList)
    {
      IgnoreList = p_IgnoreList;
    }
  }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public class RCDataTypeAttr : Attribute
  {
    public string ID { get; set; }
    public Type MyType { get; set; }
    public RCDataTypeAttr(string p_ID, Type p_Type)
    {
      ID = p_ID;
      MyType = p_Type;
    }
  }
}
