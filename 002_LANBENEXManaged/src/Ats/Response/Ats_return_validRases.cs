/*
 * Gives the return.validRases bitset as a BitArray with eight entries per byte, built afresh on
 * every read and with no status check.
 */
using System.Collections;
using Ace;

namespace LANBENEX.Managed.Ats.Response
{
    class Ats_return_validRases : AtsResponse
    {
        public Ats_return_validRases(IMessage response)
            : base(response, "return.validRases")
        {
        }

        internal BitArray BitSet
        {
            get { return new BitArray((byte[])response.GetProperty("bitset", 0, typeof(byte[]))); }
        }
    }
}
