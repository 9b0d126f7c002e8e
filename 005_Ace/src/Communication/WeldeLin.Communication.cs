/*
 * Defines communication channels that share one base class: a wrapper around an IComDataPort, a
 * serial port, an AT-command modem built on the serial port, a TCP socket, and a UDP endpoint that
 * shares one listener per local port. Each channel sends through Write, hands incoming bytes to
 * DataReceived, and reports errors from background work through ForwardException instead of
 * throwing them on worker threads. The modem sorts incoming bytes into command-mode response lines
 * or data-mode payload. It enters data mode on a CONNECT line and leaves it on a NO CARRIER match
 * or an escape. WriteCommand callers and the reader hand each response over through Monitor.Wait
 * and Pulse on the modem's own mutex. A serial channel must be opened before Write or
 * WriteCommand; afterwards it can be closed and opened again until it is disposed.
 */
using System;
using System.Text;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;

namespace Ace.Communication
{
    public sealed partial class AtsCommunicationChannel : AbstractCommunicationChannel
    {
        /// <summary>
        /// Shared by every wrapper; each constructor takes its next name, which then names both the
        /// event and the port label.
        /// </summary>
        private static readonly ChannelNameGenerator nameGenerator = new ChannelNameGenerator(StringTable.Get(1026248683));
        /// <summary>
        /// One pool shared by all wrappers; wrapping, writing, reading and teardown are all queued
        /// through it.
        /// </summary>
        private static readonly CallerThreadPool callerThreadPool = new CallerThreadPool();

        /// <summary>
        /// Puts the raw channel into a WrapContext and queues its Find method. It returns whatever
        /// Wrapped holds once the queue call returns, which is null unless Find has set it by then.
        /// </summary>
        public static AtsCommunicationChannel TryWrapChannel(object channel)
        {
            WrapContext context = new WrapContext();
            context.Channel = channel;
            context.Wrapped = null;

            callerThreadPool.QueueUserWorkItem(new CallerThreadPool.WorkItem(context.Find));

            return context.Wrapped;
        }

        private readonly string channelName;
        /// <summary>
        /// Manual-reset event named after the channel; it is queued together with QueueNotice when
        /// the channel is built, and queued again when it is disposed.
        /// </summary>
        private readonly EventWaitHandle channelNotice;
        private readonly IComDataPort channel;
        private readonly object incomingMutex = new object();
        /// <summary>
        /// Synchronized because QueueNotice enqueues on a pool thread while IncomingMessageHandler
        /// dequeues on ThreadPool threads; each enqueue queues exactly one handler, so each buffer
        /// is dequeued once.
        /// </summary>
        private readonly Queue incomingBuffers = Queue.Synchronized(new Queue());

        /// <summary>
        /// Private, so instances come only from inside this class. It names the channel, creates
        /// the named event, labels the port, and then registers QueueNotice with the event.
        /// </summary>
        private AtsCommunicationChannel(IComDataPort channel)
        {
            channelName = nameGenerator.Next();
            channelNotice = new EventWaitHandle(false, EventResetMode.ManualReset, channelName);
            this.channel = channel;
            channel.SetLabel(channelName);

            callerThreadPool.QueueUserWorkItem(channelNotice, new CallerThreadPool.WorkItem(QueueNotice));
        }

        /// <summary>
        /// Copies the caller's bytes into a WriteContext so the caller may reuse its buffer, queues
        /// Run, and afterwards rethrows any error Run recorded.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            WriteContext context = new WriteContext();
            context.owner = this;
            context.count = count;
            context.data = new byte[context.count];

            // Throws before anything is queued if offset and count do not fit inside the source
            // buffer.
            Buffer.BlockCopy(buffer, offset, context.data, 0, context.count);

            context.error = null;

            callerThreadPool.QueueUserWorkItem(new CallerThreadPool.WorkItem(context.Run));

            // An error is seen here only if Run stored it before the queue call returned.
            if (context.error != null)
            {
                Delegate dynamicExceptionThrow = Delegate.CreateDelegate(typeof(ThreadStart), context.error, StringTable.Get(1026248607), false, false);

                if (dynamicExceptionThrow != null)
                {
                    dynamicExceptionThrow.DynamicInvoke(new object[0]);
                }

                throw context.error;
            }
        }

        /// <summary>
        /// On explicit disposal the notice event is queued, then Destroy, and only then is the
        /// event closed. The base Dispose runs in the finally block even if any of these throw; the
        /// finalizer path skips them.
        /// </summary>
        protected override void Dispose(bool explicitDispose)
        {
            try {
                if (explicitDispose)
                {
                    callerThreadPool.QueueUserWorkItem(channelNotice);
                    callerThreadPool.QueueUserWorkItem(new CallerThreadPool.WorkItem(Destroy));

                    channelNotice.Close();
                }
            }
            finally
            {
                base.Dispose(explicitDispose);
            }
        }

