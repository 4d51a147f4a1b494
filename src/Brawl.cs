/*
 * Builds a two-player free-for-all Brawl game that pairs the player with one random mob, whose
 * level is the player's level shifted by levelModifier. Both sides get turn time zero. Reward
 * calculation and preview are passed to the shared base-mode helpers with fixed arguments.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	// Brawl: player vs one AI of strength modified by levelModifier
	public class Brawl : BaseGameMode
	{
		public static GameSetup BuildGameSetup(IRng rng, GameSettings gameSettings, PlayerSetup player, int levelModifier, string locale)
		{
			player.MatchType = MatchType.Brawl;
			// Returns null so the caller gets no game when player initialization fails.
			if (!initializePlayer(gameSettings, player))
				return null;

			player.TurnTime = 0;
			int eLevel = player.Level;
			if (levelModifier < 0)
			{
				// Negative modifiers treat any player above level 15 as level 15, so level 20 with
				// -3 gives 12, while level 10 with -3 gives 7; both are clamped to
				// 1..MaxPlayerLevel.
				eLevel = (player.Level <= 15) ? XMath.Clamp(player.Level + levelModifier, 1, MTSingleton<WorldDatabase>.Instance.MaxPlayerLevel) : XMath.Clamp(15 + levelModifier, 1, MTSingleton<WorldDatabase>.Instance.MaxPlayerLevel);
			}
			else if (levelModifier > 0)
				eLevel = XMath.Clamp(player.Level + levelModifier, 1, MTSingleton<WorldDatabase>.Instance.MaxPlayerLevel);

			PlayerSetup enemy = BaseGameMode.getRandomMob(rng, player, 1, eLevel, locale);
			// A missing mob for that level aborts setup with null.
			if (!XDebug.Verify(enemy != null))
				return null;

			enemy.MatchType = MatchType.Brawl;
			enemy.TurnTime = 0;
			GameSetup gameSetup = new GameSetup(DBID.Generate(DBID.Class.Game), 0, MatchType.Brawl, GameMode.FreeForAll);
			gameSetup.players.Add(player);
			gameSetup.players.Add(enemy);
			return gameSetup;
		}

		public static Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult)
		{
			return BaseGameMode.GetStandardRewards(rng, gameSetup, serverSettings, playerData, gameResult, "Brawl", 1f, true, true, true, true, false, true, true);
		}

		public static void GetRewardsPreview(IServerSettings serverSettings, IPlayerData playerData, out int Coin, out bool BonusCoin, out int Xp, out int EmblemChance, out int SingleCardReward)
		{
			BaseGameMode.GetStandardRewardsPreview(serverSettings, playerData, 1f, false, out Coin, out BonusCoin, out Xp, out EmblemChance, out SingleCardReward);
		}
	}
}
