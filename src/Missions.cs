/*
 * Tracks each player's story missions and turns mission definitions into playable matches.
 * MissionState holds the active and completed mission sets, repairs them after JSON loading, and
 * answers lookups against the WorldDatabase. MissionController's static methods change that state:
 * OnLoad evaluates load conditions to enable parent missions, EnableMission and Complete first
 * clear a mission's whole parent group from InProgress, and Complete then starts the next eligible
 * mission along the FollowedBy chain. BuildGameSetup assembles a two-player story match from the
 * mission's player and mob definitions, and GetRewards decides what finishing that match grants.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrisaTec.Ccg
{
	[Serializable]
	public class MissionState : IJsonSerializeReceiver
	{
		/// <summary>
		/// Missions currently active, keyed by GUID; every add in this code stores 0 as the value.
		/// </summary>
		public Dictionary<GUID, ulong> InProgress = new Dictionary<GUID, ulong>();
		/// <summary>
		/// Completed missions; Complete records the parent GUID for a child mission, so a group
		/// shows up here through its parent.
		/// </summary>
		public HashSet<GUID> Complete = new HashSet<GUID>();

		public MissionState()
		{
		}

		/// <summary>
		/// Builds new collections from other's contents, so edits to a clone's sets leave the
		/// source's sets untouched; a null other yields empty state.
		/// </summary>
		public MissionState(MissionState other)
		{
			if (other != null)
			{
				InProgress = new Dictionary<GUID, ulong>(other.InProgress);
				Complete = new HashSet<GUID>(other.Complete);
			}
		}

		public MissionState Clone()
		{
			return new MissionState(this);
		}

		#region IJsonSerializeReceiver
		public void OnBeforeJsonSerialize(Json.OptionFlags flags)
		{
		}

		/// <summary>
		/// Repairs loaded state: nulls become empty collections, then each completed mission is
		/// dropped from InProgress and its FollowedBy successor is started if it is in neither set.
		/// TryAddMission only touches InProgress, so Complete does not change while it is being
		/// iterated.
		/// </summary>
		public void OnAfterJsonDeserialize(Json.OptionFlags flags)
		{
			if (InProgress == null)
				InProgress = new Dictionary<GUID, ulong>();

			// fixups
			XHashSet.GetOrCreate(ref Complete); // make sure we don't get exceptions below
			foreach (GUID guid in Complete)
			{
				var missionData = WorldDatabase.Instance.GetMission(guid);
				if (XDebug.Verify(missionData != null))
				{
					if (missionData.FollowedBy.IsValid && !InProgress.ContainsKey(missionData.FollowedBy) && !Complete.Contains(missionData.FollowedBy))
						MissionController.TryAddMission(this, missionData.FollowedBy);
					InProgress.Remove(guid);
				}
			}

			foreach (var guid in InProgress.Keys.ToArray()) // copy to array so we can modify in loop
			{
				// Hidden missions and all their children are removed from InProgress, so a mission
				// the database marks hidden is not kept active from saved data.
				if (WorldDatabase.Instance.IsMissionHidden(guid))
				{
					InProgress.Remove(guid);
					var missionData = WorldDatabase.Instance.GetMission(guid);
					if (missionData != null && missionData.Children != null)
					{
						foreach (var childMissionData in missionData.Children)
							InProgress.Remove(childMissionData.Guid);
					}
				}
			}
		}
		#endregion IJsonSerializeReceiver

		/// <summary>
		/// True when any active mission is of Battle type; GUIDs missing from the database fail the
		/// verify and are skipped.
		/// </summary>
		public bool HasCombatMission
		{
			get
			{
				foreach (var kvp in InProgress)
				{
					var missionData = WorldDatabase.Instance.GetMission(kvp.Key);
					if (XDebug.Verify(missionData != null) && missionData.Type == MissionData.MissionType.Battle)
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Returns the active mission with the lowest Index, limited to Battle missions when
		/// combatMission is true; ties keep whichever the dictionary enumerates first, and null
		/// comes back when nothing matches. Example: active Indexes 5 and 2 give the Index-2
		/// mission.
		/// </summary>
		public MissionData GetFirstInProgress(bool combatMission)
		{
			MissionData firstMissionData = null;
			foreach (var kvp in InProgress)
			{
				var missionData = WorldDatabase.Instance.GetMission(kvp.Key);
				if (XDebug.Verify(missionData != null))
				{
					if (!combatMission || missionData.Type == MissionData.MissionType.Battle)
					{
						if (firstMissionData == null || missionData.Index < firstMissionData.Index)
							firstMissionData = missionData;
					}
				}
			}
			return firstMissionData;
		}

		/// <summary>
		/// Returns false rather than throwing for an invalid GUID or one the database does not
		/// know, then checks Complete.
		/// </summary>
		public bool IsComplete(GUID missionGuid)
		{
			if (!XDebug.Verify(missionGuid != GUID.Invalid))
				return false;

			if (!XDebug.Verify(WorldDatabase.Instance.GetMission(missionGuid) != null))
				return false;

			return Complete.Contains(missionGuid);
		}

		/// <summary>
		/// Unlike the GUID overload, this skips the database lookup and checks only the mission's
		/// own GUID.
		/// </summary>
		public bool IsComplete(MissionData missionData)
		{
			if (!XDebug.Verify(missionData != null))
				return false;

			return Complete.Contains(missionData.Guid);
		}

		public bool IsInProgress(GUID missionGuid)
		{
			if (!XDebug.Verify(missionGuid != GUID.Invalid))
				return false;

			if (!XDebug.Verify(WorldDatabase.Instance.GetMission(missionGuid) != null))
				return false;

			return InProgress.ContainsKey(missionGuid);
		}
	}

	public class MissionController : BaseGameMode
	{
		/// <summary>
		/// Mob clients skip the load pass and report false; others run it for the client's own
		/// account.
		/// </summary>
		public static bool OnLoad(PlayerData playerData)
		{
			if (GlobalSingleton<ClientController>.Instance.IsMob)
				return false;

			return OnLoad(playerData, GlobalSingleton<ClientController>.Instance.AccountId);
		}

		/// <summary>
		/// The load pass for the given account's player data (the server runs it for its accounts).
		/// </summary>
		public static bool OnLoad(PlayerData playerData, DBID accountId)
		{
			if (!XDebug.Verify(playerData != null && playerData.Missions != null))
				return false;

			if (!XDebug.Verify(playerData.Missions.Complete != null && playerData.Missions.InProgress != null))
				return false;

			// A throwaway game with a single player setup is built only to give OnLoadEval an
			// activation context; handsize 7 and hand maximum 9 match the defaults used for story
			// players below.
			var gameSetup = new GameSetup(accountId, 0ul, MatchType.None, GameMode.FreeForAll);
			var playerSetup = new PlayerSetup();
			playerSetup.name = playerData.Name;
			playerSetup.portrait = playerData.Portrait;
			playerSetup.Level = playerData.Level;
			playerSetup.handsize = 7;
			playerSetup.HandCountMax = 9;
			playerSetup.TurnTime = 0;
			gameSetup.players.Add(playerSetup);

			var sGame = new SGame(gameSetup, false);
			for (int iTeam = 0; iTeam < sGame.teams.Length; ++iTeam)
				sGame.teams[iTeam] = new STeam(sGame, iTeam);

			// Two SPlayer instances are built from the same setup, and player 0 becomes the acting
			// player the context evaluates for.
			for (int iPlayer = 0; iPlayer < 2; ++iPlayer)
				sGame.AddPlayer(new SPlayer(sGame, iPlayer, playerSetup));

			SPlayer sPlayer = sGame.players[0];
			sGame.ActingPlayer = sPlayer.Index;

			var context = new SActivationContext(sGame, sPlayer, null);
			// Only visible, non-dev parent missions with an OnLoadEval that are neither active nor
			// complete are candidates; any nonzero evaluation result enables the mission.
			foreach (var missionData in WorldDatabase.Instance.Missions)
			{
				if (!missionData.IsParent || missionData.OnLoadEval == null)
					continue;

				if (playerData.Missions.InProgress.ContainsKey(missionData.Guid))
					continue;

				if (playerData.Missions.Complete.Contains(missionData.Guid))
					continue;

				if (missionData.Hide || missionData.DevOnly)
					continue;

				if (missionData.OnLoadEval.Evaluate(ref context) == 0)
					continue;

				EnableMission(playerData, missionData);
			}
			return true;
		}

		/// <summary>
		/// A mission with no Parent is its own group root.
		/// </summary>
		private static GUID getParentGuid(MissionData missionData)
		{
			if (missionData.Parent != GUID.Invalid)
				return missionData.Parent;
			return missionData.Guid;
		}

		/// <summary>
		/// Removes the mission's parent and every child of that parent from InProgress, clearing
		/// the whole group rather than just the given mission. A parent missing from the database
		/// fails the verify and nothing is removed.
		/// </summary>
		private static void clear(MissionState missionState, MissionData mission)
		{
			GUID missionParentGuid = getParentGuid(mission);
			var missionData = WorldDatabase.Instance.GetMission(missionParentGuid);
			if (XDebug.Verify(missionData != null))
			{
				missionState.InProgress.Remove(missionData.Guid);

				if (missionData.Children != null)
				{
					foreach (var childMissionData in missionData.Children)
						missionState.InProgress.Remove(childMissionData.Guid);
				}
			}
		}

		/// <summary>
		/// Starts a mission at 0 unless it is already active; a completed mission fails the verify
		/// and is left alone. Example: with parent P having children A and B and B active, enabling
		/// A removes B from InProgress and adds A.
		/// </summary>
		public static void EnableMission(PlayerData playerData, MissionData mission)
		{
			if (XDebug.Verify(playerData != null && playerData.Missions != null))
			{
				var missionState = playerData.Missions;
				if (XDebug.Verify(missionState.InProgress != null && missionState.Complete != null))
				{
					if (XDebug.Verify(!missionState.Complete.Contains(mission.Guid)))
					{
						if (!missionState.InProgress.ContainsKey(mission.Guid))
						{
							XDebug.Log("Enable mission: {0}", mission.Name);
							clear(missionState, mission);
							missionState.InProgress.Add(mission.Guid, 0ul);
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds the opposing side from the mission's Mob: a deck chosen with rng, a localized
		/// name, Story match type and the mission's card burn style. Any missing piece fails the
		/// verify and yields null.
		/// </summary>
		private static PlayerSetup getMob(IRng rng, DBID controllerId, GameDifficulty difficulty, MissionData missionData, string locale)
		{
			if (!XDebug.Verify(missionData != null && missionData.Mob != GUID.Invalid))
				return null;

			var mobData = WorldDatabase.Instance.GetMob(missionData.Mob);
			if (!XDebug.Verify(mobData != null))
				return null;

			var deck = selectMobDeck(rng, mobData);
			if (!XDebug.Verify(deck != null))
				return null;

			string name = Localization.Get(locale, mobData.NameKey);
			var mobPlayerSetup = GetMobPlayerSetup(controllerId, 1, difficulty, mobData, deck, name);
			if (!XDebug.Verify(mobPlayerSetup != null))
				return null;

			mobPlayerSetup.MatchType = MatchType.Story;
			mobPlayerSetup.CardBurnStyle = missionData.CardBurnStyle;
			mobPlayerSetup.TurnTime = 0;

			return mobPlayerSetup;
		}

		/// <summary>
		/// Builds the human side from the mission's Player mob rather than the account's own
		/// collection, using the first deck that mob's save data holds. playerLevel must lie in
		/// 1..MaxPlayerLevel and have level data, though the setup's Level comes from the mob.
		/// </summary>
		private static PlayerSetup getPlayer(DBID playerId, GameDifficulty difficulty, int playerLevel, MissionData missionData, string locale)
		{
			if (!XDebug.Verify(playerId != DBID.Invalid && missionData != null))
				return null;

			if (!XDebug.Verify(playerLevel > 0 && playerLevel <= WorldDatabase.Instance.MaxPlayerLevel))
				return null;

			var playerLevelData = WorldDatabase.Instance.GetPlayerLevelData(playerLevel);
			if (!XDebug.Verify(playerLevelData != null))
				return null;

			if (!XDebug.Verify(missionData.Player != GUID.Invalid))
				return null;

			var mobData = WorldDatabase.Instance.GetMob(missionData.Player);
			if (!XDebug.Verify(mobData != null))
				return null;

			var playerSaveData = PlayerSaveData.LoadMob(mobData);
			if (!XDebug.Verify(playerSaveData != null))
				return null;

			if (!XDebug.Verify(playerSaveData.decks != null && playerSaveData.decks.Count > 0))
				return null;

			var deck = playerSaveData.decks[0];
			if (!XDebug.Verify(deck != null && deck.Count != 0))
				return null;

			var playerSetup = new PlayerSetup();
			playerSetup.id = playerId;
			playerSetup.controller = playerId;
			playerSetup.name = Localization.Get(locale, mobData.NameKey);
			playerSetup.portrait = mobData.portrait;
			playerSetup.mobGuid = mobData.guid;
			playerSetup.isAi = false;
			playerSetup.Level = mobData.Level; // Put player at level of their mob
			// A StartingHandSize of 0 falls back to 7.
			playerSetup.handsize = mobData.StartingHandSize != 0 ? mobData.StartingHandSize : 7;
			playerSetup.TurnTime = 0;
			playerSetup.HandCountMax = 9;
			playerSetup.CardBurnStyle = missionData.CardBurnStyle;
			playerSetup.health = mobData.HitPoints;
			playerSetup.initiative = mobData.Initiative;

			// The array is copied so changes to this setup's starting cards do not write into the
			// mob data's array.
			if (mobData.StartingInPlayCards != null)
				playerSetup.StartingInPlayCards = (GUID[])mobData.StartingInPlayCards.Clone();

			// Easy mode adds the mob's modifiers and then clamps: hand 0..16, health 1..10000,
			// initiative -100..100. Example: health 20 with modifier -30 clamps to 1.
			if (difficulty == GameDifficulty.Easy)
			{
				playerSetup.handsize = XMath.Clamp(playerSetup.handsize + mobData.StartingHandSizeModifierEasy, 0, 16);
				playerSetup.health = XMath.Clamp(playerSetup.health + mobData.HitPointModifierEasy, 1, 10000);
				playerSetup.initiative = XMath.Clamp(playerSetup.initiative + mobData.InitiativeModifierEasy, -100, 100);
			}

			playerSetup.ConfigureDeck(deck);
			playerSetup.AIData = null;

			return playerSetup;
		}

		/// <summary>
		/// Returns null if either side cannot be built or the mission is hidden; otherwise a Story
		/// match with a newly generated game ID, the player first and the mob second in the players
		/// list, each with the mission's card order, and the mission's game script merged into the
		/// scenario.
		/// </summary>
		public static GameSetup BuildGameSetup(IRng rng, GameSettings gameSettings, DBID playerId, int playerLevel, GameDifficulty difficulty, MissionData missionData, string locale)
		{
			if (!XDebug.Verify(missionData != null))
				return null;

			var playerSetup = getPlayer(playerId, difficulty, playerLevel, missionData, locale);
			if (!XDebug.Verify(playerSetup != null))
				return null;
			playerSetup.MatchType = MatchType.Story;

			var mobSetup = getMob(rng, playerId, difficulty, missionData, locale);
			if (!XDebug.Verify(mobSetup != null))
				return null;

			if (!XDebug.Verify(!missionData.Hide)) // missionData.Hide is so they don't exploit and start a mission that's not meant to be.
				return null;

			playerSetup.deckOrdered = missionData.PlayerCardOrder;
			mobSetup.deckOrdered = missionData.MobCardOrder;

			var gameSetup = new GameSetup(DBID.Generate(DBID.Class.Game), 0ul, MatchType.Story, GameMode.FreeForAll);
			gameSetup.players.Add(playerSetup);
			gameSetup.players.Add(mobSetup);

			gameSetup.MissionGuid = missionData.Guid;

			if (gameSetup.Scenario == null)
				gameSetup.Scenario = new ScenarioScript();
			InitializeScript(gameSetup.Scenario, gameSetup, missionData.Guid);

			return gameSetup;
		}

		/// <summary>
		/// Returns null for an invalid mission GUID, missing mission state, or an already completed
		/// mission, so a completed mission yields no rewards. A win clones the mission's rewards
		/// and a loss gives an empty Rewards; either way the mission GUID and outcome are recorded.
		/// </summary>
		public static Rewards GetRewards(IRng rng, GameSetup gameSetup, GameResult gameResult, IPlayerData playerData)
		{
			if (!XDebug.Verify(gameSetup.MissionGuid.IsValid))
				return null;

			if (!XDebug.Verify(playerData != null && playerData.MissionState != null) || playerData.MissionState.IsComplete(gameSetup.MissionGuid))
				return null;

			var rewards = new Rewards();
			bool win = gameResult.IsWinner(playerData.AccountId);
			if (win)
			{
				var missionData = WorldDatabase.Instance.GetMission(gameSetup.MissionGuid);
				if (!XDebug.Verify(missionData != null && missionData.Rewards != null))
					return null;
				rewards = missionData.Rewards.Clone();
			}
			rewards.AddMissionGuid(gameSetup.MissionGuid, win);
			return rewards;
		}

		/// <summary>
		/// Clears the mission's group from InProgress and records the parent GUID as complete, then
		/// walks the FollowedBy chain from the given mission. Hidden successors and dev-only ones
		/// that TryAddMission rejects are passed over, so with A followed by hidden B followed by
		/// C, completing A starts C.
		/// </summary>
		public static void Complete(MissionState missionState, GUID missionGuid)
		{
			if (!XDebug.Verify(missionState != null && missionGuid != GUID.Invalid))
				return;

			var missionData = WorldDatabase.Instance.GetMission(missionGuid);
			if (!XDebug.Verify(missionData != null))
				return;

			clear(missionState, missionData);
			missionState.Complete.Add(getParentGuid(missionData));

			var currentMissionData = missionData;
			while (currentMissionData != null && currentMissionData.FollowedBy != GUID.Invalid)
			{
				currentMissionData = WorldDatabase.Instance.GetMission(currentMissionData.FollowedBy);
				// Every operand breaks: a null mission because the chain cannot continue, a successor
				// already in progress or complete because it needs no start, and a successful add
				// because only the first eligible successor is started.
				if (!XDebug.Verify(currentMissionData != null) || missionState.InProgress.ContainsKey(currentMissionData.Guid) || missionState.Complete.Contains(currentMissionData.Guid) || (!currentMissionData.Hide && TryAddMission(missionState, currentMissionData.Guid)))
					break;
			}
		}

		/// <summary>
		/// Dictionary.Add throws on a key already present, so callers check InProgress first;
		/// dev-only or unknown missions are not added and return false.
		/// </summary>
		public static bool TryAddMission(MissionState missionState, GUID missionGuid)
		{
			var missionData = WorldDatabase.Instance.GetMission(missionGuid);
			if (missionData != null && !missionData.DevOnly)
			{
				missionState.InProgress.Add(missionGuid, 0ul);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Merges the game script of the mission named by gameSetup.MissionGuid into script when
		/// one exists; an unknown mission fails the verify and leaves script unchanged.
		/// </summary>
		public static void InitializeScript(ScenarioScript script, GameSetup gameSetup, GUID missionGuid)
		{
			var missionData = WorldDatabase.Instance.GetMission(gameSetup.MissionGuid);
			if (XDebug.Verify(missionData != null))
			{
				if (missionData.GameScript != null)
					script.Merge(missionData.GameScript);
			}
		}

		/// <summary>
		/// Builds a trigger name such as Player[1].Mission[...], with the GUID's string form inside
		/// the second brackets.
		/// </summary>
		public static string GetScriptTriggerName(int playerIndex, GUID missionGuid)
		{
			return string.Format("Player[{0}].Mission[{1}]", playerIndex, missionGuid);
		}
	} // class MissionController
} // namespace BrisaTec.Ccg
