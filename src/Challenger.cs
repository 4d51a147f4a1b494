using System;
using BrisaTec;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// A challenge another player has sent to the local player: the match group, who sent it,
	/// whether the local player is invited as their ally (2v2), and once accepted, the deck the
	/// local player accepted with. ChallengeState is the whole group as the server last reported
	/// it.
	/// </summary>
	[Serializable]
	public class Challenger
	{
		public MatchType MatchType;
		public DBID MatchGroupId;
		public NameIdPair Other;
		public bool IsAlly;
		public bool Accepted;
		public DBID DeckId;
		public ClientChallengeState ChallengeState;

		private Challenger() { }

		public Challenger(MatchType matchType, DBID matchGroupId, NameIdPair other, bool isAlly, DBID deckId)
		{
			MatchType = matchType;
			MatchGroupId = matchGroupId;
			Other = other;
			IsAlly = isAlly;
			DeckId = deckId;
		}
	}
}
