using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ace.Communication;
using Ace.Messages;

namespace Ace.Ats
{
    /// <summary>
    /// A panel seen from its client, over a channel that Open hands in. Sends are matched to their
    /// replies by sequence number; messages the panel sends unasked go to the event listeners, one
    /// after another. With PingSettings the panel is pinged, and the state listeners hear when it
    /// goes offline and when it comes back.
    /// </summary>
    public abstract class AdvancedControlPanel : ISender, IDisposable
    {
        private const string PingMessageName = "is.Alive";

        private readonly object mutex = new object();
        private readonly List<IConnectionStateListener> connectionStateListeners = new List<IConnectionStateListener>();
        private readonly List<IEventListener> eventListeners = new List<IEventListener>();
        private readonly Dictionary<int, SendOperation> operations = new Dictionary<int, SendOperation>();
        private ICommunicationChannel channel;
        private bool ownsChannel;
        private MessageChannel messageChannel;
        private int sequence;
        private PingSettings pingSettings;
        private Timer pingTimer;
        private bool pinging;
        private bool online;
        private Task events = Task.CompletedTask;

        #region Static helpers
        /// <summary>
        /// Makes the key of the password pieces: 16 bytes from 2 pieces, 32 from 3, 48 from 4, taken
        /// from the SHA-512 hash of the pieces.
        /// </summary>
        public static byte[] MakeEncryptionKey(params string[] pieces)
        {
            byte[] hash = SHA512.HashData(Encoding.UTF8.GetBytes(string.Join("\0", pieces)));
            return hash.AsSpan(0, 16 * (pieces.Length - 1)).ToArray();
        }

        public static IMessageBuilder CreateMessageBuilder(IMessageFactory factory, string name)
        {
            return (IMessageBuilder)factory.CreateMessage(name);
        }
        #endregion

        /// <summary>
        /// Decodes the messages the panel sends unasked; null leaves them without a factory.
        /// </summary>
        public IMessageFactory EventMessageFactory { get; set; }

        /// <summary>
        /// Setting it (re)starts the pings at its period; a period of 0 or less stops them.
        /// </summary>
        public PingSettings PingSettings
        {
            get { return pingSettings; }
            set
            {
                lock (mutex)
                {
                    pingSettings = value;
                    pingTimer?.Dispose();
                    pingTimer = value != null && value.Period > 0 ? new Timer(Ping, null, value.Period, value.Period) : null;
                }
            }
        }

        #region Listeners
        public void AddListener(IConnectionStateListener listener)
        {
            lock (mutex)
            {
                connectionStateListeners.Add(listener);
            }
        }

        public void RemoveListener(IConnectionStateListener listener)
        {
            lock (mutex)
            {
                connectionStateListeners.Remove(listener);
            }
        }

        public void AddListener(IEventListener listener)
        {
            lock (mutex)
            {
                eventListeners.Add(listener);
            }
        }

        public void RemoveListener(IEventListener listener)
        {
            lock (mutex)
            {
                eventListeners.Remove(listener);
            }
        }
        #endregion

        /// <summary>
        /// Starts talking over the channel; ownsChannel true lets Close dispose it as well.
        /// </summary>
        public void Open(ICommunicationChannel channel, bool ownsChannel)
        {
            lock (mutex)
            {
                this.channel = channel;
                this.ownsChannel = ownsChannel;
                this.online = true;
                this.messageChannel = new MessageChannel(channel, FactoryFor, OnReceived, EndWaitingSends);
            }
        }

