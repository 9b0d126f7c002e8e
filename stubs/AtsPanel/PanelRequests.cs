// Stands in for the ATS alarm panel (a device): the requests that read and command the in-memory
// panel (objects and their states, control sessions, users, user groups, log), for a logged-in
// client. Each change is logged and pushed as msg.MONITOR to the connections that monitor.
using System;
using System.Collections.Generic;
using System.Linq;
using Ace;

namespace Stubs.AtsPanel
{
    internal sealed partial class PanelConnection
    {
        // Event sources as the client's EventSource numbers its APPOBJ_ classes (zone 1, area 2,
        // output 3, expander 4, keypad 5); the others are the stand-in's own.
        private const int SourceZone = 1;
        private const int SourceArea = 2;
        private const int SourceOutput = 3;
        private const int SourceExpander = 4;
        private const int SourceKeypad = 5;
        private const int SourceCentralStation = 7;
        private const int SourceTrigger = 8;
        private const int SourceUser = 9;

        // The event id of every change the stand-in makes.
        private const int ChangeEvent = 0;

        // Control session states as the client's StateID numbers them.
        private const short StateDestroyed = 0;
        private const short StateReady = 1;
        private const short StateConfirmed = 3;
        private const short StateReset = 12;

        private static readonly string[] UserOptions =
        {
            "USERM_USEEXTSHUNT", "USERM_SELECTMODEAREAAG", "USERM_DOORGROUP", "USERM_PRIVILEGE_OPT",
            "USERM_TRACE_OPT", "USERM_ACCESSTYPE", "USERM_FLOORGROUP"
        };

        private readonly Dictionary<int, Session> sessions = new Dictionary<int, Session>();
        private short lastSession;
        private int logCursor;

        /// <summary>
        /// The requests beyond discovery, login and monitoring; they need a logged-in user.
        /// </summary>
        private IMessage AnswerPanel(IMessage request)
        {
            string[] name = (request.Info?.Id ?? "").Split('.', 2);
            string kind = name.Length > 1 ? name[1] : "";
            Func<IMessage> handler = name[0] switch
            {
                "getValid" when Named(kind) != null => () => GetValid(kind),
                "select" => Select(kind, request),
                "getSTAT" when Objects(kind) != null => () => GetStat(kind, request),
                "get" when kind == "ZonesAssignedToAreas" => () => ZonesAssignedToArea(request),
                "createCC" => () => CreateSession(kind, request),
                "fnCC" => () => SessionFunction(kind, request),
                "statusCC" when kind == "SESSION" => () => SessionStatus(request),
                "destroyCC" when kind == "SESSION" => () => DestroySession(request),
                "open" when kind == "LOG" => () => { logCursor = 0; return Reply("return.void"); },
                "close" when kind == "LOG" => () => Reply("return.void"),
                "insert" when kind == "User" => () => InsertUser(request),
                "deleteM" when kind == "User" => () => DeleteUsers(request),
                _ => null
            };
            if (handler == null)
            {
                return Fault(PanelServer.FaultUnknownRequest);
            }
            return user == null ? Fault(PanelServer.FaultAccessDenied) : handler();
        }

        private Func<IMessage> Select(string kind, IMessage request)
        {
            switch (kind)
            {
                case "User": return () => SelectUser(request);
                case "UserGroup": return () => SelectUserGroup(request);
                case "getPIN": return () => GetPin(request);
                case "SYS0": return () => { IMessage reply = Reply("return.SYS0"); reply.SetProperty("sysPinLen", Model.PinLength); return reply; };
                case "getLOG": return () => NextLog();
                case "DGP":
                case "RAS":
                case "Trigger":
                case "Output": return () => SelectObject(kind, request);
            }
            return Named(kind) != null ? () => Names(kind, request) : null;
        }

        #region Objects
        private List<PanelObject> Objects(string kind)
        {
            switch (kind)
            {
                case "Zones": case "ZoneNamesExt": case "ZONE": return Model.Zones;
                case "Areas": case "AreaNamesExt": case "AREA": return Model.Areas;
                case "Outputs": case "OutputNames": case "Output": case "OUT": return Model.Outputs;
                case "CSs": case "CSNames": case "CS": return Model.CentralStations;
                case "Dgps": case "DGPNames": case "DGP": return Model.Expanders;
                case "Rases": case "RASNames": case "RAS": return Model.Keypads;
                case "Triggers": case "TriggerNames": case "Trigger": case "TRIGG": return Model.Triggers;
            }
            return null;
        }

