/*
 * Provides static helpers: a key-size lookup, a buffer fill from one shared random number
 * generator, and two lookups over a map from area ID to its zone IDs.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace LANBENEX.Managed.Common
{
    public static class Utils
    {
        private static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

        /// <summary>
        /// Modes 1, 2 and 3 give 16, 32 and 48 (for example, 2 × 16 = 32). Any other mode returns
        /// -1.
        /// </summary>
        public static int GetEncryptionKeySize(int encryptionMode)
        {
            switch (encryptionMode)
            {
                case 1:
                case 2:
                case 3:
                    return 16 * encryptionMode;
            }

            return -1;
        }

        public static void FillRandomBytes(byte[] data)
        {
            // The whole array is filled, so its length decides how many bytes are produced.
            random.GetBytes(data);
        }

        /// <summary>
        /// Vrátí seznam zón přiřazených konkrétnímu oddílu v konfiguraci.
        /// </summary>
        /// <param name="zonesAssignedToAreas"></param>
        /// <param name="areaId"></param>
        /// <returns></returns>
        public static List<string> GetZonesAssignedToArea(Dictionary<string, List<string>> zonesAssignedToAreas, string areaId)
        {
            // A null map or an unknown area gives null. Otherwise the stored list itself is
            // returned, so changing it changes the map.
            if (zonesAssignedToAreas?.ContainsKey(areaId) == true)
            {
                return zonesAssignedToAreas[areaId];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Vrátí seznam oblastí, jejichž členem je zadaná zóna
        /// </summary>
        /// <param name="zonesAssignedToAreas"></param>
        /// <param name="zoneId"></param>
        /// <returns></returns>
        public static List<string> GetAreasAssignedToZone(Dictionary<string, List<string>> zonesAssignedToAreas, string zoneId)
        {
            // This reverse lookup scans every area. It returns an empty list, not null, when the
            // map is null or the zone is in no area.
            List<string> areasAssignedToZone = new List<string>();
            if (zonesAssignedToAreas != null)
            {
                foreach (var areaIdZonesId in zonesAssignedToAreas)
                {
                    if (areaIdZonesId.Value.Contains(zoneId))
                    {
                        string areaId = areaIdZonesId.Key;
                        areasAssignedToZone.Add(areaId);
                    }
                }
            }
            return areasAssignedToZone;
        }
    }
}
