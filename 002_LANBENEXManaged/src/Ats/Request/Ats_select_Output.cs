/*
 * Builds a select.Output request for one index that is given at construction.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;
    using Ace;

    internal class Ats_select_Output : AtsRequest
    {
        #region Private Variables
        private readonly int index;
        #endregion
        #region Constructors
        public Ats_select_Output(AtsPanel atsPanel, int index)
            :
            base(atsPanel, "select.Output")
        {
            this.index = index;
        }
        #endregion
        #region Overrides
        protected override IMessage DoCreateRequest()
        {
            // Creates the message for this.command and sets "index" to the stored value as is.
            // Zero or negative values are not filtered here.
            IMessage request = atsPanel.CreateMessage(this.command);
            request.SetProperty("index", this.index);

            return request;
        }
        #endregion
    }
}