        /// <summary>
        /// The indexes and names of a kind, users and user groups included.
        /// </summary>
        private Dictionary<int, string> Named(string kind)
        {
            switch (kind)
            {
                case "Users": case "UserNames": return Model.Users.ToDictionary(u => u.Index, u => u.Name);
                case "UserGroups": case "UserGroupNames": return Model.UserGroups.ToDictionary(g => g.Index, g => g.Name);
            }
            return Objects(kind)?.ToDictionary(o => o.Index, o => o.Name);
        }

        /// <summary>
        /// Bit i - 1 stands for index i; the set is as many bytes as its highest index needs.
        /// </summary>
        private static byte[] Bitset(IEnumerable<int> indexes)
        {
            int[] list = indexes.ToArray();
            var bytes = new byte[Math.Max(1, (list.DefaultIfEmpty(0).Max() + 7) / 8)];
            foreach (int index in list)
            {
                bytes[(index - 1) / 8] |= (byte)(1 << ((index - 1) % 8));
            }
            return bytes;
        }

        private IMessage GetValid(string kind)
        {
            IMessage reply = Reply("return.valid" + kind);
            reply.SetProperty("bitset", Bitset(Named(kind).Keys));
            return reply;
        }

        /// <summary>
        /// Up to 16 names from the asked index on, as records 1 on, none past the valid set's end.
        /// </summary>
        private IMessage Names(string kind, IMessage request)
        {
            Dictionary<int, string> named = Named(kind);
            int start = (int)request.GetProperty("index", 0, typeof(int));
            int count = Math.Min(16, Bitset(named.Keys).Length * 8 - start + 1);
            IMessage reply = Reply("return." + kind);
            reply.SetProperty("index", 0, start);
            for (int record = 1; record <= count; record++)
            {
                reply.SetProperty("name", record, named.TryGetValue(start + record - 1, out string name) ? name : "");
            }
            return reply;
        }

        private PanelObject Find(List<PanelObject> objects, IMessage request, string property)
        {
            int index = (int)request.GetProperty(property, 0, typeof(int));
            return objects.FirstOrDefault(o => o.Index == index) ?? throw new ArgumentException($"No object {index}.");
        }

        private IMessage SelectObject(string kind, IMessage request)
        {
            PanelObject found = Find(Objects(kind), request, "index");
            IMessage reply = Reply("return." + kind);
            reply.SetProperty("index", found.Index);
            reply.SetProperty("name", found.Name);
            reply.SetProperty(kind == "DGP" ? "dgpTampArea" : "rasTampArea", found.Area);
            return reply;
        }

        private IMessage GetStat(string kind, IMessage request)
        {
            PanelObject found = Find(Objects(kind), request, "objectID");
            IMessage reply = Reply("returnSTAT." + kind);
            reply.SetProperty("objectID", found.Index);
            foreach (string state in found.States)
            {
                reply.SetProperty(state, true);
            }
            return reply;
        }

        private static bool Flag(IMessage request, string property)
        {
            return request.GetProperty(property, 0, typeof(bool)) is true;
        }

        private IMessage ZonesAssignedToArea(IMessage request)
        {
            PanelObject area = Model.Areas.First(a => Flag(request, "area." + a.Index));
            IMessage reply = Reply("return.ZonesAssignedToAreas");
            reply.SetProperty("bitset", Bitset(area.Zones));
            return reply;
        }

        /// <summary>
        /// Turns a state flag on or off; a real change is logged and pushed.
        /// </summary>
        private IMessage Switch(PanelObject changed, int source, string state, bool on)
        {
            if (on ? changed.States.Add(state) : changed.States.Remove(state))
            {
                server.Notify(ChangeEvent, source, changed.Index, source == SourceArea ? changed.Index : null, $"{changed.Name}: {state} {(on ? "on" : "off")}");
            }
            return Reply("return.void");
        }
        #endregion

