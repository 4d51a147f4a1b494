/*
 * Tracks one player's draft: each round GenerateOptions fills CurrentOptions from the configured
 * pool, HandlePickResponse adds the chosen card to either the relic set or the card collection,
 * and ConstructDeck turns the finished collection into a deck. Init must run before the other
 * members are used, since the parameters, collection, relics and per-color counts are
 * NonSerialized and are only set there. cardCountByManaType is rebuilt in Init and kept in step by
 * AddCard. GenerateOptions passes it to the parameters so that color culling can see which colors
 * the collection holds least of.
 */
namespace BrisaTec.Ccg
{
    using System;
    using System.Collections.Generic;
    using BrisaTec.Util;

    [Serializable]
    public class SDraft
    {
        /// <summary>
        /// Size of the per-color count arrays; each card's burn value is used directly as an index
        /// into them, so it must stay below this.
        /// </summary>
        private const int ManaTypeCount = 7;

        [NonSerialized]
        private SDraftParameters parameters;

        [DoNotTransmit]
        public Rng rng;

        [DoNotTransmit]
        private HashSet<ManaType> availableColors; // All colors player is eligible to receive.

        /// <summary>
        /// GUIDs of the cards offered this round; GenerateOptions replaces the whole list, and it
        /// starts out null.
        /// </summary>
        public List<GUID> CurrentOptions;
        /// <summary>
        /// Bit set of the picks made this round; PickedCount counts its set bits and
        /// GenerateOptions resets it to zero.
        /// </summary>
        public uint CurrentPicks;

        public int Round;

        [NonSerialized]
        private HashSet<GUID> relics;    // Collection of ids for cards which are relics.

        [NonSerialized]
        private CardList collection;    // Collection of ids for cards added to the draft deck.


        [NonSerialized]
        private Dictionary<GUID, uint> availablePrestigeCards; // The cards that are available for Prestige Reward, along with counts.

        /// <summary>
        /// Collection cards per burn color, indexed by the burn value; it is not serialized, so
        /// Init rebuilds it from the collection.
        /// </summary>
        [NonSerialized]
        private int[] cardCountByManaType;

        public int TargetRounds
        {
            get { return this.parameters.TargetRounds; }
        }

        public int MinDeckSize
        {
            get { return this.parameters.MinDeckSize; }
        }

        public HashSet<GUID> Relics
        {
            get { return this.relics; }
        }

        public CardList Collection
        {
            get { return this.collection; }
        }

        public bool Done
        {
            get
            {
                // Round counts completed rounds, so with TargetRounds 27 the draft is done once
                // Round reaches 27; without a collection it never counts as done.
                return this.collection != null && this.Round >= this.TargetRounds;
            }
        }

        public Action OnPickAction
        {
            set { this.onPickAction = value; }
        }

        public Dictionary<GUID, uint> AvailablePrestigeCards {
            set { availablePrestigeCards = value; }
        }

        [NonSerialized]
        private Action onPickAction;

        /// <summary>
        /// Sets the state that serialization does not carry and recounts the collection by burn
        /// color. A null rng keeps the current generator and its sequence. Cards missing from the
        /// database fail the Verify and are left out of the counts.
        /// </summary>
        public void Init(Rng rng, SDraftParameters parameters, HashSet<GUID> relics, CardList collection,
                         HashSet<ManaType> availableColors, Dictionary<GUID, uint> availablePrestigeCards)
        {
            this.parameters = parameters;
            this.relics = relics;
            this.collection = collection;
            this.availableColors = availableColors;
            this.availablePrestigeCards = availablePrestigeCards;
            if (rng != null) {
                this.rng = rng;
            }
            cardCountByManaType = new int[ManaTypeCount];
            if (collection != null) {
                foreach (KeyValuePair<GUID, uint> kvp in collection) {
                    GUID guid = kvp.Key;
                    CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(guid, "DraftInit");
                    if (XDebug.Verify(cardData != null, new ParamGuard())) {
                        cardCountByManaType[(int)cardData.burn]++;
                    }
                }
            }
        }

        /// <summary>
        /// Leaves every field at its default; Init must run before the draft is used.
        /// </summary>
        private SDraft() { }

        /// <summary>
        /// Starts or resumes a draft at the given round, then runs Init.
        /// </summary>
        public SDraft(Rng rng, SDraftParameters parameters, HashSet<GUID> relics, CardList collection,
                      HashSet<ManaType> availableColors, Dictionary<GUID, uint> prestigeCards, int round)
        {
            this.Round = round;
            this.Init(rng, parameters, relics, collection, availableColors, prestigeCards);
        }

        public bool CanPick
        {
            get
            {
                // True on every round before the last, and on the last round only while picks
                // remain. Example: with TargetRounds 27 and ConcurrentPicks 2, rounds 0 to 25 give
                // true; round 26 gives true after one pick (PickedCount 1) and false after two.
                return this.Round < this.TargetRounds - 1 || this.PickedCount < this.ConcurrentPicks;
            }
        }