        /// <summary>
        /// Stops the pings and ends every send still waiting with ObjectDisposedException.
        /// </summary>
        public void Close()
        {
            MessageChannel closing;
            Timer timer;
            lock (mutex)
            {
                closing = messageChannel;
                messageChannel = null;
                timer = pingTimer;
                pingTimer = null;
            }

            timer?.Dispose();
            closing?.Dispose();
            if (closing != null && ownsChannel)
            {
                (channel as IDisposable)?.Dispose();
            }
            EndWaitingSends(new ObjectDisposedException(GetType().Name));
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// From here on the frames travel encrypted with the key, both ways.
        /// </summary>
        public void SetEncryptionKey(byte[] key)
        {
            messageChannel.SetEncryptionKey(key);
        }

        #region Sending
        /// <summary>
        /// Sends the message and waits timeout milliseconds for its reply (0 or less: no limit),
        /// sending it again up to retries times. The send completes with the reply, after the last
        /// wait, on a channel error, or on Close; the callback then runs on the thread pool.
        /// </summary>
        public IAsyncResult BeginSend(IMessage message, int timeout, int retries, AsyncCallback callback, object state)
        {
            var operation = new SendOperation(this, message, timeout, retries, callback, state);
            lock (mutex)
            {
                do
                {
                    operation.Sequence = ++sequence;
                }
                while (operation.Sequence == 0);
                operations[operation.Sequence] = operation;
            }
            operation.Transmit();
            return operation;
        }

        /// <summary>
        /// Returns the reply; throws AtsFaultException when the reply is "fault", or the timeout or
        /// channel error that ended the send.
        /// </summary>
        public IMessage EndSend(IAsyncResult asyncResult)
        {
            var operation = (SendOperation)asyncResult;
            operation.AsyncWaitHandle.WaitOne();
            if (operation.Error != null)
            {
                throw operation.Error;
            }
            if (operation.Reply.Info?.Id == "fault")
            {
                int? code = (int?)operation.Reply.GetProperty("faultCode", 0, typeof(int));
                throw new AtsFaultException($"The panel answered with fault {code}.", code ?? AtsFaultException.NoCode);
            }
            return operation.Reply;
        }

        private void Write(SendOperation operation)
        {
            MessageChannel current = messageChannel;
            if (current == null)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
            current.Send(operation.Sequence, operation.Request);
        }

        private void Forget(SendOperation operation)
        {
            lock (mutex)
            {
                operations.Remove(operation.Sequence);
            }
        }
        #endregion

        #region Receiving
        private IMessageFactory FactoryFor(int sequence)
        {
            lock (mutex)
            {
                return operations.TryGetValue(sequence, out SendOperation operation) && operation.Request.Factory != null
                    ? operation.Request.Factory
                    : EventMessageFactory;
            }
        }

        private void OnReceived(int sequence, Message message)
        {
            if (sequence != 0)
            {
                SendOperation operation;
                lock (mutex)
                {
                    operations.TryGetValue(sequence, out operation);
                }
                // A reply to a send that already ended (a late answer to a retry) is dropped.
                operation?.Complete(message, null);
                return;
            }

            // Events are delivered in order, off the channel's thread, so a listener may send.
            lock (mutex)
            {
                events = events.ContinueWith(_ => Deliver(message), TaskScheduler.Default);
            }
        }

        private void Deliver(IMessage message)
        {
            IEventListener[] listeners;
            lock (mutex)
            {
                listeners = eventListeners.ToArray();
            }
            foreach (IEventListener listener in listeners)
            {
                if (listener.Received(this, message))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Ends every send still waiting with the error: a channel failure or Close.
        /// </summary>
        private void EndWaitingSends(Exception exception)
        {
            SendOperation[] waiting;
            lock (mutex)
            {
                waiting = operations.Values.ToArray();
            }
            foreach (SendOperation operation in waiting)
            {
                operation.Complete(null, exception);
            }
        }
        #endregion

        #region Pings
        private void Ping(object state)
        {
            PingSettings settings;
            lock (mutex)
            {
                if (pinging || messageChannel == null)
                {
                    return;
                }
                pinging = true;
                settings = pingSettings;
            }
            BeginSend(new Message(EventMessageFactory, PingMessageName), settings.Timeout, settings.Retries, PingCompleted, null);
        }

        /// <summary>
        /// Any reply, even a fault, shows the panel is there. Nothing is told after Close.
        /// </summary>
        private void PingCompleted(IAsyncResult asyncResult)
        {
            bool answered = ((SendOperation)asyncResult).Reply != null;
            IConnectionStateListener[] listeners;
            lock (mutex)
            {
                pinging = false;
                if (messageChannel == null || online == answered)
                {
                    return;
                }
                online = answered;
                listeners = connectionStateListeners.ToArray();
            }
            foreach (IConnectionStateListener listener in listeners)
            {
                listener.ConnectionState(this, answered);
            }
        }
        #endregion

        /// <summary>
        /// One send: its sequence number, retry timer and outcome.
        /// </summary>
        private sealed class SendOperation : IAsyncResult
        {
            private readonly AdvancedControlPanel panel;
            private readonly int timeout;
            private readonly AsyncCallback callback;
            private readonly ManualResetEvent done = new ManualResetEvent(false);
            private int retries;
            private Timer timer;
            private bool completed;

            internal SendOperation(AdvancedControlPanel panel, IMessage request, int timeout, int retries, AsyncCallback callback, object state)
            {
                this.panel = panel;
                this.Request = request;
                this.timeout = timeout;
                this.retries = retries;
                this.callback = callback;
                this.AsyncState = state;
            }

            internal int Sequence;
            internal IMessage Request { get; }
            internal IMessage Reply { get; private set; }
            internal Exception Error { get; private set; }

            public object AsyncState { get; }
            public WaitHandle AsyncWaitHandle { get { return done; } }
            public bool CompletedSynchronously { get { return false; } }
            public bool IsCompleted { get { return done.WaitOne(0); } }

            internal void Transmit()
            {
                try
                {
                    lock (this)
                    {
                        if (completed)
                        {
                            return;
                        }
                        if (timeout > 0)
                        {
                            timer ??= new Timer(OnTimeout);
                            timer.Change(timeout, Timeout.Infinite);
                        }
                    }
                    panel.Write(this);
                }
                catch (Exception ex)
                {
                    Complete(null, ex);
                }
            }

            private void OnTimeout(object state)
            {
                bool retry;
                lock (this)
                {
                    if (completed)
                    {
                        return;
                    }
                    retry = retries-- > 0;
                }
                if (retry)
                {
                    Transmit();
                }
                else
                {
                    Complete(null, new TimeoutException($"No reply to '{Request.Info?.Id}' within {timeout} ms."));
                }
            }

            internal void Complete(IMessage reply, Exception error)
            {
                lock (this)
                {
                    if (completed)
                    {
                        return;
                    }
                    completed = true;
                    timer?.Dispose();
                    Reply = reply;
                    Error = error;
                }
                panel.Forget(this);
                done.Set();
                if (callback != null)
                {
                    ThreadPool.QueueUserWorkItem(_ => callback(this));
                }
            }
        }
    }
}
