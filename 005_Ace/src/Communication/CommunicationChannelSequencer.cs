using System;
using System.IO;
using System.Threading;

namespace Ace.Communication
{
    /// <summary>
    /// Reads a stream on its own thread and hands each chunk to the listeners before it reads the
    /// next, so the data arrives in order. Writes go straight to the stream.
    /// </summary>
    public sealed class CommunicationChannelSequencer : AbstractCommunicationChannel
    {
        private readonly Stream stream;
        private readonly bool ownsStream;
        private readonly byte[] readBuffer;
        private volatile bool disposed;

        /// <param name="ownsStream"><c>true</c> to close the stream when the sequencer is
        /// disposed.</param>
        public CommunicationChannelSequencer(Stream stream, bool ownsStream, int bufferSize)
        {
            this.stream = stream;
            this.ownsStream = ownsStream;
            readBuffer = new byte[bufferSize];

            Thread reader = new Thread(Read);
            reader.IsBackground = true;
            reader.Start();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
        }

        protected override void Dispose(bool explicitDispose)
        {
            try
            {
                // The reader stops at its next pass; a read that fails because the stream was
                // closed under it is not reported.
                disposed = true;

                if (explicitDispose && ownsStream)
                {
                    stream.Dispose();
                }
            }
            finally
            {
                base.Dispose(explicitDispose);
            }
        }

        private void Read()
        {
            while (!disposed)
            {
                int count;

                try
                {
                    count = stream.Read(readBuffer, 0, readBuffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception ex)
                {
                    if (!disposed)
                    {
                        ForwardException(ex);
                    }

                    return;
                }

                // Zero bytes means the stream has ended.
                if (count == 0)
                {
                    return;
                }

                try
                {
                    DataReceived(readBuffer, 0, count);
                }
                catch (Exception ex)
                {
                    ForwardException(ex);
                }
            }
        }
    }
}
