/*
 * Works out ranked match rewards: standard coin and XP rewards, rank point (RP) changes and MMR
 * changes. GetRpReward reads per-tier settings tables, multiplies them by ten, and moves the
 * result between the "vs lower", "vs even" and "vs higher" values by how far apart the two players
 * are. Champion-tier players take a separate formula instead. Both RP paths end in getRpRewards,
 * which applies tier and floor caps, nudges gains that land exactly on a boundary, and merges
 * season rewards when the tier changes. GetMmrReward is computed on its own, only for
 * human-versus-human Ranked or Versus matches.
 */
using System;
using System.Linq;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class Ranked : BaseGameMode
	{
		public const int NumTiers = 5;
		public const int Last = NumTiers + 1;
		/// <summary>
		/// Works out to 4 * 10 * 100 * 10 = 40000, the same per-tier step of 10000 that
		/// getRpRewards uses for its minimum cap.
		/// </summary>
		public const int ChampionsMin = ((NumTiers - 1) * 10) * 100 * 10;

		public static bool IsValidTier(RankTier tier)
		{
			return tier > RankTier.None && tier <= RankTier.Champion;
		}


		public static Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult)
		{
			return (BaseGameMode.GetStandardRewards(rng, gameSetup, serverSettings, playerData, gameResult, source: "Ranked"));
		}


		public static void GetRewardsPreview(IServerSettings serverSettings, IPlayerData playerData, bool humanOpponent, out int Coin, out bool BonusCoin, out int Xp, out int EmblemChance, out int SingleCardReward)
		{
			GetStandardRewardsPreview(serverSettings, playerData, 1f, humanOpponent, out Coin, out BonusCoin, out Xp, out EmblemChance, out SingleCardReward);
		}


		/************************** Ranked RP ************************************/

		public static Rewards GetRpReward(IServerSettings serverSettings, SGame sgame, SPlayer splayer)
		{
			if (!XDebug.Verify(serverSettings != null)) { return null; }

			if (splayer.SetupData.MatchType != MatchType.Ranked || splayer.SetupData.RP < 0) { return null; }

			GameSettings gs = serverSettings.GameSettings;
			if (!XDebug.Verify(gs != null)) { return null; }
			if (!XDebug.Verify(sgame.players.Count == 2)) { return null; }

			var otherPlayer = sgame.GetOppositePlayer(splayer.Index);
			bool isWinner = splayer.IsWinner;
			bool isLoser = splayer.IsLoser;
			int rp1 = splayer.SetupData.RP;
			RankTier tier1 = Ranking.GetRankTierFromRP(rp1);
			// Settings arrays are indexed with this clamped value, while RankedCanMatchVsAi and
			// RankedFloor are indexed with the raw tier.
			int tierInt1 = XMath.Clamp((int)tier1, 0, NumTiers);

			bool isAI = (otherPlayer.SetupData.mobGuid != GUID.Invalid);
			if (isAI && !gs.RankedCanMatchVsAi[(int)tier1]) { return null; }

			// Special handling for Champions
			if (tier1 >= RankTier.Champion) {
				return getRpRewardChampions(serverSettings, sgame, splayer, rp1, tier1, otherPlayer);
			}

			int deltaRP = 0;

			if (isAI)
			{
				// Against AI the result depends only on the outcome. A draw earns half the win
				// amount.
				if (isWinner) { deltaRP = serverSettings.RankedRewardWinVsAi[tierInt1] * 10; }
				else if (isLoser) { deltaRP = serverSettings.RankedRewardLossVsAi[tierInt1] * 10; }
				else { deltaRP = serverSettings.RankedRewardWinVsAi[tierInt1] * 10 / 2; }
			}
			else
			{
				int dir;
				int pct = 0;

				int rp2 = otherPlayer.SetupData.RP;
				// When the opponent has an RP, the RP gap is used and its settings are scaled by
				// ten. Otherwise the unscaled MMR gap and MMR settings are used.
				if (rp2 >= 0)
				{
					int deltaP = rp1 - rp2;
					int even = serverSettings.RankedEven * 10;
					int lim = XMath.Max(serverSettings.RankedLimitRP[tierInt1] * 10 - even, 1);

					if (deltaP > even)
					{
						dir = 1;
						// pct is how far past the even band the gap reaches, as a share of lim.
						// For example, RankedEven 5 and RankedLimitRP 25 give even 50 and lim 200.
						// A gap of 150 then gives pct = 100 * 100 / 200 = 50. Gaps of 250 or more
						// give 100. The Max with 1 keeps lim from being zero.
						pct = XMath.Clamp(deltaP - even, 0, lim) * 100 / lim;
					}
					else if (deltaP < -even)
					{
						dir = -1;
						pct = XMath.Clamp(-deltaP - even, 0, lim) * 100 / lim;
					}
					else
					{
						dir = 0;
					}
				}
				else
				{
					if (tier1 >= RankTier.Champion) { return null; }

					int mmr1 = splayer.SetupData.MMR;
					int mmr2 = otherPlayer.SetupData.MMR;

					int deltaMmr = mmr1 - mmr2;
					int even = serverSettings.MmrEven;
					int lim = XMath.Max(serverSettings.RankedLimitMMR[tierInt1] - even, 1);

					if (deltaMmr > even)
					{
						dir = 1;
						pct = XMath.Clamp(deltaMmr - even, 0, lim) * 100 / lim;
					}
					else if (deltaMmr < -even)
					{
						dir = -1;
						pct = XMath.Clamp(-deltaMmr - even, 0, lim) * 100 / lim;
					}
					else
					{
						dir = 0;
					}
				}

				// Calculate full rewards
				if (dir > 0)
				{
					if (!isLoser)
					{
						int gap = (serverSettings.RankedRewardWinVsEven[tierInt1] - serverSettings.RankedRewardWinVsLower[tierInt1]) * 10;
						XDebug.Verify(gap >= 0);
						// This moves from the even reward toward the smaller vs-lower reward as
						// pct rises. For example, WinVsEven 20 and WinVsLower 10 give gap 100, and
						// pct 50 gives 200 - 50 = 150. A draw halves that to 75.
						deltaRP = serverSettings.RankedRewardWinVsEven[tierInt1] * 10 - (gap * pct) / 100;
						if (!isWinner) { deltaRP /= 2; }
					}
					else
					{
						int gap = (serverSettings.RankedRewardLossVsEven[tierInt1] - serverSettings.RankedRewardLossVsLower[tierInt1]) * 10;
						XDebug.Verify(gap >= 0);
						deltaRP = serverSettings.RankedRewardLossVsEven[tierInt1] * 10 - (gap * pct) / 100;
					}
				}
				else if (dir < 0)
				{
					if (!isLoser)
					{
						int gap = (serverSettings.RankedRewardWinVsHigher[tierInt1] - serverSettings.RankedRewardWinVsEven[tierInt1]) * 10;
						XDebug.Verify(gap >= 0);
						// When the opponent is ahead, the reward rises from the even value toward
						// the vs-higher value by the same pct share.
						deltaRP = serverSettings.RankedRewardWinVsEven[tierInt1] * 10 + (gap * pct) / 100;
						if (!isWinner) { deltaRP /= 2; }
					}
					else
					{
						int gap = (serverSettings.RankedRewardLossVsHigher[tierInt1] - serverSettings.RankedRewardLossVsEven[tierInt1]) * 10;
						XDebug.Verify(gap >= 0);
						deltaRP = serverSettings.RankedRewardLossVsEven[tierInt1] * 10 + (gap * pct) / 100;
					}
				}
				else
				{
					if (!isLoser)
					{
						deltaRP = serverSettings.RankedRewardWinVsEven[tierInt1] * 10;
						if (!isWinner) { deltaRP /= 2; }
					}
					else
					{
						deltaRP = serverSettings.RankedRewardLossVsEven[tierInt1] * 10;
					}
				}

			}


			return getRpRewards(serverSettings, rp1, tier1, deltaRP);
		}


		public static Rewards getRpRewardChampions(IServerSettings serverSettings, SGame sgame, SPlayer splayer, int rp1, RankTier tier1, SPlayer otherPlayer)
		{
			if (serverSettings == null || splayer == null || otherPlayer==null) { return null; }

			bool isWinner = splayer.IsWinner;
			bool isLoser = splayer.IsLoser;

			var rp2 = otherPlayer.SetupData.RP;
			int deltaRP = 0;

			if (isWinner)
			{
				// A win against an opponent below 38000 RP earns no RP change at all.
				if (rp2 < 38000)
				{
					return null;
				}
				// This maps the RP gap, clamped to -999..1000, onto 0..100. For example, rp1 40500
				// and rp2 41000 give (500 + 1000) * 100 / 2000 = 75.
				deltaRP = 100 * (XMath.Clamp(rp2 - rp1, -999, 1000) + 1000) / 2000;
			}
			else if (isLoser)
			{
				deltaRP = -100 * (XMath.Clamp(rp1 - rp2, -999, 1000) + 1000) / 2000;
			}
			else
			{
				deltaRP = 0;
			}

			// Draws land here, and so do small results that integer division rounds to zero. For
			// example, a loser 999 below the opponent gets -100 * 1 / 2000 = 0.
			if (deltaRP == 0) { return null; }

			return getRpRewards(serverSettings, rp1, tier1, deltaRP);
		}


		public static Rewards getRpRewards(IServerSettings serverSettings, int rp1, RankTier tier1, int deltaRP)
		{
			if (serverSettings == null) { return null; }

			GameSettings gs = serverSettings.GameSettings;
			if (gs == null) { return null; }

			// Cap to floor
			int minRpCap = ((int)tier1 - 1) * 10 * 100 * 10;
			// The new RP may not drop below the start of the current tier. For tier value 3 that
			// start is (3 - 1) * 10000 = 20000.
			if (rp1 + deltaRP < minRpCap) { deltaRP = minRpCap - rp1;  }

			bool thisTierHasFloorCap = gs.RankedFloor[(int)tier1];
			int rpCap = 1000;
			if (thisTierHasFloorCap)
			{
				// In floor-capped tiers a loss stops at the last whole thousand. For example, rp1
				// 23450 with delta -600 stops at 23000, so delta becomes -450. When rp1 already
				// sits exactly on a thousand, only the tier cap applies.
				int floor = (rp1 / rpCap) * rpCap;
				if (floor < rp1 && rp1 + deltaRP < floor) { deltaRP = floor - rp1; }
			}

			if (deltaRP > 0)
			{
				int rp2 = rp1 + deltaRP;
				RankTier tier2 = Ranking.GetRankTierFromRP(rp2);

				if (thisTierHasFloorCap)
				{
					int ceiling = (rp2 / rpCap) * rpCap;
					// A gain that lands exactly on a thousand gets one extra point. For example,
					// 23900 + 100 becomes 24001.
					if (deltaRP > 0 && rp2 == ceiling)
					{
						// Make it so we *just* pass it
						deltaRP += 1;
					}
				}
			}

			var retval = new Rewards();
			retval.AddRp(deltaRP, rp1+deltaRP);


			if (deltaRP > 0)
			{
				// Apply any season rewards
				RankTier tier2 = Ranking.GetRankTierFromRP(rp1 + deltaRP);
				if (tier2 != tier1)
				{
					// Season reward arrays are zero-based, so the new tier value 1 maps to index
					// 0. A missing array or entry merges nothing.
					int newTierIndex = (int)tier2 - 1;
					var seasonData = MTSingleton<WorldDatabase>.Instance.GetSeasonData();
					if (seasonData != null &&
						seasonData.Rewards != null &&
						newTierIndex >= 0 &&
						seasonData.Rewards.Length > newTierIndex &&
						seasonData.Rewards[newTierIndex] != null)
					{
						retval.Merge(seasonData.Rewards[newTierIndex]);
					}
				}
			}

			return retval;
		}



		/**************************** MMR ************************************/

		public static Rewards GetMmrReward(IServerSettings serverSettings, SGame sgame, SPlayer splayer)
		{
			// Matches against AI, and matches with no winner or loser, return null.
			if (sgame.MatchType != MatchType.Ranked && sgame.MatchType != MatchType.Versus) { return null; }
			XDebug.Verify(sgame.players.Count == 2);

			var otherPlayer = sgame.GetOppositePlayer(splayer.Index);
			if (otherPlayer.SetupData.mobGuid != GUID.Invalid) { return null; }

			bool isWinner = splayer.IsWinner;
			bool isLoser = splayer.IsLoser;
			if (!isWinner && !isLoser) { return null; }

			int deltaMmr = 0;
			int kBaseValue = 100;			// for calibrating against RP
			int mmr1 = XMath.Max(0, splayer.SetupData.MMR);
			int mmr2 = XMath.Max(0, otherPlayer.SetupData.MMR);

			if (isWinner)
			{
				if (mmr1 >= mmr2)
				{
					if (mmr1 > mmr2 + 5000)
					{
						deltaMmr = 0;
					}
					else
					{
						int deltaP = mmr1 - mmr2;
						// A favoured winner gains less as its lead grows. For example, a lead of
						// 1000 gives 100 - 20 = 80, and a lead over 5000 gives 0, which returns
						// null.
						deltaMmr = kBaseValue - (kBaseValue * deltaP / 5000);
					}
				}
				else
				{
					int deltaM = XMath.Clamp(mmr2 - mmr1, 0, 5000);
					// An underdog winner gains between 100 and 500. For example, a deficit of 2500
					// gives 100 + 200 = 300.
					deltaMmr = kBaseValue + (400 * deltaM / 5000);
				}
			}
			else
			{
				if (mmr1 >= mmr2)
				{
					int deltaM = XMath.Clamp(mmr1 - mmr2, 0, 5000);
					deltaMmr = -(kBaseValue + (400 * deltaM / 5000));
				}
				else
				{
					int deltaM = XMath.Clamp(mmr2 - mmr1, 0, 5000);
					// An underdog loser loses less as the deficit grows. At a deficit of 5000 or
					// more the loss is 0 and null is returned.
					deltaMmr = -(kBaseValue - (kBaseValue * deltaM / 5000));
				}
			}

			if (deltaMmr == 0) { return null; }

			var retval = new Rewards();
			retval.AddMmr(deltaMmr, mmr1 + deltaMmr);
			return retval;
		}
	}




	/// <summary>
	/// Groups the string constants returned for the different redemption failure cases.
	/// </summary>
	public class SRedemptionCode
	{
		public const string KeyCodeInvalid = "RedemptionCodeInvalid";
		public const string KeyCodeInactive = "RedemptionCodeInactive";
		public const string KeyCodeExpired = "RedemptionCodeExpired";
		public const string KeyAlreadyRedeemed = "RedemptionCodeAlreadyRedeemed";
	}

	/// <summary>
	/// Holds the settings of one redemption code, plus the loading player's own redemption count
	/// for it. IsEnabled starts false, and DeleteTimestamp stays null unless it is set.
	/// </summary>
	public class RedemptionCodeData
	{
		public int Id;
		public string Name;
		public bool IsEnabled = false;
		public DateTime? DeleteTimestamp;
		public DateTime AvailableStart;
		public DateTime AvailableEnd;
		public long RedeemCountLimit;
		public GUID RewardLootTable;
		public bool IsMultipleRedeemsPerGroupEnabled;
		// These are for the player, not the code - the player was already loaded with the code data query.
		public int CodeId;
		public long RedeemCount;
	}
}
