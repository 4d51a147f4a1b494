/*
 * Holds the end-of-game summary: one GameResult per game, with a GameResultPlayer entry for each
 * participant. Callers build the GameResult, add a player entry with Add for each participant,
 * then look entries up by account id to answer winner checks. Each player entry also reduces its
 * match type and opponent kind to a CompactGameMode value.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	public class GameResult
	{
		public DBID GameId;
		public MatchType MatchType;
		public int Turns;
		[OmitIfDefault]
		public int Ante;
		public List<GameResultPlayer> Players;

		private GameResult() { }

		public GameResult(DBID gameId, MatchType matchType, int turns)
		{
			GameId = gameId;
			MatchType = matchType;
			Turns = turns;
			Ante = 0;
		}

		public void Add(GameResultPlayer playerResult)
		{
			if (!XDebug.Verify(playerResult != null))
			{
				return;
			}

			// The player list is created on the first Add, so a result with no players added has a
			// null list.
			if (Players == null)
			{
				Players = new List<GameResultPlayer>();
			}

			Players.Add(playerResult);
		}

		public bool IsWinner(DBID accountId)
		{
			GameResultPlayer result = GetPlayerResult(accountId);
			// An account with no entry counts as not a winner.
			return result == null ? false : result.IsWinner;
		}

		public GameResultPlayer GetPlayerResult(DBID accountId)
		{
			// Returns the first entry whose account id matches, or null if none matches.
			return Players.Find(p => p.AccountId == accountId);
		}
	}

	public class GameResultPlayer
	{
		public DBID AccountId;
		[OmitIfDefault]
		public PlayerSetupFlags Flags;

		public string Name;
		public GUID Portrait;
		public GUID MobGuid;
		public DBID DeckId;

		public int RP;
		public int Level;

		public MatchType MatchType;

		public bool IsWinner;
		public bool IsLoser;
		public bool HadHumanOpponent;

		public Rewards Rewards;

		private GameResultPlayer() { }

		public GameResultPlayer(DBID accountId, PlayerSetupFlags flags, MatchType matchType, string name, GUID portrait, GUID mobGuid, DBID deckId, int rp, int level, bool isWinner, bool isLoser, bool hadHumanOpponent, Rewards rewards)
		{
			AccountId = accountId;
			Flags = flags;
			MatchType = matchType;
			Name = name;
			Portrait = portrait;
			DeckId = deckId;
			MobGuid = mobGuid;
			RP = rp;
			Level = level;
			IsWinner = isWinner;
			IsLoser = isLoser;
			HadHumanOpponent = hadHumanOpponent;
			Rewards = rewards;
		}

		public CompactGameMode CompactGameMode
		{
			get
			{
				// Brawl and Trials always count as AI games. Versus and Ranked depend on whether a
				// human opponent was present. Every other match type maps to Nil.
				switch (MatchType)
				{
					case MatchType.Brawl:
						return CompactGameMode.CAi;
					case MatchType.Trials:
						return CompactGameMode.CAi;
					case MatchType.Versus:
						return HadHumanOpponent ? CompactGameMode.CHu : CompactGameMode.CAi;
					case MatchType.Ranked:
						return HadHumanOpponent ? CompactGameMode.RHu : CompactGameMode.RAi;
					default:
						return CompactGameMode.Nil;
				}
			}
		}
	}
}
