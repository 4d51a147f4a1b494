using System;
using System.Text;
using System.Collections.Generic;

using JetBrains.Annotations;

using BrisaTec.Util;

namespace BrisaTec.Ccg {

    /// <summary>
    /// Simulation entity for one creature. Fields marked SerializeToJson carry state through JSON;
    /// sgame is NonSerialized and left out of the checksum, so OnAfterJsonDeserialize1Self must set
    /// it again before any property that reads the game is used.
    /// </summary>
    [Serializable]
    public class SCreature : SEntity, ISEntity
    {
        /// <summary>
        /// Each status is a single bit in the flags field, so several can be combined and tested
        /// together; bits 0 through 12 are assigned and the rest are unused by these names.
        /// </summary>
        [Flags]
        public enum CreatureFlags : int
        {
            /// <summary>
            /// Cleared by ClearActionsTakenThisTurn, which runs from FinalizeEndTurn,
            /// InitializeStartControlActions and BeginPlayPhase, and again in ChangeController.
            /// </summary>
            MovedThisTurn                       = 1 << 0,
            /// <summary>
            /// Set by ReturnFromPlay and FinalizeDeath; once set IsAlive is false whatever the
            /// health, and FinalizeDeath and FinalizeRemoveCard use it to refuse a second pass.
            /// </summary>
            Destroyed                           = 1 << 1,
            AttackedThisTurn                    = 1 << 2,
            /// <summary>
            /// Set only when ConsumeAttackAction pays an attack with a standard action; on its own
            /// it makes a Frenzy action available to a DoubleStrike creature, even on the turn it
            /// arrived.
            /// </summary>
            AttackedThisTurnUsingStandard       = 1 << 3,
            /// <summary>
            /// Set by ChangeController and read by JustCameUnderControlThisTurn, so a creature that
            /// switched sides counts as newly arrived for Haste and Swift until BeginPlayPhase
            /// clears it on an active turn.
            /// </summary>
            ChangedControllerThisTurn           = 1 << 4,
            /// <summary>
            /// While set, IsAlive ignores health entirely; FinalizeEnterPlay clears it after
            /// running the pending health pass and then kills the creature if it is not alive.
            /// </summary>
            EnteringPlay                        = 1 << 5,
            StealthBroken                       = 1 << 6,
            /// <summary>
            /// Marking bits are only read and written through IsMarkedForDeath and
            /// IsMarkedForBanish here; no method in this class acts on them.
            /// </summary>
            MarkedForDeath                      = 1 << 7,
            MarkedForBanish                     = 1 << 8,
            /// <summary>
            /// Backs the HasEnergyAction property: InitializeStartControlActions sets it, while
            /// ClearActions and ConsumeEnergyAction clear it.
            /// </summary>
            HasEnergyAction                     = 1 << 9,
            /// <summary>
            /// The three Used bits record that the once-per-refresh haste, swift and frenzy actions
            /// were spent; only ClearActions resets them.
            /// </summary>
            UsedHasteAction                     = 1 << 10,
            UsedSwiftAction                     = 1 << 11,
            UsedFrenzyAction                    = 1 << 12,

            /// <summary>
            /// The complement of four bits, so ANDing flags with it drops MovedThisTurn, Destroyed,
            /// ChangedControllerThisTurn and EnteringPlay and keeps every other bit. Present and
            /// BeginPlayPhase send this masked set to the presentation side; the other presentation
            /// paths send the raw flags.
            /// </summary>
            PresentMask = ~(MovedThisTurn
            |               Destroyed
            |               ChangedControllerThisTurn
            |               EnteringPlay),
        }
        /// <summary>
        /// Back-reference to the owning game, set by the constructor, Clone and
        /// OnAfterJsonDeserialize1Self. Team, JustCameUnderControlThisTurn, PresentConsumeAction,
        /// DefenderCantAttack, CanBeHealed and FinalizeEnterPlay read it rather than taking a game
        /// argument.
        /// </summary>
        [NonSerialized, OmitFromChecksum]
        private SGame   sgame;
        /// <summary>
        /// Identifier under which this creature is registered through AddEntity, AddEntityClone or
        /// RestoreEntity; presentation lambdas look the presentation-side creature up by it.
        /// </summary>
        public  IID     iid;
        /// <summary>
        /// The card behind the creature; FinalizeRemoveCard sets it to null, after which HasCard,
        /// IsValid and the value-store accessors report no card.
        /// </summary>
        public  SCard   scard;
        /// <summary>
        /// Team index of the current controller, which can differ from the card's owner;
        /// ChangeController rewrites it, and Checksum folds it in as a single byte.
        /// </summary>
        [SerializeToJson] private int controller;

        /// <summary>
        /// Lane index within the controlling team, -1 until placed. IsInPlay asks the game whether
        /// it is a valid lane index, and movement and threat checks measure distance from it.
        /// </summary>
        public int lane = -1;

        /// <summary>
        /// Cached attack, recomputed by UpdateAttack from card attack plus the ModifyAttack cache
        /// and clamped to zero; onAddOrRemoveAbilities compares the old and new value to decide
        /// whether attack changed.
        /// </summary>
        [SerializeToJson] private int attack;

        /// <summary>
        /// Healing refills the base pool before the temporary pool (HealthIncrementBaseTemporary),
        /// and damage drains the temporary pool before the base pool
        /// (HealthDecrementTemporaryBase).
        /// </summary>
        [SerializeToJson] private int baseHealth;
        [SerializeToJson] private int baseHealthMax;

        /// <summary>
        /// Both temporary values may be negative, because the max is copied straight from the
        /// ModifyTemporaryHealth cache; a negative max lowers MaxHealth and the room healing has in
        /// the base pool.
        /// </summary>
        [SerializeToJson, OmitIfDefault] private int temporaryHealth;
        [SerializeToJson, OmitIfDefault] private int temporaryHealthMax;

        /// <summary>
        /// Set from CardData.Energy by SetSCard and by ChangeController, and lowered by
        /// PayAbilityCost without a floor, so it can drop below zero.
        /// </summary>
        [SerializeToJson, OmitIfDefault] private int energy;
        /// <summary>
        /// Game turn on which the constructor ran; when it equals sgame.Turn the creature counts as
        /// having just come under control.
        /// </summary>
        [SerializeToJson] private int turnCreated;

        /// <summary>
        /// Status bits of type CreatureFlags; read and written through the named bool properties,
        /// HasCreatureFlag, SetCreatureFlag and BitSet.
        /// </summary>
        public CreatureFlags flags;

        /// <summary>
        /// Remaining standard and move actions. ClearActions zeroes both, BeginPlayPhase adds one
        /// standard action on the active turn, and the Grant methods add more; an unsigned
        /// decrement at zero would wrap, so the consume paths verify the counter is positive first.
        /// </summary>
        public ushort StandardActions;
        public ushort MoveActions;

        /// <summary>
        /// Returns this creature, so HasEffectFlag below resolves effect flags through the ISEntity
        /// interface.
        /// </summary>
        public override ISEntity ISEntity                     { get { return this; } }
        public IID                 Iid                        { get { return iid; } }
        public string             Desc                        { get { return string.Format("[SCreature ({0}  IID:{1})]", Name, Iid); } }
        /// <summary>
        /// Asks the game for the player from the controlling team and PreviousOrCurrentLane, so the
        /// result can depend on the lane as well as the team; DefenderCantAttack and CanBeHealed
        /// treat a negative result as no player.
        /// </summary>
        public int           GetPlayerIdx(  SGame sgame)      { return sgame.getPlayerIdx(ActionTarget.Type.Creature, controller, PreviousOrCurrentLane); }
        /// <summary>
        /// Ignores its argument and returns the controlling team index.
        /// </summary>
        public int         GetTeamIndex(    SGame sgame)      { return controller; }
        public bool               HasCard                     { get { return scard != null; } }
        public SCard               SCard                      { get { return scard; } }
        public TargetZone          Zone                       { get { return TargetZone.InPlay; } }
        public GUID             CardGuid                      { get { return scard.Guid; } }
        public CardData         CardData                      { get { return scard?.CardData; } }
        public SAbilities          Abilities                  { get { return scard.Abilities; } }
        [PublicAPI]
        public int                    Lane                     { get { return lane; } }
        /// <summary>
        /// A lane of 0 or more passes through unchanged; a negative lane is offset by 20, so the
        /// default -1 becomes 19 before GetPlayerIdx uses it.
        /// </summary>
        public int PreviousOrCurrentLane
        {
            get
            {
                if (lane >= 0)
                {
                    return lane;
                }
                return lane + 20;
            }
        }
        public ActionTarget.Type  ActionTargetType              { get { return ActionTarget.Type.Creature; } }
        public ActionTarget          BuildActionTarget()        { return ActionTarget.BuildCreature(this); }
        public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context) => onAddOrRemoveAbilities(ref context);

        /// <summary>
        /// Without a card there is no value store: ImplementsValuesStore is false and both
        /// accessors below return default(SValueStore).
        /// </summary>
        public bool                     ImplementsValuesStore   { get { return scard != null; } }
        public SValueStore           ValueStoreImmutable        { get { return scard == null ? default(SValueStore) : scard.ValueStore; } }
        public SValueStore           ValueStoreMutable          { get { return scard == null ? default(SValueStore) : scard.ValueStoreMutable; } }

        /// <summary>
        /// Falls back to the literal "no card" when the card is gone, so ToString and Desc still
        /// produce text.
        /// </summary>
        public string                       Name                { get { return HasCard ? scard.CardData.name : "no card"; } }
        public SGame                       SGame                { get { return sgame; } }
        public STeam                        Team                { get { return sgame.GetTeam(controller); } }

        /// <summary>
        /// The setter writes controller directly and does not move the creature between team lanes
        /// or fire triggers; ChangeController does both.
        /// </summary>
        public int             TeamIndex
        {
            get
            {
                return controller;
            }
            set
            {
                controller = value;
            }
        }

        /// <summary>
        /// Needs a card and no Destroyed flag, then any of: still entering play, positive current
        /// health, or Invulnerable with positive max health. Example: CurHealth 0, MaxHealth 3 and
        /// Invulnerable counts as alive; the same creature with MaxHealth 0 does not.
        /// </summary>
        public bool                     IsAlive                             { get { return HasCard && !Destroyed && (IsEnteringPlay || CurHealth > 0 || (HasEffectFlag(CardEffectFlag.Invulnerable) && MaxHealth > 0)); } }
        /// <summary>
        /// Being in play depends only on Lane being a valid lane index for the given game.
        /// </summary>
        public bool                     IsInPlay(SGame sgame)               { return sgame.IsValidLaneIndex(Lane); }
        public bool                     Destroyed                           { get { return HasCreatureFlag(CreatureFlags.Destroyed); } private set { SetCreatureFlag(CreatureFlags.Destroyed, value); } }
        public bool                     IsEnteringPlay                      { get { return HasCreatureFlag(CreatureFlags.EnteringPlay); } set { SetCreatureFlag(CreatureFlags.EnteringPlay, value); } }
        public bool                     IsMarkedForDeath                    { get { return HasCreatureFlag(CreatureFlags.MarkedForDeath); } set { SetCreatureFlag(CreatureFlags.MarkedForDeath, value); } }
        public bool                     IsMarkedForBanish                   { get { return HasCreatureFlag(CreatureFlags.MarkedForBanish); } set { SetCreatureFlag(CreatureFlags.MarkedForBanish, value); } }
        /// <summary>
        /// Stun or any game phase other than normal play stops actions; CanAttack, CanMove and the
        /// action cost checks all consult this.
        /// </summary>
        public bool                     CannotAct(SGame sgame)              { return Stunned || !sgame.IsNormalPlayGamePhase; }

        // These flags contribute to HasUsed*ActionAvailable.
        public bool                     HasUsedHasteAction                  { get { return HasCreatureFlag(CreatureFlags.UsedHasteAction); } set { SetCreatureFlag(CreatureFlags.UsedHasteAction, value); } }
        public bool                     HasUsedSwiftAction                  { get { return HasCreatureFlag(CreatureFlags.UsedSwiftAction); } set { SetCreatureFlag(CreatureFlags.UsedSwiftAction, value); } }
        public bool                     HasUsedFrenzyAction                 { get { return HasCreatureFlag(CreatureFlags.UsedFrenzyAction); } set { SetCreatureFlag(CreatureFlags.UsedFrenzyAction, value); } }
        /// <summary>
        /// A haste action exists only on the turn the creature was created or changed controller,
        /// only for a Haste creature, and only once until ClearActions resets the used flag.
        /// </summary>
        public bool                     HasHasteActionAvailable             { get { return !HasUsedHasteAction && Haste && JustCameUnderControlThisTurn; } }
        /// <summary>
        /// Swift gives one extra move on later turns; on the turn it arrives it also needs Haste.
        /// Example: Swift without Haste, created this turn, gives false; on the next turn it gives
        /// true.
        /// </summary>
        public bool                     HasSwiftActionAvailable             { get { return !HasUsedSwiftAction && Swift && (!JustCameUnderControlThisTurn || (JustCameUnderControlThisTurn && Haste)); } }
        /// <summary>
        /// Needs DoubleStrike and an attack already made: either AttackedThisTurn while not newly
        /// arrived (or newly arrived with Haste), or an attack paid with a standard action, which
        /// counts even on the arrival turn.
        /// </summary>
        public bool                     HasFrenzyActionAvailable            { get { return !HasUsedFrenzyAction && DoubleStrike && ((AttackedThisTurn && (!JustCameUnderControlThisTurn || (JustCameUnderControlThisTurn && Haste))) || AttackedThisTurnUsingStandard); } }

        /// <summary>
        /// CheatHasInfiniteActions is constant false, so both reduce to the counter being positive.
        /// </summary>
        public bool                     HasMoveAction                       { get { return CheatHasInfiniteActions || MoveActions > 0; } }
        public bool                     HasStandardAction                   { get { return CheatHasInfiniteActions || StandardActions > 0; } }
        public bool                     HasEnergyAction                     { get { return CheatHasInfiniteActions || HasCreatureFlag(CreatureFlags.HasEnergyAction); } set { SetCreatureFlag(CreatureFlags.HasEnergyAction, value); } }
        /// <summary>
        /// The move options match ConsumeMoveAction's chain: swift, then a move action, then haste
        /// or a standard action.
        /// </summary>
        public bool                     HasActionAllowingMove               { get { return HasSwiftActionAvailable || HasMoveAction || HasHasteActionAvailable || HasStandardAction; } }
        /// <summary>
        /// The attack options match ConsumeAttackAction's order: frenzy, then haste, then a
        /// standard action.
        /// </summary>
        public bool                     HasActionAllowingAttack             { get { return HasFrenzyActionAvailable || HasHasteActionAvailable || HasStandardAction; } }
        /// <summary>
        /// Ability activation can be paid only by haste or a standard action, the same pair
        /// ConsumeRushOrStandardAction spends.
        /// </summary>
        public bool                     HasActionAllowingActivateAbility    { get { return HasHasteActionAvailable || HasStandardAction; } }
        /// <summary>
        /// Constant false; the Has*Action properties read it as unlimited actions and each Consume*
        /// method returns early when it is true.
        /// </summary>
        private bool                    CheatHasInfiniteActions             { get { return false; } }

