namespace DaltaDor
{
    /// <summary>
    /// Sizes shared by the image code of the parts.
    /// </summary>
    public static class GlobalType
    {
        /// <summary>
        /// Bytes of one RGB (or BGR) pixel.
        /// </summary>
        public const int RGB_BYTE_SIZE = 3;
    }
}
