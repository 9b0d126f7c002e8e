/*
 * Base for panel wrappers. Subclasses adapt one panel driver to a common set of operations. This
 * class holds the message factory, the Timeout and Retries applied to sends, and a blocking Send
 * built on the subclass's BeginSend and EndSend. CreatePanel returns a PanelX500 when x500 is true
 * and a PanelX000 otherwise, handing either the same factory, channel and listeners.
 */
using System;

using Ace;
using Ace.Ats;
using Ace.Communication;

using LANBENEX.Managed.Common;
using LANBENEX.Managed.Common.Ats;
using LANBENEX.Managed.Ats.Response;
using LANBENEX.Managed.Ats.Server;

namespace LANBENEX.Managed.Ats.Panels
{
    abstract class AtsPanel
    {
        /// <summary>
        /// Shared with subclasses. It creates every request message and holds driver properties
        /// such as the maximum indexes read below.
        /// </summary>
        protected readonly IMessageFactory factory;

        abstract internal void Close();
        abstract internal void SetSerialNumber(string serialNumber);
        abstract internal void SetEncryptionKey(byte[] key);
        abstract internal void EnablePingSettings(int period, int timeout, int retries);

        abstract internal IAsyncResult BeginSend(IMessage message, AsyncCallback callback, object state);
        abstract internal IMessage EndSend(IAsyncResult asyncResult);

        abstract internal void AdjustFactory(Ats_device_Description info);
        abstract internal byte[] ReadExternalSessionKey(IMessage returnBytes);
        abstract internal void AdjustLoginMessage(IMessage message, Func<AtsApplicationType> appType);

        abstract internal IMessage CreateSetPINMessage(short sessionID, string userPIN, int userId);

        abstract internal ISender CreateDgp(int address);
        abstract internal IMessageBuilder CreateMessageBuilder(string name);

        internal AtsPanel(IMessageFactory messageFactory)
        {
            factory = messageFactory;
        }

        /// <summary>
        /// Subclasses read these on each BeginSend (PanelX000 passes both to its driver), so a
        /// change affects only later sends.
        /// </summary>
        internal int Timeout { get; set; }
        internal int Retries { get; set; }
        internal IMessageFactory Factory
        {
            get { return factory; }
        }

        internal IMessage CreateMessage(string name)
        {
            return factory.CreateMessage(name);
        }


        internal int GetMaximumAreaIndex()
        {
            // Reads factory property index 0 and casts it to int. The cast throws if the value is
            // not a boxed int.
            return (int)factory.GetProperty("maximum-area-index", 0, typeof(int));
        }

        internal int GetMaximumZoneIndex()
        {
            return (int)factory.GetProperty("maximum-zone-index", 0, typeof(int));
        }

        internal IMessage Send(IMessage message, object state, out IAsyncResult asyncResult)
        {
            IMessage response = null;
            asyncResult = BeginSend(message, null, state);
            try
            {
                // WaitOne has no timeout here, so the call blocks until the asynchronous send
                // completes.
                asyncResult.AsyncWaitHandle.WaitOne();
            }
            finally
            {
                // EndSend sits in finally so the asynchronous operation is always ended, even if
                // waiting throws. An exception from EndSend replaces any from WaitOne.
                response = EndSend(asyncResult);
            }
            return response;
        }

        internal IMessage Send(IMessage message)
        {
            // Discards the IAsyncResult; callers that need it or a state object use the
            // three-argument overload.
            return Send(message, null, out _);
        }

        internal IMessage Send(string requestName)
        {
            return Send(CreateMessage(requestName));
        }
        internal static AtsPanel CreatePanel(IMessageFactory messageFactory, ICommunicationChannel channel, bool x500, AtsConnectionStateListener connectionStateListener, AtsEventListener eventListener)
        {
            if (x500)
            {
                return new PanelX500(messageFactory, channel, connectionStateListener, eventListener);
            }
            else
            {
                return new PanelX000(messageFactory, channel, connectionStateListener, eventListener);
            }
        }
    }
}
