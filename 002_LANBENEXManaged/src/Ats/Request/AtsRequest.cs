/*
 * Wraps each panel command as a request object that builds an Ace message, sends it through the
 * shared AtsPanel and reports an AtsResult. AtsRequest.Execute checks the panel, then calls
 * DoCreateRequest and DoExecute while holding a lock on the panel. Subclasses override these two
 * hooks to add message properties or to change how the message is sent. Simple commands only pass
 * their command name to the base, and parameterised ones add one property. The name-list requests
 * send one or more paged messages and collect the replies in their Names dictionary instead of
 * returning a response. The connect and description requests change panel timeout and retry
 * settings when constructed, and start.MONITOR sends asynchronously and reports its outcome
 * through a callback.
 */
using LANBENEX.Managed.Common;
using LANBENEX.Managed.Common.Ats.AlarmCenter.Command;
using LANBENEX.Managed.Ats.Panels;
using System;
using System.Collections;
using System.Collections.Generic;

namespace LANBENEX.Managed.Ats.Request {
   
  /// <summary>
  /// Template for one panel command: each subclass gives the base constructor its command text and
  /// may override the two hooks, while Execute stays the same for all of them.
  /// </summary>
  internal abstract class AtsRequest {

    /// <summary>
    /// Builds and sends every message and also serves as the lock object, so requests that share a
    /// panel run their create-and-send steps one at a time.
    /// </summary>
    protected readonly AtsPanel atsPanel;
    /// <summary>
    /// Command name given to CreateMessage; it is fixed by each subclass constructor.
    /// </summary>
    protected readonly string command;

    internal AtsRequest(AtsPanel atsPanel, string command) {
      this.atsPanel = atsPanel;
      this.command = command;
    }

    /// <summary>
    /// Default request is a message carrying only the command name; subclasses override this to set
    /// properties on it.
    /// </summary>
    protected virtual Ace.IMessage DoCreateRequest() {
      return atsPanel.CreateMessage(command);
    }

    /// <summary>
    /// Default send is one synchronous round trip whose reply becomes Execute's response; the
    /// name-list and monitor requests override it and return null instead.
    /// </summary>
    protected virtual Ace.IMessage DoExecute(Ace.IMessage request) {
      return atsPanel.Send( request);
    }

    /// <summary>
    /// Returns NoError with the panel's reply in response, or PanelIsNotConnected with a null
    /// response when the panel is null. Any exception thrown while building or sending is passed to
    /// AtsAlarmCenterCommand.HandleException and its result is returned; response then stays null
    /// because the assignment never completes.
    /// </summary>
    internal AtsResult Execute(out Ace.IMessage response) {
      var result = new AtsResult();
      response = null;

      if ( atsPanel == null) {
        result.resultCode = AtsResult.PanelIsNotConnected;
        return result;
      }

      try {
        // Holding the lock across both hooks keeps another request on the same panel from sending
        // between this one's create and send steps; the paged name requests keep it for all of
        // their round trips.
        lock ( atsPanel) {
          var request = DoCreateRequest();
          response = DoExecute(request);
          return result;
        }
      }
      catch (Exception exception) {
        return AtsAlarmCenterCommand.HandleException(this, "Execute", exception);
      }
    }
  }

  internal class Ats_device_disconnect : AtsRequest {
    public Ats_device_disconnect(AtsPanel atsPanel) : base(atsPanel, "device.disconnect") { }
  }

  /// <summary>
  /// Login request: stores the options and access rights and applies the timeout, retry and
  /// heartbeat settings to the panel immediately.
  /// </summary>
  internal class Ats_device_getConnect : AtsRequest {

    private readonly AtsLoginOptions           atsLoginOptions;
    private readonly AtsAccessLevel            atsAccessLevel;
    private readonly AtsApplicationType  atsApplicationType;

    internal Ats_device_getConnect(AtsPanel atsPanel, AtsLoginOptions atsLoginOptions, AtsAccessLevel atsAccessLevel, AtsApplicationType atsApplicationType) : base(atsPanel, "device.getConnect") {
      
      this.atsLoginOptions = atsLoginOptions;
      this.atsAccessLevel = atsAccessLevel;
      this.atsApplicationType = atsApplicationType;

      // These settings are written to the shared panel when the object is constructed, before
      // Execute runs.
      atsPanel.Timeout = this.atsLoginOptions.Timeout;
      atsPanel.Retries = this.atsLoginOptions.Retries;

      // A HeartBeat of -1 leaves the ping settings untouched; any other value, including 0, is
      // passed on together with the same timeout and retries.
      if (atsLoginOptions.HeartBeat != -1) {
        atsPanel.EnablePingSettings(atsLoginOptions.HeartBeat, atsLoginOptions.Timeout, atsLoginOptions.Retries);
      }
    }

