/*
 * Reads a user record from a return.User message: index, ID, language, name, a set of USERM_
 * settings and per-index user group numbers. Ints return -1 when unavailable. The exceptions are
 * UserGroup, USERM_DOORGROUP and USERM_FLOORGROUP, which return null.
 */
using Ace;

namespace LANBENEX.Managed.Ats.Response
{
   class Ats_return_User : AtsResponse
   {
      public Ats_return_User(IMessage response)
         : base(response, "return.User")
      {      
      }

      internal int Index
      {
         get { return GetIntProperty("index"); }
      }

      internal int UserID
      {
         get { return GetIntProperty("userID"); }
      }

      internal int UserLanguage
      {
         get { return GetIntProperty("userLanguage"); }
      }

      /// <summary>
      /// Builds the property name by appending the index with no separator, so UserGroup(3) reads
      /// "userGroup3"; null when that property is missing, not Ok or null.
      /// </summary>
      internal int? UserGroup(int index)
      {
         return GetIntPropertyNullable("userGroup" + index);
      }

      internal int USERM_USEEXTSHUNT
      {
         get { return GetIntProperty("USERM_USEEXTSHUNT"); }
      }

      internal int USERM_SELECTMODEAREAAG
      {
         get { return GetIntProperty("USERM_SELECTMODEAREAAG"); }
      }

      internal int? USERM_DOORGROUP
      {
         get { return GetIntPropertyNullable("USERM_DOORGROUP"); }
      }

      internal int USERM_PRIVILEGE_OPT
      {
         get { return GetIntProperty("USERM_PRIVILEGE_OPT"); }
      }

      internal int USERM_TRACE_OPT
      {
         get { return GetIntProperty("USERM_TRACE_OPT"); }
      }

      internal int USERM_ACCESSTYPE
      {
         get { return GetIntProperty("USERM_ACCESSTYPE"); }
      }

      internal int? USERM_FLOORGROUP
      {
         get { return GetIntPropertyNullable("USERM_FLOORGROUP"); }
      }

      internal string Name
      {
         get { return GetStringProperty("name"); }
      }
   }
}
