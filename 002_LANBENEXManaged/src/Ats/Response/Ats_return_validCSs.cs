/*
 * Wraps the bitset bytes of a return.validCSs message in a new BitArray on each read, eight bits
 * per byte.
 */
using System.Collections;
using Ace;

namespace LANBENEX.Managed.Ats.Response
{
   class Ats_return_validCSs : AtsResponse
   {
      public Ats_return_validCSs(IMessage response)
         : base(response, "return.validCSs")
      {
      }

      internal BitArray BitSet
      {
         get { return new BitArray((byte[]) response.GetProperty("bitset", 0, typeof(byte[]))); }
      }
   }
}
