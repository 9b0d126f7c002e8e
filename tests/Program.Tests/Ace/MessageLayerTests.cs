using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using Ace;
using Ace.Ats;
using Ace.Communication;
using Ace.Messages;
using Stubs.AtsPanel;
using Xunit;

namespace Program.Tests.Ace
{
    /// <summary>
    /// The panel message layer over loopback TCP against the stand-in panel.
    /// </summary>
    public class MessageLayerTests : IDisposable
    {
        private const int Timeout = 5000;

        private readonly PanelServer server;
        private readonly TcpCommunicationChannel channel;
        private readonly AtsX500Panel panel = new AtsX500Panel();
        private readonly IMessageFactory factory;

        public MessageLayerTests()
        {
            server = new PanelServer(PanelModel.Load(Path.Combine(AppContext.BaseDirectory, "panel.json")), 0);
            channel = new TcpCommunicationChannel("127.0.0.1", server.Port);
            factory = MessageDriverLoader.LoadDriver(new MemoryStream(Encoding.UTF8.GetBytes(
                "<driver><property name=\"protocol\" value=\"4008\" values=\"3000,4000:4008\" /></driver>"))).CreateFactory();
            panel.EventMessageFactory = factory;
            panel.Open(channel, false);
        }

        public void Dispose()
        {
            panel.Close();
            channel.Dispose();
            server.Dispose();
        }

        private IMessage Send(string name, params (string, object)[] properties)
        {
            IMessage request = factory.CreateMessage(name);
            foreach (var (property, value) in properties)
            {
                request.SetProperty(property, value);
            }
            return panel.EndSend(panel.BeginSend(request, Timeout, 0, null, null));
        }

        private IMessage Login(string pin)
        {
            Send("device.getConnect", ("userPIN", pin), ("userAction_CTRL", true));
            return Send("get.UserInfo");
        }

        [Fact]
        public void ARequestGetsItsReplyWithTheStateAndCallbackItWasSentWith()
        {
            var state = new object();
            var called = new System.Threading.ManualResetEventSlim();
            var asyncResult = panel.BeginSend(factory.CreateMessage("device.getDescription"), Timeout, 0, r => called.Set(), state);
            IMessage description = panel.EndSend(asyncResult);
            IMessage userInfo = Login("1234");

            Assert.Same(state, asyncResult.AsyncState);
            Assert.True(called.Wait(Timeout));
            Assert.Equal("device.Description", description.Info.Id);
            Assert.Equal("00A1B2C3", description.GetProperty("device.FWID_SerialNumber", typeof(string)));
            Assert.Same(factory, description.Factory);
            Assert.Equal("return.UserInfo", userInfo.Info.Id);
            Assert.Equal(2, userInfo.GetProperty("userID", typeof(int)));
            Assert.Equal(true, userInfo.GetProperty("SESSM_CTRL", typeof(bool)));
        }

        [Fact]
        public void AFaultReplyEndsInAtsFaultExceptionWithItsCode()
        {
            var fault = Assert.Throws<AtsFaultException>(() => Login("9999"));

            Assert.Equal(PanelServer.FaultAccessDenied, fault.Code);
        }

        /// <summary>
        /// The key change as the connection does it: the master key of the password pieces, then
        /// a session key of the client's half and the panel's half.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void MessagesRoundTripAfterTheKeyChange(int mode)
        {
            server.Model.EncMode = mode;
            server.Model.Password = "abcdefghijkl" + "mnopqrstuvwx" + "yz";
            int half = 8 * mode;

            Assert.Equal(mode, Send("device.getDescription").GetProperty("device.FWID_EncMode", typeof(int)));
            panel.SetEncryptionKey(AdvancedControlPanel.MakeEncryptionKey(new[] { "abcdefghijkl", "mnopqrstuvwx", "yz" }.Take(mode + 1).ToArray()));
            byte[] local = Enumerable.Range(1, 2 * half).Select(i => (byte)i).ToArray();
            var remote = (byte[])Send("begin.changeSessionKey", ("data", local)).GetProperty("result", typeof(byte[]));
            Send("end.changeSessionKey");
            panel.SetEncryptionKey(local.Take(half).Concat(remote.Take(half)).ToArray());

            Assert.Equal("Controller", Login("1234").GetProperty("userName", typeof(string)));
        }

