/*
 * Changes one zone's isolate, inhibit and shunt states inside a ZONE session bound to one area.
 * The session is opened with CreateSession, which fills area.{areaId}. Each method then builds one
 * fnCC message through CreateMessage, sets the zone as objectID, sends it through SendRequest and
 * returns that method's bool.
 */
namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;
    using Ace;

    internal class AtsSession_ZONE : CreateCC
    {
        #region Private Variables
        protected readonly int areaId;
        #endregion
        #region Constructors
        public AtsSession_ZONE(AtsPanel atsPanel, int areaId)
            : base(atsPanel, "ZONE")
        {
            this.areaId = areaId;
        }
        #endregion
        #region Overrides
        protected override void FillCreateSessionRequest(IMessage request)
        {
            // Sets area.{areaId} to true only when the property's status is not Ok, so a value
            // already present is not overwritten; areaId 1 yields area.1.
            if (request.GetPropertyStatus(string.Format("area.{0}", areaId)) != PropertyStatus.Ok)
            { request.SetProperty(string.Format("area.{0}", areaId), true); }
        }
        #endregion
        #region Private Functions & ATS executions
        internal bool ZoneIsolate(int zoneId)
        {
            // Each pair of methods sets and clears one state. All six share this exact shape and
            // differ only in the function name.
            IMessage request = CreateMessage("fnCC.ZONE_ISOLATE");
            request.SetProperty("objectID", zoneId);

            IMessage response;
            return SendRequest(request, out response);
        }
        internal bool ZoneUnIsolate(int zoneId)
        {
            IMessage request = CreateMessage("fnCC.ZONE_UNISOLATE");
            request.SetProperty("objectID", zoneId);

            IMessage response;
            return SendRequest(request, out response);
        }
        internal bool ZoneInhibit(int zoneId)
        {
            // zoneId is sent as given; nothing here checks it against the session's area.
            IMessage request = CreateMessage("fnCC.ZONE_INHIBIT");
            request.SetProperty("objectID", zoneId);

            IMessage response;
            return SendRequest(request, out response);
        }
        internal bool ZoneUninhibit(int zoneId)
        {
            IMessage request = CreateMessage("fnCC.ZONE_UNINHIBIT");
            request.SetProperty("objectID", zoneId);

            IMessage response;
            return SendRequest(request, out response);
        }
        internal bool ZoneShunt(int zoneId)
        {
            IMessage request = CreateMessage("fnCC.ZONE_SHUNT");
            request.SetProperty("objectID", zoneId);

            IMessage response;
            return SendRequest(request, out response);
        }
        internal bool ZoneUnshunt(int zoneId)
        {
            IMessage request = CreateMessage("fnCC.ZONE_UNSHUNT");
            request.SetProperty("objectID", zoneId);

            IMessage response;
            return SendRequest(request, out response);
        }
        #endregion
    }
}
