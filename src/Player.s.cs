/*
 * Keeps one player's simulation state for a card game match (mana gems and spendable mana, hand,
 * library, graveyard, lanes, player modifier slots, path and power relics, health, turn flags and
 * a value store) and performs the rule-level operations on it. Mutating methods change state and
 * fire ability triggers through SAbilities. When sgame.IsPresentation is set, they also snapshot
 * values into closures on a Presentation that later drive the view-side Player and Card objects. A
 * non-primary player's health lives on the primary player at cachedPrimaryPlayerIndex. After JSON
 * load, OnAfterJsonDeserialize1Self must run before OnAfterJsonDeserialize2Post, and Checksum and
 * Print hash fields in one shared order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using BrisaTec.Util;
using Moona;

namespace BrisaTec.Ccg
{
    [System.Serializable]
    public class SPlayer : SEntity, ISEntity, BrisaTec.Util.IJsonSerializeReceiver
    {
        /// <summary>
        /// Signature of the factory that CreateCardPresent calls inside its presentation closure to
        /// build the view-side Card. PresentDrawLibraryCardIntoHand and
        /// PresentDrawCardInAirIntoHand both match it, so the caller chooses whether the card comes
        /// out of the view library or appears in the air.
        /// </summary>
        public delegate Card CreateCardFunc(IID iid, GUID guid, BurnState burnState, uint revealed, uint revealedStealth, CardFlags flags);
        private static int fieldCount = BrisaTec.Util.Extensions.GetFieldCount(typeof(SPlayer));

        /// <summary>
        /// Maximum mana per ManaType, indexed by the enum value. The Clear slot counts every gem:
        /// AddManaGem adds one Clear gem for each colored gem, so Clear is the total pool and the
        /// colored slots are subsets of it.
        /// </summary>
        public int[] manaGems = new int[(int)ManaType.Count];
        /// <summary>
        /// Currently spendable mana per ManaType. DecrementMana lowers it after temporary mana is
        /// used up, and refreshMana raises it back towards GetMaxMana at the start of the active
        /// turn.
        /// </summary>
        public int[] mana = new int[(int)ManaType.Count];

        public List<SCard> hand = new List<SCard>();

        /// <summary>
        /// IIDs of the hand cards, kept the same length and order as hand by AddCardToHand and
        /// RemoveCardFromHand. presentHand uses it to rebuild the visual hand order, and it is left
        /// out of the checksum.
        /// </summary>
        [OmitFromChecksum]
        public List<IID> vishand = new List<IID>();
        
        /// <summary>
        /// Not serialized; Clone sets it explicitly, and OnAfterJsonDeserialize1Self restores it
        /// from the game being loaded.
        /// </summary>
        [NonSerialized] SGame sgame;
        public IID iid;
        public int index;
        /// <summary>
        /// Not serialized; OnAfterJsonDeserialize1Self re-reads it from
        /// sgame.GameSetup.players[Index], and Clone shares the same reference.
        /// </summary>
        [NonSerialized] PlayerSetup setupData;

        /// <summary>
        /// Per-type mana that lasts only for the current turn. It is null whenever no temporary
        /// mana exists. getOrCreateTemporaryMana allocates it, tryCleanupManaTemporary drops it
        /// once every entry is zero, and EndPlayPhase clears it on the active turn, so readers must
        /// null-check it.
        /// </summary>
        public int[] ManaTemporary;
        public SAbilities abilities;
        public SLibrary library;
        /// <summary>
        /// This player's own lanes, exposed as OwnLanes. The public Lanes property returns the
        /// team's lanes instead, so code placing cards on the board goes through Team rather than
        /// this field.
        /// </summary>
        [SerializeToJson] SLanes lanes;
        /// <summary>
        /// Slot heads for player modifiers, with length PlayerModifiersMax. A slot can hold a chain
        /// of modifiers linked through SubEntity; each modifier's SlotIndex must match the array
        /// index it hangs from, which deserialization verifies.
        /// </summary>
        public SPlayerModifier[] PlayerModifiers;
        /// <summary>
        /// Rebuilt by initPlayerModifierSlots from PlayerModifiersMax and never serialized. Clone
        /// copies the array reference, so clones share these slot objects with the source.
        /// </summary>
        [NonSerialized] public SPlayerModifierSlot[] PlayerModifierSlots;
        public SGraveyard graveyard;
        public SRelic path;
        public SRelic power;
        /// <summary>
        /// Meaningful only on the primary player of a team. The constructor moves a non-primary
        /// player's setup health onto the primary and leaves this at 0, and CurHealth reads the
        /// primary's value.
        /// </summary>
        [SerializeToJson] int curHealth;
        [OmitIfDefault]
        public int emptyDrawDamage; // The next damage you would take from an empty draw doubles; start at 0
        /// <summary>
        /// Bit set of the Flags enum below. Only the bits inside ChecksumMask contribute to
        /// Checksum.
        /// </summary>
        [SerializeToJson] Flags flags;
        /// <summary>
        /// Reset to 0 at the start of this player's active play phase in BeginPlayPhase. Being a
        /// byte, it wraps past 255.
        /// </summary>
        [SerializeToJson] public byte CreaturesCreatedThisTurnCount;
        /// <summary>
        /// Index of the player whose curHealth this player uses. It is computed from
        /// sgame.GetPrimaryPlayerIndex in the constructor and after deserialization, and copied by
        /// Clone.
        /// </summary>
        [NonSerialized] int cachedPrimaryPlayerIndex;
        /// <summary>
        /// Hand cards whose IsTriggeredFromHand is set, or null when there are none.
        /// XList.GetAndCreateIfNull and XList.RemoveAndSetToNullIfEmpty keep it that way. It is not
        /// serialized, and OnAfterJsonDeserialize2Post rebuilds it.
        /// </summary>
        [NonSerialized] public List<SCard> CardsTriggeredFromHand;
        /// <summary>
        /// Named counters for this player. BeginPlayPhase removes "PlayerDamageDealtThisTurn", and
        /// internalModifyHealth increments it on the damaging player.
        /// </summary>
        public SValueStore ValueStore;

        [Flags]
        enum Flags
        {
            HardEndTurn = 1 << 0,
            IsAi = 1 << 1,
            IsBurnActionAvailable = 1 << 2,
            HasCreatureKilledDuringOpponentTurn = 1 << 3,
            SoftEndTurn = 1 << 4,
            TimerEndTurn = 1 << 5,
            /// <summary>
            /// Evaluates to 63, covering bits 0 to 5, which are every flag defined above. Checksum
            /// masks with it so bits outside the defined flags never change the hash.
            /// </summary>
            ChecksumMask = (1 << 6) - 1,
        }

        /// <summary>
        /// Shared by all draws of one DrawCardsFromLibrary call. Presentation closures append each
        /// view Card to Cards. When IsInitialDraw is set, DrawCardPresent for the last card uses
        /// DrawCount and Cards to drop the whole fan of cards into the hand together.
        /// </summary>
        public class MultiDrawContext
        {
            public bool IsInitialDraw;
            public int DrawCount;
            public List<Card> Cards = new List<Card>();
        }

        /// <summary>
        /// Snapshot of a hand card's IID and cloned abilities taken in onAddOrRemoveAbilities. The
        /// presentation closure that runs later applies the abilities as they were at capture time,
        /// not as they are when it executes.
        /// </summary>
        private class PresentationCard
        {
            public readonly IID Iid;
            public readonly SAbilities Abilities;

            public PresentationCard(IID iid, SAbilities abilities)
            {
                Iid = iid;
                Abilities = abilities;
            }
        }

        /// <summary>
        /// Tag names resolved once from CardEffect.InternalTags and compared against player tags in
        /// CantReducePlayerHealthBelowOne and HasDefyDeath.
        /// </summary>
        static readonly string cantTakePlayerDamageBelowOne = EnumUtil.GetName(CardEffect.InternalTags.CantTakePlayerDamageBelowOne);
        static readonly string defyDeath = EnumUtil.GetName(CardEffect.InternalTags.DefyDeath);
        static readonly string defyDeathActivated = EnumUtil.GetName(CardEffect.InternalTags.DefyDeathActivated);

        /// <summary>
        /// Used by Clone, which assigns every field itself instead of running the setup logic of
        /// the public constructor.
        /// </summary>
        SPlayer() {}

        /// <summary>
        /// Builds a player from setup data: it expands the deck into library entries, applies the
        /// requested card order, shuffles the rest, and creates the library, graveyard, modifier
        /// arrays and lanes. It also pools health onto the team's primary player, so the primary
        /// must already be present in sgame.players when a non-primary player is constructed.
        /// </summary>
        public SPlayer(SGame sgame, int index, PlayerSetup setup)
        {
            this.sgame = sgame;
            iid = sgame.CreateStaticIID(SGame.StaticIIDType.Player, index);
            setupData = setup;
            this.index = index;
            cachedPrimaryPlayerIndex = sgame.GetPrimaryPlayerIndex(index);

            // Consumes one IID from the game's generator; the returned value is not stored.
            sgame.GenerateIID();
            List<SLibSetupCard> cards = new List<SLibSetupCard>();
            uint card_count;
            // Each deck entry becomes normal copies plus phantom copies. For example, count 3 with
            // phantom 1 gives 2 normal and 1 phantom entry. Count 3 with phantom 5 clamps the
            // normal copies to 0 and still adds 5 phantom entries, because the phantom loop uses
            // phantom_count unchanged.
            foreach (CardCount cc in setup.deck)
            {
                card_count = cc.count;
                uint phantom_count = 0;
                if (null != setup.phantom)
                {
                    setup.phantom.TryGetValue(cc.cardguid, out phantom_count);
                    if (phantom_count > 0)
                        card_count = card_count >= phantom_count ? card_count - phantom_count : 0;
                }
                for (int i = 0; i < card_count; ++i)
                    cards.Add(new SLibSetupCard(cc.cardguid, false));
                for (int i = 0; i < phantom_count; ++i)
                    cards.Add(new SLibSetupCard(cc.cardguid, true));
            }
            // insertIndex marks where the next ordered card goes, starting at the end of the list.
            // Every card placed by deckOrdered sits above it, and the index moves down by one per
            // placement.
            int insertIndex = cards.Count - 1;

            if (null != setup.deckOrdered)
            {
                // Moves each listed GUID to the end region in the order given. For example, cards
                // [A,B,C,D] with deckOrdered [C,A] become [A,B,D,C] and then [B,D,A,C], leaving
                // insertIndex at 1, so the first listed card ends up last in the list.
                foreach (GUID entry in setup.deckOrdered)
                {
                    // Placed cards sit above insertIndex, so FindIndex returns a still-unplaced
                    // copy whenever one remains. Once every copy of that GUID has been placed (or
                    // none existed), idx is past insertIndex or -1 and the entry falls through to
                    // the warning.
                    int idx = cards.FindIndex(setupcard => setupcard.cardguid == entry);
                    if (idx >= 0 && idx <= insertIndex)
                    {
                        SLibSetupCard saved_entry = cards[idx];
                        cards.RemoveAt(idx);
                        cards.Insert(insertIndex, saved_entry);
                        insertIndex--;
                        continue;
                    }

                    
                    // The warning names the card, the player setup and the mission, each falling
                    // back to "unknown" when the lookup returns null. The entry is then skipped
                    // and the arrangement continues.
                    var cardData = CardDatabase.Instance.GetCardData(entry);
                    var cardName = cardData != null ? cardData.name : "unknown";
                    var mission = WorldDatabase.Instance.GetMission(sgame.GameSetup.MissionGuid);
                    var missionName = mission != null ? mission.Name : "unknown";
                    XDebug.LogWarning("Failed to find card:{0} while trying to arrange deck for player:{1} mission:{2}",
                        cardName, setup.name, missionName);
                }
            }

            // The shuffle range is bounded by insertIndex, so the block arranged from deckOrdered
            // keeps its order while the rest of the deck is randomized with the game's rng.
            Algorithm.Shuffle(cards, sgame.rng, 0, insertIndex);
            library = new SLibrary(sgame, this, cards);
            graveyard = new SGraveyard(sgame, this);
            // Team health is pooled on the primary player. For example, a primary with setup
            // health 20 and a partner with setup health 20 gives the primary curHealth 40 and the
            // partner 0.
            if (index == cachedPrimaryPlayerIndex)
            {
                curHealth = setup.health;
            }
            else
            {
                sgame.players[cachedPrimaryPlayerIndex].curHealth += setup.health;
                curHealth = 0;
            }

            // Needs setupData, which is assigned above, because PlayerModifiersMax reads it.
            initPlayerModifierSlots();

            PlayerModifiers = new SPlayerModifier[PlayerModifiersMax];
            path = null;
            power = null;
            lanes = new SLanes();
            lanes.Init(this);
        }

        /// <summary>
        /// ISEntity implementation: a player has no card of its own (HasCard false, SCard null,
        /// CardGuid invalid), uses the shared player CardData, reports zone InPlay and lane -1, and
        /// targets as ActionTarget.Type.Player.
        /// </summary>
        public override ISEntity ISEntity { get { return this; } }
        public IID Iid { get { return iid; } }
        public string Desc { get { return string.Format("SPlayer [{0} (Index:{1} IID:{2})]", Name, Index, Iid); } }
        public int GetPlayerIdx(SGame sgame) { return index; }
        public int GetTeamIndex(SGame sgame) { return sgame.GetTeamIndex(index); }
        public bool HasCard { get { return false; } }
        public SCard SCard { get { return null; } }
        public GUID CardGuid { get { return GUID.Invalid; } }
        public CardData CardData { get { return CardDatabase.Instance.PlayerCardData; } }
        public TargetZone Zone { get { return TargetZone.InPlay; } }
        public SAbilities Abilities { get { return abilities; } }
        public int Lane { get { return -1; } }
        public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.Player; } }
        public Ccg.ActionTarget BuildActionTarget() { return ActionTarget.BuildPlayer(this); }
        public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context) { onAddOrRemoveAbilities(ref context); }

        // interface with SEntity_Values

        public bool IsCurrentTurn { get { return sgame.IsPlayersTurn(index); } }
        public bool ImplementsValuesStore { get { return true; } }
        public SValueStore ValueStoreImmutable { get { return ValueStore; } }
        /// <summary>
        /// Calls ValueStore.Modify() before handing the store out for writing; readers that only
        /// inspect values use ValueStoreImmutable, which skips that call.
        /// </summary>
        public SValueStore ValueStoreMutable { get { ValueStore.Modify(); return ValueStore; } }

        // --- state accessors

        public SGame SGame { get { return sgame; } }
        public int Index { get { return index; } }
        public int TeamIndex { get { return sgame.GetTeamIndex(index); } }
        public STeam Team { get { return sgame.GetTeam(sgame.GetTeamIndex(index)); } }
        /// <summary>
        /// True only for the player that holds the team's pooled health.
        /// </summary>
        public bool IsPrimaryPlayer { get { return index == cachedPrimaryPlayerIndex; } }
        public PlayerSetup SetupData { get { return setupData; } internal set { setupData = value; } }
        /// <summary>
        /// These accessors read SetupData each time, so they fail when setupData is null.
        /// </summary>
        public int StartingHandSize { get { return SetupData.handsize; } }
        public int InitiativeBonus { get { return SetupData.initiative; } }
        public int InitialHealth { get { return setupData.health; } }
        public int HandCount { get { return hand.Count; } }
        public int HandCountMax { get { return SetupData.HandCountMax; } }
        public int PlayerModifiersMax { get { return SetupData.PlayerModifiersMax; } }
        public string Name { get { return SetupData.name; } }
        public ISEntity SEntity { get { return this; } }
        public SLibrary Library { get { return library; } }
        public SGraveyard Graveyard { get { return graveyard; } }
        public SRelic Path { get { return path; } }
        public SRelic Power { get { return power; } }
        /// <summary>
        /// Uses CurHealth, so every player of a team reports the same liveness from the shared
        /// pool.
        /// </summary>
        public bool IsAlive { get { return CurHealth > 0; } }
        CardBurnStyle CardBurnStyle { get { return SetupData.CardBurnStyle; } }

        // Multiple Humans can play for this player, but one may not own it; this logic is checked when registering button presses to
        // allow the owner to give and remove control of specific elements
        public bool IsLocal(DBID localController)
        {
            return SetupData.controller == localController;
        }

        // Whole game
        public bool IsLoser
        {
            // Compares pooled health with the opposite player's. If both are at 0 or below,
            // IsLoser and IsWinner are both false; if both are above 0, neither is set either.
            get { return (CurHealth <= 0) && sgame.GetOppositePlayer(index).CurHealth > 0; }
        }

        public bool IsWinner
        {
            get { return (CurHealth > 0) && !(sgame.GetOppositePlayer(index).CurHealth > 0); }
        }

        public bool HasEffectFlag(CardEffectFlagSet flags)
        {
            // Delegates to ISEntityExtensions so the player's effect flags are evaluated the same
            // way as any other entity's.
            return ISEntityExtensions.HasEffectFlag(this, flags);
        }

        public int GetCachedValue(CardEffect.EffectCache cacheIndex)
        {
            // Cached effect values are computed against the shared player CardData, not against a
            // per-player card.
            return abilities.GetCachedValue(CardData, cacheIndex);
        }

        public int DamageReduction
        {
            // Summed reduction from the player's abilities, read from the ability cache entry
            // DamageReduction.
            get { return GetCachedValue(CardEffect.EffectCache.DamageReduction); }
        }

        public bool IsHandRevealed
        {
            // When set, AddCardToHand reveals new hand cards to every player, and
            // onAddOrRemoveAbilities reveals the whole hand at the moment the flag turns on.
            get { return HasEffectFlag(CardEffectFlag.HandRevealed); }
        }

        public HashSet<string> Tags
        {
            get { return abilities.GetTags(CardDatabase.Instance.PlayerCardData); }
        }

        public bool AllowEnchantmentClobber
        {
            get { return HasEffectFlag(CardEffectFlag.AllowEnchantmentClobber); }
        }

        public SLanes Lanes
        {
            // Returns the team's lanes, not this player's own lanes field; use OwnLanes for the
            // latter.
            get { return Team.lanes; }
        }

        public int EmptyDrawDamage
        {
            get
            {
                // This value is the damage of the next empty draw, and drawEmpty stores it back
                // into emptyDrawDamage. Successive empty draws therefore deal 1, 2, 4, 8 and so
                // on, never exceeding 1048576.
                return // see above, damage will either be...
                    (emptyDrawDamage > 0) ? // if it has taken depletion damage
                        XMath.Min(emptyDrawDamage * 2, 1048576) : // double previous damage up to the max value or...
                        1; //  just 1 damage if it has taken no depletion damage
            }
        }

        /// <summary>
        /// Direct access to this player's own SLanes, as opposed to the team lanes returned by
        /// Lanes.
        /// </summary>
        internal SLanes OwnLanes
        {
            get { return lanes; }
        }

        // --- helpers

        public int CurHealth
        {
            get
            {
                // Non-primary players read the primary's curHealth through sgame, so all team
                // members see one health value. Only the primary's own field is ever changed by
                // internalModifyHealth.
                if (cachedPrimaryPlayerIndex != Index)
                {
                    return sgame.GetPlayer(cachedPrimaryPlayerIndex).curHealth;
                }
                return curHealth;
            }
        }

        public bool HasCreaturedKilledDuringOpponentsTurn
        {
            // Cleared at the start of the opponent's play phase in BeginPlayPhase.
            get { return GetFlag(Flags.HasCreatureKilledDuringOpponentTurn); }
            set { SetFlag(Flags.HasCreatureKilledDuringOpponentTurn, value); }
        }

        public bool IsBurnActionAvailable
        {
            get { return GetFlag(Flags.IsBurnActionAvailable); }
            // Set to true at the start of the active play phase and to false by Burn and Start, so
            // one burn is allowed per turn.
            internal set { SetFlag(Flags.IsBurnActionAvailable, value); }
        }

        public bool IsAi
        {
            get { return GetFlag(Flags.IsAi); }
            set { SetFlag(Flags.IsAi, value); }
        }

        bool GetFlag(Flags flag)
        {
            // Tests whether any bit of flag is set.
            return (flags & flag) != 0;
        }

        /// <summary>
        /// Sets or clears the bits of flag without touching the other flags.
        /// </summary>
        void SetFlag(Flags flag, bool value)
        {
            if (value)
            {
                flags |= flag;
            }
            else
            {
                flags &= ~flag;
            }
        }

        /// <summary>
        /// Zeroes every flag at once, including IsAi, the burn action and the end-turn stage.
        /// </summary>
        internal void clearFlags()
        {
            flags = 0;
        }

        // --- bulk operations

        public SPlayer Clone(SGame sgame, bool limitedInformation, int povPlayer)
        {
            SPlayer newplayer = new SPlayer();
            newplayer.sgame = sgame;
            newplayer.iid = iid;
            newplayer.index = index;
            newplayer.setupData = setupData;
            newplayer.manaGems = (int[])manaGems.Clone();
            newplayer.mana = (int[])mana.Clone();
            if (null != ManaTemporary)
                newplayer.ManaTemporary = (int[])ManaTemporary.Clone();
            // abilities.CoW() and library.CoW are used instead of full clones for these two
            // members.
            newplayer.abilities = abilities.CoW();
            newplayer.library = library.CoW(sgame, newplayer, limitedInformation, povPlayer);
            newplayer.hand = new List<SCard>(hand.Count);
            // The copy's CardsTriggeredFromHand is rebuilt from the cloned hand cards, so it
            // points at the new cards rather than the originals, and it stays null when the source
            // list is null.
            if (null != CardsTriggeredFromHand)
                newplayer.CardsTriggeredFromHand = new List<SCard>(CardsTriggeredFromHand.Count);
            foreach (SCard card in hand)
            {
                SCard clonedCard = card.Clone(sgame);
                if (null != clonedCard)
                {
                    newplayer.hand.Add(clonedCard);
                }
                if (null != newplayer.CardsTriggeredFromHand && clonedCard.IsTriggeredFromHand)
                    newplayer.CardsTriggeredFromHand.Add(clonedCard);
            }
            // vishand is copied only when it matches the hand length; otherwise the copy keeps the
            // empty list from the field initializer.
            if (XDebug.Verify(null != vishand && vishand.Count == hand.Count))
            {
                newplayer.vishand = new List<IID>(vishand);
            }
            newplayer.lanes = lanes.Clone(sgame);
            // The slot array is shared by reference, while each modifier is cloned into a fresh
            // PlayerModifiers array of the same length, with empty slots left null.
            newplayer.PlayerModifierSlots = PlayerModifierSlots;
            newplayer.PlayerModifiers = new SPlayerModifier[PlayerModifiers.Length];
            for (int i = 0; i < PlayerModifiers.Length; i++)
            {
                if (null != PlayerModifiers[i])
                {
                    SPlayerModifier cloned = PlayerModifiers[i].Clone(sgame);
                    newplayer.PlayerModifiers[i] = cloned;
                }
            }
            newplayer.graveyard = graveyard.Clone(sgame, newplayer);
            newplayer.path = path == null ? null : path.Clone(sgame);
            newplayer.power = power == null ? null : power.Clone(sgame);
            newplayer.curHealth = curHealth;
            newplayer.emptyDrawDamage = emptyDrawDamage;
            newplayer.flags = flags;
            newplayer.CreaturesCreatedThisTurnCount = CreaturesCreatedThisTurnCount;
            // Copied so CurHealth in the clone reads the same primary index inside the cloned
            // game.
            newplayer.cachedPrimaryPlayerIndex = cachedPrimaryPlayerIndex;
            newplayer.ValueStore = ValueStore.Clone();
            return newplayer;
        }

        /// <summary>
        /// Prepares the player at game start. It zeroes all gems and mana and disables burning. It
        /// then fires EnterPlay for the player before any modifiers or in-play cards exist, so
        /// abilities reacting to the player's entry run first.
        /// </summary>
        public void Start(SGame sgame, Presentation presentation)
        {
            for (int m = 0; m < (int)ManaType.Count; ++m)
            {
                manaGems[m] = 0;
                mana[m] = 0;
            }
            IsBurnActionAvailable = false;
            SActivationContext activationContext = new SActivationContext(sgame, this, Trigger.EnterPlay, this);
            SAbilities.TriggerAbilities(activationContext);

            addStartingPlayerModifiers(sgame, presentation);
            addStartingInPlayCards(sgame, presentation);
        }

        /// <summary>
        /// Creates one SPlayerModifierSlot per slot index for this player. It is also called after
        /// deserialization because the slots are not serialized.
        /// </summary>
        private void initPlayerModifierSlots()
        {
            PlayerModifierSlots = new SPlayerModifierSlot[PlayerModifiersMax];
            for (int i = 0; i < PlayerModifiersMax; ++i)
            {
                PlayerModifierSlots[i] = new SPlayerModifierSlot(sgame, Index, i);
            }
        }

        /// <summary>
        /// Places the setup's starting modifier cards. Artifacts and brands go into the modifier
        /// slot with the same index as their list position, and a path or power becomes the single
        /// relic of that kind, guarded by Verify so a second one is skipped. Each gets an EnterPlay
        /// trigger, then the modifiers, path and power are presented.
        /// </summary>
        private void addStartingPlayerModifiers(SGame sgame, Presentation presentation)
        {
            if (null != SetupData.playerModifiers)
            {
                for (int i = 0; i < SetupData.playerModifiers.Count; ++i)
                {
                    CardData cardData = CardDatabase.Instance.GetCardData(SetupData.playerModifiers[i]);
                    if (cardData.type == CardType.Artifact || cardData.type == CardType.Brand)
                    {
                        // The slot index is the position in the whole playerModifiers list, not a
                        // count of artifacts. For example, a list [path, artifact] leaves slot 0
                        // empty and puts the artifact in slot 1. The list therefore must not be
                        // longer than PlayerModifiersMax.
                        SCard playerModifierCard = new SCard(sgame, SetupData.playerModifiers[i], Index, TargetZone.InPlay, CardFlags.Generated);
                        playerModifierCard.RevealAll(sgame);
                        SPlayerModifier playerModifier = new SPlayerModifier(sgame, playerModifierCard, i);
                        SetPlayerModifier(sgame, playerModifier, i);
                    }
                    else if (cardData.type == CardType.Path)
                    {
                        if (XDebug.Verify(null == path))
                        {
                            SCard playerModifierCard = new SCard(sgame, SetupData.playerModifiers[i], Index, TargetZone.InPlay);
                            // A path listed in the setup's phantom dictionary is flagged Phantom;
                            // the count stored in the dictionary is not used here.
                            if ((null != SetupData.phantom) &&
                            (SetupData.phantom.ContainsKey(SetupData.playerModifiers[i])))
                            {
                                playerModifierCard.Flags |= CardFlags.Phantom;
                            }
                            path = new SRelic(sgame, playerModifierCard);
                            SAbilities.TriggerAbilities(new SActivationContext(sgame, path, Trigger.EnterPlay, path));
                        }
                    }
                    else if (cardData.type == CardType.Power)
                    {
                        if (XDebug.Verify(null == power))
                        {
                            SCard playerModifierCard = new SCard(sgame, SetupData.playerModifiers[i], Index, TargetZone.InPlay);
                            if ((null != SetupData.phantom) &&
                            (SetupData.phantom.ContainsKey(SetupData.playerModifiers[i])))
                            {
                                playerModifierCard.Flags |= CardFlags.Phantom;
                            }
                            power = new SRelic(sgame, playerModifierCard);
                            SAbilities.TriggerAbilities(new SActivationContext(sgame, power, Trigger.EnterPlay, power));
                        }
                    }
                }
            }
            presentPlayerModifiers(sgame, presentation);
            presentPathAndPower(sgame, presentation);
        }

        /// <summary>
        /// Puts the setup's starting in-play cards on the board, where the array position is the
        /// lane index. Invalid GUIDs leave that lane empty. Lane enchantments and creatures are
        /// added to the team's lanes, and cards of any other type are created but not placed.
        /// </summary>
        private void addStartingInPlayCards(SGame sgame, Presentation presentation)
        {
            if (!XDebug.Verify(SetupData != null)) return;

            if (SetupData.StartingInPlayCards != null)
            {
                for (int slotIndex = 0; slotIndex < SetupData.StartingInPlayCards.Length; ++slotIndex)
                {
                    GUID cardGuid = SetupData.StartingInPlayCards[slotIndex];

                    if (cardGuid != GUID.Invalid)
                    {
                        SCard room = new SCard(sgame, cardGuid, Index, TargetZone.InPlay, CardFlags.Generated);
                        // Starting cards show their face to everyone but reveal stealth only to
                        // this player's team.
                        room.RevealCardFaceToAllAndStealthToTeam(sgame);
                        var team = sgame.GetTeam(sgame.GetTeamIndex(Index));

                        if (room.CardData.type == CardType.LaneEnchantment)
                        {
                            var enchantment = new SLaneEnchantment(sgame, sgame.GenerateIID(), room, team.TeamIndex);
                            Team.AddEnchantmentToLane(enchantment, slotIndex);

                            if (presentation.IsActive)
                            {
                                enchantment.Present(sgame, presentation);
                            }
                        }
                        else if (room.CardData.type == CardType.Creature)
                        {
                            var creature = new SCreature(sgame, sgame.GenerateIID(), room, team.TeamIndex);
                            Team.AddCreatureToLane(creature, slotIndex);

                            if (presentation.IsActive)
                            {
                                creature.Present(sgame, presentation);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When several end-turn bits are set, Timer wins over Hard, and Hard wins over Ready
        /// (SoftEndTurn). The setter always sets at most one bit, so this order matters only for
        /// flags changed elsewhere.
        /// </summary>
        public EndTurnStage EndTurnStage
        {
            get
            {
                if ((flags & (Flags.HardEndTurn | Flags.TimerEndTurn)) != 0)
                {
                    return (flags & Flags.TimerEndTurn) != 0 ? EndTurnStage.Timer : EndTurnStage.Hard;
                }
                if ((flags & Flags.SoftEndTurn) != 0)
                {
                    return EndTurnStage.Ready;
                }
                return EndTurnStage.None;
            }

            set
            {
                // Clears all three end-turn bits first, so assigning None simply leaves them
                // cleared and any other value replaces the previous stage.
                flags &= ~(Flags.SoftEndTurn | Flags.HardEndTurn | Flags.TimerEndTurn);
                switch (value)
                {
                    case EndTurnStage.None:
                        break;
                    case EndTurnStage.Ready:
                        flags |= Flags.SoftEndTurn;
                        break;
                    case EndTurnStage.Hard:
                        flags |= Flags.HardEndTurn;
                        break;
                    case EndTurnStage.Timer:
                        flags |= Flags.TimerEndTurn;
                        break;
                }
            }
        }

        /// <summary>
        /// True for any stage other than None.
        /// </summary>
        public bool EndTurnReady
        {
            get { return 0 != (flags & (Flags.HardEndTurn | Flags.SoftEndTurn | Flags.TimerEndTurn)); }
        }

        /// <summary>
        /// Fills a modifier slot. A non-null modifier is stored only when the slot is empty;
        /// passing null clears the slot. When repopulating on reload, the card is tracked as in
        /// play, and the new modifier then receives its EnterPlay trigger.
        /// </summary>
        public void SetPlayerModifier(SGame sgame, SPlayerModifier modifier, int index)
        {
            XDebug.Verify(PlayerModifiers.IsValidIdx(index));
            if (XDebug.Verify(null == modifier || null == PlayerModifiers[index]))
            {
                PlayerModifiers[index] = modifier;
                if (null != modifier)
                {
                    if (sgame.IsPopulateOnReload)
                    {
                        var card = modifier.SCard;
                        if (null != card)
                        {
                            GameController.TrackCard(card.owner, card.owner, card.iid, card.cardguid, card.BurnState, card.Flags, sgame.AllPlayersRevealedFlags, CardTracker.TrackedZone.InPlay);
                        }
                    }
                    var activationContext = new SActivationContext(sgame, modifier, Trigger.EnterPlay, modifier);
                    SAbilities.TriggerAbilities(activationContext);
                }
            }
        }

        /// <summary>
        /// Walks the chain hanging from slotIndex through SubEntity. On success, parent is the link
        /// just before playerModifier, or null when it is the slot head.
        /// </summary>
        private bool findPlayerModifier(SPlayerModifier playerModifier, int slotIndex, out SPlayerModifier parent)
        {
            parent = null;
            SPlayerModifier m = PlayerModifiers[slotIndex];
            while (null != m)
            {
                if (m == playerModifier)
                {
                    return true;
                }
                parent = m;
                m = m.SubEntity as SPlayerModifier;
            }
            return false;
        }

        #region Remove modifiers
        /// <summary>
        /// Unlinks a modifier from its slot chain, fires LeavePlay, removes its entity from the
        /// game, and compacts the slots when the slot head was removed. A removed head is replaced
        /// by its SubEntity, so the slot stays occupied when the chain had more links.
        /// </summary>
        public bool RemovePlayerModifier(SGame sgame, SPlayerModifier playerModifier)
        {
            if (!XDebug.Verify(null != playerModifier && null != PlayerModifiers))
                return false;

            int slotIndex = playerModifier.SlotIndex;
            if (!XDebug.Verify(PlayerModifiers.IsValidIdx(slotIndex)))
                return false;

            SPlayerModifier parent;
            if (!XDebug.Verify(findPlayerModifier(playerModifier, slotIndex, out parent)))
                return false;

            // 1. = remove the player modifier from the 'PlayerModifier' chain it is part of
            if (null != parent)
            {
                parent.SubEntity = playerModifier.SubEntity;
            }
            else
            {
                PlayerModifiers[slotIndex] = playerModifier.SubEntity as SPlayerModifier;
            }
            // LeavePlay fires after the modifier is unlinked, so abilities reacting to it already
            // see the chain without it.
            SAbilities.TriggerAbilities(new SActivationContext(sgame, playerModifier, Trigger.LeavePlay, playerModifier));
            sgame.RemoveEntity(playerModifier.Iid);

            // 2. = shift down the 'PlayerModifiers' to make sure there is not to much space between them
            if (null == parent)
            {
                ShiftPlayerModifiers();
            }

            return true;
        }

        /// <summary>
        /// Moves the next occupied slot after an empty one down into it, renumbers every link of
        /// the moved chain with SetSlotIndex, and continues scanning from the slot it vacated. For
        /// example, [A, null, B] becomes [A, B, null].
        /// </summary>
        public void ShiftPlayerModifiers()
        {
            for (int i = 0, j; i < PlayerModifiers.Length; i = j)
            {
                j = i + 1;
                if (null != PlayerModifiers[i])
                    continue;

                while ((j < PlayerModifiers.Length) && (null == PlayerModifiers[j]))
                    ++j;

                if (j >= PlayerModifiers.Length)
                    break;

                PlayerModifiers[i] = PlayerModifiers[j];

                for (var modifier = PlayerModifiers[i]; null != modifier; modifier = modifier.SubEntity as SPlayerModifier)
                    modifier.SetSlotIndex(i);

                PlayerModifiers[j] = null;
            }
        }
        #endregion

        #region Modifier accessors

        /// <summary>
        /// Returns the first empty slot, or -1 when every slot holds a modifier.
        /// </summary>
        public int GetOpenPlayerModifierSlotIndex()
        {
            for (int i = 0; i < PlayerModifiers.Length; ++i)
            {
                if (null == PlayerModifiers[i])
                {
                    return i;
                }
            }
            return -1;
        }


        /// <summary>
        /// Reads the card's current effect flags from its abilities and forwards to the overload
        /// below; a null card gives -1.
        /// </summary>
        public int GetCastPlayerModifierSlotIndex(SCard scard)
        {
            if (!XDebug.Verify(null != scard))
                return -1;

            return GetCastPlayerModifierSlotIndex(scard.Abilities.GetEffectFlags(scard.CardData), scard.CardData);
        }

        /// <summary>
        /// A stacking artifact goes onto the slot of an existing modifier whose BaseGuid equals the
        /// card's base card. Otherwise, and for all other cards, the first empty slot is used, with
        /// -1 when none is free.
        /// </summary>
        public int GetCastPlayerModifierSlotIndex(CardEffectFlagSet effectFlags, CardData carddata)
        {
            if (XDebug.Verify(null != carddata) && effectFlags.HasFlags(CardEffectFlag.StackingArtifact))
            {
                var basecard = CardDatabase.Instance.GetBaseCard(carddata.guid);
                foreach (var pm in PlayerModifiers)
                {
                    if (null != pm && pm.BaseGuid == basecard)
                        return pm.SlotIndex;
                }
            }
            for (int i = 0; i < PlayerModifiers.Length; ++i)
            {
                if (null == PlayerModifiers[i])
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns null for an out-of-range index after Verify reports it.
        /// </summary>
        public SPlayerModifierSlot GetPlayerModifierSlot(int index)
        {
            if (XDebug.Verify(PlayerModifierSlots.IsValidIdx(index)))
            {
                return PlayerModifierSlots[index];
            }
            return null;
        }

        public SPlayerModifier GetPlayerModifier(int index)
        {
            if (XDebug.Verify(PlayerModifiers.IsValidIdx(index)))
            {
                return PlayerModifiers[index];
            }
            return null;
        }

        /// <summary>
        /// Returns the card only when it exists in the game and this player owns it; otherwise
        /// null.
        /// </summary>
        public SCard GetCardFromIid(SGame sgame, IID iid)
        {
            SCard card = sgame.GetEntity<SCard>(iid);
            if ((null != card) && (card.owner == Index))
            {
                return card;
            }
            return null;
        }

        /// <summary>
        /// Searches hand, then graveyard, then library, and stops at the first hit. index is the
        /// position within that container and location names it; on a miss, location is None and
        /// index is -1.
        /// </summary>
        public bool GetCardLocation(IID iid, out CardLocation location, out int index)
        {
            if (null != hand)
            {
                index = hand.FindIndex(scard => scard.iid == iid);
                if (index >= 0)
                {
                    location = CardLocation.Hand;
                    return true;
                }
                index = graveyard.FindIndex(iid);
                if (index >= 0)
                {
                    location = CardLocation.Graveyard;
                    return true;
                }
                index = library.FindIndex(card => card.iid == iid);
                if (index >= 0)
                {
                    location = CardLocation.Library;
                    return true;
                }
            }
            location = CardLocation.None;
            index = -1;
            return false;
        }

        /// <summary>
        /// Returns the creature only when CanBeControlledBy allows this player; otherwise null.
        /// </summary>
        public SCreature GetControllableCreatureFromIid(SGame sgame, IID iid)
        {
            SCreature creature = sgame.GetEntity<SCreature>(iid);
            if ((null != creature) && creature.CanBeControlledBy(sgame, Index))
            {
                return creature;
            }
            return null;
        }

        /// <summary>
        /// Gives the lane range this player may use, inclusive at both ends as CanSummonInLane
        /// checks it. In TwoHeadedGiant mode, even indices get 0–6 and odd indices get 6–12, so
        /// lane 6 belongs to both; every other mode gets 0–6.
        /// </summary>
        public void GetLaneIndexes(out int minIndex, out int maxIndex)
        {
            var gameMode = sgame.GameMode;
            if (gameMode == GameMode.TwoHeadedGiant)
            {
                if (index % 2 == 0)
                {
                    minIndex = 0;
                    maxIndex = 6;
                }
                else
                {
                    minIndex = 6;
                    maxIndex = 12;
                }
            }
            else
            {
                minIndex = 0;
                maxIndex = 6;
            }
        }

        /// <summary>
        /// Like GetLaneIndexes but without the lane both sides share: in TwoHeadedGiant mode, even
        /// indices get 0–5 and odd indices get 7–12, so lane 6 belongs to neither. Other modes
        /// still get 0–6.
        /// </summary>
        public void GetNonOverlappedLaneIndexes(out int minIndex, out int maxIndex)
        {
            var gameMode = sgame.GameMode;
            if (gameMode == GameMode.TwoHeadedGiant)
            {
                if (index % 2 == 0)
                {
                    minIndex = 0;
                    maxIndex = 5;
                }
                else
                {
                    minIndex = 7;
                    maxIndex = 12;
                }
            }
            else
            {
                minIndex = 0;
                maxIndex = 6;
            }
        }

        #endregion

        #region Card Managment

        /// <summary>
        /// Inserts a card into the hand; index -1 appends it. The card's zone becomes Hand and its
        /// parent becomes this player. It is revealed to everyone if the hand is revealed,
        /// otherwise face and stealth go to the team. Hand-triggered cards are registered in
        /// CardsTriggeredFromHand.
        /// </summary>
        public void AddCardToHand(SCard card, int index = -1)
        {
            if (!XDebug.Verify(null != card))
                return;

            if (index < 0)
                index = hand.Count;

            card.Zone = TargetZone.Hand;

            hand.Insert(index, card);
            // vishand receives the IID at the same index only if it was exactly one shorter than
            // the hand after the insert; otherwise Verify reports the mismatch and vishand is left
            // unchanged.
            if (XDebug.Verify(null != vishand && vishand.Count + 1 == hand.Count))
            {
                vishand.Insert(index, card.Iid);
            }
            // Cards in hand are always at least revealed to the owner
            if (IsHandRevealed)
                card.RevealAll(sgame);
            else
                card.RevealCardFaceAndStealthToTeam(sgame, Index);

            if (card.IsTriggeredFromHand)
                XList.GetAndCreateIfNull(ref CardsTriggeredFromHand).Add(card);

            card.ParentEntityIid = Iid;
        }

        /// <summary>
        /// Delegates to the graveyard; it does not remove the card from the hand or elsewhere.
        /// </summary>
        public void SendCardToGraveyard(SGame sgame, SCard card)
        {
            Graveyard.Add(sgame, card);
        }

        /// <summary>
        /// Matches by reference and removes only the first occurrence; returns whether a card was
        /// removed.
        /// </summary>
        public bool TryRemoveCardFromHand(SCard card)
        {
            var removed = false;
            for (int i = 0; i < hand.Count; ++i)
            {
                if (card == hand[i])
                {
                    RemoveCardFromHand(i);
                    removed = true;
                    break;
                }
            }
            return removed;
        }

        public bool TryRemoveCardFromHand(IID iid)
        {
            SCard c;
            return TryRemoveCardFromHand(iid, out c);
        }

        /// <summary>
        /// Matches by IID and returns the removed card through removedCard, which is null on a
        /// miss.
        /// </summary>
        public bool TryRemoveCardFromHand(IID iid, out SCard removedCard)
        {
            var removed = false;
            removedCard = null;
            for (var i = 0; i < hand.Count; ++i)
            {
                var card = hand[i];
                if (iid == card.iid)
                {
                    removedCard = card;
                    RemoveCardFromHand(i);
                    removed = true;
                    break;
                }
            }
            return removed;
        }

        /// <summary>
        /// A miss is logged as a warning and otherwise ignored.
        /// </summary>
        public void RemoveCardFromHand(SCard card)
        {
            if (!TryRemoveCardFromHand(card))
            {
                XDebug.LogWarning(string.Format("Failed to remove {0} from {1}'s hand", card, this));
            }
        }

        /// <summary>
        /// Removes by hand position. vishand loses the first entry with the same IID, which keeps
        /// its remaining order intact. The card's zone is set to InPlay and its parent IID is
        /// cleared, ready for whatever zone it moves to next.
        /// </summary>
        public void RemoveCardFromHand(int index)
        {
            if (XDebug.Verify(hand.IsValidIdx(index)))
            {
                var card = hand[index];
                hand.RemoveAt(index);
                if (XDebug.Verify(null != vishand))
                {
                    vishand.Remove(card.Iid);
                }
                card.zone = TargetZone.InPlay; // i.e. moving towards play
                card.ParentEntityIid = IID.Invalid;

                if (card.IsTriggeredFromHand)
                    XList.RemoveAndSetToNullIfEmpty(ref CardsTriggeredFromHand, card);
            }
        }

        /// <summary>
        /// Uses the List indexer directly, so an out-of-range index throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public SCard GetCardInHand(int cardIdx)
        {
            return hand[cardIdx];
        }

        public int GetIndexInHand(SCard card)
        {
            // Reference lookup; -1 when the card is not in the hand.
            return hand.IndexOf(card);
        }

        public int GetIndexInHand(IID iid)
        {
            for (int i = 0; i < hand.Count; ++i)
            {
                if (hand[i].Iid == iid)
                {
                    return i;
                }
            }
            return -1;
        }

        #endregion

        #region Mana Managment

        /// <summary>
        /// Sums only the slots before ManaType.Clear, that is, the colored gems. For example, two
        /// Blue gems and one Clear-only gem give 2 here, while TotalManaGems gives 2 + 3 = 5
        /// because the Clear slot also counts the colored gems.
        /// </summary>
        public int TotalColoredManaGems
        {
            get
            {
                var total = 0;
                for (int i = 0; i < (int) ManaType.Clear; ++i)
                {
                    total += manaGems[i];
                }
                return total;
            }
        }

        public int TotalManaGems
        {
            get { return manaGems.Sum(); }
        }

        public bool CanAddManaGem
        {
            // The colored-gem cap from GameDatabase; Clear gems are never limited by it.
            get { return TotalColoredManaGems < GameDatabase.Instance.gameData.MaxManaGems; }
        }

        public bool CanAddManaGemOfType(ManaType manaType)
        {
            return (manaType == ManaType.Clear) || CanAddManaGem;
        }

        /// <summary>
        /// Clear temporary mana is always allowed. Colored amounts pass when colored gems plus
        /// count stay within MaxManaGems; temporary gems already held are not counted.
        /// </summary>
        public bool CanAddTempManaOfType(ManaType manaType, int count)
        {
            if (manaType == ManaType.Clear)
                return true;
            return (TotalColoredManaGems + count) <= GameDatabase.Instance.gameData.MaxManaGems;
        }

        /// <summary>
        /// Adds a permanent gem and one matching spendable mana, so a new gem is usable the same
        /// turn. A colored gem also raises the Clear gem and the Clear mana by one. Returns false
        /// without changing anything when the cap check fails.
        /// </summary>
        public bool AddManaGem(ManaType manaType)
        {
            var success = XDebug.Verify(CanAddManaGemOfType(manaType));
            if (success)
            {
                manaGems[(int) manaType]++;
                mana[(int) manaType]++;
                if (manaType != ManaType.Clear)
                {
                    manaGems[(int) ManaType.Clear]++;
                    mana[(int) ManaType.Clear]++;
                }
            }
            return success;
        }
        /// <summary>
        /// Lazily allocates the temporary array so it stays null until temporary mana is first
        /// granted.
        /// </summary>
        private int[] getOrCreateTemporaryMana()
        {
            if (null == ManaTemporary)
                ManaTemporary = new int[(int)ManaType.Count];
            return ManaTemporary;
        }
        /// <summary>
        /// Drops the temporary array once every entry is zero, restoring the null state other code
        /// tests for.
        /// </summary>
        private void tryCleanupManaTemporary()
        {
            if (null != ManaTemporary)
            {
                foreach (int x in ManaTemporary)
                {
                    if (x != 0)
                        return;
                }
                ManaTemporary = null;
            }
        }
        /// <summary>
        /// After the cap check, only Clear is accepted: any other type fails Verify and returns
        /// false without adding anything.
        /// </summary>
        public bool AddTempMana(ManaType manaType, int count)
        {
            var success = XDebug.Verify(CanAddTempManaOfType(manaType, count));
            if (success)
            {
                if (!XDebug.Verify(manaType == ManaType.Clear))
                    return false;
                getOrCreateTemporaryMana()[(int)manaType] += count;
            }
            return success;
        }
        /// <summary>
        /// Adds a gem only to the temporary pool, so it is lost when EndPlayPhase clears
        /// ManaTemporary and RefreshMana never restores it. A colored temporary gem also adds one
        /// to the temporary Clear entry.
        /// </summary>
        public bool AddTempManaGem(ManaType manaType)
        {
            var success = XDebug.Verify(CanAddManaGemOfType(manaType));
            if (success)
            {
                var manaTemporary = getOrCreateTemporaryMana();
                manaTemporary[(int)manaType]++;
                if (manaType != ManaType.Clear)
                {
                    manaTemporary[(int)ManaType.Clear]++;
                }
            }
            return success;
        }
        /// <summary>
        /// Spends temporary mana of the type first and takes only the rest from mana. For example,
        /// with 2 temporary and 5 normal Clear, spending 3 leaves 0 temporary and 4 normal, and
        /// spending 1 instead leaves 1 temporary and 5 normal. An amount equal to the temporary
        /// value zeroes it and then tries to release the array.
        /// </summary>
        public void DecrementMana(ManaType manaType, int amount)
        {
            if (null != ManaTemporary)
            {
                if (amount < ManaTemporary[(int)manaType])
                {
                    ManaTemporary[(int)manaType] -= amount;
                    amount = 0;
                }
                else
                {
                    amount -= ManaTemporary[(int)manaType];
                    ManaTemporary[(int)manaType] = 0;
                    tryCleanupManaTemporary();
                }
            }
            mana[(int)manaType] -= amount;
        }

        /// <summary>
        /// Lowers the gem count by at most the gems held, so it never goes below zero; spendable
        /// mana is not changed.
        /// </summary>
        public void DecrementManaMax(ManaType manaType, int amount)
        {
            int modify = XMath.Min(amount, manaGems[(int) manaType]);
            manaGems[(int) manaType] -= modify;
        }

        /// <summary>
        /// The total available to spend: normal plus temporary mana of the type.
        /// </summary>
        public int GetMana(ManaType manaType)
        {
            int val = mana[(int)manaType];
            if (null != ManaTemporary)
                val += ManaTemporary[(int)manaType];
            return val;
        }

        /// <summary>
        /// Refills every mana type, including Clear.
        /// </summary>
        public void RefreshMana(SGame sgame, bool clamp = false)
        {
            refreshMana(sgame, clamp, ManaType.Count);
        }

        /// <summary>
        /// Refills only the types before ManaType.Clear, leaving Clear mana untouched.
        /// </summary>
        public void RefreshManaColored(SGame sgame, bool clamp = false)
        {
            refreshMana(sgame, clamp, ManaType.Clear);
        }

        /// <summary>
        /// Gem count of the type; for Clear, the cached ModifyAttack value from the player's
        /// abilities is added on top.
        /// </summary>
        public int GetMaxMana(ManaType manatype)
        {
            return manaGems[(int) manatype]
                   + (manatype == ManaType.Clear
                       ? abilities.GetCachedValue(CardData, CardEffect.EffectCache.ModifyAttack)
                       : 0);
        }

        /// <summary>
        /// Copies the mana arrays for presentation closures. The Clear gem count includes the same
        /// cached bonus as GetMaxMana, so the view shows the same maximum the rules use.
        /// </summary>
        public void CaptureMana(out int[] manaGems, out int[] mana, out int[] manaTemporary)
        {
            mana = (int[])this.mana.Clone();
            manaTemporary = null;
            if (null != ManaTemporary)
            {
                manaTemporary = (int[])ManaTemporary.Clone();
            }
            manaGems = (int[])this.manaGems.Clone();
            manaGems[(int) ManaType.Clear] += abilities.GetCachedValue(CardData, CardEffect.EffectCache.ModifyAttack);
        }

        /// <summary>
        /// With clamp set, mana is set to GetMaxMana, which can lower it; without clamp, it is only
        /// raised. For example, with mana 7 and max 5, clamp gives 5 and no clamp keeps 7, while
        /// mana 2 becomes 5 either way. Only the types below max are processed.
        /// </summary>
        private void refreshMana(SGame sgame, bool clamp, ManaType max)
        {
            if (clamp)
            {
                for (int i = 0; i < (int) max; ++i)
                {
                    mana[i] = GetMaxMana((ManaType) i);
                }
            }
            else
            {
                for (int i = 0; i < (int) max; ++i)
                {
                    mana[i] = XMath.Max(mana[i], GetMaxMana((ManaType) i));
                }
            }
            // The new values are captured now and applied to the view mana bar later through a
            // closure.
            if (sgame.IsPresentation)
            {
                using (Presentation presentation = new Presentation("Player.refreshMana"))
                {
                    int[] cmana;
                    int[] cmanaTemporary;
                    int[] cmanaGems;
                    CaptureMana(out cmanaGems, out cmana, out cmanaTemporary);
                    presentation.Sequence(Iid, PresentationChannel.ManaBar, 0.0f, () =>
                    {
                        Player player = GameController.GetPlayer(Index);
                        if (XDebug.Verify(null != player))
                        {
                            player.UpdateMana(ManaBarBase.RefreshCause.Refresh, cmana, cmanaTemporary, cmanaGems);
                        }
                    });
                }
            }
        }

        #endregion

        #region Ability Management

        /// <summary>
        /// Removes the abilities whose flags match mask and reports the change through
        /// OnAddOrRemoveAbilities when anything was removed; returns whether something changed.
        /// </summary>
        public bool RemoveExpiredAbilities(
            ref SActivationContext activationContext,
            SCardAbility.Flags mask,
            ISEntity source)
        {
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (abilities.RemoveExpiredAbilities(mask, source, ref context))
            {
                OnAddOrRemoveAbilities(ref context);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Suppresses the abilities from source with the given GUIDs on the player, then on power,
        /// path, each modifier chain from the last slot down, and each hand card. A chain is walked
        /// only while its links have cards.
        /// </summary>
        public void SuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (abilities.SuppressSourcedAbilities(this, source, abilityGuids, ref context))
            {
                onAddOrRemoveAbilities(ref context);
            }
            if (power != null)
            {
                power.SuppressSourcedAbilities(ref activationContext, source, abilityGuids);
            }
            if (path != null)
            {
                path.SuppressSourcedAbilities(ref activationContext, source, abilityGuids);
            }
            for (int i = PlayerModifiers.Length - 1; i >= 0; --i)
            {
                for (SPlayerModifier m = PlayerModifiers[i]; null != m && m.HasCard; m = m.SubEntity as SPlayerModifier)
                    m.SuppressSourcedAbilities(ref activationContext, source, abilityGuids);
            }
            foreach (var card in hand)
            {
                card.SuppressSourcedAbilities(ref activationContext, source, abilityGuids);
            }
        }

        /// <summary>
        /// Reverses SuppressSourcedAbilities over the same entities in the same order.
        /// </summary>
        public void UnsuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (abilities.UnsuppressSourcedAbilities(this, source, abilityGuids, ref context))
            {
                onAddOrRemoveAbilities(ref context);
            }
            if (power != null)
            {
                power.UnsuppressSourcedAbilities(ref activationContext, source, abilityGuids);
            }
            if (path != null)
            {
                path.UnsuppressSourcedAbilities(ref activationContext, source, abilityGuids);
            }
            for (int i = PlayerModifiers.Length - 1; i >= 0; --i)
            {
                for (SPlayerModifier m = PlayerModifiers[i]; null != m && m.HasCard; m = m.SubEntity as SPlayerModifier)
                    m.UnsuppressSourcedAbilities(ref activationContext, source, abilityGuids);
            }
            foreach (var card in hand)
            {
                card.UnsuppressSourcedAbilities(ref activationContext, source, abilityGuids);
            }
        }

        public void RemoveSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            // Unlike the suppress and unsuppress variants, the removal context names the player as
            // sactor before removing.
            context.ActivationContext.sactor = this;
            if (abilities.RemoveSourcedAbilities(this, source, abilityGuids, ref context))
            {
                onAddOrRemoveAbilities(ref context);
            }
            if (power != null)
            {
                power.RemoveSourcedAbilities(ref activationContext, source, abilityGuids);
            }
            if (path != null)
            {
                path.RemoveSourcedAbilities(ref activationContext, source, abilityGuids);
            }
            for (int i = PlayerModifiers.Length - 1; i >= 0; --i)
            {
                for (SPlayerModifier m = PlayerModifiers[i]; null != m && m.HasCard; m = m.SubEntity as SPlayerModifier)
                    m.RemoveSourcedAbilities(ref activationContext, source, abilityGuids);
            }
            foreach (var card in hand)
            {
                card.RemoveSourcedAbilities(ref activationContext, source, abilityGuids);
            }
        }

        /// <summary>
        /// Re-evaluates conditional abilities on the player first and then on power, path, modifier
        /// chains and hand cards, in the same order as the sourced-ability methods.
        /// </summary>
        public void UpdateConditionalAbilities(ref SActivationContext activationContext)
        {
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (abilities.UpdateConditionalAbilities(this, ref context))
            {
                onAddOrRemoveAbilities(ref context);
            }
            if (null != power)
            {
                power.UpdateConditionalAbilities(ref activationContext);
            }
            if (null != path)
            {
                path.UpdateConditionalAbilities(ref activationContext);
            }
            for (int i = PlayerModifiers.Length - 1; i >= 0; --i)
            {
                for (SPlayerModifier m = PlayerModifiers[i]; null != m && m.HasCard; m = m.SubEntity as SPlayerModifier)
                    m.UpdateConditionalAbilities(ref activationContext);
            }
            foreach (var card in hand)
            {
                card.UpdateConditionalAbilities(ref activationContext);
            }
        }

        #endregion

        #region Turn Managment

        /// <summary>
        /// Starts a play phase for this player, whether or not it is their turn. On the active
        /// turn, the draw comes before burning is re-enabled, mana is refilled with clamp and
        /// BeginPlayPhase fires, so draw triggers see the previous turn's mana. Relics, modifiers
        /// and graveyard-triggered cards follow, and abilities expiring at the beginning of turn
        /// are removed last.
        /// </summary>
        public void BeginPlayPhase(SGame sgame, bool isActiveTurn, bool draw)
        {
            EndTurnStage = EndTurnStage.None;

            // The per-turn damage counter is cleared for both the active and the waiting player.
            ValueStore.Remove("PlayerDamageDealtThisTurn");

            SActivationContext activationContext;

            if (isActiveTurn)
            {
                CreaturesCreatedThisTurnCount = 0;

                if (draw)
                    DrawCardsFromLibrary(sgame, 1);

                IsBurnActionAvailable = true;
                // clamp true resets mana to exactly GetMaxMana, so unspent mana above the maximum
                // does not carry over.
                RefreshMana(sgame, true);

                activationContext = new SActivationContext(sgame, this, Trigger.BeginPlayPhase, this);
                SAbilities.TriggerAbilities(activationContext);
            }
            else
            {
                // The flag is cleared when the opponent's turn begins, so it covers only that
                // turn.
                HasCreaturedKilledDuringOpponentsTurn = false;

                activationContext = new SActivationContext(sgame, this, Trigger.BeginOpponentPlayPhase, this);
                SAbilities.TriggerAbilities(activationContext);
            }
            if (null != path)
            {
                path.BeginPlayPhase(sgame, isActiveTurn);
            }
            if (null != power)
            {
                power.BeginPlayPhase(sgame, isActiveTurn);
            }
            for (int i = 0; i < PlayerModifiers.Length; ++i)
            {
                for (SPlayerModifier m = PlayerModifiers[i]; null != m && m.HasCard; m = m.SubEntity as SPlayerModifier)
                    m.BeginPlayPhase(sgame, isActiveTurn);
            }
            if (null != Graveyard.CardsTriggeredFromGraveyard)
            {
                // Graveyard-triggered cards get the phase trigger that matches whose turn it is.
                var triggerSet = (TriggerSet)(isActiveTurn ? Trigger.BeginPlayPhase : Trigger.BeginOpponentPlayPhase);
                foreach (var card in Graveyard.CardsTriggeredFromGraveyard)
                {
                    SAbilities.TriggerAbilities(new SActivationContext(sgame, card, triggerSet, card));
                }
            }
            // The expiry context is built with Trigger.DealCombatDamageToPlayer as its trigger.
            activationContext = new SActivationContext(sgame, this, Trigger.DealCombatDamageToPlayer, this);
            RemoveExpiredAbilities(ref activationContext, SCardAbility.Flags.ExpiresAtBeginningOfTurn, NullSEntity.Instance);
        }

        /// <summary>
        /// Ends a play phase. On the active turn, temporary mana is discarded (and the mana bar
        /// redrawn) before the end-phase trigger fires. Relics, modifiers, hand cards,
        /// graveyard-triggered cards and, on the active turn, every graveyard card are processed
        /// next. Abilities expiring at end of turn are removed from the player last.
        /// </summary>
        public void EndPlayPhase(SGame sgame, bool isActiveTurn)
        {
            var activationContext =
                new SActivationContext(sgame, this, new TriggerSet(Trigger.EndPlayPhase, Trigger.EndOpponentPlayPhase), this);

            if (isActiveTurn)
            {
                if (null != ManaTemporary)
                {
                    // Setting the array to null discards all temporary mana at once; the view is
                    // updated with a null temporary array.
                    ManaTemporary = null;
                    if (sgame.IsPresentation)
                    {
                        using (Presentation presentation = new Presentation("Player.EndPlayPhase"))
                        {
                            int[] cmana;
                            int[] cmanaGems;
                            int[] cmanaTemporary;
                            this.CaptureMana(out cmanaGems, out cmana, out cmanaTemporary);
                            var presentCostBurnGem = this.IsBurnActionAvailable;
                            presentation.Sequence(this.Iid, PresentationChannel.ManaBar, 0.0f, () =>
                            {
                                Player player = GameController.GetPlayer(this.Index);
                                if (XDebug.Verify(null != player))
                                {
                                    player.UpdateMana(ManaBarBase.RefreshCause.Destroy, cmana, null, cmanaGems);
                                }
                            });
                        }
                    }
                }

                SAbilities.TriggerAbilities(activationContext);
            }
            if (null != path)
            {
                path.EndPlayPhase(sgame, isActiveTurn);
            }
            if (null != power)
            {
                power.EndPlayPhase(sgame, isActiveTurn);
            }
            for (int i = 0; i < PlayerModifiers.Length; ++i)
            {
                for (SPlayerModifier m = PlayerModifiers[i]; null != m && m.HasCard; m = m.SubEntity as SPlayerModifier)
                    m.EndPlayPhase(sgame, isActiveTurn);
            }
            // Hand cards lose their end-of-turn abilities on both players' turns.
            foreach (SCard c in hand)
            {
                activationContext = new SActivationContext(sgame, c, new TriggerSet(Trigger.EndPlayPhase, Trigger.EndOpponentPlayPhase), c);
                var context = new AddOrRemoveAbilityContext(ref activationContext, c);
                c.RemoveExpiredAbilities(ref context, SCardAbility.Flags.ExpiresAtEndOfTurn, NullSEntity.Instance);
            }
            if (null != Graveyard.CardsTriggeredFromGraveyard)
            {
                var triggerSet = (TriggerSet)(isActiveTurn ? Trigger.EndPlayPhase : Trigger.EndOpponentPlayPhase);
                foreach (var card in Graveyard.CardsTriggeredFromGraveyard)
                {
                    SAbilities.TriggerAbilities(new SActivationContext(sgame, card, triggerSet, card));
                }
            }
            if (isActiveTurn)
            {
                foreach (SCard graveyardCard in Graveyard.Cards)
                {
                    var context = new SActivationContext(sgame, graveyardCard, Trigger.DealCombatDamageToPlayer, graveyardCard);
                    AddOrRemoveAbilityContext addOrRemoveContext = new AddOrRemoveAbilityContext(ref context, graveyardCard);
                    graveyardCard.RemoveExpiredAbilities(ref addOrRemoveContext, SCardAbility.Flags.ExpiresAtEndOfTurn, NullSEntity.Instance);
                }
            }
            RemoveExpiredAbilities(ref activationContext, SCardAbility.Flags.ExpiresAtEndOfTurn, NullSEntity.Instance);
        }

        #endregion

        #region Draw From Library

        /// <summary>
        /// Draws the card at index library.Count - 1.
        /// </summary>
        SCard DrawCardFromLibrary(Presentation presentation, SGame sgame, float timeOffset = 0f)
        {
            return DrawCardFromLibraryAtIndex(presentation, sgame, library.Count - 1, timeOffset);
        }

        /// <summary>
        /// Takes the library entry at cardIndex and turns it into an SCard, carrying over its
        /// reveal mask, burn state, flags and the persisted out-of-play abilities recalled for its
        /// IID. An empty library instead triggers drawEmpty and returns null.
        /// </summary>
        SCard DrawCardFromLibraryAtIndex(Presentation presentation, SGame sgame, int cardIndex, float timeOffset = 0f)
        {
            SCard scard = null;
            if (0 != library.Count)
            {
                SLibCard libcard = library.DrawIndex(cardIndex);
                GUID guid = libcard.Guid;
                // In a non-omniscient game, a card not revealed to this player gets GUID.Invalid,
                // so the copy knows a card was drawn but not which one.
                if (sgame.IsNonOmniscient && !IsRevealed(libcard.revealed, Index))
                    guid = GUID.Invalid;
                SCardAbility[] abilities = library.Recall(libcard.iid);
                // The stored abilities are forgotten after recall, so they now live only on the
                // new SCard.
                library.Forget(libcard.iid);

                scard = new SCard(sgame, libcard.iid, guid, Index, TargetZone.Library, libcard.Flags, true);
                scard.SetRevealCardFace(libcard.revealed);
                // Stealthy cards keep the library's reveal mask for their stealth; other cards
                // have stealth revealed to all players.
                if (scard.HasStealth)
                    scard.SetRevealedStealth(libcard.revealed);
                else
                    scard.SetRevealedStealth(sgame.AllPlayersRevealedFlags);
                scard.BurnState = libcard.BurnState;
                scard.AddPersistOutOfPlayAbilities(abilities);
            }
            else
            {
                drawEmpty(presentation, timeOffset);
            }
            return scard;
        }

        /// <summary>
        /// Runs only once the game has started. It advances the escalating depletion damage, shows
        /// a depletion card when presenting (or records it in the visual history on reload),
        /// applies the damage as player damage, and fires TakeDamage with the damage actually
        /// applied. For example, the first empty draw at health 10 leaves 9, and the next deals 2.
        /// </summary>
        void drawEmpty(Presentation presentation, float timeOffset)
        {
            if (sgame.IsGameStarted)
            {
                emptyDrawDamage = EmptyDrawDamage;
                if (sgame.IsPresentation)
                {
                    int playerIndex = Index;
                    int damage = emptyDrawDamage;
                    // A game snapshot taken now for the visual history tile, because the closure
                    // runs after the health change.
                    SGame capturedSGame = sgame.Clone(true, true, playerIndex, true);
                    presentation.Sequence(Iid, PresentationChannel.FocusCard | PresentationChannel.PlayerHealth, timeOffset, 1.2f,
                        () =>
                        {
                            presentation.Block(IID.Invalid, PresentationChannel.FocusCard, timeOffset, 1.2f);
                            Player player = GameController.GetPlayer(playerIndex);
                            CardData depletionCardData = CardDatabase.Instance.DepletionCardData;
                            SCard depletionCard = CreateDepletionCard(damage);
                            if (XDebug.Verify(null != player && null != depletionCardData && null != depletionCard))
                            {
                                Card drawnCard = Card.Instantiate(depletionCardData);

                                if (XDebug.Verify(null != drawnCard))
                                {
                                    drawnCard.transform.position = player.Library.DrawTarget;
                                    drawnCard.transform.rotation = player.Library.DrawTopCardTarget.rotation;

                                    // uint.MaxValue sets every reveal bit, so the presented
                                    // depletion card is visible to all players.
                                    uint allRevealed = uint.MaxValue;
                                    drawnCard.Init(IID.Invalid, depletionCardData, BurnState.Unburnable, playerIndex,
                                        CardFlags.None, allRevealed, allRevealed, false, false);
                                    drawnCard.OverwriteAbilities(depletionCard.Abilities.Clone());
                                    drawnCard.IsFaceDisabled = true;
                                    drawnCard.UpdateFaceActive();

                                    // Two nodes at the same target: the card reaches it at
                                    // DrawZoomStart and holds there until DrawZoomEnd before the
                                    // drop animation starts.
                                    var path = new List<AnimPath.Node>();
                                    Action<Card> finishDrawCardPresent = (finishedCard) =>
                                    {
                                        if (!GameController.IsActive)
                                            return;

                                        if (null != player)
                                        {
                                            if (XDebug.Verify(null != finishedCard))
                                            {
                                                finishedCard.PlayFxFromPrefab(GameDatabase.Instance.prefabs.DepletionFx);
                                                finishedCard.SetState(CardState.PendingDestruction);
                                                GameController.Instance.ScheduleForDestruction(finishedCard.gameObject);
                                            }
                                        }
                                    };

                                    Transform target = player.DepletionTarget;
                                    path.Add(new AnimPath.Node(target.position, target.rotation,
                                        drawnCard.transform.localScale, GameDatabase.UiData.DrawZoomStart));

                                    AnimPath.Node node = path.Last();
                                    node.time = GameDatabase.UiData.DrawZoomEnd;
                                    path.Add(node);

                                    drawnCard.BeginDraw();
                                    AnimPath.Animate(drawnCard.gameObject, path,
                                            () =>
                                            {
                                                if (!GameController.IsActive)
                                                    return;

                                                // The drop uses whatever remains of DrawZoomTime
                                                // after the hold at DrawZoomEnd.
                                                float dropTime = GameDatabase.UiData.DrawZoomTime - GameDatabase.UiData.DrawZoomEnd;
                                                AnimPath.Node dropNode = new AnimPath.Node(target, dropTime);
                                                drawnCard.Draw(dropNode.AsEnmerable(), () =>
                                                {
                                                    finishDrawCardPresent(drawnCard);
                                                });
                                                GameController.Instance.VisualHistory.AddCustomTile(capturedSGame, depletionCard, playerIndex, null, GameAction.BuildEvent(depletionCard));
                                            }
                                        );
                                }
                            }
                        });
                }
                else if (sgame.IsPopulateOnReload)
                {
                    int damage = emptyDrawDamage; //not sure of this variable reset timing, so capture the value
                    var card = CreateDepletionCard(damage);
                    GameController.Instance.VisualHistory.AddCustomTile(sgame, card, this.Index, null, GameAction.BuildEvent(card)); 
                }
                // ModifyHealth may shrink this delta through the below-one or Defy Death rules, so
                // empty afterwards holds the health change actually applied.
                int empty = -emptyDrawDamage;
                ModifyHealth(sgame, this, ref empty, true);
                
                IDictionary<string, object> evalContext = EvalValueStore.Create();
                // TakeDamage is skipped when the rules reduced the damage to 0, and otherwise
                // reports the reduced amount.
                if (empty != 0)
                {
                    evalContext.Add("DamageTaken", -empty);
                    SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.TakeDamage, NullSEntity.Instance, evalContext));
                }
                presentation.MergeChildren();
            }
        }

        /// <summary>
        /// Builds an unplaced depletion card revealed to all, whose Depletion ability carries the
        /// damage in the first of four ability values. A damage of 0 or less uses EmptyDrawDamage,
        /// the value of the next empty draw; it returns null when the depletion CardData is
        /// missing.
        /// </summary>
        public SCard CreateDepletionCard(int damage = 0)
        {
            CardData depletionCardData = CardDatabase.Instance.DepletionCardData;
            CardAbilityData depletion = CardAbilityDatabase.Instance.Depletion;
            if (!XDebug.Verify(null != depletionCardData)) return null;
            if (damage <= 0) damage = EmptyDrawDamage;
            var card = new SCard(GameController.Instance.SGame, CardDatabase.Instance.DepletionCardData.guid, Index, TargetZone.InPlay, CardFlags.None, false, false);
            card.RevealAll(GameController.Instance.SGame);
            if (null != depletion)
            {
                AbilityValue[] abilityValues = new AbilityValue[4];
                abilityValues[0] = new AbilityValue(damage);
                var abilityInstance = new SCardAbility(depletion, GUID.Invalid, null, SCardAbility.Flags.None, abilityValues, IID.Invalid, IID.Invalid, sgame.AllPlayersRevealedFlags);
                var addAbilityContext = new SActivationContext(sgame, card);
                card.AddAbility(abilityInstance, ref addAbilityContext);
            }
            return card;
        }

        /// <summary>
        /// Draws count cards inside one presentation. Each draw starts initialDelay + i × the draw
        /// interval in, so an interval of 0.3 gives 0, 0.3 and 0.6. Every drawn card goes to the
        /// end of the hand, is presented, and fires Draw on the player then AddCardToHand on the
        /// card. An empty library causes depletion damage for each missing card, and only real
        /// cards are returned.
        /// </summary>
        public List<SCard> DrawCardsFromLibrary(SGame sgame, int count, string fxToDrawnCard = null, IID fxSourceIid = default(IID), float initialDelay = 0f, bool isInitialDraw = false)
        {
            List<SCard> drawnCards = new List<SCard>();
            MultiDrawContext multiDrawContext = new MultiDrawContext
            {
                IsInitialDraw = isInitialDraw,
                DrawCount = count
            };

            using (Presentation presentation = Presentation.Build(sgame, "Player.DrawCardsFromLibrary"))
            {
                drawCardPresentPlayer(sgame, presentation, count, initialDelay, isInitialDraw);

                float timeOffset = 0f;
                float timeBetweenDraws = isInitialDraw ? GameDatabase.UiData.TimeBetweenDrawsInitial : GameDatabase.UiData.TimeBetweenDraws;
                for (int i = 0; i < count; ++i)
                {
                    timeOffset = initialDelay + i * timeBetweenDraws;
                    SCard scard = DrawCardFromLibrary(presentation, sgame, timeOffset);
                    if (null != scard)
                    {
                        AddCardToHand(scard, HandCount);
                        createDrawCardPresent(sgame, scard, presentation, PresentDrawLibraryCardIntoHand, i, fxToDrawnCard, fxSourceIid, timeOffset, multiDrawContext);
                        SActivationContext activationContext1 = new SActivationContext(sgame, this, Trigger.Draw, scard);
                        SAbilities.TriggerAbilities(activationContext1);
                        SActivationContext activationContext2 = new SActivationContext(sgame, scard, Trigger.AddCardToHand, NullSEntity.Instance);
                        SAbilities.TriggerAbilities(activationContext2);

                        drawnCards.Add(scard);
                    }
                }

                // Presents the library's known list once, after all draws.
                Ccg.Library.PresentKnownList(presentation, this, initialDelay);
            }

            return drawnCards;
        }

        /// <summary>
        /// Draws the next library card, reveals it to all players before it enters the hand, and
        /// fires the same Draw and AddCardToHand triggers. Returns null when the library is empty,
        /// after depletion damage is applied.
        /// </summary>
        public SCard DrawCardReveal(SGame sgame, string fxToDrawnCard, IID fxSourceId)
        {
            using (Presentation presentation = Presentation.Build(sgame, "Player.DrawCardsFromLibrary"))
            {
                drawCardPresentPlayer(sgame, presentation, 1, 0, false);

                SCard scard = DrawCardFromLibrary(presentation, sgame);
                if (null != scard)
                {
                    scard.RevealAll(sgame);
                    AddCardToHand(scard, HandCount);
                    createDrawCardPresent(sgame, scard, presentation, PresentDrawLibraryCardIntoHand, 0, fxToDrawnCard, fxSourceId, 0f);
                    Ccg.Library.PresentKnownList(presentation, this, 0f);
                    SActivationContext activationContext1 = new SActivationContext(sgame, this, Trigger.Draw, scard);
                    SAbilities.TriggerAbilities(activationContext1);
                    SActivationContext activationContext2 = new SActivationContext(sgame, scard, Trigger.AddCardToHand, NullSEntity.Instance);
                    SAbilities.TriggerAbilities(activationContext2);
                }
                return scard;
            }
        }

        /// <summary>
        /// Puts a card that did not come from the library into the hand, with the library-draw
        /// animation. The card is added before presenting, and the Draw and AddCardToHand triggers
        /// fire after the presentation block closes.
        /// </summary>
        public void DrawCardSpecific(SGame sgame, SCard scard, string fxToDrawnCard, IID fxSourceIid)
        {
            if (!XDebug.Verify(null != scard))
                return;

            AddCardToHand(scard, HandCount);
            float timeOffset = 0f;

            using (Presentation presentation = Presentation.Build(sgame, "Player.DrawCardSpecific"))
            {
                drawCardPresentPlayer(sgame, presentation, 1, timeOffset, false);

                if (XDebug.Verify(null != scard))
                {
                    createDrawCardPresent(sgame, scard, presentation, PresentDrawLibraryCardIntoHand, 1, fxToDrawnCard, fxSourceIid, timeOffset);
                }
                Ccg.Library.PresentKnownList(presentation, this, timeOffset);
            }
            SActivationContext activationContext1 = new SActivationContext(sgame, this, Trigger.Draw, scard);
            SAbilities.TriggerAbilities(activationContext1);
            SActivationContext activationContext2 = new SActivationContext(sgame, scard, Trigger.AddCardToHand, NullSEntity.Instance);
            SAbilities.TriggerAbilities(activationContext2);
        }

        /// <summary>
        /// Adds a card to the end of the hand with the in-air animation. Only AddCardToHand fires
        /// here, not the player's Draw trigger.
        /// </summary>
        public void AddCardToHand(SGame sgame, SCard scard, string fxToDrawnCard, IID fxSourceIid)
        {
            if (!XDebug.Verify(null != scard))
                return;

            AddCardToHand(scard);

            using (Presentation presentation = Presentation.Build(sgame, "Player.AddCardToHand"))
            {
                float timeOffset = 0f;
                presentation.Block(Iid, PresentationChannel.FocusCard, timeOffset, 1.0f);
                int playerIndex = Index;

                if (XDebug.Verify(null != scard))
                {
                    createDrawCardPresent(sgame, scard, presentation, PresentDrawCardInAirIntoHand, 1, fxToDrawnCard, fxSourceIid, timeOffset);
                }
                Ccg.Library.PresentKnownList(presentation, this, timeOffset);
            }
            var activationContext = new SActivationContext(sgame, scard, Trigger.AddCardToHand, NullSEntity.Instance);
            SAbilities.TriggerAbilities(activationContext);
        }

        /// <summary>
        /// Draws from a given library index rather than the end, otherwise following the same add,
        /// present and trigger steps as a normal draw.
        /// </summary>
        public void DrawCardAtIndex(SGame sgame, int index, string fxToDrawnCard, IID fxSourceIid)
        {
            int drawCount = 0;
            using (Presentation presentation = Presentation.Build(sgame, "Player.DrawCardAtIndex"))
            {
                float initialDelay = 0f;
                drawCardPresentPlayer(sgame, presentation, 1, initialDelay, false);

                SCard scard = DrawCardFromLibraryAtIndex(presentation, sgame, index);
                if (null != scard)
                {
                    AddCardToHand(scard, HandCount);
                    createDrawCardPresent(sgame, scard, presentation, PresentDrawLibraryCardIntoHand, drawCount, fxToDrawnCard, fxSourceIid, initialDelay);
                    SActivationContext activationContext1 = new SActivationContext(sgame, this, Trigger.Draw, scard);
                    SAbilities.TriggerAbilities(activationContext1);
                    SActivationContext activationContext2 = new SActivationContext(sgame, scard, Trigger.AddCardToHand, NullSEntity.Instance);
                    SAbilities.TriggerAbilities(activationContext2);
                    drawCount++;
                }
                Ccg.Library.PresentKnownList(presentation, this, initialDelay);
            }
        }

        /// <summary>
        /// View-side factory: asks the view library to produce the card and assigns it logically to
        /// the hand. Returns null when the view player or library is missing.
        /// </summary>
        Card PresentDrawLibraryCardIntoHand(IID iid, GUID cardguid, BurnState burnState, uint revealed, uint revealedStealth, CardFlags flags)
        {
            Card card = null;
            Player player = GameController.GetPlayer(Index);
            if (null != player && null != player.Library)
            {
                card = player.Library.DrawCard(iid, cardguid, burnState, revealed, revealedStealth, flags);
                if (null != card)
                {
                    card.SetLogicalContainer(player.Hand);
                }
            }
            return card;
        }

        /// <summary>
        /// View-side factory that instantiates the card in the air above the player instead of
        /// taking it out of the view library, then assigns it logically to the hand.
        /// </summary>
        public Card PresentDrawCardInAirIntoHand(IID iid, GUID cardguid, BurnState burnState, uint revealed, uint revealedStealth, CardFlags flags)
        {
            Card card = null;
            Player player = GameController.GetPlayer(Index);
            CardData scardData = CardDatabase.Instance.GetCardData(cardguid);
            if (null != player)
            {
                if (XDebug.Verify(scardData != null))
                {
                    card = player.InstantiateCardInAir(scardData);
                    card.Init(iid, scardData, burnState, Index, flags, revealed, revealedStealth);
                    if (null != card)
                    {
                        card.SetLogicalContainer(player.Hand);
                    }
                }
            }
            return card;
        }

        /// <summary>
        /// Reserves the FocusCard channel, starting at initialDelay, long enough to cover count
        /// staggered draws plus the zoom end, so other focus presentations wait for the draws.
        /// </summary>
        void drawCardPresentPlayer(SGame sgame, Presentation presentation, int count, float initialDelay, bool isInitialDraw)
        {
            if (sgame.IsPresentation)
            {
                int playerIndex = Index;
                float timeBetweenDraws = isInitialDraw ? GameDatabase.UiData.TimeBetweenDrawsInitial : GameDatabase.UiData.TimeBetweenDraws;
                presentation.Block(Iid, PresentationChannel.FocusCard, initialDelay, initialDelay + (count * timeBetweenDraws) + GameDatabase.UiData.DrawZoomEnd);
            }
        }

        /// <summary>
        /// Snapshots the card's identity, burn state, reveal masks, flags and cloned abilities now,
        /// because the closure runs later when the simulation may have moved on. In the closure,
        /// createCard builds the view Card, which is also appended to multiDrawContext when given,
        /// and the optional fx is played from fxSourceIid to the card.
        /// </summary>
        public void CreateCardPresent(SGame sgame, SCard scard, Presentation presentation, CreateCardFunc createCard, string fx = null, IID fxSourceIid = default, float time = 0f, MultiDrawContext multiDrawContext = null)
        {
            if (sgame.IsPresentation)
            {
                int playerIndex = Index;
                IID cardIid = scard.Iid;
                GUID cardGuid = scard.CardGuid;
                BurnState burnState = scard.BurnState;
                uint revealed = scard.revealed;
                uint revealedStealth = scard.revealedStealth;
                CardFlags cardFlags = scard.Flags;
                SAbilities abilities = scard.Abilities.Clone();
                presentation.Sequence(cardIid, PresentationChannel.Position | PresentationChannel.Property, time, 0, () =>
                {
                    Card drawnCard = createCard.Invoke(cardIid, cardGuid, burnState, revealed, revealedStealth, cardFlags);
                    multiDrawContext?.Cards.Add(drawnCard);
                    if (XDebug.Verify(null != drawnCard))
                    {
                        if (XDebug.Verify (null != GameController.GetPlayer (playerIndex)))
                        {
                            drawnCard.SetReveal(revealed, revealedStealth, true);
                            drawnCard.UpdateBurnButton();
                            drawnCard.AddDrawBurntFx();
                            drawnCard.IsFaceDisabled = true;
                            drawnCard.UpdateFaceActive();
                            drawnCard.OverwriteAbilities(abilities);
                        }

                        if (!string.IsNullOrEmpty(fx))
                        {
                            Entity sourceEntity = GameController.Instance.TryGetObject<Entity>(fxSourceIid);
                            FxRoot.PlayFromResource(fx, new FxParams(sourceEntity, drawnCard));
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Both steps run only when presenting: create the view card, then animate it into the
        /// hand.
        /// </summary>
        void createDrawCardPresent(SGame sgame, SCard scard, Presentation presentation, CreateCardFunc createCard, int cardsDrawn, string fxToDrawnCard, IID fxSourceIid, float timeOffset, MultiDrawContext multiDrawContext = null)
        {
            if (sgame.IsPresentation)
            {
                CreateCardPresent(sgame, scard, presentation, createCard, fxToDrawnCard, fxSourceIid, timeOffset, multiDrawContext);
                DrawCardPresent(sgame, scard, presentation, cardsDrawn, timeOffset, multiDrawContext);
            }
        }

        /// <summary>
        /// Animates a drawn view card into the hand. An active card wheel takes the card itself.
        /// The opponent's unrevealed card flies straight to a hand placeholder. An initial
        /// multi-draw fans cards out and drops them together. Any other card zooms to the draw
        /// target, holds, and drops into the hand.
        /// </summary>
        public void DrawCardPresent(SGame sgame, SCard scard, Presentation presentation, int cardsDrawn, float time = 0f, MultiDrawContext multiDrawContext = null)
        {
            float animTime = GameDatabase.UiData.DrawZoomTime;
            // The focus-card block starts 0.1 before the zoom ends, clamped at 0.
            float hideFocusCardDelay = XMath.Max(0f, GameDatabase.UiData.DrawZoomTime - 0.10f);
            float hideFocusCardTime = 0.5f;

            if (false == sgame.IsPresentation)
            {
                // Without a presentation, the card is still recorded in the card tracker when the
                // game is being repopulated on reload.
                if(sgame.IsPopulateOnReload)
                    GameController.TrackCard(scard.owner, Index, scard.Iid, scard.CardGuid, scard.BurnState, scard.Flags, scard.revealedStealth, CardTracker.TrackedZone.Hand);
            }
            int playerIndex = Index;
            IID cardIid = scard.Iid;
            int owner = scard.owner;
            CardData scardData = scard.CardData;
            BurnState burnState = scard.BurnState;
            uint revealed = scard.revealed;
            uint revealedStealth = scard.revealedStealth;
            SAbilities abilities = scard.Abilities.Clone();

            presentation.Block(sgame.GetBoardLRIid(playerIndex), PresentationChannel.FocusCard, hideFocusCardDelay, hideFocusCardTime);

            PresentationChannel channel = PresentationChannel.Position | PresentationChannel.Property;
            presentation.Sequence(cardIid, channel, time, animTime, () =>
            {
                Card card = GameController.Instance.GetObject<Card>(cardIid);
                Player player = GameController.GetPlayer(playerIndex);
                if (XDebug.Verify(null != card) && XDebug.Verify(null != player))
                {
                    card.SetReveal(revealed, revealedStealth, true);
                    bool isCardRevealedToPov = card.IsRevealed(GameController.Instance.LocalPlayer);
                    card.BurnState = burnState;
                    card.UpdateBurnButton();
                    card.SetLogicalContainer(player.Hand);
                    card.OverwriteAbilities(abilities);
                    
                    var path = new List<AnimPath.Node>();
                    bool multiDraw = multiDrawContext?.IsInitialDraw ?? false;

                    CardWheel wheel = player.Hand.CardWheel;
                    // When the wheel accepts the card, the draw sound is scheduled just before the
                    // wheel's path animation finishes and the normal draw path is skipped.
                    if (wheel != null && wheel.IsActive)
                    {
                        if (wheel.AddCard(card))
                        {
                            AnimPath animPath = card.GetComponent<AnimPath>();
                            if (animPath != null)
                            {
                                float soundDelay = XMath.Max(0f, animPath.FinishTime - 0.05f);
                                var sound = AudioData.Instance.GameplayCardToHand;
                                if (null != sound)
                                    MObjectExtension.Play(sound, card.transform, -1f, 1f, soundDelay);
                            }
                            return;
                        }
                    }

                    Action<FxRoot> playDrawFx = (fxPrefab) =>
                    {
                        if (null != fxPrefab)
                        {
                            FxParams fxParams = new FxParams(card, card);
                            FxRoot.PlayFromPrefab(fxPrefab, fxParams);
                        }
                    };

                    // Runs when a card lands: if the card still logically belongs to the hand, its
                    // placeholder's sibling index is kept for the visual position, and the card is
                    // tracked as in hand.
                    Action<Card> finishDrawCardPresent = (drawnCard) =>
                    {
                        if (!GameController.IsActive)
                            return;

                        if (null != player && player.Hand.LogicalContains(drawnCard))
                        {
                            if (XDebug.Verify(null != drawnCard))
                            {
                                int sibling = 0;
                                if (null != drawnCard.Placeholder)
                                {
                                    sibling = drawnCard.Placeholder.transform.GetSiblingIndex();
                                    drawnCard.DestroyPlaceholder();
                                }
                                if (!drawnCard.IsInCardWheel())
                                    drawnCard.SetVisualContainer(player.Hand, sibling);

                                GameController.TrackCard(owner, player.Index, drawnCard.Iid, drawnCard.CardGuid, drawnCard.BurnState,
                                    drawnCard.CardFlags, drawnCard.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.Hand);
                            }
                        }
                    };

                    // For a non-front player, a card hidden from the viewer, or any initial
                    // multi-draw, goes straight to a new placeholder at the end of the hand. The
                    // fx shows the card back, revealed or hidden depending on whether the viewer
                    // knows it.
                    if (null == player || !player.IsFrontPlayer)
                    {
                        if (false == isCardRevealedToPov || multiDraw)
                        {
                            // when death's shadow is played we don't need to reveal the card just for the drawing animation

                            // when card is drawn normally we do not know what the drawn card is, so reveal nothing
                            FxRoot fxPrefab = (isCardRevealedToPov) ?
                                GameDatabase.Instance.prefabs.CardDrawBackPlayerReveal :
                                GameDatabase.Instance.prefabs.CardDrawBackPlayerHidden;

                            playDrawFx(fxPrefab);
                            card.CreatePlaceholder(player.Hand, player.Hand.transform.childCount);

                            AnimPath.Node node = new AnimPath.Node(card.Placeholder.transform, GameDatabase.UiData.BackPlayerDrawTime);
                            card.Draw(node.AsEnmerable(), () =>
                            {
                                finishDrawCardPresent(card);
                            });
                            return;
                        }
                    }

                    if (multiDraw)
                    {
                        FxRoot fxPrefab = GameDatabase.Instance.prefabs.CardDrawFrontPlayerInitial;

                        playDrawFx(fxPrefab);

                        Vector3 target = player.InitialDrawTarget.position;
                        // Offset from the fan's middle in card spacings. With DrawCount 3,
                        // cardsDrawn 0, 1 and 2 give 1, 0 and -1. drawTime gives earlier cards
                        // more flight time: 4, 3 and 2 times the speed factor.
                        float dist = ((multiDrawContext.DrawCount - 1) / 2.0f) - cardsDrawn; // distance from middle in card spaces
                        target += GameDatabase.UiData.InitialDrawCardSpacing * dist;
                        float drawTime = (multiDrawContext.DrawCount - cardsDrawn + 1) * GameDatabase.UiData.FrontPlayerDrawSpeedInitial;

                        path.Add(new AnimPath.Node(target, player.InitialDrawTarget.rotation, card.transform.localScale,
                            drawTime));

                        AnimPath.Node node = path.Last();
                        node.time = drawTime + GameDatabase.UiData.DrawZoomEnd - GameDatabase.UiData.DrawZoomStart;
                        path.Add(node);

                        card.BeginDraw();
                        AnimPath.Animate(card.gameObject, path, null, AnimPath.PathFlags.EaseIn);

                        // Only the last card of the batch schedules the drop, so every card drawn
                        // in this batch drops into the hand together.
                        if (cardsDrawn < multiDrawContext.DrawCount - 1)
                            return;

                        float dropToHandTime = GameDatabase.UiData.DrawZoomTime - GameDatabase.UiData.DrawZoomEnd;

                        player.DoAfterDelay(node.time,
                            () =>
                            {
                                // Auto arrangement of the hand is overridden while the batch
                                // drops. The countdown in each landing callback turns it back off
                                // when the last card lands.
                                player.Hand.AutoArrangeHandOverride = true;
                                foreach (Card dropCard in multiDrawContext.Cards)
                                    dropCard.CreatePlaceholder(player.Hand, 0);

                                int cardsToDrop = multiDrawContext.Cards.Count;

                                foreach (Card dropCard in multiDrawContext.Cards)
                                {
                                    AnimPath.Node dropNode = new AnimPath.Node(dropCard.Placeholder.transform, dropToHandTime);
                                    dropCard.Draw(dropNode.AsEnmerable(), () =>
                                    {
                                        finishDrawCardPresent(dropCard);
                                        if (--cardsToDrop == 0)
                                        {
                                            player.Hand.AutoArrangeHandOverride = false;
                                        }
                                    });
                                }
                            });
                        return;
                    }

                    // A revealed card starts from its current position with a fixed 90 degree X
                    // rotation; a hidden one begins its path at the target node.
                    if (isCardRevealedToPov)
                    {
                        // start at deck
                        path.Add(new AnimPath.Node(card.transform.position, Quaternion.Euler(90, 0, 0), card.transform.localScale, 0f));
                        // end at player's drawTarget, pause for a short time, then go to the player's hand
                    }
                    FxRoot fxPrefab2 = GameDatabase.Instance.prefabs.CardDrawFrontPlayerReveal;

                    playDrawFx(fxPrefab2);

                    Transform target2 = (isCardRevealedToPov) ? player.DrawRevealTarget : player.DrawTarget;
                    path.Add(new AnimPath.Node(target2.position, target2.rotation, card.transform.localScale, GameDatabase.UiData.DrawZoomStart));

                    AnimPath.Node node2 = path.Last();
                    node2.time = GameDatabase.UiData.DrawZoomEnd;
                    path.Add(node2);

                    card.BeginDraw();
                    AnimPath.Animate(card.gameObject, path,
                        () =>
                        {
                            if (!GameController.IsActive)
                                return;

                            // If the card left the hand during the zoom, it is not dropped into
                            // the hand.
                            if (!player.Hand.LogicalContains(card))
                                return;

                            card.CreatePlaceholder(player.Hand, 0);

                            float dropTime = GameDatabase.UiData.DrawZoomTime - GameDatabase.UiData.DrawZoomEnd;
                            AnimPath.Node dropNode = new AnimPath.Node(card.Placeholder.transform, dropTime);
                            card.Draw(dropNode.AsEnmerable(), () =>
                            {
                                finishDrawCardPresent(card);
                            });
                        });
                }
            });
        }

        /// <summary>
        /// Burns a card from the hand into mana. A flare card gives a temporary gem and draws a
        /// replacement card at the end. Any other card gives a permanent gem and, unless ephemeral,
        /// is marked Burned and returned to the library according to CardBurnStyle. The card's
        /// entity is removed either way, burning is disabled for the turn, and the Burn trigger and
        /// scenario event fire.
        /// </summary>
        public void Burn(SGame sgame, SCard scard, Presentation presentation, bool isLocalUIAction)
        {
            bool flare = scard.HasEffectFlag(CardEffectFlag.Flare);
            bool addedToLibrary = false;
            bool isCardEphemeral = scard.IsEphemeral;
            // The burned card is revealed to everyone before it leaves the hand.
            scard.RevealAll(sgame);
            TryRemoveCardFromHand(scard);
            if (flare)
            {
                AddTempManaGem(scard.CardData.burn);
            }
            else
            {
                AddManaGem(scard.CardData.burn);

                if (!isCardEphemeral)
                {
                    scard.BurnState = BurnState.Burned;
                    // Only these two styles put the card back. For any other style, addedToLibrary
                    // stays false and the card is tracked as Banished.
                    switch (CardBurnStyle)
                    {
                        case CardBurnStyle.ShuffleIntoLibrary:
                            addedToLibrary = this.library.AddCardShuffledNotTop(sgame.rng, scard);
                            break;
                        case CardBurnStyle.AddToLibraryBottom:
                            addedToLibrary = this.library.AddCardToBottom(scard);
                            break;
                    }
                }
            }
            IsBurnActionAvailable = false;
            sgame.RemoveEntity(scard.Iid);
            if (presentation.IsActive)
            {
                presentation.DebugDesc = "Burn";
                int currentPlayer = Index;
                var iid = scard.Iid;
                var cardData = scard.CardData;
                CardFlags cardFlags = scard.Flags;
                var timeToContact = Card.GetBurnContactTimeEstimate(iid);
                var burntGemTime = 2f;

                int[] cmana;
                int[] cmanaGems;
                int[] cmanaTemporary;

                // Mana and library counts are captured after the gem is added, so the view shows
                // the post-burn state once the card reaches the mana bar.
                this.CaptureMana(out cmanaGems, out cmana, out cmanaTemporary);
                var libraryCount = library.Count;
                var revealed = scard.revealed;
                var revealedStealth = scard.revealedStealth;
                var burnState = scard.BurnState;
                presentation.Block(Iid, PresentationChannel.Library, 0, burntGemTime);
                presentation.Block(Iid, PresentationChannel.FocusCard, 0.6f, 1.3f);
                presentation.Block(Iid, PresentationChannel.ManaBar, 0, timeToContact);

                presentation.Sequence(iid, PresentationChannel.Position, 0, timeToContact, () =>
                {
                    Player player = GameController.GetPlayer(currentPlayer);
                    Card card = GameController.Instance.GetObject<Card>(iid);
                    if (XDebug.Verify(null != player && null != card))
                    {
                        card.SetData(cardData);
                        card.SetReveal(revealed, revealedStealth, false);
                        player.Burn(card, isCardEphemeral);
                    }
                });
                // Later sequences in this presentation start after the estimated contact time.
                presentation.SetCurrentTime(timeToContact);

                var presentationChannelsPostBurn = PresentationChannel.ManaBar;
                if (!flare)
                    presentationChannelsPostBurn |= PresentationChannel.Library;
                presentation.Sequence(Iid, presentationChannelsPostBurn, 0f, () =>
                {
                    Player player = GameController.GetPlayer(currentPlayer);
                    if (XDebug.Verify(null != player))
                    {
                        player.UpdateMana(ManaBarBase.RefreshCause.Burn, cmana, cmanaTemporary, cmanaGems);
                        if (!flare)
                        {
                            if (XDebug.Verify(null != player.Library))
                            {
                                player.Library.SetCount(libraryCount);
                                GameController.TrackCard(currentPlayer, currentPlayer, iid, cardData.guid, BurnState.Burned, cardFlags, 0u
                                    , addedToLibrary ? CardTracker.TrackedZone.Library : CardTracker.TrackedZone.Banished);
                            }
                        }
                    }
                });

                Ccg.Library.PresentKnownList(presentation, this, 0);
            }
            else if (sgame.IsPopulateOnReload)
            {
                GameController.TrackCard(Index, Index, scard.Iid, scard.CardGuid, BurnState.Burned, scard.Flags, scard.revealedStealth,
                        addedToLibrary ? CardTracker.TrackedZone.Library : CardTracker.TrackedZone.Banished);
            }
            SActivationContext activationContext = new SActivationContext(sgame, this, Trigger.Burn, scard);
            SAbilities.TriggerAbilities(activationContext);

            ScenarioScript.FireEvent(GameScriptContext.Burn(sgame, this, scard, presentation));

            if (flare)
            {
                DrawCardsFromLibrary(sgame, 1);
            }
        }

        // Returns Mill Count
        public int MillCards(SGame sgame, int count)
        {
            // Returns only the cards actually milled. Each iteration on an empty library still
            // calls drawEmpty and applies depletion damage but adds nothing to the count.
            // Ephemeral cards are banished instead of going to the graveyard. Presentation steps
            // are staggered 0.35 apart.
            int numCardsDrawn = 0;
            using (Presentation presentation = Presentation.Build(sgame, "Player.MillCards"))
            {
                const float timeOffset = 0.35f;
                for (int i = 0; i < count; ++i)
                {
                    float delta = timeOffset*i;
                    SCard scard = DrawCardFromLibrary(presentation, sgame, delta);

                    bool banished = false;

                    if (scard != null)
                    {
                        if (scard.IsEphemeral)
                        {
                            scard.Zone = TargetZone.Banished;
                            sgame.RemoveEntity(scard.Iid);
                            banished = true;
                        }
                        else
                        {
                            SendCardToGraveyard(sgame, scard);
                        }
                        ++numCardsDrawn;
                    }

                    if (presentation.IsActive && scard != null)
                    {
                        int playerIndex = Index;
                        IID cardIid = scard.Iid;
                        GUID cardGuid = scard.CardGuid;
                        BurnState burnState = scard.BurnState;
                        uint revealed = scard.revealed;
                        CardFlags cardFlags = scard.Flags;
                        SAbilities abilities = scard.Abilities.Clone();

                        presentation.Block(Iid, PresentationChannel.FocusCard, delta, 0.3f);
                        presentation.Sequence(cardIid, PresentationChannel.FocusCard, delta, 0.3f, () =>
                        {
                            Player player = GameController.GetPlayer(playerIndex);
                            // The view library draw receives the card's face reveal mask for both
                            // the face and the stealth reveal parameters.
                            Card mCard = player.Library.DrawCard(cardIid, cardGuid, burnState, revealed, revealed, cardFlags);
                            if (XDebug.Verify(mCard != null))
                            {
                                mCard.OverwriteAbilities(abilities);
                                if (banished)
                                {
                                    mCard.BanishFromGame();
                                }
                                else
                                {
                                    player.AddCardToGraveyard(mCard, true);
                                }
                            }
                        });
                    }
                }
            }
            return numCardsDrawn;
        }

        #endregion

        #region Casting Operations
        /// <summary>
        /// Pays a card's casting cost per mana type, temporary mana first. Then, for every ability
        /// with a cost, it records the mana left (costManaRemaining and CostGemsRemaining) into the
        /// context's value store, and spends those amounts only when the ability triggers on the
        /// context's target. For example, 3 Clear left with costManaRemaining stores
        /// CostManaRemaining = 3 and spends the 3.
        /// </summary>
        public void PayCastingCost(SGame sgame, SCard card, ref SActivationContext context)
        {
            for (ManaType manaType = ManaType.Blue; manaType < ManaType.Count; ++manaType)
            {
                int manaCost = card.GetCastingCost(manaType);
                DecrementMana(manaType, manaCost);
            }

            foreach (var ability in card.GetAbilities())
            {
                if (ability.HasCost)
                {
                    bool processV4Context = false;
                    int[] manaRemaining = null;

                    if (ability.Cost.costManaRemaining)
                    {
                        manaRemaining = new int[(int)ManaType.Count];
                        manaRemaining[(int) ManaType.Clear] = GetMana(ManaType.Clear);
                        context.GetOrCreateValueStore().Add("CostManaRemaining", manaRemaining[(int) ManaType.Clear]);
                        processV4Context = true;
                    }
                    for (var m = ManaType.Blue; m < ManaType.Clear; ++m)
                    {
                        if (ability.Cost.CostGemsRemaining(m))
                        {
                            if (null == manaRemaining)
                            {
                                manaRemaining = new int[(int)ManaType.Count];
                            }
                            manaRemaining[(int) m] = GetMana(m);
                            context.GetOrCreateValueStore().Add("CostGemsRemaining" + EnumUtil.GetName(m), manaRemaining[(int) m]);
                            processV4Context = true;
                        }
                    }

                    // Pay Ability Cost
                    if (ability.IsTriggeredOnTarget(context))
                    {
                        if (processV4Context)
                        {
                            for (var m = ManaType.Blue; m < ManaType.Count; ++m)
                            {
                                DecrementMana(m, manaRemaining[(int) m]);
                            }
                        }
                    }
                }
            }

            var presentation = sgame.IsPresentation;
            if (presentation)
            {
                // The mana bar update uses arrays copied after payment, so later changes do not
                // alter what the closure shows.
                using (Presentation presentCastingCost = Presentation.Build(sgame, "PayCastingCost"))
                {
                    int playerIndex = Index;
                    int[] presentmana = mana.Clone() as int[];
                    int[] manaTemporary = null;
                    if (ManaTemporary != null)
                    {
                        manaTemporary = (int[]) ManaTemporary.Clone();
                    }

                    presentCastingCost.Sequence(Iid, PresentationChannel.ManaBar, 0, 0.1f, () =>
                    {
                        Player player = GameController.GetPlayer(playerIndex);
                        if (XDebug.Verify(null != player))
                        {
                            player.PayManaCost(presentmana, manaTemporary);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Each mana type's cost must be no more than normal plus temporary mana of that type. For
        /// example, a Clear cost of 4 with 3 normal and 1 temporary Clear passes.
        /// </summary>
        public bool CanPayCastingCost(SCard card)
        {
            for (ManaType manaType = ManaType.Blue; manaType < ManaType.Count; ++manaType)
            {
                int affordableManaMax = mana[(int) manaType];
                if (ManaTemporary != null)
                {
                    affordableManaMax += ManaTemporary[(int)manaType];
                }
                if ((card.GetCastingCost(manaType) > affordableManaMax))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Pays an ability's mana. A Power actor adds its cached ManaCastingCostClear value to the
        /// cost of every type that has a positive cost, clamped at 0: a cost of 3 with -1 becomes
        /// 2, and with -5 nothing is spent. Remaining-mana costs then spend everything left of the
        /// type and store that amount in the context. Always returns true.
        /// </summary>
        bool PayAbilityManaCost(SGame sgame, ISEntity sactor, SCardAbility ability, ref SActivationContext context)
        {
            if (null == ability.Cost) return true;

            if (null != ability.Cost.costMana)
            {
                for (int i = 0; i < (int)ManaType.Count; ++i)
                {
                    int cost = ability.Cost.costMana[i];
                    if (cost > 0)
                    {
                        int bonus = 0;
                        if (null != sactor && sactor.ActionTargetType == ActionTarget.Type.Power)
                        {
                            bonus = sactor.Abilities.GetCachedValue(CardData, CardEffect.EffectCache.ManaCastingCostClear);
                        }
                        cost = XMath.Max(cost + bonus, 0);
                        if (cost > 0)
                        {
                            DecrementMana((ManaType)i, cost);
                        }
                    }
                }
            }

            if (ability.Cost.costManaRemaining)
            {
                int remai = GetMana(ManaType.Clear);
                DecrementMana(ManaType.Clear, remai);
                context.GetOrCreateValueStore().Add("CostManaRemaining", remai);
            }
            for (ManaType remtype = ManaType.Blue; remtype < ManaType.Clear; ++remtype)
            {
                if (ability.Cost.CostGemsRemaining(remtype))
                {
                    int remai = GetMana(remtype);
                    DecrementMana(remtype, remai);
                    context.GetOrCreateValueStore().Add("CostGemsRemaining" + EnumUtil.GetName(remtype), remai);
                }
            }

            if (sgame.IsPresentation)
            {
                using (Presentation presentation = new Presentation("Player.PayAbilityManaCost"))
                {
                    int playerIndex = Index;
                    int[] presentmana = mana.Clone() as int[];
                    int[] manaTemporary = null;
                    if (ManaTemporary != null)
                    {
                        manaTemporary = (int[]) ManaTemporary.Clone();
                    }
                    presentation.Sequence(Iid, PresentationChannel.ManaBar, 0, 0, () =>
                    {
                        Player player = GameController.GetPlayer(playerIndex);
                        if (XDebug.Verify(null != player))
                        {
                            player.PayManaCost(presentmana, manaTemporary);
                        }
                    });
                }
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Sets health to an absolute value by converting it to a delta against CurHealth. As
        /// damage, the delta first passes through the below-one and Defy Death rules; unlike
        /// ModifyHealth, no artifact damage is scheduled.
        /// </summary>
        public int SetHealth(SGame sgame, ISEntity sactor, int value, bool isDamage)
        {
            var delta = value - CurHealth;
            SCard defyDeath = null;
            var savedByCantTakeDamageBelowOne = isDamage && internalModifyDamageToPlayer(sgame, ref delta, out defyDeath);
            return internalModifyHealth(sgame, sactor, ref delta, isDamage, true, true, savedByCantTakeDamageBelowOne, defyDeath);
        }

        /// <summary>
        /// Used when the caller has already run the damage rules and supplies the outcome, so no
        /// further adjustment is applied and the change is always treated as damage.
        /// </summary>
        public int ModifyHealthForResolveCombat(SGame sgame, ISEntity sactor, int delta, bool savedByCantTakeDamageBelowOne, SCard defyDeath = null)
        {
            return internalModifyHealth(sgame, sactor, ref delta, true, true, true, savedByCantTakeDamageBelowOne, defyDeath);
        }

        /// <summary>
        /// Only a negative delta counts as damage, so a heal passed with isDamage true is treated
        /// as a plain heal. After the rules adjust delta, which the caller sees through ref,
        /// artifact damage is scheduled from the final -delta.
        /// </summary>
        public int ModifyHealth(SGame sgame, ISEntity sactor, ref int delta, bool isDamage, bool triggerScriptEvent = true)
        {
            isDamage = delta < 0 && isDamage;
            SCard defyDeath = null;
            var savedByCantTakeDamageBelowOne = isDamage && internalModifyDamageToPlayer(sgame, ref delta, out defyDeath);
            var ret = internalModifyHealth(sgame, sactor, ref delta, isDamage, true, triggerScriptEvent, savedByCantTakeDamageBelowOne, defyDeath);
            if (isDamage)
                scheduleDealDamageToArtifacts(sgame, sactor, -delta);
            return ret;
        }

        public void DealDamageToArtifacts(SGame sgame, ISEntity sactor, int damage)
        {
            scheduleDealDamageToArtifacts(sgame, sactor, damage);
        }

        /// <summary>
        /// True when any player on this team carries the CantTakePlayerDamageBelowOne tag.
        /// </summary>
        public bool CantReducePlayerHealthBelowOne(SGame sgame)
        {
            var teamIdx = TeamIndex;
            foreach (var p in sgame.players)
            {
                if (p.TeamIndex == teamIdx && p.Abilities.HasTag(p.CardData, cantTakePlayerDamageBelowOne))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when any teammate whose turn it is not carries the DefyDeath tag or its activated
        /// form.
        /// </summary>
        public bool HasDefyDeath(SGame sgame)
        {
            var teamIdx = TeamIndex;
            foreach (var p in sgame.players)
            {
                if (!p.IsCurrentTurn && p.TeamIndex == teamIdx && (p.HasTag(defyDeath) || p.HasTag(defyDeathActivated)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Looks for a usable Defy Death card in the targeted player's hand first and, in
        /// four-player games, in their ally's hand.
        /// </summary>
        public SCard GetDefyDeath(SGame sgame, int targetPlayer)
        {
            SCard defyDeath = null;
            if (HasDefyDeath(sgame))
            {
                defyDeath = GetDefyDeathInternal(sgame, sgame.GetPlayer(targetPlayer));
                if (null == defyDeath && sgame.IsFourPlayer)
                {
                    defyDeath = GetDefyDeathInternal(sgame, sgame.GetAlliedPlayer(targetPlayer));
                }
            }
            return defyDeath;
        }

        /// <summary>
        /// Returns nothing once any teammate carries the activated tag, so one activation covers
        /// the team. Otherwise it returns the first Defy Death card in the hand that the player can
        /// pay for. In a preview, the card must be face-revealed to the acting player.
        /// </summary>
        static SCard GetDefyDeathInternal(SGame sgame, SPlayer splayer)
        {
            // if player has been targeted this health modification we need to check for Defy Death
            foreach (var p in sgame.players)
            {
                if (p.TeamIndex == splayer.TeamIndex && p.HasTag(EnumUtil.GetName(CardEffect.InternalTags.DefyDeathActivated)))
                    return null;
            }

            foreach (var c in splayer.hand)
            {
                if (c.CardData == CardDatabase.Instance.DefyDeathCardData && splayer.CanPayCastingCost(c))
                {
                    if (c.IsCardFaceRevealed(sgame.ActingPlayer) || !sgame.IsPreview)
                    {
                        return c;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Adjusts lethal damage. Under the below-one rule, damage that would bring health to 0 or
        /// below is cut to leave 1: health 5 with delta -8 becomes delta -4, and the method returns
        /// true. Otherwise, a usable Defy Death card cancels lethal damage entirely by setting
        /// delta to 0 and is returned through defyDeath. Health already at 0 triggers neither rule.
        /// </summary>
        bool internalModifyDamageToPlayer(SGame sgame, ref int delta, out SCard defyDeath)
        {
            defyDeath = null;
            if (CantReducePlayerHealthBelowOne(sgame))
            {
                var curHealth = CurHealth;
                if (curHealth > 0 && curHealth <= -delta)
                {
                    delta = -(curHealth-1);
                    return true;
                }
            }
            if (HasDefyDeath(sgame))
            {
                var curHealth = CurHealth;
                if (curHealth > 0 && curHealth <= -delta)
                {
                    defyDeath = GetDefyDeath(sgame, index);
                    if (null != defyDeath)
                    {
                        delta = 0;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Applies a health change on the primary player, forwarding there from teammates. Healing
        /// does nothing while health is at 0 or below. Defy Death is cast before the change is
        /// applied. HealthGained or HealthLost then fires, and damage is added to the acting
        /// player's PlayerDamageDealtThisTurn. Returns the new pooled health.
        /// </summary>
        int internalModifyHealth(SGame sgame, ISEntity sactor, ref int delta, bool isDamage, bool present, bool triggerScriptEvent, bool savedByCantTakeDamageBelowOne, SCard defyDeath)
        {
            if (Index != cachedPrimaryPlayerIndex)
            {
                return sgame.players[cachedPrimaryPlayerIndex].internalModifyHealth(sgame, sactor, ref delta, isDamage, present, triggerScriptEvent, savedByCantTakeDamageBelowOne, defyDeath);
            }

            if (delta > 0 && CurHealth <= 0)
            {
                delta = 0;
                return CurHealth;
            }

            tryDefyDeath(sgame, defyDeath);

            SPlayer sactingPlayer = null;
            // sactor must not be null here; a negative player index, as from an entity with no
            // owning player, skips the damage-dealt bookkeeping.
            var sactingPlayerIdx = sactor.GetPlayerIdx(sgame);
            if (sactingPlayerIdx >= 0)
                sactingPlayer = sgame.GetPlayer(sactingPlayerIdx);
            var playerDamageDealtThisTurnChanged = false;

            curHealth += delta;
            if (delta > 0)
            {
                IDictionary<string, object> context = EvalValueStore.Create();
                context.Add("HealthGained", delta);
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.HealthGained, this, context));
            }
            else if (delta < 0)
            {
                IDictionary<string, object> context = EvalValueStore.Create();
                context.Add("HealthLost", -delta);
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.HealthLost, this, context));
                if (isDamage && sactingPlayer != null)
                {
                    sactingPlayer.ValueStore.Increment("PlayerDamageDealtThisTurn", -delta);
                    playerDamageDealtThisTurnChanged = true;
                }
            }
            using (Presentation presentation = Presentation.Build(sgame, "Player.ModifyHealth"))
            {
                if (triggerScriptEvent && (delta > 0))
                {
                    ScenarioScript.FireEvent(GameScriptContext.HealthGained(sgame, this, delta, presentation));
                }
                if (present && sgame.IsPresentation)
                {
                    // The abilities that saved the player are captured now so the view can show
                    // them after the change.
                    var savingAbilities = Player.CaptureSavedByCantTakeDamageBelowOne(this);
                    int playerIndex = Index;
                    int newHealth = CurHealth;
                    int healthDelta = delta;
                    presentation.Sequence(Iid, PresentationChannel.PlayerHealth, 0.0f, 0.0f, () =>
                    {
                        Player player = GameController.GetPlayer(playerIndex);
                        if (XDebug.Verify(null != player))
                        {
                            if (healthDelta != 0)
                            {
                                player.ModifyHealth(newHealth, healthDelta);
                            }
                            if (savedByCantTakeDamageBelowOne)
                            {
                                player.PresentSavedByCantTakeDamageBelowOne(savingAbilities);
                            }
                            if (null != defyDeath)
                            {
                                player.PresentDefyDeath();
                            }
                        }
                        if (playerDamageDealtThisTurnChanged)
                        {
                            Player sactingP = GameController.GetPlayer(sactingPlayerIdx);
                            if (XDebug.Verify(null != sactingP))
                            {
                                sactingP.RefreshDisplay();
                            }
                        }
                    });
                }
            }

            return CurHealth;
        }

        /// <summary>
        /// Casts the chosen Defy Death card from its owner's hand, which may be an ally. It pays
        /// the card's casting cost, reveals it, activates the DefyDeathActivate ability, pushes a
        /// DefyDeathGamePhase, presents the cast or records it in the visual history, and finally
        /// banishes the card. Nothing happens if the card is no longer in the owner's hand.
        /// </summary>
        void tryDefyDeath(SGame sgame, SCard defyDeath)
        {
            if (null != defyDeath)
            {
                SPlayer splayer = sgame.GetPlayer(defyDeath.owner);
                if (XDebug.Verify(null != splayer))
                {
                    SGame capturedSGame = null;
                    if (sgame.IsPresentation || sgame.IsPopulateOnReload)
                    {
                        // The snapshot for the visual history is taken before the card leaves the
                        // hand.
                        capturedSGame = sgame.Clone(
                            true,
                            true,
                            GameController.Instance.FrontPlayerIdx,
                            false   // presentation clone
                        );
                    }

                    if (splayer.TryRemoveCardFromHand(defyDeath))
                    {
                        var activationContext = new SActivationContext(sgame, splayer, TriggerSet.None, splayer);
                        splayer.PayCastingCost(sgame, defyDeath, ref activationContext);
                        defyDeath.RevealAll(sgame);
                        activationContext = new SActivationContext(sgame, defyDeath, TriggerSet.None, this);
                        var addOrRemoveAbilityContext = new AddOrRemoveAbilityContext (ref activationContext, this);
                        SCardAbility ability = new SCardAbility(CardAbilityDatabase.Instance.DefyDeathActivate, defyDeath.CardGuid, SCardAbility.Flags.NonBaseAbility, new AbilityValue[4], sgame.AllPlayersRevealedFlags);
                        SCardAbility.ActivateWithFx(ref activationContext, ability, 0);
                        sgame.PushPhaseState(new DefyDeathGamePhase(sgame.GenerateIID (), this));

                        if (sgame.IsPresentation)
                        {
                            using (var presentation = Presentation.Build(sgame, "tryDefyDeath"))
                            {
                                IID iid = defyDeath.iid;
                                int playerIndex = splayer.Index;
                                string scardName = splayer.Name;
                                uint revealed = defyDeath.revealed;
                                uint revealedStealth = defyDeath.revealedStealth;
                                SAbilities abilities = defyDeath.Abilities.Clone();

                                
                                float fxTime = GameDatabase.Instance.uiData.PlayCardAnimateTime;
                                string capturedCardName = Localization.Get(defyDeath.Name);
                                var action = GameAction.BuildCastSpellOutOfTurn(defyDeath, null);

                                float blockTime = fxTime + GameDatabase.Instance.uiData.ShowPlayedCardTime * 2.0f;

                                presentation.Block(splayer.Iid, PresentationChannel.All, 0, blockTime);
                                presentation.Sequence(iid, PresentationChannel.All, 0f, blockTime, () =>
                                {
                                    Card card = GameController.Instance.TryGetObject<Card>(iid);
                                    Player player = GameController.GetPlayer(playerIndex);
                                    if (XDebug.Verify(null != card) && XDebug.Verify(null != player))
                                    {
                                        card.SetState(CardState.Casting);
                                        card.SetReveal(revealed, revealedStealth, false);
                                        card.OverwriteAbilities(abilities);
                                        card.AnimatePlayCard(player.CastTarget, fxTime);
                                        var vizHist = Util.SceneSingleton<GameController>.Instance.VisualHistory;
                                        vizHist.AddCustomTile(capturedSGame, null, playerIndex, vizHist.IconPlay, action); 
                                    }
                                });
                                presentation.Sequence(iid, PresentationChannel.Fx, fxTime, 0f, () =>
                                    {
                                    });
                            }
                        }
                        else if (sgame.IsPopulateOnReload)
                        {
                            var vizHist = Util.SceneSingleton<GameController>.Instance.VisualHistory;
                            vizHist.AddCustomTile(capturedSGame, null, splayer.Index, vizHist.IconPlay, GameAction.BuildCastSpellOutOfTurn(defyDeath, null));
                        }
                        GameSimulator.Banish(sgame, defyDeath, true);
                    }
                }
            }
        }

        /// <summary>
        /// Schedules artifact damage once through the game when at least one slot head has
        /// durability left; the damage itself is applied later through DealDamageToArtifacts.
        /// </summary>
        void scheduleDealDamageToArtifacts(SGame sgame, ISEntity sactor, int damage)
        {
            foreach (var modifier in PlayerModifiers)
            {
                if (null != modifier && modifier.HasDurability && modifier.Durability > 0)
                {
                    sgame.ScheduleDamageArtifacts(sactor, this, damage);
                    break;
                }
            }
        }

        /// <summary>
        /// Applies damage to durable modifiers from the last slot down, carrying over what
        /// DurabilityModify leaves in durabilityModify. It stops when damage runs out or the
        /// modifier survives in its slot. If it was removed, the same index is tried again when the
        /// slot now holds a card with the same CardData, otherwise the next lower slot is tried.
        /// Nothing is done for damage of 0 or less.
        /// </summary>
        public string DealDamageToArtifacts(SGame sgame, int damage)
        {
            if (damage <= 0) return null;

            int i = PlayerModifiers.Length - 1;
            while (i >= 0)
            {
                var modifier = PlayerModifiers[i];
                if (null == modifier || !modifier.HasDurability)
                {
                    i--;
                    continue;
                }

                var carddata = modifier.CardData;
                var durabilityModify = -damage;
                modifier.DurabilityModify(sgame, ref durabilityModify);
                damage += durabilityModify;

                if (damage <= 0 || PlayerModifiers[i] == modifier)
                    break;

                if (null == PlayerModifiers[i] || (PlayerModifiers[i].HasCard && PlayerModifiers[i].CardData != carddata))
                    i--;
            }
            return null;
        }

        /// <summary>
        /// Pays an ability's cost. Mana is paid first, then the other requirements are checked, and
        /// any sacrifice cost makes the method return false. A life cost requires the player to
        /// keep more health than the cost and is paid through ModifyHealth as non-damage, so the
        /// below-one and Defy Death rules do not apply to it.
        /// </summary>
        public bool PayAbilityCost(SGame sgame, ISEntity sactor, SCardAbility ability, ref SActivationContext context)
        {
            if (null == ability.Cost) return true;

            if (!PayAbilityManaCost(sgame, sactor, ability, ref context))
                return false;

            // Check Player States
            if (ability.Cost.costDiscardCards > 0)
            {
                if (ability.Cost.costDiscardCards > hand.Count)
                    return false;
            }
            if (ability.Cost.costSacrificeCreature > 0)
            {
                return false;
            }
            if (ability.Cost.costSacrificeSelf)
            {
                return false;
            }
            if (ability.Cost.costSacrificeGem > 0)
            {
                if (ability.Cost.costSacrificeGem > TotalManaGems)
                    return false;
            }

            if (ability.Cost.costSacrificeCreature > 0)
            {
                return false;
            }

            if (ability.Cost.costSacrificeSelf)
            {
                return false;
            }

            if (ability.Cost.costPlayerLife >= 0)
            {
                if (ability.Cost.costPlayerLife >= CurHealth)
                    return false;
                int cost = -ability.Cost.costPlayerLife;
                ModifyHealth(sgame, this, ref cost, false);
            }

            return true;
        }

        /// <summary>
        /// Checks the same requirements without paying. Here, the Power actor's
        /// ManaCastingCostClear bonus applies only to the Clear cost: a Clear cost of 2 with bonus
        /// -1 is affordable with 1 Clear available. The life cost must stay below CurHealth.
        /// </summary>
        public bool CanPayAbilityCost(ISEntity sactor, SCardAbility ability)
        {
            if (null == ability.Cost) return true;

            if (null != ability.Cost.costMana)
            {
                for (int i = 0; i < (int)ManaType.Count; ++i)
                {
                    int avail = GetMana((ManaType)i);
                    int cost = ability.Cost.costMana[i];
                    if (cost > 0 && i == (int)ManaType.Clear )
                    {
                        int bonus = 0;
                        if (null != sactor && sactor.ActionTargetType == ActionTarget.Type.Power)
                        {
                            bonus = sactor.Abilities.GetCachedValue(CardData, CardEffect.EffectCache.ManaCastingCostClear);
                        }
                        cost = XMath.Max (cost + bonus, 0);
                    }
                    if (cost > avail)
                        return false;
                }
            }

            // Check Player States
            if (ability.Cost.costDiscardCards > hand.Count)
            {
                return false;
            }
            if (ability.Cost.costSacrificeCreature > 0)
            {
                return false;
            }
            if (ability.Cost.costSacrificeSelf)
            {
                return false;
            }
            if (ability.Cost.costSacrificeGem > 0 && ability.Cost.costSacrificeGem > TotalManaGems)
            {
                return false;
            }
            if (ability.Cost.costPlayerLife >= CurHealth)
            {
                return false;
            }

            return true;
        }

        #region Generic Casting Access
        /// <summary>
        /// A creature can be summoned when the caster is the owner, or can pay the casting cost
        /// when not the owner. The lane must lie in this player's inclusive lane range, any
        /// creature already there must be clobberable, and the card's cast condition must pass with
        /// the lane entity as target.
        /// </summary>
        public bool CanSummonInLane(SCard card, int lane)
        {
            if (card.CardData.type != CardType.Creature ||
                (card.owner != index && !CanPayCastingCost(card)))
            {
                return false;
            }

            int laneMin;
            int laneMax;
            GetLaneIndexes(out laneMin, out laneMax);
            if (lane >= laneMin && lane <= laneMax)
            {
                var creature = Team.GetCreatureFromLane(lane);
                if (creature != null && !card.CanClobber(creature))
                {
                    return false;
                }

                var castActivationContext = new SActivationContext(SGame, card, Trigger.Summon, Team.GetLaneEntity(lane));
                if (!CardAbilityData.EvaluateConditionEval(card.CardData.CastConditionEval, ref castActivationContext))
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same checks for lane enchantments, except that the card must be owned by this player and
        /// affordable, and the occupant checked for clobbering is the lane's enchantment.
        /// </summary>
        public bool CanEnchantLane(SCard card, int lane)
        {
            if (card.CardData.type != CardType.LaneEnchantment ||
                card.owner != Index || !CanPayCastingCost(card))
            {
                return false;
            }

            int laneMin;
            int laneMax;
            GetLaneIndexes(out laneMin, out laneMax);
            if (lane >= laneMin && lane <= laneMax)
            {
                var enchantment = Team.GetEnchantmentFromLane(lane);
                if (enchantment != null && !card.CanClobber(enchantment))
                {
                    return false;
                }

                var castActivationContext = new SActivationContext(SGame, card, Trigger.Summon, Team.GetLaneEntity(lane));
                if (!CardAbilityData.EvaluateConditionEval(card.CardData.CastConditionEval, ref castActivationContext))
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        #endregion

        #region Reveal cards
        /// <summary>
        /// Each bit of the mask stands for one player index. For example, 0b101 reveals to players
        /// 0 and 2.
        /// </summary>
        public static bool IsRevealed(uint revealedFlags, int playerIndex)
        {
            return 0 != ((1 << playerIndex) & revealedFlags);
        }

        /// <summary>
        /// Sets or clears the bit of playerIndex and returns the new mask; the input value itself
        /// is passed by value and not changed.
        /// </summary>
        public static uint Reveal(uint revealFlags, int playerIndex, bool reveal = true)
        {
            if (reveal)
            {
                revealFlags |= (uint)(1 << playerIndex);
            }
            else
            {
                revealFlags &= ~(uint)(1 << playerIndex);
            }
            return revealFlags;
        }

        /// <summary>
        /// Sets or clears all bits of mask at once.
        /// </summary>
        public static uint RevealMask(uint revealFlags, uint mask, bool reveal = true)
        {
            if (reveal)
            {
                revealFlags |= mask;
            }
            else
            {
                revealFlags &= ~mask;
            }
            return revealFlags;
        }

        /// <summary>
        /// True when any bit of TeamRevealMask for GetOppositePlayerIndex(playerIndex) is set in
        /// revealFlags.
        /// </summary>
        public static bool IsRevealedToOpposingTeam(SGame sgame, uint revealFlags, int playerIndex)
        {
            int opposingTeam = sgame.GetOppositePlayerIndex(playerIndex);
            return 0 != (sgame.TeamRevealMask(opposingTeam) & revealFlags);
        }

        #endregion

        /// <summary>
        /// Adds an ability against the shared player CardData and, on success, reports the change
        /// through OnAddOrRemoveAbilities.
        /// </summary>
        public bool AddAbility(SCardAbility ability, ref AddOrRemoveAbilityContext context)
        {
            if (abilities.AddAbility(CardDatabase.Instance.PlayerCardData, ability, ref context))
            {
                OnAddOrRemoveAbilities(ref context);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the soft removal for the ability from sourceIid and reports the change on success.
        /// </summary>
        public bool RemoveAbility(ref SActivationContext activationContext, CardAbilityData abilityData, IID sourceIid)
        {
            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (abilities.RemoveAbilitySoft(CardDatabase.Instance.PlayerCardData, abilityData, sourceIid, ref context))
            {
                OnAddOrRemoveAbilities(ref context);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reacts to an ability change. If the hand has just become revealed (it was not before,
        /// and is now), every hand card is revealed to all. While presenting and alive, the view's
        /// player abilities, mana and newly revealed hand cards are updated. The abilities-changed
        /// notification is always scheduled last.
        /// </summary>
        void onAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
        {
            bool handRevealed = false;
            if (!context.WasHandRevealed && IsHandRevealed)
            {
                handRevealed = true;
                foreach (var scard in hand)
                {
                    scard.RevealAll(context.ActivationContext.sgame);
                }
            }

            if ((context.ActivationContext.sgame.IsPresentation) && IsAlive)
            {
                using (Presentation presentation = new Presentation("Player.OnAddOrRemoveAbilities"))
                {
                    int playerIndex = Index;
                    SAbilities playerAbilities = Abilities.Clone();
                    int[] cmanaGems = null;
                    int[] cmana = null;
                    int[] cmanaTemporary = null;
                    var manaChanged = context.HasManaChanged(this);
                    if (manaChanged)
                    {
                        CaptureMana(out cmanaGems, out cmana, out cmanaTemporary);
                        presentation.Block(Iid, PresentationChannel.ManaBar, 0, 0.15f);
                    }
                    var allRevealed = sgame.AllPlayersRevealedFlags;
                    List<PresentationCard> revealedCards = null;
                    if (handRevealed)
                    {
                        revealedCards = new List<PresentationCard>();
                        foreach (var scard in hand)
                        {
                            revealedCards.Add(new PresentationCard(scard.Iid, scard.abilities.Clone()));
                        }
                    }
                    presentation.Sequence(Iid, PresentationChannel.Property, 0, () =>
                    {
                        Player player = GameController.GetPlayer(playerIndex);
                        if (null != player)
                        {
                            player.OverwriteAbilities(playerAbilities);
                            if (manaChanged)
                            {
                                player.UpdateMana(ManaBarBase.RefreshCause.Refresh, cmana, cmanaTemporary, cmanaGems);
                            }
                        }
                        if (null != revealedCards)
                        {
                            foreach (var pcard in revealedCards)
                            {
                                Card card = GameController.Instance.TryGetObject<Card>(pcard.Iid);
                                if (null != card)
                                {
                                    card.OverwriteAbilities(pcard.Abilities);
                                    var trackedZone = player.IsInHand(card) ? CardTracker.TrackedZone.Hand : CardTracker.TrackedZone.NoChange;
                                    card.SetReveal(allRevealed, allRevealed, true, null, trackedZone);
                                }
                            }
                        }
                    });
                }
            }

            SAbilities.TryScheduleOnAbilitiesChanged(ref context, this);
        }

        #region IntPolish
        /// <summary>
        /// Folds the player's state into a CRC32 in a fixed order, and Print must follow the same
        /// order. Mana values are cast to byte, so only the low 8 bits count (300 hashes as 44). A
        /// null ManaTemporary adds nothing, while an allocated all-zero array adds bytes. vishand
        /// and the unmasked flag bits are left out.
        /// </summary>
        public uint Checksum(uint cur, ChecksumFlags checksumFlags)
        {
            uint ret = cur;
            for(int i = 0; i < (int)ManaType.Count; ++i)
            {
                ret = CRC32.Add((byte)manaGems[i], ret);
                ret = CRC32.Add((byte)mana[i], ret);
            }
            if (null != ManaTemporary)
            {
                for (int i = 0; i < (int)ManaType.Count; ++i)
                {
                    ret = CRC32.Add((byte)ManaTemporary[i], ret);
                }
            }
            if (null != path)
            {
                ret = path.Checksum(ret, checksumFlags);
            }
            if (null != power)
            {
                ret = power.Checksum(ret, checksumFlags);
            }
            foreach (var mod in PlayerModifiers)
            {
                if (null != mod)
                {
                    ret = mod.Checksum(ret, checksumFlags);
                }
            }
            ret = abilities.Checksum(ret, checksumFlags);
            ret = library.Checksum(ret, checksumFlags);
            for (int i = 0; i < hand.Count; ++i)
            {
                ret = hand[i].Checksum(ret, checksumFlags);
            }
            ret = lanes.Checksum(ret, checksumFlags);
            ret = graveyard.Checksum(ret, checksumFlags);
            ret = CRC32.Add((uint)curHealth, ret);
            ret = CRC32.Add((uint)emptyDrawDamage, ret);
            ret = CRC32.Add((uint)flags & (uint)Flags.ChecksumMask, ret);
            ret = CRC32.Add((uint)CreaturesCreatedThisTurnCount, ret);
            ret = ValueStore.Checksum(ret, checksumFlags);
            return ret;
        }
        /// <summary>
        /// Computes the same CRC32 sequence as Checksum while writing each field and the running
        /// hash to strb, so a mismatch can be traced to the first differing line.
        /// </summary>
        public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
        {
            uint ret = cur;
            for (int i = 0; i < (int)ManaType.Count; ++i)
            {
                ret = CRC32.Add((byte)manaGems[i], ret);
                ret = CRC32.Add((byte)mana[i], ret);
                strb.AppendFormat("mana[{0}]: {1}/{2} [{3:x}]\n", i, mana[i], manaGems[i], ret);
            }
            if (null != ManaTemporary)
            {
                for (int i = 0; i < (int)ManaType.Count; ++i)
                {
                    strb.AppendFormat("ManaTemporary[{0}]: {1} [{2:x}]\n", i, ManaTemporary[i], ret = CRC32.Add((byte)ManaTemporary[i], ret));
                }
            }
            if (null != path)
            {
                ret = path.Print(strb, ret, checksumFlags);
            }
            if (null != power)
            {
                ret = power.Print(strb, ret, checksumFlags);
            }
            foreach (var mod in PlayerModifiers)
            {
                if (null != mod)
                {
                    ret = mod.Print(strb, ret, checksumFlags);
                }
            }
            ret = abilities.Print(strb, ret, checksumFlags);
            ret = library.Print(strb, ret, checksumFlags );
            strb.Append("Hand:\n");
            for (int i = 0; i < hand.Count; ++i)
            {
                ret = hand[i].Print(strb, ret, checksumFlags);
            }
            ret = lanes.Print(strb, ret, checksumFlags);
            ret = graveyard.Print(strb, ret, checksumFlags);
            strb.AppendFormat("curHealth: {0} [{1:x}]\n", curHealth, ret = CRC32.Add((uint)curHealth, ret));
            strb.AppendFormat("emptyDrawDamage: {0} [{1:x}]\n", emptyDrawDamage, ret = CRC32.Add((uint)emptyDrawDamage, ret));
            strb.AppendFormat("flags: {0} [{1:x}]\n", flags, ret = CRC32.Add((uint)flags & (uint)Flags.ChecksumMask, ret));
            strb.AppendFormat("CreaturesCreatedThisTurnCount: {0} [{1:x}]\n", CreaturesCreatedThisTurnCount, ret = CRC32.Add((uint)CreaturesCreatedThisTurnCount, ret));
            ret = ValueStore.Print(strb, ret, checksumFlags);
            return ret;
        }
        #endregion
        public void OnBeforeJsonSerialize(Util.Json.OptionFlags flags) { }
        public void OnAfterJsonDeserialize(Util.Json.OptionFlags flags) { }

        /// <summary>
        /// Falls back to "(null)" when setupData is not set.
        /// </summary>
        public override string ToString()
        {
            string name = "(null)";
            if (null != SetupData)
            {
                name = SetupData.name;
            }
            return string.Format("SPlayer({0}[{1}])", name, index);
        }

        /// <summary>
        /// First pass after JSON load, run before OnAfterJsonDeserialize2Post. It reattaches the
        /// game and recomputes the non-serialized fields, validates array sizes, and rebuilds
        /// vishand in hand order when missing or mismatched. It resizes PlayerModifiers to
        /// PlayerModifiersMax, keeping leading slots, and runs each child's first pass. It returns
        /// false at the first failed check.
        /// </summary>
        public bool OnAfterJsonDeserialize1Self(SGame sgame)
        {
            this.sgame = sgame;
            if (!XDebug.Verify(Index < sgame.players.Count && sgame.players[Index] == this, "Game state deserialization player index mismatch"))
                return false;
            if (!XDebug.Verify(null != sgame.GameSetup && Index < sgame.GameSetup.players.Count, "Game state deserialization player setup mismatch"))
                return false;
            iid = sgame.CreateStaticIID(SGame.StaticIIDType.Player, Index);
            setupData = sgame.GameSetup.players[Index];
            cachedPrimaryPlayerIndex = sgame.GetPrimaryPlayerIndex(Index);
            if (!XDebug.Verify(manaGems.Length == (int)ManaType.Count, "Game state deserialization mana gems mismatch"))
                return false;
            if (!XDebug.Verify(mana.Length == (int)ManaType.Count, "Game state deserialization mana mismatch"))
                return false;
            if (!XDebug.Verify(null != library, "Game state deserialization library was null"))
                return false;
            if (!library.OnAfterJsonDeserialize1Self(sgame, this))
                return false;
            if (null == hand)
            {
                hand = new List<SCard>();
            }
            // Hand cards are given this player's reveal mask for both face and stealth.
            var handRevealedFlags = sgame.RevealMask(Index);
            foreach (var c in hand)
            {
                c.Zone = TargetZone.Hand;
                if (!c.OnAfterJsonDeserialize1Self(sgame, this, handRevealedFlags, handRevealedFlags))
                    return false;
            }
            if (null == vishand || vishand.Count != hand.Count)
            {
                vishand = new List<IID>(hand.Count);
                foreach (var c in hand)
                {
                    vishand.Add(c.Iid);
                }
            }
            if (!lanes.OnAfterJsonDeserialize1Self(this))
                return false;

            initPlayerModifierSlots();
            if (null == PlayerModifiers)
                PlayerModifiers = new SPlayerModifier[PlayerModifiersMax];
            if (PlayerModifiers.Length != PlayerModifiersMax)
            {
                var old = PlayerModifiers;
                PlayerModifiers = new SPlayerModifier[PlayerModifiersMax];
                Array.Copy(old, PlayerModifiers, XMath.Min(old.Length, PlayerModifiers.Length));
            }
            for (int i = 0; i < PlayerModifiers.Length; ++i)
            {
                var pmod = PlayerModifiers[i];
                if (null != pmod)
                {
                    // Every stored modifier must carry the slot index it sits in; a mismatch
                    // aborts the load.
                    if (!XDebug.Verify(pmod.SlotIndex == i, "Game state deserialization player modifier index mismatch"))
                        return false;
                    if (!XDebug.Verify(pmod.OnAfterJsonDeserialize1Self(sgame, this)))
                        return false;
                }
            }
            
            if (!abilities.OnAfterJsonDeserialize1Self(sgame, null))
                return false;
            if (null == graveyard)
            {
                graveyard = new SGraveyard(sgame, this);
            }
            if (!graveyard.OnAfterJsonDeserialize1Self(sgame, this))
                return false;
            if (null != path)
            {
                if (!path.OnAfterJsonDeserialize1Self(sgame, this))
                    return false;
            }
            if (null != power)
            {
                if (!power.OnAfterJsonDeserialize1Self(sgame, this))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Second pass, run after every entity's first pass. It forwards to each child and rebuilds
        /// CardsTriggeredFromHand from the loaded hand cards, since that list is not serialized.
        /// </summary>
        public bool OnAfterJsonDeserialize2Post(SGame sgame)
        {
            if (!library.OnAfterJsonDeserialize2Post(sgame, this))
                return false;
            foreach (var c in hand)
            {
                if (!c.OnAfterJsonDeserialize2Post(sgame, c))
                    return false;
                if (c.IsTriggeredFromHand)
                    XList.GetAndCreateIfNull(ref CardsTriggeredFromHand).Add(c);
            }
            if (!lanes.OnAfterJsonDeserialize2Post(this))
                return false;
            for (int i = 0; i < PlayerModifiers.Length; ++i)
            {
                var pmod = PlayerModifiers[i];
                if (null != pmod)
                {
                    if (!XDebug.Verify(pmod.OnAfterJsonDeserialize2Post(sgame, this)))
                        return false;
                }
            }
            
            if (!abilities.OnAfterJsonDeserialize2Post(sgame, this))
                return false;
            if (!graveyard.OnAfterJsonDeserialize2Post(sgame, this))
                return false;
            if (null != path)
            {
                if (!path.OnAfterJsonDeserialize2Post(sgame, this))
                    return false;
            }
            if (null != power)
            {
                if (!power.OnAfterJsonDeserialize2Post(sgame, this))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Recreates the player's whole view from current state, in this order: player abilities,
        /// modifiers, mana bar, path and power, hand, library, graveyard, and finally this player's
        /// phase state as a reload.
        /// </summary>
        public void Present(SGame sgame, Presentation presentation)
        {
            if (presentation.IsActive)
            {
                int playerIndex = Index;
                SAbilities playerAbilities = Abilities.Clone();
                presentation.Block(Iid, PresentationChannel.Property, 0, 0);
                presentation.Sequence(Iid, 0, () =>
                {
                    Player player = GameController.GetPlayer(playerIndex);
                    if (XDebug.Verify(null != player))
                    {
                        player.OverwriteAbilities(playerAbilities);
                    }
                });
                presentPlayerModifiers(sgame, presentation);
                presentManaBar(presentation);
                presentPathAndPower(sgame, presentation);
                presentHand(presentation);
                presentLibrary(presentation);
                presentGraveyard(presentation);
                PresentPhaseState(sgame, presentation, true);
            }
        }

        /// <summary>
        /// Second presentation step for the modifier slots, run only when the presentation is
        /// active.
        /// </summary>
        public void PostPresent(SGame sgame, Presentation presentation)
        {
            if (presentation.IsActive)
            {
                postPresentPlayerModifiers(sgame, presentation);
            }
        }

        /// <summary>
        /// Presents the current phase state only when it is a BasePhaseState, is not pending and
        /// belongs to this player.
        /// </summary>
        public void PresentPhaseState(SGame sgame, Presentation presentation, bool isReload)
        {
            if (presentation.IsActive && null != sgame)
            {
                var phaseState = sgame.CurrentPhaseState as BasePhaseState;
                if (null == phaseState || phaseState.Pending) return;
                if (phaseState.actingPlayerIndex != Index) return;
                phaseState.Present(sgame, presentation, isReload);
            }
        }

        /// <summary>
        /// Orders hand cards by vishand first and then appends any hand cards vishand lacks, in
        /// hand order, so a stale vishand still shows every card.
        /// </summary>
        void presentHand(Presentation presentation)
        {
            var vh = new List<SCard>();
            if (null != vishand)
            {
                foreach (var iid in vishand)
                {
                    SCard c = hand.Find(cc => cc.Iid == iid);
                    if (null != c)
                    {
                        vh.Add(c);
                    }
                }
            }
            foreach (var card in hand)
            {
                if (vh.IndexOf(card) < 0)
                    vh.Add(card);
            }

            foreach (var card in vh)
            {
                presentHandCard(presentation, card);
            }
        }

        /// <summary>
        /// Snapshots the card now and instantiates it into the view hand in a closure delayed by
        /// 0.1.
        /// </summary>
        void presentHandCard(Presentation presentation, SCard scard)
        {
            int playerIndex = Index;
            IID cardIid = scard.Iid;
            CardData cardData = scard.CardData;
            BurnState burnState = scard.BurnState;
            SAbilities abilities = scard.abilities.Clone();
            uint revealed = scard.revealed;
            uint revealedStealth = scard.revealedStealth;
            CardFlags cardFlags = scard.Flags;

            presentation.Sequence(Iid, 0.1f, () =>
            {
                Player player = GameController.GetPlayer(playerIndex);
                Card card = Card.Instantiate(cardData);
                if (XDebug.Verify(null != card))
                {
                    card.Init(cardIid, cardData, burnState, playerIndex, cardFlags, revealed, revealedStealth);
                    player.Hand.PutCardInHand(card);
                    card.OverwriteAbilities(abilities);
                }
            });
        }

        void presentManaBar(Presentation presentation)
        {
            int playerIndex = index;
            int[] cmana;
            int[] cmanaTemporary;
            int[] cmanaGems;
            CaptureMana(out cmanaGems, out cmana, out cmanaTemporary);
            presentation.Sequence(Iid, 0, () =>
            {
                Player player = GameController.GetPlayer(playerIndex);
                // Reports the mana update with the AddGems cause.
                player.UpdateMana(ManaBarBase.RefreshCause.AddGems, cmana, cmanaTemporary, cmanaGems);
            });
        }

        /// <summary>
        /// Sets the view library's card count and refreshes its known list.
        /// </summary>
        void presentLibrary(Presentation presentation)
        {
            PresentationChannel channel = PresentationChannel.Library;
            int playerIndex = Index;
            int count = library.Count;
            presentation.Sequence(Iid, channel, 0, 0, () =>
            {
                Player player = GameController.GetPlayer(playerIndex);
                if (XDebug.Verify(null != player && null != player.Library))
                {
                    player.Library.SetCount(count);
                }
            });
            Ccg.Library.PresentKnownList(presentation, this, 0f);
        }

        /// <summary>
        /// Recreates each graveyard card in the view with the values captured at call time.
        /// </summary>
        void presentGraveyard(Presentation presentation)
        {
            foreach (var card in Graveyard.Cards)
            {
                int playerIndex = Index;
                IID cardIid = card.Iid;
                CardData cardData = card.CardData;
                BurnState burnState = card.BurnState;
                uint revealed = card.revealed;
                uint revealedStealth = card.revealedStealth;
                CardFlags cardFlags = card.Flags;
                SAbilities abilities = card.abilities.Clone();
                presentation.Sequence(Iid, 0, () =>
                {
                    Player player = GameController.GetPlayer(playerIndex);
                    Card result = Card.Instantiate(cardData);
                    if (XDebug.Verify(result != null))
                    {
                        result.Init(cardIid, cardData, burnState, playerIndex, cardFlags, revealed, revealedStealth, false);
                        player.AddCardToGraveyard(result, false);
                        result.OverwriteAbilities(abilities);
                    }
                });
            }
        }

        void presentPlayerModifiers(SGame sgame, Presentation presentation)
        {
            for (int i = 0; i < PlayerModifiers.Length; ++i)
                SPlayerModifier.Present(presentation, this, i);
        }

        void postPresentPlayerModifiers(SGame sgame, Presentation presentation)
        {
            for (int i = 0; i < PlayerModifiers.Length; ++i)
                SPlayerModifier.PostPresent(presentation, this, i);
        }

        /// <summary>
        /// Creates default path and power objects in the view when the player has none, so both
        /// positions are always shown.
        /// </summary>
        void presentPathAndPower(SGame sgame, Presentation presentation)
        {
            if (!XDebug.Verify(null != sgame) || !presentation.IsActive)
                return;
            if (path != null)
            {
                path.Present(sgame, presentation);
            }
            else
            {
                PathObject.CreateDefault(presentation, this);
            }
            if (power != null)
            {
                power.Present(sgame, presentation);
            }
            else
            {
                PowerObject.CreateDefault(presentation, this);
            }
        }
    }
}
