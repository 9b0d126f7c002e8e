/*
 * Holds one output's settings as public fields. The object is created with an index and a name,
 * and Parse later overwrites every field from a response object.
 */
using LANBENEX.Managed.Ats.Response;

namespace LANBENEX.Managed.Common.Ats
{
    public class AtsOutput : AtsBase
    {
        public int index;
        public int outInvers;
        /// <summary>
        /// These two settings are nullable, unlike the others, so they can be left without a value.
        /// </summary>
        public int? outFilter;
        public int? outInterruptFilter;
        public int outMode;
        public int outDelayTimeParam;
        public int outActiveTimeParam;
        public int outRetriggerable;

        public string name;

        public AtsOutput(int index, string name)
        {
            this.index = index;
            this.name = name;
        }

        /// <summary>
        /// Přiřadí do atributů objektu hodnoty získané ze sezení se systémem
        /// </summary>
        /// <param name="atsResponse_return_Output"></param>
        internal void Parse(Ats_return_Output atsResponse_return_Output)
        {
            // Parse replaces each field, including the index and name given to the constructor,
            // and nothing of the earlier values is kept.
            this.index = atsResponse_return_Output.index;
            this.outInvers = atsResponse_return_Output.outInvers;
            this.outFilter = atsResponse_return_Output.outFilter;
            this.outInterruptFilter = atsResponse_return_Output.outInterruptFilter;
            this.outMode = atsResponse_return_Output.outMode;
            this.outDelayTimeParam = atsResponse_return_Output.outDelayTimeParam;
            this.outActiveTimeParam = atsResponse_return_Output.outActiveTimeParam;
            this.outRetriggerable = atsResponse_return_Output.outRetriggerable;

            this.name = atsResponse_return_Output.Name;
        }
    }
}
