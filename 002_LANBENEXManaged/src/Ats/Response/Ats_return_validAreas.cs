/*
 * Exposes the "bitset" bytes of a return.validAreas reply as bits.
 */
using Ace;
using System.Collections;

namespace LANBENEX.Managed.Ats.Response
{
    internal class Ats_return_validAreas : AtsResponse
    {
        public Ats_return_validAreas(IMessage response) : base(response, "return.validAreas")
        { }

        /// <summary>
        /// BitArray puts bit 0 of byte 0 at index 0, so a byte of 0x05 sets indexes 0 and 2.
        /// </summary>
        internal BitArray BitSet { get { return new BitArray((byte[])response.GetProperty("bitset", 0, typeof(byte[]))); } }
    }
}
