/*
 * Builds a deleteM.User request that deletes panel users in bulk. It sends a block number and one
 * boolean flag per list entry.
 */
using Ace;
using LANBENEX.Managed.Ats.Panels;
using System.Collections.Generic;

namespace LANBENEX.Managed.Ats.Request
{
    internal class Ats_deleteM_User : AtsRequest
    {
        private readonly int block;
        /// <summary>
        /// The list reference is kept rather than copied, so changes the caller makes before the
        /// request is built are included.
        /// </summary>
        private readonly List<bool> objectBitmaskN;

        public Ats_deleteM_User(AtsPanel atsPanel, int block, List<bool> objectBitmaskN) : base(atsPanel, "deleteM.User")
        {
            this.block = block;
            this.objectBitmaskN = objectBitmaskN;
        }

        override protected IMessage DoCreateRequest()
        {
            // With an empty list, only the block property is sent.
            IMessage request = atsPanel.CreateMessage(command);
            request.SetProperty("block", 0, block);
            // Each field is named after its list index, so a list of 6 sends objectBitmask.0 to .5.
            for (int i = 0; i < this.objectBitmaskN.Count; i++)
            {
                bool objectBitmask = this.objectBitmaskN[i];
                request.SetProperty("objectBitmask." + i, 0, objectBitmask);
            }

            return request;
        }
    }
}
