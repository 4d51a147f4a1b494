using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using Xunit;

namespace Game.Tests
{
    // Saved data of an earlier "$version" is raised to XVersion.Current by the converters the client
    // registers (GameVersioning.Init), keeping its data.
    public class VersioningTest
    {
        static readonly GUID Grunt = new GUID(TestCards.Grunt), Bolt = new GUID(TestCards.Bolt);

        // A deck read back checks its art against the art database: the shipped cards, the
        // converters, and the shipped art tables (ArtDb, FramingDb, IntroDb) loaded by ArtDatabase.
        static bool loaded;

        static void Load()
        {
            TestCards.Load();
            GameVersioning.Init();
            if (loaded)
                return;
            loaded = true;
            ArtDatabase.Instantiate();
        }

        // A deck as saved before version 1: lowercase names, cards as a bare dictionary of lowercase
        // card infos, no id, the old flags and win/loss counts.
        const string DeckV0 = @"{ ""$version"": 0, ""name"": ""Old \""Deck\"" \u00e9\t"", ""flags"": 0, ""W"": 3, ""L"": 1, ""T"": 0,
  ""LastUsed"": 1234, ""playerModifiers"": [],
  ""cards"": { ""0xC001"": { ""cardguid"": ""0xC001"", ""count"": 3 }, ""0xC002"": { ""cardguid"": ""0xC002"", ""count"": 2 } } }";

        [Fact]
        public void OldDeckIsUpgradedWithItsData()
        {
            Load();
            Deck deck;
            string error;
            Assert.True(Json.Parse(DeckV0, out deck, out error, Json.PersistenceReadFlags), error);
            Assert.Equal("Old \"Deck\" \u00e9\t", deck.Name);
            Assert.Equal(1234, deck.LastUsed);
            Assert.True(deck.Dbid.IsValid);
            Assert.Equal(3u, deck.GetCardCount(Grunt));
            Assert.Equal(2u, deck.GetCardCount(Bolt));
            Assert.Equal(5u, deck.Count);

            // written again, it is data of the current version that reads back the same
            string saved = Json.Write(deck, Json.PersistenceFlags);
            Assert.Equal(XVersion.Current, Json.ParseVersion(saved, out error));
            Deck again;
            Assert.True(Json.Parse(saved, out again, out error, Json.PersistenceReadFlags), error);
            Assert.Equal(deck.Dbid, again.Dbid);
            Assert.Equal(5u, again.Count);
        }

        // The old flags are optional: a deck of version 0 saved without them is upgraded too.
        [Fact]
        public void OldDeckWithoutFlagsIsUpgraded()
        {
            Load();
            Deck deck;
            string error;
            Assert.True(Json.Parse(DeckV0.Replace(@"""flags"": 0, ", ""), out deck, out error, Json.PersistenceReadFlags), error);
            Assert.Equal(5u, deck.Count);
        }

        // A deck list of version 18 holds decks with win/loss counts, dropped at 19.
        [Fact]
        public void OldDeckListIsUpgradedWithItsDecks()
        {
            Load();
            const string json = @"{ ""$version"": 18, ""Equipped"": ""0x77"", ""Decks"": [
  { ""Dbid"": ""0x77"", ""Name"": ""A"", ""W"": 5, ""L"": 2, ""T"": 1, ""Cards"": { ""Cards"": { ""0xC001"": { ""CardGuid"": ""0xC001"", ""Count"": 4 } } } } ] }";
            DeckList list;
            string error;
            Assert.True(Json.Parse(json, out list, out error, Json.PersistenceReadFlags), error);
            Assert.Equal(new DBID(0x77), list.Equipped);
            Deck deck = Assert.Single(list.Decks);
            Assert.Equal("A", deck.Name);
            Assert.Equal(4u, deck.GetCardCount(Grunt));
        }

        // A player's save of version 17: counters dropped on the way are gone, the decks keep their
        // cards, and the collection's counts become one card id each (version 39).
        [Fact]
        public void OldPlayerSaveIsUpgradedWithItsData()
        {
            Load();
            const string json = @"{ ""$version"": 17, ""Gold"": 100, ""Level"": 7, ""Ka"": 5, ""DeckIdCounter"": 3, ""TrickleGoldDay"": 1,
  ""DailyWinsDay"": 2, ""collection"": { ""Cards"": { ""0xC001"": { ""CardGuid"": ""0xC001"", ""Count"": 3 } } },
  ""decks"": [ { ""Dbid"": ""0x77"", ""Name"": ""A"", ""W"": 1, ""L"": 0, ""T"": 0,
    ""Cards"": { ""Cards"": { ""0xC002"": { ""CardGuid"": ""0xC002"", ""Count"": 2 } } } } ] }";
            PlayerSaveData save;
            string error;
            Assert.True(Json.Parse(json, out save, out error, Json.PersistenceReadFlags), error);
            Assert.Equal(100, save.Gold);
            Assert.Equal(7, save.Level);
            Assert.Equal(0, save.Ka);
            Assert.Equal(3u, save.collection.GetCardCount(Grunt));
            Assert.Equal(3, new HashSet<DBID>(save.collection.Cards[Grunt]).Count);
            Deck deck = Assert.Single(save.decks);
            Assert.Equal(new DBID(0x77), deck.Dbid);
            Assert.Equal(2u, deck.GetCardCount(Bolt));
        }

        // Data newer than this client knows is read as it is.
        [Fact]
        public void NewerDeckIsReadAsItIs()
        {
            Load();
            Deck deck;
            string error;
            Assert.True(Json.Parse(@"{ ""$version"": 41, ""Name"": ""New"" }", out deck, out error, Json.PersistenceReadFlags), error);
            Assert.Equal("New", deck.Name);
        }

        // Data the converters cannot raise is an error, not a half-read object; current data with an
        // old field is an error too (the field is not silently dropped).
        [Theory]
        [InlineData(@"{ ""$version"": 0, ""flags"": 0, ""cards"": {} }", "from version 0")]
        [InlineData(@"{ ""$version"": 0, ""name"": ""x"", ""flags"": 0, ""cards"": { ""0xC001"": { ""count"": 3 } } }", "from version 0")]
        [InlineData(@"{ ""$version"": 40, ""Name"": ""x"", ""W"": 1 }", "W")]
        public void UnconvertibleDeckIsAnError(string json, string reported)
        {
            Load();
            Deck deck;
            string error;
            Assert.False(Json.Parse(json, out deck, out error, Json.PersistenceReadFlags));
            Assert.Contains(reported, error);
        }
    }
}
