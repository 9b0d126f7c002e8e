using System;
using System.Collections.Specialized;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Ace.UHS.Properties;

namespace Ace.UHS
{
    /// <summary>
    /// Provides configuration for UHS communication.
    /// </summary>
    /// <remarks>
    /// <para>In .NET 3.5 and earlier, an instance of <see cref="UhsCloud"/> class can be tested
    /// for validity using <see cref="ValidateServerCertificate"/> method since the implementation
    /// of Certificate Authorization Policy is not (properly) customizable. However, starting from
    /// version 4.0 of the .NET Framework, the certificate authorization policy can be changed for
    /// the current application domain and therefore it is not required to specify <see cref="UhsCloud"/>
    /// class instance when the communication channel is about to be instantiated. To decide
    /// whether to set <see cref="UhsCloud"/> instance for the communication, it is sufficient to 
    /// test whether <see cref="ValidateServerCertificate"/> returns <c>true</c> for any node
    /// in the certificate chain sent by an UHS server during the SSL handshake procedure.</para>
    /// </remarks>
    public class UhsCloud
    {
        private readonly Uri authServer;
        private readonly int relayPort;
        private readonly string appType;
        private readonly string appVersion;
        private readonly X509Certificate certificate;

        /// <summary>
        /// Initializes a new instance of the <see cref="UhsCloud"/> class.
        /// </summary>
        /// <param name="authServer">A config server (cloud) URI.</param>
        /// <param name="relayPort">A relay server port number.</param>
        /// <param name="appType">An application type for analytics.</param>
        /// <param name="appVersion">An application version for analytics.</param>
        public UhsCloud(string authServer, int relayPort, string appType, string appVersion)
            : this(authServer, relayPort, appType, appVersion, null) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="UhsCloud"/> class.
        /// </summary>
        /// <param name="authServer">A config server (cloud) URI.</param>
        /// <param name="relayPort">A relay server port number.</param>
        /// <param name="appType">An application type for analytics.</param>
        /// <param name="appVersion">An application version for analytics.</param>
        /// <param name="certificate">An authorization certificate that the config server
        /// and relay servers are secured with.</param>
        public UhsCloud(string authServer, int relayPort, string appType, string appVersion, X509Certificate certificate)
        {
            // Only an absolute URI is accepted; anything else throws here. AuthServer returns the
            // text exactly as given.
            this.authServer = new Uri(authServer, UriKind.Absolute);
            this.relayPort = relayPort;
            this.appType = appType;
            this.appVersion = appVersion;
            this.certificate = certificate;
        }

        /// <summary>An address of the configuration server.</summary>
        public string AuthServer { get { return authServer.OriginalString; } }

        /// <summary>A port on relay servers that clients connects to.</summary>
        public int RelayPort { get { return relayPort; } }

        /// <summary>An application type string used by analytics.</summary>
        public string AppType { get { return appType; } }

        /// <summary>An application version string used by analytics.</summary>
        public string AppVersion { get { return appVersion; } }

        /// <summary>Gets a pinned certificate used to authenticate an UHS server.</summary>
        public X509Certificate Certificate { get { return certificate; } }

        /// <summary>Tests whether the specified SSL certificate is equal to the one provided for
        /// <see cref="UhsCloud"/> instance, or a node in the certificate chain is equal, in a chain
        /// whose only errors are an untrusted or missing root.</summary>
        public bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // The switch compares the exact flag value. A combination such as a name mismatch
            // together with chain errors falls to default and is rejected, even with a pinned
            // certificate.
            switch (sslPolicyErrors)
            {
                case SslPolicyErrors.None: 
                    return true;
                case SslPolicyErrors.RemoteCertificateChainErrors:
                    if (this.certificate != null) {
                        // The pin stands in for a trusted root only: any other chain error, such
                        // as an invalid signature or an expired certificate, rejects the chain.
                        foreach (var status in chain.ChainStatus)
                            if ((status.Status & ~(X509ChainStatusFlags.UntrustedRoot | X509ChainStatusFlags.PartialChain)) != 0)
                                return false;
                        // GetCertHashString and Thumbprint both give the uppercase hex SHA-1 hash,
                        // so plain string equality matches the same certificate.
                        var expected = this.certificate.GetCertHashString();
                        var chainEnum = chain.ChainElements.GetEnumerator();
                        while (chainEnum.MoveNext()) {
                            // Any element of the chain may match, from the leaf to the root.
                            if (chainEnum.Current.Certificate.Thumbprint == expected)
                                return true;
                        }
                    } 
                    return false;
                default: 
                    return false;
            }
        }

