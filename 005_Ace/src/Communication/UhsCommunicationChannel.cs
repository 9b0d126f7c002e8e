using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Ace.Communication.Properties;

using Ace.UHS;

namespace Ace.Communication
{
    /// <summary>
    /// Provides remote communication through UHS+.
    /// </summary>
    /// <remarks>This communication channel is protocol- and bindings-agnostic.
    /// This means it does not understand binary protocol used in Reflection Switches,
    /// and it does not understand device-specific bindings as in HD or DXP, and therefore
    /// it cannot control UHS devices directly. Instead, it is intended to work closely
    /// with other communication channels serving particular application protocol. This channel
    /// only takes care of communicating with a UHS device via UHS servers on a low level.</remarks>
    public class UhsCommunicationChannel : AbstractCommunicationChannel
    {
        /// <summary>
        /// The receive buffer is shared by the handshake read in OpenRelay and by the asynchronous
        /// read loop. This is safe only because the loop starts after the handshake read has
        /// returned, so only one read uses it at a time.
        /// </summary>
        private readonly UhsCloud cloud;
        private readonly TcpClient client;
        private Stream stream;
        private readonly byte[] rbuffer = new byte[4096];
        /// <summary>
        /// This lock serializes concurrent Write callers only. Reads never take it.
        /// </summary>
        private readonly object writeLock = new object();

        /// <summary>
        /// Represent relay server data returned from a configuration server.
        /// </summary>
        public struct RelayData
        {
            private string relayServer;
            private string webKey;
            private string product;

            /// <summary>
            /// Gets a relay server assigned for a particular session.
            /// </summary>
            public string RelayServer { get { return relayServer; } }

            internal void SetRelayServer(string value) { relayServer = value; }

            /// <summary>
            /// Gets a web key returned from the configuration server.
            /// </summary>
            public string WebKey { get { return webKey; } }

            internal void SetWebKey(string value) { webKey = value; }
                
            /// <summary>
            /// Gets a product name for a device with specified serial number.
            /// </summary>
            public string Product { get { return product; } }

