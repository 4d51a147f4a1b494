/*
 * Holds every card definition keyed by GUID, plus the lookup tables derived from it.
 * LoadFromResource reads the card, relic and card-variant JSON resources and registers the new
 * instance as pending. PostProcess then builds name, wild-card and variant lookups, adds a
 * CardData entry for each valid variant, fixes gallery unlock links, caches a few fixed cards and
 * computes a checksum. Variant queries resolve a card to its base, then to the entry keyed by
 * base, set and vanity. CardVariantDatabase and RelicDatabase are the side resources; each is
 * checksummed and backed up as soon as it loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;

using Debug = BrisaTec.XDebug;
using Json = BrisaTec.Util.Json;

namespace BrisaTec.Ccg
{
    public class CardDatabase: MTSingleton<CardDatabase>, ISingleton
    {
        /// <summary>
        /// PlayerCardData is built here in the constructor rather than in PostProcess.
        /// </summary>
        public CardDatabase() : base()
        {
            PlayerCardData = CardData.BuildPlayerCard();
        }
        /// <summary>
        /// Returns the freshly loaded instance, not this one.
        /// </summary>
        public ISingleton Init()
        {
            return LoadFromResource();
        }

        [NonSerialized, OmitFromChecksum]
        private const string filename = "CardDb";

        /// <summary>
        /// Burn types whose integer value is below this count have their own wild card looked up by
        /// burn; the Clear wild card is checked for every card.
        /// </summary>
        private const int manaTypeBurnableStates = 6;

        public static CardDatabase LoadFromResource()
        {
            CardDatabase instance = Json.FromJsonResouceFile<CardDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            RelicDatabase relicDb = RelicDatabase.LoadFromResource();
            CardVariantDatabase cardvariantdb = CardVariantDatabase.LoadFromResource();
            // The pending instance is set before PostProcess, which itself reads
            // MTSingleton<CardDatabase>.Instance when remapping gallery unlocks.
            MTSingleton<CardDatabase>.setPendingInstance(instance);
            instance.PostProcess(cardvariantdb, relicDb);
            return instance;
        }

        /// <summary>
        /// Returns null for an unknown guid, after logging a warning with the guid in decimal and
        /// hex plus debugSource.
        /// </summary>
        public CardData GetCardData(GUID guid, string debugSource = "")
        {
            CardData c;
            if (!byguid.TryGetValue(guid, out c))
            {
                Debug.LogWarning("CardDatabase: GUID[{0}, 0x{1}] not found. Source:{2}",
                                 guid, guid.value.ToString("X"), debugSource);
            }

            return c;
        }

        /// <summary>
        /// Same lookup as the overload above, but a miss is reported as false, with cardData left
        /// null.
        /// </summary>
        public bool GetCardData(GUID guid, out CardData cardData, string debugSource = "")
        {
            if (!byguid.TryGetValue(guid, out cardData))
            {
                Debug.LogWarning("CardDatabase: GUID[{0}, 0x{1}] not found. Source:{2}",
                                 guid, guid.value.ToString("X"), debugSource);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns GUID.Invalid for unknown cards.
        /// </summary>
        public GUID GetBaseCard(GUID guid)
        {
            var data = GetCardData(guid);
            return data != null ? data.baseGuid : GUID.Invalid;
        }

        /// <summary>
        /// Looks up the variant for the card's base and its own set, with the requested vanity.
        /// With no match, or an unknown card, the input guid is returned. For a base card in set S
        /// with vanity true, this gives the vanity variant registered for that base and S.
        /// </summary>
        public GUID GetCardDataVariant(GUID guid, bool vanity)
        {
            var data = GetCardData(guid);
            GUID res;
            return data != null && variantlookup.TryGetValue(Tuple.Create(data.baseGuid, data.set, vanity), out res) ? res : guid;
        }

        /// <summary>
        /// Same as above, but the caller supplies the set.
        /// </summary>
        public GUID GetCardDataVariant(GUID guid, CardSet cardSet, bool vanity)
        {
            var data = GetCardData(guid);
            GUID res;
            return data != null && variantlookup.TryGetValue(Tuple.Create(data.baseGuid, cardSet, vanity), out res) ? res : guid;
        }

        /// <summary>
        /// Combines the base of cardGuid with the set and vanity of cardGuidToMatch. If
        /// cardGuidToMatch is unknown, or no variant is registered for that key, cardGuid is
        /// returned unchanged.
        /// </summary>
        public GUID GetMatchingCardDataVariant(GUID cardGuid, GUID cardGuidToMatch)
        {
            CardData cardToMatch = GetCardData(cardGuidToMatch);
            return cardToMatch != null && variantlookup.TryGetValue(Tuple.Create(GetBaseCard(cardGuid), cardToMatch.set, cardToMatch.IsVanity), out GUID cardGuidVariant) ? cardGuidVariant : cardGuid;
        }

        /// <summary>
        /// Returns the card's remapped framing when its data has an entry for the given framing;
        /// otherwise returns the framing passed in.
        /// </summary>
        public GUID GetOptionalCardVariantFraming(GUID cardGuid, GUID framing)
        {
            var data = GetCardData(cardGuid);
            return data != null && data.framingRemapping != null && data.framingRemapping.TryGetValue(framing, out GUID res) ? res : framing;
        }

        /// <summary>
        /// Vanity beats non-vanity; otherwise the higher set wins. Ties, or an unknown guid on
        /// either side, give variant1.
        /// </summary>
        public GUID GetBetterVariant(GUID variant1, GUID variant2)
        {
            var data1 = GetCardData(variant1);
            var data2 = GetCardData(variant2);
            if(data1 != null && data2 != null)
            {
                if(data1.IsVanity != data2.IsVanity)
                    return data1.IsVanity ? variant1 : variant2;
                return data2.set > data1.set? variant2 : variant1;
            }
            return variant1;
        }

        // All variants/upgrades of this card
        public IEnumerable<GUID> GetAllCardVariants(GUID cardGuid)
        {
            // Because the method is an iterator, this lookup runs only when the result is
            // enumerated. An unknown card yields GUID.Invalid first.
            GUID baseGUID = GetBaseCard(cardGuid);
            // The base comes first, then variants in load order.
            yield return baseGUID;
            if(variantsByBase.TryGetValue(baseGUID, out List<CardVariantData> variantList))
            {
                foreach(var v in variantList)
                    yield return v.guid;
            }
        }

        /// <summary>
        /// Set at the end of PostProcess from CRC32.AddObject over this instance.
        /// </summary>
        [NonSerialized, OmitFromChecksum]
        public uint checksum;

        [NonSerialized, OmitFromChecksum]
        public RelicsData Relics;

        /// <summary>
        /// Order matters here. The first pass over byguid sees only cards read from JSON, so byname
        /// and wildcards never hold variant entries; variant entries are added to byguid afterward.
        /// </summary>
        private void PostProcess(CardVariantDatabase cardvariantdb, RelicDatabase relicdb)
        {
            var startTime = DateTime.UtcNow;
            Relics = new RelicsData();
            foreach (var x in byguid)
            {
                CardData entry = x.Value;
                entry.PostProcess();
                Relics.PostProcess(entry);
                // Dictionary.Add throws on a duplicate key, so names must be unique across the
                // loaded cards.
                byname.Add(entry.name, x.Key);

                if (entry.type == CardType.Wild)
                {
                    // There is one wild card per set, rarity and burn. A second wild card with the
                    // same key fails the Verify, and the first one stays.
                    var key = new STuple<CardSet, CardRarity, ManaType>(entry.set, entry.rarity, entry.burn);
                    Debug.Verify(wildcards.TryAdd(key, entry.guid));
                }
            }

            Relics.PostProcess(relicdb);

            foreach (CardVariantData cardvariant in cardvariantdb.data)
            {
                // Variants whose base card is missing are logged and skipped, here and in the next
                // pass.
                if (!byguid.ContainsKey(cardvariant.baseCard))
                {
                    Debug.LogWarning("Card variant 0x" + cardvariant.guid.value.ToString("X16") + " has invalid base card 0x" + cardvariant.baseCard.value.ToString("X16"));
                    continue;
                }
                // variantsByBase keeps variants in the order they appear in the variant resource.
                variantsByBase.GetOrAdd(cardvariant.baseCard, () => new List<CardVariantData>()).Add(cardvariant);
                // A second variant with the same base, set and vanity makes Add throw.
                variantlookup.Add(Tuple.Create(cardvariant.baseCard, cardvariant.set, cardvariant.vanity), cardvariant.guid);

            }
            foreach (CardVariantData cardvariant in cardvariantdb.data)
            {
                // A variant guid must not match an existing card guid, because byguid.Add throws
                // on duplicates.
                if (!byguid.TryGetValue(cardvariant.baseCard, out var baseCardData))
                {
                    Debug.LogWarning("Card variant 0x" + cardvariant.guid.value.ToString("X16") + " has invalid base card 0x" + cardvariant.baseCard.value.ToString("X16"));
                    continue;
                }

                // Create a new CardData for the variant from its base card
                byguid.Add(cardvariant.guid, baseCardData.CreateVariant(cardvariant));
            }

            // Ensure galleryUnlock (if valid) points at the CardVariant that matches set and vanity
            foreach (var x in byguid)
            {
                var entry = x.Value;
                // Entries that are their own base are left untouched; the rest use their own set
                // and vanity for the lookup.
                if (entry.guid != entry.baseGuid && entry.galleryUnlock.IsValid)
                {
                    entry.galleryUnlock = MTSingleton<CardDatabase>.Instance.GetCardDataVariant(entry.galleryUnlock, entry.set, entry.IsVanity);
                }
            }

            // Fixed guids for the stealth, defy death and depletion cards. A missing card fails a
            // Verify and leaves the matching property null.
            byguid.TryGetValue(new GUID(64449186947135301ul), out CardData card);
            Debug.Verify(card != null, "CardDatabase couldn't find stealth card");
            StealthCreatureCardData = card;
            // The vanity stealth card is found through the variant lookup, so it must be
            // registered with the stealth card as its base, in the same set, with vanity true.
            StealthCreatureCardDataVanity = StealthCreatureCardData != null ? GetCardData(GetCardDataVariant(StealthCreatureCardData.guid, true)) : null;
            Debug.Verify(StealthCreatureCardDataVanity != null && StealthCreatureCardDataVanity.IsVanity, "CardDatabase couldn't find vanity stealth card");

            byguid.TryGetValue(new GUID(535995503142697553ul), out card);
            Debug.Verify(card != null, "CardDatabase couldn't find defy death card");
            DefyDeathCardData = card;

            byguid.TryGetValue(new GUID(699775602744632207ul), out card);
            Debug.Verify(card != null, "CardDatabase couldn't find defy depletion card");
            DepletionCardData = card;

            // byguid, which now includes the variant entries, is the only dictionary field not
            // marked OmitFromChecksum.
            checksum = CRC32.AddObject(this);
            Debug.Log("CardDatabase card count: {0}   crc: {1:x} {2}", byguid.Count, checksum, DateTime.UtcNow - startTime);

            // GameDatabase.Backup receives the same checksum that was just logged.
            GameDatabase.Backup(this, filename, checksum);
        }

        // Create Playercard logic information at run-time
        public CardData PlayerCardData { get; private set; }
        public CardData StealthCreatureCardData { get; private set; }
        public CardData StealthCreatureCardDataVanity { get; private set; }
        public CardData DefyDeathCardData { get; private set; }
        public CardData DepletionCardData { get; private set; }

        public string FileName { get { return filename; } }

        /// <summary>
        /// Exact lookup on a card's name field, which only base cards have in byname. A null or
        /// empty name, or a miss, gives GUID.Invalid, and a miss also triggers VerifyWarn.
        /// </summary>
        public GUID GetCardGuidFromName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return GUID.Invalid;
            if (!Debug.VerifyWarn(byname.TryGetValue(name, out GUID cardGuid)))
                return GUID.Invalid;
            return cardGuid;
        }
        /// <summary>
        /// Fuzzy match against English names, skipping hidden, vanity, variant and unnamed cards. A card is
        /// returned only when its MatchI score beats 3 and no other card ties it. For example,
        /// scores 4, 7, 7 give GUID.Invalid, while 4, 7 give the second card.
        /// </summary>
        public GUID GetCardGuidFromImport(string name)
        {
            if (string.IsNullOrEmpty(name))
                return GUID.Invalid;
            CardData foundCardData = null;
            // The higher MatchI score wins here; starting at 3 means a card must score at least 4.
            int bestInfraction = 3;
            int bestInfractionCount = 0;
            foreach (var pair in byguid)
            {
                CardData data = pair.Value;
                if (data.Hide || data.IsVanity || data.guid != data.baseGuid || string.IsNullOrEmpty(data.name))
                    continue;
                string nameEnglish = Localization.Get("English_US", data.name);
                if (string.IsNullOrEmpty(nameEnglish))
                    continue;
                // The input is trimmed and normalized again for each candidate, with the same
                // result every time.
                name = name.Trim().CultureInvariant();
                nameEnglish = nameEnglish.CultureInvariant();
                int infractions = name.MatchI(nameEnglish);
                // An equal score adds to the tie count, while a higher one takes over and restarts
                // the count at one. So scores 7, 7, 9 return the card that scored 9.
                if (infractions >= bestInfraction)
                {
                    if (infractions > bestInfraction)
                    {
                        foundCardData = data;
                        bestInfraction = infractions;
                        bestInfractionCount = 0;
                    }
                    bestInfractionCount++;
                }
            }
            if (foundCardData != null && bestInfractionCount <= 1)
                return foundCardData.guid;
            return GUID.Invalid;
        }
        /// <summary>
        /// Returns null for GUID.Invalid or an unknown guid; otherwise the English_US localization
        /// of the card's name.
        /// </summary>
        public string GetEnglishCardNameFromGuid(GUID guid)
        {
            if (guid == GUID.Invalid)
                return null;

            CardData cardData = GetCardData(guid);
            if (cardData == null)
                return null;

            return Localization.Get("English_US", cardData.name);
        }

        /// <summary>
        /// Returns GUID.Invalid when no wild card is registered for this set, rarity and burn.
        /// </summary>
        public GUID GetWildCard(CardSet set, CardRarity rarity, ManaType manaType)
        {
            var key = new STuple<CardSet, CardRarity, ManaType>(set, rarity, manaType);
            if (!wildcards.TryGetValue(key, out GUID wildCard))
                return GUID.Invalid;
            return wildCard;
        }

        /// <summary>
        /// Uses the card's own set, rarity and burn.
        /// </summary>
        public GUID GetWildCardToCraft(CardData data)
        {
            if (!Debug.Verify(data != null))
                return GUID.Invalid;
            if (data.IsVanity)  //vanity is never valid for crafting
                return GUID.Invalid;
            return GetWildCard(data.set, data.rarity, data.burn);
        }

        /// <summary>
        /// Adds the wild cards matching the card's burn (only for burn values below
        /// manaTypeBurnableStates) to the Clear wild cards of the same set and rarity. For example,
        /// 2 matching and 3 Clear give 5. Wild and vanity cards count 0.
        /// </summary>
        public uint GetApplicableWildCardCount(CardCollection collection, CardData carddata)
        {
            if (!Debug.Verify(carddata != null && collection != null))
                return 0;
            if (carddata.type == CardType.Wild || carddata.IsVanity)
                return 0;

            uint count = 0;
            if ((int)carddata.burn < manaTypeBurnableStates)
            {
                GUID guid = GetWildCard(carddata.set, carddata.rarity, carddata.burn);
                if (guid != GUID.Invalid)
                    count += collection.GetCardCount(guid);
            }

            //add all parallels
            GUID wildguid = GetWildCard(carddata.set, carddata.rarity, ManaType.Clear);
            if (wildguid != GUID.Invalid)
                count += collection.GetCardCount(wildguid);

            return count;
        }

        /// <summary>
        /// Removes one wild card, trying the burn-matching one first and the Clear one only if that
        /// removal fails. wildGuid names the removed card, or stays GUID.Invalid when false is
        /// returned.
        /// </summary>
        public bool DecrementApplicableWildCardCount(CardCollection collection, CardData carddata, out GUID wildGuid)
        {
            wildGuid = GUID.Invalid;
            if (!Debug.Verify(carddata != null && collection != null))
                return false;
            if (carddata.type == CardType.Wild || carddata.IsVanity)
                return false;

            if ((int)carddata.burn < manaTypeBurnableStates)
            {
                GUID guid = GetWildCard(carddata.set, carddata.rarity, carddata.burn);
                if (guid != GUID.Invalid)
                {
                    if (collection.RemoveCard(guid, 1))
                    {
                        wildGuid = guid;
                        return true;
                    }
                }
            }

            //add all parallels
            GUID wildguid = GetWildCard(carddata.set, carddata.rarity, ManaType.Clear);
            if (wildguid != GUID.Invalid)
            {
                if (collection.RemoveCard(wildguid, 1))
                {
                    wildGuid = wildguid;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the live dictionary, so callers see, and can change, the same table used
        /// internally.
        /// </summary>
        public Dictionary<Tuple<GUID, CardSet, bool>, GUID> VariantLookup // base, set, vanity lookup
        {
            get { return variantlookup; }
        }
        /// <summary>
        /// The only lookup read from JSON; PostProcess fills the others and adds the variant
        /// entries to this one.
        /// </summary>
        public Dictionary<GUID, CardData> byguid = new Dictionary<GUID, CardData>();

        [NonSerialized, OmitFromChecksum]
        public Dictionary<string, GUID> byname = new Dictionary<string, GUID>();

        [NonSerialized, OmitFromChecksum]
        public Dictionary<STuple<CardSet, CardRarity, ManaType>, GUID> wildcards = new Dictionary<STuple<CardSet, CardRarity, ManaType>, GUID>();

        [NonSerialized, OmitFromChecksum]
        public Dictionary<GUID, List<CardVariantData>> variantsByBase = new Dictionary<GUID, List<CardVariantData>>();

        [NonSerialized, OmitFromChecksum]
        public Dictionary<Tuple<GUID, CardSet, bool>, GUID> variantlookup = new Dictionary<Tuple<GUID, CardSet, bool>, GUID>();
    }

    ///////////////////////////////////////////////////////////////////////////
    /// A DB used at runtime to data-mine the CardDatabase into cards that are variants
    /// of other cards. These include 
    ///		Crowd Pleasers with different styles in different sets
    ///		Alt arts in sets, main-set normal and holo, and vanity(light and holo)
    ///		Reskin vanity versions of cards
    ///		Card back arts
    ///	For all of these cases, a unique card_variant record is entered that needs to point at
    ///	a baseCard which is a card in the database that has identical stats
    ///	and a way to describe how the variant is different (art differences, normal vs holo)
    [Serializable]
    public class CardVariantData
    {
        public GUID guid;       // guid of the variant card
        public GUID baseCard;   // guid of base card that is defined in CardDb

        [OmitIfDefault] public bool vanity = false;  // is this the vanity set for a card
        [OmitIfDefault] public CardSet set; // does this variant belong with a game set
        [OmitIfDefault] public GUID art; // art tex guid
        [OmitIfDefault] public GUID mini; // mini tex guid
        [OmitIfDefault] public GUID deckArt; // Alt deck pic
        [OmitIfDefault] public GUID slug; // Alt slug pic
        [OmitIfDefault] public GUID square; // Alt square pic
        [OmitIfDefault] public GUID token; // Alt token pic
        [OmitIfDefault] public GUID backtoken; // Alt back token pic
        [OmitIfDefault] public Dictionary<GUID, GUID> framingRemapping;  // Remaps framing GUIDs using the first GUID as the key and the second as the value.
    }

    [Serializable]
    public class CardVariantDatabase
    {
        [NonSerialized, OmitFromChecksum]
        private const string filename = "CardVariantDb";
        [NonSerialized, OmitFromChecksum]
        public uint checksum;
        public List<CardVariantData> data = new List<CardVariantData>();

        /// <summary>
        /// Computes the checksum over the loaded list, logs it and passes the data to
        /// WorldDatabase.Backup. LoadFromResource calls it right after deserializing.
        /// </summary>
        private void PostSerialize()
        {
            checksum = CRC32.AddObject(this);
            Debug.Log("CardVariantDb count: {0}   crc: {1:x}", data.Count, checksum);

            WorldDatabase.Backup(filename, this, checksum);
        }

        public static CardVariantDatabase LoadFromResource()
        {
            var db = Json.FromJsonResouceFile<CardVariantDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            db.PostSerialize();
            return db;
        }
    }

    ///////////////////////////////////////////////////////////////////////////
    /// A DB used at runtime to data-mine the CardDatabase into cards that are relics.
    /// In the card database there will be two cards - a card in the deck and a relic in play.
    /// These cards are linked using a relic card_variant record that points to the played relic.

    [Serializable]
    public class RelicData
    {
        public string cardname;     // card name from localization
        public string assetfront;   // AddrId of card front asset
        public string assetback;    // AddrId of card back asset
        public string textart;      // AddrId of card text art
        public string icon;         // AddrId of card icon
    }

    [Serializable]
    public class RelicDatabase
    {
        [NonSerialized, OmitFromChecksum]
        private const string filename = "RelicDb";
        [NonSerialized, OmitFromChecksum]
        public uint checksum;
        public List<RelicData> data = new List<RelicData>();

        /// <summary>
        /// As in CardVariantDatabase: checksum, log and WorldDatabase.Backup on each load.
        /// </summary>
        private void PostSerialize()
        {
            checksum = CRC32.AddObject(this);
            Debug.Log("RelicDb count: {0}   crc: {1:x}", data.Count, checksum);

            WorldDatabase.Backup(filename, this, checksum);
        }

        public static RelicDatabase LoadFromResource()
        {
            var db = Json.FromJsonResouceFile<RelicDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            db.PostSerialize();
            return db;
        }
    }

}
