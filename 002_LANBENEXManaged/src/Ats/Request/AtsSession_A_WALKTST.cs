namespace LANBENEX.Managed.Ats.Request
{
    using Ats.Panels;
    using Ace;

    /// <summary>
    /// Walk test session on one area. The calls run against the panel's session state, so they are
    /// expected to go start, add zones, read results, then end.
    /// </summary>
    internal class AtsSession_A_WALKTST : CreateCC
    {
        #region Private Variables
        protected readonly int areaId;
        #endregion

        #region Constructors
        public AtsSession_A_WALKTST(AtsPanel atsPanel, int areaId)
            : base(atsPanel, "A_WALKTST")
        {
            this.areaId = areaId;
        }
        #endregion

        #region Overrides
        protected override void FillCreateSessionRequest(IMessage request)
        {
            // Leaves an area flag that already has a value untouched and only adds a missing one.
            if (request.GetPropertyStatus(string.Format("area.{0}", areaId)) != PropertyStatus.Ok)
            { request.SetProperty(string.Format("area.{0}", areaId), true); }
        }
        #endregion

        #region Private Functions & ATS executions
        internal bool A_WALKTST_START()
        {
            IMessage response;
            return SendRequest("fnCC.A_WALKTST_START", out response);
        }
        /// <summary>
        /// Always asks for the first item ("next" false). The response is dropped, so this only
        /// primes the list on the panel side.
        /// </summary>
        internal bool A_WALKTST_GETLIST()
        {
            IMessage request = CreateMessage("fnCC.A_WALKTST_GETLIST");
            request.SetProperty("next", false);

            IMessage response;
            return SendRequest(request, out response);
        }
        internal bool A_WALKTST_START_WITH_REP()
        {
            IMessage response;
            return SendRequest("fnCC.A_WALKTST_START_WITH_REP", out response);
        }
        /// <summary>
        /// zoneId is sent as given, with no range check on this side.
        /// </summary>
        internal bool A_WALKTST_ADD_ZONE(int zoneId)
        {
            IMessage request = CreateMessage("fnCC.A_WALKTST_ADD_ZONE");
            request.SetProperty("zone", zoneId);

            IMessage response;
            return SendRequest(request, out response);
        }
        /// <summary>
        /// Ends the walk test. The session itself stays open until DestroySession.
        /// </summary>
        internal bool A_WALKTST_END()
        {
            IMessage response;
            return SendRequest("fnCC.A_WALKTST_END", out response);
        }
        /// <param name="next">
        /// If false we start with the first item in (internal)atslib and will be copied from the atscontrolserver
        /// If true the next item in (internal)atslib will be selected
        /// </param>
        internal bool A_WALKTST_GETEV(bool next)
        {
            IMessage request = CreateMessage("fnCC.A_WALKTST_GETEV");
            request.SetProperty("next", next);

            IMessage response;
            return SendRequest(request, out response);
        }
        /// <param name="next">
        /// If false we start with the first item in (internal)atslib and will be copied from the atscontrolserver
        /// If true the next item in (internal)atslib will be selected
        /// </param>
        internal bool A_WALKTST_GETRES(bool next)
        {
            IMessage request = CreateMessage("fnCC.A_WALKTST_GETRES");
            request.SetProperty("next", next);

            IMessage response;
            return SendRequest(request, out response);
        }
        #endregion
    }
}
