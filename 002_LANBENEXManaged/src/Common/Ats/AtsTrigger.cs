/*
 * Holds one trigger's index, name and user group. The constructor sets the index and name, and
 * Parse overwrites all three from a response.
 */
using LANBENEX.Managed.Ats.Response;
using System;

namespace LANBENEX.Managed.Common.Ats
{
    public class AtsTrigger : AtsBase
    {
        /// <summary>
        /// This field stays null until Parse runs, because the constructor does not set it.
        /// </summary>
        public int? TRIGGER_USERGROUP;
        public int index;
        public string name;

        public AtsTrigger(int index, string name)
        {
            this.index = index;
            this.name = name;
        }

        /// <summary>
        /// Přiřadí do atributů objektu hodnoty získané ze sezení se systémem
        /// </summary>
        /// <param name="atsResponse_return_Trigger"></param>
        internal void Parse(Ats_return_Trigger atsResponse_return_Trigger)
        {
            this.TRIGGER_USERGROUP = atsResponse_return_Trigger.TRIGGER_USERGROUP;
            this.index = atsResponse_return_Trigger.Index;
            this.name = atsResponse_return_Trigger.Name;
        }
    }
}
