// Stands in for the ATS alarm panel (a device): answers the requests of one client connection, in
// order, over the project's own wire format (Ace.Messages.MessageChannel).
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using Ace;
using Ace.Messages;

namespace Stubs.AtsPanel
{
    /// <summary>
    /// Answer picks the handler by the request's name; each handler reads and changes the panel
    /// model and returns the reply, or a fault with one of PanelServer's fault codes.
    /// </summary>
    internal sealed partial class PanelConnection : IDisposable
    {
        private readonly PanelServer server;
        private readonly AcceptedChannel channel;
        private readonly MessageChannel messages;
        private PanelUser user;
        private IMessage rights;
        private bool monitoring;
        private byte[] sessionKey;
        private byte[] keyAfterReply;

        internal PanelConnection(PanelServer server, Socket socket)
        {
            this.server = server;
            this.channel = new AcceptedChannel(socket);
            this.messages = new MessageChannel(channel, _ => server.Factory, OnRequest, OnFailed);
        }

        private PanelModel Model
        {
            get { return server.Model; }
        }

        internal void Start()
        {
            channel.Start();
        }

        internal void Push(IMessage message)
        {
            if (monitoring)
            {
                try
                {
                    messages.Send(0, message);
                }
                catch (Exception)
                {
                    Dispose();
                }
            }
        }

        public void Dispose()
        {
            server.Remove(this);
            messages.Dispose();
            channel.Dispose();
        }

        private void OnFailed(Exception exception)
        {
            Dispose();
        }

        /// <summary>
        /// A key that a reply agrees on takes effect after that reply has gone out.
        /// </summary>
        private void OnRequest(int sequence, Message request)
        {
            if (!server.Answering)
            {
                return;
            }

            IMessage reply;
            byte[] nextKey;
            lock (Model)
            {
                try
                {
                    reply = Answer(request);
                }
                catch (Exception)
                {
                    reply = Fault(PanelServer.FaultBadRequest);
                }
                reply = server.Answer?.Invoke(request, reply) ?? reply;
                nextKey = keyAfterReply;
                keyAfterReply = null;
            }

            messages.Send(sequence, reply);
            if (nextKey != null)
            {
                messages.SetEncryptionKey(nextKey);
            }
        }

        private IMessage Answer(IMessage request)
        {
            switch (request.Info?.Id)
            {
                case "device.getDescription": return GetDescription();
                case "begin.changeSessionKey": return BeginChangeSessionKey(request);
                case "end.changeSessionKey": keyAfterReply = sessionKey; return Reply("return.void");
                case "device.getConnect": return GetConnect(request);
                case "get.UserInfo": return GetUserInfo();
                case "is.Alive": return Reply("return.void");
                case "device.disconnect": user = null; monitoring = false; return Reply("return.void");
                case "start.MONITOR": monitoring = true; return Reply("return.void");
                case "stop.MONITOR": monitoring = false; return Reply("return.void");
                default: return AnswerPanel(request);
            }
        }

        private IMessage Reply(string name)
        {
            return server.Factory.CreateMessage(name);
        }

        private IMessage Fault(int code)
        {
            IMessage fault = Reply("fault");
            fault.SetProperty("faultCode", code);
            return fault;
        }

        #region Requests
        /// <summary>
        /// Answered in plain text; an encrypting panel expects its master key from then on.
        /// </summary>
        private IMessage GetDescription()
        {
            IMessage reply = Reply("device.Description");
            reply.SetProperty("device.name", Model.DeviceName);
            reply.SetProperty("device.FWID_ProductName", Model.ProductName);
            reply.SetProperty("device.FWID_FirmwareVersion", Model.FirmwareVersion);
            reply.SetProperty("device.FWID_SerialNumber", Model.SerialNumber);
            reply.SetProperty("device.FWID_MAC", PhysicalAddress.Parse(Model.Mac).GetAddressBytes());
            reply.SetProperty("device.FWID_EncMode", Model.EncMode);
            if (Model.EncMode != 0)
            {
                keyAfterReply = Model.MasterKey();
            }
            return reply;
        }

        /// <summary>
        /// The session key is the first half of the client's "data", then as many random bytes of
        /// the panel, which the reply carries.
        /// </summary>
        private IMessage BeginChangeSessionKey(IMessage request)
        {
            int half = 16 * Model.EncMode / 2;
            byte[] local = (byte[])request.GetProperty("data", 0, typeof(byte[]));
            if (half == 0 || local.Length < half)
            {
                return Fault(PanelServer.FaultBadRequest);
            }
            byte[] remote = RandomNumberGenerator.GetBytes(half);
            sessionKey = local.Take(half).Concat(remote).ToArray();

            IMessage reply = Reply("return.bytes");
            reply.SetProperty("result", remote);
            return reply;
        }

        private IMessage GetConnect(IMessage request)
        {
            string pin = (string)request.GetProperty("userPIN", 0, typeof(string));
            user = Model.Users.FirstOrDefault(u => u.Pin == pin);
            if (user == null)
            {
                return Fault(PanelServer.FaultAccessDenied);
            }
            rights = request;
            return Reply("return.void");
        }

        /// <summary>
        /// The session's user and the rights the login asked for.
        /// </summary>
        private IMessage GetUserInfo()
        {
            if (user == null)
            {
                return Fault(PanelServer.FaultAccessDenied);
            }
            IMessage reply = Reply("return.UserInfo");
            reply.SetProperty("index", user.Index);
            reply.SetProperty("userID", user.UserID);
            reply.SetProperty("userName", user.Name);
            reply.SetProperty("userLang", user.Language);
            foreach (string right in new[] { "UPLOAD", "DOWNLOAD", "CTRL", "MONITOR", "DIAG", "LOGREAD" })
            {
                reply.SetProperty("SESSM_" + right, rights.GetProperty("userAction_" + right, 0, typeof(bool)) ?? false);
            }
            return reply;
        }
        #endregion
    }
}
