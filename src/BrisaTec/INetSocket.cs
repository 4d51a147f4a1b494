/*
 * Message sending: Send takes a sequence number, SendUnreliable takes none, and SendPreserialized
 * takes a message node.
 */
namespace BrisaTec
{
  public interface INetSocket
  {
    void Send(NetMessage message, ulong seq);
    void SendUnreliable(NetMessage message);
    void SendPreserialized(NetMessageNode messageNode);
  }
}
