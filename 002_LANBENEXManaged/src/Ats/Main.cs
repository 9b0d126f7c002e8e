/*
 * Keeps a registry of alarm centres keyed by integer id and routes each host request to the
 * matching AtsAlarmCenter. Startup must run first, because the centre methods lock the dictionary
 * it creates. Each operation runs inside that single lock, including the call into the centre
 * itself, so requests for different centres are serialised. A lookup miss returns MissingCenter,
 * and exceptions from a centre are turned into an AtsResult by
 * AtsAlarmCenterCommand.HandleException. DoInfo, DoWarn and DoError are static, and PanelX000 and
 * AtsEventListener call DoWarn without any Main instance.
 */
using System;
using System.Collections.Generic;

using LANBENEX.Managed.Common;
using LANBENEX.Managed.Common.Ats;
using LANBENEX.Managed.Common.Ats.AlarmCenter;
using LANBENEX.Managed.Common.Ats.AlarmCenter.Command;

namespace LANBENEX.Managed.Ats
{
    internal partial class Main
    {
        #region internal members

        private static void Log(string message)
        {
        }

        /// <summary>
        /// Pins the text, with its terminating null, for the length of the call only. The host must
        /// copy the text before returning, since the pointer is invalid afterwards.
        /// </summary>
        internal static unsafe void DoInfo(string message)
        {
            Log(String.Format("INFO: {0}", message));
            fixed (char* pInfo = message)
            {
                LANBENEXPinvokeMethods.OnInfoCallback?.Invoke(pInfo);
            }
        }

        internal static unsafe void DoWarn(string message)
        {
            // Same pinning rule as DoInfo: the host must copy the text during the call.
            Log(String.Format("WARN: {0}", message));
            fixed (char* pWarn = message)
            {
                LANBENEXPinvokeMethods.OnWarnCallback?.Invoke(pWarn);
            }
        }

        /// <summary>
        /// procName names the failing call as "Class.Method"; both texts are pinned for the call
        /// only, like DoInfo's.
        /// </summary>
        internal static unsafe void DoError(string procName, string message)
        {
            Log(String.Format("ERROR: {0}: {1}", procName, message));
            fixed (char* pProcName = procName, pError = message)
            {
                LANBENEXPinvokeMethods.OnErrorCallback?.Invoke(pProcName, pError);
            }
        }
        #endregion
        #region private members

        /// <summary>
        /// Keyed by alarm centre id, and also the lock object for every centre operation. It is
        /// null before Startup and after Shutdown.
        /// </summary>
        Dictionary<int, AtsAlarmCenter> alarmCenterList;
        
        #endregion

        #region internal methods

        internal void Startup()
        {
            alarmCenterList = new Dictionary<int, AtsAlarmCenter>();
        }

        internal void Shutdown()
        {
            // Drops the references to all centres without calling Stop on any of them;
            // DestroyAlarmCenter is the only path here that stops a centre.
            alarmCenterList = null;
        }

        internal void CreateAlarmCenter(int alarmCenterId, AtsConnectionOptions atsConnectionOptions)
        {
            if (atsConnectionOptions == null)
            {
                // A null options object is reported to the host before the lock is taken, and no
                // centre is created.
                DoError("CreateAlarmCenter", "No connectionOptions specified.");
                return;
            }
            // The lock covers lookup, insert and Start together, so two concurrent creates with
            // the same id yield one centre.
            lock (alarmCenterList)
            {
                // An id that is already registered is ignored silently: the existing centre keeps
                // its options and is not restarted.
                if (alarmCenterList.TryGetValue(alarmCenterId, out _))
                {
                    return;
                }
                AtsAlarmCenter atsAlarmCenter = new AtsAlarmCenter(alarmCenterId, atsConnectionOptions);
                alarmCenterList.Add(alarmCenterId, atsAlarmCenter);
                // Start runs after Add and inside the lock, so no other request sees the centre
                // before Start returns. If Start throws, the entry stays registered and the
                // exception reaches the caller.
                atsAlarmCenter.Start();
            }
        }

        internal void DestroyAlarmCenter(int alarmCenterId)
        {
            lock (alarmCenterList)
            {
                // An unknown id is ignored without an error or result.
                if (!alarmCenterList.TryGetValue(alarmCenterId, out AtsAlarmCenter atsAlarmCenter))
                {
                    return;
                }
                // The finally removes the entry even when Stop or DestroyAlarmCenter throws. That
                // exception still propagates after the removal.
                try
                {
                    atsAlarmCenter.Stop();
                    atsAlarmCenter.DestroyAlarmCenter();
                }
                finally
                {
                    alarmCenterList.Remove(alarmCenterId);
                }
            }
        }

