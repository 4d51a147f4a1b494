using System;
using System.Collections.Generic;
using BrisaTec;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// The challenge the local player has sent: its match group, the local player's deck, and one
	/// slot for each player challenged, who may be an ally (2v2) and may have accepted. Slots are
	/// numbered as in the match: the local player is slot 0; in 2v2, slot 1 is the ally and slots
	/// 2 and 3 the opponents.
	/// </summary>
	[Serializable]
	public class Challenge
	{
		[Serializable]
		public class ChallengeSlot
		{
			public NameIdPair Other;
			public bool IsAlly;
			public bool Accepted;

			private ChallengeSlot() { }

			public ChallengeSlot(NameIdPair other, bool isAlly)
			{
				Other = other;
				IsAlly = isAlly;
			}
		}

		public MatchType MatchType;
		public DBID MatchGroupId;
		public NameIdPair Challenger;
		public DBID ChallengerDeckId;
		public List<ChallengeSlot> Slots = new List<ChallengeSlot>();

		private Challenge() { }

		public Challenge(MatchType matchType, DBID matchGroupId, NameIdPair challenger, DBID challengerDeckId)
		{
			MatchType = matchType;
			MatchGroupId = matchGroupId;
			Challenger = challenger;
			ChallengerDeckId = challengerDeckId;
		}

		public bool IsEmpty => Slots.Count == 0;

		public int PlayerCount => MatchType == MatchType.TwoHG ? 4 : 2;

		/// <summary>
		/// In 2v2, slots 0 and 1 are one team and slots 2 and 3 the other; otherwise every player
		/// is on their own.
		/// </summary>
		public static bool IsAllySlot(MatchType matchType, int slotA, int slotB)
		{
			return matchType == MatchType.TwoHG ? slotA / 2 == slotB / 2 : slotA == slotB;
		}

		/// <summary>
		/// False when the player is already in the challenge or there is no free slot on the side
		/// the action asks for (one ally, the rest opponents).
		/// </summary>
		public bool Add(SocialAction challengeAction, NameIdPair other)
		{
			if (other == null || ContainsOther(other.AccountId))
				return false;
			bool isAlly = challengeAction == SocialAction.Challenge2v2Ally;
			int allies = Slots.FindAll(slot => slot.IsAlly).Count;
			int opponents = Slots.Count - allies;
			int maxAllies = MatchType == MatchType.TwoHG ? 1 : 0;
			if (isAlly ? allies >= maxAllies : opponents >= PlayerCount - 1 - maxAllies)
				return false;
			Slots.Add(new ChallengeSlot(other, isAlly));
			return true;
		}

		public bool Remove(DBID accountId)
		{
			return Slots.RemoveAll(slot => slot.Other.AccountId == accountId) > 0;
		}

		public bool Accept(DBID accountId)
		{
			if (!TryGetOther(accountId, out ChallengeSlot slot))
				return false;
			slot.Accepted = true;
			return true;
		}

		public bool ContainsOther(DBID accountId)
		{
			return TryGetOther(accountId, out ChallengeSlot slot);
		}

		public bool TryGetOther(DBID accountId, out ChallengeSlot slot)
		{
			slot = Slots.Find(s => s.Other.AccountId == accountId);
			return slot != null;
		}

		/// <summary>
		/// The challenge can go to the match queue once everyone challenged has accepted.
		/// </summary>
		public bool ValidateChallenge(out string errorMsg)
		{
			foreach (var slot in Slots)
				if (!slot.Accepted)
				{
					errorMsg = Localization.Get("SocialStatus_Challenging");
					return false;
				}
			errorMsg = null;
			return true;
		}

		/// <summary>
		/// The challenge as the match panel shows it, one entry per match slot (empty slots have
		/// no player).
		/// </summary>
		public ClientChallengeState ToClientChallengeState()
		{
			var state = new ClientChallengeState();
			state.PlayerStates = new ClientChallengeState.PlayerState[PlayerCount];
			state.PlayerStates[0] = playerState(Challenger, true, true);
			int nextAlly = 1;
			int nextOpponent = MatchType == MatchType.TwoHG ? 2 : 1;
			foreach (var slot in Slots)
			{
				int index = slot.IsAlly ? nextAlly++ : nextOpponent++;
				if (index < PlayerCount)
					state.PlayerStates[index] = playerState(slot.Other, slot.IsAlly, slot.Accepted);
			}
			return state;
		}

		static ClientChallengeState.PlayerState playerState(NameIdPair player, bool isAlly, bool accepted)
		{
			return new ClientChallengeState.PlayerState
			{
				Player = new ClientSocialFriend(player.AccountId, player.Name, 0),
				IsAlly = isAlly,
				Accepted = accepted,
			};
		}
	}
}
