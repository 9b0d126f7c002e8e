namespace DaltaDor.Meta.Descriptor.ObjectProperty
{
    /// <summary>
    /// Option values shared by every property enum.
    /// </summary>
    public static class Property
    {
        /// <summary>
        /// The UNKNOWN member (0) of each property enum: the property could not be told.
        /// </summary>
        public const int NOT_APPLICABLE = 0;
    }
}
