/*
 * Wraps a "return.panelId" reply; id reads its id property as a string on each access.
 */
using Ace;
using LANBENEX.Managed.Common;

namespace LANBENEX.Managed.Ats.Response
{
    internal class Ats_return_panelId : AtsResponse
    {
        public Ats_return_panelId(IMessage response) : base(response, "return.panelId") { }

        internal string id => GetStringProperty("id");
    }
}
