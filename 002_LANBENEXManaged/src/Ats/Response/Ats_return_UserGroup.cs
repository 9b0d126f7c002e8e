/*
 * Reads a user group record from a return.UserGroup message: index, name, a condition filter, a
 * type, many UGM_ option values, and per-index area and RAS membership flags. Membership flags are
 * bools that read as false when missing, not Ok or null. The UGM_ options are ints that read as -1
 * in the same cases. Each indexed accessor builds a property name from its argument, and the three
 * accessors do not share one pattern.
 */
using Ace;

namespace LANBENEX.Managed.Ats.Response
{
   class Ats_return_UserGroup : AtsResponse
   {
      public Ats_return_UserGroup(IMessage response)
         : base(response, "return.UserGroup")
      {
      }

      /// <summary>
      /// Inserts a dot before the index, so AreaGroup1(2) reads "AreaGroup1.2"; any status other
      /// than Ok gives false.
      /// </summary>
      internal bool AreaGroup1(int index)
      {
         return GetBoolProperty("AreaGroup1." + index);
      }

      /// <summary>
      /// Returns -1 when the index property is unavailable.
      /// </summary>
      internal int Index
      {
         get { return GetIntProperty("index"); }
      }

      /// <summary>
      /// No separator here: UserGroupArea(2) reads "UserGroupArea2", unlike AreaGroup1.
      /// </summary>
      internal bool UserGroupArea(int index)
      {
         return GetBoolProperty("UserGroupArea" + index);
      }

      /// <summary>
      /// Nullable, so an unavailable filter reads as null rather than -1.
      /// </summary>
      internal int? UgCondFilter
      {
         get { return GetIntPropertyNullable("ugCondFilter"); }
      }

      /// <summary>
      /// Unlike UgCondFilter, the type uses -1 as its missing value.
      /// </summary>
      internal int UgUserGroupType
      {
         get { return GetIntProperty("ugUserGroupType"); }
      }

      /// <summary>
      /// The UGM_ options below are all read as ints. An unavailable option reads as -1, which is
      /// non-zero, so a test for non-zero alone counts it as set; IsPropertyStatusOk separates the
      /// two cases.
      /// </summary>
      internal int UGM_OPT_FULLSET
      {
         get { return GetIntProperty("UGM_OPT_FULLSET"); }
      }

      internal int UGM_OPT_PARTSET
      {
         get { return GetIntProperty("UGM_OPT_PARTSET"); }
      }

      internal int UGM_OPT_UNSET
      {
         get { return GetIntProperty("UGM_OPT_UNSET"); }
      }

      internal int UGM_OPT_INHIBIT
      {
         get { return GetIntProperty("UGM_OPT_INHIBIT"); }
      }

      internal int UGM_OPT_ISOLATE
      {
         get { return GetIntProperty("UGM_OPT_ISOLATE"); }
      }

      internal int UGM_OPT_TIMEDATE
      {
         get { return GetIntProperty("UGM_OPT_TIMEDATE"); }
      }
      
      internal int UGM_OPT_CUSER
      {
         get { return GetIntProperty("UGM_OPT_CUSER"); }
      }
      
      internal int UGM_OPT_FSET
      {
         get { return GetIntProperty("UGM_OPT_FSET"); }
      }
      
      internal int UGM_OPT_CHGPIN
      {
         get { return GetIntProperty("UGM_OPT_CHGPIN"); }
      }
      
      internal int UGM_OPT_WALK
      {
         get { return GetIntProperty("UGM_OPT_WALK"); }
      }
      
      internal int UGM_OPT_ENGRESET
      {
         get { return GetIntProperty("UGM_OPT_ENGRESET"); }
      }
      
      internal int UGM_OPT_DURESS
      {
         get { return GetIntProperty("UGM_OPT_DURESS"); }
      }
      
      internal int UGM_OPT_TESTREP
      {
         get { return GetIntProperty("UGM_OPT_TESTREP"); }
      }
      
