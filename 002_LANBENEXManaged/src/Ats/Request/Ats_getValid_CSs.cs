/*
 * Declares the request type for the "getValid.CSs" command; it adds no fields or overrides.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;

    internal class Ats_getValid_CSs : AtsRequest
    {
        #region Constructors
        public Ats_getValid_CSs(AtsPanel atsPanel)
            :
            base(atsPanel, "getValid.CSs")
        {

        }
        #endregion
    }
}
