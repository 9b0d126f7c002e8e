/*
 * Base for panel control sessions. CreateSession opens a session named createCC.<name>, lets the
 * subclass add fields through FillCreateSessionRequest, and stores the returned id. Subclass
 * commands are then built with CreateMessage and sent with SendRequest, both of which stamp that
 * sessionID. DestroySession closes the session and resets the id to -1. An optional callback
 * judges each reply; without one, every sent request counts as completed.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using System;
    using Ats.Panels;
    using Ace;
    using Ace.Ats;

    internal abstract class CreateCC
    {
        #region Private Variables
        private readonly AtsPanel atsPanel;
        private readonly string atsSessionName;
        /// <summary>
        /// Null means Completed returns true for any response.
        /// </summary>
        private readonly OnCompletedEvent onCompletedEvent;
        protected int sessionId;
        /// <summary>
        /// Starts at -1 and is left for subclasses to fill from replies.
        /// </summary>
        protected int eventUniqueID;
        #endregion

        #region Overridable functions
        protected abstract void FillCreateSessionRequest(IMessage request);
        #endregion

        #region Constructors
        protected CreateCC(AtsPanel atsPanel, string atsSessionName, OnCompletedEvent onCompletedEvent = null)
        {
            this.atsPanel = atsPanel;
            this.atsSessionName = atsSessionName;
            this.onCompletedEvent = onCompletedEvent;
            this.sessionId = -1;
            this.eventUniqueID = -1;
        }
        #endregion

        #region Public Session functions
        internal void CreateSession()
        {
            // Built with the panel directly, so the create request carries no sessionID.
            IMessage request = atsPanel.CreateMessage(string.Format("createCC.{0}", atsSessionName));
            FillCreateSessionRequest(request);

            // Send request
            IMessage response = atsPanel.Send(request);
            if(StringComparer.Ordinal.Equals("return.short", response.Info.Id) == false)
            { throw new AtsFaultException("Unexpected response"); }

            // The result is read as a short and widened into sessionId.
            sessionId = (short)response.GetProperty("result", typeof(short));
        }
        internal void DestroySession()
        {
            IMessage request = atsPanel.CreateMessage("destroyCC.SESSION");

            IMessage responseMessage;
            // The reply type is checked only when the callback accepts the reply. A wrong type
            // throws before the reset, leaving sessionId unchanged.
            if(SendRequest(request, out responseMessage))
            {
                if(StringComparer.Ordinal.Equals("return.void", responseMessage.Info.Id) == false)
                { throw new AtsFaultException("Unexpected response"); }
            }
            this.sessionId = -1;
        }
        #endregion

        #region Protected Request methods
        protected IMessage CreateMessage(string funcName)
        {
            var rt = atsPanel.CreateMessage(funcName);
            rt.SetProperty("sessionID", this.sessionId);
            return rt;
        }
        protected bool SendRequest(IMessage request, out IMessage response)
        {
            // Set again at send time, so a message made before CreateSession still goes out with
            // the current id.
            request.SetProperty("sessionID", this.sessionId);
            response = atsPanel.Send(request);
            return this.Completed(response);
        }
        protected bool SendRequest(string messageName, out IMessage response)
        {
            IMessage request = CreateMessage(messageName);

            return SendRequest(request, out response);
        }
        protected bool Completed(IMessage response)
        {
            // Assume succeeded if no completion function is set
            return this.onCompletedEvent == null || this.onCompletedEvent(response);
        }
        #endregion
        internal IMessage GetSessionState()
        {
            IMessage request = atsPanel.CreateMessage("statusCC.SESSION");
            IMessage response;
            // The completion result is ignored, and the reply is returned either way.
            this.SendRequest(request, out response);
            return response;
        }
    }
}
