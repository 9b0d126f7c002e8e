using DaltaDor.LogWriter;
using ZenviLorManaged.Meta;
using System;
using System.Runtime.InteropServices;

namespace ZenviLorManaged.Wrapper
{
    /// <summary>
    /// Holds the native entry points handed over by the host and exposes each as a managed
    /// delegate; every field stays null until SetLANBENEXPinvokeMethodes has run with a non-null pointer
    /// for it.
    /// </summary>
    public static class LANBENEXPinvokeMethodes
    {
        /// <summary>
        /// Getting live events and handling it
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate void LiveEvtCallbackDelegate(byte* p_QueryResultData, int p_QueryResultDataLength);

        /// <summary>
        /// The LANBENEX get image by date function pointer
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate void* GetImageByDateDelegate(byte* p_CameraID, long* p_Date, void* p_ConverterConfig);

        /// <summary>
        /// The LANBENEX get key image timestamp function pointer
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate bool GetKeyImageTimestampDelegate(byte* p_CameraID, long* p_Date);

        /// <summary>
        /// The LANBENEX get key image timestamp range function pointer
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate int GetKeyImageTimestampRangeDelegate(byte* p_CameraID, long p_DateFrom, long p_DateTo, long* p_DateRange, int p_MaximumNrOfElement);

        public static LiveEvtCallbackDelegate LiveEvtCallback = null;
        public static GetImageByDateDelegate GetImageByDate = null;
        public static GetKeyImageTimestampDelegate GetKeyImageTimestamp = null;
        public static GetKeyImageTimestampRangeDelegate GetKeyImageTimestampRange = null;

        private static LANBENEXStructMethodes m_LANBENEXMethodes;

        /// <summary>
        /// Sets the lanbenex pinvoke funktions.
        /// </summary>
        /// <param name="p_Methodes">The p lanbenex methodes.</param>
        public static unsafe void SetLANBENEXPinvokeMethodes(LANBENEXStructMethodes p_Methodes)
        {
            m_LANBENEXMethodes = p_Methodes;

            // Each pointer is converted on its own, so one null or failing entry leaves only that
            // delegate null while the others are still bound.
            LiveEvtCallback = SetFunction<LiveEvtCallbackDelegate>(m_LANBENEXMethodes.LiveEvtCallback);
            GetImageByDate = SetFunction<GetImageByDateDelegate>(m_LANBENEXMethodes.GetImageByDate);
            GetKeyImageTimestamp = SetFunction<GetKeyImageTimestampDelegate>(m_LANBENEXMethodes.GetKeyImageTimestamp);
            GetKeyImageTimestampRange = SetFunction<GetKeyImageTimestampRangeDelegate>(m_LANBENEXMethodes.GetKeyImageTimestampRange);
        }

        /// <summary>
        /// Sets functionpointer by given Function
        /// </summary>
        public static unsafe T SetFunction<T>(void* p_Function)
        {
            try
            {
                IntPtr ptr = (nint)p_Function;
                if (ptr != IntPtr.Zero)
                {
                    return Marshal.GetDelegateForFunctionPointer<T>(ptr);
                }
                else
                {
                    Logger.WriteLog(LogLevel.WARN, "Registered LANBENEX function is null !");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex, "Register LANBENEX function exception !");
            }
            return default;
        }
    }
}
