using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ace.Communication;
using Ace.UHS;
using Xunit;

namespace Program.Tests.Ace
{
    public class ChannelTests
    {
        private const int Timeout = 10000;

        [Fact]
        public void TcpChannelSendsReceivesAndReportsThePeersError()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var collector = new Collector();

            using (var channel = new TcpCommunicationChannel(IPAddress.Loopback, ((IPEndPoint)server.LocalEndpoint).Port))
            using (Socket peer = server.AcceptSocket())
            {
                channel.AddListener(collector);
                channel.Write(Bytes("xping"), 1, 4);
                Assert.Equal("ping", Receive(peer, 4));

                peer.Send(Bytes("pong"));
                Assert.Equal("pong", collector.WaitFor("pong"));

                // A reset from the peer reaches the listener as the receive's error.
                peer.LingerState = new LingerOption(true, 0);
                peer.Close();
                Assert.IsType<SocketException>(collector.WaitForError());
            }

            server.Stop();
        }

        [Fact]
        public void UdpChannelsShareTheLocalPortAndGetOnlyTheirPeersDatagrams()
        {
            int localPort = FreeUdpPort();
            var first = new Collector();
            var second = new Collector();

            using (var peer1 = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.1"), 0)))
            using (var peer2 = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
            using (var channel1 = new UdpCommunicationChannel())
            using (var channel2 = new UdpCommunicationChannel())
            {
                channel1.AddListener(first);
                channel2.AddListener(second);
                channel1.Open("127.0.0.1", ((IPEndPoint)peer1.Client.LocalEndPoint).Port, localPort);
                channel2.Open("127.0.0.2", ((IPEndPoint)peer2.Client.LocalEndPoint).Port, localPort);

                channel1.Write(Bytes("to1"), 0, 3);
                channel2.Write(Bytes("to2"), 0, 3);
                IPEndPoint from = null;
                Assert.Equal("to1", Encoding.Latin1.GetString(peer1.Receive(ref from)));
                Assert.Equal(localPort, from.Port);
                Assert.Equal("to2", Encoding.Latin1.GetString(peer2.Receive(ref from)));

                var local = new IPEndPoint(IPAddress.Loopback, localPort);
                peer2.Send(Bytes("from2"), 5, local);
                peer1.Send(Bytes("from1"), 5, local);
                Assert.Equal("from1", first.WaitFor("from1"));
                Assert.Equal("from2", second.WaitFor("from2"));

                // The last channel to close frees the port.
                channel1.Close();
                Assert.Throws<SocketException>(() => new UdpClient(localPort));
                channel2.Close();
                Assert.Throws<IOException>(() => channel2.Write(Bytes("x"), 0, 1));
            }

            new UdpClient(localPort).Dispose();
        }

        [Fact]
        public void ARefusedUdpOpenLeavesTheOpenChannelAsItWas()
        {
            int localPort = FreeUdpPort();

            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var channel = new UdpCommunicationChannel())
            {
                peer.Client.ReceiveTimeout = Timeout;
                int peerPort = ((IPEndPoint)peer.Client.LocalEndPoint).Port;
                channel.Open("127.0.0.1", peerPort, localPort);
                Assert.Throws<InvalidOperationException>(() => channel.Open("127.0.0.2", peerPort, localPort));

                channel.Write(Bytes("still"), 0, 5);
                IPEndPoint from = null;
                Assert.Equal("still", Encoding.Latin1.GetString(peer.Receive(ref from)));
                channel.Close();
            }

            new UdpClient(localPort).Dispose();
        }

        [Fact]
        public void SerialPortChannelExchangesBytesOverALine()
        {
            var collector = new Collector();

            using (var line = new SocatPair())
            using (var channel = new SerialPortChannel())
            using (SerialPort far = line.OpenFarEnd())
            {
                channel.AddListener(collector);
                channel.Open(line.Near, 9600);
                Assert.Throws<InvalidOperationException>(() => channel.Open(line.Near, 9600));

                channel.Write(Bytes("ping"), 0, 4);
                Assert.Equal("ping", ReadUntil(far, "ping"));
                far.Write("pong");
                Assert.Equal("pong", collector.WaitFor("pong"));

                channel.Close();
                Assert.Throws<InvalidOperationException>(() => channel.Write(Bytes("x"), 0, 1));
            }
        }

        [Fact]
        public void ModemChannelDialsCarriesDataHangsUpAndEscapes()
        {
            var collector = new Collector();
            var lines = new BlockingCollection<bool>();

            using (var line = new SocatPair())
            using (var modem = new ModemChannel())
            using (SerialPort far = line.OpenFarEnd())
            {
                modem.AddListener(collector);
                modem.OnLine += (sender, e) => lines.Add(e.DataMode);
                modem.EscapePromptDelay = 0;
                modem.Open(line.Near, 9600);

                Assert.Throws<ArgumentException>(() => modem.WriteCommand("ATD 1\r", Timeout));
                Assert.Throws<InvalidOperationException>(() => modem.Write(Bytes("x"), 0, 1));

                Dial(modem, far, lines);
                Assert.Throws<InvalidOperationException>(() => modem.WriteCommand("ATD1\r", Timeout));

                modem.Write(Bytes("hello"), 0, 5);
                Assert.Equal("hello", ReadUntil(far, "hello"));

                // "NO CARRIER" ends data mode and is not handed on as data.
                far.Write("world\r\nNO CARRIER\r\n");
                Assert.True(lines.TryTake(out bool dataMode, Timeout));
                Assert.False(dataMode);
                Assert.Equal("world\r\n", collector.WaitFor("world"));
                Assert.Throws<InvalidOperationException>(() => modem.Write(Bytes("x"), 0, 1));

                // It is found also when split over two reads.
                Dial(modem, far, lines);
                far.Write("again NO CAR");
                collector.WaitFor("NO CAR");
                far.Write("RIER\r\n");
                Assert.True(lines.TryTake(out dataMode, Timeout));
                Assert.False(dataMode);

                // In data mode a hang-up first escapes with +++ and waits for OK.
                Dial(modem, far, lines);
                Task<bool> hangUp = Task.Run(() => modem.WriteCommand("ATH0\r", Timeout));
                Assert.EndsWith("+++", ReadUntil(far, "+++"));
                far.Write("\r\nOK\r\n");
                Assert.Equal("ATH0\r", ReadUntil(far, "ATH0\r"));
                far.Write("\r\nOK\r\n");
                Assert.True(hangUp.Result);
                Assert.Throws<InvalidOperationException>(() => modem.Write(Bytes("x"), 0, 1));
            }
        }

        [Fact]
        public void ModemHangUpRightAfterDataHoldsTheGuardTimeBeforeTheEscape()
        {
            var lines = new BlockingCollection<bool>();

            using (var line = new SocatPair())
            using (var modem = new ModemChannel())
            using (SerialPort far = line.OpenFarEnd())
            {
                modem.OnLine += (sender, e) => lines.Add(e.DataMode);
                modem.EscapePromptDelay = 300;
                modem.Open(line.Near, 9600);
                Dial(modem, far, lines);

                var watch = Stopwatch.StartNew();
                Task<long> escapedAfter = Task.Run(() =>
                {
                    ReadUntil(far, "+++");
                    long elapsed = watch.ElapsedMilliseconds;
                    far.Write("\r\nOK\r\n");
                    ReadUntil(far, "ATH0\r");
                    far.Write("\r\nOK\r\n");
                    return elapsed;
                });
                modem.Write(Bytes("data"), 0, 4);
                Assert.True(modem.WriteCommand("ATH0\r", Timeout));

                Assert.InRange(escapedAfter.Result, 280, Timeout);
            }
        }

        [Fact]
        public void ModemCommandDuringACloseInDataModeWaitsForTheClose()
        {
            var lines = new BlockingCollection<bool>();

            using (var line = new SocatPair())
            using (SerialPort far = line.OpenFarEnd())
            {
                var modem = new ModemChannel();
                modem.OnLine += (sender, e) => lines.Add(e.DataMode);
                modem.EscapePromptDelay = 0;
                modem.Open(line.Near, 9600);
                Dial(modem, far, lines);

                // The close escapes and waits for an OK that never comes; a command arrives meanwhile.
                Task close = Task.Run(() => modem.Close());
                ReadUntil(far, "+++");
                Task<bool> command = Task.Run(() => modem.WriteCommand("AT\r", Timeout));

                Assert.True(close.Wait(Timeout));
                Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => command.Wait(Timeout)).InnerException);
                modem.Dispose();
            }
        }

        [Fact]
        public void UhsChannelClosesWhenTheRelayClosesTheConnection()
        {
            var relay = new TcpListener(IPAddress.Loopback, 0);
            relay.Start();
            var cloud = new UhsCloud("https://127.0.0.1/", ((IPEndPoint)relay.LocalEndpoint).Port, "test", "1");
            object relayData = default(UhsCommunicationChannel.RelayData);
            typeof(UhsCommunicationChannel.RelayData).GetMethod("SetRelayServer", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(relayData, new object[] { "127.0.0.1" });
            typeof(UhsCommunicationChannel.RelayData).GetMethod("SetWebKey", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(relayData, new object[] { "key" });

            Task<int> served = Task.Run(() =>
            {
                using (Socket peer = relay.AcceptSocket())
                {
                    peer.ReceiveTimeout = Timeout;
                    var buffer = new byte[4096];
                    var command = new StringBuilder();
                    while (!command.ToString().EndsWith("} }"))
                    {
                        command.Append(Encoding.Latin1.GetString(buffer, 0, peer.Receive(buffer)));
                    }
                    // The relay answers the connect command, then closes its side.
                    peer.Send(Bytes("{}"));
                    peer.Shutdown(SocketShutdown.Send);
                    return peer.Receive(buffer);
                }
            });

            using (var channel = new UhsCommunicationChannel(cloud))
            {
                channel.OpenRelay("00A1", (UhsCommunicationChannel.RelayData)relayData, 7700, false);
                Assert.Equal(0, served.Result);
            }

            relay.Stop();
        }

        [Fact]
        public void UhsCloudTakesThePinOnlyForAChainWithNoOtherError()
        {
            using (RSA caKey = RSA.Create(2048))
            using (RSA leafKey = RSA.Create(2048))
            using (RSA otherKey = RSA.Create(2048))
            {
                var caName = new X500DistinguishedName("CN=Pinned CA");
                var caRequest = new CertificateRequest(caName, caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                using (X509Certificate2 ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)))
                {
                    var cloud = new UhsCloud("https://127.0.0.1/", 7700, "test", "1", ca);
                    var leafRequest = new CertificateRequest("CN=relay", leafKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    var from = DateTimeOffset.UtcNow.AddHours(-1);
                    var until = DateTimeOffset.UtcNow.AddDays(1);

                    using (X509Certificate2 signed = leafRequest.Create(ca, from, until, new byte[] { 1 }))
                    using (X509Certificate2 forged = leafRequest.Create(caName, X509SignatureGenerator.CreateForRSA(otherKey, RSASignaturePadding.Pkcs1), from, until, new byte[] { 2 }))
                    {
                        Assert.True(Validate(cloud, ca, signed));
                        Assert.False(Validate(cloud, ca, forged));
                    }
                }
            }
        }

        private static bool Validate(UhsCloud cloud, X509Certificate2 ca, X509Certificate2 leaf)
        {
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.ExtraStore.Add(ca);
                Assert.False(chain.Build(leaf));
                return cloud.ValidateServerCertificate(null, leaf, chain, SslPolicyErrors.RemoteCertificateChainErrors);
            }
        }

        private static void Dial(ModemChannel modem, SerialPort far, BlockingCollection<bool> lines)
        {
            Task<bool> dial = Task.Run(() => modem.WriteCommand("ATD5551234\r", Timeout));
            Assert.EndsWith("ATD5551234\r", ReadUntil(far, "ATD5551234\r"));
            far.Write("\r\nCONNECT 9600\r\n");
            Assert.True(dial.Result);
            Assert.True(lines.TryTake(out bool dataMode, Timeout));
            Assert.True(dataMode);
        }

        private static byte[] Bytes(string text)
        {
            return Encoding.Latin1.GetBytes(text);
        }

        private static string Receive(Socket socket, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                read += socket.Receive(buffer, read, count - read, SocketFlags.None);
            }
            return Encoding.Latin1.GetString(buffer);
        }

        private static string ReadUntil(SerialPort port, string end)
        {
            var text = new StringBuilder();
            var buffer = new byte[256];
            while (!text.ToString().EndsWith(end))
            {
                int read = port.BaseStream.Read(buffer, 0, buffer.Length);
                text.Append(Encoding.Latin1.GetString(buffer, 0, read));
            }
            return text.ToString();
        }

        private static int FreeUdpPort()
        {
            using (var probe = new UdpClient(0))
            {
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
        }

        /// <summary>Collects what a channel hands its listeners.</summary>
        private sealed class Collector : ICommunicationChannelListener
        {
            private readonly StringBuilder text = new StringBuilder();
            private readonly BlockingCollection<Exception> errors = new BlockingCollection<Exception>();

            public void DataReceived(object sender, CommunicationChannelDataReceivedEventArgs eventArgs)
            {
                lock (text)
                {
                    text.Append(Encoding.Latin1.GetString(eventArgs.Buffer, eventArgs.Offset, eventArgs.Count));
                    Monitor.PulseAll(text);
                }
            }

            public void ExceptionCaught(object sender, UnhandledExceptionEventArgs eventArgs)
            {
                errors.Add((Exception)eventArgs.ExceptionObject);
            }

            /// <summary>Waits until the text holds <paramref name="expected"/>; returns the text.</summary>
            public string WaitFor(string expected)
            {
                lock (text)
                {
                    while (!text.ToString().Contains(expected) && Monitor.Wait(text, Timeout))
                    {
                    }
                    return text.ToString();
                }
            }

            public Exception WaitForError()
            {
                errors.TryTake(out Exception error, Timeout);
                return error;
            }
        }

        /// <summary>
        /// A pseudo-terminal pair from socat standing in for a serial line. A pseudo-terminal has
        /// no modem-control lines, so System.IO.Ports cannot raise DTR on it (ENOTTY). A small
        /// library built here gives the line those lines: it is loaded ahead of System.IO.Ports'
        /// own native library and, where the device answers ENOTTY, keeps the lines' state for
        /// each descriptor. Everything else is the real library's.
        /// </summary>
        private sealed class SocatPair : IDisposable
        {
            private const string LinesSource = @"
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines[1024];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*next)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    int *arg = va_arg(args, int *);
    va_end(args);
    if (!next)
        next = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, ""ioctl"");
    int result = next(fd, request, arg);
    if (result == 0 || errno != ENOTTY || fd < 0 || fd >= 1024)
        return result;
    switch (request)
    {
    case TIOCMGET: *arg = lines[fd]; return 0;
    case TIOCMSET: lines[fd] = *arg; return 0;
    case TIOCMBIS: lines[fd] |= *arg; return 0;
    case TIOCMBIC: lines[fd] &= ~*arg; return 0;
    }
    return result;
}
";
            private static readonly Lazy<bool> linesLibrary = new Lazy<bool>(LoadLinesLibrary);
            private readonly string folder = Directory.CreateTempSubdirectory("ace-line").FullName;
            private readonly Process socat;

            public SocatPair()
            {
                Assert.True(linesLibrary.Value);
                socat = Process.Start("socat", $"pty,raw,echo=0,link={Near} pty,raw,echo=0,link={Far}");
                var watch = Stopwatch.StartNew();
                while (!(File.Exists(Near) && File.Exists(Far)) && watch.ElapsedMilliseconds < Timeout)
                {
                    Thread.Sleep(20);
                }
            }

            public string Near => Path.Combine(folder, "near");

            public string Far => Path.Combine(folder, "far");

            public SerialPort OpenFarEnd()
            {
                var port = new SerialPort(Far, 9600) { ReadTimeout = Timeout, Encoding = Encoding.Latin1 };
                port.Open();
                return port;
            }

            private static bool LoadLinesLibrary()
            {
                string native = Path.Combine(AppContext.BaseDirectory, "runtimes", "linux-" + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(), "native");
                string folder = Directory.CreateTempSubdirectory("ace-lines").FullName;
                string library = Path.Combine(folder, "liblines.so");
                File.WriteAllText(Path.Combine(folder, "lines.c"), LinesSource);
                using (Process gcc = Process.Start("gcc", $"-shared -fPIC -o {library} {folder}/lines.c -Wl,--no-as-needed -L{native} -l:libSystem.IO.Ports.Native.so -Wl,-rpath,{native}"))
                {
                    gcc.WaitForExit();
                }
                // RTLD_NOW | RTLD_DEEPBIND: the native library, loaded as this one's dependency,
                // finds ioctl here before the C library's.
                IntPtr handle = dlopen(library, 2 | 8);
                Directory.Delete(folder, true);
                NativeLibrary.SetDllImportResolver(typeof(SerialPort).Assembly, (name, assembly, path) => name == "libSystem.IO.Ports.Native" ? handle : IntPtr.Zero);
                return handle != IntPtr.Zero;
            }

            [DllImport("libc.so.6")]
            private static extern IntPtr dlopen(string file, int mode);

            public void Dispose()
            {
                socat.Kill();
                socat.WaitForExit();
                socat.Dispose();
                Directory.Delete(folder, true);
            }
        }
    }
}
