using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using System.Threading.Tasks;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// The client's link to the front end server: a WebSocket that carries one JSON text frame per
    /// message, {"Seq":"0x..","Message":{...}}, where Seq is the reliable sequence id (0 for an
    /// unreliable message) and Message is the NetMessage as BrisaTec.Util.Json writes it, with its
    /// "$type". Connect, Close and the sends return at once: a background task connects and sends
    /// the queued frames, another reads frames into a queue that ReceiveMessage polls.
    /// </summary>
    public class ClientServerConnection : INetSocket, IDisposable
    {
        public enum ConnectResult
        {
            Pending,
            BadURI,
        }

        /// <summary>
        /// A received message and its sequence id; Message is null when nothing has arrived.
        /// </summary>
        public struct ReceivedMessage
        {
            public NetMessage Message;
            public ulong Seq;
        }

        private class Frame
        {
            public ulong Seq;
            public NetMessage Message;
        }

        /// <summary>
        /// No connection is made before this time (UTC), to try out reconnecting.
        /// </summary>
        public static DateTime DebugDelayConnectUntilTime { get; set; }

        /// <summary>
        /// The address family tried first when the server's name has addresses of several.
        /// </summary>
        public AddressFamily? PreferredAddressFamily { get; set; }

        public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The address family of the current connection, Unknown when there is none.
        /// </summary>
        public AddressFamily AddressFamily
        {
            get
            {
                var s = session;
                return s != null ? s.AddressFamily : AddressFamily.Unknown;
            }
        }

        /// <summary>
        /// True while the socket is open, and after the server has closed it for as long as
        /// messages it sent are left to read, so that a reader sees them before the close.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                var s = session;
                return s != null && !s.ClosedByClient && (s.State == Session.Open || (s.State == Session.Ended && !s.Received.IsEmpty));
            }
        }

        /// <summary>
        /// True when there is no connection and nothing received is left to read; false while
        /// connecting.
        /// </summary>
        public bool IsClosed
        {
            get
            {
                var s = session;
                return s == null || s.ClosedByClient || (s.State == Session.Ended && s.Received.IsEmpty);
            }
        }

        private readonly Json.OptionFlags flags;
        private volatile Session session;

        public ClientServerConnection(Json.OptionFlags flags)
        {
            this.flags = flags;
        }

        /// <summary>
        /// Starts connecting to a ws:// or wss:// URL; IsConnected or IsClosed tells the outcome.
        /// validate decides on the server's certificate.
        /// </summary>
        public ConnectResult Connect(string url, RemoteCertificateValidationCallback validate)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != "ws" && uri.Scheme != "wss"))
            {
                return ConnectResult.BadURI;
            }
            Close(false);
            var s = new Session();
            session = s;
            Task.Run(() => s.Run(uri, validate, PreferredAddressFamily, ConnectTimeout, DebugDelayConnectUntilTime));
            return ConnectResult.Pending;
        }

        /// <summary>
        /// With flush, the frames already queued are sent before the socket closes; without, it
        /// closes at once. Anything received and not yet read is dropped.
        /// </summary>
        public void Close(bool flush)
        {
            var s = session;
            if (s != null)
            {
                s.Close(flush);
            }
        }

        public void Dispose()
        {
            Close(false);
        }

        public string GetSerializedMessageAsString(NetMessage message)
        {
            return Json.Write<NetMessage>(message, flags);
        }

        public void Send(NetMessage message, ulong seq)
        {
            sendFrame(seq, GetSerializedMessageAsString(message), message.EMessage);
        }

        public void SendUnreliable(NetMessage message)
        {
            Send(message, 0);
        }

        public void SendPreserialized(NetMessageNode messageNode)
        {
            sendFrame(messageNode.Umid, messageNode.Data, messageNode.EMessage);
        }

        /// <summary>
        /// Takes the next received message off the queue without waiting.
        /// </summary>
        public ReceivedMessage ReceiveMessage()
        {
            var s = session;
            string text;
            while (s != null && !s.ClosedByClient && s.Received.TryDequeue(out text))
            {
                Frame frame;
                string error;
                if (Json.Parse(text, out frame, out error, Json.MessageReadFlags) && frame != null && frame.Message != null)
                {
                    return new ReceivedMessage { Message = frame.Message, Seq = frame.Seq };
                }
                XDebug.LogWarning("Dropped a message from the server that does not parse: {0} {1}", error, text);
            }
            return default(ReceivedMessage);
        }

        private void sendFrame(ulong seq, string data, EMessage eMessage)
        {
            var s = session;
            if (data == null || s == null || s.ClosedByClient || s.State == Session.Ended)
            {
                XDebug.LogWarning("Message {0} not sent: {1}", eMessage, data == null ? "it does not serialize" : "no connection");
                return;
            }
            s.Outgoing.Writer.TryWrite(string.Format(CultureInfo.InvariantCulture, "{{\"Seq\":\"0x{0:x}\",\"Message\":{1}}}", seq, data));
        }

        /// <summary>
        /// One connection attempt and the life of its socket. A new attempt gets a new session, so
        /// the tasks of an old socket never touch the new one. System's CancellationToken,
        /// CancellationTokenSource and ConcurrentQueue are spelled out in full: BrisaTec.Ccg has
        /// types of its own with those names (MainThreadDispatcher.cs).
        /// </summary>
        private class Session
        {
            public const int Connecting = 0, Open = 1, Ended = 2;
            private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(5);

            public volatile int State = Connecting;
            public volatile bool ClosedByClient;
            public AddressFamily AddressFamily = AddressFamily.Unknown;
            public readonly System.Collections.Concurrent.ConcurrentQueue<string> Received = new System.Collections.Concurrent.ConcurrentQueue<string>();
            public readonly Channel<string> Outgoing = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });

            private readonly ClientWebSocket socket = new ClientWebSocket();
            private readonly System.Threading.CancellationTokenSource cancel = new System.Threading.CancellationTokenSource();

            public async Task Run(Uri uri, RemoteCertificateValidationCallback validate, AddressFamily? preferred, TimeSpan timeout, DateTime notBefore)
            {
                using (var handler = new SocketsHttpHandler())
                using (var invoker = new HttpMessageInvoker(handler, false))
                {
                    try
                    {
                        TimeSpan delay = notBefore - DateTime.UtcNow;
                        if (delay > TimeSpan.Zero)
                        {
                            await Task.Delay(delay, cancel.Token);
                        }
                        handler.ConnectCallback = (context, token) => connectSocket(context.DnsEndPoint, preferred, token);
                        handler.SslOptions.RemoteCertificateValidationCallback = validate;
                        using (var connectCancel = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancel.Token))
                        {
                            connectCancel.CancelAfter(timeout);
                            await socket.ConnectAsync(uri, invoker, connectCancel.Token);
                        }
                        State = Open;
                        Task sending = sendLoop();
                        await receiveLoop();
                        // The close has come from the server (or answers the client's): the send
                        // loop finishes and answers it.
                        State = Ended;
                        Outgoing.Writer.TryComplete();
                        cancel.CancelAfter(CloseTimeout);
                        await sending;
                    }
                    catch (Exception e)
                    {
                        if (!cancel.IsCancellationRequested)
                        {
                            XDebug.LogWarning("Connection to {0} ended: {1}", uri, e.Message);
                        }
                    }
                    finally
                    {
                        State = Ended;
                        cancel.Cancel();
                        socket.Abort();
                        socket.Dispose();
                    }
                }
            }

            /// <summary>
            /// Only the first call counts, so a flushing close is not cut short by a later one.
            /// </summary>
            public void Close(bool flush)
            {
                if (ClosedByClient)
                {
                    return;
                }
                ClosedByClient = true;
                while (Received.TryDequeue(out _))
                {
                }
                Outgoing.Writer.TryComplete();
                if (flush && State == Open)
                {
                    cancel.CancelAfter(CloseTimeout);
                }
                else
                {
                    cancel.Cancel();
                }
            }

            /// <summary>
            /// Connects to the first address that answers, those of the preferred family first.
            /// </summary>
            private async ValueTask<Stream> connectSocket(DnsEndPoint endPoint, AddressFamily? preferred, System.Threading.CancellationToken token)
            {
                IPAddress[] addresses = await Dns.GetHostAddressesAsync(endPoint.Host, token);
                Exception last = new SocketException((int)SocketError.HostNotFound);
                foreach (var address in addresses.OrderBy(a => a.AddressFamily == preferred ? 0 : 1))
                {
                    var s = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    try
                    {
                        await s.ConnectAsync(new IPEndPoint(address, endPoint.Port), token);
                        AddressFamily = address.AddressFamily;
                        return new NetworkStream(s, true);
                    }
                    catch (Exception e)
                    {
                        s.Dispose();
                        if (token.IsCancellationRequested)
                        {
                            throw;
                        }
                        last = e;
                    }
                }
                throw last;
            }

            private async Task receiveLoop()
            {
                var buffer = new byte[16384];
                var message = new MemoryStream();
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        if (!ClosedByClient)
                        {
                            Received.Enqueue(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                        }
                        message.SetLength(0);
                    }
                }
            }

            /// <summary>
            /// Sends the queued frames in order. Once Close(flush: true) has completed the queue and
            /// the last frame is out, it starts the closing handshake; the close gives both
            /// CloseTimeout.
            /// </summary>
            private async Task sendLoop()
            {
                try
                {
                    while (await Outgoing.Reader.WaitToReadAsync(cancel.Token))
                    {
                        string frame;
                        while (Outgoing.Reader.TryRead(out frame))
                        {
                            await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(frame)), WebSocketMessageType.Text, true, cancel.Token);
                        }
                    }
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cancel.Token);
                }
                catch (Exception e)
                {
                    if (!cancel.IsCancellationRequested)
                    {
                        XDebug.LogWarning("Sending failed: {0}", e.Message);
                    }
                    cancel.Cancel();
                }
            }
        }
    }
}
