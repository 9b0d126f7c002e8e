/*
 * Collects the names of the valid items flagged in a BitArray by paging through select.CSNames
 * replies. DoExecute walks the bits and sends one request for each run that starts at a set bit.
 * It stores names by 1-based id in Names and returns null, so callers read Names after execution.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;
    using System.Collections;
    using System.Collections.Generic;
    using Ace;

    internal class Ats_select_CSNames : AtsRequest
    {
        #region Private Variables
        private readonly Dictionary<int, string> names;
        /// <summary>
        /// Bit i flags id i+1 as valid. Its Length bounds both the scan and the ids that are kept.
        /// </summary>
        private readonly BitArray validItems;
        #endregion

        #region Constructors
        public Ats_select_CSNames(AtsPanel atsPanel, BitArray validItems)
            :
            base(atsPanel, "select.CSNames")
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
                    // The same request object is reused, with its index overwritten by the 1-based
                    // id of the current bit.
                    request.SetProperty("index", x+1);
                    IMessage response = atsPanel.Send(request);

                    // Ids are computed from the reply's own index, not from x.
                    int index = (int)response.GetProperty("index", typeof(int));

                    // Loop thru the record instances to find a valid zone ...
                    for (int y = 0; y < response.Count; y++)
                    {
                        int instanceIndex = y + 1;
                        int csObjectId = index + y;

                        // Ids past validItems.Length are dropped. A name already added for an id
                        // throws.
                        if (csObjectId <= len && validItems[csObjectId - 1])
                        {
                            string name = (string)response.GetProperty("name", instanceIndex);
                            this.names.Add(csObjectId, name);
                        }
                    }
                    // Skips every id the reply covered. Example: with 10 bits and bits 2 and 3
                    // set, the reply for index 3 with Count 4 yields ids 3 and 4, then x jumps
                    // from 2 to 6.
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
