/*
 * Runs the central station test call for an area of a panel. Execute returns PanelIsNotConnected
 * at once for a null panel. Otherwise it locks the panel and hands the test call command to
 * TestCall, which opens a test call session for the area, starts the call to the given central
 * station and destroys the session. Other commands are logged and get CommandNotFound, and
 * exceptions go through the shared handler.
 */
using System;
using LANBENEX.Managed.Ats;
using LANBENEX.Managed.Ats.Panels;
using LANBENEX.Managed.Ats.Request;

namespace LANBENEX.Managed.Common.Ats.AlarmCenter.Command
{
    /// <summary>Provides methods for execution of CENTRAL STATION commands from alarm center (panel).</summary>
    internal class AtsAlarmCenterCentralStationCommand : AtsAlarmCenterCommand
    {
        #region Methods
        
        internal static AtsResult Execute(AtsPanel atsPanel, int areaId, int centralStationId, ExternalAlarmCommand command)
        {
            AtsResult result = new AtsResult();

            // Checked before the lock because lock on a null reference throws.
            if (atsPanel == null)
            {
                result.resultCode = AtsResult.PanelIsNotConnected;
                return result;
            }

            try
            {
                lock (atsPanel)
                {
                    switch (command)
                    {
                        case ExternalAlarmCommand.TestCall:
                            TestCall(atsPanel, areaId, centralStationId);
                            break;

                        default:
                            Main.DoError("AtsAlarmCenterCentralStationCommand.Execute", string.Format("NOT IMPLEMENTED: command={0}, areaid={1}, centralStationId={2}", command, areaId, centralStationId));
                            result.resultCode = AtsResult.CommandNotFound;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                return HandleException(nameof(AtsAlarmCenterCentralStationCommand), nameof(Execute), e);
            }

            return result;
        }

        private static bool TestCall(AtsPanel atsPanel, int areaId, int centralStationId)
        {
            var session = new AtsSession_TEST_CALL(atsPanel, areaId);
            session.CreateSession();
            try
            {
                // The area picks the session; the central station id is given only to the start
                // call.
                return session.TEST_CALL_START(centralStationId);
            }
            finally
            {
                session.DestroySession();
            }
        }
        #endregion
    }
}
