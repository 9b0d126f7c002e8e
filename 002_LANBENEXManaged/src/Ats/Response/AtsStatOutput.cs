/*
 * Reads a "returnSTAT.OUT" reply into an object ID and a dictionary of three OUTEV_ flags, stored
 * as nullable bools under their property names.
 */
using System.Collections.Generic;
using Ace;

namespace LANBENEX.Managed.Ats.Response
{
    internal class AtsStatOutput : AtsResponse
    {
        private readonly int objectID;
        private readonly Dictionary<string, bool?> data = new Dictionary<string, bool?>();

        internal AtsStatOutput(IMessage outputStatResponse) : base(outputStatResponse, "returnSTAT.OUT")
        {
            this.objectID = GetIntProperty("objectID");
            this.data.Add("OUTEV_ACTIVE", GetBoolPropertyNullable("OUTEV_ACTIVE"));
            this.data.Add("OUTEV_ON", GetBoolPropertyNullable("OUTEV_ON"));
            this.data.Add("OUTEV_FORCED", GetBoolPropertyNullable("OUTEV_FORCED"));
        }

        public int ObjectID => this.objectID;
        /// <summary>
        /// Returns the live dictionary, not a copy.
        /// </summary>
        public Dictionary<string, bool?> Data => this.data;
    }
}
