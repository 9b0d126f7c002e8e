/*
 * Reads a "returnSTAT.DGP" reply into an object ID and a dictionary of thirteen DGPEV_ flags. Each
 * flag comes from GetBoolPropertyNullable and is stored as a nullable bool under the same string
 * that names the property, so lookups in Data use the panel's names unchanged.
 */
using System.Collections.Generic;
using Ace;

namespace LANBENEX.Managed.Ats.Response
{
    internal class AtsStatExpander : AtsResponse
    {
        private readonly int objectID;
        private readonly Dictionary<string, bool?> data = new Dictionary<string, bool?>();

        /// <summary>
        /// Dictionary.Add throws ArgumentException on a repeated key, so any new flag needs a name
        /// that is not already in the list.
        /// </summary>
        internal AtsStatExpander(IMessage expanderStatResponse) : base(expanderStatResponse, "returnSTAT.DGP")
        {
            this.objectID = GetIntProperty("objectID");
            this.data.Add("DGPEV_OFFLINE", GetBoolPropertyNullable("DGPEV_OFFLINE"));
            this.data.Add("DGPEV_MAINSFAIL", GetBoolPropertyNullable("DGPEV_MAINSFAIL"));
            this.data.Add("DGPEV_BATTFAIL", GetBoolPropertyNullable("DGPEV_BATTFAIL"));
            this.data.Add("DGPEV_TAMPER", GetBoolPropertyNullable("DGPEV_TAMPER"));
            this.data.Add("DGPEV_FUSEFAULT", GetBoolPropertyNullable("DGPEV_FUSEFAULT"));
            this.data.Add("DGPEV_SIRENFAULT", GetBoolPropertyNullable("DGPEV_SIRENFAULT"));
            this.data.Add("DGPEV_RCVFAULT", GetBoolPropertyNullable("DGPEV_RCVFAULT"));
            this.data.Add("DGPEV_ISOLATE", GetBoolPropertyNullable("DGPEV_ISOLATE"));
            this.data.Add("DGPEV_BATTLOW", GetBoolPropertyNullable("DGPEV_BATTLOW"));
            this.data.Add("DGPEV_BTESTACTV", GetBoolPropertyNullable("DGPEV_BTESTACTV"));
            this.data.Add("DGPEV_BTESTFAIL", GetBoolPropertyNullable("DGPEV_BTESTFAIL"));
            this.data.Add("DGPEV_PU_FAIL", GetBoolPropertyNullable("DGPEV_PU_FAIL"));
            this.data.Add("DGPEV_SYNC_IN_PROG", GetBoolPropertyNullable("DGPEV_SYNC_IN_PROG"));
        }

        public int ObjectID => this.objectID;

        /// <summary>
        /// Returns the dictionary itself, not a copy, so a caller's changes are visible to every
        /// later reader of this object.
        /// </summary>
        public Dictionary<string, bool?> Data => this.data;
    }
}
