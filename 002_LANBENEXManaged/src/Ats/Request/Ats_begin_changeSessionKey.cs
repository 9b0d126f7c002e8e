/*
 * Builds a begin.changeSessionKey request for a panel that carries the caller's session key bytes.
 */
using Ace;
using LANBENEX.Managed.Ats.Panels;

namespace LANBENEX.Managed.Ats.Request
{
    internal class Ats_begin_changeSessionKey : AtsRequest
    {
        private readonly byte[] sessionKey;

        public Ats_begin_changeSessionKey(AtsPanel atsPanel, byte[] sessionKey) : base(atsPanel, "begin.changeSessionKey")
        {
            this.sessionKey = sessionKey;
        }

        /// <summary>
        /// The key array is stored by reference, so the bytes sent are the array's contents at the
        /// time the request is built.
        /// </summary>
        override protected IMessage DoCreateRequest()
        {
            IMessage request = atsPanel.CreateMessage(command);
            request.SetProperty("data", 0, sessionKey);
            return request;
        }
    }
}
