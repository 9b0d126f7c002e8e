/*
 * Models an Ats user and a user group as mutable records, created with a few identifying values
 * and then filled from panel responses through Parse. AtsUser reads Ats_return_User and turns up
 * to eight group slots into UserGroupList. AtsUserGroup reads Ats_return_UserGroup and turns
 * indexed boolean properties into lists of the 1-based indices that are set. Both Parse methods
 * clear their lists before refilling them, so a second call replaces the contents instead of
 * appending. Int fields default to -1 and nullable ones to null until Parse runs.
 */
using LANBENEX.Managed.Ats.Response;
using LANBENEX.Managed.Common.Ats;
using System;
using System.Collections.Generic;

namespace LANBENEX.Managed.Common.Ats {
    /// <summary>
    /// Index and UserId start out equal; Parse can set them apart from the response.
    /// </summary>
    public class AtsUser : AtsBase {
        public int Index = 0;
        public string Name = "";        
        public int UserId = 0;
        /// <summary>
        /// This field and the USERM_ ints default to -1 until Parse runs; USERM_DOORGROUP and
        /// USERM_FLOORGROUP default to null instead.
        /// </summary>
        public int UserLanguage = -1;
        public List<int> UserGroupList;
        public int USERM_USEEXTSHUNT = -1;
        public int USERM_SELECTMODEAREAAG = -1;
        public Nullable<int> USERM_DOORGROUP = null;
        public int USERM_PRIVILEGE_OPT = -1;
        public int USERM_TRACE_OPT = -1;
        public int USERM_ACCESSTYPE = -1;
        public int? USERM_FLOORGROUP = null;

        /// <summary>
        /// Parse never fills this field and resets it to null, so a value set here lasts only until
        /// the next Parse.
        /// </summary>
        public string Pin = null;

        /// <summary>
        /// userId is used for both Index and UserId; the group list starts empty, so Parse and
        /// callers can use it without a null check.
        /// </summary>
        public AtsUser(int userId, string name) {
            this.Index = userId;
            this.Name = name;
            this.UserId = userId;

            this.UserGroupList = new List<int>();
        }

        /// <summary>
        /// Overwrites every field from the response, including the Index and Name given to the
        /// constructor, and discards any Pin.
        /// </summary>
        internal void Parse(Ats_return_User atsResponse_return_User) {
            Index = atsResponse_return_User.Index;
            UserId = atsResponse_return_User.UserID;
            UserLanguage = atsResponse_return_User.UserLanguage;

            // Cleared first so that a second Parse does not append to the groups from the first.
            this.UserGroupList.Clear();
            // Slots 1 to 8 are read in order and a null slot is skipped, so slots 2 and 5 holding
            // groups 10 and 3 give [10, 3] with no gaps.
            for (int idx = 1; idx <= 8; idx++) {
                var groupID = atsResponse_return_User.UserGroup(idx);
                if (groupID != null) {
                    this.UserGroupList.Add((int)groupID);
                }
            }

            USERM_USEEXTSHUNT = atsResponse_return_User.USERM_USEEXTSHUNT;
            USERM_SELECTMODEAREAAG = atsResponse_return_User.USERM_SELECTMODEAREAAG;
            // This field is nullable like USERM_FLOORGROUP, so a null in the response passes
            // through unchanged and does not become -1.
            USERM_DOORGROUP = atsResponse_return_User.USERM_DOORGROUP;
            USERM_PRIVILEGE_OPT = atsResponse_return_User.USERM_PRIVILEGE_OPT;
            USERM_TRACE_OPT = atsResponse_return_User.USERM_TRACE_OPT;
            USERM_ACCESSTYPE = atsResponse_return_User.USERM_ACCESSTYPE;
            USERM_FLOORGROUP = atsResponse_return_User.USERM_FLOORGROUP;

            Name = atsResponse_return_User.Name;

            // Pin is cleared on every parse, so callers that need it must set it again after
            // reading a user.
            Pin = null;
        }
    }

