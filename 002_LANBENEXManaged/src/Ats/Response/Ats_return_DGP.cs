/*
 * Exposes a DGP entry's index, dgpTampArea and name from a return.DGP message, with -1 and
 * empty-string fallbacks.
 */
using Ace;

namespace LANBENEX.Managed.Ats.Response
{
    class Ats_return_DGP : AtsResponse
    {
        public Ats_return_DGP(IMessage response)
            : base(response, "return.DGP")
        {
        }

        internal int Index
        {
            get { return GetIntProperty("index"); }
        }

        internal int dgpTampArea
        {
            get { return GetIntProperty("dgpTampArea"); }
        }

        /// <summary>
        /// Trailing NUL padding is removed.
        /// </summary>
        internal string Name
        {
            get { return GetStringProperty("name"); }
        }
    }
}
