/*
 * Builds a select.SYS0 request with no extra properties, through its own DoCreateRequest.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;
    using Ace;

    internal class Ats_select_SYS0 : AtsRequest
    {
        #region Constructors
        public Ats_select_SYS0(AtsPanel atsPanel)
            :
            base(atsPanel, "select.SYS0")
        {

        }
        #endregion
        #region Overrides
        protected override IMessage DoCreateRequest()
        {
            // The message holds only the command, with no index or id.
            return atsPanel.CreateMessage(this.command);
        }
        #endregion
    }
}
