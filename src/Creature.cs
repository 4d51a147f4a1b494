/*
 * Presents one creature token on the board and keeps it matched to the simulation's SCreature with
 * the same Iid. Game state comes in through Init and SetCard, SetReveal, OverwriteAbilities, the
 * health and action setters, and the flag setters. Each of these rebuilds whatever depends on it:
 * art framing, power and health emblems, the cycling ability icons, action indicators, glows and
 * persistent effects. Rule checks such as attack, move and ability activation are not computed
 * here; they look up the SCreature in GameController's SGame by Iid. Pointer and drag handlers
 * drive selection, tooltips, dragging and the action menu through ModalStates. Ability activation
 * passes through targeting callbacks into PerformActivateAbility, which submits a GameAction, and
 * the closing animations of moves, attacks and defends end in Settle, which returns the token to
 * IdleInPlay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using Moona;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// HighlightSelector is required because Awake caches it and the highlight, targeting and casting
  /// code calls highlightSelector.EnableFlags without a null check.
  /// </summary>
  [RequireComponent(typeof(HighlightSelector))]
  public class Creature : Entity, IEntity,
    IBeginPlayPhaseHandler,
    IEndPlayPhaseHandler,
    IBeginDragHandler,
    IDragHandler,
    IEndDragHandler,
    IPointerEnterHandler,
    IPointerExitHandler,
    IPointerDownHandler,
    IPointerClickHandler,
    ISelectableObject,
    IZoomableObject,
    ICardContainer
  {
    //===========================================================================================
    // Constants, Data Types, Enums, Delegates
    //===========================================================================================
    public enum State
    {
      /// <summary>
      /// Only IdleInPlay lets the token be selected, zoomed or snapped to its lane line. SetState
      /// to any other value hides the tooltip unless the card is zoomed. Alive is false for Dying
      /// and GoingToGraveyard, and RemovedFromGame is true for GoingToGraveyard and Banished.
      /// </summary>
      IdleInPlay,
      Attacking,
      Defending,
      Moving,
      Targeting,
      ActivatingAbility,
      Dying,
      GoingToGraveyard,
      Banished,
    }

    /// <summary>
    /// Client-side bits stored in presentationFlags. Each value is its own power of two, so
    /// SetPresentationFlag can set or clear one bit with |= and &amp;= ~ without touching the
    /// other.
    /// </summary>
    public enum PresentationFlag
    {
      JustCameUnderControlThisTurn = 0x1,
      AttackRestriction = 0x2,
    }

    /// <summary>
    /// Layout values for one side of the board. GetSideConfig picks one of four instances from the
    /// UI data, by front or back orientation and by whether the game is four-player.
    /// </summary>
    [Serializable]
    public class SideConfig
    {
      public Vector3 ArtPosition;
      public Vector3 PowerEmblemPosition;
      public Vector3 HealthEmblemPosition;
      public Vector3 AbilityIconOffset;
      public Vector3[] ActionMenuDragOffsets;
    }

    /// <summary>
    /// These values are written to AnimationState.layer in AddAnimationClip. Because legacy
    /// Animation.Play by name stops only clips on the same layer, keeping prongs, actionable hover
    /// and the three targeting stages on separate layers lets them play at the same time.
    /// </summary>
    private enum AnimationLayer
    {
      AttackProngs = 1,
      ActionableHover = 2,
      AbilityTargetingBegin = 3,
      AbilityTargetingLoop = 4,
      AbilityTargetingEnd = 5,
    }

    //===========================================================================================
    // Members
    //===========================================================================================
    static readonly int animatorParamAgileGlowEnabled = Animator.StringToHash("Enabled");

    // Scene references
    public MeshRenderer art;
    /// <summary>
    /// Base mesh of the token. updateMesh swaps its mesh and material whenever the lane line
    /// changes between defender, normal and backline shapes.
    /// </summary>
    public MeshRenderer background;
    /// <summary>
    /// Gets the same mesh as background in updateMesh. It is disabled while a combat or move
    /// animation runs and enabled again in Settle. Its bounds size the tooltip placement in
    /// PositionTooltipCard.
    /// </summary>
    public MeshCollider meshCollider;
    public Canvas Canvas;
    public PowerHealthText PowerText;
    public PowerHealthText HealthText;
    public Transform PowerTextAnchor;
    public Transform HealthTextAnchor;
    /// <summary>
    /// Legacy Animation component that plays hover, prong and targeting clips. Its transform is the
    /// parent for the cycling icons, glows and combat preview objects, and it is what the Transform
    /// property exposes to IEntity users.
    /// </summary>
    public Animation AnimationRoot;
    /// <summary>
    /// Both prongs are hidden in Init. After that, only the attack prong clips played by
    /// updateAttackProngs animate them.
    /// </summary>
    public Transform AttackProngLeft;
    public Transform AttackProngRight;

    // Internal members
    private IID iid;
    /// <summary>
    /// Holds a team index. TeamIndex reads and writes it, Team resolves it, and Validate compares
    /// it with screature.TeamIndex.
    /// </summary>
    private int controller;
    /// <summary>
    /// Mirror of the simulation's creature flags. Writing through the Flags property pushes the
    /// StealthBroken bit to the card; Init writes the field directly and relies on SetCard calling
    /// onFlagsChanged.
    /// </summary>
    private SCreature.CreatureFlags flags = 0;
    /// <summary>
    /// Written directly by SetPresentationFlag with no refresh. The PresentationFlags setter and
    /// the JustCameUnderControlThisTurn and AttackRestriction setters add the icon or indicator
    /// refresh.
    /// </summary>
    private PresentationFlag presentationFlags = 0;
    /// <summary>
    /// Raw stored power. The Attack getter returns 0 instead while the ZeroPower effect flag is
    /// set, so read Attack rather than this field for displayed or validated values.
    /// </summary>
    private int attack;
    private int curHealth;
    private int maxHealth;
    /// <summary>
    /// GUID of the art framing currently applied to the art material. SetupArt returns early when
    /// the newly computed framing equals it, so texture loads happen only when the framing changes.
    /// </summary>
    private GUID currentFraming;
    /// <summary>
    /// Setting StandardActions or MoveActions through their properties rebuilds the cycling icons
    /// and card text. Init assigns the fields directly before SetCard does the first full rebuild.
    /// </summary>
    private ushort standardActions;
    private ushort moveActions;

    /// <summary>
    /// Created by initializeSpringAnchor while springs are enabled. Each is destroyed in
    /// onSpringAnchorRest once its emblem has settled back on its anchor, which sets the field to
    /// null.
    /// </summary>
    private SpringAnchor attackSpringAnchor;
    private SpringAnchor healthSpringAnchor;
    /// <summary>
    /// Written by EnableAttackHealthSprings. It records which way the springs were last switched,
    /// while the anchors themselves may still be settling.
    /// </summary>
    private bool attackHealthSpringsEnabled = false;
    /// <summary>
    /// Handle for the one running actionable-hover begin or end coroutine.
    /// StopActionableHoverCoroutine stops it before a new one starts, so two coroutines never fight
    /// over the same clips.
    /// </summary>
    private Coroutine ActionableHoverCoroutine;

    // Public members
    public Card card;
    public Lane lane;
    public Lane previousLane;
    /// <summary>
    /// Counted by updateAttackProngs as a sign the creature is threatened, together with the
    /// Defending state. While it is above zero, a ThreatendByAnother prong state is not cleared.
    /// </summary>
    public int PendingDefendCount = 0;
    /// <summary>
    /// Starts at -1 so the first UpdateLaneLine matches none of the line-change effect cases and
    /// plays no transition effect.
    /// </summary>
    private int laneLine = -1;
    /// <summary>
    /// Kept only so InitAbilityIcons and addRemoveAbilityIcons can destroy and clear any objects
    /// added here; the visible icons are the two CreatureCyclingIcon objects.
    /// </summary>
    public readonly List<GameObject> abilityIcons = new List<GameObject>();
    /// <summary>
    /// Set of icon data currently counted as shown. addRemoveCyclingIcons compares it with a
    /// freshly enumerated set to find what to add and remove.
    /// </summary>
    private HashSet<ICyclingIconData> abilityIconsData = new HashSet<ICyclingIconData>();
    /// <summary>
    /// Display order for cycling, keyed by each icon's SortOrder. SortedList.Add throws on a
    /// duplicate key, so no two icons shown together may share a SortOrder.
    /// </summary>
    private SortedList<ulong, ICyclingIconData> cyclingIconsSorted = new SortedList<ulong, ICyclingIconData>();
    /// <summary>
    /// Pending remove and add animations. addRemoveCyclingIcons fills them and abilityIconCycle
    /// drains all removes before any adds.
    /// </summary>
    private Queue<ICyclingIconData> abilityIconRemoves = new Queue<ICyclingIconData>();
    private Queue<ICyclingIconData> abilityIconAdds = new Queue<ICyclingIconData>();
    /// <summary>
    /// Borrowed from TargetingController in showTargetingArrow. It is non-null only while this
    /// creature shows the arrow and is set back to null in hideTargetingArrow.
    /// </summary>
    private TargetingArrowBase targetingArrow = null;
    private State state = State.IdleInPlay;
    private GameObject agileGlow;
    private Animator activatableAbilityGlow;
    private bool combatPreviewEnabled = false;
    /// <summary>
    /// Set through SetIsPendingAttack. It keeps the actionable hover running even when
    /// getActionFlags reports no attack, move or ability.
    /// </summary>
    private bool isPendingAttack;
    /// <summary>
    /// World position at the last UpdateOrientation. Update compares against it and repositions the
    /// emblems only after the token has moved.
    /// </summary>
    private Vector3 oldpos;
    /// <summary>
    /// Time the drag began. In OnPointerClick, a left click within the double-press window of this
    /// time ends the drag, while later clicks during the drag are ignored.
    /// </summary>
    private float beginDragTime;
    private HighlightSelector highlightSelector;
    /// <summary>
    /// The two icon objects swap roles on every transition. cyclingIconCurrent is the one fading in
    /// or shown, and cyclingIconNext is faded out and ready to be bound to the next icon.
    /// </summary>
    private CreatureCyclingIcon cyclingIconCurrent;
    private CreatureCyclingIcon cyclingIconNext;
    /// <summary>
    /// Scale captured from the first icon object instantiated. abilityIconCycleNext restores it
    /// before each bind, undoing any scale left by add or remove animations.
    /// </summary>
    private Vector3 abilityIconInitialScale;
    private Coroutine abilityIconCoroutine;
    /// <summary>
    /// Frame number at which HideCombatPreview last ran. A preview shown in that same frame pops in
    /// without a fade, because it is replacing one instead of appearing fresh.
    /// </summary>
    private int combatPreviewDisableFrame;
    /// <summary>
    /// Time and pointer id from OnPointerDown. OnPointerClick ignores a click from the same pointer
    /// that arrives after LongPressSeconds has passed.
    /// </summary>
    private float pointerDownTime;
    private int pointerDownId;
    /// <summary>
    /// List owned by FxUtil.UpdatePersistentFx and FxUtil.RemoveAllFxs. They create and tear down
    /// the ability-driven effects in it by reference.
    /// </summary>
    private List<FxRoot> persistentFxs;
    /// <summary>
    /// Separate from persistentFxs because its prefab depends on stealth and on whether the
    /// identity is hidden, not on abilities.
    /// </summary>
    private FxRoot stealthFx;
    private Coroutine moveToLaneCoroutine;
    /// <summary>
    /// Created once, lazily, in cyclingIconData and reused afterwards. The same instance then stays
    /// in abilityIconsData across rebuilds instead of looking like a removed and re-added icon, and
    /// UpdateEnergy writes new energy values into it.
    /// </summary>
    private CyclingEnergyIconData cyclingEnergyIconData;

    /// <summary>
    /// False without a card, as are most card-derived properties below.
    /// </summary>
    private bool HasStealth { get { return HasCard && card.HasStealth; } }
    public bool HasStealthAndIdentityHidden { get { return HasCard && card.HasStealthAndIdentityHidden; } }

    //===========================================================================================
    // IEntity
    //===========================================================================================
    public override IEntity IEntity { get { return this; } }
    /// <summary>
    /// new hides the Entity members of the same name so the IEntity implementation returns this
    /// creature's own iid and label, for example Name[iid].
    /// </summary>
    public new IID Iid { get { return iid; } }
    public new string Desc { get { return $"{Name}[{Iid}]"; } }
    /// <summary>
    /// Goes through Controller, so the result can change when the lane changes, not just when the
    /// team changes.
    /// </summary>
    public int PlayerIdx { get { return Controller.Index; } }
    public bool HasCard {get{ return card != null; } }
    public BaseCard Card { get { return card; } }
    public GUID CardGuid { get { return card != null ? card.CardGuid : GUID.Invalid; } }
    public CardData CardData { get { return this.Card?.CardData; } }
    /// <summary>
    /// Lane index, or -1 when the creature is in no lane; the lane field holds the Lane object
    /// itself.
    /// </summary>
    public int Lane { get { return lane != null ? lane.Index : -1; } }
    public SAbilities Abilities
    {
      // An empty default SAbilities when there is no card, so callers can still call GetAbilities.
      get { return card != null ? card.Abilities : default(SAbilities); }
    }
    public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.Creature; } }
    public ActionTarget BuildActionTarget() { return ActionTarget.BuildCreature(this); }
    public MonoBehaviour ToMonoBehaviour() { return this; }

    /// <summary>
    /// Returns the animated child rather than this object's own transform, so anything attached
    /// through IEntity.Transform follows hover and combat motion.
    /// </summary>
    public Transform Transform { get { return AnimationRoot.transform; } }
    public bool PerformedTargetedAction { get; set; }

    //===========================================================================================
    // Properties
    //===========================================================================================
    public string Name { get { return (Card != null && CardData != null) ? CardData.name : ""; } }
    /// <summary>
    /// Recomputed on every access from owner, team and current lane through
    /// GameController.getActiveController, so code reading it repeatedly pays the lookup each time.
    /// </summary>
    public Player Controller { get { return GameController.getActiveController(ActionTarget.Type.Creature, OwnerIndex, TeamIndex, Lane); } }
    /// <summary>
    /// null when there is no card, because OwnerIndex is then -1.
    /// </summary>
    public Player Owner { get { return OwnerIndex >= 0 ? GameController.GetPlayer(OwnerIndex) : null; } }
    public int OwnerIndex { get { return (Card != null) ? Card.Owner.Index : -1; } }
    public int TeamIndex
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
    /// Each of these reads one bit of flags as mirrored from the simulation, not the live
    /// SCreature.
    /// </summary>
    public bool HasUsedHasteAction { get { return HasCreatureFlag(SCreature.CreatureFlags.UsedHasteAction); } }
    public bool HasUsedSwiftAction { get { return HasCreatureFlag(SCreature.CreatureFlags.UsedSwiftAction); } }
    public bool HasUsedFrenzyAction { get { return HasCreatureFlag(SCreature.CreatureFlags.UsedFrenzyAction); } }
    public bool AttackedThisTurn { get { return HasCreatureFlag(SCreature.CreatureFlags.AttackedThisTurn); } }
    public bool AttackedThisTurnUsingStandard { get { return HasCreatureFlag(SCreature.CreatureFlags.AttackedThisTurnUsingStandard); } }
    /// <summary>
    /// Both tests require every bit of flag to be set, not just any of them.
    /// </summary>
    private bool HasPresentationFlag(PresentationFlag flag) { return (PresentationFlags & flag) == flag; }
    private bool HasCreatureFlag(SCreature.CreatureFlags flag) { return (flags & flag) == flag; }
    public bool HasBrokenStealth { get { return HasCreatureFlag(SCreature.CreatureFlags.StealthBroken); } }
    /// <summary>
    /// Available only in the turn the creature came under control, while haste is visible to the
    /// local player and the haste action has not been used.
    /// </summary>
    public bool HasHasteActionAvailable { get { return !HasUsedHasteAction && VisibleHaste && JustCameUnderControlThisTurn; } }
    /// <summary>
    /// Uses visible Swift but the real Haste flag: a creature new this turn gets its swift action
    /// only if it also has haste, and any other creature gets it whenever swift is visible and
    /// unused.
    /// </summary>
    public bool HasSwiftActionAvailable { get { return !HasUsedSwiftAction && VisibleSwift && (!JustCameUnderControlThisTurn || (JustCameUnderControlThisTurn && Haste)); } }
    /// <summary>
    /// Both setters rebuild icons through addRemoveCyclingIcons, which can queue add and remove
    /// animations, and then refresh the card text.
    /// </summary>
    public ushort StandardActions { get { return standardActions; } set { standardActions = value; addRemoveCyclingIcons(); UpdateCardText(); } }
    public ushort MoveActions { get { return moveActions; } set { moveActions = value; addRemoveCyclingIcons(); UpdateCardText(); } }
    /// <summary>
    /// Adds one for an available haste or swift action. For example, StandardActions 1 with a haste
    /// action available gives 2, which selects the StandardAction2 icon in cyclingIconData.
    /// </summary>
    public ushort StandardActionsForTooltip { get { return (ushort)(StandardActions + (HasHasteActionAvailable ? 1 : 0)); } }
    public ushort MoveActionsForTooltip { get { return (ushort)(MoveActions + (HasSwiftActionAvailable ? 1 : 0)); } }
    /// <summary>
    /// ZeroPower overrides the stored value. Validate compares this getter, not the raw field,
    /// against screature.Attack, and the PowerText emblem shows it.
    /// </summary>
    public int Attack
    {
      get
      {
        if (HasEffectFlag(CardEffectFlag.ZeroPower))
          return 0;

        return attack;
      }

      set
      {
        attack = value;
      }
    }
    /// <summary>
    /// Recomputed from printed attack plus the cached ModifyAttack value, ignoring the stored
    /// attack field. For example, printed 3 with ModifyAttack 2 gives 5. It requires CardData to be
    /// non-null, and SetupAttackHealthText pushes it to the card.
    /// </summary>
    public int UnclampedAttack
    {
      get {
        if (HasEffectFlag(CardEffectFlag.ZeroPower))
          return 0;

        return CardData.attack + Abilities.GetCachedValue(CardData, CardEffect.EffectCache.ModifyAttack);
      }
    }
    /// <summary>
    /// Printed attack, 0 without card data. It is used as the emblem's base value so buffs and
    /// debuffs can be shown against it.
    /// </summary>
    public int DefaultAttack
    {
      get { return CardData?.attack ?? 0; }
    }
    public int CurHealth
    {
      get
      {
        return curHealth;
      }

      set
      {
        curHealth = value;
      }
    }
    public int MaxHealth
    {
      get
      {
        return maxHealth;
      }

      set
      {
        maxHealth = value;
      }
    }
    /// <summary>
    /// Printed health, 0 without card data, used as HealthText.BaseValue.
    /// </summary>
    public int DefaultHealth
    {
      get { return CardData?.health ?? 0; }
    }
    /// <summary>
    /// The setter is the path that keeps the card's HasBrokenStealth in step with the creature
    /// flags.
    /// </summary>
    public SCreature.CreatureFlags Flags
    {
      get
      {
        return flags;
      }

      set
      {
        flags = value;
        onFlagsChanged();
      }
    }

    /// <summary>
    /// Replaces every presentation bit at once and rebuilds icons and text. Unlike the per-flag
    /// properties below, it does not refresh action indicators.
    /// </summary>
    public PresentationFlag PresentationFlags
    {
      get
      {
        return presentationFlags;
      }
      set
      {
        presentationFlags = value;
        addRemoveCyclingIcons();
        UpdateCardText();
      }
    }

    /// <summary>
    /// Changes only the bit. Callers that need visuals refreshed use the property setters, which
    /// call this and then UpdateActionIndicators.
    /// </summary>
    public void SetPresentationFlag(PresentationFlag flag, bool value)
    {
      if (value)
        presentationFlags |= flag;
      else
        presentationFlags &= ~flag;
    }

    /// <summary>
    /// Setting it refreshes the action indicators, because haste, swift and prong visibility all
    /// read it.
    /// </summary>
    public bool JustCameUnderControlThisTurn
    {
      get 
      {
        return (presentationFlags & PresentationFlag.JustCameUnderControlThisTurn) != 0;
      }
      set
      {
        SetPresentationFlag(PresentationFlag.JustCameUnderControlThisTurn, value);
        UpdateActionIndicators();
      }
    }

    public bool AttackRestriction
    {
      get
      {
        return (presentationFlags & PresentationFlag.AttackRestriction) != 0;
      }
      set
      {
        SetPresentationFlag(PresentationFlag.AttackRestriction, value);
        UpdateActionIndicators();
      }
    }

    /// <summary>
    /// Reads 0 and ignores writes when there is no card; the card holds the real value.
    /// </summary>
    public int Energy
    {
      get
      {
        return card == null ? 0
          : card.Energy;
      }
      set
      {
        if (card != null)
          card.Energy = value;
      }
    }

    /// <summary>
    /// For a hidden stealth creature, the generic StealthCreatureCardData from the card database is
    /// used, so the art, stats and icons built from it do not show the real card.
    /// </summary>
    public CardData CardDataOrStealthCardData =>
        HasStealthAndIdentityHidden
            ? MTSingleton<CardDatabase>.Instance.StealthCreatureCardData
            : CardData;

    /// <summary>
    /// False when there is no card; the card evaluates the flag set.
    /// </summary>
    public bool HasEffectFlag(CardEffectFlagSet flag)
    {
      return Card != null && Card.HasEffectFlag(flag);
    }

    /// <summary>
    /// With no card, this falls back to the EffectCacheDefaults entry at the cache enum's integer
    /// index, so callers always get a number.
    /// </summary>
    public int GetCachedValue(CardEffect.EffectCache cacheIndex)
    {
      if (Card == null)
        return CardEffect.EffectCacheDefaults[(int) cacheIndex];
      return Card.GetCachedValue(cacheIndex);
    }

    //===========================================================================================
    // Flags
    //===========================================================================================
    public bool FirstStrike { get { return HasEffectFlag(CardEffectFlag.FirstStrike); } }
    public bool Deadly { get { return HasEffectFlag(CardEffectFlag.DeathTouch); } }
    public bool LifeSteal { get { return HasEffectFlag(CardEffectFlag.LifeSteal); } }
    public bool LifeLink { get { return HasEffectFlag(CardEffectFlag.LifeLink); } }
    public bool Overrun { get { return HasEffectFlag(CardEffectFlag.Overrun); } }
    public bool Invulnerable { get { return HasEffectFlag(CardEffectFlag.Invulnerable); } }
    public bool Immobile { get { return HasEffectFlag(CardEffectFlag.Immobile); } }
    public bool Piercing { get { return HasEffectFlag(CardEffectFlag.Piercing); } }
    public int DamageReduction { get { return GetCachedValue(CardEffect.EffectCache.DamageReduction); } }
    public int Frailty { get { return GetCachedValue(CardEffect.EffectCache.Frailty); } }
    public int Focused { get { return GetCachedValue(CardEffect.EffectCache.Focused); } }
    public bool DoubleStrike { get { return HasEffectFlag(CardEffectFlag.DoubleStrike); } }
    public int CombatDamageClamp { get { return GetCachedValue(CardEffect.EffectCache.CombatDamageClamp); } }
    public bool Haste { get { return HasEffectFlag(CardEffectFlag.Haste); } }
    public bool Swift { get { return HasEffectFlag(CardEffectFlag.Swift); } }
    public bool DoubleDamageVsMinions { get { return HasEffectFlag(CardEffectFlag.DoubleDamageVsMinions); } }
    /// <summary>
    /// True only when both Silenced and Unsilenceable are set.
    /// </summary>
    public bool Suppressed { get { return HasEffectFlag(CardEffectFlag.Silenced) && HasEffectFlag(CardEffectFlag.Unsilenceable); } }

    /// <summary>
    /// Go through CardAbilities.VisibleCardEffectFlags, so only effects visible to the local player
    /// count. HasHasteActionAvailable, HasSwiftActionAvailable, the prongs and the agile glow use
    /// these so hidden abilities are not revealed.
    /// </summary>
    public bool VisibleHaste { get { return HasVisibleEffectFlag(CardEffectFlag.Haste); } }
    public bool VisibleSwift { get { return HasVisibleEffectFlag(CardEffectFlag.Swift); } }

    //===========================================================================================
    // State Condition Properties
    //===========================================================================================
    public bool Dragging { get { return SceneSingleton<GameController>.Instance.GetDraggingCreature() == this; } }
    public bool IdleInPlay { get { return state == State.IdleInPlay; } }
    public bool Attacking { get { return state == State.Attacking; } }
    public bool Defending { get { return state == State.Defending; } }
    public bool Moving { get { return state == State.Moving; } }
    public bool Targeting { get { return state == State.Targeting; } }
    public bool ActivatingAbility { get { return state == State.ActivatingAbility; } }
    public bool Dying { get { return state == State.Dying; } }
    public bool GoingToGraveyard { get { return state == State.GoingToGraveyard; } }
    public bool Banished { get { return state == State.Banished; } }
    /// <summary>
    /// true means oriented to the front side. Set by OrientToFrontOrBackSide, and read by
    /// GetReadingOrientation and GetSideConfig.
    /// </summary>
    public bool IsOrientedToFrontOrBackSide { get; private set; }
    public bool RemovedFromGame { get { return GoingToGraveyard || Banished; } }
    /// <summary>
    /// Reads card without a null check, so it assumes a card whenever the state is IdleInPlay.
    /// </summary>
    public bool Zoomed { get { return IdleInPlay && (card.Zooming || card.Zoomed || card.Unzooming); } }
    public bool Alive { get { return state != State.Dying && state != State.GoingToGraveyard; } }
    public bool Stunned { get { return HasEffectFlag(CardEffectFlag.Stun); } }

    private Transform PowerEmblemTransform => PowerText.gameObject.transform;
    private Transform HealthEmblemTransform => HealthText.gameObject.transform;

    /// <summary>
    /// Largest vertex z of the current background mesh, never below 0. updateMesh recomputes it
    /// each time the mesh changes.
    /// </summary>
    public float TokenNose { get; private set; } = 0f;

    public FxRoot BanishFxPrefab => GameDatabase.Instance.prefabs.CreatureBanishFxDefault;

    /// <summary>
    /// Vanity cards get their own death effect. Without card data the default effect is used.
    /// </summary>
    public FxRoot DeathFxPrefab =>
      CardData != null && CardData.IsVanity
      ? GameDatabase.Instance.prefabs.CreatureDeathFxVanityDefault
      : GameDatabase.Instance.prefabs.CreatureDeathFxDefault;
      
    /// <summary>
    /// Cache for carddata.tokenOverride in getFraming. When overrideFramingCard equals the card's
    /// guid and overrideFramingGuid is valid, the stored framing is reused instead of evaluating
    /// the override again.
    /// </summary>
    GUID overrideFramingGuid {get;set;}
    GUID overrideFramingCard {get;set;}

    /// <summary>
    /// Requires a creature, a card, and BaseCard.IsValid on that card.
    /// </summary>
    public static bool IsValid(Creature creature)
    {
      return creature != null && creature.Card != null && BaseCard.IsValid(creature.Card);
    }

    //===========================================================================================
    // API
    //===========================================================================================
    public void Init(
      IID iid,
      Card card,
      int controller,
      ushort standardActions,
      ushort moveActions,
      SCreature.CreatureFlags flags,
      PresentationFlag presentationFlags,
      int attack,
      int curHealth,
      int maxHealth)
    {
      // The fields are assigned directly, bypassing the setters, so no icon, text or indicator
      // refresh runs until SetCard below does them all at once.
      this.iid = iid;
      this.card = card;
      this.controller = controller;
      this.flags = flags;
      this.presentationFlags = presentationFlags;
      this.attack = attack;
      this.curHealth = curHealth;
      this.maxHealth = maxHealth;
      this.standardActions = standardActions;
      this.moveActions = moveActions;

      // Must follow the card assignment, because Controller resolves through OwnerIndex, which
      // reads the card. It must also precede SetCard, whose art and icon layout depends on the
      // chosen side.
      OrientToFrontOrBackSide(Controller.Team.Lanes.Front);

      // this.card already equals card here, so SetCard clears and then sets the same card's zoom
      // container before doing the full visual rebuild.
      SetCard(card);

      // Registers with GameController so lookups by IID find this object, for example TryGetObject
      // in PresentStealthCreatureReveal.
      GameController.AddEntity(this);

      // Routes the TargetableObject's state changes into setTargetState, which drives the
      // targetable and targeted highlights and the overlay layer.
      TargetableObject target = GetComponent<TargetableObject>();
      if (XDebug.Verify(target != null))
        target.SetTargetState = setTargetState;

      // Prongs start hidden; after this, only the prong clips played from updateAttackProngs
      // change them.
      if (XDebug.Verify(AttackProngLeft != null))
        AttackProngLeft.gameObject.SetActive(false);
      if (XDebug.Verify(AttackProngRight != null))
        AttackProngRight.gameObject.SetActive(false);
    }
    /// <summary>
    /// Clones the creature prefab and activates it. The caller still has to call Init with the game
    /// data before the creature is usable.
    /// </summary>
    public static Creature Instantiate()
    {
      GameObject go = Instantiate(GameDatabase.Instance.prefabs.creature);
      go.SetActive(true);
      return go.GetComponent<Creature>();
    }
    /// <summary>
    /// Returns null, after a logged verify failure, when no GameController exists yet.
    /// </summary>
    public Team Team
    {
      get
      {
        if (!XDebug.Verify(SceneSingleton<GameController>.IsInstantiated))
          return null;

        return GameController.GetTeam(TeamIndex);
      }
    }

    /// <summary>
    /// false without a card. Otherwise the visible flag set is built from the abilities and card
    /// data and checked for flag.
    /// </summary>
    public bool HasVisibleEffectFlag(CardEffectFlag flag)
    {
      return HasCard ? CardAbilities.VisibleCardEffectFlags(Abilities, CardData).HasFlags(flag) : false;
    }

    /// <summary>
    /// Resolves the index first. An out-of-range index fails the verify and yields false before any
    /// rule check runs.
    /// </summary>
    public bool CanActivateAbility(Player player, int abilityIndex, bool requireTarget)
    {
      return XDebug.Verify(GetAbility(abilityIndex, out SCardAbility ability))
        && CanActivateAbility(player, ability, abilityIndex, requireTarget);
    }

    /// <summary>
    /// Checks run from cheapest to costliest: player present, simulation player present, simulation
    /// creature exists and this player may control it, simulation rules allow the activation, and
    /// finally CheckActivateAbilityPresentationBlocked, whose true result lets the activation go
    /// ahead.
    /// </summary>
    public bool CanActivateAbility(Player player, SCardAbility ability, int abilityIndex, bool requireTarget = true)
    {
      if (!XDebug.Verify(player != null))
        return false;

      SGame sgame = SceneSingleton<GameController>.Instance.SGame;
      SPlayer splayer = sgame.GetPlayer(player.Index);

      if (!XDebug.Verify(splayer != null))
        return false;

      SCreature screature = sgame.GetEntity<SCreature>(Iid);
      if (screature == null || !screature.CanBeControlledBy(sgame, splayer.Index))
        return false;

      if (!screature.CanActivateAbility(sgame, splayer, ability, abilityIndex, requireTarget))
        return false;

      if (!SCardAbility.CheckActivateAbilityPresentationBlocked(sgame, screature, splayer, ability))
        return false;

      return true;
    }

    /// <summary>
    /// On false, ability stays null. An invalid index also logs through XDebug.Verify.
    /// </summary>
    public bool GetAbility(int abilityIndex, out SCardAbility ability)
    {
      ability = null;
      SCardAbility[] abilities = Abilities.GetAbilities(CardData);

      if (!XDebug.Verify(abilities.IsValidIdx(abilityIndex)))
        return false;

      ability = abilities[abilityIndex];
      return true;
    }

    /// <summary>
    /// Returns at the first non-null target, so the target enumeration may not be walked to its
    /// end.
    /// </summary>
    public bool HasValidTargets(Player player, SCardAbility ability, int abilityIndex)
    {
      SGame gameInfoForClient = SceneSingleton<GameController>.Instance.SGame;
      SPlayer sPlayer = gameInfoForClient.GetPlayer(player.Index);
      SCreature sCreature = gameInfoForClient.GetEntity<SCreature>(Iid);
      IEnumerable<ISEntity> targets = gameInfoForClient.GetTargets(sPlayer, sCreature, ability, abilityIndex);
      foreach (ISEntity target in targets)
        if (target != null)
          return true;
      return false;
    }

    //===========================================================================================
    // Monobehaviors
    //===========================================================================================
    public void Awake()
    {
      highlightSelector = GetComponent<HighlightSelector>();
      Init();
    }

    public void Update()
    {
      // Skips orientation work on frames where the token has not moved.
      if (transform.position != oldpos)
        UpdateOrientation();
    }

    /// <summary>
    /// Passes the team index and lane, so control can depend on the lane as well as the team.
    /// </summary>
    public bool CanBeControlledBy(Player player)
    {
      return SceneSingleton<GameController>.Instance.CanBeControlledBy(player, controller, Lane);
    }

    private Quaternion GetReadingOrientation()
    {
      return GetReadingOrientation(IsOrientedToFrontOrBackSide);
    }

    /// <summary>
    /// A back-side token rotates 180 degrees about z so text and art read upright for the viewer;
    /// the front side uses no rotation.
    /// </summary>
    public static Quaternion GetReadingOrientation(bool frontSide)
    {
      if (!frontSide)
      {
        return Quaternion.Euler(0f, 0f, -180f);
      }
      else
      {
        return Quaternion.identity;
      }
    }

    /// <summary>
    /// Four layouts: front or back, each with a 2v2 variant used when GameController reports four
    /// players.
    /// </summary>
    public SideConfig GetSideConfig()
    {
      var config = GlobalSingleton<GameDatabase>.Instance.uiData;
      if (SceneSingleton<GameController>.Instance.IsFourPlayer)
      {
        return IsOrientedToFrontOrBackSide
          ? config.FrontSideConfig2v2
          : config.BackSideConfig2v2;
      }
      else
      {
        return IsOrientedToFrontOrBackSide
          ? config.FrontSideConfig
          : config.BackSideConfig;
      }
    }

    /// <summary>
    /// Applies reading rotation and side positions to both emblem anchors. It then records the
    /// position so Update stops calling it until the token moves again.
    /// </summary>
    private void UpdateOrientation()
    {
      var config = GetSideConfig();
      var readingOrientation = GetReadingOrientation();
      PowerTextAnchor.localRotation = readingOrientation;
      PowerTextAnchor.localPosition = config.PowerEmblemPosition;
      HealthTextAnchor.localRotation = readingOrientation;
      HealthTextAnchor.localPosition = config.HealthEmblemPosition;
      oldpos = transform.position;
    }

    /// <summary>
    /// Assigns first, then hides the tooltip for any non-idle state. A zoomed card keeps its
    /// tooltip, since zoom is shown through the card itself.
    /// </summary>
    public void SetState(State state)
    {
      this.state = state;
      if (!(Card != null && Card.IsZoomed) && state != State.IdleInPlay)
        ShowCardTooltip(false);
    }

    /// <summary>
    /// The previous card's zoom container is cleared before the new card's is set, so only one card
    /// points at this creature. The rebuild steps that follow each depend on the card and on the
    /// orientation done just before.
    /// </summary>
    public void SetCard(Card card)
    {
      var oldCard = this.card;
      if (oldCard != null)
        oldCard.SetContainerZoomAware(null);

      card.SetContainerZoomAware(this);
      onFlagsChanged();
      UpdateOrientation();
      // Hidden stealth creatures get the generic stealth card's art here, and the same applies to
      // stats and icons through CardDataOrStealthCardData.
      SetupArt(CardDataOrStealthCardData);
      SetupAttackHealthText();
      UpdateEnergy(card.CardDataOrStealthCardData.Energy);
      InitAbilityIcons();
      EnableShadows(false);
      UpdateActionIndicators();
      UpdateCardText();
      UpdatePersistentFx();
      updateAgileGlow();

      // The card's scale is reset to one and any tooltip this creature owns is hidden without a
      // lerp.
      card.transform.localScale = Vector3.one;
      CardTooltipController.Hide(this, lerp: false);
    }

    public Transform CardTooltipTarget => transform;

    /// <summary>
    /// After the card's abilities are replaced, everything derived from them is rebuilt.
    /// UpdateLaneLine is included because gaining or losing defender or backline moves the token
    /// between lines.
    /// </summary>
    public void OverwriteAbilities(SAbilities source)
    {
      if (Card != null)
        Card.OverwriteAbilities(source);

      addRemoveAbilityIcons();
      UpdatePersistentFx();
      updateAgileGlow();
      UpdateLaneLine();
    }

    /// <summary>
    /// Copies the stealth-broken bit onto the card so the card's own display agrees with the
    /// creature flags.
    /// </summary>
    private void onFlagsChanged()
    {
      if (card != null)
        card.HasBrokenStealth = HasBrokenStealth;
    }

    /// <summary>
    /// Hard reset of the icons with no add or remove animations. Use addRemoveCyclingIcons instead
    /// when a change should animate.
    /// </summary>
    public void InitAbilityIcons()
    {
      foreach (var icon in abilityIcons)
      {
        Destroy(icon);
      }

      abilityIcons.Clear();

      initCyclingIcons();
    }
    
    /// <summary>
    /// The cycle coroutine is stopped first so it cannot touch icon objects destroyed on the next
    /// lines. The icons are then rebuilt from cyclingIconData, and cycling starts only when there
    /// are at least two icons to alternate.
    /// </summary>
    private void initCyclingIcons()
    {
      cyclingIconsStop();

      GameObjectUtil.SafeDestroy(ref cyclingIconCurrent);
      GameObjectUtil.SafeDestroy(ref cyclingIconNext);

      abilityIconsData.Clear();
      abilityIconAdds.Clear();
      abilityIconRemoves.Clear();
      cyclingIconsSorted.Clear();
      cyclingIconCurrent = null;
      cyclingIconNext = null;

      foreach (var icon in cyclingIconData)
      {
        addCyclingIcon(icon);
      }

      if (cyclingIconsSorted.Count > 1)
        this.SafeStartSingleCoroutine(ref abilityIconCoroutine, abilityIconCycle());
    }

    /// <summary>
    /// The first icon added creates cyclingIconCurrent, bound and fully shown. The second creates
    /// an unbound cyclingIconNext for the coroutine to fill. Later calls only record the data in
    /// the sorted list and the set.
    /// </summary>
    private void addCyclingIcon(ICyclingIconData cyclingAbilityIconData)
    {
      var uiData = GameDatabase.Instance.uiData;
      var sideConfig = GetSideConfig();

      cyclingIconsSorted.Add(cyclingAbilityIconData.SortOrder, cyclingAbilityIconData);
      abilityIconsData.Add(cyclingAbilityIconData);

      if (cyclingIconCurrent == null)
      {
        cyclingIconCurrent = instantiateCreatureCyclingIcon(sideConfig);
        cyclingIconCurrent.Bind(cyclingAbilityIconData);
        cyclingIconCurrent.TransitionSec = uiData.CreatureAbilityIconCycleTransitionSec;
        cyclingIconCurrent.ConversionProportion = 1f;
        cyclingIconCurrent.LerpToggleIsOn = true;
        abilityIconInitialScale = cyclingIconCurrent.transform.localScale;
      }
      else if (cyclingIconNext == null)
      {
        cyclingIconNext = instantiateCreatureCyclingIcon(sideConfig);
        cyclingIconNext.TransitionSec = uiData.CreatureAbilityIconCycleTransitionSec;
      }
    }

    /// <summary>
    /// The first phase drains the queues, all removes before any adds. Each item fires a trigger
    /// named after its AnimationNameBase plus Remove or Add on the prepared icon, swaps the two
    /// icons, and waits one transition plus one cycle period. An item whose trigger is missing is
    /// logged and skipped without waiting.
    /// </summary>
    private IEnumerator abilityIconCycle()
    {
      var uiData = GameDatabase.Instance.uiData;
      ICyclingIconData lastAddedRemoved = null;
      while (abilityIconRemoves.Count > 0 || abilityIconAdds.Count > 0)
      {
        string animationName;
        if (abilityIconRemoves.Count > 0)
        {
          var removed = abilityIconRemoves.Dequeue();
          lastAddedRemoved = removed;
          animationName = removed.AnimationNameBase + "Remove";
        }
        else
        {
          var added = abilityIconAdds.Dequeue();
          lastAddedRemoved = added;
          animationName = added.AnimationNameBase + "Add";
        }

        bool isFound = false;
        foreach (var parm in cyclingIconNext.Animator.parameters)
        {
          if (parm.name == animationName)
          {
            isFound = true;
            break;
          }
        }

        // A missing trigger is logged and the loop moves to the next queued item immediately, so
        // no swap happens for it.
        if (!isFound)
        {
          XDebug.Log("Failed to find trigger named: {0} on CreatureAbilityIcon", animationName);
        }
        else
        {
          // The outgoing icon's animator is disabled so its bound state stays as is while the
          // other icon plays the trigger. The swap then makes the animated icon current.
          cyclingIconCurrent.Animator.enabled = false;
          cyclingIconCurrent.LerpToggleIsOn = false;
          cyclingIconNext.Animator.enabled = true;
          cyclingIconNext.Animator.SetTrigger(animationName);
          cyclingIconNext.LerpToggleIsOn = true;
          Algorithm.Swap(ref cyclingIconCurrent, ref cyclingIconNext);
          yield return new WaitForSeconds(uiData.CreatureAbilityIconCycleTransitionSec + uiData.CreatureAbilityIconCycleSec);
        }
      }

      // Both animators are turned off before plain cycling starts, so bind and lerp toggles decide
      // what is shown rather than leftover animation state.
      cyclingIconCurrent.Animator.enabled = false;
      cyclingIconNext.Animator.enabled = false;
      // Leaves the enumerator on the last icon added or removed, so cycling continues after it. If
      // that item is no longer in the list, for example because it was removed, the enumerator
      // runs to the end and the next step wraps around to the first icon.
      var enumerator = cyclingIconsSorted.GetEnumerator();
      while (enumerator.MoveNext())
      {
        if (enumerator.Current.Value != null && enumerator.Current.Value == lastAddedRemoved)
          break;
      }
      // With 0 icons both objects fade out, with 1 the single icon is shown once and the coroutine
      // ends, and with 2 or more it loops forever until stopped. For example, icons with SortOrder
      // 1, 2 and 4 just after 4 was added cycle 1, 2, 4, 1 and so on.
      switch (cyclingIconsSorted.Count)
      {
      case 0:
        cyclingIconCurrent.LerpToggleIsOn = false;
        cyclingIconNext.LerpToggleIsOn = false;
        yield break;
      case 1:
        abilityIconCycleNext(ref enumerator);
        yield break;
      default:
        for (;;)
        {
          abilityIconCycleNext(ref enumerator);
          yield return new WaitForSeconds(uiData.CreatureAbilityIconCycleTransitionSec + uiData.CreatureAbilityIconCycleSec);
        }
      }
    }

    /// <summary>
    /// Unbinds and fades out the current icon, then advances the caller's enumerator, which is
    /// passed by ref so the position carries over between calls. When the end is reached, a fresh
    /// enumerator restarts at the first icon. The next icon is bound at its initial scale, faded in
    /// and swapped to current.
    /// </summary>
    private void abilityIconCycleNext(ref IEnumerator<KeyValuePair<ulong, ICyclingIconData>> enumerator)
    {
      cyclingIconCurrent.Bind(null);
      cyclingIconCurrent.LerpToggleIsOn = false;
      if (!enumerator.MoveNext())
      {
        enumerator = cyclingIconsSorted.GetEnumerator();
        enumerator.MoveNext();
      }

      var iconData = enumerator.Current.Value;
      cyclingIconNext.Bind(iconData);
      cyclingIconNext.transform.localScale = abilityIconInitialScale;
      cyclingIconNext.LerpToggleIsOn = true;
      Algorithm.Swap(ref cyclingIconCurrent, ref cyclingIconNext);
    }

    /// <summary>
    /// Builds an effect cache from only those abilities that are active and revealed to the local
    /// player. Each such ability adds its effects in a fresh activation context. It returns null
    /// when there are no abilities, no game or no simulation creature, and cyclingIconData then
    /// relies on flags alone.
    /// </summary>
    private int[] getVisibleEffectCache(SCardAbility[] abilities)
    {
      if (abilities == null)
        return null;
      var sgame = SceneSingleton<GameController>.IsInstantiated ? SceneSingleton<GameController>.Instance.SGame : null;
      if (sgame == null)
        return null;
      var screature = sgame.GetEntity<SCreature>(Iid);
      if (screature == null)
        return null;
      var activationContext = new SActivationContext(sgame, screature);
      int[] activeEffectCache = null;
      foreach (var ability in abilities)
      {
        if (Abilities.IsActiveAbility(CardData, ability) && Player.IsAbilityRevealedToLocalPlayer(ability))
          ability.EffectsCacheAdd(ref activationContext, ref activeEffectCache, true);
      }
      return activeEffectCache;
    }

    /// <summary>
    /// Lazily enumerated and re-run on every rebuild. The order is: standard-action icon by tooltip
    /// count, move icon, energy icon, keyword icons, then icons of the remaining active revealed
    /// abilities. An enumeration runs only when there is a card.
    /// </summary>
    private IEnumerable<ICyclingIconData> cyclingIconData
    {
      get
      {
        if (HasCard)
        {
          // Tooltip counts of 0 or 1 show no icon, 2 and 3 get their own icons, and anything above
          // 3 shows StandardActionPlus.
          switch (StandardActionsForTooltip)
          {
          case 2:
            yield return CreatureCyclingIcon.StandardAction2;
            break;
          case 3:
            yield return CreatureCyclingIcon.StandardAction3;
            break;
          case 0:
          case 1:
            break;
          default:
            yield return CreatureCyclingIcon.StandardActionPlus;
            break;
          }

          if (MoveActionsForTooltip > 0)
            yield return CreatureCyclingIcon.MoveAction;

          // Energy is not shown for a hidden stealth creature or for card data without energy.
          // Energy must also be 0 or more.
          if (!HasStealthAndIdentityHidden && CardData.HasEnergy && Energy >= 0)
          {
            if (cyclingEnergyIconData == null)
              cyclingEnergyIconData = new CyclingEnergyIconData(this);
            yield return cyclingEnergyIconData;
          }

          var abilities = Abilities.GetAbilities(CardData);
          if (abilities != null && abilities.Length > 0)
          {
            // Each CardAbilityData yields at most one icon, so a keyword that also appears as an
            // ability, or two abilities with the same data, give a single icon.
            var seenAbilityData = new HashSet<CardAbilityData>();
            var flags = CardAbilities.ActiveAndVisibleCardEffectFlags(CardDataOrStealthCardData, Abilities);
            var effectCache = getVisibleEffectCache(abilities);
            foreach (var keyword in CardEffect.KeywordList)
            {
              // A keyword qualifies when its effect flags appear among the visible flags, or when
              // its cached value is non-zero. The cache array length is checked before indexing,
              // because a missing or short cache means no value.
              if ((flags & keyword.data.effectFlags).HasAnyFlags
                || keyword.effect.HasEffectCache && effectCache != null && effectCache.Length > (int) keyword.effect.CacheIndex && effectCache[(int) keyword.effect.CacheIndex] != 0)
              {
                if (seenAbilityData.Add(keyword.data))
                {
                  var icon = CyclingAbilityIconData.Get(keyword.data);
                  if (icon != null)
                    yield return icon;
                }
              }
            }

            foreach (var ability in abilities)
            {
              if (Abilities.IsActiveAbility(CardData, ability)
                && Player.IsAbilityRevealedToLocalPlayer(ability)
                && seenAbilityData.Add(ability.Data))
              {
                var icon = CyclingAbilityIconData.Get(ability.Data);
                if (icon != null)
                  yield return icon;
              }
            }
          }
        }
      }
    }
    
    /// <summary>
    /// Destroys the leftover objects tracked in abilityIcons, then animates the cycling icons
    /// toward the current set through addRemoveCyclingIcons.
    /// </summary>
    private void addRemoveAbilityIcons()
    {
      foreach (var icon in abilityIcons)
      {
        Destroy(icon);
      }
      abilityIcons.Clear();

      addRemoveCyclingIcons();
    }

    /// <summary>
    /// Diffs the fresh icon set against abilityIconsData and records the differences at once in the
    /// set and sorted list, queuing each for animation. For example, shown {Move, Energy} against
    /// fresh {Energy, Agile} queues Move to remove and Agile to add.
    /// </summary>
    private void addRemoveCyclingIcons()
    {
      var cyclingIconDataFresh = new HashSet<ICyclingIconData>(cyclingIconData);
      var removes = abilityIconsData.Except(cyclingIconDataFresh).ToArray();
      var adds = cyclingIconDataFresh.Except(abilityIconsData).ToArray();
      // Captured before queuing. When the queues were already non-empty, the coroutine is still
      // draining them and picks up the new entries itself, so it is not restarted.
      bool noAbilityIconAnimations = abilityIconRemoves.Count == 0 && abilityIconAdds.Count == 0;
      foreach (var remove in removes)
      {
        abilityIconRemoves.Enqueue(remove);
        cyclingIconsSorted.Remove(remove.SortOrder);
        abilityIconsData.Remove(remove);
      }
      foreach (var add in adds)
      {
        abilityIconAdds.Enqueue(add);
        cyclingIconsSorted.Add(add.SortOrder, add);
        abilityIconsData.Add(add);
      }
      // Both icon objects must exist before the coroutine runs, because its first phase uses
      // cyclingIconNext and cyclingIconCurrent without null checks.
      if (noAbilityIconAnimations && (abilityIconRemoves.Count > 0 || abilityIconAdds.Count > 0))
      {
        var uiData = GameDatabase.Instance.uiData;
        var sideConfig = GetSideConfig();
        
        if (cyclingIconCurrent == null)
        {
          cyclingIconCurrent = instantiateCreatureCyclingIcon(sideConfig);
          cyclingIconCurrent.TransitionSec = uiData.CreatureAbilityIconCycleTransitionSec;
          abilityIconInitialScale = cyclingIconCurrent.transform.localScale;
        }

        if (cyclingIconNext == null)
        {
          cyclingIconNext = instantiateCreatureCyclingIcon(sideConfig);
          cyclingIconNext.TransitionSec = uiData.CreatureAbilityIconCycleTransitionSec;
        }

        this.SafeStartSingleCoroutine(ref abilityIconCoroutine, abilityIconCycle());
      }
    }

    /// <summary>
    /// Icons are parented under AnimationRoot so they follow hover motion. Rotation and offset are
    /// fixed here from the current side, which is why OrientToFrontOrBackSide rebuilds them.
    /// </summary>
    private CreatureCyclingIcon instantiateCreatureCyclingIcon(SideConfig sideConfig)
    {
      var iconGo = Instantiate(GameDatabase.Instance.prefabs.abilityIcon, AnimationRoot.transform, false);
      iconGo.transform.localRotation = GetReadingOrientation();
      iconGo.transform.localPosition = sideConfig.AbilityIconOffset;
      return iconGo.GetComponent<CreatureCyclingIcon>();
    }

    private void cyclingIconsStop()
    {
      this.SafeStopCoroutine(ref abilityIconCoroutine);
    }
    
    /// <summary>
    /// The reveal masks change what the local player may see, so everything built from visible data
    /// is rebuilt afterwards. The tracked zone is Graveyard instead of InPlay once the creature is
    /// no longer alive.
    /// </summary>
    public void SetReveal(uint revealed, uint revealedStealth, bool showIcon)
    {
      if (HasCard)
      {
        var zone = Alive ? CardTracker.TrackedZone.InPlay : CardTracker.TrackedZone.Graveyard;
        card.SetReveal(revealed, revealedStealth, showIcon, zone: zone);
        SetupArt(CardDataOrStealthCardData);
        SetupAttackHealthText();
        addRemoveCyclingIcons();
        // A hidden creature shows the generic stealth card's energy, or 0 when the database is
        // unavailable, instead of its real energy.
        int energyCount = HasStealthAndIdentityHidden
          ? MTSingleton<CardDatabase>.Instance?.StealthCreatureCardData.Energy ?? 0
          : Energy;
        UpdateEnergy(energyCount);
        UpdateActionIndicators();
        UpdateCardText();
        updateAgileGlow();
        UpdatePersistentFx();
      }
    }

    /// <summary>
    /// Ability-driven effects are reconciled by FxUtil. The stealth effect is kept only while
    /// stealth is unbroken, with a different prefab for hidden and owner views. When the wanted
    /// prefab changes by name, the old effect is stopped and a new one is played under the shared
    /// persistent-effect parent.
    /// </summary>
    public void UpdatePersistentFx()
    {
      FxUtil.UpdatePersistentFx(
        this,
        Abilities,
        ref persistentFxs);
      if (HasStealth && !HasBrokenStealth)
      {
        var stealthFxPrefab = card.HasStealthAndIdentityHidden
                              ? GameDatabase.Instance.prefabs.CreatureStealthHiddenPersistentFx
                              : GameDatabase.Instance.prefabs.CreatureStealthOwnerPersistentFx;
        if (stealthFx != null && (stealthFxPrefab == null || stealthFx.name != stealthFxPrefab.name))
          FxUtil.SafeStopFx(ref stealthFx);
        if (stealthFxPrefab != null && (stealthFx == null || stealthFx.name != stealthFxPrefab.name))
        {
          var fxParent = SceneSingleton<GameController>.Instance.CreaturePersistentFxParent;
          var fxParams = new FxParams(new FxEntity(this), new FxEntity(this));
          stealthFx = FxRoot.PlayFromPrefab(stealthFxPrefab, fxParams, fxParent);
        }
      }
      else
        FxUtil.SafeStopFx(ref stealthFx);
    }
    
    /// <summary>
    /// Stops both the ability effects and the stealth effect. It is used when the creature leaves
    /// play, since those effects live under a shared parent, not under this object.
    /// </summary>
    private void RemovePersistentFx()
    {
      FxUtil.RemoveAllFxs(ref persistentFxs);
      FxUtil.SafeStopFx(ref stealthFx);
    }

    /// <summary>
    /// While Agile is visible, the glow prefab matches the blocking role: defender, lurker or
    /// default. Otherwise an existing glow has its Enabled parameter cleared so it animates out;
    /// the object is destroyed later from its animation event.
    /// </summary>
    private void updateAgileGlow()
    {
      if (HasVisibleEffectFlag(CardEffectFlag.Agile))
      {
        if (BlocksLikeDefender)
        {
          setAgileGlowFromPrefab(GameDatabase.Instance.prefabs.CreatureAgileDefender);
        }
        else if (BlocksLikeLurker)
        {
          setAgileGlowFromPrefab(GameDatabase.Instance.prefabs.CreatureAgileLurker);
        }
        else
        {
          setAgileGlowFromPrefab(GameDatabase.Instance.prefabs.CreatureAgileDefault);
        }
      }
      else if (agileGlow != null && agileGlow.ExistsInScene())
      {
        var animator = agileGlow.GetComponent<Animator>();
        if (XDebug.Verify(animator != null))
          animator.SetBool(animatorParamAgileGlowEnabled, false);
      }
    }

    /// <summary>
    /// Same-prefab detection relies on Unity naming instances with a (Clone) suffix. A matching
    /// glow simply stays enabled. A different one is told to animate out and a new glow is
    /// instantiated and becomes agileGlow, so the old one is destroyed in onAgileGlowDisabled once
    /// it is no longer current.
    /// </summary>
    private void setAgileGlowFromPrefab(GameObject agileGlowPrefab)
    {
      if (agileGlow != null)
      {
        bool isSamePrefab = agileGlow.name == agileGlowPrefab.name + "(Clone)";
        var animator = agileGlow.GetComponent<Animator>();
        if (XDebug.Verify(animator != null))
          animator.SetBool(animatorParamAgileGlowEnabled, isSamePrefab);
        if (!isSamePrefab)
          setAgileGlow(Instantiate(agileGlowPrefab, AnimationRoot.transform, false));
      }
      else
      {
        setAgileGlow(Instantiate(agileGlowPrefab, AnimationRoot.transform, false));
      }
    }

    /// <summary>
    /// Listens to the glow's animation event so the glow can destroy itself after its disable
    /// animation.
    /// </summary>
    private void setAgileGlow(GameObject glow)
    {
      agileGlow = glow;
      var animateEventDelegateThis = glow.GetComponent<AnimateEventDelegateThis>();
      if (animateEventDelegateThis != null)
        animateEventDelegateThis.Event1.AddListener(onAgileGlowDisabled);
    }

    /// <summary>
    /// Destroys the glow that raised the event if it has been replaced, or if it is the current
    /// glow and has finished disabling. agileGlow is cleared only when the current glow is
    /// destroyed.
    /// </summary>
    private void onAgileGlowDisabled(AnimateEventDelegateThis sender)
    {
      if (sender.ExistsInScene())
      {
        if (agileGlow != sender.gameObject || !isAgileGlowing(sender.gameObject))
        {
          if (sender.gameObject == agileGlow)
            agileGlow = null;
          Destroy(sender.gameObject);
        }
      }
    }

    /// <summary>
    /// Counts as glowing unless the animator is in the Disabled state and more than 95 percent of
    /// that state has played.
    /// </summary>
    private bool isAgileGlowing(GameObject glow)
    {
      if (glow != null && glow.ExistsInScene())
      {
        var animator = glow.GetComponent<Animator>();
        if (animator != null)
        {
          var animatorState = animator.GetCurrentAnimatorStateInfo(0);
          return !animatorState.IsName("default.Disabled") || animatorState.normalizedTime <= 0.95f;
        }
      }
      return false;
    }

    /// <summary>
    /// Stores the side first because GetSideConfig reads it. Art and both emblem anchors are then
    /// moved, and the icons are rebuilt because their rotation and offset were fixed when they were
    /// instantiated.
    /// </summary>
    public void OrientToFrontOrBackSide(bool frontOrBack)
    {
      this.IsOrientedToFrontOrBackSide = frontOrBack;
      var config = GetSideConfig();

      art.transform.localPosition = config.ArtPosition;
      PowerTextAnchor.localPosition = config.PowerEmblemPosition;
      HealthTextAnchor.localPosition = config.HealthEmblemPosition;

      InitAbilityIcons();
    }

    /// <summary>
    /// Reading art.material gives a per-renderer material instance in Unity, and SetupArt may also
    /// create one, so it is destroyed explicitly here. Unregistering and clearing the drag state
    /// happen only while GameController still exists.
    /// </summary>
    public void OnDestroy()
    {
      CardTooltipController.Hide(this, lerp: false);
      DestroyImmediate(art.material);
      art.material = null;

      if (SceneSingleton<GameController>.Instance != null)
      {
        GameController.RemoveEntity(Iid);

        if (Dragging)
          ModalStates.Instance.Clear(ModalState.CreatureDragging);
      }

      // The emblems may have been reparented to the shared spring parent. They would then not be
      // destroyed with this object, so DestroySpringAnchor removes them.
      DestroySpringAnchor(ref attackSpringAnchor, onAttackSpringAnchorRest);
      DestroySpringAnchor(ref healthSpringAnchor, onHealthSpringAnchorRest);
    }

    /// <summary>
    /// Unsubscribes the rest callback and destroys the emblem target object, but only while the
    /// anchor's object still exists in the scene. The reference is cleared either way.
    /// </summary>
    private void DestroySpringAnchor(ref SpringAnchor anchor, EventHandler callback)
    {
      if (anchor != null)
      {
        if (anchor.gameObject.ExistsInScene())
        {
          anchor.OnAtRest -= callback;
          if (anchor.Target != null && anchor.Target.ExistsInScene())
          {
            Destroy(anchor.Target.gameObject);
          }
        }
        anchor = null;
      }
    }

    /// <summary>
    /// Entering or leaving the play phase changes what the creature can do, so prongs, hover and
    /// glow are refreshed.
    /// </summary>
    public void OnBeginPlayPhase(bool resume)
    {
      UpdateActionIndicators();
    }

    public void OnEndPlayPhase()
    {
      UpdateActionIndicators();
    }

    /// <summary>
    /// Returns 0 for defender, 1 for normal and 2 for backline. A hidden stealth creature always
    /// returns 1, and stealth makes it block like a defender or lurker only once broken.
    /// </summary>
    public int GetLaneLine()
    {
      if (!HasStealthAndIdentityHidden)
      {
        if (BlocksLikeDefender)
          return 0;
        if (BlocksLikeLurker)
          return 2;
      }
      return 1;
    }

    /// <summary>
    /// Defender takes precedence: a creature with both Backline and Defender counts only as a
    /// defender.
    /// </summary>
    public bool IsLurker { get { return HasEffectFlag(CardEffectFlag.Backline) && !HasEffectFlag(CardEffectFlag.Defender); } }
    public bool IsDefender { get { return HasEffectFlag(CardEffectFlag.Defender); } }

    private bool BlocksLikeLurker
    {
      get { return IsLurker && (!HasStealth || HasStealth && HasBrokenStealth); }
    }

    private bool BlocksLikeDefender
    {
      get { return IsDefender && (!HasStealth || HasStealth && HasBrokenStealth); }
    }

    /// <summary>
    /// Runs a throwaway, non-omniscient preview clone of the game, adds the Silenced ability to the
    /// creature there and processes the trigger queue. It returns true when the creature would then
    /// die. Each call clones the whole game, and it runs on every health text refresh.
    /// </summary>
    public bool CalculateLifeSupport()
    {
      var sgame = SceneSingleton<GameController>.Instance.SGame.Clone(simulation: true);
      sgame.IsPreview = true;
      sgame.IsNonOmniscient = true;
      var screature = sgame.GetEntity<SCreature>(Iid);
      if (screature == null)
        return false;

      // Looked up by name, so this depends on an ability named Silenced existing in the ability
      // database; without it the result is false.
      var cardData = MTSingleton<CardAbilityDatabase>.Instance.GetByName("Silenced");
      if (!XDebug.Verify(cardData != null))
        return false;

      var activationContext = new SActivationContext(sgame, screature);
      var silencedAbility = new SCardAbility(cardData, GUID.Invalid, SCardAbility.Flags.None, new AbilityValue[0], sgame.AllPlayersRevealedFlags);
      screature.AddAbility(ref activationContext, silencedAbility);
      GameSimulator.ProcessTriggerQueue(sgame, false);

      return !screature.IsAlive;
    }

    //===========================================================================================
    // Attack Health
    //===========================================================================================
    public void SetupAttackHealthText()
    {
      PowerText.BaseValue = DefaultAttack;
      PowerText.CurrentValue = Attack;
      PowerText.MaxValue = Attack;
      PowerText.HasStealthAndHidden = HasStealthAndIdentityHidden;
      PowerText.SpecialBuffed = false;
      PowerText.Rebuild();

      HealthText.BaseValue = DefaultHealth;
      HealthText.CurrentValue = CurHealth;
      HealthText.MaxValue = MaxHealth;
      HealthText.LifeSupport = CalculateLifeSupport();
      HealthText.HasStealthAndHidden = HasStealthAndIdentityHidden;
      HealthText.Rebuild();
      if (card != null)
      {
        card.Attack = UnclampedAttack;
        card.SetHealth(CurHealth, MaxHealth);
      }
    }

    /// <summary>
    /// Integer average of maximum health and attack. For example, 5 and 2 give 3.
    /// </summary>
    public int DefaultFxIntensity { get { return (MaxHealth + Attack) / 2; } }

    public FxRoot PlayFxFromPrefab(FxRoot fxPrefab) { return PlayFxFromPrefab(fxPrefab, this, DefaultFxIntensity); }

    /// <summary>
    /// Starts with the front token for the front player, or when no back token exists, and the back
    /// token otherwise. tokenOverride is then evaluated once per card guid and cached; an invalid
    /// result is not cached and is tried again next time. Finally, each revealed ability with
    /// AlternateTokenFraming may replace it, and the last valid one wins.
    /// </summary>
    private GUID getFraming(CardData carddata)
    {
      if (!XDebug.Verify(carddata != null))
        return GUID.Invalid;

      GUID framing = Controller == SceneSingleton<GameController>.Instance.FrontPlayer || carddata.backtoken == GUID.Invalid
        ? carddata.token
        : carddata.backtoken;

      if (carddata.tokenOverride != null)
      {
        if (overrideFramingCard == carddata.guid && overrideFramingGuid != GUID.Invalid)
        {
          framing = overrideFramingGuid;
        }
        else
        {
          var gameInfoForClient = SceneSingleton<GameController>.Instance.SGame;
          SEntity creature = gameInfoForClient?.GetEntity<SCreature>(Iid);
          if (creature != null)
          {
            var activationContext = new SActivationContext(gameInfoForClient, creature.ISEntity);
            var overrideFraming = carddata.tokenOverride.Evaluate(ref activationContext);
            if (overrideFraming != GUID.Invalid)
            {
              overrideFramingCard = carddata.guid;
              overrideFramingGuid = framing = overrideFraming;          
            }
          }
        }
      }

      // Check for code-driven skin change ability
      foreach (var ability in Abilities.GetAbilities(carddata))
      {
        if (Player.IsAbilityRevealedToLocalPlayer(ability) && ability.Data.AlternateTokenFraming != null)
        {
          var gameInfoForClient = SceneSingleton<GameController>.Instance.SGame;
          SEntity creature = gameInfoForClient != null ? gameInfoForClient.GetEntity<SCreature>(Iid) : null;
          if (gameInfoForClient != null && creature != null)
          {
            var activationContext = new SActivationContext(gameInfoForClient, creature.ISEntity);
            var newFraming = ability.Data.AlternateTokenFraming.Evaluate(ref activationContext);
            if (newFraming != GUID.Invalid)
              framing = newFraming;
          }
        }
      }

      return framing;
    }

    /// <summary>
    /// When the card's art source already matches the framing, the card's loaded texture is reused
    /// on the existing material. Otherwise the texture is loaded and set on a new copy of the
    /// material. Offset and scale are applied from the token aspect ratio in both cases.
    /// </summary>
    public void SetupArt(CardData carddata)
    {
      GUID framing = getFraming(carddata);
      if (framing == currentFraming)
        return;

      Texture2D tex;

      if (ArtDatabase.Instance.CompareSource(carddata.art, framing))
      {
        tex = (Texture2D) card.ArtMaterial.mainTexture;
        art.material.SetTexture("_MainTex", tex);
      }
      else
      {
        tex = CardUtil.LoadTexture(framing);
        // Top-level material instance, unique to this tile. Avoid sharing token card materials to much between creatures
        art.material = new Material(art.material);
        art.material.mainTexture = tex;
      }

      ArtDatabase.Instance.SetMaterialOffsetScale(art.material, tex, framing, GameDatabase.Instance.uiData.TokenArtInverseAspectRatio);
      art.transform.localRotation = GetReadingOrientation();
      currentFraming = framing;
    }

    public void UpdateCardText()
    {
      if (card != null)
        card.UpdateText();
    }

    /// <summary>
    /// Does nothing for cards without energy. The card's text and the indicators are refreshed, and
    /// the energy icon's value is updated only when the identity is not hidden.
    /// </summary>
    public void UpdateEnergy(int energy)
    {
      if (Card != null && Card.CardData.HasEnergy)
      {
        if (card != null)
        {
          card.Energy = energy;
          card.UpdateText();
        }
        UpdateActionIndicators();
        if (!HasStealthAndIdentityHidden)
        {
          if (XDebug.Verify(cyclingEnergyIconData != null))
            cyclingEnergyIconData.Energy = energy;
        }
      }
    }

    /// <summary>
    /// A creature holds exactly one card. The card must already list this creature as its logical
    /// container before it is adopted here.
    /// </summary>
    public void AddLogical(BaseCard baseCard)
    {
      Card card = baseCard as Card;
      if (!XDebug.Verify(card != null && card.LogicalContainer == this))
        return;
      this.card = card;
    }
    public void RemoveLogical(BaseCard baseCard)
    {
      if (!XDebug.Verify(this.Card == card))
        return;
      if (!XDebug.Verify(card.LogicalContainer == this))
        return;
      this.card = null;
    }
    /// <summary>
    /// Parents the card under the creature once the card names this as its visual container.
    /// </summary>
    public void AddVisual(BaseCard baseCard, int index)
    {
      Card card = baseCard as Card;
      if (!XDebug.Verify(card != null && card.VisualContainer == this && this.Card == card))
        return;
      card.transform.SetParent(this.transform);
    }
    public void RemoveVisual(BaseCard baseCard)
    {
      Card card = baseCard as Card;
      if (!XDebug.Verify(card != null && card.VisualContainer == this && this.Card == card))
        return;
      this.card.transform.SetParent(null);
    }
    /// <summary>
    /// A single-card container has nothing to select among, so these are no-ops.
    /// </summary>
    public void Select(BaseCard card, SelectionController selector) {}
    public void Unselect(BaseCard card, SelectionController selector) {}
    public bool SelectNext(int dir) { return false; }
    /// <summary>
    /// 0 for the held card and -1 for any other.
    /// </summary>
    public int LogicalIndex(BaseCard card)
    {
      if (this.card != card)
        return -1;
      return 0;
    }
    public int VisualIndex(BaseCard card)
    {
      if (this.card != card)
        return -1;
      return 0;
    }
    public Transform PlaceholderParent { get { return this.transform; } }
    /// <summary>
    /// Uses previousLane when the creature has left its lane, so a card leaving play starts from
    /// the old slot. Without either lane, position is zero and scale is one. Rotation always
    /// combines the creature rotation with the side's reading rotation.
    /// </summary>
    public void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca)
    {
      Lane positionLane = lane ? lane : previousLane;
      if(XDebug.Verify(positionLane != null))
        positionLane.GetCreaturePosition(out pos, out rot, out sca, GetLaneLine());
      else
      {
        pos = Vector3.zero;
        sca = Vector3.one;
      }

      rot = this.transform.rotation * GetReadingOrientation();
    }
    /// <summary>
    /// Delegates to the BaseCard overload with the placeholder's card.
    /// </summary>
    public void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca)
    {
      XDebug.Verify(placeholder.card != null);
      this.GetCardPosition(placeholder.card, out pos, out rot, out sca);
    }

    /// <summary>
    /// Snaps an idle creature to its line's position in the lane, then plays the matching
    /// transition effect from the old line to the new one. There is none for the same line, or for
    /// the initial -1. Example: old 1 and new 0 plays CreatureNormalToDefenderFx. Mesh, material
    /// and highlight texture then follow the new line.
    /// </summary>
    public void UpdateLaneLine()
    {
      if (IdleInPlay && lane != null)
      {
        Vector3 pos, sca;
        Quaternion rot;
        lane.GetCreaturePosition(out pos, out rot, out sca, GetLaneLine());
        transform.position = pos;
      }

      var prefabs = GameDatabase.Instance.prefabs;
      var uiData = GameDatabase.Instance.uiData;
      int oldLine = laneLine;
      int newLine = GetLaneLine();
      FxRoot fx = null;
      if (oldLine == 0 && newLine == 1)
        fx = prefabs.CreatureDefenderToNormalFx;
      else if (oldLine == 0 && newLine == 2)
        fx = prefabs.CreatureDefenderToLurkerFx;
      if (oldLine == 1 && newLine == 0)
        fx = prefabs.CreatureNormalToDefenderFx;
      else if (oldLine == 1 && newLine == 2)
        fx = prefabs.CreatureNormalToLurkerFx;
      if (oldLine == 2 && newLine == 0)
        fx = prefabs.CreatureLurkerToDefenderFx;
      else if (oldLine == 2 && newLine == 1)
        fx = prefabs.CreatureLurkerToNormalFx;
      if (fx != null)
        PlayFxFromPrefab(fx);

      // Vanity tokens render their base on the TokenLighting layer, and prongs always do.
      // setTargetState applies the same rule again after a layer change.
      bool isVanity = this.CardData == null ? false : this.CardData.IsVanity;
      background.gameObject.layer = isVanity ? Layers.TokenLighting : Layers.Default;

      if (XDebug.Verify(AttackProngLeft != null))
        AttackProngLeft.gameObject.SetLayerRecursively(Layers.TokenLighting);
      if (XDebug.Verify(AttackProngRight != null))
        AttackProngRight.gameObject.SetLayerRecursively(Layers.TokenLighting);

      if (newLine == 0)
      {
        var mesh = isVanity ? uiData.CreatureVanityTokenMeshDefender : uiData.CreatureTokenMeshDefender;
        var material = isVanity ? uiData.CreatureVanityTokenMaterialDefender : uiData.CreatureTokenMaterialDefender;
        updateMesh(mesh, material);
        updateHighlightTexture(uiData.CreatureTokenHighlightDefender);
      }
      else if (newLine == 2)
      {
        var mesh = isVanity ? uiData.CreatureVanityTokenMeshBackline : uiData.CreatureTokenMeshBackline;
        var material = isVanity ? uiData.CreatureVanityTokenMaterialBackline : uiData.CreatureTokenMaterialBackline;
        updateMesh(mesh, material);
        updateHighlightTexture(uiData.CreatureTokenHighlightBackline);
      }
      else
      {
        var mesh = isVanity ? uiData.CreatureVanityTokenMeshDefault : uiData.CreatureTokenMeshDefault;
        var material = isVanity ? uiData.CreatureVanityTokenMaterialDefault : uiData.CreatureTokenMaterialDefault;
        updateMesh(mesh, material);
        updateHighlightTexture(uiData.CreatureTokenHighlightDefault);
      }

      laneLine = GetLaneLine();
    }

    /// <summary>
    /// The collider gets the same mesh as the renderer, so pointer hits match the visible shape.
    /// TokenNose is recomputed starting from 0.
    /// </summary>
    private void updateMesh(Mesh mesh, Material material)
    {
      var filter = background.gameObject.GetComponent<MeshFilter>();
      if (XDebug.Verify(filter != null))
        filter.sharedMesh = mesh;
      background.material = material;
      meshCollider.sharedMesh = mesh;

      TokenNose = 0f;
      foreach (var vertex in mesh.vertices)
        TokenNose = Mathf.Max(TokenNose, vertex.z);
    }

    /// <summary>
    /// Scales the lowest mesh z by the world scale and offsets from AnimationRoot along the
    /// creature's rotated up axis, treating mesh z as local up.
    /// </summary>
    public Vector3 GetBottomVertex()
    {
      var mesh = meshCollider.sharedMesh;
      float minZ = float.MaxValue;

      foreach (var vertex in mesh.vertices)
        minZ = Mathf.Min(minZ, vertex.z * transform.lossyScale.z);

      return AnimationRoot.transform.position + transform.rotation * (Vector3.up * minZ);
    }

    /// <summary>
    /// Skips null highlights and does not reset a texture that is already set.
    /// </summary>
    private static void updateHighlightTexture(Highlight highlight, Texture texture)
    {
      if (highlight != null && highlight.Texture != texture)
        highlight.SetTexture(texture);
    }

    private void updateHighlightTexture(Texture texture)
    {
      if (highlightSelector != null)
      {
        updateHighlightTexture(highlightSelector.SelectedHighlight,   texture);
        updateHighlightTexture(highlightSelector.ActionableHighlight, texture);
        updateHighlightTexture(highlightSelector.BurningHighlight,    texture);
        updateHighlightTexture(highlightSelector.CastingHighlight,    texture);
        updateHighlightTexture(highlightSelector.TargetableHighlight, texture);
        updateHighlightTexture(highlightSelector.TargetedHighlight,   texture);
      }
    }

    /// <summary>
    /// The Targetable highlight is on for any non-idle target state, and Targeted only when
    /// actually targeted. While the TargetingDarken modal is active, targetable objects move to
    /// AboveOverlay so they render over the darkening overlay.
    /// </summary>
    private void setTargetState(TargetableObject.TargetStateT targetState)
    {
      highlightSelector.EnableFlags(HighlightStyleFlags.Targetable, targetState != TargetableObject.TargetStateT.Idle);
      highlightSelector.EnableFlags(HighlightStyleFlags.Targeted, targetState == TargetableObject.TargetStateT.Targeted);
      int newLayer = (
          targetState == TargetableObject.TargetStateT.Targetable ||
          targetState == TargetableObject.TargetStateT.Targeted
        ) &&
        ModalStates.Instance.IsActive(ModalState.TargetingDarken)
        ? Layers.AboveOverlay : Layers.Default;
      if (gameObject.layer != newLayer)
      {
        gameObject.SetLayerRecursively(newLayer);
        // SetLayerRecursively just reset every child to Default, so the vanity base and the prongs
        // get their TokenLighting layer back.
        if (newLayer == Layers.Default)
        {
          bool isVanity = this.CardData == null ? false : this.CardData.IsVanity;
          background.gameObject.layer = isVanity ? Layers.TokenLighting : Layers.Default;

          if (XDebug.Verify(AttackProngLeft != null))
            AttackProngLeft.gameObject.SetLayerRecursively(Layers.TokenLighting);
          if (XDebug.Verify(AttackProngRight != null))
            AttackProngRight.gameObject.SetLayerRecursively(Layers.TokenLighting);
        }
      }

      if (PowerText.gameObject.layer != newLayer)
        PowerText.gameObject.SetLayerRecursively(newLayer);

      if (HealthText.gameObject.layer != newLayer)
        HealthText.gameObject.SetLayerRecursively(newLayer);
    }

    /// <summary>
    /// Selectable only when in the scene, idle, selection not disabled, and, during targeting, only
    /// when this creature is a valid target.
    /// </summary>
    public bool IsSelectable(SelectionController controller)
    {
      return this.ExistsInScene()
        && IdleInPlay
        && !ModalStates.Instance.IsSelectionDisabled()
        && (!SceneSingleton<TargetingController>.Instance.IsTargeting || SceneSingleton<TargetingController>.Instance.IsValidTarget(this));
    }

    /// <summary>
    /// Players are not told about the selection while dragging, so a drag does not also open
    /// selection behavior.
    /// </summary>
    void ISelectableObject.OnSelected(SelectionController controller)
    {
      highlightSelector.EnableFlags(HighlightStyleFlags.Selected, true);
      AudioData.Instance.GameplayUnitSelectOn?.Play(this.transform);
      if (!Dragging)
        foreach (Player player in SceneSingleton<GameController>.Instance.Players)
          player.OnSelectCreature(this);
    }

    /// <summary>
    /// Closing a zoom here keeps the zoom from outliving the selection.
    /// </summary>
    void ISelectableObject.OnUnselected(SelectionController controller)
    {
      foreach (Player player in SceneSingleton<GameController>.Instance.Players)
        player.OnUnselectCreature(this);

      highlightSelector.EnableFlags(HighlightStyleFlags.Selected, false);
      if (IsZoomed)
        ModalStates.Instance.Clear(ModalState.CardZoom);
    }

    public void SetTargetable(bool targetable)
    {
      highlightSelector.EnableFlags(HighlightStyleFlags.Targetable, targetable);
    }

    /// <summary>
    /// Set by OnThreatenAttackBy. updateAttackProngs uses it to enter and leave the
    /// ThreatendByAnother state.
    /// </summary>
    bool isThreatenedByAnotherCreature = false;
    /// <summary>
    /// The threatening creature is passed on, so a threat from an attacker with
    /// DefenderDoesntStrike does not play the threatened effect.
    /// </summary>
    public void OnThreatenAttackBy(Creature attacker, bool isThreatening)
    {
      highlightSelector.EnableFlags(HighlightStyleFlags.Targeted, isThreatening);
      if (isThreatening)
        AudioData.Instance.GameplayUnitAttackHoverOn?.Play(this.transform);
      this.isThreatenedByAnotherCreature = isThreatening;
      updateAttackProngs(attacker);
    }

    public bool IsZoomed { get { return Zoomed; } }

    /// <summary>
    /// Idle and the card is in no zoom transition or zoomed state.
    /// </summary>
    public bool CanBeZoomed()
    {
      return IdleInPlay && !card.Zooming && !card.Zoomed && !card.Unzooming;
    }

    public bool CanBeUnzoomed()
    {
      return Zoomed;
    }

    /// <summary>
    /// A hint zoom is requested only when GameController exists with hints, ZoomHint allows it and
    /// a hint is available for this card.
    /// </summary>
    public void Zoom()
    {
      bool hintZoom = SceneSingleton<GameController>.IsInstantiated && SceneSingleton<GameController>.Instance.Hints != null
        ? ZoomHint.AllowZoomHint() && SceneSingleton<GameController>.Instance.Hints.ZoomHintAvailable(card)
        : false;
      Zoom(hintZoom, allowTooltips: true);
    }

    /// <summary>
    /// Counts as a targeted action, so the action menu closing does not play the cancel sound. If
    /// the card is not already shown as a tooltip, it is moved to the creature and reoriented
    /// before zooming, and a pending tooltip is hidden.
    /// </summary>
    public void Zoom(bool hintZoom, bool allowTooltips = true)
    {
      PerformedTargetedAction = true;
      ModalStates.Instance.Clear(ModalState.CreatureActionMenu);

      if (!CardTooltipController.CardShown(card))
      {
        card.SetPosition(transform.position);
        card.transform.localRotation = GetReadingOrientation();
        if (SceneSingleton<CardTooltipController>.Instance.CardShownOrPendingShow(card))
          CardTooltipController.Hide(this, lerp: true);
      }

      card.Zoom(hintZoom, allowTooltips);
    }

    /// <summary>
    /// When the unzoom finishes, the card returns to idle inside this container.
    /// </summary>
    public void Unzoom(BaseCard baseCard)
    {
      Card card = baseCard as Card;
      if (XDebug.Verify(card != null))
        card.Unzoom(Layers.Default, true, () => card.GoIdleInPlay(this));
    }

    /// <summary>
    /// Unzooming is done by clearing the CardZoom modal state.
    /// </summary>
    public void Unzoom()
    {
      ModalStates.Instance.Clear(ModalState.CardZoom);
    }

    public void AltZoom()
    {
      card.AltZoom();
    }

    private void EnableCollider(bool value)
    {
      meshCollider.enabled = value;
    }

    /// <summary>
    /// High shadow quality forces shadows on and Disabled forces them off. Only the other quality
    /// settings use the requested value.
    /// </summary>
    private void EnableShadows(bool value)
    {
      if (GlobalSingleton<QualitySettingsManager>.Instance.ShadowQuality == ShadowQualityT.High)
        value = true;
      else if (GlobalSingleton<QualitySettingsManager>.Instance.ShadowQuality == ShadowQualityT.Disabled)
        value = false;

      var mode = value ? ShadowCastingMode.On : ShadowCastingMode.Off;
      background.shadowCastingMode = mode;
      if (XDebug.Verify(AttackProngLeft != null))
        foreach (var attackProng in AttackProngLeft.GetComponentsInChildren<MeshRenderer>())
          attackProng.shadowCastingMode = mode;
      if (XDebug.Verify(AttackProngRight != null))
        foreach (var attackProng in AttackProngRight.GetComponentsInChildren<MeshRenderer>())
          attackProng.shadowCastingMode = mode;
    }

    /// <summary>
    /// All three outputs stay false unless it is the controller's current turn in a valid, begun
    /// game and the simulation creature is on its player's turn, alive and not stunned. Writes
    /// sgame.ActingPlayer as a side effect.
    /// </summary>
    private void getActionFlags(out bool canAttack, out bool canMove, out bool canActivateAbility)
    {
      canAttack = canMove = canActivateAbility = false;

      if (Controller.IsCurrentTurn && GameController.IsGameValid && SceneSingleton<GameController>.Instance.HasTurnBegun)
      {
        var sgame = SceneSingleton<GameController>.Instance.SGame;
        sgame.ActingPlayer = Controller.Index;
        SCreature screature = sgame.GetEntity<SCreature>(Iid);
        if (screature != null)
        {
          if (!screature.IsPlayersTurn(sgame))
            return;
          if (!screature.IsAlive)
            return;
          if (screature.Stunned)
            return;
          
          canAttack = screature.CanAttack(sgame);
          canMove = screature.GetMoveDestinations(sgame).Any();
          canActivateAbility = screature.CanActivateAnyAbilities(sgame, false, true, true);
        }
      }
    }

    /// <summary>
    /// Recomputes hover, ability glow and prongs in one pass. The glow's ShowButtons follows
    /// whether the action menu belongs to this creature.
    /// </summary>
    public void UpdateActionIndicators()
    {
      getActionFlags(out bool canAttack, out bool canMove, out bool canActivateAbility);
      updateActionableHover(canAttack || canMove || canActivateAbility || isPendingAttack);

      bool showButtons = SceneSingleton<CreatureActionMenu>.Instance.ActiveCreature == this;
      updateActivatableAbilityGlow(canActivateAbility, showButtons);

      updateAttackProngs(null);
    }

    /// <summary>
    /// Starts the begin-then-loop hover only if neither clip is playing yet. Turning it off plays
    /// the end clip only when begin or loop is playing and the end clip is not. The early return
    /// leaves shadows on until DoActionableHoverEnd finishes.
    /// </summary>
    private void updateActionableHover(bool isActionable)
    {
      var uiData = GameDatabase.Instance.uiData;
      AnimationClip start = uiData.CreatureActionableAnimationBegin;
      AnimationClip loop = uiData.CreatureActionableAnimationLoop;
      if (isActionable)
      {
        EnableShadows(true);
        if (!AnimationRoot.IsPlaying(start.name) && !AnimationRoot.IsPlaying(loop.name))
        {
          StopActionableHoverCoroutine();
          ActionableHoverCoroutine = StartCoroutine(DoActionableHover(start, loop));
        }
      }
      else
      {
        AnimationClip end = uiData.CreatureActionableAnimationEnd;
        if (AnimationRoot.IsPlaying(start.name) || AnimationRoot.IsPlaying(loop.name))
        {
          if (!AnimationRoot.IsPlaying(end.name))
          {
            StopActionableHoverCoroutine();
            ActionableHoverCoroutine = StartCoroutine(DoActionableHoverEnd(loop, end));
            return;
          }
        }
        EnableShadows(false);
      }
    }

    /// <summary>
    /// The glow is instantiated only the first time an ability can be activated. After that it is
    /// kept and only its animator parameters change.
    /// </summary>
    private void updateActivatableAbilityGlow(bool canActivateAbility, bool showButtons)
    {
      if (activatableAbilityGlow == null)
      {
        if (!canActivateAbility)
          return;
        var prefab = GameDatabase.Instance.prefabs.ActivatableAbilityGlow;
        activatableAbilityGlow = Instantiate(prefab, AnimationRoot.transform);
      }
      activatableAbilityGlow.SetBool("CanActivateAbility", canActivateAbility);
      activatableAbilityGlow.SetBool("ShowButtons", showButtons);
    }

    /// <summary>
    /// Waits the blend offset, then cross-fades into the loop over the rest of the begin clip. For
    /// example, a 1.0 s begin with a 0.4 s offset fades over 0.6 s. The loop starts at a random
    /// phase so several tokens do not bob in step.
    /// </summary>
    private IEnumerator DoActionableHover(AnimationClip beginClip, AnimationClip loopClip)
    {
      EnableAttackHealthSprings(true);

      AddAnimationClipAndPlay(beginClip, AnimationLayer.ActionableHover);

      var delay = GameDatabase.Instance.uiData.CreatureActionableAnimationBeginLoopBlendOffset;
      yield return new WaitForSeconds(delay);

      AddAnimationClip(loopClip, AnimationLayer.ActionableHover);
      AnimationRoot.CrossFade(loopClip.name, beginClip.length - delay);
      AnimationRoot[loopClip.name].normalizedTime = UnityEngine.Random.value;

      AnimationRoot.RemoveClip(beginClip);
    }

    /// <summary>
    /// The loop clip is removed after the fade and the end clip after its full length. For example,
    /// a 0.3 s fade and a 1.0 s end clip remove the loop at 0.3 s and the end clip at 1.0 s.
    /// Springs and shadows are switched off last.
    /// </summary>
    private IEnumerator DoActionableHoverEnd(AnimationClip loopClip, AnimationClip endClip)
    {
      var fadeLength = GameDatabase.Instance.uiData.CreatureActionableAnimationLoopEndBlendDuration;
      AddAnimationClip(endClip, AnimationLayer.ActionableHover);
      AnimationRoot.CrossFade(endClip.name, fadeLength);

      yield return new WaitForSeconds(fadeLength);
      if (AnimationRoot.GetClip(loopClip.name) != null)
        AnimationRoot.RemoveClip(loopClip.name);

      yield return new WaitForSeconds(endClip.length - fadeLength);
      if (AnimationRoot.GetClip(endClip.name) != null)
        AnimationRoot.RemoveClip(endClip.name);

      EnableAttackHealthSprings(false);
      EnableShadows(false);
    }

    private void StopActionableHoverCoroutine()
    {
      this.SafeStopCoroutine(ref ActionableHoverCoroutine);
    }

    /// <summary>
    /// States of the prong display. FrenzyDoubleProng and FrenzySingleProng track the two attacks
    /// of a double-strike creature, and ThreatendByAnother marks that the threatened effect was
    /// played.
    /// </summary>
    private enum EAttackProngState
    {
      None,
      Shown,
      FrenzyDoubleProng,
      FrenzySingleProng,
      ThreatendByAnother,
    }
    private EAttackProngState AttackProngState = EAttackProngState.None;
    
    /// <summary>
    /// A state machine over EAttackProngState driven by derived booleans. While the creature is
    /// attacking, the Shown, Frenzy and threatened states do not change. Example: a double-strike
    /// creature that has not attacked and can attack enters FrenzyDoubleProng; after its first
    /// attack, once idle again, it moves to FrenzySingleProng.
    /// </summary>
    private void updateAttackProngs(Creature threateningCreature)
    {
      bool canCreatureAttackFromStandardAction = StandardActionsForTooltip > 0;
      bool hasDoubleStrike = HasVisibleEffectFlag(CardEffectFlag.DoubleStrike);
      // A creature new this turn can attack right away only with Haste.
      bool canImmediatelyAttack = (JustCameUnderControlThisTurn && Haste) || !JustCameUnderControlThisTurn;
      bool hasDoubleStrikeFirstAttackRemaining = hasDoubleStrike && !AttackedThisTurn && (canImmediatelyAttack || StandardActions > 0);
      // A second strike remains after attacking with immediate attack allowed, or after attacking
      // with a standard action, as long as the frenzy action is unused.
      bool hasDoubleStrikeSecondAttackRemaining = hasDoubleStrike && !HasUsedFrenzyAction && ((AttackedThisTurn && canImmediatelyAttack) || AttackedThisTurnUsingStandard);
      
      // Prongs want to show only during the controller's begun turn, when not stunned and not
      // attack-restricted, and with either a standard action to spend or a second strike pending.
      bool showAttackProngs = SceneSingleton<GameController>.IsInstantiated && SceneSingleton<GameController>.Instance.HasTurnBegun && Controller.IsCurrentTurn && !Stunned && (canCreatureAttackFromStandardAction || hasDoubleStrikeSecondAttackRemaining) && !AttackRestriction;

      bool hasStealthSilencedLocked = HasEffectFlag(CardEffectFlag.Silenced) && !HasEffectFlag(CardEffectFlag.Unsilenceable);

      bool atkProngsPrevShown = Attacking;
      bool threatenedByAnotherCreature = (this.Defending || PendingDefendCount > 0);

      bool seekingShowProngs = atkProngsPrevShown || showAttackProngs;
      // Zero power hides prongs, but a hidden stealth creature counts as able to attack so its
      // power is not revealed.
      bool hasAttackCapacity = this.Attack > 0 || HasStealthAndIdentityHidden;

      var uiData = GameDatabase.Instance.uiData;
      var attackProngBegin = uiData.CreatureAttackProngBegin;
      var attackProngEnd = uiData.CreatureAttackProngEnd;
      var frenzyProngFromNormal = uiData.CreatureAttackProngFrenzyBeginFromNormal;
      var frenzyProngInHand = uiData.CreatureAttackProngFrenzyBegin;
      var frenzyProngInHandEnd = uiData.CreatureAttackProngFrenzyEnd;
      var frenzySecondAttackBegin = uiData.CreatureAttackProngFrenzySecondAttack;
      var frenzySecondAttackEnd = uiData.CreatureAttackProngFrenzySecondAttackEnd;

      bool threateningCreatureIsValid = threateningCreature != null && !threateningCreature.HasEffectFlag(CardEffectFlag.DefenderDoesntStrike);

      // From None, the creature enters Shown or FrenzyDoubleProng when it can show prongs and has
      // power. Otherwise it plays the threatened effect when a valid attacker threatens it.
      if (AttackProngState == EAttackProngState.None && hasAttackCapacity)
      {
        if (seekingShowProngs && !DefenderCantAttack && !AttackRestriction)
        {
          if (hasDoubleStrikeFirstAttackRemaining && showAttackProngs)
          {
            AddAttackProngClipAndPlay(frenzyProngInHand);
            AttackProngState = EAttackProngState.FrenzyDoubleProng;
          }
          else
          {
            AddAttackProngClipAndPlay(attackProngBegin);
            AttackProngState = EAttackProngState.Shown;
          }
        }
        else if (isThreatenedByAnotherCreature && threateningCreatureIsValid)
        {
          FxRoot.PlayFromPrefab(GameDatabase.Instance.prefabs.CreatureThreatenedByAnother, new FxParams() { Source = new FxEntity(this) });
          AttackProngState = EAttackProngState.ThreatendByAnother;
        }
      }
      else if (AttackProngState == EAttackProngState.Shown && !atkProngsPrevShown)
      {
        // Shown falls back to None when prongs should no longer show, or upgrades to the double
        // prong when a first double-strike attack becomes available.
        if (!showAttackProngs || !hasAttackCapacity || DefenderCantAttack || AttackRestriction)
        {
          AddAttackProngClipAndPlay(attackProngEnd);
          AttackProngState = EAttackProngState.None;
          RemoveAttackProngClip(attackProngBegin);
        }
        else if (hasDoubleStrikeFirstAttackRemaining && showAttackProngs)
        {
          AddAttackProngClipAndPlay(frenzyProngFromNormal);
          AttackProngState = EAttackProngState.FrenzyDoubleProng;
        }
      }
      else if(AttackProngState == EAttackProngState.FrenzyDoubleProng && !atkProngsPrevShown)
      {
        // After the first attack, a double-strike creature drops from two prongs to one. Otherwise
        // it falls back to None when it can no longer attack.
        if (hasDoubleStrike && AttackedThisTurn)
        {
          AddAttackProngClipAndPlay(frenzySecondAttackBegin);
          AttackProngState = EAttackProngState.FrenzySingleProng;
          RemoveAttackProngClip(frenzyProngInHand);
          RemoveAttackProngClip(frenzyProngFromNormal);
        }
        else if (!showAttackProngs || !hasAttackCapacity || DefenderCantAttack || AttackRestriction)
        {
          AddAttackProngClipAndPlay(frenzyProngInHandEnd);
          AttackProngState = EAttackProngState.None;
          RemoveAttackProngClip(frenzyProngInHand);
        }
      }
      else if (AttackProngState == EAttackProngState.FrenzySingleProng && !atkProngsPrevShown)
      {
        if (!hasDoubleStrikeFirstAttackRemaining || !hasAttackCapacity || hasStealthSilencedLocked || DefenderCantAttack || AttackRestriction)
        {
          AddAttackProngClipAndPlay(frenzySecondAttackEnd);
          AttackProngState = EAttackProngState.None;
          RemoveAttackProngClip(frenzySecondAttackBegin);
        }
      }
      else if (AttackProngState == EAttackProngState.ThreatendByAnother && !isThreatenedByAnotherCreature && !threatenedByAnotherCreature)
      {
        FxRoot.PlayFromPrefab(GameDatabase.Instance.prefabs.CreatureUnthreatenedByAnother, new FxParams() { Source = new FxEntity(this) });
        AttackProngState = EAttackProngState.None;
      }
    }

    private void RemoveAttackProngClip(AnimationClip clip)
    {
      bool hasClip = false;
      foreach (var existingClip in AnimationRoot)
        if (existingClip as AnimationClip == clip)
          hasClip = true;
      if(hasClip)
        AnimationRoot.RemoveClip(clip);
    }

    private void AddAttackProngClipAndPlay(AnimationClip clip)
    {
      if (IsDefender)
        AddAnimationClipAndPlay(clip, AnimationLayer.AttackProngs);
      else
        AddAnimationClipAndPlay(clip, AnimationLayer.AttackProngs);
    }

    /// <summary>
    /// Registers the clip under its own name, which play and remove calls use later, and sets its
    /// layer. A null clip is skipped after a logged verify failure.
    /// </summary>
    private void AddAnimationClip(AnimationClip clip, AnimationLayer layer)
    {
      if (XDebug.Verify(clip != null))
      {
        AnimationRoot.AddClip(clip, clip.name);
        AnimationRoot[clip.name].layer = (int) layer;
      }
    }

    private void AddAnimationClipAndPlay(AnimationClip clip, AnimationLayer layer)
    {
      if (XDebug.Verify(clip != null))
      {
        AddAnimationClip(clip, layer);
        AnimationRoot.Play(clip.name);
      }
    }

    /// <summary>
    /// Updating the flag refreshes indicators at once so the hover reflects the pending attack.
    /// </summary>
    public void SetIsPendingAttack(bool isPendingAttack)
    {
      this.isPendingAttack = isPendingAttack;
      UpdateActionIndicators();
    }

    /// <summary>
    /// Checks the normal-turn gate and the tutorial, then asks the simulation creature.
    /// sgame.ActingPlayer is set to the controller first.
    /// </summary>
    public bool CanAttack
    {
      get
      {
        if (!GameController.CanPerformNormalTurnActions(Controller.Index))
          return false;

        if (!TutorialController.CanAttack(this))
          return false;

        SGame sgame = SceneSingleton<GameController>.Instance.SGame;
        sgame.ActingPlayer = Controller.Index;
        SCreature screature = sgame.GetEntity<SCreature>(Iid);
        return screature != null && screature.CanAttack(sgame);
        
      }
    }

    /// <summary>
    /// Passes the lane's team and index to the simulation. Unlike CanAttack, it does not set
    /// ActingPlayer.
    /// </summary>
    public bool CanAttackLane(Lane lane)
    {
      if (!GameController.CanPerformNormalTurnActions(Controller.Index))
        return false;

      if (!TutorialController.CanAttack(this))
        return false;

      SGame sgame = SceneSingleton<GameController>.Instance.SGame;
      SCreature screature = sgame.GetEntity<SCreature>(Iid);
      return screature != null && screature.CanAttackLane(sgame, lane.TeamIndex, lane.Index);
    }

    /// <summary>
    /// The player index is turned into a team index before asking the simulation.
    /// </summary>
    public bool CanAttackPlayerThroughLane(int playerIndex, int targetLane)
    {
      if (!GameController.CanPerformNormalTurnActions(Controller.Index))
        return false;

      if (!TutorialController.CanAttack(this))
        return false;

      SGame sgame = SceneSingleton<GameController>.Instance.SGame;
      SCreature screature = sgame.GetEntity<SCreature>(Iid);
      return screature != null && screature.CanAttackPlayerThroughLane(sgame, sgame.GetTeamIndex(playerIndex), targetLane);
    }

    public bool CanMove
    {
      get
      {
        if (!GameController.CanPerformNormalTurnActions(Controller.Index))
          return false;

        if (!TutorialController.CanMove(this))
          return false;

        SGame sgame = SceneSingleton<GameController>.Instance.SGame;
        SCreature screature = sgame.GetEntity<SCreature>(Iid);
        return screature != null && screature.CanMove(sgame);
      }
    }

    /// <summary>
    /// The simulation check receives both the acting controller and the lane's owning player, team
    /// and index.
    /// </summary>
    public bool CanMoveToLane(Lane lane)
    {
      if (!GameController.CanPerformNormalTurnActions(Controller.Index))
        return false;

      if (!TutorialController.CanMove(this))
        return false;

      SGame sgame = SceneSingleton<GameController>.Instance.SGame;
      SCreature screature = sgame.GetEntity<SCreature>(Iid);
      return screature != null && screature.CanMoveToLane(sgame, Controller.Index, lane.PlayerIdx, lane.TeamIndex, lane.Index);
    }

    /// <summary>
    /// Uses the teleport path when a move effect exists and the lanes are more than one apart. For
    /// example, lane 1 to lane 3, a difference of 2, teleports at the effect's contact time, while
    /// 1 to 2 animates along a path. Either way, the creature joins the destination lane and is
    /// unselected at once.
    /// </summary>
    public void MoveToLane(Lane source, Lane destination, int laneLine, float animTime, FxRoot fxPrefab)
    {
      if (!GameController.IsGameValid || SelectionController.FrontPlayer == null)
        return;

      FxRoot fx = PlayFxFromPrefab(fxPrefab, destination);
      if ((fx != null) && (Mathf.Abs(source.Index - destination.Index) > 1))
        this.SafeStartSingleCoroutine(ref moveToLaneCoroutine, DoTeleportToLaneCoroutine(destination, fx.ContactTime, fx.ReleaseTime));
      else
        PlayRootMotionToLane(destination, animTime);

      EnableShadows(true);
      SetState(State.Moving);
      Controller.AddCreatureToLane(this, destination, laneLine);
      SelectionController.FrontPlayer.Unselect(this);
      TutorialController.OnMove(this);
    }

    /// <summary>
    /// A single-node path to the line position in the destination lane, ending in Settle. The
    /// collider stays off while moving so pointer input cannot hit the token in flight.
    /// </summary>
    public void PlayRootMotionToLane(Lane destination, float animTime)
    {
      Vector3 pos, scale;
      Quaternion rot;
      destination.GetCreaturePosition(out pos, out rot, out scale, GetLaneLine());
      var nodes = new AnimPath.Node[] { new AnimPath.Node(pos, rot, animTime) };
      AnimPath.Animate(gameObject, nodes, Settle);
      EnableCollider(false);
      EnableShadows(true);
      UpdateActionIndicators();
      EnableAttackHealthSprings(true);
    }

    /// <summary>
    /// Jumps at contact time and settles at release time; the second wait is clamped to 0 when
    /// release comes before contact.
    /// </summary>
    private IEnumerator DoTeleportToLaneCoroutine(Lane destination, float contactTime, float releaseTime)
    {
      yield return new WaitForSeconds(contactTime);

      Vector3 pos, scale;
      Quaternion rot;
      destination.GetCreaturePosition(out pos, out rot, out scale, GetLaneLine());
      transform.position = pos;
      transform.rotation = rot;

      yield return new WaitForSeconds(Mathf.Max(0f, releaseTime - contactTime));

      Settle();
    }

    /// <summary>
    /// The team is assigned first because Controller, the orientation and the framing choice all
    /// depend on it. The creature is then placed into the new lane at its current line.
    /// </summary>
    public void ChangeTeam(int newTeam, Lane newLane)
    {
      controller = newTeam;
      OrientToFrontOrBackSide(Controller.IsOnFrontTeam);
      SetupArt(CardDataOrStealthCardData);
      Controller.AddCreatureToLane(this, newLane, GetLaneLine());
    }

    /// <summary>
    /// CannotAct is checked before the full ability scan so a creature that cannot act returns
    /// early.
    /// </summary>
    public bool CanActivateAnyAbilities(bool onlyAbilitiesThatRequireAnAction, bool onlyLocallyRevealedAbilities)
    {
      if (!GameController.CanPerformNormalTurnActions(Controller.Index))
        return false;
      
      if (!TutorialController.CanActivateAbilities(this))
        return false;

      SGame sgame = SceneSingleton<GameController>.Instance.SGame;
      SCreature screature = sgame.GetEntity<SCreature>(Iid);
      return screature != null
        && screature.IsPlayersTurn(sgame)
        && !screature.CannotAct(sgame) // Optimization to get out early
        && screature.CanActivateAnyAbilities(sgame, onlyAbilitiesThatRequireAnAction, false, onlyLocallyRevealedAbilities);
    }

    /// <summary>
    /// True when the simulation lists at least one move destination.
    /// </summary>
    public bool HasValidMoveDestinations
    {
      get
      {
        SGame sgame = SceneSingleton<GameController>.Instance.SGame;
        SCreature screature = sgame.GetEntity<SCreature>(Iid);
        return screature != null && screature.GetMoveDestinations(sgame).Any();
      }
    }

    public bool HasTags(HashSet<string> tags) { return Card.HasTags(tags); }

    /// <summary>
    /// True when the creature can attack, can move with somewhere to go, or has a locally revealed
    /// ability to activate.
    /// </summary>
    private bool CanAct(bool onlyAbilitiesThatRequireAnAction)
    {
      if (!GameController.CanPerformNormalTurnActions(Controller.Index))
        return false;

      if (SceneSingleton<GameController>.Instance.SGame.GetEntity<SCreature>(Iid) != null)
        return CanAttack || (CanMove && HasValidMoveDestinations) || CanActivateAnyAbilities(onlyAbilitiesThatRequireAnAction, onlyLocallyRevealedAbilities: true);
      return false;
    }

    /// <summary>
    /// Each axis of the collider size is raised to at least minimumPadding before positioning the
    /// card and tooltips.
    /// </summary>
    public bool PositionTooltipCard(Vector3 minimumPadding)
    {
      if (card != null)
      {
        var bounds = Vector3.zero;
        if (XDebug.Verify(meshCollider != null))
          bounds = meshCollider.bounds.size;
        bounds = Vector3.Max(bounds, minimumPadding);
        return CardPositioning.PositionCreatureActionMenuCardAndTooltipsNew(this, bounds);
      }
      return false;
    }

    /// <summary>
    /// Showing is delayed and is cancelled if the creature becomes zoomed in the meantime, through
    /// the stillShow callback.
    /// </summary>
    private void ShowCardTooltip(bool show, bool lerp = true)
    {
      if (show)
      {
        PositionTooltipCard(Vector3.zero);        
        CardTooltipController.ShowDelayed(this, CardTooltipTarget, card, clone: false, stillShow: () => !Zoomed, checkModalStateSelectionDisabled: true, reposition: true);
      }
      else
      {
        CardTooltipController.Hide(this, lerp);
      }
    }

    /// <summary>
    /// Hovering tries to select the creature, and the tooltip appears only if the selection
    /// succeeded and the creature is idle and not dragged.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData)
    {
      if (!SceneSingleton<GameController>.IsInstantiated || SelectionController.FrontPlayer == null)
        return;

      SelectionController.FrontPlayer.TrySelect(this);
      if (IdleInPlay && !Dragging && SelectionController.FrontPlayer.SelectedObject == (ISelectableObject)this)
        ShowCardTooltip(true);
    }

    /// <summary>
    /// Selection and tooltip are kept while zoomed or while the action menu is open, so moving onto
    /// the menu does not drop them.
    /// </summary>
    public void OnPointerExit(PointerEventData eventData)
    {
      if (!GameController.IsGameValid || SelectionController.FrontPlayer == null)
        return;

      if (!Zoomed && !ModalStates.Instance.IsActive(ModalState.CreatureActionMenu))
      {
        SelectionController.FrontPlayer.Unselect(this);
        ShowCardTooltip(false);
      }
    }

    /// <summary>
    /// Records time and pointer for long-press detection in OnPointerClick. The click sound plays
    /// only when a left press could open the menu.
    /// </summary>
    public void OnPointerDown(PointerEventData eventData)
    {
      if (!SceneSingleton<GameController>.IsInstantiated || SelectionController.FrontPlayer == null)
        return;

      SelectionController.FrontPlayer.TrySelect(this);
      pointerDownTime = Time.time;
      pointerDownId = eventData.pointerId;
      if (eventData.button == PointerEventData.InputButton.Left && canShowModalMenu())
        AudioData.Instance.GameplayButtonClick?.Play2D();
    }

    /// <summary>
    /// Handled in order: a click during a drag, long-press releases, a double click to zoom,
    /// opening the action menu, and otherwise closing it.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
      if (!SceneSingleton<GameController>.IsInstantiated || SelectionController.FrontPlayer == null)
        return;

      // A left click soon after the drag began ends the drag. Later clicks during a drag are
      // ignored, so the drag ends through OnEndDrag instead.
      if (Dragging && eventData.button == PointerEventData.InputButton.Left)
      {
        if (Time.time - beginDragTime > InputNormalizer.DoublePressTimeSensitivity)
          return;

        EndDrag();
        return;
      }

      // The same pointer released after LongPressSeconds is treated as a long press, not a click.
      if (pointerDownId == eventData.pointerId && Time.time > pointerDownTime + InputNormalizer.LongPressSeconds)
        return;

      ShowCardTooltip(false);

      if (eventData.button == PointerEventData.InputButton.Left)
      {
        if (SceneSingleton<GameController>.Instance.FrontPlayer.SelectionController.CheckDoubleClick(this, InputNormalizer.DoublePressTimeSensitivity) == 2 && CanBeZoomed())
        {
          PerformedTargetedAction = true;
          ModalStates.Instance.Clear(ModalState.CreatureActionMenu);
          Zoom();
          return;
        }
        if (!ModalStates.Instance.IsActive(ModalState.CreatureActionMenu))
        {
          tryShowModalCreatureMenu(eventData);
          return;
        }
      }
      // Reached for non-left buttons, or for a left click while the menu is already open, so a
      // second click closes it.
      ModalStates.Instance.Clear(ModalState.CreatureActionMenu);
    }

    /// <summary>
    /// Requires the controller's normal turn, no targeting, selection enabled, UI enabled,
    /// something to do, and neither zoomed nor dragging.
    /// </summary>
    private bool canShowModalMenu()
    {
      return GameController.CanPerformNormalTurnActions(Controller.Index)
          && !ModalStates.Instance.IsActive(ModalState.Targeting)
          && !ModalStates.Instance.IsSelectionDisabled()
          && Controller.IsUiEnabled
          && CanAct(false)
          && !Zoomed
          && !Dragging;
    }

    /// <summary>
    /// UpdateActionIndicators runs after the menu's Init, so its check of ActiveCreature sees
    /// whatever Init left for the glow's buttons.
    /// </summary>
    private void tryShowModalCreatureMenu(PointerEventData eventData)
    {
      if (canShowModalMenu())
      {
        SceneSingleton<CreatureActionMenu>.Instance.Init(this);
        UpdateActionIndicators();
        BeginModalTargeting();
      }
    }

    /// <summary>
    /// Each player may start action targeting for this creature. The modal state is set only when
    /// the menu belongs to this creature or a player found a target. The settings-menu handler
    /// added here is removed in onCancelActionMenu, and the arrow appears only with a mouse.
    /// </summary>
    public void BeginModalTargeting()
    {
      bool isActiveCreature = SceneSingleton<CreatureActionMenu>.Instance.ActiveCreature == this;
      bool hasAnActiveTarget = false;
      foreach (Player player in SceneSingleton<GameController>.Instance.Players)
        hasAnActiveTarget |= player.TryCreatureActionTargeting(this);

      MonoBehaviourUtil.SetGameObjectActive(Canvas, true);

      if (isActiveCreature || hasAnActiveTarget)
      {
        ModalStates.Instance.Set(ModalState.CreatureActionMenu, this, onCancelActionMenu);
        ModalStates.Instance.Changed += onModalStateChangeDuringActionMenu;
        if (Input.mousePresent)
          showTargetingArrow();
      }

      PerformedTargetedAction = false;
    }

    /// <summary>
    /// Ends a drag started in OnBeginDrag. The Changed handler removed here is the two-argument
    /// overload below, while this parameterless overload is the cancel callback given to
    /// ModalStates.Set.
    /// </summary>
    private void EndDrag()
    {
      if (!PerformedTargetedAction)
        AudioData.Instance.GameplayCancelTargeting?.Play2D();

      ModalStates.Instance.Changed -= EndDrag;

      foreach (Player player in SceneSingleton<GameController>.Instance.Players)
        player.OnEndDragCreature(this);
      hideTargetingArrow();
      SceneSingleton<CreatureActionMenu>.Instance.OnEndDrag();
    }

    /// <summary>
    /// Any other modal state being set while dragging ends the drag.
    /// </summary>
    private void EndDrag(object sender, ModalStateChangedArgs args)
    {
      if (args.Set && args.State != ModalState.CreatureDragging)
        EndDrag();
    }

    /// <summary>
    /// A left drag starts only when the creature can attack, move or activate something during the
    /// controller's turn with UI enabled and no targeting. Otherwise pointerDrag is cleared, which
    /// makes the EventSystem skip the drag and end-drag events.
    /// </summary>
    public void OnBeginDrag(PointerEventData eventData)
    {
      if (eventData.button == PointerEventData.InputButton.Left && (CanAttack || CanMove || CanActivateAnyAbilities(onlyAbilitiesThatRequireAnAction: false, onlyLocallyRevealedAbilities: false)) &&
          GameController.CanPerformNormalTurnActions(Controller.Index) && Controller.IsUiEnabled && !ModalStates.Instance.IsActive(ModalState.Targeting))
      {
        ModalStates.Instance.Clear(ModalState.CreatureActionMenu);
        ShowCardTooltip(false);
        ModalStates.Instance.Set(ModalState.CreatureDragging, this, EndDrag);
        ModalStates.Instance.Changed += EndDrag;
        foreach (Player player in SceneSingleton<GameController>.Instance.Players)
          player.OnBeginDragCreature(this);
        showTargetingArrow();
        beginDragTime = Time.time;
        SceneSingleton<CreatureActionMenu>.Instance.Init(this);
        PerformedTargetedAction = false;
      }
      else
        eventData.pointerDrag = null;
    }

    /// <summary>
    /// Forwards drag motion to every player while this creature is the dragged one.
    /// </summary>
    public void OnDrag(PointerEventData eventData)
    {
      if (Dragging)
      {
        foreach (Player player in SceneSingleton<GameController>.Instance.Players)
          player.OnDragCreature(this);
      }
    }

    /// <summary>
    /// EndDrag is the callback registered with this modal state in OnBeginDrag.
    /// </summary>
    public void OnEndDrag(PointerEventData eventData)
    {
      if (eventData.button == PointerEventData.InputButton.Left && Dragging)
        ModalStates.Instance.Clear(ModalState.CreatureDragging);
    }

    /// <summary>
    /// Opening the settings menu closes the creature action menu.
    /// </summary>
    private void onModalStateChangeDuringActionMenu(object sender, ModalStateChangedArgs args)
    {
      if (args.Set && args.State == ModalState.SettingsMenu)
        ModalStates.Instance.Clear(ModalState.CreatureActionMenu);
    }

    /// <summary>
    /// Teardown for the action menu. Plays the cancel sound unless an action was performed, removes
    /// the settings-menu handler and ends each player's targeting and shield highlights.
    /// </summary>
    private void onCancelActionMenu()
    {
      if (!PerformedTargetedAction)
        AudioData.Instance.GameplayCancelTargeting?.Play2D();

      ModalStates.Instance.Changed -= onModalStateChangeDuringActionMenu;

      MonoBehaviourUtil.SetGameObjectActive(Canvas, false);
      foreach (Player player in SceneSingleton<GameController>.Instance.Players)
      {
        player.EndCreatureActionTargeting(this);
        player.DisableAttackPlayerShieldHighlights();
      }
      hideTargetingArrow();
      SceneSingleton<CreatureActionMenu>.Instance.Disable();
      UpdateActionIndicators();
    }

    /// <summary>
    /// The arrow sticks to the given object, or is released when it is null.
    /// </summary>
    public void SetActionTarget(GameObject target)
    {
      if (targetingArrow != null)
        targetingArrow.StickyTarget = target != null ? target.transform : null;
    }

    /// <summary>
    /// Does nothing when an arrow is already shown, so repeated calls do not restart it.
    /// </summary>
    private void showTargetingArrow()
    {
      if (targetingArrow == null)
      {
        targetingArrow = SceneSingleton<TargetingController>.Instance.TargetingArrow;
        var uiData = GameDatabase.Instance.uiData;
        targetingArrow.Begin(uiData.StandardActionTargetingArrowColor, AnimationRoot.transform);
      }
    }
    
    private void hideTargetingArrow()
    {
      if (targetingArrow != null)
      {
        targetingArrow.End();
        targetingArrow = null;
      }
    }

    /// <summary>
    /// Shared setup for combat motion: unselect for all players, set the state, shadows on,
    /// collider off, springs on, then play the path.
    /// </summary>
    private void CombatAnimation(State state, AnimPath.Node[] nodes, Action endFn)
    {
      SelectionController.AllPlayersUnselect(this);
      SetState(state);
      EnableShadows(true);
      EnableCollider(false);
      EnableAttackHealthSprings(true);
      AnimPath.Animate(gameObject, nodes, endFn);
    }

    /// <summary>
    /// Returns the final node's time. No end callback is passed, so EndAttackCreatureAnimation or
    /// EndAttackPlayerAnimation must follow to settle the creature.
    /// </summary>
    public float BeginAttackAnimation(AnimPath.Node[] animNodes)
    {
      if (!IdleInPlay)
      {
        XDebug.LogWarning(string.Format("Creature expected to be IdleInPlay, but is {0}", state));
        return 0f;
      }
      if (!XDebug.Verify(animNodes != null && animNodes.Length > 0))
        return 0f;

      float animTime = animNodes[animNodes.Length - 1].time;
      CombatAnimation(State.Attacking, animNodes, null);
      return animTime;
    }

    /// <summary>
    /// The contact pose comes from Combat for the given power. The return path starts from that
    /// pose and the unwind effect plays at once.
    /// </summary>
    public float EndAttackCreatureAnimation(Creature defender, int attackerLaneIdx,
      int defenderLaneIdx, int animationAttackPower, int laneLine)
    {
      var spec = Combat.GetAttackAnimationSpec(animationAttackPower);

      Combat.CreatureAttackCreatureContact contact;
      contact = new Combat.CreatureAttackCreatureContact();
      contact.Calculate(this, defender, attackerLaneIdx, defenderLaneIdx, animationAttackPower);

      float animTime = EndAttackAnimation(contact.AttackerPosition, contact.AttackerRotation, spec.AttackUnwindTime, laneLine);
      PlayFxFromPrefab(spec.AttackCreatureUnwindFx);
      return animTime;
    }

    /// <summary>
    /// The attacked lane's PlayerAttackTarget is the contact pose for an attack on a player.
    /// </summary>
    public float EndAttackPlayerAnimation(Lane attackedLane, int animationAttackPower, int creatureLaneLine)
    {
      var spec = Combat.GetAttackAnimationSpec(animationAttackPower);
      var targetTransform = attackedLane.PlayerAttackTarget;
      float animTime = EndAttackAnimation(targetTransform.position, targetTransform.rotation, spec.AttackPlayerUnwindTime, creatureLaneLine);
      PlayFxFromPrefab(spec.AttackPlayerUnwindFx);
      return animTime;
    }

    /// <summary>
    /// Starts at the contact point, facing from the home slot toward it combined with the lane's
    /// orientation, then returns to the home slot at the given line over unwindTime and ends in
    /// Settle. Needs lane to be set.
    /// </summary>
    private float EndAttackAnimation(Vector3 initialPos, Quaternion initialRot, float unwindTime, int laneLine)
    {
      Vector3 pos, scale;
      Quaternion rot;
      lane.GetCreaturePosition(out pos, out rot, out scale, laneLine);
      var destOrientation = Quaternion.LookRotation(lane.transform.forward, lane.transform.up);
      var initialOrientation = Quaternion.LookRotation(initialPos - pos, Vector3.up) * destOrientation;
      var nodes = new AnimPath.Node[]
      {
        new AnimPath.Node(initialPos, initialOrientation, 0f),
        new AnimPath.Node(pos, rot, unwindTime),
      };
      CombatAnimation(State.Attacking, nodes, Settle);
      return unwindTime;
    }

    /// <summary>
    /// No end callback is passed, so DefendAnimationEnd must follow to settle the creature.
    /// </summary>
    public void DefendAnimation(AnimPath.Node[] nodes, int animationAttackPower)
    {
      var spec = Combat.GetAttackAnimationSpec(animationAttackPower);
      CombatAnimation(State.Defending, nodes, null);
      PlayFxFromPrefab(spec.CreatureDefendFx);
    }

    /// <summary>
    /// Pushes the defender away from the attacker by DefenderImpactDistance, holds, then returns
    /// home. For example, impact 0.1, pause 0.2 and unwind 0.3 give node times 0.1, 0.3 and 0.6,
    /// and 0.6 is returned.
    /// </summary>
    public float DefendAnimationEnd(Lane attackerLane, int animationAttackPower, int laneLine)
    {
      var spec = Combat.GetAttackAnimationSpec(animationAttackPower);
      var attackOtherPos = attackerLane.GetCreaturePosition(laneLine);
      Vector3 pos, scale;
      Quaternion rot;
      lane.GetCreaturePosition(out pos, out rot, out scale, laneLine);
      var horz = pos - attackOtherPos;
      var orientation = Quaternion.LookRotation(attackOtherPos - pos, Vector3.up);
      orientation *= Quaternion.LookRotation(attackerLane.transform.forward, attackerLane.transform.up);

      horz.Normalize();
      var delta = horz * spec.DefenderImpactDistance;
      { // Async animation
        float handleImpactTime = spec.DefendHandleImpactTime;
        float handleImpactPauseEnd = handleImpactTime + spec.DefendHandleImpactPauseTime;
        float handleImpactUnwindEnd = handleImpactPauseEnd + spec.DefendHandleImpactUnwindTime;

        var nodes = new AnimPath.Node[]
        {
          new AnimPath.Node(pos + delta, orientation, handleImpactTime),
          new AnimPath.Node(pos + delta, orientation, handleImpactPauseEnd),
          new AnimPath.Node(pos, rot, handleImpactUnwindEnd),
        };
        // Keeps the current state, normally Defending from DefendAnimation, until Settle makes it
        // idle.
        CombatAnimation(state, nodes, Settle);
        base.PlayFxFromPrefab(spec.CreatureDefendUnwindFx, null, 0);
        return handleImpactUnwindEnd;
      }
    }

    /// <summary>
    /// Returns to IdleInPlay and undoes what CombatAnimation and moves switched on, then refreshes
    /// indicators and emblem text.
    /// </summary>
    private void Settle()
    {
      SetState(State.IdleInPlay);
      EnableShadows(false);
      EnableCollider(true);
      EnableAttackHealthSprings(false);
      UpdateActionIndicators();
      SetupAttackHealthText();
    }

    //===========================================================================================
    // Zone Changes
    //===========================================================================================
    public void RemoveFromGame()
    {
      if (card != null)
        card.RemoveFromGame();

      RemovePersistentFx();

      transform.gameObject.SetActive(false);
      SelectionController.AllPlayersUnselect(this);
      EnableCollider(false);
      Controller.RemoveCreatureFromLane(this);
      SceneSingleton<GameController>.Instance.PendingDestruction.Add(iid);
      SceneSingleton<GameController>.Instance.ScheduleForDestruction(gameObject);
    }

    /// <summary>
    /// The card's graveyard time is returned. The state is set after RemoveFromGame so Alive is
    /// false from then on.
    /// </summary>
    public float SendToGraveyard()
    {
      ShowCardTooltip(false, lerp: false);
      float time = card.SendToGraveyard();
      RemoveFromGame();
      SetState(State.GoingToGraveyard);

      return time;
    }

    /// <summary>
    /// Maximum health is set before current health, and the text is rebuilt together with the
    /// life-support check.
    /// </summary>
    public void SetHealth(int curHealth, int maxHealth)
    {
      MaxHealth = maxHealth;
      CurHealth = curHealth;
      HealthText.MaxValue = maxHealth;
      HealthText.CurrentValue = CurHealth;
      HealthText.LifeSupport = CalculateLifeSupport();
      HealthText.Rebuild();
    }

    /// <summary>
    /// A creature already at 0 or less is left unchanged and 0 is returned. Otherwise the new value
    /// is clamped to 0 through MaxHealth: with 3 of 5, a new value of 7 gives 5 and -2 gives 0. The
    /// given animTime is returned even when health did not change.
    /// </summary>
    public float ModifyHealth(int newHealth, float animTime)
    {
      int oldHealth = CurHealth;
      int created = newHealth - oldHealth;
      if (oldHealth <= 0)
        return 0f;

      if (created != 0)
      {
        curHealth = XMath.Clamp(newHealth, 0, MaxHealth);
        HealthText.AnimationTime = animTime;
        HealthText.CurrentValue = CurHealth;
        HealthText.HealthChange = true;
        HealthText.LifeSupport = CalculateLifeSupport();
        HealthText.Rebuild();
        UpdateActionIndicators();
      }
      return animTime;
    }

    /// <summary>
    /// After the checks, dispatch goes in this order: player-modifier summon, an inferred target,
    /// library, graveyard or hand card targeting when a target player can be deduced, and otherwise
    /// the general on-board targeting.
    /// </summary>
    public void ActivateAbilityFromUi(Player player, SCardAbility ability, int abilityIndex)
    {
      if (!XDebug.Verify(player != null && CanBeControlledBy(player)))
        return;

      if (!XDebug.Verify(CanActivateAbility(player, ability, abilityIndex, requireTarget: false)))
        return;

      player.Hand.SetSelectionDelay(GameDatabase.Instance.uiData.HandSelectionDelayAfterAction);

      SGame sgame = SceneSingleton<GameController>.Instance.SGame;
      SPlayer splayer = sgame.GetPlayer(player.Index);
      SCreature screature = sgame.GetEntity<SCreature>(Iid);

      if (!XDebug.Verify(splayer != null && screature != null))
        return;

      if ((ability.Data.abilityFlags & CardAbilityData.Flags.PlayerModifierSummon) != 0)
      {
        // Note: Unexpected use of abilityFlags here: 
        //       Really should create a new CardEffect.Type here instead of adding this extra
        //       flag for what is really a super-edge-case of PlayerModifierSummon.
        int playerIdx = ability.GetDeducedTargetPlayer(sgame, screature, splayer);
        if (XDebug.Verify(playerIdx != -1))
        {
          Player targetPlayer = GameController.GetPlayer(playerIdx);
          BeginPlayerModifierSummonTargeting(ability, abilityIndex, targetPlayer);
          return;
        }
      }

      ActionTarget target;
      // An inferred target skips interactive targeting and goes straight to activation choices.
      if (ability.GetInferredTarget(sgame, screature, splayer, out target))
      {
        sgame.ActingPlayer = splayer.Index;
        PresentActivationChoices(ability, abilityIndex, target);
        return;
      }

      // Each card-zone branch returns once a target player is found, even when the picker does not
      // start.
      if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary))
      {
        int playerIdx = ability.GetDeducedTargetPlayer(sgame, screature, splayer);
        if (playerIdx != -1)
        {
          var targetPlayer = GameController.GetPlayer(playerIdx);
          if (SceneSingleton<TargetingController>.Instance.BeginLibraryTargeting(
            player.Index, this, ability, abilityIndex, targetPlayer, OnEndLibraryTargeting))
          {
            BeginActivateAbilityTargeting();
          }
          return;
        }
      }

      if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard))
      {
        int playerIdx = ability.GetDeducedTargetPlayer(sgame, screature, splayer);
        if (playerIdx != -1)
        {
          var targetPlayer = GameController.GetPlayer(playerIdx);
          if (SceneSingleton<TargetingController>.Instance.BeginGraveyardTargeting(
            player.Index, this, ability, abilityIndex, targetPlayer, OnEndGraveyardTargeting))
          {
            BeginActivateAbilityTargeting();
          }
          return;
        }
      }

      if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInHand))
      {
        int playerIdx = ability.GetDeducedTargetPlayer(sgame, screature, splayer);
        if (playerIdx != -1)
        {
          var targetPlayer = GameController.GetPlayer(playerIdx);
          if (SceneSingleton<TargetingController>.Instance.BeginHandTargeting(
            player.Index, this, ability, abilityIndex, targetPlayer, OnEndHandTargeting))
          {
            BeginActivateAbilityTargeting();
          }
          return;
        }
      }

      this.BeginActivateAbilityTargeting(player, abilityIndex);
    }

    /// <summary>
    /// Puts the creature into targeting, then hands TargetingController the validity, end, enter
    /// and exit callbacks tied to this ability index.
    /// </summary>
    private void BeginActivateAbilityTargeting(Player player, int abilityIndex)
    {
      if (!XDebug.Verify(player != null))
        return;

      BeginActivateAbilityTargeting();
      SceneSingleton<TargetingController>.Instance.StartTargeting(player.Index, this, TargetingStyle.SpellAbilitySecondPhase, true,
                        entity => AbilityCanTargetEntity(player, abilityIndex, entity),
                        x => onEndActiveAbilityTargeting(player, abilityIndex, x.target),
                        tgt => onEnterTargetFn(abilityIndex, tgt), onExitTargetFn);
    }

    /// <summary>
    /// The preview is hidden before anything else. A None target cancels the activation. A card in
    /// a library, graveyard or hand starts a second picker for that zone, and any other target goes
    /// to the activation choices.
    /// </summary>
    void onEndActiveAbilityTargeting(Player player, int abilityIndex, IEntity target)
    {
      hidePreview();

      if (!XDebug.Verify(player != null))
        return;

      if (!XDebug.Verify(Targeting))
        return;

      if (target.ActionTargetType == ActionTarget.Type.None)
      {
        CancelActivateAbilityTargeting();
        return;
      }

      SGame sgame = SceneSingleton<GameController>.Instance.SGame;
      SCreature screature = sgame.GetEntity<SCreature>(Iid);

      if (screature == null)
        return;

      int playerIdx = player.Index;
      sgame.ActingPlayer = playerIdx;
      ISEntity starget = sgame.GetEntity(target.Iid) ?? NullSEntity.Instance;
      var abilities = screature.Abilities.GetAbilities(screature.CardData);

      if (XDebug.Verify(abilities != null && abilities.IsValidIdx(abilityIndex)))
      {
        if (AbilityCanTargetCardInTargetLibrary(sgame, playerIdx, abilities, abilityIndex, starget))
        {
          var targetPlayer = GameController.GetPlayer(starget.GetPlayerIdx(sgame));
          SceneSingleton<TargetingController>.Instance.BeginLibraryTargeting(playerIdx, this, abilities[abilityIndex],
            abilityIndex, targetPlayer, OnEndLibraryTargeting);
        }
        else if (AbilityCanTargetCardInTargetGraveyard(sgame, playerIdx, screature, abilities, abilityIndex, starget))
        {
          var targetPlayer = GameController.GetPlayer(starget.GetPlayerIdx(sgame));
          SceneSingleton<TargetingController>.Instance.BeginGraveyardTargeting(playerIdx, this, abilities[abilityIndex],
            abilityIndex, targetPlayer, OnEndGraveyardTargeting);
        }
        else if (AbilityCanTargetCardInTargetHand(sgame, playerIdx, screature, abilities, abilityIndex, starget))
        {
          var targetPlayer = GameController.GetPlayer(starget.GetPlayerIdx(sgame));
          SceneSingleton<TargetingController>.Instance.BeginHandTargeting(playerIdx, this, abilities[abilityIndex],
            abilityIndex, targetPlayer, OnEndHandTargeting);
        }
        else
        {
          PresentActivationChoices(abilities[abilityIndex], abilityIndex, target);
        }
      }
    }

    /// <summary>
    /// With activation choices, the panel is shown and the chosen option is stored under
    /// CastingChoice in the value store. A None result performs nothing here. Without choices, the
    /// activation is performed at once.
    /// </summary>
    private void PresentActivationChoices(SCardAbility ability, int abilityIndex, ActionTarget[] targets, Action<string> onFail = null)
    {
      var castingChoicePanel = SceneSingleton<GameController>.Instance.CastingChoicePanel;
      if (ability.Data.HasActivationChoices)
      {
        if (XDebug.Verify(castingChoicePanel != null))
        {
          castingChoicePanel.Show(Localization.Get("ChooseAnOption"), ability.Data.ActivationChoices,
            (option) =>
            {
              if (option != CastingChoice.None)
              {
                var valueStore = new Dictionary<string, object> { { "CastingChoice", (int) option } };
                PerformActivateAbility(ability, abilityIndex, targets, valueStore, onFail);
              }
            });
          return;
        }
      }
      PerformActivateAbility(ability, abilityIndex, targets, null, onFail);
    }

    /// <summary>
    /// Converts the enumerable to an array for the main overload.
    /// </summary>
    private void PresentActivationChoices(SCardAbility ability, int abilityIndex, IEnumerable<ActionTarget> targets, Action<string> onFail)
    {
      PresentActivationChoices(ability, abilityIndex, targets.ToArray(), onFail);
    }

    private void PresentActivationChoices(SCardAbility ability, int abilityIndex, IEntity target)
    {
      PresentActivationChoices(ability, abilityIndex, target.BuildActionTarget());
    }

    private void PresentActivationChoices(SCardAbility ability, int abilityIndex, ActionTarget target)
    {
      PresentActivationChoices(ability, abilityIndex, new[] { target });
    }

    /// <summary>
    /// Each presentation entity is converted to its simulation entity. Ones not found are skipped
    /// after a logged verify failure.
    /// </summary>
    private void PresentActivationChoices(SCardAbility ability, int abilityIndex, List<IEntity> targets, Action<string> onFail = null)
    {
      ModalStates.Instance.Clear(ModalState.CreatureActivateAbilityTargeting);

      List<ISEntity> starget = new List<ISEntity>(targets.Count);
      foreach (var t in targets)
      {
        var st = SceneSingleton<GameController>.Instance.SGame.GetEntity(t.Iid);
        if (XDebug.Verify(st != null))
          starget.Add(st);
      }

      PresentActivationChoices(ability, abilityIndex, starget.ToArray().BuildActionTargets(), onFail);
    }

    /// <summary>
    /// An empty or null target list becomes a single ActionTarget.None, because the action is
    /// always built with at least one target. It is performed under the creature's Controller.
    /// </summary>
    private void PerformActivateAbility(SCardAbility ability, int abilityIndex, ActionTarget[] targets, Dictionary<string, object> valueStore = null, Action<string> onFail = null)
    {
      ModalStates.Instance.Clear(ModalState.CreatureActivateAbilityTargeting);

      SCreature screature = SceneSingleton<GameController>.Instance.SGame.GetEntity<SCreature>(Iid);
      if (!XDebug.Verify(screature != null))
      {
        if (onFail != null)
          onFail($"Creature.PerformActivateAbility() actor not found");
        return;
      }

      if (targets == null || targets.Length == 0)
        targets = new[] {ActionTarget.None};

      GameAction action = GameAction.BuildActivateAbility(screature.BuildActionTarget(), targets, abilityIndex, valueStore);
      GamePerformer.Instance.Perform(Controller, action, onFail: onFail);
    }

    /// <summary>
    /// In TwoHeadedGiant, lanes below 6 map to the team's first player, team index times 2, and
    /// lanes above 6 map to the next player. For lane 6 itself, Ctrl picks the right player when
    /// both are local humans; otherwise whichever side is human is used, the left when the right is
    /// not.
    /// </summary>
    public int GetActiveController(SGame sgame, SCreature screature)
    {
      GameMode mode = sgame.GameMode;
      if (mode == GameMode.TwoHeadedGiant)
      {
        int teamIdx = screature.TeamIndex;
        int lane = screature.PreviousOrCurrentLane;
        if (lane < 6)
          return teamIdx * 2;
        else if (lane > 6)
          return teamIdx * 2 + 1;
        int playerIdx = teamIdx * 2;
        var leftPlayer = GameController.GetPlayer(playerIdx);
        var rightPlayer = GameController.GetPlayer(playerIdx + 1);
        bool leftIsHuman = leftPlayer.IsLocal && !leftPlayer.IsAi;
        bool rightIsHuman = rightPlayer.IsLocal && !rightPlayer.IsAi;
        if (rightIsHuman && leftIsHuman)
          return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ? rightPlayer.Index : leftPlayer.Index;
        else if (!rightIsHuman)
          return leftPlayer.Index;
        else 
          return rightPlayer.Index;
      }
      return screature.GetPlayerIdx(sgame);
    }

    /// <summary>
    /// When already targeting, the hover is running and is not restarted. Targeting lines are shown
    /// only for actions from elsewhere, when casting arrows are enabled and the ability uses a
    /// targeting line.
    /// </summary>
    public void BeginActivateAbility(CardAbilityData abilityData, IEnumerable<ISEntity> targets = null, bool isLocalUIAction = true)
    {
      if (!GameController.IsGameValid || SelectionController.FrontPlayer == null)
        return;

      SelectionController.FrontPlayer.Unselect(this);
      highlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
      bool doStartHover = !Targeting;
      SetState(State.ActivatingAbility);
      if (doStartHover)
        StartTargetingHover();
      if (!isLocalUIAction && SceneSingleton<GameController>.Instance.ShowCastingArrows && abilityData.TargetingLine)
        ShowTargetingLines(this.Controller, targets);
    }
    /// <summary>
    /// Clears the casting highlight and returns to idle, then ends the hover over animLength and
    /// cancels this creature's casting arrows.
    /// </summary>
    public void EndActivateAbility(float animLength)
    {
      highlightSelector.EnableFlags(HighlightStyleFlags.Casting, false);
      UpdateActionIndicators();
      SetState(State.IdleInPlay);
      EndTargetingHover(animLength);
      SceneSingleton<TargetingController>.Instance.CancelCastingArrows(Iid);
    }

    /// <summary>
    /// The highlight, state and hover start only once. The modal state is set on every call.
    /// </summary>
    public void BeginActivateAbilityTargeting()
    {
      if (!GameController.IsGameValid || SelectionController.FrontPlayer == null)
        return;

      if (state != State.Targeting)
      {
        SelectionController.FrontPlayer.Unselect(this);
        highlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
        SetState(State.Targeting);
        StartTargetingHover();
      }
      ModalStates.Instance.Set(ModalState.CreatureActivateAbilityTargeting, null);
    }

    /// <summary>
    /// The hover may be left running by passing endHover false.
    /// </summary>
    public void CancelActivateAbilityTargeting(bool endHover = true)
    {
      ModalStates.Instance.Clear(ModalState.CreatureActivateAbilityTargeting);
      highlightSelector.EnableFlags(HighlightStyleFlags.Casting, false);
      SetState(State.IdleInPlay);
      if (endHover)
        EndTargetingHover(GameDatabase.Instance.uiData.CreatureAbilityTargetFadeOutTime);
    }

    /// <summary>
    /// The AnimationLoopFade component and its three clips are added once. Clip and fade settings
    /// are reapplied on every start before the animation begins.
    /// </summary>
    private void StartTargetingHover()
    {
      var uiData = GameDatabase.Instance.uiData;
      if (AbilityTargetAnimationLoopFade == null)
      {
        AbilityTargetAnimationLoopFade = gameObject.AddComponent<AnimationLoopFade>();
        AddAnimationClip(uiData.CreatureAbilityTargetBegin, AnimationLayer.AbilityTargetingBegin);
        AddAnimationClip(uiData.CreatureAbilityTargetLoop, AnimationLayer.AbilityTargetingLoop);
        AddAnimationClip(uiData.CreatureAbilityTargetEnd, AnimationLayer.AbilityTargetingEnd);
      }
      AbilityTargetAnimationLoopFade.BeginClip = uiData.CreatureAbilityTargetBegin;
      AbilityTargetAnimationLoopFade.LoopClip = uiData.CreatureAbilityTargetLoop;
      AbilityTargetAnimationLoopFade.EndClip = uiData.CreatureAbilityTargetEnd;
      AbilityTargetAnimationLoopFade.BeginFadeSeconds = uiData.CreatureAbilityTargetFadeInTime;
      AbilityTargetAnimationLoopFade.LoopFadeInSeconds = uiData.CreatureAbilityTargetLoopFadeInTime;
      AbilityTargetAnimationLoopFade.LoopFadeOutSeconds = uiData.CreatureAbilityTargetLoopFadeOutTime;
      AbilityTargetAnimationLoopFade.EndFadeOutSeconds = uiData.CreatureAbilityTargetFadeOutTime;
      AbilityTargetAnimationLoopFade.Initialize();
      AbilityTargetAnimationLoopFade.BeginAnimation();
    }
    
    private AnimationLoopFade AbilityTargetAnimationLoopFade;
    private void EndTargetingHover(float animLength)
    {
      if (AbilityTargetAnimationLoopFade != null)
        AbilityTargetAnimationLoopFade.EndAnimation();
    }

    /// <summary>
    /// Asks TargetingController to re-evaluate this creature's targetable state.
    /// </summary>
    public void UpdateTargetable()
    {
      GameObject cardBase = this.gameObject;
      TargetableObject t = cardBase.GetComponent<TargetableObject>();
      if (XDebug.Verify(t.ExistsInScene()))
        SceneSingleton<TargetingController>.Instance.UpdateTargetable(t);
    }

    /// <summary>
    /// Skips the re-evaluation when no targeting is active.
    /// </summary>
    public void UpdateTargetableIfTargeting()
    {
      if (ModalStates.Instance.IsActive(ModalState.Targeting))
        UpdateTargetable();
    }

    /// <summary>
    /// Targets players only, using the player GameController reports as active controller for this
    /// creature.
    /// </summary>
    private void ActivateAbilityTargetPlayer(SCardAbility ability, int abilityIndex, Action<Player> onTargetedPlayer)
    {
      BeginActivateAbilityTargeting();
      SceneSingleton<TargetingController>.Instance.StartTargeting(GameController.GetActiveController(this), this, TargetingStyle.SpellAbilitySecondPhase, true,
        entity => isValidPlayerTargetFn(ability, entity),
        x => onEndActiveAbilityTargeting(x.target, onTargetedPlayer),
        x => onEnterTargetFn(abilityIndex, x), onExitTargetFn);
    }

    /// <summary>
    /// Valid only for player targets whose relation to this creature's controller is allowed by the
    /// ability's target flags.
    /// </summary>
    bool isValidPlayerTargetFn(SCardAbility ability, IEntity target)
    {
      if (target == null || target.ActionTargetType != ActionTarget.Type.Player)
        return false;
      var sgame = SceneSingleton<GameController>.Instance.SGame;
      var splayer = sgame.players[Controller.Index];
      var relation = sgame.GetRelation(splayer.GetPlayerIdx(sgame), target.PlayerIdx);
      return ability.Data.targetFlags.CanTargetRelation(relation);
    }

    /// <summary>
    /// Anything other than a player cancels the activation.
    /// </summary>
    void onEndActiveAbilityTargeting(IEntity target, Action<Player> onTargetedPlayer)
    {
      Player targetPlayer = target as Player;
      if (XDebug.Verify(targetPlayer != null))
        onTargetedPlayer(targetPlayer);
      else
        CancelActivateAbilityTargeting();
    }

    private void onEnterTargetFn(int abilityIndex, IEntity target)
    {
      // Extended combat preview is a debug/QA only option that shows previews of non-combat
      // abilities, including the GameActionPreview.
      if (!GlobalSingleton<ClientController>.Instance.ExtendedCombatPreview || target == null)
        return;

      var sgame = SceneSingleton<GameController>.Instance.SGame;
      var screature = sgame.GetEntity<SCreature>(Iid);
      if (!XDebug.Verify(screature != null))
        return;

      ISEntity starget = (target.ActionTargetType == ActionTarget.Type.None
                          ? NullSEntity.Instance
                          : sgame.GetEntity(target.Iid));
      if (starget == null)
        return;

      // The acting player is set before the preview applies the action. If the action faults,
      // nothing is shown.
      sgame.ActingPlayer = screature.GetPlayerIdx(sgame);
      var preview = new GameActionPreview(sgame, sgame.ActingPlayer, starget.Lane, specificOnly: true);
      preview.SpecificOnly = false;
      var action = GameAction.BuildActivateAbility(screature, starget.BuildActionTarget(), abilityIndex);
      var fault = preview.ApplyAction(PlayerIdx, action);
      if (fault != null)
      {
        return;
      }

      preview.Show();
    }

    /// <summary>
    /// Preview effects are removed by their key prefix, and then the action preview is hidden.
    /// </summary>
    private void hidePreview()
    {
      SceneSingleton<GameController>.Instance.RemoveKeyedPersistentFx((key) => key.StartsWith("$preview_"));
      GameActionPreview.Hide();
    }

    void onExitTargetFn(IEntity target)
    {
      hidePreview();
    }

    /// <summary>
    /// A null list means the picker was cancelled, and the same applies to the graveyard and
    /// library callbacks below.
    /// </summary>
    void OnEndHandTargeting(SCardAbility ability, int abilityIndex, List<IEntity> targets, Action<string> onFail = null)
    {
      if (targets != null)
      {
        PresentActivationChoices(ability, abilityIndex, targets, onFail);
      }
      else
      {
        CancelActivateAbilityTargeting();
      }
    }

    void OnEndGraveyardTargeting(SCardAbility ability, int abilityIndex, List<IEntity> targets, Action<string> onFail)
    {
      if (targets != null)
      {
        PresentActivationChoices(ability, abilityIndex, targets, onFail);
      }
      else
      {
        CancelActivateAbilityTargeting();
      }
    }

    void OnEndLibraryTargeting(SCardAbility ability, int abilityIndex, List<ActionTarget> targets, Action<string> onFail)
    {
      if (targets != null)
      {
        PresentActivationChoices(ability, abilityIndex, targets, onFail);
      }
      else
      {
        CancelActivateAbilityTargeting();
      }
    }

    // This code is a bit eldritch but is basically:
    // Artifact cast, where the target is a bit more complicated than just "Player"
    // its a PlayerModifierSlot (used by ActivatePlayerModifier and GrantPlayerModifier)
    private void BeginPlayerModifierSummonTargeting(SCardAbility ability, int abilityIndex, Player targetPlayer)
    {
      // With a target player, the first GrantPlayerModifier effect whose value evaluates to a
      // valid guid with card data names the artifact. TargetingController then asks for a slot for
      // it: a chosen slot goes to activation choices, and no slot or no artifact cancels. The else
      // branch picks a player first and then calls this method again.
      if (CanActivateAbility(targetPlayer, ability, abilityIndex, requireTarget: false))
      {
        if (targetPlayer != null)
        {
          BeginActivateAbilityTargeting();
          // Find the artifact granted by this ability
          CardData modifier = null;
          for (int idx = 0; idx < ability.Data.effects.Length; idx++)
          {
            if (ability.Data.effects[idx].effectType == CardEffect.Type.GrantPlayerModifier)
            {
              // get guid
              var sgame = SceneSingleton<GameController>.Instance.SGame;
              var seffect = sgame.GetEntity(Iid);
              var activationContext = new SActivationContext(sgame, seffect, Trigger.Activate, seffect);

              GUID artifactGuid = ability.Values[idx].EvaluateGuid(ref activationContext);
              if (artifactGuid.IsValid)
              {
                modifier = MTSingleton<CardDatabase>.Instance.GetCardData(artifactGuid);
                if (modifier != null)
                  break;
              }
            }
          }
          if (modifier != null)
          {
            SceneSingleton<TargetingController>.Instance.GetArtifactCastTarget(targetPlayer, this, modifier, true, (targetSlot) =>
            {
              if (targetSlot != null)
              {
                PresentActivationChoices(ability, abilityIndex, targetSlot.BuildActionTarget());
              }
              else
              {
                CancelActivateAbilityTargeting();
              }
            });
          }
          else
          {
            CancelActivateAbilityTargeting();
          }
        }
        else
        {
          ActivateAbilityTargetPlayer(ability, abilityIndex, (xplayer) =>
          {
            BeginPlayerModifierSummonTargeting(ability, abilityIndex, xplayer);
          });
        }
      }
    }

    /// <summary>
    /// Hides the instruction before acting. A null or NullEntity target cancels.
    /// </summary>
    private void OnArtifactReplacementTarget(SCardAbility ability, int abilityIndex, IEntity target, int instructionid)
    {
      SceneSingleton<GameController>.Instance.HideInstruction(instructionid);
      if (target != null && target != NullEntity.Instance)
      {
        PresentActivationChoices(ability, abilityIndex, target.BuildActionTarget());
      }
      else
      {
        CancelActivateAbilityTargeting();
      }
    }

    /// <summary>
    /// Shows the card leaving at the creature's position unless a zoom has it locked. Energy is
    /// reset to the printed value and abilities to postReturnAbilities, and the card is detached
    /// before the creature is scheduled for destruction.
    /// </summary>
    public void ReturnFromPlay(SAbilities postReturnAbilities)
    {
      if(!XDebug.Verify(gameObject != null))
        return;

      SelectionController.AllPlayersUnselect(this);
      Controller.RemoveCreatureFromLane(this);
      ShowCardTooltip(false, lerp: false);
      if (!card.ZoomLocked)
      {
        card.ShowCard(1.0f, false);
        card.SetPosition(transform.position);
        card.transform.localRotation = GetReadingOrientation();
      }
      var cardData = card.CardData;
      if (cardData != null)
        card.Energy = cardData.Energy;
      card.OverwriteAbilities(postReturnAbilities);
      card.Setup();
      card.SetContainerZoomAware(null);

      RemovePersistentFx();

      SceneSingleton<GameController>.Instance.PendingDestruction.Add(Iid);
      SceneSingleton<GameController>.Instance.ScheduleForDestruction(gameObject);
    }

    /// <summary>
    /// Flags, reveal masks and a cloned ability set are captured when the reveal is scheduled. The
    /// effect starts at time 0, and between contact and release the creature, if it still exists,
    /// gets those captured values. Returns the release time, or 0 when no effect could be prepared.
    /// </summary>
    public static float PresentStealthCreatureReveal(SGame sgame, SCreature screature, Presentation presentation)
    {
      float animTime = 0f;
      IID iid = screature.Iid;
      var flags = screature.flags;
      uint revealed = screature.SCard.revealed;
      uint revealedStealth = screature.SCard.revealedStealth;
      var abilities = screature.Abilities.Clone();
      {
        var fxPrefab = GameDatabase.Instance.prefabs.StealthRevealFx;
        if (XDebug.Verify(fxPrefab != null))
        {
          var fx = FxRoot.CreateFromPrefab(fxPrefab);
          if (XDebug.Verify(fx != null))
          {
            var preparedFx = SCardAbility.PrepareFx(screature, screature, fx, 0);
            if (preparedFx != null)
            {
              presentation.Sequence(iid, PresentationChannel.Fx, 0f,
                () => SCardAbility.ResolveAndStartFx(preparedFx, iid, iid, "StealthRevealFx"));
              presentation.Sequence(iid, PresentationChannel.Fx, preparedFx.ContactTime, preparedFx.ReleaseTime,
                () =>
                {
                  var creature = SceneSingleton<GameController>.Instance.TryGetObject<Creature>(iid);
                  if (creature != null)
                  {
                    creature.Flags = flags;
                    creature.SetReveal(revealed, revealedStealth, true);
                    creature.OverwriteAbilities(abilities);
                    creature.UpdateLaneLine();
                  }
                });
              animTime = preparedFx.ReleaseTime;
            }
          }
        }
      }
      return animTime;
    }

    public void WardBlockEffect() 
    {
    }

    /// <summary>
    /// FinalizeRemoveCard does not clear the card reference, so the card captured here is the same
    /// one shown afterwards.
    /// </summary>
    public void ReturnFromDestruction()
    {
      // trim and shorted version of FinalizeRemoveCard(), with some slightly different presentation (that maintains a bit more fidelity with ReturnFromPlay() )
      var card = this.Card;
      FinalizeRemoveCard();
      if (card != null)
      {
        if (XDebug.Verify(card.gameObject != null))
        {
          // If the card is zoomed and we have something like OwnerFlipIpsLotariTemplar then the zoom animation then the SetPosition behind the zoom animation can ruin the visual quality of the card
          if (!card.ZoomLocked)
          {
            card.SetPosition(transform.position);
            card.transform.localRotation = GetReadingOrientation();
            card.ShowCard(1.0f, false);
          }
        }
      }
    }

    /// <summary>
    /// Unselects, leaves the lane, hides the tooltip, queues destruction and detaches the card's
    /// zoom container. Unlike RemoveFromGame, the object stays active until destroyed.
    /// </summary>
    public void FinalizeRemoveCard()
    {
      SelectionController.AllPlayersUnselect(this);
      Controller.RemoveCreatureFromLane(this);
      ShowCardTooltip(false, lerp: false);
      SceneSingleton<GameController>.Instance.PendingDestruction.Add(Iid);
      SceneSingleton<GameController>.Instance.ScheduleForDestruction(gameObject);
      if (card != null)
        card.SetContainerZoomAware(null);
    }

    public override string ToString()
    {
      return $"Creature({Desc})";
    }

    /// <summary>
    /// Checks presentation against simulation field by field and stops at the first mismatch. Flag
    /// comparison ignores the two AttackedThisTurn bits, text is expected to be an asterisk for
    /// hidden creatures, and the power text check is skipped during a combat preview, which
    /// rewrites PowerText.
    /// </summary>
    public bool Validate(SCreature screature, int actualLane)
    {
      if (!XDebug.Verify(Iid == screature.Iid, "Creature {0} IID mismatch (Presentation:{1}  Simulation:{2})", Desc, Iid, screature.Iid))
        return false;
      if (!XDebug.Verify(Card != null && screature.HasCard, "Creature {0} missing card (Presentation:{1}  Simulation:{2})", Desc, Card == null ? "null" : Card.Desc, !screature.HasCard ? "null" : screature.SCard.Desc))
        return false;
      if (!Card.Validate(screature.SCard))
        return false;
      if (!XDebug.Verify(controller == screature.TeamIndex, "Creature {0} controller mismatch (Presentation:{1}  Simulation:{2})", Desc, controller, screature.TeamIndex))
        return false;
      if (!XDebug.Verify(Lane == actualLane && screature.lane == actualLane, "Creature {0} lane mismatch (Presentation:{1}  Simulation:{2})", Desc, Lane, screature.lane))
        return false;
      if (!XDebug.Verify(Attack == screature.Attack, "Creature {0} attack mismatch (Presentation:{1}  Simulation:{2})", Desc, Attack, screature.Attack))
        return false;
      if (!combatPreviewEnabled)
      {
        string attackText = HasStealthAndIdentityHidden ? '*'.ToString() : Attack.ToString();
        if (!XDebug.Verify(PowerText.Text.Text == attackText, "Creature {0} attack text mismatch (Text:{1}  Expected:{2})", Desc, PowerText.Text.Text, attackText))
          return false;
      }
      if (!XDebug.Verify(CurHealth == screature.CurHealth, "Creature {0} cur health mismatch (Presentation:{1}  Simulation:{2})", Desc, CurHealth, screature.CurHealth))
        return false;
      string healthText = HasStealthAndIdentityHidden ? '*'.ToString() : CurHealth.ToString();
      if (!XDebug.Verify(HealthText.Text.Text == healthText, "Creature {0} health text mismatch (Text:{1}  Expected:{2})", Desc, HealthText.Text.Text, healthText))
        return false;
      if (!XDebug.Verify(MaxHealth == screature.MaxHealth, "Creature {0} max health mismatch (Presentation:{1}  Simulation:{2})", Desc, MaxHealth, screature.MaxHealth))
        return false;
      
      if (!XDebug.Verify((Flags & (~(SCreature.CreatureFlags.AttackedThisTurn | SCreature.CreatureFlags.AttackedThisTurnUsingStandard))) == (screature.flags & (~(SCreature.CreatureFlags.AttackedThisTurn | SCreature.CreatureFlags.AttackedThisTurnUsingStandard))), "Creature {0} flags mismatch (Presentation:{1}  Simulation:{2})", Desc, Flags & (~(SCreature.CreatureFlags.AttackedThisTurn | SCreature.CreatureFlags.AttackedThisTurnUsingStandard)), screature.flags & (~(SCreature.CreatureFlags.AttackedThisTurn | SCreature.CreatureFlags.AttackedThisTurnUsingStandard))))
        return false;
      if (!XDebug.Verify(StandardActions == screature.StandardActions, $"Creature {Desc} standard action mismatch (Presentation:{StandardActions}  Simulation:{screature.StandardActions})"))
        return false;
      if (!XDebug.Verify(MoveActions == screature.MoveActions, $"Creature {Desc} move action mismatch (Presentation:{MoveActions}  Simulation:{screature.MoveActions})"))
        return false;
      return true;
    }

    /// <summary>
    /// Example: a creature at 5 health previewed down to 3 shows -2, while 3 up to 5 shows +2 only
    /// when showPositive is set. A creature gone afterwards shows bounce if its card is in the
    /// owner's hand or library, death if in the graveyard, and banish otherwise.
    /// </summary>
    public void ShowCombatPreview(
      int actingPlayer, GameAction? action, int targetIndex,
      SGame beforeSGame, SCreature before,
      SGame afterSGame, SCreature after,
      bool showPositive, bool stealthCreatureExists)
    {
      combatPreviewEnabled = true;
      if (stealthCreatureExists)
      {
        showCombatPreviewText(Localization.Get("CombatPreviewUnknown"));
      }
      else
      {
        if (action != null && action.Value.type == GameAction.Type.Attack)
          showCombatPreviewPower(actingPlayer, action.Value, targetIndex, beforeSGame, before, afterSGame, after);

        IID srcIid = before.SCard.Iid;
        int owner = before.SCard.owner;
        if (after == null)
        {
          SPlayer player = afterSGame.GetPlayer(owner);
          if (player != null && ((player.hand.FindIndex((ii) => { return ii.Iid == srcIid; }) >= 0) || player.Library.Contains(srcIid)))
          {
            showCombatPreviewSymbol(GameDatabase.Instance.uiData.CombatPreviewBounce);
          }
          else if (player != null && player.Graveyard.Contains(srcIid))
          {
            showCombatPreviewSymbol(GameDatabase.Instance.uiData.Death);
          }
          else
          {
            showCombatPreviewSymbol(GameDatabase.Instance.uiData.Banish);
          }
        }
        else if (after.IsAlive)
        {
          // A different card on a living creature shows reanimate when that card already existed
          // before the action, and transform otherwise. The same card under a new IID also shows
          // reanimate.
          if (after.HasCard && before.SCard.CardData.guid != after.SCard.CardData.guid)
          {
            if (beforeSGame.GetEntity(after.SCard.Iid) != null)
              showCombatPreviewSymbol(GameDatabase.Instance.uiData.CombatPreviewReanimate);
            else
              showCombatPreviewSymbol(GameDatabase.Instance.uiData.Transform);
          }
          else
          {
            if (before.Iid != after.Iid)
            {
              showCombatPreviewSymbol(GameDatabase.Instance.uiData.CombatPreviewReanimate);
            }
            else
            {
              var healthChange = after.CurHealth - before.CurHealth;
              if (healthChange < 0 || (healthChange > 0 && showPositive))
              {
                string preview = healthChange > 0 ? "+" + healthChange : healthChange.ToString();
                showCombatPreviewText(preview);
              }
            }
          }
        }
        else
        {
          showCombatPreviewSymbol(GameDatabase.Instance.uiData.Death);
        }
      }
    }

    /// <summary>
    /// Adds the Slayer bonus, and Focused when the target index matches the attacker's lane, to the
    /// power shown, either as the attacker or as the creature being attacked. Trident attackers
    /// check lanes from one below to one above their own, so lane 2 checks 1 through 3.
    /// SpecialBuffed marks any bonus above 0.
    /// </summary>
    private void showCombatPreviewPower(
      int actingPlayer, GameAction action, int targetIndex,
      SGame beforeSGame, SCreature before,
      SGame afterSGame, SCreature after)
    {
      var preCreature = beforeSGame.GetEntity<SCreature>(action.actor.iid);
      if (preCreature == null)
        return;

      if (action.TargetCount < 1)
        return;

      int slayerAttack = 0;

      if (preCreature.HasEffectFlag(CardEffectFlag.TridentAttack))
      {
        STeam team = beforeSGame.GetOpposingTeamFromPlayerIndex(preCreature.GetPlayerIdx(beforeSGame));
        if (!XDebug.Verify(team != null))
          return;

        if (preCreature.iid == Iid)
        {
          if (preCreature.Attack > 0)
          {
            for (int i = preCreature.Lane - 1; i <= preCreature.Lane + 1; i++)
            {
              if (team.lanes.IsValidIdx(i))
              {
                SCreature screature = team.GetCreatureFromLane(i);

                if (screature != null && targetIndex == screature.Lane)
                  slayerAttack += preCreature.GetCachedValue(CardEffect.EffectCache.Slayer);
              }
            }
            if(targetIndex == preCreature.Lane)
              slayerAttack += preCreature.GetCachedValue(CardEffect.EffectCache.Focused);
          }
        }
        else
        {
          for (int i = preCreature.Lane - 1; i <= preCreature.Lane + 1; i++)
          {
            if (team.lanes.IsValidIdx(i))
            {
              SCreature screature = team.GetCreatureFromLane(i);

              if (screature != null && screature.Iid == Iid && screature.Attack > 0)
              {
                slayerAttack += screature.GetCachedValue(CardEffect.EffectCache.Slayer);
                if(preCreature.Lane == screature.Lane)
                  slayerAttack += screature.GetCachedValue(CardEffect.EffectCache.Focused);
              }
            }
          }
        }
      }
      else
      {
        var starget = beforeSGame.GetEntity<SEntity>(action.Target.iid) as ISEntity;
        if (preCreature.iid == Iid)
        {
          if (preCreature.Attack > 0)
          {
            if(starget.ActionTargetType == ActionTarget.Type.Creature)
              slayerAttack += preCreature.GetCachedValue(CardEffect.EffectCache.Slayer);
            if (action.Target.index == preCreature.Lane)
              slayerAttack += preCreature.GetCachedValue(CardEffect.EffectCache.Focused);
          }
        }
        else if (starget.Iid == Iid)
        {
          SCreature screature = beforeSGame.GetEntity<SCreature>(Iid);
          if (XDebug.Verify(screature != null) && screature.Attack > 0)
          {
            slayerAttack += screature.GetCachedValue(CardEffect.EffectCache.Slayer);
            if(preCreature.Lane == starget.Lane)
              slayerAttack += screature.GetCachedValue(CardEffect.EffectCache.Focused);
          }        
        }
      }

      PowerText.MaxValue = (PowerText.CurrentValue = before.Attack + slayerAttack);
      PowerText.SpecialBuffed = slayerAttack > 0;
      PowerText.Rebuild();
    }

    /// <summary>
    /// Shows an externally computed power with MaxValue equal to CurrentValue.
    /// </summary>
    public void SetAttackBuff(int value, bool buffed)
    {
      PowerText.MaxValue = (PowerText.CurrentValue = value);
      PowerText.SpecialBuffed = buffed;
      PowerText.Rebuild();
    }

    MeshRenderer combatPreviewSymbol;
    TypogenicText combatPreviewText;
    
    /// <summary>
    /// Created on first use under AnimationRoot and reused afterwards.
    /// </summary>
    private MeshRenderer getOrCreateCombatPreviewSymbol()
    {
      if (combatPreviewSymbol == null)
        combatPreviewSymbol = Instantiate(GameDatabase.Instance.prefabs.CombatPreviewSymbol, AnimationRoot.transform, false);
      return combatPreviewSymbol;
    }

    /// <summary>
    /// Takes the creature's current layer so it rises above the overlay along with the token.
    /// </summary>
    private void showCombatPreviewSymbol(Material material)
    {
      getOrCreateCombatPreviewSymbol();
      combatPreviewSymbol.gameObject.layer = gameObject.layer;
      combatPreviewSymbol.material = material;
      combatPreviewSymbol.transform.localRotation = GetReadingOrientation();
      // Fades in, unless the preview was hidden in this same frame (a preview replaced), in which
      // case it pops in instantly.
      LerpToggle.TryEnable(combatPreviewSymbol.GetComponent<LerpToggleMesh>(), activeOnLerp: true, doLerp: combatPreviewDisableFrame != Time.frameCount);
      combatPreviewSymbol.gameObject.SetActive(true);
    }

    /// <summary>
    /// Offset by half the text height along the rotated up axis, so the text is centered on the
    /// prefab position whichever side it faces.
    /// </summary>
    private void showCombatPreviewText(string text)
    {
      var typogenicTextPrefab = GameDatabase.Instance.prefabs.CombatPreviewText;
      if (combatPreviewText == null)
        combatPreviewText = Instantiate(typogenicTextPrefab, AnimationRoot.transform, false);
      combatPreviewText.Text = text;
      combatPreviewText.transform.localRotation = GetReadingOrientation();
      float height;
      combatPreviewText.ComputeTypogenicTextHeight(out height);
      combatPreviewText.transform.localPosition =
        typogenicTextPrefab.transform.position
        + combatPreviewText.transform.localRotation * new Vector3(0f, height / 2f, 0f);
      combatPreviewText.gameObject.SetActive(true);
      LerpToggle.TryEnable(combatPreviewText.GetComponent<LerpToggleTypogenic>(), activeOnLerp: true, doLerp: combatPreviewDisableFrame != Time.frameCount);
    }

    /// <summary>
    /// SetupAttackHealthText restores the emblems a preview may have changed. The frame is recorded
    /// so a preview shown again in the same frame pops in.
    /// </summary>
    public void HideCombatPreview()
    {
      SetupAttackHealthText();
      ComponentUtil.SetActiveIfNotNull(combatPreviewText, false);
      ComponentUtil.SetActiveIfNotNull(combatPreviewSymbol, false);
      combatPreviewDisableFrame = Time.frameCount;
      this.combatPreviewEnabled = false;
    }

    private static void DisableIfNotNull(Component component)
    {
      if (component != null)
        component.gameObject.SetActive(false);
    }

    /// <summary>
    /// Enabling creates or reconfigures the anchors and detaches both emblems so they lag behind
    /// the token's motion. Disabling waits for each anchor to come to rest before reattaching.
    /// </summary>
    public void EnableAttackHealthSprings(bool enable)
    {
      attackHealthSpringsEnabled = enable;
      if (attackHealthSpringsEnabled)
      {
        initializeSpringAnchor(ref attackSpringAnchor, PowerEmblemTransform, PowerTextAnchor);
        initializeSpringAnchor(ref healthSpringAnchor, HealthEmblemTransform, HealthTextAnchor);
      }
      else
      {
        disableSpringAnchor(attackSpringAnchor, onAttackSpringAnchorRest);
        disableSpringAnchor(healthSpringAnchor, onHealthSpringAnchorRest);
      }
    }

    /// <summary>
    /// Rest handlers pending from an earlier disable are removed, so re-enabling during settling
    /// keeps the emblem detached. The target is reparented to the shared spring parent while
    /// keeping its world position.
    /// </summary>
    private void initializeSpringAnchor(ref SpringAnchor springAnchor, Transform target, Transform anchor)
    {
      if (springAnchor == null)
      {
        springAnchor = gameObject.AddComponent<SpringAnchor>();
      }

      springAnchor.OnAtRest -= onAttackSpringAnchorRest;
      springAnchor.OnAtRest -= onHealthSpringAnchorRest;

      springAnchor.Anchor = anchor;
      springAnchor.Target = target;
      springAnchor.SpringConstant = GameDatabase.Instance.uiData.CreatureAttackHealthSpringAnchorSpringConstant;
      springAnchor.Damping = GameDatabase.Instance.uiData.CreatureAttackHealthSpringAnchorDamping;
      springAnchor.MinDistance = GameDatabase.Instance.uiData.CreatureAttackHealthSpringAnchorMinDistance;
      springAnchor.MaxDistance = GameDatabase.Instance.uiData.CreatureAttackHealthSpringAnchorMaxDistance;

      target.SetParent(SceneSingleton<GameController>.Instance.CreatureSpringAnchorParent, true);
    }

    /// <summary>
    /// Reattaches at once if already at rest, otherwise on the next rest event.
    /// </summary>
    private void disableSpringAnchor(SpringAnchor springAnchor, EventHandler onAtRest)
    {
      if (springAnchor != null)
      {
        if (springAnchor.AtRest)
        {
          onAtRest(this, EventArgs.Empty);
        }
        else
        {
          springAnchor.OnAtRest += onAtRest;
        }
      }
    }

    /// <summary>
    /// Unsubscribes before reattaching so the handler runs once per disable. It is ignored once the
    /// anchor is already gone.
    /// </summary>
    private void onAttackSpringAnchorRest(object sender, EventArgs args)
    {
      if (attackSpringAnchor != null)
      {
        attackSpringAnchor.OnAtRest -= onAttackSpringAnchorRest;
        onSpringAnchorRest(ref attackSpringAnchor);
      }
    }

    private void onHealthSpringAnchorRest(object sender, EventArgs args)
    {
      if (healthSpringAnchor != null)
      {
        healthSpringAnchor.OnAtRest -= onHealthSpringAnchorRest;
        onSpringAnchorRest(ref healthSpringAnchor);
      }
    }

    /// <summary>
    /// Parents the emblem back onto its anchor with zero local offset and rotation, then destroys
    /// the SpringAnchor component and clears the reference.
    /// </summary>
    private void onSpringAnchorRest(ref SpringAnchor springAnchor)
    {
      springAnchor.Target.SetParent(springAnchor.Anchor, true);
      springAnchor.Target.localPosition = Vector3.zero;
      springAnchor.Target.localRotation = Quaternion.identity;

      safeDestroyComponent(ref springAnchor);
    }

    private void safeDestroyComponent<TMonoBehaviour>(ref TMonoBehaviour monoBehaviour) where TMonoBehaviour : MonoBehaviour
    {
      if (monoBehaviour != null)
      {
        Destroy(monoBehaviour);
        monoBehaviour = null;
      }
    }

    /// <summary>
    /// False for non-defenders and for hidden creatures, so hidden identity is not revealed. A
    /// missing or uncontrollable controller counts as unable. Otherwise defenders may attack only
    /// when their controller has the DefendersCanAttack tag.
    /// </summary>
    public bool DefenderCantAttack
    {
      get
      {
        if (!IsDefender || HasStealthAndIdentityHidden)
          return false;

        var owner = Controller;
        if (owner == null || !XDebug.Verify(CanBeControlledBy(Controller)))
          return true;
        return !owner.Abilities.HasTag(owner.CardData, "DefendersCanAttack");
      }
    }

    /// <summary>
    /// Shadow settings are decided inside the indicator update, so a quality change re-runs it.
    /// </summary>
    public void ChangedShadowQuality()
    {
      UpdateActionIndicators();
    }
  }
}
