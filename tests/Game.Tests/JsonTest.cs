/*
 * Exercises the game's JSON layer through Json.Parse, Json.Write and CRC32.AddObject. It covers a
 * data table loaded through its own loader, parse errors logged with line and column, the rule on
 * unknown fields, round trips of a network message and a player record under each write-flag set,
 * and the text forms of ids, enums and flags. WithDataFile points the engine's data paths at a
 * throwaway folder for the length of one load and restores them afterwards. The table tests
 * therefore read only the JSON they write themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using Xunit;
using MatchType = BrisaTec.Ccg.MatchType;

namespace Game.Tests
{
    // The JSON the game data, the network and the saves rest on (BrisaTec.Util.Json, CRC32).
    public class JsonTest
    {
        /// <summary>
        /// Two Breadcrumb missions, where 0x5002 names 0x5001 in FollowedByGuid, and one Elite
        /// mission. The loader's post-processing is expected to build BreadcrumbUnlock and
        /// EliteMissions from them.
        /// </summary>
        const string Missions = @"{ ""ByGuid"": {
  ""0x5001"": { ""Guid"": ""0x5001"", ""Name"": ""Win3"", ""Type"": ""Breadcrumb"", ""UnlockLevel"": 10, ""Threshold"": 3 },
  ""0x5002"": { ""Guid"": ""0x5002"", ""Name"": ""Play5"", ""Type"": ""Breadcrumb"", ""UnlockLevel"": 5,
    ""ExclusiveTags"": [ ""a"", ""b"" ], ""FollowedByGuid"": [ ""0x5001"" ] },
  ""0x5003"": { ""Guid"": ""0x5003"", ""Name"": ""Elite"", ""Type"": ""Elite"", ""MaxEliteLevel"": 7 }
} }";

        // A game data table is read from Resources/GameData by its own loader with its fields, its
        // post-processing and a checksum that leaves out the [OmitFromChecksum] fields.
        [Fact]
        public void GameDataTableLoadsWithItsFields()
        {
            // LoadFromResource leaves its table as the singleton's pending instance: cleared after, so
            // the singleton still loads its own.
            DailyMissionDatabase db = WithDataFile("DailyMissionDb", Missions, () =>
            {
                try
                {
                    return DailyMissionDatabase.LoadFromResource();
                }
                finally
                {
                    // This sits in finally so that the pending instance is cleared even when the
                    // load throws.
                    MTSingleton<DailyMissionDatabase>.setPendingInstance(null);
                }
            });

            // All three keys, written as "0x…" text, come back as GUIDs.
            Assert.Equal(3, db.ByGuid.Count);
            DailyMissionData play = db.ByGuid[new GUID(0x5002)];
            Assert.Equal("Play5", play.Name);
            Assert.Equal(5, play.UnlockLevel);
            Assert.Equal(new HashSet<string> { "a", "b" }, play.ExclusiveTags);
            Assert.Contains(new GUID(0x5001), play.FollowedByGuid);
            Assert.Equal(3, db.ByGuid[new GUID(0x5001)].Threshold);
            // The expected order is 0x5002 then 0x5001, which is not the order the file lists them
            // in. 0x5002 has the lower UnlockLevel and is the one that names 0x5001 as its
            // follower.
            Assert.Equal(new[] { new GUID(0x5002), new GUID(0x5001) }, db.BreadcrumbUnlock);
            Assert.Equal("Elite", Assert.Single(db.EliteMissions).Name);

            uint checksum = db.checksum;
            Assert.NotEqual(0u, checksum);
            // Overwriting the stored checksum and recomputing the same value shows that the
            // checksum field is left out of its own sum.
            db.checksum = 1;
            Assert.Equal(checksum, CRC32.AddObject(db));
            // A change to one nested mission's field, by contrast, moves the checksum.
            play.Threshold = 9;
            Assert.NotEqual(checksum, CRC32.AddObject(db));
        }

        // A malformed table is reported with its line and column, to the log; the caller goes on.
        [Theory]
        [InlineData("{ \"ByGuid\": {\n  \"0x5001\": { \"Guid\": \"0x5001\"\n    \"Name\": \"x\" } } }", "line 3 column 5")]
        [InlineData("{ \"ByGuid\": {\n  \"0x5001\": { \"Guid\": \"0x5001\",\n \"MinLevel\": \"many\" } } }", "line 3 column 14")]
        [InlineData("{ \"ByGuid\": {\n  \"0x5001\": { \"MinLevel\":\n  \"many\" } } }", "line 3 column 3")]
        [InlineData("{ \"ByGuid\": {\n  \"0x5001\": { \"Name\": \"unterminated } } }", "line 2 column 23")]
        public void MalformedTableIsReportedWithLineAndColumn(string json, string where)
        {
            // The loader reports to Unity's log rather than to its caller, so errors are gathered
            // from there.
            var errors = new List<string>();
            Application.LogCallback collect = (text, stack, type) => { if (type == LogType.Error) errors.Add(text); };
            Application.logMessageReceived += collect;
            try
            {
                WithDataFile("DailyMissionDb", json, () => Json.FromJsonResouceFile<DailyMissionDatabase>("DailyMissionDb"));
            }
            finally
            {
                // Unhooked in finally so that a throwing load does not leave the callback
                // collecting later tests' errors.
                Application.logMessageReceived -= collect;
            }
            Assert.True(errors.Exists(e => e.Contains("DailyMissionDb") && e.Contains(where)), string.Join("\n", errors));
        }

        // An unknown field is an error that names it, unless the reader ignores extra fields.
        [Fact]
        public void UnknownFieldIsAnErrorUnlessIgnored()
        {
            const string json = "{ \"Name\": \"x\", \"Bogus\": 3, \"MinLevel\": 4 }";
            DailyMissionData data;
            string error;
            // GameDataReadFlags alone rejects the extra field, and the error text names it.
            Assert.False(Json.Parse(json, out data, out error, Json.GameDataReadFlags));
            Assert.Contains("Bogus", error);

            // With IgnoreExtraFields added, the same text parses, and the known fields on either
            // side of Bogus are still read.
            Assert.True(Json.Parse(json, out data, out error, Json.GameDataReadFlags | Json.OptionFlags.IgnoreExtraFields));
            Assert.Equal("x", data.Name);
            Assert.Equal(4, data.MinLevel);
        }

        // A message goes out and comes back as its own type ("$type") with its token, enum, id and flags,
        // as the client sends and reads them (Json.Write<NetMessage> / Json.Parse<NetMessage>).
        [Fact]
        public void MessageRoundTripKeepsTypeAndFields()
        {
            // Token and DeckId both exceed 32 bits, so the round trip also checks that 64-bit
            // values survive.
            var sent = new EnterMatchmakingQueue_ClFe(0x1234567890UL, MatchType.Ranked, new DBID(0xabcdef012345UL), MatchFlags.AllowAi | MatchFlags.QMode);
            // Written as the base type NetMessage, so the output carries the "$type" that the
            // reader needs to pick the concrete class.
            string json = Json.Write<NetMessage>(sent, Json.MessageFlags);
            Assert.Contains("\"$type\":\"BrisaTec.Ccg.EnterMatchmakingQueue_ClFe\"", json);
            // A DBID goes out as quoted lower-case hex.
            Assert.Contains("\"DeckId\":\"0xabcdef012345\"", json);

            NetMessage read;
            // Parsing into a NetMessage variable relies on "$type" to build an
            // EnterMatchmakingQueue_ClFe.
            Assert.True(Json.Parse(json, out read, Json.MessageReadFlags));
            var got = Assert.IsType<EnterMatchmakingQueue_ClFe>(read);
            Assert.Equal(EMessage.EnterMatchmakingQueue, got.EMessage);
            Assert.Equal(sent.Token, got.Token);
            Assert.Equal(MatchType.Ranked, got.MatchType);
            Assert.Equal(sent.DeckId, got.DeckId);
            Assert.Equal(MatchFlags.AllowAi | MatchFlags.QMode, got.MatchFlags);
        }

        // A record with ids, a dictionary, lists, a nested object, [OmitIfDefault] and [DoNotTransmit]
        // fields: read back equal (checksum too), with the no-transmission fields left out under Transmit.
        [Fact]
        public void RecordRoundTripKeepsDataAndChecksum()
        {
            // The values test the writer's edge cases: a name with quotes, a backslash, a
            // non-ASCII letter and a newline; a negative MMR; and a GUID with every bit set.
            var setup = new PlayerSetup
            {
                id = new DBID(0x123456789abcUL), flags = PlayerSetupFlags.Developer | PlayerSetupFlags.Champion,
                name = "Ann \"the\" \\ \u00e9\n", mobGuid = new GUID(0x2001), RP = 1500, MMR = -3,
                CardBurnStyle = CardBurnStyle.AddToLibraryBottom,
                phantom = new Dictionary<GUID, uint> { { new GUID(0x2002), 2 }, { new GUID(0x2001), 1 } },
                deckOrdered = new List<GUID> { new GUID(0x2001), new GUID(0x2002) },
                deck = new List<CardCount> { new CardCount(new GUID(0x2001), 3), new CardCount(new GUID(0x2002), 4) },
                cardback = new DeckCardback { CardbackBackground = new GUID(0x7001), CardbackTrim = new GUID(0xffffffffffffffffUL) },
            };

            PlayerSetup copy;
            // Both write-flag sets must read back under PersistenceReadFlags with each checked
            // field intact and an equal checksum.
            foreach (var flags in new[] { Json.MessageFlags, Json.PersistenceFlags })
            {
                Assert.True(Json.Parse(Json.Write(setup, flags), out copy, Json.PersistenceReadFlags));
                Assert.Equal(setup.id, copy.id);
                Assert.Equal(setup.flags, copy.flags);
                Assert.Equal(setup.name, copy.name);
                Assert.Equal(setup.mobGuid, copy.mobGuid);
                Assert.Equal(1500, copy.RP);
                Assert.Equal(-3, copy.MMR);
                Assert.Equal(CardBurnStyle.AddToLibraryBottom, copy.CardBurnStyle);
                Assert.Equal(setup.phantom, copy.phantom);
                Assert.Equal(setup.deckOrdered, copy.deckOrdered);
                Assert.Equal(new GUID(0x2002), copy.deck[1].cardguid);
                Assert.Equal(4u, copy.deck[1].count);
                Assert.Equal(setup.cardback.CardbackBackground, copy.cardback.CardbackBackground);
                Assert.Equal(setup.cardback.CardbackTrim, copy.cardback.CardbackTrim);
                Assert.Equal(CRC32.AddObject(setup), CRC32.AddObject(copy));
            }

            // Under MessageToClientFlags the [DoNotTransmit] fields RP and MMR are not written, so
            // they read back as 0, while phantom still arrives whole.
            string sent = Json.Write(setup, Json.MessageToClientFlags);
            Assert.DoesNotContain("\"RP\"", sent);
            Assert.DoesNotContain("\"MMR\"", sent);
            Assert.True(Json.Parse(sent, out copy, Json.MessageReadFlags));
            Assert.Equal(0, copy.RP);
            Assert.Equal(setup.phantom, copy.phantom);

            // Flags 0 and ShuffleIntoLibrary are the values the writer treats as default, so
            // neither key appears in the output.
            setup.flags = 0;
            setup.CardBurnStyle = CardBurnStyle.ShuffleIntoLibrary;
            string plain = Json.Write(setup, Json.MessageFlags);
            Assert.DoesNotContain("\"flags\"", plain);
            Assert.DoesNotContain("\"CardBurnStyle\"", plain);
            // copy still holds the old flags and CardBurnStyle, so its checksum now differs from
            // setup's.
            Assert.NotEqual(CRC32.AddObject(setup), CRC32.AddObject(copy));
        }

        // Ids are read from "0x…" hex or decimal, quoted or bare; enums by name, flags as "A|B".
        [Theory]
        [InlineData("{\"id\":\"0x3039\"}", 12345UL, (PlayerSetupFlags)0)]
        [InlineData("{\"id\":\"12345\"}", 12345UL, (PlayerSetupFlags)0)]
        [InlineData("{\"id\":12345}", 12345UL, (PlayerSetupFlags)0)]
        [InlineData("{\"id\":\"0xFFFFFFFFFFFFFFFF\",\"flags\":\"Developer|Champion\"}", ulong.MaxValue, PlayerSetupFlags.Developer | PlayerSetupFlags.Champion)]
        [InlineData("{\"flags\":\"QMode\"}", 0UL, PlayerSetupFlags.QMode)]
        [InlineData("{\"flags\":6}", 0UL, PlayerSetupFlags.QMode | PlayerSetupFlags.Champion)]
        public void IdsAndFlagsAreReadFromTheirTextForms(string json, ulong id, PlayerSetupFlags flags)
        {
            PlayerSetup setup;
            string error;
            // Parse without flags uses its defaults. For example, 0x3039 is 12345, and flags 6
            // reads as QMode | Champion, so a numeric flags value is accepted as well as names.
            Assert.True(Json.Parse(json, out setup, out error), error);
            Assert.Equal(new DBID(id), setup.id);
            Assert.Equal(flags, setup.flags);
        }

        [Theory]
        [InlineData("{\"id\":\"0xZZ\"}")]
        [InlineData("{\"id\":\"-1\"}")]
        [InlineData("{\"flags\":\"Developer|Nobody\"}")]
        [InlineData("{\"CardBurnStyle\":\"Sideways\"}")]
        public void MalformedIdsAndEnumsAreErrors(string json)
        {
            PlayerSetup setup;
            string error;
            Assert.False(Json.Parse(json, out setup, out error));
            Assert.Contains("line 1", error);
        }

        // Writes name.json under a fresh Resources/GameData folder, runs load with the data path
        // there, then puts the paths back and removes the folder.
        static T WithDataFile<T>(string name, string json, Func<T> load)
        {
            // Saved before anything changes, so the finally block can restore them.
            string dataPath = Application.dataPath, persistentPath = Application.persistentDataPath;
            // A random folder name keeps repeated or concurrent runs apart.
            string dir = Path.Combine(Path.GetTempPath(), "JsonTest-" + Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(dir, "Resources", "GameData"));
            File.WriteAllText(Path.Combine(dir, "Resources", "GameData", name + ".json"), json);
            // Both the data path and the persistent path point at the folder, which is where the
            // loader looks for Resources/GameData.
            EngineHost.SetPaths(dir, dir);
            try
            {
                return load();
            }
            finally
            {
                // The paths are restored and the folder is deleted even if load throws.
                EngineHost.SetPaths(dataPath, persistentPath);
                Directory.Delete(dir, true);
            }
        }
    }
}
