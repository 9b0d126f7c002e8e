/*
 * Turns a "returnSTAT.AREA" reply into a dictionary of 102 AREV_ flags keyed by their property
 * names, filled once in the constructor and exposed through Data. Unlike the other status replies,
 * these flags are read with GetBoolProperty rather than the nullable getter, and each result goes
 * into a bool? slot. The object ID is read into a field as well.
 */
using System.Collections.Generic;
using Ace;
using LANBENEX.Managed.Common;

namespace LANBENEX.Managed.Ats.Response
{
    internal class Ats_returnSTAT_AREA : AtsResponse
    {
        /// <summary>
        /// Read from the reply's objectID property at the start of construction, before any flag.
        /// </summary>
        private readonly int objectID;
        /// <summary>
        /// Created together with the object, so Data is never null; after construction it holds the
        /// 102 keys added below.
        /// </summary>
        private readonly Dictionary<string, bool?> data = new Dictionary<string, bool?>();

        /// <summary>
        /// Each line reads one property and adds it under the identical string as key.
        /// Dictionary.Add throws ArgumentException on a repeated key, so a new flag needs a name
        /// that is not already listed.
        /// </summary>
        internal Ats_returnSTAT_AREA(IMessage areaStatResponse) : base(areaStatResponse, "returnSTAT.AREA")
        {
            this.objectID = GetIntProperty("objectID");
            // The first group is FULLSET, PARTSET and UNSET; PARTSET2 comes much later, not here.
            this.data.Add("AREV_FULLSET", GetBoolProperty("AREV_FULLSET"));
            this.data.Add("AREV_PARTSET", GetBoolProperty("AREV_PARTSET"));
            this.data.Add("AREV_UNSET", GetBoolProperty("AREV_UNSET"));
            // From ALARM on, each base flag is followed by variants that insert FS, PS, US and FTC
            // before the base word, in that order; FIREDOOR, FIRE, PANIC, MEDICAL, TECHNICAL and
            // TAMPER repeat this five-key pattern.
            this.data.Add("AREV_ALARM", GetBoolProperty("AREV_ALARM"));
            this.data.Add("AREV_FSALARM", GetBoolProperty("AREV_FSALARM"));
            this.data.Add("AREV_PSALARM", GetBoolProperty("AREV_PSALARM"));
            this.data.Add("AREV_USALARM", GetBoolProperty("AREV_USALARM"));
            this.data.Add("AREV_FTCALARM", GetBoolProperty("AREV_FTCALARM"));
            this.data.Add("AREV_FIREDOOR", GetBoolProperty("AREV_FIREDOOR"));
            this.data.Add("AREV_FSFIREDOOR", GetBoolProperty("AREV_FSFIREDOOR"));
            this.data.Add("AREV_PSFIREDOOR", GetBoolProperty("AREV_PSFIREDOOR"));
            this.data.Add("AREV_USFIREDOOR", GetBoolProperty("AREV_USFIREDOOR"));
            this.data.Add("AREV_FTCFIREDOOR", GetBoolProperty("AREV_FTCFIREDOOR"));
            this.data.Add("AREV_FIRE", GetBoolProperty("AREV_FIRE"));
            this.data.Add("AREV_FSFIRE", GetBoolProperty("AREV_FSFIRE"));
            this.data.Add("AREV_PSFIRE", GetBoolProperty("AREV_PSFIRE"));
            this.data.Add("AREV_USFIRE", GetBoolProperty("AREV_USFIRE"));
            this.data.Add("AREV_FTCFIRE", GetBoolProperty("AREV_FTCFIRE"));
            this.data.Add("AREV_PANIC", GetBoolProperty("AREV_PANIC"));
            this.data.Add("AREV_FSPANIC", GetBoolProperty("AREV_FSPANIC"));
            this.data.Add("AREV_PSPANIC", GetBoolProperty("AREV_PSPANIC"));
            this.data.Add("AREV_USPANIC", GetBoolProperty("AREV_USPANIC"));
            this.data.Add("AREV_FTCPANIC", GetBoolProperty("AREV_FTCPANIC"));
            this.data.Add("AREV_MEDICAL", GetBoolProperty("AREV_MEDICAL"));
            this.data.Add("AREV_FSMEDICAL", GetBoolProperty("AREV_FSMEDICAL"));
            this.data.Add("AREV_PSMEDICAL", GetBoolProperty("AREV_PSMEDICAL"));
            this.data.Add("AREV_USMEDICAL", GetBoolProperty("AREV_USMEDICAL"));
            this.data.Add("AREV_FTCMEDICAL", GetBoolProperty("AREV_FTCMEDICAL"));
            this.data.Add("AREV_TECHNICAL", GetBoolProperty("AREV_TECHNICAL"));
            this.data.Add("AREV_FSTECHNICAL", GetBoolProperty("AREV_FSTECHNICAL"));
            this.data.Add("AREV_PSTECHNICAL", GetBoolProperty("AREV_PSTECHNICAL"));
            this.data.Add("AREV_USTECHNICAL", GetBoolProperty("AREV_USTECHNICAL"));
            this.data.Add("AREV_FTCTECHNICAL", GetBoolProperty("AREV_FTCTECHNICAL"));
            this.data.Add("AREV_TAMPER", GetBoolProperty("AREV_TAMPER"));
            this.data.Add("AREV_FSTAMPER", GetBoolProperty("AREV_FSTAMPER"));
            this.data.Add("AREV_PSTAMPER", GetBoolProperty("AREV_PSTAMPER"));
            this.data.Add("AREV_USTAMPER", GetBoolProperty("AREV_USTAMPER"));
            this.data.Add("AREV_FTCTAMPER", GetBoolProperty("AREV_FTCTAMPER"));
            // DOORBELL breaks the pattern: it has only PS and US variants, so there are three keys
            // instead of five.
            this.data.Add("AREV_DOORBELL", GetBoolProperty("AREV_DOORBELL"));
            this.data.Add("AREV_PSDOORBELL", GetBoolProperty("AREV_PSDOORBELL"));
            this.data.Add("AREV_USDOORBELL", GetBoolProperty("AREV_USDOORBELL"));
            // The ZN keys that start here run to ZNTAMPER, but more ZN keys appear further down
            // (ZNINH_LIMIT, ZNDSHUNT, ZNSHUNT, ZNMAINSFAIL, ZNJAMFAIL), so the list is not grouped
            // strictly by prefix.
            this.data.Add("AREV_ZNACTIVE", GetBoolProperty("AREV_ZNACTIVE"));
            this.data.Add("AREV_ZNINHIBIT", GetBoolProperty("AREV_ZNINHIBIT"));
            this.data.Add("AREV_ZNISOLATE", GetBoolProperty("AREV_ZNISOLATE"));
            this.data.Add("AREV_ZNFAULT", GetBoolProperty("AREV_ZNFAULT"));
            this.data.Add("AREV_ZNAM", GetBoolProperty("AREV_ZNAM"));
            this.data.Add("AREV_ZNTAMPER", GetBoolProperty("AREV_ZNTAMPER"));
            this.data.Add("AREV_RASTAMPER", GetBoolProperty("AREV_RASTAMPER"));
            this.data.Add("AREV_RASFAULT", GetBoolProperty("AREV_RASFAULT"));
            this.data.Add("AREV_DGPTAMPER", GetBoolProperty("AREV_DGPTAMPER"));
            this.data.Add("AREV_DGPFAULT", GetBoolProperty("AREV_DGPFAULT"));
            // DURESS returns to the full five-key pattern used for ALARM.
            this.data.Add("AREV_DURESS", GetBoolProperty("AREV_DURESS"));
            this.data.Add("AREV_FSDURESS", GetBoolProperty("AREV_FSDURESS"));
            this.data.Add("AREV_PSDURESS", GetBoolProperty("AREV_PSDURESS"));
            this.data.Add("AREV_USDURESS", GetBoolProperty("AREV_USDURESS"));
            this.data.Add("AREV_FTCDURESS", GetBoolProperty("AREV_FTCDURESS"));
            // From CODETAMPER onward every key is a single flag with no FS, PS, US or FTC variant.
            this.data.Add("AREV_CODETAMPER", GetBoolProperty("AREV_CODETAMPER"));
            this.data.Add("AREV_ENTRY", GetBoolProperty("AREV_ENTRY"));
            this.data.Add("AREV_EXIT", GetBoolProperty("AREV_EXIT"));
            this.data.Add("AREV_EXITFAULT", GetBoolProperty("AREV_EXITFAULT"));
            this.data.Add("AREV_RTS", GetBoolProperty("AREV_RTS"));
            this.data.Add("AREV_SETOK", GetBoolProperty("AREV_SETOK"));
            this.data.Add("AREV_SETFAULT", GetBoolProperty("AREV_SETFAULT"));
            this.data.Add("AREV_UNSETOK", GetBoolProperty("AREV_UNSETOK"));
            this.data.Add("AREV_ALARMACK", GetBoolProperty("AREV_ALARMACK"));
            this.data.Add("AREV_FIRERESET", GetBoolProperty("AREV_FIRERESET"));
            this.data.Add("AREV_WALK", GetBoolProperty("AREV_WALK"));
            this.data.Add("AREV_WALKZNACTV", GetBoolProperty("AREV_WALKZNACTV"));
            this.data.Add("AREV_AALARM", GetBoolProperty("AREV_AALARM"));
            this.data.Add("AREV_BALARM", GetBoolProperty("AREV_BALARM"));
            this.data.Add("AREV_ISIREN", GetBoolProperty("AREV_ISIREN"));
            this.data.Add("AREV_ESIREN", GetBoolProperty("AREV_ESIREN"));
            this.data.Add("AREV_STROBE", GetBoolProperty("AREV_STROBE"));
            this.data.Add("AREV_BUZZER", GetBoolProperty("AREV_BUZZER"));
            this.data.Add("AREV_AMRESET", GetBoolProperty("AREV_AMRESET"));
            this.data.Add("AREV_PARTSET2", GetBoolProperty("AREV_PARTSET2"));
            this.data.Add("AREV_WARNING", GetBoolProperty("AREV_WARNING"));
            this.data.Add("AREV_AUTOARM", GetBoolProperty("AREV_AUTOARM"));
            this.data.Add("AREV_HAALARM", GetBoolProperty("AREV_HAALARM"));
            this.data.Add("AREV_HBALARM", GetBoolProperty("AREV_HBALARM"));
            // These three are the only keys with a second underscore after AREV_, so code that
            // splits names on '_' has to allow for them.
            this.data.Add("AREV_ZNINH_LIMIT", GetBoolProperty("AREV_ZNINH_LIMIT"));
            this.data.Add("AREV_ZNISOL_LIMIT", GetBoolProperty("AREV_ZNISOL_LIMIT"));
            this.data.Add("AREV_ZNSHT_LIMIT", GetBoolProperty("AREV_ZNSHT_LIMIT"));
            this.data.Add("AREV_ISOLLIMITFAULT", GetBoolProperty("AREV_ISOLLIMITFAULT"));
            this.data.Add("AREV_ATMDELAY", GetBoolProperty("AREV_ATMDELAY"));
            this.data.Add("AREV_ATMTIME", GetBoolProperty("AREV_ATMTIME"));
            this.data.Add("AREV_ATMWARNTIME", GetBoolProperty("AREV_ATMWARNTIME"));
            this.data.Add("AREV_ATMEXTTIME", GetBoolProperty("AREV_ATMEXTTIME"));
            this.data.Add("AREV_ZNDSHUNT", GetBoolProperty("AREV_ZNDSHUNT"));
            this.data.Add("AREV_ZNDSHUNTWARN", GetBoolProperty("AREV_ZNDSHUNTWARN"));
            this.data.Add("AREV_UNSETDELAYED", GetBoolProperty("AREV_UNSETDELAYED"));
            this.data.Add("AREV_PROHIBITUNSET", GetBoolProperty("AREV_PROHIBITUNSET"));
            this.data.Add("AREV_ZNSHUNT", GetBoolProperty("AREV_ZNSHUNT"));
            this.data.Add("AREV_SHUNTFAULT", GetBoolProperty("AREV_SHUNTFAULT"));
            this.data.Add("AREV_SENSRESET", GetBoolProperty("AREV_SENSRESET"));
            this.data.Add("AREV_SCHDL", GetBoolProperty("AREV_SCHDL"));
            this.data.Add("AREV_READERTAMPER", GetBoolProperty("AREV_READERTAMPER"));
            this.data.Add("AREV_VOCTAMPER", GetBoolProperty("AREV_VOCTAMPER"));
            this.data.Add("AREV_VOCFAULT", GetBoolProperty("AREV_VOCFAULT"));
            this.data.Add("AREV_ZNMAINSFAIL", GetBoolProperty("AREV_ZNMAINSFAIL"));
            this.data.Add("AREV_ZNJAMFAIL", GetBoolProperty("AREV_ZNJAMFAIL"));
            // FAULTACK is the last of the 102 entries; lookups go by key, so the position of a new
            // entry does not affect readers.
            this.data.Add("AREV_FAULTACK", GetBoolProperty("AREV_FAULTACK"));
        }

        /// <summary>
        /// Returns the dictionary itself, not a copy, so a caller that changes it changes what
        /// every later reader of this object sees.
        /// </summary>
        public Dictionary<string, bool?> Data => this.data;
    }
}
