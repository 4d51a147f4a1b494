// Stands in for the game server: one client's session. It lives from the client's connection until
// logout; a dropped socket leaves it waiting for the client to reconnect with its reconnect token,
// and its reliable messages (numbered after login) are resent on the new socket. Framing as the
// client's ClientServerConnection and NetMessageReliableBuffer use it: one JSON text frame a message,
// {"Seq":"0x..","Message":{...}}, Seq 0 for an unreliable message, each reliable one acknowledged
// with a SeqAckMessage both ways.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;

namespace GameServer
{
    public partial class Session
    {
        public readonly Server Server;
        public Account Account;                               // null until logged in
        public ulong ReconnectToken;
        public Account PendingLogin;                          // a password login waiting for its two-factor code

        static int lastId;
        readonly int id = Interlocked.Increment(ref lastId);
        Connection connection;
        ulong sentSeq;                                        // the last reliable message sent
        ulong receivedSeq;                                    // the last reliable message received
        readonly List<KeyValuePair<ulong, string>> unacknowledged = new List<KeyValuePair<ulong, string>>();

        public Session(Server server)
        {
            Server = server;
        }

        /// <summary>
        /// True while a socket is open to the client.
        /// </summary>
        public bool IsConnected
        {
            get { return connection != null; }
        }

        /// <summary>
        /// Pushes or answers: reliable once logged in (numbered, kept until the client acknowledges
        /// it and resent after a reconnect), unreliable before.
        /// </summary>
        public void Send(NetMessage message)
        {
            string data = Json.Write<NetMessage>(message, Json.MessageToClientFlags);
            ulong seq = 0;
            if (Account != null)
            {
                seq = ++sentSeq;
                unacknowledged.Add(new KeyValuePair<ulong, string>(seq, data));
            }
            write(seq, data, message);
        }

        /// <summary>
        /// Sends without a sequence number: not kept, lost if the socket drops.
        /// </summary>
        public void SendUnreliable(NetMessage message)
        {
            write(0, Json.Write<NetMessage>(message, Json.MessageToClientFlags), message);
        }

        /// <summary>
        /// The ErrorMessage the client handles, with the request's token.
        /// </summary>
        public void Error(NetMessage request, string error)
        {
            Send(new ErrorMessage(request.Token, error));
        }

        /// <summary>
        /// Closes the socket without ending the session (the client may reconnect).
        /// </summary>
        public void Drop()
        {
            if (connection != null)
            {
                connection.Close();
                connection = null;
            }
        }

        /// <summary>
        /// Ends the session: the socket closes after what is queued, and the session is gone.
        /// </summary>
        public void End()
        {
            if (connection != null)
            {
                connection.Close();
                connection = null;
            }
            Server.RemoveSession(this);
        }

        public override string ToString()
        {
            return Account != null ? string.Format("#{0} {1}", id, Account.Data.Name) : "#" + id;
        }

        void write(ulong seq, string data, NetMessage message)
        {
            Console.WriteLine("{0} -> {1}{2}", this, message.GetType().Name, seq != 0 ? " #" + seq : "");
            if (connection != null)
            {
                connection.Send(string.Format(CultureInfo.InvariantCulture, "{{\"Seq\":\"0x{0:x}\",\"Message\":{1}}}", seq, data));
            }
        }

        internal void Attach(Connection socket)
        {
            connection = socket;
        }

        internal bool Has(Connection socket)
        {
            return connection == socket;
        }

        /// <summary>
        /// A frame from the client, under Lock. A reliable message is acknowledged and handled
        /// once: one resent after a reconnect that was handled before is only acknowledged again.
        /// </summary>
        internal void Received(ulong seq, NetMessage message)
        {
            if (message is SeqAckMessage ack)
            {
                unacknowledged.RemoveAll(m => m.Key <= ack.AckSeq);
                return;
            }
            if (seq != 0)
            {
                SendUnreliable(new SeqAckMessage(seq));
                if (seq <= receivedSeq)
                {
                    return;
                }
                receivedSeq = seq;
            }
            Server.Handle(this, message);
        }

        /// <summary>
        /// The socket has closed, under Lock: a session not logged in ends with it.
        /// </summary>
        internal void Closed(Connection socket)
        {
            if (connection != socket)
            {
                return;
            }
            connection = null;
            if (Account == null)
            {
                Server.RemoveSession(this);
            }
        }

        /// <summary>
        /// Moves the client's new socket over to this session after a reconnect: answers with the
        /// last reliable message received, then sends again what the client has not received.
        /// </summary>
        internal void Reconnect(Session from, ulong clientLastReceived)
        {
            Connection socket = from.connection;
            from.connection = null;
            Server.RemoveSession(from);
            Drop();
            connection = socket;
            socket.Session = this;
            ReconnectToken = NewToken();
            SendUnreliable(new ReconnectResponseMessage("Reconnect OK", receivedSeq, ReconnectToken, default(GameAuxInfo), default(PlayerGameAuxInfo), 0, null));
            unacknowledged.RemoveAll(m => m.Key <= clientLastReceived);
            foreach (var m in unacknowledged)
            {
                Console.WriteLine("{0} -> resent #{1}", this, m.Key);
                connection.Send(string.Format(CultureInfo.InvariantCulture, "{{\"Seq\":\"0x{0:x}\",\"Message\":{1}}}", m.Key, m.Value));
            }
        }

        static readonly Random random = new Random();

        /// <summary>
        /// A random non-zero token.
        /// </summary>
        public static ulong NewToken()
        {
            lock (random)
            {
                ulong token;
                do
                {
                    token = (ulong)random.NextInt64();
                }
                while (token == 0);
                return token;
            }
        }
    }
}
