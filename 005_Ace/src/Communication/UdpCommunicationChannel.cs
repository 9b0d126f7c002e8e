/*
 * Lets several UDP channels share one socket per local port. A static table keyed by port holds
 * one SharedUdpListener per port, and each listener maps a remote IP address to a channel held
 * through a weak reference. Add and Remove change both tables under the lock on the port table,
 * and dispatch takes the same lock to look up a channel. Received datagrams come in through
 * OnClientData, which reaches the listener through a weak reference, hands the data to the channel
 * registered for the sender's address and then starts the next receive. Sends take a separate
 * lock, so concurrent channels never call the shared client at the same time.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Ace.Communication
{
    public partial class UdpCommunicationChannel
    {
        private sealed partial class SharedUdpListener
        {
            /// <summary>
            /// The receive callback holds the listener only weakly. A listener that nothing else
            /// references can therefore be collected and closed here.
            /// </summary>
            ~SharedUdpListener()
            {
                Dispose(false);
            }

            /// <summary>
            /// Registers the channel for datagrams from its remote address on the local port,
            /// opening the port's listener if none is open yet.
            /// </summary>
            public static SharedUdpListener Add(int port, UdpCommunicationChannel channel)
            {
                lock (ports)
                {
                    SharedUdpListener listener;

                    // The first channel on a port creates that port's listener.
                    if (!ports.TryGetValue(port, out listener))
                    {
                        listener = new SharedUdpListener(port);
                        ports.Add(port, listener);
                    }

                    // The indexer overwrites. A second channel for the same remote address
                    // replaces the first, which then receives nothing.
                    listener.addresses[channel.GetRemoteAddress()] = new WeakReference(channel);

                    return listener;
                }
            }

            public void Send(byte[] data, IPEndPoint destination)
            {
                lock (clientMutex)
                {
                    client.Send(data, data.Length, destination);
                }
            }

            /// <summary>
            /// Unregisters the channel. The last channel to leave closes the port's listener.
            /// </summary>
            public void Remove(UdpCommunicationChannel channel)
            {
                lock (ports)
                {
                    IPAddress address = channel.GetRemoteAddress();
                    WeakReference registered;

                    // Removes the entry only if it still points at this channel. A channel
                    // replaced by a later Add therefore does not unregister its replacement.
                    if (addresses.TryGetValue(address, out registered) && registered.Target == channel)
                    {
                        addresses.Remove(address);
                    }

                    // This check runs even when nothing was removed. Entries whose channels were
                    // collected still count, because nothing shown prunes dead weak references.
                    if (addresses.Count == 0)
                    {
                        ports.Remove(port);
                        Dispose();
                    }
                }
            }

            private static void OnClientData(IAsyncResult ar)
            {
                // Target is null once the listener has been collected. The callback then ends
                // without starting another receive.
                SharedUdpListener listener = ((WeakReference)ar.AsyncState).Target as SharedUdpListener;

                if (listener != null)
                {
                    listener.OnDatagram(ar);
                }
            }

            private void OnDatagram(IAsyncResult ar)
            {
                IPEndPoint remote = null;
                byte[] datagram;

                try
                {
                    datagram = client.EndReceive(ar, ref remote);
                }
                catch (ObjectDisposedException)
                {
                    // Closing the client ends the receive loop here, because no new receive is
                    // started.
                    return;
                }
                catch (SocketException)
                {
                    // A datagram refused by its destination reports here; receiving goes on.
                    datagram = null;
                }

                UdpCommunicationChannel channel = null;

                if (datagram != null)
                {
                    lock (ports)
                    {
                        WeakReference registered;

                        // Lookups take the ports lock because Add and Remove change addresses
                        // under that lock.
                        if (addresses.TryGetValue(remote.Address, out registered))
                        {
                            channel = registered.Target as UdpCommunicationChannel;
                        }
                    }
                }

                // A datagram from an address that no channel is open for is dropped.
                if (channel != null)
                {
                    try
                    {
                        // Runs outside the lock, so a slow handler does not block Add or Remove. A
                        // handler exception goes to that channel rather than ending the receive
                        // loop.
                        channel.OnDatagramReceived(datagram);
                    }
                    catch (Exception ex)
                    {
                        channel.ForwardException(ex);
                    }
                }

                try
                {
                    // The next receive starts only after dispatch, so one port's datagrams are
                    // handed over one at a time. Disposal that happens in between ends the loop
                    // silently.
                    client.BeginReceive(new AsyncCallback(OnClientData), reference);
                }
                catch (ObjectDisposedException)
                {
                }
            }

            private void Dispose(bool explicitDispose)
            {
                // Closes the client whether the call came from Dispose or from the finalizer.
                client.Close();
            }
        }
    }
}
