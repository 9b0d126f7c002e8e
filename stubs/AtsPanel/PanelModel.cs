// Stands in for the ATS alarm panel (a device): the in-memory panel that the stand-in serves,
// seeded from a settings file (panel.json beside the program).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Ace;
using Ace.Ats;

namespace Stubs.AtsPanel
{
    /// <summary>
    /// The panel's identity, encryption, objects with their states, users, user groups and log.
    /// Handlers change it under a lock on it.
    /// </summary>
    public class PanelModel
    {
        private const int PasswordPieceLength = 12;

        public string DeviceName { get; set; }
        public string ProductName { get; set; }
        public string FirmwareVersion { get; set; }
        public string SerialNumber { get; set; }
        public string Mac { get; set; }
        /// <summary>
        /// 0 plain; 1, 2, 3 encrypted with a key of 16, 32, 48 bytes.
        /// </summary>
        public int EncMode { get; set; }
        public string Password { get; set; }
        public List<PanelUser> Users { get; set; } = new List<PanelUser>();
        public int PinLength { get; set; }
        public List<PanelObject> Zones { get; set; } = new List<PanelObject>();
        public List<PanelObject> Areas { get; set; } = new List<PanelObject>();
        public List<PanelObject> Outputs { get; set; } = new List<PanelObject>();
        public List<PanelObject> CentralStations { get; set; } = new List<PanelObject>();
        public List<PanelObject> Expanders { get; set; } = new List<PanelObject>();
        public List<PanelObject> Keypads { get; set; } = new List<PanelObject>();
        public List<PanelObject> Triggers { get; set; } = new List<PanelObject>();
        public List<PanelUserGroup> UserGroups { get; set; } = new List<PanelUserGroup>();
        public List<PanelLogRecord> Log { get; set; } = new List<PanelLogRecord>();

        /// <summary>
        /// The log records get their unique ids, 1 on, in the file's order.
        /// </summary>
        public static PanelModel Load(string path)
        {
            var model = JsonSerializer.Deserialize<PanelModel>(File.ReadAllText(path));
            for (int i = 0; i < model.Log.Count; i++)
            {
                model.Log[i].UniqueId = i + 1;
            }
            return model;
        }

        /// <summary>
        /// Appends a record stamped now, with the next unique id.
        /// </summary>
        internal PanelLogRecord AddLog(int eventId, int eventSource, int sourceId, int? area, string text)
        {
            var record = new PanelLogRecord
            {
                UniqueId = Log.Count == 0 ? 1 : Log[Log.Count - 1].UniqueId + 1,
                TimeStamp = DateTime.Now,
                EventId = eventId,
                EventSource = eventSource,
                SourceId = sourceId,
                Area = area,
                Text = text
            };
            Log.Add(record);
            return record;
        }

        /// <summary>
        /// The key the client derives from the same password: the password cut into 12-character
        /// pieces, two for mode 1, three for mode 2, four for mode 3.
        /// </summary>
        internal byte[] MasterKey()
        {
            var pieces = new string[EncMode + 1];
            for (int i = 0; i < pieces.Length; i++)
            {
                int start = i * PasswordPieceLength;
                pieces[i] = start >= Password.Length ? string.Empty : Password.Substring(start, System.Math.Min(PasswordPieceLength, Password.Length - start));
            }
            return AdvancedControlPanel.MakeEncryptionKey(pieces);
        }
    }

    /// <summary>
    /// A panel user; Index and UserID are kept equal, as the client's lookups assume.
    /// </summary>
    public class PanelUser
    {
        public int Index { get; set; }
        public int UserID { get; set; }
        public string Name { get; set; }
        public string Pin { get; set; }
        public int Language { get; set; }
        public List<int> Groups { get; set; } = new List<int>();
        /// <summary>
        /// The USERM_* options as the last insert.User gave them.
        /// </summary>
        public Dictionary<string, int> Options { get; set; } = new Dictionary<string, int>();
    }

    /// <summary>
    /// A zone, area, output, central station, expander, keypad or trigger: its name, the area its
    /// tamper reports to (expanders and keypads), its zones (areas) and the status flags now on,
    /// by the names the returnSTAT replies give them.
    /// </summary>
    public class PanelObject
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public int Area { get; set; }
        public List<int> Zones { get; set; } = new List<int>();
        public HashSet<string> States { get; set; } = new HashSet<string>();
    }

    /// <summary>
    /// A user group and the areas its users reach.
    /// </summary>
    public class PanelUserGroup
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public List<int> Areas { get; set; } = new List<int>();
    }

    /// <summary>
    /// One event: kept in the log and pushed as msg.MONITOR.
    /// </summary>
    public class PanelLogRecord
    {
        public int UniqueId { get; set; }
        public DateTime TimeStamp { get; set; }
        public int EventId { get; set; }
        public int EventSource { get; set; }
        public int SourceId { get; set; }
        public int? Area { get; set; }
        public string Text { get; set; }

        /// <summary>
        /// Sets the record's fields on a msg.MONITOR or return.getLOG message.
        /// </summary>
        internal void Write(IMessage message)
        {
            message.SetProperty("timeStamp", TimeStamp);
            message.SetProperty("unique_id", UniqueId);
            message.SetProperty("logType", 0);
            message.SetProperty("event_ID", EventId);
            message.SetProperty("event_source", EventSource);
            message.SetProperty("source_ID", SourceId);
            if (Area != null)
            {
                message.SetProperty("Area", Area.Value);
            }
            message.SetProperty("event_text", Text ?? "");
        }
    }
}
