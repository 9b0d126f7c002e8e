/*
 * Builds a delete.User request for a single panel user id.
 */
using Ace;
using LANBENEX.Managed.Ats.Panels;

namespace LANBENEX.Managed.Ats.Request
{
    internal class Ats_delete_User : AtsRequest
    {
        private readonly int atsUserId;

        public Ats_delete_User(AtsPanel atsPanel, int atsUserId) : base(atsPanel, "delete.User")
        {
            this.atsUserId = atsUserId;
        }

        /// <summary>
        /// The same id value is written to both the index and the userID properties.
        /// </summary>
        override protected IMessage DoCreateRequest()
        {
            IMessage request = atsPanel.CreateMessage(command);
            request.SetProperty("index", 0, atsUserId);
            request.SetProperty("userID", 0, atsUserId);

            return request;
        }
    }
}
