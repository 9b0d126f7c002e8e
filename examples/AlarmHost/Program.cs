// Does the native host's part for LANBENEX.Managed.Ats.ExportClass: hands it the nine callbacks
// as function pointers, drives one alarm centre through every entry point and prints each result.
// Arguments: host port installerPin controllerPin objectType objectId command userJsonFile
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using LANBENEX.Managed.Ats;
using LANBENEX.Managed.Common;
using LANBENEX.Managed.Common.Ats;

// The top-level statements sit in an unsafe block so they can take function pointers to the
// callbacks and pass the address of methods. The block's return value is the exit code: 1 for a
// usage error, 0 after a connection, 2 when the connection failed.
unsafe
{
    // All eight arguments are required.
    if (args.Length < 8)
    {
        Console.WriteLine("usage: AlarmHost host port installerPin controllerPin objectType objectId command userJsonFile");
        return 1;
    }

    // Each cast names an unmanaged Cdecl pointer type, matching the CallConvCdecl declared on the
    // callback. A pointer type whose parameters differ from the method's fails to compile.
    var methods = new LANBENEXStructMethods
    {
        OnInfoCallback = (delegate* unmanaged[Cdecl]<char*, void>)&Host.OnInfo,
        OnWarnCallback = (delegate* unmanaged[Cdecl]<char*, void>)&Host.OnWarn,
        OnErrorCallback = (delegate* unmanaged[Cdecl]<char*, char*, void>)&Host.OnError,
        OnAlarmCenterConnectedCallback = (delegate* unmanaged[Cdecl]<int, void>)&Host.OnConnected,
        OnAlarmCenterConnectFailedCallback = (delegate* unmanaged[Cdecl]<int, AtsResultStruct, void>)&Host.OnConnectFailed,
        OnAlarmCenterDisconnectedCallback = (delegate* unmanaged[Cdecl]<int, void>)&Host.OnDisconnected,
        OnObjectMessageCallback = (delegate* unmanaged[Cdecl]<int, char*, char*, int, char*, void>)&Host.OnObjectMessage,
        OnGeneralMessageCallback = (delegate* unmanaged[Cdecl]<int, int, char*, void>)&Host.OnGeneralMessage,
        OnUpdateProgressCallback = (delegate* unmanaged[Cdecl]<int, int, int, void>)&Host.OnUpdateProgress,
    };
    // Startup runs before CreateAlarmCenter, so the callbacks are handed over before any
    // connection event can occur.
    ExportClass.Startup(&methods);

    // The same id names the centre in every later call, through DestroyAlarmCenter.
    const int id = 1;
    // A port argument that is not a number makes int.Parse throw here.
    ExportClass.CreateAlarmCenter(id, new AtsConnectionOptions
    {
        Host = args[0], Port = int.Parse(args[1]), InstallerPin = args[2], ControllerPin = args[3], Timeout = 5000, Retries = 2
    });
    // Blocks until OnConnected or OnConnectFailed sets Done. No timeout is given, so the wait
    // lasts until one of them comes.
    Host.Done.Wait();
    // OnConnected writes Connected before it calls Set, and the Wait/Set pair makes that write
    // visible here.
    if (Host.Connected)
    {
        // Each out value is read with ?. because a failed call may leave it null. The result code
        // and message are printed either way.
        Print("GetConfiguration", ExportClass.GetConfiguration(id, out DeviceConfiguration configuration), configuration?.ToJsonString());
        Print("GetStates", ExportClass.GetStates(id, out DeviceState state), state?.ToJsonString());
        Print($"ExecuteCommand {args[4]} {args[5]} {args[6]}", ExportClass.ExecuteCommand(id, 1, args[4], args[5], args[6]), null);
        var log = Path.Combine(Path.GetTempPath(), "AlarmHost.log.csv");
        Print("DownloadLog " + log, ExportClass.DownloadLog(id, log), null);
        // userId from AddUser is reused by ModifyUser, GetUser and DeleteUser. They run in that
        // order, so the added user is removed at the end.
        Print("AddUser", ExportClass.AddUser(id, File.ReadAllText(args[7]), out int userId), "userId=" + userId);
        Print("GetUsers", ExportClass.GetUsers(id, out UserList users), users?.ToJsonString());
        Print("GetUserGroups", ExportClass.GetUserGroups(id, out UserGroupList groups), groups?.ToJsonString());
        // The JSON renames the user and sets its group list to group 1.
        Print("ModifyUser", ExportClass.ModifyUser(id, userId, "{\"Name\":\"Renamed\",\"UserGroupList\":[1]}"), null);
        Print("GetUser", ExportClass.GetUser(id, userId, out AtsUser user), user?.ToJsonString());
        Print("DeleteUser", ExportClass.DeleteUser(id, userId), null);
    }
    // Runs whether or not the connection succeeded, and always before Shutdown.
    ExportClass.DestroyAlarmCenter(id);
    ExportClass.Shutdown();
    return Host.Connected ? 0 : 2;
}