        /// <summary>
        /// Reports the cached, already clamped attack, or 0 when there is no card or ZeroPower is
        /// present.
        /// </summary>
        public int                      Attack                              { get { return scard != null && !HasEffectFlag(CardEffectFlag.ZeroPower) ? attack : 0; } }
        /// <summary>
        /// Recomputes card attack plus the ModifyAttack cache without the zero clamp: a 1-attack
        /// card with -2 gives -1 here but 0 from Attack. FinalizeDeath sends this value to the card
        /// shown afterwards.
        /// </summary>
        public int                      UnclampedAttack                     { get { return HasCard && !HasEffectFlag(CardEffectFlag.ZeroPower) ? CardData.attack + Abilities.GetCachedValue(CardData, CardEffect.EffectCache.ModifyAttack) : 0; } }

        public bool                     Stunned                             { get { return HasEffectFlag(CardEffectFlag.Stun); } }

        /// <summary>
        /// True on the creation turn or after a controller change this turn; the Haste, Swift and
        /// Frenzy rules and the presentation flags read it.
        /// </summary>
        private bool                    JustCameUnderControlThisTurn        { get { return TurnCreated == sgame.Turn || JustChangedControllerThisTurn; } }
        public int                      TurnCreated                         { get { return turnCreated; } }

        /// <summary>
        /// The player who owns the card.  Not always the same as the player
        /// who currently controls it.
        /// </summary>
        public int                      OwnerIndex                          { get { return HasCard ? scard.owner : -1; } }
        /// <summary>
        /// Null without a card, so callers must allow for no set rather than an empty one.
        /// </summary>
        public HashSet<string>          DamageImmunityFromTags              { get { return HasCard ? Abilities.GetDamageImmunityFromTags(CardData) : null; } }

        /// <summary>
        /// Reveal bit masks taken from the card; 0 when there is no card.
        /// </summary>
        public uint                     Revealed                            { get { return HasCard ? scard.revealed : 0; } }
        public uint                     RevealedStealth                     { get { return HasCard ? scard.revealedStealth : 0; } }
        /// <summary>
        /// Once set, BlocksLikeLurker and BlocksLikeDefender treat the creature as not stealthed
        /// and TryRevealStealthAndPresent returns early; TryRevealStealthAndPresent and
        /// onAddOrRemoveAbilities set it.
        /// </summary>
        public bool               HasBrokenStealth                          { get { return HasCreatureFlag(CreatureFlags.StealthBroken); } set { SetCreatureFlag(CreatureFlags.StealthBroken, value); } }


        public bool                      HasEffectFlag(CardEffectFlagSet flags)          { return ISEntity.HasEffectFlag(flags); }

        /// <summary>
        /// Every bit of the argument must be set; with a multi-bit argument a single missing bit
        /// gives false.
        /// </summary>
        private bool                HasCreatureFlag(CreatureFlags flag)                 { return (flags & flag) == flag; }
        private void                SetCreatureFlag(CreatureFlags flag, bool value)     { if (value) flags |= flag; else flags &= ~flag; }


        /// <summary>
        /// Without a card the per-index default table is used, so DamageReduction, Frailty and the
        /// other cached stats still return a number after FinalizeRemoveCard.
        /// </summary>
        public int                  GetCachedValue(CardEffect.EffectCache cacheIndex)   { return scard != null ? scard.GetCachedValue(cacheIndex) : CardEffect.EffectCacheDefaults[(int)cacheIndex]; }
        public HashSet<string>            Tags                                          { get { return SCard.Tags; } }

        /// <summary>
        /// Pools are summed, then clamped at zero: base 3 with temporary -5 gives 0, not -2.
        /// </summary>
        public int                      CurHealth                           { get { return XMath.Max(0, baseHealth + temporaryHealth); } }
        /// <summary>
        /// Example: base max 5 with temporary max -2 gives 3; base max 1 with temporary max -4
        /// gives 0.
        /// </summary>
        public int                      MaxHealth                           { get { return XMath.Max(0, baseHealthMax + temporaryHealthMax); } }
        public int                      BaseHealthMax                       { get { return XMath.Max(0, baseHealthMax); } }
        /// <summary>
        /// These raw setters fire no PropertyChanged trigger and do no clamping; HealthModify and
        /// its helpers are the paths that trigger.
        /// </summary>
        public int                      BaseHealth                          { get { return baseHealth; } set { baseHealth = value; } }
        public int                      TemporaryHealth                     { get { return temporaryHealth; } set { temporaryHealth = value; } }
        public int                      TemporaryHealthMax                  { get { return temporaryHealthMax; } set { temporaryHealthMax = value; } }
        public int                      Energy                              { get { return energy; } set { energy = value; } }
        public bool                     HasEnergy                           { get { return CardData.HasEnergy; } }

        /// <summary>
        /// BitSet gives the same result as SetCreatureFlag; both leave all other bits untouched.
        /// </summary>
        public bool                     MovedThisTurn                       { get { return (flags & CreatureFlags.MovedThisTurn) != 0; } set { flags = BitSet(flags, CreatureFlags.MovedThisTurn, value); } }
        public bool                     AttackedThisTurn                    { get { return (flags & CreatureFlags.AttackedThisTurn) != 0; } set { flags = BitSet(flags, CreatureFlags.AttackedThisTurn, value); } }
        public bool                     AttackedThisTurnUsingStandard       { get { return (flags & CreatureFlags.AttackedThisTurnUsingStandard) != 0; } set { flags = BitSet(flags, CreatureFlags.AttackedThisTurnUsingStandard, value); } }
        public bool                     JustChangedControllerThisTurn       { get { return (flags & CreatureFlags.ChangedControllerThisTurn) != 0; } set { flags = BitSet(flags, CreatureFlags.ChangedControllerThisTurn, value); } }

        public bool                     IsEphemeral                         { get { return scard.IsEphemeral; } }
        public bool                     IsPawn                              { get { return scard.IsPawn; } }
        public bool                     FirstStrike                         { get { return HasEffectFlag(CardEffectFlag.FirstStrike); } }
        public bool                     Deadly                              { get { return HasEffectFlag(CardEffectFlag.DeathTouch); } }
        public bool                     LifeSteal                           { get { return HasEffectFlag(CardEffectFlag.LifeSteal); } }
        public bool                     LifeLink                            { get { return HasEffectFlag(CardEffectFlag.LifeLink); } }
        public bool                     Overrun                             { get { return HasEffectFlag(CardEffectFlag.Overrun); } }
        public bool                     Invulnerable                        { get { return HasEffectFlag(CardEffectFlag.Invulnerable); } }
        public bool                     Immobile                            { get { return HasEffectFlag(CardEffectFlag.Immobile); } }
        public bool                     Piercing                            { get { return HasEffectFlag(CardEffectFlag.Piercing); } }
        /// <summary>
        /// Cached numeric stats come from the card's effect cache through GetCachedValue, with
        /// defaults once the card is gone.
        /// </summary>
        public int                      DamageReduction                     { get { return GetCachedValue(CardEffect.EffectCache.DamageReduction); } }
        public int                      Frailty                             { get { return GetCachedValue(CardEffect.EffectCache.Frailty); } }
        public int                      Focused                             { get { return GetCachedValue(CardEffect.EffectCache.Focused); } }
        public bool                     DoubleStrike                        { get { return HasEffectFlag(CardEffectFlag.DoubleStrike); } }
        public int                      CombatDamageClamp                   { get { return GetCachedValue(CardEffect.EffectCache.CombatDamageClamp); } }
        public bool                     Haste                               { get { return HasEffectFlag(CardEffectFlag.Haste); } }
        public bool                     Swift                               { get { return HasEffectFlag(CardEffectFlag.Swift); } }
        public bool                     DoubleDamageVsMinions               { get { return HasEffectFlag(CardEffectFlag.DoubleDamageVsMinions); } }
        /// <summary>
        /// Counts only when Silenced and Unsilenceable are both present; CanPayAbilityCost then
        /// refuses any cost that needs the energy action.
        /// </summary>
        public bool                     Suppressed                          { get { return HasEffectFlag(CardEffectFlag.Silenced) && HasEffectFlag(CardEffectFlag.Unsilenceable); } }
        public bool                     HasStealth                          { get { return HasEffectFlag(CardEffectFlag.Stealth); } }

        // Private/mutable interface:
        private SCreature()
        {
        }

        /// <summary>
        /// Registers the entity with the game before SetSCard runs, so the game can resolve this id
        /// while abilities are attached and triggers fire; InitializeStartControlActions then
        /// leaves zero standard and move actions and only the energy action until BeginPlayPhase or
        /// a Grant call adds more.
        /// </summary>
        public SCreature(SGame sgame, IID iid, SCard scard, int team)
        {
            this.sgame = sgame;
            this.iid = iid;
            this.scard = scard;
            this.controller = team;
            // Records the creation turn used by JustCameUnderControlThisTurn.
            this.turnCreated = sgame.turn;

            sgame.AddEntity(iid, this);
            SetSCard(sgame, scard);
            InitializeStartControlActions();
        }

        /// <summary>
        /// Derives presentation-only bits from two rule checks, newly arrived and
        /// attack-restricted, and is recomputed at each presentation point instead of being stored.
        /// </summary>
        public Creature.PresentationFlag GetPresentationFlags(SGame sgame)
        {
            var presentationFlags = (Creature.PresentationFlag)0;
            if (JustCameUnderControlThisTurn)
            {
                presentationFlags |= Creature.PresentationFlag.JustCameUnderControlThisTurn;
            }
            if (HasAttackRestriction(sgame))
            {
                presentationFlags |= Creature.PresentationFlag.AttackRestriction;
            }
            return presentationFlags;
        }

        /// <summary>
        /// Copies everything the presentation side needs into locals, then queues one sequence
        /// keyed by the creature iid that builds the card object, tracks it as in play and summons
        /// the presentation creature with those values.
        /// </summary>
        public void Present(SGame sgame, Presentation presentation)
        {
            if (!XDebug.Verify(HasCard))
            {
                return;
            }

            // Player index, lane line and stats are read now so the sequence uses values from the
            // moment of this call.
            var playerIndex = GetPlayerIdx(sgame);
            var cardIid = SCard.Iid;
            var cardData = this.SCard.CardData;

            var creatureIid = Iid;
            var lanelineIndex = GetLaneLine();
            var lane = Lane;

            var standardActions = StandardActions;
            var moveActions = MoveActions;

            // Masked flags drop the per-turn and lifecycle bits before they reach the presentation
            // creature.
            var cflags = flags & CreatureFlags.PresentMask;
            var presentationFlags = GetPresentationFlags(sgame);

            var attack = Attack;
            var curHealth = CurHealth;
            var maxHealth = MaxHealth;

            var energy = Energy;

            var burnState = this.SCard.BurnState;
            var revealed = scard.revealed;
            var revealedStealth = scard.revealedStealth;
            var cardFlags = scard.Flags;
            // The abilities are cloned so later changes in the simulation do not leak into what
            // the presentation creature is given.
            var creatureAbilities = Abilities.Clone();

            presentation.Block(cardIid, PresentationChannel.Property, 0, 0);
            presentation.Sequence(creatureIid, 0, () =>
            {
                // Runs when the presentation reaches this step; the player is found by the
                // captured index, not by reading the simulation.
                var player = GameController.GetPlayer(playerIndex);

                // Instantiate card
                var card = Card.Instantiate(cardData);
                if (XDebug.Verify(card != null))
                {
                    // Init card
                    bool revealStealth = creatureAbilities.GetEffectFlags(cardData).HasFlags(CardEffectFlag.Stealth) && SPlayer.IsRevealedToOpposingTeam(sgame, revealedStealth, OwnerIndex);
                    // Stealth is revealed only when the cloned abilities include Stealth and the
                    // stealth reveal mask shows the card to the opposing team; the raw revealed
                    // masks are passed alongside.
                    card.Init(cardIid, cardData,
                        burnState, OwnerIndex,
                        cardFlags,
                        revealed, revealedStealth,
                        revealStealth, true);

                    card.SetState(CardState.InPlay);
                    card.SetActive(false);
                    // The card is recorded as InPlay for the owner, using the acting player's
                    // index as the second argument.
                    GameController.TrackCard(OwnerIndex, player.Index, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.InPlay);

                    // Create Creature
                    var creature = player.Summon(creatureIid, card, player.GetLaneByIndex(lane), lanelineIndex,
                        standardActions, moveActions, cflags, presentationFlags,
                        attack, curHealth, maxHealth);
                    if (XDebug.Verify(creature != null))
                    {
                        creature.OverwriteAbilities(creatureAbilities);
                        creature.UpdateEnergy(energy);
                    }
                }
            });
        }

        /// <summary>
        /// Attaches a card and rebuilds the creature's stats from it: the card is moved to InPlay,
        /// attack and energy come from the card, both health pools start full, and the card is
        /// parented to this creature before the ability-change handler runs.
        /// </summary>
        public void SetSCard(SGame sgame, SCard scard)
        {
            // NB: Clearing abilities disables their triggers, so the subsequent call to scard.OnEnterPlay()
            // can properly turn their triggers back on.
            AddOrRemoveAbilityContext abilityContext = default;
            // The ability context is built before this.scard is replaced; onAddOrRemoveAbilities
            // later compares its OldTags, HadStealth and OldLaneLine with the new state.
            if (scard != null)
            {
                scard.ParentEntityIid = IID.Invalid;
                var activationContext = new SActivationContext(sgame, NullSEntity.Instance, TriggerSet.None, this);
                abilityContext = new AddOrRemoveAbilityContext(ref activationContext, this);
            }

            // Must be assigned before UpdateAttack, which reads this.scard rather than the
            // argument.
            this.scard = scard;
            
            if (scard != null)
            {
                scard.Zone = TargetZone.InPlay;
                // Recomputes attack here, though onAddOrRemoveAbilities will recompute it again.
                UpdateAttack();
                this.Energy = scard.CardData.Energy;

                var mods = scard.GetCachedValue(CardEffect.EffectCache.ModifyHealth);
                // Base pool and its max both start at card health plus ModifyHealth: health 4 with
                // +2 gives 6 of 6.
                this.baseHealth = this.baseHealthMax = scard.CardData.health + mods;
                // The temporary pool also starts full at whatever the ModifyTemporaryHealth cache
                // holds, which can be zero or negative.
                this.temporaryHealth = this.temporaryHealthMax = scard.GetCachedValue(CardEffect.EffectCache.ModifyTemporaryHealth);
                scard.ParentEntityIid = Iid;
                // With a null card abilityContext stays default and this handler is never reached,
                // so clearing the card fires no ability-change work.
                this.OnAddOrRemoveAbilities(ref abilityContext);
            }
        }

