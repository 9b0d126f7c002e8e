namespace Ace.Communication
{
    /// <summary>
    /// The code hides its own strings and reads them by number. This holds none of them: each
    /// number stands for itself, so the code runs without the hidden text.
    /// </summary>
    internal static class StringTable
    {
        public static string Get(int id)
        {
            return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
