/*
 * Drives output triggers and scheduled triggers through an OUT_TRIG session. Unlike the other area
 * sessions, it can be opened at panel level by passing areaId 0. Each method sends one fnCC
 * command with the trigger as objectID and returns the result of SendRequest.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;
    using Ace;

    internal class AtsSession_OUT_TRIG : CreateCC
    {
        #region Private Variables
        protected readonly int areaId;
        #endregion

        #region Constructors
        public AtsSession_OUT_TRIG(AtsPanel atsPanel, int areaId)
            : base(atsPanel, "OUT_TRIG")
        {
            this.areaId = areaId;
        }
        #endregion

        #region Overrides
        protected override void FillCreateSessionRequest(IMessage request)
        {
            // If area is 0 we have a panel level operation, we don't need to create a session area
            if (areaId > 0)
            {
                // For a positive areaId such as 3, area.3 is set to true unless the request
                // already holds that property with Ok status. Zero and negative ids skip this
                // block entirely.
                if (request.GetPropertyStatus(string.Format("area.{0}", areaId)) != PropertyStatus.Ok)
                { request.SetProperty(string.Format("area.{0}", areaId), true); }
            }
        }
        #endregion

        #region Private Functions & ATS executions
        internal bool OUT_TRIG_ACTIVATE(int objectId)
        {
            // The activate and deactivate methods differ only in the function name, and objectId
            // is sent unchanged.
            IMessage request = CreateMessage("fnCC.OUT_TRIG_ACTIVATE");
            request.SetProperty("objectID", objectId);

            IMessage response;
            return SendRequest(request, out response);
        }
        internal bool OUT_TRIG_DEACTIVATE(int objectId)
        {
            IMessage request = CreateMessage("fnCC.OUT_TRIG_DEACTIVATE");
            request.SetProperty("objectID", objectId);

            IMessage response;
            return SendRequest(request, out response);
        }
        internal bool OUT_SCHED_TRIG_ACTIVATE(int objectId)
        {
            // The scheduled variants use their own function names but the same objectID field.
            IMessage request = CreateMessage("fnCC.OUT_SCHED_TRIG_ACTIVATE");
            request.SetProperty("objectID", objectId);

            IMessage response;
            return SendRequest(request, out response);
        }
        internal bool OUT_SCHED_TRIG_DEACTIVATE(int objectId)
        {
            IMessage request = CreateMessage("fnCC.OUT_SCHED_TRIG_DEACTIVATE");
            request.SetProperty("objectID", objectId);

            IMessage response;
            return SendRequest(request, out response);
        }
        #endregion
    }
}
