/*
 * Builds the setup for a trials game, in which one player faces a single random mob at the
 * player's level. No rewards are produced for this mode.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Xml.Serialization;

namespace BrisaTec.Ccg {
  public class Trials : BaseGameMode {
    #region Required for overridden methods
    /// <summary>
    /// Bout properties are constant, so a trials game has one stage and no further bouts.
    /// </summary>
    public bool HasNextBout {get {return (false);}}
    public bool IsFinalBout {get {return (false);}}
    public Int32 Stage {get {return (1);}}
    #endregion
    #region Public static methods

    /// <summary>
    /// Marks the player as Brawl and initializes them, then clears the turn timer and picks one mob
    /// at the player's level. Returns null if initialization fails or no mob is found.
    /// </summary>
    public static GameSetup BuildGameSetup(IRng rng, GameSettings gameSettings, PlayerSetup player, string locale) {
      player.MatchType = MatchType.Brawl;

      if (!initializePlayer(gameSettings, player)) return null;

      player.TurnTime = 0;
      PlayerSetup mob = getRandomMob(rng, player, 1, player.Level, locale);
      if (!XDebug.Verify(mob != null))
        return null;

      mob.MatchType = MatchType.Trials;
      // The game itself is set up as Brawl in FreeForAll mode with a fresh game DBID, while the
      // mob alone is tagged as Trials.
      var gs = new GameSetup(DBID.Generate(DBID.Class.Game), 0, MatchType.Brawl, GameMode.FreeForAll) {
        players = { player, mob },
      };
      return gs;
    }

    /// <summary>
    /// Returns null for every game result.
    /// </summary>
    public static Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult) {
      return null;
    }
    #endregion
  }
}
