/*
 * Builds a getSTAT.RAS request for one object id that is given at construction.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;
    using Ace;

    internal class Ats_getSTAT_RAS : AtsRequest
    {
        #region Private Variables
        private readonly int objectId;
        #endregion
        #region Constructors
        public Ats_getSTAT_RAS(AtsPanel atsPanel, int objectId)
            :
            base(atsPanel, "getSTAT.RAS")
        {
            this.objectId = objectId;
        }
        #endregion
        #region Overrides
        protected override IMessage DoCreateRequest()
        {
            // Creates the message for this.command and sets objectID to the stored id unchanged.
            // Any int, including zero or a negative value, is sent.
            IMessage request = atsPanel.CreateMessage(this.command);
            request.SetProperty("objectID", this.objectId);

            return request;
        }
        #endregion
    }
}
