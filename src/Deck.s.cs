/*
 * Holds one player deck (cards, path and power modifiers, cardback, art, flags and per-mode
 * win/loss/tie record) and the rules that keep it consistent. Card edits go through a CardList
 * created lazily by initCheck, while summary getters fall back to the Digest fields when no card
 * list is loaded. Validate clears and recomputes the StandardLegal and Phantom flags, pruning
 * unknown, unowned or over-limit entries. ExportHumanReadable writes a plain-text list of header
 * lines and count-plus-name card lines, and Import parses that same layout back into a new deck.
 */
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System;
using BrisaTec;
using BrisaTec.Util;
using static BrisaTec.Util.Json;
using System.Text;

namespace BrisaTec.Ccg {
   /// <summary>
   /// Enumerating a Deck yields card guid to count pairs from Cards, or nothing when Cards is null.
   /// </summary>
   public class Deck : IDeck, IEnumerable<KeyValuePair<GUID, uint>>, IJsonSerializeReceiver
   {
      public DBID Dbid;
      public string Name;
      public GUID Art;
      public DeckFlags Flags = 0;
      public DeckCardback Cardback;
      public long LastUsed = 0; // time in seconds
      public long LastModified = 0; // time in seconds

      /// <summary>
      /// The Digest fields are used by Count, CardColorFlags, PathPlayerModifier,
      /// PowerPlayerModifier and GetDigest only while Cards or its inner card list is null.
      /// </summary>
      public uint DigestCount = 0;        // Number of cards, if card list was empty when digest was created
      public GUID DigestPathCard;         // path card, if card list was empty when digest was created
      public GUID DigestPowerCard;        // power card, if card list was empty when digest was created
      public uint DigestCardColorFlags;

      public List<GUID> PlayerModifiers;

      public CardList Cards;
      public Dictionary<CompactGameMode, WinLossTie> Record;

      public Deck() {
      }

      /// <summary>
      /// Sets only summary data; Cards and PlayerModifiers stay null until edited, deserialized or
      /// imported.
      /// </summary>
      public Deck(DBID dbid, string name, GUID art, DeckCardback cardback, long lastUsed, long lastModified, uint digestCount, DeckFlags deckFlags, GUID digestPathCard, GUID digestPowerCard, uint digestCardColorFlags, Dictionary<CompactGameMode, WinLossTie> record = null) {
         Dbid = dbid;
         Name = name;
         Art = art;
         Cardback = cardback;
         LastModified = lastModified;
         LastUsed = lastUsed;
         Flags = deckFlags;
         DigestCount = digestCount;
         DigestPathCard = digestPathCard;
         DigestPowerCard = digestPowerCard;
         DigestCardColorFlags = digestCardColorFlags;
         Record = WinLossTie.Clone(record);
      }

      /// <summary>
      /// Returns zero for a deck without a loaded card list instead of DigestCount; GetDigest
      /// handles that fallback itself.
      /// </summary>
      public uint Count {
         get {
            if (Cards != null) {
               return Cards.Count;
            }
            return 0;
         }
      }

      public bool IsStandardLegal {
         get {
            return (Flags & DeckFlags.StandardLegal) != 0;
         }
      }

      public bool IsPhantom {
         get {
            return (Flags & DeckFlags.Phantom) != 0;
         }
      }

      public bool IsFeatured {
         get {
            return (Flags & DeckFlags.Featured) != 0;
         }
      }

      /// <summary>
      /// Prefers colors computed from the loaded cards and falls back to the stored digest value
      /// otherwise.
      /// </summary>
      public uint CardColorFlags {
         get {
            if (Cards != null && Cards.Cards != null) {
               return Cards.CardColorFlags;
            }
            return DigestCardColorFlags;
         }
      }

      public bool IsEquippable {
         get {
            // A Phantom deck can be equipped only when QModeEnabled is on; a deck that is not
            // StandardLegal can never be equipped.
            return IsStandardLegal && (!IsPhantom || GlobalSingleton<ClientController>.Instance.QModeEnabled);
         }
      }

      public IEnumerator<KeyValuePair<GUID, uint>> GetEnumerator() {
         if (Cards == null) {
            return Enumerable.Empty<KeyValuePair<GUID, uint>>().GetEnumerator();
         }
         return Cards.GetEnumerator();
      }

      IEnumerator IEnumerable.GetEnumerator() {
         if (Cards == null) {
            return Enumerable.Empty<KeyValuePair<GUID, uint>>().GetEnumerator();
         }
         return Cards.GetEnumerator();
      }

