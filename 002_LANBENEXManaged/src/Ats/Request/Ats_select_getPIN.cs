/*
 * Builds a select.getPIN request for one user id that is supplied at construction.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;
    using Ace;

    internal class Ats_select_getPIN : AtsRequest
    {
        #region Private Variables
        private readonly int userId;
        #endregion
        #region Constructors
        public Ats_select_getPIN(AtsPanel atsPanel, int userId)
            :
            base(atsPanel, "select.getPIN")
        {
            this.userId = userId;
        }
        #endregion
        #region Overrides
        protected override IMessage DoCreateRequest()
        {
            // Adds the stored user id as userID on a message for this.command; the id is sent as
            // given.
            IMessage request = atsPanel.CreateMessage(this.command);
            request.SetProperty("userID", this.userId);

            return request;
        }
        #endregion
    }
}
