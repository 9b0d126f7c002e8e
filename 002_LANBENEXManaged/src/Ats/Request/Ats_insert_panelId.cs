/*
 * Builds an insert.panelId request that carries one id string supplied at construction.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;
    using Ace;

    internal class Ats_insert_panelId : AtsRequest
    {
        #region Private Variables
        private readonly string id;
        #endregion

        #region Constructors
        public Ats_insert_panelId(AtsPanel atsPanel, string id)
            :
            base(atsPanel, "insert.panelId")
        {
            this.id = id;
        }
        #endregion

        #region Overrides
        protected override IMessage DoCreateRequest()
        {
            // Adds the stored id string as the "id" property on a message for this.command,
            // without changing it.
            IMessage request = atsPanel.CreateMessage(this.command);
            request.SetProperty("id", this.id);

            return request;
        }
        #endregion
    }
}
