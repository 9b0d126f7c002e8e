// Stands in for the ATS alarm panel (a device): the in-memory panel that the stand-in serves,
// seeded from a settings file (panel.json beside the program).
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Ace.Ats;

namespace Stubs.AtsPanel
{
    /// <summary>
    /// The panel's identity, encryption and users. Handlers change it under a lock on it.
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

        public static PanelModel Load(string path)
        {
            return JsonSerializer.Deserialize<PanelModel>(File.ReadAllText(path));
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
    }
}
