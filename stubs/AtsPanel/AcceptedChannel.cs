// Stands in for the ATS alarm panel (a device): one accepted client connection as an Ace channel.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Ace.Communication;

namespace Stubs.AtsPanel
{
    /// <summary>
    /// Reads only from Start on, so the client's first request cannot arrive before the stand-in
    /// listens for it. The client closing the connection is forwarded as EndOfStreamException.
    /// </summary>
    internal sealed class AcceptedChannel : AbstractCommunicationChannel
    {
        private readonly Socket socket;

        internal AcceptedChannel(Socket socket)
        {
            this.socket = socket;
        }

        internal void Start()
        {
            Task.Run(Read);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            socket.Send(buffer, offset, count, SocketFlags.None);
        }

        protected override void Dispose(bool explicitDispose)
        {
            try
            {
                if (explicitDispose)
                {
                    socket.Dispose();
                }
            }
            finally
            {
                base.Dispose(explicitDispose);
            }
        }

        private async Task Read()
        {
            byte[] buffer = new byte[4096];
            try
            {
                int count;
                while ((count = await socket.ReceiveAsync(buffer, SocketFlags.None)) > 0)
                {
                    DataReceived(buffer, 0, count);
                }
                ForwardException(new EndOfStreamException("The client closed the connection."));
            }
            catch (Exception ex)
            {
                ForwardException(ex);
            }
        }
    }
}
