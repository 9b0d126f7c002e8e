/*
 * Exposes a RAS entry's index, rasTampArea and name from a return.RAS message, with -1 and
 * empty-string fallbacks.
 */
using Ace;

namespace LANBENEX.Managed.Ats.Response
{
    class Ats_return_RAS : AtsResponse
    {
        public Ats_return_RAS(IMessage response)
            : base(response, "return.RAS")
        {
        }

        internal int Index
        {
            get { return GetIntProperty("index"); }
        }

        internal int RasTampArea
        {
            get { return GetIntProperty("rasTampArea"); }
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