        internal AtsResult GetConfiguration(int alarmCenterId, out DeviceConfiguration deviceConfiguration)
        {
            AtsResult atsResult = new AtsResult();
            deviceConfiguration = null;

            lock (alarmCenterList)
            {
                // A miss here is not reported through DoError; only the result code signals it.
                if (!alarmCenterList.TryGetValue(alarmCenterId, out AtsAlarmCenter atsAlarmCenter))
                {
                    atsResult.resultCode = (int)AtsResultTypeMethod.MissingCenter;
                    return atsResult;
                }
                try
                {
                    // The centre's own result is returned unchanged; deviceConfiguration stays
                    // null unless the centre sets it.
                    return atsAlarmCenter.GetConfiguration(out deviceConfiguration);
                }
                catch (Exception exception)
                {
                    // HandleException runs while the lock is still held and receives this Main,
                    // the operation name and the centre id.
                    return AtsAlarmCenterCommand.HandleException(this, "GetConfiguration", exception, alarmCenterId);
                }
            }
        }

        internal AtsResult GetStates(int alarmCenterId, out DeviceState deviceState)
        {
            AtsResult atsResult = new AtsResult();
            deviceState = null;

            lock (alarmCenterList)
            {
                // As in GetConfiguration, a miss only sets MissingCenter.
                if (!alarmCenterList.TryGetValue(alarmCenterId, out AtsAlarmCenter atsAlarmCenter))
                {
                    atsResult.resultCode = (int)AtsResultTypeMethod.MissingCenter;
                    return atsResult;
                }
                try
                {
                    return atsAlarmCenter.GetStates(out deviceState);
                }
                catch (Exception exception)
                {
                    return AtsAlarmCenterCommand.HandleException(this, "GetStates", exception, alarmCenterId);
                }
            }
        }

        internal AtsResult ExecuteCommand(int alarmCenterId, int userId, ExternalAlarmObjectType externalAlarmObjectType, int objectId, ExternalAlarmCommand externalAlarmCommand)
        {
            AtsResult atsResult = new AtsResult();

            lock (alarmCenterList)
            {
                if (!alarmCenterList.TryGetValue(alarmCenterId, out AtsAlarmCenter atsAlarmCenter))
                {
                    // A miss is reported through DoError as well as returned as MissingCenter.
                    DoError("ExecuteCommand", string.Format("Internal error: AlarmCenter doesn't exists with id={0}.", alarmCenterId));
                    atsResult.resultCode = (int)AtsResultTypeMethod.MissingCenter;
                    return atsResult;
                }
                try
                {
                    // AtsAlarmCenter takes the command before the object id, the reverse of this
                    // method's parameter order.
                    return atsAlarmCenter.ExecuteCommand(userId, externalAlarmObjectType, externalAlarmCommand, objectId);
                }
                catch (Exception exception)
                {
                    return AtsAlarmCenterCommand.HandleException(this, "ExecuteCommand", exception, alarmCenterId);
                }
            }
        }

        internal AtsResult TriggerOutput(int alarmCenterId, int userId, int outputId)
        {
            AtsResult atsResult = new AtsResult();

            lock (alarmCenterList)
            {
                if (!alarmCenterList.TryGetValue(alarmCenterId, out AtsAlarmCenter atsAlarmCenter))
                {
                    DoError("TriggerOutput", string.Format("TriggerOutput.Internal error: AlarmCenter doesn't exists with id={0}.", alarmCenterId));
                    atsResult.resultCode = (int)AtsResultTypeMethod.MissingCenter;
                    return atsResult;
                }
                try
                {
                    atsResult.resultCode = (int)AtsResultTypeMethod.NotImplementedError;
                    return atsResult;
                }
                catch (Exception exception)
                {
                    return AtsAlarmCenterCommand.HandleException(this, "TriggerOutput", exception, alarmCenterId);
                }
            }
        }

        internal AtsResult DownloadLog(int alarmCenterId, string destinationFilenameString)
        {
            AtsResult atsResult = new AtsResult();

            lock (alarmCenterList)
            {
                if (!alarmCenterList.TryGetValue(alarmCenterId, out AtsAlarmCenter atsAlarmCenter))
                {
                    DoError("DownloadLog", string.Format("DownloadLog.Internal error: AlarmCenter doesn't exists with id={0}.", alarmCenterId));
                    atsResult.resultCode = (int)AtsResultTypeMethod.MissingCenter;
                    return atsResult;
                }
                try
                {
                    // The destination file name is passed to the centre unchecked.
                    return atsAlarmCenter.DownloadLog(destinationFilenameString);
                }
                catch (Exception exception)
                {
                    return AtsAlarmCenterCommand.HandleException(this, "DownloadLog", exception, alarmCenterId);
                }
            }
        }

