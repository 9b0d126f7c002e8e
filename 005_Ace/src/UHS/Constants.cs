namespace Ace.UHS
{
    /// <summary>
    /// Names and formats of the UHS configuration server's authentication form.
    /// </summary>
    public static class Constants
    {
        /// <summary>The key of the server's exception data in a refused authentication's
        /// <see cref="System.Exception.Data"/>.</summary>
        public const string UhsExceptionData = "UhsExceptionData";

        /// <summary>The UTC timestamp, sent and signed in this form.</summary>
        public const string DateTimeFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        public const string SerialNumberKey = "SerialNumber";
        public const string PasscodeKey = "Passcode";
        public const string AppTypeKey = "AppType";
        public const string AppVersionKey = "AppVersion";
        public const string TimestampKey = "Timestamp";
        public const string AuthKeyKey = "AuthKey";
    }
}