        /// <summary>
        /// ThreadPool callback whose state is the channel; any other state object is ignored.
        /// </summary>
        private static void IncomingMessageHandler(object wrappedChannel)
        {
            AtsCommunicationChannel thiz = wrappedChannel as AtsCommunicationChannel;

            if (thiz == null)
            {
                return;
            }

            try
            {
                object incomingMutex = thiz.incomingMutex;
                // The dequeue and the delivery share one critical section, so buffers reach
                // DataReceived in the order they were read, even though their handlers may run on
                // different pool threads.
                Monitor.Enter(incomingMutex);

                try
                {
                    byte[] buffer = (byte[])thiz.incomingBuffers.Dequeue();
                    thiz.DataReceived(buffer, 0, buffer.Length);
                }
                finally
                {
                    Monitor.Exit(incomingMutex);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from DataReceived, including those from its subscribers, go to the
                // channel instead of escaping on a pool thread.
                thiz.ForwardException(ex);
            }
        }

        /// <summary>
        /// Makes one read of up to 1024 bytes. For example, a 37-byte read is trimmed to a 37-byte
        /// array, enqueued, and exactly one handler is queued for it.
        /// </summary>
        private void QueueNotice()
        {
            byte[] buffer = new byte[1024];
            int result = 0;

            try
            {
                channel.ReadBuffer(buffer.Length, buffer, out result);
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                ForwardException(ex);
            }

            // result is still 0 when nothing was read or when the read threw before setting it;
            // nothing is queued in either case.
            if (result == 0)
            {
                return;
            }

            Array.Resize<byte>(ref buffer, result);
            incomingBuffers.Enqueue(buffer);
            ThreadPool.QueueUserWorkItem(IncomingMessageHandler, this);
        }

        /// <summary>
        /// Queued by Dispose after the notice event, so the port is reset on the pool and not on
        /// the disposing thread.
        /// </summary>
        private void Destroy()
        {
            channel.Reset();
        }

        private sealed partial class WrapContext
        {
            /// <summary>
            /// Channel is what TryWrapChannel passes in; Wrapped is what Find sets and the caller
            /// gets back.
            /// </summary>
            public AtsCommunicationChannel Wrapped;
            public object Channel;
        }

        private sealed partial class WriteContext
        {
            /// <summary>
            /// Carries the copied bytes to Run and brings back any exception Run captured.
            /// </summary>
            public AtsCommunicationChannel owner;
            public int count;
            public byte[] data;
            public Exception error;
        }
    }

    public partial class ModemChannel : SerialPortChannel
    {
        /// <summary>
        /// Bounds for EscapePromptDelay in milliseconds, both inclusive; 0 turns the guard sleep
        /// off.
        /// </summary>
        public const Int32 MinimumEscapePromptDelay = 0;
        public const Int32 MaximumEscapePromptDelay = 4000;

        /// <summary>
        /// Scans data-mode bytes for failureResponse; it is reset each time data mode starts.
        /// </summary>
        private readonly ResponseMatcher responseMatcher = new ResponseMatcher();
        /// <summary>
        /// Collects command-mode bytes into responses. Read returns a negative value when no
        /// response is complete yet; otherwise Flush hands over the completed response.
        /// </summary>
        private readonly ReceiveBuffer receiveBuffer = new ReceiveBuffer();
        /// <summary>
        /// Hides the base mutex. This one guards awaitingResponse and echoedBuffer and is the
        /// monitor for Wait and Pulse; the base one guards the port. When both are needed, the base
        /// one is taken first.
        /// </summary>
        private new readonly object internalMutex = new object();
        /// <summary>
        /// Serializes WriteCommand and data-mode Write, so a command can never interleave with
        /// payload bytes.
        /// </summary>
        private readonly object writeMutex = new object();

        /// <summary>
        /// Backing fields changed only through the compare-exchange accessors below.
        /// </summary>
        private EventHandler<ModemLineEventArgs> lineEvent;
        private EventHandler<ModemEchoEventArgs> echoEvent;

        /// <summary>
        /// Default guard time of 1000 ms before the +++ escape.
        /// </summary>
        private Int32 escapePromptDelay = 1000;
        /// <summary>
        /// True only while WriteCommand or EscapeDataLink is waiting; the reader hands a line over
        /// only while it is set.
        /// </summary>
        private Boolean awaitingResponse;
        /// <summary>
        /// Last response handed from the reader to a waiting thread; EscapeDataLink clears it after
        /// reading it.
        /// </summary>
        private Byte[] echoedBuffer;
        /// <summary>
        /// Set by a CONNECT line; cleared by Open, by a NO CARRIER match and by EscapeDataLink.
        /// </summary>
        private Boolean inDataMode;
        /// <summary>
        /// Time of the last data write, or of entering data mode, in Environment.TickCount
        /// milliseconds; EscapeDataLink measures its guard time from it.
        /// </summary>
        private Int32 lastDataLinkWriteTimestamp;

