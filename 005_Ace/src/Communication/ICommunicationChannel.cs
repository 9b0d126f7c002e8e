using System;

namespace Ace.Communication
{
    /// <summary>
    /// A byte channel: bytes are written to it, and received bytes and errors are handed to its
    /// listeners.
    /// </summary>
    public interface ICommunicationChannel
    {
        void Write(byte[] buffer, int offset, int count);

        void AddListener(ICommunicationChannelListener listener);

        void RemoveListener(ICommunicationChannelListener listener);
    }

    /// <summary>
    /// Receives what a channel reads, in order, and the errors the channel meets while reading.
    /// </summary>
    public interface ICommunicationChannelListener
    {
        void DataReceived(object sender, CommunicationChannelDataReceivedEventArgs eventArgs);

        void ExceptionCaught(object sender, UnhandledExceptionEventArgs eventArgs);
    }

    public class CommunicationChannelDataReceivedEventArgs : EventArgs
    {
        private readonly byte[] buffer;
        private readonly int offset;
        private readonly int count;

        public CommunicationChannelDataReceivedEventArgs(byte[] buffer, int offset, int count)
        {
            this.buffer = buffer;
            this.offset = offset;
            this.count = count;
        }

        /// <summary>
        /// The channel may reuse the buffer once the listener returns, so a listener that keeps
        /// the data copies it.
        /// </summary>
        public byte[] Buffer
        {
            get
            {
                return buffer;
            }
        }

        public int Offset
        {
            get
            {
                return offset;
            }
        }

        public int Count
        {
            get
            {
                return count;
            }
        }
    }

    /// <summary>
    /// A listener that hands the data and the errors on to two handlers.
    /// </summary>
    public class CommunicationChannelListener : ICommunicationChannelListener
    {
        private readonly EventHandler<CommunicationChannelDataReceivedEventArgs> dataHandler;
        private readonly UnhandledExceptionEventHandler exceptionHandler;

        public CommunicationChannelListener(EventHandler<CommunicationChannelDataReceivedEventArgs> dataHandler, UnhandledExceptionEventHandler exceptionHandler)
        {
            this.dataHandler = dataHandler;
            this.exceptionHandler = exceptionHandler;
        }

        public void DataReceived(object sender, CommunicationChannelDataReceivedEventArgs eventArgs)
        {
            dataHandler(sender, eventArgs);
        }

        public void ExceptionCaught(object sender, UnhandledExceptionEventArgs eventArgs)
        {
            exceptionHandler(sender, eventArgs);
        }
    }
}
