/*
 * Fills Names with the names of the valid items flagged in a BitArray, by sending select.RASNames
 * once for each run that starts at a set bit. Keys are 1-based ids. DoExecute returns null, so the
 * result is read from Names afterwards.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;
    using System.Collections;
    using System.Collections.Generic;
    using Ace;

    internal class Ats_select_RASNames : AtsRequest
    {
        #region Private Variables
        private readonly Dictionary<int, string> names;
        /// <summary>
        /// Bit i marks id i+1 as valid, and the BitArray's Length caps both the scan and the
        /// accepted ids.
        /// </summary>
        private readonly BitArray validItems;
        #endregion

        #region Constructors
        public Ats_select_RASNames(AtsPanel atsPanel, BitArray validItems)
            :
            base(atsPanel, "select.RASNames")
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
                    // The request is reused, so only its index changes between sends, to the
                    // current bit's 1-based id.
                    request.SetProperty("index", x+1);
                    IMessage response = atsPanel.Send(request);

                    // The ids for this reply start from the index the reply itself reports.
                    int index = (int)response.GetProperty("index", typeof(int));

                    // Loop thru the record instances to find a valid zone ...
                    for (int y = 0; y < response.Count; y++)
                    {
                        int instanceIndex = y + 1;
                        int rasObjectId = index + y;

                        // Ids past the end of validItems are dropped. A repeated id throws inside
                        // Add.
                        if (rasObjectId <= len && validItems[rasObjectId - 1])
                        {
                            string name = (string)response.GetProperty("name", instanceIndex);
                            this.names.Add(rasObjectId, name);
                        }
                    }
                    // Example: with 8 bits and only bit 6 set, x steps 0 through 5 by one. The
                    // reply for index 7 with Count 3 covers ids 7, 8 and 9, keeps id 7, and moves
                    // x to 9, ending the loop.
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
