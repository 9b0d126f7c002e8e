/*
 * Declares the request type for the "init.MONITOR" command; it adds no fields or overrides.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;

    internal class Ats_init_MONITOR : AtsRequest
    {
        #region Constructors
        public Ats_init_MONITOR(AtsPanel atsPanel)
            :
            base(atsPanel, "init.MONITOR")
        {

        }
        #endregion
    }
}
