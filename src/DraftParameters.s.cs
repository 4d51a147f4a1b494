/*
 * Holds the draft settings read from a JSON resource and turns the card database into weighted
 * pools that supply each round's options. GetOrLoadFromResource caches one instance per path.
 * After deserialization, OnAfterJsonDeserialize clamps out-of-range counts and then builds the
 * pools, so GenerateOptions needs an instance that went through that step or was cloned from one.
 * Each pool keeps one picker per mana type. Option generation picks a color per slot, applies any
 * color culling, and then draws a card, retrying to avoid duplicates and cards already at their
 * deck limit.
 */
namespace BrisaTec.Ccg
{
    using System;
    using BrisaTec.Util;
    using System.Collections.Generic;

    public class SDraftParameters : IJsonSerializeReceiver
    {
        public uint Seed;
        public HashSet<CardSet> CardSets = new HashSet<CardSet>();
        public int ConcurrentOptions = 5;
        public int ConcurrentPicks = 2;

        public int ConcurrentRelicOptions = 3;
        public int ConcurrentRelicPicks = 1;

        public int TargetRounds = 27;
        public List<int> BonusRoundPicks = new List<int>();

        public int MinDeckSize = 40;

        public List<SDraftColorCullParameters> CullParameters; // Set to non-null to start eliminating card colors as the draft progresses.

        public List<DraftPool> CardPools = new List<DraftPool>();

        /// <summary>
        /// Cache of loaded parameters keyed by resource path, shared by all callers and guarded by
        /// a lock on the dictionary itself.
        /// </summary>
        public static Dictionary<string, SDraftParameters> Singleton = new Dictionary<string, SDraftParameters>();

        /// <summary>
        /// Filled by buildPools; GenerateOptions returns null for any pool missing from it.
        /// </summary>
        private Dictionary<DraftPool, CardPool> cardPools = new Dictionary<DraftPool, CardPool>();

        private SDraftParameters() { }

        public static SDraftParameters GetOrLoadFromResource(string path)
        {
            // A failed load returns null and is not cached, so the next call for that path tries
            // again. The cached object is handed to every caller, so a change made through one
            // reference is seen by all; Clone gives a separate object.
            lock (Singleton)
            {
                SDraftParameters o;
                if (!Singleton.TryGetValue(path, out o))
                {
                    o = Json.FromJsonResouceFile<SDraftParameters>(path, true, Json.OptionFlags.PerformVersioning);
                    if (XDebug.Verify(o != null))
                        Singleton.Add(path, o);
                }
                return o;
            }
        }

        /// <summary>
        /// Copies the scalar values, but the sets, lists and built pools are shared references, so
        /// editing CardSets or CullParameters on the copy also changes the original. The pools are
        /// not rebuilt.
        /// </summary>
        public SDraftParameters Clone()
        {
            var p = new SDraftParameters();
            p.Seed = Seed;
            p.CardSets = CardSets;
            p.ConcurrentOptions = ConcurrentOptions;
            p.ConcurrentPicks = ConcurrentPicks;
            p.TargetRounds = TargetRounds;
            p.BonusRoundPicks = BonusRoundPicks;
            p.MinDeckSize = MinDeckSize;
            p.ConcurrentRelicOptions = ConcurrentRelicOptions;
            p.ConcurrentRelicPicks = ConcurrentRelicPicks;
            p.CullParameters = CullParameters;
            p.CardPools = CardPools;
            p.cardPools = cardPools;
            return p;
        }

        public void OnBeforeJsonSerialize(Json.OptionFlags flags) { }

        public void OnAfterJsonDeserialize(Json.OptionFlags flags)
        {
            // Clamping runs before the pools are built.
            postSerializeFixup();
            buildPools();
        }

        /// <summary>
        /// A pool split by mana type, with one picker for each type from Blue up to index 6, each
        /// given GetDraftWeight as its weight function. Every card is filed under its burn type.
        /// Path and power pools draw only from the Clear picker.
        /// </summary>
        private class CardPool
        {
            private const int MaxAttempts = 100;

            private const int ManaTypeCount = 7;

            private readonly Dictionary<ManaType, Picker<CardData>> manaTypeToPicker =
                new Dictionary<ManaType, Picker<CardData>>();

            public bool IsPathOrPower;

            public CardPool(bool isPathOrPower)
            {
                this.IsPathOrPower = isPathOrPower;
                for (ManaType manaType = ManaType.Blue; (int)manaType < ManaTypeCount; manaType++)
                {
                    this.manaTypeToPicker[manaType] = new Picker<CardData>(GetDraftWeight);
                }
            }

            public void Add(CardData card)
            {
                Picker<CardData> cardData;
                // A card whose burn type has no picker fails the Verify and is dropped.
                if (XDebug.Verify(manaTypeToPicker.TryGetValue(card.burn, out cardData)))
                    cardData.Add(card);
            }

