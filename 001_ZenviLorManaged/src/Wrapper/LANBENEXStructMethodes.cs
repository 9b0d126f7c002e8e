namespace ZenviLorManaged.Wrapper
{
    /// <summary>
    /// Struct with methods to the ManagedWrapper
    /// </summary>
    public struct LANBENEXStructMethodes
    {
        //Callbacks
        public unsafe void* LiveEvtCallback;

        /// <summary>
        /// Slots for native function pointers; the field order may need to match the native layout.
        /// </summary>
        public unsafe void* GetKeyImageTimestamp;

        public unsafe void* GetImageByDate;

        public unsafe void* GetKeyImageTimestampRange;
    }
}
