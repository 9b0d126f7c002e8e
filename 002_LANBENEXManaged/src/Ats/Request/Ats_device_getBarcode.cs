/*
 * Declares the request type for the "device.getBarcode" command; it adds no fields or overrides.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;

    internal class Ats_device_getBarcode : AtsRequest
    {
        #region Constructors
        public Ats_device_getBarcode(AtsPanel atsPanel)
            :
            base(atsPanel, "device.getBarcode")
        {

        }
        #endregion
    }
}
