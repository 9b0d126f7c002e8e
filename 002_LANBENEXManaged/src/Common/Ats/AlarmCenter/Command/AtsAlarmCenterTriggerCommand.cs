/*
 * Activates or deactivates a remote output trigger or a schedule trigger on a panel. Execute locks
 * the panel and dispatches by command. Every helper builds the same trigger session for the area,
 * makes one call with the trigger id and destroys the session in a finally block, so remote output
 * and schedule commands differ only in which session method runs. Unknown commands are logged with
 * CommandNotFound, and exceptions go through the shared handler.
 */
using System;
using LANBENEX.Managed.Ats;
using LANBENEX.Managed.Ats.Panels;
using LANBENEX.Managed.Ats.Request;

namespace LANBENEX.Managed.Common.Ats.AlarmCenter.Command
{
    /// <summary>Provides methods for execution of TRIGGER commands from alarm center (panel).</summary>
    internal class AtsAlarmCenterTriggerCommand : AtsAlarmCenterCommand
    {
        #region Methods

        internal static AtsResult Execute(AtsPanel atsPanel, int areaId, int triggerId, ExternalAlarmCommand command)
        {
            AtsResult result = new AtsResult();

            try
            {
                lock (atsPanel)
                {
                    // Four commands are handled here; any other value, including area or zone
                    // commands, lands in default.
                    switch (command)
                    {
                        case ExternalAlarmCommand.ActivateRemoteOutput:
                            ActivateRemoteOutput(atsPanel, areaId, triggerId);
                            break;

                        case ExternalAlarmCommand.DeactivateRemoteOutput:
                            DeactivateRemoteOutput(atsPanel, areaId, triggerId);
                            break;

                        case ExternalAlarmCommand.ActivateSchedule:
                            ActivateSchedule(atsPanel, areaId, triggerId);
                            break;

                        case ExternalAlarmCommand.DeactivateSchedule:
                            DeactivateSchedule(atsPanel, areaId, triggerId);
                            break;

                        default:
                            Main.DoError("AtsAlarmCenterTriggerCommand.Execute", String.Format("NOT IMPLEMENTED: AtsAlarmCenterTriggerCommand.Execute: command={0}, areaid={1}, triggerId={2}", command, areaId, triggerId));
                            result.resultCode = AtsResult.CommandNotFound;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception thrown under the lock ends here, and its result replaces the one
                // built above.
                return HandleException(nameof(AtsAlarmCenterTriggerCommand), nameof(Execute), e);
            }

            return result;
        }

        private static bool ActivateRemoteOutput(AtsPanel atsPanel, int areaId, int triggerId)
        {
            // The area id goes to the session and the trigger id only to the call, so one session
            // type serves all four helpers.
            var session = new AtsSession_OUT_TRIG(atsPanel, areaId);
            session.CreateSession();
            try
            {
                return session.OUT_TRIG_ACTIVATE(triggerId);
            }
            finally
            {
                session.DestroySession();
            }
        }

        private static bool DeactivateRemoteOutput(AtsPanel atsPanel, int areaId, int triggerId)
        {
            var session = new AtsSession_OUT_TRIG(atsPanel, areaId);
            session.CreateSession();
            try
            {
                return session.OUT_TRIG_DEACTIVATE(triggerId);
            }
            finally
            {
                session.DestroySession();
            }
        }

        private static bool ActivateSchedule(AtsPanel atsPanel, int areaId, int triggerId)
        {
            var session = new AtsSession_OUT_TRIG(atsPanel, areaId);
            session.CreateSession();
            try
            {
                // Uses the same session as the remote output helpers; the schedule variant of the
                // call is what makes this a schedule trigger.
                return session.OUT_SCHED_TRIG_ACTIVATE(triggerId);
            }
            finally
            {
                session.DestroySession();
            }
        }

        private static bool DeactivateSchedule(AtsPanel atsPanel, int areaId, int triggerId)
        {
            var session = new AtsSession_OUT_TRIG(atsPanel, areaId);
            session.CreateSession();
            try
            {
                // Mirror of ActivateSchedule, using the deactivate call.
                return session.OUT_SCHED_TRIG_DEACTIVATE(triggerId);
            }
            finally
            {
                session.DestroySession();
            }
        }
        #endregion
    }
}
