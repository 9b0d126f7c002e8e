using Ace;

namespace LANBENEX.Managed.Ats.Server
{
    /// <summary>
    /// Forwards panel online and offline changes to a delegate; a null delegate drops them.
    /// </summary>
    class AtsConnectionStateListener : IConnectionStateListener
    {
        readonly OnConnectionStateChanged onConnectionStateChanged;

        public AtsConnectionStateListener(OnConnectionStateChanged onConnectionStateChanged)
        {
            this.onConnectionStateChanged = onConnectionStateChanged;
        }

        void IConnectionStateListener.ConnectionState(ISender device, bool online)
        {
            onConnectionStateChanged?.Invoke(device, online);
        }
    }
}