        internal AtsResult AddUser(int alarmCenterId, string userDataAsJson, out int userId)
        {
            AtsResult atsResult = new AtsResult();
            // Preset to 0 so the id has a value when the centre is missing.
            userId = 0;

            lock (alarmCenterList)
            {
                if (!alarmCenterList.TryGetValue(alarmCenterId, out AtsAlarmCenter atsAlarmCenter))
                {
                    DoError("AddUser", string.Format("AddUser.Internal error: AlarmCenter doesn't exists with id={0}.", alarmCenterId));
                    atsResult.resultCode = (int)AtsResultTypeMethod.MissingCenter;
                    return atsResult;
                }
                try
                {
                    // Only the centre's AddUser assigns a real user id.
                    return atsAlarmCenter.AddUser(userDataAsJson, out userId);
                }
                catch (Exception exception)
                {
                    return AtsAlarmCenterCommand.HandleException(this, "AddUser", exception, alarmCenterId);
                }
            }
        }

        internal AtsResult GetUser(int alarmCenterId, int userId, out AtsUser user)
        {
            AtsResult atsResult = new AtsResult();
            user = null;

            lock (alarmCenterList)
            {
                if (!alarmCenterList.TryGetValue(alarmCenterId, out AtsAlarmCenter atsAlarmCenter))
                {
                    DoError("AddUser", string.Format("AddUser.Internal error: AlarmCenter doesn't exists with id={0}.", alarmCenterId));
                    atsResult.resultCode = (int)AtsResultTypeMethod.MissingCenter;
                    return atsResult;
                }
                try
                {
                    return atsAlarmCenter.GetUser(userId, out user);
                }
                catch (Exception exception)
                {
                    return AtsAlarmCenterCommand.HandleException(this, "GetUser", exception, alarmCenterId);
                }
            }
        }

        internal AtsResult ModifyUser(int alarmCenterId, int userId, string userDataAsJson)
        {
            AtsResult atsResult = new AtsResult();

            lock (alarmCenterList)
            {
                if (!alarmCenterList.TryGetValue(alarmCenterId, out AtsAlarmCenter atsAlarmCenter))
                {
                    DoError("ModifyUser", string.Format("Internal error: AlarmCenter doesn't exists with id={0}.", alarmCenterId));
                    atsResult.resultCode = (int)AtsResultTypeMethod.MissingCenter;
                    return atsResult;
                }
                try
                {
                    return atsAlarmCenter.ModifyUser(userId, userDataAsJson);
                }
                catch (Exception exception)
                {
                    return AtsAlarmCenterCommand.HandleException(this, "ModifyUser", exception, alarmCenterId);
                }
            }
        }

        internal AtsResult DeleteUser(int alarmCenterId, int userId)
        {
            AtsResult atsResult = new AtsResult();

            lock (alarmCenterList)
            {
                if (!alarmCenterList.TryGetValue(alarmCenterId, out AtsAlarmCenter atsAlarmCenter))
                {
                    DoError("DeleteUser", string.Format("Internal error: AlarmCenter doesn't exists with id={0}.", alarmCenterId));
                    atsResult.resultCode = (int)AtsResultTypeMethod.MissingCenter;
                    return atsResult;
                }
                try
                {
                    return atsAlarmCenter.DeleteUser(userId);
                }
                catch (Exception exception)
                {
                    return AtsAlarmCenterCommand.HandleException(this, "DeleteUser", exception, alarmCenterId);
                }
            }
        }

        internal AtsResult GetUsers(int alarmCenterId, out UserList users)
        {
            AtsResult atsResult = new AtsResult();
            users = null;

            lock (alarmCenterList)
            {
                // Like GetConfiguration, a miss sets MissingCenter without calling DoError.
                if (!alarmCenterList.TryGetValue(alarmCenterId, out AtsAlarmCenter atsAlarmCenter))
                {
                    atsResult.resultCode = (int)AtsResultTypeMethod.MissingCenter;
                    return atsResult;
                }
                try
                {
                    return atsAlarmCenter.GetUsers(out users);
                }
                catch (Exception exception)
                {
                    return AtsAlarmCenterCommand.HandleException(this, "GetUsers", exception, alarmCenterId);
                }
            }
        }

        internal AtsResult GetUserGroups(int alarmCenterId, out UserGroupList userGroups)
        {
            AtsResult atsResult = new AtsResult();
            userGroups = null;

            lock (alarmCenterList)
            {
                // Same miss handling as GetUsers: result code only.
                if (!alarmCenterList.TryGetValue(alarmCenterId, out AtsAlarmCenter atsAlarmCenter))
                {
                    atsResult.resultCode = (int)AtsResultTypeMethod.MissingCenter;
                    return atsResult;
                }
                try
                {
                    return atsAlarmCenter.GetUserGroups(out userGroups);
                }
                catch (Exception exception)
                {
                    return AtsAlarmCenterCommand.HandleException(this, "GetUserGroups", exception, alarmCenterId);
                }
            }
        }
        #endregion
    }
}