        /// <summary>
        /// Subscribing works without a lock. The handler is combined with a snapshot and published
        /// only if the field still holds that snapshot. If another thread changed the field in
        /// between, the loop retries with the newer value, so concurrent subscribers are not lost.
        /// </summary>
        public event EventHandler<ModemLineEventArgs> OnLine
        {
            add
            {
                EventHandler<ModemLineEventArgs> oldEvent = lineEvent;
                EventHandler<ModemLineEventArgs> capturedEvent;

                do
                {
                    capturedEvent = oldEvent;
                    EventHandler<ModemLineEventArgs> newEvent = (EventHandler<ModemLineEventArgs>)Delegate.Combine(capturedEvent, value);
                    oldEvent = Interlocked.CompareExchange(ref lineEvent, newEvent, capturedEvent);
                }
                while (oldEvent != capturedEvent);
            }
            remove
            {
                EventHandler<ModemLineEventArgs> oldEvent = lineEvent;
                EventHandler<ModemLineEventArgs> capturedEvent;

                do
                {
                    capturedEvent = oldEvent;
                    EventHandler<ModemLineEventArgs> newEvent = (EventHandler<ModemLineEventArgs>)Delegate.Remove(capturedEvent, value);
                    oldEvent = Interlocked.CompareExchange(ref lineEvent, newEvent, capturedEvent);
                }
                while (oldEvent != capturedEvent);
            }
        }

        /// <summary>
        /// Uses the same lock-free retry loop as OnLine, applied to the echo handler.
        /// </summary>
        public event EventHandler<ModemEchoEventArgs> OnEcho
        {
            add
            {
                EventHandler<ModemEchoEventArgs> oldEvent = echoEvent;
                EventHandler<ModemEchoEventArgs> capturedEvent;

                do
                {
                    capturedEvent = oldEvent;
                    EventHandler<ModemEchoEventArgs> newEvent = (EventHandler<ModemEchoEventArgs>)Delegate.Combine(capturedEvent, value);
                    oldEvent = Interlocked.CompareExchange(ref echoEvent, newEvent, capturedEvent);
                }
                while (oldEvent != capturedEvent);
            }
            remove
            {
                EventHandler<ModemEchoEventArgs> oldEvent = echoEvent;
                EventHandler<ModemEchoEventArgs> capturedEvent;

                do
                {
                    capturedEvent = oldEvent;
                    EventHandler<ModemEchoEventArgs> newEvent = (EventHandler<ModemEchoEventArgs>)Delegate.Remove(capturedEvent, value);
                    oldEvent = Interlocked.CompareExchange(ref echoEvent, newEvent, capturedEvent);
                }
                while (oldEvent != capturedEvent);
            }
        }

        /// <summary>
        /// Values outside 0 to 4000 throw; for example, 4001 throws ArgumentException and the old
        /// delay is kept.
        /// </summary>
        public Int32 EscapePromptDelay
        {
            get
            {
                return escapePromptDelay;
            }
            set
            {
                if (value < MinimumEscapePromptDelay || value > MaximumEscapePromptDelay)
                {
                    throw new ArgumentException(Errors.InvalidArgument(), StringTable.Get(1026248638));
                }

                escapePromptDelay = value;
            }
        }

        /// <summary>
        /// Returns true if a response line arrived within timeout milliseconds and false otherwise.
        /// The line itself is left in echoedBuffer. While this waits, writeMutex and the port mutex
        /// stay held, so other writes and Close block until it returns.
        /// </summary>
        public Boolean WriteCommand(String command, Int32 timeout)
        {
            // This encoding uses an exception fallback, so a character above U+00FF throws here
            // before anything is sent.
            Byte[] commandBytes = SerialPortChannel.Iso88591Encoding.GetBytes(command);

            // Ends with [\r], writes the "AT[X][\r]" string, thus validating we do commands only

            if (!IsAtCommand(commandBytes))
            {
                throw new ArgumentException(Errors.InvalidArgument());
            }

            // The locks are taken in the order that Write (writeMutex, then the port's mutex) and
            // Close or Dispose (the port's mutex, then this one's) take them.
            lock (writeMutex)
            {
                lock (base.internalMutex)
                lock (internalMutex)
                {
                    // In data mode only a five-byte command with H0 in positions 2 and 3 is
                    // allowed, such as "ATH0\r" or "atH0\r". The modem escapes to command mode
                    // before sending it. "ATH1\r" throws, and so does "ath0\r", because the H
                    // check is uppercase only.
                    if (inDataMode)
                    {
                        if (commandBytes.Length != 5 || commandBytes[2] != 'H' || commandBytes[3] != '0')
                        {
                            throw new InvalidOperationException(Errors.InvalidChannelInDataMode());
                        }

                        // internalMutex is already held and Monitor is reentrant, so
                        // EscapeDataLink can take it again and wait up to 3 s for OK.
                        EscapeDataLink();
                    }

                    base.Write(commandBytes, 0, commandBytes.Length);
                    // The flag is set while internalMutex is still held. The reader thread cannot
                    // pulse until Wait releases the lock, so the reply cannot slip in before the
                    // wait starts. It is cleared when the wait ends, so later lines are not stored.
                    awaitingResponse = true;
                    try
                    {
                        // Wait releases only internalMutex. The reader needs only that lock to
                        // pulse, while writeMutex and the base mutex stay held for the whole wait.
                        return Monitor.Wait(internalMutex, timeout);
                    }
                    finally
                    {
                        awaitingResponse = false;
                    }
                }
            }
        }

