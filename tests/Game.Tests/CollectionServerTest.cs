/*
 * Runs collection features end to end. Each test starts a TestServer and a TestClient bound to it,
 * logs in a fresh guest, and acts on the ClientController that the client exposes. Requests are
 * answered asynchronously, so each test runs frames with TestClient.Step until a callback or a
 * controller value changes, and only then asserts. Ask, serverDecks, retrieveDeck and saveDeck
 * wrap this send-and-wait pattern; EconomyTest also calls Ask. Grants are made with
 * server.Command, and the test then waits either for client state to change or for the server's
 * "command: grant" output before sending the next request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // Decks, the collection, crafting, relics, the gallery, portraits and cardbacks against the game
    // server stand-in, through ClientController as ApplicationInitialize creates it. A new guest
    // starts from the shipped DefaultPlayer: every collectible card at its deck maximum, a starter
    // deck, no essence.
    public class CollectionServerTest
    {
        /// <summary>
        /// The raw ids are ulong constants, so they can be wrapped in GUID or passed as the option
        /// value of SetOptionMessage.
        /// </summary>
        const ulong EmberGrunt = TestCards.Grunt, FlameBolt = TestCards.Bolt;

        // Sends a request with a fresh token through the client and runs frames until the reply.
        internal static NetMessage Ask(ClientController client, Func<ulong, NetMessage> request)
        {
            // Null means no reply has arrived yet; the Step predicate polls it.
            NetMessage reply = null;
            // The handler must be registered first, because its token is what the request is built
            // with and what routes the reply back to this handler.
            ulong token = client.RegisterMessageHandler(client, (message, context) => reply = message);
            NetMessage sent = request(token);
            client.Send(sent);
            // The text names the wait, for example "the reply to GetDeckListMessage".
            TestClient.Step(() => reply != null, "the reply to " + sent.GetType().Name);
            return reply;
        }

        // The server's deck list, fetched as getDeckListAndDo fetches it.
        static DeckList serverDecks(ClientController client)
        {
            // The reply must be a DeckListDataMessage. The method then returns client.DeckList,
            // relying on that reply having refreshed it.
            Assert.IsType<DeckListDataMessage>(Ask(client, token => new GetDeckListMessage(token)));
            return client.DeckList;
        }

        /// <summary>
        /// Loads the whole deck by id through the client and returns the client's copy; the test
        /// fails if the callback reports false.
        /// </summary>
        static Deck retrieveDeck(ClientController client, DBID id)
        {
            // Nullable, so "no callback yet" is told apart from a false result.
            bool? got = null;
            // The callback gets whether the load succeeded; Step polls got until it is set.
            client.RetrieveDeck(id, ok => got = ok);
            TestClient.Step(() => got != null, "the deck");
            Assert.True(got);
            return client.GetDeck(id);
        }

        static DBID saveDeck(ClientController client, Deck deck)
        {
            bool saved = false;
            // Reset to Invalid, so a valid id afterwards can only come from this save and not from
            // an earlier edit.
            client.LastEditedDeck = DBID.Invalid;
            client.SaveDeck(deck, () => saved = true);
            TestClient.Step(() => saved, "the deck to be saved");
            // A valid id shows that the server assigned one to the new deck.
            Assert.True(client.LastEditedDeck.IsValid);
            return client.LastEditedDeck;
        }

        // A deck made in the client is saved (the server gives it its id), equipped and deleted;
        // the server's deck list follows each step.
        [Fact]
        public void DeckIsMadeSavedEquippedAndDeleted()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController controller = client.Client;
                // CreateDeck gives a local deck with no id yet; the server assigns one at save
                // time.
                Deck deck = controller.CreateDeck("Embers");
                deck.AddCard(new GUID(EmberGrunt), 4);
                deck.AddCard(new GUID(FlameBolt), 2);
                DBID id = saveDeck(controller, deck);

                DeckList decks = serverDecks(controller);
                // The new guest's starter deck plus the new one make 2.
                Assert.Equal(2, decks.Count);
                Assert.Equal("Embers", decks.GetDeckName(id));
                // The digest counts copies: 4 grunts + 2 bolts = 6.
                Assert.Equal(6u, decks.Get(id).GetDigest().Count);
                // Reloading from the server shows that the per-card count survived the save.
                Assert.Equal(4u, retrieveDeck(controller, id).GetCardCount(new GUID(EmberGrunt)));

                controller.SetEquippedDeck(id);
                Assert.Equal(id, serverDecks(controller).Equipped);

                // DeleteDeck takes no callback. The check below relies on the server handling the
                // delete before the following list request.
                controller.DeleteDeck(id);
                decks = serverDecks(controller);
                Assert.False(decks.HasDeck(id));
                Assert.Equal(1, decks.Count);
                // Deleting the equipped deck leaves no deck equipped; the starter deck is not
                // equipped in its place.
                Assert.Equal(DBID.Invalid, decks.Equipped);
            }
        }

        // The starter deck exported as text and imported back into a new deck (as the editor's
        // import does) saves as the same cards and relics.
        [Fact]
        public void ExportedDeckImportsBack()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController controller = client.Client;
                // A new guest's equipped deck is the starter deck.
                Deck starter = retrieveDeck(controller, serverDecks(controller).Equipped);
                // Round-trips the deck through its human-readable text; Import returns null when
                // it cannot parse.
                Deck imported = Deck.Import(starter.ExportHumanReadable(), XDebug.LogInstance);
                Assert.NotNull(imported);

                Deck deck = controller.CreateDeck("Imported");
                // Clears the new deck's modifiers, so only the imported relics are on it.
                deck.ClearPlayerModifiers();
                foreach (GUID relic in imported.PlayerModifiers ?? Enumerable.Empty<GUID>())
                    deck.SetPlayerModifier(relic);
                // SetAllCards replaces the card list wholesale.
                deck.SetAllCards(imported.Cards);
                Deck saved = retrieveDeck(controller, saveDeck(controller, deck));

                // Both sides are sorted by guid value, so the comparison ignores enumeration
                // order.
                Assert.Equal(starter.OrderBy(c => c.Key.value), saved.OrderBy(c => c.Key.value));
                Assert.Equal(starter.PathPlayerModifier, saved.PathPlayerModifier);
                Assert.Equal(starter.PowerPlayerModifier, saved.PowerPlayerModifier);
            }
        }

        // The collection from the server, filtered as the collection screen filters it: a
        // search word and the rarity toggles.
        [Fact]
        public void CollectionIsFiltered()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController controller = client.Client;
                Assert.IsType<CollectionDataMessage>(Ask(controller, token => new GetCollectionMessage(token)));
                // 4 is the starting count for this card: every collectible card begins at its deck
                // maximum.
                Assert.Equal(4u, controller.Collection.GetCardCount(new GUID(EmberGrunt)));

                // Builds the filter the screen uses. ApplyFilter is fed every card in the
                // database, with ownership taken from the collection, and adds each match to
                // result.
                CardFilterResult filtered(EditorFilterFlags flags, string search)
                {
                    var filter = new FilterInfo { FilterFlags = flags, SearchString = FilterInfo.Parse(search) };
                    var result = new CardFilterResult();
                    foreach (GUID guid in CardDatabase.Instance.byguid.Keys)
                        CardFilters.ApplyFilter(CardCollectionUi.getEditorCardInfo(controller.Collection, guid), filter, result);
                    return result;
                }

                // All mana, type, rarity and cost flags set, so only the search string can narrow
                // the result.
                EditorFilterFlags all = EditorFilterFlags.AllMana | EditorFilterFlags.AllTypes | EditorFilterFlags.AllRarities | EditorFilterFlags.AllCosts;
                // Hidden cards are left out of the expected set because the filter does not list
                // them.
                var owned = controller.Collection.Select(c => c.Key).Where(g => !CardDatabase.Instance.GetCardData(g).Hide).OrderBy(g => g.value);
                Assert.Equal(owned, filtered(all, null).MatchingCards.Select(i => i.cardguid).OrderBy(g => g.value));
                // The search word "grunt" matches only the Ember Grunt card.
                Assert.Equal(new[] { new GUID(EmberGrunt) }, filtered(all, "grunt").MatchingCards.Select(i => i.cardguid));
                // Clearing ShowCommons must drop every common card from the result.
                Assert.All(filtered(all & ~EditorFilterFlags.ShowCommons, null).MatchingCards, i => Assert.NotEqual(CardRarity.Common, i.Data.rarity));
            }
        }

        // Unmaking a card gives its essence; making it back with too little essence is refused
        // and changes nothing; with enough, the card comes back and the price is taken.
        [Fact]
        public void CardIsUnmadeAndMadeWithEssence()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController controller = client.Client;
                GUID grunt = new GUID(EmberGrunt);
                CardData card = CardDatabase.Instance.GetCardData(grunt);
                // Unmake and make amounts come from the card's data; the test needs make > unmake
                // > 0.
                int unmakeValue = controller.GetUnmakeAmount(card);
                int makeCost = controller.GetMakeAmount(card);
                Assert.True(makeCost > unmakeValue && unmakeValue > 0);

                // "none" marks "not answered yet", since a null error means success.
                string error = "none";
                controller.UnmakeCard(grunt, e => error = e);
                TestClient.Step(() => error != "none", "the unmake");
                Assert.Null(error);
                // Essence starts at 0, so after unmaking it equals unmakeValue exactly.
                TestClient.Step(() => controller.Essence == unmakeValue, "the essence");
                // One copy is gone: 4 → 3.
                Assert.Equal(3u, controller.Collection.GetCardCount(grunt));

                error = "none";
                controller.MakeCard(grunt, false, false, e => error = e);
                TestClient.Step(() => error != "none", "the refused make");
                Assert.Equal("CraftingNotEnoughEssence", error);
                Assert.Equal(3u, controller.Collection.GetCardCount(grunt));

                // Grants exactly the shortfall. For example, with unmake 5 and make 20 it grants
                // 15, so essence reaches 20 = makeCost.
                server.Command("grant " + controller.AccountId.value + " Essence:" + (makeCost - unmakeValue));
                TestClient.Step(() => controller.Essence == makeCost, "the granted essence");
                error = "none";
                controller.MakeCard(grunt, false, false, e => error = e);
                // Waits for both the callback and the deducted price, leaving 0 essence.
                TestClient.Step(() => error != "none" && controller.Essence == 0, "the make");
                Assert.Null(error);
                Assert.Equal(4u, controller.Collection.GetCardCount(grunt));
                // A card made again is flagged new in the collection.
                Assert.True(controller.Collection.GetIsNew(grunt));
            }
        }

        // A relic the server gives the player shows among its paths and powers as owned, by
        // the ownership the panel reads from the player data.
        [Fact]
        public void GrantedRelicIsOwned()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController controller = client.Client;
                // Takes the first path or power relic that is not a default relic; an invalid guid
                // means none exists.
                GUID relic = CardDatabase.Instance.Relics.Paths.Concat(CardDatabase.Instance.Relics.Powers)
                    .Select(c => c.guid).FirstOrDefault(g => !CardDatabase.Instance.Relics.IsDefaultRelic(g));
                Assert.True(relic.IsValid, "the shipped cards have a relic besides the default path and power");
                // The guest must not own it yet, so the grant is what unlocks it.
                Assert.False(controller.UnlockedRelics.Contains(relic));

                server.Command("grant " + controller.AccountId.value + " " + relic.value + ":1");
                // Waiting for the server to log the grant makes sure the player data fetched next
                // already includes it.
                server.WaitForOutput("command: grant");
                controller.RetrievePlayerData(true);
                TestClient.Step(() => controller.UnlockedRelics.Contains(relic), "the relic in the player data");
                Assert.True(controller.HasRelics);
                Assert.True(controller.AllowGallery(relic));

                // The panel lists its relics owned first, without the hidden and default ones.
                RelicsData relics = CardDatabase.Instance.Relics;
                // Uses the list, paths or powers, that holds the granted relic.
                var listed = new List<CardData>(relics.Paths.Any(c => c.guid == relic) ? relics.Paths : relics.Powers);
                RelicSelectionScroll.SortOwnedRelics(listed, controller.UnlockedRelics);
                // After sorting, the first visible non-default entry must be the granted relic,
                // the only non-default relic the guest owns.
                Assert.Equal(relic, listed.First(c => !c.Hide && !relics.IsDefaultRelic(c.guid)).guid);
            }
        }

        // The gallery's full-size art comes from the server (a blank placeholder) and is kept
        // on disk; the second time it is read from there.
        [Fact]
        public void GalleryArtIsFetchedAndCached()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                // Picks the first framing whose art has data in ArtDatabase.
                GUID framing = ArtDatabase.Instance.FramingByGuid.Keys.First(f => ArtDatabase.Instance.GetArtData(ArtDatabase.Instance.FramingByGuid[f].art) != null);
                // GalleryFullArt needs GalleryArt with a material and a LerpToggle, plus a target
                // renderer; these objects supply just that.
                var gallery = new GameObject("Gallery").AddComponent<GalleryController>();
                gallery.GalleryArt = new GameObject("GalleryArt").AddComponent<MeshRenderer>();
                gallery.GalleryArt.material = new Material((Shader)null);
                gallery.GalleryArt.gameObject.AddComponent<LerpToggle>();
                var art = new GameObject("Art").AddComponent<MeshRenderer>();
                art.material = new Material((Shader)null);
                // GalleryFullArt is a private instance coroutine, so it is reached by reflection.
                MethodInfo fullArt = typeof(GalleryController).GetMethod("GalleryFullArt", BindingFlags.Instance | BindingFlags.NonPublic);
                try
                {
                    bool done = false;
                    // Wraps the inner coroutine so done turns true only after it finishes.
                    IEnumerator fetch()
                    {
                        yield return gallery.StartCoroutine((IEnumerator)fullArt.Invoke(gallery, new object[] { framing, art, false }));
                        done = true;
                    }
                    gallery.StartCoroutine(fetch());
                    TestClient.Step(() => done, "the gallery art");
                    Assert.NotNull(gallery.GalleryArt.material.mainTexture);
                    string cache = Path.Combine(Application.persistentDataPath, "Gallery");
                    // The cache counts only once a non-empty .dat file exists under
                    // persistentDataPath/Gallery.
                    TestClient.Step(() => Directory.Exists(cache) && Directory.EnumerateFiles(cache, "*.dat", SearchOption.AllDirectories).Any(f => new FileInfo(f).Length > 0), "the art on disk");
                    // Records how many gallery GETs the server logged after the first fetch.
                    int gets = server.Output.Count(l => l.Contains("GET /gallery/"));

                    done = false;
                    // Clearing the texture makes the next assert prove the second fetch set it
                    // again.
                    gallery.GalleryArt.material.mainTexture = null;
                    gallery.StartCoroutine(fetch());
                    TestClient.Step(() => done, "the gallery art again");
                    Assert.NotNull(gallery.GalleryArt.material.mainTexture);
                    // An unchanged GET count shows the second fetch was served from disk.
                    Assert.Equal(gets, server.Output.Count(l => l.Contains("GET /gallery/")));
                }
                finally
                {
                    // The objects are destroyed immediately, so later tests in the same run do not
                    // find them.
                    UnityEngine.Object.DestroyImmediate(gallery.gameObject);
                    UnityEngine.Object.DestroyImmediate(art.gameObject);
                }
            }
        }

        // A portrait the player has not unlocked is refused; one it has is set.
        [Fact]
        public void PortraitIsChosen()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController controller = client.Client;
                // The first portrait that is neither unlocked by default nor hidden.
                PlayerPortraitData locked = WorldDatabase.Instance.GetPlayerPortraits().First(p => !p.DefaultUnlocked && !p.Hidden);
                GUID start = controller.PlayerData.Portrait;

                NetMessage reply = null;
                // True means the request was sent; the reply arrives later through the callback.
                Assert.True(controller.ChangePlayerProfile(locked.Portrait, r => reply = r));
                TestClient.Step(() => reply != null, "the refused portrait");
                Assert.IsType<ErrorMessage>(reply);
                // A refused change leaves the player's portrait as it was.
                Assert.Equal(start, controller.PlayerData.Portrait);

                server.Command("grant " + controller.AccountId.value + " " + locked.Portrait.value + ":1");
                server.WaitForOutput("command: grant");
                reply = null;
                Assert.True(controller.ChangePlayerProfile(locked.Portrait, r => reply = r));
                TestClient.Step(() => reply != null, "the portrait");
                // Once granted, the server answers with the profile data, and the player data
                // takes the new portrait.
                Assert.IsType<SetPlayerProfileDataMessage>(reply);
                Assert.Equal(locked.Portrait, controller.PlayerData.Portrait);
            }
        }

        // A cardback and the favourite card chosen as the selection screens send them; the
        // server keeps them and echoes them, and decks that showed the old cardback follow.
        [Fact]
        public void CardbackAndFavouriteCardAreChosen()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController controller = client.Client;
                // A background-type cardback the guest does not own and that is not hidden.
                CardbackData locked = WorldDatabase.Instance.GetCardbacks().First(c => c.Type == CardbackType.Background && !c.DefaultUnlocked && !c.Hidden);
                DeckCardback start = controller.PlayerData.FavoriteCardback;

                // The option value is the cardback guid cast to long; a locked cardback gets an
                // ErrorMessage.
                Assert.IsType<ErrorMessage>(Ask(controller, token => new SetOptionMessage(token, "favcardbackmaterial", (long)locked.Guid.value)));
                Assert.Equal(start, controller.PlayerData.FavoriteCardback);

                server.Command("grant " + controller.AccountId.value + " " + locked.Guid.value + ":1");
                server.WaitForOutput("command: grant");
                Assert.IsType<SetOptionMessage>(Ask(controller, token => new SetOptionMessage(token, "favcardbackmaterial", (long)locked.Guid.value)));
                // Only the background changes; the trim of the previous favourite is kept.
                Assert.Equal(locked.Guid, controller.PlayerData.FavoriteCardback.CardbackBackground);
                Assert.Equal(start.CardbackTrim, controller.PlayerData.FavoriteCardback.CardbackTrim);

                // The favourite card is set the same way, with the card's raw id as the value.
                Assert.IsType<SetOptionMessage>(Ask(controller, token => new SetOptionMessage(token, "favcard", (long)EmberGrunt)));
                Assert.Equal(new GUID(EmberGrunt), controller.PlayerData.FavoriteCard);

                DeckList decks = serverDecks(controller);
                // The equipped starter deck now reports the new background on its cardback.
                Assert.Equal(locked.Guid, retrieveDeck(controller, decks.Equipped).Cardback.CardbackBackground);
            }
        }
    }
}
