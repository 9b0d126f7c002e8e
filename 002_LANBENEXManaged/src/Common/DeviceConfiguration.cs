using LANBENEX.Managed.Ats.Response;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LANBENEX.Managed.Common
{
    /// <summary>
    /// Serializable description of one panel: identity, objects by type and ID, supported commands
    /// by type, and zone lists by area ID.
    /// </summary>
    [Serializable]
    public class DeviceConfiguration : CommonBase
    {
        /// <summary>
        /// Jméno centrály.
        /// </summary>
        [JsonProperty]
        public string AlarmCenterName;

        /// <summary>
        /// Označení systému/produktu (Název).
        /// </summary>
        [JsonProperty]
        public string ProductName;

        /// <summary>
        /// Označení verze firmware.
        /// </summary>
        [JsonProperty]
        public string FirmwareVersion;

        /// <summary>
        /// Sériové číslo. Pokud se z řídící ústředny nezískává, je nastaven na prázdný řetězec.
        /// </summary>
        [JsonProperty]
        public string SerialNumber;

        /// <summary>
        /// MAC adresa alarmového systému. Pokud není k dispozici, je nastavena na nulovou hodnotu.
        /// </summary>
        [JsonProperty]
        public string MAC;

        /// <summary>
        /// Délka PIN kódu.
        /// </summary>
        [JsonProperty]
        public int PinLength;

        /// <summary>
        /// Alarmové objekty.
        /// 
        /// External alarm object type /* dictionary
        ///     External alarm object ID, 
        ///     Configuration
        /// */
        /// </summary>
        [JsonProperty]
        public Dictionary<ExternalAlarmObjectType, Dictionary<string, ObjectConfiguration>> Objects = new Dictionary<ExternalAlarmObjectType, Dictionary<string, ObjectConfiguration>>();

        /// <summary>
        /// Supported commands per object type. AddSupportedCommand keeps each list free of
        /// duplicates.
        /// </summary>
        [JsonProperty]
        public Dictionary<ExternalAlarmObjectType, List<ExternalAlarmCommand>> SupportedCommands = new Dictionary<ExternalAlarmObjectType, List<ExternalAlarmCommand>>();

        /// <summary>
        /// Obsahuje seznamy zón podle areaId.
        /// </summary>
        [JsonProperty]
        public Dictionary<string, List<string>> ZonesAssignedToAreas = new Dictionary<string, List<string>>();

        public DeviceConfiguration()
        {
        }

        /// <summary>
        /// Adds one object under its type and creates the inner dictionary on first use. A repeated
        /// ID for the same type throws, because Dictionary.Add rejects duplicate keys.
        /// </summary>
        internal void AddObject(ExternalAlarmObjectType externalAlarmObjectType, string externalAlarmObjectID, ObjectConfiguration objectConfiguration)
        {
            Dictionary<string, ObjectConfiguration> objectTypeDictionary;

            if (!Objects.TryGetValue(externalAlarmObjectType, out objectTypeDictionary))
            {
                objectTypeDictionary = new Dictionary<string, ObjectConfiguration>();
                Objects.Add(externalAlarmObjectType, objectTypeDictionary);
            }


            objectTypeDictionary.Add(externalAlarmObjectID, objectConfiguration);
        }

        internal void AddSupportedCommand(ExternalAlarmObjectType externalAlarmObjectType, ExternalAlarmCommand externalAlarmCommand)
        {
            List<ExternalAlarmCommand> supportedCommands;

            if (!SupportedCommands.TryGetValue(externalAlarmObjectType, out supportedCommands))
            {
                supportedCommands = new List<ExternalAlarmCommand>();
                SupportedCommands.Add(externalAlarmObjectType, supportedCommands);
            }

            // A linear Contains check keeps commands unique without needing a set.
            if (!supportedCommands.Contains(externalAlarmCommand))
            {
                supportedCommands.Add(externalAlarmCommand);
            }
        }

        /// <summary>
        /// Přiřazuje zóny partitionům při getConfig..., zóny získané z bitové mapy.
        /// </summary>
        /// <param name="areaId"></param>
        /// <param name="zoneId"></param>
        private void AddZoneAssignedToArea(string areaId, string zoneId)
        {
            if (!ZonesAssignedToAreas.ContainsKey(areaId))
            {
                ZonesAssignedToAreas.Add(areaId, new List<string>());
            }

            // Unlike commands, zone IDs are not checked here, so assigning the same zone to an
            // area twice lists it twice.
            ZonesAssignedToAreas[areaId].Add(zoneId);
        }

        /// <summary>
        /// Přiřazuje zóny partitionům při eventech...
        /// </summary>
        /// <param name="areaId"></param>
        /// <param name="assignedZones"></param>
        internal void ProcessZonesAssignedToArea(string areaId, BitArray assignedZones)
        {
            // Bit i stands for zone i+1, so zone IDs are one-based decimal strings. Example: bits
            // 0 and 3 set add zones "1" and "4". An area whose bits are all clear gets no entry.
            for (int i = 0; i < assignedZones.Length; i++)
            {
                if (assignedZones[i])
                {
                    this.AddZoneAssignedToArea(areaId, (i + 1).ToString());
                }
            }
        }
    }
}
