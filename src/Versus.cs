/*
 * Computes rewards for the Casual versus mode by delegating to the shared standard reward helpers
 * with mode-specific arguments.
 */
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	//GAME MODES================================================================================================================================

	public class Versus : BaseGameMode{
		public static Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult) {
			return GetStandardRewards(rng, gameSetup, serverSettings, playerData, gameResult, "Casual", 1, true, true, true, true, false, true, true);
		}

		/// <summary>
		/// The preview takes no rng or game result and fills its out values from settings, player
		/// data and whether the opponent is human. It passes the same 1 argument that GetRewards
		/// uses.
		/// </summary>
		public static void GetRewardsPreview(IServerSettings serverSettings, IPlayerData playerData, bool humanOpponent, out int Coin, out bool BonusCoin, out int Xp, out int EmblemChance, out int SingleCardReward)
		{
			GetStandardRewardsPreview(serverSettings, playerData, 1, humanOpponent, out Coin, out BonusCoin, out Xp, out EmblemChance, out SingleCardReward);
		}
	}
}
