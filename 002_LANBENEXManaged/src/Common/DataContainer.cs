/*
 * Defines the AtsResult value returned by panel operations, with 0 for success and negative codes
 * for failures. It also provides helpers that list which ExternalAlarmCommand values apply to each
 * kind of alarm object.
 */
using LANBENEX.Managed.Common.Ats;
using System.Collections.Generic;

namespace LANBENEX.Managed.Common {
  /// <summary>
  /// A struct to collect device configuration results.
  /// </summary>
  public struct AtsResult {
    public const int NoError = 0;
    public const int CommandFailed = -1;
    public const int AlarmCenterNotFound = -2;
    public const int UnsupportedType = -3;
    public const int CommandNotFound = -4;
    public const int ObjectNotFound = -5;
    public const int Exception = -6;
    public const int CannotCreateConnection = -7;
    public const int CannotConnectToConnection = -8;
    public const int CannotGetConfiguration = -9;
    public const int CannotGetStates = -10;
    public const int CannotStartMonitoring = -11;
    public const int PanelIsNotConnected = -12;
    public const int NoPinSpecifiedForNewUser = -13;

    /// <summary>
    /// Holds one of the constants above. A default AtsResult, which skips the constructor, also has
    /// 0 here and therefore also reads as NoError.
    /// </summary>
    public int resultCode;
    public string errorMessage;

     public AtsResult() {
      resultCode = NoError;
      errorMessage = null;
    }
  }

  /// <summary>
  /// Each method builds a new list on every call, so callers may change the result without
  /// affecting other callers; each list's initial capacity equals its number of entries.
  /// </summary>
  internal static class DeviceCommandExtension {

    /// <summary>
    /// WalkTest and WalkTestWithReporting appear in both the zone and the area lists, so one
    /// command can belong to more than one object type.
    /// </summary>
    internal static List<ExternalAlarmCommand> GetZoneCommands() {
      return new List<ExternalAlarmCommand>(8) { ExternalAlarmCommand.Isolate , ExternalAlarmCommand.Unisolate , ExternalAlarmCommand.Inhibit , ExternalAlarmCommand.Uninhibit,
      ExternalAlarmCommand.WalkTest , ExternalAlarmCommand.WalkTestWithReporting  , ExternalAlarmCommand.Shunt , ExternalAlarmCommand.Unshunt};
    }

    internal static List<ExternalAlarmCommand> GetAreaCommands() {
      return new List<ExternalAlarmCommand>(10) { ExternalAlarmCommand.Set, ExternalAlarmCommand.ForcedSet, ExternalAlarmCommand.PartSet1,ExternalAlarmCommand.PartSet2 ,
      ExternalAlarmCommand.Unset, ExternalAlarmCommand.WalkTest , ExternalAlarmCommand.ConfirmEvents, ExternalAlarmCommand.WalkTestWithReporting,
      ExternalAlarmCommand.SetAreasWithZones,  ExternalAlarmCommand.Reset };
    }

    /// <summary>
    /// Output commands either force a state or cancel the forced state.
    /// </summary>
    internal static List<ExternalAlarmCommand> GetOutputCommands() {
      return new List<ExternalAlarmCommand>(3) { ExternalAlarmCommand.ForciblyActivate , ExternalAlarmCommand.ForciblyInactivate , ExternalAlarmCommand.CancelForcedState };
    }

    internal static List<ExternalAlarmCommand> GetCentralStationCommands() {
      return new List<ExternalAlarmCommand>(1) { ExternalAlarmCommand.TestCall };
    }

    internal static List<ExternalAlarmCommand> GetExpanderCommands() {
      return new List<ExternalAlarmCommand>(5) { ExternalAlarmCommand.DeviceIsolate, ExternalAlarmCommand.DeviceUnisolate, ExternalAlarmCommand.StartBatteryTest,
        ExternalAlarmCommand.CancelBatteryTest,   ExternalAlarmCommand.ResetSecureChannelKey  };
    }

    internal static List<ExternalAlarmCommand> GetKeypadCommands() {
      return new List<ExternalAlarmCommand>(2) { ExternalAlarmCommand.KeypadIsolate , ExternalAlarmCommand.KeypadUnisolate };
    }

    internal static List<ExternalAlarmCommand> GetTriggerCommands() {
      return new List<ExternalAlarmCommand>(4) { ExternalAlarmCommand.ActivateRemoteOutput , ExternalAlarmCommand.DeactivateRemoteOutput,
        ExternalAlarmCommand.ActivateSchedule, ExternalAlarmCommand.DeactivateSchedule };
    }

  }
}
