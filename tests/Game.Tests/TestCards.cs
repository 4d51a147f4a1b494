using System.IO;
using BrisaTec;
using BrisaTec.Ccg;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // The shipped card data (src/Resources/GameData), loaded through the game's own loaders.
    static class TestCards
    {
        // Ember Grunt: red creature 2/3 for one red gem. Flame Bolt: red spell for one red gem,
        // 2 damage to an enemy creature or player.
        public const ulong Grunt = 0xC001, Bolt = 0xC002;

        static bool loaded;

        // Points the data path at src/, the folder that holds Resources/GameData, and loads the
        // cards through the game's own loaders beside a GameDatabase (the scene object that holds
        // the UI and rules constants). Once a test run.
        public static void Load()
        {
            if (loaded)
                return;
            loaded = true;
            EngineHost.SetPaths(DataPath(), Path.Combine(Path.GetTempPath(), "GameTests-" + Path.GetRandomFileName()));
            var database = new GameObject("GameDatabase").AddComponent<GameDatabase>();
            Object.DontDestroyOnLoad(database.gameObject);
            database.uiData = new GameDatabase.UIData();
            database.gameData = new GameData();
            Assert.NotNull(CardAbilityDatabase.Instance);
            Assert.NotNull(CardDatabase.Instance);
        }

        // src/ of this tree, found upwards from the test binaries.
        static string DataPath()
        {
            string dir = System.AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "src", "Resources", "GameData")))
                dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "src");
        }
    }

    // Playing a match through GameSimulator.ApplyAction, as the game applies actions.
    static class TestGame
    {
        public static SCard InHand(SPlayer player, ulong guid)
        {
            SCard card = player.hand.Find(c => c.CardGuid == new GUID(guid));
            Assert.NotNull(card);
            return card;
        }

        public static void Act(SGame game, SPlayer player, GameAction action)
        {
            Assert.Null(GameSimulator.ApplyAction(game, player.Index, action));
        }

        // "Ready" marks the player ready to end the turn; "Hard" ends it.
        public static void EndTurn(SGame game, SPlayer player)
        {
            Act(game, player, GameAction.BuildEndTurn(player, EndTurnStage.Ready));
            Act(game, player, GameAction.BuildEndTurn(player, EndTurnStage.Hard));
        }
    }
}
