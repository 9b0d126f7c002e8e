/*
 * Declares the request type for the "is.Alive" command, with no fields or overrides of its own.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;

    internal class Ats_is_Alive : AtsRequest
    {
        #region Constructors
        public Ats_is_Alive(AtsPanel atsPanel)
            :
            base(atsPanel, "is.Alive")
        {

        }
        #endregion
    }
}
