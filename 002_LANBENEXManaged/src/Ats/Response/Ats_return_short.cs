/*
 * Wraps a "return.short" reply; result is read with GetIntProperty and typed int.
 */
using Ace;
using LANBENEX.Managed.Common;

namespace LANBENEX.Managed.Ats.Response
{
    internal class Ats_return_short : AtsResponse
    {
        public Ats_return_short(IMessage response) : base(response, "return.short") { }

        internal int result => GetIntProperty("result");
    }
}
