/*
 * Runs isolate, unisolate, battery test and secure channel key reset commands against one expander
 * of a panel. Execute locks the panel and dispatches by command. Each helper that gets past its
 * checks opens a device session for the area, calls the device method with EventSource.APPOBJ_DGP
 * and the expander id, and destroys the session in a finally block. Unknown commands are logged
 * and get CommandNotFound, and exceptions go through the shared handler.
 */
using System;
using LANBENEX.Managed.Ats;
using LANBENEX.Managed.Ats.Panels;
using LANBENEX.Managed.Ats.Request;

namespace LANBENEX.Managed.Common.Ats.AlarmCenter.Command
{
    /// <summary>Provides methods for execution of EXPANDER commands from alarm center (panel).</summary>
    internal class AtsAlarmCenterExpanderCommand : AtsAlarmCenterCommand
    {
        #region Methods

        internal static AtsResult Execute(AtsPanel atsPanel, int areaId, int expanderId, ExternalAlarmCommand command)
        {
            AtsResult result = new AtsResult();

            try
            {
                lock (atsPanel)
                {
                    switch (command)
                    {
                        case ExternalAlarmCommand.DeviceIsolate:
                            DeviceIsolate(atsPanel, areaId, expanderId);
                            break;

                        case ExternalAlarmCommand.DeviceUnisolate:
                            DeviceUnisolate(atsPanel, areaId, expanderId);
                            break;

                        case ExternalAlarmCommand.StartBatteryTest:
                            // Execute passes a fixed test time of 2, the lowest value
                            // StartBatteryTest accepts.
                            StartBatteryTest(atsPanel, areaId, expanderId, 2);
                            break;

                        case ExternalAlarmCommand.CancelBatteryTest:
                            CancelBatteryTest(atsPanel, areaId, expanderId);
                            break;

                        case ExternalAlarmCommand.ResetSecureChannelKey:
                            ResetSecureChannelKey(atsPanel, areaId, expanderId);
                            break;

                        default:
                            Main.DoError("AtsAlarmCenterExpanderCommand.Execute", string.Format("NOT IMPLEMENTED: AtsAlarmCenterExpanderCommand.Execute: command={0}, areaid={1}, expanderId={2}", command, areaId, expanderId));
                            result.resultCode = AtsResult.CommandNotFound;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // nameof gives a string, so the string overload of HandleException is chosen, and
                // its result replaces the default one.
                return HandleException(nameof(AtsAlarmCenterExpanderCommand), nameof(Execute), e);
            }

            return result;
        }

        private static bool DeviceIsolate(AtsPanel atsPanel, int areaId, int expanderId)
        {
            var session = new AtsSession_DEVICE(atsPanel, areaId);
            session.CreateSession();
            try
            {
                // The area id only chooses the session; the source and expander id go to the
                // device call. The same device session type serves every helper in this class.
                return session.DeviceIsolate(EventSource.APPOBJ_DGP, expanderId, 0, 0);
            }
            finally
            {
                session.DestroySession();
            }
        }

        private static bool DeviceUnisolate(AtsPanel atsPanel, int areaId, int expanderId)
        {
            var session = new AtsSession_DEVICE(atsPanel, areaId);
            session.CreateSession();
            try
            {
                return session.DeviceUnisolate(EventSource.APPOBJ_DGP, expanderId, 0, 0);
            }
            finally
            {
                session.DestroySession();
            }
        }

        private static bool StartBatteryTest(AtsPanel atsPanel, int areaId, int expanderId, int testTime)
        {
            // The accepted range is 2 to 254 inclusive. For example, 1 or 255 return false before
            // any session is opened, so nothing reaches the panel.
            if ((testTime < 2) || (testTime > 254))
            {
                return false;
            }

            var session = new AtsSession_DEVICE(atsPanel, areaId);
            session.CreateSession();
            try
            {
                return session.BatteryTestStart(EventSource.APPOBJ_DGP, expanderId, testTime);
            }
            finally
            {
                session.DestroySession();
            }
        }

        private static bool CancelBatteryTest(AtsPanel atsPanel, int areaId, int expanderId)
        {
            var session = new AtsSession_DEVICE(atsPanel, areaId);
            session.CreateSession();
            try
            {
                // Cancel takes no test time; it only names the source and the expander.
                return session.BatteryTestCancel(EventSource.APPOBJ_DGP, expanderId);
            }
            finally
            {
                session.DestroySession();
            }
        }

        private static bool ResetSecureChannelKey(AtsPanel atsPanel, int areaId, int expanderId)
        {
            var session = new AtsSession_DEVICE(atsPanel, areaId);
            session.CreateSession();
            try
            {
                return session.ResetSecureChannelKey(EventSource.APPOBJ_DGP, expanderId, 0, 0);
            }
            finally
            {
                session.DestroySession();
            }
        }
        #endregion
    }
}
