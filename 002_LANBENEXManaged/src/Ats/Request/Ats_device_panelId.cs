/*
 * Declares the request for "device.panelId" and overrides DoCreateRequest.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;
    using Ace;

    internal class Ats_device_panelId : AtsRequest
    {
        #region Constructors
        public Ats_device_panelId(AtsPanel atsPanel)
            :
            base(atsPanel, "device.panelId")
        {

        }
        #endregion

        #region Overrides
        protected override IMessage DoCreateRequest()
        {
            // The message is built from the command alone and carries no properties.
            return atsPanel.CreateMessage(this.command);
        }
        #endregion
    }
}
