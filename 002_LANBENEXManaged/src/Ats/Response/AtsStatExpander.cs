using System.Collections.Generic;
using Ace;

namespace LANBENEX.Managed.Ats.Response
{
    /// <summary>
    /// Snapshot of one expander's status flags, read once in the constructor from a
    /// "returnSTAT.DGP" reply.
    /// </summary>
    internal class AtsStatExpander : AtsResponse
    {
        private readonly int objectID;
        /// <summary>
        /// A flag with no value in the reply is stored as null, so callers must tell null from
        /// false.
        /// </summary>
        private readonly Dictionary<string, bool?> data = new Dictionary<string, bool?>();

        internal AtsStatExpander(IMessage expanderStatResponse) : base(expanderStatResponse, "returnSTAT.DGP")
        {
            this.objectID = GetIntProperty("objectID");
            // Key names repeat the property names exactly, and Dictionary.Add throws
            // ArgumentException if a name is added twice.
            this.data.Add("DGPEV_OFFLINE", GetBoolProperty("DGPEV_OFFLINE"));
            this.data.Add("DGPEV_MAINSFAIL", GetBoolProperty("DGPEV_MAINSFAIL"));
            this.data.Add("DGPEV_BATTFAIL", GetBoolProperty("DGPEV_BATTFAIL"));
            this.data.Add("DGPEV_TAMPER", GetBoolProperty("DGPEV_TAMPER"));
            this.data.Add("DGPEV_FUSEFAULT", GetBoolProperty("DGPEV_FUSEFAULT"));
            this.data.Add("DGPEV_SIRENFAULT", GetBoolProperty("DGPEV_SIRENFAULT"));
            this.data.Add("DGPEV_RCVFAULT", GetBoolProperty("DGPEV_RCVFAULT"));
            this.data.Add("DGPEV_ISOLATE", GetBoolProperty("DGPEV_ISOLATE"));
            this.data.Add("DGPEV_BATTLOW", GetBoolProperty("DGPEV_BATTLOW"));
            this.data.Add("DGPEV_BTESTACTV", GetBoolProperty("DGPEV_BTESTACTV"));
            this.data.Add("DGPEV_BTESTFAIL", GetBoolProperty("DGPEV_BTESTFAIL"));
            this.data.Add("DGPEV_PU_FAIL", GetBoolProperty("DGPEV_PU_FAIL"));
            this.data.Add("DGPEV_SYNC_IN_PROG", GetBoolProperty("DGPEV_SYNC_IN_PROG"));
        }

        public int ObjectID => this.objectID;

        /// <summary>
        /// Returns the live dictionary, not a copy; edits change this snapshot.
        /// </summary>
        public Dictionary<string, bool?> Data => this.data;
    }
}
