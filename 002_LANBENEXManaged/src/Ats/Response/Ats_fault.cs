/*
 * Wraps a "fault" reply; faultCode uses the nullable getter, so it is typed int?.
 */
using Ace;
using LANBENEX.Managed.Common;

namespace LANBENEX.Managed.Ats.Response
{
    internal class Ats_fault : AtsResponse
    {
        public Ats_fault(IMessage response) : base(response, "fault") { }

        internal int? faultCode => GetIntPropertyNullable("faultCode");
    }
}