            private static int GetDraftWeight(CardData cardData)
            {
                return cardData.DraftWeight;
            }

            /// <summary>
            /// Fills count slots one after another, drawing cards for each slot until one is
            /// accepted. It returns null, discarding the options already chosen, if a slot has no
            /// color left to try or a picker lookup fails.
            /// </summary>
            public List<CardData> GenerateOptions(IRng rng, int count, CardList collection,
                                                  int[] cardCountByManaType, SDraftColorCullParameters cullParameters)
            {
                var options = new List<CardData>();

                // Color mask per slot: -1 allows every color; otherwise bit n is set for each of
                // the slot's AvailableColors, so [0, 2] gives 0b101.
                int[] availableBits = new int[count];
                for (int i = 0; i < count; i++)
                {
                    availableBits[i] = -1; // -1 means all of the many colors
                    if (cullParameters != null &&
                        cullParameters.SlotParameters != null &&
                        cullParameters.SlotParameters.IsValidIdx(i))
                    {
                        var sp = cullParameters.SlotParameters[i];

                        if (sp != null && sp.AvailableColors != null && sp.AvailableColors.Count > 0)
                        {
                            availableBits[i] = 0;
                            foreach (ManaType m in sp.AvailableColors)
                                availableBits[i] |= (1 << (int)m);
                        }
                    }
                }

                for (int i = 0; i < count; i++)
                {
                    // Colors found empty for this slot; they stay excluded for the rest of its
                    // attempts.
                    int usedColor = 0;
                    int numAttempts = 0;
                    while (true)
                    {
                        // Path and power pools skip color choice and culling and keep this value.
                        ManaType colorToUse = ManaType.Clear;
                        Picker<CardData> cardsByColor;
                        CardData pick;
                        if (!IsPathOrPower)
                        {
                            // A set bit means the color can't be used, either because it was found
                            // empty or because it lies outside the slot's allowed colors.
                            int unavailableMask = usedColor | (~availableBits[i]);
                            if (cullParameters != null &&
                                cullParameters.SlotParameters != null &&
                                cullParameters.SlotParameters.IsValidIdx(i))
                            {
                                var sp = cullParameters.SlotParameters[i];
                                if (sp != null)
                                {
                                    // Culling is redone on every attempt, so a retry may cull
                                    // different colors.
                                    Picker<ManaType> colors = new Picker<ManaType>();
                                    for (int c = 0; c < sp.CullColorCount; c++)
                                    {
                                        // Candidates are the usable colors with the fewest
                                        // collection cards. Example: counts 3, 1, 1 and 4 for
                                        // types 0 to 3 give candidates 1 and 2, and with
                                        // CullColorCount 2 both are culled. The next minimum is
                                        // found only once the candidates run out.
                                        if (colors.Count == 0)
                                        {
                                            int min = int.MaxValue;
                                            for (int b = 0; b < cardCountByManaType.Length; b++)
                                            {
                                                if ((unavailableMask & (1 << b)) == 0)
                                                {
                                                    if (min > cardCountByManaType[b])
                                                    {
                                                        min = cardCountByManaType[b];
                                                        colors.Clear();
                                                    }
                                                    if (min == cardCountByManaType[b])
                                                    {
                                                        colors.Add((ManaType)b);
                                                    }
                                                }
                                            }
                                        }
                                        // Culling stops early once no usable color remains.
                                        if (colors.Count <= 0)
                                        {
                                            break;
                                        }
                                        ManaType mixedColor = colors.PickAndRemove(rng);
                                        unavailableMask |= (1 << (int)mixedColor);
                                    }
                                }
                            }

                            var availableColors = new Picker<ManaType>();
                            // The loop stops before index 6, so only the first six types can be
                            // chosen for a slot here.
                            for (var manaType = ManaType.Blue; (int)manaType < ManaTypeCount - 1; manaType++)
                            {
                                if ((unavailableMask & (1 << (int)manaType)) == 0)
                                    availableColors.Add(manaType);
                            }
                            if (availableColors.Count == 0)
                                return null;

                            colorToUse = availableColors.Pick(rng);
                        }

                        if (!XDebug.Verify(manaTypeToPicker.TryGetValue(colorToUse, out cardsByColor)))
                            return null;

                        if (cardsByColor.Count == 0)
                        {
                            // if this color doesn't have any cards, don't pick it again.
                            usedColor |= (1 << (int)colorToUse);
                            numAttempts++;
                            continue;
                        }

                        pick = cardsByColor.Pick(rng);
                        if (!XDebug.Verify(pick != null))
                            return null;

                        // Counts the copies already in the collection across all variants. Cards
                        // below Path use their rarity's deck limit; path and power cards allow one
                        // copy.
                        uint pickCount = collection.GetCardCountAllVariants(pick.guid);
                        if (pickCount > 0)
                        {
                            uint maxCount = pick.type < CardType.Path
                                ? GameDatabase.GetMaxCountInDeckByRarity(pick.rarity)
                                : 1;
                            if (pickCount >= maxCount && numAttempts <= MaxAttempts)
                            {
                                numAttempts++;
                                continue;
                            }
                        }
                        // After MaxAttempts (100) tries a duplicate is accepted so the loop ends.
                        // A card at its deck limit is also accepted once the cap is passed.
                        if (numAttempts > MaxAttempts || options.FindIndex((item) => item == pick) < 0)
                        {
                            options.Add(pick);
                            break;
                        }
                        // Reached only when the card is already in this slot list; the retry
                        // counts toward the cap.
                        numAttempts++;
                    }
                }
                return options;
            }
        }

