/*
 * Adapts the Ace connection-state interface to an OnConnectionStateChanged delegate, passing each
 * device and its online flag straight through; with a null delegate, notifications do nothing.
 */
using Ace;

namespace LANBENEX.Managed.Ats.Server
{
    /// <summary>
    /// Told when the panel goes online or offline.
    /// </summary>
    internal delegate void OnConnectionStateChanged(ISender device, bool online);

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