            internal void SetProduct(string value) { product = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UhsCommunicationChannel"/> class.
        /// </summary>
        /// <param name="cloud">An instance of <see cref="UhsCloud"/> that contains UHS configuration.</param>
        public UhsCommunicationChannel(UhsCloud cloud) : this(cloud, null) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="UhsCommunicationChannel"/> class.
        /// </summary>
        /// <param name="cloud">An instance of <see cref="UhsCloud"/> that contains UHS configuration.</param>
        /// <param name="client">An instance of <see cref="TcpClient"/> used internally to
        /// communicate with a UHS server.</param>
        public UhsCommunicationChannel(UhsCloud cloud, TcpClient client)
        {
            this.cloud = cloud;
            // Whether the client is supplied or created here, Close and Dispose close it.
            this.client = client ?? new TcpClient();
        }

        /// <summary>
        /// Resolves relay server through UHS configuration service, establishes connection
        /// to the relay server and asks for redirection to a UHS device identified by
        /// serial number.
        /// </summary>
        /// <param name="serialNumber">Serial number of a UHS device to connect to.</param>
        /// <param name="passcode">Passcode of the UHS device to connect to.</param>
        /// <param name="port">A port to connect to on the UHS device.</param>
        [Obsolete("Use two methods 'ResolveRelay' and 'OpenRelay' instead.")]
        public void Open(string serialNumber, string passcode, int port)
        {
            // The obsolete path always secures the relay connection with SSL.
            var relayData = ResolveRelay(serialNumber, passcode);
            OpenRelay(serialNumber, relayData, port, true);
        }

        /// <summary>
        /// Resolves relay server through UHS configuration service.
        /// </summary>
        /// <param name="serialNumber">Serial number of a UHS device to connect to.</param>
        /// <param name="passcode">Passcode of the UHS device to connect to.</param>
        /// <returns>Relay data for a session of a particular UHS device.</returns>
        public RelayData ResolveRelay(string serialNumber, string passcode)
        {
            var args = cloud.PrepareAuthenticationParams(serialNumber, passcode);

            // resolve relay server through the configuration server
            byte[] responseData;
            // UploadValues sends the arguments as a form-encoded POST. An HTTP error status
            // surfaces as a WebException from WebClient, not through the error parsing below.
            using (var webClient = new WebClient())
                responseData = webClient.UploadValues(cloud.AuthServer, "POST", args);

            // The body is decoded as UTF-8 whatever charset the server declares.
            var response = Encoding.UTF8.GetString(responseData);
            
            // parse the JSON response
            var relayServer = GetJsonProperty(response, "RelayServer");
            var webKey = GetJsonProperty(response, "WebKey");

            // return the result
            if (!string.IsNullOrEmpty(relayServer) && !string.IsNullOrEmpty(webKey)) {
                // RelayData has only internal setters, so callers can obtain one only from this
                // method or as an empty default.
                var relayData = default(RelayData);
                relayData.SetRelayServer(relayServer);
                relayData.SetWebKey(webKey);
                // Product is optional. It is null when the response has no string "Product" value.
                relayData.SetProduct(GetJsonProperty(response, "Product"));
                return relayData;
            }

            // parse out the error response
            string exceptionDataKey = null, exceptionMessage = null;
            // Unlike other properties, ExceptionData must be non-empty and is taken raw, without
            // JSON unescaping.
            if (!string.IsNullOrEmpty(response) && response.IndexOf("\"ExceptionData\"") >= 0) {
                var rxbdata = new Regex(@"""ExceptionData""\s*:\s*""([^""]+)""", RegexOptions.Singleline);
                var matchbdata = rxbdata.Match(response);
                exceptionDataKey = matchbdata.Success ? matchbdata.Groups[1].Value : null;
                exceptionMessage = GetJsonProperty(response, "ExceptionMessage");
            }

            // build and throw exception containing exceptionDataKey and exceptionMessage
            var pex = new WebException(exceptionMessage ?? CommonText.Provider_UHS_Authentication_Failed, WebExceptionStatus.ProtocolError);
            if (!string.IsNullOrEmpty(exceptionDataKey)) {
                pex.Data.Add(Constants.UhsExceptionData, exceptionDataKey);
            }
            throw pex;
        }

        /// <summary>
        /// Establishes connection to the relay server and asks for redirection to a UHS 
        /// device identified by serial number.
        /// </summary>
        /// <param name="serialNumber">Serial number of a UHS device to connect to.</param>
        /// <param name="relayData">Relay data for a session of a particular UHS device.</param>
        /// <param name="port">A port to connect to on the UHS device.</param>
        /// <param name="secure"><c>true</c> to secure the connection to the relay server with SSL.</param>
        public void OpenRelay(string serialNumber, RelayData relayData, int port, bool secure)
        {
            // this allows us to detect whether the function completed successfully
            var failed = false;

            try {
                // This is set before the first step that can throw, so any exception closes the
                // channel in the finally block and still propagates to the caller.
                failed = true;

                // connect to the relay server
                client.Connect(relayData.RelayServer, cloud.RelayPort);

                // secure the connection if required
                if (secure)
                {
                    // leaveInnerStreamOpen is false, so disposing the SSL stream also closes the
                    // network stream.
                    var ssl = new SslStream(client.GetStream(), false,
                        new RemoteCertificateValidationCallback(cloud.ValidateServerCertificate));
                    // The field is assigned before the handshake so that Close disposes the SSL
                    // stream if AuthenticateAsClient throws.
                    stream = ssl;

                    ssl.AuthenticateAsClient(relayData.RelayServer);
                } else {
                    stream = client.GetStream();
                }

                // prepare UHS connect command
                var connectCmd = PrepareUhsConnectCommand(serialNumber, port, relayData.WebKey);
                var buffer = Encoding.UTF8.GetBytes(connectCmd);

                // send the command and check results
                stream.Write(buffer, 0, buffer.Length);

                // Only the presence of a reply is checked; its content is discarded. Zero bytes
                // means the relay closed the connection.
                failed = stream.Read(rbuffer, 0, rbuffer.Length) == 0;

                if (failed)
                {
                    throw new InvalidDataException("Invalid response from UHS.");
                }

                // Reading starts only once the relay's reply to the connect command has been
                // consumed, so that reply never reaches DataReceived.
                BeginRead();
            }
            finally {
                if (failed) Close();
            }
        }

        /// <summary>
        /// Closes the communication.
        /// </summary>
        public void Close()
        {
            // The stream is null if Connect failed before it was assigned. CloseStream then clears
            // the field so later Write calls throw.
            var tstream = stream;
            if (tstream != null) tstream.Close();
            client.Close();
            CloseStream();
        }

        /// <summary>
        /// Attempts to write a data to a UHS device.
        /// </summary>
        /// <param name="buffer">A buffer containing data to write.</param>
        /// <param name="offset">An offset indicating where the data begins in the buffer.</param>
        /// <param name="count">A number of bytes to write.</param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // This takes a snapshot because the field can be cleared by Close on another thread at
            // any time.
            var tstream = stream;
            if (tstream == null) throw new IOException(CommonText.ERROR_CLOSED);
            lock (writeLock) {
                tstream.Write(buffer, offset, count);
            }
        }

        /// <summary>
        /// Called internally to dispose managed resources.
        /// </summary>
        /// <param name="explicitDispose"><c>true</c> if called by user code,
        /// otherwise <c>false</c> if called by the finalizer.
        /// </param>
        protected override void Dispose(bool explicitDispose)
        {
            try {
                if (explicitDispose) {
                    client.Close();
                    CloseStream();
                }
            }
            finally {
                base.Dispose(explicitDispose);
            }
        }

