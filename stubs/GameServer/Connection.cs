// Stands in for the game server: one client WebSocket. Frames read are handed to the socket's
// session under the server's lock; frames to send are queued and written in order by a loop of
// their own, so a handler never waits on the network.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using System.Threading.Tasks;
using BrisaTec;
using BrisaTec.Util;

namespace GameServer
{
    public class Connection
    {
        // As ClientServerConnection writes it.
        class Frame
        {
#pragma warning disable 0649 // set by Json.Parse
            public ulong Seq;
            public NetMessage Message;
#pragma warning restore 0649
        }

        internal Session Session;                             // changes on a reconnect
        readonly WebSocket socket;
        readonly Channel<string> outgoing = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });

        public Connection(WebSocket socket)
        {
            this.socket = socket;
        }

        public void Send(string frame)
        {
            outgoing.Writer.TryWrite(frame);
        }

        /// <summary>
        /// Closes the socket once what is queued is sent.
        /// </summary>
        public void Close()
        {
            outgoing.Writer.TryComplete();
        }

        /// <summary>
        /// Reads frames until the socket closes.
        /// </summary>
        public async Task Run(Server server)
        {
            var session = new Session(server);
            lock (server.Lock)
            {
                Session = session;
                session.Attach(this);
                server.AddSession(session);
            }
            Task sending = sendLoop();
            var buffer = new byte[16384];
            var text = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), default);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    text.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }
                    string data = Encoding.UTF8.GetString(text.GetBuffer(), 0, (int)text.Length);
                    text.SetLength(0);
                    Frame frame;
                    string error;
                    if (!Json.Parse(data, out frame, out error, Json.MessageFromClientFlags) || frame == null || frame.Message == null)
                    {
                        Console.WriteLine("dropped a frame that does not parse: {0} {1}", error, data);
                        continue;
                    }
                    lock (server.Lock)
                    {
                        // A socket the server has dropped reads nothing more.
                        if (Session.Has(this))
                        {
                            Session.Received(frame.Seq, frame.Message);
                        }
                    }
                }
            }
            catch (Exception e) when (e is WebSocketException || e is OperationCanceledException || e is IOException)
            {
            }
            lock (server.Lock)
            {
                Console.WriteLine("{0} socket closed", Session);
                Session.Closed(this);
            }
            outgoing.Writer.TryComplete();
            await sending;
        }

        async Task sendLoop()
        {
            try
            {
                while (await outgoing.Reader.WaitToReadAsync())
                {
                    string frame;
                    while (outgoing.Reader.TryRead(out frame))
                    {
                        await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(frame)), WebSocketMessageType.Text, true, default);
                    }
                }
                if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
                }
            }
            catch (Exception e) when (e is WebSocketException || e is OperationCanceledException || e is IOException)
            {
            }
        }
    }
}
