/*
 * Runs a background loop that reconnects the alarm center on request and ends when it is stopped.
 * Stop and StartReconnect each cancel their own token source. Execute waits on a token linked to
 * both, with each wait bounded by the timeout, and then checks which one fired. After a successful
 * reconnect it creates a fresh reconnect source, so later waits block again until the next
 * StartReconnect call.
 */
using LANBENEX.Managed.Common.Ats.AlarmCenter;
using LANBENEX.Managed.Common.Ats.AlarmCenter.Command;
using System;
using System.Threading;

namespace LANBENEX.Managed.Common.Ats
{
    internal class AtsAlarmCenterConnectionThread : BaseThread
    {
        private readonly AtsAlarmCenter atsAlarmCenter;
        private readonly int timeoutMilliseconds;
        private readonly CancellationTokenSource stopTokenSource;
        /// <summary>
        /// The stop source is never replaced, so this token stays valid for the whole life of the
        /// thread.
        /// </summary>
        private CancellationToken stopToken;

        /// <summary>
        /// This source is a one-shot signal. It is replaced after each successful reconnect, which
        /// re-arms it for the next StartReconnect call.
        /// </summary>
        private CancellationTokenSource reconnectTokenSource;
        private CancellationToken reconnectToken;

        internal AtsAlarmCenterConnectionThread(AtsAlarmCenter atsAlarmCenter, int timeoutMilliseconds)
        {
            this.atsAlarmCenter = atsAlarmCenter;
            this.timeoutMilliseconds = timeoutMilliseconds;
            this.stopTokenSource = new CancellationTokenSource();
            this.stopToken = stopTokenSource.Token;

            this.CreateReconnectCancellationToken();
        }

        private void CreateReconnectCancellationToken()
        {
            this.reconnectTokenSource = new CancellationTokenSource();
            this.reconnectToken = reconnectTokenSource.Token;
        }

        public override void Stop()
        {
            this.stopTokenSource.Cancel();
        }

        /// <summary>
        /// Cancelling a source that is already cancelled changes nothing, so repeated calls before
        /// the thread reacts lead to one reconnect.
        /// </summary>
        public void StartReconnect()
        {
            reconnectTokenSource.Cancel();
        }

        protected override void Execute()
        {
            try
            {
                while (!stopToken.IsCancellationRequested)
                {
                    // The linked source is rebuilt on every pass because reconnectToken may have
                    // been replaced since the last pass. Disposing the linked source does not
                    // cancel either parent.
                    using (CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(stopToken, reconnectToken))
                    {
                        // WaitOne returns false on timeout when neither token is cancelled, and
                        // the loop then simply waits again. The timeout therefore limits a single
                        // wait, not the loop.
                        if (linkedCts.Token.WaitHandle.WaitOne(this.timeoutMilliseconds))
                        {
                            // Stop is checked before reconnect, so a stop request wins when both
                            // tokens are cancelled.
                            if (stopToken.IsCancellationRequested)
                            {
                                return;
                            }

                            if (reconnectToken.IsCancellationRequested)
                            {
                                // Locking the alarm center keeps the disconnect and connect from
                                // interleaving with any other code that locks the same instance.
                                lock (atsAlarmCenter)
                                {
                                    try
                                    {
                                        atsAlarmCenter.Disconnect();
                                        atsAlarmCenter.Connect(AtsAlarmCenter.ConnectionEstablishingType.Sync, out bool connected);

                                        // When the connect fails, the reconnect token stays
                                        // cancelled. The next wait then returns at once and the
                                        // reconnect is attempted again without waiting out the
                                        // timeout.
                                        if (connected)
                                        {
                                            CreateReconnectCancellationToken();
                                        }
                                    }
                                    catch (Exception exception)
                                    {
                                        // Reported, and retried on the next pass like a failed
                                        // connect.
                                        AtsAlarmCenterCommand.HandleException(this, nameof(Execute), exception);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