        [Fact]
        public void APanelThatStopsAnsweringGoesOfflineAndSendsTimeOut()
        {
            var states = new BlockingCollection<bool>();
            panel.AddListener(new StateListener(states));
            panel.PingSettings = new PingSettings(100, 300, 1);

            server.Answering = false;
            Assert.True(states.TryTake(out bool first, Timeout));
            Assert.Throws<TimeoutException>(() => panel.EndSend(panel.BeginSend(factory.CreateMessage("is.Alive"), 200, 1, null, null)));
            server.Answering = true;
            Assert.True(states.TryTake(out bool second, Timeout));

            Assert.False(first);
            Assert.True(second);
        }

        [Fact]
        public void EventsPushedWhileMonitoringReachTheEventListener()
        {
            var events = new BlockingCollection<IMessage>();
            panel.AddListener(new EventListener(events));
            Login("1234");
            Send("start.MONITOR");

            server.Notify(7, 2, 3, 1);

            Assert.True(events.TryTake(out IMessage message, Timeout));
            Assert.Equal("msg.MONITOR", message.Info.Id);
            Assert.Equal(7, message.GetProperty("event_ID", typeof(int)));
            Assert.Equal(1, message.GetProperty("Area", typeof(int)));
            Assert.Same(factory, message.Factory);
            Assert.InRange((DateTime)message.GetProperty("timeStamp", typeof(DateTime)), DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void GetPropertyConvertsToTheRequestedType()
        {
            server.Model.EncMode = 3;
            IMessage description = Send("device.getDescription");

            Assert.Equal((short)3, description.GetProperty("device.FWID_EncMode", typeof(short)));
            Assert.Equal((byte)3, description.GetProperty("device.FWID_EncMode", typeof(byte)));
            Assert.Equal("3", description.GetProperty("device.FWID_EncMode", typeof(string)));
            Assert.Equal(true, description.GetProperty("device.FWID_EncMode", typeof(bool)));
            Assert.Equal(3, description.GetProperty("device.FWID_EncMode", 0));
            Assert.Equal(new byte[] { 2, 0, 0, 0xA1, 0xB2, 0xC3 }, description.GetProperty("device.FWID_MAC", typeof(byte[])));
            Assert.Equal(4008, factory.GetProperty("protocol", 0, typeof(int)));
            Assert.Null(description.GetProperty("hwVariant", typeof(int)));
            Assert.Equal(PropertyStatus.Missing, description.GetPropertyStatus("hwVariant", 0));
        }

        [Fact]
        public void TheFactoryTakesOnlyTheValuesItsDriverLists()
        {
            factory.SetProperty("protocol", 0, 4000);

            Assert.Throws<ArgumentOutOfRangeException>(() => factory.SetProperty("protocol", 0, 3500));
            Assert.Equal(4000, factory.GetProperty("protocol", 0, typeof(int)));
        }

        private sealed class StateListener : IConnectionStateListener
        {
            private readonly BlockingCollection<bool> states;

            internal StateListener(BlockingCollection<bool> states)
            {
                this.states = states;
            }

            public void ConnectionState(ISender device, bool online)
            {
                states.Add(online);
            }
        }

        private sealed class EventListener : IEventListener
        {
            private readonly BlockingCollection<IMessage> events;

            internal EventListener(BlockingCollection<IMessage> events)
            {
                this.events = events;
            }

            public bool Received(ISender device, IMessage message)
            {
                events.Add(message);
                return true;
            }
        }
    }
}
