namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;
    using System.Collections;
    using System.Collections.Generic;
    using Ace;

    /// <summary>
    /// Same block walk as the CS names. Id n is valid when bit n-1 is set.
    /// </summary>
    internal class Ats_select_DGPNames : AtsRequest
    {
        #region Private Variables
        private readonly Dictionary<int, string> names;
        private readonly BitArray validItems;
        #endregion
        #region Constructors
        public Ats_select_DGPNames(AtsPanel atsPanel, BitArray validItems)
            :
            base(atsPanel, "select.DGPNames")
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
            // The scan starts at the first set bit, and each reply moves x forward by its instance
            // count.
            int len = this.validItems.Length;
            int x = 0;
            while (x < len)
            {
                // We can find valid items just by checking the valid valid
                if (this.validItems[x])
                {
                    request.SetProperty("index", x+1);
                    IMessage response = atsPanel.Send(request);

                    int index = (int)response.GetProperty("index", typeof(int));

                    // Loop thru the record instances to find a valid zone ...
                    for (int y = 0; y < response.Count; y++)
                    {
                        int instanceIndex = y + 1;
                        int dgpObjectId = index + y;

                        // Ids past the end of the BitArray are dropped. A duplicate id throws
                        // inside Add.
                        if (dgpObjectId <= len && validItems[dgpObjectId - 1])
                        {
                            string name = (string)response.GetProperty("name", instanceIndex);
                            this.names.Add(dgpObjectId, name);
                        }
                    }
                    // A reply with Count 0 would never move x forward.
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
