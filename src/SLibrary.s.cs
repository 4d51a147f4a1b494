/*
 * Models one player's draw pile as an ordered list of library cards, where the last index is the
 * top and index 0 the bottom, along with per-card reveal bitmasks and a store of remembered
 * abilities keyed by card IID. The outer class exposes game operations such as draw, peek,
 * shuffle, insert and move. It keeps its data in a copy-on-write inner object that can be shared
 * between game copies through a reference count. Every mutating method calls modify() or
 * modifyClear() before touching the list. That gives it an unshared inner object and zeroes the
 * cached checksum, so the change cannot leak into another game copy or leave a stale checksum.
 */
using System.Collections.Generic;
using BrisaTec.Ccg;
using BrisaTec.Util;
using BrisaTec;
using System;
using System.Collections;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Acts as a single targetable entity for the whole pile. It reports no card, no abilities and
    /// lane -1. Card data is reached through indexing, enumeration or the SLibCardEntity wrappers
    /// built from each stored card.
    /// </summary>
    [Serializable]
    public class SLibrary : SEntity, ISEntity, IEnumerable<SLibCard>
    {
        // if you add any variables, make sure to update members like Constructor, Clone, etc.
        [SerializeToJson]
        SLibraryInternal        library;
        [NonSerialized]
        IID                     iid;

        SLibrary() { }

        public SPlayer      SPlayer                     { get; private set; }
        public IID          Iid                         { get { return iid; } }

        /// <summary>
        /// For example, a player named Ann at index 1 gives "Library(Ann[1])".
        /// </summary>
        public string       Desc                        { get { return $"Library({SPlayer.Name}[{SPlayer.index}])"; } }

        public int          GetPlayerIdx(SGame sgame)   { return SPlayer.GetPlayerIdx(sgame); }
        public int          GetTeamIndex(SGame sgame)   { return SPlayer.GetTeamIndex(sgame); }

        public bool         HasCard                     { get { return false; } }
        public SCard        SCard                       { get { return null; } }
        public GUID         CardGuid                    { get { return GUID.Invalid; } }
        public CardData     CardData                    { get { return null; } }
        public TargetZone   Zone                        { get { return TargetZone.InPlay; } } // Library piles, as single entities, are considered to be on the battlefield.
                                                                                              // Library single-cards are considered to be in the library.
        public SAbilities   Abilities                   { get { return default(SAbilities); } }
        public bool         HasEffectFlag(CardEffectFlagSet flag)       { return false; }
        public int          Lane                        { get { return -1; } }
        public ActionTarget.Type ActionTargetType       { get { return ActionTarget.Type.Library; } }
        /// <summary>
        /// Builds the target from the owning player's game, so SPlayer must already be set by a
        /// constructor or by deserialization.
        /// </summary>
        public ActionTarget BuildActionTarget()         { return ActionTarget.BuildLibrary(SPlayer.SGame, this); }
        public void         OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)        { /* NOP */ }

        // ISEntity
        #region ISEntity
        bool        ISEntity.ImplementsValuesStore                      { get { return false; } }
        SValueStore ISEntity.ValueStoreImmutable                        { get { return default(SValueStore); } }
        SValueStore ISEntity.ValueStoreMutable                          { get { return default(SValueStore); } }
        public override ISEntity ISEntity                               { get { return this; } }
        #endregion ISEntity

        /// <summary>
        /// A missing inner object or card list enumerates as empty rather than throwing.
        /// Enumeration runs bottom to top, following list order.
        /// </summary>
        public IEnumerator<SLibCard>    GetEnumerator()             { return (library != null && library.cards != null) ? library.cards.GetEnumerator() : IEnumerableExtensions.GetEmpty<SLibCard>(); }
        IEnumerator IEnumerable.        GetEnumerator()             { return (library != null && library.cards != null) ? library.cards.GetEnumerator() : IEnumerableExtensions.Empty; }

        public SLibrary (SGame sgame, SPlayer splayer, IEnumerable<SLibSetupCard> cards)
        {
            SPlayer = splayer;
            iid     = sgame.CreateStaticIID(SGame.StaticIIDType.Library, splayer.Index, 0);
            library = SLibraryInternal.Create(sgame, cards);
        }

        /// <summary>
        /// An out-of-range or negative index returns a placeholder card with invalid IID and GUID
        /// instead of throwing.
        /// </summary>
        public SLibCard this[int ii]    { get { return (library != null && library.cards.IsValidIdx(ii)) ? library.cards[ii] : new SLibCard(IID.Invalid, GUID.Invalid, BurnState.Unburnable, 0, CardFlags.None); } }
        /// <summary>
        /// Unlike the indexer, this does not guard against a null inner object.
        /// </summary>
        public int                      Count                       { get { return library.cards.Count; } }     // number of cards in the library, regardless libary attach possible info.

        public IEnumerable<SLibCardEntity> LibCardEntities
        {
            get
            {
                if (library == null || library.cards == null)
                {
                    // With no inner data the sequence holds one null element rather than none, so
                    // callers must handle null items.
                    yield return null;
                }
                else
                {
                    foreach (var libcard in library.cards)
                        yield return new SLibCardEntity(SPlayer.SGame, SPlayer.Index, libcard.iid, libcard.Data, libcard.BurnState, library.memory.Recall(libcard.iid));
                }
            }
        }

        /// <summary>
        /// Same as LibCardEntities but yields only cards that pass the filter; a null filter passes
        /// every card, and missing inner data again yields a single null.
        /// </summary>
        public IEnumerable<SLibCardEntity> GetLibCardEntities(Func<SLibCard,bool> filter)
        {
            if (library == null || library.cards == null)
            {
                yield return null;
            }
            else
            {
                foreach (var libcard in library.cards)
                    if (filter == null || filter(libcard))
                        yield return new SLibCardEntity(SPlayer.SGame, SPlayer.Index, libcard.iid, libcard.Data, libcard.BurnState, library.memory.Recall(libcard.iid));
            }
        }

        public SLibCardEntity GetLibCardEntity(int index)
        {
            // Rejects bad indices through a debug verification and returns null instead of
            // throwing.
            if (!XDebug.Verify(library != null && library.cards != null && index >= 0 && index < library.cards.Count))
                return null;

            var libcard = library.cards[index];
            return new SLibCardEntity(SPlayer.SGame, SPlayer.Index, libcard.iid, libcard.Data, libcard.BurnState, library.memory.Recall(libcard.iid));
        }

        public bool         Contains(IID iid)
        {
            if (library == null || library.cards == null)
                return false;

            foreach (var c in library.cards)
                if (c.iid == iid)
                    return true;

            return false;
        }

        /// <summary>
        /// Calls the inner Modify: if the inner object is shared, the field is replaced by a
        /// private clone. Otherwise the cached checksum is reset in place. Callers then mutate
        /// library.cards directly.
        /// </summary>
        bool modify()
        {
            if (!XDebug.Verify(library != null))
                return false;
            library = library.Modify();
            return true;
        }

        /// <summary>
        /// Like modify(), but always swaps in a fresh copy whose reveal flags are zeroed, except
        /// for the preserveTop topmost cards. For example, with five cards and preserveTop 1,
        /// indices 0 to 3 lose their flags and index 4 keeps them.
        /// </summary>
        bool modifyClear(int preserveTop = 0)
        {
            if (!XDebug.Verify(library != null))
                return false;
            library = library.CloneClear(preserveTop);
            return true;
        }

        string print()
        {
            var sb = new System.Text.StringBuilder();
            Print(sb, 0, ChecksumFlags.None, true);
            return sb.ToString();
        }

        public void Shuffle (Rng rng)
        {
            // Reveal flags are cleared before the reorder, so no player keeps knowledge of a
            // card's position after the shuffle.
            if (!modifyClear()) // not just modify because we want to clear "known" cards so they are not included in the shuffle
                return;

            Algorithm.Shuffle(library.cards, rng);
        }

        /// <summary>
        /// Top of the pile is the last index. On an empty pile this passes -1, which fails the
        /// index check and yields the placeholder card.
        /// </summary>
        public SLibCard Draw()                              { return DrawIndex(Count-1); }
        public SLibCard DrawIndex (int index)
        {
            // Failure returns a placeholder card with invalid IID and GUID. Unlike RemoveAt, a
            // drawn card's remembered abilities are left in memory.
            if (!XDebug.Verify(library != null) || !library.cards.IsValidIdx(index))
                return new SLibCard (IID.Invalid, GUID.Invalid, BurnState.Unburnable, 0, CardFlags.None);

            modify();
            var result = library.cards[index];
            library.cards.RemoveAt(index);
            return result;
        }

        /// <summary>
        /// Marks up to count top cards as revealed to playerIndex. The returned list holds those
        /// cards in top-first order.
        /// </summary>
        public List<SLibCard> Peek(int count, int playerIndex)
        {
            // Works down from the top. Each visited card is copied out, has playerIndex's bit
            // added to its reveal mask, and is written back into the list. For example, with 4
            // cards and count 2, indices 3 then 2 are revealed and returned in that order. A count
            // above the pile size is capped at the pile size.
            modify();
            count       = count.Min(library.cards.Count);
            var result  = new List<SLibCard>(count);
            for (int ii=library.cards.Count-1; ii >= 0 && count > 0 ; --ii,--count)
            {
                var libcard     = library.cards[ii];
                libcard.revealed= SPlayer.Reveal(libcard.revealed, playerIndex);
                library.cards[ii]= libcard;
                result.Add(libcard);
            }

            return result;
        }

        // out of play PersistOutOfPlay
        static int countPersistOutOfPlayAbilities(SCardAbility[] abilities)
        {
            // Counts abilities that survive leaving play, and are not tied to their source
            // staying, so the filtered array below can be sized exactly.
            int count = 0;
            if (abilities != null)
                foreach (var ability in abilities)
                    if (ability.PersistOutOfPlay && !ability.ExpiresWhenSourceLeaves)
                        count++;
            return count;
        }

        SCardAbility[] getPersistOutOfPlayAbilities(SCard scard)
        {
            // Only cards whose abilities carry an override are considered. Otherwise null is
            // stored, meaning nothing is remembered for that card.
            if (!XDebug.Verify(scard != null && scard.CardData != null) || !scard.Abilities.HasOverride) 
                return null;

            return getPersistOutOfPlayAbilities(scard.GetAbilities());
        }

        SCardAbility[] getPersistOutOfPlayAbilities(SLibCardEntity slibcard)
        {
            if (!XDebug.Verify(slibcard != null && slibcard.CardData != null) || !slibcard.Abilities.HasOverride) 
                return null;

            return getPersistOutOfPlayAbilities(slibcard.GetAbilities());
        }

        /// <summary>
        /// Two-pass filter: count the qualifying abilities, then fill a right-sized array with
        /// clones. It returns null rather than an empty array when nothing qualifies.
        /// </summary>
        SCardAbility[] getPersistOutOfPlayAbilities(SCardAbility[] abilities)
        {
            var count   = countPersistOutOfPlayAbilities(abilities);
            if (count <= 0) 
                return null;

            var result  = new SCardAbility[count];
            for (int ii=0, jj=0; ii < abilities.Length; ii++)
            {
                var ability = abilities[ii];
                if (ability.PersistOutOfPlay && !ability.ExpiresWhenSourceLeaves)
                {
                    result[jj++] = ability.Clone(false);
                }
            }
            return result;
        }

        public void Remember(SLibCardEntity libcard)
        {
            // A null inner object is silently skipped. modify() runs first so the memory being
            // written is not shared with another game copy.
            if (!XDebug.Verify(libcard != null && libcard.Iid != IID.Invalid) || library == null)
                return;

            modify();
            library.Remember(libcard.Iid, getPersistOutOfPlayAbilities(libcard));
        }

        /// <summary>
        /// Expects the caller to have already called modify() or modifyClear(). CanModify is only
        /// true once the checksum cache has been reset, and the verification flags any call that
        /// skipped that step.
        /// </summary>
        void rememberPersistOutOfPlayAbilities(SCard scard)
        {
            if (!XDebug.Verify(scard != null) || library == null)
                return;
            XDebug.Verify(library.CanModify);

            library.Remember(scard.Iid, getPersistOutOfPlayAbilities(scard));
        }

        /*
            Cards must have a valid instance/iid before adding them to the library.
            Cards that are in the library are, by definition, Out of Play.
            Methods below by convention take some form of SCard.

            AddCardToTop -- also serves as the generic form for inserting cards, because of the offset field.
            AddCardToBottom
            AddCardShuffled
            AddCardShuffledNotTop

            Generally speaking, reveal flags are passed in with the exception of AddCardShuffled*, which requires special treatment.
            In the case that the library was empty (so that adding a card would put it at the top), then reveal flags must take on the
                incoming value, otherwise they are &= against the top card.
            This is to prevent another player pulling a card from another source and shuffling it in, then doing a Peek or something,
            which would reveal the incoming card when it should be hidden from their peek.
            However, previous cards shall be perseved, hence the &=.
        */

        public bool AddCardToTop (SCard scard, uint revealed, int offset = 0)
        {
            // Ephemeral cards are never put into the library; the method returns false and leaves
            // the pile untouched.
            if (!XDebug.Verify(scard != null) || scard.IsEphemeral)
                return false;
            if (!modify())
                return false;
            // Remembers surviving abilities before the card is stored, keyed by its IID, which the
            // library card reuses.
            rememberPersistOutOfPlayAbilities(scard);
            
            var libcard = new SLibCard (scard.Iid, scard.CardGuid, scard.BurnState, revealed, scard.Flags);
            // offset counts down from the top. With 10 cards, offset 0 inserts at 10 (the new top)
            // and offset 2 inserts at 8, under the top two.
            var savedLibraryIndex   = library.cards.Count - offset;                    // This is different from SLibCardEntity savedLibraryIndex, which is the index after adding.

            // Out-of-range offsets are clamped to the pile. Offset 15 on 10 cards gives -5,
            // clamped to 0 (the bottom), and offset -3 gives 13, clamped to 10 (the top).
            int   _savedLibraryIndex = savedLibraryIndex.Clamp(0, library.cards.Count);    // prevent crazy inputs   

            library.cards.Insert(_savedLibraryIndex, libcard);
            // The card's zone is switched only after a successful insert; a false return leaves it
            // unchanged.
            scard.Zone  = TargetZone.Library;
            return true;
        }

        public bool AddCardToBottom (SCard scard)
        {
            if (scard.IsEphemeral)
                return false;
            if (!modify())
                return false;

            rememberPersistOutOfPlayAbilities(scard);
            // The incoming reveal mask is ANDed with the current bottom card's mask, so a player
            // keeps knowledge of the new bottom card only if they also knew the old one. An empty
            // pile keeps the card's own mask.
            var revealed    = scard.revealed;
            if (library.cards.Count > 0)
                revealed   &= library.cards[0].revealed;
                
            var libcard     = new SLibCard (scard.Iid, scard.CardGuid, scard.BurnState, revealed, scard.Flags);
            library.cards.Insert(0, libcard);
            scard.Zone      = TargetZone.Library;
            return true;
        }

        public bool AddCardShuffled (Rng rng, SCard scard)
        {
            if (scard.IsEphemeral)
                return false;
            // modifyClear wipes every existing reveal flag, since a randomly placed card makes all
            // known positions unreliable.
            if (!modifyClear())
                return false;

            rememberPersistOutOfPlayAbilities(scard);
            // The new card stays hidden from everyone, unless the pile was empty and its position
            // is therefore certain.
            uint revealed = 0;
            if (library.cards.Count == 0)
                revealed = scard.revealed;
                
            var libcard = new SLibCard (scard.Iid, scard.CardGuid, scard.BurnState, revealed, scard.Flags);
            // The bound is Count+1, so every position from the bottom up to directly above the
            // current top can be chosen.
            var index   = rng.GenerateInt(Count+1); // note: very different behavior then Algorithm.Shuffle, which DOES include the last item.
            library.cards.Insert(index, libcard);
            scard.Zone  = TargetZone.Library;
            return true;
        }

        public bool AddCardShuffledNotTop (Rng rng, SCard scard)
        {
            if (scard.IsEphemeral)
                return false;
            // Keeps the top card's reveal flags, since the new card is never placed above it and
            // the top card's position stays known.
            if (!modifyClear(1))
                return false;

            rememberPersistOutOfPlayAbilities(scard);
            uint revealed = 0;
            if (library.cards.Count == 1)
                revealed   &= library.cards[0].revealed;            // IsTopCardKnown information is lost here.
                
            var libcard     = new SLibCard (scard.Iid, scard.CardGuid, scard.BurnState, revealed, scard.Flags);
            // The bound is Count rather than Count+1, which leaves out the position that would
            // place the card above the current top. An empty pile inserts at 0.
            var index       = Count <= 0 ? 0 : rng.GenerateInt(Count);     // note: very different behavior then Algorithm.Shuffle, which DOES include the last item. 
            library.cards.Insert(index, libcard);
            scard.Zone      = TargetZone.Library;
            return true;
        }

        public void       MoveCardAt (int fromIndex, int toIndex)
        {
            // Both indices must be valid in the pile before the move; otherwise nothing changes.
            if (XDebug.Verify(library != null) && library.cards.IsValidIdx(fromIndex) && library.cards.IsValidIdx(toIndex))
            {
                modify();
                var libcard = library.cards[fromIndex];
                library.cards.RemoveAt(fromIndex);
                // After the removal, every index above fromIndex has shifted down by one, so the
                // target is adjusted to keep pointing at the same card.
                if (toIndex > fromIndex)
                    toIndex--;
                // The moved card lands directly above the card that was at toIndex. With 5 cards,
                // moving 1 to 3 removes index 1, adjusts the target to 2 and inserts at 3. Moving
                // 3 to 1 inserts at 2.
                library.cards.Insert(Math.Min(toIndex+1, library.cards.Count), libcard);
            }
        }

        public SLibCard   RemoveAt (int index)
        {
            // A failed removal returns a default-constructed card rather than the invalid-IID
            // placeholder used by Draw.
            var result = new SLibCard();
            if (XDebug.Verify(library != null) && library.cards.IsValidIdx(index))
            {
                modify();
                result      = library.cards[index];
                library.cards.RemoveAt(index);
                // Unlike DrawIndex, this also drops the card's remembered abilities.
                library.memory.Forget(result.iid);
            }
            return result;
        }

        public SCardAbility[]   Recall(IID iid)
        {
            // Read-only lookup; it needs no modify() because memory is not changed.
            if (library == null)
                return null;

            return library.memory.Recall(iid);
        }

        public void Forget(IID iid)
        {
            // Invalid IIDs are ignored, and so is a missing inner object.
            if (library != null && iid != IID.Invalid)
            {
                modify();
                library.memory.Forget(iid);
            }
        }

        public List<SLibCard>   GetKnownList(int playerIndex)     // card revealed for a particular player.
        {
            // we include libcard so that the appropriate library id is provided, in case the actual card is shared with another player.
            var result = new List<SLibCard>();  // to be head to tail order, we reverse for-loop.
            // Scans down from the top and stops at the first card this player has not seen, so
            // only an unbroken known run from the top is returned. Known cards below a hidden one
            // are not included.
            for (int ii=library.cards.Count-1; ii >= 0; ii--)
            {
                var libcard     = library.cards[ii];
                if (!libcard.IsRevealed(playerIndex))
                    break;

                result.Add(new SLibCard(libcard));
            }
            return result;
        }

        public List<SLibCard>   GetCardTrackerList() // note: includes IID.Invalid if they are not revealed to player. replays server-side only.
        {
            // Returns a new list, so callers can reorder or trim it without touching the library.
            return new List<SLibCard>(library.cards);
        }

        public int              FindIndex(Predicate<SLibCard> pred)     { return XDebug.Verify(library != null && library.cards != null) ? library.cards.FindIndex(pred) : -1;    }



        // CoW & Cloning
        #region CoW
        private SLibrary (SGame sgame, SPlayer splayer, IID iid, SLibraryInternal libInternal)  { SPlayer = splayer; this.iid = iid; this.library = libInternal; }
        /// <summary>
        /// Produces the library for a game copy. With full information the inner object is shared
        /// and its reference count raised. With limited information, a filtered private copy is
        /// built for povPlayer.
        /// </summary>
        public  SLibrary CoW (SGame sgame, SPlayer splayer, bool limitedInformation, int povPlayer)
        {
            if (!XDebug.Verify(library != null))    // Should never be null... owning entity treated as optional/technical nicety for consistency/convenience. 
                return null;

            return new SLibrary (sgame, splayer, iid, library.CoW(limitedInformation, povPlayer));
        }
        #endregion CoW

        // Misc
        #region Misc
        public uint Checksum (uint crc, ChecksumFlags checksumFlags)
        {
            // Folds the inner checksum, which may come from cache, into the running crc passed in
            // by the caller.
            if (XDebug.Verify(library != null))
                crc = library.Checksum(checksumFlags).Add(crc);
            return crc;
        }

        public uint Print (System.Text.StringBuilder strb, uint cur, ChecksumFlags checksumFlags, bool allCards = false)
        {
            uint result = cur;
            // Prints the inner contents, then the running crc after the library is folded in. The
            // returned value can seed the next entity's print.
            if (XDebug.Verify(library != null))
            {
                library.Print(strb, checksumFlags, allCards);
                strb.AppendFormat ("Library crc:[{0:x}]\n", result = library.Checksum(checksumFlags).Add(result));
            }
            return result;
        }

        public override string ToString() { return "SLibrary"; }
        #endregion Misc

        // JSON Serialization
        #region JSON

        public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer)
        {
            // Restores the non-serialized owner and IID the same way the public constructor does.
            // If no inner data was loaded, an empty inner object is created, so later calls can
            // assume one exists.
            SPlayer = splayer;
            iid     = sgame.CreateStaticIID(SGame.StaticIIDType.Library, splayer.Index, 0);
            if (library == null)
                library = SLibraryInternal.Create(sgame, null);
            return library.OnAfterJsonDeserialize1Self(sgame, splayer);
        }

        public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer)
        {
            // Relies on OnAfterJsonDeserialize1Self having run first, since that pass guarantees a
            // non-null inner object.
            return library.OnAfterJsonDeserialize2Post(sgame, splayer);
        }
        #endregion JSON

        /// <summary>
        /// Holds the shared pile data for copy-on-write. refcount tracks how many SLibrary
        /// instances point at this object, and cachedChecksum of 0 means no checksum is cached.
        /// </summary>
        [Serializable]
        class SLibraryInternal
        {
            /// <summary>
            /// Ordered bottom (index 0) to top (last index).
            /// </summary>
            public      List<SLibCard>      cards       = new List<SLibCard>();
            /// <summary>
            /// Abilities remembered per card IID, copied through its own CoW when this object is
            /// cloned.
            /// </summary>
            public      SLibraryMemory      memory;
                        ChecksumFlags       cachedChecksumFlags;
                        uint                cachedChecksum;
            private     int                 refcount;

            private SLibraryInternal() { refcount = 1; }

            // CoW Routines

            public bool IsMutable   { get { return refcount == 1; } }
            /// <summary>
            /// True only while no checksum is cached, which holds right after Modify, Clone,
            /// CloneClear or construction. Mutators verify it to catch writes made without going
            /// through modify().
            /// </summary>
            public bool CanModify   { get { return cachedChecksum == 0; } }

            static public  SLibraryInternal Create (SGame sgame, IEnumerable<SLibSetupCard> cards)
            {
                var libcards    = new SLibraryInternal();
                if (cards != null)
                    foreach (var c in cards)
                    {
                        // A phantom setup card becomes flag value 1; anything else gets no flags.
                        var cardflags= (CardFlags)(c.phantom ? 1 : 0);
                        // Each setup card gets a fresh game IID, starts available to burn and is
                        // revealed to nobody.
                        libcards.cards.Add (new SLibCard(sgame.GenerateIID(), c.cardguid, BurnState.Available, 0, cardflags));
                    }
                return libcards;
            }

            public SLibraryInternal CoW (bool limitedInformation, int playerIndex)
            {
                // Checksum does not depend on card acquired exactly, it uses iid only to recognize a new card, since depending on card itself would be only of value server-side.
                if (limitedInformation)     // invalidate card acquired completely, and revealed flags for all except playerIndex (because of checksum cache).
                {
                    // we do not set cachedChecksum, because we can only cache that info for the host who is always playerIndex=0; It works be default because of cachedChecksumFlags
                    var result = new SLibraryInternal(); 
                    // The card list is rebuilt rather than shared, and memory is copied through
                    // its own CoW.
                    result.memory  = memory.CoW();
                    result.cards.Capacity = cards.Count;
                    foreach (var card in cards)
                    {
                        if (card.IsRevealed(playerIndex)) 
                        {
                            // Cards this player has seen are copied as they are.
                            result.cards.Add(card);       // make copies. classes inside card not cloned. currently not mutated, but lookout for future revisions.
                        }
                        else
                        {
                            // Hidden cards become placeholders with no identity, but keep their
                            // reveal mask. The checksum's top-down scan, which stops at a zero
                            // mask, therefore stops at the same place in the copy.
                            result.cards.Add (new SLibCard(IID.Invalid, GUID.Invalid, BurnState.Available, card.revealed, CardFlags.None));
                        }
                    }
                    result.cachedChecksum = 0;
                    result.cachedChecksumFlags = ChecksumFlags.None;
                    return result;
                }
                else
                {
                    // Sharing path: the same object is returned and the count raised, so the next
                    // modify() on any holder clones first.
                    refcount++;
                    return this;
                }
            }

            public SLibraryInternal Clone()
            {
                // The new object starts with a reference count of 1 from its constructor, an
                // uncached checksum and a copied card list.
                return new SLibraryInternal
                {
                    memory  = memory.CoW(), 
                    cards   = new List<SLibCard>(cards), 
                    cachedChecksum = 0, 
                    cachedChecksumFlags = ChecksumFlags.None,
                };
            }

            public SLibraryInternal Modify()
            {
                // Shared data is never written in place; the caller gets a private clone instead.
                if (refcount > 1) 
                {
                    return Clone();
                }
                // Zeroing the cache both invalidates the old checksum and makes CanModify true for
                // the coming write.
                cachedChecksum = 0;
                cachedChecksumFlags = ChecksumFlags.None;
                return this;
            }

            public SLibraryInternal CloneClear(int preserveTop = 0)
            {
                var result         = new SLibraryInternal();
                result.memory      = memory.CoW();
                result.cards       = new List<SLibCard>(cards.Count);
                int ii = 0;
                // If preserveTop is at least the card count, this loop is skipped and every card
                // keeps its flags.
                for (; ii < cards.Count-preserveTop; ii++)
                {
                    var card = new SLibCard(cards[ii]);
                    card.revealed    = 0;
                    result.cards.Add(card);
                }
                for (; ii < cards.Count; ii++)
                {
                    result.cards.Add(new SLibCard(cards[ii]));
                }
                return result;

            }

            // Misc
            public void Remember(IID iid, SCardAbility[] abilities)
            {
                // An invalid IID is rejected before memory is touched.
                if (!XDebug.Verify(iid != IID.Invalid))
                    return;
                memory.Remember(iid, abilities);
            }

            // JSON
            public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer)
            {
                // Memory is restored first; any failure stops the pass and reports false.
                if (!memory.OnAfterJsonDeserialize1Self(sgame, splayer))
                    return false;

                if (cards == null)
                {
                    cards               = new List<SLibCard>();
                    cachedChecksum      = 0;
                    cachedChecksumFlags = ChecksumFlags.None;
                }
                // A freshly deserialized object is owned only by its loading library, so the share
                // count starts again at one.
                refcount            = 1;
                for (int ii=0; ii < cards.Count; ii++)
                {
                    SLibCard libcard = cards[ii];   // struct semantics: copy, update, write back
                    if (!libcard.OnAfterJsonDeserialize1Self(sgame))
                        return false;
                    cards[ii] = libcard;
                }

                return true;
            }

            public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer)
            {
                // The second pass runs after every entity has finished the first; it checks
                // memory, then each card, and stops at the first failure.
                if (!memory.OnAfterJsonDeserialize2Post(sgame, splayer))
                    return false;

                foreach (var libcard in cards)
                    if (!libcard.OnAfterJsonDeserialize2Post())
                        return false;
                
                return true;
            }

            
            // Checksum & Debug
            #region Checksum
            public uint Checksum(ChecksumFlags checksumFlags)
            {
                // A cache hit requires both a nonzero cached value and the same flags, so a
                // request with different flags recomputes.
                if (cachedChecksum != 0 && cachedChecksumFlags == checksumFlags)
                    return cachedChecksum;

                uint crc                = 0;
                // The seed combines memory and card count, so a change in pile size alters the
                // checksum even when every card is hidden.
                crc                     = memory.Checksum(checksumFlags);
                crc                     = crc.Add((uint)cards.Count);
                for (int ii=cards.Count-1; ii >=0; ii--)
                {
                    // Only the contiguous revealed run from the top is hashed. Hidden cards
                    // contribute nothing beyond the count, which keeps the value computable from a
                    // limited-information copy.
                    if (cards[ii].revealed == 0)
                        break;
                    crc = cards[ii].Checksum(crc, checksumFlags);
                }
               
                // A computed 0 is stored as 1, because 0 is reserved to mean "not cached".
                cachedChecksum          = crc != 0 ? crc : 1;
                cachedChecksumFlags     = checksumFlags;
                return cachedChecksum;
            }

            public uint Print (System.Text.StringBuilder strb, ChecksumFlags checksumFlags, bool allCards = false)
            {
                uint result = 0;
                result = memory.Print(strb, checksumFlags);

                // Prints the count and the running value after the count is folded in, matching
                // the order used by Checksum.
                strb.AppendFormat("Library:\nCount: {0} [{1:x}]\n", cards.Count, result = result.Add((uint)cards.Count));
                for (int ii=cards.Count-1; ii >= 0; ii--)
                {
                    // As in Checksum, printing of the folded value stops at the first card with no
                    // reveal flags.
                    if (cards[ii].revealed == 0)  // if cards are not revealed, this is server only.
                    {
                        if (!allCards)
                            break;

                        // With allCards, the remaining hidden cards are listed down to the bottom.
                        // Each is printed with a zero seed, and its value is not folded into the
                        // result.
                        for (int jj=ii; jj >= 0; jj--)
                        {
                            cards[jj].Print(strb, 0, checksumFlags);
                        }
                        break;
                    }
                    result = cards[ii].Print(strb, result, checksumFlags);
                }

                // As with Checksum, a zero result is reported as 1.
                return result = result != 0 ? result : 1;
            }
            #endregion Checksum
        }


    };


}
