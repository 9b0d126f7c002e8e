/*
 * Isolates or unisolates one keypad of a panel. Execute locks the panel and calls the matching
 * helper. That helper opens a device session for the area, passes EventSource.APPOBJ_RAS and the
 * keypad id to the device isolate or unisolate call, and destroys the session in a finally block.
 * Other commands are logged and get CommandNotFound, and exceptions are turned into a result by
 * the shared handler.
 */
using System;
using LANBENEX.Managed.Ats;
using LANBENEX.Managed.Ats.Panels;
using LANBENEX.Managed.Ats.Request;

namespace LANBENEX.Managed.Common.Ats.AlarmCenter.Command
{
    /// <summary>Provides methods for execution of KEYPAD commands from alarm center (panel).</summary>
    internal class AtsAlarmCenterKeypadCommand : AtsAlarmCenterCommand
    {
        #region Methods

        internal static AtsResult Execute(AtsPanel atsPanel, int areaId, int keypadId, ExternalAlarmCommand command)
        {
            AtsResult result = new AtsResult();

            try
            {
                lock (atsPanel)
                {
                    switch (command)
                    {
                        case ExternalAlarmCommand.KeypadIsolate:
                            KeypadIsolate(atsPanel, areaId, keypadId);
                            break;

                        case ExternalAlarmCommand.KeypadUnisolate:
                            KeypadUnisolate(atsPanel, areaId, keypadId);
                            break;

                        default:
                            Main.DoError("AtsAlarmCenterKeypadCommand.Execute", string.Format("NOT IMPLEMENTED: command={0}, areaid={1}, keypadId={2}", command, areaId, keypadId));
                            result.resultCode = AtsResult.CommandNotFound;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                return HandleException(nameof(AtsAlarmCenterKeypadCommand), nameof(Execute), e);
            }

            return result;
        }

        private static bool KeypadIsolate(AtsPanel atsPanel, int areaId, int keypadId)
        {
            var session = new AtsSession_DEVICE(atsPanel, areaId);
            session.CreateSession();
            try
            {
                // Uses the same device session and calls as the expander isolate; only the event
                // source differs. That value alone decides which kind of device the call targets.
                return session.DeviceIsolate(EventSource.APPOBJ_RAS, keypadId, 0, 0);
            }
            finally
            {
                session.DestroySession();
            }
        }

        private static bool KeypadUnisolate(AtsPanel atsPanel, int areaId, int keypadId)
        {
            var session = new AtsSession_DEVICE(atsPanel, areaId);
            session.CreateSession();
            try
            {
                // Mirror of KeypadIsolate, using the unisolate call with the same source and
                // arguments.
                return session.DeviceUnisolate(EventSource.APPOBJ_RAS, keypadId, 0, 0);
            }
            finally
            {
                session.DestroySession();
            }
        }
        #endregion
    }
}
