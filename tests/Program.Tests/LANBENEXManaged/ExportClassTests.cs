/*
 * Drives ExportClass's entry points as a native host would, registering unmanaged Cdecl function
 * pointers. Their callbacks push one-line strings into the static calls queue, which Expect
 * searches. Each test instance gets its own PanelServer, loaded from panel.json and listening on a
 * free port, and its own alarm-centre id. Most tests call Create, which starts a centre and waits
 * for its "connected" callback, then run commands and check result codes and panel states. Some
 * first change server.Model or hook server.Answer to alter the panel's replies. Dispose destroys
 * the centre, shuts ExportClass down and stops the server.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Ace;
using LANBENEX.Managed.Ats;
using LANBENEX.Managed.Common;
using LANBENEX.Managed.Common.Ats;
using Stubs.AtsPanel;
using Xunit;

namespace Program.Tests.LANBENEXManaged
{
    /// <summary>
    /// The ATS jobs through ExportClass, called as the host calls it (callbacks as function
    /// pointers), against the stand-in panel started in-process.
    /// </summary>
    public unsafe class ExportClassTests : IDisposable
    {
        /// <summary>
        /// Default number of milliseconds Expect waits for a matching callback.
        /// </summary>
        private const int Wait = 30000;
        /// <summary>
        /// The user index passed in tests where the command is expected to succeed; user 3 is the
        /// one whose group the tests restrict.
        /// </summary>
        private const int ControllerUser = 2;
        /// <summary>
        /// Incremented atomically so every test instance gets a distinct centre id.
        /// </summary>
        private static int lastId;
        /// <summary>
        /// Static because UnmanagedCallersOnly methods must be static and cannot reach the test
        /// instance.
        /// </summary>
        private static BlockingCollection<string> calls;

        /// <summary>
        /// Port 0 lets the server take any free port, which Create reads back from server.Port.
        /// </summary>
        private readonly PanelServer server = new PanelServer(PanelModel.Load(Path.Combine(AppContext.BaseDirectory, "panel.json")), 0);
        private readonly int id = Interlocked.Increment(ref lastId);

        public ExportClassTests()
        {
            // Replaced before Startup so every callback from this test lands in an empty queue.
            calls = new BlockingCollection<string>();
            var methods = new LANBENEXStructMethods
            {
                OnErrorCallback = (delegate* unmanaged[Cdecl]<char*, char*, void>)&OnError,
                OnAlarmCenterConnectedCallback = (delegate* unmanaged[Cdecl]<int, void>)&OnConnected,
                OnAlarmCenterConnectFailedCallback = (delegate* unmanaged[Cdecl]<int, AtsResultStruct, void>)&OnConnectFailed,
                OnAlarmCenterDisconnectedCallback = (delegate* unmanaged[Cdecl]<int, void>)&OnDisconnected,
                OnObjectMessageCallback = (delegate* unmanaged[Cdecl]<int, char*, char*, int, char*, void>)&OnObjectMessage,
                OnGeneralMessageCallback = (delegate* unmanaged[Cdecl]<int, int, char*, void>)&OnGeneralMessage,
            };
            // The pointers refer to static methods, so they stay valid after this constructor
            // returns.
            ExportClass.Startup(&methods);
        }

        public void Dispose()
        {
            // Destroys the centre before ExportClass shuts down, and stops the server last.
            ExportClass.DestroyAlarmCenter(id);
            ExportClass.Shutdown();
            server.Dispose();
        }

        #region Host callbacks
        /// <summary>
        /// Reads a null-terminated UTF-16 string from a pointer handed over by ExportClass.
        /// </summary>
        private static string S(char* text) => Marshal.PtrToStringUni((IntPtr)text);

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void OnError(char* procName, char* message) => calls.Add($"error {S(procName)}: {S(message)}");

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void OnConnected(int alarmCenterId) => calls.Add($"connected {alarmCenterId}");

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void OnConnectFailed(int alarmCenterId, AtsResultStruct result) => calls.Add($"failed {alarmCenterId} {result.resultCode} {S(result.errorMessage)}");

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void OnDisconnected(int alarmCenterId) => calls.Add($"disconnected {alarmCenterId}");

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void OnObjectMessage(int alarmCenterId, char* objectType, char* objectId, int atsEventId, char* eventDetailsJson) =>
            calls.Add($"object {alarmCenterId} {S(objectType)} {S(objectId)} {S(eventDetailsJson)}");

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void OnGeneralMessage(int alarmCenterId, int atsEventId, char* eventDetailsJson) =>
            calls.Add($"general {alarmCenterId} {S(eventDetailsJson)}");
        #endregion

        /// <summary>
        /// The first callback that starts so, skipping the others; fails when none comes in time.
        /// </summary>
        private static string Expect(string prefix, int wait = Wait)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(wait);
            // The timeout is recomputed from the deadline on each pass, so skipping unrelated
            // callbacks never extends the total wait. Math.Max stops it going negative, and
            // TryTake returning false ends the loop.
            while (calls.TryTake(out string call, (int)Math.Max(0, (end - DateTime.UtcNow).TotalMilliseconds)))
            {
                if (call.StartsWith(prefix))
                {
                    return call;
                }
            }
            // Assert.Fail throws, so the return below is never reached.
            Assert.Fail("No callback '" + prefix + "'.");
            return null;
        }

        private string Create(string installerPin = "1278")
        {
            // A 3000 ms timeout with one retry keeps failed connects short.
            ExportClass.CreateAlarmCenter(id, new AtsConnectionOptions { Host = "127.0.0.1", Port = server.Port, InstallerPin = installerPin, ControllerPin = "1234", Timeout = 3000, Retries = 1 });
            return Expect($"connected {id}");
        }

        private DeviceState States()
        {
            // The state is only used when resultCode is 0, which is asserted first.
            Assert.Equal(0, ExportClass.GetStates(id, out DeviceState state).resultCode);
            return state;
        }

        /// <summary>
        /// A fault, as the panel answers a request it refuses.
        /// </summary>
        private IMessage Refusal()
        {
            // Built with the server's own factory, so it takes the same shape as the server's
            // other replies.
            IMessage fault = server.Factory.CreateMessage("fault");
            fault.SetProperty("faultCode", PanelServer.FaultAccessDenied);
            return fault;
        }

        [Fact]
        public void CreatedCentreMonitorsAndPassesPanelEventsToTheHost()
        {
            Create();
            // The controller connection is answered in order: monitoring has started once this
            // returns.
            States();

            // Event sources 2 and 4: APPOBJ_AREA, an object, and APPOBJ_DGP, which is not one.
            server.Notify(0, 2, 1, 1, "area event");
            // The expander notification carries a null object id, since source 4 is not an object.
            server.Notify(0, 4, 1, null, "expander event");

            // An object callback names type and id before the JSON, and the details must include
            // "Area":"1".
            Assert.Contains("\"Area\":\"1\"", Expect($"object {id} Area 1 "));
            string general = Expect($"general {id} ");
            Assert.Contains("\"eventSource\":\"4\"", general);
            Assert.Contains("\"event_text\":\"expander event\"", general);
        }

        [Fact]
        public void GetConfigurationReadsObjectsAreaZonesAndPinLength()
        {
            Create();

            Assert.Equal(0, ExportClass.GetConfiguration(id, out DeviceConfiguration configuration).resultCode);

            Assert.Equal("Stand-in panel", configuration.AlarmCenterName);
            Assert.Equal("020000A1B2C3", configuration.MAC);
            Assert.Equal(4, configuration.PinLength);
            // The expected names, ids and zone assignments all come from panel.json.
            Assert.Equal(new[] { "1", "2", "3", "4" }, configuration.Objects[ExternalAlarmObjectType.Zone].Keys);
            Assert.Equal("Store", configuration.Objects[ExternalAlarmObjectType.Area]["2"].Name);
            Assert.Equal("Entrance keypad", configuration.Objects[ExternalAlarmObjectType.Keypad]["1"].Name);
            Assert.Equal(new[] { "1", "2", "3" }, configuration.ZonesAssignedToAreas["1"]);
            Assert.Contains(ExternalAlarmCommand.ActivateSchedule, configuration.SupportedCommands[ExternalAlarmObjectType.Trigger]);
        }

        [Fact]
        public void GetStatesKeepsTheFlagsThatAreOn()
        {
            Create();

            var states = States().States;

            Assert.Equal(new[] { "AREV_FULLSET", "AREV_ALARM" }, states[ExternalAlarmObjectType.Area]["2"]);
            Assert.Equal(new[] { "ZNEV_ACTIVE" }, states[ExternalAlarmObjectType.Zone]["2"]);
            Assert.Empty(states[ExternalAlarmObjectType.Zone]["1"]);
            Assert.Empty(states[ExternalAlarmObjectType.Trigger]["1"]);
        }

        [Theory]
        [InlineData("Area", "1", "Set", "AREV_FULLSET")]
        [InlineData("Area", "1", "SetAreasWithZones", "AREV_FULLSET")]
        [InlineData("Area", "2", "ConfirmEvents", "AREV_ALARMACK")]
        [InlineData("Zone", "1", "Inhibit", "ZNEV_INHIBIT")]
        [InlineData("Output", "2", "ForciblyActivate", "OUTEV_FORCED")]
        [InlineData("CentralStation", "1", "TestCall", "CSEV_BUSY")]
        [InlineData("Expander", "1", "DeviceIsolate", "DGPEV_ISOLATE")]
        [InlineData("Keypad", "1", "KeypadIsolate", "RASEV_ISOLATE")]
        [InlineData("Trigger", "1", "ActivateRemoteOutput", "TRGEV_REMOTEOUT")]
        public void ExecuteCommandChangesThePanel(string objectType, string objectId, string command, string state)
        {
            Create();

            Assert.Equal(0, ExportClass.ExecuteCommand(id, ControllerUser, objectType, objectId, command).resultCode);

            // Enum.Parse turns the inline type name into the key of the states dictionary.
            Assert.Contains(state, States().States[Enum.Parse<ExternalAlarmObjectType>(objectType)][objectId]);
        }

        [Fact]
        public void AZoneCommandIsLetThroughTheAreasOfTheUsersGroup()
        {
            // User 3's group holds area 2 alone: zone 4 lies in area 2, zone 1 in area 1.
            server.Model.UserGroups.Single(g => g.Index == 2).Areas = new List<int> { 2 };
            Create();

            Assert.Equal(0, ExportClass.ExecuteCommand(id, 3, "Zone", "4", "Inhibit").resultCode);
            // -5 is the refusal for a zone outside the areas of the user's group; the panel state
            // must stay unchanged.
            Assert.Equal(-5, ExportClass.ExecuteCommand(id, 3, "Zone", "1", "Inhibit").resultCode);

            var zones = States().States[ExternalAlarmObjectType.Zone];
            Assert.Contains("ZNEV_INHIBIT", zones["4"]);
            Assert.DoesNotContain("ZNEV_INHIBIT", zones["1"]);
        }

        [Fact]
        public void OutputAndCentralStationCommandsNeedAZoneTheUsersGroupReaches()
        {
            // User 3's group reaches no area, so no zone.
            server.Model.UserGroups.Single(g => g.Index == 2).Areas = new List<int>();
            Create();

            // Output and central-station commands need a reachable zone, and with no areas none
            // exists.
            Assert.Equal(-5, ExportClass.ExecuteCommand(id, 3, "Output", "2", "ForciblyActivate").resultCode);
            Assert.Equal(-5, ExportClass.ExecuteCommand(id, 3, "CentralStation", "1", "TestCall").resultCode);
        }

        [Fact]
        public void ConfirmEventsGoesOnWhenTheStartNamesNoEvent()
        {
            // The hook answers fnCC.A_CONFAL_START with an empty return, so the start names no
            // event and the command must still succeed.
            server.Answer = (request, reply) => request.Info.Id == "fnCC.A_CONFAL_START" ? server.Factory.CreateMessage("return.void") : reply;
            Create();

            Assert.Equal(0, ExportClass.ExecuteCommand(id, ControllerUser, "Area", "2", "ConfirmEvents").resultCode);
            Assert.Contains("AREV_ALARMACK", States().States[ExternalAlarmObjectType.Area]["2"]);
        }

        [Fact]
        public void DownloadLogWritesEachRecordOnceAsCsv()
        {
            Create();
            string file = Path.Combine(Path.GetTempPath(), $"ats-log-{Guid.NewGuid():N}.csv");
            try
            {
                Assert.Equal(0, ExportClass.DownloadLog(id, file).resultCode);

                // Blank lines are dropped so a trailing newline does not count. Four lines means a
                // header plus three records, with no record written twice.
                string[] lines = File.ReadAllLines(file).Where(l => l.Length > 0).ToArray();
                Assert.Equal(4, lines.Length);
                Assert.StartsWith("Event_ID;Event_IDValue;Event_source;", lines[0]);
                Assert.Equal("0;0;1;APPOBJ_ZN;4;2;;;;;;;;Store: ZNEV_ALARM on;;0;0", lines[2]);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void AddModifyAndDeleteUser()
        {
            Create();

            Assert.Equal(0, ExportClass.AddUser(id, "{\"Name\":\"Visitor\",\"Pin\":\"5555\",\"UserLanguage\":0,\"UserGroupList\":[2]}", out int userId).resultCode);
            // The panel starts with three users, so the new one takes index 4.
            Assert.Equal(4, userId);
            // The JSON leaves out Pin, and the later read expects "5555" to be kept.
            Assert.Equal(0, ExportClass.ModifyUser(id, userId, "{\"Name\":\"Guest\",\"UserGroupList\":[1,2]}").resultCode);
            Assert.Equal(0, ExportClass.GetUser(id, userId, out AtsUser user).resultCode);
            Assert.Equal(("Guest", "5555", "1,2"), (user.Name, user.Pin, string.Join(",", user.UserGroupList)));

            Assert.Equal(0, ExportClass.DeleteUser(id, userId).resultCode);
            ExportClass.GetUser(id, userId, out user);
            Assert.Null(user);
            // Deleting the user brings the panel back to its three original users.
            Assert.Equal(3, server.Model.Users.Count);
        }

        [Fact]
        public void GetUsersAndUserGroups()
        {
            Create();

            Assert.Equal(0, ExportClass.GetUsers(id, out UserList users).resultCode);
            Assert.Equal(0, ExportClass.GetUserGroups(id, out UserGroupList groups).resultCode);

            Assert.Equal(new[] { 1, 2, 3 }, users.GetKeys());
            Assert.Equal(("User", "4321", "2"), (users[3].Name, users[3].Pin, string.Join(",", users[3].UserGroupList)));
            Assert.Equal(new[] { 1, 2 }, groups["1"].UserGroupAreaList);
            Assert.Equal("Office", groups["2"].Name);
        }

        [Fact]
        public void EntryPointsAnswerAnUnknownCentreAndANonNumericId()
        {
            // Without Create no centre has this id, so the call returns MissingCenter and reports
            // an error callback naming the entry point.
            Assert.Equal((int)AtsResultTypeMethod.MissingCenter, ExportClass.ExecuteCommand(id, ControllerUser, "Zone", "1", "Inhibit").resultCode);
            Expect("error ExecuteCommand: ");
            Assert.Equal((int)AtsResultTypeMethod.MissingCenter, ExportClass.GetStates(id, out _).resultCode);
            // A non-numeric object id gives ArgumentError even though no centre exists, so the
            // argument check comes before the centre lookup.
            Assert.Equal((int)AtsResultTypeMethod.ArgumentError, ExportClass.ExecuteCommand(id, ControllerUser, "Zone", "one", "Inhibit").resultCode);
        }

        [Fact]
        public void UnknownCommandForATypeAndTriggerOutputAreRefused()
        {
            Create();

            // Set is not a zone command, which yields -4; TriggerOutput reports
            // NotImplementedError.
            Assert.Equal(-4, ExportClass.ExecuteCommand(id, ControllerUser, "Zone", "1", "Set").resultCode);
            Assert.Equal((int)AtsResultTypeMethod.NotImplementedError, ExportClass.TriggerOutput(id, ControllerUser, "1").resultCode);
        }

        [Fact]
        public void AWrongPinFailsTheConnect()
        {
            ExportClass.CreateAlarmCenter(id, new AtsConnectionOptions { Host = "127.0.0.1", Port = server.Port, InstallerPin = "9999", ControllerPin = "1234", Timeout = 3000, Retries = 1 });

            // The panel refuses the installer PIN, so the host gets a failed callback with -8 and
            // the fault code in the message.
            Assert.Equal($"failed {id} -8 The panel answered with fault {PanelServer.FaultAccessDenied}.", Expect($"failed {id} "));
        }

        [Theory]
        [InlineData(0, "device.getDescription")]
        [InlineData(1, "begin.changeSessionKey")]
        public void ARefusedDiscoveryOrKeyChangeFailsTheConnect(int encMode, string refused)
        {
            server.Model.EncMode = encMode;
            // Each case pairs an encryption mode with the request whose refusal must fail the
            // connect under that mode.
            server.Answer = (request, reply) => request.Info.Id == refused ? Refusal() : reply;

            ExportClass.CreateAlarmCenter(id, new AtsConnectionOptions { Host = "127.0.0.1", Port = server.Port, InstallerPin = "1278", ControllerPin = "1234", Timeout = 3000, Retries = 1 });

            Assert.Equal($"failed {id} -8 The panel answered with fault {PanelServer.FaultAccessDenied}.", Expect($"failed {id} "));
        }

        [Fact]
        public void TheLoginFollowsTheProtocolOfTheFirmware()
        {
            // Protocol 3005, older than the connection method, which such a panel refuses.
            server.Model.FirmwareVersion = "3.5.0";
            // Refuses device.getConnect only when it carries connMethod, so Create succeeds only
            // if the login for this firmware leaves that property out.
            server.Answer = (request, reply) => request.Info.Id == "device.getConnect" && request.GetPropertyStatus("connMethod") != PropertyStatus.Missing ? Refusal() : reply;

            Create();
        }

        [Fact]
        public void NameBatchesReachingPastTheLastObjectKeepEveryName()
        {
            // Every batch of names is a full 16, as far past the last object as that goes.
            server.Answer = (request, reply) =>
            {
                if (request.Info.Id.Contains("Names"))
                {
                    // Every names reply becomes a full batch of 16, reaching past the real
                    // objects. The counts below must still match panel.json, and existing names
                    // must survive.
                    reply.SetProperty("name", 16, "");
                }
                return reply;
            };
            Create();

            Assert.Equal(0, ExportClass.GetConfiguration(id, out DeviceConfiguration configuration).resultCode);

            foreach (var (type, count) in new[] { (ExternalAlarmObjectType.Zone, 4), (ExternalAlarmObjectType.Area, 2), (ExternalAlarmObjectType.Output, 2), (ExternalAlarmObjectType.CentralStation, 1), (ExternalAlarmObjectType.Expander, 1), (ExternalAlarmObjectType.Keypad, 1), (ExternalAlarmObjectType.Trigger, 1) })
            {
                // Comparing tuples puts the type into any failure message, and GetValueOrDefault
                // counts a missing type as 0.
                Assert.Equal((type, count), (type, configuration.Objects.GetValueOrDefault(type)?.Count ?? 0));
            }
            Assert.Equal("Store", configuration.Objects[ExternalAlarmObjectType.Zone]["4"].Name);
        }

        [Fact]
        public void EncryptedSessionsCarryTheJobs()
        {
            // Mode 3 makes the session encrypted, and the jobs must return the same states as
            // without it.
            server.Model.EncMode = 3;

            Create();

            Assert.Contains("AREV_UNSET", States().States[ExternalAlarmObjectType.Area]["1"]);
        }

        [Fact]
        public void TheCentreReconnectsWhenThePanelDropsItsConnection()
        {
            Create();

            // Closes the panel's side of every open connection.
            server.DropConnections();

            // The long waits leave room for the disconnect to be noticed and the reconnect to
            // complete.
            Expect($"disconnected {id}", 60000);
            Expect($"connected {id}", 60000);
            // After the reconnect, a state query must work again on the same centre id.
            Assert.Contains("AREV_UNSET", States().States[ExternalAlarmObjectType.Area]["1"]);
        }
    }
}