    protected override Ace.IMessage DoCreateRequest() {
      return CreateLoginRequest(atsLoginOptions.Pin, ()=>atsApplicationType);
    }

    /// <summary>
    /// Sets the PIN and one boolean per access right, each at property index 0, then lets the panel
    /// adjust the message for the application type before it is returned for sending.
    /// </summary>
    private Ace.IMessage CreateLoginRequest(string pin, Func<AtsApplicationType> atsApplicationTypeFunc) {
      var request = atsPanel.CreateMessage(command);
      request.SetProperty("userPIN", 0, pin);
      request.SetProperty("userAction_UPLOAD", 0, atsAccessLevel.UPLOAD);
      request.SetProperty("userAction_DOWNLOAD", 0, atsAccessLevel.DOWNLOAD);
      request.SetProperty("userAction_CTRL", 0, atsAccessLevel.CTRL);
      request.SetProperty("userAction_MONITOR", 0, atsAccessLevel.MONITOR);
      request.SetProperty("userAction_DIAG", 0, atsAccessLevel.DIAG);
      request.SetProperty("userAction_LOGREAD", 0, atsAccessLevel.LOGREAD);
      atsPanel.AdjustLoginMessage(request, atsApplicationTypeFunc);
      return request;
    }
  }

  internal class Ats_device_getDescription : AtsRequest {
      
    /// <summary>
    /// Like the login request, this writes timeout and retries to the shared panel at construction
    /// time, but it has no heartbeat setting.
    /// </summary>
    internal Ats_device_getDescription(AtsPanel atsPanel, int timeout, int retries) : base(atsPanel, "device.getDescription") {
      atsPanel.Timeout = timeout;
      atsPanel.Retries = retries;
    }
  }

  internal class Ats_get_UserInfo : AtsRequest {
    public Ats_get_UserInfo(AtsPanel atsPanel) : base(atsPanel, "get.UserInfo") { }
  }

  internal class Ats_get_ZonesAssignedToAreas : AtsRequest {
    private readonly int areaId;

    public Ats_get_ZonesAssignedToAreas(AtsPanel atsPanel, int areaId) : base(atsPanel, "get.ZonesAssignedToAreas") {
      this.areaId = areaId;
    }

    /// <summary>
    /// The area is selected by a property whose name contains the id: areaId 3 sets "area.3" to
    /// true.
    /// </summary>
    protected override Ace.IMessage DoCreateRequest() {
      var request = atsPanel.CreateMessage(command);
      request.SetProperty("area." + areaId.ToString(), 0, true);
      return request;
    }
  }

  internal class Ats_get_privileges : AtsRequest {
    private readonly int areaID;

    public Ats_get_privileges(AtsPanel atsPanel, int areaID) : base(atsPanel, "get.privileges") {
      this.areaID = areaID;
    }

    protected override Ace.IMessage DoCreateRequest() {
      var request = atsPanel.CreateMessage(command);
      request.SetProperty("areaID", 0, areaID);
      return request;
    }
  }

  /// <summary>
  /// The three getSTAT requests differ only in their command name; each sends the object id as the
  /// objectID property.
  /// </summary>
  internal class Ats_getSTAT_AREA : AtsRequest {
    private readonly int objectId;
    public Ats_getSTAT_AREA(AtsPanel atsPanel, int objectId) : base(atsPanel, "getSTAT.AREA") {
      this.objectId = objectId;
    }

    protected override Ace.IMessage DoCreateRequest() {
      var request = atsPanel.CreateMessage(command);
      request.SetProperty("objectID", 0, objectId);
      return request;
    }
  }

  internal class Ats_getSTAT_OUT : AtsRequest {
    private readonly int objectId;

    public Ats_getSTAT_OUT(AtsPanel atsPanel, int objectId) : base(atsPanel, "getSTAT.OUT") {
      this.objectId = objectId;
    }

    protected override Ace.IMessage DoCreateRequest() {
      var request = atsPanel.CreateMessage(command);
      request.SetProperty("objectID", 0, objectId);
      return request;
    }
  }

  internal class Ats_getSTAT_ZONE : AtsRequest {
    private readonly int objectId;

