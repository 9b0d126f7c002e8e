using System.Runtime.InteropServices;

namespace LANBENEX.Managed.Ats
{
    /// <summary>
    /// The host's callbacks as it hands them to Startup: nine function pointers, in the order
    /// LANBENEXPinvokeMethods reads them. A zero pointer leaves that callback unset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct LANBENEXStructMethods
    {
        public void* OnInfoCallback;
        public void* OnWarnCallback;
        public void* OnErrorCallback;
        public void* OnAlarmCenterConnectedCallback;
        public void* OnAlarmCenterConnectFailedCallback;
        public void* OnAlarmCenterDisconnectedCallback;
        public void* OnObjectMessageCallback;
        public void* OnGeneralMessageCallback;
        public void* OnUpdateProgressCallback;
    }

    /// <summary>
    /// An AtsResult as the host receives it: the code and a pointer to the message's characters,
    /// valid only during the callback.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct AtsResultStruct
    {
        public int resultCode;
        public char* errorMessage;
    }
}