        /// <summary>
        /// Return deep copy of this object.  The core data structures for this object
        /// will be copied, but the object may contain reference to data elsewhere, which
        /// will be shallow-copied (but these contents should be considered immutable).
        /// </summary>
        public SCreature Clone(SGame sgame)
        {
            // The card is cloned first; if that fails no creature copy is made and null is
            // returned.
            var scardClone = scard.Clone(sgame);
            if (!XDebug.Verify(scardClone != null))
            {
                return null;
            }

            // Every piece of mutable rule state is copied field by field, including flags and both
            // action counters, so the copy checksums the same as the source.
            var clone = new SCreature();
            clone.sgame = sgame;
            clone.iid = iid;
            clone.scard = scardClone;
            clone.controller = controller;
            clone.lane = lane;
            clone.attack = attack;
            clone.baseHealth = baseHealth;
            clone.baseHealthMax = baseHealthMax;
            clone.temporaryHealth = temporaryHealth;
            clone.temporaryHealthMax = temporaryHealthMax;
            clone.energy = energy;
            clone.turnCreated = turnCreated;
            clone.StandardActions = StandardActions;
            clone.MoveActions = MoveActions;
            clone.flags = flags;

            // A null game gives a copy that is not registered anywhere and whose sgame is null.
            if (sgame != null)
            {
                sgame.AddEntityClone(iid, clone);
            }

            return clone;
        }

        /// <summary>
        /// Control is decided by the game from player, team and lane.
        /// </summary>
        public bool CanBeControlledBy(SGame sgame, int player)
            => sgame.CanControlLane(player, this.TeamIndex, this.lane);

        public bool IsPlayersTurn(SGame sgame)
            => sgame.IsTeamsTurn(this.TeamIndex);

        /// <summary>
        /// Gets the line that this creature will occupy in its lane.  This can be
        /// from 0 to 2, corresponding to the three-deep system in which each lane
        /// has creature spots that are striped into three distinct rows, allowing
        /// players to hide non-blocking creatures behind blockers (gaining 'stealth'
        /// in the process).
        /// </summary>
        public int GetLaneLine()
        {
            if (BlocksLikeDefender)
            {
                return 0;
            }

            if (BlocksLikeLurker)
            {
                return 2;
            }

            return 1;
        }

        /// <summary>
        /// A creature with both Backline and Defender counts only as a defender.
        /// </summary>
        public bool IsLurker    { get { return HasEffectFlag(CardEffectFlag.Backline) && !HasEffectFlag(CardEffectFlag.Defender); } }
        public bool IsDefender  { get { return HasEffectFlag(CardEffectFlag.Defender); } }

        /// <summary>
        /// Equivalent to having no Stealth or having broken it; ThreatensLane also reads these on
        /// enemy creatures to decide shielding.
        /// </summary>
        private bool BlocksLikeLurker   { get { return IsLurker && (!HasStealth || (HasStealth && HasBrokenStealth)); } }
        private bool BlocksLikeDefender { get { return IsDefender && (!HasStealth || (HasStealth && HasBrokenStealth)); } }

        /// <summary>
        /// Returns true if this creature has some general restriction on
        /// its ability to attack ($2=True Pacifist, $3=Serenity Elixir).
        ///
        /// Not factored into CanAttack():  making CanAttack on restriction
        /// leads to CreatureMenu not appearing (which is a core backbone of
        /// the AI's attack code).  This is a start, but we'll likely need
        /// to handle most of these cases uniquely on the game's end.
        /// </summary>
        public bool HasAttackRestriction(SGame sgame) => HasEffectFlag(CardEffectFlag.CannotAttack);

        /// <summary>
        /// Returns true if this creature is able to be issued the Attack command
        /// (optionally with a specific target).  A creature of this type may attack
        /// an adjacent allied creature, even though doing so will generally be
        /// disadvantageous.
        ///
        /// NB: The X-defender cannot attack property is handled here
        /// </summary>
        public bool CanAttack(SGame sgame) => IsValid(this)
                                                && IsAlive
                                                && IsPlayersTurn(sgame)
                                                && !CannotAct(sgame)
                                                && HasActionAllowingAttack
                                                && !HasAttackRestriction(sgame)
                                                && !DefenderCantAttack;

        /// <summary>
        /// Returns true if this creature can attack an specific adjacent lane, given
        /// predefined land targeting rules (eg: cannot attack your own lanes).  As with
        /// CanAttack(), allowances are made for allied creatures.
        /// </summary>
        public bool CanAttackLane(SGame sgame, int teamIndex, int targetLane) => CanAttack(sgame)
                                                && !(ThreatensLane(sgame, teamIndex, targetLane) < ThreatenResult.CanAttackMinion);

        /// <summary>
        /// Returns true if it's possible for this Creature to attack the player directly
        /// in the adjacent lane specified by targetLane.  This includes scenarios where
        /// there is a vulnerable / defenseless enemy creature in the given lane.
        ///
        /// Useful for determining if a creature, when iterated left-to-right
        /// vs. a player, should allow an opponent creature in an adjacent lane to
        /// be retaliated upon; generally there are limits on single-creature
        /// friendly fire (eg: allies cannot attack each other if it's possible to
        /// attack the enemy directly).
        /// </summary>
        public bool CanAttackPlayerThroughLane(SGame sgame, int teamIndex, int targetLane)
        {
            // A null game reports no direct attack instead of throwing.
            if (!XDebug.Verify(sgame != null))
            {
                return false;
            }

            var team = sgame.teams[teamIndex];

            if (!XDebug.Verify(team != null)
                || !team.lanes.IsValidIdx(targetLane))
            {
                return false;
            }

            // The local holds the creature found in the target lane; a direct attack needs
            // CanAttackLane to pass and that lane to be empty. CanAttackLane accepts any
            // ThreatenResult ordered at or after CanAttackMinion in the enum.
            var lane = team.GetCreatureFromLane(targetLane);
            return CanAttackLane(sgame, teamIndex, targetLane) && (lane == null);
        }

        /// <summary>
        /// Determines if the creature threatens a given lane, and the nature of that threat,
        /// if it exists.  Useful for iterating once over creatures on attack to determine
        /// all conditions on how attacks will manifest (eg: retaliation vs. enemy creatures,
        /// threat of damage vs. players, single-creature friendly fire, etc.)
        ///
        /// See AI creature attack code in SCreature.GetAIActionOutcomeValue for an example
        /// of how this can be used.
        /// </summary>
        public ThreatenResult ThreatensLane(SGame sgame, int teamIndex, int targetLane)
        {
            // Checks run in a fixed order and the first match decides: same team, defender
            // restriction, general attack restriction, invalid lane, distance, then occupied
            // versus empty target lane.
            if (TeamIndex == teamIndex)
            {
                return ThreatenResult.NotEnemy;
            }

            if (DefenderCantAttack)
            {
                return ThreatenResult.DefendersCantAttack;
            }

            if (HasAttackRestriction(sgame))
            {
                return ThreatenResult.AttackRestriction;
            }

            // The team passed in is the one being attacked; its lanes are indexed by the same lane
            // numbers this creature uses.
            var team = sgame.GetTeam(teamIndex);

            if (!team.lanes.IsValidIdx(targetLane))
            {
                return ThreatenResult.InvalidLane;
            }

            // Not threatening, too far
            if (Math.Abs(lane - targetLane) > 1)
            {
                // Only the lane straight across and its two neighbours are reachable: from lane 2,
                // lanes 1, 2 and 3 pass and lane 4 returns OutOfRange.
                return ThreatenResult.OutOfRange;
            }

            // laneLeft and laneRight end up as the two other lanes in this creature's three-lane
            // reach besides the target: from lane 2, target 1 gives 2 and 3, target 2 gives 1 and
            // 3, target 3 gives 1 and 2.
            var laneLeft = targetLane != lane - 1 ? lane - 1 : lane;   // If targetLane==0, we want laneLeft==lane
            var laneRight = targetLane != lane + 1 ? lane + 1 : lane;  // If targetLane==nLanes-1, we want laneRight==idx

            // Trident is checked before Agile in both the occupied and empty cases, so a creature
            // with both always gets the trident result.
            bool isAgile = HasEffectFlag(CardEffectFlag.Agile);
            bool isTrident = HasEffectFlag(CardEffectFlag.TridentAttack);

            // Check specified lane and surrounding ones for a vulnerable enemy creature.  Also check if
            // specified lane is open for direct attack, because this creature cannot attack an enemy directly
            // if an enemy creature is adjacent.

            // Case: Vulnerable enemy creature:
            var creature = team.lanes[targetLane].creature;
            // A creature in the target lane is attackable unless another creature in reach shields
            // it.
            if (creature != null)
            {
                // Trident-attack can bypass Defender and Lurking.
                if (isTrident)
                {
                    return ThreatenResult.CanAttackMinionViaTridentAttack;
                }

                // Agile Attack bypasses defenders & lurkers
                if (isAgile)
                {
                    return ThreatenResult.CanAttackMinionViaAgile;
                }

                // A defended target will always be the target.
                if (creature.BlocksLikeDefender)
                {
                    return ThreatenResult.CanAttackMinionWithDefender;
                }

                // A lurker is screened when either other lane in reach holds a creature that does
                // not block like a lurker. Example: lurker in lane 1, attacker in lane 1, a plain
                // enemy in lane 0 gives Lurking; with only another lurker there the lurker can be
                // attacked.
                if (creature.BlocksLikeLurker)
                {
                    // If any non-lurkers (including defenders) are blocking this lurker from below, this
                    // creature would attack from the back lane if feasible.
                    var creatureLeft = team.GetCreatureFromLane(laneLeft);

                    if (creatureLeft != null && !creatureLeft.BlocksLikeLurker)
                    {
                        return ThreatenResult.Lurking;
                    }

                    var creatureRight = team.GetCreatureFromLane(laneRight);

                    if (creatureRight != null && !creatureRight.BlocksLikeLurker)
                    {
                        return ThreatenResult.Lurking;
                    }
                }
                else
                {
                    // Default case:  If there is a defender below us and this is not a lurker, we would attack
                    // them instead.  If this case, the only time the defender would be attacked is if it is the only
                    // enemy within range of an agile attacking creature.
                    var creatureLeft = team.GetCreatureFromLane(laneLeft);

                    if (creatureLeft != null && creatureLeft.BlocksLikeDefender)
                    {
                        return ThreatenResult.Defended;
                    }

                    var creatureRight = team.GetCreatureFromLane(laneRight);

                    if (creatureRight != null && creatureRight.BlocksLikeDefender)
                    {
                        return ThreatenResult.Defended;
                    }
                }

                // Reached when the target is a defender, or a lurker with no screen, or a plain
                // creature with no blocking defender beside it.
                return ThreatenResult.CanAttackMinion;
            }

            // Case:  Direct attack on player.
            if (isTrident)
            {
                // An empty target lane also yields the trident result, before the agile and
                // blocking checks.
                return ThreatenResult.CanAttackMinionViaTridentAttack;
            }

            // Because attack would attack player directly, regardless of lane proximity.
            if (isAgile)
            {
                return ThreatenResult.CanAttackPlayerViaAgile;
            }

            // Any enemy creature in the other two lanes in reach blocks a direct attack: attacker
            // in lane 2, target lane 2 empty, an enemy in lane 3 gives MinionBlockingPlayer.
            if (team.GetCreatureFromLane(laneLeft) != null)
            {
                return ThreatenResult.MinionBlockingPlayer;
            }

            if (team.GetCreatureFromLane(laneRight) != null)
            {
                return ThreatenResult.MinionBlockingPlayer;
            }

            return ThreatenResult.CanAttackPlayer;
        }

        /// <summary>
        /// Returns true if this creature is able to be issued the Move command
        /// (i.e. not Rooted, has at least one move available).
        /// </summary>
        public bool CanMove(SGame sgame)
            => sgame.IsNormalPlayGamePhase
            && IsPlayersTurn(sgame)
            && IsValid(this)
            && IsAlive
            && !Immobile
            && !CannotAct(sgame)
            && HasActionAllowingMove;
    
        /// <summary>
        /// Teleport reaches any lane on its side: with 4 lanes per side the range is 3; otherwise
        /// the range is 1.
        /// </summary>
        public int GetMoveRange(SGame sgame)
            => HasEffectFlag(CardEffectFlag.Teleport) ? (sgame.LanesPerSide - 1) : 1;

