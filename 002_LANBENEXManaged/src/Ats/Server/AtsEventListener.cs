/*
 * Filters the messages a panel sends unasked before passing them on. Messages that fail validation
 * or lack Info only produce a warning through Main.DoWarn. The rest go to the delegate, tagged
 * with the alarm centre id fixed at construction.
 */
using Ace;

using Newtonsoft.Json;

namespace LANBENEX.Managed.Ats.Server
{
    /// <summary>
    /// Given each message the panel sends unasked, with the centre id it belongs to.
    /// </summary>
    internal delegate void OnEventReceived(int alarmCenterId, ISender device, IMessage message);

    class AtsEventListener : IEventListener
    {
        readonly int alarmCenterId;
        readonly OnEventReceived onEventReceived;

        public AtsEventListener(int alarmCenterId, OnEventReceived onEventReceived)
        {
            this.alarmCenterId = alarmCenterId;
            this.onEventReceived = onEventReceived;
        }

        bool IEventListener.Received(ISender device, IMessage message)
        {
            if (!message.Valid)
            {
                Main.DoWarn("ASYNC EVENT: INVALID MESSAGE");
                // True is returned on every path, including rejected messages.
                return true;
            }
            if (message.Info == null)
            {
                Main.DoWarn("ASYNC EVENT: Info doesn't exists in message");
                return true;
            }
            
            onEventReceived?.Invoke(alarmCenterId, device, message);

            return true;
        }
    }
}