        /// <summary>Prepares authentication parameters used to authenticate a particular Ace device on
        /// an UHS config server.</summary>
        /// <param name="serialNumber">A serial number of an Ace device.</param>
        /// <param name="passcode">A passcode of an Ace device.</param>
        public NameValueCollection PrepareAuthenticationParams(string serialNumber, string passcode)
        {
            // The same timestamp string is both sent and signed, so the server can recompute the
            // signature from the posted value.
            var timestamp = DateTime.UtcNow.ToString(Constants.DateTimeFormat);

            // All values here are sent as given; a null serial number or passcode is not rejected
            // at this point.
            var args = new NameValueCollection {
                {Constants.SerialNumberKey, serialNumber},
                {Constants.PasscodeKey, passcode},
                {Constants.AppTypeKey, AppType},
                {Constants.AppVersionKey, AppVersion},
                {Constants.TimestampKey, timestamp},
            };

            // load the signing key
            var keyParts = InvokeMember(Resources.CNC_SourceType, Resources.CNC_CallFlags, Resources.CNC_EnumerateMember, ResolveTypes(new string[0]),
                InvokeMember(Resources.CNC_Object, Resources.CNC_CallFlags, Resources.CNC_SplitMember, ResolveTypes(new[] { Resources.CNC_SeparatorType }), Resources.CNC_KeyData,
                    new object[] { InvokeMember(Resources.CNC_Object, Resources.CNC_CallFlags, Resources.CNC_SeparatorMember, ResolveTypes(new string[0]), Resources.CNC_KeySeparators, null) }),
                null);
            // One parsed element is collected for each part of the key data. The enumerator is
            // reset before the loop.
            var keyBytes = CreateInstance(Resources.CNC_ListType, new object[0]);
            InvokeMember(Resources.CNC_EnumeratorType, Resources.CNC_CallFlags, Resources.CNC_ResetMember, ResolveTypes(new string[0]), keyParts, null);
            var style = InvokeMember(Resources.CNC_BindingFlags, Resources.CNC_CallFlags, Resources.CNC_ParseMember, ResolveTypes(new[] { Resources.CNC_TypeType, Resources.CNC_Object }), null,
                new object[] { ResolveTypes(new[] { Resources.CNC_StyleType })[0], Resources.CNC_StyleName });
            while ((bool)InvokeMember(Resources.CNC_EnumeratorType, Resources.CNC_CallFlags, Resources.CNC_MoveMember, ResolveTypes(new string[0]), keyParts, null)) {
                var part = InvokeMember(Resources.CNC_EnumeratorType, Resources.CNC_GetterFlags, Resources.CNC_CurrentMember, ResolveTypes(new string[0]), keyParts, null);
                var value = InvokeMember(Resources.CNC_ElementType, Resources.CNC_CallFlags, Resources.CNC_ParseMember, ResolveTypes(new[] { Resources.CNC_Object, Resources.CNC_StyleType }), null,
                    new object[] { part, style });
                InvokeMember(Resources.CNC_CollectionType, Resources.CNC_CallFlags, Resources.CNC_AddMember, ResolveTypes(new[] { Resources.CNC_ElementType }), keyBytes, new object[] { value });
            }

            // sign the timestamp, the request path and the serial number in a chain
            var signature = SignValue(InvokeMember(Resources.CNC_ListType, Resources.CNC_CallFlags, Resources.CNC_ToArrayMember, ResolveTypes(new string[0]), keyBytes, null), timestamp);
            // Each step uses the previous result as its key. The order timestamp, request path,
            // serial number must match the server's, or the key will differ.
            signature = SignValue(signature, authServer.PathAndQuery);
            // The path and query come from the parsed URI, so the signature changes if the
            // configuration address gains a different path or query.
            signature = SignValue(signature, serialNumber);

            // format the signature as the authentication key
            var authKey = InvokeMember(Resources.CNC_Object, Resources.CNC_CallFlags, Resources.CNC_FormatMember, ResolveTypes(new string[0]),
                InvokeMember(Resources.CNC_Object, Resources.CNC_CallFlags, Resources.CNC_ReplaceMember, ResolveTypes(new[] { Resources.CNC_Object, Resources.CNC_Object }),
                    InvokeMember(Resources.CNC_ConverterType, Resources.CNC_CallFlags, Resources.CNC_ConvertMember, ResolveTypes(new[] { Resources.CNC_BufferType }), null, new object[] { signature }),
                    new object[] { Resources.CNC_ReplacedText, InvokeMember(Resources.CNC_Object, Resources.CNC_FieldFlags, Resources.CNC_EmptyMember, ResolveTypes(new string[0]), null, null) }),
                null).ToString();

            // The authentication key is added last, after every value it is derived from.
            args.Add(Constants.AuthKeyKey, authKey);
            return args;
        }

