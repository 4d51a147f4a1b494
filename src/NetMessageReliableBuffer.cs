using System.Collections.Generic;
using BrisaTec;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Keeps each reliable message sent after login, numbered with a sequence id, until the server
    /// acknowledges it (a SeqAckMessage, or the AckSeq of a reconnect reply), so that what the
    /// server did not get can be sent again on a new connection. It also checks that the server's
    /// reliable messages arrive in sequence and acknowledges each of them.
    /// </summary>
    public class NetMessageReliableBuffer
    {
        private readonly Queue<NetMessageNode> unacknowledged = new Queue<NetMessageNode>();
        private ulong lastSentSeq;

        /// <summary>
        /// The sequence id of the last reliable message received from the server.
        /// </summary>
        public ulong LastRecvSeq { get; private set; }

        /// <summary>
        /// Gives the serialized message the next sequence id and keeps it until acknowledged. Fails
        /// when there is no data, as when serialization failed.
        /// </summary>
        public bool EnqueueReliableMessage(EMessage eMessage, string data, LogLevel logLevel, ILog log, out ulong umid)
        {
            umid = 0;
            if (data == null)
            {
                return false;
            }
            umid = ++lastSentSeq;
            unacknowledged.Enqueue(new NetMessageNode(eMessage, data, logLevel, log, umid));
            return true;
        }

        /// <summary>
        /// Seq 0 marks an unreliable message. A reliable one must follow the last one received;
        /// it is then acknowledged. False means a message was lost or came twice or out of order.
        /// </summary>
        public bool ProcessReceivedMessageSeq(INetSocket socket, ulong seq)
        {
            if (seq == 0)
            {
                return true;
            }
            if (seq != LastRecvSeq + 1)
            {
                return false;
            }
            LastRecvSeq = seq;
            socket.SendUnreliable(new SeqAckMessage(seq));
            return true;
        }

        public bool Receive(SeqAckMessage message)
        {
            return RemoveAcknowledgedReliableMessages(message.AckSeq);
        }

        /// <summary>
        /// Drops the messages up to and including ackSeq. False when ackSeq names a message never
        /// sent.
        /// </summary>
        public bool RemoveAcknowledgedReliableMessages(ulong ackSeq)
        {
            if (ackSeq > lastSentSeq)
            {
                return false;
            }
            while (unacknowledged.Count > 0 && unacknowledged.Peek().Umid <= ackSeq)
            {
                unacknowledged.Dequeue();
            }
            return true;
        }

        /// <summary>
        /// Sends every message not yet acknowledged again, in order, with its sequence id.
        /// </summary>
        public void ResendUnacknowledgedMessages<T>(T socket) where T : INetSocket
        {
            foreach (var node in unacknowledged)
            {
                socket.SendPreserialized(node);
            }
        }
    }
}