        #region Control sessions
        /// <summary>
        /// A control session: its type (A_SET, ZONE, DEVICE ...) and the areas it was made for.
        /// </summary>
        private sealed class Session
        {
            internal string Type;
            internal List<PanelObject> Areas;
        }

        private IMessage CreateSession(string type, IMessage request)
        {
            sessions[++lastSession] = new Session { Type = type, Areas = Model.Areas.Where(a => Flag(request, "area." + a.Index)).ToList() };
            IMessage reply = Reply("return.short");
            reply.SetProperty("result", lastSession);
            return reply;
        }

        private Session FindSession(IMessage request)
        {
            return sessions[(int)request.GetProperty("sessionID", 0, typeof(int))];
        }

        private IMessage SessionStatus(IMessage request)
        {
            return Status(sessions.ContainsKey((int)request.GetProperty("sessionID", 0, typeof(int))) ? StateReady : StateDestroyed);
        }

        private IMessage DestroySession(IMessage request)
        {
            sessions.Remove((int)request.GetProperty("sessionID", 0, typeof(int)));
            return Reply("return.void");
        }

        private IMessage Status(short state)
        {
            IMessage reply = Reply("return.statusCC");
            reply.SetProperty("stateID", state);
            return reply;
        }

        /// <summary>
        /// An event of the session's areas to confirm: the newest log record's id.
        /// </summary>
        private IMessage SysEvent()
        {
            IMessage reply = Reply("return.sysevent");
            reply.SetProperty("eventUniqueID", (short)(Model.Log.LastOrDefault()?.UniqueId ?? 0));
            return reply;
        }

        /// <summary>
        /// Sets each of the session's areas to one of full set, part set, part set 2 and unset.
        /// </summary>
        private IMessage SetAreas(Session session, string state)
        {
            foreach (PanelObject area in session.Areas)
            {
                foreach (string other in new[] { "AREV_FULLSET", "AREV_PARTSET", "AREV_PARTSET2", "AREV_UNSET" }.Where(s => s != state))
                {
                    Switch(area, SourceArea, other, false);
                }
                Switch(area, SourceArea, state, true);
            }
            return Reply("return.void");
        }

        /// <summary>
        /// Turns a state on or off in each of the session's areas.
        /// </summary>
        private IMessage SwitchAreas(Session session, string state, bool on)
        {
            foreach (PanelObject area in session.Areas)
            {
                Switch(area, SourceArea, state, on);
            }
            return Reply("return.void");
        }

