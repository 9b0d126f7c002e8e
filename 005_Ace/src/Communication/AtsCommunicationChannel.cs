using System;

namespace Ace.Communication
{
    public sealed partial class AtsCommunicationChannel
    {
        private sealed partial class WrapContext
        {
            /// <summary>
            /// Runs on the caller thread pool, so the channel and its port's label are set up on
            /// the thread that makes every later call to the port. An object that is not a COM
            /// data port leaves Wrapped null.
            /// </summary>
            public void Find()
            {
                IComDataPort port = Channel as IComDataPort;

                if (port != null)
                {
                    Wrapped = new AtsCommunicationChannel(port);
                }
            }
        }

        private sealed partial class WriteContext
        {
            /// <summary>
            /// Runs on the caller thread pool. A failure is kept for Write to throw on the
            /// caller's thread.
            /// </summary>
            public void Run()
            {
                try
                {
                    owner.channel.WriteBuffer(count, data);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            }
        }
    }
}
