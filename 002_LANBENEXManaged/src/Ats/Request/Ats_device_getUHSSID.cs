/*
 * Declares the request type for the "device.getUHSSID" command; it adds no fields or overrides.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;

    internal class Ats_device_getUHSSID : AtsRequest
    {
        #region Constructors
        public Ats_device_getUHSSID(AtsPanel atsPanel)
            :
            base(atsPanel, "device.getUHSSID")
        {

        }
        #endregion
    }
}
