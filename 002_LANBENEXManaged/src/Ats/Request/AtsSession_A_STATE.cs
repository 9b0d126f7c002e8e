/*
 * Wraps an A_STATE session for one area, with no completion callback. The creation request marks
 * that area. Its two state queries are protected, so only subclasses can send them, and each
 * returns just whether the send succeeded.
 */
using Ace;
using LANBENEX.Managed.Ats.Panels;
using LANBENEX.Managed.Ats.Response;

namespace LANBENEX.Managed.Ats.Request
{
    internal class AtsSession_A_STATE : CreateCC
    {
        protected readonly int areaId;

        public AtsSession_A_STATE(AtsPanel atsPanel, int areaId) : base(atsPanel, "A_STATE", null)
        {
            this.areaId = areaId;
        }

        override protected void FillCreateSessionRequest(IMessage request)
        {
            if (request.GetPropertyStatus("area." + areaId, 0) != PropertyStatus.Ok)
            {
                request.SetProperty("area." + areaId, 0, true);
            }
        }

        /// <summary>
        /// Sends the inhibit-state query without looking at the reply contents.
        /// </summary>
        protected bool A_STATE_GET_INH()
        {
            IMessage response;
            return SendRequest("fnCC.A_STATE_GET_INH", out response);
        }

        protected bool A_STATE_GET_UNINH()
        {
            IMessage response;
            return SendRequest("fnCC.A_STATE_GET_UNINH", out response);
        }
    }
}