    public Ats_getSTAT_ZONE(AtsPanel atsPanel, int objectId) : base(atsPanel, "getSTAT.ZONE") {
      this.objectId = objectId;
    }

    protected override Ace.IMessage DoCreateRequest() {
      var request = atsPanel.CreateMessage(command);
      request.SetProperty("objectID", 0, objectId);
      return request;
    }
  }

  internal class Ats_getValid_Areas : AtsRequest {
    public Ats_getValid_Areas(AtsPanel atsPanel) : base(atsPanel, "getValid.Areas") { }
  }

  internal class Ats_getValid_Outputs : AtsRequest {
    public Ats_getValid_Outputs(AtsPanel atsPanel) : base(atsPanel, "getValid.Outputs") { }
  }

  internal class Ats_getValid_UserGroups : AtsRequest {
    public Ats_getValid_UserGroups(AtsPanel atsPanel) : base(atsPanel, "getValid.UserGroups") { }
  }

  internal class Ats_getValid_Users : AtsRequest {
    public Ats_getValid_Users(AtsPanel atsPanel) : base(atsPanel, "getValid.Users") { }
  }

  internal class Ats_getValid_Zones : AtsRequest {
    public Ats_getValid_Zones(AtsPanel atsPanel) : base(atsPanel, "getValid.Zones") { }
  }

  internal class Ats_open_LOG : AtsRequest {
    public Ats_open_LOG(AtsPanel atsPanel) : base(atsPanel, "open.LOG") { }
  }

  internal class Ats_pause_MONITOR : AtsRequest {
    public Ats_pause_MONITOR(AtsPanel atsPanel) : base(atsPanel, "pause.MONITOR") { }
  }

  /// <summary>
  /// Collects area names for the positions flagged in validItems; the results go to Names, and the
  /// base Execute gets a null response.
  /// </summary>
  internal class Ats_select_AreaNamesExt : AtsRequest {

    private readonly Dictionary<int, string> names;
    private readonly BitArray validItems;

    internal Dictionary<int, string> Names {
      get {
        return names;
      }
    }

    public Ats_select_AreaNamesExt(AtsPanel atsPanel, BitArray validItems) : base(atsPanel, "select.AreaNamesExt") {
      names = new Dictionary<int, string>();
      this.validItems= validItems;
    }

    /// <summary>
    /// Reads names in batches. Each reply starts at its own "index" and holds response.Count names;
    /// only positions set in validItems are kept, and names past its end are dropped. Keys are
    /// 1-based panel indexes, so bit 0 maps to key 1.
    /// </summary>
    protected override Ace.IMessage DoExecute(Ace.IMessage request) {
      var length = validItems.Length;
      var i = 0;
      // i is a 0-based bit position. Each request asks for the name at i + 1, and the reply may
      // carry several consecutive names.
      while (i < length) {
        if( validItems[i]) {
          request.SetProperty("index", 0, i + 1);
          var response = atsPanel.Send(request);
          // Keys are counted from the index in the reply, not from i, so stored positions follow
          // where the panel actually started.
          var startIndex = (int) response.GetProperty("index", 0, typeof(int));
          for (int index = 0; index < response.Count; ++index) {
            var realIndex = index + 1;
            var itemIndex = startIndex + index;
            // Example: with length 40, a reply with index 1 and Count 16 covers keys 1 to 16, but
            // only keys whose bit (key minus 1) is set are stored. Keys of 41 or more are rejected
            // before the bit lookup, which would otherwise be out of range.
            if (itemIndex <= length && validItems[itemIndex - 1]) {
              var name = (string) response.GetProperty("name", realIndex);
              // Dictionary.Add throws on a repeated index; Execute catches that exception and
              // reports it through HandleException.
              names.Add(itemIndex, name);
            }
          }
          // Moves past every position this reply covered, whether set or not; in the example above
          // i becomes 16, and the next request goes out at the next set bit.
          i += response.Count;
        }
        else {
          ++i;
        }
      }

      return null;
    }

  }

  /// <summary>
  /// Same bit-driven paged scan as the area-name request, applied to output names.
  /// </summary>
  internal class Ats_select_OutputNames : AtsRequest {

    private readonly Dictionary<int, string> names;
    private readonly BitArray validItems;

    internal Dictionary<int, string> Names {
      get {
        return names;
      }
    }

