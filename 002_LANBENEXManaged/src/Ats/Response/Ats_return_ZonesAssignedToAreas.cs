/*
 * Turns the bitset bytes of a return.ZonesAssignedToAreas message into a BitArray, with the least
 * significant bit of the first byte at index 0.
 */
using System.Collections;
using Ace;

namespace LANBENEX.Managed.Ats.Response
{
    class Ats_return_ZonesAssignedToAreas : AtsResponse
    {
        public Ats_return_ZonesAssignedToAreas(IMessage response)
            : base(response, "return.ZonesAssignedToAreas")
        {
        }

        internal BitArray BitSet
        {
            get { return new BitArray((byte[])response.GetProperty("bitset", 0, typeof(byte[]))); }
        }
    }
}
