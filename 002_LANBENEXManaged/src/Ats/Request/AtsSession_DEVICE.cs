/*
 * Sends device-level commands within a DEVICE session bound to one area: forced output states,
 * isolation, battery tests and key reset. Each method builds a fnCC message through CreateMessage,
 * fills in the target ids and sends it with SendRequest. CreateSession must run first, or the
 * sessionID sent is -1. The constructor passes no completion callback to the base, so each method
 * returns true whenever Send returns a response.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;
    using Ace;

    internal class AtsSession_DEVICE : CreateCC
    {
        #region Private Variables
        /// <summary>
        /// This is the area the session is opened for; in this class it only feeds the create
        /// request.
        /// </summary>
        private readonly int areaId;
        #endregion

        #region Constructors
        public AtsSession_DEVICE(AtsPanel atsPanel, int areaId)
            : base(atsPanel, "DEVICE")
        {
            this.areaId = areaId;
        }
        #endregion

        #region Overrides
        protected override void FillCreateSessionRequest(IMessage request)
        {
            // A property that already has Ok status is left alone; otherwise area.{areaId} is set
            // to true, so areaId 4 gives area.4 = true.
            if (request.GetPropertyStatus(string.Format("area.{0}", areaId)) != PropertyStatus.Ok)
            { request.SetProperty(string.Format("area.{0}", areaId), true); }
        }
        #endregion

        #region Private Functions & ATS executions
        internal bool OutputForcedActivate(int outputId)
        {
            // The three output methods differ only in the function name. Each sends classID 7 and
            // the caller's output id as deviceID.
            IMessage request = CreateMessage("fnCC.DEVICE_OUT_FORCED_ACTIVATE");
            request.SetProperty("classID", 7);
            request.SetProperty("deviceID", outputId);

            IMessage response;
            return SendRequest(request, out response);
        }
        internal bool OutputForcedDeactivate(int outputId)
        {
            IMessage request = CreateMessage("fnCC.DEVICE_OUT_FORCED_DEACTIVATE");
            request.SetProperty("classID", 7);
            request.SetProperty("deviceID", outputId);

            IMessage response;
            return SendRequest(request, out response);
        }
        internal bool OutputCancelForcedState(int outputId)
        {
            IMessage request = CreateMessage("fnCC.DEVICE_OUT_NORMAL");
            request.SetProperty("classID", 7);
            request.SetProperty("deviceID", outputId);

            IMessage response;
            return SendRequest(request, out response);
        }
        internal bool DeviceIsolate(EventSource atsDeviceClassId, int deviceId, EventSource subClassID, int subDeviceID)
        {
            // The EventSource arguments are cast to int before being set, so the numbers sent are
            // the enum's underlying values.
            IMessage request = CreateMessage("fnCC.DEVICE_ISOLATE");
            request.SetProperty("classID", (int)atsDeviceClassId);
            request.SetProperty("deviceID", deviceId);
            request.SetProperty("subClassID", (int)subClassID);
            request.SetProperty("subDeviceID", subDeviceID);

            IMessage response;
            return SendRequest(request, out response);
        }
        internal bool DeviceUnisolate(EventSource atsDeviceClassId, int deviceId, EventSource subClassID, int subDeviceID)
        {
            // This matches DeviceIsolate field for field; only the function name changes.
            IMessage request = CreateMessage("fnCC.DEVICE_UNISOLATE");
            request.SetProperty("classID", (int)atsDeviceClassId);
            request.SetProperty("deviceID", deviceId);
            request.SetProperty("subClassID", (int)subClassID);
            request.SetProperty("subDeviceID", subDeviceID);

            IMessage response;
            return SendRequest(request, out response);
        }

        internal bool BatteryTestStart(EventSource atsDeviceClassId, int deviceId, int testTime)
        {
            // testTime is passed through unchanged, with no range or unit check here.
            IMessage request = CreateMessage("fnCC.BATTERY_TEST_START");
            request.SetProperty("classID", (int)atsDeviceClassId);
            request.SetProperty("deviceID", deviceId);
            request.SetProperty("testTime", testTime);

            IMessage response;
            return SendRequest(request, out response);
        }
        internal bool BatteryTestCancel(EventSource atsDeviceClassId, int deviceId)
        {
            // Cancel carries only the class and device ids, with no sub-device fields.
            IMessage request = CreateMessage("fnCC.BATTERY_TEST_CANCEL");
            request.SetProperty("classID", (int)atsDeviceClassId);
            request.SetProperty("deviceID", deviceId);

            IMessage response;
            return SendRequest(request, out response);
        }
        internal bool ResetSecureChannelKey(EventSource atsDeviceClassId, int deviceId, EventSource subClassID, int subDeviceID)
        {
            IMessage request = CreateMessage("fnCC.DEVICE_RESET_SC_KEY");
            request.SetProperty("classID", (int)atsDeviceClassId);
            request.SetProperty("deviceID", deviceId);
            request.SetProperty("subClassID", (int)subClassID);
            // If this is a APPOBJ_SUBDGP we use constant zero as subDeviceID
            // subDeviceID is zero  based in ATS so no problem
            if (subClassID == EventSource.APPOBJ_SUBDGP)
            {
                request.SetProperty("subDeviceID", 0);
            }
            else
            {
                // Any other sub-class sends the caller's subDeviceID unchanged, so a subDeviceID
                // of 5 goes out as 5.
                request.SetProperty("subDeviceID", subDeviceID);
            }

            IMessage response;
            return SendRequest(request, out response);
        }
        #endregion
    }
}
