using System.IO;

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

        // Writes the four database files under dataPath/Resources/GameData/.
        public static void Write(string dataPath)
        {
            string dir = Path.Combine(dataPath, "Resources", "GameData");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "CardAbilityDb.json"), Abilities);
            File.WriteAllText(Path.Combine(dir, "CardDb.json"), Cards);
            File.WriteAllText(Path.Combine(dir, "CardVariantDb.json"), @"{ ""data"": [] }");
            File.WriteAllText(Path.Combine(dir, "RelicDb.json"), @"{ ""data"": [] }");
        }
    }
}
