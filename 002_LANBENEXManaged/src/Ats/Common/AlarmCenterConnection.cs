/*
 * Declares an alarm-center connection type that adds nothing to its base Connection class.
 */
namespace LANBENEX.Managed.Ats.Common
{
    public class AlarmCenterConnection : LANBENEX.Managed.Common.Connection
    {
        public AlarmCenterConnection()
        { }
    }
}