    public Ats_select_OutputNames(AtsPanel atsPanel, BitArray validItems) : base(atsPanel, "select.OutputNames") {
      names = new Dictionary<int, string>();
      this.validItems = validItems;
    }

    protected override Ace.IMessage DoExecute(Ace.IMessage request) {
      var length = validItems.Length;
      var i = 0;
      while (i < length) {
        if (validItems[i]) {
          request.SetProperty("index", 0, i + 1);
          var response = atsPanel.Send(request);
          var startIndex = (int) response.GetProperty("index", 0, typeof(int));
          for (int index = 0; index < response.Count; ++index) {
            var realIndex = index + 1;
            var itemIndex = startIndex + index;
            if (itemIndex <= length && validItems[itemIndex - 1]) {
              var name = (string) response.GetProperty("name", realIndex);
              names.Add(itemIndex, name);
            }
          }
          i += response.Count;
        }
        else {
          ++i;
        }
      }

      return null;
    }
  }

  internal class Ats_select_User : AtsRequest {
      private readonly int userId;

      public Ats_select_User(AtsPanel atsPanel, int userId) : base(atsPanel, "select.User") {
          this.userId = userId;
      }

      protected override Ace.IMessage DoCreateRequest() {
          var request = atsPanel.CreateMessage(command);
          request.SetProperty("userID", 0, userId);
          return request;
      }
  }

  internal class Ats_select_UserGroup : AtsRequest {
    private readonly int index;

    public Ats_select_UserGroup(AtsPanel atsPanel, int index) : base(atsPanel, "select.UserGroup") {
      this.index = index;
    }

    protected override Ace.IMessage DoCreateRequest() {
      var request = atsPanel.CreateMessage(command);
      request.SetProperty("index", 0, index);
      return request;
    }
  }

  /// <summary>
  /// Unlike the bit-driven scans, this one steps the requested index by a fixed 16 starting from 1,
  /// so it sends a request for every block up to validItems.Length even when no bit in that block
  /// is set.
  /// </summary>
  internal class Ats_select_UserGroupNames : AtsRequest {

    private readonly Dictionary<int, string> names;
    private readonly BitArray validItems;

    internal Dictionary<int, string> Names {
      get {
        return names;
      }
    }

    public Ats_select_UserGroupNames(AtsPanel atsPanel, BitArray validItems) : base(atsPanel, "select.UserGroupNames") {
      names = new Dictionary<int, string>();
      this.validItems = validItems;
    }

    protected override Ace.IMessage DoExecute(Ace.IMessage request) {
      // With Length 17 it asks for index 1 and then 17.
      for (int requestIndex = 1; requestIndex <= validItems.Length; requestIndex += 16) {
        request.SetProperty("index", 0, requestIndex);
        var message = atsPanel.Send(request);
        var startIndex = (int) message.GetProperty("index", 0, typeof(int));
        for (int index = 0; index < message.Count; ++index) {
          int realIndex = index + 1;
          int itemIndex = startIndex + index;
          // Reply positions only grow, so the first one past validItems.Length ends the scan of
          // this reply.
          if (itemIndex > validItems.Length) {
            break;
          }

          if (validItems[itemIndex - 1]) {
            var name = (string) message.GetProperty("name", realIndex);
            names.Add(itemIndex, name);
          }
        }
      }
      return null;
    }
  }

  /// <summary>
  /// Uses the same fixed 16-step paging as the user-group names, here for user names; it stores
  /// through the Names property, which returns the same dictionary.
  /// </summary>
  internal class Ats_select_UserNames : AtsRequest {

    private readonly Dictionary<int, string> names;
    private readonly BitArray validItems;

    internal Dictionary<int, string> Names {
      get {
        return names;
      }
    }

    public Ats_select_UserNames(AtsPanel atsPanel, BitArray validItems) : base(atsPanel, "select.UserNames") {
      names = new Dictionary<int, string>();
      this.validItems = validItems;
    }

    protected override Ace.IMessage DoExecute(Ace.IMessage request) {
      for (int requestIndex = 1; requestIndex <= validItems.Length; requestIndex += 16) {
        request.SetProperty("index", 0, requestIndex);
        var message = atsPanel.Send(request);
        var startIndex = (int) message.GetProperty("index", 0, typeof(int));
        for (int index = 0; index < message.Count; ++index) {
          int realIndex = index + 1;
          int itemIndex = startIndex + index;
          if (itemIndex > validItems.Length) {
            break;
          }

          if (validItems[itemIndex - 1]) {
            var name = (string) message.GetProperty("name", realIndex);
            Names.Add(itemIndex, name);
          }
        }
      }
      return null;
    }
  }

