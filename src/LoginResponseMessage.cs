using BrisaTec;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Reply to every login message. Result is "Login OK", "Login TFA" (a two-factor code is
	/// needed) or "Login InvalidToken".
	/// </summary>
	public class LoginResponseMessage : NetMessage
	{
		public string Result;
		public DBID Id;
		public string Name;
		public GUID Portrait;
		public ulong ReconnectToken;
		public string ValidationToken;

		LoginResponseMessage() : base(EMessage.LoginResponse) { }

		public LoginResponseMessage(string result, DBID id, string name, GUID portrait, ulong reconnectToken, string validationToken)
			: this()
		{
			Result = result;
			Id = id;
			Name = name;
			Portrait = portrait;
			ReconnectToken = reconnectToken;
			ValidationToken = validationToken;
		}
	}

	/// <summary>
	/// Reply to LoginWithReconnectTokenMessage, under the same code. Status is "Reconnect OK",
	/// "Reconnect Pending" or the reason the reconnect failed. AckSeq is the last reliable message
	/// of the client that the server got; Turn and GameRecord let a game in progress catch up.
	/// </summary>
	public class ReconnectResponseMessage : NetMessage
	{
		public string Status;
		public ulong AckSeq;
		public ulong ReconnectToken;
		public GameAuxInfo GameAuxInfo;
		public PlayerGameAuxInfo PlayerGameAuxInfo;
		public int Turn;
		public GameRecord GameRecord;

		ReconnectResponseMessage() : base(EMessage.LoginWithReconnectToken) { }

		public ReconnectResponseMessage(string status, ulong ackSeq, ulong reconnectToken, GameAuxInfo gameAuxInfo, PlayerGameAuxInfo playerGameAuxInfo, int turn, GameRecord gameRecord)
			: this()
		{
			Status = status;
			AckSeq = ackSeq;
			ReconnectToken = reconnectToken;
			GameAuxInfo = gameAuxInfo;
			PlayerGameAuxInfo = playerGameAuxInfo;
			Turn = turn;
			GameRecord = gameRecord;
		}
	}

	/// <summary>
	/// The server ends the session; the client disconnects and does not reconnect by itself.
	/// </summary>
	public class ForcedLogout : NetMessage
	{
		public ForcedLogout() : base(EMessage.ForcedLogout) { }
	}
}
