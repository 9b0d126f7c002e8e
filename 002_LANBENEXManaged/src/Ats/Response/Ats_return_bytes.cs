/*
 * Wraps a "return.bytes" reply; result is read as a string through GetStringProperty, not as a
 * byte array.
 */
using Ace;
using LANBENEX.Managed.Common;

namespace LANBENEX.Managed.Ats.Response
{
    internal class Ats_return_bytes : AtsResponse
    {
        public Ats_return_bytes(IMessage response) : base(response, "return.bytes") { }

        internal string result => GetStringProperty("result");
    }
}
