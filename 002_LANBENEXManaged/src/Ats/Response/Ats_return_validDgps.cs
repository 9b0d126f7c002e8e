/*
 * Exposes the bitset bytes of a return.validDgps message as a BitArray; the bytes {0x05} give true
 * at indices 0 and 2.
 */
using System.Collections;
using Ace;

namespace LANBENEX.Managed.Ats.Response
{
    class Ats_return_validDgps : AtsResponse
    {
        public Ats_return_validDgps(IMessage response)
            : base(response, "return.validDgps")
        {
        }

        internal BitArray BitSet
        {
            get { return new BitArray((byte[])response.GetProperty("bitset", 0, typeof(byte[]))); }
        }
    }
}
