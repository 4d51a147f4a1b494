/*
 * Provides shared static helpers for game modes: it classifies match types, builds AI mob
 * opponents and computes end-of-match rewards. GetRewards refreshes the player's daily counters,
 * finds that player's setup and hands off to the mode-specific reward code for its match type.
 * GetStandardRewards turns turn count, win or loss, and opponent kind into one scaler, then runs a
 * chain of Reward* steps that each roll against the shared rng and add to a single Rewards object.
 * Trickle gold and daily wins write back into IPlayerData, while the preview and estimate paths
 * compute the same numbers without updating the bonus pools. Mob setup loads mob data through
 * PickMob and GetMobPlayerSetup, and configuration comes from the WorldDatabase and
 * LootTableDatabase singletons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Server;
using static BrisaTec.XDebug;

namespace BrisaTec.Ccg {
    #region Class BaseGameMode
    /// <summary>
    /// All members are static and the class keeps no fields, so the only state it changes lives in
    /// the IPlayerData, PlayerSetup and Rewards objects passed in.
    /// </summary>
    public class BaseGameMode
    {

		/// <summary>
		/// Returns true only for Versus, Ranked, TwoHG and Arena. Any other value, including Brawl,
		/// Gauntlet and Practice, returns false.
		/// </summary>
		public static bool IsMultiplayerMatchType(MatchType matchType) {
			switch (matchType) {
				case MatchType.Versus:
				case MatchType.Ranked:
				case MatchType.TwoHG:
				case MatchType.Arena:
					return true;
			}
			return false;
		}

		/// <summary>
		/// Mobs have multiple decks per player. This is a helper function to pick a deck at random from
		/// the set of decks a player has. The randomized result is used as a default mob deck.
		/// </summary>
		/// <returns></returns>
		protected static Deck selectMobDeck(BrisaTec.Util.IRng rng, MobData mob) {
			// Callers must handle a null deck: it is returned when the mob's save data cannot be
			// loaded, and also when every deck is null or empty.
			PlayerSaveData playerSaveData = PlayerSaveData.LoadMob(mob);
			if (!Verify(playerSaveData != null)) {
				return null;
			}

			Deck mobDeck = null;
			int cnt = 0;
			// Empty or null decks are skipped. The first valid deck is always taken. Each later
			// valid deck replaces it when GenerateInt(cnt + 1) returns 0, where cnt is the number of
			// valid decks seen before it.
			for (int i = 0, len = playerSaveData.decks.Count; i < len; ++i) {
				Deck deck = playerSaveData.decks[i];
				if (deck == null || deck.Count <= 0)
					continue;

				// The null test short-circuits, so no random number is drawn for the first valid
				// deck. Because cnt counts only valid decks, skipped empty decks do not change the
				// odds for later ones. With three valid decks, the third calls GenerateInt(3).
				if (mobDeck == null || rng.GenerateInt(cnt + 1) == 0) {
					mobDeck = deck;
				}
				++cnt;
			}
			return mobDeck;
		}

		/// <summary>
		/// Returns null if no mob matches the clamped player level.
		/// </summary>
		public static MobSelector.MobEntry PickMob(BrisaTec.Util.IRng rng, int playerLevel) {
			// Entries are weighted by BrawlWeight. An entry qualifies only with a positive weight
			// and a player level inside BrawlMin..BrawlMax, both ends inclusive.
			Picker<MobSelector.MobEntry> picker = new Picker<MobSelector.MobEntry>((entry) => {
				return entry.MobData.BrawlWeight;
			});

			foreach (MobSelector.MobEntry entry in MobSelector.Entries) {
				if (entry.MobData.BrawlWeight > 0 &&
					playerLevel >= entry.MobData.BrawlMin && playerLevel <= entry.MobData.BrawlMax) {
					picker.Add(entry);
				}
			}

			MobSelector.MobEntry pick = picker.Pick(rng);
			// If nothing qualified, or the picked entry lacks MobData or a Deck, the check fails
			// and null is returned instead of a partial entry.
			if (!Verify(pick != null && pick.MobData != null && pick.Deck != null))
				return null;
			return pick;
		}

		/// <summary>
		/// Used to choose the right mob based on the current player level.
		/// </summary>
		protected static PlayerSetup getRandomMob(BrisaTec.Util.IRng rng, PlayerSetup player, int index, int level, string locale) {
			if (!Verify(player != null)) {
				return null;
			}

			// The level is clamped to 1..MaxPlayerLevel before picking, so level 0 is treated as
			// level 1. The mob is always built with Hard difficulty, so the Easy modifiers in
			// GetMobPlayerSetup do not apply on this path.
			MobSelector.MobEntry mobEntry = PickMob(rng, XMath.Clamp(level, 1, MTSingleton<WorldDatabase>.Instance.MaxPlayerLevel));
			if (mobEntry == null)
				return null;
			string mobName = Localization.Get(locale, mobEntry.MobData.NameKey);
			PlayerSetup mobPlayerSetup = GetMobPlayerSetup(player.id, index, GameDifficulty.Hard, mobEntry.MobData, mobEntry.Deck, mobName);
			return mobPlayerSetup;
		}

		/// <summary>
		/// All checks run before any field is assigned, so on a false return the player setup is
		/// left untouched. On success, values already on the setup (controller, AI flags, hand
		/// size, health, initiative) are overwritten with the human-player defaults.
		/// </summary>
		protected static bool initializePlayer(GameSettings gameSettings, PlayerSetup player) {
			if (!Verify(player != null))
				return false;

			if (!Verify(player.id != DBID.Invalid && player.name != null))
				return false;

			if (!Verify(MTSingleton<WorldDatabase>.Instance.GetPlayerLevelData(player.Level) != null)) {
				return false;
			}

			if (!Verify(player.deck != null && player.deck.Count > 0)) {
				return false;
			}

			// Assign defaults

			player.controller = player.id;
			// The player is made self-controlled with no mob identity; AIData is cleared further
			// down.
			player.mobGuid = GUID.Invalid;
			player.isAi = false;
			// Hand size 7, hand cap 9 and turn time 75 are fixed here and do not come from
			// GameSettings.
			player.handsize = 7;
			player.HandCountMax = 9;
			player.TurnTime = 75;

			// Health comes from GameSettings when it is given. Without settings a 2v2 player gets
			// 15 and any other match type gets 20.
			if (player.MatchType == MatchType.TwoHG) {
				player.health = gameSettings != null ? gameSettings.DefaultPlayerHealth2v2 : 15; // as per new rules
			}
			else {
				player.health = gameSettings != null ? gameSettings.DefaultPlayerHealth : 20;
			}
			player.initiative = 0;
			player.AIData = null;

			return true;
		}

		/// <summary>
		/// Returns null if any input check fails or the generated id is not a mob id. The
		/// controller is set to controllerId, which ties the mob to the given player.
		/// </summary>
		public static PlayerSetup GetMobPlayerSetup(DBID controllerId, int index, GameDifficulty difficulty,
													MobData mobData, Deck mobDeck, string name) {
			if (!Verify(controllerId != DBID.Invalid && mobData != null && mobDeck != null))
				return null;

			PlayerSetup player = new PlayerSetup();
			// The id number is index + 1, so index 0 gives id number 1.
			player.id = DBID.Generate(DBID.Class.Player, index + 1);
			if (!Verify(player.id.IsMob))
				return null;

			player.controller = controllerId;
			player.name = name;
			player.portrait = mobData.portrait;
			player.mobGuid = mobData.guid;
			player.isAi = true;
			player.Level = mobData.Level;
			// starting hand size defaults to 7 on the client. defaults to this on the server too.
			player.handsize = mobData.StartingHandSize != 0 ? mobData.StartingHandSize : 7;
			// opponent clocks are hidden so to save space server side we'll just won't send off the turn time
			player.TurnTime = 0;
			player.HandCountMax = 9;
			player.health = mobData.HitPoints;
			player.initiative = mobData.Initiative;
			// copy starting cards
			if (mobData.StartingInPlayCards != null)
				player.StartingInPlayCards = mobData.StartingInPlayCards.Clone() as GUID[];

			// Easy modifiers are added and then clamped: hand size to 0..16, health to 1..10000,
			// initiative to -100..100. For example, health 30 with modifier -50 gives -20, which
			// is clamped to 1.
			if (difficulty == GameDifficulty.Easy) {
				player.handsize = XMath.Clamp(player.handsize + mobData.StartingHandSizeModifierEasy, 0, 16);
				player.health = XMath.Clamp(player.health + mobData.HitPointModifierEasy, 1, 10000);
				player.initiative = XMath.Clamp(player.initiative + mobData.InitiativeModifierEasy, -100, 100);
			}

			player.ConfigureDeck(mobDeck);

			// A fresh AIData gets the mob's aiType before Initialize is called on it.
			player.AIData = new AIData();
			player.AIData.aiType = mobData.aiType;
			player.AIData.Initialize();
			
			return player;
		}

		/// <summary>
		/// Calculate rewards for the given player and game result.
		/// </summary>
		public static Rewards GetRewards(BrisaTec.Util.IRng rng, GameSetup gameSetup, IServerSettings serverSettings,
										 DateTime serverTimeUtc, GameResult gameResult, IPlayerData playerData) {
			// A null setup gives null rewards; playerData is used below without a null check.
			if (gameSetup == null)
				return null;

			// Daily counters are refreshed for serverTimeUtc before any mode reads them, for
			// example DailyWins in the daily-win reward.
			playerData.RefreshDailyRewards(serverTimeUtc, serverSettings.GameSettings);

			// The player is matched by account id. A player who is not in this game gets null.
			PlayerSetup playerSetup = gameSetup.players.Find((ps) => {
				return ps.id == playerData.AccountId;
			});

			if (playerSetup == null)
				return null;

			// Dispatch uses the requesting player's own MatchType. Demo gives no rewards; Gauntlet
			// and Arena need their per-player state object, or they return null.
			switch (playerSetup.MatchType) {
				case MatchType.Demo:
					return null;

				case MatchType.Story:
					return MissionController.GetRewards(rng, gameSetup, gameResult, playerData);

				case MatchType.Practice:
					return Practice.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);

				case MatchType.Brawl:
					return Brawl.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);

				case MatchType.Gauntlet:
					if (!Verify(playerData.GauntletState != null))
						return null;
					return playerData.GauntletState.GetRewards(rng, gameSetup, serverSettings, gameResult, playerData);

				case MatchType.Arena:
					if (!Verify(playerData.ArenaState != null))
						return null;
					return playerData.ArenaState.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);

				case MatchType.Versus:
					return Versus.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);

				case MatchType.Ranked:
					return Ranked.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);

				case MatchType.TwoHG:
					return TwoHG.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);

				case MatchType.Puzzle:
					return Puzzle.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);

				case MatchType.Trials:
					return Trials.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);

				default:
					// The message reports gameSetup.MatchType, not the player's MatchType that the
					// switch tested.
					Verify(false, "NYI {0}", gameSetup.MatchType);
					return null;
			}
		}

		/// <summary>
		/// Only the four player-versus-player modes have a base value. It is then scaled as a loss
		/// against a human, so the loss turn thresholds apply, and a game shorter than
		/// RewardsScalerMinTurnsLoss returns 0.
		/// </summary>
		public static int GetGoodGameReward(ILog log, GameSettings gameSettings, MatchType matchType, int turns) {
			int maat = 0;
			if (!log.Verify(gameSettings != null))
				return 0;

			switch (matchType) {
				case MatchType.Arena:
					maat = gameSettings.VsPlayerArenaMaat;
					break;
				case MatchType.Ranked:
					maat = gameSettings.VsPlayerRankedMaat;
					break;
				case MatchType.Versus:
					maat = gameSettings.VsPlayerCasualMaat;
					break;
				case MatchType.TwoHG:
					maat = gameSettings.VsPlayer2v2Maat;
					break;

				case MatchType.Demo:
				case MatchType.Practice:
				case MatchType.Story:
				case MatchType.Brawl:
				case MatchType.Gauntlet:
				case MatchType.Puzzle:
				case MatchType.Trials:
					return 0;

				default:
					// Match types not listed in the switch log a warning and return 0 instead of
					// failing.
					log.LogWarning("Unhandled game mode in GetGoodGameReward()");
					return 0;
			}
			float gameLengthScaler = ComputeGameLengthScaler(false, true, turns);
			// The product is truncated toward zero and floored at 0, so a negative configured
			// value yields 0.
			return XMath.Max(0, (int)(maat * gameLengthScaler));
		}

		/// <summary>
		/// Sets the values of *reward* to the values that the given player is expected
		/// to receive after completing a game in the specified MatchType. Also returns
		/// whether or not the player will get a random card reward, which is generated
		/// randomly using a separate loot table.
		/// </summary>
		public static void GetRewardsPreview(IServerSettings serverSettings, MatchType matchType, IPlayerData playerData, bool humanOpponent,
										out int Coin, out bool BonusCoin, out int Xp, out int EmblemChance, out int SingleCardReward)
        {
			// Ranked reuses the Versus preview. Every other mode has no preview and goes to the
			// default branch.
			switch (matchType) {
				case MatchType.TwoHG:
					TwoHG.GetRewardsPreview(serverSettings, playerData, humanOpponent, out Coin, out BonusCoin, out Xp,
											out EmblemChance, out SingleCardReward);
					return;

				case MatchType.Versus:
					Versus.GetRewardsPreview(serverSettings, playerData, humanOpponent, out Coin, out BonusCoin, out Xp,
											 out EmblemChance, out SingleCardReward);
					return;

				case MatchType.Ranked:
					Versus.GetRewardsPreview(serverSettings, playerData, humanOpponent, out Coin, out BonusCoin, out Xp,
											 out EmblemChance, out SingleCardReward);
					return;

				case MatchType.Brawl:
					Brawl.GetRewardsPreview(serverSettings, playerData, out Coin, out BonusCoin, out Xp, out EmblemChance,
											out SingleCardReward);
					return;

				case MatchType.Practice:
					Practice.GetRewardsPreview(serverSettings, playerData, out Coin, out BonusCoin, out Xp, out EmblemChance,
											   out SingleCardReward);
					return;

				case MatchType.Demo:
				case MatchType.Gauntlet:
				case MatchType.Arena:
				case MatchType.Puzzle:
				case MatchType.Story:
				case MatchType.Trials:
				default:
					// C# requires every out parameter to be assigned before returning, so all
					// outputs are zeroed after the failed check.
					Verify(false, "NYI {0}", matchType);
					Coin = 0;
					BonusCoin = false;
					Xp = 0;
					EmblemChance = 0;
					SingleCardReward = 0;
					return;
			}
		}
		/// <summary>
		/// The preview assumes a win. Gold is computed with the bonus-state update turned off, so
		/// previewing never changes the player's bonus pools.
		/// </summary>
		protected static void GetStandardRewardsPreview(IServerSettings serverSettings, IPlayerData playerData, float rewardScaler,
														bool humanOpponent, out int Coin, out bool BonusCoin, out int Xp,
														out int EmblemChance, out int SingleCardReward)
        {
			GameSettings gameSettings = serverSettings.GameSettings;
			bool isWinner = true;
			Coin = computeTrickleGoldReward(serverSettings.GameSettings, playerData, humanOpponent, isWinner, rewardScaler, false, out BonusCoin);
			Xp = XMath.Max(0, (int)((humanOpponent ? gameSettings.VsPlayerExperience : gameSettings.VsAiExperience) * rewardScaler));

			// Total formula: Scaler * (AI or PVP prob) from gamesettings
			double emblemChance = humanOpponent ? gameSettings.VsPlayerEmblemProbability : gameSettings.VsAiEmblemProbability;
			emblemChance *= rewardScaler;
			// The chance is scaled and turned into a whole percentage: probability 0.25 with
			// scaler 0.8 gives 0.2, which becomes 20.
			EmblemChance = (int)XMath.Round((float)(emblemChance * 100.0), 1);

            // -1 means no card reward is shown. The loop body runs once and every path ends in
            // break, so it works as a block that can be left early.
            SingleCardReward = -1;
            for (bool first = false; !first;) {
                // When daily wins have already reached the cap, the cap value itself is reported.
                if (playerData.DailyWins >= serverSettings.GameSettings.DailyWinRewards) {
                    SingleCardReward = serverSettings.GameSettings.DailyWinRewards;
                    break;
                }

                // A card is previewed only when the scaled daily-win chance is at least 0.99,
                // which makes the reward close to certain.
                if (!Verify(((humanOpponent
                    ? gameSettings.VsPlayerDailyWinProbability
                    : gameSettings.VsAiDailyWinProbability) * rewardScaler) >= 0.99))
                    break;

                // Unlike RewardDailyWin, which falls back to the last table, here a DailyWins
                // value past the end of the table list leaves the result at -1.
                if (!Verify(MTSingleton<LootTableDatabase>.Instance.DailyRewardsTable != null
                    && MTSingleton<LootTableDatabase>.Instance.DailyRewardsTable.Count > playerData.DailyWins))
                    break;

                LootTable lootTable = MTSingleton<LootTableDatabase>.Instance.Get(MTSingleton<LootTableDatabase>.Instance.DailyRewardsTable[playerData.DailyWins]);
                if (!Verify(lootTable != null))
                    break;

                List<Item> dailyResults = new List<Item>();
                // This roll uses the client controller's rng and only checks that the table yields
                // a valid card. The real reward is rolled again in RewardDailyWin.
                if (!Verify(lootTable.GenerateItems(dailyResults, serverSettings, playerData, GlobalSingleton<ClientController>.Instance.Rng, null)
                    == LootTableResult.Success))
                    break;

                if (!Verify(dailyResults.Count > 0 && dailyResults[0].ItemTypeGuid != GUID.Invalid))
                    break;

                if (!Verify(MTSingleton<CardDatabase>.Instance.GetCardData(dailyResults[0].ItemTypeGuid, "") != null))
                    break;

                // On success, the reported value is the index of the daily-reward table that would
                // be used.
                SingleCardReward = playerData.DailyWins;
                break;
            }
		}

		public static Rewards GetStandardRewards(BrisaTec.Util.IRng rng, GameSetup gameSetup, IServerSettings serverSettings,
				IPlayerData playerData, GameResult gameResult,
				string source,
				float gameTypeScaler = 1f,
				bool rewardTrickleGold = true, bool rewardExperience = true, bool rewardDailyWins = true, bool rewardEmblems = true, bool rewardUnownedRelic = false, bool rewardPortrait = true, bool rewardCardback = true) {
			if (!Verify(rng != null)) {
				return null;
			}
			if (!Verify(gameResult != null)) {
				return null;
			}
			if (!Verify(playerData != null)) {
				return null;
			}
			GameResultPlayer playerResult = gameResult.GetPlayerResult(playerData.AccountId);
			if (!Verify(playerResult != null)) {
				return null;
			}

			// The flag is set when this non-developer player won and any loser in the game carries
			// the Developer flag. It adds an extra cardback near the end.
			bool sameTeamWinAgainstLoserDev = false;
			if (playerResult.IsWinner && ((playerResult.Flags & PlayerSetupFlags.Developer) == 0)) {
				foreach (GameResultPlayer losingPlayerResult in gameResult.Players) {
					if (losingPlayerResult.IsLoser && (losingPlayerResult.Flags & PlayerSetupFlags.Developer) != 0) {
						sameTeamWinAgainstLoserDev = true;
					}
				}
			}

			Rewards rewards = new Rewards();

			// The mode's scaler is multiplied by the length scaler. Only an exact 0, for example
			// any loss against AI, returns the empty Rewards object; a small positive scaler still
			// runs every step.
			var gameLengthScaler = gameTypeScaler;
			gameLengthScaler *= ComputeGameLengthScaler(playerResult.IsWinner, playerResult.HadHumanOpponent, gameResult.Turns);
			if (gameLengthScaler == 0.0f) {
				return rewards;
			}

			// players must not be empty, because First throws on an empty list. A null first entry
			// falls back to DBID.Invalid.
			var challengeId = gameSetup.players.First()?.MatchGroupId ?? DBID.Invalid;
			// The challenge multiplier applies only when every player shares the same valid match
			// group id.
			if (challengeId != DBID.Invalid && gameSetup.players.All(p => p.MatchGroupId == challengeId)) {
				gameLengthScaler *= Globals.RewardsScalerChallengeGame;
			}

			// The steps run in a fixed order and draw from the same rng one after another, so
			// reordering or skipping a step changes which random values the later steps receive.
			// Gold and daily wins also update playerData.
			if (rewardTrickleGold) {
				RewardTrickleGold(serverSettings, playerData, playerResult, gameLengthScaler, rewards);
			}
			if (rewardExperience) {
				RewardExperience(serverSettings, playerData, playerResult, gameLengthScaler, rewards);
			}
			if (rewardDailyWins) {
				RewardDailyWin(rng, serverSettings, playerData, playerResult, gameLengthScaler, rewards, source);
			}
			if (rewardEmblems) {
				RewardEmblem(rng, serverSettings, playerResult, gameLengthScaler, rewards);
			}
			if (rewardUnownedRelic) {
				RewardUnownedRelic(rng, serverSettings, playerData, playerResult, gameLengthScaler, rewards);
			}
			if (rewardPortrait) {
				RewardPortrait(rng, gameSetup, serverSettings, playerData, gameResult, playerResult, gameLengthScaler, rewards);
			}
			if (rewardCardback) {
				RewardCardback(rng, gameSetup, serverSettings, playerData, gameResult, playerResult, gameLengthScaler, rewards);
			}
			if (sameTeamWinAgainstLoserDev) {
				GUID RhinoDevCardback = MTSingleton<WorldDatabase>.Instance.GetCardbacks().RhinoDevCardback;
				if (RhinoDevCardback != GUID.Invalid) {
					rewards.AddCardback(RhinoDevCardback);
				}
			}
			// The elite mission is offered only if no daily mission reward has been added yet and
			// the collection reports that one can be received.
			if (rewards.HasDailyMissionReward == false) {
				// in case we haven't received our daily mission reward yet;
				if (playerData.DailyMissionCollection != null) {
					if (playerData.DailyMissionCollection.CanReceiveEliteMission(serverSettings?.GameSettings)) {
						RewardEliteMission(rng, gameSetup, serverSettings, playerData, playerResult, gameLengthScaler, rewards);
					}
				}
			}
			return rewards;
		}

		/// <summary>
		/// Against AI the turn count is ignored: a win gives 1 and a loss gives 0. Against a human,
		/// a loser below the minimum turns gets 0, and otherwise the value rises linearly from the
		/// minimum scaler to 1 between the minimum and maximum turns.
		/// </summary>
		public static float ComputeGameLengthScaler(bool isWinner, bool hadHumanOpponent, int gameTurns) {
			if (!hadHumanOpponent)
				return isWinner ? 1 : 0;
			int minTurnsToGetReward = isWinner ? Globals.RewardsScalerMinTurnsWin : Globals.RewardsScalerMinTurnsLoss;
			if (!isWinner && gameTurns < minTurnsToGetReward) {
				return 0;
			}
			int maxTurnsToGetReward = isWinner ? Globals.RewardsScalerMaxTurnsWin : Globals.RewardsScalerMaxTurnsLoss;
			float minScaler = isWinner ? Globals.RewardsScalerMinWin : Globals.RewardsScalerMinLoss;
			// Example: minimum 5 turns, maximum 15, minimum scaler 0.5 and 10 turns give 0.5 here,
			// and 0.5 + 0.5 * 0.5 = 0.75 as the result. A winner below the minimum turns is
			// clamped to 0 here, so the winner gets the minimum scaler.
			float remainingScaler = (float)(gameTurns - minTurnsToGetReward) / (float)(maxTurnsToGetReward - minTurnsToGetReward);
			remainingScaler = Math.Min(Math.Max(remainingScaler, 0.0f), 1.00f);
			return Math.Min(Math.Max(minScaler + remainingScaler * (1.0f - minScaler), 0.0f), 1.00f);
		}

		protected static void RewardEmblem(BrisaTec.Util.IRng rng, IServerSettings serverSettings, GameResultPlayer playerResult, float rewardScaler, Rewards rewards) {
			GameSettings gameSettings = serverSettings.GameSettings;
			// Games against humans use the win or loss probability. Games against AI use one
			// probability whatever the result, although GetStandardRewards never reaches this step
			// after an AI loss because the scaler is 0.
			double emblemProb = playerResult.HadHumanOpponent ? playerResult.IsWinner ? gameSettings.VsPlayerEmblemProbability : gameSettings.VsPlayerLossEmblemProbability
															  : gameSettings.VsAiEmblemProbability;
			emblemProb *= rewardScaler;
			// Grants at most one emblem per game.
			if (rng.GenerateDouble() < emblemProb) {
				rewards.AddEmblems(1);
			}
		}

		protected static void RewardUnownedRelic(BrisaTec.Util.IRng rng, IServerSettings serverSettings, IPlayerData playerData, GameResultPlayer playerResult, float rewardScaler, Rewards rewards) {
			// Only winners can roll for an unowned relic; the item comes from the
			// random-unowned-relic loot table.
			if (!playerResult.IsWinner)
				return;

			double unownedRelicProb = playerResult.HadHumanOpponent ? serverSettings.GameSettings.VsPlayerRelicProbability : serverSettings.GameSettings.VsAiRelicProbability;
			unownedRelicProb *= rewardScaler;
			if (rng.GenerateDouble() < unownedRelicProb) {
				AddRewardsFromLootTable(serverSettings, playerData, rng, rewards, MTSingleton<LootTableDatabase>.Instance.RandomUnownedRelicTable);
			}
		}

		/// <summary>
		/// Calculates how much trickle gold reward was earned in this game after some gold may have already
		/// been earned for the day from past games.
		/// </summary>
		/// <returns></returns>
		protected static int computeTrickleGoldReward(GameSettings gameSettings, IPlayerData playerData,
													  bool hadHumanOpponent, bool isWinner, float rewardScaler,
													  bool updatePlayerDataBonusState, out bool gotBonusGold) {
			gotBonusGold = false;
			// && binds tighter than ||, so this returns 0 for a loss against AI, or for any scaler
			// of 0 or less.
			if (!isWinner && !hadHumanOpponent || rewardScaler <= 0f) {
				return 0;
			}

			int baseGold = hadHumanOpponent ? gameSettings.VsPlayerWinGold : gameSettings.VsAiWinGold;
			int baseLossGold = hadHumanOpponent ? gameSettings.VsPlayerLossGold : 0;
			baseGold = isWinner ? baseGold : baseLossGold;
			// Base and bonus amounts are rounded separately. With base 10, bonus 20 and scaler
			// 0.75, base becomes 8 (Math.Round rounds 7.5 to the even 8) and bonus becomes 15.
			baseGold = (int)Math.Round(baseGold * rewardScaler);

			int bonusGold = hadHumanOpponent ? gameSettings.VsPlayerWinBonusGold : gameSettings.VsAiWinBonusGold;
			int bonusLossGold = hadHumanOpponent ? gameSettings.VsPlayerLossBonusGold : 0;
			bonusGold = isWinner ? bonusGold : bonusLossGold;
			bonusGold = (int)Math.Round(bonusGold * rewardScaler);

			int goldToReturn = ExtractTrickleGoldFromBonusPools(gameSettings, playerData, hadHumanOpponent, baseGold,
																bonusGold, updatePlayerDataBonusState);
			// Bonus gold is reported only when the pools paid more than the base amount.
			gotBonusGold = goldToReturn > baseGold;
			return goldToReturn;
		}

		/// <summary>
		/// Returns the amount of gold that can be rewarded now.
		/// </summary>
		public static int ExtractTrickleGoldFromBonusPools(GameSettings gameSettings, IPlayerData playerData,
														   bool hadHumanOpponent, int baseGold, int bonusGold,
														   bool updatePlayerDataBonusState = true) {
			// Counters are copied into locals so the whole calculation can run without touching
			// playerData. They are written back only when updatePlayerDataBonusState is true.
			DateTime fallbackTime = playerData.LastBonusRefreshTime;
			int pveBonusEarnedToday = playerData.PveBonusEarnedToday;
			int pvpBonusEarnedToday = playerData.PvpBonusEarnedToday;
			int persistentBonusEarnedToday = playerData.PersistentBonusEarnedToday;
			int persistentBonus = playerData.PersistentBonus;

			// The payout is at most base plus bonus. The pools decide how much of that is paid,
			// and the base is then topped up if they fell short.
			int totalGoldEarnable = bonusGold + baseGold;
			int goldToReturn = 0;

			// start with the PVP bonus pool
			if (hadHumanOpponent) {
				// The PvP pool is used only for games against a human, and the PvE pool is tried
				// after it. Each gain is limited by both the pool's remainder for the day and the
				// gold still earnable.
				int remainingPvpBonus = Math.Max(gameSettings.PvpBonusPerDay - pvpBonusEarnedToday, 0);
				int pvpGain = Math.Min(totalGoldEarnable - goldToReturn, remainingPvpBonus);
				pvpBonusEarnedToday += pvpGain;
				goldToReturn += pvpGain;
			}

			// then the PVE bonus pool
			int remainingPveBonus = Math.Max(gameSettings.PveBonusPerDay - pveBonusEarnedToday, 0);
			int pveGain = Math.Min(totalGoldEarnable - goldToReturn, remainingPveBonus);
			pveBonusEarnedToday += pveGain;
			goldToReturn += pveGain;

			// then the persistent bonus pool
			int remainingPersistentBonus = Math.Max(persistentBonus, 0);
			// The persistent pool is not a per-day allowance; gold taken from it is deducted from
			// PersistentBonus, which never drops below 0.
			int persistentGain = Math.Min(totalGoldEarnable - goldToReturn, remainingPersistentBonus);
			persistentBonusEarnedToday += persistentGain;
			persistentBonus = XMath.Max(persistentBonus - persistentGain, 0);
			goldToReturn += persistentGain;

			// Example: base 10, bonus 20, PvP remainder 5, PvE 0, persistent 3. The pools pay 8,
			// the 2 missing base gold are added to the PvP earned-today counter, and 10 is
			// returned.
			if (goldToReturn < baseGold) {
				int leftoverBase = baseGold - goldToReturn;
				// spill the leftover base gold into a bonus pool
				if (hadHumanOpponent) {
					pvpBonusEarnedToday += leftoverBase;
				} else {
					pveBonusEarnedToday += leftoverBase;
				}
				goldToReturn += leftoverBase;
			}

			if (updatePlayerDataBonusState) {
				// LastBonusRefreshTime is written back with the same value it had when read.
				playerData.LastBonusRefreshTime = fallbackTime;
				playerData.PveBonusEarnedToday = pveBonusEarnedToday;
				playerData.PvpBonusEarnedToday = pvpBonusEarnedToday;
				playerData.PersistentBonusEarnedToday = persistentBonusEarnedToday;
				playerData.PersistentBonus = persistentBonus;
			}

			return goldToReturn;
		}

		/// <summary>
		/// Use this for UI preview calculations.
		/// </summary>
		public static int EstimateTrickleGoldReward(GameSettings gameSettings, IPlayerData playerData,
												 bool hadHumanOpponent, bool isWinner, float gameTypeScaler, out bool gotBonusCoin) {
			// Passes false for the state update, so estimating never changes the player's bonus
			// pools.
			return computeTrickleGoldReward(gameSettings, playerData, hadHumanOpponent, isWinner, gameTypeScaler, false, out gotBonusCoin);
		}

		/// <summary>
		/// Reward Trickle Gold. Respects the daily bonus pools.
		/// </summary>
		protected static void RewardTrickleGold(IServerSettings serverSettings, IPlayerData playerData, GameResultPlayer playerResult,
			float rewardScaler, Rewards rewards) {

			GameSettings gameSettings = serverSettings.GameSettings;
			bool hadHumanOpponent = playerResult.HadHumanOpponent;
			bool isWinner = playerResult.IsWinner;

			bool gotBonusGold;
			// Passes true, so the pool counters on playerData are updated by this real reward.
			int goldToReturn = computeTrickleGoldReward(gameSettings, playerData, hadHumanOpponent, isWinner, rewardScaler, true, out gotBonusGold);
			if (goldToReturn > 0) {
				rewards.AddGold(goldToReturn);
			}
		}

		/// <summary>
		/// Returns false on any failed check or loot generation failure, so callers such as
		/// RewardDailyWin can skip their bookkeeping. Otherwise it returns whatever
		/// AddLootTableResults reports.
		/// </summary>
		protected static bool AddRewardsFromLootTable(IServerSettings serverSettings, IPlayerData playerData, BrisaTec.Util.IRng rng,
													Rewards rewards, GUID lootTableGuid) {
			if (!Verify(playerData != null)) {
				return false;
			}
			if (!Verify(lootTableGuid != GUID.Invalid)) {
				return false;
			}

			LootTable lootTable = MTSingleton<LootTableDatabase>.Instance.Get(lootTableGuid);
			if (!Verify(lootTable != null)) {
				return false;
			}

			List<Item> results = new List<Item>();
			if (!Verify(lootTable.GenerateItems(results, serverSettings, playerData, rng, null) == LootTableResult.Success)) {
				return false;
			}

			return rewards.AddLootTableResults(results, true);
		}

		protected static void RewardPortrait(BrisaTec.Util.IRng rng, GameSetup gameSetup,
				IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult,
				GameResultPlayer playerResult,
				float rewardScaler, Rewards rewards) {
			// Only winners can get a portrait.
			if (!playerResult.IsWinner)
				return;

			// The set removes duplicates before the ownership filter below.
			HashSet<GUID> wonPortraitSet = new HashSet<GUID>();
			if (playerResult.HadHumanOpponent) {
				double portraitProb = serverSettings.GameSettings.VsPlayerPortraitProbability * rewardScaler;
				if (rng.GenerateDouble() < portraitProb) {
					LootTable lootTable = MTSingleton<LootTableDatabase>.Instance.Get(MTSingleton<LootTableDatabase>.Instance.RandomPortraitTable);
					if (Verify(lootTable != null)) {
						List<Item> results = new List<Item>();
						if (Verify(lootTable.GenerateItems(results, serverSettings, playerData, rng, new HashSet<GUID>()) == LootTableResult.Success)) {
							foreach (Item item in results) {
								wonPortraitSet.Add(item.ItemTypeGuid);
							}
						}
					}
				}
			} else {
				// vs AI
				double portraitProb = serverSettings.GameSettings.VsAiPortraitProbability * rewardScaler;
				double portraitRandom = rng.GenerateDouble();
				XDebug.Log("vs ai portrait proc: {0}", portraitRandom);
				if (portraitRandom < portraitProb) {
					// Against AI, the prize is the portrait of the first AI player in the setup
					// that is not this player; if there is none, nothing is won.
					PlayerSetup otherPlayerSetup = null;
					foreach (PlayerSetup playerSetup in gameSetup.players) {
						if (playerSetup.id != playerResult.AccountId && playerSetup.isAi) {
							otherPlayerSetup = playerSetup;
							break;
						}
					}
					if (otherPlayerSetup != null) {
						wonPortraitSet.Add(otherPlayerSetup.portrait);
					}
				}
			}

			// A portrait is granted only if it exists in the world database, is not hidden and is
			// not already unlocked.
			foreach (GUID portraitGuid in wonPortraitSet) {
				PlayerPortraitData playerPortrait = MTSingleton<WorldDatabase>.Instance.GetPlayerPortrait(portraitGuid);
				if (playerPortrait != null && !playerPortrait.Hidden && !playerData.UnlockedPlayerPortraits.Contains(portraitGuid)) {
					rewards.AddPortrait(portraitGuid);
				}
			}
		}


		protected static void RewardCardback(BrisaTec.Util.IRng rng, GameSetup gameSetup,
				IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult,
				GameResultPlayer playerResult,
				float rewardScaler, Rewards rewards) {
			// Only winners can get a cardback. Against a human the player probability is used;
			// against AI only Ranked matches get a chance.
			if (!playerResult.IsWinner)
				return;

			double cardbackProb = 0; 
			if (playerResult.HadHumanOpponent) {
				cardbackProb = serverSettings.GameSettings.VsPlayerCardbackProbability * rewardScaler;
			} else if (playerResult.MatchType == MatchType.Ranked) {
				cardbackProb = serverSettings.GameSettings.VsAiCardbackProbability * rewardScaler;
			} else {
				// currently no other game modes have cardback rewards.
			}

			// When the chance is 0 the check short-circuits, so no random value is drawn.
			if (cardbackProb > 0 && rng.GenerateDouble() < cardbackProb) {
				LootTable lootTable = MTSingleton<LootTableDatabase>.Instance.Get(MTSingleton<LootTableDatabase>.Instance.RandomCardbackTable);
				if (Verify(lootTable != null)) {
					List<Item> results = new List<Item>();
					if (Verify(lootTable.GenerateItems(results, serverSettings, playerData, rng, new HashSet<GUID>()) == LootTableResult.Success)) {
						foreach (Item item in results) {
							rewards.AddCardback(item.ItemTypeGuid);
						}
					}
				}
			}
		}

		protected static void RewardExperience(IServerSettings serverSettings, IPlayerData playerData, GameResultPlayer playerResult, float rewardScaler, Rewards rewards) {
			GameSettings gameSettings = serverSettings.GameSettings;
			int xp = 0;
			// Against a human both wins and losses give experience; against AI only a win does.
			if (playerResult.HadHumanOpponent) {
				xp = playerResult.IsWinner ? gameSettings.VsPlayerExperience : gameSettings.VsPlayerExperienceLoss;
			} else {
				if (playerResult.IsWinner)
					xp = gameSettings.VsAiExperience;
			}
			// A negative configured amount gives nothing. The amount is then scaled and rounded,
			// and only a positive result is added.
			if (xp < 0) {
				return;
			}

			xp = (int)Math.Round(xp * rewardScaler);
			if (xp > 0) {
				rewards.AddExperience(xp);
				// Level and experience are copied into locals, so the level-up check below does
				// not change playerData itself. It only decides whether a level-up mission is
				// added.
				int newLevel = playerData.Level;
				int newXP = playerData.Experience;
				int xpToGain = xp;

				if (MTSingleton<WorldDatabase>.Instance.AddXpAndCheckPlayerLevel(ref newLevel, ref newXP, ref xpToGain, null, 0)
					&& playerData.DailyMissionCollection != null) {
					GUID levelupMissionId = playerData.DailyMissionCollection.GetLevelupMission(playerData);
					if (levelupMissionId != GUID.Invalid) {
						rewards.AddDailyMissionAdd(levelupMissionId);
					}
				}
			}
		}

		protected static void RewardDailyWin(BrisaTec.Util.IRng rng, IServerSettings serverSettings, IPlayerData playerData, GameResultPlayer playerResult, float rewardScaler, Rewards rewards, string source) {
			// Only winners can get a daily-win reward.
			if (!playerResult.IsWinner)
				return;

			GameSettings gameSettings = serverSettings.GameSettings;

			// Compute prob (Scaler * ai/pvp prob (min ) )
			double dailyWinProb = playerResult.HadHumanOpponent ? gameSettings.VsPlayerDailyWinProbability : gameSettings.VsAiDailyWinProbability;
			dailyWinProb *= rewardScaler;

			// If check the global rewards cap for daily rewards
			if (playerData.DailyWins >= serverSettings.GameSettings.DailyWinRewards) {
				return;
			}

			if (rng.GenerateDouble() >= dailyWinProb) {
				// Was not lucky this time
				return;
			}
			if (!Verify(MTSingleton<LootTableDatabase>.Instance.DailyRewardsTable != null && MTSingleton<LootTableDatabase>.Instance.DailyRewardsTable.Count > 0)) {
				return;
			}
			// The index is clamped to the last table: with 3 tables and 5 daily wins, table index
			// 2 is used.
			int dailyRewardIndex = Math.Min(MTSingleton<LootTableDatabase>.Instance.DailyRewardsTable.Count - 1, playerData.DailyWins);
			if (!AddRewardsFromLootTable(serverSettings, playerData, rng, rewards, MTSingleton<LootTableDatabase>.Instance.DailyRewardsTable[dailyRewardIndex])) {
				return;
			}
			// DailyWins is incremented only after the loot was added successfully, so a failed
			// table does not use up a daily win.
			int newDailyWins = playerData.DailyWins + 1;
			playerData.DailyWins = newDailyWins;

			XDebug.Log("Player={0}; AccountId={1}; Received daily reward. DailyReward#={2};",
						playerData.Name, playerData.AccountId, newDailyWins);
			SMetrics.Instance.BeginWrite(new SMetricsDailyWinReward(playerData.AccountId, newDailyWins, source));

		}

		protected static void RewardEliteMission(BrisaTec.Util.IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData,
				GameResultPlayer playerResult, float rewardScaler, Rewards rewards) {
			// Only winners qualify, and only when a mission collection and at least one elite
			// mission exist.
			if (!playerResult.IsWinner)
				return;

			SDailyMissionCollection missionCollection = playerData.DailyMissionCollection;
			if (missionCollection == null)
				return;

			List<DailyMissionData> eliteMissions = MTSingleton<DailyMissionDatabase>.Instance.EliteMissions;
			if (eliteMissions == null || eliteMissions.Count == 0) {
				return;
			}

			GameSettings gameSettings = serverSettings.GameSettings;

			double eliteMissionProb = playerResult.HadHumanOpponent ? gameSettings.VsPlayerEliteMissionProbability : gameSettings.VsAiEliteMissionProbability;

			// force reward on first run.
			if (missionCollection.EliteLevel == 0)
				eliteMissionProb = 1.0;

			// The first-run override of 1.0 is still multiplied by the scaler, so with scaler 0.6
			// the first elite mission comes with a 60% chance.
			eliteMissionProb *= rewardScaler;
			if (rng.GenerateDouble() >= eliteMissionProb) {
				// Was not lucky this time
				return;
			}

			int playerLevel = playerData.Level;
			int eliteLevel = missionCollection.EliteLevel;

			Picker<DailyMissionData> eliteMissionPicker = new Picker<DailyMissionData>();
			// A mission is eligible when the player's level is at least its MinLevel and the elite
			// level lies within MinEliteLevel..MaxEliteLevel, both ends inclusive.
			foreach (DailyMissionData data in eliteMissions) {
				if (playerLevel >= data.MinLevel 
					&& eliteLevel >= data.MinEliteLevel && eliteLevel <= data.MaxEliteLevel) {
					eliteMissionPicker.Add(data);
				}
			}

			if (eliteMissionPicker.Count > 0) {
				DailyMissionData retData = eliteMissionPicker.Pick(rng);
				if (retData != null) {
					rewards.AddDailyMissionAdd(retData.Guid);
				}
			}
		}
	}
    #endregion
}
