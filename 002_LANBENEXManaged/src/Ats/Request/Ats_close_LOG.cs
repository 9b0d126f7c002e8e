/*
 * Declares the request type for the "close.LOG" command, with no fields or overrides of its own.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;

    internal class Ats_close_LOG : AtsRequest
    {
        #region Constructors
        public Ats_close_LOG(AtsPanel atsPanel)
            :
            base(atsPanel, "close.LOG")
        {

        }
        #endregion
    }
}
