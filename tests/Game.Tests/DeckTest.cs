using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using Xunit;

namespace Game.Tests
{
    // The deck editor's rules, through Deck.Validate and Deck.AddCardFromCollection, on the two
    // test cards (both common) with the copies per common card raised so that 40 cards fit.
    public class DeckTest
    {
        const uint CommonMax = 20;
        static readonly GUID Grunt = new GUID(TestCards.Grunt), Bolt = new GUID(TestCards.Bolt);

        // Collects what Validate reports.
        class Reports : ILog
        {
            public readonly List<string> Lines = new List<string>();
            public void Log(object message, params object[] args) { Lines.Add(message.ToString()); }
            public void LogWarning(object message, params object[] args) { Lines.Add(message.ToString()); }
            public void LogError(object message, params object[] args) { Lines.Add(message.ToString()); }
            public bool Verify(bool condition, params object[] args) { return condition; }
            public bool VerifyWarn(bool condition, params object[] args) { return condition; }
        }

        static Deck MakeDeck(params (GUID guid, uint count)[] cards)
        {
            var deck = new Deck { Name = "Test", Cards = new CardList() };
            foreach (var (guid, count) in cards)
                deck.Cards.AddCard(guid, count);
            return deck;
        }

        static CardList Collection(uint grunts, uint bolts)
        {
            var collection = new CardList();
            collection.AddCard(Grunt, grunts);
            collection.AddCard(Bolt, bolts);
            return collection;
        }

        // Runs body with the common limit at CommonMax and each test card its own base card (as the
        // card database gives them; the test cards leave baseGuid out), then puts both back.
        static void WithCommonMax(System.Action body)
        {
            TestCards.Load();
            CardData grunt = CardDatabase.Instance.GetCardData(Grunt), bolt = CardDatabase.Instance.GetCardData(Bolt);
            GUID gruntBase = grunt.baseGuid, boltBase = bolt.baseGuid;
            uint[] limits = GameDatabase.Instance.gameData.MaxCountInDeckByRarity;
            grunt.baseGuid = Grunt;
            bolt.baseGuid = Bolt;
            GameDatabase.Instance.gameData.MaxCountInDeckByRarity = new uint[] { CommonMax, 3, 2, 1 };
            try
            {
                body();
            }
            finally
            {
                GameDatabase.Instance.gameData.MaxCountInDeckByRarity = limits;
                grunt.baseGuid = gruntBase;
                bolt.baseGuid = boltBase;
            }
        }

        [Fact]
        public void ValidDeckPasses()
        {
            WithCommonMax(() =>
            {
                Deck deck = MakeDeck((Grunt, 20), (Bolt, 20));
                var log = new Reports();
                deck.Validate(log, DBID.Invalid, null, Collection(20, 20), null, false, false, new GameSettings());
                Assert.Empty(log.Lines);
                Assert.True(deck.IsStandardLegal);
                Assert.False(deck.IsPhantom);
                Assert.Equal(40u, deck.Count);
            });
        }

        // Each broken rule is reported and the deck is cut back to what the rules allow; a deck left
        // under 40 cards is not legal.
        [Theory]
        [InlineData(21u, 20u, 20u, 20u, "Count exceeds max by rarity", 20u, 20u, true)]
        [InlineData(20u, 20u, 20u, 15u, "Count exceeds collection", 20u, 15u, false)]
        [InlineData(10u, 20u, 20u, 20u, null, 10u, 20u, false)]
        public void BrokenRulesAreReported(uint grunts, uint bolts, uint ownedGrunts, uint ownedBolts, string report, uint keptGrunts, uint keptBolts, bool legal)
        {
            WithCommonMax(() =>
            {
                Deck deck = MakeDeck((Grunt, grunts), (Bolt, bolts));
                var log = new Reports();
                deck.Validate(log, DBID.Invalid, null, Collection(ownedGrunts, ownedBolts), null, false, false, new GameSettings());
                if (report == null)
                    Assert.Empty(log.Lines);
                else
                    Assert.Contains(log.Lines, line => line.Contains(report));
                Assert.Equal(keptGrunts, deck.GetCardCount(Grunt));
                Assert.Equal(keptBolts, deck.GetCardCount(Bolt));
                Assert.Equal(legal, deck.IsStandardLegal);
            });
        }