        /// <summary>
        /// Returns True if this creature can legally move to the lane indicated, false otherwise.
        /// Note that this method can also be used to determine if it's possible to reposition
        /// an allied creature into the spot of this one.
        /// </summary>
        public bool CanMoveToLane(SGame sgame, int playerIndex, int lanePlayer, int laneTeam, int targetLane)
        {
            // Control of the target lane is checked before the creature's own ability to move.
            if (!sgame.CanControl(playerIndex, lanePlayer, laneTeam, targetLane))
            {
                return false;
            }

            if (!CanMove(sgame))
            {
                return false;
            }

            var team = sgame.GetTeam(laneTeam);

            // Verify target lane is normal and reachable.  If it's within reach, check if there's
            // possibly an allied creature that we can co-mingle with.
            var travel = Math.Abs(lane - targetLane);
            // A travel of 0 rejects staying put; otherwise the distance must be within
            // GetMoveRange. Example: lane 1 to lane 3 without Teleport is rejected.
            if (travel == 0 || travel > this.GetMoveRange(sgame))
            {
                return false;
            }

            // An occupied target is allowed only when the occupant is controllable by the same
            // player, can move itself, and can cover the same distance with its own range.
            var creature = team.GetCreatureFromLane(targetLane);

            // Check for co-mingle with allied creature
            if (creature != null
                && (!team.CanControl(sgame, playerIndex, creature.Lane)
                || !creature.CanMove(sgame)
                || travel > creature.GetMoveRange(sgame)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lazily yields reachable lanes within move range, clipped to the acting player's lane
        /// span, skipping the current lane; nothing is computed until the result is enumerated.
        /// </summary>
        public IEnumerable<int> GetMoveDestinations(SGame sgame)
        {
            if (!CanMove(sgame))
            {
                yield break;
            }

            var playerIndex = this.GetPlayerIdx(sgame);

            var player = sgame.players[playerIndex];
            var team = player.Team;

            // The creature must be the one stored in its own team's lane slot; otherwise nothing
            // is yielded.
            if (!XDebug.Verify(team != null && team.GetCreatureFromLane(this.lane) == this))
            {
                yield break;
            }

            player.GetLaneIndexes(out int firstLaneInRange, out int lastLaneInRange);
            
            // Example: lane 1, range 1, player lanes 0 to 3 gives lanes 0 through 2; with Teleport
            // and 4 lanes per side the range is 3, clipped to 0 through 3.
            var runningLeft = System.Math.Max(this.lane - this.GetMoveRange(sgame), firstLaneInRange);
            var runningRight = System.Math.Min(this.lane + this.GetMoveRange(sgame), lastLaneInRange);

            for (var targetLane = runningLeft; targetLane <= runningRight; targetLane++)
            {
                if (targetLane == this.lane)
                {
                    continue;
                }

                var travel = System.Math.Abs(targetLane - this.lane);
                var creature = team.lanes[targetLane].creature;

                // && binds tighter than ||, so a lane qualifies if it is empty, or if its occupant
                // can move and its range covers the same distance.
                if (creature == null 
                    || creature.CanMove(sgame) 
                    && travel <= creature.GetMoveRange(sgame))
                {
                    yield return targetLane;
                }
            }
        }


        /// <summary>
        /// Returns on the first Activate-triggered ability that any player who controls this
        /// creature's lane can activate, with filters for action-costing abilities and for
        /// abilities revealed to the local player.
        /// </summary>
        public bool CanActivateAnyAbilities(SGame sgame, bool onlyAbilitiesThatRequireAnAction, bool requireTarget, bool onlyLocallyRevealedAbilities)
        {

            var abs = Abilities.GetAbilities(CardData);
        
            for (int abilityIndex = 0; abilityIndex < abs.Length; ++abilityIndex)
            {
                var ab = abs[abilityIndex];

                // Only abilities with the Activate trigger are considered; passive and triggered
                // ones are skipped.
                if (!ab.Data.triggerFlags.HasTrigger(Trigger.Activate))
                {
                    continue;
                }

                // If onlyAbilitiesThatRequireAnAction is true, then we'll
                // only try this ability if it requires an action from the player.
                if (onlyAbilitiesThatRequireAnAction && !ab.Cost.costAction)
                {
                    continue;
                }

                // Note: Originally did CanActivateAbility(grabAll.Player, ability, i) but that's
                // just silly, because that limits the results to just the activating player.
                foreach (var player in sgame.players)
                {
                    // Each player is tried in turn, since control of a lane can belong to more
                    // than one player.
                    if (CanBeControlledBy(sgame, player.Index) && CanActivateAbility(sgame, player, ab, abilityIndex, requireTarget))
                    {
                        // If onlyLocallyRevealedAbilities is true, then we'll
                        // only return true if the ability is revealed to the local player.
                        if (onlyLocallyRevealedAbilities && !Player.IsAbilityRevealedToLocalPlayer(ab))
                        {
                            // This continue moves to the next player, not the next ability, so an
                            // unrevealed ability is still tried for the remaining players.
                            continue;
                        }
                        return true;
                    }
                }
            }
        
            return false;
        }

        /// <summary>
        /// Looks only at liveness and the Activate trigger; cost, turn, stun and targets are not
        /// checked, unlike CanActivateAnyAbilities.
        /// </summary>
        public bool HasActivatableAbilities()
        {
            var abs = Abilities.GetAbilities(CardData);
        
            foreach (var ab in abs)
            {
                if (ab.IsAlive && ab.Data.triggerFlags.HasTrigger(Trigger.Activate))
                {
                    return true;
                }
            }
        
            return false;
        }

        /// <summary>
        /// Delegates to the card; the card must be present.
        /// </summary>
        public bool HasTags(IEnumerable<string> tags)
        {
            return scard.HasTags(tags);
        }

        /// <summary>
        /// Charges an ability's cost: energy first, then the action and energy-action flags, then a
        /// presentation update if energy changed, and finally any life cost through Sap. A failed
        /// CanPayAbilityCost stops payment only when the life cost exceeds CurHealth or the ability
        /// has DisallowSacrificeOnSap; other failures fall through to payment.
        /// </summary>
        public bool PayAbilityCost(SGame sgame, SPlayer activatingPlayer, SCardAbility ability)
        {
            if (ability.Cost == null)
            {
                return true;
            }

            // Pay cost:
            if (!CanPayAbilityCost(sgame, ability))
            {
                // Either this creature can't pay the whole cost, or this ability can't kill the creature (flag set), so error out.
                if (ability.Cost.costCreatureLife > CurHealth || ((ability.Data.abilityFlags & CardAbilityData.Flags.DisallowSacrificeOnSap) == CardAbilityData.Flags.DisallowSacrificeOnSap))
                {
                    return false;
                }
            }

            // Present
            bool modifiedEnergy = false;
            // Health is read before any change so the presentation step can tell whether it moved.
            int oldHealth = CurHealth;

            int costLife = ability.Cost.costCreatureLife;

            int oldEnergy = Energy;
            // Subtraction has no floor, so energy can go below zero here.
            Energy -= ability.Cost.costEnergy;
            modifiedEnergy |= (oldEnergy != Energy);

            // Consume Actions
            if (ability.Cost.costAction)
            {
                ConsumeActivateAbilityAction();
            }
            if (ability.Cost.costEnergyAction)
            {
                ConsumeEnergyAction();
            }

            // Present energy, if anything changed
            if (modifiedEnergy && sgame.IsPresentation)
            {
                using (var presentation = new Presentation("Creature.PayAbilityCost"))
                {
                    var creatureIid     = Iid;
                    var cardIid         = IID.Invalid;
                    if (HasCard)
                    {
                        cardIid = scard.iid;
                    }
                    var curhp           = CurHealth;
                    var maxhp           = MaxHealth;
                    var energy          = Energy;
                    var cflags          = flags;
                    var presentationFlags = GetPresentationFlags(sgame);
                    var animTime        =   GlobalSingleton<GameDatabase>.Instance.uiData.CreatureHealthModifySec;

                    presentation.Sequence(creatureIid, PresentationChannel.Property, 0, animTime, () =>
                    {
                        var creature = GameController.Instance.GetObject<Creature>(creatureIid);
                        if (creature != null)
                        {
                            // Health and energy are pushed to the presentation creature only when
                            // they differ from the values read before payment.
                            if (oldHealth != curhp)
                            {
                                creature.ModifyHealth(curhp, animTime);
                                creature.MaxHealth = maxhp;
                            }

                            if (oldEnergy != energy)
                            {
                                creature.UpdateEnergy(energy);
                            }

                            creature.Flags = cflags;
                            creature.PresentationFlags = presentationFlags;
                        }

                        if (cardIid.IsValid)
                        {
                            var card = GameController.Instance.GetObject<Card>(cardIid);
                            card.SetHealth(curhp, maxhp);
                        }
                    });
                }
            }

            // Finally, if this cost also triggers a "Sap" effect, implement that:
            if (costLife != 0)
            {
                // The life cost is applied last, as a Sap modifier ability carrying -costLife,
                // rather than by lowering the health fields directly.
                Sap(sgame, ability.CardGuid, costLife);
            }
            return true;
        }

        /// <summary>
        /// Checks the creature's own share of a cost; the player's share is checked separately in
        /// CanActivateAbility. A null cost always passes.
        /// </summary>
        public bool CanPayAbilityCost(SGame sgame, SCardAbility ability)
        {
            if (ability.Cost == null)
            {
                return true;
            }

            // A life cost equal to current health is allowed unless the ability has
            // DisallowSacrificeOnSap. Example with CurHealth 3: cost 3 passes without the flag and
            // fails with it; cost 4 always fails.
            if (ability.Cost.costCreatureLife > CurHealth
                || ability.Cost.costCreatureLife == CurHealth && (ability.Data.abilityFlags & CardAbilityData.Flags.DisallowSacrificeOnSap) == CardAbilityData.Flags.DisallowSacrificeOnSap)
            {
                return false;
            }
            // When Energy is already below zero this check is skipped, so any energy cost passes.
            if (ability.Cost.costEnergy > Energy && Energy >= 0) // Energy can temporarily go negative in edge cases
            {
                return false;
            }

            // An action cost needs haste or a standard action and a creature that is free to act.
            if (ability.Cost.costAction)
            {
                if (!HasActionAllowingActivateAbility || CannotAct(sgame))
                {
                    return false;
                }
            }

            // The energy-action cost also fails when the creature is Suppressed.
            if (ability.Cost.costEnergyAction)
            {
                if (Suppressed || !HasEnergyAction || CannotAct(sgame))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Healing fills the base pool up to its max and spills the excess into the temporary pool,
        /// capped at its max. Example: base 2 of 5, temporary 0 of 3, value 5: room 3, base becomes
        /// 5 and temporary becomes clamp(0+5-3, 0, 3) = 2.
        /// </summary>
        public static void HealthIncrementBaseTemporary(ref int baseHealth, int baseHealthMax, ref int temporaryHealth, int temporaryHealthMax, int value)
        {
            int baseHealthDelta = baseHealthMax - baseHealth;
            // A negative temporary max shrinks the room: base 2 of 5 with temporary max -2 gives
            // room max(0, 3-2) = 1, so a heal of 2 fills base to 5 and sets temporary to -2,
            // leaving CurHealth 3, equal to MaxHealth.
            if (temporaryHealthMax < 0)
            {
                baseHealthDelta = XMath.Max(0, baseHealthDelta + temporaryHealthMax);
            }
            // A heal that fits within the room only raises the base pool: base 2 of 5, value 2
            // gives base 4 and temporary unchanged.
            if (value > baseHealthDelta)
            {
                baseHealth = baseHealthMax;
                // With no positive temporary max the pool is set to that max, zero or negative,
                // instead of being clamped.
                if (temporaryHealthMax > 0)
                {
                    temporaryHealth = XMath.Clamp(temporaryHealth + value - baseHealthDelta, 0, temporaryHealthMax);
                }
                else
                {
                    temporaryHealth = temporaryHealthMax;
                }
            }
            else
            {
                baseHealth += value;
            }
        }

        /// <summary>
        /// Applies the heal to the fields, then fires PropertyChanged for any nonzero value, even
        /// when the creature was already full.
        /// </summary>
        public void HealthIncrementBaseTemporary(SGame sgame, int value)
        {
            HealthIncrementBaseTemporary(ref baseHealth, baseHealthMax, ref temporaryHealth, temporaryHealthMax, value);

            if (value != 0)
            {
                // This is a hack prior to integrating CardPropertyModify with ABs1.1/2
                var activationContext = new SActivationContext(sgame, this, Trigger.PropertyChanged, this);
                SAbilities.TriggerAbilities(activationContext);
            }
        }

        /// <summary>
        /// Applies damage to the fields, then fires PropertyChanged for any nonzero value.
        /// </summary>
        public void HealthDecrementTemporaryBase(SGame sgame, int value)
        {
            HealthDecrementTemporaryBase(ref baseHealth, ref temporaryHealth, value);

            if (value != 0)
            {
            // This is a hack prior to integrating CardPropertyModify with ABs1.1/2
            var activationContext = new SActivationContext(sgame, this, Trigger.PropertyChanged, this);
            SAbilities.TriggerAbilities(activationContext);
            }
        }

        /// <summary>
        /// Damage comes out of the temporary pool first and the rest from base, which stops at
        /// zero. Example: temporary 2, base 5, damage 4 gives temporary 0 and base 3; damage 10
        /// gives base 0.
        /// </summary>
        public static void HealthDecrementTemporaryBase(ref int baseHealth, ref int temporaryHealth, int value)
        {
            if (temporaryHealth >= value)
            {
                temporaryHealth = temporaryHealth - value;
            }
            else
            {
                // A zero or negative temporary pool absorbs nothing, and the full amount is taken
                // from base.
                if (temporaryHealth > 0)
                {
                    value -= temporaryHealth;
                    temporaryHealth = 0;
                }
                baseHealth = XMath.Max(baseHealth - value, 0);
            }
        }

        /// <summary>
        /// A delta of 0 goes to the damage path with value 0, which leaves both pools as they are
        /// and fires no trigger.
        /// </summary>
        public void HealthModify(SGame sgame, int delta)
        {
            if (delta > 0)
            {
                HealthIncrementBaseTemporary(sgame, delta);
            }
            else
            {
                HealthDecrementTemporaryBase(sgame, -delta);
            }
        }

        public static void HealthModify(ref int healthBase, int healthBaseMax, ref int temporaryHealth, int temporaryHealthMax, int delta)
        {
            if (delta > 0)
            {
                HealthIncrementBaseTemporary(ref healthBase, healthBaseMax, ref temporaryHealth, temporaryHealthMax, delta);
            }
            else
            {
                HealthDecrementTemporaryBase(ref healthBase, ref temporaryHealth, -delta);
            }
        }

        /// <summary>
        /// Runs the activation checks in order, returning false on the first failure: player's
        /// turn, alive and in play, ability alive and Activate-triggered, stun, once-per-turn use,
        /// creature cost, player cost, graveyard and library targets, chosen targets, then the
        /// activation condition.
        /// </summary>
        public bool CanActivateAbility(SGame sgame, SPlayer activatingPlayer, SCardAbility ability, int abilityIndex, bool requireTarget = true)
        {
            if (!XDebug.Verify(activatingPlayer != null))
            {
                return false;
            }

            // Verify that the right person is trying to activate, in case they
            // (or us) have lost control over the creature due to some effect.
            if (!sgame.IsPlayersTurn(activatingPlayer.Index))
            {
                // The activating player must be the one whose turn it is, whatever lane control
                // says.
                return false;
            }

            // Verify that the ability is available:
            if (!this.IsAlive || !this.IsInPlay(sgame))
            {
                return false;
            }
            
            if (!ability.IsAlive)
            {
                return false;
            }

            if (!ability.IsTriggered(Trigger.Activate))
            {
                return false;
            }

            // Check for stun:
            if (this.Stunned)
            {
                return false;
            }

            // If it's a oncePerTurn ability and it has been used this turn, it can't be used again:
            if (ability.OncePerTurn && ability.usedOnTurn == sgame.Turn)
            {
                return false;
            }

            // Check cost:
            // Verify that we can pay the cost:
            if (!this.CanPayAbilityCost(sgame, ability))
            {
                return false;
            }

            // Make sure the player can pay any costs associated with using the ability:
            if (!activatingPlayer.CanPayAbilityCost(this, ability))
            {
                return false;
            }

            // Player graveyard target query:
            if ((ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard | TargetFlag.Graveyard)) && !ability.HasGraveyardTargets(sgame, this, Trigger.Activate))
            {
                return false;
            }

            if (ability.Data.targetFlags.HasFlags(TargetFlag.Library) && !ability.HasLibraryTargets(sgame, this, Trigger.Activate))
            {
                return false;
            }

            // Check target, if required:
            if (requireTarget && sgame.GetTargets(activatingPlayer, this, ability, abilityIndex) == null)
            {
                // A null target set means no legal target; passing requireTarget false skips this
                // query.
                return false;
            }

            // Check suspend condition:
            if (ability.Data.activationConditionEval != null)
            {
                var activationContext = new SActivationContext(sgame, this);
                // The condition counts as met for any nonzero result and fails only on 0.
                if (ability.Data.activationConditionEval.Evaluate(ref activationContext) == 0)
                {
                    return false;
                }
            }

            // Everything checks out - we can activate this ability.
            return true;
        }

        /// <summary>
        /// Null-tolerant: a null creature or an invalid card both give false.
        /// </summary>
        public static bool IsValid(SCreature creature)
        {
            return creature != null && SCard.IsValid(creature.scard);
        }

        /// <summary>
        /// On the controller's turn, clears per-turn records, resets actions to one standard
        /// action, pushes the new counters to the presentation side and fires BeginPlayPhase;
        /// otherwise fires BeginOpponentPlayPhase. Both paths then remove ExpiresAtBeginningOfTurn
        /// abilities and return whether that removal reported a change.
        /// </summary>
        public bool BeginPlayPhase(SGame sgame, bool activeTurn)
        {
            if (activeTurn)
            {

                // Clearing ChangedControllerThisTurn here means a creature taken over on an
                // earlier turn no longer counts as newly arrived for Haste and Swift.
                MovedThisTurn = false;
                AttackedThisTurn = false;
                AttackedThisTurnUsingStandard = false;
                JustChangedControllerThisTurn = false;
                // Zeroes both counters first, so the increment below leaves exactly one standard
                // action and no move actions however many were left over.
                InitializeStartControlActions();

                // Grant an additional Standard action
                StandardActions++;

                // Clear creature actions - Note that we cannot skip this, even if no valid creatures
                // are found, because we cannot always assume that we could accurately determine that no animation
                // is necessary
                if (sgame.IsPresentation)
                {
                    using (var presentation = new Presentation("Creature.BeginPlayPhase"))
                    {
                        var creatureIid             = Iid;
                        var cflags                  = flags & CreatureFlags.PresentMask;
                        var standardActions         = StandardActions;
                        var moveActions             = MoveActions;
                        var presentationFlags       = GetPresentationFlags(sgame);

                        presentation.Sequence(creatureIid, 0, () =>
                        {
                            var creature            = GameController.Instance.GetObject<Creature>(creatureIid);
                            creature.Flags          = cflags;
                            creature.PresentationFlags = presentationFlags;
                            creature.StandardActions = standardActions;
                            creature.MoveActions    = moveActions;
                        });
                    }
                }

                // Fire triggered abilities:
                var activationContext = new SActivationContext(sgame, this, Trigger.BeginPlayPhase, this);
                // Triggers fire after the counters and flags are reset, so abilities run against
                // the fresh turn state.
                SAbilities.TriggerAbilities(activationContext);
            }
            else
            {
                // Fire triggered abilities:
                var activationContext = new SActivationContext(sgame, this, Trigger.BeginOpponentPlayPhase, this);
                SAbilities.TriggerAbilities(activationContext);
            }

            // Clear expired abilities (no more "just played" ones) - this is ok since we're just dealing with protection/slay abilities
            var clearExpiredActivationContext = new SActivationContext(sgame, this, Trigger.DealCombatDamageToPlayer, this);
            // The expiry runs on both the active and opponent paths, so expiring abilities drop at
            // the start of either side's turn.
            return RemoveExpiredAbilities(ref clearExpiredActivationContext, SCardAbility.Flags.ExpiresAtBeginningOfTurn);
        }

        /// <summary>
        /// On the active turn, fires EndPlayPhase, then ClearActions zeroes the counters, drops the
        /// energy action and resets the used flags before the presentation creature is updated;
        /// otherwise fires EndOpponentPlayPhase. Both paths then expire ExpiresAtEndOfTurn
        /// abilities and kill the creature if it is in play but no longer alive.
        /// </summary>
        public void EndPlayPhase(SGame sgame, bool isActiveTurn)
        {
            if (isActiveTurn)
            {
                // Fire triggered abilities:
                var activationContext = new SActivationContext(sgame, this, Trigger.EndPlayPhase, this);
                SAbilities.TriggerAbilities(activationContext);

                // Runs after the EndPlayPhase triggers fire, so those triggers are queued while
                // the remaining counters are still set.
                ClearActions();
                if (sgame.IsPresentation)
                {
                    var iid = Iid;
                    using (var presentation = new Presentation("Creature.EndPlayPhase"))
                    {

                        var cflags                  = flags;
                        var standardActions         = StandardActions;
                        var moveActions             = MoveActions;

                        presentation.Sequence(iid, PresentationChannel.Property, 0, () =>
                        {
                            // Try find it, return false otherwise:
                            var creature = GameController.Instance.TryGetObject<Creature>(iid);

                            // This means it was removed without presentation!?
                            if (XDebug.Verify(creature != null))
                            {
                                creature.Flags          = cflags;
                                creature.StandardActions= standardActions;
                                creature.MoveActions    = moveActions;
                                creature.UpdateActionIndicators();
                            }
                        });
                    }
                }
            }
            else 
            {
                // Fire triggered abilities:
                var activationContext = new SActivationContext(sgame, this, Trigger.EndOpponentPlayPhase, this);
                SAbilities.TriggerAbilities(activationContext);
            }
            
            // Clear expired abilities (no more "just played" ones) - this is ok since we're just dealing with protection/slay abilities
            var clearExpiredActivationContext = new SActivationContext(sgame, this, new TriggerSet(Trigger.EndPlayPhase, Trigger.EndOpponentPlayPhase), this);
            // The context carries both end-phase triggers, so the same removal serves the active
            // and the opponent path.
            RemoveExpiredAbilities(ref clearExpiredActivationContext, SCardAbility.Flags.ExpiresAtEndOfTurn);

            // Creatures that stayed in play at zero health during the turn are killed here, after
            // the expiry step.
            if (IsInPlay(sgame) && !IsAlive)
            {
                // dying creatures at end of player's turn
                GameSimulator.KillCreature(sgame, this, false);
            }
        }

        /// <summary>
        /// Only on the active turn, clears the moved and attacked records and pushes the raw flags
        /// to the presentation creature; the opponent's creatures are untouched.
        /// </summary>
        public void FinalizeEndTurn(SGame sgame, bool isActiveTurn)
        {
            if (isActiveTurn)
            {
                // Counters are left alone here; EndPlayPhase has already zeroed them.
                ClearActionsTakenThisTurn();

                // This is used to update the borders for the "just came into play" animation.  Not strictly Move/Standard/Attack
                // related, but run here because it's convenient.
                using (var presentation = Presentation.Build(sgame, "Creature.FinalizeEndTurn"))
                {
                    // Presentation.Build decides whether presentation is active, instead of
                    // testing sgame.IsPresentation as the other methods do.
                    if (presentation.IsActive)
                    {
                        var creatureIid     = Iid;
                        var cflags          = flags;

                        presentation.Sequence(creatureIid, PresentationChannel.Property, 0, () =>
                        {
                            var creature = GameController.Instance.GetObject<Creature>(creatureIid);
                            
                            if (XDebug.Verify(creature != null))
                            {
                                creature.Flags = cflags;
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Queues a health refresh on the presentation creature and on its card, using health read
        /// now; with modify true it animates through ModifyHealth, otherwise it sets current and
        /// max directly.
        /// </summary>
        public void SequenceHealthUpdate(SGame sgame, bool modify = true)
        {
            if (sgame.IsPresentation)
            {
                using (var presentation = new Presentation("Creature.HealthUpdate"))
                {
                    var creatureIid = Iid;
                    var newHealth = CurHealth;
                    var maxHealth = MaxHealth;
                    float animTime = GlobalSingleton<GameDatabase>.Instance.uiData.CreatureHealthModifySec;
                
                    // We *can't* assume the creature has id "this.id" because they may have moved away
                    // from their original spot by the time the animations are played:
                    var cardIid = IID.Invalid;
                    // A creature without a card updates only the creature, because cardIid stays
                    // invalid.
                    if (HasCard)
                    {
                        cardIid = scard.Iid;
                    }

                    presentation.Sequence(creatureIid, PresentationChannel.Property, 0, animTime, () =>
                    {
                        var creature = GameController.Instance.GetObject<Creature>(creatureIid);

                        if (XDebug.Verify(creature != null))
                        {
                            // Only SetHealth receives the max value; ModifyHealth gets the new
                            // current health and the animation time.
                            if (modify)
                            {
                                creature.ModifyHealth(newHealth, animTime);
                            }
                            else
                            {
                                creature.SetHealth(newHealth, maxHealth);
                            }
                        }
                        
                        if (cardIid.IsValid)
                        {
                            // Really we should consider maintaining sync between creature and card health values?
                            var card = GameController.Instance.GetObject<Card>(cardIid);
                            if (XDebug.Verify(card != null))
                            {
                                card.SetHealth(newHealth, maxHealth);
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Plays the warded effect only when presenting; it changes no state.
        /// </summary>
        public void WardEffect(SGame sgame)
        {
            if (sgame.IsPresentation)
            {
                SequenceFx("Creature.Warded", GlobalSingleton<GameDatabase>.Instance.prefabs.WardedFx);
            }
        }

        public void CantHealEffect(SGame sgame)
        {
            if (sgame.IsPresentation)
            {
                SequenceFx("Creature.CantHeal", GlobalSingleton<GameDatabase>.Instance.prefabs.CantHealFx);
            }
        }

        /// <summary>
        /// Heals by the regeneration amount when it is nonzero and the creature is below max. A
        /// positive amount on a creature that cannot be healed only plays the can't-heal effect; a
        /// negative amount skips CanBeHealed and is passed as is to HealthIncrementBaseTemporary.
        /// </summary>
        public void Regenerate(SGame sgame)
        {
            var baseRegen = ComputeRegeneration();
            // Example: regeneration 2 at 5 of 5 health does nothing; at 3 of 5 it heals and then
            // presents the health change and the regenerate effect.
            if (baseRegen != 0 && CurHealth != MaxHealth)
            {
                // The can't-heal effect is only queued when presenting, inside CantHealEffect.
                if (baseRegen > 0 && !this.CanBeHealed)
                {
                    this.CantHealEffect(sgame);
                }
                else
                {
                    // No care if the creature is currently identity-cloaked/stealthed.  They should still be regenerating!
                    HealthIncrementBaseTemporary(sgame, baseRegen);
                    SequenceHealthUpdate(sgame);

                    if (sgame.IsPresentation)
                    {
                        var creatureIid = Iid;
                        using (var presentation = new Presentation("Creature.Regenerate"))
                        {
                            presentation.Sequence(creatureIid, PresentationChannel.Property, 0, () =>
                            {
                                var creature = GameController.Instance.TryGetObject<Creature>(creatureIid);
                                if (XDebug.Verify(creature != null))
                                {
                                    creature.PlayFxFromPrefab(GlobalSingleton<GameDatabase>.Instance.prefabs.RegenerateFx, creature, 0);
                                }
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The larger of the global automatic regeneration and the card's Regenerate cache wins:
        /// automatic 1 and card 3 gives 3; automatic 0 and card -2 gives 0.
        /// </summary>
        public int ComputeRegeneration()
        {
            var autRegen = GlobalSingleton<GameDatabase>.Instance.gameData.AutomaticRegeneration;
            var cardRegen = scard.GetCachedValue(CardEffect.EffectCache.Regenerate);
            return Math.Max(autRegen, cardRegen);
        }

        /// <summary>
        /// Queues one effect on the presentation creature found by iid; nothing is queued if the
        /// prefab is null. Callers here check IsPresentation before calling.
        /// </summary>
        public void SequenceFx(string desc, FxRoot fxPrefab, PresentationChannel channel = PresentationChannel.Property, int intensity = 0)
        {
            if (!XDebug.Verify(fxPrefab != null))
            {
                return;
            }

            using (var presentation = new Presentation(desc))
            {
                var creatureIid = Iid;
                presentation.Sequence(creatureIid, PresentationChannel.Property, 0, () =>
                {
                    var creature = GameController.Instance.TryGetObject<Creature>(creatureIid);
                    if (XDebug.Verify(creature != null))
                    {
                        creature.PlayFxFromPrefab(fxPrefab, creature, intensity);
                    }
                });
            }
        }

        /// <summary>
        /// A positive Blight value adds a BlightModifier ability carrying two values of -blight,
        /// then plays the blight effect with that value as intensity. Example: blight 2 gives
        /// values -2 and -2 and intensity 2.
        /// </summary>
        public void Blight(SGame sgame)
        {
            var blightValue = scard.GetCachedValue(CardEffect.EffectCache.Blight);
            if (blightValue > 0)
            {
                // Add modifier:
                var activationContext = new SActivationContext(sgame, this, TriggerSet.None, this);
                var modifierAbilityData = CardAbilityDatabase.Instance.BlightModifier;

                if (!XDebug.Verify(modifierAbilityData != null))
                {
                    return;
                }

                // Both modifier values get the same negative amount; the ability is added without
                // a source card.
                var values = new AbilityValue[] {new AbilityValue(-blightValue), new AbilityValue(-blightValue)};
                var modifierAbility = new SCardAbility(modifierAbilityData, GUID.Invalid, null, SCardAbility.Flags.None, values, scard.revealed);
        
                // For Blight, just do the add silently.  The animation will be played fullscreen by Card
                AddAbility(ref activationContext, modifierAbility);

                if (sgame.IsPresentation)
                {
                    // Play Blight effect
                    SequenceFx("Creature.Blight", GlobalSingleton<GameDatabase>.Instance.prefabs.BlightFx, intensity: blightValue);
                }
            }
        }

        /// <summary>
        /// A positive amount adds a SapModifier ability with one value of -amount, attributed to
        /// the given card; zero or negative amounts do nothing.
        /// </summary>
        public void Sap(SGame sgame, GUID cardGuid, int value)
        {
            if (value > 0)
            {
                // Add modifier:
                var activationContext = new SActivationContext(sgame, this, TriggerSet.None, this);
                var modifierAbilityData = CardAbilityDatabase.Instance.SapModifier;

                if (!XDebug.Verify(modifierAbilityData != null))
                {
                    return;
                }

                // Example: a life cost of 3 from PayAbilityCost adds a modifier carrying -3.
                var values = new AbilityValue[] {new AbilityValue(-value)};
                var modifierAbility = new SCardAbility(modifierAbilityData, cardGuid, null, SCardAbility.Flags.None, values, scard.revealed);
        
                AddAbility(ref activationContext, modifierAbility);
            }
        }

        public void RevealStealthAll(SGame sgame)
        {
            scard?.RevealStealthAll(sgame);
        }

        /// <summary>
        /// Breaks stealth once: returns unless the creature has Stealth, a card and unbroken
        /// stealth. It reveals to every player if needed, marks stealth broken, fires BreakStealth,
        /// then presents the reveal in its own presentation and advances the caller's presentation
        /// by the reveal time.
        /// </summary>
        public void TryRevealStealthAndPresent(SGame sgame, Presentation presentation)
        {
            if (!this.HasStealth || !HasCard || this.HasBrokenStealth)
            {
                return;
            }

            // The reveal is skipped when the stealth mask already equals the all-players mask.
            if (scard.revealedStealth != sgame.AllPlayersRevealedFlags)
            {
                RevealStealthAll(sgame);
            }

            // Marked broken before triggers fire, so BreakStealth abilities already see the
            // creature unstealthed.
            this.HasBrokenStealth = true;

            // Run the "Break Stealth" abilities.
            var breakStealthContext = new SActivationContext(sgame, this, Trigger.BreakStealth, this);
            SAbilities.TriggerAbilities(breakStealthContext);

            if (sgame.IsPresentation)
            {
                float presTime = 0;
                using (var presentation2 = Presentation.Build(sgame, "TryRevealStealthAndPresent"))
                {
                    presTime = Creature.PresentStealthCreatureReveal(sgame, this, presentation2);
                }
                // A null caller presentation is allowed; then only the reveal's own presentation
                // runs.
                if (presentation != null)
                {
                    presentation.MergeChildren();
                    presentation.IncrementCurrentTime(presTime);
                }
            }
        }

        /// <summary>
        /// Adds one action without a cap; BeginPlayPhase and EndPlayPhase reset the counters later.
        /// </summary>
        public void GrantStandardAction()
        {
            StandardActions++;
        }

        public void GrantMoveAction()
        {
            MoveActions++;
        }

        /// <summary>
        /// On start of a new turn, clears actions.  Must not be confused with
        /// ClearActionsTakenThisTurn, which only clears Previously Used Actions.
        /// </summary>
        private void ClearActions()
        {
            // Zeroes both counters, drops the energy action and re-enables haste, swift and
            // frenzy; the moved and attacked records are left to ClearActionsTakenThisTurn.
            // EndPlayPhase and InitializeStartControlActions call it.
            HasEnergyAction = false;
            StandardActions = 0;
            MoveActions = 0;
            HasUsedFrenzyAction = false;
            HasUsedHasteAction = false;
            HasUsedSwiftAction = false;
        }

        /// <summary>
        /// Limits repeated attacks and movements, independent of the StandardAction and MoveAction
        /// counters.  As with ClearActions, this is done at start of a new turn, but only erases the
        /// record of any previously used actions.
        /// </summary>
        private void ClearActionsTakenThisTurn()
        {
            // Called from FinalizeEndTurn and InitializeStartControlActions; the action counters
            // are not touched.
            MovedThisTurn = false;
            AttackedThisTurn = false;
            AttackedThisTurnUsingStandard = false;
        }

        /// <summary>
        /// Initializes a new turn.  Note that any creature under control of a player may have
        /// a player-controlled creature and enter his StartControl phase.
        /// </summary>
        private void InitializeStartControlActions()
        {
            // Leaves no standard or move actions, cleared per-turn records and an available energy
            // action; the constructor, BeginPlayPhase and ChangeController call it.
            // ChangedControllerThisTurn is not cleared, so a taken-over creature keeps its haste
            // window.
            ClearActions();
	        ClearActionsTakenThisTurn();
            HasEnergyAction = true;
        }

        /// <summary>
        /// Consumes a StandardAction of this minion, marking that attack has occurred.
        /// </summary>
        public void ConsumeAttackAction()
        {
            if (CheatHasInfiniteActions)
            {
                return;
            }

            // Spends frenzy first, then haste, then a standard action, and sets
            // AttackedThisTurnUsingStandard only on the standard path. Example: a DoubleStrike
            // creature with 1 standard action attacks, drops to 0 standard actions, and its next
            // attack spends frenzy.
            if (HasFrenzyActionAvailable)
            {
                HasUsedFrenzyAction = true;
            }
            else if (HasHasteActionAvailable)
            {
                HasUsedHasteAction = true;
            }
            else if (XDebug.Verify(StandardActions > 0))
            {
                --StandardActions;
                AttackedThisTurnUsingStandard = true;
            }

            // The presentation update is queued even when no branch consumed anything.
            PresentConsumeAction();
        }

        /// <summary>
        /// Consumes either a move action or standard action, preferring to use the MoveAction.
        /// </summary>
        public void ConsumeMoveAction()
        {
            if (CheatHasInfiniteActions)
            {
                return;
            }

            // Spends swift first, then a move action, then haste or a standard action through
            // ConsumeRushOrStandardAction.
            if (HasSwiftActionAvailable)
            {
                HasUsedSwiftAction = true;
            }
            else if (HasMoveAction)
            {
                if (XDebug.Verify(MoveActions > 0))
                {
                    --MoveActions;
                }
            }
            else
            {
                // Reached only when neither swift nor a move action remains.
                ConsumeRushOrStandardAction();
            }

            PresentConsumeAction();
        }

        /// <summary>
        /// Starts by trying to spend the Rush action. If Rush is not available, falls back to consuming a standard action.
        /// </summary>
        public void ConsumeActivateAbilityAction()
        {
            if (CheatHasInfiniteActions)
            {
                return;
            }

            // The result of the consume step is ignored here.
            ConsumeRushOrStandardAction();

            PresentConsumeAction();
        }

        /// <summary>
        /// Returns false only when no haste action is available and StandardActions is 0, after
        /// Verify reports it.
        /// </summary>
        private bool ConsumeRushOrStandardAction()
        {
            if (HasHasteActionAvailable)
            {
                HasUsedHasteAction = true;
                return true;
            }
            else if (XDebug.Verify(StandardActions > 0))
            {
                --StandardActions;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears only the flag; the actual energy cost is subtracted in PayAbilityCost.
        /// </summary>
        public void ConsumeEnergyAction()
        {
            HasEnergyAction = false;
        }

        /// <summary>
        /// Pushes raw flags, presentation flags and both counters to the presentation creature and
        /// refreshes its controller's indicators; nothing happens when not presenting.
        /// </summary>
        private void PresentConsumeAction()
        {
            if (!sgame.IsPresentation)
            {
                return;
            }

            using (var presentation = new Presentation("Creature.ConsumeAction"))
            {
                IID creatureIid             = Iid;
                // Raw flags are sent here, not the PresentMask subset.
                var cflags                  = flags;
                var presentationFlags       = GetPresentationFlags(sgame);
                var standardActions         = StandardActions;
                var moveActions             = MoveActions;

                presentation.Sequence(creatureIid, PresentationChannel.Property, 0, 0, () =>
                {
                    var creature = GameController.Instance.TryGetObject<Creature>(creatureIid);

                    if (creature != null)
                    {
                        creature.Flags              = cflags;
                        creature.PresentationFlags  = presentationFlags;
                        creature.StandardActions    = standardActions;
                        creature.MoveActions        = moveActions;
                        creature.Controller.UpdateCreatureActionIndicators();
                    }
                });
            }
        }

        /// <summary>
        /// Builds an ability context with the null entity as source, then uses the ref overload;
        /// requires both a card and a game.
        /// </summary>
        private void removeInPlayAbilities(SGame sgame)
        {
            if (XDebug.Verify(scard != null && sgame != null))
            {
                var activationContext = new SActivationContext(sgame, NullSEntity.Instance, TriggerSet.None, this);
                var context = new AddOrRemoveAbilityContext(ref activationContext, this);
                removeInPlayAbilities(ref context);
            }
        }

        /// <summary>
        /// The card removes its in-play abilities and this creature then runs its ability-change
        /// handler with the same context.
        /// </summary>
        private void removeInPlayAbilities(ref AddOrRemoveAbilityContext context)
        {
            scard.RemoveInPlayAbilities(ref context);
            this.OnAddOrRemoveAbilities(ref context);
        }

        /// <summary>
        /// Sends the card back from play: removes the creature from its lane if it is in play,
        /// strips in-play abilities, marks it Destroyed and unregisters it, then presents either a
        /// return or a return from destruction. Returns false without a card or owner.
        /// </summary>
        public bool ReturnFromPlay(SActivationContext activationContext)
        {
            if (!HasCard)
            {
                return false;
            }

            // Must be read before Destroyed is set, since IsAlive is false from then on.
            bool wasAlive = IsAlive;

            var ownerPlayer = activationContext.sgame.GetPlayer(OwnerIndex);
            if (!XDebug.Verify(ownerPlayer != null))
            {
                return false;
            }

            var team = activationContext.sgame.GetTeam(TeamIndex);

            // Lane removal happens only when the lane index is valid, so a creature already out of
            // its lane is still processed.
            if (IsInPlay(activationContext.sgame))
            {
                team.RemoveCreatureFromLane(this);
            }

            // Remove in-play abilities:
            var removeActivationContext = new AddOrRemoveAbilityContext(ref activationContext, this);
            removeInPlayAbilities(ref removeActivationContext);

            // Kill ourselves.
            Destroyed = true;
            // Unregistering happens in the simulation right away; the presentation steps below
            // look objects up by iid later.
            activationContext.sgame.RemoveEntity(Iid);

            // Return to owner hand:
            if (activationContext.sgame.IsPresentation)
            {
                using (var presentation = new Presentation("Creature.RemoveFromPlay"))
                {
                    var creatureIid = Iid;
                    var cardIid = this.SCard.Iid;

                    // A living creature hands the cloned abilities to the presentation creature's
                    // own return; otherwise the dead-creature path below is used.
                    if (wasAlive)
                    {
                        var creatureAbilities = Abilities.Clone();

                        presentation.Block(cardIid, PresentationChannel.Position | PresentationChannel.Property, 0, 0);

                        presentation.Sequence(creatureIid, 0f, 0f, () =>
                        {
                            var creature = GameController.Instance.GetObject<Creature>(creatureIid);
                            if (XDebug.Verify(creature != null))
                            {
                                creature.ReturnFromPlay(creatureAbilities);
                            }
                        });
                    }
                    else
                    {
                        var ownerPlayerIid = ownerPlayer.Iid;

                        presentation.Sequence(cardIid, 0f, 0f, () =>
                        {
                            var creature    = GameController.Instance.GetObject<Creature>(creatureIid);

                            // If two destroy calls are made in rapid succession (this can occurfor example when
                            // a Legendary Wurm procs 2 creature destroy effects) then the second Sequence can be
                            // processed before the first one destroys the creature.  So in this case the "destroy"
                            // call will have already been presented by the first one, and all we have to do is
                            // move the card back into the hand.
                            if (creature != null)
                            {
                                creature.ReturnFromDestruction();
                            }
                            else
                            {
                                var card    = GameController.Instance.GetObject<Card>(cardIid);

                                // Regain control of card and put it into active player's hand:
                                var ownerPlayerFinal = GameController.Instance.TryGetObject<Player>(ownerPlayerIid);
                                if (XDebug.Verify(card != null && ownerPlayerFinal != null))
                                {
                                    ownerPlayerFinal?.Graveyard.Bounce(card);
                                }
                            }
                        });
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Moves the creature to newLaneIndex on the new controller's team, marks
        /// ChangedControllerThisTurn so it counts as newly arrived, expires abilities tied to the
        /// vacated lane, schedules expiry of relation-bound abilities, fires ChangeController
        /// triggers, then resets actions and energy and updates the presentation side.
        /// </summary>
        public void ChangeController(SGame sgame, SPlayer newController, int newLaneIndex)
        {
            var newTeam = newController.Team;

            // Remove from old team, add to new
            var oldTeamIndex = this.TeamIndex;
            var oldTeam = sgame.GetTeam(oldTeamIndex);

            // This lane IID is implied from the creature's lane index.  This is the
            // creature's lane index we are up to this point, new lane is further below.
            var oldLaneIndex = this.lane;

            // Remove the creature from the old controlling team's lane, and add it to
            // the new controlling team.
            oldTeam.RemoveCreatureFromLane(this);
            // controller is rewritten after removal from the old team and before the add, so each
            // team call runs while controller names the team it belongs to.
            this.controller = newTeam.TeamIndex;
            newTeam.AddCreatureToLane(this, newLaneIndex);

            // The local holds the enchantment of the old lane, not a lane index; if it carries
            // AbilitySourceUnoccupied it fires ExpireUnoccupiedAbilities as the source, since its
            // lane was just vacated.
            var lane = oldTeam.GetEnchantmentFromLane(oldLaneIndex);
            JustChangedControllerThisTurn = true;

            if (lane != null && (lane.AbilityFlags & SCardAbility.Flags.AbilitySourceUnoccupied) != 0)
            {
                var activationContext = new SActivationContext(sgame, lane, Trigger.ExpireUnoccupiedAbilities, this);
                SAbilities.TriggerAbilities(activationContext);
            }

            // Run change limit abilities.
            if (this.Abilities.HasOverride)
            {
                // One expiry is scheduled per ability flagged ExpiresWhenSourceRelationChanged
                // whose source entity still exists; abilities whose source is gone are skipped.
                foreach (var ab in this.Abilities.GetAbilities(CardData))
                {
                    if ((ab.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceRelationChanged) == SCardAbility.Flags.ExpiresWhenSourceRelationChanged)
                    {
                        // Note: In the presentation thread we can't guaruntee the availability of a call to
                        // SGame.GetEntity (eg: lane enchantment gone), thus the need for the indirect call.
                        var e = sgame.GetEntity(ab.Source);
                        if (e != null)
                        {
                            sgame.Schedule(TriggerQueueNode.Type.ExpiresWhenSourceRelationChangedAbilities, new SActivationContext(sgame, this, TriggerSet.None, e));
                        }
                    }
                }
            }

            // Run the "on become controlled" abilities, which typically gives the
            // new owner control of energy (but in some cases, will give the original
            // owner control again, through an attached charger for example).
            var activationContext2 = new SActivationContext(sgame, this, Trigger.ChangeController, this);
            SAbilities.TriggerAbilities(activationContext2);
            // The action reset runs after the triggers and keeps ChangedControllerThisTurn, so
            // Haste still applies on this turn.
            InitializeStartControlActions();

            // Energy is refilled from card data only for cards that use energy; otherwise the
            // current value is kept.
            if (this.CardData.HasEnergy)
            {
                Energy = this.CardData.Energy;
            }
            MovedThisTurn = false;

            if (sgame.IsPresentation)
            {
                using (var presentation = Presentation.Build(sgame, "ChangeController"))
                {
                    var iid             = Iid;
                    var cflags          = flags;
                    var standardActions = StandardActions;
                    var moveActions     = MoveActions;
                    var cardiid         = this.SCard.Iid;
                    var owner           = this.SCard.owner;
                    var cardguid        = this.SCard.CardGuid;
                    var burnState       = this.SCard.BurnState;
                    var cardFlags       = this.SCard.Flags;
                    var revealedFlags   = sgame.AllPlayersRevealedFlags;
                    var energy          = Energy;

                    presentation.Sequence(iid, PresentationChannel.All, 0, 0, () =>
                    {
                        var creature = GameController.Instance.GetObject<Creature>(iid);

                        // In some cases (namely when a linked creature is destroyed) the owning creature will be banished - and the linked one
                        // will be scheduled for death - and the presentation is such that the order in which these 2 "banish" calls are Sequenced
                        // is unpredicatble.  In the event that the owning creature is destroyed first, the linked one will be sent to the banished
                        // zone prior to this ChangeController call being invoked.  This is okay, because all we need to do to fix the state is remove
                        // the Creature object (in the game core it has already been removed), and we can early return here in this unusual case.
                        if (creature != null)
                        {
                            creature.Flags                  = cflags;
                            creature.StandardActions        = standardActions;
                            creature.MoveActions            = moveActions;
                            creature.UpdateEnergy(energy);

                            creature.Controller.UpdateCreatureActionIndicators();
                            creature.Controller.UpdatePlayerModifierActionIndicators();
                        }
                        // The card is tracked as in play even when the presentation creature is
                        // already gone.
                        GameController.TrackCard(owner, controller, cardiid, cardguid, burnState, cardFlags, revealedFlags, CardTracker.TrackedZone.InPlay);
                    });
                }
            }
            else if (sgame.IsPopulateOnReload)
            {
                // While repopulating after a reload, only the card tracker is updated and no
                // presentation is built.
                GameController.TrackCard(scard.owner, this.controller, scard.Iid, scard.CardGuid, scard.BurnState, scard.Flags, sgame.AllPlayersRevealedFlags, CardTracker.TrackedZone.InPlay);
            }
        }

        /// <summary>
        /// Folds the id (unless IgnoreIid is set), the card's checksum and then each mutable field
        /// in a fixed order into a running CRC32 value. Print folds the same values in the same
        /// order so the two results match.
        /// </summary>
        public uint         Checksum(uint cur, ChecksumFlags checksumFlags)
        {
            uint h = cur;
            if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
            {
                h = CRC32.Add((uint)Iid, h);
            }
            h = scard.Checksum(h, checksumFlags);
            // The controller is folded in as a single byte; the other fields are cast to uint, so
            // a lane of -1 is hashed as its uint cast.
            h = CRC32.Add((byte)this.controller, h);
            h = CRC32.Add((uint)this.lane, h);
            h = CRC32.Add((uint)this.attack, h);
            h = CRC32.Add((uint)this.baseHealth, h);
            h = CRC32.Add((uint)this.baseHealthMax, h);
            h = CRC32.Add((uint)this.temporaryHealth, h);
            h = CRC32.Add((uint)this.temporaryHealthMax, h);
            h = CRC32.Add((uint)this.energy, h);
            h = CRC32.Add((uint)this.StandardActions, h);
            h = CRC32.Add((uint)this.MoveActions, h);
            h = CRC32.Add((uint)this.flags, h);
            return h;
        }

        /// <summary>
        /// Produces the same running value as Checksum while writing one line per field with its
        /// value and the hash after that field in hex, so a mismatch can be traced to the first
        /// differing line.
        /// </summary>
        public uint         Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
        {
            uint h = cur;
            if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
            {
                strb.AppendFormat("iid: {0} [{1:x}]\n", (uint)Iid, h = CRC32.Add((uint)Iid, h));
            }
            h = scard.Print(strb, h, checksumFlags);
            strb.AppendFormat("controller: {0} [{1:x}]\n", this.controller, h = CRC32.Add((byte)this.controller, h));
            strb.AppendFormat("lane: {0} [{1:x}]\n", this.lane, h = CRC32.Add((uint)this.lane, h));
            strb.AppendFormat("static attack: {0} [{1:x}]\n", this.attack, h = CRC32.Add((uint)this.attack, h));
            strb.AppendFormat("baseHealth: {0} [{1:x}]\n", this.baseHealth, h = CRC32.Add((uint)this.baseHealth, h));
            strb.AppendFormat("baseHealthMax: {0} [{1:x}]\n", this.baseHealthMax, h = CRC32.Add((uint)this.baseHealthMax, h));
            strb.AppendFormat("temporaryHealth: {0} [{1:x}]\n", this.temporaryHealth, h = CRC32.Add((uint)this.temporaryHealth, h));
            strb.AppendFormat("temporaryHealthMax: {0} [{1:x}]\n", this.temporaryHealthMax, h = CRC32.Add((uint)this.temporaryHealthMax, h));
            strb.AppendFormat("energy: {0} [{1:x}]\n", this.energy, h = CRC32.Add((uint)this.energy, h));
            strb.AppendFormat("standardActions: {0} [{1:x}]\n", this.StandardActions, h = CRC32.Add((uint)this.StandardActions, h));
            strb.AppendFormat("moveActions: {0} [{1:x}]\n", this.MoveActions, h = CRC32.Add((uint)this.MoveActions, h));
            strb.AppendFormat("flags: {0} [{1:x}]\n", this.flags, h = CRC32.Add((uint)this.flags, h));

            return h;
        }

        /// <summary>
        /// Only a living creature refreshes; the handler runs only when the card reports that its
        /// cached values changed.
        /// </summary>
        public void UpdateCachedEvalValues(ref SActivationContext activationContext)
        {
            if (IsAlive)
            {
                var context = new AddOrRemoveAbilityContext(ref activationContext, this);
                if (scard.UpdateCachedEvalValues(ref context))
                {
                    OnAddOrRemoveAbilities(ref context);
                }
            }
        }

        /// <summary>
        /// Common follow-up to every ability change: recomputes attack, fires PropertyChanged if
        /// attack or tags changed, marks stealth broken and fires BreakStealth if stealth was lost,
        /// queues a presentation refresh when presenting and the creature is alive and in play,
        /// then schedules ability-change work and the pending health pass.
        /// </summary>
        private void onAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
        {
            var sgame = context.ActivationContext.sgame;
            // The old attack is read before UpdateAttack so a change from 2 to 3 fires
            // PropertyChanged and plays the attack-change effect.
            var oldAttack = attack;
            UpdateAttack();
            bool attackChanged = oldAttack != attack;
            // Tags count as changed when one side is null and the other is not, or when both exist
            // with different contents; the same tags in another order count as equal through
            // SetEquals.
            bool tagChange = (context.OldTags == null) != (Tags == null)
                || (context.OldTags != null && Tags != null && !context.OldTags.SetEquals(Tags));
            if (attackChanged || tagChange)
            {
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.PropertyChanged, this));
            }

            // Fires only when stealth disappeared through an ability change without having been
            // broken already, so TryRevealStealthAndPresent and this path do not both fire
            // BreakStealth.
            bool stealthBroken = false;
            if (context.HadStealth && !HasStealth && !HasBrokenStealth)
            {
                // Stealth is broken!  Turn this on, and (later) run the AI
                // so it knows it is broken.
                HasBrokenStealth = true;
                stealthBroken    = true;
                SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.BreakStealth, this));
            }

            // Dead or out-of-play creatures get no presentation refresh, though their state has
            // still been updated.
            if (sgame.IsPresentation && IsAlive && IsInPlay(sgame))
            {
                using (var presentation = new Presentation("Creature.OnAddOrRemoveAbilities"))
                {
                    if (stealthBroken)
                    {
                        var stealthReveal = Creature.PresentStealthCreatureReveal(sgame, this, presentation);
                        presentation.IncrementCurrentTime(stealthReveal);
                    }

                    var creatureIid = Iid;
                    var creatureAttack = this.attack;
                    var cflags          = flags;
                    var standardActions = StandardActions;
                    var moveActions     = MoveActions;
                    var presentationFlags = GetPresentationFlags(sgame);
                    var creatureAbilities = Abilities.Clone();
                    // The lane line is compared with the value captured in the context, so the
                    // presentation creature moves rows only when defender, lurker or stealth
                    // status changed its line.
                    var updateLaneLine  = context.OldLaneLine != GetLaneLine();
                    var addedConditionEvalAbilities = context.AddedConditionEvalAbilities;
                    var removedConditionEvalAbilities = context.RemovedConditionEvalAbilities;

                    presentation.Block(scard.Iid, PresentationChannel.Property, 0, 0);
                    presentation.Sequence(creatureIid, PresentationChannel.Property, 0, () =>
                    {
                        var creature = GameController.Instance.GetObject<Creature>(creatureIid);
                        if (creature != null)
                        {
                            creature.OverwriteAbilities(creatureAbilities);

                            creature.Attack = creatureAttack;
                            creature.Flags = cflags;
                            creature.StandardActions = standardActions;
                            creature.MoveActions = moveActions;
                            creature.PresentationFlags = presentationFlags;
                            creature.SetupAttackHealthText();
                            if (updateLaneLine)
                            {
                                creature.UpdateLaneLine();
                            }
                            if (!creature.HasStealthAndIdentityHidden)
                            {
                                if (attackChanged)
                                {
                                    creature.PlayFxFromPrefab(GlobalSingleton<GameDatabase>.Instance.prefabs.CreatureAttackChangeFx);
                                }
                            }

                            CardAbilities.TryPlayConditionEvalAbilitiesFx(addedConditionEvalAbilities, creature);
                            CardAbilities.TryPlayConditionEvalAbilitiesFx(removedConditionEvalAbilities, creature, false);
                            creature.SetupArt(creature.CardDataOrStealthCardData);
                            creature.UpdateCardText();
                            creature.Controller.UpdateCreatureActionIndicators();
                        }
                    });
                }
            }

            // Health maxima are not recomputed here; the id is recorded as pending, and
            // FinalizeEnterPlay later drains it through TryRemovePendingOnAddRemoveAbilities and
            // runs ProcessPendingOnAddOrRemoveAbilities.
            SAbilities.TryScheduleOnAbilitiesChanged(ref context, this);
            sgame.SchedulePendingOnAddRemoveAbilities(iid);
        }

        /// <summary>
        /// Recomputes both health maxima from card health and the caches. While alive, the base
        /// pool shifts by the base-max change in either direction; the temporary pool grows by a
        /// positive change and is otherwise clamped to the new max. It then fires PropertyChanged
        /// on a health change, presents, and kills the creature if it is in play and no longer
        /// alive.
        /// </summary>
        public void ProcessPendingOnAddOrRemoveAbilities(SGame sgame)
        {
            var oldBaseHealthMax = baseHealthMax;
            var oldTemporaryHealthMax = temporaryHealthMax;
            var oldHealth = CurHealth;
            // Maxima are rebuilt from card data every time rather than adjusted, so repeated
            // passes do not accumulate.
            this.baseHealthMax = scard.CardData.health + scard.GetCachedValue(CardEffect.EffectCache.ModifyHealth);
            this.temporaryHealthMax = scard.GetCachedValue(CardEffect.EffectCache.ModifyTemporaryHealth);
            int temporaryHealthMaxDelta = 0;
            int baseHealthMaxDelta = 0;
            // A dead creature gets new maxima but its pools are left unchanged.
            if (IsAlive)
            {
                temporaryHealthMaxDelta = temporaryHealthMax - oldTemporaryHealthMax;
                baseHealthMaxDelta = baseHealthMax - oldBaseHealthMax;
                baseHealth += baseHealthMaxDelta;
                // Example: temporary 2 of 2 with the new max 5 gives 5; with the new max 0 gives
                // 0. Base 3 of 5 with the new max 7 gives 5; with the new max 3 gives 1.
                if (temporaryHealthMaxDelta > 0)
                {
                    temporaryHealth += temporaryHealthMaxDelta;
                }
                else
                {
                    temporaryHealth = XMath.Min(temporaryHealth, temporaryHealthMax);
                }
            }

            // Perform processing for subclassing if stuff changed:
            bool healthChanged = oldHealth != CurHealth;

            // Only current health is compared, so a change to the maxima alone fires no trigger.
            if (healthChanged)
            {
                var activationContext = new SActivationContext(sgame, this, Trigger.PropertyChanged, this);
                SAbilities.TriggerAbilities(activationContext);
            }

            if (sgame.IsPresentation && IsAlive && IsInPlay(sgame))
            {
                XDebug.Log(string.Format("ProcessPendingOnAddOrRemoveAbilities:{0}", this));
                using (var presentation = new Presentation("Creature.OnAddOrRemoveAbilities"))
                {
                    var creatureIid = Iid;
                    int creatureAttack = Attack;
                    int creatureMaxHealth = MaxHealth;
                    int creatureCurHealth = CurHealth;
                    var creatureAbilities = Abilities.Clone();

                    presentation.Block(scard.Iid, PresentationChannel.Property, 0, 0);
                    presentation.Sequence(creatureIid, PresentationChannel.Property, 0, () =>
                    {
                        var creature = GameController.Instance.GetObject<Creature>(creatureIid);
                        if (creature != null)
                        {
                            creature.OverwriteAbilities(creatureAbilities);

                            creature.Attack = creatureAttack;
                            creature.SetHealth(creatureCurHealth, creatureMaxHealth);
                            creature.SetupAttackHealthText();
                            if (!creature.HasStealthAndIdentityHidden)
                            {
                                if (healthChanged)
                                {
                                    creature.PlayFxFromPrefab(GlobalSingleton<GameDatabase>.Instance.prefabs.CreatureHealthChangeFx);
                                }
                            }
                            creature.UpdateCardText();
                        }
                    });
                }
            }

            // A creature pushed to zero health is killed here; Verify expects the kill to return
            // no reason string.
            if (IsInPlay(sgame) && !IsAlive)
            {
                var reason = GameSimulator.KillCreature(sgame, this, false);
                XDebug.Verify(reason == null, reason);
            }
        }

        /// <summary>
        /// Adds one ability through the card with an Owner-relation context built from the caller's
        /// game, triggers and value store. A dead creature refuses the ability unless it is marked
        /// GrantToDead; the handler runs only when the card accepted it.
        /// </summary>
        public bool AddAbility(ref SActivationContext activationContext, SCardAbility ability)
        {
            if (!HasCard)
            {
                return false;
            }

            // The creature is both actor and target in this context, whatever the caller's context
            // named.
            var context = new SActivationContext(activationContext.sgame, this, activationContext.triggers, this, Relation.Owner, activationContext.ValueStore);
            var abilityContext = new AddOrRemoveAbilityContext(ref context, this);

            // The context is built before this check, so a refused ability leaves nothing behind.
            if (!ability.GrantToDead && !IsAlive)
            {
                return false;
            }

            if (!scard.AddAbility(ability, ref abilityContext))
            {
                return false;
            }

            OnAddOrRemoveAbilities(ref abilityContext);
            return true;
        }

        /// <summary>
        /// Unlike AddAbility, removal always requires a living creature.
        /// </summary>
        public bool RemoveAbility(ref SActivationContext activationContext, CardAbilityData abilityData, IID sourceIid)
        {
            if (!IsAlive)
            {
                return false;
            }

            var abilityContext = new AddOrRemoveAbilityContext(ref activationContext, this);

            // The card receives the caller's activation context; the ability context built above
            // is the one passed to the handler afterwards.
            if (!scard.RemoveAbility(abilityData, sourceIid, ref activationContext))
            {
                return false;
            }

            OnAddOrRemoveAbilities(ref abilityContext);
            return true;
        }

        /// <summary>
        /// Removes abilities whose flags match the mask through the card, passing the source along,
        /// and runs the handler only when something was removed.
        /// </summary>
        public bool RemoveExpiredAbilities(ref SActivationContext activationContext, SCardAbility.Flags mask, ISEntity source)
        {
            if (!HasCard)
            {
                return false;
            }

            var abilityContext = new AddOrRemoveAbilityContext(ref activationContext, this);

            if (!scard.RemoveExpiredAbilities(ref abilityContext, mask, source))
            {
                return false;
            }

            OnAddOrRemoveAbilities(ref abilityContext);
            return true;
        }

        /// <summary>
        /// Uses the null entity as the source, the form the turn-phase methods call.
        /// </summary>
        public bool RemoveExpiredAbilities(ref SActivationContext context, SCardAbility.Flags mask)
        {
            return RemoveExpiredAbilities(ref context, mask, NullSEntity.Instance);
        }

        /// <summary>
        /// Adds abilities that apply once the creature moves into range and runs the handler only
        /// when the card reports a change.
        /// </summary>
        public bool AddMovingIntoRangeAbilities(ref SActivationContext context)
        {
            if (!HasCard)
            {
                return false;
            }
            var abilityContext = new AddOrRemoveAbilityContext(ref context, this);

            if (!scard.abilities.AddMovingIntoRangeAbilities(ref abilityContext))
            {
                return false;
            }

            OnAddOrRemoveAbilities(ref abilityContext);
            return true;
        }

        /// <summary>
        /// Suppresses the listed abilities from one source, keeping them on the card; the handler
        /// runs only when the card reports a change.
        /// </summary>
        public void SuppressSourcedAbilities(ref SActivationContext activationContext,IID source, HashSet<GUID> abilityGuids)
        {
            if (!HasCard)
            {
                return;
            }

            var context = new AddOrRemoveAbilityContext(ref activationContext, this);

            if (!scard.abilities.SuppressSourcedAbilities(this, source, abilityGuids, ref context))
            {
                return;
            }

            OnAddOrRemoveAbilities(ref context);
        }

        /// <summary>
        /// Lifts the suppression applied by SuppressSourcedAbilities for the same source and
        /// ability ids.
        /// </summary>
        public void UnsuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            if (!HasCard)
            {
                return;
            }

            var context = new AddOrRemoveAbilityContext(ref activationContext, this);

            if (!scard.abilities.UnsuppressSourcedAbilities(this, source, abilityGuids, ref context))
            {
                return;
            }

            OnAddOrRemoveAbilities(ref context);
        }

        /// <summary>
        /// Removes the listed abilities from one source outright.
        /// </summary>
        public void RemoveSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            if (!HasCard)
            {
                return;
            }

            var context = new AddOrRemoveAbilityContext(ref activationContext, this);
            // Makes this creature the actor of the context before removal, whatever actor the
            // caller supplied.
            context.ActivationContext.sactor = this;

            if (!scard.abilities.RemoveSourcedAbilities(this, source, abilityGuids, ref context))
            {
                return;
            }

            OnAddOrRemoveAbilities(ref context);
        }

        /// <summary>
        /// Re-evaluates conditional abilities against current state and runs the handler only when
        /// the card reports a change.
        /// </summary>
        public void UpdateConditionalAbilities(ref SActivationContext activationContext)
        {
            if (!HasCard)
            {
                return;
            }

            var context = new AddOrRemoveAbilityContext(ref activationContext, this);

            if (!scard.abilities.UpdateConditionalAbilities(this, ref context))
            {
                return;
            }

            OnAddOrRemoveAbilities(ref context);
        }

        /// <summary>
        /// Detaches the card from a creature that has left play: requires a card, no Destroyed flag
        /// and not alive, strips in-play abilities, then clears the card so HasCard becomes false.
        /// </summary>
        public void FinalizeRemoveCard(SGame sgame)
        {
            if (!XDebug.Verify(scard != null, "FinalizeRemoveCard failed (no card)"))
            {
                return;
            }

            // Destroyed creatures are refused here, since FinalizeDeath and ReturnFromPlay already
            // handle them.
            if (!XDebug.Verify(!Destroyed && !IsAlive, "FinalizeRemoveCard failed: {0} is destroyed ({1}).", this, Destroyed))
            {
                return;
            }

            // Abilities are removed while the card is still attached, because
            // removeInPlayAbilities goes through scard.
            removeInPlayAbilities(sgame);
            scard = null;
        }

        /// <summary>
        /// Runs the deferred health pass before clearing IsEnteringPlay: while entering play
        /// IsAlive ignores health, so the pass adjusts the pools without killing the creature; once
        /// the flag is cleared a creature left at zero health is killed.
        /// </summary>
        public void FinalizeEnterPlay(ref SActivationContext activationContext)
        {
            if (sgame.TryRemovePendingOnAddRemoveAbilities(Iid))
            {
                ProcessPendingOnAddOrRemoveAbilities(sgame);
            }

            IsEnteringPlay = false;

            if (!IsAlive)
            {
                GameSimulator.KillCreature(activationContext.sgame, this, false);
            }
        }

        /// <summary>
        /// Finishes death or banishment once the creature is out of its lane: it returns while
        /// still in play and when already Destroyed. Without a card it only marks and unregisters
        /// the creature. Otherwise it sends the card to the graveyard unless banishing, presents or
        /// tracks the change, then marks and unregisters the creature, and when banishing also
        /// moves the card to Banished and unregisters it.
        /// </summary>
        public void FinalizeDeath(ref SActivationContext activationContext, bool removeFromPlay)
        {
            var sgame = activationContext.sgame;

            if (!XDebug.Verify(sgame != null))
            {
                return;
            }

            // Death is deferred while the creature still occupies a valid lane; the caller must
            // remove it from the lane first.
            if (IsInPlay(sgame))
            {
                return;
            }

            // A creature whose card was already removed is only marked and unregistered, at most
            // once.
            if (!HasCard)
            {
                if (!Destroyed)
                {
                    Destroyed = true;
                    sgame.RemoveEntity(Iid);
                }
                return;
            }

            // Guards against a second call performing the graveyard move or the presentation
            // again.
            if (Destroyed)
            {
                return;
            }

            var owner = sgame.GetPlayer(OwnerIndex);
            // Banishment skips the graveyard; the card's zone is set to Banished at the end
            // instead.
            if (!removeFromPlay)
            {
                owner.SendCardToGraveyard(sgame, this.SCard);
            }

            if (sgame.IsPresentation)
            {
                XDebug.Log(string.Format("FinalizeDeath:{0}", this));
                using (var presentation = new Presentation("SCreature.FinalizeDeath"))
                {
                    var fadeTime = GlobalSingleton<GameDatabase>.Instance.uiData.GraveyardAddTimeSec;

                    var ownerIndex = owner.Index;

                    var ownerPlayerIid = owner.Iid;
                    var creatureIid = Iid;
                    var cardIid = this.SCard.Iid;
                    var burnState = this.SCard.BurnState;
                    var cardflags = this.SCard.Flags;
                    var cardguid = this.SCard.CardGuid;
                    // The card shown after death receives the unclamped attack and full health,
                    // since MaxHealth is sent as both current and max.
                    var attack = UnclampedAttack;
                    var health = MaxHealth;
                    var abilities = Abilities.Clone();
                    var revealedFlags = sgame.AllPlayersRevealedFlags;

                    // Special case:
                    // If an event causes creature to enter play and then the controlling player fires an ability
                    // that removes or destroys that creature, these actions all occur asynchronously and the presentation
                    // may occur out of order (but the core is always correct).  We want to block the player zone channel
                    // until the destroy/banish FX is completed, to ensure that the CreatureController's exit animation does
                    // not occur.
                    presentation.Block(ownerPlayerIid, PresentationChannel.Graveyard, System.Math.Max(fadeTime - 0.1f, 0), 0.1f);
                
                    // Copy-block the card view reanimation for same reasons above.  Without it there can be rare cases
                    // where there are two banish calls for the same creature and where one comes back with a corresponding reanimate.
                    presentation.Block(cardIid, PresentationChannel.Property, 0, fadeTime);

                    presentation.Sequence(
                        creatureIid, PresentationChannel.Position, 0, fadeTime,
                        () =>
                        {
                            var creature = GameController.Instance.GetObject<Creature>(creatureIid);
                            if (creature != null)
                            {
                                FxRoot fxPrefab;

                                if (removeFromPlay)
                                {
                                    GameController.TrackCard(ownerIndex, ownerIndex, cardIid, cardguid, burnState, cardflags, revealedFlags, CardTracker.TrackedZone.Banished);
                                    creature.SetState(Creature.State.Banished);
                                    creature.RemoveFromGame();

                                    fxPrefab = creature.BanishFxPrefab;
                                }
                                else
                                {
                                    fxPrefab = creature.DeathFxPrefab;

                                    // Since the FX will be removed shortly, swap out the abilities so we don't play
                                    // any off-death FX that the new generic cards may have.
                                    creature.OverwriteAbilities(abilities);
                                    creature.SendToGraveyard();
                                }
                                creature.PlayFxFromPrefab(fxPrefab);
                            }

                            var card = GameController.Instance.GetObject<Card>(cardIid);
                            if (card != null)
                            {
                                card.Attack = attack;
                                card.SetHealth(health, health);
                            }
                        });
                }
            }
            else if (sgame.IsPopulateOnReload)
            {
                SCard card = this.SCard;
                var state = removeFromPlay ? CardTracker.TrackedZone.Banished : CardTracker.TrackedZone.Graveyard;
                GameController.TrackCard(card.owner, card.owner, card.iid, card.cardguid, card.BurnState, card.Flags, sgame.AllPlayersRevealedFlags, state);
            }

            // The creature is marked and unregistered only after the graveyard move and the
            // presentation have been queued.
            this.Destroyed = true;
            sgame.RemoveEntity(this.Iid);
            // Banishing also unregisters the card, which a graveyard death keeps.
            if (removeFromPlay)
            {
                scard.Zone = TargetZone.Banished;
                sgame.RemoveEntity(this.scard.Iid);
            }
        }

        /// <summary>
        /// Recomputes the cached attack from card attack plus the ModifyAttack cache; requires a
        /// card.
        /// </summary>
        private void UpdateAttack()
        {
            attack = this.scard.CardData.attack + this.scard.GetCachedValue(CardEffect.EffectCache.ModifyAttack);
            // Example: base attack 2 with a -3 modifier gives 0, while UnclampedAttack reports -1.
            attack = XMath.Max(0, attack);
        }

        /// <summary>
        /// Uses GUID.Invalid when there is no card, so the text is still produced after
        /// FinalizeRemoveCard.
        /// </summary>
        public override string ToString()
        {
            GUID cardGuid = GUID.Invalid;
            if (SCard != null)
            {
                cardGuid = SCard.Guid;
            }
            return $"SCreature({Name ?? "(null)"}[{cardGuid}])@{Iid.ToString()}";
        }

        /// <summary>
        /// First of two post-load passes: moves the card to InPlay and runs its own first pass,
        /// then verifies the card owner, that no entity already uses this iid, that the controller
        /// matches the loading player's team and that the player's lane holds this creature. Only
        /// after all checks pass does it restore sgame and register the entity; any failure returns
        /// false with sgame unset.
        /// </summary>
        public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer)
        {
            if (!XDebug.Verify(scard != null, "Creature deserialization null scard"))
            {
                return false;
            }

            // The zone is set before the card's own pass runs, so that pass sees the card as in
            // play.
            scard.Zone = TargetZone.InPlay;
            if (!scard.OnAfterJsonDeserialize1Self(sgame, this, sgame.AllPlayersRevealedFlags, sgame.RevealMask(OwnerIndex)))
            {
                return false;
            }

            if (!XDebug.Verify(scard.owner == OwnerIndex, "Creature deserialization card owner mismatch"))
            {
                return false;
            }

            // This check runs before RestoreEntity, so a duplicate iid is caught before it
            // replaces another entity.
            if (!XDebug.Verify(sgame.GetEntity<SEntity>(Iid) == null, "Creature deserialization Iid duplication"))
            {
                return false;
            }

            if (!XDebug.Verify(controller == sgame.GetTeamIndex(splayer.Index), "Creature deserialization controller mismatch"))
            {
                return false;
            }

            // The loading player's own lanes must hold this very creature at its lane index.
            if (!XDebug.Verify(splayer.OwnLanes.GetCreature(lane) == this, "Creature deserialization lane mismatch"))
            {
                return false;
            }

            // The game reference is restored only after every check passed, so properties that
            // read sgame are usable only after a successful first pass.
            this.sgame = sgame;

            sgame.RestoreEntity(Iid, this);

            return true;
        }

        /// <summary>
        /// Second post-load pass; it only forwards to the card's second pass with this creature as
        /// parent.
        /// </summary>
        public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer)
        {
            // ref var makes the local an alias of the field rather than a copy.
            ref var scard = ref this.scard;
            if (!scard.OnAfterJsonDeserialize2Post(sgame, this))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The compound assignment changes only the parameter copy; the new set is returned and the
        /// caller must store it.
        /// </summary>
        static CreatureFlags BitSet(CreatureFlags flags, CreatureFlags flag, bool set)
        {
            if (!set)
            {
                return flags &= ~flag;
            }
            else
            {
                return flags |= flag;
            }
        }


        /// <summary>
        /// Field count of SCreature, computed once when the type is initialized.
        /// </summary>
        private static int fieldCount = Extensions.GetFieldCount(typeof(SCreature));

        /// <summary>
        /// Returns true if this creature is unable to attack because of its X-Defender Can't Attack ability.
        /// </summary>
        public bool DefenderCantAttack
        {
            get
            {
                // Non-defenders are never restricted by this rule.
                if (!IsDefender)
                {
                    return false;
                }

                // Reads the controlling player through the stored game, so it needs sgame to be
                // set.
                var playerIndex = GetPlayerIdx(sgame);

                if (playerIndex < 0)
                {
                    // With no controlling player a defender is treated as unable to attack.
                    return true;
                }

                var player = sgame.GetPlayer(playerIndex);


                // A defender can attack only when its controlling player's abilities carry the
                // DefendersCanAttack tag.
                return !player.Abilities.HasTag(player.CardData, "DefendersCanAttack");
            }
        }

        public bool CanBeHealed
        {
            get
            {
                // Scarred blocks healing before the player is looked up.
                if (HasEffectFlag(CardEffectFlag.Scarred))
                {
                    return false;
                }

                var playerIndex = GetPlayerIdx(sgame);

                if (playerIndex < 0)
                {
                    // With no controlling player the creature counts as healable.
                    return true;
                }

                var player = sgame.GetPlayer(playerIndex);

                // Healing is blocked only when the controlling player has the
                // MinionsWithBlightCantHeal tag and the card's Blight cache is above zero.
                if (player.Abilities.HasTag(player.CardData, "MinionsWithBlightCantHeal") && scard.GetCachedValue(CardEffect.EffectCache.Blight) > 0)
                {
                    return false;
                }

                return true;
            }
        }
    }
}
