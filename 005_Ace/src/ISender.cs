namespace Ace
{
    /// <summary>
    /// A device that messages come from: a panel, or a device behind it.
    /// </summary>
    public interface ISender
    {
    }

    /// <summary>
    /// Hears a panel go offline, when its pings stay unanswered through their retries, and online
    /// again when answers come.
    /// </summary>
    public interface IConnectionStateListener
    {
        void ConnectionState(ISender device, bool online);
    }

    /// <summary>
    /// Receives the messages a panel sends unasked. Returning true means the message was handled,
    /// and the listeners after this one do not get it.
    /// </summary>
    public interface IEventListener
    {
        bool Received(ISender device, IMessage message);
    }
}
