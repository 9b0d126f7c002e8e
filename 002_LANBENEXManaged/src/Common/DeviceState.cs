/*
 * Collects the states of alarm objects as text, grouped first by object type and then by object
 * ID. AddState and AddEmptyState both go through GetOrAddStateList, which creates missing levels
 * on demand. An object can therefore appear with an empty list before any state is added.
 */
using LANBENEX.Managed.Ats.Response;
using System;
using System.Collections.Generic;

namespace LANBENEX.Managed.Common
{
    [Serializable]
    public class DeviceState : CommonBase
    {
        public Dictionary<ExternalAlarmObjectType, Dictionary<string, List<string>>> States;

        public DeviceState()
        {
            States = new Dictionary<ExternalAlarmObjectType, Dictionary<string, List<string>>>();
        }

        /// <summary>
        /// Returns the existing list or creates whichever levels are missing. For example, the
        /// first call for a new type with ID "5" creates both the inner dictionary and the list.
        /// </summary>
        private List<string> GetOrAddStateList(ExternalAlarmObjectType externalAlarmObjectType, string externalAlarmObjectID)
        {
            Dictionary<string, List<string>> dictionaryStateType;
            List<string> stateList;

            if (!States.TryGetValue(externalAlarmObjectType, out dictionaryStateType))
            {
                dictionaryStateType = new Dictionary<string, List<string>>();
                States.Add(externalAlarmObjectType, dictionaryStateType);

                stateList = new List<string>();
                dictionaryStateType.Add(externalAlarmObjectID, stateList);
            }
            else if (!dictionaryStateType.TryGetValue(externalAlarmObjectID, out stateList))
            {
                stateList = new List<string>();
                dictionaryStateType.Add(externalAlarmObjectID, stateList);
            }

            return stateList;
        }

        public void AddState(ExternalAlarmObjectType externalAlarmObjectType, string externalAlarmObjectID, ExternalAlarmState externalAlarmState)
        {
            List<string> stateList = GetOrAddStateList(externalAlarmObjectType, externalAlarmObjectID);

            // The state is stored as its ToString text rather than as the value itself.
            var state = externalAlarmState.ToString();
            // Duplicates are not checked, so adding the same state twice gives two entries.
            stateList.Add(state);
        }

        public void AddEmptyState(ExternalAlarmObjectType externalAlarmObjectType, string externalAlarmObjectID)
        {
            // Only the creation side effect is wanted here, which leaves the object listed with no
            // states.
            _ = GetOrAddStateList(externalAlarmObjectType, externalAlarmObjectID);
        }
    }
}
