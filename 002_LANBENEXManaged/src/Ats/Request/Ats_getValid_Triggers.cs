/*
 * Declares the request type for the "getValid.Triggers" command; it adds no fields or overrides.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;

    internal class Ats_getValid_Triggers : AtsRequest
    {
        #region Constructors
        public Ats_getValid_Triggers(AtsPanel atsPanel)
            :
            base(atsPanel, "getValid.Triggers")
        {

        }
        #endregion
    }
}
