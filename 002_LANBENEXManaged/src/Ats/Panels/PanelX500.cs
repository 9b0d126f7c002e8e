/*
 * Wraps an AtsX500Panel connection object behind the AtsPanel contract. The constructor attaches
 * the connection-state listener, the event listener and the base class's message factory to a new
 * panel, then opens it on the given channel; Close undoes these steps and disposes the panel.
 * Sends go out asynchronously through matching BeginSend/EndSend calls. AdjustFactory writes the
 * model and protocol properties into the factory from a device description, and AdjustLoginMessage
 * later reads that protocol back to decide whether login messages get connection-method
 * properties. The remaining members build messages or helper objects from the same factory or
 * panel.
 */
using System;
using System.Linq;
using Ace;
using Ace.Ats;
using Ace.Communication;
using LANBENEX.Managed.Ats.Response;
using LANBENEX.Managed.Ats.Server;
using LANBENEX.Managed.Common;

namespace LANBENEX.Managed.Ats.Panels
{
    internal class PanelX500 : AtsPanel
    {
        /// <summary>
        /// The connection object that every member delegates to; Close sets it to null.
        /// </summary>
        private AtsX500Panel panel;
        /// <summary>
        /// Both listeners are kept in fields so Close can remove the exact instances the
        /// constructor registered.
        /// </summary>
        private AtsConnectionStateListener atsConnectionStateListener;
        private AtsEventListener atsEventListener;

        /// <summary>
        /// Listeners and the event message factory are attached before Open(channel, false), so
        /// they are already in place when the channel opens.
        /// </summary>
        internal PanelX500(IMessageFactory messageFactory, ICommunicationChannel channel, AtsConnectionStateListener connectionStateListener, AtsEventListener eventListener) : base(messageFactory)
        {
            this.panel = new AtsX500Panel();

            this.atsConnectionStateListener = connectionStateListener;
            this.panel.AddListener(atsConnectionStateListener);

            this.atsEventListener = eventListener;
            this.panel.AddListener(this.atsEventListener);

            this.panel.EventMessageFactory = this.factory;
            this.panel.Open(channel, false);
        }

        /// <summary>
        /// Close must be the last call: once panel is null, a second Close or any other member
        /// throws NullReferenceException.
        /// </summary>
        internal override void Close()
        {
            this.panel.Close();
            this.panel.RemoveListener(this.atsEventListener);
            this.atsEventListener = null;
            this.panel.RemoveListener(this.atsConnectionStateListener);
            this.atsConnectionStateListener = null;
            this.panel.Dispose();
            this.panel = null;
        }

        internal override void SetSerialNumber(string serialNumber)
        {
            this.panel.SerialNumber = serialNumber;
        }

        internal override void SetEncryptionKey(byte[] key)
        {
            this.panel.SetEncryptionKey(key);
        }

        internal override void EnablePingSettings(int period, int timeout, int retries)
        {
            this.panel.PingSettings = new PingSettings(period, timeout, retries);
        }

        internal override IAsyncResult BeginSend(IMessage message, AsyncCallback callback, object state)
        {
            // Timeout and Retries come from the base class, so every send uses the same values;
            // the IAsyncResult returned here is what EndSend expects.
            return this.panel.BeginSend(message, this.Timeout, this.Retries, callback, state);
        }

        internal override IMessage EndSend(IAsyncResult asyncResult)
        {
            return this.panel.EndSend(asyncResult);
        }

        internal override void AdjustFactory(Ats_device_Description info)
        {
            // Model and protocol are set in separate try blocks, so a failure on the model is
            // logged and the protocol is still attempted.
            try
            {
                this.factory.SetProperty("model", 0, info.FWID_ProductName);
            }
            catch (Exception ex)
            {
                Main.DoWarn($"Unable to setup model context in the factory: '{info.FWID_ProductName}'. {ex}");
            }

            try
            {
                // The protocol is 1000 * major + minor of the firmware version; "4.8.0" gives 4008.
                string[] version = info.FWID_FirmwareVersion.Replace('_', '.').Split('.');
                // Underscores count as dots, so "4_8_0" also gives 4008; a version with fewer than
                // two parts or a non-numeric part throws here, and the outer catch logs it.
                int protocol = 1000 * int.Parse(version[0]) + int.Parse(version[1]);
                try
                {
                    factory.SetProperty("protocol", 0, protocol);
                }
                catch (Exception)
                {
                    // the protocol is not supported => find closest and smaller than current protocol
                    var protocol2 = factory.Driver.Properties["protocol"].Attributes["values"]
                        .Split(',', ':').Select(x => int.Parse(x)).Where(x => x <= protocol).Max();
                    // Falls back to the largest listed value not above the firmware's; with
                    // values "3000:4008" and firmware "5.1" (5001) that is 4008. Max throws if
                    // none qualifies, and the outer catch logs it.
                    factory.SetProperty("protocol", 0, protocol2);
                }
            }
            catch (Exception ex)
            {
                Main.DoWarn($"Unable to setup protocol context in the factory: '{info.FWID_FirmwareVersion}'. {ex}");
            }
        }

        internal override byte[] ReadExternalSessionKey(IMessage returnBytes)
        {
            // Returns the reply's result property, cast to a byte array.
            return (byte[])returnBytes.GetProperty("result", 0, typeof(byte[]));
        }

        internal override void AdjustLoginMessage(IMessage message, Func<AtsApplicationType> appType)
        {
            // Only a protocol of 4000 or more, which by the formula in AdjustFactory means
            // firmware major version 4 or later, adds the two properties; at 3005 the message is
            // left unchanged and appType is never called.
            if ((int)message.Factory.GetProperty("protocol", 0, typeof(int)) >= 4000)
            {
                int type = (int)appType();
                message.SetProperty("connMethod", 0, type);
                message.SetProperty("connMethodExt", 0, 0);
            }
        }

        internal override IMessage CreateSetPINMessage(short sessionID, string userPIN, int userId)
        {
            // userPin2 is filled only when its status is not Ok, so a value already present on the
            // message is kept.
            var mess = CreateMessage("fnCC.USER_SETPIN");
            mess.SetProperty("sessionID", 0, sessionID);
            mess.SetProperty("userPIN", 0, userPIN);
            mess.SetProperty("userID", 0, userId);

            // This needs to be as Ace Communication requires all mandatory properties to be set
            if (mess.GetPropertyStatus("userPin2", 0) != PropertyStatus.Ok)
            {
                mess.SetProperty("userPin2", 0, string.Empty);
            }

            return mess;
        }

        internal override ISender CreateDgp(int address)
        {
            // The device object is given this panel instance and the address.
            return new AtsDgpDevice(this.panel, address);
        }

        internal override IMessageBuilder CreateMessageBuilder(string name)
        {
            return AdvancedControlPanel.CreateMessageBuilder(this.factory, name);
        }
    }
}