      internal int UGM_OPT_COMM
      {
         get { return GetIntProperty("UGM_OPT_COMM"); }
      }
      
      internal int UGM_OPT_CLEANER
      {
         get { return GetIntProperty("UGM_OPT_CLEANER"); }
      }
      
      /// <summary>
      /// UGM_AREA_LIST and UGM_CP_MODE use the same int reading with a -1 fallback.
      /// </summary>
      internal int UGM_AREA_LIST
      {
         get { return GetIntProperty("UGM_AREA_LIST"); }
      }
      
      internal int UGM_CP_MODE
      {
         get { return GetIntProperty("UGM_CP_MODE"); }
      }
      
      internal int UGM_OPT_MENUACC
      {
         get { return GetIntProperty("UGM_OPT_MENUACC"); }
      }
      
      internal int UGM_OPT_INSTACC
      {
         get { return GetIntProperty("UGM_OPT_INSTACC"); }
      }
      
      internal int UGM_OPT_VSTOP
      {
         get { return GetIntProperty("UGM_OPT_VSTOP"); }
      }
      
      internal int UGM_OPT_LOGSACC
      {
         get { return GetIntProperty("UGM_OPT_LOGSACC"); }
      }
      
      internal int UGM_OPT_SMSREP
      {
         get { return GetIntProperty("UGM_OPT_SMSREP"); }
      }
      
      internal int UGM_OPT_SMSCTRL
      {
         get { return GetIntProperty("UGM_OPT_SMSCTRL"); }
      }
      
      internal int UGM_OPT_NOPCLREP
      {
         get { return GetIntProperty("UGM_OPT_NOPCLREP"); }
      }
      
      internal int UGM_OPT_SCHDLMODE
      {
         get { return GetIntProperty("UGM_OPT_SCHDLMODE"); }
      }
      
      internal int UGM_OPT_FOBS
      {
         get { return GetIntProperty("UGM_OPT_FOBS"); }
      }
      
      internal int UGM_OPT_PARTSET2
      {
         get { return GetIntProperty("UGM_OPT_PARTSET2"); }
      }
      
      /// <summary>
      /// Same name pattern as UserGroupArea, so UserGroupRas(4) reads "UserGroupRas4"; false when
      /// unavailable.
      /// </summary>
      internal bool UserGroupRas(int index)
      {
         return GetBoolProperty("UserGroupRas" + index);
      }
      
      internal int UGM_OPT_PICT_PRIVMODE
      {
         get { return GetIntProperty("UGM_OPT_PICT_PRIVMODE"); }
      }
      
      internal int UGM_OPT_PICT_DELETION
      {
         get { return GetIntProperty("UGM_OPT_PICT_DELETION"); }
      }
      
      internal int UGM_OPT_CSACC
      {
         get { return GetIntProperty("UGM_OPT_CSACC"); }
      }
      
      internal int UGM_OPT_SHUNT
      {
         get { return GetIntProperty("UGM_OPT_SHUNT"); }
      }
      
      internal int UGM_DOOR_CTRL
      {
         get { return GetIntProperty("UGM_DOOR_CTRL"); }
      }
      
      internal int UGM_REGION_CTRL
      {
         get { return GetIntProperty("UGM_REGION_CTRL"); }
      }
      
      internal int UGM_OPT_NOTIF_REP
      {
         get { return GetIntProperty("UGM_OPT_NOTIF_REP"); }
      }
      
      internal int UGM_OPT_NOTIF_CTRL
      {
         get { return GetIntProperty("UGM_OPT_NOTIF_CTRL"); }
      }
      
      internal int UGM_OPT_RESET_ONLY
      {
         get { return GetIntProperty("UGM_OPT_RESET_ONLY"); }
      }

      /// <summary>
      /// Trailing NUL characters are trimmed, and an unavailable name is an empty string.
      /// </summary>
      internal string Name
      {
         get { return GetStringProperty("name"); }
      }
   }
}
