/*
 * Flat record of the privileges an Ats user holds in one area, with one public field per UGP_
 * value. Both constructors are internal, so only code in this assembly creates instances. The
 * parameterless one leaves every flag false and both int fields 0. The other copies each value
 * from an Ats_return_privileges response into the field of the same name, and AreaID into areaID.
 * Callers then read the public fields directly, and nothing here validates them or links them to
 * each other.
 */
using LANBENEX.Managed.Ats;
using LANBENEX.Managed.Ats.Response;

namespace LANBENEX.Managed.Common.Ats {
    public class AtsPrivilege : AtsBase {
        /// <summary>
        /// Area these privileges apply to, taken from the response's AreaID; 0 when built with the
        /// parameterless constructor.
        /// </summary>
        public int areaID;
        public bool UGP_FULLSET;
        public bool UGP_PARTSET;
        public bool UGP_UNSET;
        public bool UGP_INHIBIT;
        public bool UGP_ISOLATE;
        public bool UGP_TIMEDATE;
        /// <summary>
        /// One of only two int fields among the flags, so it carries a number from the response
        /// rather than a yes/no; 0 by default.
        /// </summary>
        public int UGP_CUSER;
        public bool UGP_FSET;
        public bool UGP_CHGPIN;
        public bool UGP_WALK;
        public bool UGP_ENGRESET;
        public bool UGP_DURESS;
        public bool UGP_TESTREP;
        public bool UGP_COMM;
        public bool UGP_CLEANER;
        public bool UGP_AREALIST;
        public bool UGP_MENUACC;
        public bool UGP_INSTACC;
        public bool UGP_VSTOP;
        public bool UGP_LOGSACC;
        public bool UGP_SMSREP;
        public bool UGP_SMSCTRL;
        public bool UGP_NOPCLREP;
        /// <summary>
        /// The second int field beside UGP_CUSER; it is copied as a number, not a flag, and stays 0
        /// if no response was given.
        /// </summary>
        public int UGP_CARDPIN;
        public bool UGP_PARTSET2;
        public bool UGP_ATM;
        public bool UGP_GUARD;
        public bool UGP_SUPERV;
        public bool UGP_INSTALLER;
        public bool UGP_BANK_RESET;
        public bool UGP_LOG;
        public bool UGP_SCHDLVMODE;
        public bool UGP_SCHDLVCMODE;
        public bool UGP_FOBS;
        public bool UGP_PICT_PRIVMODE;
        public bool UGP_PICT_DELETION;
        public bool UGP_CSACC;
        public bool UGP_SHUNT;
        public bool UGP_DOOR_CTRL;
        public bool UGP_REGION_CTRL;
        public bool UGP_NOTIF_REP;
        public bool UGP_NOTIF_CTRL;

        /// <summary>
        /// Leaves every flag false and both ints 0, so an instance built this way grants nothing
        /// until its fields are set by hand.
        /// </summary>
        internal AtsPrivilege() : base() {
        }

        /// <summary>
        /// Copies each response property straight into its field with no conversion or checks; all
        /// fields are value types, so later changes to this object do not touch the response.
        /// </summary>
        internal AtsPrivilege(Ats_return_privileges atsResponse_return_privileges) : base() {
            this.areaID = atsResponse_return_privileges.AreaID;
            // Assignments follow the field declaration order; a new flag needs both a field above
            // and a line here, or it stays false.
            this.UGP_FULLSET = atsResponse_return_privileges.UGP_FULLSET;
            this.UGP_PARTSET = atsResponse_return_privileges.UGP_PARTSET;
            this.UGP_UNSET = atsResponse_return_privileges.UGP_UNSET;
            this.UGP_INHIBIT = atsResponse_return_privileges.UGP_INHIBIT;
            this.UGP_ISOLATE = atsResponse_return_privileges.UGP_ISOLATE;
            this.UGP_TIMEDATE = atsResponse_return_privileges.UGP_TIMEDATE;
            this.UGP_CUSER = atsResponse_return_privileges.UGP_CUSER;
            this.UGP_FSET = atsResponse_return_privileges.UGP_FSET;
            this.UGP_CHGPIN = atsResponse_return_privileges.UGP_CHGPIN;
            this.UGP_WALK = atsResponse_return_privileges.UGP_WALK;
            this.UGP_ENGRESET = atsResponse_return_privileges.UGP_ENGRESET;
            this.UGP_DURESS = atsResponse_return_privileges.UGP_DURESS;
            this.UGP_TESTREP = atsResponse_return_privileges.UGP_TESTREP;
            this.UGP_COMM = atsResponse_return_privileges.UGP_COMM;
            this.UGP_CLEANER = atsResponse_return_privileges.UGP_CLEANER;
            this.UGP_AREALIST = atsResponse_return_privileges.UGP_AREALIST;
            this.UGP_MENUACC = atsResponse_return_privileges.UGP_MENUACC;
            this.UGP_INSTACC = atsResponse_return_privileges.UGP_INSTACC;
            this.UGP_VSTOP = atsResponse_return_privileges.UGP_VSTOP;
            this.UGP_LOGSACC = atsResponse_return_privileges.UGP_LOGSACC;
            this.UGP_SMSREP = atsResponse_return_privileges.UGP_SMSREP;
            this.UGP_SMSCTRL = atsResponse_return_privileges.UGP_SMSCTRL;
            this.UGP_NOPCLREP = atsResponse_return_privileges.UGP_NOPCLREP;
            this.UGP_CARDPIN = atsResponse_return_privileges.UGP_CARDPIN;
            this.UGP_PARTSET2 = atsResponse_return_privileges.UGP_PARTSET2;
            this.UGP_ATM = atsResponse_return_privileges.UGP_ATM;
            this.UGP_GUARD = atsResponse_return_privileges.UGP_GUARD;
            this.UGP_SUPERV = atsResponse_return_privileges.UGP_SUPERV;
            this.UGP_INSTALLER = atsResponse_return_privileges.UGP_INSTALLER;
            this.UGP_BANK_RESET = atsResponse_return_privileges.UGP_BANK_RESET;
            this.UGP_LOG = atsResponse_return_privileges.UGP_LOG;
            this.UGP_SCHDLVMODE = atsResponse_return_privileges.UGP_SCHDLVMODE;
            this.UGP_SCHDLVCMODE = atsResponse_return_privileges.UGP_SCHDLVCMODE;
            this.UGP_FOBS = atsResponse_return_privileges.UGP_FOBS;
            this.UGP_PICT_PRIVMODE = atsResponse_return_privileges.UGP_PICT_PRIVMODE;
            this.UGP_PICT_DELETION = atsResponse_return_privileges.UGP_PICT_DELETION;
            this.UGP_CSACC = atsResponse_return_privileges.UGP_CSACC;
            this.UGP_SHUNT = atsResponse_return_privileges.UGP_SHUNT;
            this.UGP_DOOR_CTRL = atsResponse_return_privileges.UGP_DOOR_CTRL;
            this.UGP_REGION_CTRL = atsResponse_return_privileges.UGP_REGION_CTRL;
            this.UGP_NOTIF_REP = atsResponse_return_privileges.UGP_NOTIF_REP;
            this.UGP_NOTIF_CTRL = atsResponse_return_privileges.UGP_NOTIF_CTRL;
        }
    }
}
