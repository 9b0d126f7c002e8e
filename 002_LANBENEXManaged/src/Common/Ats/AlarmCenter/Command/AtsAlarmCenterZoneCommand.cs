/*
 * Runs isolate, inhibit, shunt and walk test commands, and their reverses, on one zone of a panel.
 * Execute locks the panel and dispatches by command to a helper. Most helpers open a zone session
 * for the area and make one call with the zone id. The two walk test helpers use the area walk
 * test session instead and add the zone between starting the test and collecting its events. Each
 * session is destroyed in a finally block; unknown commands are logged with CommandNotFound, and
 * exceptions go through the shared handler.
 */
using System;
using LANBENEX.Managed.Ats;
using LANBENEX.Managed.Ats.Panels;
using LANBENEX.Managed.Ats.Request;

namespace LANBENEX.Managed.Common.Ats.AlarmCenter.Command
{
    /// <summary>Provides methods for execution of ZONE commands from alarm center (panel).</summary>
    internal class AtsAlarmCenterZoneCommand : AtsAlarmCenterCommand
    {
        #region Methods

        internal static AtsResult Execute(AtsPanel atsPanel, int areaId, int zoneId, ExternalAlarmCommand command)
        {
            AtsResult result = new AtsResult();

            try
            {
                lock (atsPanel)
                {
                    // WalkTest and WalkTestWithReporting are the same enum values the area command
                    // class handles; here the zone id narrows them to one zone.
                    switch (command)
                    {
                        case ExternalAlarmCommand.Isolate:
                            ZoneIsolate(atsPanel, areaId, zoneId);
                            break;

                        case ExternalAlarmCommand.Unisolate:
                            ZoneUnIsolate(atsPanel, areaId, zoneId);
                            break;

                        case ExternalAlarmCommand.Inhibit:
                            ZoneInhibit(atsPanel, areaId, zoneId);
                            break;

                        case ExternalAlarmCommand.Uninhibit:
                            ZoneUninhibit(atsPanel, areaId, zoneId);
                            break;

                        case ExternalAlarmCommand.WalkTest:
                            ZoneWalkTest(atsPanel, areaId, zoneId);
                            break;

                        case ExternalAlarmCommand.WalkTestWithReporting:
                            ZoneWalkTestWithReporting(atsPanel, areaId, zoneId);
                            break;

                        case ExternalAlarmCommand.Shunt:
                            ZoneShunt(atsPanel, areaId, zoneId);
                            break;

                        case ExternalAlarmCommand.Unshunt:
                            ZoneUnshunt(atsPanel, areaId, zoneId);
                            break;

                        default:
                            Main.DoError("AtsAlarmCenterZoneCommand.Execute", string.Format("NOT IMPLEMENTED: AtsAlarmCenterZoneCommand.Execute: command={0}, areaid={1}, zoneId={2}", command, areaId, zoneId));
                            result.resultCode = AtsResult.CommandNotFound;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // The catch covers the lock and the helper, so an exception from any session step
                // returns the handler's result instead of the default one.
                return HandleException(nameof(AtsAlarmCenterZoneCommand), nameof(Execute), e);
            }

            return result;
        }

        private static bool ZoneIsolate(AtsPanel atsPanel, int areaId, int zoneId)
        {
            // The zone session is bound to the area, and the zone id is passed to each call. One
            // session type therefore serves isolate, inhibit and shunt and their reverses.
            var session = new AtsSession_ZONE(atsPanel, areaId);
            session.CreateSession();
            try
            {
                return session.ZoneIsolate(zoneId);
            }
            finally
            {
                session.DestroySession();
            }
        }

        private static bool ZoneUnIsolate(AtsPanel atsPanel, int areaId, int zoneId)
        {
            var session = new AtsSession_ZONE(atsPanel, areaId);
            session.CreateSession();
            try
            {
                return session.ZoneUnIsolate(zoneId);
            }
            finally
            {
                session.DestroySession();
            }
        }

        private static bool ZoneInhibit(AtsPanel atsPanel, int areaId, int zoneId)
        {
            var session = new AtsSession_ZONE(atsPanel, areaId);
            session.CreateSession();
            try
            {
                return session.ZoneInhibit(zoneId);
            }
            finally
            {
                session.DestroySession();
            }
        }

        private static bool ZoneUninhibit(AtsPanel atsPanel, int areaId, int zoneId)
        {
            var session = new AtsSession_ZONE(atsPanel, areaId);
            session.CreateSession();
            try
            {
                return session.ZoneUninhibit(zoneId);
            }
            finally
            {
                session.DestroySession();
            }
        }
        
        private static bool ZoneWalkTest(AtsPanel atsPanel, int areaId, int zoneId)
        {
            bool retVal = false;

            // Uses the area walk test session, not the zone session; the zone is named only by the
            // ADD_ZONE call.
            var session = new AtsSession_A_WALKTST(atsPanel, areaId);
            session.CreateSession();
            try
            {
                // The order matters: the test is started, then the zone added, then events
                // fetched. && stops at the first false, so a zone that cannot be added skips the
                // event and result calls, and retVal stays false.
                if (session.A_WALKTST_START() && session.A_WALKTST_ADD_ZONE(zoneId) && session.A_WALKTST_GETEV(false))
                {
                    retVal = session.A_WALKTST_GETRES(false);
                }
            }
            finally
            {
                session.DestroySession();
            }

            return retVal;
        }

        private static bool ZoneWalkTestWithReporting(AtsPanel atsPanel, int areaId, int zoneId)
        {
            bool retVal = false;

            var session = new AtsSession_A_WALKTST(atsPanel, areaId);
            session.CreateSession();
            try
            {
                // Same chain as ZoneWalkTest, with the reporting start call.
                if (session.A_WALKTST_START_WITH_REP() && session.A_WALKTST_ADD_ZONE(zoneId) && session.A_WALKTST_GETEV(false))
                {
                    retVal = session.A_WALKTST_GETRES(false);
                }
            }
            finally
            {
                session.DestroySession();
            }

            return retVal;
        }

        private static bool ZoneShunt(AtsPanel atsPanel, int areaId, int zoneId)
        {
            var session = new AtsSession_ZONE(atsPanel, areaId);
            session.CreateSession();
            try
            {
                // Shunt and unshunt use the zone session the same way isolate and inhibit do.
                return session.ZoneShunt(zoneId);
            }
            finally
            {
                session.DestroySession();
            }
        }

        private static bool ZoneUnshunt(AtsPanel atsPanel, int areaId, int zoneId)
        {
            var session = new AtsSession_ZONE(atsPanel, areaId);
            session.CreateSession();
            try
            {
                return session.ZoneUnshunt(zoneId);
            }
            finally
            {
                session.DestroySession();
            }
        }
        #endregion
    }
}
