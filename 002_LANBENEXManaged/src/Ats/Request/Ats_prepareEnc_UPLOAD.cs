/*
 * Declares the request type for the "prepareEnc.UPLOAD" command; it adds no fields or overrides.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;

    internal class Ats_prepareEnc_UPLOAD : AtsRequest
    {
        #region Constructors
        public Ats_prepareEnc_UPLOAD(AtsPanel atsPanel)
            :
            base(atsPanel, "prepareEnc.UPLOAD")
        {

        }
        #endregion
    }
}