        /// <summary>
        /// Returns the number of options to pick this round. 0 is returned
        /// if the CurrentOptions list is empty.
        /// </summary>
        public int ConcurrentPicks
        {
            get
            {
                if (!XDebug.Verify(CurrentOptions != null && CurrentOptions.Count > 0))
                    return 0;

                // The first option decides what kind of round this is: a path card allows one
                // pick, and anything else uses the parameters' ConcurrentPicks.
                CardData next = MTSingleton<CardDatabase>.Instance.GetCardData(CurrentOptions[0]);
                if (!XDebug.Verify(next != null))
                    return 0;

                if (next.UsePathCard)
                    return 1;
                else
                    return parameters.ConcurrentPicks;
            }
        }

        /// <summary>
        /// Index into CullParameters of the rule set in force. It is not serialized, so after
        /// loading it restarts at 0 and AdvanceColorCullIndex walks it forward again.
        /// </summary>
        [NonSerialized]
        private int ColorCullIndex = 0;

        /// <summary>
        /// Moves the index forward only, and only while the next entry's Round is below the current
        /// Round. Example: with entries for rounds 0, 5 and 10 at Round 6, it steps past 5 to index
        /// 1 and stops at 10. At Round 5 the index stays 0, so an entry takes effect the round
        /// after its Round value.
        /// </summary>
        private void AdvanceColorCullIndex()
        {
            while (parameters.CullParameters != null &&
                   parameters.CullParameters.IsValidIdx(ColorCullIndex + 1) &&
                   parameters.CullParameters[ColorCullIndex + 1].Round < Round)
            {
                ColorCullIndex++;
            }
        }

        /// <summary>
        /// Offers the options of the current round from the round's pool (CardPools in turn, one a
        /// round) with the round's color culling, and clears the picks.
        /// </summary>
        public void GenerateOptions()
        {
            AdvanceColorCullIndex();
            // No culling applies when CullParameters is null or the index lies outside it.
            SDraftColorCullParameters cullParameters = parameters.CullParameters != null && parameters.CullParameters.IsValidIdx(ColorCullIndex)
                ? parameters.CullParameters[ColorCullIndex] : null;
            // Pools rotate by round. With CardPools [Common, Uncommon, Rare], round 4 uses index 4
            // % 3 = 1, which is Uncommon; an empty list falls back to Common.
            DraftPool pool = parameters.CardPools.Count > 0 ? parameters.CardPools[Round % parameters.CardPools.Count] : DraftPool.Common;
            List<CardData> options = parameters.GenerateOptions(rng, pool, collection, cardCountByManaType, cullParameters);
            // A null result (a missing pool, or no color left for a slot) becomes an empty option
            // list rather than null.
            CurrentOptions = options != null ? options.ConvertAll(card => card.guid) : new List<GUID>();
            CurrentPicks = 0;
        }

        public void HandlePickResponse(DraftResponse response)
        {
            // Picks that arrive before Init has supplied a collection and a relic set, or that
            // name no card, are dropped.
            if (!XDebug.Verify(this.Collection != null && this.Relics != null))
                return;

            if (!XDebug.Verify(response.PickedCard != GUID.Invalid))
                return;

            // Only the collection or the relics change here; this method does not touch
            // CurrentPicks or Round.
            AddCard(response.PickedCard);
        }

        private void AddCard(GUID pickedGuid)
        {
            CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(pickedGuid);
            if (!XDebug.Verify(cardData != null))
                return;

            // Path cards become relics and are not counted by color. Other cards go into the
            // collection and raise the count for their burn color, which culling reads in later
            // rounds.
            if (cardData.UsePathCard)
            {
                relics.Add(pickedGuid);
            }
            else
            {
                collection.AddCard(pickedGuid, 1);
                if (XDebug.Verify(cardCountByManaType.IsValidIdx((int)cardData.burn)))
                {
                    cardCountByManaType[(int)cardData.burn]++;
                }
            }
        }

        public int PickedCount
        {
            get
            {
                int bits = 0;
                // Each pass clears the lowest set bit, so the loop runs once per picked slot:
                // 0b1011 gives 3.
                for (uint num = CurrentPicks; num != 0; num &= num - 1)
                    bits++;
                return bits;
            }
        }

