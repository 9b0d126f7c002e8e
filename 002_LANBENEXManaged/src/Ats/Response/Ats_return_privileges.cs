/*
 * Presents a return.privileges panel reply as typed properties: an area id plus one flag per
 * privilege key. Each getter reads the wrapped message again on every access, so repeated reads
 * query the message each time.
 */
using Ace;

namespace LANBENEX.Managed.Ats.Response
{
    internal class Ats_return_privileges : AtsResponse
    {
        /// <summary>
        /// Passes the expected reply id "return.privileges" to the base wrapper.
        /// </summary>
        public Ats_return_privileges(IMessage response) : base(response, "return.privileges")
        { }

        /// <summary>
        /// The area id is read as an integer, unlike most of the entries that follow.
        /// </summary>
        internal int AreaID { get { return GetIntProperty("areaID"); } }
        /// <summary>
        /// Each UGP_ property reads the key of the same name, so renaming a property does not
        /// change the key it reads.
        /// </summary>
        internal bool UGP_FULLSET { get { return GetBoolProperty("UGP_FULLSET"); } }
        internal bool UGP_PARTSET { get { return GetBoolProperty("UGP_PARTSET"); } }
        internal bool UGP_UNSET { get { return GetBoolProperty("UGP_UNSET"); } }
        internal bool UGP_INHIBIT { get { return GetBoolProperty("UGP_INHIBIT"); } }
        internal bool UGP_ISOLATE { get { return GetBoolProperty("UGP_ISOLATE"); } }
        internal bool UGP_TIMEDATE { get { return GetBoolProperty("UGP_TIMEDATE"); } }
        /// <summary>
        /// UGP_CUSER is read as an integer rather than a bool, so a caller cannot treat it as a
        /// simple on/off flag.
        /// </summary>
        internal int UGP_CUSER { get { return GetIntProperty("UGP_CUSER"); } }
        internal bool UGP_FSET { get { return GetBoolProperty("UGP_FSET"); } }
        internal bool UGP_CHGPIN { get { return GetBoolProperty("UGP_CHGPIN"); } }
        internal bool UGP_WALK { get { return GetBoolProperty("UGP_WALK"); } }
        internal bool UGP_ENGRESET { get { return GetBoolProperty("UGP_ENGRESET"); } }
        internal bool UGP_DURESS { get { return GetBoolProperty("UGP_DURESS"); } }
        internal bool UGP_TESTREP { get { return GetBoolProperty("UGP_TESTREP"); } }
        internal bool UGP_COMM { get { return GetBoolProperty("UGP_COMM"); } }
        internal bool UGP_CLEANER { get { return GetBoolProperty("UGP_CLEANER"); } }
        internal bool UGP_AREALIST { get { return GetBoolProperty("UGP_AREALIST"); } }
        internal bool UGP_MENUACC { get { return GetBoolProperty("UGP_MENUACC"); } }
        internal bool UGP_INSTACC { get { return GetBoolProperty("UGP_INSTACC"); } }
        internal bool UGP_VSTOP { get { return GetBoolProperty("UGP_VSTOP"); } }
        internal bool UGP_LOGSACC { get { return GetBoolProperty("UGP_LOGSACC"); } }
        internal bool UGP_SMSREP { get { return GetBoolProperty("UGP_SMSREP"); } }
        internal bool UGP_SMSCTRL { get { return GetBoolProperty("UGP_SMSCTRL"); } }
        internal bool UGP_NOPCLREP { get { return GetBoolProperty("UGP_NOPCLREP"); } }
        /// <summary>
        /// UGP_CARDPIN is read as an integer rather than a bool.
        /// </summary>
        internal int UGP_CARDPIN { get { return GetIntProperty("UGP_CARDPIN"); } }
        /// <summary>
        /// Every remaining entry is a bool read with the same key text as its property name.
        /// </summary>
        internal bool UGP_PARTSET2 { get { return GetBoolProperty("UGP_PARTSET2"); } }
        internal bool UGP_ATM { get { return GetBoolProperty("UGP_ATM"); } }
        internal bool UGP_GUARD { get { return GetBoolProperty("UGP_GUARD"); } }
        internal bool UGP_SUPERV { get { return GetBoolProperty("UGP_SUPERV"); } }
        internal bool UGP_INSTALLER { get { return GetBoolProperty("UGP_INSTALLER"); } }
        internal bool UGP_BANK_RESET { get { return GetBoolProperty("UGP_BANK_RESET"); } }
        internal bool UGP_LOG { get { return GetBoolProperty("UGP_LOG"); } }
        internal bool UGP_SCHDLVMODE { get { return GetBoolProperty("UGP_SCHDLVMODE"); } }
        internal bool UGP_SCHDLVCMODE { get { return GetBoolProperty("UGP_SCHDLVCMODE"); } }
        internal bool UGP_FOBS { get { return GetBoolProperty("UGP_FOBS"); } }
        internal bool UGP_PICT_PRIVMODE { get { return GetBoolProperty("UGP_PICT_PRIVMODE"); } }
        internal bool UGP_PICT_DELETION { get { return GetBoolProperty("UGP_PICT_DELETION"); } }
        internal bool UGP_CSACC { get { return GetBoolProperty("UGP_CSACC"); } }
        internal bool UGP_SHUNT { get { return GetBoolProperty("UGP_SHUNT"); } }
        internal bool UGP_DOOR_CTRL { get { return GetBoolProperty("UGP_DOOR_CTRL"); } }
        internal bool UGP_REGION_CTRL { get { return GetBoolProperty("UGP_REGION_CTRL"); } }
        internal bool UGP_NOTIF_REP { get { return GetBoolProperty("UGP_NOTIF_REP"); } }
        internal bool UGP_NOTIF_CTRL { get { return GetBoolProperty("UGP_NOTIF_CTRL"); } }
    }
}
