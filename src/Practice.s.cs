/*
 * Sets up a two-player practice match in which the second player is driven by AI on the first
 * player's behalf, and reports that practice gives no rewards. The reward methods return null or
 * all-zero values.
 */
using BrisaTec.Ccg;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
public class Practice : BaseGameMode {
    public static GameSetup BuildGameSetup(IRng rng, GameSettings gameSettings, PlayerSetup player1, PlayerSetup player2, string locale) {
        // Returns null when a player or deck is missing, or when initializePlayer fails for either
        // player.
        if(!XDebug.Verify(player1 != null && player2 != null && player1.deck != null && player2.deck != null )) {
            return null;
        }
        // The match type is set before initializePlayer so that it can use it, and TurnTime is
        // zeroed after the call so that the zero overrides any value the call set.
        player1.MatchType = MatchType.Practice;
        if (!initializePlayer(gameSettings, player1)) { return null; }
        player1.TurnTime = 0;
        // The second player always gets Player-class incrementor 1 and copies the first player's
        // portrait and level.
        player2.id = DBID.Generate(DBID.Class.Player, 1);
        player2.portrait = player1.portrait;
        player2.Level = player1.Level;
        player2.MatchType = MatchType.Practice;
        if (!initializePlayer(gameSettings, player2)) { return null; }
        player2.TurnTime = 0;
        // Records the first player's id as the AI player's controller.
        player2.controller = player1.id;
        player2.isAi = true;
        player2.AIData = new AIData();
        player2.AIData.aiType = AIType.Default;
        player2.AIData.Initialize();
        // New game id, Practice match type and FreeForAll mode, with players listed as player1
        // then player2.
        return new GameSetup(DBID.Generate(DBID.Class.Game), 0, MatchType.Practice,
            GameMode.FreeForAll) { players = { player1, player2 } };
    }

    public static Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult) {
        return null;
    }

    public static void GetRewardsPreview(
        IServerSettings serverSettings, IPlayerData playerData,
        out int Coin,
        out bool BonusCoin,
        out int Xp,
        out int EmblemChance,
        out int SingleCardReward
    ) {
        Coin = 0;
        BonusCoin = false;
        Xp = 0;
        EmblemChance = 0;
        SingleCardReward = 0;
    }
}
}
