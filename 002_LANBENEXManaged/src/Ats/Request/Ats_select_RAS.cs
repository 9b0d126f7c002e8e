/*
 * Builds a select.RAS request for one index that is given at construction.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;
    using Ace;

    internal class Ats_select_RAS : AtsRequest
    {
        #region Private Variables
        private readonly int index;
        #endregion
        #region Constructors
        public Ats_select_RAS(AtsPanel atsPanel, int index)
            :
            base(atsPanel, "select.RAS")
        {
            this.index = index;
        }
        #endregion
        #region Overrides
        protected override IMessage DoCreateRequest()
        {
            // Creates the message for this.command and adds the stored index unchanged. Nothing
            // here checks its range.
            IMessage request = atsPanel.CreateMessage(this.command);
            request.SetProperty("index", this.index);

            return request;
        }
        #endregion
    }
}
