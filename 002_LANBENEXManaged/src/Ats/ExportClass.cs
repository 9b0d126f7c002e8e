/*
 * Serves as the static entry surface that a native host calls, forwarding each request to a single
 * Main instance. Startup creates and starts Main, then installs the host's callbacks from the
 * struct of function pointers passed in. Shutdown reverses both steps. Between them every external
 * function forwards to Main. Text ids and enum names are parsed into typed values here first.
 * Whenever main is null, a freshly built AtsResult comes back, and out values are null or zero.
 */
using System;
using System.Runtime.InteropServices;

using LANBENEX.Managed.Common;
using LANBENEX.Managed.Common.Ats;

namespace LANBENEX.Managed.Ats
{
    public static class ExportClass
    {
        /// <summary>
        /// The one Main shared by all entry points. It is null before Startup and after Shutdown,
        /// which is why each forwarder uses ?. with a fallback result.
        /// </summary>
        private static Main main;

        /// <summary>
        /// A null pointer clears every callback; otherwise the native table is copied into a
        /// LANBENEXStructMethods and its entries become delegates. Any exception is swallowed, so a
        /// failed marshal leaves the previously installed callbacks in place.
        /// </summary>
        private static unsafe void SetLANBENEXPinvokeMethods(void* p_LANBENEXMethodsPtr)
        {
            try
            {
                if (((IntPtr)p_LANBENEXMethodsPtr) != IntPtr.Zero)
                {
                    LANBENEXPinvokeMethods.SetLANBENEXPinvokeMethods(((LANBENEXStructMethods)Marshal.PtrToStructure((IntPtr)p_LANBENEXMethodsPtr, typeof(LANBENEXStructMethods))));
                }
                else
                {
                    LANBENEXPinvokeMethods.ClearLANBENEXPinvokeMethods();
                }
            }
            catch (Exception) { }
        }

        public static unsafe void Startup(void* p_LANBENEXMethodsPtr)
        {
            main = new Main();
            main.Startup();
            // Callbacks are installed only after Main.Startup returns. Any DoInfo, DoWarn or
            // DoError raised inside it finds null callbacks and is dropped.
            SetLANBENEXPinvokeMethods(p_LANBENEXMethodsPtr);
        }

        public static unsafe void Shutdown()
        {
            // Main is shut down before the callbacks are cleared, so anything reported while
            // shutting down can still reach the host.
            main?.Shutdown();
            main = null;
            SetLANBENEXPinvokeMethods(null);
        }
        #region External Functions
        public static void CreateAlarmCenter(int alarmCenterId, AtsConnectionOptions atsConnectionOptions) =>
            main?.CreateAlarmCenter(alarmCenterId, atsConnectionOptions);

        public static void DestroyAlarmCenter(int alarmCenterId) =>
            main?.DestroyAlarmCenter(alarmCenterId);

        public static AtsResult GetConfiguration(int alarmCenterId, out DeviceConfiguration deviceConfiguration)
        {
            AtsResult atsResult = new AtsResult();
            // The out value is preset so the caller sees null when main is null.
            deviceConfiguration = null;
            return main?.GetConfiguration(alarmCenterId, out deviceConfiguration) ?? atsResult;
        }

        public static AtsResult GetStates(int alarmCenterId, out DeviceState deviceState)
        {
            AtsResult atsResult = new AtsResult();
            deviceState = null;
            return main?.GetStates(alarmCenterId, out deviceState) ?? atsResult;
        }

        public static AtsResult ExecuteCommand(int alarmCenterId, int userId, string objectType, string objectId, string command)
        {
            AtsResult atsResult = new AtsResult();
            // A non-numeric objectId such as "12a" returns ArgumentError before either enum string
            // is parsed.
            if (!int.TryParse(objectId, out int objectIdInt))
            {
                atsResult.resultCode = (int)AtsResultTypeMethod.ArgumentError;
                return atsResult;
            }
            // objectType and command must be an enum member name with exact case, or a number.
            // Otherwise Enum.Parse throws, and nothing in this method catches it.
            ExternalAlarmObjectType externalAlarmObjectType = (ExternalAlarmObjectType)Enum.Parse(typeof(ExternalAlarmObjectType), objectType);
            ExternalAlarmCommand externalAlarmCommand = (ExternalAlarmCommand)Enum.Parse(typeof(ExternalAlarmCommand), command);
            return main?.ExecuteCommand(alarmCenterId, userId, externalAlarmObjectType, objectIdInt, externalAlarmCommand) ?? atsResult;
        }

        public static AtsResult TriggerOutput(int alarmCenterId, int userId, string outputId)
        {
            AtsResult atsResult = new AtsResult();
            // Same check as ExecuteCommand: outputId must parse as an int, or ArgumentError is
            // returned without reaching Main.
            if (!int.TryParse(outputId, out int outputIdInt))
            {
                atsResult.resultCode = (int)AtsResultTypeMethod.ArgumentError;
                return atsResult;
            }
            return main?.TriggerOutput(alarmCenterId, userId, outputIdInt) ?? atsResult;
        }

        public static AtsResult DownloadLog(int alarmCenterId, string destinationFilenameString) =>
            main?.DownloadLog(alarmCenterId, destinationFilenameString) ?? new AtsResult();

        public static AtsResult AddUser(int alarmCenterId, string userDataAsJson, out int userId)
        {
            // Preset to 0 so the caller gets a defined id when main is null.
            userId = 0;
            return main?.AddUser(alarmCenterId, userDataAsJson, out userId) ?? new AtsResult();
        }

        public static AtsResult ModifyUser(int alarmCenterId, int userId, string userDataAsJson) =>
            main?.ModifyUser(alarmCenterId, userId, userDataAsJson) ?? new AtsResult();

        public static AtsResult DeleteUser(int alarmCenterId, int userId) =>
            main?.DeleteUser(alarmCenterId, userId) ?? new AtsResult();

        public static AtsResult GetUserGroups(int alarmCenterId, out UserGroupList userGroups)
        {
            userGroups = null;
            return main?.GetUserGroups(alarmCenterId, out userGroups) ?? new AtsResult();
        }

        public static AtsResult GetUsers(int alarmCenterId, out UserList users)
        {
            users = null;
            return main?.GetUsers(alarmCenterId, out users) ?? new AtsResult();
        }

        public static AtsResult GetUser(int alarmCenterId, int userId, out AtsUser user)
        {
            user = null;
            return main?.GetUser(alarmCenterId, userId, out user) ?? new AtsResult();
        }
        #endregion
    }
}
