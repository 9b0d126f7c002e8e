/*
 * Declares the request type for the "getValid.Rases" command; it adds no fields or overrides.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;

    internal class Ats_getValid_Rases : AtsRequest
    {
        #region Constructors
        public Ats_getValid_Rases(AtsPanel atsPanel)
            :
            base(atsPanel, "getValid.Rases")
        {

        }
        #endregion
    }
}
