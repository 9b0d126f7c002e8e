/*
 * Opens a USER session, whose create request carries no area, and sets one user's PIN through it.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;
    using Ace;

    internal class Ats_createCC_USER : CreateCC
    {
        #region Overrides
        public Ats_createCC_USER(AtsPanel atsPanel)
            :base(atsPanel, "USER")
        {
        }
        protected override void FillCreateSessionRequest(IMessage request)
        {
        }
        #endregion
        #region Private Functions & ATS executions
        internal bool UserSetPin(int userId, string newPIN)
        {
            // CreateSession must run first, so that the sessionID added here and again in
            // SendRequest is the real id rather than -1.
            IMessage request = this.CreateMessage("fnCC.USER_SETPIN");
            request.SetProperty("userID", userId);
            request.SetProperty("userPIN", newPIN);
            request.SetProperty("userPin2", "");

            IMessage response;
            return SendRequest(request, out response);
        }
        #endregion
    }
}
