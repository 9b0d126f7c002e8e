using LANBENEX.Managed.Common.Ats;
using System.Collections.Generic;

namespace LANBENEX.Managed.Common {
  /// <summary>
  /// This class manages a collection of Ats Users.
  /// key is the index from the panel.
  /// </summary>
  public class UserList : CommonBase {
    
    /// <summary>
    /// Every Ats User in the device configuration. Key is index from the panel.
    /// </summary>
    public readonly Dictionary<int, AtsUser> Users = new Dictionary<int, AtsUser>();

    /// <summary>
    /// Gives null for an unknown index instead of throwing.
    /// </summary>
    public AtsUser this[int userId] {
      get {
        return Users.ContainsKey(userId) ? Users[userId] : null;
      }
    }

    public Dictionary<int, AtsUser>.KeyCollection GetKeys() {
      return Users.Keys;
    }

    internal Dictionary<int, AtsUser>.ValueCollection GetValues() {
      return Users.Values;
    }

    /// <summary>
    /// Throws if the index is already in the list.
    /// </summary>
    internal void AddUser(int userId, AtsUser atsUser) {
      Users.Add(userId, atsUser);
    }

    internal bool TryGetValue(int userId, out AtsUser atsUser) {
      return Users.TryGetValue(userId, out atsUser);
    }

    /// <summary>
    /// Looks up by the dictionary key, exactly like TryGetValue.
    /// </summary>
    internal bool TryGetItemByIndex(int userId, out AtsUser atsUser) {
      return Users.TryGetValue(userId, out atsUser);
    }

  }
}
