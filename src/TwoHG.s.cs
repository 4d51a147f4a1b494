/*
 * Computes rewards and reward previews for this mode by passing the TwoHG multiplier from the game
 * settings to the standard routines of BaseGameMode.
 */
using System;

using BrisaTec.Util;

namespace BrisaTec.Ccg {
  public class TwoHG : BaseGameMode {
    #region Public static methods
    public static Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult) {
      // Passes the "2v2" label and a fixed series of boolean options; their meaning is defined by
      // GetStandardRewards.
      return GetStandardRewards(rng, gameSetup, serverSettings, playerData, gameResult, "2v2", serverSettings.GameSettings.TwoHGRewardsMultiplier, true, true, true, true, false, true, true);
    }

    public static void GetRewardsPreview(IServerSettings serverSettings, IPlayerData playerData, bool humanOpponent, out Int32 Coin, out bool BonusCoin, out Int32 Xp, out Int32 EmblemChance, out Int32 SingleCardReward) {
      // The preview uses the same multiplier, so shown amounts follow the same scaling as the
      // actual rewards.
      GetStandardRewardsPreview(serverSettings, playerData, serverSettings.GameSettings.TwoHGRewardsMultiplier, humanOpponent, out Coin, out BonusCoin, out Xp, out EmblemChance, out SingleCardReward);
    }
    #endregion
  }
}
