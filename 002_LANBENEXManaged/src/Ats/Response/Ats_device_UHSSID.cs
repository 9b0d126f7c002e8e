/*
 * Wraps a "device.UHSSID" reply; uhssid reads the property named "device.uhssid".
 */
using Ace;
using LANBENEX.Managed.Common;

namespace LANBENEX.Managed.Ats.Response
{
    internal class Ats_device_UHSSID : AtsResponse
    {
        public Ats_device_UHSSID(IMessage response) : base(response, "device.UHSSID") { }

        internal string uhssid => GetStringProperty("device.uhssid");
    }
}
