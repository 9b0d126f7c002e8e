/*
 * Declares the abstract alarm-center contract, keyed by an id, that panel implementations fill in,
 * and a JSON base class for the data types returned to callers. Each operation returns an
 * AtsResult and delivers its data through out parameters. Events and connection changes come back
 * through the delegates passed to CreateConnection.
 */
using LANBENEX.Managed.Common.Ats;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LANBENEX.Managed.Common {
  #region Interfaces

  /// <summary>
  /// Alarm Center base
  /// </summary>
  internal abstract class AlarmCenter {

    #region Fields

    /// <summary>
    /// Assigned by the constructor, read through AlarmCenterId, and reset to -1 by
    /// DestroyAlarmCenter.
    /// </summary>
    private int alarmCenterId;
    
    #endregion 
    

    #region Constructor

    internal AlarmCenter(int alarmCenterId) {
      this.alarmCenterId = alarmCenterId;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Create a connection to the Alarm Center
    /// </summary>
    internal abstract AtsConnection CreateConnection( ConnectionType connectionType, string userPin, LANBENEX.Managed.Ats.Server.OnConnectionStateChanged onConnectionStateChanged, LANBENEX.Managed.Ats.Server.OnEventReceived onEventReceived);

    internal abstract void Start();
    internal abstract void Stop();

    internal abstract AtsResult GetConfiguration(out DeviceConfiguration deviceConfiguration);
    internal abstract AtsResult GetStates(out DeviceState deviceState);
    internal abstract AtsResult ExecuteCommand(int userId, ExternalAlarmObjectType externalAlarmObjectType,  ExternalAlarmCommand command, int objectId);
    internal abstract AtsResult DownloadLog(string destinationFilenameString);

    internal abstract AtsResult AddUser(string userDataAsJson, out int userId);
    internal abstract AtsResult ModifyUser(int userId, string userDataAsJson);
    internal abstract AtsResult DeleteUser(int userId);
    internal abstract AtsResult GetUsers(out UserList users);
    internal abstract AtsResult GetUserGroups(out UserGroupList userGroups);
    internal abstract AtsResult GetUser(int userId, out AtsUser atsUser);

    #endregion

    #region Internal Methods

    internal int AlarmCenterId {
      get {
        return alarmCenterId;
      }
    }

    /// <summary>
    /// Destroy an Alarm Center
    /// </summary>
    internal virtual void DestroyAlarmCenter() {
      // The base implementation only resets the id to -1; an override that does not call the base
      // leaves the id unchanged.
      alarmCenterId = -1;
    }

    #endregion

  }

#endregion

  #region CommonBase

  /// <summary>
  /// Common base of the devicelarm 
  /// </summary>
  public class CommonBase {

    #region Public Methods

    /// <summary>
    /// Serializes the runtime type of the object, so derived-class members are included, and writes
    /// enums as their names rather than as numbers.
    /// </summary>
    public string ToJsonString() {
      JsonConverter converter = new StringEnumConverter();
      return JsonConvert.SerializeObject(this, converter);
    }

    /// <summary>
    /// Uses default settings; Json.NET still accepts enum names when reading, so output from
    /// ToJsonString can be read back.
    /// </summary>
    public static T FromJsonString<T>(string json) {
      return JsonConvert.DeserializeObject<T>(json);
    }

    #endregion
  }


  #endregion
}