        /// <summary>Signs the UTF-8 bytes of a value with the specified key.</summary>
        private static object SignValue(object key, string data)
        {
            // The algorithm instance is disposed in the finally block even when hashing throws.
            var algorithm = CreateInstance(Resources.CNC_AlgorithmType, new[] { key });
            try {
                return InvokeMember(Resources.CNC_AlgorithmBaseType, Resources.CNC_CallFlags, Resources.CNC_HashMember, ResolveTypes(new[] { Resources.CNC_BufferType }), algorithm,
                    new object[] {
                        InvokeMember(Resources.CNC_EncodingType, Resources.CNC_CallFlags, Resources.CNC_BytesMember, ResolveTypes(new[] { Resources.CNC_Object }),
                            InvokeMember(Resources.CNC_EncodingType, Resources.CNC_GetterFlags, Resources.CNC_EncodingMember, ResolveTypes(new string[0]), null, null),
                            new object[] { data })
                    });
            }
            finally {
                InvokeMember(Resources.CNC_DisposableType, Resources.CNC_CallFlags, Resources.CNC_DisposeMember, ResolveTypes(new string[0]), algorithm, null);
            }
        }

        /// <summary>Creates an instance of the named type with the specified constructor arguments.</summary>
        private static object CreateInstance(string typeName, object[] args)
        {
            return InvokeMember(Resources.CNC_FactoryType, Resources.CNC_CallFlags, Resources.CNC_CreateMember,
                ResolveTypes(new[] { Resources.CNC_TypeType, Resources.CNC_ArgumentsType }), null,
                new object[] { ResolveTypes(new[] { typeName })[0], args });
        }

        private static Type[] ResolveTypes(string[] names)
        {
            var count = names.Length;
            // A trailing null name is dropped, so an array ending in null resolves to one type
            // fewer.
            if (count > 0 && names[count-1] == null) {
                --count;
            }

            var types = new Type[count];
            for (int i = 0; i < count; ++i) {
                types[i] = Type.GetType(names[i]);
                // Any name that Type.GetType cannot resolve fails immediately, with the name
                // included in the message.
                if (types[i] == null) throw new Exception(string.Format(Resources.CNC_Message_Failed, names[i]));
            }

            return types;
        }

        /// <summary>Invokes a member of the named type with the named binding flags.</summary>
        private static object InvokeMember(string typeName, string flagsName, string memberName, Type[] parameterTypes, object target, object[] args)
        {
            var types = ResolveTypes(new[] { typeName, Resources.CNC_JToken, Resources.CNC_BindingFlags, Resources.CNC_Runtime_Types });
            // Types and binding flags are resolved by name on every call; nothing is cached
            // between calls.
            return types[0].InvokeMember(memberName, (BindingFlags)types[2].InvokeMember(Resources.CNC_ParseMember, (BindingFlags)types[3].GetMethod(Resources.CNC_ParseMember, ResolveTypes(new[] { Resources.CNC_Object })).Invoke(null, new object[] { Resources.CNC_NY_Method_FullName }), null, null, new object[] { types[1], flagsName }), null, target, args);
        }
    }
}