        /// <summary>
        /// Builds a deck of MinDeckSize cards drawn mainly from the colors the collection holds
        /// most of. It returns null if the collection is missing or smaller than MinDeckSize.
        /// </summary>
        public Deck ConstructDeck()
        {
            if (!XDebug.Verify(collection != null && collection.Count >= parameters.MinDeckSize))
                return null;

            Deck deck = new Deck();
            deck.Name = Localization.Get("DraftDeck");
            deck.Dbid = DBID.Generate(DBID.Class.Deck);
            deck.PlayerModifiers = new List<GUID>();

            if (XDebug.Verify(relics != null))
            {
                foreach (GUID modifier in relics)
                    deck.SetPlayerModifier(modifier);
            }

            // Expands the collection so that a card held twice appears twice.
            var cards = new List<CardData>(collection.Cards.Count);
            foreach (KeyValuePair<GUID, uint> p in collection)
                for (int count = 0; count < p.Value; count++)
                    cards.Add(MTSingleton<CardDatabase>.Instance.GetCardData(p.Key));

            uint[] countByManaColor = new uint[ManaTypeCount];

            foreach (var c in cards)
                countByManaColor[(int)c.burn]++;

            ManaType[] sortByCount = new ManaType[ManaTypeCount];
            for (int i = 0; i < ManaTypeCount; i++)
                sortByCount[i] = (ManaType)i;

            // Orders the color indexes by card count, largest first.
            Array.Sort(sortByCount, (a, b) => (int)(countByManaColor[(int)b] - countByManaColor[(int)a]));

            int numCardsDesired = parameters.MinDeckSize;

            int numColorsUsed = 0;
            // Finds the fewest top colors whose cards reach MinDeckSize. Example: counts 20, 15
            // and 10 with MinDeckSize 40 give sums of 20, then 35, then 45, so three colors are
            // used. If no sum reaches it, the loop ends with numColorsUsed at 6.
            for (numColorsUsed = 1; numColorsUsed < 6; numColorsUsed++)
            {
                uint cardCount = 0;
                for (int i = 0; i < numColorsUsed; i++)
                    cardCount += countByManaColor[(int)sortByCount[i]];

                if (cardCount >= numCardsDesired)
                    break;
            }

            XDebug.Log($"Draft deck colors:{numColorsUsed}");

            // One bit per chosen color, with bit n standing for mana type n.
            uint usedColorMask = 0;
            for (int i = 0; i < numColorsUsed; i++)
                usedColorMask |= 1u << (int)sortByCount[i];

            // Slots 0 to 6 hold cards by burn color; slot 7 collects every card that falls outside
            // the chosen colors.
            var cardsByColor = new List<CardData>[8];
            foreach (var c in cards)
            {
                bool oneColorHybrid = false;
                // A card stays in its color bucket only if its burn color is chosen and every one
                // of the first six mana types it costs is chosen as well; otherwise it goes to
                // slot 7.
                if ((usedColorMask & (1 << (int)c.burn)) != 0)
                {
                    oneColorHybrid = true;
                    if (c.cost != null)
                    {
                        for (int i = 0; i < ManaTypeCount - 1; i++)
                        {
                            if (c.GetCost(i) > 0 && (usedColorMask & (1 << i)) == 0)
                            {
                                oneColorHybrid = false;
                                break;
                            }
                        }
                    }
                }
                if (!oneColorHybrid)
                    XList.GetAndCreateIfNull(ref cardsByColor[7]).Add(c);
                else
                    XList.GetAndCreateIfNull(ref cardsByColor[(int)c.burn]).Add(c);
            }

            for (int i = 0; i <= 7; i++)
            {
                if (cardsByColor[i] != null)
                    cardsByColor[i].Sort((a, b) =>
                    {
                        if (a.rarity != b.rarity)
                            return (int)a.rarity - (int)b.rarity;
                        if (!XMath.Approximately(a.DraftRating, b.DraftRating))
                            return a.DraftRating < b.DraftRating ? -1 : 1;

                        for (int t = 0; t < sortByCount.Length; t++)
                        {
                            var type = sortByCount[t];
                            var costA = a.GetCost(type) + (a.burn == type ? 1 : 0);
                            var costB = b.GetCost(type) + (b.burn == type ? 1 : 0);
                            if (costA != costB)
                                return costA - costB;
                        }
                        var costC = a.ConvertedManaCost;
                        var costD = b.ConvertedManaCost;
                        if (costC != costD)
                            return costC - costD;

                        return a.guid.CompareTo(b.guid);
                    });
            }

            // Each pass deals one card from the end of each chosen color's bucket in turn, so the
            // colors fill evenly. A card comes from slot 7 only when all of those buckets are
            // empty. If slot 7 is empty too, the Verify fails and the loop stops, returning a deck
            // short of MinDeckSize.
            while (deck.Count < parameters.MinDeckSize)
            {
                bool found = false;
                for (int chosenColor = 0; chosenColor < numColorsUsed; chosenColor++)
                {
                    if (deck.Count >= parameters.MinDeckSize)
                        break;

                    var cs = cardsByColor[(int)sortByCount[chosenColor]];
                    if (cs != null && cs.Count > 0)
                    {
                        CardData c = cs[cs.Count - 1];
                        deck.AddCard(c.guid, 1, true);
                        cs.RemoveAt(cs.Count - 1);
                        found = true;
                    }
                }
                if (found) continue;

                List<CardData> byColors = cardsByColor[7];
                if (XDebug.Verify(byColors != null && byColors.Count > 0,
                                  "Error building draft deck"))
                {
                    CardData c = byColors[byColors.Count - 1];
                    deck.AddCard(c.guid, 1, true);
                    byColors.RemoveAt(byColors.Count - 1);
                    continue;
                }
                break;
            }
            return deck;
        }
    }
}
