using System;
using System.Collections.Concurrent;
using System.IO;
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

        [Fact]
        public void ARequestGetsItsReplyWithTheStateAndCallbackItWasSentWith()
        {
            var state = new object();
            var called = new System.Threading.ManualResetEventSlim();
            var asyncResult = panel.BeginSend(factory.CreateMessage("device.getDescription"), Timeout, 0, r => called.Set(), state);
            IMessage description = panel.EndSend(asyncResult);

            Assert.Same(state, asyncResult.AsyncState);
            Assert.True(called.Wait(Timeout));
            Assert.Equal("device.Description", description.Info.Id);
            Assert.Same(factory, description.Factory);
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
    }
}
