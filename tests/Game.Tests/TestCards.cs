using System.IO;
using BrisaTec;
using BrisaTec.Ccg;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // The card data of the match test, written as the game's resource files (Resources/GameData/*.json).
    static class TestCards
    {
        public const ulong Grunt = 0x2001, Bolt = 0x2002;

        const string Abilities = @"{ ""byguid"": {
  ""0x1001"": { ""guid"": ""0x1001"", ""name"": ""TestDamage"", ""triggerFlags"": ""CastSpell"",
    ""targetFlags"": ""Opponent|Creature|Player"",
    ""effects"": [ { ""effectType"": ""Damage"", ""effectTargetFlags"": ""Opponent|Creature|Player"" } ] }
} }";

        const string Cards = @"{ ""byguid"": {
  ""0x2001"": { ""guid"": ""0x2001"", ""type"": ""Creature"", ""name"": ""TestGrunt"", ""attack"": 2, ""health"": 3,
    ""cost"": [0,0,1,0,0,0,1], ""burn"": ""Red"", ""flags"": ""IsBurnable"", ""tags"": [], ""Abilities"": [] },
  ""0x2002"": { ""guid"": ""0x2002"", ""type"": ""Spell"", ""name"": ""TestBolt"",
    ""cost"": [0,0,1,0,0,0,1], ""burn"": ""Red"", ""flags"": ""IsBurnable"", ""tags"": [],
    ""AbilityTriggers"": ""CastSpell"",
    ""Abilities"": [ { ""guid"": ""0x1001"", ""cardguid"": ""0x2002"",
      ""values"": [ { ""String"": ""2"", ""EvalLong"": { ""$type"": ""BrisaTec.Ccg.EvalConstant`1[System.Int64]"", ""Value"": 2 } } ] } ] }
} }";

        static bool loaded;

        // Loads the cards through the game's own loaders, from files in a temporary data folder, beside a
        // GameDatabase (the scene object that holds the UI and rules constants). Once a test run.
        public static void Load()
        {
            if (loaded)
                return;
            loaded = true;
            string dataPath = Path.Combine(Path.GetTempPath(), "GameTests-" + Path.GetRandomFileName());
            Write(dataPath);
            EngineHost.SetPaths(dataPath, dataPath);
            var database = new GameObject("GameDatabase").AddComponent<GameDatabase>();
            Object.DontDestroyOnLoad(database.gameObject);
            database.uiData = new GameDatabase.UIData();
            database.gameData = new GameData();
            Assert.NotNull(CardAbilityDatabase.Instance);
            Assert.NotNull(CardDatabase.Instance);
            Directory.Delete(dataPath, true);
        }

        // Writes the four database files under dataPath/Resources/GameData/.
        static void Write(string dataPath)
        {
            string dir = Path.Combine(dataPath, "Resources", "GameData");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "CardAbilityDb.json"), Abilities);
            File.WriteAllText(Path.Combine(dir, "CardDb.json"), Cards);
            File.WriteAllText(Path.Combine(dir, "CardVariantDb.json"), @"{ ""data"": [] }");
            File.WriteAllText(Path.Combine(dir, "RelicDb.json"), @"{ ""data"": [] }");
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
