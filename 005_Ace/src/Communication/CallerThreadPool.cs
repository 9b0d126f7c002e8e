using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Ace.Communication
{
    /// <summary>
    /// One thread of its own that runs every call made to a COM data port, so the port is only
    /// ever called from the thread that created it.
    /// </summary>
    internal sealed class CallerThreadPool
    {
        public delegate void WorkItem();

        private readonly object mutex = new object();
        private readonly Queue<Call> calls = new Queue<Call>();
        private readonly Dictionary<WaitHandle, WorkItem> waits = new Dictionary<WaitHandle, WorkItem>();
        private readonly AutoResetEvent wakeUp = new AutoResetEvent(false);
        private Thread thread;

        /// <summary>
        /// Runs the item on the pool's thread and returns once it has run. Its failure is thrown
        /// here.
        /// </summary>
        public void QueueUserWorkItem(WorkItem workItem)
        {
            // A call made from the pool's own thread runs at once; queueing it would wait forever.
            if (Thread.CurrentThread == thread)
            {
                workItem();
                return;
            }

            Call call = new Call();
            call.workItem = workItem;

            lock (mutex)
            {
                Start();
                calls.Enqueue(call);
            }

            wakeUp.Set();
            call.done.Wait();
            call.done.Dispose();

            if (call.error != null)
            {
                ExceptionDispatchInfo.Capture(call.error).Throw();
            }
        }

        /// <summary>
        /// Runs the item on the pool's thread each time the handle is signalled, until the handle
        /// is removed.
        /// </summary>
        public void QueueUserWorkItem(WaitHandle waitHandle, WorkItem workItem)
        {
            lock (mutex)
            {
                Start();
                waits[waitHandle] = workItem;
            }

            wakeUp.Set();
        }

        /// <summary>
        /// Stops running the item registered for the handle. Once a later call has run, the pool
        /// no longer waits on the handle, and it can be closed.
        /// </summary>
        public void QueueUserWorkItem(WaitHandle waitHandle)
        {
            lock (mutex)
            {
                waits.Remove(waitHandle);
            }

            wakeUp.Set();
        }

        private void Start()
        {
            if (thread == null)
            {
                thread = new Thread(Run);
                thread.IsBackground = true;
                thread.TrySetApartmentState(ApartmentState.STA);
                thread.Start();
            }
        }

        private void Run()
        {
            while (true)
            {
                WaitHandle[] handles;
                WorkItem[] workItems;

                lock (mutex)
                {
                    handles = new WaitHandle[waits.Count + 1];
                    workItems = new WorkItem[waits.Count + 1];
                    handles[0] = wakeUp;
                    waits.Keys.CopyTo(handles, 1);
                    waits.Values.CopyTo(workItems, 1);
                }

                int index = WaitHandle.WaitAny(handles);

                if (index > 0)
                {
                    // A manual-reset handle would stay signalled; it is reset before the item runs,
                    // so a signal given while it runs is not lost.
                    (handles[index] as EventWaitHandle)?.Reset();
                    workItems[index]();
                    continue;
                }

                while (true)
                {
                    Call call;

                    lock (mutex)
                    {
                        if (calls.Count == 0)
                        {
                            break;
                        }

                        call = calls.Dequeue();
                    }

                    try
                    {
                        call.workItem();
                    }
                    catch (Exception ex)
                    {
                        call.error = ex;
                    }

                    call.done.Set();
                }
            }
        }

        private sealed class Call
        {
            public WorkItem workItem;
            public Exception error;
            public readonly ManualResetEventSlim done = new ManualResetEventSlim(false);
        }
    }

    /// <summary>
    /// Names channels with a prefix, the process id and a running number.
    /// </summary>
    internal sealed class ChannelNameGenerator
    {
        private readonly string prefix;
        private int counter;

        public ChannelNameGenerator(string prefix)
        {
            this.prefix = prefix;
        }

        public string Next()
        {
            return prefix + Environment.ProcessId + "." + Interlocked.Increment(ref counter);
        }
    }

    /// <summary>
    /// The COM data port that the host hands to AtsCommunicationChannel.TryWrapChannel. The port
    /// signals the wait handle named after its label when data can be read.
    /// </summary>
    public interface IComDataPort
    {
        void SetLabel(string label);

        void ReadBuffer(int size, byte[] buffer, out int read);

        void WriteBuffer(int count, byte[] buffer);

        void Reset();
    }
}