        // ------------------------------------------------------------

        static string GetJsonProperty(string json, string name)
        {
            // This matches only string-valued properties, and the first occurrence anywhere in the
            // text, including inside nested objects. Numbers, booleans and null yield null.
            var rx = new Regex(@"""" + Regex.Escape(name) + @"""\s*:\s*""([^""]*)""", RegexOptions.Singleline);
            var match = rx.Match(json);
            return JsonUnescape(match.Success ? match.Groups[1].Value : null);
        }

        /// <summary>A minimalistic implementation of JSON unescape routine.</summary>
        static string JsonUnescape(string str)
        {
            // Null or empty input is returned as is. A missing property therefore stays null.
            if (string.IsNullOrEmpty(str)) return str;
            var unescaper = new Regex(@"\\u[a-fA-F0-9]{4}|\\[\\bfrnt""/]", RegexOptions.Singleline);
            var parts = unescaper.Matches(str);
            // Matches are applied from last to first, so each Remove/Insert shifts only text after
            // earlier matches and their stored indices stay valid. For example, in "a\nb\tc" the
            // \t at index 4 is replaced before the \n at index 1.
            for (var i=parts.Count-1; i >= 0; --i)
            {
                var part = parts[i];
                var index = part.Index;
                var token = part.Value;
                switch (token)
                {
                    case @"\\":
                    case @"\""":
                    // Dropping the backslash leaves the escaped character itself, so \" becomes ".
                    case @"\/": str = str.Remove(index, 1); break;
                    case @"\b": str = str.Remove(index, 2).Insert(index, "\b"); break;
                    case @"\f": str = str.Remove(index, 2).Insert(index, "\f"); break;
                    case @"\r": str = str.Remove(index, 2).Insert(index, "\r"); break;
                    case @"\n": str = str.Remove(index, 2).Insert(index, "\n"); break;
                    case @"\t": str = str.Remove(index, 2).Insert(index, "\t"); break;
                    default:
                        var ch = (char) int.Parse(part.Value.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture);
                        str = str.Remove(index, 6).Insert(index, new string(ch, 1));
                        break;
                }
            }
            return str;
        }

        /// <summary>A minimalistic implementation of JSON escape routine.</summary> 
        static string JsonEscape(string str)
        {
            var sb = new StringBuilder();
            foreach (var ch in str)
            {
                switch (ch)
                {
                    case '"':
                    case '\\':
                        sb.Append('\\').Append(ch);
                        break;
                    case '\b':
                        sb.Append(@"\b");
                        break;
                    case '\f':
                        sb.Append(@"\f");
                        break;
                    case '\n':
                        sb.Append(@"\n");
                        break;
                    case '\r':
                        sb.Append(@"\r");
                        break;
                    case '\t':
                        sb.Append(@"\t");
                        break;
                    default:
                        if ((ch >= ' ') && (ch <= 127))
                            sb.Append(ch);
                        else
                            sb.AppendFormat(@"\u{0:x4}", (int)ch);
                        break;
                }
            }
            return sb.ToString();
        }

        static string PrepareUhsConnectCommand(string serialNumber, int port, string webKey)
        {
            // Doubled braces are literal braces in string.Format. Port is written as a bare JSON
            // number.
            return string.Format("{{ \"Function\":\"Connect/Direct\", \"Parameters\": {{ \"SerialNumber\":\"{0}\", \"Port\":{1}, \"WebKey\":\"{2}\" }} }}",
                JsonEscape(serialNumber), port, JsonEscape(webKey));
        }

        void CloseStream()
        {
            // The exchange guarantees that only one of Close, Dispose or concurrent callers
            // disposes the stream.
            var tstream = Interlocked.Exchange(ref stream, null);
            if (tstream != null) {
                tstream.Dispose();
            }
        }

        void FinishRead(IAsyncResult ar)
        {
            try
            {
                // The stream that started the read arrives as state, so EndRead runs on it even
                // after the field has been cleared.
                var tstream = (Stream) ar.AsyncState;
                var read = tstream.EndRead(ar);
                // Zero bytes means the relay or the device closed the connection, so the channel
                // closes and no further read is started.
                if (read == 0) {
                    Close();
                    return;
                }
                DataReceived(rbuffer, 0, read);
                BeginRead();
            }
            catch (Exception ex)
            {
                // Errors, including those caused by closing the stream mid-read, are forwarded
                // instead of being thrown on the callback thread.
                ForwardException(ex);
            }
        }

        void BeginRead()
        {
            // Once the stream has been cleared, no further read is started, which ends the loop.
            var tstream = stream;
            if (tstream != null) {
                tstream.BeginRead(rbuffer, 0, rbuffer.Length, FinishRead, tstream);
            }
        }
    }
}
