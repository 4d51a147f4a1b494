namespace BrisaTec.Ccg
{
    using BrisaTec.Util;
    using static BrisaTec.Util.Json;

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Represents a collection of cards as ids and amounts.
    /// </summary>
    [Readable]
    public class CardList : ICardCollection, IEnumerable<KeyValuePair<GUID, uint>>, IJsonSerializeReceiver
    {
        /// <summary>
        /// Number of card colors used for burn and cost types.
        /// </summary>
        private const int ColorCount = 6;

        /// <summary>
        /// Info about a single card in a list. New, amount.
        /// </summary>
        [Readable]
        public class CardInfo
        {
            public GUID CardGuid;
            public uint Count;
            [OmitIfDefault]
            public Flags Flags;

            private CardInfo() { }
            public CardInfo(GUID cardguid, uint count, Flags flags = 0)
            {
                this.CardGuid = cardguid;
                this.Count = count;
                this.Flags = flags;
            }
            public CardInfo(CardInfo other)
            {
                this.CardGuid = other.CardGuid;
                this.Count = other.Count;
                this.Flags = other.Flags;
            }

            /// <summary>
            /// True only while the New bit is set; other bits are ignored.
            /// </summary>
            public bool IsNew { get { return (Flags & Flags.New) != 0; } }
            public void ClearNewFlag() { Flags &= ~Flags.New; }

            public CardData CardData { get { return CardDatabase.Instance.GetCardData(this.CardGuid); } }
        }

        /// <summary>
        /// Used to specify various aspects of card state.
        /// </summary>
        [Flags]
        public enum Flags
        {
            /// <summary>
            /// State indicating the player hasn't looked at it yet.
            /// </summary>
            New = (1 << 0),
        }

        /// <summary>
        /// Serialized data. Card info keyed by card guid.
        /// </summary>
        public Dictionary<GUID, CardInfo> Cards;

        /// <summary>
        /// Total count of all cards including amounts of each.
        /// This value is maintained by the code which alters the list of cards.
        /// </summary>
        private uint count;               // Including Amounts of Each

        /// <summary>
        /// Constructor.
        /// </summary>
        public CardList()
        {
        }

        /// <summary>
        /// Full deep copy.
        /// </summary>
        public CardList CloneCardList()
        {
            CardList clone = new CardList();

            // Null stays null in the clone, so a list that was never filled keeps that state.
            clone.Cards = null;
            clone.count = 0;
            if (this.Cards != null)
            {
                clone.Cards = new Dictionary<GUID, CardInfo>();
                foreach (KeyValuePair<GUID, CardInfo> card in this.Cards)
                {
                    // Entries whose key disagrees with their stored guid are dropped from the
                    // clone and from its count.
                    if (XDebug.Verify(card.Key == card.Value.CardGuid))
                    {
                        // Clone
                        clone.Cards.Add(card.Key, new CardInfo(card.Value));
                        // The clone's count is rebuilt from the copied entries instead of copied,
                        // so it matches what was kept.
                        clone.count += card.Value.Count;
                    }
                }
            }
            return clone;
        }

        public ICardCollection Clone()
        {
            return CloneCardList();
        }

        /// <summary>
        /// Total count of all cards.
        /// </summary>
        public uint Count { get { return this.count; } }

        /// <summary>
        /// Total count of unique base cards with a nonzero amount.
        /// Variants are counted as their base card.
        /// </summary>
        public uint UniqueCount
        {
            get
            {
                // Distinct base guids, so a card and two variants of it with counts 1, 2, 1 add 1,
                // not 3.
                HashSet<GUID> uniqueset = new HashSet<GUID>();
                if (this.Cards == null)
                {
                    return 0;
                }
                foreach (KeyValuePair<GUID, CardInfo> kvp in this.Cards)
                {
                    if (kvp.Value.Count > 0)
                    {
                        GUID baseguid = CardDatabase.Instance.GetBaseCard(kvp.Key);
                        uniqueset.Add(baseguid);
                    }
                }
                return (uint)(uniqueset.Count);
            }
        }

        /// <summary>
        /// Bit flags of the card colors (burn and cost types) used by the cards in this list.
        /// </summary>
        public uint CardColorFlags
        {
            get
            {
                uint colorFlags = 0;

                if (this.Cards != null)
                {
                    foreach (KeyValuePair<GUID, CardInfo> entry in this.Cards)
                    {
                        GUID cardGuid = entry.Key;
                        CardData cardData = CardDatabase.Instance.GetCardData(cardGuid);
                        if (XDebug.Verify(cardData != null))
                        {
                            // Burn values at or above ColorCount are skipped so the shift stays
                            // inside the six color bits.
                            if ((int)(cardData.burn) < ColorCount)
                            {
                                colorFlags |= 1u << (int)(cardData.burn);
                            }

                            // Any cost type with a positive amount sets its bit; e.g. burn 2 and a
                            // cost in type 0 give 0b101.
                            for (int cost = 0; cost < ColorCount; ++cost)
                            {
                                if (cardData.GetCost(cost) > 0)
                                {
                                    colorFlags |= 1u << cost;
                                }
                            }
                        }
                    }
                }
                
                return colorFlags;
            }
        }

        /// <summary>
        /// Iterate across all cards in the collection.
        /// </summary>
        public IEnumerator<KeyValuePair<GUID, uint>> GetEnumerator()
        {
            if (this.Cards != null)
            {
                foreach (KeyValuePair<GUID, CardInfo> entry in this.Cards)
                {
                    yield return new KeyValuePair<GUID, uint>(entry.Key, entry.Value.Count);
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Update state before serialization.
        /// </summary>
        public void OnBeforeJsonSerialize(OptionFlags flags)
        {
        }

        /// <summary>
        /// Update state after deserialization.
        /// </summary>
        public void OnAfterJsonDeserialize(OptionFlags flags)
        {
            // The cached count is not serialized, so it must be rebuilt and bad entries trimmed
            // after loading.
            updateCount("CardList::OnAfterJsonDeserialize");
        }

        /// <summary>
        /// Updated the cached count while also trimming the list of cards with invalid card guids.
        /// Entries with no info or a count of zero are removed too.
        /// </summary>
        private uint updateCount( string debugSource = "" )
        {
			count = 0;
            if (Cards != null)
            {
	            // Keys are gathered first and removed afterwards because a Dictionary cannot be
	            // changed while it is enumerated.
	            List<GUID> remove = new List<GUID>();
	            foreach (KeyValuePair<GUID, CardInfo> entry in Cards)
	            {
		            // Unknown guids, null infos and zero counts are all removed, so the count only
		            // sums entries that stay.
		            if( CardDatabase.Instance.GetCardData(entry.Key, debugSource) != null && entry.Value != null && entry.Value.Count > 0)
                    {
						count += entry.Value.Count;
					}
                    else
                    {
						// Remove it from the collection.
						remove.Add( entry.Key );
					}
	            }
	            foreach (GUID guid in remove)
	            {
		            Cards.Remove(guid);
	            }
	        }
            return count;
        }

        #region IsNew

        /// <summary>
        /// Get whether this card is marked as new.
        /// </summary>
        public bool GetIsNew( GUID cardguid )
        {
			CardInfo info;
            return (Cards != null && Cards.TryGetValue(cardguid, out info) && info.IsNew);
        }

        /// <summary>
        /// Sets or clears the "new" state of this card.
        /// </summary>
        public void SetIsNew( GUID cardguid, bool value )
        {
            CardInfo info;
            if(Cards != null && Cards.TryGetValue(cardguid, out info))
            {
                if (value)
                {
                    info.Flags |= Flags.New;
                }
                else
                {
                    info.ClearNewFlag();
                }
            }
        }

		/// <summary>
		/// Clear "new" states in all cards.
		/// </summary>
        /// <returns>true if any updates are made.</returns>
		public bool ClearNew()
		{
            bool changed = false;
            if (Cards != null)
            {
                foreach (KeyValuePair<GUID, CardInfo> entry in Cards)
                {
                    if (entry.Value.IsNew)
                    {
                        changed = true;
                    }
                    // Cleared on every entry; only entries that had the flag count as a change.
                    entry.Value.ClearNewFlag();
                }
            }
            return changed;
		}

        #endregion

        #region Count

        /// <summary>
        /// Returns amount of cards (cardguid) in the list. Returns 0 if cardguid doesn't exist in the list.
        /// </summary>
        /// <returns>amount of cards cardguid to obtain</returns>
        public uint GetCardCount( GUID cardguid )
        {
            if (this.Cards == null)
            {
                return 0;
            }

            CardInfo info;
            if (this.Cards.TryGetValue(cardguid, out info))
            {
                return info.Count;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Sum count of the base base guid and any variants, using CardDatabase.GetAllCardVariants()' knowledge of what the variant guids are.
        /// </summary>
        public uint GetCardCountAllVariants(GUID cardguid)
        {
            if (this.Cards == null)
            {
                return 0;
            }

            uint count = 0;
            // Includes the base guid itself; guids absent from the list add 0.
            foreach(GUID variantGuid in CardDatabase.Instance.GetAllCardVariants(cardguid))
            {
                // Add all base and variant guid cards.
                count += this.GetCardCount(variantGuid);
            }

            return count;
        }

        /// <summary>
        /// Returns both count and flags about a card.
        /// </summary>
        /// <returns>true if the card was found, otherwise count will be 0 and flags will be default</returns>
        public bool GetCardInfo(GUID cardguid, out uint count, out bool isNew)
        {
            CardInfo info;
            if (this.Cards != null && this.Cards.TryGetValue(cardguid, out info))
            {
                count = info.Count;
                isNew = (info.Flags & Flags.New) != 0;
                return true;
            }
            else
            {
                count = 0;
                isNew = false;
                return false;
            }
        }

        /// <summary>
        /// Sets whether a card is new or not.
        /// </summary>
        public void SetCardIsNew(GUID cardguid, bool isNew)
        {
            CardInfo info;
            if (this.Cards != null && this.Cards.TryGetValue(cardguid, out info))
            {
                if (isNew)
                {
                    info.Flags |= Flags.New;
                }
                else
                {
                    info.Flags &= ~Flags.New;
                }
            }
        }

        /// <summary>
        /// Increment the amount of a card to obtain in this list. This is a typical setter.
        /// </summary>
        /// <returns> true if we add the card</returns>
        public bool AddCard(GUID cardguid, uint num)
        {
            // Zero is refused so no empty entry is created, and the result is false.
            if (num == 0)
            {
                return false;
            }

            if (this.Cards == null)
            {
                this.Cards = new Dictionary<GUID, CardInfo>();
            }

            CardInfo info;
            if (Cards.TryGetValue(cardguid, out info))
            {
                // uint addition; an existing count near uint.MaxValue wraps around with no check.
                info.Count += num;
            }
            else if (num > 0)
            {
                // New entries start without the New flag.
                this.Cards.Add(cardguid, new CardInfo(cardguid, num));
            }

            this.count += num;
            return true;
        }

        /// <summary>
        /// Decrement the amount of a card to obtain in this list. This is a typical setter.
        /// If count of cardguid in the list is equal or greater to amount we can do a remove.
        /// </summary>
        /// <returns>true if we successfully remove the cards</returns>
        public bool RemoveCard(GUID cardguid, uint num)
        {
            if (this.Cards == null)
            {
                return false;
            }

            CardInfo info;
            if (!Cards.TryGetValue(cardguid, out info))
            {
                return false;
            }
            // Refuses a partial removal; the list is left unchanged when there are not enough
            // cards.
            if (info.Count < num)
            {
                return false;
            }

            info.Count -= num;

            // Entries that reach zero are removed, keeping the rule that stored counts are
            // positive.
            if (info.Count == 0)
            {
                Cards.Remove(cardguid);
            }
            count -= num;

            return true;
        }

        /// <summary>
        /// Set the amount of a card to obtain in this list. This is a typical setter.
        /// If num is 0, we do a remove.
        /// </summary>
        /// <returns>true if we add, change, or remove the card</returns>
        public bool SetCardCount(GUID cardguid, uint num)
        {
            if (this.Cards == null)
            {
                this.Cards = new Dictionary<GUID, CardInfo>();
            }

            CardInfo info;
            if (this.Cards.TryGetValue(cardguid, out info))
            {
                if (info.Count != num)
                {
                    // The old amount is subtracted first and the new one added back, e.g. 3
                    // changed to 5 moves the total by +2.
                    this.count -= info.Count;

                    if (num == 0)
                    {
                        this.Cards.Remove(cardguid);
                    }
                    else
                    {
                        this.count += num;
                        info.Count = num;
                    }
                    return true;
                }
            }
            else if (num > 0)
            {
                this.count += num;
                this.Cards.Add(cardguid, new CardInfo(cardguid, num));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Limit the amount of a card in this list to num.
        /// If num is 0, we do a remove.
        /// </summary>
        /// <returns>true if we change or remove the card</returns>
        public bool SetCardMax(GUID cardguid, uint num)
        {
            // Always true for a uint, so this check never rejects.
            if (!XDebug.Verify(num >= 0))
            {
                return false;
            }

            // Max can remove the card but not add it.

            if (this.Cards == null)
            {
                // Creates the dictionary even though nothing is added, so Cards is non-null after
                // this call.
                this.Cards = new Dictionary<GUID, CardInfo>();
            }

            CardInfo info;
            if (this.Cards.TryGetValue(cardguid, out info) && info.Count > num)
            {
                // Only shrinks: with count 4 and max 2, the total drops by 2; a count at or below
                // max is untouched.
                uint reduction = info.Count - num;
                this.count -= reduction;
                if (num == 0)
                {
                    this.Cards.Remove(cardguid);
                }
                else
                {
                    info.Count = num;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes all cards.
        /// </summary>
        public void Clear()
        {
            if (this.Cards != null)
            {
                this.Cards.Clear();
            }
            count = 0;
        }

        #endregion

        #region Misc functions

        /// <summary>
        /// Output the current list of cardguids and counts as a CardCount array list.
        /// </summary>
        public List<CardCount> ToSetupList()
        {
            List<CardCount> list = new List<CardCount>();
            if (Cards == null)
            {
                return list;
            }
            foreach (KeyValuePair<GUID, CardInfo> kv in Cards)
            {
                list.Add(new CardCount(kv.Value.CardGuid, kv.Value.Count));
            }
            return list;
        }

        /// <summary>
        /// Removes or reduces count of cards in this collection if the specified collection doesn't have them.
        /// </summary>
        public bool Prune(CardList collection)
        {
            bool changed = false;
            List<GUID> toRemove = null;
            if (Cards == null)
            {
                return false;
            }
            foreach (KeyValuePair<GUID, CardInfo> entry in Cards)
            {
                if (CardDatabase.Instance.GetCardData(entry.Key) == null)
                {
                    if (toRemove == null)
                    {
                        toRemove = new List<GUID>();
                    }
                    toRemove.Add(entry.Key);
                    changed = true;
                }
                else
                {
                    uint collectionCount = collection.GetCardCount(entry.Key);
                    // Cards the other collection lacks are dropped entirely; unknown guids were
                    // already marked above.
                    if (entry.Value.Count <= 0 || collectionCount <= 0)
                    {
                        if (toRemove == null)
                        {
                            toRemove = new List<GUID>();
                        }
                        toRemove.Add(entry.Key);
                        changed = true;
                    }
                    else if (entry.Value.Count > collectionCount)
                    {
                        // Clamped to the other collection's amount; e.g. 3 here and 1 there
                        // reduces the total by 2.
                        this.count -= entry.Value.Count - collectionCount;
                        entry.Value.Count = collectionCount;
                        changed = true;
                    }
                }
            }
            if (toRemove != null)
            {
                foreach (GUID cardGuid in toRemove)
                {
                    // Removal goes through SetCardCount after the loop so the cached count is
                    // reduced by each removed amount.
                    SetCardCount(cardGuid, 0);
                }
            }
            return changed;
        }

        #endregion
    }
}