        /// <summary>
        /// Payload is accepted only in data mode; in command mode this throws, and commands must go
        /// through WriteCommand.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (writeMutex)
            {
                if (!inDataMode)
                {
                    throw new InvalidOperationException(Errors.ChannelNotOpen());
                }

                base.Write(buffer, offset, count);
                // Stamped after each write so the next escape can wait out the guard time.
                lastDataLinkWriteTimestamp = Environment.TickCount;
            }
        }

        /// <summary>
        /// The port is opened first; the modem then starts in command mode with an empty receive
        /// buffer. These resets run after the base lock has been released.
        /// </summary>
        protected internal override void InternalOpen(SerialPort serialPort)
        {
            base.InternalOpen(serialPort);
            inDataMode = false;
            receiveBuffer.Reset();
        }

        /// <summary>
        /// Called with the port mutex held, from Close or an explicit Dispose. If a call is up, it
        /// escapes and hangs up before the port closes.
        /// </summary>
        protected internal override void InternalClose(Boolean explicitClose)
        {
            if (inDataMode)
            {
                EscapeDataLink();

                Byte[] atH0 = new Byte[] { (Byte)'A', (Byte)'T', (Byte)'H', (Byte)'0', (Byte)'\r' };
                // Uses InternalWrite rather than Write: Dispose sets disposed before closing, so
                // Write would throw ObjectDisposedException at this point.
                InternalWrite(atH0, 0, atH0.Length);
            }

            base.InternalClose(explicitClose);
        }

        /// <summary>
        /// Parses the read in slices. Each matcher reports how many bytes it consumed, and the rest
        /// is parsed again in whatever mode is now current, so a CONNECT line and payload in one
        /// read are split between the two matchers. Each pass must consume at least one byte for
        /// the loop to end.
        /// </summary>
        protected internal override void OnData(object sender, CommunicationChannelDataReceivedEventArgs eventArgs)
        {
            Byte[] buffer = eventArgs.Buffer;
            Int32 offset = eventArgs.Offset;
            Int32 count = eventArgs.Count;

            while (count > 0)
            {
                Int32 matched = inDataMode
                    ? MatchDataLink(buffer, offset, count)
                    : MatchCommandMode(buffer, offset, count);

                offset += matched;
                count -= matched;
            }
        }

        /// <summary>
        /// Accepts at least three bytes that start with "AT" or "at", not a mixed case, and end
        /// with '\r', with only bytes 33 to 126 in between. "AT\r" passes; "At\r" and "AT D\r"
        /// fail.
        /// </summary>
        private static Boolean IsAtCommand(Byte[] buffer)
        {
            if (buffer.Length < 3)
            {
                return false;
            }

            if ((buffer[0] != 'A' || buffer[1] != 'T') && (buffer[0] != 'a' || buffer[1] != 't'))
            {
                return false;
            }

            if (buffer[buffer.Length - 1] != '\r')
            {
                return false;
            }

            for (Int32 i = 2; i < buffer.Length - 1; i++)
            {
                if (buffer[i] <= 32 || buffer[i] >= 127)  // A command has no spaces and no unprintables
                {
                    return false;
                }
            }

            return true;
        }

        private Int32 MatchDataLink(byte[] buffer, int offset, int count)
        {
            // A negative value means no failure response was found, so the whole slice is payload.
            Int32 matched = responseMatcher.IndexOf(buffer, offset, count);

            if (matched < 0)
            {
                DataReceived(buffer, offset, count);
                return count;
            }

            // Worked trace with offset 0 and matched 25: dataLength is 25-10-1 = 14, bytes 0 to 13
            // go to DataReceived, and 24 is returned. The loop in OnData then passes the bytes
            // from index 24 on to command mode.
            Int32 dataLength = matched - ResponseMatcher.failureResponse.Length - 1;

            if (dataLength > offset)
            {
                DataReceived(buffer, offset, dataLength - offset);
            }

            // Cleared before returning, so the rest of the slice is parsed in command mode.
            inDataMode = false;

            Thread.MemoryBarrier();
            receiveBuffer.Reset();
            // The barrier orders the mode change before the reset. The buffer is then primed with
            // the failure text, so command-mode parsing continues as if those bytes had just
            // arrived.
            receiveBuffer.Read(ResponseMatcher.failureResponse, 0, ResponseMatcher.failureResponse.Length);

            FireEvent(lineEvent, ModemLineEventArgs.Offline);

            return (matched - 1) - offset;
        }

