/*
 * Wraps a panel reply named "return.void"; it exposes no values.
 */
using Ace;
using LANBENEX.Managed.Common;

namespace LANBENEX.Managed.Ats.Response
{
    internal class AtsResponse_return_void : AtsResponse
    {
        public AtsResponse_return_void(IMessage response) : base(response, "return.void") { }
    }
}