  /// <summary>
  /// Same bit-driven paged scan as the area-name request, applied to zone names.
  /// </summary>
  internal class Ats_select_ZoneNamesExt : AtsRequest {
    private readonly Dictionary<int, string> names;
    private readonly BitArray validItems;

    internal Dictionary<int, string> Names {
      get {
        return names;
      }
    }

    public Ats_select_ZoneNamesExt(AtsPanel atsPanel, BitArray validItems) : base(atsPanel, "select.ZoneNamesExt") {
      names = new Dictionary<int, string>();
      this.validItems = validItems;
    }

    protected override Ace.IMessage DoExecute(Ace.IMessage request) {
      var length = validItems.Length;
      var i = 0;
      while (i < length) {
        if (validItems[i]) {
          request.SetProperty("index", 0, i + 1);
          var response = atsPanel.Send(request);
          var startIndex = (int) response.GetProperty("index", 0, typeof(int));
          for (int index = 0; index < response.Count; ++index) {
            var realIndex = index + 1;
            var itemIndex = startIndex + index;
            if (itemIndex <= length && validItems[itemIndex - 1]) {
              var name = (string) response.GetProperty("name", realIndex);
              names.Add(itemIndex, name);
            }
          }
          
          i += response.Count;
        }
        else {
          ++i;
        }
      }
     
      return null;
    }
  }

  internal class Ats_select_getLOG : AtsRequest {

    public Ats_select_getLOG(AtsPanel atsPanel) : base(atsPanel, "select.getLOG") { }

    protected override Ace.IMessage DoCreateRequest() {
      var request = atsPanel.CreateMessage(command);
      request.SetProperty("logReadingDirection", 0, 3);
      return request;
    }
  }

  /// <summary>
  /// Starts monitoring without waiting for the reply: Execute returns NoError with a null response
  /// once the send is issued, and the real outcome arrives later through the callback.
  /// </summary>
  internal class Ats_start_MONITOR : AtsRequest {
      private readonly OnStartMonitoringCompleted onStartMonitoringCompleted;


    public Ats_start_MONITOR(AtsPanel atsPanel, OnStartMonitoringCompleted onStartMonitoringCompleted) : base(atsPanel, "start.MONITOR") {
      this.onStartMonitoringCompleted = onStartMonitoringCompleted;
    }

    protected override Ace.IMessage DoExecute(Ace.IMessage request) {
      // The panel lock is held only while BeginSend is called, not until the reply arrives.
      atsPanel.BeginSend(request, StartMonitorCompleted, null);
      return null;
    }

    /// <summary>
    /// Runs when the asynchronous send completes. If EndSend throws, the callback first receives
    /// false, and then the exception goes to HandleException, whose result is discarded because no
    /// caller is waiting for it.
    /// </summary>
    private void StartMonitorCompleted(IAsyncResult asyncResult) {
      try {
        atsPanel.EndSend(asyncResult);
        onStartMonitoringCompleted?.Invoke(true);
      }
      catch ( Exception exception) {
        onStartMonitoringCompleted?.Invoke(false);
        AtsAlarmCenterCommand.HandleException(this, "StartMonitorCompleted", exception);
      }
    }

  }

  internal class Ats_start_Users : AtsRequest {
   
    private readonly bool fullWrite;

    public Ats_start_Users(AtsPanel atsPanel, bool fullWrite) : base(atsPanel, "start.Users") {
      this.fullWrite= fullWrite;
    }

    protected override Ace.IMessage DoCreateRequest() {
      var request = atsPanel.CreateMessage(command);
      request.SetProperty("full-write", 0, fullWrite);
      return request;
    }
  }

  internal class Ats_startEnc_UPLOAD : AtsRequest {
    public Ats_startEnc_UPLOAD(AtsPanel atsPanel) : base(atsPanel, "startEnc.UPLOAD") { }
  }

  internal class Ats_stop_MONITOR : AtsRequest {
    public Ats_stop_MONITOR(AtsPanel atsPanel) : base(atsPanel, "stop.MONITOR") { }
  }

  internal class AtsStopUsersAction : AtsRequest {
    public AtsStopUsersAction(AtsPanel atsPanel) : base(atsPanel, "stop.Users") { }

    protected override Ace.IMessage DoCreateRequest() {
      return atsPanel.CreateMessage(command);
    }
  }
  }
