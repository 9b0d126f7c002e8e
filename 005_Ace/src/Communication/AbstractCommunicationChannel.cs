using System;

namespace Ace.Communication
{
    /// <summary>
    /// The base of every channel: it keeps the listeners and hands them what the channel reads
    /// and the errors it meets.
    /// </summary>
    public abstract class AbstractCommunicationChannel : ICommunicationChannel, IDisposable
    {
        private readonly object listenersMutex = new object();
        // The array is replaced, never changed, so a delivery in progress keeps the listeners it
        // started with.
        private ICommunicationChannelListener[] listeners = new ICommunicationChannelListener[0];

        ~AbstractCommunicationChannel()
        {
            Dispose(false);
        }

        public abstract void Write(byte[] buffer, int offset, int count);

        public void AddListener(ICommunicationChannelListener listener)
        {
            lock (listenersMutex)
            {
                ICommunicationChannelListener[] newListeners = new ICommunicationChannelListener[listeners.Length + 1];
                Array.Copy(listeners, newListeners, listeners.Length);
                newListeners[listeners.Length] = listener;
                listeners = newListeners;
            }
        }

        public void RemoveListener(ICommunicationChannelListener listener)
        {
            lock (listenersMutex)
            {
                listeners = Array.FindAll(listeners, l => l != listener);
            }
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Hands received bytes to each listener in turn. A listener's failure is thrown to the
        /// caller.
        /// </summary>
        protected void DataReceived(byte[] buffer, int offset, int count)
        {
            CommunicationChannelDataReceivedEventArgs eventArgs = new CommunicationChannelDataReceivedEventArgs(buffer, offset, count);

            foreach (ICommunicationChannelListener listener in listeners)
            {
                listener.DataReceived(this, eventArgs);
            }
        }

        protected internal void ForwardException(Exception exception)
        {
            UnhandledExceptionEventArgs eventArgs = new UnhandledExceptionEventArgs(exception, false);

            foreach (ICommunicationChannelListener listener in listeners)
            {
                listener.ExceptionCaught(this, eventArgs);
            }
        }

        /// <param name="explicitDispose"><c>true</c> if called by user code, otherwise
        /// <c>false</c> if called by the finalizer.</param>
        protected virtual void Dispose(bool explicitDispose)
        {
        }
    }
}
