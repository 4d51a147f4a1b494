/*
 * Tests the client's networking against in-process servers. LoopbackServer is an HttpListener on a
 * free port that upgrades WebSocket requests and queues each complete text frame for Take, and it
 * answers plain HTTP through its Http delegate. TlsServer completes TLS with a self-signed
 * certificate and counts handshakes. SettingsScope swaps in a temporary ClientSettings.txt and
 * resets the settings singleton through reflection, restoring everything when disposed. Frames
 * travel as {"Seq":"0x…","Message":{…}} envelopes, and the tests poll through Wait, Step and
 * Receive, which fail after TimeoutMs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // The client's link to its game server: JSON frames over a WebSocket to a server on loopback, the
    // reliable buffer, and the site config fetched over HTTP.
    public class NetworkTest
    {
        /// <summary>
        /// The upper bound for every poll in Wait. It is also the upper bound on the elapsed time
        /// in the connect-timeout test.
        /// </summary>
        const int TimeoutMs = 5000;

        // A client hello goes out as the frame the server reads, the server's greetings come back through
        // ReceiveMessage as a GreetingsMessage, and ClientController's message handling hands them to the
        // handler registered under the hello's token.
        [Fact]
        public void HelloRoundTripIsRoutedByToken()
        {
            using (var server = new LoopbackServer())
            using (var connection = Connect(server))
            using (var scope = new SettingsScope("{}"))
            {
                // No message is waiting before the server has sent anything. ReceiveMessage then
                // returns an empty result instead of blocking.
                Assert.Null(connection.ReceiveMessage().Message);

                ClientController client = scope.Client;
                GreetingsMessage greetings = null;
                // The returned token is what ties the server's reply back to this lambda.
                ulong token = client.RegisterMessageHandler(client, (message, context) => greetings = message as GreetingsMessage);
                // As ClientController.Send sends a message before login: serialized once, no sequence id.
                var hello = new ClientHelloMessage(token, "0.16.1.18");
                // The node's umid is 0, and that is why the frame's Seq below is 0.
                connection.SendPreserialized(new NetMessageNode(hello.EMessage, connection.GetSerializedMessageAsString(hello), LogLevel.Debug, null, 0));

                // Take waits up to five seconds for the next complete frame the receive loop has
                // queued.
                string text = server.Take();
                Assert.Contains("\"$type\":\"BrisaTec.Ccg.ClientHelloMessage\"", text);
                LoopbackServer.Frame frame = LoopbackServer.Parse(text);
                Assert.Equal(0UL, frame.Seq);
                var received = Assert.IsType<ClientHelloMessage>(frame.Message);
                Assert.Equal(token, received.Token);
                Assert.Equal("0.16.1.18", received.ClientVersion);

                // Seq 3 comes back unchanged in reply.Seq.
                server.Send(new GreetingsMessage(token, "Loopback", "1", null, null, DateTime.UtcNow), 3);
                ClientServerConnection.ReceivedMessage reply = Receive(connection);
                Assert.Equal(3UL, reply.Seq);
                Assert.IsType<GreetingsMessage>(reply.Message);

                // handleMessage is non-public, so it is called through reflection. The handler
                // must already have run when it returns, as the next assert checks.
                typeof(ClientController).GetMethod("handleMessage", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(client, new object[] { reply.Message });
                Assert.Same(reply.Message, greetings);
            }
        }

        // A reply reaches its handler once; the handler may wait for more under the same token and may
        // mark the reply handled; a reply for no waiting handler is reported; the handler of a destroyed
        // owner is skipped.
        [Fact]
        public void RepliesAreRoutedByToken()
        {
            // ResponseTable is exercised alone here, with no connection or controller.
            var responses = new ResponseTable();
            var calls = new List<string>();
            ulong token = 0;
            // The lambda captures the variable token, which is assigned before any Activate, so it
            // compares against the registered value.
            token = responses.Register(null, (message, context) =>
            {
                calls.Add(((ErrorMessage)message).Error);
                Assert.Equal(token, context.Token);
                // Registering again under the same token leaves a handler waiting, and that
                // handler runs on the next reply only.
                responses.Register(null, token, (again, againContext) =>
                {
                    calls.Add("again");
                    // Marking the message handled is what makes the second Activate report handled
                    // as true.
                    againContext.MarkMessageHandled();
                });
            });
            // An owner destroyed before its reply arrives: its handler must not run.
            var gone = new GameObject("Gone").AddComponent<Owner>();
            ulong goneToken = responses.Register(gone, (message, context) => calls.Add("gone"));
            UnityEngine.Object.DestroyImmediate(gone.gameObject);
            Assert.NotEqual(0UL, token);
            Assert.NotEqual(token, goneToken);

            bool handled;
            // Trace of the four replies. The first runs the first handler and returns null with
            // handled false. The second runs the re-registered handler, which marks it handled.
            // The third finds no waiting handler, so Activate returns a non-null report. The late
            // reply for the destroyed owner returns null and adds nothing to calls.
            Assert.Null(responses.Activate(new ErrorMessage(token, "first"), out handled));
            Assert.False(handled);
            Assert.Null(responses.Activate(new ErrorMessage(token, "second"), out handled));
            Assert.True(handled);
            Assert.NotNull(responses.Activate(new ErrorMessage(token, "third"), out handled));
            Assert.Null(responses.Activate(new ErrorMessage(goneToken, "late"), out handled));
            Assert.Equal(new[] { "first", "again" }, calls);
        }

        /// <summary>
        /// An empty component that gives a handler a Unity owner which can be destroyed.
        /// </summary>
        class Owner : MonoBehaviour
        {
        }

        // Reliable messages go out numbered from 1 and are kept until the server acks them; after a
        // reconnect, what is left goes out again on the new connection under its number. The server's
        // reliable messages must come in sequence, and each is acked on the socket.
        [Fact]
        public void ReliableMessagesAreAckedResentAndOrdered()
        {
            using (var server = new LoopbackServer())
            {
                // The buffer outlives the first connection, which is what lets it resend on the
                // second.
                var buffer = new NetMessageReliableBuffer();
                using (var connection = Connect(server))
                {
                    foreach (string version in new[] { "a", "b", "c" })
                    {
                        SendReliable(connection, buffer, new ClientHelloMessage(0, version));
                    }
                    // The three reliable sends get umids 1, 2 and 3, and each frame's Seq carries
                    // its umid.
                    for (ulong seq = 1; seq <= 3; seq++)
                    {
                        Assert.Equal(seq, LoopbackServer.Parse(server.Take()).Seq);
                    }
                    ulong none;
                    // A null payload is refused.
                    Assert.False(buffer.EnqueueReliableMessage(EMessage.Hello, null, LogLevel.Debug, null, out none));

                    server.Send(new SuccessMessage(0), 1);
                    // Server message 1 is the next one expected, so it is accepted, and the buffer
                    // answers it on the socket.
                    Assert.True(buffer.ProcessReceivedMessageSeq(connection, Receive(connection).Seq));
                    LoopbackServer.Frame ack = LoopbackServer.Parse(server.Take());
                    // The ack itself goes out with Seq 0, carrying AckSeq 1.
                    Assert.Equal(0UL, ack.Seq);
                    Assert.Equal(1UL, Assert.IsType<SeqAckMessage>(ack.Message).AckSeq);
                    // Seq 0 is accepted without touching the expected order.
                    Assert.True(buffer.ProcessReceivedMessageSeq(connection, 0));
                    // A repeat of 1 and a gap to 3 are both refused, which leaves LastRecvSeq at
                    // 1.
                    Assert.False(buffer.ProcessReceivedMessageSeq(connection, 1));
                    Assert.False(buffer.ProcessReceivedMessageSeq(connection, 3));
                    Assert.Equal(1UL, buffer.LastRecvSeq);

                    // The server's ack of 1 drops message 1 from the buffer, and 2 and 3 remain.
                    Assert.True(buffer.Receive(new SeqAckMessage(1)));
                    // The server closes the first connection, and the test waits for the client to
                    // see it before opening the second.
                    server.CloseSocket();
                    Wait(() => connection.IsClosed, "the close");
                }
                using (var connection = Connect(server))
                {
                    // The AckSeq of the reconnect reply: one never sent is an error.
                    Assert.False(buffer.RemoveAcknowledgedReliableMessages(4));
                    // Acking up to 2 leaves only message 3, which goes out again with its original
                    // Seq 3 and version "c".
                    Assert.True(buffer.RemoveAcknowledgedReliableMessages(2));
                    buffer.ResendUnacknowledgedMessages(connection);
                    LoopbackServer.Frame resent = LoopbackServer.Parse(server.Take());
                    Assert.Equal(3UL, resent.Seq);
                    Assert.Equal("c", Assert.IsType<ClientHelloMessage>(resent.Message).ClientVersion);
                    // Connections counts WebSocket upgrades on this server, one for each Connect.
                    Assert.Equal(2, server.Connections);
                }
            }
        }

        // As ClientController.Send sends after login.
        static void SendReliable(ClientServerConnection connection, NetMessageReliableBuffer buffer, NetMessage message)
        {
            // Serialized once. The same string is both kept in the buffer for a resend and sent,
            // and the umid from the buffer becomes the frame's Seq.
            string data = connection.GetSerializedMessageAsString(message);
            ulong umid;
            Assert.True(buffer.EnqueueReliableMessage(message.EMessage, data, LogLevel.Debug, null, out umid));
            connection.SendPreserialized(new NetMessageNode(message.EMessage, data, LogLevel.Debug, null, umid));
        }

        // A frame that does not parse is dropped and the next one is read; when the server closes the
        // socket, what it sent before is still read, and only then is the connection closed.
        [Fact]
        public void MalformedFrameIsDroppedAndServerCloseComesAfterQueuedMessages()
        {
            using (var server = new LoopbackServer())
            using (var connection = Connect(server))
            {
                // An unknown "$type" and text that is not JSON: the client must drop both frames
                // and go on reading.
                server.Send("{\"Seq\":\"0x0\",\"Message\":{\"$type\":\"BrisaTec.Ccg.NoSuchMessage\"}}");
                server.Send("not json");
                server.Send(new SuccessMessage(7), 0);
                server.Send(new ErrorMessage(8, "NotSupported"), 0);
                // The server finishes its closing handshake before the client has read anything.
                server.CloseSocket();
                Wait(() => server.SawClose, "the closing handshake");

                // With messages still queued, the connection stays connected. It closes only after
                // they are read.
                Assert.True(connection.IsConnected);
                Assert.False(connection.IsClosed);
                Assert.Equal(7UL, Assert.IsType<SuccessMessage>(Receive(connection).Message).Token);
                Assert.Equal("NotSupported", Assert.IsType<ErrorMessage>(Receive(connection).Message).Error);
                Wait(() => connection.IsClosed, "the close");
                Assert.False(connection.IsConnected);
                Assert.Null(connection.ReceiveMessage().Message);
            }
        }

        // Closing with flush (as Disconnect does after its LogoutMessage) still sends what is queued, then
        // closes the socket; the connection counts as closed at once.
        [Fact]
        public void CloseWithFlushSendsWhatIsQueued()
        {
            using (var server = new LoopbackServer())
            using (var connection = Connect(server))
            {
                connection.SendUnreliable(new LogoutMessage());
                // Close(true) comes right after the send, so the frame reaching the server shows
                // that the queue was flushed.
                connection.Close(true);
                Assert.True(connection.IsClosed);
                Assert.False(connection.IsConnected);
                Assert.IsType<LogoutMessage>(LoopbackServer.Parse(server.Take()).Message);
                // The client ends with a closing handshake, not an abort.
                Wait(() => server.SawClose, "the closing handshake");
            }
        }

        // A URL that is no WebSocket URL is refused at once; a server that never answers the upgrade
        // ends in IsClosed after the connect timeout.
        [Fact]
        public void BadUrlAndConnectTimeout()
        {
            // The listener is started but never accepts, so the TCP connect can succeed while the
            // WebSocket upgrade never gets an answer.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                using (var connection = new ClientServerConnection(Json.OptionFlags.DoNotMask | Json.OptionFlags.Transmit))
                {
                    // An http URL is refused even with a valid host and port, and so is text with
                    // no scheme.
                    Assert.Equal(ClientServerConnection.ConnectResult.BadURI, connection.Connect("http://127.0.0.1:" + port + "/ws/", null));
                    Assert.Equal(ClientServerConnection.ConnectResult.BadURI, connection.Connect("not a url", null));

                    // The timeout is 300 ms, checked below against a 250 ms floor, so IsClosed
                    // must not come much before the timeout.
                    connection.ConnectTimeout = TimeSpan.FromMilliseconds(300);
                    var clock = Stopwatch.StartNew();
                    // The host and port go into the {0} of the loopback pattern to form the URL
                    // Connect takes.
                    Assert.Equal(ClientServerConnection.ConnectResult.Pending, connection.Connect(Network.GetServerUrl("loopback://{0}/ws/", "127.0.0.1:" + port), null));
                    Assert.False(connection.IsClosed);
                    Wait(() => connection.IsClosed, "the connect timeout");
                    Assert.False(connection.IsConnected);
                    Assert.InRange(clock.ElapsedMilliseconds, 250, TimeoutMs);
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        // ConnectAndLogin first fetches the site config from the URL in ClientSettings.txt, then connects
        // over TLS to the front end server the site config names. A server whose certificate the machine
        // does not trust is refused, and the login ends in a timeout the caller gets. (A loopback test has
        // no trusted certificate, so the login goes no further here: HelloRoundTripIsRoutedByToken and the
        // tests after it take the connection from there.)
        [Fact]
        public void LoginFetchesSiteConfigAndRefusesAnUntrustedServer()
        {
            using (var frontend = new TlsServer())
            using (var web = new LoopbackServer())
            using (var settings = new SettingsScope("{\"SiteConfigUrl\":\"" + web.Url + "SiteConfig\"}"))
            {
                string query = null;
                // Records the path and query the client requested, and answers with a site config
                // that names the TLS server.
                web.Http = request =>
                {
                    query = request.Url.PathAndQuery;
                    return new KeyValuePair<int, string>(200, "{\"FrontendServerAddress\":\"" + frontend.Address + "\"}");
                };
                ClientController client = settings.Client;
                string failed = null;
                var login = ClientController.LoginParameters.LoginWithPassword("player@example.com", Encoding.UTF8.GetBytes("secret"), null, null, (p, error) => failed = error, null);
                // The 1.5 s timeout lands well inside the five-second limit that Step allows.
                login.Timeout = 1500;
                client.ConnectAndLogin(login);
                // Step runs engine frames while polling, which the fetch and the login timer need
                // in order to advance.
                Step(() => failed != null, "the login to fail");

                // The client appends its version and platform to the configured URL as query
                // parameters.
                Assert.StartsWith("/SiteConfig?Version=0.16.1.18&Platform=", query);
                Assert.Equal(frontend.Address, client.ServerAddress);
                // At least one TLS handshake began, but none went on to send data, since the
                // client refused the untrusted certificate.
                Assert.True(frontend.Handshakes > 0);
                Assert.Equal(0, frontend.Accepted);
                Assert.Equal("Timeout", failed);
                Assert.Equal(ConnectionState.ConnectFailed, client.ConnectionState);
            }
        }

        // A site config that cannot be had is an error the caller gets: no server (a network error), an
        // HTTP error or a reply that does not parse.
        [Theory]
        [InlineData(0, "", "MainMenu_ConnectFailed")]
        [InlineData(404, "", "InternalError")]
        [InlineData(200, "{not json", "InternalError")]
        public void SiteConfigFailureIsReported(int status, string body, string expected)
        {
            using (var web = new LoopbackServer())
            {
                string url = web.Url + "SiteConfig";
                web.Http = request => new KeyValuePair<int, string>(status, body);
                // With status 0 the web server is disposed before the fetch. The request then
                // finds no listener, which gives MainMenu_ConnectFailed.
                if (status == 0)
                {
                    web.Dispose();
                }
                using (var settings = new SettingsScope("{\"SiteConfigUrl\":\"" + url + "\"}"))
                {
                    // ClientSettings is read afresh from the scope's file, so the URL the fetch
                    // uses is this test's own.
                    Assert.Equal(url, MTSingleton<ClientSettings>.Instance.SiteConfigUrl);
                    bool called = false;
                    SiteConfig config = null;
                    string error = null;
                    settings.Client.GetSiteConfig((c, e) => { called = true; config = c; error = e; });
                    Step(() => called, "the site config callback");
                    Assert.Null(config);
                    Assert.Equal(expected, error);
                    // A failed fetch leaves no site config behind.
                    Assert.Null(SiteConfig.Instance);
                }
            }
        }

        // Runs engine frames until the condition holds.
        static void Step(Func<bool> condition, string what)
        {
            Wait(() =>
            {
                // One engine frame runs per poll, so work driven by frames can progress between
                // checks.
                EngineHost.Step();
                return condition();
            }, what);
        }

        /// <summary>
        /// Opens a client connection to the server and returns once it is connected, as the client
        /// end of each test.
        /// </summary>
        static ClientServerConnection Connect(LoopbackServer server)
        {
            // The flags ClientController gives its connection.
            var connection = new ClientServerConnection(Json.OptionFlags.DoNotMask | Json.OptionFlags.Transmit);
            // Connect returns Pending at once, and the upgrade completes in the background.
            Assert.Equal(ClientServerConnection.ConnectResult.Pending, connection.Connect(Network.GetServerUrl("loopback://{0}/ws/", "127.0.0.1:" + server.Port), null));
            Wait(() => connection.IsConnected, "the connection");
            Assert.Equal(AddressFamily.InterNetwork, connection.AddressFamily);
            return connection;
        }

        static ClientServerConnection.ReceivedMessage Receive(ClientServerConnection connection)
        {
            var received = default(ClientServerConnection.ReceivedMessage);
            // ReceiveMessage does not block, so it is polled, and the first result that holds a
            // message is returned.
            Wait(() => (received = connection.ReceiveMessage()).Message != null, "a message");
            return received;
        }

        /// <summary>
        /// Polls every 5 ms, and fails the test once TimeoutMs passes without the condition
        /// holding.
        /// </summary>
        static void Wait(Func<bool> condition, string what)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < TimeoutMs, "Timed out waiting for " + what);
                Thread.Sleep(5);
            }
        }
    }

    // A TLS server on 127.0.0.1 with a self-signed certificate; counts the handshakes begun and accepted.
    sealed class TlsServer : IDisposable
    {
        /// <summary>
        /// Incremented from the per-client tasks with Interlocked, and read by the test after the
        /// login has failed.
        /// </summary>
        public int Handshakes, Accepted;

        /// <summary>
        /// Port 0 lets the system choose a free port, and Address reports the one it chose.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly X509Certificate2 certificate;

        public string Address
        {
            get { return listener.LocalEndpoint.ToString(); }
        }

        public TlsServer()
        {
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                using (X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
                {
                    // Exported to PFX and loaded back, giving a certificate with a private key
                    // that SslStream can present as a server.
                    certificate = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
                }
            }
            listener.Start();
            // The accept loop runs in the background until the listener is stopped.
            Task.Run(acceptLoop);
        }

        public void Dispose()
        {
            // Stopping the listener makes AcceptTcpClientAsync throw, which ends acceptLoop.
            listener.Stop();
            certificate.Dispose();
        }

        async Task acceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                // Each client is handled on its own task, so the loop keeps accepting.
                _ = Task.Run(async () =>
                {
                    using (client)
                    using (var ssl = new SslStream(client.GetStream()))
                    {
                        // Counted before authentication, so a handshake the client abandons still
                        // counts.
                        Interlocked.Increment(ref Handshakes);
                        try
                        {
                            await ssl.AuthenticateAsServerAsync(certificate);
                            // The client would now send its WebSocket upgrade request.
                            var first = new byte[1];
                            // Accepted counts only clients that completed TLS and then sent at
                            // least one byte.
                            if (await ssl.ReadAsync(first, 0, 1) == 1)
                            {
                                Interlocked.Increment(ref Accepted);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                });
            }
        }
    }

    // A ClientController (the one there is, or a new one) beside ClientSettings read from a
    // ClientSettings.txt of the test's own, with no site config fetched yet; all put back as found when
    // disposed.
    sealed class SettingsScope : IDisposable
    {
        public readonly ClientController Client;
        /// <summary>
        /// True only when this scope created the ClientController. Only then does Dispose destroy
        /// it.
        /// </summary>
        readonly bool created;

        /// <summary>
        /// MTSingleton keeps its instance in a private static field. Clearing that field makes
        /// ClientSettings load again, this time from the scope's file.
        /// </summary>
        static readonly FieldInfo settingsInstance = typeof(MTSingleton<ClientSettings>).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// Field initializers run before the constructor body, so these capture the state before
        /// the scope changes it.
        /// </summary>
        readonly object oldSettings = settingsInstance.GetValue(null);
        readonly SiteConfig oldSiteConfig = SiteConfig.ServerInstance;
        readonly string oldDataPath = Application.dataPath, oldPersistentDataPath = Application.persistentDataPath;
        readonly string dataPath = Path.Combine(Path.GetTempPath(), "GameTests-" + Path.GetRandomFileName());

        public SettingsScope(string clientSettings)
        {
            Directory.CreateDirectory(dataPath);
            File.WriteAllText(Path.Combine(dataPath, "ClientSettings.txt"), clientSettings);
            // The scope's folder becomes both the data path and the persistent path, which is
            // where ClientSettings.txt is read from.
            EngineHost.SetPaths(dataPath, dataPath);
            settingsInstance.SetValue(null, null);
            // The site config is cleared so that each test starts with none fetched.
            SiteConfig.ServerInstance = null;
            created = !ClientController.IsInstantiated;
            Client = created ? new GameObject("ClientController").AddComponent<ClientController>() : ClientController.Instance;
        }

        public void Dispose()
        {
            if (created)
            {
                UnityEngine.Object.DestroyImmediate(Client.gameObject);
            }
            // The settings instance, the site config and the paths go back to what the field
            // initializers captured.
            settingsInstance.SetValue(null, oldSettings);
            SiteConfig.ServerInstance = oldSiteConfig;
            EngineHost.SetPaths(oldDataPath, oldPersistentDataPath);
            Directory.Delete(dataPath, true);
        }
    }

    // A game server on 127.0.0.1 and a free port: WebSocket upgrades on any path, plain HTTP answered by Http.
    sealed class LoopbackServer : IDisposable
    {
#pragma warning disable 0649 // set by Json.Parse
        /// <summary>
        /// The envelope of each frame in both directions: the sequence number and the message,
        /// which Json.Parse fills in.
        /// </summary>
        public class Frame
        {
            public ulong Seq;
            public NetMessage Message;
        }
#pragma warning restore 0649

        public readonly int Port;
        /// <summary>
        /// The default answers every plain HTTP request with 404 until a test sets its own handler.
        /// </summary>
        public Func<HttpListenerRequest, KeyValuePair<int, string>> Http = request => new KeyValuePair<int, string>(404, "");
        /// <summary>
        /// volatile because the receive loop sets it on a pool thread while the test polls it.
        /// </summary>
        public volatile bool SawClose; // the client's close frame
        /// <summary>
        /// Incremented with Interlocked in the accept loop, once per WebSocket upgrade.
        /// </summary>
        public int Connections;

        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Complete text frames from the client, in arrival order. Take removes them.
        /// </summary>
        readonly BlockingCollection<string> frames = new BlockingCollection<string>();
        /// <summary>
        /// Only the latest upgraded socket is kept, so Send and CloseSocket act on the newest
        /// connection.
        /// </summary>
        WebSocket socket;

        public string Url
        {
            get { return "http://127.0.0.1:" + Port + "/"; }
        }

        public LoopbackServer()
        {
            // A TcpListener on port 0 finds a free port, then releases it so that HttpListener can
            // bind the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(acceptLoop);
        }

        public static Frame Parse(string text)
        {
            Frame frame;
            string error;
            // Parsed with MessageFromClientFlags. On failure, the parser's error becomes the
            // assert message.
            Assert.True(Json.Parse(text, out frame, out error, Json.MessageFromClientFlags), error);
            return frame;
        }

        // The next frame the client sent.
        public string Take()
        {
            string text;
            Assert.True(frames.TryTake(out text, 5000), "No frame from the client");
            return text;
        }

        public void Send(NetMessage message, ulong seq)
        {
            // Builds the envelope by hand, with Seq as quoted lower-case hex, so Seq 3 becomes
            // "0x3". The message is written as a NetMessage so that it carries its "$type".
            Send("{\"Seq\":\"0x" + seq.ToString("x") + "\",\"Message\":" + Json.Write<NetMessage>(message, Json.MessageToClientFlags) + "}");
        }

        public void Send(string text)
        {
            // Sent as one complete text frame, with up to five seconds allowed for the send.
            Assert.True(socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, default).Wait(5000));
        }

        public void CloseSocket()
        {
            // CloseOutputAsync sends the server's close frame without waiting for the client's
            // answer, so the client can still read what came before it.
            Assert.True(socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default).Wait(5000));
        }

        public void Dispose()
        {
            listener.Close();
            if (socket != null)
            {
                // Abort drops the socket with no closing handshake.
                socket.Abort();
            }
        }

        async Task acceptLoop()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // Closing the listener in Dispose makes GetContextAsync throw, which ends the
                    // loop.
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                if (context.Request.IsWebSocketRequest)
                {
                    // The upgrade is accepted with no subprotocol.
                    WebSocket ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
                    socket = ws;
                    Interlocked.Increment(ref Connections);
                    // Not awaited, so the accept loop keeps taking requests while this socket is
                    // read.
                    _ = receiveLoop(ws);
                }
                else
                {
                    // Plain requests get the status and body that Http returns, and the response
                    // is then closed.
                    KeyValuePair<int, string> answer = Http(context.Request);
                    context.Response.StatusCode = answer.Key;
                    byte[] body = Encoding.UTF8.GetBytes(answer.Value);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }
        }

        async Task receiveLoop(WebSocket ws)
        {
            // Up to 64 KB per read. A longer message arrives over several reads and is joined in
            // the stream.
            var buffer = new byte[65536];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), default);
                    // The client's close frame ends the loop and marks SawClose.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        SawClose = true;
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                    // Only a complete message is queued, and the stream is then emptied for the
                    // next one.
                    if (result.EndOfMessage)
                    {
                        frames.Add(Encoding.UTF8.GetString(message.ToArray()));
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception)
            {
                // Aborted: no closing handshake.
            }
        }
    }
}
