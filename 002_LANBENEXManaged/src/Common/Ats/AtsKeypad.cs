/*
 * Keypad record with the same shape: the constructor sets index and name, and rasTampArea stays 0
 * until Parse copies all three from an Ats_return_RAS response.
 */
using LANBENEX.Managed.Ats.Response;
using System;

namespace LANBENEX.Managed.Common.Ats {
    public class AtsKeypad : AtsBase {
        public int index = 0;
        public int rasTampArea = 0;
        public string name = "";

        public AtsKeypad(int index, string name) {
            this.index = index;
            this.name = name;
        }

        internal void Parse(LANBENEX.Managed.Ats.Response.Ats_return_RAS atsResponse_return_RAS) {
            index = atsResponse_return_RAS.Index;
            rasTampArea = atsResponse_return_RAS.RasTampArea;
            name = atsResponse_return_RAS.Name;
        }
    }
}
