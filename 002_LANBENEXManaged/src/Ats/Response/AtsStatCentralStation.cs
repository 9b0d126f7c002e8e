/*
 * Reads a "returnSTAT.CS" reply into an object ID and a dictionary of eight CSEV_ flags, each
 * obtained from GetBoolPropertyNullable and stored as a nullable bool under its own property name.
 */
using System.Collections.Generic;
using Ace;

namespace LANBENEX.Managed.Ats.Response
{
    internal class AtsStatCentralStation : AtsResponse
    {
        private readonly int objectID;
        private readonly Dictionary<string, bool?> data = new Dictionary<string, bool?>();

        internal AtsStatCentralStation(IMessage centralStationStatResponse) : base(centralStationStatResponse, "returnSTAT.CS")
        {
            // The object ID uses the non-nullable getter, unlike the flags.
            this.objectID = GetIntProperty("objectID");
            this.data.Add("CSEV_FTC", GetBoolPropertyNullable("CSEV_FTC"));
            this.data.Add("CSEV_HBF", GetBoolPropertyNullable("CSEV_HBF"));
            this.data.Add("CSEV_BUSY", GetBoolPropertyNullable("CSEV_BUSY"));
            this.data.Add("CSEV_ALI", GetBoolPropertyNullable("CSEV_ALI"));
            this.data.Add("CSEV_ALI_FLG1", GetBoolPropertyNullable("CSEV_ALI_FLG1"));
            this.data.Add("CSEV_ALI_FLG2", GetBoolPropertyNullable("CSEV_ALI_FLG2"));
            this.data.Add("CSEV_ALI_FLG3", GetBoolPropertyNullable("CSEV_ALI_FLG3"));
            this.data.Add("CSEV_ALI_FLG4", GetBoolPropertyNullable("CSEV_ALI_FLG4"));
        }

        public int ObjectID => this.objectID;

        /// <summary>
        /// Returns the dictionary itself, not a copy, so any change a caller makes is seen by every
        /// later reader.
        /// </summary>
        public Dictionary<string, bool?> Data => this.data;
    }
}
