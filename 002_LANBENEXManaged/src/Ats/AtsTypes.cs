using Ace;

namespace LANBENEX.Managed.Ats
{
    /// <summary>
    /// Panel object classes: the event_source of monitor and log records, and the classID of
    /// device session requests.
    /// </summary>
    internal enum EventSource
    {
        APPOBJ_ZN = 1,
        APPOBJ_AREA = 2,
        APPOBJ_OUT = 3,
        APPOBJ_DGP = 4,
        APPOBJ_RAS = 5,
        APPOBJ_SUBDGP = 6
    }

    /// <summary>
    /// Control session states, the stateID of a "return.statusCC" reply.
    /// </summary>
    internal enum StateID
    {
        CSMS_DESTROYED,
        CSMS_CC_Ready,
        CSMS_CC_CnfEvents,
        CSMS_CC_Confirmed,
        CSMS_WC_Active,
        CSMS_UC_Ready,
        CSMS_UC_Unsetting,
        CSMS_UC_Unset,
        CSMS_FC_Faults,
        CSMS_FC_ActiveStates,
        CSMS_FC_Inhibited,
        CSMS_FC_Setting,
        CSMS_RC_Reset,
        CSMS_ZIC_Active
    }

    /// <summary>
    /// Judges a control session reply: true lets the session go on.
    /// </summary>
    internal delegate bool OnCompletedEvent(IMessage response);

    /// <summary>
    /// Tells whether the panel accepted the start of monitoring.
    /// </summary>
    internal delegate void OnStartMonitoringCompleted(bool success);
}
