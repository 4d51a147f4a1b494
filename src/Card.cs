/*
 * Presents one card in the Unity scene and drives the player's interaction with it, while the game
 * rules live in a separate simulation reached through GameController's SGame and the SCard with
 * the same Iid. Reveal masks, burn state and cached ability values flow from that simulation into
 * the sprites, text fields and tooltips here. Legality is answered by GetCastError and
 * GetBurnError. Dragging moves the card between one-stage casting, two-stage casting and
 * card-wheel targeting, coordinated through ModalStates, TargetingController and DropAction. Each
 * path ends in a GameAction that GamePerformer validates before the card animates and then
 * performs. AnimPath callbacks move the card to its next CardState.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Moona;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec.Ccg;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
/// <summary>
/// HighlightSelector is required because the castable, burning and casting highlights are all
/// toggled through it, and those calls have no null guard.
/// </summary>
[RequireComponent(typeof(HighlightSelector))]
public class Card : BaseCard, ISettingsChangeHandler {
    /// <summary>
    /// These two sprites are handed to CardUtil.SetupColoredCostGems by Setup and RefreshCardText.
    /// </summary>
    public UnityEngine.SpriteRenderer manaGemBackground;
    public UnityEngine.SpriteRenderer manaCostSprite;
    public UnityEngine.SpriteRenderer raritySprite;
    /// <summary>
    /// Written by the CastingCostClear setter. SetupManaCost also tints it by cost change and hides
    /// it for Wild and Event cards.
    /// </summary>
    public TMPro.TextMeshPro manaText;
    public UnityEngine.SpriteRenderer powerEmblem;
    public UnityEngine.SpriteRenderer lifeEmblem;
    /// <summary>
    /// Turned on or off only in SetReveal, from the owner, the live flag and the opponent's reveal
    /// bit.
    /// </summary>
    public UnityEngine.GameObject revealedIcon;
    /// <summary>
    /// Shows the attack value for creatures, but the current/max durability for cards with
    /// HasDurability.
    /// </summary>
    public global::TypogenicText powerText;
    public global::TypogenicText lifeText;
    public UnityEngine.SpriteRenderer factionStripe;
    /// <summary>
    /// Its Interactable flag is recomputed by UpdateBurnButton whenever the burn state or the zoom
    /// detail changes.
    /// </summary>
    public ButtonSprite burnButton;
    public UnityEngine.SpriteRenderer burnRing;
    /// <summary>
    /// Shown while a one-stage cast is threatened (ThreatenCast) and switched off again when that
    /// modal state ends.
    /// </summary>
    public UnityEngine.GameObject OneStageCastingEffect;
    /// <summary>
    /// Covers the face whenever the local player may not see the card (SetHidden). It also receives
    /// the owner's cardback material in SetupCardback.
    /// </summary>
    public UnityEngine.MeshRenderer hiddenFace;

    /// <summary>
    /// GetCastError returns these values, and displayCardDropError passes them to Localization.Get.
    /// The string value, not the constant name, is therefore the localization key.
    /// </summary>
    public const string CastErrorWrongGamePhase = "CastErrorWrongGamePhase";
    public const string CastErrorNotInHand = "CastErrorNotInHand";
    public const string CastErrorOwnerCantPlay = "CastErrorOwnerCantPlay";
    public const string CastErrorAnotherPlayerIsMakingADecision = "AnotherPlayerIsMakingADecision";
    public const string CastErrorNotEnoughMana = "CastErrorNotEnoughMana";
    public const string CastErrorNotEnoughGems = "CastErrorNotEnoughGems";
    public const string CastErrorNotEnoughManaAndGems = "CastErrorNotEnoughManaAndGems";
    public const string CastErrorPendingCast = "CastErrorPendingCast";
    public const string CastErrorNoTargets = "CastErrorNoTargets";
    public const string CastErrorNoOpenLanes = "CastErrorNoOpenLanes";

    /// <summary>
    /// Maximum rendered height of the tag line. When updateType finds its text taller than this, it
    /// drops leading tags until the text fits.
    /// </summary>
    public const float TypeTextMax = 16f;

    /// <summary>
    /// Visual slot in the hand that the card occupied before a drag or play animation took it out.
    /// SnapBackToHand reinserts the card at this index.
    /// </summary>
    private int restoreCardIdx;
    /// <summary>
    /// Swinging prop spawned in OnBeginDrag and destroyed in OnEndDrag. OnDrag keeps its gravity
    /// aligned with the drag plane.
    /// </summary>
    private Dangly dangly;

    /// <summary>
    /// Backing field for CastingCostClear. It also serves as the default intensity for card
    /// effects.
    /// </summary>
    private int castingCostClear;
    /// <summary>
    /// Bitmask of player indices that may see this card. It is tested with SPlayer.IsRevealed and
    /// Player.IsRevealedToLocalPlayer.
    /// </summary>
    private uint revealed;
    /// <summary>
    /// Separate bitmask deciding which players see through stealth. RevealedAndRevealedStealthFlags
    /// intersects it with the plain reveal mask.
    /// </summary>
    private uint revealedStealth;
    /// <summary>
    /// Remembered across SetReveal calls, because a null showIcon argument keeps the previous
    /// value.
    /// </summary>
    private bool showRevealIcon;
    /// <summary>
    /// At most one threaten effect exists at a time. ThreatenBurn creates it only while the field
    /// is null, and stopBurnThreatenFx stops it and nulls the field.
    /// </summary>
    private FxRoot burnThreatenFx;
    private BurnState burnState;

    private bool isSelectedInHand;

    /// <summary>
    /// Every card shares the size configured in the UI data.
    /// </summary>
    public override Vector3 CardSize {
        get { return GameDatabase.UiData.CardSize; }
    }

    /// <summary>
    /// Full-art cards use their own art aspect ratio, so their art fills a differently shaped
    /// region.
    /// </summary>
    public override float ArtInverseAspectRatio {
        get {
            return IsFullArt
                ? GameDatabase.UiData.CardFullArtInverseAspectRatio
                : GameDatabase.UiData.CardArtInverseAspectRatio;
        }
    }

    /// <summary>
    /// GetComponentInParent searches upward from the logical container and includes that object
    /// itself. The result is null when the container is not under a Lane, for example while the
    /// card is in hand.
    /// </summary>
    public Lane GetLane() {
        return LogicalContainer.transform.GetComponentInParent<Lane>();
    }

    /// <summary>
    /// OnEndDrag invokes this once when a drag ends and then clears it. A null value makes
    /// OnEndDrag send the card back to the hand instead.
    /// </summary>
    public Action<Card> DropAction {get;set;}

    /// <summary>
    /// The setter writes the text on every assignment, even an unchanged one, so the display can be
    /// forced to resync.
    /// </summary>
    public int CastingCostClear {
        get { return castingCostClear; }
        set {
            castingCostClear = value;
            if (manaText != null) {
                manaText.text = value.ToString();
            }
        }
    }

    private bool overflowTags = false;

    /// <summary>
    /// The burn gem shows only while the burn state is Available and the card is burnable at all.
    /// </summary>
    public bool HasBurnGem {
        get { return BurnState == BurnState.Available && IsBurnable; }
    }

    public bool IsPawn {
        get { return CardData != null && CardData.Pawn; }
    }

    /// <summary>
    /// Even a card whose data allows burning becomes unburnable while an effect grants
    /// CastingCostNoGems.
    /// </summary>
    public bool IsBurnable {
        get {
            return CardData != null && CardData.IsBurnable &&
                   !HasEffectFlag(CardEffectFlag.CastingCostNoGems);
        }
    }

    /// <summary>
    /// The card counts as ephemeral either because its data marks it as a pawn or because an effect
    /// grants the Pawn flag. Burn uses this value to choose banishing over returning the card to
    /// the library.
    /// </summary>
    public bool IsEphemeral {
        get { return IsPawn || HasEffectFlag(CardEffectFlag.Pawn); }
    }

    public override bool HasStealthAndIdentityHidden {
        get { return GetHasStealthAndIdentityHidden(CardData, Abilities, revealedStealth); }
    }

    /// <summary>
    /// Static so the answer can be computed from raw data without a Card instance. The result is
    /// false when the effective flags lack Stealth. Otherwise it is true unless the local player's
    /// bit is set in revealedStealth.
    /// </summary>
    public static bool GetHasStealthAndIdentityHidden(
        CardData carddata, SAbilities abilities, uint revealedStealth) {
        if (!abilities.GetEffectFlags(carddata).HasFlags(CardEffectFlag.Stealth)) {
            return false;
        }
        return !Player.IsRevealedToLocalPlayer(revealedStealth);
    }

    /// <summary>
    /// True only when every bit in AllPlayersRevealedFlags is also set in revealed. Example: flags
    /// 0b011 and revealed 0b111 give 0b011, so true. With revealed 0b001 the masked value is 0b001,
    /// so false. A zero flag set always yields true.
    /// </summary>
    public bool IsRevealedToAll(SGame sgame) {
        uint flags = sgame.AllPlayersRevealedFlags;
        return (flags & revealed) == flags;
    }

    public bool HasBrokenStealth { get; set; }

    /// <summary>
    /// The text is refreshed only when the value changes. UpdateAttackDefense assigns through this
    /// setter.
    /// </summary>
    public int Attack {
        get { return attack; }
        set {
            if (attack != value) {
                attack = value;
                updateAttackText();
            }
        }
    }

    /// <summary>
    /// Read-only here. SetHealth and SetDurability write the underlying field and refresh the
    /// matching text.
    /// </summary>
    public int Health {
        get { return health; }
    }

    /// <summary>
    /// UpdateBurnButton runs only when the state changes. Init still calls UpdateBurnButton
    /// explicitly, because an unchanged state would not refresh it.
    /// </summary>
    public BurnState BurnState {
        get { return burnState; }
        set {
            if (burnState != value) {
                burnState = value;
                UpdateBurnButton();
            }
        }
    }

    /// <summary>
    /// Set by AddDrawBurntFx and cleared by DestroyDrawBurntFx when the card settles idle in the
    /// hand.
    /// </summary>
    public FxRoot DrawBurntFx { get; private set; }

    /// <summary>
    /// Each of these predicates compares the single state field, so at most one of them is true at
    /// any moment.
    /// </summary>
    public bool Drawing {
        get { return state == CardState.Drawing; }
    }

    public bool IdleInHand {
        get { return state == CardState.IdleInHand; }
    }

    public bool Adjusting {
        get { return state == CardState.Adjusting; }
    }

    public bool SnapToHand {
        get { return state == CardState.SnapToHand; }
    }

    public bool Dragging {
        get { return state == CardState.Dragging; }
    }

    public bool Burning {
        get { return state == CardState.Burning; }
    }

    public bool Casting {
        get { return state == CardState.Casting; }
    }

    public bool PendingCast {
        get { return state == CardState.PendingCast; }
    }

    public bool IdleInGraveyard {
        get { return state == CardState.IdleInGraveyard; }
    }

    public bool IdleInLibrary {
        get { return state == CardState.IdleInLibrary; }
    }

    public bool CardWheel {
        get { return state == CardState.CardWheel; }
    }

    public bool DisplayOnly {
        get { return state == CardState.DisplayOnly; }
    }

    public bool Animating {
        get { return state == CardState.Animating; }
    }

    /// <summary>
    /// Only a creature on the board has action counts to show in its tooltip. Any other container
    /// reports zero.
    /// </summary>
    protected override ushort StandardActions {
        get {
            Creature creature = LogicalContainer as Creature;
            return creature == null ? (ushort)0 : creature.StandardActionsForTooltip;
        }
    }

    /// <summary>
    /// Same rule as StandardActions: zero unless the logical container is a Creature.
    /// </summary>
    protected override ushort MoveActions {
        get {
            Creature creature = LogicalContainer as Creature;
            return creature == null ? (ushort)0 : creature.MoveActionsForTooltip;
        }
    }

    /// <summary>
    /// Uses the logical container, not the visual one. A card animating toward a cast target still
    /// counts as in hand until its logical container changes.
    /// </summary>
    public bool IsInHand {
        get { return LogicalContainer is Hand; }
    }

    /// <summary>
    /// States in which the hand layout may reposition the card. Adjust returns early in any other
    /// state, so a card that is being dragged, cast or burned is never pulled back.
    /// </summary>
    public bool CanAdjust {
        get {
            return state == CardState.None || IdleInHand || Drawing || Unzooming ||
                   Adjusting || SnapToHand;
        }
    }

    /// <summary>
    /// The checks run left to right and stop at the first false one, so a missing GameController or
    /// CardWheel yields false without an exception.
    /// </summary>
    public bool IsInCardWheel() {
        return
            SceneSingleton<GameController>.IsInstantiated &&
            SceneSingleton<GameController>.Instance.CardWheel != null &&
            SceneSingleton<GameController>.Instance.CardWheel.IsActive &&
            SceneSingleton<GameController>.Instance.CardWheel.IsInCardWheel(this);
    }

    /// <summary>
    /// Settings changes reuse the reveal refresh, with no entity and no change of tracked zone.
    /// </summary>
    public void OnSettingsChange() {
        OnRevealChanged(null, CardTracker.TrackedZone.NoChange);
    }

    /// <summary>
    /// Owner is tested first because every later term dereferences it. The tutorial check comes
    /// last and can veto an otherwise legal burn.
    /// </summary>
    public bool CanBeBurned() {
        return
            Owner != null &&
            GameController.CanPerformNormalTurnActions(Owner.Index) &&
            IsInHand &&
            Owner.CanBurn &&
            HasBurnGem &&
            TutorialController.CanBurn(this);
    }

    /// <summary>
    /// Returns a localized message for the first failing check, or null when none fails. Unlike
    /// CanBeBurned, it dereferences Owner without a null check and adds a gem-capacity check that
    /// applies only to non-Clear burn types.
    /// </summary>
    public string GetBurnError() {
        if (!GameController.CanPerformNormalTurnActions(Owner.Index)) {
            return Localization.Get("ErrorBurnTurn");
        }

        if (!Owner.CanAddManaGem && this.CardData.burn != ManaType.Clear) {
            return Localization.Get("ErrorBurnMax");
        }

        if (!Owner.CanBurn) {
            return Localization.Get("ErrorBurnNotAvailable");
        }

        switch (this.BurnState) {
            case BurnState.Available:
                break;
            case BurnState.Burned:
                return Localization.Get("ErrorBurnCardBurned");
            case BurnState.Unburnable:
                return Localization.Get("ErrorBurnCardUnburnable");
            default:
                // An unknown burn state is reported through XDebug.Verify and then falls through,
                // so the method returns null.
                XDebug.Verify(false, "Unhandled burn state: {0}", this.BurnState);
                break;
        }

        return null;
    }

    /// <summary>
    /// A tutorial may forbid a cast that the rules allow. Both conditions must hold for the card to
    /// count as castable.
    /// </summary>
    public bool CanBeCast() {
        return GetCastError() == null &&
               TutorialController.CanCast(this);
    }

    /// <summary>
    /// Returns a cast-error key, or null when the card can be cast. Checks run in this order: game
    /// and turn state, phase or normal-turn permission, being in hand, cost, pending cast, then
    /// per-type target and lane checks. The first failure wins, and the method sets
    /// sgame.ActingPlayer as a side effect.
    /// </summary>
    public string GetCastError() {
        if (!GameController.IsGameValid
            || !SceneSingleton<GameController>.Instance.HasTurnBegun) {
            return CastErrorOwnerCantPlay;
        }

        SGame sgame = SceneSingleton<GameController>.Instance.SGame;
        PhaseState phaseState = SceneSingleton<GameController>.Instance.SGame.CurrentPhaseState;
        // When the simulation has a phase state, that state alone decides turn permission. The
        // normal-turn check applies only when there is no phase state.
        if (phaseState != null) {
            SCard scard = sgame.GetEntity<SCard>(Iid);
            // No simulation entity for this card means it cannot be cast through the phase state.
            if (scard == null) {
                return CastErrorOwnerCantPlay;
            }

            CastError cardError = phaseState.CanPlayCard(
                SceneSingleton<GameController>.Instance.SGame, scard);
            switch (cardError) {
                case CastError.None:
                    break;
                case CastError.InternalError:
                    return "InternalError";
                case CastError.AnotherPlayerIsMakingADecision:
                    return CastErrorAnotherPlayerIsMakingADecision;
                case CastError.OwnerCantPlay:
                    return CastErrorOwnerCantPlay;
                // Any CastError not listed above is logged and reported as the generic internal
                // error key.
                default:
                    XDebug.LogWarning(string.Format("Unhandled cast error: {0}", cardError));
                    return "InternalError";
            }
        } else if (!GameController.CanPerformNormalTurnActions(Owner.Index)) {
            return CastErrorOwnerCantPlay;
        }

        if (!IsInHand) {
            return CastErrorNotInHand;
        }

        // The result is a flag value, so both shortfalls together equal the bitwise OR checked
        // below.
        Player.ECanPayCastingCost canPayCastingCostResult = Owner.CanPayCastingCostSpecific(this);
        if (canPayCastingCostResult != Player.ECanPayCastingCost.CanCast) {
            // NotEnoughMana and NotEnoughGems are flags, so both together are tested as the
            // combined value. Any other non-CanCast result maps to OwnerCantPlay.
            if (canPayCastingCostResult == Player.ECanPayCastingCost.NotEnoughMana) {
                return CastErrorNotEnoughMana;
            } else if (canPayCastingCostResult == Player.ECanPayCastingCost.NotEnoughGems) {
                return CastErrorNotEnoughGems;
            } else if (canPayCastingCostResult ==
                       (Player.ECanPayCastingCost.NotEnoughMana |
                        Player.ECanPayCastingCost.NotEnoughGems)) {
                return CastErrorNotEnoughManaAndGems;
            } else {
                return CastErrorOwnerCantPlay;
            }
        }

        // Tested after the cost check, so a pending card that also cannot pay reports the cost
        // error first.
        if (PendingCast) {
            return CastErrorPendingCast;
        }

        // The acting player is set to the owner before the target and condition queries below, and
        // it stays set after the method returns.
        sgame.ActingPlayer = Owner.Index;
        switch (this.CardData.type) {
            case CardType.Spell:
            // A spell or item needs its cast trigger and at least one valid target. A null or
            // empty target list gives CastErrorNoTargets.
            case CardType.Item: {
                SCard scard = sgame.GetEntity<SCard>(Iid);
                Trigger trigCast;
                if (!this.CardData.TryGetCastSpellOrItemTrigger(out trigCast)) {
                    return "InternalError";
                }
                var validTargets = sgame.GetTargets(scard, trigCast);
                if (validTargets == null || !validTargets.Any()) {
                    return CastErrorNoTargets;
                }
            }
            break;
            // Each lane is scanned once. validLane becomes true at the first lane that is empty or
            // holds a creature this card can clobber. validTarget becomes true at the first lane
            // whose entity satisfies the cast condition. Once a flag is true it is not evaluated
            // again. Example: lane 0 holds an unclobberable creature and lane 1 is empty, so
            // validLane is set at i = 1.
            case CardType.Creature: {
                SPlayer splayer = sgame.GetPlayer(PlayerIdx);
                STeam team = splayer.Team;
                SCard scard = sgame.GetEntity<SCard>(Iid);
                bool validLane = false, validTarget = false;
                // If the player, team or card is missing, Verify logs a failure, the loop is
                // skipped, both flags stay false and the lane error is returned.
                if (XDebug.Verify(splayer != null && team != null && scard != null)) {
                    for (int i = 0; i < team.lanes.Count; ++i) {
                        if (!validLane) {
                            SCreature creature = team.GetCreatureFromLane(i);
                            if (creature == null || scard.CanClobber(creature)) {
                                validLane = true;
                            }
                        }

                        if (!validTarget) {
                            SActivationContext context =
                                new SActivationContext(
                                    sgame, scard, Trigger.Summon, team.GetLaneEntity(i));
                            validTarget |=
                                CardAbilityData.EvaluateConditionEval(
                                    scard.CardData?.CastConditionEval, ref context);
                        }
                    }
                }
                // The lane check comes before the target check, so a card with neither reports
                // CastErrorNoOpenLanes.
                if (!validLane) {
                    return CastErrorNoOpenLanes;
                }
                if (!validTarget) {
                    return CastErrorNoTargets;
                }
            }
            break;
            // Same scan as for creatures, but lane occupancy is judged by the lane's enchantment
            // slot.
            case CardType.LaneEnchantment: {
                SPlayer splayer = sgame.GetPlayer(PlayerIdx);
                STeam team = splayer.Team;
                SCard scard = sgame.GetEntity<SCard>(Iid);
                bool validLane = false, validTarget = false;
                if (XDebug.Verify(splayer != null && team != null && scard != null)) {
                    for (int i = 0; i < team.lanes.Count; ++i) {
                        if (!validLane) {
                            SLaneEnchantment enchantment = team.GetEnchantmentFromLane(i);
                            if (enchantment == null || scard.CanClobber(enchantment)) {
                                validLane = true;
                            }
                        }

                        if (!validTarget) {
                            SActivationContext context =
                                new SActivationContext(
                                    sgame, scard, Trigger.Summon, team.GetLaneEntity(i));
                            validTarget |=
                                CardAbilityData.EvaluateConditionEval(
                                    scard.CardData?.CastConditionEval, ref context);
                        }
                    }
                }
                if (!validLane) {
                    return CastErrorNoOpenLanes;
                }
                if (!validTarget) {
                    return CastErrorNoTargets;
                }
            }
            break;
            // Artifacts, brands, player cards and events need no further checks here.
            case CardType.Artifact: {
            }
            break;
            case CardType.Brand:
            case CardType.Player:
            case CardType.Event: {
            }
            break;
            // Any card type not listed above returns this literal text as the error.
            default:
                return "Internal error";
        }

        return null;
    }

    /// <summary>
    /// A card can be picked up only while it rests or settles in the hand, its owner's UI is
    /// enabled and no targeting is in progress.
    /// </summary>
    public bool IsDraggable {
        get {
            return (IdleInHand || Adjusting) && Owner.IsUiEnabled &&
                   !ModalStates.Instance.IsActive(ModalState.Targeting);
        }
    }

    /// <summary>
    /// Guards against leaving the Dragging state while the hand still considers this card dragged.
    /// That case is logged with the modal stack, then the hand drag is cancelled and the drag and
    /// one-stage modal states are cleared before the base class changes state.
    /// </summary>
    public override void SetState(CardState newState) {
        if (Dragging && VisualContainer is Hand && ((Hand)VisualContainer).IsDraggingCard) {
            XDebug.LogError(string.Format(
                                "Card.SetState {0} called while Hand.IsDragging. This could be the source " +
                                "of hand lockups. Please inspect call stack. Modal state stack: {1}",
                                newState,
                                ModalStates.Instance.DebugPrintStack()));

            Owner.Hand.CancelDragCard();
            ModalStates.Instance.Clear(ModalState.CardDragging);
            ModalStates.Instance.Clear(ModalState.OneStageCast);
        }

        base.SetState(newState);
    }

    /// <summary>
    /// Display-only cards report themselves as visible, so the reveal refresh must run again after
    /// the base switches the mode.
    /// </summary>
    public override void SetDisplayOnly(ISEntity entity = null) {
        base.SetDisplayOnly(entity);
        OnRevealChanged(entity);
    }

    /// <summary>
    /// A null player counts as not revealed.
    /// </summary>
    public bool IsRevealed(Player player) {
        return player != null && IsRevealed(player.Index);
    }

    /// <summary>
    /// Tests the player's bit in the plain reveal mask, ignoring the stealth mask.
    /// </summary>
    public bool IsRevealed(int index) {
        return SPlayer.IsRevealed(revealed, index);
    }

    public uint RevealedFlags {
        get { return revealed; }
    }

    public uint RevealedStealthFlags {
        get { return revealedStealth; }
    }

    /// <summary>
    /// Bits present in both masks. Example: 0b101 &amp; 0b110 = 0b100. This combined value is what
    /// CardTracker receives.
    /// </summary>
    public uint RevealedAndRevealedStealthFlags {
        get { return revealed & revealedStealth; }
    }

    /// <summary>
    /// Display-only cards skip the reveal mask entirely, so galleries and previews always show
    /// their face.
    /// </summary>
    public override bool IsVisible {
        get {
            if (DisplayOnly) {
                return true;
            }
            return Player.IsRevealedToLocalPlayer(revealed);
        }
    }

    /// <summary>
    /// Stores both masks, then refreshes every visual that depends on visibility. The reveal icon
    /// is shown when showRevealIcon is set, the opponent of the owner has the reveal bit, and
    /// either the game is not live or the owner is the local player.
    /// </summary>
    public void SetReveal(uint revealed, uint revealedStealth, bool? showIcon = null,
                          ISEntity entity = null, CardTracker.TrackedZone zone = CardTracker.TrackedZone.NoChange) {
        this.revealed = revealed;
        this.revealedStealth = revealedStealth;
        this.showRevealIcon = showIcon ?? this.showRevealIcon;
        OnRevealChanged(entity, zone);
        if (revealedIcon != null) {
            bool enableReveal = false;
            if (SceneSingleton<GameController>.IsInstantiated && Owner != null && showRevealIcon) {
                enableReveal = (!SceneSingleton<GameController>.Instance.IsLive ||
                                Owner == SceneSingleton<GameController>.Instance.LocalPlayer) &&
                               IsRevealed(
                                   SceneSingleton<GameController>.Instance.
                                       GetOppositePlayer(Owner.Index));
            }
            revealedIcon.SetActive(enableReveal);
        }
    }

    /// <summary>
    /// Recomputes everything that depends on visibility. The hidden face is set first, then stats,
    /// rarity, cost, art, tags, text and face. CardDataOrStealthCardData feeds the rarity, art and
    /// burn-color setup. The card is reported to CardTracker only when a GameController exists and
    /// both the Iid and the GUID are valid.
    /// </summary>
    private void OnRevealChanged(ISEntity entity = null,
                                 CardTracker.TrackedZone zone = CardTracker.TrackedZone.NoChange) {
        SetHidden(!IsVisible);

        CardData carddata = CardDataOrStealthCardData;
        updateAttackText();
        updateHealthText();
        SetupRarity(carddata);
        SetupManaCost();
        SetupArt(carddata, entity, false);
        RebuildDisplayTags();
        UpdateText(entity);
        UpdateFaceActive();

        CardUtil.
            SetupBurnColor(
                carddata, factionStripe, burnRing, Blank, nameText, manaText, IsBurnable,
                BurnState, carddata.IsFullArt, IsPhantom, HasStealthAndIdentityHidden);

        if (SceneSingleton<GameController>.IsInstantiated &&
            Iid != IID.Invalid && CardGuid != GUID.Invalid) {
            SceneSingleton<GameController>.Instance.CardTracker.TrackCard(
                Owner.Index, PlayerIdx, Iid, CardGuid, BurnState, CardFlags,
                RevealedAndRevealedStealthFlags, zone);
        }
    }

    /// <summary>
    /// False when the client has no collection loaded, or when it holds zero copies of this GUID.
    /// </summary>
    public override bool IsOwned {
        get {
            CardCollection cards = GlobalSingleton<ClientController>.Instance.Collection;
            return cards != null && cards.GetCardCount(CardGuid) != 0;
        }
    }

    /// <summary>
    /// Unity calls this. The shared setup lives in awake.
    /// </summary>
    public void Awake() {
        awake();
    }

    /// <summary>
    /// Lightweight init with no card data, no flags, and the card not added to the game.
    /// </summary>
    public void Init(IID iid, int playerIdx) {
        Init(iid, null, playerIdx, CardFlags.None, false);
    }

    /// <summary>
    /// After the base Init, the burn state goes through the property setter, then the reveal masks
    /// are stored. UpdateBurnButton runs again because the setter skips an unchanged value. Setup
    /// runs last and applies the stored masks through SetReveal. cardData must not be null, because
    /// its Energy is read immediately.
    /// </summary>
    public void Init(
        IID iid, CardData cardData, BurnState burnState, int playerIndex, CardFlags flags,
        uint revealed, uint revealedStealth, bool showRevealIcon = false, bool addToGame = true) {
        Init(iid, cardData, playerIndex, flags, addToGame);

        Energy = cardData.Energy;
        BurnState = burnState;
        this.revealed = revealed;
        this.revealedStealth = revealedStealth;
        this.showRevealIcon = showRevealIcon;

        UpdateBurnButton();
        Setup();
    }

    /// <summary>
    /// Restores pooled defaults. attack, health and maxhealth return to -1, the value the fields
    /// start with.
    /// </summary>
    public override void Clear() {
        base.Clear();

        Energy = 0;
        BurnState = BurnState.Available;
        castingCostClear = 0;
        revealed = 0;
        revealedStealth = 0;
        showRevealIcon = false;
        attack = -1;
        health = -1;
        maxhealth = -1;
        overflowTags = false;
        DisplayTags = null;
        HasBrokenStealth = false;
    }

    /// <summary>
    /// Event cards use the depletion prefab and full-art cards use the CardEx prefab. Null data or
    /// a missing prefab fails its Verify and keeps the standard card prefab.
    /// </summary>
    public static Card Instantiate(CardData carddata) {
        Card cardprefab = GlobalSingleton<GameDatabase>.Instance.prefabs.card;
        if (XDebug.Verify(carddata != null)) {
            if (carddata.type == CardType.Event &&
                XDebug.Verify(GlobalSingleton<GameDatabase>.Instance.prefabs.
                              DepletionCard != null)) {
                cardprefab = GlobalSingleton<GameDatabase>.Instance.prefabs.DepletionCard;
            } else if (carddata.IsFullArt) {
                if (XDebug.Verify(
                        GlobalSingleton<GameDatabase>.Instance.prefabs.CardEx != null)) {
                    cardprefab = GlobalSingleton<GameDatabase>.Instance.prefabs.CardEx;
                }
            }
        }

        return UnityEngine.Object.Instantiate(cardprefab);
    }

    protected override void OnEnable() {
        base.OnEnable();
    }

    protected override void OnDisable() {
        base.OnDisable();
    }

    /// <summary>
    /// Skipped while the application quits or when no GameController exists, because every cleanup
    /// step below touches scene singletons.
    /// </summary>
    public void OnDestroy() {
        if (ClientController.HasApplicationQuit ||
            SceneSingleton<GameController>.Instance == null) {
            return;
        }

        CardTooltipCollection.Hide(gameObject);
        DestroyPlaceholder();
        stopBurnThreatenFx();
        CancelDrag();
        onDestroy();
    }

    /// <summary>
    /// When SetContainerZoomAware reports true, the card only receives a BanishContainer as its
    /// logical container, and this method neither animates nor banishes it. Otherwise the card
    /// flies to the owner's banish target (the library variant if fromLibrary) and BanishFromGame
    /// runs when the path finishes.
    /// </summary>
    public void AnimateBanishFromGame(
        bool fromLibrary = false, SCardAbility[] abilities = null) {
        if (!XDebug.Verify(gameObject != null)) {
            return;
        }

        SetActive(true);
        if (SetContainerZoomAware(null)) {
            SetLogicalContainer(new BanishContainer());
            return;
        }

        BeginAnimating();
        if (abilities != null) {
            AddAbilities(abilities);
        }

        Transform dest = Owner != null
            ? (fromLibrary ? Owner.BanishLibraryCardTarget : Owner.BanishTarget)
            : null;
        // Without an owner or a banish target, the card animates to its own transform, which is a
        // move of zero length before banishing.
        if (!XDebug.Verify(dest != null)) {
            dest = transform;
        }
        AnimPath.Animate(
            gameObject, new AnimPath.Node[] {
                new AnimPath.Node(dest.position, dest.rotation,
                GameDatabase.UiData.ShowPlayedCardTime),
            },
            delegate { BanishFromGame(); });
    }

    /// <summary>
    /// Plays the banish effect, records the card as banished and revealed to all players, and then
    /// removes it.
    /// </summary>
    public void BanishFromGame() {
        if (!GameController.IsActive) return;

        PlayFxFromPrefab(
            GlobalSingleton<GameDatabase>.Instance.prefabs.CardBanishFxDefault);

        GameController.TrackCard(
            OwnerIndex, OwnerIndex, Iid, CardGuid, BurnState, CardFlags,
            SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags,
            CardTracker.TrackedZone.Banished);
        RemoveFromGame();
    }

    /// <summary>
    /// Marking the Iid as pending destruction and cancelling its casting arrows happens before the
    /// zoom check, so both apply even when the zoom-aware branch returns early. Otherwise the card
    /// is unselected for every player, switched to PendingDestruction and handed to the controller
    /// to destroy.
    /// </summary>
    public void RemoveFromGame() {
        if (Iid != IID.Invalid) {
            SceneSingleton<GameController>.Instance.PendingDestruction.Add(Iid);
            SceneSingleton<TargetingController>.Instance.CancelCastingArrows(Iid);
        }

        if (SetContainerZoomAware(null)) {
            SetLogicalContainer(new BanishContainer());
            return;
        }

        SelectionController.AllPlayersUnselect(this);
        SetState(CardState.PendingDestruction);
        SceneSingleton<GameController>.Instance.ScheduleForDestruction(gameObject);
    }

    /// <summary>
    /// A zoom-locked card is unzoomed and the gallery modal is cleared first, so the cast or burn
    /// animation starts from the normal layout.
    /// </summary>
    public void PrepareToCastOrBurn() {
        if (ZoomLocked) {
            ModalStates.Instance.Clear(ModalState.Gallery);
            this.Unzoom();
        }
    }

    /// <summary>
    /// Builds the full visual state from the card data. DisplayTags are rebuilt before base.Setup
    /// runs. The method ends with SetReveal, which calls OnRevealChanged, so several setups
    /// (rarity, mana cost, burn color) run twice per Setup.
    /// </summary>
    public override void Setup(ISEntity entity = null) {
        CardData carddata = CardDataOrStealthCardData;
        if (carddata != null) {
            RebuildDisplayTags();
        }

        base.Setup(entity);
        if (carddata != null) {
            SetupRarity(carddata);
            SetupAttackDefense(carddata);
            SetupManaCost();

            CardUtil.
                SetupColoredCostGems(
                    CardData, Abilities, manaCostSprite, manaGemBackground,
                    GalleryButton?.transform);

            bool isFullArt = carddata.IsFullArt;
            CardUtil.
                SetupBurnColor(
                    CardData, factionStripe, burnRing, Blank, nameText, manaText, IsBurnable,
                    BurnState, isFullArt, IsPhantom, HasStealthAndIdentityHidden);
            SetupCardback();
        }

        SetReveal(
            revealed, revealedStealth, showRevealIcon, entity, CardTracker.TrackedZone.NoChange);
    }

    /// <summary>
    /// Both the back mesh and the hidden-face cover get the owner's cardback. Cards without a
    /// player index or owner setup data keep their current materials.
    /// </summary>
    private void SetupCardback() {
        if (PlayerIdx != -1 && Owner != null && Owner.SetupData != null) {
            CardUtil.SetupCardback(Owner.SetupData.cardback, backMesh);
            CardUtil.SetupCardback(Owner.SetupData.cardback, hiddenFace);
        }
    }

    /// <summary>
    /// A hidden stealth card shows the stealth rarity symbol, so its real rarity stays secret.
    /// Otherwise the symbol is picked by the rarity enum value used as an index.
    /// </summary>
    private void SetupRarity(CardData carddata) {
        if (raritySprite != null) {
            Sprite raritySprite;
            if (HasStealthAndIdentityHidden) {
                raritySprite = GameDatabase.UiData.raritySymbolStealth;
            } else {
                raritySprite = GameDatabase.UiData.raritySymbols[(int)carddata.rarity];
            }

            if (XDebug.Verify(raritySprite != null)) {
                this.raritySprite.sprite = raritySprite;
            }
        }
    }

    /// <summary>
    /// The wrapper lets the shared text builder read this card's HasBrokenStealth.
    /// </summary>
    public override IBuildCardTextData GetBuildCardTextData() {
        return new BuildCardTextDataCard(this);
    }

    /// <summary>
    /// Fits the tag line into TypeTextMax by dropping tags from the front. Example: tags A, B, C.
    /// With i = 0 the text "A B C" is too tall, so overflowTags becomes true. With i = 1 the text
    /// "B C..." fits and the loop stops. If no variant fits, the last attempt (the final tag plus
    /// "...") stays shown.
    /// </summary>
    protected override void updateType() {
        overflowTags = false;
        if (DisplayTags == null || DisplayTags.Count == 0) {
            typeText.Text = "";
        } else {
            var strb = new StringBuilder();
            for (int i = 0; i < DisplayTags.Count; ++i) {
                typeText.Text = generateTypeString(strb, i);

                float unused, height;
                typeText.ComputeTypogenicTextSize(out unused, out height);
                if (height <= TypeTextMax) {
                    break;
                }
                overflowTags = true;
            }
        }
    }

    // gets a nice string representing the tag list
    private string generateTypeString(StringBuilder strb, int skip = 0) {
        // Localizes each tag from index skip onward and joins the results with single spaces. Tags
        // that localize to empty are left out. When skip > 0, "..." is appended even if nothing
        // remains to show. The StringBuilder is cleared first so callers can reuse one.
        strb.Clear();
        if (DisplayTags != null) {
            for (int i = skip; i < DisplayTags.Count; ++i) {
                string typestr = Localization.Get(DisplayTags[i]);
                if (!string.IsNullOrEmpty(typestr)) {
                    if (strb.Length > 0) {
                        strb.Append(" ");
                    }
                    strb.Append(typestr);
                }
            }
            if (skip > 0) {
                strb.Append("...");
            }
        }
        return strb.ToString();
    }

    /// <summary>
    /// Whether the card was selected when Adjust last ran. A difference from the current selection
    /// makes Adjust use the selection timing and curve.
    /// </summary>
    private bool isSelectedDuringAdjust;

    /// <summary>
    /// Localization keys shown on the type line. The list is null until RebuildDisplayTags first
    /// runs.
    /// </summary>
    private List<string> DisplayTags = null;

    /// <summary>
    /// Works in two modes. With null tooltips it only answers whether any custom tooltip would be
    /// produced, using the same conditions as the build mode. With a collection it creates those
    /// tooltips and returns true. Both modes look at overflow text, overflow tags, blight, revealed
    /// modifiers, suppressed flags and the DefendersCanAttack tag.
    /// </summary>
    public override bool HasOrAddCustomTooltips(CardTooltipCollection tooltips) {
        var blight = CardAbilityDatabase.Instance.BlightModifier;
        SAbilities abilities;

        if (tooltips == null) {
            if (!string.IsNullOrEmpty(OverflowCardText)) {
                return true;
            }

            if (overflowTags) {
                return true;
            }

            abilities = Abilities;
            // Abilities without an override carry no extra modifiers, so the ability scan is
            // skipped.
            if (abilities.HasOverride) {
                abilities = Abilities;
                foreach (var ability in abilities.GetAbilities(CardData)) {
                    if (!ability.IsAlive) {
                        continue;
                    }

                    if (ability.Data == blight) {
                        return true;
                    }

                    // A modifier counts only if it is alive, comes from a card, is not a base
                    // ability, has a description, is revealed locally, and is not the suppression
                    // description. Suppression is judged separately below.
                    if (ability.CardGuid != GUID.Invalid && // if not a modifier for this card
                        ability.IsNonBase &&
                        !string.IsNullOrEmpty(ability.Data.ModifierDesc) &&
                        Player.IsAbilityRevealedToLocalPlayer(ability) &&
                        ability.Data.ModifierDesc != "mod_suppress") {
                        return true;
                    }
                }
                abilities = Abilities;
                if (abilities.HasOverride) {
                    abilities = Abilities;
                    // Suppression matters only when it hits a flag the card actually had before
                    // suppression.
                    var cardEffectFlags = abilities.GetPreSuppressionEffectFlags(CardData);
                    abilities = Abilities;
                    var actuallySuppressedFlags = cardEffectFlags & abilities.GetSuppressedFlags();
                    if (actuallySuppressedFlags.HasAnyFlags) {
                        return true;
                    }
                }
            }
            // A defender gets a tooltip when its controller carries the DefendersCanAttack tag.
            if (HasEffectFlag(CardEffectFlag.Defender)) {
                var creature = GetCreature();
                if (creature != null && creature.Controller != null) {
                    abilities = creature.Controller.Abilities;
                    if (abilities.HasTag(
                            creature.Controller.CardData, "DefendersCanAttack")) {
                        return true;
                    }
                }
            }

            return false;
        }

        // Build mode starts here. Tooltips are created in this order: overflow card text, then one
        // combined modifier list, then the full tag list.
        string ctext = OverflowCardText;
        if (!string.IsNullOrEmpty(ctext)) {
            tooltips.CreateCardTextTooltip(
                Localization.Get("AdditionalCardText"),ctext);
        }

        // Holds the card GUID before a transformation, taken from the first value of a
        // TransformationMemento ability. If several match, the last one wins.
        GUID preTransCard = GUID.Invalid;

        // determine whether we have any text to add (such as blight modifier)
        var preTransMod = CardAbilityDatabase.Instance.TransformationMemento;
        SCardAbility blightAbility = null;
        List<STuple<string, GUID>> modifiers = null;
        var context = buildActivationContext();
        abilities = Abilities;
        // Qualifying abilities are grouped by (ModifierCombineWith, or the ability's own GUID,
        // together with the source card GUID). Example: two abilities from the same card that
        // share a combine-with GUID end up in one list of length two, which later becomes one line
        // with a count.
        if (abilities.HasOverride) {
            var objMap = new Dictionary<STuple<GUID, GUID>, List<SCardAbility>>();
            abilities = Abilities;
            var cardEffectFlags = abilities.GetPreSuppressionEffectFlags(CardData);
            abilities = Abilities;
            foreach (var ability in abilities.GetAbilities(CardData)) {
                // This check runs before the IsAlive filter below, so a memento that is no longer
                // alive still sets preTransCard.
                if (ability.Data == preTransMod &&
                    ability.Values != null && ability.Values.Length > 0) {
                        preTransCard = ability.Values[0].EvaluateGuid(ref context);
                }
                
                // Blight is captured before the other filters, whatever its alive state, and is
                // formatted by addBlightTooltip instead of the generic modifier line.
                if (ability.Data == blight) {
                    blightAbility = ability;
                    continue;
                }

                if (!ability.IsAlive ||
                    ability.CardGuid == GUID.Invalid || // not a modifier
                    !ability.IsNonBase ||
                    string.IsNullOrEmpty(ability.Data.ModifierDesc) ||
                    !Player.IsAbilityRevealedToLocalPlayer(ability)) {
                    continue;
                }

                // A suppression modifier is listed only if it removes at least one flag the card
                // had before suppression.
                if (ability.Data.ModifierDesc == "mod_suppress") {
                    var actuallySuppressedFlags =
                        cardEffectFlags & ability.Data.suppressedEffectFlags;
                    if (!actuallySuppressedFlags.HasAnyFlags) {
                        continue;
                    }
                }

                var abilityGuidClump =
                    (ability.Data.ModifierCombineWith != GUID.Invalid)
                        ? ability.Data.ModifierCombineWith
                        : ability.Data.guid;
                var key = new STuple<GUID, GUID>(abilityGuidClump,
                                                 ability.CardGuid);
                List<SCardAbility> abilList;
                if (!objMap.TryGetValue(key, out abilList)) {
                    abilList = new List<SCardAbility>();
                    objMap.Add(key, abilList);
                }

                abilList.Add(ability);
            }

            // Groups whose source cards share a base card are merged first, so variants of one
            // card yield a single line.
            objMap = condense(objMap);
            modifiers = new List<STuple<string, GUID>>();
            foreach (var objkvp in objMap) {
                addModifierTooltip(context,
                    tooltips, modifiers, objkvp.Key.Item1,
                    objkvp.Key.Item2, objkvp.Value, cardEffectFlags);
            }
        }
        // The controller's DefendersCanAttack abilities are grouped the same way and listed as
        // modifiers of this card. An empty flag set is passed, so they never produce suppression
        // text.
        if (HasEffectFlag(CardEffectFlag.Defender)) {
            var creature = GetCreature();
            if (creature != null && creature.Controller != null) {
                abilities = creature.Controller.Abilities;
                if (abilities.HasTag(
                        creature.Controller.CardData, "DefendersCanAttack")) {
                    var objMap = new Dictionary<STuple<GUID, GUID>, List<SCardAbility>>();
                    if (modifiers == null) {
                        modifiers = new List<STuple<string, GUID>>();
                    }
                    abilities = creature.Controller.Abilities;
                    foreach (var ability in abilities.GetAbilities(
                        creature.Controller.CardData)) {
                        // we assume this ability is to be shared with all creatures, so
                        // the card guid must be the base defender card
                        if (!ability.IsAlive ||
                            !ability.IsNonBase ||
                            string.IsNullOrEmpty(ability.Data.ModifierDesc) ||
                            !ability.Data.abilityTags.Contains("DefendersCanAttack")) {
                            continue;
                        }

                        var abilityGuidClump =
                            (ability.Data.ModifierCombineWith != GUID.Invalid)
                                ? ability.Data.ModifierCombineWith
                                : ability.Data.guid;
                        var key = new STuple<GUID, GUID>(abilityGuidClump,
                                                         ability.CardGuid);
                        List<SCardAbility> abilList;
                        if (!objMap.TryGetValue(key, out abilList)) {
                            abilList = new List<SCardAbility>();
                            objMap.Add(key, abilList);
                        }
                        abilList.Add(ability);
                    }
                    objMap = condense(objMap);
                    foreach (var objkvp in objMap) {
                        addModifierTooltip(context,
                            tooltips, modifiers, objkvp.Key.Item1,
                            objkvp.Key.Item2, objkvp.Value, CardEffectFlagSet.None);
                    }
                }
        
            }
        }
        // Blight and the pre-transform line come after the grouped modifiers, so they appear last
        // in the list.
        if (blightAbility != null) {
            addBlightTooltip(context,
                tooltips, modifiers, blightAbility);
        }
        if (preTransCard != GUID.Invalid) {
            addPretransformCard(
                tooltips, modifiers, preTransCard);
        }
        // The modifiers tooltip is created only when at least one line was collected.
        if (modifiers != null && modifiers.Count > 0) {
            tooltips.CreateModifiersTooltip(
                Localization.Get("CardModifiers"), modifiers);
        }
        // When the type line was shortened, the full tag list (skip 0, with no ellipsis) appears
        // as a tooltip.
        if (overflowTags) {
            var strb = new StringBuilder();
            var tags = generateTypeString(strb);
            if (!string.IsNullOrEmpty(tags)) {
                tooltips.CreateCardTagsTooltip(null, tags);
            }
        }
        // In build mode the result is true whatever was added.
        return true;
    }

    /**
     * Reduce objectMap (GUID, GUID -> ability list) to cover identical information
     * in fewer list entries.
     */
    private Dictionary<STuple<GUID, GUID>, List<SCardAbility>> condense(
        Dictionary<STuple<GUID, GUID>, List<SCardAbility>> src) {
        // remaps a guid that cascades into multiple cards to be equivalent to those ability guids
        var result = new Dictionary<STuple<GUID, GUID>, List<SCardAbility>>();
        // For each source group the method looks for an already kept group whose card has the same
        // base card, ignoring the ability GUID. Without a match the group is kept as it is. With a
        // match, the entry keyed by the better variant survives and holds both lists, the winner's
        // list first. The lists from src are reused and extended in place.
        foreach (var item in src) {
            bool match = false;
            var key = new STuple<GUID, GUID>(GUID.Invalid, GUID.Invalid);
            foreach (var newitem in result) {
                if (CardDatabase.Instance.GetBaseCard(item.Key.Item2) ==
                    CardDatabase.Instance.GetBaseCard(newitem.Key.Item2)) {
                    match = true;
                    key = newitem.Key;
                    break;
                }
            }
            if (!match) {
                result.Add(item.Key, item.Value);
            } else {
                var card1 = item.Key.Item2;
                var card2 = key.Item2;
                var curList = result[key];
                // Example: groups keyed by card X and then by card X', both with base card Y. When
                // X' is the better variant, the X key is removed and X' is stored with its own
                // abilities followed by those of X.
                if (CardDatabase.Instance.GetBetterVariant(card1, card2) == card1) {
                    // card1 is the better option, so place the new list there
                    result.Remove(key);
                    item.Value.AddRange(curList);
                    result.Add(item.Key, item.Value);
                } else {
                    // keep the current result, just append the current GUID value
                    curList.AddRange(item.Value);
                }
            }
        }
        return result;
    }
    /// <summary>
    /// Indexed by a single decimal digit 0–9. superOrSubScript uses them to draw current/max values
    /// as small raised and lowered numbers.
    /// </summary>
    private static readonly string[] superScriptDigits = new string[] { "⁰", "¹", "²", "³", "⁴", "⁵", "⁶", "⁷", "⁸", "⁹" };
    private static readonly string[] subScriptDigits = new string[] { "₀", "₁", "₂", "₃", "₄", "₅", "₆", "₇", "₈", "₉" };

    /// <summary>
    /// -1 until the card is first set up, so the first real value always differs and triggers a
    /// text refresh.
    /// </summary>
    private int attack = -1;
    private int health = -1;
    private int maxhealth = -1;

    /// <summary>
    /// Returns the creature whose entity is this card's parent in the simulation, or null when
    /// there is no game, no SCard, no parent, or the parent is not a Creature object.
    /// </summary>
    private Creature GetCreature() {
        var sgame = SceneSingleton<GameController>.Instance.SGame;
        if (sgame != null) {
            var scard = sgame.GetEntity<SCard>(Iid);
            if (scard != null) {
                if (scard.ParentEntityIid != IID.Invalid) {
                    return SceneSingleton<GameController>.Instance.
                           TryGetObject<Creature>(scard.ParentEntityIid);
                }
            }
        }
        return null;
    }
    
    /// <summary>
    /// Adds a line naming the card before its transformation. The name is wrapped in a TextMeshPro
    /// color tag built from CardTooltipModifiers.blue, and the line is keyed to that card's GUID.
    /// </summary>
    private void addPretransformCard(
        CardTooltipCollection tooltips, List<STuple<string, GUID>> modifiers, GUID guid) {
        var carddata = CardDatabase.Instance.GetCardData(guid);
        if (!XDebug.Verify(carddata != null)) {
            return;
        }
        var cardNameStr = "<#" + ColorUtility.ToHtmlStringRGBA(CardTooltipModifiers.blue) + ">" +
                          Localization.Get(carddata.name) + "</color>";
        var modStrKey = Localization.GetFormatted("mod_originalcard", cardNameStr);
        modifiers.Add(new STuple<string, GUID>(modStrKey, guid));
    }

    /// <summary>
    /// Expects a blight ability whose first two effects modify attack and health and which has at
    /// least two values. Otherwise Verify logs and nothing is added. The line is skipped when
    /// neither value is negative. Example: values -2 and -1 give "-2/-1", and values 1 and -1 give
    /// "1/-1".
    /// </summary>
    private void addBlightTooltip(
        SActivationContext context,
        CardTooltipCollection tooltips, List<STuple<string, GUID>> modifiers,
        SCardAbility blight) {
        if (!XDebug.Verify(blight.Data.effects != null && blight.Data.effects.Length >= 2 &&
                           blight.Data.effects[0].effectType == CardEffect.Type.ModifyAttack &&
                           blight.Data.effects[1].effectType == CardEffect.Type.ModifyHealth &&
                           blight.Values != null && blight.Values.Length >= 2)) {
            return;
        }
        var attval = blight.Values[0].EvaluateInteger(ref context);
        var hpval = blight.Values[1].EvaluateInteger(ref context);
        if (attval >= 0 && hpval >= 0) {
            return;
        }
        var modStrKey = Localization.GetFormatted("mods_blight",
                                                    string.Format("{0}/{1}", attval, hpval));
        // No source card, so the line carries GUID.Invalid.
        modifiers.Add(new STuple<string, GUID>(modStrKey, GUID.Invalid));
    }

    /// <summary>
    /// The first ability's data represents the whole group. The description key must exist in the
    /// localization table. The key is formatted with the colored card name as {0}, the four
    /// modifier strings as {1}–{4} and the count suffix as {5}.
    /// </summary>
    private void addModifierTooltip(
        SActivationContext context,
        CardTooltipCollection tooltips, List<STuple<string, GUID>> modifiers,
        GUID abilityGuid, GUID cardGuid, List<SCardAbility> abilities,
        CardEffectFlagSet preSuppresionEffectFlags) {
        var card = CardDatabase.Instance.GetCardData(cardGuid);
        if (!XDebug.Verify(card != null)) {
            return;
        }
        if (!XDebug.Verify(abilities != null && abilities.Count > 0)) {
            return;
        }
        var bestAbility = abilities[0].Data;
        if (!XDebug.Verify(bestAbility != null && !string.IsNullOrEmpty(bestAbility.ModifierDesc))) {
            return;
        }

        if (!Localization.HasKey(bestAbility.ModifierDesc)) {
            XDebug.LogWarning("Unrecognized modifier desc for ability:" + bestAbility.name);
            return;
        }
        
        var cardNameStr = "<#" + ColorUtility.ToHtmlStringRGBA(CardTooltipModifiers.blue) + ">" +
                          Localization.Get(card.name) + "</color>";
        var visibleEffectFlagSet = getVisibileEffectFlags(tooltips);
        string countStr;
        var modStrs = getModStrings(context, abilities, visibleEffectFlagSet, preSuppresionEffectFlags, out countStr);
        string modStrKey = null;

        var key = bestAbility.ModifierDesc;
        // These three description keys need a non-empty first modifier string. With nothing to
        // describe, no line is added. Other keys are formatted even when the strings are empty.
        switch (key) {
            case "mod":
            case "mod_nocount":
            case "mod_packbuff":
                if (modStrs == null || string.IsNullOrEmpty(modStrs[0])) {
                    return;
                }
                break;
        }
        modStrKey = Localization.GetFormatted(key, cardNameStr, modStrs[0], modStrs[1], modStrs[2], modStrs[3], countStr);
        if (!XDebug.Verify(!string.IsNullOrEmpty(modStrKey))) {
            return;
        }

        modifiers.Add(new STuple<string, GUID>(modStrKey, cardGuid));
    }

    /// <summary>
    /// Editor tooltips see every effect flag. In game only the flags CardAbilities reports as
    /// visible are used.
    /// </summary>
    private CardEffectFlagSet getVisibileEffectFlags(CardTooltipCollection tooltips) {
        var effectFlagSet = CardEffectFlagSet.None;
        if(tooltips.IsEditor) {
            effectFlagSet = Abilities.GetEffectFlags(CardData);
        } else {
            effectFlagSet = CardAbilities.VisibleCardEffectFlags(Abilities, CardData);        
        }

        return effectFlagSet;
    }
    
    /// <summary>
    /// Fills four slots cumulatively: each append stores the previous slot plus ", " and the new
    /// item, so slot k holds the first k+1 items. Items come in this order: the stat change, flag
    /// mods, keywords, cache mods, trigger mods, then tags. Unused slots then copy the last filled
    /// one. countstr gets " xN" when one ability GUID occurs N &gt; 1 times.
    /// </summary>
    private string[] getModStrings(
        SActivationContext context, List<SCardAbility> abilities, CardEffectFlagSet visibleEffectFlagSet,
        CardEffectFlagSet preSuppressionEffectFlags, out string countstr) {
        var strb = new StringBuilder();
        var modStrArray = new string[4] { "", "", "", "" };
        countstr = "";

        if (abilities == null || abilities.Count == 0) {
            return modStrArray;
        }

        CardEffectFlagSet cardEffectFlags, suppressedEffectFlags;
        var effectCache = computeEffectCacheValues(
            context, abilities, out cardEffectFlags, out suppressedEffectFlags);

        int numModsStrings = 0;

        var clearMod = effectCache[0];
        var effectMod = effectCache[1] + effectCache[2];

        // Example: clearMod 2 and effectMod -1 give "+2/-1". With only clearMod 2 the result is
        // "+2/+0". With only effectMod -3 it is "-0/-3".
        if (clearMod != 0 && effectMod != 0) {
            modStrArray[numModsStrings] = string.Format("{0}{1}/{2}{3}",
                clearMod > 0 ? "+" : "",
                clearMod,
                effectMod > 0 ? "+" : "",
                effectMod
                );
            numModsStrings++;
        }
        else if (clearMod != 0) {

            modStrArray[numModsStrings] = string.Format("{0}{1}/{2}0",
                clearMod > 0 ? "+" : "",
                clearMod,
                (clearMod > 0 ? "+" : "-")
                );

            numModsStrings++;
        }
        else if (effectMod != 0) {
            modStrArray[numModsStrings] = string.Format("{0}0/{1}{2}",
                (effectMod > 0 ? "+" : "-"),
                (effectMod > 0 ? "+" : ""),
                effectMod
                );
            numModsStrings++;            
        }

        // Only flags that were both suppressed and present before suppression can produce keyword
        // text.
        var suppressedFlagsPresent = preSuppressionEffectFlags & suppressedEffectFlags;
        appendFlagMod(strb, modStrArray, ref numModsStrings, cardEffectFlags, CardEffectFlag.ZeroPower, "modm_zeropower");
        appendFlagMod(strb, modStrArray, ref numModsStrings, cardEffectFlags, CardEffectFlag.CastingCostNoMana, "modm_nomana");
        appendFlagMod(strb, modStrArray, ref numModsStrings, cardEffectFlags, CardEffectFlag.CannotAttack, "modm_cantattack");
        appendKeywordMods(strb, modStrArray, ref numModsStrings, cardEffectFlags, suppressedFlagsPresent, effectCache);

        appendCacheMod(strb, modStrArray, ref numModsStrings, effectCache, CardEffect.EffectCache.ManaCastingCostClear,
                       "modm_increasedclearcost", "modm_reducedclearcost");
        appendCacheMod(strb, modStrArray, ref numModsStrings, effectCache, CardEffect.EffectCache.CombatDamageClamp,
                       "modm_damageclamp");

        appendAbilityMods(abilities, strb, modStrArray, ref numModsStrings);
        appendTagMods(abilities, strb, modStrArray, ref numModsStrings);

        // shift when zero
        for (int i = XMath.Max(numModsStrings, 1); i < modStrArray.Length; ++i) {
            modStrArray[i] = modStrArray[i - 1];
        }

        // compute abcount, for (2x) or (4x) strings
        var dict = new Dictionary<GUID, int>();
        foreach (var item in abilities) {
            int ct;
            // Counts occurrences per ability GUID. Only the largest count is reported, so two
            // copies of one ability and one of another give " x2".
            if (!dict.TryGetValue(item.Data.guid, out ct)) {
                dict.Add(item.Data.guid, 1);
            } else {
                dict[item.Data.guid] = ct + 1;
            }
        }
        int maximum = 0;
        foreach (var item in dict.Values) {
            maximum = XMath.Max(maximum, item);
        }
        countstr = (maximum > 1) ? string.Format(" x{0}", maximum) : "";

        return modStrArray;
    }

    /// <summary>
    /// Returns false only when all slots are full, which tells callers to stop. A key that
    /// localizes to empty fails Verify but returns true without using a slot, so the caller keeps
    /// going.
    /// </summary>
    private bool appendMod(StringBuilder strb,
                            string[] modstr, ref int curmod, string strkey) {
        if (curmod >= modstr.Length) {
            return false; // not enough slots
        }

        if (!XDebug.Verify(!string.IsNullOrEmpty(Localization.Get(strkey)))) {
            return true;
        }

        strb.Clear();
        if (curmod != 0) {
            strb.Append(modstr[curmod - 1]);
            strb.Append(", ");
        }
        strb.Append(Localization.Get(strkey));
        modstr[curmod] = strb.ToString();
        ++curmod;
        return true;
    }

    /// <summary>
    /// A keyword is added when the card has one of the flags of the keyword's first effect, or
    /// failing that, when that effect has a cache index whose value is nonzero (passed as a format
    /// argument), or when one of the flags was actually suppressed. Each keyword sits between the
    /// literal markers \1 and \0. An exception skips that keyword, and the method returns once the
    /// slots are full.
    /// </summary>
    private void appendKeywordMods(StringBuilder strb,
                               string[] modstr, ref int curmod,
                               CardEffectFlagSet effectFlags,
                               CardEffectFlagSet actuallySuppressedFlags, ECache effectCache) {
        var args = new object[0];
        foreach (var item in CardEffect.KeywordList) {
            bool keepGoing = false;
            var reqFlag = item.data.effects[0].Effect.Flags;
            var curve = item.data.effects[0].Effect.CacheIndex;
            if (reqFlag != CardEffectFlagSet.None && (effectFlags & reqFlag).HasAnyFlags) {
                keepGoing = true;
            } else if (curve != CardEffect.EffectCache.None) {
                var amount = effectCache[(int)curve];
                if (amount != 0) {
                    args = new object[] {amount};
                    keepGoing = true;
                }
            } else if ((actuallySuppressedFlags & reqFlag).HasAnyFlags) {
                keepGoing = true;
            }
            if (keepGoing) {
                try {
                    strb.Clear();
                    if (curmod > 0) {
                        strb.Append(modstr[curmod - 1]);
                        strb.Append(", ");
                    }
                    strb.Append("\\1");
                    CardAbilities.BuildKeyword(strb, item, args);
                    strb.Append("\\0");
                    modstr[curmod] = strb.ToString();
                    ++curmod;
                    if (curmod >= modstr.Length) {
                        return;
                    }
                } catch {
                }
            }
        }
    }

    /// <summary>
    /// Adds the localized key when the flag is present, subject to the same slot limit as
    /// appendMod.
    /// </summary>
    private void appendFlagMod(StringBuilder strb,
                               string[] modstr, ref int curmod,
                               CardEffectFlagSet effectFlags,
                               CardEffectFlag testFlag, string strkey) {
        if (effectFlags.HasFlags(testFlag)) {
            appendMod(strb, modstr, ref curmod, strkey);
        }
    }

    /// <summary>
    /// Adds an entry only when the cached value differs from its default. A negative value with a
    /// negative key is shown through that key with its absolute value. Example: a clear-cost cache
    /// of -2 uses "modm_reducedclearcost" with 2. Unlike appendMod, the localized text is not
    /// verified.
    /// </summary>
    private void appendCacheMod(StringBuilder strb,
                                string[] modstr, ref int curmod,
                                ECache effectCache,
                                CardEffect.EffectCache cacheIndex, string strkey, string strkey_neg = null) {
        if (curmod < modstr.Length) {
            if (effectCache[(int)cacheIndex] != CardEffect.EffectCacheDefaults[(int)cacheIndex]) {
                var mod = effectCache[(int)cacheIndex];
                strb.Clear();
                if (curmod != 0) {
                    strb.Append(modstr[curmod - 1]);
                    strb.Append(", ");
                }
                if (strkey_neg != null && mod < 0) {
                    strkey = strkey_neg;
                    mod = -mod;
                }
                strb.AppendFormat(Localization.Get(strkey), mod);
                modstr[curmod] = strb.ToString();
                ++curmod;
            }
        }
    }

    /// <summary>
    /// Adds one entry per matching trigger per ability, so two abilities that both trigger on
    /// player damage add "modm_breach" twice. Stops as soon as the slots are full.
    /// </summary>
    private void appendAbilityMods(List<SCardAbility> abilities,
                                   StringBuilder strb,
                                   string[] modstr, ref int curmod) {
        if (curmod < modstr.Length) {
            foreach (var ability in abilities) {
                if (ability.Data.triggerFlags.HasAny(Trigger.DealCombatDamageToPlayer)) {
                    if (!appendMod(strb, modstr, ref curmod, "modm_breach")) {
                        return;
                    }
                }
                if (ability.Data.triggerFlags.HasAny(Trigger.Death)) {
                    if (!appendMod(strb, modstr, ref curmod, "modm_demise")) {
                        return;
                    }
                }
                if (ability.Data.triggerFlags.HasAny(Trigger.Activate)) {
                    if (!appendMod(strb, modstr, ref curmod, "modm_active")) {
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Collects the union of all ability tags and uses each tag directly as a localization key.
    /// HashSet enumeration order is undefined, so the order of tags in the text is not fixed.
    /// </summary>
    private void appendTagMods(List<SCardAbility> abilities,
                               StringBuilder strb,
                               string[] modstr, ref int curmod) {
        if (curmod < modstr.Length) {
            HashSet<string> tagset = null;
            foreach (var abil in abilities) {
                if (abil.Data.abilityTags != null) {
                    foreach (var tag in abil.Data.abilityTags) {
                        XHashSet.GetOrCreate(ref tagset).Add(tag);
                    }
                }
            }

            if (tagset != null && tagset.Count > 0) {
                foreach (var tag in tagset) {
                    if (!appendMod(strb, modstr, ref curmod, tag)) {
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// ORs together the effect and suppression flags of every ability, including those whose
    /// condition fails. Effects are summed only for abilities with no condition or a nonzero
    /// condition. A failing condition marks its ability with FailedConditionEval, which changes the
    /// ability object. With nothing summed, the shared defaults are returned.
    /// </summary>
    private ECache computeEffectCacheValues(
        SActivationContext context, List<SCardAbility> abilities,
        out CardEffectFlagSet cardEffectFlags, out CardEffectFlagSet suppressedFlags) {

        cardEffectFlags = CardEffectFlagSet.None;
        suppressedFlags = CardEffectFlagSet.None;
        int[] effectCache = null;
        if (abilities != null && abilities.Count > 0) {
            for (int i = 0; i < abilities.Count; ++i) {
                var ability = abilities[i];
                cardEffectFlags |= ability.Data.effectFlags;
                suppressedFlags |= ability.Data.suppressedEffectFlags;
                if (ability.Data.conditionEval == null) {
                    ability.EffectsCacheAdd(ref context, ref effectCache, true);
                } else if (ability.Data.conditionEval.Evaluate(ref context) == 0) { 
                    ability.setFlag(SCardAbility.Flags.FailedConditionEval);
                } else {
                    ability.EffectsCacheAdd(ref context, ref effectCache, true);
                }
            }
        }

        return (effectCache == null)
                   ? CardEffect.EffectCacheDefaults
                   : new ECache(effectCache);
    }

    /// <summary>
    /// Builds the context in which tooltip values are evaluated. The source is normally this card's
    /// SCard. When the parent entity is a board object (creature, lane enchantment, player
    /// modifier, brand, path or power) whose card is this card, that parent becomes the source.
    /// Without a game, both game and source are null.
    /// </summary>
    private SActivationContext buildActivationContext() {
        var sgame = SceneSingleton<GameController>.IsInstantiated
                        ? SceneSingleton<GameController>.Instance.SGame
                        : null;
        var scard = sgame != null ? sgame.GetEntity<SCard>(Iid) : null;
        ISEntity sent = scard;
        if (sgame != null && scard != null &&
            scard.ParentEntityIid != IID.Invalid) {
            ISEntity parentEnt = sgame.GetEntity(scard.ParentEntityIid);
            if (parentEnt != null && parentEnt.HasCard &&
                parentEnt.SCard.Iid == Iid) {
                switch (parentEnt.ActionTargetType) {
                    case ActionTarget.Type.Creature:
                    case ActionTarget.Type.LaneEnchantment:
                    case ActionTarget.Type.PlayerModifier:
                    case ActionTarget.Type.Brand:
                    case ActionTarget.Type.Path:
                    case ActionTarget.Type.Power:
                        sent = parentEnt;
                        break;
                }
            }
        }

        return new SActivationContext(sgame, sent);
    }

    /// <summary>
    /// The emblem sprite is looked up by card type when the type index lies within CardEmblems,
    /// with the prestige set for vanity cards. Creatures show power and life. Durability cards show
    /// only the power text, which then holds durability. Every other type hides all three.
    /// </summary>
    private void SetupAttackDefense(CardData cardData) {
        Sprite cardEmblem = null;
        if ((int)cardData.type < GameDatabase.UiData.CardEmblems.Length) { 
            cardEmblem = cardData.IsVanity ? GlobalSingleton<GameDatabase>.Instance.uiData.
                         PrestigeCardEmblems[(int)cardData.type] :
                         GlobalSingleton<GameDatabase>.Instance.uiData.
                         CardEmblems[(int)cardData.type];    
        }
        if (powerEmblem != null) {
            if (cardEmblem != null) {
                powerEmblem.gameObject.SetActive(true);
                powerEmblem.sprite = cardEmblem;
            } else {
                powerEmblem.gameObject.SetActive(false);
            }
        }

        if (cardData.type == CardType.Creature) {
            if (lifeEmblem != null) {
                MonoBehaviourUtil.SetGameObjectActive(lifeEmblem, true);
            }
            if (powerText != null) {
                MonoBehaviourUtil.SetGameObjectActive(powerText, true);
            }
            if (lifeText != null) {
                MonoBehaviourUtil.SetGameObjectActive(lifeText, true);
            }

            UpdateAttackDefense();
        } else if (cardData.HasDurability) {
            if (lifeEmblem != null) {
                MonoBehaviourUtil.SetGameObjectActive(lifeEmblem, false);
            }
            if (powerText != null) {
                MonoBehaviourUtil.SetGameObjectActive(powerText, true);
            }
            if (lifeText != null) {
                MonoBehaviourUtil.SetGameObjectActive(lifeText, false);
            }

            UpdateAttackDefense();
        } else  {
            if (lifeEmblem != null) {
                MonoBehaviourUtil.SetGameObjectActive(lifeEmblem, false);
            }
            if (powerText != null) {
                MonoBehaviourUtil.SetGameObjectActive(powerText, false);
            }
            if (lifeText != null) {
                MonoBehaviourUtil.SetGameObjectActive(lifeText, false);
            }
        }
    }

    /// <summary>
    /// Keeps the stored maximum, so current and max can differ and the fractional display appears.
    /// </summary>
    public void SetHealth(int curhp) {
        health = curhp;
        updateHealthText();
    }

    public void SetHealth(int curhp, int maxhp) {
        health = curhp;
        maxhealth = maxhp;
        updateHealthText();
    }

    /// <summary>
    /// Durability shares the health field, and updateDurabilityText draws it in the power text.
    /// </summary>
    public void SetDurability(int curdur) {
        // there is no max durability
        health = curdur;
        updateDurabilityText();
    }

    public void SetDurability(int curdur, int maxdur) {
        health = curdur;
        maxhealth = maxdur;
        updateDurabilityText();
    }

    /// <summary>
    /// Negative input is clamped to 0. Digits are pushed least significant first and popped most
    /// significant first. Example: 205 pushes 5, 0, 2 and appends the glyphs for 2, 0, 5. An input
    /// of 0 pushes a single 0.
    /// </summary>
    private void superOrSubScript(StringBuilder strb, int num, string[] digitTable) {
        num = XMath.Max(0, num);
        var digits = new Stack<int>();
        while (num != 0) {
            digits.Push(num % 10);
            num /= 10;
        }
        if (digits.Count == 0) {
            digits.Push(0);
        }

        while (digits.Count > 0) {
            var cur = digits.Pop();
            if (XDebug.Verify(cur >= 0 && cur < digitTable.Length, "{0}:{1}", cur, digitTable.Length)) {
                strb.Append(digitTable[cur]);
            }
        }
    }

    /// <summary>
    /// A hidden stealth card shows "*". Equal current and max show a plain number. Otherwise the
    /// current value is superscript and the max subscript. Example: health 3 of 5 shows "³/₅".
    /// </summary>
    private void updateHealthText() {
        if (lifeText != null) {
            if (HasStealthAndIdentityHidden) {
                lifeText.Text = '*'.ToString();
            } else if (health == maxhealth) {
                lifeText.Text = health.ToString();
            } else {
                var strb = new StringBuilder();
                superOrSubScript(strb, health, superScriptDigits);
                strb.Append('/');
                superOrSubScript(strb, maxhealth, subScriptDigits);
                lifeText.Text = strb.ToString();
            }
        }
    }

    /// <summary>
    /// Cards with durability show durability here instead of attack. The stealth "*" applies only
    /// to the attack branch.
    /// </summary>
    private void updateAttackText() {
        if (powerText != null && CardData != null) {
            if (CardData.HasDurability) {
                updateDurabilityText();
            } else if (HasStealthAndIdentityHidden) {
                powerText.Text = '*'.ToString();
            }
            else {
                powerText.Text = attack.ToString();
            }
        }
    }

    /// <summary>
    /// Uses the same plain or fractional format as updateHealthText, written to the power text.
    /// </summary>
    private void updateDurabilityText() {
        if (health == maxhealth) {
            powerText.Text = health.ToString();
        } else {
            var strb = new StringBuilder();
            superOrSubScript(strb, health, superScriptDigits);
            strb.Append('/');
            superOrSubScript(strb, maxhealth, subScriptDigits);
            powerText.Text = strb.ToString();
        }
    }

    /// <summary>
    /// For a creature, the display-only override is used when the card exists in the simulation, is
    /// not in play and has an override. Otherwise the value is the base stat plus the cached
    /// ModifyAttack or ModifyHealth. Health is clamped at 0 and passed as both current and max, so
    /// it shows as a plain number. Example: base health 3 with a -5 modifier shows 0.
    /// </summary>
    public void UpdateAttackDefense() {
        if (CardData.type == CardType.Creature) {
            SCard scard =
                SceneSingleton<GameController>.IsInstantiated
                    ? SceneSingleton<GameController>.Instance.SGame.GetEntity<SCard>(Iid)
                    : null;

            bool isAttackOverride =
                scard != null && InPlay == false && CardData.DisplayOnlyAttackOverrideEval != null;

            bool isHealthOverride =
                scard != null && InPlay == false && CardData.DisplayOnlyHealthOverrideEval != null;

            SGame sgame =
                SceneSingleton<GameController>.IsInstantiated
                    ? SceneSingleton<GameController>.Instance.SGame
                    : null;
            var context =
                new SActivationContext(sgame, scard);

            int attack = isAttackOverride
                             ? (int)CardData.DisplayOnlyAttackOverrideEval.Evaluate(ref context)
                             : CardData.attack + this.Abilities.GetCachedValue(
                                 this.CardData, CardEffect.EffectCache.ModifyAttack);
            Attack = attack;

            int health = XMath.Max(0, isHealthOverride
                                ? (int)CardData.DisplayOnlyHealthOverrideEval.Evaluate(ref context)
                                : CardData.health + this.Abilities.GetCachedValue(
                                    CardData, CardEffect.EffectCache.ModifyHealth));
            SetHealth(health, health);
        } else if (CardData.HasDurability) {
            SCard scard =
                SceneSingleton<GameController>.IsInstantiated
                    ? SceneSingleton<GameController>.Instance.SGame.GetEntity<SCard>(Iid)
                    : null;

            bool isOverride =
                scard != null && InPlay == false && CardData.DisplayOnlyHealthOverrideEval != null;
            SGame sgame =
                SceneSingleton<GameController>.IsInstantiated
                    ? SceneSingleton<GameController>.Instance.SGame
                    : null;
            var context =
                new SActivationContext(sgame, scard);

            int health = XMath.Max(0, isOverride
                                ? (int)CardData.DisplayOnlyHealthOverrideEval.Evaluate(ref context)
                                : CardData.health + this.Abilities.GetCachedValue(
                                    CardData, CardEffect.EffectCache.ModifyHealth));
            SetDurability(health, health);
        }
    }

    public void SetAttackText(string str) {
        if (powerText != null) {
            if (str == "*") {
                powerText.Text = '*'.ToString();
            } else {
                powerText.Text = str;
            }
        }
    }

    public void SetHealthText(string str) {
        if (lifeText != null) {
            if (str == "*") {
                lifeText.Text = '*'.ToString();
            } else {
                lifeText.Text = str;
            }
        }
    }

    /// <summary>
    /// "*" is shown as the star glyph "☆" in the mana field. Other strings are shown as they are.
    /// </summary>
    public void SetManaCostText(string str) {
        if (manaText != null) {
            if (str == "*") {
                manaText.text = "☆";
            } else {
                manaText.text = str;
            }
        }
    }

    /// <summary>
    /// Shows the clear mana cost and tints it by how effects change it. Example: base cost 4 with a
    /// -1 modifier shows 3 in the reduced color. With CastingCostNoMana, 0 is shown and clearMod
    /// becomes the negative of the would-be cost, so a cost of 4 tints as reduced. With a would-be
    /// cost of 0 or less it tints as default.
    /// </summary>
    public void SetupManaCost() {
        int clearMod = this.Abilities.GetCachedValue(
            CardData, CardEffect.EffectCache.ManaCastingCostClear);
        int curManaPossiblyProxied;
        Color showcost;

        bool noMana = this.Abilities.GetEffectFlags(CardData).HasFlags(
            CardEffectFlag.CastingCostNoMana);
        
        // In this case the shown value is the owner's mana at index 6, clamped at 0, and the color
        // still follows the cost modifier alone.
        if (this.Abilities.CostManaRemaining(CardData)) {
            // also allow leftover mana to be destroyed
            curManaPossiblyProxied = XMath.Max(Owner.Mana[6], 0);
        }
        else if(noMana) {
            clearMod = -XMath.Max(CardData.ClearCost+clearMod, 0);
            curManaPossiblyProxied = 0;
        } else {
            curManaPossiblyProxied = XMath.Max(CardData.ClearCost + clearMod, 0);
        }

        if (clearMod == 0) {
            showcost = GameDatabase.UiData.DefaultClearCostColor;
        } else if (clearMod < 0) {
            showcost = GameDatabase.UiData.ReducedClearCostColor;
        } else {
            showcost = GameDatabase.UiData.IncreasedClearCostColor;
        }

        CastingCostClear = curManaPossiblyProxied;
        if (manaText != null) {
            MonoBehaviourUtil.SetGameObjectActive(manaText,
                CardData.type != CardType.Wild && CardData.type != CardType.Event);
            manaText.color = showcost;
        }
    }

    public void SetBurnButtonInteractable(bool value) {
        if (burnButton != null) {
            burnButton.Interactable = value;
        }
    }

    /// <summary>
    /// Interactable only when the card can be burned, is zoomed and its owner's UI is enabled. Zoom
    /// and burn-state changes call this so the button tracks those conditions.
    /// </summary>
    public void UpdateBurnButton() {
        if (burnButton != null) {
            burnButton.Interactable = CanBeBurned() && Zoomed && Owner.IsUiEnabled;
        }
    }

    /// <summary>
    /// Plays the burnt overlay once per draw, and only for a visible, non-pawn card that has
    /// already been burned. The burn mana type, cast to int, serves as the effect intensity.
    /// </summary>
    public void AddDrawBurntFx() {
        if (IsPawn || !IsVisible || BurnState != BurnState.Burned ||
            DrawBurntFx != null) {
            return;
        }

        if (XDebug.Verify(
                GlobalSingleton<GameDatabase>.Instance.prefabs.DrawBurntFx != null)) {
            DrawBurntFx =
                PlayFxFromPrefab(
                    GlobalSingleton<GameDatabase>.Instance.prefabs.DrawBurntFx,
                    this, (int)CardData.burn);
        }
    }

    /// <summary>
    /// Clearing the reference lets a later AddDrawBurntFx play the overlay again.
    /// </summary>
    public void DestroyDrawBurntFx() {
        DrawBurntFx = null;
    }

    /// <summary>
    /// The castable highlight needs the card (or the whole hand) visible, hand interaction allowed
    /// and CanBeCast true. It does nothing once the game is no longer active.
    /// </summary>
    public void UpdateCastableHighlight() {
        if(!GameController.IsActive) {
            return;
        }

        bool castable =
            (Owner.Hand.IsVisible() || IsVisible) && Owner.Hand.IsInteractionAllowed &&
            CanBeCast();
        HighlightSelector.EnableFlags(HighlightStyleFlags.Actionable, castable);
    }

    /// <summary>
    /// Can only narrow the base result. In hand, the face shows if the hand or the card is visible.
    /// In the library, the face never shows.
    /// </summary>
    protected override bool getDesiredFaceActive() {
        bool value = base.getDesiredFaceActive();
        if (value) {
            switch (state) {
                case CardState.IdleInHand:
                    value = Owner?.Hand?.IsVisible() == true || IsVisible;
                    break;
                case CardState.IdleInLibrary:
                    value = false;
                    break;
            }
        }
        return value;
    }

    /// <summary>
    /// Cancels any running path first, so a draw always starts from the card's current pose.
    /// </summary>
    public void BeginDraw() {
        AnimPath.Cancel(gameObject);
        SetCastsShadows(true);
        SetState(CardState.Drawing);
        IsFaceDisabled = false;
        UpdateFaceActive();
    }

    public void Draw(AnimPath.Node node) {
        Draw(node.AsEnmerable());
    }

    /// <summary>
    /// A caller callback runs before GoIdleAfterDraw. The finish flags make the callback also run
    /// on destroy, disable or cancel, so a card does not stay in Drawing. The sound is scheduled
    /// 0.05 s before the last node's time, so nodes must not be empty, and they are enumerated
    /// twice.
    /// </summary>
    public void Draw(IEnumerable<AnimPath.Node> nodes, Action callback = null) {
        BeginDraw();

        var goIdle = new Action(GoIdleAfterDraw);
        if (callback != null) {
            goIdle = delegate {
                callback();
                GoIdleAfterDraw();
            };
        }

        AnimPath.Animate(
            gameObject, nodes, goIdle,
            AnimPath.PathFlags.CallFinishOnDestroy |
            AnimPath.PathFlags.CallFinishOnDisable |
            AnimPath.PathFlags.CallFinishOnCancel |
            AnimPath.PathFlags.DestroyOnDisable |
            AnimPath.PathFlags.EaseOut);

        float playTime = nodes.Last().time - 0.05f;
        GlobalSingleton<AudioData>.Instance.GameplayCardToHand?.Play(transform, -1f, 1f,
                                                                     playTime);
    }

    /// <summary>
    /// Moves the card to its hand slot. While an adjust is already running with unchanged
    /// selection, or the card is snapping to hand, the running path's end is retargeted when
    /// AnimPath.AdjustEnd allows it. A card that is not adjusting and already sits at the target is
    /// left alone. The completion state follows the current state: drawing goes idle after draw,
    /// pending cast stays pending, anything else goes idle in hand.
    /// </summary>
    public void Adjust(Vector3 dest, Quaternion rot, Vector3 sca, bool instant) {
        if (!CanAdjust) {
            return;
        }

        bool isSelected = Owner.SelectionController.IsSelected(this);
        bool selectionChanged = (isSelected != isSelectedDuringAdjust);

        if (!instant) {
            if ((Adjusting && !selectionChanged) || SnapToHand) {
                if (AnimPath.AdjustEnd(this.gameObject, dest, rot, sca)) {
                    return;
                }
            }
        }

        if (!Adjusting && dest == this.transform.position &&
            rot == this.transform.rotation &&
            sca == this.transform.localScale) {
            return;
        }

        System.Action goState;
        if (Drawing) {
            goState = GoIdleAfterDraw;
        } else if (PendingCast) {
            goState = afterAdjustPendingCast;
        } else {
            goState = goIdleInHand;
        }

        AnimPath.Cancel(this.gameObject);

        // Snapping back uses two legs. A ray from the card toward dest is hit against a plane
        // lying one card height above dest along the card's up axis. The camera ray through that
        // hit point is then intersected with a plane through dest facing the card's forward axis.
        // This gives an intermediate point on the camera's line of sight to the hit point, inside
        // dest's plane.
        if (SnapToHand) {
            var eRot = rot.eulerAngles;
            Quaternion rotCardPlane = Quaternion.Euler(eRot.x, eRot.y, 0);
            Vector3 cardNormal = rotCardPlane * Vector3.up;
            Vector3 planeOrigin = dest + cardNormal *
                                  GlobalSingleton<GameDatabase>.Instance.uiData.CardSize.y;
            Plane cardPlane = new Plane(cardNormal, planeOrigin);

            var targetDelta = dest - this.transform.position;
            var rayCurVisibleCard =
                new Ray(this.transform.position, targetDelta);
            float dist;
            Vector3 rayHitPos =
                cardPlane.Raycast(rayCurVisibleCard, out dist) &&
                dist < targetDelta.magnitude
                    ? rayCurVisibleCard.GetPoint(dist)
                    : this.transform.position;
            
            Vector3 cameraToRayHit = rayHitPos - UnityEngine.Camera.main.transform.position;
            var ray = new Ray(UnityEngine.Camera.main.transform.position, cameraToRayHit);

            Plane tempPlane = new Plane(rotCardPlane * Vector3.forward, dest);
            tempPlane.Raycast(ray, out dist);
            var intermediatePos = ray.GetPoint(dist);

            var dirIntermediate = intermediatePos - transform.position;
            var dirIntermediateMag = dirIntermediate.magnitude;
            // Leg durations are distance divided by SnapToHandSpeed, and node times accumulate.
            // Example: distances 2 and 1 with speed 4 give node times 0.5 and 0.75.
            var speedIntermediate =
                dirIntermediateMag / GameDatabase.UiData.SnapToHandSpeed;

            var dirFinal = dest - intermediatePos;
            var dirFinalMag = dirFinal.magnitude;
            var speedFinal = dirFinalMag / GameDatabase.UiData.SnapToHandSpeed;
            var timeFinal = speedIntermediate + speedFinal;

            var intermediate = new AnimPath.Node(
                intermediatePos, rotCardPlane, sca, speedIntermediate);
            var final = new AnimPath.Node(
                dest, rot, sca, timeFinal);
            AnimPath.Animate(
                gameObject, new[] { intermediate, final }, goState,
                AnimPath.PathFlags.CallFinishOnDestroy |
                AnimPath.PathFlags.CallFinishOnDisable |
                AnimPath.PathFlags.CallFinishOnCancel |
                AnimPath.PathFlags.CallFinishOnAppend |
                AnimPath.PathFlags.DisallowAppend |
                AnimPath.PathFlags.DestroyOnDisable |
                AnimPath.PathFlags.EaseIn | AnimPath.PathFlags.EaseOut);
            return;
        }

        // A normal adjust takes 0 s when instant, HandAdjustTime when the selection is unchanged,
        // and HandSelectionTime when it changed.
        SetState(CardState.Adjusting);
        isSelectedDuringAdjust = isSelected;
        float playTime = instant ? 0f
            : !selectionChanged
                ? GameDatabase.UiData.HandAdjustTime
                : GameDatabase.UiData.HandSelectionTime;
        var node = new AnimPath.Node(dest, rot, sca, playTime);

        AnimPath.PathFlags flags = AnimPath.PathFlags.CallFinishOnDestroy |
                                   AnimPath.PathFlags.CallFinishOnDisable |
                                   AnimPath.PathFlags.CallFinishOnCancel |
                                   AnimPath.PathFlags.CallFinishOnAppend |
                                   AnimPath.PathFlags.DisallowAppend |
                                   AnimPath.PathFlags.DestroyOnDisable |
                                   AnimPath.PathFlags.EaseIn |
                                   AnimPath.PathFlags.EaseOut;

        // A selection change swaps the easing flags for the configured selection curve, so
        // selecting and deselecting move with their own motion.
        if (selectionChanged) {
            node.animationCurve =
                GlobalSingleton<GameDatabase>.Instance.uiData.HandSelectionAnimationCurve;
            flags &= ~AnimPath.PathFlags.EaseInOut;
        }

        AnimPath.Animate(gameObject, node.AsEnmerable(), goState, flags);
    }

    private void animatePlayCardBoard(
        Lane lane, float animateTime, float hover = 0f, System.Action endFn = null, bool tryAppend = false) {
        if (VisualContainer is Hand) {
            restoreCardIdx = Owner.GetVisualIndexInHand(this);
        }

        Vector3 finalPos, roundedFinalRot;
        Quaternion rot;

        lane.GetCreaturePosition(out finalPos, out rot, out roundedFinalRot, 1);
        rot = Quaternion.LookRotation(lane.transform.forward, lane.transform.up);

        var nodeList = new List<AnimPath.Node>();
        nodeList.Add(new AnimPath.Node(finalPos, rot, animateTime,
                                        AnimPath.FieldFlags.CubicPos));
        if (hover > 0f) {
            nodeList.Add(new AnimPath.Node(finalPos, rot,
                                            roundedFinalRot, animateTime + hover));
        }

        // The conditional binds looser than the ORs, so tryAppend selects PathFlags.Default alone.
        // Otherwise the lerp and finish flags are used, and EaseInOut is added in both cases.
        AnimPath.PathFlags flags =
            tryAppend ? AnimPath.PathFlags.Default : AnimPath.PathFlags.LerpPos |
                                         AnimPath.PathFlags.LerpRot |
                                         AnimPath.PathFlags.CallFinishOnDestroy |
                                         AnimPath.PathFlags.CallFinishOnDisable |
                                         AnimPath.PathFlags.CallFinishOnCancel |
                                         AnimPath.PathFlags.DestroyOnDisable;
        AnimPath.Animate(
            gameObject, nodeList, endFn,
            flags |
            AnimPath.PathFlags.EaseInOut
        );

        startGameplayCardToPlayTargetAudioClip(finalPos);
    }

    /// <summary>
    /// The visual container is switched before the target position is read, because GetCardPosition
    /// computes the pose for this card inside cardTarget. The card is tracked as InPlay whatever
    /// the target is.
    /// </summary>
    public void AnimatePlayCard(
        CardTarget cardTarget, float animateTime, float hover = 0f, System.Action endFn = null, bool tryAppend = false) {
        if (VisualContainer is Hand) {
            restoreCardIdx = Owner.GetVisualIndexInHand(this);
        }
        SetVisualContainer(cardTarget);

        Vector3 finalPos, roundedFinalRot;
        Quaternion rot;

        cardTarget.GetCardPosition(this, out finalPos, out rot, out roundedFinalRot);

        var nodeList = new List<AnimPath.Node>();
        nodeList.Add(new AnimPath.Node(finalPos, rot, roundedFinalRot,
                                        animateTime, AnimPath.FieldFlags.CubicPos));
        if (hover > 0f) {
            nodeList.Add(new AnimPath.Node(
                finalPos, rot, roundedFinalRot, animateTime + hover));
        }

        AnimPath.PathFlags flags =
            tryAppend ? AnimPath.PathFlags.Default : AnimPath.PathFlags.LerpPos |
                                         AnimPath.PathFlags.LerpRot |
                                         AnimPath.PathFlags.CallFinishOnDestroy |
                                         AnimPath.PathFlags.CallFinishOnDisable |
                                         AnimPath.PathFlags.CallFinishOnCancel |
                                         AnimPath.PathFlags.DestroyOnDisable;
        AnimPath.Animate(
            gameObject, nodeList, endFn,
            flags |
            AnimPath.PathFlags.EaseInOut
        );

        GameController.TrackCard(
            Owner.Index, PlayerIdx, Iid, CardGuid, BurnState, CardFlags,
            RevealedAndRevealedStealthFlags,
            CardTracker.TrackedZone.InPlay);

        startGameplayCardToPlayTargetAudioClip(finalPos);
    }

    /// <summary>
    /// Per-card time of the last play sound. Together with the two limits below it throttles the
    /// sound: it plays only when more than 0.5 s have passed and the card moves farther than 0.5
    /// units.
    /// </summary>
    private float lastPlayCardAudioTime = 0f;
    private const float playCardAudioDistance = 0.5f;
    private const float playCardAudioTimeLimit = 0.5f;
    /// <summary>
    /// Shared cache filled by the first successful GetBurnContactTimeEstimate. Every later call
    /// reuses it.
    /// </summary>
    private static float? burnContactTime;
        
    private void startGameplayCardToPlayTargetAudioClip(Vector3 destination) {
        var curTime = Time.time;
        if (curTime - lastPlayCardAudioTime > playCardAudioTimeLimit &&
            Vector3.Distance(destination, transform.position) >
            playCardAudioDistance) {
            lastPlayCardAudioTime = curTime;
            GlobalSingleton<AudioData>.Instance.GameplayCardToPlayTarget?.Play(
                transform);
        }
    }

    /// <summary>
    /// Returns the card to its saved hand slot, removes the burn threat, goes idle, then cancels
    /// running paths. If the pointer is not directly over the hand, the state becomes SnapToHand so
    /// the next Adjust uses the two-leg snap motion. Finally the hand is relaid out.
    /// </summary>
    public void SnapBackToHand() {
        if (VisualContainer != Owner.Hand) {
            SetVisualContainer(Owner.Hand, restoreCardIdx);
        }
        ThreatenBurn(false);
        goIdleInHand();
        AnimPath.Cancel(this.gameObject);
        if (!Owner.Hand.IsPointerDirectlyOverHand()) {
            SetState(CardState.SnapToHand);
        }
        SelectionController.AllPlayersUnselect(this);
        UpdateCastableHighlight();
        Owner.Hand.AdjustCardPositions();

        GlobalSingleton<AudioData>.Instance.GameplayCardToHand?.Play(transform);
    }

    /// <summary>
    /// Board, zoom and wheel cards are always selectable. A hand card is selectable by its owner,
    /// or by anyone when the hand or the card is revealed to them, and never while other targeting
    /// runs, unless this card itself is targeting.
    /// </summary>
    public override bool IsSelectable(SelectionController controller) {
        if (InPlay || Zooming || Zoomed || CardWheel) {
            return true;
        }

        if (SnapToHand) {
            return false;
        }
        bool revealed = Owner.Hand.IsVisible() || IsRevealed(controller.Player);
        return IsInHand && (Owner == controller.Player || revealed) &&
               (Targeting || !SceneSingleton<TargetingController>.Instance.IsTargeting);
    }
    
    /// <summary>
    /// Completion callback of a draw. The card becomes idle and its castable highlight is
    /// refreshed.
    /// </summary>
    public void GoIdleAfterDraw() {
        if (!GameController.IsActive) {
            return;
        }

        goIdleInHand();
        UpdateCastableHighlight();
    }

    /// <summary>
    /// Settles the card in the hand and drops the draw placeholder and the burnt-draw reference. It
    /// does nothing after the game ends, because AnimPath callbacks can arrive late.
    /// </summary>
    private void goIdleInHand() {
        if (!GameController.IsActive) {
            return;
        }

        SetState(CardState.IdleInHand);
        SetCastsShadows(false);
        DestroyPlaceholder();
        DestroyDrawBurntFx();
    }

    public override void GoIdleInPlay() {
        if (!GameController.IsActive) {
            return;
        }

        // The GoIdleInPlay stuff for creatures is too creature-specific.
        // In particular the FrontPlayer selection is dangerous in that the
        // FrontPlayer may no longer be accurate. This special-casing
        // of an InPlay card is in response to staggered animations
        // where this GoIdleInPlay is called when it has been played to the
        // BackPlayer and then lerped to the FrontPlayer.
        if (VisualContainer is Hand) {
            goIdleInHand();
            return;
        }

        base.GoIdleInPlay();
    }

    /// <summary>
    /// Before any selection is made, the current pointer's physics raycast must hit the creature's
    /// collider, so the card does not select a creature the pointer has left.
    /// </summary>
    public void GoIdleInPlay(Creature toSelect = null) {
        if(!GameController.IsActive || SelectionController.FrontPlayer == null) {
            return;
        }

        base.GoIdleInPlay();
        if (toSelect != null) {
            if (FramePointerData.Current.GetMainCameraPhysicsRaycastHit().collider ==
                toSelect.meshCollider) {
                SelectionController.FrontPlayer.TrySelect(toSelect);
            }
        }
    }

    /// <summary>
    /// Leaves the state at PendingCast. Only the shadow and the placeholder are cleaned up while
    /// the cast resolves.
    /// </summary>
    private void afterAdjustPendingCast() {
        if (!GameController.IsActive) {
            return;
        }
        SetCastsShadows(false);
        DestroyPlaceholder();
    }

    /// <summary>
    /// The burn button depends on Zoomed, so it is refreshed whenever zoom detail turns on or off.
    /// </summary>
    protected override void zoomEnableDetail(bool showTooltips = true) {
        base.zoomEnableDetail(showTooltips);
        UpdateBurnButton();
    }

    protected override void zoomDisableDetail() {
        base.zoomDisableDetail();
        UpdateBurnButton();
    }

    /// <summary>
    /// Cards on the board also zoom their lane, which is looked up through the logical container.
    /// </summary>
    protected override void goZoom(bool hintZoom, bool allowTooltips) {
        base.goZoom(hintZoom, allowTooltips);
        if (LogicalContainer is Creature || LogicalContainer is LaneEnchantment) {
            var lane = GetLane();
            if (XDebug.Verify(lane != null)) {
                lane.Zoom(this);
            }
        }

        TutorialController.OnZoom(this);
    }

    /// <summary>
    /// The ORs group inside the parentheses. Zoom is allowed for a visible idle or unzooming hand
    /// card, or for a card in the wheel, and never while another card zoom is active.
    /// </summary>
    public override bool CanBeZoomed() {
        bool revealed = Owner.Hand.IsVisible() || IsVisible;
        return ((IdleInHand || Unzooming) && revealed ||
                CardWheel) && !ModalStates.Instance.IsActive(ModalState.CardZoom);
    }

    /// <summary>
    /// Returns whether Unzoom should animate the card back to its visual container. Wheel cards
    /// return to their wheel slot. Cards with no logical container are hidden and scheduled for
    /// destruction. Graveyard cards are handed to the graveyard. Hand cards re-enter the hand at
    /// their logical index and stay visible.
    /// </summary>
    protected override bool handleUnzoomSpecialCases(bool altUnzoom, ref bool hideCardDuringUnzoom) {
        if (IsInCardWheel()) {
            var cardWheel = SceneSingleton<GameController>.Instance.CardWheel;
            SetVisualContainer(cardWheel, cardWheel.VisualIndex(this));
            return true;
        }

        if (LogicalContainer == null) {
            SetVisualContainer(null);
            GameController.ZoomTarget.Unzoom();

            if (State != CardState.PendingDestruction) {
                SetActive(false);
                SceneSingleton<GameController>.Instance.PendingDestruction.Add(iid);
                SceneSingleton<GameController>.Instance.ScheduleForDestruction(gameObject);
            }
            return false;
        }

        if (LogicalContainer is Graveyard) {
            SetVisualContainer(null);
            GameController.ZoomTarget.Unzoom();
            Owner.AddCardToGraveyard(this, false);
            return false;
        }

        if (LogicalContainer is Hand) {
            SetVisualContainer(LogicalContainer, LogicalContainer.LogicalIndex(this));
            Owner.Hand.UnzoomToHand(this);
            hideCardDuringUnzoom = false;
        }

        return true;
    }
    
    /// <summary>
    /// Cancels running paths, marks the card unzooming, removes zoom detail and the placeholder,
    /// and then asks the special cases whether to continue. If so, it animates to the container
    /// pose over UnzoomTime.
    /// </summary>
    public override void Unzoom(
        int layer, bool hideCardDuringUnzoom, System.Action endFn) {
        AnimPath.Cancel(gameObject);

        SetState(CardState.Unzooming);
        GameController.ZoomTarget.OnUnzoom(this);
        zoomDisableDetail();
        SetLayer(layer);
        DestroyPlaceholder();

        if (!handleUnzoomSpecialCases(false, ref hideCardDuringUnzoom)) {
            return;
        }

        Vector3 finalPos, roundedFinalRot;
        Quaternion rot;
        VisualContainer.GetCardPosition(this, out finalPos, out rot, out roundedFinalRot);

        AnimPath.Animate(
            gameObject, finalPos, rot, GameDatabase.UiData.UnzoomTime, endFn,
            AnimPath.PathFlags.CallFinishOnDestroy |
            AnimPath.PathFlags.CallFinishOnDisable |
            AnimPath.PathFlags.CallFinishOnCancel |
            AnimPath.PathFlags.CallFinishOnAppend |
            AnimPath.PathFlags.DisallowAppend |
            AnimPath.PathFlags.DestroyOnDisable |
            AnimPath.PathFlags.EaseIn | AnimPath.PathFlags.EaseOut);

        if (hideCardDuringUnzoom) {
            XDebug.Verify(gameObject != null);
            ShowCard(0f, true);
        }

        GameController.ZoomTarget.Unzoom();
        TutorialController.OnUnzoom(this);
    }

    /// <summary>
    /// Returns false without side effects when the card cannot be dragged. Otherwise it takes the
    /// CardDragging modal state, subscribes to modal changes (removed in OnEndDrag), remembers the
    /// hand slot and spawns the dangly.
    /// </summary>
    public bool OnBeginDrag() {
        if (!IsDraggable) {
            return false;
        }

        AnimPath.Cancel(gameObject);
        SetState(CardState.Dragging);
        ModalStates.Instance.Set(ModalState.CardDragging, this);
        ModalStates.Instance.Changed += OnModalStateChangeDuringDrag;
        restoreCardIdx = Owner.GetVisualIndexInHand(this);
        SetCastsShadows(true);
        dangly = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.Dangly);
        dangly.Init(transform, 1f);

        // Notify scripting host (only triggers when a OnBeginDrag has a matching node)
        SGame sgame = SceneSingleton<GameController>.Instance.SGame;
        using (var presentation = Presentation.Build(sgame, "Card.BeginDrag")) {
            SPlayer splayer = sgame.GetPlayer(Owner.Index);
            var sent = sgame.GetEntity(Iid);
            ScenarioScript.FireEvent(GameScriptContext.BeginDrag(sgame, splayer, sent, presentation));
        }

        return true;
    }

    /// <summary>
    /// Projects the pointer onto the drag plane, moves the card there, and re-evaluates the cast
    /// and drop state every frame.
    /// </summary>
    public void OnDrag(Vector3 pointerPosition) {
        XDebug.Verify(Dragging);

        Vector3 newPos, planeNormal;
        SceneSingleton<GameController>.Instance.DragScreenPosToWorldPos(
            pointerPosition, transform.position, out newPos, out planeNormal);
        SetPosition(newPos);

        if (dangly != null) {
            dangly.GravityNormal = planeNormal;
        }

        updateDragDropFunctions();
    }

    public void SetDropAction(Action<Card> action) {
        DropAction = action;
    }

    /// <summary>
    /// Only acts while the card sits visually in a hand that is dragging a card.
    /// </summary>
    public void CancelDrag() {
        Hand vcHand = VisualContainer as Hand;
        if (vcHand != null) {
            if (vcHand.IsDraggingCard) {
                Owner.Hand.CancelDragCard();
            }
        }
    }

    /// <summary>
    /// The order matters: drag state and modal are cleared and the card set idle before DropAction
    /// runs, so a drop action sees an idle hand card. The one-stage modal is cleared afterwards,
    /// and only if this card still owns it. The mana bar drag preview is reset last.
    /// </summary>
    public void OnEndDrag() {
        if (Dragging) {
            DestroyPlaceholder();
            AnimPath.Cancel(gameObject);
            ModalStates.Instance.Changed -= OnModalStateChangeDuringDrag;
            ModalStates.Instance.Clear(ModalState.CardDragging);
            SetState(CardState.IdleInHand);

            if (dangly != null) {
                UnityEngine.Object.Destroy(dangly.gameObject);
                dangly = null;
            }

            // Notify scripting host (only triggers when a OnEndDrag has a matching node)
            SGame sgame = SceneSingleton<GameController>.Instance.SGame;
            using (var presentation = Presentation.Build(sgame, "Card.EndDrag")) {
                SPlayer splayer = sgame.GetPlayer(Owner.Index);

                var sent = sgame.GetEntity(Iid);
                ScenarioScript.FireEvent(GameScriptContext.EndDrag(sgame, splayer, sent, presentation));
            }

            if (DropAction == null) {
                SnapBackToHand();
            } else {
                DropAction(this);
                DropAction = null;
            }

            if (ModalStates.Instance.GetActorForState(ModalState.OneStageCast) == this) {
                ModalStates.Instance.Clear(ModalState.OneStageCast);
            }

            bool casted; // Unused.
            Owner.ManaBar.UpdateDragDrop(false, out casted);
        }
    }

    /// <summary>
    /// Any modal state listed below that gets set during this card's drag cancels the drag through
    /// the hand.
    /// </summary>
    private void OnModalStateChangeDuringDrag(object sender, ModalStateChangedArgs args) {
        if (Dragging && GetDraggingCard() == this) {
            if (args.Set && Enumerable.Contains(cancelDragModalStates, args.State)) {
                Owner.Hand.CancelDragCard();
            }
        }
    }

    private static readonly ModalState[] cancelDragModalStates = new[] {
        ModalState.CardZoom,
        ModalState.CardWheel,
        ModalState.CardWheelModal,
        ModalState.TwoStageCast,
        ModalState.CreatureActionMenu,
        ModalState.CreatureDragging,
        ModalState.GameEnd,
        ModalState.SettingsMenu,
        ModalState.GameDialog,
        ModalState.Gallery,
        ModalState.LostFocus
    };

    /// <summary>
    /// Only the topmost modal mode counts. A drag below another modal state returns null.
    /// </summary>
    public static Card GetDraggingCard() {
        if (ModalStates.Instance.Mode != ModalState.CardDragging) {
            return null;
        }
        return ModalStates.Instance.Actor as Card;
    }

    /// <summary>
    /// Pointer coordinates must lie within [0, width) and [0, height).
    /// </summary>
    private bool isPointerInScreen() {
        return Input.mousePosition.x >= 0 &&
               Input.mousePosition.x < Screen.width &&
               Input.mousePosition.y >= 0 &&
               Input.mousePosition.y < Screen.height;
    }

    /// <summary>
    /// Runs once per drag frame. An active one-stage cast ends when dragging stops, casting becomes
    /// illegal, or the pointer is over the hand or the burn area. An active two-stage cast ends
    /// when casting becomes illegal. Otherwise, leaving the hand and burn area starts a one-stage
    /// cast if the card is castable, or arms the error drop.
    /// </summary>
    private void updateDragDropFunctions() {
        bool pointerOverManabar =
            Dragging && Owner.ManaBar.CanReactToCard(this);

        bool pointerOverBurn;
        Owner.ManaBar.UpdateDragDrop(pointerOverManabar, out pointerOverBurn);
        bool pointerOverHand = Owner.Hand.IsPointerOverHandZone();

        if (ModalStates.Instance.IsActive(ModalState.OneStageCast)) {
            // Stop showing afford even if high on the screen to emphasize player is
            // stopping burning/canceling casting.
            if (!Dragging || !CanBeCast() || pointerOverHand ||
                pointerOverBurn) {
                ModalStates.Instance.Clear(ModalState.OneStageCast);
            }
        } else if (ModalStates.Instance.IsActive(ModalState.TwoStageCast)) {
            if (!CanBeCast()) {
                ModalStates.Instance.Clear(ModalState.TwoStageCast);
            }
        } else if (Dragging && Owner.IsUiEnabled) {
            if (!pointerOverHand && !pointerOverBurn && isPointerInScreen()) {
                if (CanBeCast()) {
                    beginOneStageCasting();
                } else {
                    SetDropAction(displayCardDropError);
                }
            } else {
                // Delegate equality compares the method and the target instance, so only these two
                // drop actions set by this card are cleared. Any other action stays.
                if (DropAction == new Action<Card>(displayCardDropError) ||
                    DropAction == new Action<Card>(onOneStageCastDrop)) {
                    SetDropAction(null);
                }
            }
        }
    }

    /// <summary>
    /// A drop onto the hand does nothing here. The tutorial and then the hints system may consume
    /// the drop. Otherwise the cast error is localized and shown, and the card snaps back if it
    /// still belongs to the hand.
    /// </summary>
    private void displayCardDropError(Card card) {
        if (card.Owner.Hand.IsPointerDirectlyOverHand()) {
            return;
        }

        if (TutorialController.HandleCardDropError(card)) {
            return;
        } else if (SceneSingleton<GameController>.IsInstantiated &&
                   SceneSingleton<GameController>.Instance.Hints.HandleOnDropError(card)) {
            return;
        }

        string err = card.GetCastError();
        if (!string.IsNullOrEmpty(err)) {
            string errmsg = Localization.Get(err);
            SceneSingleton<GameController>.Instance.DisplayError(errmsg);
        }

        if (XDebug.Verify(card.LogicalContainer == card.Owner.Hand)) {
            card.SnapBackToHand();
        }
    }

    /// <summary>
    /// Turning the threat off also stops the effect. Turning it on creates the effect only if none
    /// is running.
    /// </summary>
    public void ThreatenBurn(bool threaten) {
        HighlightSelector.EnableFlags(HighlightStyleFlags.Burning, threaten);
        if(!threaten) {
            stopBurnThreatenFx();
            return;
        }

        if (burnThreatenFx == null) {
            burnThreatenFx =
                PlayFxFromPrefab(
                    GlobalSingleton<GameDatabase>.Instance.prefabs.CardBurnThreaten,
                    this, 0);
        }
    }

    private void stopBurnThreatenFx() {
        if (burnThreatenFx != null) {
            burnThreatenFx.StopFx();
            burnThreatenFx = null;
        }
    }

    /// <summary>
    /// Validation happens before any animation. A rejected burn snaps the card back, while an error
    /// from Perform is only logged after the card has already been animated to the burn target.
    /// </summary>
    public void BurnFromUi() {
        if (CanBeBurned()) {
            if (ModalStates.Instance.GetActorForState(ModalState.CardZoom) == this) {
                ModalStates.Instance.Clear(ModalState.CardZoom);
            }

            DestroyPlaceholder();
            AnimPath.Cancel(gameObject);
            SelectionController.AllPlayersUnselect(this);
            GameAction action = GameAction.BuildBurn(this);
            string err = GamePerformer.Instance.ValidateAction(Owner, action);
            if (err != null) {
                SnapBackToHand();
                return;
            }

            AnimatePlayCard(Owner.BurnTarget, GameDatabase.UiData.PlayCardAnimateTime);
            err = GamePerformer.Instance.Perform(Owner, action);
            if (err != null) {
                XDebug.LogWarning(err);
            }
        }
    }

    /// <summary>
    /// The first call with a valid card builds a throwaway burn effect, reads its contact time,
    /// adds 0.1 s and caches the result. Without a card or prefab, the fallback PlayCardAnimateTime
    /// + ShowPlayedCardTime is returned and not cached.
    /// </summary>
    public static float GetBurnContactTimeEstimate(IID cardIid) {
        if (!burnContactTime.HasValue) {
            var card = SceneSingleton<GameController>.Instance.
                       TryGetObject<Card>(cardIid);
            var burnFx = FxRoot.CreateFromPrefab(
                GlobalSingleton<GameDatabase>.Instance.prefabs.CardBurnFx);
            if (card == null || burnFx == null) {
                // fallback time:
                return GameDatabase.UiData.PlayCardAnimateTime + 
                    GameDatabase.UiData.ShowPlayedCardTime;
            } else {
                burnFx.Initialize(new FxParams(card, card.Owner,
                                               (int)card.CardData.burn));
                burnContactTime = burnFx.ContactTime + 0.1f;
                UnityEngine.Object.Destroy(burnFx.gameObject);
            }
        }

        return burnContactTime.Value;
    }

    /// <summary>
    /// Marks the card burning and pending destruction, plays the burn effect at the mana bar, and
    /// moves the card to the burn target. On arrival a display-only burned copy sits just behind it
    /// in AnimationRoot. The face switches to an imposter with a copy of the burn material, and
    /// burnFinish dissolves it. The tracker records the card in the library as burned.
    /// </summary>
    public void Burn(bool isCardEphemeral) {
        CancelDrag();

        SetCastsShadows(false);
        SetState(CardState.Burning);
        HighlightSelector.EnableFlags(HighlightStyleFlags.Burning, true);
        SceneSingleton<GameController>.Instance.PendingDestruction.Add(Iid);
        FxRoot fxpref = Owner.IsBackPlayer
                            ? GlobalSingleton<GameDatabase>.Instance.prefabs.
                              CardBurnFxBackPlayer
                            : GlobalSingleton<GameDatabase>.Instance.prefabs.
                              CardBurnFx;

        PlayFxFromPrefab(fxpref, new FxEntity(Owner.PlayerIdx, Owner.ManaBar.transform),
                         (int)CardData.burn);

        Material burnMaterial = GameDatabase.UiData.CardBurnMaterial[(int)data.burn];
        XDebug.Verify(burnMaterial != null,
                      "Missing burn material in game database for mana type: {0}", data.burn);

        var burnTarget = Owner.BurnTarget;
        SetVisualContainer(burnTarget);

        Vector3 finalPos, roundedFinalRot;
        Quaternion finalRot;
        burnTarget.GetCardPosition(this, out finalPos, out finalRot, out roundedFinalRot);
        var animationNodes = new AnimPath.Node[] {
                new AnimPath.Node(finalPos, finalRot, GameDatabase.UiData.PlayCardAnimateTime),
            };
        var revealedFlags = SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags;
        var burnCardData = CardData;
        AnimPath.Animate(
            gameObject, animationNodes,
            delegate {
                Card burntCard = Instantiate(burnCardData);
                burntCard.transform.SetParent(AnimationRoot, false);
                burntCard.transform.localPosition = new Vector3(0, 0, 0.01f);
                burntCard.transform.localRotation = Quaternion.identity;
                burntCard.Init(IID.Invalid, burnCardData, BurnState.Burned, this.OwnerIndex, this.cardFlags,
                               revealedFlags, revealedFlags, false, false);
                burntCard.SetDisplayOnly();
                burntCard.SetLayer(gameObject.layer);
                burntCard.SetActive(true);
                burntCard.ShowCard(1f, false);

                EnableFaceImposter(true, BaseCard.ImposterRenderMode.WorldSpace);
                // The imposter's texture is copied onto the new burn material and the old imposter
                // material is destroyed, so the dissolve shader shows the current face.
                Material mat = new Material(burnMaterial);
                mat.mainTexture = FaceImposter.material.mainTexture;
                Destroy(FaceImposter.material);
                FaceImposter.material = mat;

                HighlightSelector.ClearFlags();
                StartCoroutine(burnFinish(isCardEphemeral));
            },
            AnimPath.PathFlags.CallFinishOnDestroy |
            AnimPath.PathFlags.CallFinishOnDisable |
            AnimPath.PathFlags.CallFinishOnCancel |
            AnimPath.PathFlags.CallFinishOnAppend |
            AnimPath.PathFlags.DisallowAppend |
            AnimPath.PathFlags.DestroyOnDisable |
            AnimPath.PathFlags.EaseIn | AnimPath.PathFlags.EaseOut);
        GameController.TrackCard(
            Owner.Index, PlayerIdx, Iid, CardGuid, BurnState.Burned,
            this.CardFlags, RevealedAndRevealedStealthFlags,
            CardTracker.TrackedZone.Library);
        TutorialController.OnBurnBegin(Owner, this);
        startGameplayCardToPlayTargetAudioClip(finalPos);
    }

    /// <summary>
    /// Raises _SliceAmount from 0 toward 1 over ShowPlayedCardTime, one step per frame. Example:
    /// with 1 s, a frame at 0.5 s sets 0.5. An ephemeral card is then banished. Any other card
    /// moves to the midpoint between the library's draw and bottom targets, turned for the owner's
    /// side, and is destroyed on arrival.
    /// </summary>
    private IEnumerator burnFinish(bool isCardEphemeral) {
        ThreatenBurn(false);

        float startTime = Time.time;
        float showTime = GameDatabase.UiData.ShowPlayedCardTime;
        while (Time.time < (startTime + showTime)) {
            float burntPercent = (Time.time - startTime) / showTime;
            FaceImposter.material.SetFloat("_SliceAmount", burntPercent);
            yield return null;
        }

        SceneSingleton<GameController>.Instance.RaiseOnBurned(Owner, this);
        if (isCardEphemeral) {
            BanishFromGame();
        } else {
            Vector3 aboveLibrary = (Owner.Library.DrawTarget + Owner.Library.BottomTarget) /
                                   2;
            Quaternion rotAboveLibrary = Owner.IsBackPlayer
                ? Quaternion.Euler(180, 0, 0)
                : Quaternion.Euler(0, 180, 0);
            rotAboveLibrary = Owner.Library.transform.rotation * rotAboveLibrary;
            float burntMovementTime =
                GlobalSingleton<GameDatabase>.Instance.uiData.BurnToLibraryTime;
            System.Action endFn = delegate {
                SetState(CardState.PendingDestruction);
                SceneSingleton<GameController>.Instance.ScheduleForDestruction(
                    gameObject);
            };
            AnimPath.Animate(gameObject, aboveLibrary, rotAboveLibrary,
                              burntMovementTime, endFn);
            FxRoot findTheDamnPrefab = null;
            if (Owner.IsBackPlayer) {
                findTheDamnPrefab =
                    GlobalSingleton<GameDatabase>.Instance.prefabs.
                        CardBurnFinishBackPlayer;
            } else {
                findTheDamnPrefab =
                    GlobalSingleton<GameDatabase>.Instance.prefabs.
                        CardBurnFinishFrontPlayer;
            }

            if (findTheDamnPrefab != null) {
                FxParams burnFinishParam = new FxParams(this, this, (int)CardData.burn);
                FxRoot.PlayFromPrefab(findTheDamnPrefab, burnFinishParam);
            }
        }
    }

    public int DefaultFxIntensity {
        get { return CastingCostClear; }
    }

    /// <summary>
    /// Uses the shown clear cost as the effect intensity.
    /// </summary>
    public FxRoot PlayFxFromPrefab(FxRoot fxPrefab) {
        return PlayFxFromPrefab(fxPrefab, this, DefaultFxIntensity);
    }

    /// <summary>
    /// A card-specific casting effect path takes precedence over the default prefab. With neither,
    /// nothing plays.
    /// </summary>
    private void playCastingVfx(Entity target, int intensity, FxRoot defaultFx) {
        if (!string.IsNullOrEmpty(data.castingVfx)) {
            PlayFxFromPrefab(data.castingVfx, target,
                             intensity);
        } else if (defaultFx != null) {
            PlayFxFromPrefab(defaultFx, target, intensity);
        }
    }

    /// <summary>
    /// Node times are measured from the start of the path. Example: 0.4 s to the display point, a
    /// 0.3 s pause and 0.5 s to the mat give times 0.4, 0.7 and 1.2. A local cast pauses in front
    /// of the camera at SummonLocalDz from the lane position. A remote cast pauses at the shared
    /// summon target.
    /// </summary>
    public void Summon(Lane lane, int laneLine, bool isLocalUIAction) {
        CancelDrag();
        lane.OnCreatureSummoning(this);

        Vector3 finalPos, roundedFinalRot;
        Quaternion rot;
        lane.GetCreaturePosition(out finalPos, out rot, out roundedFinalRot,
                                 laneLine);
        rot = Quaternion.LookRotation(lane.transform.forward, lane.transform.up);

        var nodeList = new List<AnimPath.Node>();
        var uiData = GameDatabase.UiData;
        float curTime;
        if (isLocalUIAction) {
            var mainCam = UnityEngine.Camera.main;
            Vector3 dirSummonLocalDisplay = mainCam.transform.position - finalPos;
            dirSummonLocalDisplay.Normalize();
            Vector3 summonLocalDisplay = finalPos +
                                         dirSummonLocalDisplay *
                                         SceneSingleton<GameController>.Instance.
                                         SummonLocalDz;
            float localToDisplay = uiData.CreatureSummonLocalToDisplayTargetTime;
            curTime = +localToDisplay + GameDatabase.UiData.CreatureSummonLocalDisplayPauseTime;
            nodeList.Add(
                new AnimPath.Node(
                    summonLocalDisplay, mainCam.transform.rotation, localToDisplay,
                    AnimPath.FieldFlags.CubicPos));
            nodeList.Add(
                new AnimPath.Node(
                    summonLocalDisplay, mainCam.transform.rotation, curTime,
                    AnimPath.FieldFlags.CubicPos));
        } else {
            Transform summonTargetTrs =
                SceneSingleton<GameController>.Instance.summonTarget.transform;
            float toDisplay = uiData.CreatureSummonToDisplayTargetTime;
            curTime = toDisplay + uiData.CreatureSummonDisplayPauseTime;
            nodeList.Add(
                new AnimPath.Node(
                    summonTargetTrs.position, summonTargetTrs.rotation,
                    toDisplay, AnimPath.FieldFlags.CubicPos));
            nodeList.Add(
                new AnimPath.Node(
                    summonTargetTrs.position, summonTargetTrs.rotation, curTime,
                    AnimPath.FieldFlags.CubicPos));
        }

        // A trailing summon animation onto the battle mat.
        curTime = curTime + uiData.CreatureSummonToBattleMat;
        nodeList.Add(new AnimPath.Node(
                        finalPos, rot, curTime, AnimPath.FieldFlags.CubicPos));
        // On completion the card becomes InPlay and is hidden. A hidden stealth card, or one
        // without its own contact effect, uses the default or prestige summon effect, with the
        // card's health as intensity.
        AnimPath.Animate(
            gameObject, nodeList,
            delegate {
                SetState(CardState.InPlay);
                HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, false);
                UpdateCastableHighlight();
                SetActive(false);
                FxRoot summonFxPrefab = null;
                if (HasStealthAndIdentityHidden || string.IsNullOrEmpty(CardData.SummonBoardContactFx)) {
                    summonFxPrefab = FxRoot.CreateFromPrefab(
                                         CardData.IsVanity
                                             ? GlobalSingleton<GameDatabase>.Instance.prefabs.
                                                 CreatureSummonFxPrestige
                                             : GlobalSingleton<GameDatabase>.Instance.prefabs.
                                                 CreatureSummonFxDefault);
                } else {
                    summonFxPrefab = FxRoot.CreateFromResource(CardData.SummonBoardContactFx);
                }  

                if (XDebug.Verify(summonFxPrefab != null)) {
                    FxParams fxParams = new FxParams(this, lane, CardData.health);
                    summonFxPrefab.StartFx(fxParams);
                }

                FxUtil.Play(this.CardDataOrStealthCardData.EnterSfx, PlayerIdx, lane.transform.position);
            },
            AnimPath.PathFlags.CallFinishOnDestroy |
            AnimPath.PathFlags.CallFinishOnDisable |
            AnimPath.PathFlags.CallFinishOnCancel |
            AnimPath.PathFlags.CallFinishOnAppend |
            AnimPath.PathFlags.DisallowAppend |
            AnimPath.PathFlags.DestroyOnDisable |
            AnimPath.PathFlags.EaseIn |
            AnimPath.PathFlags.EaseOut);
        // These run right after the path starts, so the card is Casting while it flies and becomes
        // InPlay in the callback.
        HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
        SetVisualContainer(SceneSingleton<GameController>.Instance.summonTarget);
        SetState(CardState.Casting);
        GameController.TrackCard(
            Owner.Index, PlayerIdx, Iid, CardGuid, BurnState, CardFlags,
            RevealedAndRevealedStealthFlags,
            CardTracker.TrackedZone.InPlay);
        startGameplayCardToPlayTargetAudioClip(finalPos);
    }

    /// <summary>
    /// The three nodes fall at 35%, 75% and 100% of animLength. Example: 2 s gives 0.7, 1.5 and
    /// 2.0. The final rotation includes the lane's reading orientation.
    /// </summary>
    public void Enchant(Lane lane, float animLength, bool isLocalUIAction) {
        CancelDrag();
        lane.OnEnchanting(this);
        SetState(CardState.Casting);
        HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
        SetVisualContainer(SceneSingleton<GameController>.Instance.summonTarget);

        Vector3 finalPos, roundedFinalRot;
        Quaternion finalRot;
        lane.GetEnchantmentPosition(out finalPos, out finalRot, out roundedFinalRot);
        finalRot *= lane.GetReadingOrientation();

        Transform summonTargetTrs =
            SceneSingleton<GameController>.Instance.summonTarget.transform;
        var nodeList = new List<AnimPath.Node>();
        if (isLocalUIAction) {
            var mainCam = UnityEngine.Camera.main;
            Vector3 dirSummonLocalDisplay = mainCam.transform.position - finalPos;
            dirSummonLocalDisplay.Normalize();
            Vector3 summonLocalDisplay =
                finalPos + dirSummonLocalDisplay *
                SceneSingleton<GameController>.Instance.SummonLocalDz;
            nodeList.Add(
                new AnimPath.Node(
                    summonLocalDisplay, mainCam.transform.rotation, animLength * 0.35f,
                    AnimPath.FieldFlags.CubicPos));
            nodeList.Add(
                new AnimPath.Node(
                    summonLocalDisplay, mainCam.transform.rotation, animLength * 0.75f,
                    AnimPath.FieldFlags.CubicPos));
        } else {
            nodeList.Add(
                new AnimPath.Node(
                    summonTargetTrs.position, summonTargetTrs.rotation, animLength * 0.35f,
                    AnimPath.FieldFlags.CubicPos));
            nodeList.Add(
                new AnimPath.Node(
                    summonTargetTrs.position, summonTargetTrs.rotation, animLength * 0.75f,
                    AnimPath.FieldFlags.CubicPos));
        }

        nodeList.Add(new AnimPath.Node(
                        finalPos, finalRot, animLength, AnimPath.FieldFlags.CubicPos));

        FxRoot summonFxPrefab = CardData.IsVanity
                                    ? GlobalSingleton<GameDatabase>.Instance.prefabs.
                                        LaneEnchantmentSummonFxVanityDefault
                                    : GlobalSingleton<GameDatabase>.Instance.prefabs.
                                        LaneEnchantmentSummonFxDefault;
        AnimPath.Animate(
            gameObject, nodeList,
            delegate {
                SetState(CardState.InPlay);
                HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, false);
                UpdateCastableHighlight();
                SetActive(false);
                playCastingVfx(lane, CardData.health, summonFxPrefab);
            },
            AnimPath.PathFlags.CallFinishOnDestroy |
            AnimPath.PathFlags.CallFinishOnDisable |
            AnimPath.PathFlags.CallFinishOnCancel |
            AnimPath.PathFlags.CallFinishOnAppend |
            AnimPath.PathFlags.DisallowAppend |
            AnimPath.PathFlags.DestroyOnDisable |
            AnimPath.PathFlags.EaseIn | AnimPath.PathFlags.EaseOut);

        TutorialController.OnCastSpell(lane.Player, this, null);
        GameController.TrackCard(
            Owner.Index, PlayerIdx, Iid, CardGuid, BurnState, CardFlags,
            RevealedAndRevealedStealthFlags,
            CardTracker.TrackedZone.InPlay);
        startGameplayCardToPlayTargetAudioClip(finalPos);
    }

    /// <summary>
    /// Remote casts draw targeting lines when casting arrows are enabled and the card asks for
    /// them. The completion callback plays the casting effect on each target that has a scene
    /// object, enumerating targets only at that point.
    /// </summary>
    public void CastSpell(
        Player caster, IEnumerable<ISEntity> targets, bool isLocalUIAction) {
        if (!XDebug.Verify(
                (CardData.type == CardType.Spell || CardData.type == CardType.Item) &&
                caster != null)) {
            return;
        }

        CancelDrag();
        SetState(CardState.Casting);
        HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
        if (!isLocalUIAction && SceneSingleton<GameController>.Instance.ShowCastingArrows &&
            CardData.TargetingLine) {
            ShowTargetingLines(caster, targets);
        }
        Action castSpell = delegate {
                HighlightSelector.ClearFlags();
                foreach (var target in targets) {
                    var targetEntity = SceneSingleton<GameController>.Instance.
                                       TryGetObject<Entity>(target.Iid);
                    if (targetEntity != null) {
                        playCastingVfx(targetEntity, CardData.health,
                                       null);
                    }
                }
            };
        AnimatePlayCard(
            caster.CastTarget, GameDatabase.UiData.PlayCardAnimateTime, endFn: castSpell,
            tryAppend: true);
        TutorialController.OnCastSpell(caster, this, targets);
    }

    /// <summary>
    /// Returns the animation length from castArtifact, so callers can wait for it. The play sound
    /// is aimed at the chosen slot.
    /// </summary>
    public float CastArtifact(
        Player player, int slotIndex, bool isLocalUIAction) {
        if (!XDebug.Verify(
                CardData.type == CardType.Artifact && player != null)) {
            return 0f;
        }

        float castArtifactLength = castArtifact(
            player, slotIndex, isLocalUIAction, onAnimated: delegate {
            SetState(CardState.InPlay);
            HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, false);
            UpdateCastableHighlight();
            ShowCard(0);
        });

        PlayerModifierSlot castArtifactSlot =
            player.GetPlayerModifierSlot(slotIndex);
        startGameplayCardToPlayTargetAudioClip(castArtifactSlot.transform.position);

        return castArtifactLength;
    }

    /// <summary>
    /// A local cast goes straight to the slot in 2×PlayCardAnimateTime, shrinking to a third of its
    /// world scale. A remote cast shows the card at the burn-target pose, drifts for
    /// ShowCastArtifactTime, then goes to the slot. Example: 0.5 and 1 give nodes at 0.5, 1.5 and
    /// 2.0 and a length of 2.0.
    /// </summary>
    private float castArtifact(Player caster, int slotIndex, bool isLocalUIAction,
                               System.Action onAnimated = null) {
        CancelDrag();
        SetState(CardState.Casting);
        HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);

        PlayerModifierSlot slot = caster.GetPlayerModifierSlot(slotIndex);
        if (!XDebug.Verify(slot != null)) {
            return 0f;
        }

        var castArtifactEnd = new System.Action(
            delegate {
                HighlightSelector.ClearFlags();
                playCastingVfx(slot, CardData.health, null);
                if (onAnimated != null) {
                    onAnimated();
                }
            });

        float animateLength = 0f;
        Vector3 finalPos, roundedFinalRot;
        Quaternion rot;
        caster.BurnTarget.GetCardPosition(this, out finalPos, out rot, out roundedFinalRot);
        var nodes = new List<AnimPath.Node>();


        if (isLocalUIAction) {
            animateLength = GameDatabase.UiData.PlayCardAnimateTime * 2;
            nodes.Add(new AnimPath.Node(slot.transform.position, slot.transform.rotation,
                                        transform.lossyScale / 3f, animateLength));
        } else {
            nodes.Add(
                new AnimPath.Node(
                    finalPos, rot, roundedFinalRot, GameDatabase.UiData.PlayCardAnimateTime,
                    AnimPath.FieldFlags.CubicPos));
            nodes.Add(
                new AnimPath.Node(
                    finalPos, rot, roundedFinalRot,
                    GameDatabase.UiData.PlayCardAnimateTime +
                    GameDatabase.UiData.ShowCastArtifactTime, AnimPath.FieldFlags.Drift));
            nodes.Add(new AnimPath.Node(slot.transform.position, slot.transform.rotation,
                                        transform.lossyScale / 3f,
                                        GameDatabase.UiData.ShowCastArtifactTime +
                                        GameDatabase.UiData.PlayCardAnimateTime * 2));
            animateLength = GameDatabase.UiData.PlayCardAnimateTime * 2 +
                            GameDatabase.UiData.ShowCastArtifactTime;
        }

        AnimPath.Animate(
            gameObject, nodes, castArtifactEnd,
            AnimPath.PathFlags.CallFinishOnDestroy |
            AnimPath.PathFlags.CallFinishOnDisable |
            AnimPath.PathFlags.CallFinishOnCancel |
            AnimPath.PathFlags.CallFinishOnAppend |
            AnimPath.PathFlags.DisallowAppend |
            AnimPath.PathFlags.DestroyOnDisable |
            AnimPath.PathFlags.EaseIn | AnimPath.PathFlags.EaseOut);
        GameController.TrackCard(
            Owner.Index, PlayerIdx, Iid, CardGuid, BurnState, CardFlags,
            RevealedAndRevealedStealthFlags,
            CardTracker.TrackedZone.InPlay);
        return animateLength;
    }

    /// <summary>
    /// Returns the first non-empty title among alive abilities triggered by this trigger, or null.
    /// </summary>
    public string GetWheelTitle(Trigger trigger) {
        foreach (var ability in Abilities.GetAbilities(CardData)) {
            if (!ability.IsAlive) {
                continue;
            }

            if (!ability.Data.IsTriggered(trigger)) {
                continue;
            }
            
            if (!string.IsNullOrEmpty(ability.Data.WheelTitle)) {
                return ability.Data.WheelTitle;
            }
        }
        return null;
    }

    /// <summary>
    /// Dispatches by card type. Spells and items depend on their targeting style, artifacts pick a
    /// slot, and creatures and lane enchantments start two-stage targeting. Any other type does
    /// nothing.
    /// </summary>
    public void CastFromUi() {
        if (!XDebug.Verify(CanBeCast())) {
            return;
        }
        switch (CardData.type) {
            default:
                return;
            case CardType.Spell:
            case CardType.Item:
                castSpellFromUi();
                return;
            case CardType.Artifact:
                castArtifactFromUi();
                return;
            case CardType.Creature:
            case CardType.LaneEnchantment:
                beginTwoStageCasting();
                return;
        }
    }

    /// <summary>
    /// A targeting-controller style, or a hand or graveyard style with no fixed player, starts
    /// two-stage casting. A fixed player opens card or graveyard targeting for that player. An
    /// untargeted spell is cast at once against that player or against the null entity.
    /// </summary>
    private void castSpellFromUi() {
        if (!XDebug.Verify(
                (CardData.type == CardType.Spell || CardData.type == CardType.Item) &&
                CanBeCast())) {
            return;
        }
        
        Trigger trigger;
        if (!CardData.TryGetCastSpellOrItemTrigger(out trigger)) {
            return;
        }
        Player playerContext;
        var targetingStyle = GetTargetingStyle(trigger, out playerContext);
        if (targetingStyle == CardTargetingStyle.TargetingController) {
            beginTwoStageCasting();
        }
        else if (targetingStyle == CardTargetingStyle.CardInHand) {
            if (playerContext == null) {
                beginTwoStageCasting();
            }
            else {
                beginSpellCardTargeting(playerContext);
            }
        }
        else if (targetingStyle == CardTargetingStyle.CardInGraveyard) {
            if (playerContext == null) { 
                beginTwoStageCasting();
            }
            else {
                beginSpellGraveyardTargeting(
                    Owner, playerContext, GetWheelTitle(trigger));
            }
        }
        else {
            IEntity target = playerContext != null ? (IEntity)playerContext : NullEntity.Instance;
            performCastSpell(new ActionTarget[] {target.BuildActionTarget()});
        }
    }

    /// <summary>
    /// The targeting controller picks a slot and calls back with it, or with null on cancel.
    /// </summary>
    private void castArtifactFromUi() {
        SceneSingleton<TargetingController>.Instance.
            GetArtifactCastTarget(
                Owner, this, CardData, true, performCastArtifact);
    }

    /// <summary>
    /// Enters PendingCast before validating. A rejected action snaps the card back. An accepted one
    /// hovers at the cast target for an extra second and is then performed. A null slot cancels
    /// casting.
    /// </summary>
    private void performCastArtifact(PlayerModifierSlot target) {
        if (target != null) {
            AnimPath.Cancel(gameObject);
            SetState(CardState.PendingCast);
            HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
            GameAction action =
                GameAction.BuildCastArtifactOrCastArtifactOutOfTurn(
                    this, target);
            if (GamePerformer.Instance.ValidateAction(Owner, action) != null) {
                SnapBackToHand();
                return;
            }
            AnimatePlayCard(
                Owner.CastTarget, GameDatabase.UiData.PlayCardAnimateTime, hover: 1f);
            XDebug.Verify(
                GamePerformer.Instance.Perform(Owner, action) == null);
        } else {
            cancelCasting();
        }
    }

    private void performSummonOrEnchant(IEntity target) {
        Lane lane = target as Lane;
        if (!XDebug.Verify(lane != null && lane.IsLaneController(Owner))) {
            return;
        }

        SetState(CardState.PendingCast);
        GameAction action;
        if (CardData.type == CardType.Creature) {
            action = GameAction.BuildSummonOrSummonOutOfTurn(this, lane);
        } else {
            action = GameAction.BuildEnchantLaneOrEnchantLaneOutOfTurn(this, lane);
        }

        string err = GamePerformer.Instance.ValidateAction(
            Owner, action);
        if (err != null) {
            if (GlobalSingleton<ClientController>.IsInstantiated &&
                GlobalSingleton<ClientController>.Instance.IsStandAlone) {
                XDebug.LogWarning(
                    string.Format("Failed to apply action: {0}: error: {1}", action, err));
            }
            SnapBackToHand();
            return;
        }
        animatePlayCardBoard(
            lane, GameDatabase.UiData.CreatureSummonToBattleMat, hover: 0);
        XDebug.Verify(
            GamePerformer.Instance.Perform(Owner, action) == null);
    }
    
    /// <summary>
    /// Enters PendingCast, validates, then animates to the cast target before performing. The
    /// optional value store carries extra choices such as CastingChoice.
    /// </summary>
    private void performCastSpell(
        ActionTarget[] targets, Dictionary<string, object> valueStore = null) {
        AnimPath.Cancel(gameObject);
        SetState(CardState.PendingCast);
        GameAction action = GameAction.BuildCastSpellOrCastSpellOutOfTurn(
            this, targets, valueStore);
        if (GamePerformer.Instance.ValidateAction(Owner, action) != null) {
            SnapBackToHand();
            return;
        }
        AnimatePlayCard(
            Owner.CastTarget, GameDatabase.UiData.PlayCardAnimateTime, hover: 0);
        HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
        XDebug.Verify(
            GamePerformer.Instance.Perform(Owner, action) == null);
    }

    /**
     * Two-stage spell casting is designated as spells with complicated targeting.
     */
    private void beginTargetingController(bool secondStage = false) {
        // For spells and items the targeting controller is used only when CardAbilities approves
        // single-target targeting, and the casting preview follows the hovered target. Creatures
        // and lane enchantments always start with a summon style. The second-stage styles are used
        // after the card has been played from the hand.
        var sgame = SceneSingleton<GameController>.Instance.SGame;
        SCard scard = sgame.GetEntity<SCard>(Iid);
        if (!XDebug.Verify(scard != null)) { return; }

        bool valid = true;
        var targetingStyle = TargetingStyle.Default;
        Action<IEntity> start = null;
        Action<IEntity> end = null;
        switch (CardData.type) {
            case CardType.Spell:
            case CardType.Item: {
                sgame.ActingPlayer = scard.owner;
                Trigger trigger;
                CardData.TryGetCastSpellOrItemTrigger(out trigger);
                valid = CardAbilities.UseSingleTargetTargetingController(
                    sgame, scard, trigger);
                targetingStyle = secondStage
                                     ? TargetingStyle.SpellAbilitySecondPhase
                                     : TargetingStyle.SpellAbility;
                start = showCastingPreview;
                end = hideCastingPreview;
            }
            break;
            case CardType.Creature:
            case CardType.LaneEnchantment: {
                targetingStyle = secondStage
                                     ? TargetingStyle.SummonSecondPhase
                                     : TargetingStyle.Summon;
            }
            break;
        }

        if (valid) {
            SceneSingleton<TargetingController>.Instance.StartTargeting(
                GameController.GetActiveController(this), this, targetingStyle, true,
                isValidTargetForTargetingController,
                args => onEndTargetingController(args.target),
                start, end);
        }
    }

    /// <summary>
    /// Out-of-play card spells accept a library, graveyard or player when at least one card inside
    /// can be targeted. Library entries become temporary SCards with an invalid IID for that check.
    /// Every other case defers to scard.CanTarget.
    /// </summary>
    private bool isValidTargetForTargetingController(IEntity target) {
        var sgame = SceneSingleton<GameController>.Instance.SGame;
        var scard = sgame.GetEntity<SCard>(Iid);
        if (!XDebug.Verify(scard != null)) {
            return false;
        }

        if (!XDebug.Verify(Owner != null && scard.owner == Owner.Index)) {
            return false;
        }

        sgame.ActingPlayer = Owner.Index;
        if (!TutorialController.CanTarget(target)) {
            return false;
        }

        ISEntity targetEnt = sgame.GetEntity(target.Iid);
        if (targetEnt == null) {
            return false;
        }

        if (scard.CardData.type == CardType.Spell || scard.CardData.type == CardType.Item) {
            Trigger trigger;
            if (!scard.CardData.TryGetCastSpellOrItemTrigger(out trigger)) {
                return false;
            }

            var targetFlags = scard.Abilities.GetTargetFlagsForTrigger(
                scard.CardData, trigger);
            if (targetFlags.HasAnyFlags(TargetFlagPreset.CardsOutOfPlay)) {
                if (targetFlags.HasAnyFlags(
                        TargetFlag.Library) ||
                    targetFlags.HasAnyFlags(
                        TargetFlagPreset.CardsInLibrary)) {
                    var slibrary = targetEnt as SLibrary;
                    if (slibrary != null && slibrary.SPlayer != null) {
                        var entities = new List<SCard>();
                        foreach (var libcard in slibrary) {
                            entities.Add(
                                new SCard(
                                    sgame, IID.Invalid, libcard.Guid, slibrary.SPlayer.Index,
                                    TargetZone.Library, CardFlags.None));
                        }
                        return canTargetPlayerCard(
                            SceneSingleton<GameController>.Instance.SGame,
                            scard,
                            slibrary.SPlayer, trigger,
                            entities);
                    }
                }
                if (targetFlags.HasAnyFlags(
                        TargetFlag.Graveyard) ||
                    targetFlags.HasAnyFlags(
                        TargetFlagPreset.CardsInGraveyard)) {
                    var sgraveyard = targetEnt as SGraveyard;
                    if (sgraveyard != null && sgraveyard.SPlayer != null) {
                        return canTargetPlayerCard(
                            SceneSingleton<GameController>.Instance.
                            SGame,
                            scard,
                            sgraveyard.SPlayer,
                            trigger,
                            sgraveyard.Cards);
                    }
                }
                var splayer = targetEnt as SPlayer;
                if (splayer != null &&
                    targetFlags.HasAnyFlags(
                        TargetFlagPreset.CardsInHand) &&
                    canTargetPlayerCard(
                        SceneSingleton<GameController>.Instance.SGame,
                        scard, splayer,
                        trigger, splayer.hand)) {
                    return true;
                }
            }
        }

        return scard.CanTarget(sgame, targetEnt);
    }

    private int getArtifactCastSlot(SPlayer splayer, SCard scard) {
        return splayer.GetCastPlayerModifierSlotIndex(scard);
    }

    /// <summary>
    /// Applies the would-be action to a GameActionPreview and shows the result. A null or None
    /// target is previewed against NullSEntity. Artifacts are previewed into the slot the owner
    /// would use. SpecificOnly is set from the client setting only after the action is applied.
    /// </summary>
    private void showCastingPreview(IEntity target) {
        var sgame = SceneSingleton<GameController>.Instance.SGame;
        var scard = sgame.GetEntity<SCard>(Iid);
        if (!XDebug.Verify(scard != null)) {
            return;
        }
        sgame.ActingPlayer = scard.owner;

        ISEntity nominalTargetEnt = target == null || target.ActionTargetType == ActionTarget.Type.None
                                        ? (ISEntity)NullSEntity.Instance
                                        : sgame.GetEntity(target.Iid);
        if (nominalTargetEnt == null) {
            return;
        }

        int castingIdx = PlayerIdx;
        var previewState = new GameActionPreview(
            sgame, castingIdx, nominalTargetEnt.Lane,
            specificOnly: true);
        GameAction gameAction;
        if (CardData.type == CardType.Artifact) {
            SPlayer splayer = sgame.GetPlayer(scard.owner);
            if (!XDebug.Verify(splayer != null)) {
                return;
            }
            int castingPlayerModIdx = splayer.GetCastPlayerModifierSlotIndex(scard);
            if (!splayer.PlayerModifierSlots.IsValidIdx(castingPlayerModIdx)) {
                return;
            }
            gameAction = GameAction.BuildCastArtifactOrCastArtifactOutOfTurn(
                sgame, scard, splayer.PlayerModifierSlots[castingPlayerModIdx]);
        } else {
            gameAction = GameAction.BuildCastSpellOrCastSpellOutOfTurn(
                sgame, scard, new[] { target.BuildActionTarget() });
        }

        string err = previewState.ApplyAction(PlayerIdx, gameAction);
        if (err != null) {
            XDebug.Log("Failed to preview cast: " + err);
            return;
        }

        previewState.SpecificOnly = !GlobalSingleton<ClientController>.Instance.ExtendedCombatPreview;
        previewState.AddSpecific(target);
        previewState.Show();
    }

    /// <summary>
    /// Removes every persistent effect whose key begins with "$preview_", then hides the preview
    /// overlay.
    /// </summary>
    private void hideCastingPreview() {
        SceneSingleton<GameController>.Instance.
            RemoveKeyedPersistentFx((string key) => {
                return key.StartsWith("$preview_");
            });
        GameActionPreview.Hide();
    }
    
    private void hideCastingPreview(IEntity target) {
        hideCastingPreview();
    }

    /// <summary>
    /// True if any alive, triggered, out-of-play-targeting ability can accept at least one
    /// candidate. Once-per-turn abilities already used this turn are skipped, as are abilities
    /// whose flags include First or Last.
    /// </summary>
    private bool canTargetPlayerCard(
        SGame sgame, SCard scard, SPlayer targetPlayer, Trigger trigger,
        IEnumerable<SCard> candidateCards) {
        foreach (var ability in scard.Abilities.GetAbilities(scard.CardData)) {
            if (!ability.IsAlive) {
                continue;
            }

            if (ability.OncePerTurn && ability.usedOnTurn == sgame.Turn) {
                continue;
            }

            if (!ability.IsTriggered(trigger)) {
                continue;
            }

            if (!ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsOutOfPlay) ||
                ability.Data.targetFlags.HasAnyFlags(TargetFlag.Last, TargetFlag.First)) {
                continue;
            }

            foreach (var candidateCard in candidateCards) {
                if (canTargetPlayerCard(
                        sgame, scard, ability, candidateCard,
                        trigger)) {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// A nonzero trigger condition accepts the card at once. Otherwise the ability's own target
    /// test decides.
    /// </summary>
    private bool canTargetPlayerCard(
        SGame sgame, SCard scard, SCardAbility ability, SCard targetCard,
        TriggerSet trigger) {
        var activationContext =
            new SActivationContext(sgame, scard, trigger, targetCard);
        if (ability.Data.triggerConditionEval != null &&
            ability.Data.triggerConditionEval.Evaluate(ref activationContext) != 0) {
            return true;
        }
        return ability.IsTriggeredOnTarget(activationContext);
    }

    /// <summary>
    /// A null or None target cancels casting. A spell with activation choices opens the choice
    /// panel. For out-of-play targets the player is resolved from a player, library or graveyard,
    /// and the matching wheel opens. Library targeting is only logged as an error. Everything else
    /// is cast, summoned or enchanted directly.
    /// </summary>
    private void onEndTargetingController(IEntity target) {
        hideCastingPreview(target);

        if (target == null || target.ActionTargetType == ActionTarget.Type.None) {
            cancelCasting();
            return;
        }

        var trigger = Trigger.Last;
        if (CardData.type == CardType.Spell || CardData.type == CardType.Item) {
            if (CardData.TryGetCastSpellOrItemTrigger(out trigger)) {
                foreach (var iabil in Abilities.GetAbilitiesForTrigger(
                    CardData, trigger)) {
                    if (iabil.Data.HasActivationChoices) {
                        presentChoices(iabil, new List<IEntity>() { target }.ToActionTargetArray());
                        return;
                    }
                }
            }
        }

        var targetFlags = Abilities.GetTargetFlagsForTrigger(
            CardData, trigger);
        if (targetFlags.HasAnyFlags(TargetFlagPreset.CardsOutOfPlay) &&
            !targetFlags.HasAnyFlags(TargetFlag.Last)) {
            Player targetPlayer = target as Player;
            if (targetPlayer == null &&
                targetFlags.HasAnyFlags(
                    TargetFlagPreset.CardsInLibrary | TargetFlag.Library)) {
                var lib = target as Library;
                if (lib != null) {
                    targetPlayer = lib.Player;
                }
            }
            if (targetPlayer == null && targetFlags.HasAnyFlags(
                TargetFlagPreset.CardsInGraveyard |
                TargetFlag.Graveyard)) {
                var gy = target as Graveyard;
                if (gy != null) {
                    targetPlayer = gy.Owner;
                }
            }
            if (targetPlayer != null) {
                if (targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard)) {
                    beginSpellGraveyardTargeting(
                        Owner, targetPlayer, GetWheelTitle(trigger));
                }
                else if(targetFlags.HasAnyFlags(
                        TargetFlagPreset.CardsInLibrary)) {
                    XDebug.LogError(
                        "Indirect casting of library targeting spell is NYI");
                }
                else {
                    beginSpellCardTargeting(targetPlayer);
                }
                return;
            }
        }
        
        if (CardData.type == CardType.Spell || CardData.type == CardType.Item) {
            performCastSpell(
                new List<IEntity>() { target }.ToActionTargetArray());
        } else if (CardData.type == CardType.Creature ||
                   CardData.type == CardType.LaneEnchantment) {
            performSummonOrEnchant(target);
        }
    }

    /// <summary>
    /// The card stays PendingCast while the panel is open, so other flows do not treat it as idle.
    /// </summary>
    private void presentChoices(SCardAbility ability, ActionTarget[] targets) {
        if (!XDebug.Verify(
                SceneSingleton<GameController>.Instance.CastingChoicePanel != null &&
                targets != null && ability.Data.HasActivationChoices)) {
            return;
        }

        SceneSingleton<GameController>.Instance.CastingChoicePanel.Show(
            Localization.Get("ChooseAnOption"), ability.Data.ActivationChoices,
            opt => selectChoice(ability, targets, opt));
        SetState(CardState.PendingCast);
    }

    /// <summary>
    /// CastingChoice.None cancels casting. Any other option reaches the action as an integer under
    /// the key "CastingChoice".
    /// </summary>
    private void selectChoice(
        SCardAbility ability, ActionTarget[] targets, CastingChoice option) {
        if (option == CastingChoice.None) {
            cancelCasting();
            return;
        }

        var valueStore = new Dictionary<string, object> {
            {"CastingChoice", (int)option},
        };
        performCastSpell(targets, valueStore);
    }

    /// <summary>
    /// Takes the OneStageCast modal state, whose end callback undoes this setup, and arms the
    /// one-stage drop. Artifacts and untargeted spells fade and preview at once. Spells needing a
    /// target start the targeting controller and fade only while a target is hovered. Hand and
    /// graveyard spells preview only when a player is already fixed.
    /// </summary>
    private void beginOneStageCasting() {
        if (!XDebug.Verify(
                SceneSingleton<GameController>.Instance.SGame.GetEntity<SCard>(Iid) !=
                null)) {
            return;
        }

        updateColliderActive();
        HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
        ModalStates.Instance.Set(ModalState.OneStageCast, this, endOneStageCastingModalState);
        SetDropAction(onOneStageCastDrop);

        // Begin preview.
        bool startPreiviewPreview = false;
        switch (CardData.type) {
            case CardType.Artifact:
                startPreiviewPreview = true;
                break;
            case CardType.Spell:
            case CardType.Item: {
                Trigger trigCast;
                if (CardData.TryGetCastSpellOrItemTrigger(out trigCast)) {
                    Player playerContext;
                    var targetingStyle = GetTargetingStyle(
                        trigCast, out playerContext);
                    switch (targetingStyle) {
                        case CardTargetingStyle.TargetingController:
                            break;
                        case CardTargetingStyle.None:
                            startPreiviewPreview = true;
                            break;
                        case CardTargetingStyle.CardInHand:
                        case CardTargetingStyle.CardInGraveyard:
                            startPreiviewPreview = (playerContext != null);
                            break;
                        default:
                            XDebug.LogWarning(
                                string.Format(
                                    "Unhandled targeting style: {0}", targetingStyle));
                            break;
                    }
                }
            }
            break;
        }

        if (startPreiviewPreview) {
            ThreatenCast(true);
            showCastingPreview(NullEntity.Instance);
        } else {
            SceneSingleton<TargetingController>.Instance.
                OnStickyTargetChanged += onOneStageCastTargetCandidateChanged;
            beginTargetingController();
        }
    }

    /// <summary>
    /// For spectators, a card they cannot see never shows a partial or lerped fade. Example: alpha
    /// 0.2 becomes 0 with no lerp, while 0.7 becomes 1.
    /// </summary>
    public override void ShowCard(float alpha = 1f, bool lerp = true) {
        if (GameRecorder.IsSpectator) {
            if ((lerp || (alpha > 0 && alpha < 1)) && !IsVisible) {
                lerp = false;
                alpha = (alpha < .5f) ? 0f : 1f;
            }
        }
        base.ShowCard(alpha, lerp);
    }

    /// <summary>
    /// Fades the card to 20% alpha and shows the casting effect, so the board preview behind it
    /// stays visible.
    /// </summary>
    public void ThreatenCast(bool enable) {
        if (!XDebug.Verify(gameObject != null)) {
            return;
        }

        if (enable) {
            ShowCard(0.2f);
            OneStageCastingEffect.SetActive(true);
            SetCastsShadows(false);
        } else {
            ShowCard(1f);
            OneStageCastingEffect.SetActive(false);
            SetCastsShadows(true);
        }
    }

    /// <summary>
    /// While dragging, the fade follows the targeting controller. It starts when the pointer first
    /// finds a target and stops when it leaves all targets.
    /// </summary>
    private void onOneStageCastTargetCandidateChanged(
        object sender, ItemReplaced<TargetableObject> args) {
        if (Dragging) {
            if (args.Old != null && args.New == null) {
                // Stopped hovering over something, turn off casting preview
                ThreatenCast(false);
            } else if (args.Old == null && args.New != null) {
                // Points at something
                ThreatenCast(true);
            }
        }
    }

    /// <summary>
    /// Ignored while a choice panel is open. A sticky target is clicked so that targeting can
    /// commit. Clearing the one-stage modal runs its end callback. CastFromUi runs only when no
    /// cast, targeting or player-card targeting has started.
    /// </summary>
    private void onOneStageCastDrop(Card card) {
        if (ModalStates.Instance.IsActive(ModalState.CastingChoice)) {
            return;
        }

        var tCon = SceneSingleton<TargetingController>.Instance;
        if (tCon.IsTargeting) {
            if (tCon.StickyTarget != null) {
                tCon.OnPointerClick(tCon.StickyTarget);
            }
        }
            
        ModalStates.Instance.Clear(ModalState.OneStageCast);
        if (!PendingCast && !Casting &&
            !Targeting && !ModalStates.Instance.IsActive(ModalState.TargetingPlayerCard)) {
            CastFromUi();
        }
    }

    /// <summary>
    /// Reverses beginOneStageCasting: clears the drop action, unsubscribes, removes the highlight
    /// and effect, restores the card, cancels targeting and hides the preview.
    /// </summary>
    private void endOneStageCastingModalState() {
        SetDropAction(null);

        SceneSingleton<TargetingController>.Instance.
            OnStickyTargetChanged -= onOneStageCastTargetCandidateChanged;

        HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, false);
        OneStageCastingEffect.SetActive(false);
        if (XDebug.Verify(gameObject != null)) {
            updateColliderActive();
            ShowCard(1f);
        }
        SceneSingleton<TargetingController>.Instance.CancelTargeting(false, true);
        GameActionPreview.Hide();
    }

    /// <summary>
    /// Targeting starts before the TwoStageCast modal is set, and the Changed subscription is added
    /// after that Set. Any later modal change then cancels the cast. The card lifts above the
    /// overlay when TargetingDarken is active, so it stays visible over darkened creatures.
    /// </summary>
    private void beginTwoStageCasting() {
        if (!XDebug.Verify(gameObject != null && Owner != null)) {
            return;
        }
        beginTargetingController(secondStage: true);

        int layer = ModalStates.Instance.IsActive(ModalState.TargetingDarken) ? // Permit card play on top of darkened creature
                    Layers.AboveOverlay : Layers.Default;
        if (gameObject.layer != layer) {
            CcgUtil.SetLayerRecursively(gameObject, layer);
        }

        ModalStates.Instance.Set(ModalState.TwoStageCast, this, onEndTwoStageCastModalState);
        ModalStates.Instance.Changed += cancelTwoStageCast;
        AnimatePlayCard(Owner.CastTarget, GameDatabase.UiData.PlayCardAnimateTime);
        SetState(CardState.Targeting);

        ShowCard(1f);
        HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
    }

    private void cancelTwoStageCast(object sender, ModalStateChangedArgs args) {
        cancelCasting();
    }

    /// <summary>
    /// Restores the default layer and stops listening. A card not yet pending plays the cancel
    /// sound and returns to the hand.
    /// </summary>
    private void onEndTwoStageCastModalState() {
        int layer = Layers.Default;
        if (gameObject.layer != layer) {
            CcgUtil.SetLayerRecursively(gameObject, layer);
        }
        ModalStates.Instance.Changed -= cancelTwoStageCast;
        SceneSingleton<TargetingController>.Instance.CancelTargeting(false, true);
        HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, false);
        if (!PendingCast) {
            GlobalSingleton<AudioData>.Instance.GameplayCancelTargeting?.Play2D();
            SnapBackToHand();
        }
    }

    /// <summary>
    /// Target flags of every cast-trigger ability are ORed and reduced to the relation bits. A
    /// player is accepted when the relation is allowed and the optional canTarget passes. Without a
    /// cast trigger, the callback receives null immediately.
    /// </summary>
    private void beginSpellTargetingPlayer(
        System.Predicate<SPlayer> canTarget, System.Action<Player> onPlayerSelected) {
        Trigger trigger;
        if (XDebug.Verify(CardData.TryGetCastSpellOrItemTrigger(out trigger))) {
            TargetFlagSet targetFlags = TargetFlagPreset.None;
            foreach (var ability in Abilities.GetAbilitiesForTrigger(
                CardData, trigger)) {
                targetFlags |= ability.Data.targetFlags;
            }
            targetFlags &= TargetFlagPreset.AnyRelation;
            var sgame = SceneSingleton<GameController>.Instance.SGame;
            
            SceneSingleton<TargetingController>.Instance.StartTargeting(
                OwnerIndex, this, TargetingStyle.SpellAbility, true,
                e => {
                    if (e != null && e.ActionTargetType == ActionTarget.Type.Player &&
                        targetFlags.CanTargetRelation(
                            SceneSingleton<GameController>.Instance.GetRelation(
                                OwnerIndex, e.PlayerIdx))) {
                        var splayer = sgame.GetEntity<SPlayer>(e.Iid);
                        if (splayer != null) {
                            return canTarget == null ? true : canTarget.Invoke(splayer);
                        }
                    }
                    return false;
                },
                e => {
                    var player = e.target as Player;
                    if (onPlayerSelected != null) {
                        onPlayerSelected(player);
                    }                    
                });
        }
        else
        {
            if (onPlayerSelected != null) {
                onPlayerSelected(null);
            }            
        }
    }
    
    /// <summary>
    /// With a player given, the card returns to the hand and the wheel shows that player's hand.
    /// Only the owner gets a Cancel button and overlay-click cancel. Single mode is used when at
    /// most one card can be chosen. Without a player, one with at least one card in hand is chosen
    /// first, and the method runs again.
    /// </summary>
    private void beginSpellCardTargeting(Player player) {
        var sgame = SceneSingleton<GameController>.Instance.SGame;
        SCard scard = sgame.GetEntity<SCard>(Iid);
        if (!XDebug.Verify(scard != null)) {
            return;
        }

        var cardWheel = SceneSingleton<GameController>.Instance.CardWheel;
        if (!XDebug.Verify(cardWheel != null) || cardWheel.IsActive) {
            return;
        }

        if (player != null) {
            SnapBackToHand();
            ModalStates.Instance.Set(ModalState.TargetingPlayerCard);

            SPlayer target = sgame.GetPlayer(player.Index);
            sgame.ActingPlayer = player.Index;
            int targetsMin, targetsMax;
            CardAbilities.GetPlayerCardTargetCounts(
                sgame, scard, Trigger.CastSpell, target, out targetsMin,
                out targetsMax);

            cardWheel.Cancel();
            cardWheel.ClearValues();
            cardWheel.ControlFlags = CardWheelControlFlags.Ok;
            cardWheel.OverlayClickCancels = false;
            if (Owner == player) {
                cardWheel.ControlFlags |= CardWheelControlFlags.Cancel;
                cardWheel.OverlayClickCancels = true;
            }
            cardWheel.TargetingMode = (targetsMax == 1) ? TargetingMode.Single : TargetingMode.Toggle;
            cardWheel.TargetsMax = targetsMax;
            var validator = new SelectionCountValidator(cardWheel, targetsMin, targetsMax);
            cardWheel.SetInstructions(GetWheelTitle(Trigger.CastSpell), scard.CardGuid,
                                      targetsMin, targetsMax);
            cardWheel.IsOkayValid = () => validator.IsValid;
            validator.IsValidChanged += (object sender, EventArgs args) =>
                {
                    cardWheel.OnOkayValidatorChanged();
                };
            // The close handlers run in registration order: first the result is applied, then the
            // validator is disposed.
            cardWheel.OnClose += (sender, args) =>
                {
                    OnEndSpellCardTargeting(cardWheel, player, args);
                };
            cardWheel.OnClose += (sender, args) =>
                {
                    validator.Dispose();
                };
            cardWheel.Show(
                CardWheelType.HandTargeting, player.Hand, player.Hand, null);
        } else {
            beginSpellTargetingPlayer(
                p => { return p.HandCount > 0; },
                (selectedPlayer) => {
                    if (selectedPlayer != null) {
                        beginSpellCardTargeting(selectedPlayer);
                    } else {
                        cancelCasting();
                    }
                });
        }
    }

    /// <summary>
    /// Returns the wheel's cards to the hand, keeping the selection only on Ok. Cancel aborts the
    /// cast, otherwise the selected cards become the targets.
    /// </summary>
    private void OnEndSpellCardTargeting(CardWheel cardWheel, Player player, CardWheel.SelectionEventArgs args) {
        bool isOkay = (args.SelectionControlFlags == CardWheelControlFlags.Ok);
        cardWheel.RemoveAll(CardState.IdleInHand, isOkay);

        if ((args.SelectionControlFlags & CardWheelControlFlags.Cancel) != 0) {
            cancelCasting();
        } else {
            performCastSpell(cardWheel.SelectedCards.Cast<IEntity>().ToActionTargetArray());
        }
        ModalStates.Instance.Clear(ModalState.TargetingPlayerCard);
    }

    /// <summary>
    /// Only graveyard cards the spell can currently target are offered, in reverse order, and their
    /// running paths are cancelled. The wheel's predicate looks the spell up by its saved Iid each
    /// time, so it judges against current simulation state. With no candidates the cast is
    /// cancelled. Single mode requires exactly one target.
    /// </summary>
    private void beginSpellGraveyardTargeting(
        Player actingPlayer, Player targetPlayer, string wheelTitle) {
        var sgame = SceneSingleton<GameController>.Instance.SGame;
        var scard = sgame.GetEntity<SCard>(Iid);
        if (!XDebug.Verify(
                scard != null && actingPlayer.Index == scard.owner)) {
            return;
        }

        var cardWheel = SceneSingleton<GameController>.Instance.CardWheel;
        if (!XDebug.Verify(cardWheel != null) || cardWheel.IsActive) {
            return;
        }

        Trigger trigger;
        if (!CardData.TryGetCastSpellOrItemTrigger(out trigger)) {
            return;
        }

        SetState(CardState.Targeting);

        if (targetPlayer != null) {
            ModalStates.Instance.Set(ModalState.TargetingPlayerCard);

            SPlayer target = sgame.GetPlayer(targetPlayer.Index);
            sgame.ActingPlayer = actingPlayer.Index;
            int targetsMin, targetsMax;
            CardAbilities.GetPlayerCardTargetCounts(
                sgame, scard, trigger, target, out targetsMin,
                out targetsMax);

            var cards = new List<Card>();
            foreach (Card candidate in targetPlayer.Graveyard.Cards) {
                var sent = sgame.GetEntity(candidate.Iid);
                if (sent != null && scard.CanTarget(sgame, sent)) {
                    AnimPath.Cancel(candidate.gameObject);
                    cards.Add(candidate);
                }
            }

            if (cards.Count > 0) {
                cards.Reverse();
                AnimatePlayCard(actingPlayer.CastTarget,
                                GameDatabase.UiData.PlayCardAnimateTime);
                cardWheel.Cancel();
                cardWheel.ClearValues();
                cardWheel.ControlFlags =
                    CardWheelControlFlags.Ok |
                    CardWheelControlFlags.Cancel;
                cardWheel.TargetingMode = (targetsMin == targetsMax) && (targetsMax == 1) ?
                                              TargetingMode.Single :
                                              TargetingMode.Toggle;
                cardWheel.TargetsMax = targetsMax;
                cardWheel.SetInstructions(
                    wheelTitle, CardGuid, targetsMin, targetsMax);
                var validator = new SelectionCountValidator(cardWheel, targetsMin, targetsMax);
                cardWheel.IsOkayValid = () => validator.IsValid;
                validator.IsValidChanged += (object sender, EventArgs args) =>
                    {
                        cardWheel.OnOkayValidatorChanged();
                    };
                cardWheel.OnClose += (sender, args) =>
                    {
                        onEndSpellGraveyardTargeting(cardWheel, args);
                    };
                cardWheel.OnClose += (sender, args) =>
                    {
                        validator.Dispose();
                    };
                cardWheel.SetLeftRightLabels(Localization.Get("GraveyardTop"), null);
                var spellIid = scard.Iid;
                cardWheel.Show(
                    CardWheelType.GraveyardTargeting, targetPlayer.Graveyard, cards,
                    candidate =>
                    {
                        var sgameLocal = SceneSingleton<GameController>.Instance.SGame;
                        var scardLocal = sgameLocal.GetEntity<SCard>(spellIid);
                        if(scardLocal == null) {
                            return false;
                        }
                        var sentLocal = sgameLocal.GetEntity(candidate.Iid);
                        return sentLocal != null && scardLocal.CanTarget(sgameLocal, sentLocal);
                    }, false);
            } else {
                cancelCasting();
            }
        } else {
            beginSpellTargetingPlayer(
                p => { return p.Graveyard.Count > 0; },
                selectedPlayer => {
                    if (selectedPlayer != null) {
                        beginSpellGraveyardTargeting(
                            actingPlayer, selectedPlayer, wheelTitle);
                    } else {
                        cancelCasting();
                    }
                });
        }
    }

    /// <summary>
    /// Cards that were not selected, or all cards on cancel, go back to the graveyard. Selected
    /// cards leave the wheel with no visual container before the spell is cast on them.
    /// </summary>
    private void onEndSpellGraveyardTargeting(
        CardWheel cardWheel, CardWheel.SelectionEventArgs args) {
        bool isOkay = (args.SelectionControlFlags == CardWheelControlFlags.Ok);
        foreach (Card card in cardWheel.Cards) {
            if (!XDebug.Verify(card.VisualContainer == cardWheel)) {
                GameController.ZoomTarget.Unzoom();
            }
            if (!isOkay || !cardWheel.IsSelected(card)) {
                card.Owner.AddCardToGraveyard(card, false);
            } else {
                card.SetVisualContainer(null);
            }
        }

        if ((args.SelectionControlFlags & CardWheelControlFlags.Cancel) != 0) {
            cancelCasting();
        } else {
            performCastSpell(cardWheel.SelectedCards.Cast<IEntity>().ToActionTargetArray());
        }
        ModalStates.Instance.Clear(ModalState.TargetingPlayerCard);
    }

    /// <summary>
    /// Clears all three casting modal states, which runs any end callbacks, ends a drag, and
    /// returns the card to the hand.
    /// </summary>
    private void cancelCasting() {
        ModalStates.Instance.Clear(ModalState.OneStageCast);
        ModalStates.Instance.Clear(ModalState.TwoStageCast);
        ModalStates.Instance.Clear(ModalState.TargetingPlayerCard);

        if (Dragging) {
            Owner.Hand.CancelDragCard();
        }
        SnapBackToHand();
    }

    /// <summary>
    /// Raycasts only against this card's collider, so other objects in front of it do not block the
    /// hit. A card without a collider returns false.
    /// </summary>
    public bool ScreenPositionIsInside(Vector3 screenPos) {
        if (Collider != null) {
            Ray ray = UnityEngine.Camera.main.ScreenPointToRay(screenPos);

            RaycastHit hit;
            return Collider.Raycast(ray, out hit, float.MaxValue);
        }

        return false;
    }

    /// <summary>
    /// Tags from alive, locally revealed abilities come first, then the card data's own tags. A
    /// hidden stealth card uses the stealth creature's tags instead of its own. Internal tags and
    /// duplicates are skipped before WorldDatabase reorders the list.
    /// </summary>
    private void RebuildDisplayTags() {
        SAbilities abilities = Abilities;
        var curabilities = abilities.GetAbilities(CardData);
        DisplayTags = new List<string>();
        if (curabilities != null && curabilities.Length > 0) {
            foreach (var abil in curabilities) {
                if (abil.IsAlive && abil.Data.abilityTags != null &&
                    Player.IsAbilityRevealedToLocalPlayer(abil)) {
                    foreach (var tag in abil.Data.abilityTags) {
                        tryAddNonInternalTag(DisplayTags, tag);
                    }
                }
            }
        }
        string[] carddatatags = null;
        if (HasStealthAndIdentityHidden) {
            if (XDebug.Verify(CardDatabase.Instance.StealthCreatureCardData != null)) {
                carddatatags = CardDatabase.Instance.StealthCreatureCardData.tags;
            }
        } else {
            carddatatags = CardData.tags;
        }

        if (carddatatags != null) {
            foreach (var tag in carddatatags) {
                tryAddNonInternalTag(DisplayTags, tag);
            }
        }

        WorldDatabase.ReorderDisplayTags(DisplayTags);
    }

    private static void tryAddNonInternalTag(List<string> displayTags,
                                             string tag) {
        CardEffect.InternalTags internalTag;
        // A tag that parses as a CardEffect.InternalTags name is internal and never displayed.
        if (!EnumUtil.TryParse(tag, out internalTag)) {
            displayTags.AddIfNotContains(tag);
        }
    }

    /// <summary>
    /// Tags are rebuilt before the base handler runs, then costs, stats and text are refreshed for
    /// the new abilities.
    /// </summary>
    public override void OnAddOrRemoveAbilities(ISEntity entity = null) {
        RebuildDisplayTags();
        base.OnAddOrRemoveAbilities(entity);
        RefreshCardText(entity);
    }

    /// <summary>
    /// Art is set again only for cards with an art override, since abilities may change it. Text is
    /// refreshed whenever card data exists.
    /// </summary>
    public void RefreshCardText(ISEntity entity = null) {
        SetupManaCost();
        CardUtil.
            SetupColoredCostGems(
                CardData, Abilities, manaCostSprite, manaGemBackground,
                GalleryButton?.transform);

        UpdateAttackDefense();
        var carddata = CardDataOrStealthCardData;
        if (carddata != null) {
            if (carddata.artOverride != null) {
                SetupArt(carddata, entity, false);
            }
            UpdateText(entity);
        }
    }

    /// <summary>
    /// A zoom-locked card skips the reposition, fade and effect, so its zoom view is not disturbed.
    /// The return value is the result of AddCardToGraveyard.
    /// </summary>
    public float SendToGraveyard() {
        if (!XDebug.Verify(gameObject != null)) {
            return 0f;
        }

        SceneSingleton<TargetingController>.Instance.CancelCastingArrows(Iid);
        Energy = CardData.Energy;
        UpdateText();
        if (!ZoomLocked) {
            setPositionToVisualContainer();
            ShowCard(1f);
            SetContainerZoomAware(null);
            PlayFxFromPrefab(
                GlobalSingleton<GameDatabase>.Instance.prefabs.CardToGraveyardFxDefault,
                new FxEntity(Owner.PlayerIdx, Owner.Graveyard.transform), 0);
        }
        return Owner.AddCardToGraveyard(this, true);
    }

    /// <summary>
    /// When the screen diagonal is positive and below the configured maximum, the offset is
    /// recomputed by XMath.Scale from the maximum offset (the 2v2 one in four-player games), the
    /// base offset, the diagonal and the diagonal range. Otherwise the base offset is returned.
    /// </summary>
    public static float GetSelectionCameraPlaneOffset() {
        float curOffsetZ = GameDatabase.UiData.SelectionCameraPlaneOffset;
        float curDiagonal = ScreenSizeCanvasScaler.ScreenDiagonal;
        if (curDiagonal > 0f &&
            curDiagonal < GameDatabase.UiData.SelectionCameraPlaneDiagonalMax) {
            curOffsetZ = XMath.Scale(
                SceneSingleton<GameController>.IsInstantiated &&
                SceneSingleton<GameController>.Instance.IsFourPlayer
                    ? GameDatabase.UiData.SelectionCameraPlaneOffsetMax2V2
                    : GameDatabase.UiData.SelectionCameraPlaneOffsetMax,
                curOffsetZ,
                curDiagonal,
                GameDatabase.UiData.SelectionCameraPlaneDiagonalMin,
                GameDatabase.UiData.SelectionCameraPlaneDiagonalMax);
        }

        return curOffsetZ;
    }

    /// <summary>
    /// A mesh renderer with a RendererSortOrder is set through that component, so its own logic
    /// applies. Sprite renderers are set only on objects without a mesh renderer. All children are
    /// visited recursively.
    /// </summary>
    private static void setSortingLayerRecursively(
        Transform transform, int sortingLayer, int orderInLayer) {
        MeshRenderer mr = transform.GetComponent<MeshRenderer>();
        if (mr != null) {
            RendererSortOrder rso = transform.GetComponent<RendererSortOrder>();
            if (rso != null) {
                rso.SortingLayerID = sortingLayer;
                rso.orderInLayer = orderInLayer;
            } else {
                mr.sortingLayerID = sortingLayer;
                mr.sortingOrder = orderInLayer;
            }
        } else {
            SpriteRenderer sr = transform.GetComponent<SpriteRenderer>();
            if (sr != null) {
                sr.sortingLayerID = sortingLayer;
                sr.sortingOrder = orderInLayer;
            }
        }

        foreach (Transform child in transform) {
            setSortingLayerRecursively(child, sortingLayer, orderInLayer);
        }
    }

    public void SetSortingLayerRecursively(int sortingLayer, int orderInLayer) {
        setSortingLayerRecursively(transform, sortingLayer, orderInLayer);
    }

    /// <summary>
    /// Stores the flag and toggles the hidden face. Without a hidden face, Verify fails and
    /// isHidden is left unchanged.
    /// </summary>
    public void SetHidden(bool value) {
        if (!XDebug.Verify(hiddenFace != null)) {
            return;
        }

        isHidden = value;
        hiddenFace.gameObject.SetActive(value);
    }

    /// <summary>
    /// Re-applies the stored flag, for example after the hidden face object was reactivated.
    /// </summary>
    public void UpdateHidden() {
        SetHidden(isHidden);
    }

    /// <summary>
    /// Adds this card's broken-stealth state to the base text data, so card text can react to it.
    /// </summary>
    private class BuildCardTextDataCard : BaseCard.BuildCardTextDataBaseCard {
        private readonly Card Card;

        public override bool HasBrokenStealth {
            get { return this.Card.HasBrokenStealth; }
        }

        public BuildCardTextDataCard(Card card) : base(card) {
            this.Card = card;
        }
    }
}

} // namespace BrisaTec.Ccg
