/*
 * Wraps a "return.bool" reply; result is read as an int through GetIntProperty, not as a bool.
 */
using Ace;
using LANBENEX.Managed.Common;

namespace LANBENEX.Managed.Ats.Response
{
    internal class Ats_return_bool : AtsResponse
    {
        public Ats_return_bool(IMessage response) : base(response, "return.bool") { }

        internal int result => GetIntProperty("result");
    }
}
