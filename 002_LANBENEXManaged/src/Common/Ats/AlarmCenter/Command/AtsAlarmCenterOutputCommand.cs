/*
 * Forces one output of a panel on, forces it off, or cancels the forced state. Execute locks the
 * panel and dispatches by command to a helper. Each helper opens a device session for the area,
 * makes one forced-state call with the output id and destroys the session in a finally block.
 * Unknown commands are logged with CommandNotFound, and exceptions go through the shared handler.
 */
using System;
using LANBENEX.Managed.Ats;
using LANBENEX.Managed.Ats.Panels;
using LANBENEX.Managed.Ats.Request;

namespace LANBENEX.Managed.Common.Ats.AlarmCenter.Command
{
    /// <summary>Provides methods for execution of OUTPUT commands from alarm center (panel).</summary>
    internal class AtsAlarmCenterOutputCommand : AtsAlarmCenterCommand
    {
        #region Methods

        internal static AtsResult Execute(AtsPanel atsPanel, int areaId, int outputId, ExternalAlarmCommand command)
        {
            AtsResult result = new AtsResult();

            try
            {
                // Each command runs under the panel lock, so an activate and a cancel for the same
                // panel instance cannot interleave.
                lock (atsPanel)
                {
                    switch (command)
                    {
                        case ExternalAlarmCommand.ForciblyActivate:
                            OutputActivate(atsPanel, areaId, outputId);
                            break;

                        case ExternalAlarmCommand.ForciblyInactivate:
                            OutputDeactivate(atsPanel, areaId, outputId);
                            break;

                        case ExternalAlarmCommand.CancelForcedState:
                            OutputCancelForced(atsPanel, areaId, outputId);
                            break;

                        default:
                            Main.DoError("AtsAlarmCenterOutputCommand.Execute", String.Format("NOT IMPLEMENTED: command={0}, areaid={1}, outputId={2}", command, areaId, outputId));
                            result.resultCode = AtsResult.CommandNotFound;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // The catch wraps the lock, so an exception from session creation, the call or
                // session destruction ends up here.
                return HandleException(nameof(AtsAlarmCenterOutputCommand), nameof(Execute), e);
            }

            return result;
        }

        private static bool OutputActivate(AtsPanel atsPanel, int areaId, int outputId)
        {
            var session = new AtsSession_DEVICE(atsPanel, areaId);
            session.CreateSession();
            try
            {
                // Unlike the isolate calls, the output calls take only the output id, with no
                // event source.
                return session.OutputForcedActivate(outputId);
            }
            finally
            {
                session.DestroySession();
            }
        }

        private static bool OutputDeactivate(AtsPanel atsPanel, int areaId, int outputId)
        {
            var session = new AtsSession_DEVICE(atsPanel, areaId);
            session.CreateSession();
            try
            {
                return session.OutputForcedDeactivate(outputId);
            }
            finally
            {
                session.DestroySession();
            }
        }

        private static bool OutputCancelForced(AtsPanel atsPanel, int areaId, int outputId)
        {
            var session = new AtsSession_DEVICE(atsPanel, areaId);
            session.CreateSession();
            try
            {
                return session.OutputCancelForcedState(outputId);
            }
            finally
            {
                session.DestroySession();
            }
        }
        #endregion
    }
}
