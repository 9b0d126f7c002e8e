/*
 * Gathers the names of the valid items flagged in a BitArray by sending select.TriggerNames for
 * each run that starts at a set bit. Names are stored under 1-based ids in Names. DoExecute
 * returns null, so callers read Names once execution finishes.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;
    using System.Collections;
    using System.Collections.Generic;
    using Ace;

    internal class Ats_select_TriggerNames : AtsRequest
    {
        #region Private Variables
        private readonly Dictionary<int, string> names;
        /// <summary>
        /// Bit i means id i+1 is valid. Its Length limits the scan and the ids that are stored.
        /// </summary>
        private readonly BitArray validItems;
        #endregion
        #region Constructors
        public Ats_select_TriggerNames(AtsPanel atsPanel, BitArray validItems)
            :
            base(atsPanel, "select.TriggerNames")
        {
            this.names = new Dictionary<int, string>();
            this.validItems = validItems;
        }
        #endregion
        #region Public Functions
        internal Dictionary<int, string> Names { get { return this.names; } }
        #endregion
        #region Overrides
        protected override IMessage DoExecute(IMessage request)
        {
            int len = this.validItems.Length;
            int x = 0;
            while (x < len)
            {
                // We can find valid items just by checking the valid valid
                if (this.validItems[x])
                {
                    // One request object is reused, and each send overwrites index with the
                    // current bit's 1-based id.
                    request.SetProperty("index", x+1);
                    IMessage response = atsPanel.Send(request);

                    // Ids below are counted from this reported index, not from x.
                    int index = (int)response.GetProperty("index", typeof(int));

                    // Loop thru the record instances to find a valid zone ...
                    for (int y = 0; y < response.Count; y++)
                    {
                        int instanceIndex = y + 1;
                        int triggerObjectId = index + y;

                        // Drops ids past validItems.Length; throws if the id repeats.
                        if (triggerObjectId <= len && validItems[triggerObjectId - 1])
                        {
                            string name = (string)response.GetProperty("name", instanceIndex);
                            this.names.Add(triggerObjectId, name);
                        }
                    }
                    // Example: with 5 bits and bits 0 and 1 set, the reply for index 1 with Count
                    // 5 gives ids 1 to 5. Ids 1 and 2 are kept, and x jumps from 0 to 5, ending
                    // the scan.
                    x += response.Count;
                }
                else
                {
                    // ... else just increment counter to next row
                    x++;
                }
            }
            return null;
        }
        #endregion
    }
}