// Prints the call, its result code and its error message on one line, then the data on a second
// line indented by two spaces. Null data prints as an empty line.
static void Print(string call, AtsResult result, string data) =>
    Console.WriteLine($"{call}: resultCode={result.resultCode} {result.errorMessage}{Environment.NewLine}  {data}");

/// <summary>
/// The callbacks; each prints what arrives.
/// </summary>
static unsafe class Host
{
    internal static readonly ManualResetEventSlim Done = new ManualResetEventSlim();
    /// <summary>
    /// Written on the callback's thread and read on the main thread only after Done.Wait returns.
    /// </summary>
    internal static bool Connected;

    /// <summary>
    /// Reads a null-terminated UTF-16 string. A null pointer gives null, which prints as nothing.
    /// </summary>
    static string S(char* p) => Marshal.PtrToStringUni((IntPtr)p);

    /// <summary>
    /// An UnmanagedCallersOnly method can be called only through its function pointer from native
    /// code, and an exception escaping it ends the process.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static void OnInfo(char* message) => Console.WriteLine("info: " + S(message));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static void OnWarn(char* message) => Console.WriteLine("warn: " + S(message));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static void OnError(char* procName, char* message) => Console.WriteLine($"error: {S(procName)}: {S(message)}");

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static void OnConnected(int alarmCenterId)
    {
        Console.WriteLine($"connected: centre {alarmCenterId}");
        Connected = true;
        // Set comes after Connected is written, so the main thread sees true when it wakes.
        Done.Set();
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static void OnConnectFailed(int alarmCenterId, AtsResultStruct result)
    {
        Console.WriteLine($"connect failed: centre {alarmCenterId}, resultCode={result.resultCode} {S(result.errorMessage)}");
        // Leaves Connected false, so the main thread skips the calls and exits with 2.
        Done.Set();
    }

    /// <summary>
    /// Only prints. It touches neither Done nor Connected, so a disconnect before connecting does
    /// not release the wait.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static void OnDisconnected(int alarmCenterId) => Console.WriteLine($"disconnected: centre {alarmCenterId}");

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static void OnObjectMessage(int alarmCenterId, char* objectType, char* objectId, int atsEventId, char* eventDetailsJson) =>
        Console.WriteLine($"object event: centre {alarmCenterId}, {S(objectType)} {S(objectId)}, event {atsEventId}: {S(eventDetailsJson)}");

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static void OnGeneralMessage(int alarmCenterId, int atsEventId, char* eventDetailsJson) =>
        Console.WriteLine($"general event: centre {alarmCenterId}, event {atsEventId}: {S(eventDetailsJson)}");

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static void OnUpdateProgress(int minimum, int maximum, int value) => Console.WriteLine($"progress: {minimum} {maximum} {value}");
}
