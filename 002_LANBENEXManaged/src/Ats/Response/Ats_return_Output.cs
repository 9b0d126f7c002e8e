/*
 * Wraps a "return.Output" reply, exposing the output's index, name, mode, timing and filter
 * values; every property reads the message again on each access.
 */
using Ace;
using LANBENEX.Managed.Common;

namespace LANBENEX.Managed.Ats.Response
{
    internal class Ats_return_Output : AtsResponse
    {
        public Ats_return_Output(IMessage response) : base(response, "return.Output") { }

        internal int index => GetIntProperty("index");

        /// <summary>
        /// outInvers and the mode, time and retrigger values use the non-nullable getter; outFilter
        /// and outInterruptFilter are int? because they use the nullable one.
        /// </summary>
        internal int outInvers => GetIntProperty("outInvers");

        internal int? outFilter => GetIntPropertyNullable("outFilter");

        internal int? outInterruptFilter => GetIntPropertyNullable("outInterruptFilter");

        internal int outMode => GetIntProperty("outMode");

        internal int outDelayTimeParam => GetIntProperty("outDelayTimeParam");

        internal int outActiveTimeParam => GetIntProperty("outActiveTimeParam");

        internal int outRetriggerable => GetIntProperty("outRetriggerable");

        internal string Name => GetStringProperty("name");
    }
}
