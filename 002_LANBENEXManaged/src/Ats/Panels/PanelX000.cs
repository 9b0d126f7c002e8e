/*
 * Adapts an AtsAdvancedPanel from the Ace library to AtsPanel. The constructor registers the
 * connection-state and event listeners, sets the shared factory as the panel's EventMessageFactory
 * and opens the channel; Close undoes these in reverse. Sends go straight to the panel with the
 * base Timeout and Retries. AdjustFactory sets the factory's model and protocol from a device
 * description.
 */
using System;
using System.Linq;

using Ace;
using Ace.Ats;
using Ace.Communication;

using LANBENEX.Managed.Common;
using LANBENEX.Managed.Ats.Response;
using LANBENEX.Managed.Ats.Server;

namespace LANBENEX.Managed.Ats.Panels
{
    class PanelX000 : AtsPanel
    {
        AtsAdvancedPanel panel;
        AtsConnectionStateListener connectionStateListener;
        AtsEventListener eventListener;

        internal PanelX000(IMessageFactory messageFactory, ICommunicationChannel channel, AtsConnectionStateListener connectionStateListener, AtsEventListener eventListener) : base(messageFactory)
        {
            panel = new AtsAdvancedPanel();
            this.connectionStateListener = connectionStateListener;
            panel.AddListener(this.connectionStateListener);
            this.eventListener = eventListener;
            panel.AddListener(this.eventListener);
            panel.EventMessageFactory = factory;
            // Opened last, so both listeners and the factory are in place before anything from the
            // channel can be delivered.
            panel.Open(channel, false);
        }

        override internal void Close()
        {
            // The panel is closed before its listeners are removed, so any notification raised
            // while closing still finds them registered. After Close, panel is null and this
            // object cannot be used.
            panel.Close();
            panel.EventMessageFactory = null;
            panel.RemoveListener(eventListener);
            eventListener = null;
            panel.RemoveListener(connectionStateListener);
            connectionStateListener = null;
            panel = null;
        }
        override internal void SetSerialNumber(string serialNumber)
        {
            // The serial number is hexadecimal text: "1A2B" becomes 6699. Non-hex text throws
            // FormatException.
            panel.SerialNumber = Convert.ToInt64(serialNumber, 16);
        }

        override internal void SetEncryptionKey(byte[] key)
        {
            panel.SetEncryptionKey(key);
        }

        override internal void EnablePingSettings(int period, int timeout, int retries)
        {
            panel.PingSettings = new PingSettings(period, timeout, retries);
        }

        override internal IAsyncResult BeginSend(IMessage message, AsyncCallback callback, object state)
        {
            return panel.BeginSend(message, Timeout, Retries, callback, state);
        }

        override internal IMessage EndSend(IAsyncResult asyncResult)
        {
            return panel.EndSend(asyncResult);
        }

        override internal void AdjustFactory(Ats_device_Description info)
        {
            try
            {
                // Model and protocol are set independently, and a failure in either only logs a
                // warning through Main.DoWarn.
                factory.SetProperty("model", 0, info.FWID_ProductName);
            }
            catch (Exception exceptionM)
            {
                Main.DoWarn(string.Format("Unable to setup model context in the factory: '{0}'. {1}",
                    info.FWID_ProductName, exceptionM));
            }

            try
            {
                // Takes the second dot-separated part of the firmware version, so "3.12.5" gives
                // 12. A version with no dot throws and ends in the warning below.
                int protocol = int.Parse(info.FWID_FirmwareVersion.Split('.')[1]);
                try
                {
                    factory.SetProperty("protocol", 0, protocol);
                }
                catch (Exception)
                {
                    // If the factory rejects 12, the allowed values are read from the property's
                    // "values" attribute and split on commas and colons. The largest value not
                    // above 12 is used, so "4,8:10,16" gives 10. If no value is that low, Max
                    // throws and the outer catch warns.
                    int protocol_new =
                        factory.Driver.Properties["protocol"].Attributes["values"]
                        .Split(',', ':')
                        .Select(x => int.Parse(x)).Where(x => (x <= protocol)).Max();
                    factory.SetProperty("protocol", 0, protocol_new);
                }
            }
            catch (Exception exceptionP)
            {
                Main.DoWarn(string.Format("Unable to setup protocol context in the factory: '{0}'. {1}",
                    info.FWID_FirmwareVersion, exceptionP));
            }
        }

        override internal byte[] ReadExternalSessionKey(IMessage returnBytes)
        {
            // The key is the byte array in the response's "data" property at index 0.
            return (byte[])returnBytes.GetProperty("data", 0, typeof(byte[]));
        }

        /// <summary>
        /// Leaves the login message as built; appType is not read.
        /// </summary>
        override internal void AdjustLoginMessage(IMessage message, Func<AtsApplicationType> appType)
        {
        }

        override internal IMessage CreateSetPINMessage(short sessionID, string userPIN, int userId)
        {
            // Builds a USER_SETPIN request with session, PIN and user id at property index 0. The
            // message is only created here, not sent.
            IMessage message = CreateMessage("fnCC.USER_SETPIN");
            message.SetProperty("sessionID", 0, sessionID);
            message.SetProperty("userPIN", 0, userPIN);
            message.SetProperty("userID", 0, userId);
            return message;
        }

        override internal ISender CreateDgp(int address)
        {
            // The returned sender shares this panel, so it stops working once Close has nulled
            // panel.
            return new AtsDgpDevice(panel, address);
        }

        override internal IMessageBuilder CreateMessageBuilder(string name)
        {
            // This panel offers no message builder, so callers get null.
            return null;
        }
    }
}