        /// <summary>
        /// Options from one pool: ConcurrentRelicOptions of a path or power pool, ConcurrentOptions
        /// of the others.
        /// </summary>
        public List<CardData> GenerateOptions(IRng rng, DraftPool pool, CardList collection, int[] cardCountByManaType,
                                              SDraftColorCullParameters cullParameters)
        {
            CardPool cardPool;
            // Fails when buildPools has not created this pool.
            if (!XDebug.Verify(cardPools.TryGetValue(pool, out cardPool)))
                return null;
            return cardPool.GenerateOptions(rng, cardPool.IsPathOrPower ? ConcurrentRelicOptions : ConcurrentOptions,
                                            collection, cardCountByManaType, cullParameters);
        }

        /// <summary>
        /// Rebuilds all seven pools from the whole card database. Playable cards (type below Path)
        /// need a listed set and a positive DraftWeight, and must be neither hidden nor vanity.
        /// Rare and Epic share the Rare pool, and other rarities go into no pool. Path and power
        /// cards are checked only for being hidden or a default relic, not for set or weight.
        /// </summary>
        private void buildPools()
        {
            if (!XDebug.Verify(MTSingleton<CardDatabase>.Instance != null))
                return;

            // The dictionary is replaced rather than cleared, so clones made earlier keep the
            // previous pools.
            cardPools = new Dictionary<DraftPool, CardPool>();
            cardPools.Add(DraftPool.Common, new CardPool(false));
            cardPools.Add(DraftPool.Uncommon, new CardPool(false));
            cardPools.Add(DraftPool.Rare, new CardPool(false));
            cardPools.Add(DraftPool.Path, new CardPool(true));
            cardPools.Add(DraftPool.Power, new CardPool(true));
            cardPools.Add(DraftPool.MobPath, new CardPool(true));
            cardPools.Add(DraftPool.MobPower, new CardPool(true));

            foreach (CardData card in MTSingleton<CardDatabase>.Instance.byguid.Values)
            {
                if (CardSets.Contains(card.set) && card.DraftWeight > 0 && !card.Hide
                    && card.type < CardType.Path && !card.IsVanity)
                {
                    switch (card.rarity)
                    {
                        case CardRarity.Rare:
                        case CardRarity.Epic:
                            cardPools[DraftPool.Rare].Add(card);
                            break;
                        case CardRarity.Uncommon:
                            cardPools[DraftPool.Uncommon].Add(card);
                            break;
                        case CardRarity.Common:
                            cardPools[DraftPool.Common].Add(card);
                            break;
                    }
                }
                else if (card.type == CardType.Path)
                {
                    if (!card.Hide && !MTSingleton<CardDatabase>.Instance.Relics.IsDefaultRelic(card.guid))
                    {
                        // Each path card goes into both the Path and MobPath pools, so the two
                        // hold the same cards; power cards are handled the same way below.
                        cardPools[DraftPool.Path].Add(card);
                        cardPools[DraftPool.MobPath].Add(card);
                    }
                }
                else if (card.type == CardType.Power)
                {
                    if (!card.Hide && !MTSingleton<CardDatabase>.Instance.Relics.IsDefaultRelic(card.guid))
                    {
                        cardPools[DraftPool.Power].Add(card);
                        cardPools[DraftPool.MobPower].Add(card);
                    }
                }
            }
        }

        /// <summary>
        /// Out-of-range counts fall back to the defaults; for example, a ConcurrentOptions of 0 or
        /// 12 becomes 5. When CardSets is null it returns before any clamping.
        /// </summary>
        private void postSerializeFixup()
        {
            if (!XDebug.Verify(CardSets != null))
                return;

            if (!XDebug.Verify(ConcurrentOptions > 0 && ConcurrentOptions < 10))
                ConcurrentOptions = 5;

            if (!XDebug.Verify(ConcurrentPicks > 0 && ConcurrentPicks < 10))
                ConcurrentPicks = 2;

            if (!XDebug.Verify(ConcurrentRelicOptions > 0 && ConcurrentRelicOptions < 5))
                ConcurrentRelicOptions = 3;

            if (!XDebug.Verify(ConcurrentRelicPicks > 0 && ConcurrentRelicPicks < 5))
                ConcurrentRelicPicks = 1;
        }
    }
}
