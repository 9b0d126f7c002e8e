using LANBENEX.Managed.Common.Ats;
using System.Collections.Generic;

namespace LANBENEX.Managed.Common {
  /// <summary>
  /// This class manages a collection of Ats User Groups.
  /// </summary>
  public class UserGroupList : CommonBase {
    
    /// <summary>
    /// Every Ats User Group in the deviceconfiguration.
    /// </summary>
    public readonly Dictionary<string, AtsUserGroup> UserGroups = new Dictionary<string, AtsUserGroup>();

    /// <summary>
    /// Gives null for an unknown id instead of throwing.
    /// </summary>
    public AtsUserGroup this[string objectId] {
      get {
        return UserGroups.ContainsKey(objectId) ? UserGroups[objectId] : null;
      }
    }

    public Dictionary<string, AtsUserGroup>.KeyCollection GetKeys() {
      return UserGroups.Keys;
    }

    internal int Count {
      get {
        return UserGroups.Count;
      }
    } 

    /// <summary>
    /// Throws if the id is already in the list.
    /// </summary>
    internal void AddUserGroup(string externalAlarmObjectID, AtsUserGroup atsUserGroup) {
      UserGroups.Add(externalAlarmObjectID, atsUserGroup);
    }

    internal bool TryGetValue(string objectId, out AtsUserGroup atsUserGroup) {
      return UserGroups.TryGetValue(objectId, out atsUserGroup);
    }

  }
}
