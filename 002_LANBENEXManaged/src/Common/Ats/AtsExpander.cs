/*
 * Holds one expander's index, name and dgpTampArea; the constructor sets only index and name, and
 * Parse later overwrites all three from an Ats_return_DGP response.
 */
using LANBENEX.Managed.Ats;
using LANBENEX.Managed.Ats.Response;
using System;

namespace LANBENEX.Managed.Common.Ats {
    public class AtsExpander : AtsBase {
        public int index = 0;
        public int dgpTampArea = 0;
        public string name = "";

        public AtsExpander(int index, string name) {
            this.index = index;
            this.name = name;
        }

        internal void Parse(LANBENEX.Managed.Ats.Response.Ats_return_DGP atsResponse_return_DGP) {
            index = atsResponse_return_DGP.Index;
            dgpTampArea = atsResponse_return_DGP.dgpTampArea;
            name = atsResponse_return_DGP.Name;
        }
    }
}
