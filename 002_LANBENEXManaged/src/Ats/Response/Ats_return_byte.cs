/*
 * Wraps a "return.byte" reply; result is read with GetIntProperty and typed int.
 */
using Ace;
using LANBENEX.Managed.Common;

namespace LANBENEX.Managed.Ats.Response
{
    internal class Ats_return_byte : AtsResponse
    {
        public Ats_return_byte(IMessage response) : base(response, "return.byte") { }

        internal int result => GetIntProperty("result");
    }
}
