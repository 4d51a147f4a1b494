// Stands in for the game server: the player's decks, card collection, crafting, portrait and
// favourite options, and the gallery's full-size art (a blank placeholder: the art is not part of
// these files). State lives in the account's PlayerData; decks are checked with the game's own deck
// rules (Deck.Validate) and crafting costs come from GameSettings' crafting multipliers.
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    public partial class Server
    {
        partial void RegisterCollection()
        {
            On<GetDeckListMessage>(onGetDeckList);
            On<GetDeckMessage>(onGetDeck);
            On<GetAllDecksMessage>(onGetAllDecks);
            On<GetCollectionMessage>(onGetCollection);
            On<SaveDeckMessage_ClFe>(onSaveDeck);
            On<SetEquippedDeckMessage>(onSetEquippedDeck);
            On<DeleteDeckMessage>(onDeleteDeck);
            On<ClearDeckRecordMessage>(onClearDeckRecord);
            On<ClearNewCardsMessage>(onClearNewCards);
            On<SetPlayerProfileDataMessage>(onSetPlayerProfileData);
            On<SetHintMessage>(onSetHint);
            On<MakeCard_ClFe>(onMakeCard);
            On<UnmakeCard_ClFe>(onUnmakeCard);
            On<AutoUnmake_ClFe>(onAutoUnmake);
        }

        /// <summary>
        /// The account's player data with the parts this file works on present.
        /// </summary>
        static PlayerData collectionData(Session session)
        {
            PlayerData data = session.Account.Data;
            if (data.Collection == null)
            {
                data.Collection = new CardCollection();
            }
            if (data.DeckList == null)
            {
                data.DeckList = new DeckList();
            }
            return data;
        }

        /// <summary>
        /// A deck as the deck list carries it: its digest, without the cards (GetDeck sends those).
        /// </summary>
        static Deck digestOf(Deck deck)
        {
            DeckDigest digest = deck.GetDigest();
            return new Deck(deck.Dbid, deck.Name, deck.Art, deck.Cardback, deck.LastUsed, deck.LastModified, digest.Count, deck.Flags,
                digest.PathCard, digest.PowerCard, digest.CardColorFlags, deck.Record);
        }

        void onGetDeckList(Session session, GetDeckListMessage message)
        {
            PlayerData data = collectionData(session);
            var list = new DeckList { Equipped = data.DeckList.Equipped };
            foreach (Deck deck in data.DeckList.Decks)
            {
                list.Decks.Add(digestOf(deck));
            }
            session.Send(new DeckListDataMessage(message.Token, list));
        }

        void onGetDeck(Session session, GetDeckMessage message)
        {
            Deck deck = collectionData(session).DeckList.Get(message.Dbid);
            if (deck == null)
            {
                session.Error(message, Globals.NotFoundErrorKey);
                return;
            }
            session.Send(new DeckDataMessage(deck) { Token = message.Token });
        }

        void onGetAllDecks(Session session, GetAllDecksMessage message)
        {
            var decks = new List<Deck>();
            foreach (Deck deck in collectionData(session).DeckList.Decks)
            {
                if (message.Known == null || !message.Known.Contains(deck.Dbid))
                {
                    decks.Add(deck);
                }
            }
            session.Send(new AllDecksDataMessage(message.Token, decks));
        }

        void onGetCollection(Session session, GetCollectionMessage message)
        {
            session.Send(new CollectionDataMessage(message.Token, collectionData(session).Collection));
        }

        void onSaveDeck(Session session, SaveDeckMessage_ClFe message)
        {
            PlayerData data = collectionData(session);
            Deck deck = message.Deck;
            if (deck == null || !Deck.ValidateDeckName(deck.Name))
            {
                session.Error(message, Globals.ErrorInvalidDeck);
                return;
            }
            Deck stored = deck.Dbid != DBID.Invalid ? data.DeckList.Get(deck.Dbid) : null;
            if (deck.Dbid != DBID.Invalid && (stored == null || stored.IsFeatured))
            {
                session.Error(message, Globals.NotFoundErrorKey);
                return;
            }
            if (stored == null)
            {
                deck.Dbid = DBID.Generate(DBID.Class.Deck);
            }
            else
            {
                deck.Record = stored.Record;
                deck.LastUsed = stored.LastUsed;
            }
            deck.Validate(XDebug.LogInstance, data.AccountId, data, null, null, true, false, GameSettings);
            deck.LastModified = XTime.Seconds;
            data.SetDeck(deck);
            session.Send(new SaveDeckMessage_FeCl(message.Token, deck.Dbid));
        }

        void onSetEquippedDeck(Session session, SetEquippedDeckMessage message)
        {
            PlayerData data = collectionData(session);
            Deck deck = data.DeckList.Get(message.DeckId);
            if (deck == null)
            {
                session.Error(message, Globals.NotFoundErrorKey);
                return;
            }
            data.DeckList.Equipped = data.CurrentDeck = message.DeckId;
            session.Send(new SetEquippedDeckMessage(message.Token, message.DeckId));
        }

        void onDeleteDeck(Session session, DeleteDeckMessage message)
        {
            PlayerData data = collectionData(session);
            Deck deck = data.DeckList.Get(message.DeckId);
            if (deck == null || deck.IsFeatured)
            {
                session.Error(message, Globals.NotFoundErrorKey);
                return;
            }
            data.DeckList.Remove(message.DeckId);
            data.CurrentDeck = data.DeckList.Equipped;
        }

        void onClearDeckRecord(Session session, ClearDeckRecordMessage message)
        {
            Deck deck = collectionData(session).DeckList.Get(message.DeckId);
            if (deck == null)
            {
                session.Error(message, Globals.NotFoundErrorKey);
                return;
            }
            deck.Record = null;
            session.Send(new ClearDeckRecordMessage(message.Token, message.DeckId));
        }

        void onClearNewCards(Session session, ClearNewCardsMessage message)
        {
            PlayerData data = collectionData(session);
            data.Collection.ClearNew();
            data.SetFlag(PlayerDataStatusFlags.HasNewCards, false);
        }

        /// <summary>
        /// The hints the player has seen (the deck editor's among them), kept as sent; no hints
        /// clears them all.
        /// </summary>
        void onSetHint(Session session, SetHintMessage message)
        {
            PlayerData data = session.Account.Data;
            if (data.Hints == null)
            {
                data.Hints = new SHints();
            }
            if (message.hints == null)
            {
                data.Hints.Clear();
            }
            else
            {
                data.Hints.Merge(message.hints);
            }
        }

        void onSetPlayerProfileData(Session session, SetPlayerProfileDataMessage message)
        {
            PlayerData data = session.Account.Data;
            PlayerPortraitData portrait = WorldDatabase.Instance.GetPlayerPortrait(message.Portrait);
            if (portrait == null || !(portrait.DefaultUnlocked || data.UnlockedPlayerPortraits.Contains(message.Portrait)))
            {
                session.Error(message, "PortraitLocked");
                return;
            }
            data.Portrait = message.Portrait;
            session.Send(new SetPlayerProfileDataMessage(message.Token, message.Portrait));
        }

        /// <summary>
        /// The favourite card and cardback options, called from the SetOption handler; each is kept
        /// in PlayerData and echoed back, as the client waits for the echo. handled tells the
        /// caller the option was one of these.
        /// </summary>
        partial void SetCollectionOption(Session session, SetOptionMessage message, ref bool handled);

        partial void SetCollectionOption(Session session, SetOptionMessage message, ref bool handled)
        {
            PlayerData data = collectionData(session);
            GUID guid = new GUID((ulong)message.Value);
            CardbackData cardback;
            switch (message.Option)
            {
                case "favcard":
                    handled = true;
                    if (CardDatabase.Instance.GetCardData(guid) == null)
                    {
                        session.Error(message, Globals.NotFoundErrorKey);
                        return;
                    }
                    data.FavoriteCard = guid;
                    break;
                case "favcardbackmaterial":
                case "favcardbacktrim":
                    handled = true;
                    CardbackType type = message.Option == "favcardbackmaterial" ? CardbackType.Background : CardbackType.Trim;
                    CardbackDatabase cardbacks = WorldDatabase.Instance.GetCardbacks();
                    bool partner = data.GetFlag(PlayerDataStatusFlags.Partner) && guid == (type == CardbackType.Background ? cardbacks.PartnerCardback : cardbacks.PartnerCardtrim);
                    if (guid != GUID.Invalid && !partner && (!WorldDatabase.Instance.TryGetCardback(guid, out cardback) || cardback.Type != type
                        || !data.UnlockedCardbacks.Contains(guid)))
                    {
                        session.Error(message, "CardbackLocked");
                        return;
                    }
                    DeckCardback old = data.FavoriteCardback;
                    DeckCardback favourite = type == CardbackType.Background ? new DeckCardback(guid, old.CardbackTrim) : new DeckCardback(old.CardbackBackground, guid);
                    // Decks that showed the old favourite follow the new one, as the client does.
                    foreach (Deck deck in data.DeckList.Decks)
                    {
                        if (type == CardbackType.Background && deck.Cardback.CardbackBackground == old.CardbackBackground)
                        {
                            deck.Cardback = new DeckCardback(guid, deck.Cardback.CardbackTrim);
                        }
                        else if (type == CardbackType.Trim && deck.Cardback.CardbackTrim == old.CardbackTrim)
                        {
                            deck.Cardback = new DeckCardback(deck.Cardback.CardbackBackground, guid);
                        }
                    }
                    data.FavoriteCardback = favourite;
                    break;
                default:
                    return;
            }
            session.Send(new SetOptionMessage(message.Token, message.Option, message.Value));
        }

        /// <summary>
        /// Essence it takes to make one card, as the client works it out (ClientController.GetMakeAmount).
        /// </summary>
        int makeCost(CardData card)
        {
            RarityData rarity = WorldDatabase.Instance.GetRarityData(card.rarity);
            float[] make = GameSettings.CraftingMakeMultipliers;
            float multiplier = make != null && make.Length > (int)card.rarity ? make[(int)card.rarity] : 0.0f;
            if (card.IsVanity)
            {
                float[] vanity = GameSettings.CraftingMakeVanityMultipliers;
                multiplier *= vanity != null && vanity.Length > (int)card.rarity ? vanity[(int)card.rarity] : 1.0f;
            }
            return rarity == null ? 0 : XMath.Max((int)(rarity.make * multiplier), 0);
        }

        /// <summary>
        /// Essence one card gives when unmade (ClientController.GetUnmakeAmount).
        /// </summary>
        int unmakeValue(CardData card)
        {
            RarityData rarity = WorldDatabase.Instance.GetRarityData(card.rarity);
            float[] unmake = GameSettings.CraftingUnmakeMultipliers;
            float multiplier = unmake != null && unmake.Length > (int)card.rarity ? unmake[(int)card.rarity] : 0.0f;
            if (card.type == CardType.Wild)
            {
                float[] wild = GameSettings.CraftingUnmakeWildMultipliers;
                multiplier *= wild != null && wild.Length > (int)card.rarity ? wild[(int)card.rarity] : 1.0f;
            }
            if (card.IsVanity)
            {
                float[] vanity = GameSettings.CraftingUnmakeVanityMultipliers;
                multiplier *= vanity != null && vanity.Length > (int)card.rarity ? vanity[(int)card.rarity] : 1.0f;
            }
            return rarity == null ? 0 : XMath.Max((int)(rarity.unmake * multiplier), 0);
        }

        /// <summary>
        /// Mythril a prestige upgrade of a vanity card takes (ClientController.GetPrestigeUpgradeAmount).
        /// </summary>
        int upgradeCost(CardData card)
        {
            RarityData rarity = WorldDatabase.Instance.GetRarityData(card.rarity);
            float[] vanity = GameSettings.CraftingUpgradeVanityMultipliers;
            float multiplier = vanity != null && vanity.Length > (int)card.rarity ? vanity[(int)card.rarity] : 0.0f;
            return rarity == null || !card.IsVanity ? 0 : XMath.Max((int)(rarity.prestige * multiplier), 0);
        }

        void onMakeCard(Session session, MakeCard_ClFe message)
        {
            PlayerData data = collectionData(session);
            CardData card = CardDatabase.Instance.GetCardData(message.CardGuid);
            if (card == null || card.type == CardType.Wild || CardDatabase.Instance.Relics.ByCardGuid.ContainsKey(card.guid))
            {
                session.Error(message, Globals.NotFoundErrorKey);
                return;
            }
            if (data.Collection.GetCardCount(card.guid) >= GameDatabase.GetMaxCountInDeckByRarity(card.rarity))
            {
                session.Error(message, "CraftingMaxCards");
                return;
            }

            GUID costCard = GUID.Invalid;
            int amount = 0;
            if (message.UseWild)
            {
                if (!CardDatabase.Instance.DecrementApplicableWildCardCount(data.Collection, card, out costCard))
                {
                    session.Error(message, "CraftingNotEnoughWildCards");
                    return;
                }
            }
            else if (message.PrestigeUpgrade)
            {
                int cost = upgradeCost(card);
                costCard = CardDatabase.Instance.GetBaseCard(card.guid);
                if (cost <= 0 || costCard == card.guid || data.Collection.GetCardCount(costCard) == 0)
                {
                    session.Error(message, Globals.NotFoundErrorKey);
                    return;
                }
                if (data.Premium < cost)
                {
                    session.Error(message, "Store_NotEnoughMythril");
                    return;
                }
                data.Collection.RemoveCard(costCard, 1);
                data.Premium -= cost;
                session.Send(new PropertyChange_FeCl<int>(Property.Mythril, data.Premium));
            }
            else
            {
                amount = makeCost(card);
                if (data.Essence < amount)
                {
                    session.Error(message, "CraftingNotEnoughEssence");
                    return;
                }
                data.Essence -= amount;
            }

            data.Collection.AddCard(card.guid, 1);
            data.Collection.SetIsNew(card.guid, true);
            data.CardsInCollection = (int)data.Collection.Count;
            session.Send(new MakeCard_FeCl(message.Token, card.guid, (int)data.Collection.GetCardCount(card.guid), costCard,
                costCard != GUID.Invalid ? data.Collection.GetCardCount(costCard) : 0, amount));
            if (amount > 0)
            {
                session.Send(new PropertyChange_FeCl<int>(Property.Essence, data.Essence));
            }
        }

        void onUnmakeCard(Session session, UnmakeCard_ClFe message)
        {
            PlayerData data = collectionData(session);
            CardData card = CardDatabase.Instance.GetCardData(message.CardGuid);
            if (card == null || data.Collection.GetCardCount(card.guid) == 0)
            {
                session.Error(message, Globals.NotFoundErrorKey);
                return;
            }
            int amount = unmakeValue(card);
            data.Collection.RemoveCard(card.guid, 1);
            data.Collection.SetIsNew(card.guid, false);
            data.CardsInCollection = (int)data.Collection.Count;
            data.Essence += amount;
            session.Send(new UnmakeCard_FeCl(message.Token, card.guid, (int)data.Collection.GetCardCount(card.guid), amount));
            session.Send(new PropertyChange_FeCl<int>(Property.Essence, data.Essence));
        }

        /// <summary>
        /// Unmakes every copy above the deck limit of its rarity. The preview answers how many cards
        /// and how much essence; doing it answers the essence before, and each card with its share.
        /// </summary>
        void onAutoUnmake(Session session, AutoUnmake_ClFe message)
        {
            PlayerData data = collectionData(session);
            var cards = new List<AutoUnmake_FeCl.Info>();
            int count = 0;
            int essence = 0;
            foreach (KeyValuePair<GUID, uint> entry in data.Collection)
            {
                CardData card = CardDatabase.Instance.GetCardData(entry.Key);
                uint max = card != null ? GameDatabase.GetMaxCountInDeckByRarity(card.rarity) : entry.Value;
                if (entry.Value > max)
                {
                    int extra = (int)(entry.Value - max);
                    int value = unmakeValue(card) * extra;
                    cards.Add(new AutoUnmake_FeCl.Info(card.guid, extra, value));
                    count += extra;
                    essence += value;
                }
            }
            if (message.Preview)
            {
                session.Send(new AutoUnmake_FeCl(message.Token, count, essence, null));
                return;
            }
            int before = data.Essence;
            foreach (AutoUnmake_FeCl.Info info in cards)
            {
                data.Collection.RemoveCard(info.guid, (uint)info.count);
                data.Collection.SetIsNew(info.guid, false);
            }
            data.Essence += essence;
            data.CardsInCollection = (int)data.Collection.Count;
            session.Send(new AutoUnmake_FeCl(message.Token, count, before, cards));
            session.Send(new PropertyChange_FeCl<int>(Property.Essence, data.Essence));
        }

        /// <summary>
        /// The gallery's full-size art ("/gallery/{resolution}/{art name}", GameSettings'
        /// GalleryUrlFormat, GET and the HEAD the client's cache check sends): one blank pixel for
        /// every picture, as the art is not part of these files.
        /// </summary>
        partial void MapGalleryArt(WebApplication app)
        {
            byte[] blank = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=");
            DateTimeOffset modified = new DateTimeOffset(DateTime.UtcNow.Date, TimeSpan.Zero);
            app.MapMethods("/gallery/{resolution}/{name}", new[] { "GET", "HEAD" }, (Func<IResult>)(() => Results.Bytes(blank, "image/png", null, false, modified)));
        }
    }
}
