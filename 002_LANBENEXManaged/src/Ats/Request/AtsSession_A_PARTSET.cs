/*
 * Wraps a panel session created under the name "A_PARTSET" for one area, with no completion
 * callback. The creation request marks that area, and the session can send a single A_SET_SETAREAS
 * command whose send result is returned.
 */
using Ace;
using LANBENEX.Managed.Ats.Panels;
using LANBENEX.Managed.Ats.Response;

namespace LANBENEX.Managed.Ats.Request
{
    internal class AtsSession_A_PARTSET : CreateCC
    {
        protected readonly int areaId;

        public AtsSession_A_PARTSET(AtsPanel atsPanel, int areaId) : base(atsPanel, "A_PARTSET", null)
        {
            this.areaId = areaId;
        }

        override protected void FillCreateSessionRequest(IMessage request)
        {
            // The area flag is written only when the request does not already hold it, so a value
            // set earlier is kept.
            if (request.GetPropertyStatus("area." + areaId, 0) != PropertyStatus.Ok)
            {
                request.SetProperty("area." + areaId, 0, true);
            }
        }

        internal bool A_SET_SETAREAS()
        {
            IMessage request = CreateMessage("fnCC.A_SET_SETAREAS");

            IMessage response;
            return SendRequest(request, out response);
        }
    }
}