    /// <summary>
    /// Holds a user group's area and Ras membership as lists of indices, plus UGM_ options as ints
    /// that stay -1 until Parse runs.
    /// </summary>
    public class AtsUserGroup : AtsBase {
        /// <summary>
        /// 1-based indices from 1 to 64 whose AreaGroup1 property was both readable and true.
        /// </summary>
        public List<int> AreaGroup1List;
        public int Index = -1;
        /// <summary>
        /// 1-based area indices from 1 to 64 that are set for this group, filled the same way.
        /// </summary>
        public List<int> UserGroupAreaList;
        public int? ugCondFilter = null;
        public int ugUserGroupType = -1;
        public int UGM_OPT_FULLSET = -1;
        public int UGM_OPT_PARTSET = -1;
        public int UGM_OPT_UNSET = -1;
        public int UGM_OPT_INHIBIT = -1;
        public int UGM_OPT_ISOLATE = -1;
        public int UGM_OPT_TIMEDATE = -1;
        public int UGM_OPT_CUSER = -1;
        public int UGM_OPT_FSET = -1;
        public int UGM_OPT_CHGPIN = -1;
        public int UGM_OPT_WALK = -1;
        public int UGM_OPT_ENGRESET = -1;
        public int UGM_OPT_DURESS = -1;
        public int UGM_OPT_TESTREP = -1;
        public int UGM_OPT_COMM = -1;
        public int UGM_OPT_CLEANER = -1;
        public int UGM_AREA_LIST = -1;
        public int UGM_CP_MODE = -1;
        public int UGM_OPT_MENUACC = -1;
        public int UGM_OPT_INSTACC = -1;
        public int UGM_OPT_VSTOP = -1;
        public int UGM_OPT_LOGSACC = -1;
        public int UGM_OPT_SMSREP = -1;
        public int UGM_OPT_SMSCTRL = -1;
        public int UGM_OPT_NOPCLREP = -1;
        public int UGM_OPT_SCHDLMODE = -1;
        public int UGM_OPT_FOBS = -1;
        public int UGM_OPT_PARTSET2 = -1;
        /// <summary>
        /// 1-based indices from 1 to 32 taken from the UserGroupRas properties.
        /// </summary>
        public List<int> UserGroupRas;
        public int UGM_OPT_PICT_PRIVMODE = -1;
        public int UGM_OPT_PICT_DELETION = -1;
        public int UGM_OPT_CSACC = -1;
        public int UGM_OPT_SHUNT = -1;
        public int UGM_DOOR_CTRL = -1;
        public int UGM_REGION_CTRL = -1;
        public int UGM_OPT_NOTIF_REP = -1;
        public int UGM_OPT_NOTIF_CTRL = -1;
        public int UGM_OPT_RESET_ONLY = -1;
        public string Name = null;

        /// <summary>
        /// All three lists start empty, so Parse can Clear them and callers can iterate them before
        /// any parse.
        /// </summary>
        public AtsUserGroup(int index, string name) {
            AreaGroup1List = new List<int>();
            Index = index;
            UserGroupAreaList = new List<int>();
            UserGroupRas = new List<int>();
            Name = name;
        }

