/*
 * Opens a TEST_CALL session and sends TEST_CALL_START for one object, tagged with the session id.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;
    using Ace;

    internal class AtsSession_TEST_CALL : CreateCC
    {
        #region Private Variables
        protected readonly int areaId;
        #endregion

        #region Constructors
        public AtsSession_TEST_CALL(AtsPanel atsPanel, int areaId)
            : base(atsPanel, "TEST_CALL")
        {
            this.areaId = areaId;
        }
        #endregion

        #region Overrides
        /// <summary>
        /// The create request gets no area property here, whatever areaId was passed to the
        /// constructor.
        /// </summary>
        protected override void FillCreateSessionRequest(IMessage request)
        {
        }
        #endregion

        #region Private Functions & ATS executions
        internal bool TEST_CALL_START(int objectId)
        {
            // CreateSession must run first; otherwise sessionID -1 is sent.
            IMessage request = CreateMessage("fnCC.TEST_CALL_START");
            request.SetProperty("objectID", objectId);

            IMessage response;
            return SendRequest(request, out response);
        }
        #endregion
    }
}