      /// <summary>
      /// Produces a copy under a new dbid with both timestamps reset to zero; Record is not set, so
      /// the copy starts with no game results, while the modifier list and card list are copied
      /// rather than shared.
      /// </summary>
      public Deck Clone(DBID dbid) {
         return new Deck {
            Dbid = dbid,
            Flags = this.Flags,
            Name = this.Name,
            Art = this.Art,
            Cardback = this.Cardback,
            LastUsed = 0,
            LastModified = 0,
            PlayerModifiers = PlayerModifiers == null ? null : new System.Collections.Generic.List<GUID>(PlayerModifiers),
            Cards = this.Cards != null ? this.Cards.CloneCardList() : null,
            DigestCount = this.DigestCount,
            DigestPathCard = this.DigestPathCard,
            DigestPowerCard = this.DigestPowerCard,
            DigestCardColorFlags = this.DigestCardColorFlags,
         };
      }

      /// <summary>
      /// Forwards the pre-serialization hook to the card list, if one exists.
      /// </summary>
      public void OnBeforeJsonSerialize(OptionFlags flags) {
         if (Cards != null) {
            Cards.OnBeforeJsonSerialize(flags);
         }
      }

      /// <summary>
      /// After loading, Cards and PlayerModifiers are never null, so later code can use them
      /// without checks.
      /// </summary>
      public void OnAfterJsonDeserialize(OptionFlags flags) {
         if (Cards == null) {
            Cards = new CardList();
         }
         Cards.OnAfterJsonDeserialize(flags);

         if (PlayerModifiers == null) {
            PlayerModifiers = new System.Collections.Generic.List<GUID>();
         }

         // Art missing from the framing database is swapped for the default new-deck art, but
         // GUID.Invalid is kept as meaning no art.
         if (!ArtDatabase.Instance.ContainsFraming(Art) && Art != GUID.Invalid) {
            Art = Globals.NewDeckArt;
         }
      }

      #region IDeck implementations

      /// <summary>
      /// Without a loaded card list this returns the digest path card, otherwise the first
      /// Path-type entry in PlayerModifiers, or GUID.Invalid.
      /// </summary>
      public GUID PathPlayerModifier {
         get {
            if (Cards == null || Cards.Cards == null) {
               return DigestPathCard;
            }
            return FindFirstPlayerModifierOfType(PlayerModifiers, CardType.Path);
         }
      }

      public GUID PowerPlayerModifier {
         get {
            if (Cards == null || Cards.Cards == null) {
               return DigestPowerCard;
            }
            return FindFirstPlayerModifierOfType(PlayerModifiers, CardType.Power);
         }
      }

      /// <summary>
      /// Returns null when no modifier of the requested type is equipped.
      /// </summary>
      public CardData GetPlayerModifierOfType(CardType cardType) {
         var cardGuid = FindFirstPlayerModifierOfType(PlayerModifiers, cardType);
         return cardGuid == GUID.Invalid ? null : MTSingleton<CardDatabase>.Instance.GetCardData(cardGuid);
      }

      public void ClearPlayerModifiers() {
         if (PlayerModifiers != null) {
            PlayerModifiers.Clear();
         }
      }

      public bool HasPlayerModifier(GUID cardguid) {
         if (PlayerModifiers == null) {
            return false;
         }
         return PlayerModifiers.Contains(cardguid);
      }

      /// <summary>
      /// Only entries found in allowedGuids are applied; when allowedGuids is null nothing is set,
      /// and existing modifiers are not cleared first.
      /// </summary>
      public void SetPlayerModifiers(System.Collections.Generic.List<GUID> playerModifiers, ICollection<GUID> allowedGuids = null) {
         if (playerModifiers != null) {
            foreach (var playerModifier in playerModifiers) {
               if (allowedGuids != null && allowedGuids.Contains(playerModifier)) {
                  SetPlayerModifier(playerModifier);
               }
            }
         }
      }

      /// <summary>
      /// Accepts only Path or Power cards; any other type or an unknown guid trips XDebug.Verify
      /// and leaves the list unchanged.
      /// </summary>
      public void SetPlayerModifier(GUID cardguid) {
         var data = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid);
         if (XDebug.Verify(data != null)) {
            if (data.type == CardType.Path || data.type == CardType.Power) {
               if (PlayerModifiers == null) {
                  PlayerModifiers = new System.Collections.Generic.List<GUID>();
               }
               // Drops any equipped modifier of the same type before adding, so equipping a new
               // path replaces the old path and leaves the power alone; entries with no card data
               // are kept.
               PlayerModifiers.RemoveAll(entry => {
                  var entryData = MTSingleton<CardDatabase>.Instance.GetCardData(entry);
                  return XDebug.Verify(entryData != null) && entryData.type == data.type;
               });
               PlayerModifiers.Add(cardguid);
            }
            else {
               XDebug.Verify(false);
            }
         }
      }