        private Int32 MatchCommandMode(byte[] buffer, int offset, int count)
        {
            // A negative result means the bytes were buffered without completing a response, so
            // the whole slice counts as consumed.
            Int32 matched = receiveBuffer.Read(buffer, offset, count);

            if (matched < 0)
            {
                return count;
            }

            Byte[] response = receiveBuffer.Flush();

            // Empty responses, such as blank lines, are consumed and otherwise ignored.
            if (response.Length == 0)
            {
                return matched - offset;
            }

            // Lines beginning "AT" or "at" are treated as the modem echoing the command back and
            // are never handed to a waiter.
            Boolean isCommandEcho = response.Length >= 2 && ((response[0] == 'A' && response[1] == 'T') || (response[0] == 'a' && response[1] == 't'));

            // Pulse must be called with the monitor held. OnEcho fires only for lines handed to a
            // waiting caller, not for unsolicited ones.
            lock (internalMutex)
            {
                if (awaitingResponse && !isCommandEcho)
                {
                    echoedBuffer = response;
                    Monitor.Pulse(internalMutex);

                    FireEvent(echoEvent, new ModemEchoEventArgs(response));
                }
            }

            // A line counts as a connection when it is 7 to 254 bytes long, starts with CONNECT,
            // and ends there or continues with a space. "CONNECT 9600" enters data mode;
            // "CONNECTED" does not.
            if (response.Length >= 7 && response.Length < 255 && response[0] == 'C' && response[1] == 'O' && response[2] == 'N' && response[3] == 'N' && response[4] == 'E' && response[5] == 'C' && response[6] == 'T')
            {
                if (response.Length == 7 || response[7] == ' ')
                {
                    inDataMode = true;
                    // Counts as a data write, so an escape right after connecting still waits out
                    // the full guard time.
                    lastDataLinkWriteTimestamp = Environment.TickCount;

                    Thread.MemoryBarrier();
                    // Clears any partial match left from an earlier call before new payload is
                    // scanned.
                    responseMatcher.Reset();

                    FireEvent(lineEvent, ModemLineEventArgs.Online);
                }
            }

            return matched - offset;
        }

        /// <summary>
        /// The handler is the snapshot passed in, so with no subscribers this returns at once.
        /// Otherwise the handler runs on a Task, off the reader thread, so a slow handler does not
        /// hold up parsing.
        /// </summary>
        private void FireEvent<T>(EventHandler<T> handler, T result) where T : EventArgs
        {
            AsyncEventRaiser<T> raiser = new AsyncEventRaiser<T>();
            raiser.handler = handler;
            raiser.owner = this;

            if (raiser.handler == null)
            {
                return;
            }

            // Ending the call in the callback collects any exception the handler threw and
            // forwards it.
            AsyncCallback callback = new AsyncCallback(raiser.OnEndInvoke);

            try
            {
                // Task implements IAsyncResult, so the finished task can be passed straight to the
                // callback.
                Task.Run(() => raiser.handler(this, result)).ContinueWith(task => callback(task));
            }
            catch (Exception ex)
            {
                ForwardException(ex);
            }
        }

        /// <summary>
        /// Holds internalMutex for the whole escape: it clears data mode, waits out the guard time,
        /// sends +++, and then waits for OK. It returns without an error whether OK arrives or not.
        /// </summary>
        private void EscapeDataLink()
        {
            lock (internalMutex)
            {
                inDataMode = false;

                if (escapePromptDelay > 0)
                {
                    // Guard time before the escape. With a 1000 ms delay and a last data write 300
                    // ms ago, this sleeps 700 ms; a write in the same tick sleeps the whole delay.
                    Int32 elapsed = Environment.TickCount - lastDataLinkWriteTimestamp;

                    // A negative elapsed value, which can happen after TickCount wraps, skips the
                    // sleep, as does any elapsed time at or beyond the delay.
                    if (elapsed >= 0 && elapsed < escapePromptDelay)
                    {
                        Thread.Sleep(escapePromptDelay - elapsed);
                    }
                }

                Byte[] escape = new Byte[] { (Byte)'+', (Byte)'+', (Byte)'+' };

                InternalWrite(escape, 0, escape.Length);

                try
                {
                    Int32 start = Environment.TickCount;
                    Int32 end = start + 3000;

                    // Set while the mutex is still held, so the reader cannot hand a line over
                    // before the wait starts.
                    awaitingResponse = true;

                    // The wait shrinks with time: a non-OK line after 1200 ms sets start to now,
                    // leaving about 1800 ms before the 3000 ms deadline. The loop ends on OK or on
                    // a wait that times out.
                    while (Monitor.Wait(internalMutex, end - start))
                    {
                        // The reader sets this just before it pulses.
                        Byte[] echo = echoedBuffer;
                        echoedBuffer = null;

                        if (echo.Length == 2 && echo[0] == 'O' && echo[1] == 'K')
                        {
                            break;
                        }

                        start = Environment.TickCount;
                    }
                }
                finally
                {
                    awaitingResponse = false;
                }
            }
        }

        /// <summary>
        /// Holds a handler and its channel for one asynchronous event raise.
        /// </summary>
        private sealed class AsyncEventRaiser<T> where T : EventArgs
        {
            public EventHandler<T> handler;
            public ModemChannel owner;

            internal void OnEndInvoke(IAsyncResult ar)
            {
                try
                {
                    ((Task)ar).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    owner.ForwardException(ex);
                }
            }
        }

        private sealed partial class ReceiveBuffer
        {
            private int head;
            private int tail;
            private int mark;
            /// <summary>
            /// Fixed 4096-byte store for command-mode bytes; head, tail and mark are indexes into
            /// it.
            /// </summary>
            private readonly byte[] buffer = new byte[4096];
        }

        private sealed partial class ResponseMatcher
        {
            /// <summary>
            /// Kept between calls and cleared by Reset when data mode starts.
            /// </summary>
            private int matchIndex;

