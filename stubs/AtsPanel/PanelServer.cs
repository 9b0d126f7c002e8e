// Stands in for the ATS alarm panel (a device): listens on 127.0.0.1 and serves several client
// connections at once. Tests start it in-process; Program starts it from the command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ace;
using Ace.Messages;

namespace Stubs.AtsPanel
{
    public sealed class PanelServer : IDisposable
    {
        public const int FaultUnknownRequest = 1;
        public const int FaultAccessDenied = 2;
        public const int FaultBadRequest = 3;

        private readonly TcpListener listener;
        private readonly List<PanelConnection> connections = new List<PanelConnection>();
        private volatile bool stopped;

        /// <summary>
        /// Listens at once; port 0 takes a free port, which Port then tells.
        /// </summary>
        public PanelServer(PanelModel model, int port)
        {
            Model = model;
            Factory = MessageDriverLoader.LoadDriver(new MemoryStream(Encoding.UTF8.GetBytes("<driver />"))).CreateFactory();
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _ = Accept();
        }

        public PanelModel Model { get; }
        public int Port { get; }

        /// <summary>
        /// False makes the panel read requests and answer none, like a panel that has gone quiet.
        /// </summary>
        public bool Answering { get; set; } = true;

        /// <summary>
        /// When set, gets each request with the panel's reply and returns the reply to send, so a
        /// test can make the panel refuse or answer otherwise.
        /// </summary>
        public Func<IMessage, IMessage, IMessage> Answer { get; set; }

        public IMessageFactory Factory { get; }

        /// <summary>
        /// Logs the event and pushes it as msg.MONITOR to every connection that monitors.
        /// </summary>
        public void Notify(int eventId, int eventSource, int sourceId, int? area = null, string text = "")
        {
            PanelLogRecord record;
            lock (Model)
            {
                record = Model.AddLog(eventId, eventSource, sourceId, area, text);
            }
            IMessage message = Factory.CreateMessage("msg.MONITOR");
            record.Write(message);

            foreach (PanelConnection connection in Connections())
            {
                connection.Push(message);
            }
        }

        /// <summary>
        /// Closes every client connection, as a panel that drops its line; the listener stays.
        /// </summary>
        public void DropConnections()
        {
            foreach (PanelConnection connection in Connections())
            {
                connection.Dispose();
            }
        }

        public void Dispose()
        {
            stopped = true;
            listener.Stop();
            foreach (PanelConnection connection in Connections())
            {
                connection.Dispose();
            }
        }

        internal void Remove(PanelConnection connection)
        {
            lock (connections)
            {
                connections.Remove(connection);
            }
        }

        private PanelConnection[] Connections()
        {
            lock (connections)
            {
                return connections.ToArray();
            }
        }

        private async Task Accept()
        {
            try
            {
                while (true)
                {
                    var connection = new PanelConnection(this, await listener.AcceptSocketAsync());
                    lock (connections)
                    {
                        connections.Add(connection);
                    }
                    connection.Start();
                }
            }
            catch (Exception) when (stopped)
            {
                // Dispose stopped the listener.
            }
        }
    }
}
