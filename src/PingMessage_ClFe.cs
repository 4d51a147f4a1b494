using BrisaTec;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Time is the client's clock in milliseconds; the server echoes it in PingMessage_FeCl.
	/// </summary>
	[Readable(MaxLen = 80)]
	public class PingMessage_ClFe : NetMessage
	{
		public long Time;

		PingMessage_ClFe() : base(EMessage.Ping) { }

		public PingMessage_ClFe(long time)
			: this()
		{
			Time = time;
		}
	}

	/// <summary>
	/// Echoes the Time of a ping; Pl is the number of players online.
	/// </summary>
	public class PingMessage_FeCl : NetMessage
	{
		public long Time;
		public int Pl;

		PingMessage_FeCl() : base(EMessage.Ping) { }

		public PingMessage_FeCl(long time, int pl)
			: this()
		{
			Time = time;
			Pl = pl;
		}
	}

	/// <summary>
	/// Acknowledges every reliable message up to and including AckSeq; sent both ways.
	/// </summary>
	[Readable(MaxLen = 80)]
	public class SeqAckMessage : NetMessage
	{
		public ulong AckSeq;

		SeqAckMessage() : base(EMessage.SeqAck) { }

		public SeqAckMessage(ulong ackSeq)
			: this()
		{
			AckSeq = ackSeq;
		}
	}
}