        internal void Parse(LANBENEX.Managed.Ats.Response.Ats_return_UserGroup atsResponse_return_UserGroup) {
            AreaGroup1List.Clear();
            // An index counts only when its status is ok and its value is true. For example,
            // ok-and-true at 3 and 7 gives [3, 7], and a true value whose status is not ok is left
            // out.
            for (int idx = 1; idx <= 64; idx++) {
                // && short-circuits, so AreaGroup1(idx) is read only after the status check
                // passes; the status key here is "AreaGroup1." plus the index, with a dot.
                if (atsResponse_return_UserGroup.IsPropertyStatusOk("AreaGroup1." + idx) && atsResponse_return_UserGroup.AreaGroup1(idx)) {
                    AreaGroup1List.Add(idx);
                }
            }

            // Replaced by the response's index, so the constructor's index holds only until the
            // first Parse.
            Index = atsResponse_return_UserGroup.Index;

            UserGroupAreaList.Clear();
            for (int idx = 1; idx <= 64; idx++) {
                // The status key here is "UserGroupArea" plus the index with no separator, e.g.
                // "UserGroupArea12".
                if (atsResponse_return_UserGroup.IsPropertyStatusOk("UserGroupArea" + idx) && atsResponse_return_UserGroup.UserGroupArea(idx)) {
                    UserGroupAreaList.Add(idx);
                }
            }

            // ugCondFilter is nullable and may stay null; the options that follow are plain ints
            // copied as given.
            ugCondFilter = atsResponse_return_UserGroup.UgCondFilter;
            ugUserGroupType = atsResponse_return_UserGroup.UgUserGroupType;
            UGM_OPT_FULLSET = atsResponse_return_UserGroup.UGM_OPT_FULLSET;
            UGM_OPT_PARTSET = atsResponse_return_UserGroup.UGM_OPT_PARTSET;
            UGM_OPT_UNSET = atsResponse_return_UserGroup.UGM_OPT_UNSET;
            UGM_OPT_INHIBIT = atsResponse_return_UserGroup.UGM_OPT_INHIBIT;
            UGM_OPT_ISOLATE = atsResponse_return_UserGroup.UGM_OPT_ISOLATE;
            UGM_OPT_TIMEDATE = atsResponse_return_UserGroup.UGM_OPT_TIMEDATE;
            UGM_OPT_CUSER = atsResponse_return_UserGroup.UGM_OPT_CUSER;
            UGM_OPT_FSET = atsResponse_return_UserGroup.UGM_OPT_FSET;
            UGM_OPT_CHGPIN = atsResponse_return_UserGroup.UGM_OPT_CHGPIN;
            UGM_OPT_WALK = atsResponse_return_UserGroup.UGM_OPT_WALK;
            UGM_OPT_ENGRESET = atsResponse_return_UserGroup.UGM_OPT_ENGRESET;
            UGM_OPT_DURESS = atsResponse_return_UserGroup.UGM_OPT_DURESS;
            UGM_OPT_TESTREP = atsResponse_return_UserGroup.UGM_OPT_TESTREP;
            UGM_OPT_COMM = atsResponse_return_UserGroup.UGM_OPT_COMM;
            UGM_OPT_CLEANER = atsResponse_return_UserGroup.UGM_OPT_CLEANER;
            UGM_AREA_LIST = atsResponse_return_UserGroup.UGM_AREA_LIST;
            UGM_CP_MODE = atsResponse_return_UserGroup.UGM_CP_MODE;
            UGM_OPT_MENUACC = atsResponse_return_UserGroup.UGM_OPT_MENUACC;
            UGM_OPT_INSTACC = atsResponse_return_UserGroup.UGM_OPT_INSTACC;
            UGM_OPT_VSTOP = atsResponse_return_UserGroup.UGM_OPT_VSTOP;
            UGM_OPT_LOGSACC = atsResponse_return_UserGroup.UGM_OPT_LOGSACC;
            UGM_OPT_SMSREP = atsResponse_return_UserGroup.UGM_OPT_SMSREP;
            UGM_OPT_SMSCTRL = atsResponse_return_UserGroup.UGM_OPT_SMSCTRL;
            UGM_OPT_NOPCLREP = atsResponse_return_UserGroup.UGM_OPT_NOPCLREP;
            UGM_OPT_SCHDLMODE = atsResponse_return_UserGroup.UGM_OPT_SCHDLMODE;
            UGM_OPT_FOBS = atsResponse_return_UserGroup.UGM_OPT_FOBS;
            UGM_OPT_PARTSET2 = atsResponse_return_UserGroup.UGM_OPT_PARTSET2;

            UserGroupRas.Clear();
            // Only 32 slots here, against 64 for the two area lists.
            for (int idx = 1; idx <= 32; idx++) {
                if (atsResponse_return_UserGroup.IsPropertyStatusOk("UserGroupRas" + idx) && atsResponse_return_UserGroup.UserGroupRas(idx)) {
                    UserGroupRas.Add(idx);
                }
            }

            UGM_OPT_PICT_PRIVMODE = atsResponse_return_UserGroup.UGM_OPT_PICT_PRIVMODE;
            UGM_OPT_PICT_DELETION = atsResponse_return_UserGroup.UGM_OPT_PICT_DELETION;
            UGM_OPT_CSACC = atsResponse_return_UserGroup.UGM_OPT_CSACC;
            UGM_OPT_SHUNT = atsResponse_return_UserGroup.UGM_OPT_SHUNT;
            UGM_DOOR_CTRL = atsResponse_return_UserGroup.UGM_DOOR_CTRL;
            UGM_REGION_CTRL = atsResponse_return_UserGroup.UGM_REGION_CTRL;
            UGM_OPT_NOTIF_REP = atsResponse_return_UserGroup.UGM_OPT_NOTIF_REP;
            UGM_OPT_NOTIF_CTRL = atsResponse_return_UserGroup.UGM_OPT_NOTIF_CTRL;
            UGM_OPT_RESET_ONLY = atsResponse_return_UserGroup.UGM_OPT_RESET_ONLY;
            // Taken last, and it overwrites the constructor's name even when the response's name
            // is null.
            Name = atsResponse_return_UserGroup.Name;
        }
    }
}
