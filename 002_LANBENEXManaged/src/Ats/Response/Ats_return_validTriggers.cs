/*
 * Converts the bitset of a return.validTriggers message into a BitArray; two bytes yield 16
 * entries, with bit 0 of the second byte at index 8.
 */
using System.Collections;
using Ace;

namespace LANBENEX.Managed.Ats.Response
{
    class Ats_return_validTriggers : AtsResponse
    {
        public Ats_return_validTriggers(IMessage response)
            : base(response, "return.validTriggers")
        {
        }

        internal BitArray BitSet
        {
            get { return new BitArray((byte[])response.GetProperty("bitset", 0, typeof(byte[]))); }
        }
    }
}