            /// <summary>
            /// The ten bytes of "NO CARRIER"; MatchDataLink relies on their count.
            /// </summary>
            internal static readonly byte[] failureResponse = new byte[] { (byte)'N', (byte)'O', (byte)' ', (byte)'C', (byte)'A', (byte)'R', (byte)'R', (byte)'I', (byte)'E', (byte)'R' };
        }
    }

    /// <summary>
    /// Carries one modem response line as text.
    /// </summary>
    public class ModemEchoEventArgs : EventArgs
    {
        private String echo;

        public ModemEchoEventArgs(String echo)
        {
            this.echo = echo;
        }

        /// <summary>
        /// Code page 28591 maps each byte to the character with the same value, so every byte array
        /// decodes.
        /// </summary>
        internal ModemEchoEventArgs(Byte[] buffer)
            : this(Encoding.GetEncoding(28591).GetString(buffer))
        { }

        public String Echo
        {
            get
            {
                return echo;
            }
        }
    }

    public class ModemLineEventArgs : EventArgs
    {
        /// <summary>
        /// Shared, read-only instances; dataMode is set only in the constructor, so passing the
        /// same instance to every subscriber is harmless.
        /// </summary>
        public static readonly ModemLineEventArgs Online = new ModemLineEventArgs(true);
        public static readonly ModemLineEventArgs Offline = new ModemLineEventArgs(false);

        private Boolean dataMode;

        public ModemLineEventArgs(Boolean dataMode)
        {
            SetDataMode(dataMode);
        }

        public Boolean DataMode
        {
            get
            {
                return dataMode;
            }
        }

        private void SetDataMode(Boolean dataMode)
        {
            this.dataMode = dataMode;
        }
    }

    public class SerialPortChannel : AbstractCommunicationChannel
    {
        /// <summary>
        /// Exception fallbacks both ways, so encoding a character above U+00FF throws instead of
        /// sending a substitute.
        /// </summary>
        internal static readonly Encoding Iso88591Encoding = Encoding.GetEncoding(28591, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);

        /// <summary>
        /// Guards serialPort and sequencer; ModemChannel locks it as base.internalMutex before its
        /// own mutex.
        /// </summary>
        private protected readonly object internalMutex = new object();
        /// <summary>
        /// Created once; it is attached to each new sequencer on open and detached on an explicit
        /// close.
        /// </summary>
        private readonly ICommunicationChannelListener parser;
        private Boolean disposed;
        private SerialPort serialPort;
        private CommunicationChannelSequencer sequencer;

        public SerialPortChannel()
        {
            // OnData is virtual, so the delegate calls the subclass override; a ModemChannel
            // therefore gets every read through its own parser.
            parser = new CommunicationChannelListener(OnData, DispatcherExceptionCaught);
        }

        /// <summary>
        /// Every overload checks for disposal, builds a SerialPort from its arguments, and hands it
        /// to InternalOpen, which refuses a second open.
        /// </summary>
        public void Open(string portName)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(StringTable.Get(1026248490));
            }

            SerialPort port = new SerialPort(portName);
            InternalOpen(port);
        }

        public void Open(string portName, int baudRate)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(StringTable.Get(1026248490));
            }

            SerialPort port = new SerialPort(portName, baudRate);
            InternalOpen(port);
        }

        public void Open(string portName, int baudRate, Parity parity)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(StringTable.Get(1026248490));
            }

            // The cast is valid because each nested enum member is defined as the matching
            // System.IO.Ports value.
            SerialPort port = new SerialPort(portName, baudRate, (System.IO.Ports.Parity)parity);
            InternalOpen(port);
        }

        public void Open(string portName, int baudRate, System.IO.Ports.Parity parity)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(StringTable.Get(1026248490));
            }

            SerialPort port = new SerialPort(portName, baudRate, parity);
            InternalOpen(port);
        }

        public void Open(string portName, int baudRate, Parity parity, int dataBits)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(StringTable.Get(1026248490));
            }

            SerialPort port = new SerialPort(portName, baudRate, (System.IO.Ports.Parity)parity, dataBits);
            InternalOpen(port);
        }

        public void Open(string portName, int baudRate, System.IO.Ports.Parity parity, int dataBits)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(StringTable.Get(1026248490));
            }

            SerialPort port = new SerialPort(portName, baudRate, parity, dataBits);
            InternalOpen(port);
        }

        public void Open(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(StringTable.Get(1026248490));
            }

            SerialPort port = new SerialPort(portName, baudRate, (System.IO.Ports.Parity)parity, dataBits, (System.IO.Ports.StopBits)stopBits);
            InternalOpen(port);
        }

        public void Open(string portName, int baudRate, System.IO.Ports.Parity parity, int dataBits, System.IO.Ports.StopBits stopBits)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(StringTable.Get(1026248490));
            }

            SerialPort port = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
            InternalOpen(port);
        }

        /// <summary>
        /// Throws if the channel is disposed or not open. After closing, serialPort is null, so the
        /// same object can be opened again.
        /// </summary>
        public void Close()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(StringTable.Get(1026248490));
            }

            lock (internalMutex)
            {
                if (serialPort == null)
                {
                    throw new InvalidOperationException(Errors.ChannelNotOpen());
                }

                InternalClose(true);
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(StringTable.Get(1026248490));
            }

            InternalWrite(buffer, offset, count);
        }

        /// <summary>
        /// The sequencer is used under the mutex, so a concurrent close cannot dispose it partway
        /// through a write.
        /// </summary>
        protected internal void InternalWrite(byte[] buffer, int offset, int count)
        {
            lock (internalMutex)
            {
                if (sequencer == null)
                {
                    throw new InvalidOperationException(Errors.ChannelNotOpen());
                }

                sequencer.Write(buffer, offset, count);
            }
        }

        /// <summary>
        /// Only one port can be open at a time. DTR and RTS are raised, a single received byte is
        /// enough to signal data, reads time out after 1000 ms, and writes never time out.
        /// </summary>
        protected internal virtual void InternalOpen(SerialPort serialPort)
        {
            lock (internalMutex)
            {
                if (this.serialPort != null)
                {
                    throw new InvalidOperationException(Errors.ChannelAlreadyOpen());
                }

                serialPort.DtrEnable = true;
                serialPort.RtsEnable = true;
                serialPort.ReceivedBytesThreshold = 1;
                serialPort.ReadTimeout = 1000;
                serialPort.WriteTimeout = -1;

                serialPort.Open();

                serialPort.Encoding = SerialPortChannel.Iso88591Encoding;

                Stream stream = serialPort.BaseStream;

                // Stored only after Open succeeds, so a failed open leaves the channel closed and
                // Open can be tried again.
                this.serialPort = serialPort;
                // The stream is wrapped in a sequencer with a 4096-byte buffer, and the parser is
                // attached so reads reach OnData.
                sequencer = new CommunicationChannelSequencer(stream, false, 4096);
                sequencer.AddListener(parser);
            }
        }

        protected internal virtual void InternalClose(Boolean explicitClose)
        {
            // The exchange hands the sequencer to exactly one caller; a second close finds null
            // and skips this block.
            CommunicationChannelSequencer sequencer = Interlocked.Exchange(ref this.sequencer, null);

            if (sequencer != null)
            {
                if (explicitClose)
                {
                    // The parser is detached only on an explicit close; the finalizer path just
                    // disposes the sequencer.
                    sequencer.RemoveListener(parser);
                }

                sequencer.Dispose();
            }

            // The port is likewise taken once and disposed if it was present.
            Interlocked.Exchange(ref serialPort, null)?.Dispose();
        }

        /// <summary>
        /// The default passes bytes straight through; ModemChannel overrides this to parse them.
        /// </summary>
        protected internal virtual void OnData(object sender, CommunicationChannelDataReceivedEventArgs eventArgs)
        {
            DataReceived(eventArgs.Buffer, eventArgs.Offset, eventArgs.Count);
        }

        protected override void Dispose(bool explicitDispose)
        {
            try
            {
                // The flag and the barrier come first, so a concurrent Open or Write sees the
                // disposal before the port is closed. A second Dispose leaves the flag set, and
                // InternalClose then finds nothing to release.
                if (explicitDispose && !disposed)
                {
                    disposed = true;
                    Thread.MemoryBarrier();
                }
            }
            finally
            {
                if (explicitDispose)   // only assume this object was THE user-managed object for the channel
                {
                    lock (internalMutex)
                    {
                        InternalClose(explicitDispose);
                    }
                }
                else
                {
                    InternalClose(explicitDispose);
                }

                base.Dispose(explicitDispose);
            }
        }

        private static object ConvertToEnum(Type enumType, object value)
        {
            if (value?.GetType() != enumType)
            {
                return value is String ? Enum.Parse(enumType, (String)value, true) : Enum.ToObject(enumType, value);
            }

            return value;
        }

        /// <summary>
        /// An exception object that is not an Exception is forwarded as null.
        /// </summary>
        private void DispatcherExceptionCaught(object sender, UnhandledExceptionEventArgs eventArgs)
        {
            ForwardException(eventArgs.ExceptionObject as Exception);
        }

        /// <summary>
        /// Mirrors System.IO.Ports.Parity value for value, so the casts in the Open overloads keep
        /// every member.
        /// </summary>
        public enum Parity
        {
            None   = System.IO.Ports.Parity.None,
            Odd    = System.IO.Ports.Parity.Odd,
            Even   = System.IO.Ports.Parity.Even,
            Mark   = System.IO.Ports.Parity.Mark,
            Space  = System.IO.Ports.Parity.Space,
        }

        /// <summary>
        /// Mirrors System.IO.Ports.StopBits value for value, for the same casts.
        /// </summary>
        public enum StopBits
        {
            None          = System.IO.Ports.StopBits.None,
            One           = System.IO.Ports.StopBits.One,
            Two           = System.IO.Ports.StopBits.Two,
            OnePointFive  = System.IO.Ports.StopBits.OnePointFive
        }
    }

    /// <summary>
    /// Keeps one receive outstanding at a time. Each completed read is delivered, and then the next
    /// receive is started.
    /// </summary>
    public class TcpCommunicationChannel : AbstractCommunicationChannel
    {
        private readonly Socket socket;
        /// <summary>
        /// Reused by every receive; the next receive starts only after DataReceived returns, so
        /// subscribers must finish with the bytes before returning.
        /// </summary>
        private readonly byte[] readBuffer = new byte[4096];

        public TcpCommunicationChannel(IPAddress address, int port)
        {
            // InterNetwork limits this socket to IPv4.
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Connect(address, port);
            }
            catch
            {
                // A connect that fails leaves no channel to dispose, so the socket is released here.
                socket.Dispose();
                throw;
            }

            Listen();
        }

        public TcpCommunicationChannel(string host, int port)
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Connect(host, port);
            }
            catch
            {
                // A connect that fails leaves no channel to dispose, so the socket is released here.
                socket.Dispose();
                throw;
            }

            Listen();
        }

        /// <summary>
        /// Uses an already connected socket as given and disposes it when the channel is explicitly
        /// disposed.
        /// </summary>
        public TcpCommunicationChannel(Socket socket)
        {
            this.socket = socket;
            Listen();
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

        /// <summary>
        /// A result of 0 means the peer closed the connection, so no further receive is started.
        /// Errors, including a receive ending after the socket was disposed, go to
        /// ForwardException.
        /// </summary>
        private void OnData(IAsyncResult ar)
        {
            try
            {
                int result = socket.EndReceive(ar);

                if (result > 0)
                {
                    DataReceived(readBuffer, 0, result);

                    Listen();
                }
            }
            catch (Exception ex)
            {
                ForwardException(ex);
            }
        }

        private void Listen()
        {
            socket.BeginReceive(readBuffer, 0, readBuffer.Length, SocketFlags.None, OnData, socket);
        }
    }

    public partial class UdpCommunicationChannel : AbstractCommunicationChannel
    {
        /// <summary>
        /// Null while the channel is closed; mutex guards it and destination.
        /// </summary>
        private SharedUdpListener listener;
        private IPEndPoint destination;
        private object mutex = new object();

        /// <summary>
        /// destination is null until Open has run, so calling this earlier throws
        /// NullReferenceException.
        /// </summary>
        internal IPAddress GetRemoteAddress()
        {
            return destination.Address;
        }

        /// <summary>
        /// Throws IOException when closed. The listener is given its own copy of the bytes, so the
        /// caller can reuse its buffer.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (mutex)
            {
                if (listener == null)
                {
                    throw new IOException(Errors.ChannelNotOpen());
                }

                byte[] data = new byte[count];
                Buffer.BlockCopy(buffer, offset, data, 0, count);

                listener.Send(data, destination);
            }
        }

        public void Open(string hostName, int destinationPort, int receivePort)
        {
            // Resolves outside the lock and uses the first address returned.
            IPAddress address = Dns.GetHostAddresses(hostName)[0];

            lock (mutex)
            {
                if (listener != null)
                {
                    throw new InvalidOperationException(Errors.ChannelAlreadyOpen());
                }

                destination = new IPEndPoint(address, destinationPort);
                // Registers this channel for receivePort; the static table in SharedUdpListener
                // lets several channels share one local port.
                listener = SharedUdpListener.Add(receivePort, this);
            }
        }

        /// <summary>
        /// Calling this twice does no harm: listener is cleared before the channel is removed, so a
        /// second call finds null and does nothing.
        /// </summary>
        public void Close()
        {
            lock (mutex)
            {
                SharedUdpListener tmp = listener;
                if (tmp != null)
                {
                    listener = null;
                    tmp.Remove(this);
                }
            }
        }

        /// <summary>
        /// Each received datagram is delivered whole, from offset 0.
        /// </summary>
        internal void OnDatagramReceived(byte[] buffer)
        {
            DataReceived(buffer, 0, buffer.Length);
        }

        protected override void Dispose(bool explicitDispose)
        {
            try
            {
                if (explicitDispose)
                {
                    // Explicit disposal closes the channel, so it is unregistered from its shared
                    // listener.
                    Close();
                }
            }
            finally
            {
                base.Dispose(explicitDispose);
            }
        }

        private sealed partial class SharedUdpListener : IDisposable
        {
            /// <summary>
            /// Static, so there is one listener per local port across all channels.
            /// </summary>
            private static readonly IDictionary<int, SharedUdpListener> ports = new Dictionary<int, SharedUdpListener>();

            /// <summary>
            /// Keyed by IPAddress; the values are weak references, so an entry does not by itself
            /// keep its target from being collected.
            /// </summary>
            private readonly IDictionary<IPAddress, WeakReference> addresses = new Dictionary<IPAddress, WeakReference>();
            private readonly int port;
            /// <summary>
            /// A weak reference to this listener, passed as the state of each receive.
            /// </summary>
            private readonly WeakReference reference;
            private readonly UdpClient client;
            private readonly object clientMutex;

            public SharedUdpListener(int port)
            {
                clientMutex = new object();

                this.port = port;
                this.reference = new WeakReference(this);

                // Binds the local port; if the port is already in use, the constructor throws and
                // no listener is created.
                client = new UdpClient(this.port);

                // The first receive starts as soon as the client exists; OnClientData gets the
                // weak reference as its state.
                client.BeginReceive(new AsyncCallback(OnClientData), reference);
            }

            /// <summary>
            /// Standard dispose pattern: it runs the explicit cleanup, then suppresses
            /// finalization.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);

                GC.SuppressFinalize(this);
            }
        }
    }
}