        private IMessage SessionFunction(string function, IMessage request)
        {
            Session session = FindSession(request);
            bool alarm = session.Areas.Any(a => a.States.Contains("AREV_ALARM"));
            switch (function)
            {
                case "A_SET_SETAREAS": return SetAreas(session, session.Type == "A_PARTSET" ? "AREV_PARTSET" : session.Type == "A_PARTSET2" ? "AREV_PARTSET2" : "AREV_FULLSET");
                case "A_SET_FORCEDSET": return SetAreas(session, "AREV_FULLSET");
                case "A_SET_GETFAULT": return Reply("return.void");
                case "A_UNSET_UNSETAREAS": return SetAreas(session, "AREV_UNSET");
                case "A_WALKTST_START":
                case "A_WALKTST_START_WITH_REP": return SwitchAreas(session, "AREV_WALK", true);
                case "A_WALKTST_ADD_ZONE": return Switch(Find(Model.Zones, request, "zone"), SourceZone, "ZNEV_INVWT", true);
                case "A_WALKTST_GETEV":
                case "A_WALKTST_GETRES": return Reply("return.void");
                case "A_CONFAL_START": return SysEvent();
                case "A_CONFAL_GETEVENT": return alarm ? SysEvent() : Status(StateConfirmed);
                case "A_CONFAL_CONFEVENT": SwitchAreas(session, "AREV_ALARM", false); return SwitchAreas(session, "AREV_ALARMACK", true);
                case "A_RESET_GETEVENT": return alarm || session.Areas.Any(a => a.States.Contains("AREV_ALARMACK")) ? SysEvent() : Status(StateReset);
                case "A_RESET_CONFEVENT": SwitchAreas(session, "AREV_ALARM", false); return SwitchAreas(session, "AREV_ALARMACK", false);
                case "ZONE_ISOLATE": return Switch(Find(Model.Zones, request, "objectID"), SourceZone, "ZNEV_ISOLATE", true);
                case "ZONE_UNISOLATE": return Switch(Find(Model.Zones, request, "objectID"), SourceZone, "ZNEV_ISOLATE", false);
                case "ZONE_INHIBIT": return Switch(Find(Model.Zones, request, "objectID"), SourceZone, "ZNEV_INHIBIT", true);
                case "ZONE_UNINHIBIT": return Switch(Find(Model.Zones, request, "objectID"), SourceZone, "ZNEV_INHIBIT", false);
                case "ZONE_SHUNT": return Switch(Find(Model.Zones, request, "objectID"), SourceZone, "ZNEV_SHUNT", true);
                case "ZONE_UNSHUNT": return Switch(Find(Model.Zones, request, "objectID"), SourceZone, "ZNEV_SHUNT", false);
                case "DEVICE_OUT_FORCED_ACTIVATE": return Output(request, true, true);
                case "DEVICE_OUT_FORCED_DEACTIVATE": return Output(request, true, false);
                case "DEVICE_OUT_NORMAL": return Output(request, false, false);
                case "DEVICE_ISOLATE": return Device(request, "ISOLATE", true);
                case "DEVICE_UNISOLATE": return Device(request, "ISOLATE", false);
                case "BATTERY_TEST_START": return Switch(Find(Model.Expanders, request, "deviceID"), SourceExpander, "DGPEV_BTESTACTV", true);
                case "BATTERY_TEST_CANCEL": return Switch(Find(Model.Expanders, request, "deviceID"), SourceExpander, "DGPEV_BTESTACTV", false);
                case "DEVICE_RESET_SC_KEY":
                    PanelObject expander = Find(Model.Expanders, request, "deviceID");
                    server.Notify(ChangeEvent, SourceExpander, expander.Index, null, expander.Name + ": secure channel key reset");
                    return Reply("return.void");
                case "TEST_CALL_START": return Switch(Find(Model.CentralStations, request, "objectID"), SourceCentralStation, "CSEV_BUSY", true);
                case "OUT_TRIG_ACTIVATE": return Switch(Find(Model.Triggers, request, "objectID"), SourceTrigger, "TRGEV_REMOTEOUT", true);
                case "OUT_TRIG_DEACTIVATE": return Switch(Find(Model.Triggers, request, "objectID"), SourceTrigger, "TRGEV_REMOTEOUT", false);
                case "OUT_SCHED_TRIG_ACTIVATE": return Switch(Find(Model.Triggers, request, "objectID"), SourceTrigger, "TRGEV_SCHEDULE", true);
                case "OUT_SCHED_TRIG_DEACTIVATE": return Switch(Find(Model.Triggers, request, "objectID"), SourceTrigger, "TRGEV_SCHEDULE", false);
                case "USER_SETPIN": return SetPin(request);
            }
            return Fault(PanelServer.FaultUnknownRequest);
        }

        /// <summary>
        /// Forced on, forced off, or back to normal (neither forced nor on).
        /// </summary>
        private IMessage Output(IMessage request, bool forced, bool on)
        {
            PanelObject output = Find(Model.Outputs, request, "deviceID");
            Switch(output, SourceOutput, "OUTEV_FORCED", forced);
            return Switch(output, SourceOutput, "OUTEV_ON", on);
        }

        /// <summary>
        /// classID picks the expander (DGP) or the keypad (RAS) by its event source number.
        /// </summary>
        private IMessage Device(IMessage request, string state, bool on)
        {
            int classId = (int)request.GetProperty("classID", 0, typeof(int));
            return classId == SourceKeypad
                ? Switch(Find(Model.Keypads, request, "deviceID"), SourceKeypad, "RASEV_" + state, on)
                : Switch(Find(Model.Expanders, request, "deviceID"), SourceExpander, "DGPEV_" + state, on);
        }
        #endregion

        #region Users and log
        private PanelUser FindUser(IMessage request)
        {
            int id = (int)request.GetProperty("userID", 0, typeof(int));
            return Model.Users.FirstOrDefault(u => u.UserID == id) ?? throw new ArgumentException($"No user {id}.");
        }

