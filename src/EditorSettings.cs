/*
 * Holds the options for one deck editor session: title, behaviour flags, allowed relics, the card
 * collection to pick from, the deck, a minimum deck size and a back callback. It is filled either
 * by the full constructor or by Clear followed by ResetToDefault. ResetToDefault builds relics and
 * collection from the card database on mobile clients, or from the client's retrieved collection
 * otherwise. IsPlayerCollection reports whether that retrieval supplied the collection.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
    public class EditorSettings {

        [Flags]
        public enum EFlags {
            DisallowDeckNaming     = 1 << 1,
            DraftFilter            = 1 << 2,
            PlayerCollection       = 1 << 3,
            SkipDeckValidation     = 1 << 4,
            DisallowRelicSelection = 1 << 5,
            DisallowImport         = 1 << 6,
            DisallowExport         = 1 << 7,
            DisallowOverInclude    = 1 << 8,
            ForceVerticalEditor    = 1 << 9,
            ForceHorizontalEditor  = 1 << 10,
            Readonly               = 1 << 11,
        }
        public string Title;
        public EFlags Flags;
        public HashSet<GUID> Relics;
        public ICardCollection Collection;
        public Deck Deck;
        public uint MinDeckSize;
        public Action<DeckEditorUi> BackAction;
        public EditorSettings() {
            Clear();
        }
        public EditorSettings(string title, HashSet<GUID> relics, CardList collection, Deck deck, EFlags flags, uint minDeckSize, Action<DeckEditorUi> backAction) {
            Title = title;
            // A null relics argument falls back to the database's default unlocked relics, and a
            // new set is always built, so later edits here leave the caller's set untouched.
            Relics = new HashSet<GUID>(relics ?? MTSingleton<CardDatabase>.Instance.Relics.GetDefaultUnlocked());
            Collection = collection.CloneCardList();
            Deck = deck;
            Flags = flags;
            MinDeckSize = minDeckSize;
            BackAction = backAction;
        }
        /// <summary>
        /// Nulls every reference field and zeroes Flags, but MinDeckSize keeps its current value.
        /// </summary>
        public void Clear() {
            Title = null;
            Flags = 0;
            Relics = null;
            Collection = null;
            Deck = null;
            BackAction = null;
        }
        public void ResetToDefault() {
            Clear();
            Title = null;
            if (GlobalSingleton<ClientController>.Instance.IsMob) {
                Relics = new HashSet<GUID>();
                Collection = new CardList();
                // Each non-null database card with UsePathCard set becomes a relic, and every
                // other card is added to the collection with 99 copies.
                foreach (KeyValuePair<GUID, CardData> kv in MTSingleton<CardDatabase>.Instance.byguid) {
                    if (kv.Value == null) {
                        continue;
                    } else if (kv.Value.UsePathCard) {
                        Relics.Add(kv.Key);
                    } else {
                        Collection.AddCard(kv.Key, 99);
                    }
                }
            } else {
                // Relics, Collection and the PlayerCollection flag are assigned only inside this
                // callback, so they stay null or unset until RetrieveCollection invokes it.
                GlobalSingleton<ClientController>.Instance.RetrieveCollection((CardCollection untypedMessage) => {
                    if (!XDebug.Verify(GlobalSingleton<ClientController>.Instance.HasRelics)) {
                        Relics = MTSingleton<CardDatabase>.Instance.Relics.GetDefaultUnlocked();
                    } else {
                        Relics = new HashSet<GUID>(GlobalSingleton<ClientController>.Instance.UnlockedRelics);
                    }
                    if (GlobalSingleton<ClientController>.Instance.Collection != null) {
                        Collection = GlobalSingleton<ClientController>.Instance.Collection.Clone();
                    } else {
                        Collection = new CardList();
                    }
                    Flags |= EFlags.PlayerCollection;
                });
            }
            // This is set right after RetrieveCollection returns, whenever its callback runs.
            MinDeckSize = (uint) GlobalSingleton<ClientController>.Instance.MinDeckSize;
        }

        public bool IsPlayerCollection { get { return (Flags & EFlags.PlayerCollection) != 0; } }
    }
}
