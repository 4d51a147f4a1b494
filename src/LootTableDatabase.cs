/*
 * Loads the loot table catalogue from a JSON resource, then generates more tables from the card
 * database. It builds one pick-one table per card set, rarity and prestige flag, one pick-all
 * table per individually unlockable card, and fills the unowned-relic table. All tables, loaded or
 * generated, live in ByGuid and are post-processed once the generated ones are in place. OpenPack
 * rolls a booster's cards from the core table, or sometimes from the special table. It may then
 * turn each card into a prestige variant or a wild card, using per-rarity chances from the server
 * settings.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class LootTableDatabase : MTSingleton<LootTableDatabase>, ISingleton
    {
        [OmitFromChecksum]
        public const string Filename = "LootTableDb";

        /// <summary>
        /// Holds both the tables read from JSON and the generated ones. Generated guids must not
        /// collide with loaded ones, because Dictionary.Add throws on a duplicate key.
        /// </summary>
        public readonly Dictionary<GUID, LootTable> ByGuid = new Dictionary<GUID, LootTable>(); 

        public GUID CoreBoosterTable;
        public GUID CoreBoosterTableSpecial;

        public GUID RandomPortraitTable;
        public GUID RandomUnownedPortraitTable;

        public GUID RandomCardbackTable;
        public GUID RandomUnownedCardbackTable;

        public GUID RandomUnownedRelicTable;

        public List<GUID> DailyRewardsTable = new List<GUID>();

        /// <summary>
        /// Deserializes a fresh instance and registers it as pending before running PostProcess on
        /// it, so the returned instance already holds the generated tables.
        /// </summary>
        public ISingleton Init()
        {
            var result = Json.FromJsonResouceFile<LootTableDatabase>(Filename, true, Json.OptionFlags.PerformVersioning);

            setPendingInstance(result);
            result.PostProcess();
            return result;
        }

        // Cards included in set and/or rarity loot tables
        private bool ShouldIncludeCardInSetAndRarityLootTables(CardData card)
        {
            // Hidden cards never enter any generated table.
            if (card.Hide)
                return false;
            // This differs from IsValidIndividualCard only for Wild cards, which are kept out of
            // set and rarity tables. Unknown types are logged and excluded.
            switch (card.type)
            {
                case CardType.Creature:
                case CardType.Spell:
                case CardType.LaneEnchantment:
                case CardType.Artifact:
                    return true;

                case CardType.Item:
                case CardType.Brand:
                case CardType.Path:
                case CardType.Power:
                case CardType.Player:
                case CardType.Wild:
                    return false;

                default:
                    XDebug.LogError("Unhandled card type {0} in loot table generation.", card.type);
                    return false;
            }
        }

        // Cards that may be unlocked by players (in reveal packs or seasonal single rewards)
        private bool IsValidIndividualCard(CardData card)
        {
            if (card.Hide)
                return false;
            switch (card.type)
            {
                case CardType.Creature:
                case CardType.Spell:
                case CardType.LaneEnchantment:
                case CardType.Artifact:
                // Wild cards can be unlocked individually even though they never appear in set and
                // rarity tables.
                case CardType.Wild:
                    return true;

                case CardType.Item:
                case CardType.Brand:
                case CardType.Path:
                case CardType.Power:
                case CardType.Player:
                    return false;

                default:
                    XDebug.LogError("Unhandled card type {0} in loot table generation.", card.type);
                    return false;
            }
        }

        private void PostProcess()
        {
            // The core booster table guid must be set in the loaded data.
            XDebug.Verify(CoreBoosterTable != GUID.Invalid, "LootTableDb: Invalid GUID for CoreBoosterTable");

            var tablesBySetAndRarityAndPrestige = new Dictionary<STuple<CardSet, CardRarity, bool>, LootTable>();

            foreach (var c in CardDatabase.Instance.byguid.Values)
            {
                if (ShouldIncludeCardInSetAndRarityLootTables(c))
                {
                    // this is cards that can go in a booster pack.
                    LootTable twl;
                    // Cards that share a set, a rarity and a vanity flag share one table, and the
                    // first such card creates it.
                    var key = STuple.Create(c.set, c.rarity, c.IsVanity);
                    if (!tablesBySetAndRarityAndPrestige.TryGetValue(key, out twl))
                    {
                        // Epic rarity gets a UniqueCardLootTable, and every other rarity gets a
                        // StandardLootTable.
                        twl = c.rarity != CardRarity.Epic ? new StandardLootTable() : (LootTable)new UniqueCardLootTable();
                        twl.Guid = CardSetRarityPrestigeToGuid(c.set, c.rarity, c.IsVanity);
                        twl.Name = CardSetRarityPrestigeToName(c.set, c.rarity, c.IsVanity);
                        twl.PickOneEntries = new List<LootTableEntry>();
                        tablesBySetAndRarityAndPrestige.Add(key, twl);
                        ByGuid.Add(twl.Guid, twl);
                    }
                    var entry = new LootTableEntry();
                    entry.Guid = c.guid;
                    entry.QuantityMin = 1;
                    entry.QuantityMax = 1;
                    // A card's BoosterWeight is its relative weight among the cards in the same
                    // table.
                    entry.Weight = c.BoosterWeight;
                    twl.PickOneEntries.Add(entry);
                }

                if (IsValidIndividualCard(c))
                {
                    // This is an individual card that can be revealed from a booster pack.
                    var reveal = new StandardLootTable();
                    // The single-card table's guid is the card guid with its bytes swapped, so it
                    // can be derived from the card guid without a separate map.
                    reveal.Guid = new GUID(BitMath.SwapBytes(c.guid.value));
                    reveal.Name = (c.IsVanity ? "PrestigeCardSingle" : "CardSingle") + c.name;
                    // Uses pick-all entries holding one card, unlike the pick-one entries of the
                    // set and rarity tables.
                    reveal.PickAllEntries = new List<LootTableEntry>();
                    var entry = new LootTableEntry();
                    entry.Guid = c.guid;
                    entry.QuantityMin = 1;
                    entry.QuantityMax = 1;
                    entry.Weight = c.BoosterWeight;
                    reveal.PickAllEntries.Add(entry);
                    ByGuid.Add(reveal.Guid, reveal);
                }
            }

            // Post-process all the tables
            foreach (var table in ByGuid.Values)
            {
                // Runs after every generated table has its entries, and covers the JSON-loaded
                // tables too.
                table.PostProcess();
            }

            // Generate a loot table for Wild Card pieces, that pulls from unowned relics.
            var relicTable = Get(RandomUnownedRelicTable);
            // The relic table must already exist in the loaded data; it is filled here, not
            // generated.
            if (XDebug.Verify(relicTable != null))
            {
                foreach (var relic in CardDatabase.Instance.Relics.ByCardGuid.Keys)
                {
                    // exclude the free "default" relics
                    if (CardDatabase.Instance.Relics.IsDefaultRelic(relic))
                        continue;

                    // Every non-default relic gets the same weight of 1.
                    var entry = new LootTableEntry();
                    entry.Guid = relic;
                    entry.QuantityMin = 1;
                    entry.QuantityMax = 1;
                    entry.Weight = 1;
                    relicTable.PickOneEntries.Add(entry);
                }
                // Post-processed a second time because the loop above ran before these relic
                // entries were added.
                relicTable.PostProcess();
            }
        }

        private static GUID CardSetRarityPrestigeToGuid(CardSet set, CardRarity rarity, bool prestige)
        {
            // Packs prestige into bit 0, rarity into bits 1 to 4 and set above them, then adds the
            // base. For example, set 2, rarity 3 and prestige give ((2 << 4 | 3) << 1) | 1 = 71
            // above Item.CardSetRarityBase. Rarity must stay below 16, or it spills into the set
            // bits.
            ulong result = ((ulong)((int)set << 4 | ((int)rarity)) << 1) | (prestige ? 1u : 0u);
            result += Item.CardSetRarityBase.value;
            return new GUID(result);
        }

        private static string CardSetRarityPrestigeToName(CardSet set, CardRarity rarity, bool prestige)
        {
            // For example, set Core with rarity Common and prestige gives CoreCommonPrestige.
            return String.Format("{0}{1}{2}", set, rarity, prestige ? "Prestige" : string.Empty);
        }

        /// <summary>
        /// Tells you what set, rarity, and if this item is vanity or not based on a guid
        /// </summary>
        public static bool BoosterItemGuidToCardSetRarity(GUID guid, out CardSet set, out CardRarity rarity, out bool prestige)
        {
            // These defaults are what the out parameters hold when the guid falls outside the
            // accepted range.
            set = CardSet.Core;
            rarity = CardRarity.Common;
            prestige = false;

            // Only guids less than 1000 above the base are accepted; anything else returns false
            // with the defaults.
            if (XDebug.Verify(guid.value >= Item.CardSetRarityBase.value) && XDebug.Verify(guid.value < (Item.CardSetRarityBase.value + 1000)))
            { }
            else
                return false; // not the droid you're looking for

            var value = guid.value - Item.CardSetRarityBase.value;

            // Reverses CardSetRarityPrestigeToGuid: an offset of 71 gives prestige true and leaves
            // 35, which splits into rarity 3 and set 2.
            prestige = (value & 1) != 0;
            value >>= 1;

            rarity = (CardRarity)(value & 0xf);
            value >>= 4;

            // Only the low eight bits are kept for the set.
            set = (CardSet)(value & 0xff);

            // A value that decodes to an undefined enum member returns false, but the decoded
            // values stay in the out parameters.
            if (XDebug.Verify(Enum.IsDefined(typeof(CardSet), set)) && XDebug.Verify(Enum.IsDefined(typeof(CardRarity), rarity)))
            { }
            else
                return false;      

            return true;
        }

        public LootTable Get(GUID guid)
        {
            LootTable result;
            // Returns null when no table has the guid.
            ByGuid.TryGetValue(guid, out result);
            return result;
        }

        public static List<GUID> OpenPack(IServerSettings serverSettings, IPlayerData playerData, DBID itemDbid, GUID itemGuid, out string lootTableName, int karma = 0, IRng rng = null)
        {
            if (rng == null)
            {
                // Without a supplied rng, a new generator is seeded from the item's dbid value
                // truncated to 32 bits.
                rng = new Rng((uint)itemDbid.value);
            }

            LootTable lootTable = null;

            // Only booster items get a loot table; any other item falls through to the failure
            // path below.
            if (Item.IsBooster(itemGuid))
            {
                // Starts from the core table, which the special event may replace below.
                lootTable = LootTableDatabase.Instance.Get(LootTableDatabase.Instance.CoreBoosterTable);

                // Special booster pack event
                if (LootTableDatabase.Instance.CoreBoosterTableSpecial != GUID.Invalid && serverSettings != null
                    && serverSettings.SpecialBoosterChance >= 100 && rng.GenerateInt(serverSettings.SpecialBoosterChance) == 0)
                { 
                    // Reached only when a special table is configured, settings exist, the chance
                    // setting is at least 100 and the roll returns 0. If the special table can't
                    // be found, the core table stays.
                    XDebug.Log(string.Format("Opened a special pack! AccountId={0}; Name={1};",
                        playerData?.AccountId, playerData?.Name));

                    var specialPackTable = LootTableDatabase.Instance.Get(LootTableDatabase.Instance.CoreBoosterTableSpecial);
                    if (specialPackTable != null)
                    {
                        lootTable = specialPackTable;
                    }
                }
            }

            // A missing table ends the call with a null list and the name none.
            if (!XDebug.Verify(lootTable != null))
            {
                XDebug.LogError("Failed to get loot table for item Dbid:{0:x}", itemDbid);
                lootTableName = "none";
                return null;
            }

            lootTableName = lootTable.Name;

            var result = new List<GUID>();

            // Both arrays are indexed by the integer value of a card's rarity.
            int[] vanityCardChats = serverSettings.VanityCardBoosterChance; // get the chances of rolling a vanity card from boosters
            int[] wildCards = serverSettings.WildCardBoosterChance; // get the chances of rolling a wild card from boosters

            // Generate the contents of the pack.
            var items = new List<Item>();
            // If generation does not report success, the method returns null and hands out no
            // cards.
            if (XDebug.Verify(lootTable.GenerateItems(items, serverSettings, playerData, rng, new HashSet<GUID>()) == LootTableResult.Success))
            {
                foreach (var item in items)
                {
                    // An unknown card, or any quantity other than 1, throws away the whole pack
                    // with null, not just that item.
                    var c = CardDatabase.Instance.GetCardData(item.ItemTypeGuid);
                    if (!XDebug.Verify(c != null))
                    {
                        XDebug.LogWarning("Opening pack Dbid:{0:x} generated unknown card guid:{1:x}", itemDbid, item.ItemTypeGuid);
                        return null;
                    }

                    if (!XDebug.Verify(item.Quantity == 1))
                    {
                        XDebug.LogError("Opening pack Dbid:{0:x} generated unknown card guid:{1:x} with invalid quantity:{2}", itemDbid, item.ItemTypeGuid, item.Quantity);
                        return null;
                    }

                    // check for vanity chances based on rarity
                    if (vanityCardChats != null && vanityCardChats[(int)c.rarity] >= 10)
                    {
                        // An upgrade needs a per-rarity chance of at least 10. The card becomes
                        // its vanity variant only when the roll returns 0 and a variant exists.
                        int vanityChance = vanityCardChats[(int)c.rarity];
                        if (rng.GenerateInt(vanityChance) == 0)
                        {
                            GUID vanityCardGuid = CardDatabase.Instance.GetCardDataVariant(c.guid, c.set, true);

                            if (vanityCardGuid != GUID.Invalid)
                            {
                                CardData vanityCard = CardDatabase.Instance.GetCardData(vanityCardGuid);
                                if (XDebug.Verify(vanityCard != null))
                                {
                                    // Both the item and c are replaced, so the wild card check
                                    // below sees the vanity card.
                                    item.ItemTypeGuid = vanityCardGuid;
                                    c = vanityCard;
                                }
                            }
                        }
                    }

                    // check for wild cards based on rarity
                    if (!c.IsVanity && c.burn != ManaType.Clear && wildCards != null && wildCards[(int)c.rarity] >= 40)
                    {
                        // Wild card replacement skips vanity cards, including ones just upgraded
                        // above, and cards with Clear burn. It also needs a per-rarity chance of
                        // at least 40.
                        int wildCardChance = wildCards[(int)c.rarity];
                        if (rng.GenerateInt(wildCardChance) == 0)
                        {
                            // The wild card is chosen by the card's set, rarity and burn.
                            GUID wildCardGuid = CardDatabase.Instance.GetWildCard(c.set, c.rarity, c.burn);

                            if (wildCardGuid != GUID.Invalid)
                            {
                                CardData wildCard = CardDatabase.Instance.GetCardData(wildCardGuid);
                                if (XDebug.Verify(wildCard != null))
                                {
                                    item.ItemTypeGuid = wildCardGuid;
                                    c = wildCard;
                                }
                            }
                        }
                    }

                    // Adds the final guid, after any vanity or wild card swap.
                    result.Add(item.ItemTypeGuid);
                }

                return result;
            }

            return null;
        }
    }
}