        // An unknown card is removed; a card out of the current sets is removed; unowned cards are kept
        // but mark the deck phantom where phantom decks are allowed.
        [Fact]
        public void UnknownAndUnownedCards()
        {
            WithCommonMax(() =>
            {
                var log = new Reports();
                Deck deck = MakeDeck((Grunt, 20), (Bolt, 20), (new GUID(0x9999), 1));
                deck.Validate(log, DBID.Invalid, null, Collection(20, 20), null, false, false, new GameSettings());
                Assert.Contains(log.Lines, line => line.Contains("invalid card guid"));
                Assert.Equal(0u, deck.GetCardCount(new GUID(0x9999)));
                Assert.True(deck.IsStandardLegal);

                log.Lines.Clear();
                deck = MakeDeck((Grunt, 20), (Bolt, 20));
                deck.Validate(log, DBID.Invalid, null, Collection(20, 20), null, false, false, new GameSettings { CurrentCardSets = "" });
                Assert.Contains(log.Lines, line => line.Contains("not valid in deck"));
                Assert.Equal(0u, deck.Count);

                deck = MakeDeck((Grunt, 20), (Bolt, 20));
                deck.Validate(new Reports(), DBID.Invalid, null, Collection(20, 0), null, true, false, new GameSettings());
                Assert.Equal(40u, deck.Count);
                Assert.True(deck.IsStandardLegal);
                Assert.True(deck.IsPhantom);
            });
        }

        // The editor adds a card only while both the copies per rarity and the collection allow it.
        [Fact]
        public void EditorAddsOnlyWhatTheRulesAllow()
        {
            WithCommonMax(() =>
            {
                Deck deck = MakeDeck();
                CardList collection = Collection(25, 3);
                uint inDeck;
                Assert.True(deck.AddCardFromCollection(collection, Grunt, 19, out inDeck));
                Assert.False(deck.AddCardFromCollection(collection, Grunt, 2, out inDeck));
                Assert.True(deck.AddCardFromCollection(collection, Grunt, 1, out inDeck));
                Assert.Equal(20u, inDeck);
                Assert.Equal(0u, deck.AddCard(Grunt, 1));

                Assert.True(deck.AddCardFromCollection(collection, Bolt, 2, out inDeck));
                Assert.False(deck.AddCardFromCollection(collection, Bolt, 2, out inDeck));
                Assert.True(deck.AddCardFromCollection(collection, Bolt, 1, out inDeck));
                Assert.Equal(3u, deck.GetCardCount(Bolt));
                Assert.Equal(23u, deck.Count);
            });
        }

        // A card line of an imported deck names the base card even when an alt-art variant of it (same
        // name, another set) is in the card database.
        [Fact]
        public void ImportedCardWithAVariantIsKept()
        {
            WithCommonMax(() =>
            {
                CardDatabase db = CardDatabase.Instance;
                var alt = new GUID(0xC0C001);
                db.byguid.Add(alt, db.GetCardData(Grunt).CreateVariant(new CardVariantData { guid = alt, baseCard = Grunt, set = CardSet.Test }));
                try
                {
                    Deck deck = Deck.Import("name: Test\r\n4 " + db.GetEnglishCardNameFromGuid(Grunt) + "\r\n", null);
                    Assert.Equal(4u, deck.GetCardCount(Grunt));
                }
                finally
                {
                    db.byguid.Remove(alt);
                }
            });
        }

        // Deck names: 1 to 40 characters of the allowed set; the editor's sanitizing gives a valid name.
        [Theory]
        [InlineData("My Deck 2!", true, "My Deck 2!")]
        [InlineData("", false, "")]
        [InlineData("Bad~Name\u00e9", false, "BadName")]
        [InlineData("0123456789012345678901234567890123456789x", false, "0123456789012345678901234567890123456789")]
        public void DeckNames(string name, bool valid, string sanitized)
        {
            Assert.Equal(valid, Deck.ValidateDeckName(name));
            Assert.Equal(sanitized, Deck.SanitizeDeckName(name));
            Assert.Equal(sanitized.Length > 0, Deck.ValidateDeckName(Deck.SanitizeDeckName(name)));
        }
    }
}
