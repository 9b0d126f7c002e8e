/*
 * Builds an empty commit.Users request for a panel, with no properties added.
 */
using Ace;
using LANBENEX.Managed.Ats.Panels;

namespace LANBENEX.Managed.Ats.Request
{
    internal class Ats_commit_Users : AtsRequest
    {
        public Ats_commit_Users(AtsPanel atsPanel) : base(atsPanel, "commit.Users")
        { }

        override protected IMessage DoCreateRequest()
        {
            return atsPanel.CreateMessage(command);
        }
    }
}
