/*
 * Carries out one external alarm command on an area of a panel and reports how it went. Execute
 * locks the panel and picks a private helper by command. Most helpers build a session object for
 * the area, open it, make one or more calls and close it in a finally block, returning whether the
 * panel did the work. Execute turns a false from a helper into a failure code. Any exception goes
 * through the shared handler in AtsAlarmCenterCommand.
 */
using System;
using LANBENEX.Managed.Ats;
using LANBENEX.Managed.Ats.Common.Ats.AlarmCenter.Command;
using LANBENEX.Managed.Ats.Panels;
using LANBENEX.Managed.Ats.Request;

namespace LANBENEX.Managed.Common.Ats.AlarmCenter.Command
{
    /// <summary>Provides methods for execution of AREA commands from alarm center (panel).</summary>
    internal class AtsAlarmCenterAreaCommand : AtsAlarmCenterCommand
    {
        #region Methods

        /// <summary>
        /// Runs one area command on the given panel and returns its result. The result code is
        /// changed for an unknown command (-4), a command the panel does not carry out (-1) or a
        /// thrown exception.
        /// </summary>
        internal static AtsResult Execute(AtsPanel atsPanel, int areaId, ExternalAlarmCommand command)
        {
            AtsResult result = new AtsResult();
            // done starts true so the not-found branch, which never assigns it, keeps
            // CommandNotFound instead of having it overwritten with CommandFailed below.
            bool done = true;

            try
            {
                // All the command classes here lock the panel object itself, so commands for one
                // panel instance run one at a time. A null panel makes lock throw
                // ArgumentNullException, which the catch turns into an Exception result.
                lock (atsPanel)
                {
                    switch (command)
                    {
                        case ExternalAlarmCommand.Set:
                            done = AreaSet(atsPanel, areaId);
                            break;

                        case ExternalAlarmCommand.ForcedSet:
                            done = AreaForcedSet(atsPanel, areaId);
                            break;

                        case ExternalAlarmCommand.PartSet1:
                            done = AtsAreaPartSet(atsPanel, areaId);
                            break;

                        case ExternalAlarmCommand.PartSet2:
                            done = AtsAreaPartSet2(atsPanel, areaId);
                            break;

                        case ExternalAlarmCommand.Unset:
                            done = AreaUnSet(atsPanel, areaId);
                            break;

                        case ExternalAlarmCommand.WalkTest:
                            done = AreaWalkTest(atsPanel, areaId);
                            break;

                        case ExternalAlarmCommand.ConfirmEvents:
                            done = AreaConfirmEvents(atsPanel, areaId);
                            break;

                        case ExternalAlarmCommand.WalkTestWithReporting:
                            done = AreaWalkTestWithReporting(atsPanel, areaId);
                            break;

                        case ExternalAlarmCommand.SetAreasWithZones:
                            done = AreaSetAreaWithZones(atsPanel, areaId);
                            break;

                        case ExternalAlarmCommand.Reset:
                            done = AreaReset(atsPanel, areaId);
                            break;

                        default:
                            Main.DoError("AtsAlarmCenterAreaCommand.Execute", string.Format("NOT IMPLEMENTED: command={0}, areaid={1}", command, areaId));
                            result.resultCode = AtsResult.CommandNotFound;
                            break;
                    }
                }
                // Checked after the lock is released. Only a helper that returned false gets here
                // with done false.
                if (!done)
                {
                    result.resultCode = AtsResult.CommandFailed;
                }
            }
            catch (Exception e)
            {
                // nameof yields a string, so the string overload is chosen, and its result
                // replaces the one built above.
                return HandleException(nameof(AtsAlarmCenterAreaCommand), nameof(Execute), e);
            }

            return result;
        }

        private static bool AreaSet(AtsPanel atsPanel, int areaId)
        {
            // CreateSession is called before the try, so DestroySession runs only after creation
            // has returned. The same open, use, destroy shape repeats in every session helper in
            // these classes.
            var session = new AtsSession_A_SET(atsPanel, areaId, null);
            session.CreateSession();
            try
            {
                return session.A_SET_SETAREAS();
            }
            finally
            {
                session.DestroySession();
            }
        }

        private static bool AreaForcedSet(AtsPanel atsPanel, int areaId)
        {
            var session = new AtsSession_A_SET(atsPanel, areaId, null);
            session.CreateSession();
            try
            {
                // Uses the same session type as AreaSet; only the call on it differs.
                return session.A_SET_FORCEDSET();
            }
            finally
            {
                session.DestroySession();
            }
        }

        private static bool AtsAreaPartSet(AtsPanel atsPanel, int areaId)
        {
            // Part set 1 and part set 2 differ only in session class, and both go through
            // A_SET_SETAREAS. The session type alone picks the set mode.
            var session = new AtsSession_A_PARTSET(atsPanel, areaId);
            session.CreateSession();
            try
            {
                return session.A_SET_SETAREAS();
            }
            finally
            {
                session.DestroySession();
            }
        }

        private static bool AtsAreaPartSet2(AtsPanel atsPanel, int areaId)
        {
            var session = new AtsSession_A_PARTSET2(atsPanel, areaId);
            session.CreateSession();
            try
            {
                return session.A_SET_SETAREAS();
            }
            finally
            {
                session.DestroySession();
            }
        }

        private static bool AreaUnSet(AtsPanel atsPanel, int areaId)
        {
            var session = new AtsSession_A_UNSET(atsPanel, areaId);
            session.CreateSession();
            try
            {
                return session.A_UNSET_UNSETAREAS();
            }
            finally
            {
                session.DestroySession();
            }
        }

        private static bool AreaWalkTest(AtsPanel atsPanel, int areaId)
        {
            bool retVal = false;

            var session = new AtsSession_A_WALKTST(atsPanel, areaId);
            session.CreateSession();
            try
            {
                // The && chain stops at the first false, so events are fetched only after a
                // successful start and the result only after the events. Any false leaves retVal
                // false, and the session is still destroyed.
                if (session.A_WALKTST_START() && session.A_WALKTST_GETEV(false))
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

        private static bool AreaConfirmEvents(AtsPanel atsPanel, int areaId)
        {
            // Confirm events and reset each use a single Execute call on their own session type.
            var session = new AtsSession_A_CONFAL(atsPanel, areaId);
            session.CreateSession();
            try
            {
                return session.Execute();
            }
            finally
            {
                session.DestroySession();
            }
        }
        
        private static bool AreaWalkTestWithReporting(AtsPanel atsPanel, int areaId)
        {
            bool retVal = false;

            var session = new AtsSession_A_WALKTST(atsPanel, areaId);
            session.CreateSession();
            try
            {
                // Same sequence as AreaWalkTest, except that the start call is the reporting
                // variant.
                if (session.A_WALKTST_START_WITH_REP() && session.A_WALKTST_GETEV(false))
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

        private static bool AreaSetAreaWithZones(AtsPanel atsPanel, int areaId)
        {
            // No session is opened here; all panel work for this command is left to
            // AtsAlarmCenterAreaCommandUtils.
            var utils = new AtsAlarmCenterAreaCommandUtils(atsPanel, areaId);
            return utils.SetAreaWithZones();
        }

        private static bool AreaReset(AtsPanel atsPanel, int areaId)
        {
            var session = new AtsSession_A_RESET(atsPanel, areaId);
            session.CreateSession();
            try
            {
                return session.Execute();
            }
            finally
            {
                session.DestroySession();
            }
        }
        #endregion
    }
}
