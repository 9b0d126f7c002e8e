/*
 * Wraps an "A_UNSET" control session for one area. After CreateSession, A_UNSET_UNSETAREAS sends
 * one command tagged with that session's id.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;
    using Ace;

    internal class AtsSession_A_UNSET : CreateCC
    {
        #region Private Variables
        protected readonly int areaId;
        #endregion

        #region Constructors
        public AtsSession_A_UNSET(AtsPanel atsPanel, int areaId)
            : base(atsPanel, "A_UNSET")
        {
            this.areaId = areaId;
        }
        #endregion

        #region Overrides
        protected override void FillCreateSessionRequest(IMessage request)
        {
            // Adds area.{areaId} = true to the create request unless the request already reports
            // an Ok status for that property, so areaId 2 yields area.2 = true.
            if (request.GetPropertyStatus(string.Format("area.{0}", areaId)) != PropertyStatus.Ok)
            { request.SetProperty(string.Format("area.{0}", areaId), true); }
        }
        #endregion

        #region Private Functions & ATS executions
        internal bool A_UNSET_UNSETAREAS()
        {
            IMessage response;
            return SendRequest("fnCC.A_UNSET_UNSETAREAS", out response);
        }
        #endregion
    }
}
