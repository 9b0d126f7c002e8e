/*
 * Wraps a "device.Barcode" reply; result reads the property named barcode, not result.
 */
using Ace;
using LANBENEX.Managed.Common;

namespace LANBENEX.Managed.Ats.Response
{
    internal class Ats_device_Barcode : AtsResponse
    {
        public Ats_device_Barcode(IMessage response) : base(response, "device.Barcode") { }

        internal string result => GetStringProperty("barcode");
    }
}
