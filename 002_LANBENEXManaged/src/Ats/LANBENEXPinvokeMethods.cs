/*
 * Holds the host's native callbacks as managed delegates. SetLANBENEXPinvokeMethods turns each
 * function pointer of a LANBENEXStructMethods into a delegate through SetFunction, and
 * ClearLANBENEXPinvokeMethods nulls them all. Main invokes the public static fields with ?., so a
 * missing callback is skipped without error. The fields are plain statics shared by all threads
 * and replaced as a set at startup and shutdown.
 */
using System;
using System.Runtime.InteropServices;

using LANBENEX.Managed.Common;

namespace LANBENEX.Managed.Ats
{
    public static class LANBENEXPinvokeMethods
    {
        #region delegates

        /// <summary>
        /// All these delegates use Cdecl. Each char* points at UTF-16 text, since a C# char is two
        /// bytes, and is valid only during the call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate void OnInfo(char* message);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate void OnWarn(char* message);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate void OnError(char* procName, char* message);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void OnAlarmCenterConnected(int alarmCenterId);
        /// <summary>
        /// The failure result is passed by value as an AtsResultStruct, not by pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void OnAlarmCenterConnectFailed(int alarmCenterId, AtsResultStruct atsResultStruct);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void OnAlarmCenterDisconnected(int alarmCenterId);

        /// <summary>
        /// Three of the values arrive as text pointers and the event id as a plain int;
        /// eventDetailsJson carries the event details as JSON text.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate void OnObjectMessage(int alarmCenterId, char* objectType, char* objectId, int atsEventId, char* eventDetailsJson);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate void OnGeneralMessage(int alarmCenterId, int atsEventId, char* eventDetailsJson);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void OnUpdateProgress(int minimum, int maximum, int value);
        #endregion

        #region Native interface
        public static OnInfo OnInfoCallback;
        public static OnWarn OnWarnCallback;
        public static OnError OnErrorCallback;
        public static OnAlarmCenterConnected OnAlarmCenterConnectedCallback;
        public static OnAlarmCenterConnectFailed OnAlarmCenterConnectFailedCallback;
        public static OnAlarmCenterDisconnected OnAlarmCenterDisconnectedCallback;
        public static OnObjectMessage OnObjectMessageCallback;
        public static OnGeneralMessage OnGeneralMessageCallback;
        public static OnUpdateProgress OnUpdateProgressCallback;

        #endregion

        /// <summary>
        /// Copy of the last table passed in, from which the delegates are built. Clearing the
        /// callbacks does not reset it.
        /// </summary>
        private static LANBENEXStructMethods m_LANBENEXMethods;

        public static void ClearLANBENEXPinvokeMethods()
        {
            OnInfoCallback = null;
            OnWarnCallback = null;
            OnErrorCallback = null;

            OnAlarmCenterConnectedCallback = null;
            OnAlarmCenterConnectFailedCallback = null;
            OnAlarmCenterDisconnectedCallback = null;

            OnObjectMessageCallback = null;
            OnGeneralMessageCallback = null;
            
            OnUpdateProgressCallback = null;
        }

        /// <summary>
        /// Each entry is converted on its own, so a zero pointer in the table disables only that
        /// callback while the others still work.
        /// </summary>
        public static unsafe void SetLANBENEXPinvokeMethods(LANBENEXStructMethods pMethods)
        {
            m_LANBENEXMethods = pMethods;
            OnInfoCallback = SetFunction<OnInfo>(m_LANBENEXMethods.OnInfoCallback);
            OnWarnCallback = SetFunction<OnWarn>(m_LANBENEXMethods.OnWarnCallback);
            OnErrorCallback = SetFunction<OnError>(m_LANBENEXMethods.OnErrorCallback);
            OnAlarmCenterConnectedCallback = SetFunction<OnAlarmCenterConnected>(m_LANBENEXMethods.OnAlarmCenterConnectedCallback);
            OnAlarmCenterConnectFailedCallback = SetFunction<OnAlarmCenterConnectFailed>(m_LANBENEXMethods.OnAlarmCenterConnectFailedCallback);
            OnAlarmCenterDisconnectedCallback = SetFunction<OnAlarmCenterDisconnected>(m_LANBENEXMethods.OnAlarmCenterDisconnectedCallback);
            OnObjectMessageCallback = SetFunction<OnObjectMessage>(m_LANBENEXMethods.OnObjectMessageCallback);
            OnGeneralMessageCallback = SetFunction<OnGeneralMessage>(m_LANBENEXMethods.OnGeneralMessageCallback);
            OnUpdateProgressCallback = SetFunction<OnUpdateProgress>(m_LANBENEXMethods.OnUpdateProgressCallback);
        }

        /// <summary>
        /// Returns default(T), null for these delegate types, when the pointer is zero or the
        /// marshaller throws. One example is a T that is not a delegate type. No exception leaves
        /// this method.
        /// </summary>
        private static unsafe T SetFunction<T>(void* p_Function)
        {
            try
            {
                IntPtr ptr = (IntPtr)p_Function;
                if (ptr != IntPtr.Zero)
                {
                    return Marshal.GetDelegateForFunctionPointer<T>(ptr);
                }
            }
            catch (InvalidCastException) { }
            catch (Exception) { }

            return default(T);
        }
    }
}
