/*
 * Snapshots a keypad status message at construction: the object ID plus sixteen RASEV_ flags, each
 * stored in a dictionary under its own property name. The flags come from GetBoolProperty, so
 * every stored value is true or false, never null. False also covers a flag that is missing or not
 * Ok.
 */
using System.Collections.Generic;
using Ace;
using LANBENEX.Managed.Common.Ats;

namespace LANBENEX.Managed.Ats.Response
{
    class AtsStatKeypad : AtsResponse
    {
        private readonly int objectID;
        private readonly Dictionary<string, bool?> data = new Dictionary<string, bool?>();

        internal AtsStatKeypad(IMessage keypadStatResponse)
            : base(keypadStatResponse, "returnSTAT.RAS")
        {
            // -1 when the objectID property is missing, not Ok or null.
            objectID = GetIntProperty("objectID");
            // Dictionary.Add throws on a repeated key, so each name may appear only once in this
            // list.
            data.Add("RASEV_OFFLINE", GetBoolProperty("RASEV_OFFLINE"));
            data.Add("RASEV_RTE", GetBoolProperty("RASEV_RTE"));
            data.Add("RASEV_CODETAMPER", GetBoolProperty("RASEV_CODETAMPER"));
            data.Add("RASEV_TAMPER", GetBoolProperty("RASEV_TAMPER"));
            data.Add("RASEV_DURESS", GetBoolProperty("RASEV_DURESS"));
            data.Add("RASEV_CARD", GetBoolProperty("RASEV_CARD"));
            data.Add("RASEV_PIN", GetBoolProperty("RASEV_PIN"));
            data.Add("RASEV_DOORACC", GetBoolProperty("RASEV_DOORACC"));
            data.Add("RASEV_LOCKED", GetBoolProperty("RASEV_LOCKED"));
            data.Add("RASEV_ISOLATE", GetBoolProperty("RASEV_ISOLATE"));
            data.Add("RASEV_DOORBELL", GetBoolProperty("RASEV_DOORBELL"));
            data.Add("RASEV_CARDV", GetBoolProperty("RASEV_CARDV"));
            data.Add("RASEV_EXIT_START", GetBoolProperty("RASEV_EXIT_START"));
            data.Add("RASEV_ENTRY_STOPPED", GetBoolProperty("RASEV_ENTRY_STOPPED"));
            data.Add("RASEV_UNKNOWN_CARD", GetBoolProperty("RASEV_UNKNOWN_CARD"));
            data.Add("RASEV_SCHDL", GetBoolProperty("RASEV_SCHDL"));
        }

        public int ObjectID
        {
            get { return objectID; }
        }

        /// <summary>
        /// Returns the same dictionary the constructor filled, not a copy.
        /// </summary>
        public Dictionary<string, bool?> Data
        {
            get { return data; }
        }
    }
}
