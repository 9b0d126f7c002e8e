/*
 * Supplies fixed English messages for the channels' exceptions. Each method takes no arguments and
 * returns the same literal, so every call for one error gives identical text.
 */
namespace Ace.Communication
{
    /// <summary>
    /// The messages of the errors the channels throw.
    /// </summary>
    internal static class Errors
    {
        public static string InvalidArgument()
        {
            return "The argument is not valid.";
        }

        public static string InvalidChannelInDataMode()
        {
            return "The modem is in data mode; only a hang-up command can be sent.";
        }

        public static string ChannelNotOpen()
        {
            return "The channel is not open.";
        }

        public static string ChannelAlreadyOpen()
        {
            return "The channel is already open.";
        }
    }
}
