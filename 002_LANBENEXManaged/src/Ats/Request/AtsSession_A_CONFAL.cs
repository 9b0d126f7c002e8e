namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;
    using Ace;

    /// <summary>
    /// Alarm confirm session on one area. StartConfirm stores the eventUniqueID that each confirm
    /// call sends back.
    /// </summary>
    internal class AtsSession_A_CONFAL : CreateCC
    {
        #region Private Variables
        private readonly int areaId;
        #endregion

        #region Constructors
        public AtsSession_A_CONFAL(AtsPanel atsPanel, int areaId)
            : base(atsPanel, "A_CONFAL")
        {
            this.areaId = areaId;
        }
        #endregion

        #region Overrides
        protected override void FillCreateSessionRequest(IMessage request)
        {
            if (request.GetPropertyStatus(string.Format("area.{0}", areaId)) != PropertyStatus.Ok)
            { request.SetProperty(string.Format("area.{0}", areaId), true); }
        }
        #endregion

        #region Private Functions & ATS executions
        /// <summary>
        /// Returns true even when StartConfirm or a confirm fails. Only the result of GetEvent
        /// decides when the loop stops.
        /// </summary>
        internal bool Execute()
        {
            if (StartConfirm())
            {
                // x == 1 only on the first pass, so the first fetch sends next=false and each
                // later fetch sends next=true. The loop ends when GetEvent's reply, judged as
                // A_RESET judges it, says no event is left.
                for(int x = 1; GetEvent(x == 1); x++)
                {
                    ConfirmEvents();
                }
            }
            return true;
        }
        private bool StartConfirm()
        {
            // Start the confirm process
            IMessage startConfirmRequest = CreateMessage("fnCC.A_CONFAL_START");

            // Send request
            IMessage responseMessage;
            bool rt = SendRequest(startConfirmRequest, out responseMessage);

            // This reads the response even when rt is false. A reply without an eventUniqueID
            // keeps the id at -1.
            if (responseMessage?.GetProperty("eventUniqueID", typeof(short)) is short id)
            {
                eventUniqueID = id;
            }
            return rt;
        }
        /// <summary>
        /// getFirst true starts the panel's event list again; false moves to the next event.
        /// </summary>
        private bool GetEvent(bool getFirst)
        {
            IMessage getMessageFilter = CreateMessage("fnCC.A_CONFAL_GETEVENT");
            if(getFirst)
            {
                getMessageFilter.SetProperty("next", false);
            }
            else
            {
                getMessageFilter.SetProperty("next", true);
            }

            IMessage responseMessage;
            return SendRequest(getMessageFilter, out responseMessage) && AtsSession_A_RESET.ProcessResponse(responseMessage, out _);
        }

        /// <summary>
        /// Every confirm sends the eventUniqueID stored by StartConfirm, not an id from the event
        /// just fetched.
        /// </summary>
        private bool ConfirmEvents()
        {
            IMessage request = CreateMessage("fnCC.A_CONFAL_CONFEVENT");
            request.SetProperty("eventUniqueID", eventUniqueID);
            IMessage responseMessage;
            return SendRequest(request, out responseMessage);
        }
        #endregion
    }
}
