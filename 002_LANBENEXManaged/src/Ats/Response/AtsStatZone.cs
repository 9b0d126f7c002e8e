/*
 * Captures a zone status message at construction into a dictionary of twenty-three ZNEV_ flags
 * keyed by property name. Each flag goes through GetBoolProperty, so a missing, null or not-Ok
 * flag is stored as false and no entry is null. Values do not follow later changes to the message,
 * since they are read only once.
 */
using System.Collections.Generic;
using Ace;
using LANBENEX.Managed.Common.Ats;

namespace LANBENEX.Managed.Ats.Response
{
    class AtsStatZone : AtsResponse
    {
        private readonly int objectID;
        private readonly Dictionary<string, bool?> data = new Dictionary<string, bool?>();

        internal AtsStatZone(IMessage zoneStatResponse)
            : base(zoneStatResponse, "returnSTAT.ZONE")
        {
            // Stored with a -1 fallback when the ID is missing, not Ok or null.
            objectID = GetIntProperty("objectID");
            // Each entry is added under the exact property name it was read from, so lookups use
            // names such as ZNEV_ACTIVE; a repeated name would make Add throw.
            data.Add("ZNEV_ACTIVE", GetBoolProperty("ZNEV_ACTIVE"));
            data.Add("ZNEV_TAMPER", GetBoolProperty("ZNEV_TAMPER"));
            data.Add("ZNEV_AM", GetBoolProperty("ZNEV_AM"));
            data.Add("ZNEV_BATTFAIL", GetBoolProperty("ZNEV_BATTFAIL"));
            data.Add("ZNEV_FAULT", GetBoolProperty("ZNEV_FAULT"));
            data.Add("ZNEV_DIRTY", GetBoolProperty("ZNEV_DIRTY"));
            data.Add("ZNEV_SVSHORT", GetBoolProperty("ZNEV_SVSHORT"));
            data.Add("ZNEV_SVLONG", GetBoolProperty("ZNEV_SVLONG"));
            data.Add("ZNEV_INHIBIT", GetBoolProperty("ZNEV_INHIBIT"));
            data.Add("ZNEV_ISOLATE", GetBoolProperty("ZNEV_ISOLATE"));
            data.Add("ZNEV_SOAK", GetBoolProperty("ZNEV_SOAK"));
            data.Add("ZNEV_SET", GetBoolProperty("ZNEV_SET"));
            data.Add("ZNEV_ALARM", GetBoolProperty("ZNEV_ALARM"));
            data.Add("ZNEV_LEARNED", GetBoolProperty("ZNEV_LEARNED"));
            data.Add("ZNEV_PRELEARNED", GetBoolProperty("ZNEV_PRELEARNED"));
            data.Add("ZNEV_HELDOPEN", GetBoolProperty("ZNEV_HELDOPEN"));
            data.Add("ZNEV_INVWT", GetBoolProperty("ZNEV_INVWT"));
            data.Add("ZNEV_SHUNT", GetBoolProperty("ZNEV_SHUNT"));
            data.Add("ZNEV_SHUNT_FLT", GetBoolProperty("ZNEV_SHUNT_FLT"));
            data.Add("ZNEV_DSHUNT", GetBoolProperty("ZNEV_DSHUNT"));
            data.Add("ZNEV_DSHUNT_WARN", GetBoolProperty("ZNEV_DSHUNT_WARN"));
            data.Add("ZNEV_MAINSFAIL", GetBoolProperty("ZNEV_MAINSFAIL"));
            data.Add("ZNEV_RFJAMFAULT", GetBoolProperty("ZNEV_RFJAMFAULT"));
        }

        /// <summary>
        /// The same instance built in the constructor, so changes made through it are seen by every
        /// holder of this object.
        /// </summary>
        public Dictionary<string, bool?> Data
        {
            get { return data; }
        }
    }
}
