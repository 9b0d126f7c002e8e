/*
 * Exposes the "bitset" bytes of a return.validZones reply as bits.
 */
using Ace;
using System.Collections;

namespace LANBENEX.Managed.Ats.Response
{
    internal class Ats_return_validZones : AtsResponse
    {
        public Ats_return_validZones(IMessage response) : base(response, "return.validZones")
        { }

        /// <summary>
        /// Byte 1 bit 0 becomes index 8, since each byte holds eight indexes lowest bit first.
        /// </summary>
        internal BitArray BitSet { get { return new BitArray((byte[])response.GetProperty("bitset", 0, typeof(byte[]))); } }
    }
}
