/*
 * Holds two constant message strings, copied into the code that uses them when it compiles.
 */
namespace Ace.Communication.Properties
{
    internal static class CommonText
    {
        internal const string Provider_UHS_Authentication_Failed = "The UHS configuration server refused the authentication.";
        internal const string ERROR_CLOSED = "The channel is closed.";
    }
}