      public void CheckDefaultEquippedPlayerModifiers() {
         // PlayerModifiers is passed by ref, so RelicsData may change or replace the list itself.
         RelicsData.CheckDefaultEquippedPlayerModifiers(ref PlayerModifiers);
      }

      /// <summary>
      /// Returns the guid from the card data rather than the list entry, and skips entries with no
      /// card data.
      /// </summary>
      public static GUID FindFirstPlayerModifierOfType(System.Collections.Generic.List<GUID> playerModifiers, CardType cardType) {
         if (playerModifiers != null) {
            foreach (var playerModifier in playerModifiers) {
               var cardData = MTSingleton<CardDatabase>.Instance.GetCardData(playerModifier);
               if (XDebug.Verify(cardData != null) && cardData.type == cardType) {
                  return cardData.guid;
               }
            }
         }
         return GUID.Invalid;
      }

      public uint GetCardCount(GUID cardguid) {
         if (Cards == null) {
            return 0;
         }
         return Cards.GetCardCount(cardguid);
      }
      /// <summary>
      /// Counts every variant of the card, unlike GetCardCount, which counts only this exact guid.
      /// </summary>
      public uint GetBaseCardCount(GUID cardguid) {
         if (Cards == null) {
            return 0;
         }
         return Cards.GetCardCountAllVariants(cardguid);
      }

      /// <summary>
      /// Returns the number of copies actually added, which the rarity limit may lower. Example:
      /// max 3, two copies of any variant already present, request 5: num becomes min(5, 3 - 2) =
      /// 1; with three present it becomes 0.
      /// </summary>
      public uint AddCard(GUID cardguid, uint num, bool limitByRarity = true) {
         initCheck();
         if (limitByRarity) {
            // Verify that there are not to many.
            var cardData = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid);
            if (XDebug.Verify(cardData != null)) {
               var max = GameDatabase.GetMaxCountInDeckByRarity(cardData.rarity);
               var count = Cards.GetCardCountAllVariants(cardguid);
               num = count >= max ? 0 : XMath.Min(num, max - count);
            }
         }
         if (!Cards.AddCard(cardguid, num)) {
            return 0;
         }

