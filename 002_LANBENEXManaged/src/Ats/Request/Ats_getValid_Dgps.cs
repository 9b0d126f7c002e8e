/*
 * Declares the request type for the "getValid.Dgps" command; it adds no fields or overrides.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;

    internal class Ats_getValid_Dgps : AtsRequest
    {
        #region Constructors
        public Ats_getValid_Dgps(AtsPanel atsPanel)
            :
            base(atsPanel, "getValid.Dgps")
        {

        }
        #endregion
    }
}
