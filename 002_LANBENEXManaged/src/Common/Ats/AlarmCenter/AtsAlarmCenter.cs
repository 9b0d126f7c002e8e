/*
 * Connects the host to one ATS alarm panel, reports panel events and connection results to the
 * host through native callbacks, and runs user commands on panel objects. Start calls ConnectTask
 * on a pool task. ConnectTask reads the configuration over an installer connection, which also
 * refreshes the cached users, groups, expanders, keypads, triggers and outputs. It then opens and
 * monitors the controller connection and starts the reconnect thread. Incoming monitor messages
 * become JSON in Process_msg_MONITOR and go to the host as object or general messages. Commands
 * read the user's PIN, open a connection under that PIN, and take the target area from the cached
 * configuration, so GetConfiguration must have succeeded first.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using LANBENEX.Managed.Common.Ats.AlarmCenter.Command;
using LANBENEX.Managed.Ats;
using LANBENEX.Managed.Ats.Server;
using System.Threading;
using System.Linq.Expressions;
using Ace;
using LANBENEX.Managed.Ats.Response;

namespace LANBENEX.Managed.Common.Ats.AlarmCenter
{
    internal class AtsAlarmCenter : LANBENEX.Managed.Common.AlarmCenter
    {
        /// <summary>
        /// Chooses how Connect runs ConnectTask. Sync runs it on the caller's thread and hands back
        /// its result. Async starts it on a pool task, and the outcome reaches the host only
        /// through the connected or connect-failed callbacks.
        /// </summary>
        internal enum ConnectionEstablishingType
        {
            Sync,
            Async
        }

        /// <summary>
        /// Holds the controller PIN, the installer PIN and the timeout. They are used as connection
        /// cache keys and passed to every AtsConnection this class creates.
        /// </summary>
        private readonly AtsConnectionOptions atsConnectionOptions;

        /// <summary>
        /// Created unstarted in the constructor and started by ConnectTask after the first
        /// successful connect. Stop sets it to null, and the null-conditional calls in Stop and
        /// OnConnectionStateChangedCallback then do nothing.
        /// </summary>
        private AtsAlarmCenterConnectionThread atsAlarmCenterConnectionThread = null;

        /// <summary>
        /// The configuration from the last successful GetConfiguration. A failed read leaves the
        /// previous value in place. TryGetFirstAreaIdForZone reads its zone-to-area assignment and
        /// needs it to be non-null.
        /// </summary>
        private DeviceConfiguration deviceConfigurationBackup = null;

        /// <summary>
        /// Users cached by GetConfigurationForced. TryGetFirstAreaIdForZone looks users up here by
        /// numeric id, so users added or changed later are only seen after the next configuration
        /// read.
        /// </summary>
        private UserList atsUsers = null;

        /// <summary>
        /// Groups cached by GetConfigurationForced and also replaced by GetUserGroups. They are
        /// keyed by group id as a string and give each group's list of area ids.
        /// </summary>
        private UserGroupList atsUserGroups = null;

        /// <summary>
        /// Keyed by expander id as a string. ExecuteExpanderCommand takes each expander's tamper
        /// area from here, so it stays null until a configuration read succeeds.
        /// </summary>
        private Dictionary<string, AtsExpander> atsExpanders = null;

        /// <summary>
        /// Keyed by keypad id as a string. ExecuteKeypadCommand takes each keypad's tamper area
        /// from here.
        /// </summary>
        private Dictionary<string, AtsKeypad> atsKeypads = null;

        private Dictionary<string, AtsTrigger> atsTriggers = null;

        private Dictionary<string, AtsOutput> atsOutputs = null;

        /// <summary>
        /// Connection cache keyed by the pair of connection type and PIN. A repeated pair returns
        /// the existing object, so the call that first creates an entry fixes its callbacks. For
        /// example, GetStates passes null callbacks for the controller PIN, but once ConnectTask
        /// has created that entry, GetStates reuses the monitoring connection. The dictionary
        /// itself is the lock object for every access.
        /// </summary>
        private readonly Dictionary<KeyValuePair<ConnectionType, string>, AtsConnection> atsConnectionList = new Dictionary<KeyValuePair<ConnectionType, string>, AtsConnection>();

        /// <summary>
        /// Makes reconnect requests from concurrent offline notifications reach the connection
        /// thread one at a time.
        /// </summary>
        private readonly object connectionStateChangedLock = new object();

        /// <summary>
        /// Stores the options and creates the connection thread without starting it, so a new
        /// instance does nothing until Start or Connect is called.
        /// </summary>
        internal AtsAlarmCenter(int alarmCenterId, AtsConnectionOptions atsConnectionOptions) : base(alarmCenterId)
        {
            this.atsConnectionOptions = atsConnectionOptions;
            this.atsAlarmCenterConnectionThread = new AtsAlarmCenterConnectionThread(this, atsConnectionOptions.Timeout);
        }

        /// <summary>
        /// Stop already joins the thread and disposes the connections through Disconnect. The
        /// second DestroyConnections then runs on an empty dictionary before the base teardown.
        /// </summary>
        internal override void DestroyAlarmCenter()
        {
            Stop();
            DestroyConnections();

            base.DestroyAlarmCenter();
        }

        /// <summary>
        /// Runs the connect sequence and returns true only when every stage succeeds. The stages
        /// are: configuration read, controller connect, and start monitoring. Each failing stage,
        /// and any exception, sends OnAlarmCenterConnectFailedCallback with a code and message and
        /// returns false. The configuration read keeps its own code. A connect failure is reported
        /// as CannotConnectToConnection with the panel's message. A monitoring failure is reported
        /// as CannotStartMonitoring. An exception is reported with whatever HandleException
        /// returns. Success starts the reconnect thread if needed and sends
        /// OnAlarmCenterConnectedCallback.
        /// </summary>
        private unsafe bool ConnectTask()
        {
            AtsResult atsResult = new AtsResult();
            AtsConnection atsConnection = null;
            try
            {
                // This read also refreshes every cached list used later by command routing. When
                // it fails to connect, GetConfigurationForced has already sent one failure
                // callback, so the host receives two for the same attempt.
                atsResult = GetConfiguration(out DeviceConfiguration _);
                if (atsResult.resultCode != (int)(Constants.common.ErrorType.None))
                {
                    // The message is copied into unmanaged UTF-16 memory so the native side gets a
                    // char pointer. The finally frees it even if the callback throws, so the
                    // pointer is valid only during the callback.
                    AtsResultStruct atsResultStruct = new AtsResultStruct()
                    {
                        resultCode = atsResult.resultCode,
                        errorMessage = (char*)Marshal.StringToHGlobalUni(atsResult.errorMessage)
                    };
                    try
                    {
                        LANBENEXPinvokeMethods.OnAlarmCenterConnectFailedCallback?.Invoke(AlarmCenterId, atsResultStruct);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal((IntPtr)atsResultStruct.errorMessage); // do not use here atsResult.errorMessage; it will always free "" string
                    }
                    return false;
                }
                // The controller connection is the one that carries the state-change and event
                // callbacks. Because of the cache key, later controller-PIN calls share this same
                // connection.
                atsConnection = CreateConnection(ConnectionType.Controller, atsConnectionOptions.ControllerPin, OnConnectionStateChangedCallback, OnEventReceivedCallback);
                if (atsConnection != null)
                {
                    // The device description is not needed here, because the configuration was
                    // already read over the installer connection.
                    atsResult = atsConnection.Connect(AlarmCenterId, out Ats_device_Description _);
                    if (atsResult.resultCode != (int)(Constants.common.ErrorType.None))
                    {
                        AtsResultStruct atsResultStruct = new AtsResultStruct()
                        {
                            resultCode = AtsResult.CannotConnectToConnection,
                            errorMessage = (char*)Marshal.StringToHGlobalUni(atsResult.errorMessage)
                        };
                        try
                        {
                            LANBENEXPinvokeMethods.OnAlarmCenterConnectFailedCallback?.Invoke(AlarmCenterId, atsResultStruct);
                        }
                        finally
                        {
                            Marshal.FreeHGlobal((IntPtr)atsResultStruct.errorMessage); // do not use here atsResult.errorMessage; it will always free "" string
                        }
                        return false;
                    }
                    if (!atsConnection.StartMonitoring())
                    {
                        AtsResultStruct atsResultStruct = new AtsResultStruct()
                        {
                            resultCode = AtsResult.CannotStartMonitoring,
                            errorMessage = (char*)Marshal.StringToHGlobalUni("Cannot start Monitoring")
                        };
                        try
                        {
                            LANBENEXPinvokeMethods.OnAlarmCenterConnectFailedCallback?.Invoke(AlarmCenterId, atsResultStruct);
                        }
                        finally
                        {
                            Marshal.FreeHGlobal((IntPtr)atsResultStruct.errorMessage); // do not use here atsResult.errorMessage; it will always free "" string
                        }
                        return false;
                    }
                }
                // The thread is started unless it reports Running, so a repeated successful
                // connect does not normally start it a second time.
                if (atsAlarmCenterConnectionThread.ThreadState != ThreadState.Running)
                {
                    atsAlarmCenterConnectionThread.Start();
                }
                LANBENEXPinvokeMethods.OnAlarmCenterConnectedCallback?.Invoke(AlarmCenterId);
                return true;
            }
            catch (Exception e)
            {
                atsResult = AtsAlarmCenterCommand.HandleException(this, nameof(ConnectTask), e, AlarmCenterId);
                AtsResultStruct atsResultStruct = new AtsResultStruct()
                {
                    resultCode = atsResult.resultCode,
                    errorMessage = (char*)Marshal.StringToHGlobalUni(atsResult.errorMessage)
                };
                try
                {
                    LANBENEXPinvokeMethods.OnAlarmCenterConnectFailedCallback?.Invoke(AlarmCenterId, atsResultStruct);
                }
                finally
                {
                    Marshal.FreeHGlobal((IntPtr)atsResultStruct.errorMessage); // do not use here atsResult.errorMessage; it will always free "" string
                }
                return false;
            }
        }

        /// <summary>
        /// For Async, result stays false whatever happens, and the started task is not awaited.
        /// ConnectTask catches its own exceptions, so the task does not fault from them. Any value
        /// outside the two enum members leaves result false and does nothing.
        /// </summary>
        internal void Connect(ConnectionEstablishingType connectionEstablishingType, out bool result)
        {
            result = false;
            switch (connectionEstablishingType)
            {
                case ConnectionEstablishingType.Sync:
                    result = ConnectTask();
                    break;
                case ConnectionEstablishingType.Async: // sync == false
                    // Fire-and-forget: the boolean from ConnectTask is discarded, and the host
                    // learns the outcome from the callbacks ConnectTask raises.
                    Task.Run(() => ConnectTask());
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Disposes every cached connection, including the installer and user ones, and then tells
        /// the host. The host is notified even when no connection existed.
        /// </summary>
        internal void Disconnect()
        {
            DestroyConnections();

            LANBENEXPinvokeMethods.OnAlarmCenterDisconnectedCallback?.Invoke(AlarmCenterId);
        }

        /// <summary>
        /// Starting never blocks: the connection attempt always runs on a pool task.
        /// </summary>
        internal override void Start()
        {
            Connect(ConnectionEstablishingType.Async, out _);
        }

        /// <summary>
        /// Stops and joins the reconnect thread unless it was never started. The field is then
        /// dropped and the connections are torn down. When the field is already null, the
        /// comparison is null against Unstarted, which is true, but the null-conditional calls do
        /// nothing. So a second Stop only repeats Disconnect.
        /// </summary>
        internal override void Stop()
        {
            if (atsAlarmCenterConnectionThread?.ThreadState != ThreadState.Unstarted)
            {
                atsAlarmCenterConnectionThread?.Stop();
                atsAlarmCenterConnectionThread?.Join();
            }
            atsAlarmCenterConnectionThread = null;
            Disconnect();
        }

        /// <summary>
        /// Get-or-add under the dictionary lock, so concurrent callers with the same type and PIN
        /// get one shared connection. When the entry exists, the callbacks passed in are ignored.
        /// As written, this never returns null.
        /// </summary>
        internal override AtsConnection CreateConnection(ConnectionType connectionType, string userPin, OnConnectionStateChanged onConnectionStateChanged, OnEventReceived onEventReceived)
        {
            AtsConnection atsConnection = null;
            var key = new KeyValuePair<ConnectionType, string>(connectionType, userPin);
            lock (atsConnectionList)
            {
                if (!atsConnectionList.TryGetValue(key, out atsConnection))
                {
                    atsConnection = new AtsConnection(connectionType, atsConnectionOptions, userPin, onConnectionStateChanged, onEventReceived);
                    atsConnectionList.Add(key, atsConnection);
                }
            }
            return atsConnection;
        }

        /// <summary>
        /// Every Dispose runs under the same lock that CreateConnection takes, so no connection can
        /// be added during teardown. Clear sits in the finally, so the dictionary is emptied even
        /// if a Dispose throws. In that case any later entries are dropped without being disposed,
        /// and the exception still propagates.
        /// </summary>
        private void DestroyConnections()
        {
            lock (atsConnectionList)
            {
                try
                {
                    foreach (var item in atsConnectionList)
                    {
                        item.Value?.Dispose();
                    }
                }
                finally
                {
                    atsConnectionList.Clear();
                }
            }
        }

        /// <summary>
        /// fixed pins the JSON string so the native callback receives a pointer into managed memory
        /// without a copy. The pointer is valid only for the duration of the call. A null string
        /// gives a null pointer.
        /// </summary>
        private static unsafe void DoGeneralMessage(int alarmCenterId, EventType eventType, string eventDetailsJson)
        {
            fixed (char* pStr = eventDetailsJson)
            {
                LANBENEXPinvokeMethods.OnGeneralMessageCallback?.Invoke(alarmCenterId, (int)eventType, pStr);
            }
        }

        /// <summary>
        /// Like DoGeneralMessage, for an event of one object: its type goes to the host by name,
        /// with its id.
        /// </summary>
        private static unsafe void DoObjectMessage(int alarmCenterId, ExternalAlarmObjectType objectType, string objectId, EventType eventType, string eventDetailsJson)
        {
            // All three strings are pinned for the call. The object type is sent as its enum
            // member name, so ExternalAlarmObjectType.Zone arrives as "Zone".
            fixed (char* pType = objectType.ToString(), pId = objectId, pStr = eventDetailsJson)
            {
                LANBENEXPinvokeMethods.OnObjectMessageCallback?.Invoke(alarmCenterId, pType, pId, (int)eventType, pStr);
            }
        }

        /// <summary>
        /// Turns one monitor message into a JSON detail object. Common fields come first. Detail
        /// fields are then added according to the event type, plus one field according to the event
        /// source, followed by the text and card fields. The message is finally routed by source:
        /// zone, area and output events go as object messages keyed by the source id. Every other
        /// source goes as a general message with the source added to the JSON.
        /// </summary>
        private void Process_msg_MONITOR(Ats_msg_MONITOR response)
        {
            // Copies the given event types into a new list that is used only for the Contains
            // test. The Clear on a fresh list has no effect.
            List<EventType> GetEventValueList(IEnumerable<EventType> collection)
            {
                List<EventType> list = new List<EventType>();
                list.Clear();
                list.AddRange(collection);
                return list;
            }

            // The raw event id is cast directly. An id with no matching EventType member fails
            // every membership test below, so only the common fields, the text and the card fields
            // are sent.
            var eventType = (EventType)response.Event_ID;
            EventDetails eventDetails = new EventDetails();
            eventDetails.AddItem("timestamp", response.TimeStamp.ToString());
            eventDetails.AddItem("unique_id", response.Unique_id);
            eventDetails.AddItem("logType", response.LogType);
            eventDetails.AddItem("event_ID", response.Event_ID);
            // Area, siren, tamper and object-class details are added only when present. The other
            // detail fields are added whenever the event type matches, whatever their value.
            if (response.Area != null)
            {
                eventDetails.AddItem("Area", response.Area);
            }
            if (GetEventValueList(new[] { EventType.ev_ERDGPF, EventType.ev_ETDGPF }).Contains(eventType))
            {
                eventDetails.AddItem("detailsFuse", response.DetailsFuse);
            }
            // User-management and door lock/unlock events carry the affected user id.
            if (GetEventValueList(new[] { EventType.ev_USRADD, EventType.ev_USRDEL, EventType.ev_USRPIN, EventType.ev_PICDEL, EventType.ev_USR_ULOCK_DOOR, EventType.ev_USR_LOCK_DOOR }).Contains(eventType))
            {
                eventDetails.AddItem("detailsUserID", response.DetailsUserID);
            }
            if (GetEventValueList(new[] { EventType.ev_TADGPS, EventType.ev_TRDGPS, EventType.ev_YA, EventType.ev_YH }).Contains(eventType))
            {
                if (response.DetailsSiren != null)
                {
                    eventDetails.AddItem("detailsSiren", response.DetailsSiren);
                }
            }
            // Source APPOBJ_RAS adds tamper details whatever the event type is. This check is on the
            // source, unlike the event-type checks around it.
            if (response.Event_source.Value == (int)EventSource.APPOBJ_RAS)
            {
                if (response.DetailsTamper != null)
                {
                    eventDetails.AddItem("detailsTamper", response.DetailsTamper);
                }
            }
            // The event type selects which panel detail field is read. An event type can appear in
            // several lists and then collects every matching field.
            if (GetEventValueList(new[] { EventType.ev_RX, EventType.ev_RP, EventType.ev_OHV4_KEY_OK, EventType.ev_OHV4_KEY_ERR }).Contains(eventType))
            {
                eventDetails.AddItem("detailsCS", response.DetailsCS);
            }
            if (GetEventValueList(new[] { EventType.ev_JT, EventType.ev_JTSYS, EventType.ev_TIME_CHANGE }).Contains(eventType))
            {
                eventDetails.AddItem("detailsTimestamp", response.DetailsTimestamp.ToString());
            }
            if (eventType == EventType.ev_BA)
            {
                eventDetails.AddItem("detailsShockGross", response.DetailsShockGross);
                eventDetails.AddItem("detailsShockPulse", response.DetailsShockPulse);
            }
            if (eventType == EventType.ev_SMSLIM)
            {
                eventDetails.AddItem("detailsSmsCnt", response.DetailsSmsCnt);
            }
            // sessionType is always added for these two events. detailsRAS is added only when the
            // session type is 1 or 4, and any other value leaves it out.
            if (GetEventValueList(new[] { EventType.ev_USRD, EventType.ev_USRG }).Contains(eventType))
            {
                eventDetails.AddItem("sessionType", response.SessionType);
                switch (response.SessionType)
                {
                    case 4:
                    case 1:
                        eventDetails.AddItem("detailsRAS", response.DetailsRAS);
                        break;
                    default:
                        break;
                }
            }
            if (GetEventValueList(new[] { EventType.ev_PICTKN, EventType.ev_GETIMGFAIL, EventType.ev_PICSNT }).Contains(eventType))
            {
                eventDetails.AddItem("detailsPictureId", response.DetailsPictureId);
            }
            if (eventType == EventType.ev_PICTKN)
            {
                eventDetails.AddItem("detailsPictureSource", response.DetailsPictureSource);
                eventDetails.AddItem("detailsPictureSourceId", response.DetailsPictureSourceId);
            }
            if (eventType == EventType.ev_CAMMODEFAIL)
            {
                eventDetails.AddItem("detailsCameraMode", response.DetailsCameraMode);
            }
            if (GetEventValueList(new[] { EventType.ev_LU, EventType.ev_RU }).Contains(eventType))
            {
                if (response.DetailsObjClass != null)
                {
                    eventDetails.AddItem("detailsObjClass", response.DetailsObjClass);
                }
            }
            // Membership overlaps across the following lists. For example, ev_REP_FAIL gets
            // detailsDlrLogDL here and detailsDlrLogRepEV below. ev_YRDL gets detailsDlrLogDL and
            // detailsDlrLogPwrSrc, and ev_XHDL gets detailsDlrLogDL and detailsDlrLogChgSrc.
            if (GetEventValueList(new[] { EventType.ev_XHDL, EventType.ev_XQDL, EventType.ev_REP_SUCCESS, EventType.ev_REP_FAIL, EventType.ev_REP_CONNFAIL, EventType.ev_YRDL, EventType.ev_YTDL, EventType.ev_YCMOD, EventType.ev_YKMOD }).Contains(eventType))
            {
                eventDetails.AddItem("detailsDlrLogDL", response.DetailsDlrLogDL);
            }
            if (GetEventValueList(new[] { EventType.ev_REP_SUCCESS, EventType.ev_REP_FAIL, EventType.ev_REP_CONNFAIL }).Contains(eventType))
            {
                eventDetails.AddItem("detailsDlrLogRepEV", response.DetailsDlrLogRepEV);
            }
            if (GetEventValueList(new[] { EventType.ev_YRDL, EventType.ev_YTDL }).Contains(eventType))
            {
                eventDetails.AddItem("detailsDlrLogPwrSrc", response.DetailsDlrLogPwrSrc);
            }
            if (GetEventValueList(new[] { EventType.ev_XHDL, EventType.ev_XQDL, EventType.ev_YCMOD, EventType.ev_YKMOD }).Contains(eventType))
            {
                eventDetails.AddItem("detailsDlrLogChgSrc", response.DetailsDlrLogChgSrc);
            }
            if (eventType == EventType.ev_BATTRES)
            {
                eventDetails.AddItem("detailsBatteryRes", response.DetailsBatteryRes);
            }
            if (eventType == EventType.ev_ALTCBACKPC)
            {
                eventDetails.AddItem("detailsPCConn", response.DetailsPCConn);
            }
            if (GetEventValueList(new[] { EventType.ev_DOOR_INPUT, EventType.ev_DOOR_INPUT_R, EventType.ev_RTE_FAULT, EventType.ev_RTE_FAULT_R, EventType.ev_INTERLOCK, EventType.ev_INTERLOCK_R, EventType.ev_FW_UPG_FINISH }).Contains(eventType))
            {
                eventDetails.AddItem("detailsInput", response.DetailsInput);
            }
            if (GetEventValueList(new[] { EventType.ev_HSU_TO_LESS_CDC4, EventType.ev_HSU_TO_LESS_CDC4_R, EventType.ev_USERS_REGION_RELESED }).Contains(eventType))
            {
                eventDetails.AddItem("detailsRegion", response.DetailsRegion);
            }
            if (GetEventValueList(new[] { EventType.ev_PATH_FAIL, EventType.ev_PATH_RSTR, EventType.ev_AUTO_TEST, EventType.ev_SW_CONNECT, EventType.ev_ETH_HB_FAIL, EventType.ev_ETH_HB_R, EventType.ev_TEST_CALL_FAIL }).Contains(eventType))
            {
                eventDetails.AddItem("detailsPath", response.DetailsPath);
            }
            if (GetEventValueList(new[] { EventType.ev_DGP_COMMS_FAULT, EventType.ev_DGP_COMMS_R, EventType.ev_DGP_HW_FAIL, EventType.ev_DGP_HW_R, EventType.ev_DB_DFL, EventType.ev_DC_CORR, EventType.ev_ETH_FAIL, EventType.ev_ETH_FAIL_R }).Contains(eventType))
            {
                eventDetails.AddItem("detailsLocation", response.DetailsLocation);
            }
            // ev_ACCESS_GRANTED_FLOOR is also in the reader and user lists below, so it carries
            // detailsLift, detailsAccessReaderId and detailsAccessUserId together.
            if (GetEventValueList(new[] { EventType.ev_FLOOR_AUTO_SECURE, EventType.ev_FLOOR_AUTO_ACCESS, EventType.ev_FLOOR_MANUAL_SECURE, EventType.ev_FLOOR_MANUAL_ACCESS, EventType.ev_ACCESS_GRANTED_FLOOR }).Contains(eventType))
            {
                eventDetails.AddItem("detailsLift", response.DetailsLift);
            }
            if (GetEventValueList(new[] { EventType.ev_BATTERY_FAULT, EventType.ev_BATTERY_FAULT_R }).Contains(eventType))
            {
                eventDetails.AddItem("detailsBattery", response.DetailsBattery);
            }
            if (GetEventValueList(new[] { EventType.ev_CHARGER_FAULT, EventType.ev_CHARGER_FAULT_R }).Contains(eventType))
            {
                eventDetails.AddItem("detailsCharger", response.DetailsCharger);
            }
            if (GetEventValueList(new[] { EventType.ev_WIEGAND_FAULT, EventType.ev_WIEGAND_FAULT_R }).Contains(eventType))
            {
                eventDetails.AddItem("detailsWiegandInterface", response.DetailsWiegandInterface);
            }
            // Reader id, user id and region id use three separate lists that overlap but are not
            // equal. ev_CODE_ENTER and the reader fault events get only the reader id. The manual
            // floor events get the user id but not the reader id.
            if (GetEventValueList(new[] { EventType.ev_USRG_REGION, EventType.ev_USRG_TIM_IN, EventType.ev_USRG_TIM_OUT, EventType.ev_USRG_SPASS, EventType.ev_USRG_DCTRL, EventType.ev_CODE_ENTER, EventType.ev_USRD_DOOR_CDC4, EventType.ev_USRD_TIMZN_CDC4, EventType.ev_USRD_AARM_CDC4, EventType.ev_USRD_HPASS_CDC4, EventType.ev_USRD_PIN_CDC4, EventType.ev_USRG_SPASS_CDC4, EventType.ev_USRD_TWOCADS_CDC4, EventType.ev_TRACE_USR_CDC4, EventType.ev_USRD_DCTRL_CDC4, EventType.ev_DOOR_RDR_DISABLE, EventType.ev_DOOR_RDR_ENABLE, EventType.ev_USRD_ACTRL, EventType.ev_USRD_NOPIN, EventType.ev_USRD_PIN_BF_CARD, EventType.ev_USRD_TWOCARDS_TOUT, EventType.ev_USRD_ALARM_TZ, EventType.ev_USRD_FCTRL, EventType.ev_USRG_RANDOM, EventType.ev_USRD_LOCKOUT, EventType.ev_USRD_CODE_CDC4, EventType.ev_RDR_FAULT, EventType.ev_RDR_FAULT_R, EventType.ev_USRG_CDC4, EventType.ev_USRG_REGION_CDC4, EventType.ev_USRG_TIM_IN_CDC4, EventType.ev_USRG_TIM_OUT_CDC4, EventType.ev_ACCESS_GRANTED_FLOOR }).Contains(eventType))
            {
                eventDetails.AddItem("detailsAccessReaderId", response.DetailsAccessReaderId);
            }
            if (GetEventValueList(new[] { EventType.ev_USRG_REGION, EventType.ev_USRG_TIM_IN, EventType.ev_USRG_TIM_OUT, EventType.ev_USRG_SPASS, EventType.ev_USRG_DCTRL, EventType.ev_USRD_DOOR_CDC4, EventType.ev_USRD_TIMZN_CDC4, EventType.ev_USRD_AARM_CDC4, EventType.ev_USRD_HPASS_CDC4, EventType.ev_USRD_PIN_CDC4, EventType.ev_USRG_SPASS_CDC4, EventType.ev_USRD_TWOCADS_CDC4, EventType.ev_TRACE_USR_CDC4, EventType.ev_USRD_DCTRL_CDC4, EventType.ev_DOOR_RDR_DISABLE, EventType.ev_DOOR_RDR_ENABLE, EventType.ev_USRD_ACTRL, EventType.ev_USRD_NOPIN, EventType.ev_USRD_PIN_BF_CARD, EventType.ev_USRD_TWOCARDS_TOUT, EventType.ev_USRD_ALARM_TZ, EventType.ev_USRD_FCTRL, EventType.ev_USRG_RANDOM, EventType.ev_USRD_LOCKOUT, EventType.ev_USRG_CDC4, EventType.ev_USRG_REGION_CDC4, EventType.ev_USRG_TIM_IN_CDC4, EventType.ev_USRG_TIM_OUT_CDC4, EventType.ev_FLOOR_MANUAL_SECURE, EventType.ev_FLOOR_MANUAL_ACCESS, EventType.ev_ACCESS_GRANTED_FLOOR }).Contains(eventType))
            {
                eventDetails.AddItem("detailsAccessUserId", response.DetailsAccessUserId);
            }
            if (GetEventValueList(new[] { EventType.ev_USRG_REGION, EventType.ev_USRG_TIM_IN, EventType.ev_USRG_TIM_OUT, EventType.ev_USRD_HPASS_CDC4, EventType.ev_USRG_SPASS_CDC4, EventType.ev_USRD_TWOCADS_CDC4, EventType.ev_USRG_RANDOM, EventType.ev_USRG_TIM_IN_CDC4, EventType.ev_USRG_TIM_OUT_CDC4, EventType.ev_USRG_REGION_CDC4 }).Contains(eventType))
            {
                eventDetails.AddItem("detailsAccessRegionId", response.DetailsAccessRegionId);
            }
            // Events from the main DGP and RAS subdevices carry the main device detail.
            // ev_SRAS_CODE_FAIL also gets detailsDoor, and ev_SDGP_CPU_RST also gets detailsNote,
            // from the single-type checks below.
            if (GetEventValueList(new[] { EventType.ev_SRAS_CODE_FAIL, EventType.ev_SRAS_CPU_RST, EventType.ev_SRAS_ENC_RST, EventType.ev_SRAS_DEPOLLED, EventType.ev_SRAS_POLLED, EventType.ev_SRAS_ISOLATED, EventType.ev_SRAS_DEISOLATED, EventType.ev_SRAS_BATT_FAIL, EventType.ev_SRAS_BATT_FAIL_R, EventType.ev_SRAS_BATT_LOW, EventType.ev_SRAS_BATT_LOW_R, EventType.ev_SRAS_MAINS_FAIL, EventType.ev_SRAS_MAINS_FAIL_R, EventType.ev_SRAS_OFFLINE, EventType.ev_SRAS_ONLINE, EventType.ev_SRAS_TAMPER, EventType.ev_SRAS_TAMPER_R, EventType.ev_SDGP_BATT_LOW_R, EventType.ev_SDGP_FUSE_FAULT, EventType.ev_SDGP_FUSE_FAULT_R, EventType.ev_SDGP_SIREN_FAIL, EventType.ev_SDGP_SIREN_FAIL_R, EventType.ev_SDGP_TAMPER, EventType.ev_SDGP_TAMPER_R, EventType.ev_SDGPBT_TEST_START, EventType.ev_SDGPBT_TEST_END, EventType.ev_SDGPBT_TEST_FAIL, EventType.ev_SDGPBT_TEST_FAIL_R, EventType.ev_SDGP_CPU_RST, EventType.ev_SDGP_ENC_RST, EventType.ev_SDGP_DEPOLLED, EventType.ev_SDGP_POLLED, EventType.ev_SDGP_ISOLATED, EventType.ev_SDGP_DEISOLATED, EventType.ev_SDGP_OFFLINE, EventType.ev_SDGP_ONLINE, EventType.ev_SDGP_MAINS_FAIL, EventType.ev_SDGP_MAINS_FAIL_R, EventType.ev_SDGP_BATT_LOW }).Contains(eventType))
            {
                eventDetails.AddItem("detailsMainDGP", response.DetailsMainDGP);
            }
            // ev_DGP_RSSI is tested twice, here and further down, so it carries both detailsSubDGP
            // and detailsRSSI.
            if (eventType == EventType.ev_DGP_RSSI)
            {
                eventDetails.AddItem("detailsSubDGP", response.DetailsSubDGP);
            }
            if (eventType == EventType.ev_SRAS_CODE_FAIL)
            {
                eventDetails.AddItem("detailsDoor", response.DetailsDoor);
            }
            if (eventType == EventType.ev_FW_UPG_FINISH)
            {
                eventDetails.AddItem("detailsStatus", response.DetailsStatus);
            }
            if (eventType == EventType.ev_TIMED_AP)
            {
                eventDetails.AddItem("detailsRegionId", response.DetailsRegionId);
            }
            if (eventType == EventType.ev_SDGP_CPU_RST)
            {
                eventDetails.AddItem("detailsNote", response.DetailsNote);
            }
            if (eventType == EventType.ev_DGP_RSSI)
            {
                eventDetails.AddItem("detailsRSSI", response.DetailsRSSI);
            }
            // Polling and isolation changes, plus ev_TIMED_AP, carry the subdevice user id.
            // ev_TIMED_AP also carries detailsRegionId from the check above.
            if (GetEventValueList(new[] { EventType.ev_SRAS_DEPOLLED, EventType.ev_SRAS_POLLED, EventType.ev_SRAS_ISOLATED, EventType.ev_SRAS_DEISOLATED, EventType.ev_SDGP_DEPOLLED, EventType.ev_SDGP_POLLED, EventType.ev_SDGP_ISOLATED, EventType.ev_SDGP_DEISOLATED, EventType.ev_TIMED_AP }).Contains(eventType))
            {
                eventDetails.AddItem("detailsSubdeviceUserId", response.DetailsSubdeviceUserId);
            }
            if (eventType == EventType.ev_SYSTEMFAULT)
            {
                eventDetails.AddItem("detailsSystemFaultId", response.DetailsSystemFaultId);
            }
            // The event text is added after all detail fields for every event, whatever its type
            // or source.
            eventDetails.AddItem("event_text", response.Event_text);
            // Card size is tied to ev_USRD with session type 4 only. The card number below is
            // added for any event whose value is not -1.
            if (eventType == EventType.ev_USRD && response.SessionType == 4)
            {
                eventDetails.AddItem("user-card-size", response.User_card_size);
            }
            if (response.User_card_number != -1)
            {
                eventDetails.AddItem("user-card-number", response.User_card_number);
            }
            // The source value decides the host callback. Zone, area and output sources send the
            // source id as the object id and leave it out of the JSON. Every other source sends
            // eventSource and source_id inside the JSON of a general message.
            switch ((EventSource)response.Event_source.Value)
            {
                case EventSource.APPOBJ_ZN:
                    DoObjectMessage(AlarmCenterId, ExternalAlarmObjectType.Zone, response.Source_ID.ToString(), eventType, eventDetails.ToJsonString());
                    break;

                case EventSource.APPOBJ_AREA:
                    DoObjectMessage(AlarmCenterId, ExternalAlarmObjectType.Area, response.Source_ID.ToString(), eventType, eventDetails.ToJsonString());
                    break;

                case EventSource.APPOBJ_OUT:
                    DoObjectMessage(AlarmCenterId, ExternalAlarmObjectType.Output, response.Source_ID.ToString(), eventType, eventDetails.ToJsonString());
                    break;

                default:
                    eventDetails.AddItem("eventSource", (int)response.Event_source.Value);
                    eventDetails.AddItem("source_id", response.Source_ID);
                    DoGeneralMessage(AlarmCenterId, eventType, eventDetails.ToJsonString());
                    break;
            }
        }

        /// <summary>
        /// Only transitions to offline act, and coming back online is ignored. The request goes to
        /// the reconnect thread. After Stop the field is null, and offline notifications are then
        /// dropped.
        /// </summary>
        private void OnConnectionStateChangedCallback(Ace.ISender device, bool online)
        {
            if (online) return;
            lock (connectionStateChangedLock)
            {
                atsAlarmCenterConnectionThread?.StartReconnect();
            }
        }

        /// <summary>
        /// Only messages whose id is "msg.MONITOR" are processed, and all others are dropped here.
        /// The event is reported under this instance's AlarmCenterId, not the id passed in.
        /// </summary>
        private void OnEventReceivedCallback(int alarmCenterId, Ace.ISender device, Ace.IMessage message)
        {
            if (message.Info.Id == "msg.MONITOR")
            {
                var response = new Ats_msg_MONITOR(message);
                Process_msg_MONITOR(response);
            }
        }

        /// <summary>
        /// Finds an area that contains the zone and is reachable through one of the user's groups.
        /// Requires deviceConfigurationBackup, atsUsers and atsUserGroups to be loaded. Candidate
        /// areas are the entries of each group's area list, in order. Area ids are compared as
        /// strings. For example, with zone 5 in areas "2" and "3" and a group whose list is
        /// [3, 4], the result is 3.
        /// </summary>
        private bool TryGetFirstAreaIdForZone(int userId, int zoneId, out int firstAreaId)
        {
            firstAreaId = 0;
            // Reads the cached configuration, so this throws if no configuration read has
            // succeeded yet. Zone ids are compared as strings.
            var assignedAreaList = Utils.GetAreasAssignedToZone(deviceConfigurationBackup.ZonesAssignedToAreas, zoneId.ToString());
            if (assignedAreaList == null || assignedAreaList.Count == 0)
            {
                return false;
            }
            // A local copy keeps the search on one group list even if GetUserGroups replaces the
            // field meanwhile.
            var atsUserGroups = this.atsUserGroups;
            if (atsUserGroups == null || atsUserGroups.Count == 0)
            {
                return false;
            }
            if (!atsUsers.TryGetValue(userId, out AtsUser atsUser))
            {
                return false;
            }
            List<int> checkedAreas = new List<int>();
            // Groups are visited in the order the user lists them, and groups missing from the
            // cache are skipped. The first listed area that contains the zone wins, so reordering
            // a user's groups can change which area a command uses.
            foreach (var item in atsUser.UserGroupList)
            {
                if (atsUserGroups.TryGetValue(item.ToString(), out AtsUserGroup atsUserGroup))
                {
                    foreach (int i in atsUserGroup.UserGroupAreaList)
                    {
                        if (assignedAreaList.Contains(i.ToString()) && !checkedAreas.Contains(i))
                        {
                            firstAreaId = i;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Always reads fresh data over the installer connection, which is opened without callbacks
        /// and disconnected in the finally. The connection stays in the cache until
        /// DestroyConnections. On success it replaces the device configuration and every cached
        /// object list. A connect failure is reported to the host as CannotConnectToConnection, but
        /// the returned result keeps the connection's own code. An exception is reported and
        /// returned with whatever HandleException produced.
        /// </summary>
        private unsafe AtsResult GetConfigurationForced(out DeviceConfiguration deviceConfiguration)
        {
            AtsResult atsResult = new AtsResult();
            deviceConfiguration = null;
            var atsConnection = CreateConnection(ConnectionType.Installer, atsConnectionOptions.InstallerPin, null, null);
            try
            {
                // The description from Connect is needed to read the configuration that belongs to this
                // device.
                atsResult = atsConnection.Connect(AlarmCenterId, out Ats_device_Description deviceDescription);
                if (atsResult.resultCode == (int)(Constants.common.ErrorType.None))
                {
                    try
                    {
                        // The cached fields are replaced one after another. If a later read
                        // throws, the earlier fields already hold the new data while the rest keep
                        // the old.
                        deviceConfiguration = atsConnection.GetDeviceConfiguration(deviceDescription);
                        atsUsers = atsConnection.GetAtsUsers();
                        atsUserGroups = atsConnection.GetAtsUserGroups();
                        atsExpanders = atsConnection.GetAtsExpanders();
                        atsKeypads = atsConnection.GetAtsKeypads();
                        atsTriggers = atsConnection.GetAtsTriggers();
                        atsOutputs = atsConnection.GetAtsOutputs();
                    }
                    finally
                    {
                        atsConnection.Disconnect();
                    }
                }
                else
                {
                    AtsResultStruct atsResultStruct = new AtsResultStruct()
                    {
                        resultCode = AtsResult.CannotConnectToConnection,
                        errorMessage = (char*)Marshal.StringToHGlobalUni(atsResult.errorMessage)
                    };
                    try
                    {
                        LANBENEXPinvokeMethods.OnAlarmCenterConnectFailedCallback?.Invoke(AlarmCenterId, atsResultStruct);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal((IntPtr)atsResultStruct.errorMessage); // do not use here atsResult.errorMessage; it will always free "" string
                    }
                }
                return atsResult;
            }
            catch (Exception e)
            {
                atsResult = AtsAlarmCenterCommand.HandleException(this, nameof(GetConfigurationForced), e, AlarmCenterId);
                AtsResultStruct atsResultStruct = new AtsResultStruct()
                {
                    resultCode = atsResult.resultCode,
                    errorMessage = (char*)Marshal.StringToHGlobalUni(atsResult.errorMessage)
                };
                try
                {
                    LANBENEXPinvokeMethods.OnAlarmCenterConnectFailedCallback?.Invoke(AlarmCenterId, atsResultStruct);
                }
                finally
                {
                    Marshal.FreeHGlobal((IntPtr)atsResultStruct.errorMessage); // do not use here atsResult.errorMessage; it will always free "" string
                }
            }
            return atsResult;
        }

        /// <summary>
        /// The backup used for area resolution is updated only on success, so a failed read leaves
        /// command routing on the previous configuration. The JSON of the new configuration goes to
        /// the info log.
        /// </summary>
        internal override AtsResult GetConfiguration(out DeviceConfiguration deviceConfiguration)
        {
            AtsResult atsResult =  GetConfigurationForced(out deviceConfiguration);
            if (atsResult.resultCode != (int)Constants.common.ErrorType.None)
            {
                return atsResult;
            }
            deviceConfigurationBackup = deviceConfiguration;
            Main.DoInfo(deviceConfigurationBackup?.ToJsonString());
            return atsResult;
        }

        /// <summary>
        /// Uses the cached controller connection without calling Connect. When ConnectTask has run,
        /// this is the monitored connection. Any failure is reported as CannotGetStates, replacing
        /// the original code. Exceptions are not caught here and reach the caller.
        /// </summary>
        internal override AtsResult GetStates(out DeviceState deviceState)
        {
            AtsResult atsResult = new AtsResult();
            deviceState = null;
            var atsConnection = CreateConnection(ConnectionType.Controller, atsConnectionOptions.ControllerPin, null, null);
            if (atsConnection == null)
            {
                atsResult.resultCode = AtsResult.CannotCreateConnection;
                return atsResult;
            }
            atsResult = atsConnection.GetStates(out deviceState);
            if (atsResult.resultCode == (int)(Constants.common.ErrorType.None))
            {
                // The state is logged only on success, because deviceState may be null otherwise.
                Main.DoInfo("DeviceState=\"" + deviceState.ToJsonString() + "\"");
            }
            else
            {
                atsResult.resultCode = AtsResult.CannotGetStates;
            }
            return atsResult;
        }

        /// <summary>
        /// Reads the user's PIN over the installer connection. It disconnects only if Connect
        /// succeeded. On a failed connect, userPin stays null and the connect result is returned.
        /// </summary>
        private AtsResult GetUserPin(int userId, out string userPin)
        {
            AtsResult atsResult = new AtsResult();
            userPin = null;
            var atsConnection = CreateConnection(ConnectionType.Installer, atsConnectionOptions.InstallerPin, null, null);
            if (atsConnection == null)
            {
                atsResult.resultCode = AtsResult.CannotCreateConnection;
                return atsResult;
            }
            atsResult = atsConnection.Connect(AlarmCenterId, out Ats_device_Description _);
            if (atsResult.resultCode == (int)Constants.common.ErrorType.None)
            {
                try
                {
                    atsResult = atsConnection.GetUserPin(userId, out userPin);
                }
                finally
                {
                    atsConnection.Disconnect();
                }
            }
            return atsResult;
        }

        /// <summary>
        /// Two steps: read the user's PIN, then open a user-type connection cached under that PIN.
        /// The result is PanelIsNotConnected when Connect reports success but no panel object is
        /// available. Callers disconnect only when the whole result is success.
        /// </summary>
        private AtsResult GetAtsConnection(int userId, out AtsConnection atsConnection)
        {
            atsConnection = null;
            AtsResult atsResult = GetUserPin(userId, out string userPin);
            if (atsResult.resultCode == (int)Constants.common.ErrorType.None)
            {
                atsConnection = CreateConnection(ConnectionType.User, userPin, null, null);
                if (atsConnection == null)
                {
                    atsResult.resultCode = AtsResult.CannotCreateConnection;
                    return atsResult;
                }
                atsResult = atsConnection.Connect(AlarmCenterId, out Ats_device_Description _);
                if (atsResult.resultCode == (int)Constants.common.ErrorType.None && atsConnection.AtsPanel == null)
                {
                    atsResult.resultCode = AtsResult.PanelIsNotConnected;
                }
            }
            return atsResult;
        }

        private AtsResult ExecuteAreaCommand(int userId, int areaId, ExternalAlarmCommand command)
        {
            // Area commands use the given area id directly and need no cached configuration.
            AtsResult atsResult = GetAtsConnection(userId, out AtsConnection atsConnection);
            if (atsResult.resultCode == (int)Constants.common.ErrorType.None)
            {
                try
                {
                    atsResult = AtsAlarmCenterAreaCommand.Execute(atsConnection.AtsPanel, areaId, command);
                }
                finally
                {
                    atsConnection.Disconnect();
                }
            }
            return atsResult;
        }

        private AtsResult ExecuteZoneCommand(int userId, int zoneId, ExternalAlarmCommand command)
        {
            AtsResult atsResult = GetAtsConnection(userId, out AtsConnection atsConnection);
            if (atsResult.resultCode == (int)Constants.common.ErrorType.None)
            {
                try
                {
                    // The area comes from the cached configuration and groups, using the user id
                    // the connection reports. If the user cannot reach an area holding the zone,
                    // nothing is executed and ObjectNotFound is returned.
                    if (TryGetFirstAreaIdForZone(atsConnection.UserId, zoneId, out int areaId))
                    {
                        atsResult = AtsAlarmCenterZoneCommand.Execute(atsConnection.AtsPanel, areaId, zoneId, command);
                    }
                    else
                    {
                        atsResult.resultCode = AtsResult.ObjectNotFound;
                    }

                }
                finally
                {
                    atsConnection.Disconnect();
                }
            }
            return atsResult;
        }

        /// <summary>
        /// An output or central station command borrows the area of the first zone from 1 to 64
        /// that the user can reach. If no zone qualifies, nothing is executed and -5 is returned,
        /// as for a zone command.
        /// </summary>
        private AtsResult ExecuteOutputCommand(int userId, int outputId, ExternalAlarmCommand command)
        {
            AtsResult atsResult = GetAtsConnection(userId, out AtsConnection atsConnection);
            if (atsResult.resultCode == (int)Constants.common.ErrorType.None)
            {
                try
                {
                    // Zones are tried in ascending order, and the first reachable one decides the
                    // area. For example, if the user reaches only zone 7, which lies in area 2,
                    // zones 1 to 6 fail and area 2 is used. Returning from inside the try still
                    // runs the finally, so the connection is disconnected either way.
                    for (int i = 1; i <= 64; i++)
                    {
                        if (TryGetFirstAreaIdForZone(atsConnection.UserId, i, out int areaId))
                        {
                            return AtsAlarmCenterOutputCommand.Execute(atsConnection.AtsPanel, areaId, outputId, command);
                        }
                    }
                    atsResult.resultCode = AtsResult.ObjectNotFound;
                }
                finally
                {
                    atsConnection.Disconnect();
                }
            }
            return atsResult;
        }

        /// <summary>
        /// Uses the same zone scan as ExecuteOutputCommand: the area of the first reachable zone
        /// from 1 to 64 is passed along with the central station id.
        /// </summary>
        private AtsResult ExecuteCentralStationCommand(int userId, int centralStationId, ExternalAlarmCommand command)
        {
            AtsResult atsResult = GetAtsConnection(userId, out AtsConnection atsConnection);
            if (atsResult.resultCode == (int)Constants.common.ErrorType.None)
            {
                try
                {
                    for (int i = 1; i <= 64; i++)
                    {
                        if (TryGetFirstAreaIdForZone(atsConnection.UserId, i, out int areaId))
                        {
                            return AtsAlarmCenterCentralStationCommand.Execute(atsConnection.AtsPanel, areaId, centralStationId, command);
                        }
                    }
                    atsResult.resultCode = AtsResult.ObjectNotFound;
                }
                finally
                {
                    atsConnection.Disconnect();
                }
            }
            return atsResult;
        }

        /// <summary>
        /// The area is the expander's tamper area from the cached expander list. Before a
        /// configuration read the cache is null, and the resulting exception is turned into a
        /// result by ExecuteCommand's catch.
        /// </summary>
        private AtsResult ExecuteExpanderCommand(int userId, int expanderId, ExternalAlarmCommand command)
        {
            AtsResult atsResult = GetAtsConnection(userId, out AtsConnection atsConnection);
            if (atsResult.resultCode == (int)Constants.common.ErrorType.None)
            {
                try
                {
                    if (atsExpanders.TryGetValue(expanderId.ToString(), out AtsExpander atsExpander))
                    {
                        atsResult = AtsAlarmCenterExpanderCommand.Execute(atsConnection.AtsPanel, atsExpander.dgpTampArea, expanderId, command);
                    }
                    else
                    {
                        atsResult.resultCode = AtsResult.ObjectNotFound;
                    }
                }
                finally
                {
                    atsConnection.Disconnect();
                }
            }
            return atsResult;
        }

        /// <summary>
        /// Like expanders, keypads take their area from the cached keypad list, here the keypad's
        /// tamper area. An unknown keypad id gives ObjectNotFound.
        /// </summary>
        private AtsResult ExecuteKeypadCommand(int userId, int keypadId, ExternalAlarmCommand command)
        {
            AtsResult atsResult = GetAtsConnection(userId, out AtsConnection atsConnection);
            if (atsResult.resultCode == (int)Constants.common.ErrorType.None)
            {
                try
                {
                    if (atsKeypads.TryGetValue(keypadId.ToString(), out AtsKeypad atsKeypad))
                    {
                        atsResult = AtsAlarmCenterKeypadCommand.Execute(atsConnection.AtsPanel, atsKeypad.rasTampArea, keypadId, command);
                    }
                    else
                    {
                        atsResult.resultCode = AtsResult.ObjectNotFound;
                    }
                }
                finally
                {
                    atsConnection.Disconnect();
                }
            }
            return atsResult;
        }
        /// <summary>
        /// Trigger commands are always sent with area 0, and no cached configuration is consulted.
        /// </summary>
        private AtsResult ExecuteTriggerCommand(int userId, int triggerId, ExternalAlarmCommand command)
        {
            AtsResult atsResult = GetAtsConnection(userId, out AtsConnection atsConnection);
            if (atsResult.resultCode == (int)Constants.common.ErrorType.None)
            {
                try
                {
                    atsResult = AtsAlarmCenterTriggerCommand.Execute(atsConnection.AtsPanel, 0, triggerId, command);
                }
                finally
                {
                    atsConnection.Disconnect();
                }
            }
            return atsResult;
        }

        /// <summary>
        /// Routes by object type. UnsupportedType, and any value without a case, return a code
        /// without opening any connection. Exceptions thrown by any handler, including those from a
        /// null cache or a failed lookup, are turned into a result here with the object type,
        /// command and id.
        /// </summary>
        internal override AtsResult ExecuteCommand(int userId, ExternalAlarmObjectType externalAlarmObjectType, ExternalAlarmCommand externalAlarmCommand, int objectId)
        {
            AtsResult atsResult = new AtsResult();
            try
            {
                switch (externalAlarmObjectType)
                {
                    case ExternalAlarmObjectType.UnsupportedType:
                        atsResult.resultCode = AtsResult.UnsupportedType;
                        break;
                    case ExternalAlarmObjectType.Area:
                        return ExecuteAreaCommand(userId, objectId, externalAlarmCommand);
                    case ExternalAlarmObjectType.Zone:
                        return ExecuteZoneCommand(userId, objectId, externalAlarmCommand);
                    case ExternalAlarmObjectType.Output:
                        return ExecuteOutputCommand(userId, objectId, externalAlarmCommand);
                    case ExternalAlarmObjectType.CentralStation:
                        return ExecuteCentralStationCommand(userId, objectId, externalAlarmCommand);
                    case ExternalAlarmObjectType.Expander:
                        return ExecuteExpanderCommand(userId, objectId, externalAlarmCommand);
                    case ExternalAlarmObjectType.Keypad:
                        return ExecuteKeypadCommand(userId, objectId, externalAlarmCommand);
                    case ExternalAlarmObjectType.Trigger:
                        return ExecuteTriggerCommand(userId, objectId, externalAlarmCommand);
                    default:
                        atsResult.resultCode = AtsResult.CommandNotFound;
                        break;
                }
            }
            catch (Exception e)
            {
                return AtsAlarmCenterCommand.HandleException(this, nameof(ExecuteCommand), e, externalAlarmObjectType, externalAlarmCommand, objectId);
            }
            return atsResult;
        }

        /// <summary>
        /// Uses the cached controller connection without calling Connect or Disconnect. Only
        /// exceptions raised by the download itself are converted by HandleException.
        /// </summary>
        internal override AtsResult DownloadLog(string destinationFilenameString)
        {
            AtsResult atsResult = new AtsResult();
            var atsConnection = CreateConnection(ConnectionType.Controller, atsConnectionOptions.ControllerPin, null, null);
            if (atsConnection == null)
            {
                atsResult.resultCode = AtsResult.CannotCreateConnection;
                return atsResult;
            }
            try
            {
                return atsConnection.DownloadLog(destinationFilenameString);
            }
            catch (Exception e)
            {
                return AtsAlarmCenterCommand.HandleException(this, nameof(DownloadLog), e);
            }
        }

        /// <summary>
        /// Connect runs before the try. An exception from Connect reaches the caller directly,
        /// while a failed connect result skips the add but still runs Disconnect. userId stays 0
        /// unless the add succeeds. The cached atsUsers is not updated here, so commands for the
        /// new user need a later GetConfiguration.
        /// </summary>
        internal override AtsResult AddUser(string userDataAsJson, out int userId)
        {
            AtsResult atsResult = new AtsResult();
            userId = 0;
            var atsConnection = CreateConnection(ConnectionType.Installer, atsConnectionOptions.InstallerPin, null, null);
            if (atsConnection == null)
            {
                atsResult.resultCode = AtsResult.CannotCreateConnection;
                return atsResult;
            }
            atsResult = atsConnection.Connect(AlarmCenterId, out Ats_device_Description deviceDescription);
            try
            {
                if (atsResult.resultCode == (int)Constants.common.ErrorType.None)
                {
                    atsResult = atsConnection.AddUser(userDataAsJson, out userId);
                }
            }
            catch (Exception e)
            {
                atsResult = AtsAlarmCenterCommand.HandleException(this, nameof(AddUser), e);
            }
            finally
            {
                atsConnection.Disconnect();
            }
            return atsResult;
        }

        /// <summary>
        /// Same pattern as AddUser: installer connection, add-or-change only after a successful
        /// connect, and Disconnect in every case once Connect has returned. The cached user list is
        /// left unchanged.
        /// </summary>
        internal override AtsResult ModifyUser(int userId, string userDataAsJson)
        {
            AtsResult atsResult = new AtsResult();
            var atsConnection = CreateConnection(ConnectionType.Installer, atsConnectionOptions.InstallerPin, null, null);
            if (atsConnection == null)
            {
                atsResult.resultCode = AtsResult.CannotCreateConnection;
                return atsResult;
            }
            atsResult = atsConnection.Connect(AlarmCenterId, out Ats_device_Description deviceDescription);
            try
            {
                if (atsResult.resultCode == (int)Constants.common.ErrorType.None)
                {
                    atsResult = atsConnection.ModifyUser(userId, userDataAsJson);
                }
            }
            catch (Exception e)
            {
                atsResult = AtsAlarmCenterCommand.HandleException(this, nameof(ModifyUser), e);
            }
            finally
            {
                atsConnection.Disconnect();
            }
            return atsResult;
        }

        /// <summary>
        /// Same pattern as ModifyUser. The deleted user stays in the cached atsUsers until the next
        /// configuration read.
        /// </summary>
        internal override AtsResult DeleteUser(int userId)
        {
            AtsResult atsResult = new AtsResult();
            var atsConnection = CreateConnection(ConnectionType.Installer, atsConnectionOptions.InstallerPin, null, null);
            if (atsConnection == null)
            {
                atsResult.resultCode = AtsResult.CannotCreateConnection;
                return atsResult;
            }
            atsResult = atsConnection.Connect(AlarmCenterId, out Ats_device_Description deviceDescription);
            try
            {
                if (atsResult.resultCode == (int)Constants.common.ErrorType.None)
                {
                    atsResult = atsConnection.DeleteUser(userId);
                }
            }
            catch (Exception e)
            {
                atsResult = AtsAlarmCenterCommand.HandleException(this, nameof(DeleteUser), e);
            }
            finally
            {
                atsConnection.Disconnect();
            }
            return atsResult;
        }

        /// <summary>
        /// Returns a fresh list without storing it in atsUsers, unlike GetUserGroups, which does
        /// replace its cache. A connect failure is reported to the host as
        /// CannotConnectToConnection, while the returned result keeps the original code.
        /// </summary>
        internal override unsafe AtsResult GetUsers(out UserList users)
        {
            AtsResult atsResult = new AtsResult();
            users = null;
            var atsConnection = CreateConnection(ConnectionType.Installer, atsConnectionOptions.InstallerPin, null, null);
            if (atsConnection == null)
            {
                atsResult.resultCode = AtsResult.CannotCreateConnection;
                return atsResult;
            }
            atsResult = atsConnection.Connect(AlarmCenterId, out Ats_device_Description _);
            if (atsResult.resultCode == (int)Constants.common.ErrorType.None)
            {
                try
                {
                    users = atsConnection.GetAtsUsers();
                }
                finally
                {
                    atsConnection.Disconnect();
                }
            }
            else
            {
                AtsResultStruct atsResultStruct = new AtsResultStruct()
                {
                    resultCode = AtsResult.CannotConnectToConnection,
                    errorMessage = (char*)Marshal.StringToHGlobalUni(atsResult.errorMessage)
                };
                try
                {
                    LANBENEXPinvokeMethods.OnAlarmCenterConnectFailedCallback?.Invoke(AlarmCenterId, atsResultStruct);
                }
                finally
                {
                    Marshal.FreeHGlobal((IntPtr)atsResultStruct.errorMessage); // do not use here atsResult.errorMessage; it will always free "" string
                }
                return atsResult;
            }
            return atsResult;
        }

        /// <summary>
        /// Also replaces the cached group list, so zone, output and central station routing sees
        /// new group memberships right away. The cached users are not refreshed the same way.
        /// </summary>
        internal override unsafe AtsResult GetUserGroups(out UserGroupList userGroups)
        {
            AtsResult atsResult = new AtsResult();
            userGroups = null;
            var atsConnection = CreateConnection(ConnectionType.Installer, atsConnectionOptions.InstallerPin, null, null);
            if (atsConnection == null)
            {
                atsResult.resultCode = AtsResult.CannotCreateConnection;
                return atsResult;
            }
            atsResult = atsConnection.Connect(AlarmCenterId, out Ats_device_Description _);
            if (atsResult.resultCode == (int)Constants.common.ErrorType.None)
            {
                try
                {
                    atsUserGroups = atsConnection.GetAtsUserGroups();
                    userGroups = atsUserGroups;
                }
                finally
                {
                    atsConnection.Disconnect();
                }
            }
            else
            {
                AtsResultStruct atsResultStruct = new AtsResultStruct()
                {
                    resultCode = AtsResult.CannotConnectToConnection,
                    errorMessage = (char*)Marshal.StringToHGlobalUni(atsResult.errorMessage)
                };
                try
                {
                    LANBENEXPinvokeMethods.OnAlarmCenterConnectFailedCallback?.Invoke(AlarmCenterId, atsResultStruct);
                }
                finally
                {
                    Marshal.FreeHGlobal((IntPtr)atsResultStruct.errorMessage); // do not use here atsResult.errorMessage; it will always free "" string
                }
                return atsResult;
            }
            return atsResult;
        }

        /// <summary>
        /// Reads a fresh user list and looks the user up with TryGetItemByIndex, not the keyed
        /// lookup used for command routing. An unknown user gives a null atsUser with a success
        /// result.
        /// </summary>
        internal override unsafe AtsResult GetUser(int userId, out AtsUser atsUser)
        {
            AtsResult atsResult = new AtsResult();
            atsUser = null;
            var atsConnection = CreateConnection(ConnectionType.Installer, atsConnectionOptions.InstallerPin, null, null);
            if (atsConnection == null)
            {
                atsResult.resultCode = AtsResult.CannotCreateConnection;
                return atsResult;
            }
            atsResult = atsConnection.Connect(AlarmCenterId, out Ats_device_Description _);
            if (atsResult.resultCode == (int)Constants.common.ErrorType.None)
            {
                try
                {
                    if (!atsConnection.GetAtsUsers().TryGetItemByIndex(userId, out atsUser))
                    {
                        atsUser = null;
                    }
                }
                finally
                {
                    atsConnection.Disconnect();
                }
            }
            else
            {
                AtsResultStruct atsResultStruct = new AtsResultStruct()
                {
                    resultCode = AtsResult.CannotConnectToConnection,
                    errorMessage = (char*)Marshal.StringToHGlobalUni(atsResult.errorMessage)
                };
                try
                {
                    LANBENEXPinvokeMethods.OnAlarmCenterConnectFailedCallback?.Invoke(AlarmCenterId, atsResultStruct);
                }
                finally
                {
                    Marshal.FreeHGlobal((IntPtr)atsResultStruct.errorMessage); // do not use here atsResult.errorMessage; it will always free "" string
                }
                return atsResult;
            }
            return atsResult;
        }
    }
}
