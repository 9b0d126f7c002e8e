/*
 * Declares the AIMode and EventType enums, three values each.
 */
using ZenviLorManaged.Meta;

namespace ZenviLorManaged.Calculator
{
    public enum AIMode
    {
        AIOFF,
        AIOVERRIDE,
        BOTHANALYTICS
    }

    public enum EventType
    {
        Signal,
        Restore,
        SimpleEvent
    }
}
