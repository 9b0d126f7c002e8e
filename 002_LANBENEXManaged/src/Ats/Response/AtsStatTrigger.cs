/*
 * Reads a trigger status message once, at construction, into an object ID and seven TRGEV_ flags
 * keyed by their property names. Flags read as false when absent or not Ok, so no stored value is
 * null despite the nullable type.
 */
using System.Collections.Generic;
using Ace;
using LANBENEX.Managed.Common.Ats;

namespace LANBENEX.Managed.Ats.Response
{
    class AtsStatTrigger : AtsResponse
    {
        private readonly int objectID;
        private readonly Dictionary<string, bool?> data = new Dictionary<string, bool?>();

        internal AtsStatTrigger(IMessage triggerStatResponse)
            : base(triggerStatResponse, "returnSTAT.TRIGG")
        {
            // Falls back to -1 when the ID is not available.
            objectID = GetIntProperty("objectID");
            data.Add("TRGEV_KEYFOBSW1", GetBoolProperty("TRGEV_KEYFOBSW1"));
            data.Add("TRGEV_KEYFOBSW2", GetBoolProperty("TRGEV_KEYFOBSW2"));
            data.Add("TRGEV_KEYFOBSW12", GetBoolProperty("TRGEV_KEYFOBSW12"));
            data.Add("TRGEV_REMOTEOUT", GetBoolProperty("TRGEV_REMOTEOUT"));
            data.Add("TRGEV_FKEY", GetBoolProperty("TRGEV_FKEY"));
            data.Add("TRGEV_SCHEDULE", GetBoolProperty("TRGEV_SCHEDULE"));
            data.Add("TRGEV_FOB", GetBoolProperty("TRGEV_FOB"));
        }

        public int ObjectID
        {
            get { return objectID; }
        }

        public Dictionary<string, bool?> Data
        {
            get { return data; }
        }
    }
}