        private IMessage SelectUser(IMessage request)
        {
            PanelUser found = FindUser(request);
            IMessage reply = Reply("return.User");
            reply.SetProperty("index", found.Index);
            reply.SetProperty("userID", found.UserID);
            reply.SetProperty("userLanguage", found.Language);
            for (int i = 0; i < found.Groups.Count; i++)
            {
                reply.SetProperty("userGroup" + (i + 1), found.Groups[i]);
            }
            foreach (var option in found.Options)
            {
                reply.SetProperty(option.Key, option.Value);
            }
            reply.SetProperty("name", found.Name);
            return reply;
        }

        private IMessage GetPin(IMessage request)
        {
            PanelUser found = FindUser(request);
            IMessage reply = Reply("return.getPIN");
            reply.SetProperty("index", found.Index);
            reply.SetProperty("userID", found.UserID);
            reply.SetProperty("userPIN", found.Pin ?? "");
            return reply;
        }

        private IMessage SelectUserGroup(IMessage request)
        {
            int index = (int)request.GetProperty("index", 0, typeof(int));
            PanelUserGroup group = Model.UserGroups.First(g => g.Index == index);
            IMessage reply = Reply("return.UserGroup");
            reply.SetProperty("index", group.Index);
            reply.SetProperty("name", group.Name);
            foreach (int area in group.Areas)
            {
                reply.SetProperty("UserGroupArea" + area, true);
            }
            return reply;
        }

        /// <summary>
        /// Adds the user at its index, or rewrites the one there, keeping its PIN; userID follows
        /// the index.
        /// </summary>
        private IMessage InsertUser(IMessage request)
        {
            int index = (int)request.GetProperty("index", 0, typeof(int));
            PanelUser inserted = Model.Users.FirstOrDefault(u => u.Index == index);
            if (inserted == null)
            {
                inserted = new PanelUser { Index = index, UserID = index };
                Model.Users.Add(inserted);
            }
            inserted.Name = (string)request.GetProperty("name", 0, typeof(string));
            inserted.Language = (int?)request.GetProperty("userLanguage", 0, typeof(int)) ?? 0;
            inserted.Groups = Enumerable.Range(1, 8).Select(i => (int?)request.GetProperty("userGroup" + i, 0, typeof(int))).OfType<int>().ToList();
            inserted.Options = UserOptions.Where(o => request.GetProperty(o, 0, typeof(int)) != null).ToDictionary(o => o, o => (int)request.GetProperty(o, 0, typeof(int)));
            server.Notify(ChangeEvent, SourceUser, index, null, inserted.Name + ": user written");
            return Reply("return.void");
        }

        /// <summary>
        /// Deletes, of the users from index "block" on, each one whose objectBitmask.N (N from 1)
        /// is set.
        /// </summary>
        private IMessage DeleteUsers(IMessage request)
        {
            int block = (int)request.GetProperty("block", 0, typeof(int));
            for (int n = 1; n <= 16; n++)
            {
                PanelUser deleted = Model.Users.FirstOrDefault(u => u.Index == block + n - 1);
                if (deleted != null && Flag(request, "objectBitmask." + n))
                {
                    Model.Users.Remove(deleted);
                    server.Notify(ChangeEvent, SourceUser, deleted.Index, null, deleted.Name + ": user deleted");
                }
            }
            return Reply("return.void");
        }

        private IMessage SetPin(IMessage request)
        {
            PanelUser changed = FindUser(request);
            changed.Pin = (string)request.GetProperty("userPIN", 0, typeof(string));
            server.Notify(ChangeEvent, SourceUser, changed.Index, null, changed.Name + ": PIN set");
            return Reply("return.void");
        }

        /// <summary>
        /// The log is read as a ring from its oldest record, which open.LOG goes back to.
        /// </summary>
        private IMessage NextLog()
        {
            if (Model.Log.Count == 0)
            {
                return Fault(PanelServer.FaultBadRequest);
            }
            IMessage reply = Reply("return.getLOG");
            Model.Log[logCursor++ % Model.Log.Count].Write(reply);
            return reply;
        }
        #endregion
    }
}