         return num;
      }

      public bool RemoveCard(GUID cardguid, uint count = 1) {
         if (Cards == null) {
            return false;
         }
         return Cards.RemoveCard(cardguid, count);
      }

      /// <summary>
      /// Adds only if the whole request fits: all variants plus count must stay within the rarity
      /// max, and this exact guid's new total must not exceed what the collection owns (a null
      /// collection skips that test). numInDeck ends as the exact guid's count after adding, or its
      /// current count on failure.
      /// </summary>
      public bool AddCardFromCollection(ICardCollection collection, GUID cardguid, uint count, out uint numInDeck, bool isMob = false) {
         initCheck();

         numInDeck = 0;

         if (!XDebug.Verify(cardguid.IsValid)) {
            return false;
         }

         numInDeck = GetCardCount(cardguid);

         var cardData = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid);
         if (!XDebug.Verify(cardData != null)) {
            return false;
         }

         var max = GameDatabase.GetMaxCountInDeckByRarity(cardData.rarity);

         // Uses the all-variants count for the rarity limit, while the collection test below uses
         // the exact guid count.
         if ((Cards != null ? Cards.GetCardCountAllVariants(cardguid) : 0) + count > max) {
            return false;
         }

         if (collection != null && collection.GetCardCount(cardguid) < (numInDeck + count)) {
            return false;
         }

         numInDeck += count;
         SetCardCount(cardguid, numInDeck);

         return true;
      }

      /// <summary>
      /// Creates the card list on demand before writing the count.
      /// </summary>
      public bool SetCardCount(GUID cardguid, uint num) {
         initCheck();
         return Cards.SetCardCount(cardguid, num);
      }

      public void SetAllCards(CardList cards) {
         if (XDebug.Verify(cards != null)) {
            Cards = cards;
         }
      }

      /// <summary>
      /// Returns false and changes nothing when the deck holds num or fewer of this card. Otherwise
      /// it marks the deck Phantom, returning true only if it was not Phantom before, and drops
      /// StandardLegal if the current card list has under 40 cards.
      /// </summary>
      public bool SetCardMax(ILog log, GUID cardguid, uint num) {
         initCheck();

         if (Cards.GetCardCount(cardguid) <= num) {
            return false;
         }

         var become_phantom = false;

         if (!IsPhantom) {
            Flags |= DeckFlags.Phantom;
            become_phantom = true;
         }

         // If the card we're setting to a phantom max
         // totally invalidates the deck (reduces it to < 40 cards) then we consider it
         // illegal.
         if (IsStandardLegal && Cards.Count < 40) {
            Flags &= ~DeckFlags.StandardLegal;
            log.Log(string.Format("SetCardMax() Deck not legal. DeckId:{0}; Name:{1}", Dbid, Name));
         }

         return become_phantom;
      }

      /// <summary>
      /// Summary built from live data when loaded; the path, power and color getters apply their
      /// own digest fallback.
      /// </summary>
      public DeckDigest GetDigest() {
         return new DeckDigest(Dbid, Name, Art) {
            Count = Cards == null || Cards.Cards == null ? DigestCount : Cards.Count,
            PathCard = PathPlayerModifier,
            PowerCard = PowerPlayerModifier,
            CardColorFlags = CardColorFlags,
            Flags = Flags,
         };
      }

      #endregion

      /// <summary>
      /// Lazily creates the card list; every mutating method that indexes Cards directly calls this
      /// first.
      /// </summary>
      void initCheck() {
         if (Cards == null) {
            Cards = new CardList();
         }
      }

      /// <summary>
      /// LastUsed is stamped for every result, but a CompactGameMode of zero is not added to
      /// Record.
      /// </summary>
      public bool ApplyGameResult(GameResultPlayer playerResult) {
         if (!XDebug.Verify(playerResult != null)) {
            return false;
         }

         LastUsed = XTime.Seconds;

         var compactGameMode = playerResult.CompactGameMode;

         if (compactGameMode != 0) {
            if (Record == null) {
               Record = new Dictionary<CompactGameMode, WinLossTie>();
            }

            WinLossTie winLossTie;
            // First result for a mode creates its entry, so Record holds only modes that were
            // played.
            if (!Record.TryGetValue(compactGameMode, out winLossTie)) {
               winLossTie = new WinLossTie();
               Record.Add(compactGameMode, winLossTie);
            }

            winLossTie.RecordResult(playerResult);
         }

         return true;
      }

      /// <summary>
      /// Totals wins, losses and ties over every game mode in Record into one localized line.
      /// </summary>
      public string StatsDesc {
         get {
            uint totalWon = 0;
            uint totalLost = 0;
            uint totalTied = 0;
            if (Record != null) {
               foreach (var winLossTie in Record.Values) {
                  totalWon += winLossTie.W;
                  totalLost += winLossTie.L;
                  totalTied += winLossTie.T;
               }
            }

            // Timestamps below 100 seconds, including the default 0, are shown as "-" instead of a
            // date.
            string lastModified = LastModified < (60 + 40) ? "-" : Localization.GetFormatted("DeckStatsDate", XTime.TimestampSecondsToDateTime(LastModified));
            string lastUsed = LastUsed < (60 + 40) ? "-" : Localization.GetFormatted("DeckStatsDate", XTime.TimestampSecondsToDateTime(LastUsed));

            return Localization.GetFormatted("DeckStats", totalWon, totalLost, totalTied, lastModified, lastUsed);
         }
      }

      #region Validation

      /// <summary>
      /// Drops every character outside the allowed set and then cuts the result to 40 characters,
      /// so non-empty output always passes ValidateDeckName.
      /// </summary>
      public static string SanitizeDeckName(string name) {
         var result = new string(name.Where(x => "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 !@#$%^&*()-_+<>?".Contains(x)).ToArray());

         result = result.Substring(0, Math.Min(result.Length, 40));
         return result;
      }

      /// <summary>
      /// Rejects empty names, names over 40 characters, and any character outside the same set
      /// SanitizeDeckName keeps.
      /// </summary>
      public static bool ValidateDeckName(string name) {
         if (string.IsNullOrEmpty(name) || name.Length > 40) {
            return false;
         }

         foreach (var ch in name) {
            if ("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 !@#$%^&*()-_+<>?".IndexOf(ch) < 0) {
               return false;
            }
         }

         return true;
      }

      /// <summary>
      /// GUID.Invalid counts as valid (no art); any other guid must be a known framing.
      /// </summary>
      public static bool ValidateDeckArt(GUID art) {
         if (art == GUID.Invalid) {
            return true;
         }

         if (!ArtDatabase.Instance.ContainsFraming(art)) {
            return false;
         }
         return true;
      }

      // For deck equip on both client and server.
      public void Validate(ILog log, DBID accountId, IPlayerData playerData, ICardCollection collection, System.Collections.Generic.HashSet<GUID> collectionPlayerModifiers, bool allowPhantom, bool isMob, GameSettings gameSettings) {

         // Clear out validation flags
         Flags &= ~(DeckFlags.StandardLegal);

         // Determine whether to mark deck Phantom because card has been modded
         // This does not cause illegality, but the client can choose to show these differently
         var modded = false;

         // Missing collection and owned-modifier sets default to those on playerData; without
         // playerData they stay as passed, and null skips ownership checks.
         if (playerData != null) {
            if (collection == null) {
               collection = playerData.Collection;
            }
            if (collectionPlayerModifiers == null) {
               collectionPlayerModifiers = playerData.PlayerModifiers;
            }

            var unlockedCardbacks = playerData.UnlockedCardbacks;
            if (unlockedCardbacks != null) {
               var cardbacks = MTSingleton<WorldDatabase>.Instance.GetCardbacks();

               // Cardback changes are made on a local and written back once both parts are
               // checked.
               var deckCardback = Cardback;

               // The partner background is kept only for partner players; any other background
               // must be unlocked, or it is reset to GUID.Invalid. The trim below follows the same
               // rule.
               if (deckCardback.CardbackBackground == cardbacks.PartnerCardback) {
                  if ((playerData.Flags & PlayerDataStatusFlags.Partner) == 0) {
                     deckCardback.CardbackBackground = GUID.Invalid;
                  }
               }
               else if (!unlockedCardbacks.Contains(deckCardback.CardbackBackground)) {
                  deckCardback.CardbackBackground = GUID.Invalid;
               }

               if (deckCardback.CardbackTrim == cardbacks.PartnerCardtrim) {
                  if ((playerData.Flags & PlayerDataStatusFlags.Partner) == 0) {
                     deckCardback.CardbackTrim = GUID.Invalid;
                  }
               }
               else if (!unlockedCardbacks.Contains(deckCardback.CardbackTrim)) {
                  deckCardback.CardbackTrim = GUID.Invalid;
               }

               Cardback = deckCardback;
            }
         }

         // Check player modifiers

         if (PlayerModifiers != null) {

            // Removals are gathered first and applied after the loop, since removing from
            // PlayerModifiers while iterating it would break the enumeration.
            System.Collections.Generic.List<GUID> pruneList = null;

            uint numPaths = 0, numPowers = 0;

            foreach (var guid in PlayerModifiers) {
               var data = MTSingleton<CardDatabase>.Instance.GetCardData(guid);
               if (data == null) {
                  log.Log(string.Format("DeckList.Validate() - invalid player modifier guid: {0}; Account={1}", guid, accountId));
                  addToPruneList(ref pruneList, guid);
                  continue;
               }

               // Validate type
               if (data.type == CardType.Power) {
                  // The first Power is kept and any later one pruned; the count rises before the
                  // ownership check, so an unowned power still uses the single slot.
                  if (++numPowers > 1) {
                     log.Log(string.Format("DeckList.Validate() - too many powers: {0}; Account={1}", data, accountId));
                     addToPruneList(ref pruneList, guid);
                     continue;
                  }
               }
               else if (data.type == CardType.Path) {
                  if (++numPaths > 1) {
                     log.Log(string.Format("DeckList.Validate() - too many paths: {0}; Account={1}", data, accountId));
                     addToPruneList(ref pruneList, guid);
                     continue;
                  }
               }
               else {
                  log.Log(string.Format("DeckList.Validate() - invalid player modifier type: {0}; Account={1}", data, accountId));
                  addToPruneList(ref pruneList, guid);
                  continue;
               }

               // Validate that player knows guid
               if (collectionPlayerModifiers != null && !collectionPlayerModifiers.Contains(guid)) {
                  modded = true;
                  if (!allowPhantom) {
                     log.Log(string.Format("DeckList.Validate() - Removed unowned player modifier: {0}; Account={1}", data, accountId));
                     addToPruneList(ref pruneList, guid);
                  }
               }
            }

            if (pruneList != null) {
               foreach (var guid in pruneList) {
                  PlayerModifiers.Remove(guid);
                  // Pruned modifiers are also cleared from the digest so summaries stop reporting
                  // them.
                  if (DigestPathCard == guid) {
                     DigestPathCard = GUID.Invalid;
                  }

                  if (DigestPowerCard == guid) {
                     DigestPowerCard = GUID.Invalid;
                  }
               }
            }
         }

         // Remove invalid cards

         if (Cards != null) {
            // base guid to count in deck
            var baseCounts = new Dictionary<GUID, uint>();

            // Pairs of guid and new count; a count of zero removes the card when applied after the
            // loop.
            System.Collections.Generic.List<STuple<GUID, uint>> pruneCountList = null;
            foreach (var kvp in Cards) {
               var guid = kvp.Key;
               var data = MTSingleton<CardDatabase>.Instance.GetCardData(guid);
               if (data == null) {
                  log.Log(string.Format("DeckList.Validate() - invalid card guid:{0}; Account={1}", guid, accountId));
                  addToPruneList(ref pruneCountList, guid, 0);
                  continue;
               }

               // Mob decks skip the per-card deck validity check.
               if (!isMob && !data.IsValidInDeck(gameSettings)) {
                  log.Log(string.Format("DeckList.Validate() - {0} is not valid in deck; Account={1}", data, accountId));
                  addToPruneList(ref pruneCountList, guid, 0);
                  continue;
               }

               var count = kvp.Value;
               // Count is unsigned, so this catches only a stored count of zero.
               if (count <= 0) {
                  log.Log(string.Format("DeckList.Validate() - {0} has invalid count: {1}; Account={2}", data, count, accountId));
                  addToPruneList(ref pruneCountList, guid, 0);
                  continue;
               }

               // Mob decks can have higher max in decks.
               var maxByRarity = isMob ? 200 : GameDatabase.GetMaxCountInDeckByRarity(data.rarity);
               if (count > maxByRarity) {
                  log.Log(string.Format("DbDeckList.PruneToDeck() - Count exceeds max by rarity, guid={0}; Account={1}", guid, accountId));
                  count = maxByRarity;
               }

               // Prune Deck by collection count for standard mode only
               if (!isMob && collection != null) {
                  // When phantoms are allowed the count over the collection is kept here and
                  // flagged as modded further down.
                  var cardCount = collection.GetCardCount(kvp.Key);
                  if (count > cardCount) {
                     log.Log(string.Format("DbDeckList.PruneToDeck() - Count exceeds collection, guid={0}; Account={1}", guid, accountId));
                     if (!allowPhantom) {
                        count = cardCount;
                     }
                  }
               }

               // do not exceed base count in deck
               var baseGuid = MTSingleton<CardDatabase>.Instance.GetBaseCard(kvp.Key);
               uint baseCount;
               baseCounts.TryGetValue(baseGuid, out baseCount);
               if (!isMob && count + baseCount > maxByRarity) {
                  log.Log(string.Format("DbDeckList.PruneToDeck() - Base count exceeds max by rarity, guid={0}; Account={1}", guid, accountId));
                  count = XMath.Min(count, maxByRarity - baseCount);
               }
               baseCounts[baseGuid] = baseCount + count;

               // Prune Deck by collection count for standard mode only
               if (!isMob && collection != null) {
                  var cardCount = collection.GetCardCount(kvp.Key);
                  if (count > cardCount) {
                     modded = true;
                  }
               }

               // Only lowered counts are queued, so valid entries are never rewritten.
               if (count < kvp.Value) {
                  addToPruneList(ref pruneCountList, kvp.Key, count);
               }
            }

            if (pruneCountList != null) {
               foreach (var cardAndCount in pruneCountList) {
                  SetCardCount(cardAndCount.Item1, cardAndCount.Item2);
               }
            }

            // StandardLegal was cleared on entry and is set again only for mob decks or when 40 or
            // more cards remain after pruning; a deck with null Cards stays not legal.
            if (isMob || Cards.Count >= 40) {
               Flags |= DeckFlags.StandardLegal;
            }

            // Mob decks are never marked Phantom here, even with modded modifiers.
            if (!isMob & modded) {
               Flags |= DeckFlags.Phantom;
            }
         }
      }

      /// <summary>
      /// Runs only for partner players with a positive PartnerUpgrade setting, a card list, an RNG,
      /// and a partner background or trim on this deck.
      /// </summary>
      public void UpgradePartnerDeck(ILog log, IRng baseRng, IPlayerData playerData, GameSettings gameSettings) {
         if (playerData == null || (playerData.Flags & PlayerDataStatusFlags.Partner) == 0 || baseRng == null || Cards == null || gameSettings == null || gameSettings.PartnerUpgrade <= 0) {
            return;
         }

         var cardbacks = MTSingleton<WorldDatabase>.Instance.GetCardbacks();
         if (!((cardbacks.PartnerCardback != GUID.Invalid && Cardback.CardbackBackground == cardbacks.PartnerCardback) ||
            (cardbacks.PartnerCardtrim != GUID.Invalid && Cardback.CardbackTrim == cardbacks.PartnerCardtrim))) {
            // Need at least one of the partner cardbacks to upgrade the deck.
            return;
         }
         
         var cardDatabase = MTSingleton<CardDatabase>.Instance;

         // Update Deck with partner cards
         var rng = new Rng(baseRng.GenerateUint(1000000) + 1);

         List<STuple<GUID, uint>> addList = null;
         System.Collections.Generic.List<GUID> removeList = null;
         foreach (var kvp in Cards) {
            var guid = kvp.Key;

            var cardData = cardDatabase.GetCardData(guid);
            // Cards whose partner variant is the same guid have nothing to upgrade.
            var partnerGuid = cardDatabase.GetCardDataVariant(guid, cardData.set, true);
            if (partnerGuid == guid) {
               continue;
            }

            // check chance
            if (rng.GenerateInt(gameSettings.PartnerUpgrade) != 0) {
               continue;
            }

            // The partner's new count adds this card's copies to any partner copies already in the
            // deck, so total copies are kept.
            var count = Cards.GetCardCount(partnerGuid);
            addToPruneList(ref removeList, guid);
            addToPruneList(ref addList, partnerGuid, count + kvp.Value);
         }

         // Now add any partners
         if (addList != null) {
            foreach (var cardAndCount in addList) {
               SetCardCount(cardAndCount.Item1, cardAndCount.Item2);
            }
         }
         if (removeList != null) {
            foreach (var guid in removeList) {
               SetCardCount(guid, 0);
            }
         }
      }

      /// <summary>
      /// Creates the list on first use through the ref parameter, so lists stay null when nothing
      /// is queued.
      /// </summary>
      static void addToPruneList(ref System.Collections.Generic.List<GUID> pruneList, GUID guid) {
         if (pruneList == null) {
            pruneList = new System.Collections.Generic.List<GUID>();
         }
         pruneList.Add(guid);
      }
      static void addToPruneList(ref System.Collections.Generic.List<STuple<GUID, uint>> pruneList, GUID guid, uint count) {
         if (pruneList == null) {
            pruneList = new System.Collections.Generic.List<STuple<GUID, uint>>();
         }
         pruneList.Add(new STuple<GUID, uint>(guid, count));
      }

      /// <summary>
      /// Writes optional name and coverart lines, then path and power lines ("none" when missing),
      /// then one "count name" line per card sorted by CardData.Sort, all ending in CRLF.
      /// </summary>
      public string ExportHumanReadable() {
         var sb = new StringBuilder();

         var powerCardGuid = PathPlayerModifier;
         var pathCardName = MTSingleton<CardDatabase>.Instance.GetEnglishCardNameFromGuid(powerCardGuid);
         var powerGuid = PowerPlayerModifier;
         var relicCardName = MTSingleton<CardDatabase>.Instance.GetEnglishCardNameFromGuid(powerGuid);

         if (!string.IsNullOrEmpty(Name)) {
            sb.AppendFormat("name: {0}\r\n", Name);
         }

         if (Art.IsValid) {
            // Cover art is named after the first card in the database whose deckArt matches this
            // deck's Art; with no match the line is omitted.
            var artCardName = MTSingleton<CardDatabase>.Instance.GetEnglishCardNameFromGuid(MTSingleton<CardDatabase>.Instance.byguid.FirstOrDefault(entry => entry.Value.deckArt == Art).Key);
            if (!string.IsNullOrEmpty(artCardName)) {
               sb.AppendFormat("coverart: {0}\r\n", artCardName);
            }
         }

         sb.AppendFormat("path: {0}\r\n", pathCardName == null ? "none" : pathCardName.CultureInvariant());
         sb.AppendFormat("power: {0}\r\n", relicCardName == null ? "none" : relicCardName.CultureInvariant());

         var deckLoc = new System.Collections.Generic.List<ListEntry>();
         if (Cards != null) {
            foreach (var kvp in Cards) {
               var guid = kvp.Key;
               var num = kvp.Value;

               var data = MTSingleton<CardDatabase>.Instance.GetCardData(guid);
               // Only entries with card data and a count from 1 to 99 are written.
               if (data != null && num > 0 && num < 100) {
                  deckLoc.Add(new ListEntry(data, (int)num));
               }
               deckLoc.Sort((a,b) => CardData.Sort(a.Data, b.Data));
            }
         }

         foreach (var entry in deckLoc) {
            var cardName = MTSingleton<CardDatabase>.Instance.GetEnglishCardNameFromGuid(entry.Data.guid);
            if (cardName != null) {
               sb.AppendFormat("{0} {1}\r\n", entry.Count, cardName.CultureInvariant());
            }
         }
         return sb.ToString();
      }

      /// <summary>
      /// Pairs card data with its count so entries can be sorted by card before output.
      /// </summary>
      class ListEntry {
         public CardData Data;
         public int Count;
         public ListEntry(CardData data, int count) {
            Data = data;
            Count = count;
         }
      }

      /// <summary>
      /// Returns null for empty input; otherwise always returns a deck, skipping unreadable headers
      /// and card lines instead of failing.
      /// </summary>
      public static Deck Import(string str, ILog Log, bool logWarnings = false) {
         if (string.IsNullOrEmpty(str)) {
            return null;
         }

         // Starts from defaults: name "Deck", no art, no flags and empty digest values.
         var deck = new Deck(DBID.Invalid, "Deck", GUID.Invalid, new DeckCardback(), 0, 0, 0, DeckFlags.None, GUID.Invalid, GUID.Invalid, 0, null);

         var index = 0;
         // Equip lines cannot have comments after them
         System.Collections.Generic.List<string> delims = new System.Collections.Generic.List<string> { "\n", "//" };
         string match;

         // Headers are read in order name, coverart, path, power, all sharing index with the card
         // reads that follow.
         var deckName = XString.ReadToDelimiter("name:", str, delims, ref index, out match);
         deckName = !string.IsNullOrEmpty(deckName) ? SanitizeDeckName(deckName) : string.Empty;
         // An invalid or empty name keeps the default "Deck" and is logged only when logWarnings
         // is set.
         if (!string.IsNullOrEmpty(deckName) && ValidateDeckName(deckName)) {
            deck.Name = deckName;
         }
         else if (Log != null && logWarnings) {
            Log.LogWarning("Import: Failed importing deck with invalid name " + deckName + "; Deck=" + str);
         }

         // Optionally show a card's fullart in a deck - use the card's name to find it's from the card guid and get the deck art from card db
         var deckArtCard = XString.ReadToDelimiter("coverart:", str, delims, ref index, out match);
         if (!string.IsNullOrEmpty(deckArtCard)) {
            var guid = MTSingleton<CardDatabase>.Instance.GetCardGuidFromImport(deckArtCard);
            if (guid != GUID.Invalid) {
               var cardData = MTSingleton<CardDatabase>.Instance.GetCardData(guid);
               if (cardData != null && cardData.deckArt.IsValid) {
                  deck.Art = cardData.deckArt;
               }
            }
         }

         var deckPainterPath = XString.ReadToDelimiter("path:", str, delims, ref index, out match);
         if (!string.IsNullOrEmpty(deckPainterPath)) {
            var guid = MTSingleton<CardDatabase>.Instance.GetCardGuidFromImport(deckPainterPath);
            if (guid != GUID.Invalid) {
               deck.SetPlayerModifier(guid);
            }
            else if (Log != null && logWarnings) {
               Log.LogWarning("Import: Failed importing deck with invalid path " + deckPainterPath + "; Deck=" + str);
            }
         }

         var deckRelic = XString.ReadToDelimiter("power:", str, delims, ref index, out match);
         if (!string.IsNullOrEmpty(deckRelic)) {
            var guid = MTSingleton<CardDatabase>.Instance.GetCardGuidFromImport(deckRelic);
            if (guid != GUID.Invalid) {
               deck.SetPlayerModifier(guid);
            }
            else if (Log != null && logWarnings) {
               Log.LogWarning("Import: Failed importing deck with invalid power " + deckRelic + "; Deck=" + str);
            }
         }

         // Runs after any imported path and power so defaults fill only what is still missing.
         deck.CheckDefaultEquippedPlayerModifiers();

         while (index < str.Length) {
            var entry = XString.ReadToDelimiter((string)null, str, delims, ref index, out match);
            if (entry == null) {
               break;
            }

            // card lines are <count> <cardname>
            var entryIndex = 0;
            // Splits off the text before the first space as the count; the rest of the entry is
            // the card name.
            var countStr = XString.ReadToDelimiter((string)null, entry, ' ', ref entryIndex);

            int count;
            // Accepts counts 1 to 4 and requires a name after the count; other lines are skipped
            // silently.
            if (int.TryParse(countStr, out count) && count > 0 && count <= 4 && entryIndex < entry.Length) {
               var cardName = entry.Substring(entryIndex);
               var cardguid = MTSingleton<CardDatabase>.Instance.GetCardGuidFromImport(cardName);
               if (cardguid == GUID.Invalid) {
                  if (Log != null && logWarnings) {
                     Log.LogWarning("Import: Failed importing deck card " + cardName + "; Deck=" + str);
                  }
                  continue;
               }

               var data = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid);
               if (data == null) {
                  continue;
               }

               // AddCard keeps its rarity limit, so duplicate lines for one card cannot push it
               // past the maximum.
               deck.AddCard(cardguid, (uint)count);
            }
         }

         return deck;
      }

      #endregion
   }
}
