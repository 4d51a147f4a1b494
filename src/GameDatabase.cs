/*
 * Holds the client's shared configuration in one Unity singleton component. It carries
 * per-platform controller art, a Prefabs table of objects to instantiate, a UIData table of
 * timings, colors, sizes and sprites, and game and world data references. The static wrappers
 * Platforms, UiData and UiDataCardTextBoxDelay all read through GlobalSingleton's Instance.
 * GetMaxCountInDeckByRarity falls back to a private static table when no instance exists. The
 * nested classes are Serializable, so their fields and the defaults written here appear, and can
 * be overridden, on the component in the Unity Inspector. The lookup helpers cast enum values
 * straight to array indexes, so array lengths and element order have to line up with those enums.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Instance and IsInstantiated, used unqualified by the static members below, come from the
  /// GlobalSingleton base typed on this class.
  /// </summary>
  public class GameDatabase : GlobalSingleton<GameDatabase>
  {
    /// <summary>
    /// Holds one row per platform, each tagged with its RuntimePlatform. It starts as an empty list
    /// rather than null, so Platforms has a list to return before any rows are added.
    /// </summary>
    public List<PlatformResources> platformResources = new List<PlatformResources>();
    /// <summary>
    /// A plain serializable field, so the nested Prefabs table is filled in on this component in
    /// the Inspector rather than created in code.
    /// </summary>
    public Prefabs prefabs;
    /// <summary>
    /// Read by the UiData and UiDataCardTextBoxDelay statics and, through UiData, by both sprite
    /// lookups below.
    /// </summary>
    public UIData uiData;
    /// <summary>
    /// When an instance exists, GetMaxCountInDeckByRarity reads this object's
    /// MaxCountInDeckByRarity table instead of the static fallback, so it has to be assigned before
    /// that call.
    /// </summary>
    public GameData gameData = null;
    /// <summary>
    /// Starts null like gameData until it is assigned in the Inspector or elsewhere.
    /// </summary>
    public WorldData worldData = null;

    /// <summary>
    /// Goes straight to Instance with no IsInstantiated check, unlike UiDataCardTextBoxDelay, so it
    /// returns whatever Instance yields at call time.
    /// </summary>
    public static List<PlatformResources> Platforms { get { return Instance.platformResources; } }
    /// <summary>
    /// Also has no IsInstantiated check. The delay property after it differs: it first requires
    /// IsInstantiated and a non-null uiData, and returns 0 when either fails. Code running before
    /// the singleton exists therefore gets no delay instead of reaching into Instance; with the
    /// defaults it otherwise returns 0.1.
    /// </summary>
    public static UIData UiData { get { return Instance.uiData; } }
    /// <summary>
    /// Hack to get at UI delay before cards start fading in in vanity mode
    /// </summary>
    public static float UiDataCardTextBoxDelay { get { return IsInstantiated && Instance.uiData != null ? GameDatabase.Instance.uiData.CardTextBoxDelay : 0.0f; } }

    /// <summary>
    /// Passes the base singleton's result through. When GlobalSingleton.Awake reports false, this
    /// returns false at once; otherwise it returns true, with no setup of its own.
    /// </summary>
    public override bool Awake()
    {
      if (!base.Awake()) return false;

      return true;
    }

    public static void Backup(object database, string filename, uint checksum)
    {
    }

    public void WriteResource()
    {
    }

    /// <summary>
    /// Returns how many copies of a card of the given rarity a deck may hold, indexing a table by
    /// the rarity's integer value. With an instance it reads gameData's table; without one it reads
    /// the static {4, 3, 2, 1} table. For example, a rarity whose value is 0 gives 4, and one whose
    /// value is 3 gives 1. A value below 0 or past the table's end throws IndexOutOfRangeException
    /// in either branch.
    /// </summary>
    public static uint GetMaxCountInDeckByRarity(CardRarity rarity)
    {
      //NOTE:  Call this as much as you want for widgets cause we are guaranteed that the count array has at least 4 entries.
      if (IsInstantiated)
      {
        // Precondition: gameData is assigned whenever the singleton exists, because this branch
        // reads it without a null check and does not drop to the static table.
        return Instance.gameData.MaxCountInDeckByRarity[(int)rarity];
      }
      else
      {
        // Reached only while no instance exists; the result then depends on the fixed values of
        // maxCountInDeckByRarity and on nothing configured in the scene.
        return maxCountInDeckByRarity[(int)rarity];
      }
    }

    /// <summary>
    /// Booster items map to the first entry of UIData.PackSprites; every other item GUID yields
    /// null, so callers have to handle a missing sprite.
    /// </summary>
    public Sprite GetSpriteFromItemGuid(GUID itemGuid)
    {
      // Reading index 0 requires PackSprites to keep at least one element. Its default length of 1
      // gives that unless the Inspector list is emptied.
      if (Item.IsBooster(itemGuid))
        return UiData.PackSprites[0];

      return null;
    }

    /// <summary>
    /// Picks a wild card icon from UIData.WildCoreSprites by the rarity's integer value alone; a
    /// rarity whose value is 2 returns WildCoreSprites[2].
    /// </summary>
    public Sprite GetWildCardIcon(CardSet @set, CardRarity rarity, ManaType color)
    {
      // The cast makes the rarity enum's numeric order the array's order, so WildCoreSprites has
      // to be filled in that same rarity order.
      int index = (int)rarity;
      Sprite[] spriteArray = UiData.WildCoreSprites;

      // A null array or an index outside 0 to Length - 1 fails the check and the method returns
      // null instead of throwing. With the default four-element array, values 0 to 3 return
      // sprites and 4 returns null.
      if (XDebug.Verify(spriteArray != null && index >= 0 && index < spriteArray.Length))
        return spriteArray[index];
      else
        return null;
    }

    /// <summary>
    /// Fallback deck limits indexed by rarity value and read only by GetMaxCountInDeckByRarity
    /// while no instance exists. Its four entries match the four-element rarity arrays in UIData,
    /// such as WildCoreSprites and raritySymbols.
    /// </summary>
    private static uint[] maxCountInDeckByRarity = { 4, 3, 2, 1 };

    /// <summary>
    /// Serializable table of prefab references assigned in the Inspector. The Header attributes
    /// only group fields in that view and have no runtime effect. Fields typed to a component
    /// rather than GameObject, such as FxRoot, hold the prefab by that root component, which is the
    /// type Unity's generic Instantiate hands back for them.
    /// </summary>
    [Serializable]
    public class Prefabs
    {
      //Game dialog -- Has not GameDatabase references but we need to control its life
      public GameDialog GameDialog;
      /// <summary>
      /// Typed to its dialog component, like GameDialog above it, so an instantiated copy comes
      /// back as that component rather than as a bare GameObject.
      /// </summary>
      public TextInputDialog TextInputDialog;

      /// <summary>
      /// A component prefab like the panels that follow. Which code instantiates it, and when, is
      /// decided by its callers, not by this table.
      /// </summary>
      public PerformanceTracker PerformanceTracker;
      public PackOpeningStack PackOpeningStack;
      public CardPack CardPack;
      /// <summary>
      /// The first array in the table. Its length and element order are whatever the Inspector list
      /// holds; nothing here sizes it.
      /// </summary>
      public UnityEngine.RectTransform[] CardHistogramColorSegments;

      /// <summary>
      /// The panel and its per-row DailyMission prefab are separate references, so a panel prefab
      /// and its row prefab can be swapped independently.
      /// </summary>
      public DailyMissionsPanel DailyMissionsPanel;
      public DailyMission DailyMission;
      public DailyMissionRerollConfirmation DailyMissionRerollConfirmation;

      /// <summary>
      /// Same pairing as the missions group: a panel prefab plus the per-entry slug prefab it
      /// lists.
      /// </summary>
      public AchievementPanel AchievementPanel;
      public AchievementSlug AchievementSlug;

      /// <summary>
      /// Store panel plus its per-item tile prefab, following the same panel and row pattern.
      /// </summary>
      public StorePanel StorePanel;
      public StoreTile StoreTile;

      /// <summary>
      /// Single controller prefab; its own component type carries its behavior, and this table only
      /// supplies the reference.
      /// </summary>
      public RewardsController RewardsController;

      /// <summary>
      /// Held here like the panels, as a component-typed prefab reference.
      /// </summary>
      public ClientCrashReporter ClientCrashReporter;

      /// <summary>
      /// Reward effects are FxRoot prefabs like the combat effects further down, so they share one
      /// effect component type.
      /// </summary>
      public FxRoot DailyMissionReward;
      public FxRoot AchievementClaimFx;

      /// <summary>
      /// The options panel prefab reference.
      /// </summary>
      public OptionsPanel OptionsPanel;

      /// <summary>
      /// An effect FxRoot sits among the account panels here; the grouping of fields has no effect
      /// on how any of them are used.
      /// </summary>
      public FxRoot PurchasePackFx;
      public RegisterInGamePanel RegisterInGamePanel;
      public ResetPasswordPanel ResetPasswordPanel;
      public LinkRegisterRhinoAccount LinkRegisterRhinoAccount;

      /// <summary>
      /// The cancel modal panel prefab reference.
      /// </summary>
      public CancelModalPanel CancelModalPanel;

      /// <summary>
      /// Unlike the other effect fields, these two are typed to their own reward components rather
      /// than FxRoot.
      /// </summary>
      public RewardGold RewardGoldFx;
      public RewardEssence RewardEssenceFx;

      /// <summary>
      /// Three more panel prefabs, each typed to its own component.
      /// </summary>
      public ClosedBetaAccessRequiredPanel ClosedBetaAccessRequiredPanel;
      public DeclineActionPanel DeclineActionPanel;
      public CoinLimitWarning CoinLimitWarning;

      /// <summary>
      /// Artifact effects: damage, repair and destroy each get their own FxRoot, so each can be
      /// replaced on its own.
      /// </summary>
      [Header("Artifact")]
      public FxRoot ArtifactDamageFx;
      public FxRoot ArtifactRepairFx;
      public FxRoot ArtifactDestroyFx;

      /// <summary>
      /// Board prefabs mix a plain GameObject, FxRoot effects and component-typed prefabs such as
      /// the targeting arrow.
      /// </summary>
      [Header("Board")]
      //PILE prefab replaces this with LaneEnchantment.cs
      public GameObject laneEnchantment;
      /// <summary>
      /// Default and vanity variants of the same summon effect are separate references, each
      /// assigned in the Inspector.
      /// </summary>
      public FxRoot LaneEnchantmentSummonFxDefault;
      public FxRoot LaneEnchantmentSummonFxVanityDefault;
      /// <summary>
      /// Typed to the TargetingArrowBase class, so any prefab whose root carries that component can
      /// be assigned.
      /// </summary>
      public TargetingArrowBase TargetingArrow;
      public PlayerModifier PlayerModifier;
      /// <summary>
      /// Separate effects for mana going up and going down.
      /// </summary>
      public FxRoot ManaUpFx;
      public FxRoot ManaDownFx;

      /// <summary>
      /// The card field below, CardEx and DepletionCard all share the Card type, so the field
      /// chosen, not the type, decides which card prefab is used.
      /// </summary>
      [Header("Card")]
      public Card card;
      public Card CardEx;
      /// <summary>
      /// Path cards have their own component type, PathCard, unlike the three Card-typed fields
      /// around it.
      /// </summary>
      public PathCard PathCard;
      /// <summary>
      /// A third Card-typed prefab alongside card and CardEx.
      /// </summary>
      public Card DepletionCard;
      public GameObject placeholder;
      public Dangly Dangly;

      /// <summary>
      /// A pair of burnt-card materials, assets rather than prefabs.
      /// </summary>
      public Material BurntCardMaterial;
      public Material BurntCardExMaterial;

      /// <summary>
      /// Burn effects are split by stage (threaten, burn, finish) and by side (front player, back
      /// player), one FxRoot per combination listed.
      /// </summary>
      public FxRoot CardBurnThreaten;
      public FxRoot CardBurnFx;
      public FxRoot CardBurnFxBackPlayer;
      public FxRoot CardBurnFinishFrontPlayer;
      public FxRoot CardBurnFinishBackPlayer;
      public FxRoot DrawBurntFx;
      public FxRoot CardToGraveyardFxDefault; // Card slides graveyard
      public FxRoot CardBanishFxDefault;

      /// <summary>
      /// Single depletion effect paired with the DepletionCard prefab above.
      /// </summary>
      public FxRoot DepletionFx;

      /// <summary>
      /// Provides an interface to show and hide card tooltips and manages a prefab
      /// that displays 1 to n card mechanics tooltips.
      /// </summary>
      public CardTooltipCollection CardTooltipCollection;
      /// <summary>
      /// Plain text tooltip prefab, separate from the CardTooltipCollection above it.
      /// </summary>
      public TextTooltip TextTooltip;

      /// <summary>
      /// A card-corner sized card. Used in the deck editor.
      /// </summary>
      public EditorCard EditorCard;
      /// <summary>
      /// A card-corner sized card EX. Used in the deck editor.
      /// </summary>
      public EditorCardEx EditorCardEx;
      /// <summary>
      /// A card-corner sized path card. Used in the deck editor.
      /// </summary>
      public EditorPathCard EditorPathCard;
      /// <summary>
      /// Card art with a card count sized to the rarity. Used in the deck editor.
      /// </summary>
      public EditorPathCardGraphic EditorPathCardGraphic;

      /// <summary>
      /// A card slug that represents a single card.
      /// </summary>
      public CardSlug CardSlug;
      /// <summary>
      /// A path card slug that represents a single path card.
      /// </summary>
      public PathCardSlug PathSlug;
      /// <summary>
      /// PathSlugV, PowerSlug and PowerSlugV reuse the PathCardSlug type, so these are prefab
      /// variants of one component, not different components.
      /// </summary>
      public PathCardSlug PathSlugV;
      public PathCardSlug PowerSlug;
      public PathCardSlug PowerSlugV;

      /// <summary>
      /// Four crafting-style effects, each its own FxRoot.
      /// </summary>
      public FxRoot MakeFx;
      public FxRoot UnmakeFx;
      public FxRoot MakeWildFx;
      public FxRoot MakePrestigeFx;

      /// <summary>
      /// Front-player draws have reveal and initial-hand versions.
      /// </summary>
      public FxRoot CardDrawFrontPlayerReveal;
      public FxRoot CardDrawFrontPlayerInitial;

      /// <summary>
      /// Back-player draws have reveal and hidden versions.
      /// </summary>
      public FxRoot CardDrawBackPlayerReveal;
      public FxRoot CardDrawBackPlayerHidden;

      /// <summary>
      /// A further draw effect, for drawing from the wheel.
      /// </summary>
      public FxRoot CardDrawFromWheel;

      /// <summary>
      /// creature and abilityIcon are plain GameObjects, so code that instantiates them has to look
      /// up any components on the copy itself.
      /// </summary>
      [Header("Creature")]
      public GameObject creature;
      public GameObject abilityIcon;
      /// <summary>
      /// The combat preview symbol and text are typed to their renderer and text components, so
      /// callers can set the mesh material or the text without a lookup.
      /// </summary>
      public MeshRenderer CombatPreviewSymbol;
      public TypogenicText CombatPreviewText;
      public CreatureActionMenu ActionMenu;
      public ActionMenuTarget ActionMenuTarget;

      /// <summary>
      /// One FxRoot per creature event; the trailing comments on the move fields name the slot
      /// direction each one covers.
      /// </summary>
      public FxRoot CreatureAttackChangeFx;
      public FxRoot CreatureHealthChangeFx;
      public FxRoot CreatureLifeStealFxDefault;
      public FxRoot CreatureBanishFxDefault;        // banish effect
      public FxRoot CreatureDeathFxDefault;         // creature death fx default
      public FxRoot CreatureDeathFxVanityDefault;   // creature death fx vanity default
      public FxRoot CreatureMoveLeftFxDefault;      // creature move to left slot
      public FxRoot CreatureMoveRightFxDefault;     // creature move to right slot
      public FxRoot CreatureMoveSwapOverRightFxDefault;  // creature swap with one over to the right
      public FxRoot CreatureMoveSwapOverLeftFxDefault;   // creature swap with one over to the left
      public FxRoot CreatureMoveSwapUnderRightFxDefault; // creature swap with one under to the right
      public FxRoot CreatureMoveSwapUnderLeftFxDefault;  // creature swap with one under to the left
      public FxRoot CreatureMoveTeleportFxDefault;  // creature teleport
      /// <summary>
      /// Summon effects come in default and prestige versions.
      /// </summary>
      public FxRoot CreatureSummonFxDefault;
      public FxRoot CreatureSummonFxPrestige;
      /// <summary>
      /// Six stance-change effects cover every ordered pair of normal, defender and lurker: 3
      /// stances times 2 other stances each gives 6.
      /// </summary>
      public FxRoot CreatureNormalToDefenderFx;
      public FxRoot CreatureNormalToLurkerFx;
      public FxRoot CreatureDefenderToNormalFx;
      public FxRoot CreatureDefenderToLurkerFx;
      public FxRoot CreatureLurkerToDefenderFx;
      public FxRoot CreatureLurkerToNormalFx;
      /// <summary>
      /// Threatened and unthreatened effects form an on and off pair.
      /// </summary>
      public FxRoot CreatureThreatenedByAnother;
      public FxRoot CreatureUnthreatenedByAnother;
      /// <summary>
      /// Agile variants match the three token forms (default, lurker, defender) and are GameObjects
      /// rather than FxRoot effects.
      /// </summary>
      public GameObject CreatureAgileDefault;
      public GameObject CreatureAgileLurker;
      public GameObject CreatureAgileDefender;

      /// <summary>
      /// Status and ability effects, one FxRoot per mechanic.
      /// </summary>
      public FxRoot BlightFx;
      public FxRoot RegenerateFx;
      public FxRoot WardedFx;
      public FxRoot WardedBlockFx;
      public FxRoot CantHealFx;
      public FxRoot BlastCenterFx;
      public FxRoot BlastProjectileFx;
      public FxRoot ThickSkinnedFx;
      public FxRoot LifeTapFx;
      public FxRoot DeathByDeadlyFx;
      /// <summary>
      /// The only Animator field in this table; the glow is an animated component rather than a
      /// one-shot FxRoot.
      /// </summary>
      public Animator ActivatableAbilityGlow;
      /// <summary>
      /// The three stealth effects split by who sees them, as their trailing comments state.
      /// </summary>
      public FxRoot StealthRevealFx; // Persistent stealth reveal fx
      public FxRoot CreatureStealthHiddenPersistentFx; // Persistent stealth fx (the one that is visible to stealth opponents)
      public FxRoot CreatureStealthOwnerPersistentFx; // Persistent stealth fx (the one that is visible to owner)

      /// <summary>
      /// Crucible prefabs mix component types (node, connector, chest, wrapper, reward) with plain
      /// GameObjects for the reward visuals, so each one is instantiated with its own type.
      /// </summary>
      [Header("Crucible")]
      public CrucibleNode CrucibleNode;
      public CrucibleNodeConnector CrucibleNodeConnector;
      public CrucibleChest CrucibleChest;
      public CrucibleChestRewardWrapper CrucibleChestRewardWrapper;
      public GameObject CrucibleChestRewardGold;
      public GameObject CrucibleChestRewardCorePackSmall;
      public GameObject CrucibleChestRewardCorePack;
      public CrucibleReward CrucibleRewardGoldPieces;
      public GameObject CrucibleNodeConnectorHead;
    }

    /// <summary>
    /// One row of controller art per RuntimePlatform. Rows are stored exactly as entered in the
    /// Inspector list; this class does not deduplicate by Platform or require one row per platform.
    /// </summary>
    [Serializable]
    public class PlatformResources
    {
      /// <summary>
      /// Unity's RuntimePlatform value for this row.
      /// </summary>
      public RuntimePlatform Platform;
      /// <summary>
      /// Whole textures, unlike the per-button sprites that follow.
      /// </summary>
      public Texture2D ControllerMappingImage;
      public Texture2D GamePadIcons;
      /// <summary>
      /// One sprite for each direction pad, stick and face, shoulder or option button.
      /// </summary>
      public Sprite IconDPadUp;
      public Sprite IconDPadDown;
      public Sprite IconDPadLeft;
      public Sprite IconDPadRight;
      public Sprite IconLStick;
      public Sprite IconRStick;
      public Sprite IconButtonX;
      public Sprite IconButtonY;
      public Sprite IconButtonA;
      public Sprite IconButtonB;
      public Sprite IconButtonOptions;
      public Sprite IconButtonL1;
      public Sprite IconButtonL2;
      public Sprite IconButtonR1;
      public Sprite IconButtonR2;
      public Sprite IconButtonL3;
      public Sprite IconButtonR3;
    }

    /// <summary>
    /// Tuning values for client presentation. Field initializers are only the defaults for a newly
    /// created component; once a scene or prefab has serialized values, those win. Changing a
    /// default here therefore does not change existing assets. Fields without an initializer
    /// default to 0, null or the zero color until set.
    /// </summary>
    [Serializable]
    public class UIData
    {
      [Header("Action Menu")]
      [Tooltip("The material to use for disabled action menu targets")]
      public Material ActionMenuDisabled;
      public CreatureActionMenuTargetPositioningData[] ActionMenuPositioningData;
      /// <summary>
      /// 0.5 by default.
      /// </summary>
      public float ActionMenuBackPlayerModifier = 0.5f;
      [Tooltip("Time to wind up before activating an ability")]
      public float ArtifactActivateWindUpTime;
      [Tooltip("Time to wind down after activating an ability")]
      public float ArtifactActivateWindDownTime;
      [Tooltip("Burn circle when unburnable")]
      public Sprite BurnCircleUnburnable;
      [Tooltip("Burn circle when burnt")]
      public Sprite BurnCircleBurnt;
      [Tooltip("Sprite for unburnable card stripe")]
      public Sprite CardStripeUnburnable;
      [Tooltip("Material for wild cards")]
      public Material WildCardBlankMaterial;
      [Tooltip("Rarity symbol for a stealthed unit")]
      public Sprite raritySymbolStealth;
      public Sprite UnburnableCardSymbol;

      /// <summary>
      /// Artifact art defaults to an inverse aspect ratio of 1, meaning height equals width.
      /// </summary>
      [Header("Artifact")]
      [Tooltip("Artifact art inverse aspect ratio (height/width)")]
      public float ArtifactArtInverseAspectRatio = 1f;
      [Tooltip("How long to animate destroying an artifact (seconds)")]
      public float ArtifactDestroyPeriod = 1f;

      /// <summary>
      /// A single burn timing, 0.4 seconds from burn target to library.
      /// </summary>
      [Header("Burn")]
      [Tooltip("Time in seconds to send a card from the burn target to the library")]
      public float BurnToLibraryTime = 0.4f;

      /// <summary>
      /// The CardSize field below is 1 wide, 1.4 high and 0.01 deep. CardAspectRatio is that width
      /// over height, 1 / 1.4 = 0.71428573, so change the two together.
      /// </summary>
      [Header("Card")]
      public Vector3 CardSize = new Vector3(1, 1.4f, .01f);
      public float CardAspectRatio = 0.71428573f;
      /// <summary>
      /// Path cards are CardSize turned sideways, 1.4 wide by 1 high, and PathCardAspectRatio is
      /// 1.4 / 1 = 1.4.
      /// </summary>
      public Vector3 PathCardSize = new Vector3(1.4f, 1, .01f);
      public float PathCardAspectRatio = 1.4f;
      [Tooltip("The default font size for card mechanics.")]
      public float CardFontSize;
      [Tooltip("The minimum font size for card mechanics.")]
      public float CardFontSizeMin;
      [Tooltip("The height of the card text area.")]
      public float CardTextAreaHeight;
      [Tooltip("Default material for card text.")]
      public Material CardTextMaterialDefault;
      [Tooltip("Inverse material for card text.")]
      public Material CardTextMaterialInverse;
      [Tooltip("Distance between mana symbols at top of card")]
      public float ManaSymbolOffset = 0.08f;
      /// <summary>
      /// Color32 components are bytes. Assigning one to a Color field divides each by 255, so 113
      /// becomes about 0.443 and 144 about 0.565.
      /// </summary>
      [Tooltip("Color of burn panel when disabled")]
      public Color DisabledBurnPanelColor = new Color32(113, 113, 113, 255);//#717171
      [Tooltip("Color of burn panel when enabled")]
      public Color EnabledBurnPanelColor = new Color32(144, 198, 55, 255);//#90c637
      [Tooltip("The grayscale art material.")]
      public Material ArtMaterialGray;
      [Tooltip("The art material.")]
      public Material ArtMaterial;
      [Tooltip("The grayscale prestige card art material.")]
      public Material ArtMaterialPrestigeGray;
      [Tooltip("The prestige card art material.")]
      public Material ArtMaterialPrestige;
      /// <summary>
      /// BurnCircleColor, BurnCircleBurnable, CardStripes, CardStripesBurnt, both blank material
      /// arrays, manaSymbols and burnedGems all default to seven slots. ManaGlowColors and
      /// ManaDisplayOrder have seven as well, and the material arrays' tooltips say they follow
      /// ManaType order.
      /// </summary>
      [Tooltip("Colors for burn circle")]
      public Color[] BurnCircleColor = new Color[7];
      [Tooltip("Burn circles when burnable")]
      public Sprite[] BurnCircleBurnable = new Sprite[7];
      [Tooltip("Sprites for card stripe")]
      public Sprite[] CardStripes = new Sprite[7];
      [Tooltip("Sprites for burnt card stripe")]
      public Sprite[] CardStripesBurnt = new Sprite[7];
      [Tooltip("Materials for the card blank, in ManaType order")]
      public Material[] CardBlankMaterials = new Material[7];
      [Tooltip("Materials for the fullart card blank, in ManaType order")]
      public Material[] CardFullArtBlankMaterials = new Material[7];
      [Tooltip("Mana symbols")]
      public Sprite[] manaSymbols = new Sprite[7];
      [Tooltip("Burned gems")]
      public Sprite[] burnedGems = new Sprite[7];
      /// <summary>
      /// Four slots, the same count as SlugRarityBar, WildCoreSprites, the rarityCount and
      /// rarityLock arrays, and the static deck-limit table.
      /// </summary>
      [Tooltip("Rarity symbols")]
      public Sprite[] raritySymbols = new Sprite[4];
      /// <summary>
      /// Five slots, the same as PrestigeCardEmblems. Elements start null until they are filled in
      /// the Inspector.
      /// </summary>
      [Tooltip("Card emblems")]
      public Sprite[] CardEmblems = new Sprite[5];
      [Tooltip("Prestige Card emblems")]
      public Sprite[] PrestigeCardEmblems = new Sprite[5];
      [Tooltip("Z offset when dragging a card")]
      public float DragCardOffset = -0.1f;
      [Tooltip("Card art inverse aspect ratio (height/width)")]
      public float CardArtInverseAspectRatio = 0.7111111f;
      [Tooltip("Card full art inverse aspect ratio (height/width)")]
      public float CardFullArtInverseAspectRatio = 1.2f;//1.2 = 5.7in/4.75in
      [Tooltip("Path card art inverse aspect ratio (height/width)")]
      public float PathCardArtInverseAspectRatio = 1.3333334f;
      public float CardDragHeightChangeSpeed = 25f;
      public float CardDragHeightAboveDragGuide = .35f;
      public float CardDragHeightAboveBattleMat = 1f;
      /// <summary>
      /// Spring settings for the dangly. DanglyLength 1 lies between DanglyMinLength 0.33 and
      /// DanglyMaxLength 2.
      /// </summary>
      public float DanglyScale = 2f;
      public float DanglyMass = 5;
      public float DanglyMinLength = .33f;
      public float DanglyLength = 1;
      public float DanglyMaxLength = 2;
      public float DanglyStiffness = 50;
      public float DanglyTension = 90;
      /// <summary>
      /// Negative at -9.8, like the other dangly values, a default for the Inspector to override.
      /// </summary>
      public float DanglyGravity = -9.8f;
      public float DanglyDampening = 1;
      [Tooltip("Material for cards as they get burned.")]
      public Material[] CardBurnMaterial = new Material[6];
      [Tooltip("Tint for card name.")]
      public Color DefaultCardNameColor = Color.white;
      /// <summary>
      /// 0.67 on each color channel, a mid gray, against the white default name color.
      /// </summary>
      [Tooltip("Tint for burned card name.")]
      public Color BurntCardNameColor = new Color(.67f, .67f, .67f, 1f);
      [Tooltip("Clear cost default color")]
      public Color DefaultClearCostColor = Color.white;
      [Tooltip("Clear cost reduced color")]
      public Color ReducedClearCostColor = Color.cyan;
      [Tooltip("Clear cost increased color")]
      public Color IncreasedClearCostColor = Color.red;
      [Tooltip("Default name color")]
      public Color CardNameColor = Color.white;
      /// <summary>
      /// Orange: full red, half green, no blue.
      /// </summary>
      [Tooltip("Phantom name color")]
      public Color CardNameColorPhantom = new Color(1f, 0.5f, 0f);
      /// <summary>
      /// The burnt phantom color is the phantom color scaled by 0.7, so (1, 0.5, 0) becomes (0.7,
      /// 0.35, 0); keep the two in step when changing either.
      /// </summary>
      [Tooltip("Phantom name color")]
      public Color CardNameColorPhantomBurnt = new Color(.7f, .35f, 0f);
      [Tooltip("The height of the path card text area.")]
      public float PathCardTextAreaHeight;
      [Tooltip("The default font size for path card mechanics.")]
      public float PathCardFontSize;
      [Tooltip("The minimum font size for path card mechanics.")]
      public float PathCardFontSizeMin;
      [Tooltip("How long to banish a card.")]
      public float CardBanishTime;
      [Tooltip("Path Card flavor text material.")]
      public Material PathCardFlavorTextMaterial;
      [Tooltip("Card flavor text material.")]
      public Material CardFlavorTextMaterial;
      [Tooltip("The grayscale flavor text material.")]
      public Material CardFlavorTextMaterialGray;
      /// <summary>
      /// This is the value UiDataCardTextBoxDelay returns when an instance with a non-null uiData
      /// exists.
      /// </summary>
      [Tooltip("Delay before showing vanity card text.")]
      public float CardTextBoxDelay = .1f;
      [Tooltip("Delay before showing card tooltips.")]
      public float CardTooltipDelay = .3f;
      [Tooltip("The offset of the card and tooltip from the creature.")]
      public Vector3 TooltipOffset = new Vector3(.25f, 0, 0);
      /// <summary>
      /// At the defaults, zooming triples the spacing, from 20 to 60, and scales the collection by
      /// 1.2; unzoomed scaling has its own floor of 0.66.
      /// </summary>
      [Tooltip("Offset of tooltip collection from card")]
      public float CardTooltipSpacing = 20;
      [Tooltip("Offset of tooltip collection from card (when zoomed)")]
      public float CardTooltipSpacingFullZoom = 60;
      [Tooltip("Card tooltip collection scaling (when zoomed)")]
      public float CardTooltipScalingFullZoom = 1.2f;
      [Tooltip("Minimum scaling for card tooltips when not zoomed")]
      public float CardTooltipMinScaling = .66f;

      /// <summary>
      /// The card slug tooltip offset starts at Vector3.zero.
      /// </summary>
      [Header("CardSlug")]
      [Tooltip("The offset from the card slug side to the card as a tooltip.")]
      public Vector3 CardSlugCardTooltipViewportOffset = Vector3.zero;
      [Tooltip("The scale for the card tooltip.")]
      public Vector3 CardSlugTooltipScale;
      [Tooltip("The material to mask art with a count")]
      public Texture SlugArtMaskNumber;
      [Tooltip("The material to mask art with a count")]
      public Texture SlugArtMaskSingle;
      /// <summary>
      /// Height is 0.2667 of width, so slug art 100 units wide is about 26.7 high.
      /// </summary>
      [Tooltip("Card slug art inverse aspect ratio (height/width)")]
      public float SlugArtInverseAspectRatio = 0.2667f;
      /// <summary>
      /// 19.5 / 2 evaluates to 9.75, making path slug art far taller than wide, the opposite shape
      /// of card slug art.
      /// </summary>
      [Tooltip("Path slug art inverse aspect ratio (height/width)")]
      public float PathSlugArtInverseAspectRatio = 19.5f / 2f;
      [Tooltip("Sprites for rarity bar")]
      public Sprite[] SlugRarityBar = new Sprite[4];
      [Tooltip("Sprite for the card slug background")]
      public Sprite CardSlugBackground;
      [Tooltip("Sprite for the prestige card slug background")]
      public Sprite CardSlugPrestigeBackground;
      [Tooltip("Materials for the card slug background, in ManaType order")]
      public Material[] CardSlugBackgroundMaterials = new Material[7];
      [Tooltip("Sprite for the card slug border")]
      public Sprite CardSlugBorder;
      [Tooltip("Sprite for the prestige card slug border")]
      public Sprite CardSlugPrestigeBorder;
      [Tooltip("Default name color")]
      public Color SlugNameColor = Color.white;
      [Tooltip("Phantom name color")]
      public Color SlugNameColorPhantom = new Color(1f, 0.5f, 0f);
      [Tooltip("Default border color")]
      public Color SlugBorderColor = Color.white;
      [Tooltip("Phantom name color")]
      public Color SlugBorderColorPhantom = Color.gray;

      /// <summary>
      /// Health text colors are opaque: black at the default value, green above max, red below.
      /// </summary>
      [Header("Creature")]
      [Tooltip("Color of health counter when at default value")]
      public Color HealthTextDefault = new Color32(0, 0, 0, 255);
      [Tooltip("Color of health counter when above max value")]
      public Color HealthTextUp = new Color32(0, 184, 0, 255);
      [Tooltip("Color of health counter when below max value")]
      public Color HealthTextDown = new Color32(200, 0, 0, 255);
      [Tooltip("Token art inverse aspect ratio (height/width)")]
      public float TokenArtInverseAspectRatio = 1.4f;
      /// <summary>
      /// Front side art sits 0.035 up, with power and health emblems mirrored at x -0.4 and +0.4.
      /// </summary>
      [Tooltip("Configuration of Token on Front Side")]
      public Creature.SideConfig FrontSideConfig = new Creature.SideConfig()
      {
        ArtPosition = new Vector3(0, 0.035f, 0),
        PowerEmblemPosition = new Vector3(-0.4f, -0.6f, -0.06f),
        HealthEmblemPosition = new Vector3(0.4f, -0.6f, -0.06f),
        AbilityIconOffset = new Vector3(0, -0.83f, -0.01f)
      };
      /// <summary>
      /// The 2v2 front config starts equal to FrontSideConfig field by field; only Inspector edits
      /// make them differ.
      /// </summary>
      public Creature.SideConfig FrontSideConfig2v2 = new Creature.SideConfig()
      {
        ArtPosition = new Vector3(0, 0.035f, 0),
        PowerEmblemPosition = new Vector3(-0.4f, -0.6f, -0.06f),
        HealthEmblemPosition = new Vector3(0.4f, -0.6f, -0.06f),
        AbilityIconOffset = new Vector3(0, -0.83f, -0.01f)
      };
      /// <summary>
      /// The back side moves the art down instead of up (-0.035 against 0.035). It pulls the
      /// emblems in and up to x ±0.38 and y -0.57, against ±0.4 and -0.6 on the front, with z at
      /// -0.09 against -0.06.
      /// </summary>
      [Tooltip("Configuration of Token on Back Side")]
      public Creature.SideConfig BackSideConfig = new Creature.SideConfig()
      {
        ArtPosition = new Vector3(0, -0.035f, 0),
        PowerEmblemPosition = new Vector3(-0.38f, -0.57f, -0.09f),
        HealthEmblemPosition = new Vector3(0.38f, -0.57f, -0.09f),
        AbilityIconOffset = new Vector3(0, -0.83f, -0.01f)
      };
      /// <summary>
      /// The 2v2 back config likewise starts as a copy of BackSideConfig's values.
      /// </summary>
      public Creature.SideConfig BackSideConfig2v2 = new Creature.SideConfig()
      {
        ArtPosition = new Vector3(0, -0.035f, 0),
        PowerEmblemPosition = new Vector3(-0.38f, -0.57f, -0.09f),
        HealthEmblemPosition = new Vector3(0.38f, -0.57f, -0.09f),
        AbilityIconOffset = new Vector3(0, -0.83f, -0.01f)
      };
      [Tooltip("How long to delay removing a creature from the board after death.")]
      public float CreatureDeathRemovalDelaySec = 1f;//1 seconds to allow death animations (incl deathrattle) to finish.
      [Tooltip("Extra time to block creature move to allow for settle")]
      public float CreatureSettleAfterMoveSeconds = 0.15f;
      /// <summary>
      /// GetSpriteFromItemGuid reads index 0 of this array for booster items, so it has to keep at
      /// least one element.
      /// </summary>
      [Tooltip("Sprites for core set wild cards, in rarity order")]
      public Sprite[] PackSprites = new Sprite[1];
      /// <summary>
      /// GetWildCardIcon indexes this array by rarity value, with a bounds check; a missing slot
      /// yields null rather than an exception.
      /// </summary>
      [Tooltip("Sprites for core set wild cards, in rarity order")]
      public Sprite[] WildCoreSprites = new Sprite[4];

      /// <summary>
      /// Begin, loop and end clips, with a blend offset into the begin clip and a blend duration
      /// from the loop to the end.
      /// </summary>
      [Tooltip("The animation clip to play when begining to be actionable")]
      public AnimationClip CreatureActionableAnimationBegin;
      [Tooltip("The looping animation clip to play when actionable")]
      public AnimationClip CreatureActionableAnimationLoop;
      [Tooltip("The animation clip to play when a creature loses its action")]
      public AnimationClip CreatureActionableAnimationEnd;
      [Tooltip("How far into the start animation to start blending into the loop")]
      public float CreatureActionableAnimationBeginLoopBlendOffset;
      [Tooltip("How long to blend between the loop and end animations")]
      public float CreatureActionableAnimationLoopEndBlendDuration;
      [Tooltip("Shows the attack prongs")]
      public AnimationClip CreatureAttackProngBegin;
      [Tooltip("Hides the attack prongs")]
      public AnimationClip CreatureAttackProngEnd;
      [Tooltip("Shows double attack prongs from single attack prongs")]
      public AnimationClip CreatureAttackProngFrenzyBeginFromNormal;
      [Tooltip("Shows double attack prongs")]
      public AnimationClip CreatureAttackProngFrenzyBegin;
      [Tooltip("Hides double attack prongs")]
      public AnimationClip CreatureAttackProngFrenzyEnd;
      [Tooltip("Transitions from double prongs to single prongs")]
      public AnimationClip CreatureAttackProngFrenzySecondAttack;
      [Tooltip("Hides the single frenzy prongs")]
      public AnimationClip CreatureAttackProngFrenzySecondAttackEnd;
      [Tooltip("Starts creature ability targeting")]
      public AnimationClip CreatureAbilityTargetBegin;
      [Tooltip("End creature ability targeting")]
      public AnimationClip CreatureAbilityTargetEnd;
      [Tooltip("creature ability targeting loop")]
      public AnimationClip CreatureAbilityTargetLoop;
      /// <summary>
      /// The four targeting fade times have no initializers, so they start at 0 until set.
      /// </summary>
      public float CreatureAbilityTargetFadeInTime;
      public float CreatureAbilityTargetLoopFadeInTime;
      public float CreatureAbilityTargetLoopFadeOutTime;
      public float CreatureAbilityTargetFadeOutTime;

      /// <summary>
      /// Three token forms (default, defender, backline) each get a mesh, a vanity mesh, a
      /// material, a vanity material and a highlight texture: 3 times 5 = 15 fields.
      /// </summary>
      [Tooltip("The default creature token mesh")]
      public Mesh CreatureTokenMeshDefault;
      [Tooltip("The defender creature token mesh")]
      public Mesh CreatureTokenMeshDefender;
      [Tooltip("The backline creature token mesh")]
      public Mesh CreatureTokenMeshBackline;
      [Tooltip("The vanity default creature token mesh")]
      public Mesh CreatureVanityTokenMeshDefault;
      [Tooltip("The vanity defender creature token mesh")]
      public Mesh CreatureVanityTokenMeshDefender;
      [Tooltip("The vanity backline creature token mesh")]
      public Mesh CreatureVanityTokenMeshBackline;
      [Tooltip("The default creature token material")]
      public Material CreatureTokenMaterialDefault;
      [Tooltip("The defender creature token material")]
      public Material CreatureTokenMaterialDefender;
      [Tooltip("The backline creature token material")]
      public Material CreatureTokenMaterialBackline;
      [Tooltip("The default creature vanity token material")]
      public Material CreatureVanityTokenMaterialDefault;
      [Tooltip("The defender creature vanity token material")]
      public Material CreatureVanityTokenMaterialDefender;
      [Tooltip("The backline creature vanity token material")]
      public Material CreatureVanityTokenMaterialBackline;
      [Tooltip("The default creature token highlight texture")]
      public Texture CreatureTokenHighlightDefault;
      [Tooltip("The defender creature token highlight texture")]
      public Texture CreatureTokenHighlightDefender;
      [Tooltip("The backline creature token highlight texture")]
      public Texture CreatureTokenHighlightBackline;
      /// <summary>
      /// The local player's summon has its own travel and pause times, separate from the general
      /// pair that follows.
      /// </summary>
      [Tooltip("Time to travel to the display target for the local player")]
      public float CreatureSummonLocalToDisplayTargetTime;
      [Tooltip("Time to pause at the display target for the local player")]
      public float CreatureSummonLocalDisplayPauseTime;
      [Tooltip("Time to travel to the display target")]
      public float CreatureSummonToDisplayTargetTime;
      [Tooltip("Time to pause at the display target")]
      public float CreatureSummonDisplayPauseTime;
      [Tooltip("Time travel to the battle mat")]
      public float CreatureSummonToBattleMat;
      [Tooltip("Time before token appears")]
      public float CreatureSummonDelay;
      [Tooltip("Time after summon befor releasing the creature for other animations")]
      public float CreatureSummonRelease;
      [Tooltip("How long to animate health modifications")]
      public float CreatureHealthModifySec;
      /// <summary>
      /// Spring constant, damping and a minimum and maximum distance for the emblems' spring
      /// anchor, all 0 until set.
      /// </summary>
      [Tooltip("The spring constant for attack health emblems.")]
      public float CreatureAttackHealthSpringAnchorSpringConstant;
      [Tooltip("The spring damping for attack health emblems.")]
      public float CreatureAttackHealthSpringAnchorDamping;
      [Tooltip("The minimum distance for attack health emblems.")]
      public float CreatureAttackHealthSpringAnchorMinDistance;
      [Tooltip("The maximum distance for attack health emblems.")]
      public float CreatureAttackHealthSpringAnchorMaxDistance;
      /// <summary>
      /// Icon display time and the fade between icons are separate values.
      /// </summary>
      [Tooltip("How long to display each ability icon")]
      public float CreatureAbilityIconCycleSec;
      [Tooltip("The fade effect seconds between icons")]
      public float CreatureAbilityIconCycleTransitionSec;
      [Tooltip("How long to animate creatures moving")]
      public float CreatureMoveSeconds;
      [Tooltip("Time to animate energy changes")]
      public float CreatureEnergyAnimationTime;
      /// <summary>
      /// Icons for 2, 3 and more standard actions, plus move actions and energy.
      /// </summary>
      [Tooltip("The icon for 2 standard actions.")]
      public Sprite CyclingIconStandardAction2;
      [Tooltip("The icon for 3 standard actions.")]
      public Sprite CyclingIconStandardAction3;
      [Tooltip("The icon for many standard actions.")]
      public Sprite CyclingIconStandardActionPlus;
      [Tooltip("The icon for move actions.")]
      public Sprite CyclingIconMoveAction;
      [Tooltip("The icon for energy.")]
      public Sprite CreatureEnergyIcon;
      [Tooltip("Time to animate brainwashing")]
      public float CreatureBrainWashingTime;

      /// <summary>
      /// A Vector2 multiplier for crucible node offsets.
      /// </summary>
      [Header("Crucible")]
      [Tooltip("How much to offset crucible nodes by")]
      public Vector2 CrucibleNodeOffsetMultiplier;

      /// <summary>
      /// One sprite per currency, plus a placeholder icon.
      /// </summary>
      [Header("Currencies")]
      public Sprite GoldCurrencyIcon;
      public Sprite MythrilCurrencyIcon;
      public Sprite EssenceCurrencyIcon;
      public Sprite PlaceholderCurrencyIcon;

      /// <summary>
      /// A base attack spec plus a list of further specs.
      /// </summary>
      [Header("Combat animation")]
      [Tooltip("The combat animation to use by default")]
      public AttackAnimationSpec CombatAnimationBase;
      /// <summary>
      /// A List, so its length is whatever the Inspector list holds.
      /// </summary>
      public List<AttackAnimationSpec> CombatAttackSpecs;

      /// <summary>
      /// The preview symbols are materials, set on the CombatPreviewSymbol renderer prefab rather
      /// than as sprites.
      /// </summary>
      [Header("Combat preview")]
      [Tooltip("The symbol for previewing death")]
      public Material Death;
      [Tooltip("The symbol for previewing banish")]
      public Material Banish;
      [Tooltip("The symbol for previewing transformation")]
      public Material Transform;
      [Tooltip("The symbol for previewing bounce")]
      public Material CombatPreviewBounce;
      [Tooltip("The symbol for previewing reanimate")]
      public Material CombatPreviewReanimate;

      /// <summary>
      /// Cards animate to the target in 0.25 seconds, then linger 1 second.
      /// </summary>
      [Header("Casting")]
      [Tooltip("Animation time from hand to target when playing a card")]
      public float PlayCardAnimateTime = 0.25f;
      [Tooltip("Animation time for card to linger at target when being played")]
      public float ShowPlayedCardTime = 1f;
      /// <summary>
      /// Artifacts linger 2 seconds, twice the 1 second of played cards.
      /// </summary>
      [Tooltip("Animation time for artifact to linger at target when being played")]
      public float ShowCastArtifactTime = 2f;
      /// <summary>
      /// Blue for friendly targeting lines, red for enemy ones.
      /// </summary>
      [Tooltip("Color for friendly targeting lines")]
      public Color TargetingLineFriendly = Color.blue;
      [Tooltip("Color for enemy targeting lines")]
      public Color TargetingLineEnemy = Color.red;
      [Tooltip("Duration of the blast projectile fx")]
      public float BlastProjectileFxTime = 0.5f;
      [Tooltip("Duration of the blast center fx")]
      public float BlastCenterFxTime = 0.5f;

      [Header("Emotes")]
      [Tooltip("The color to display text emotes")]
      public Color EmoteTextColor = new Color32(255, 255, 255, 255); //Hope all chat keeps to this color.  If we do add chat color it should not be used for emotes.
      /// <summary>
      /// 2 / 36 is about 0.056 seconds per character, so a 36-character emote shows for 2 seconds
      /// and a 9-character one for 0.5. Shorter emotes would fall below EmoteDisplaySecMinimum.
      /// </summary>
      [Tooltip("How many seconds to display emote text per character")]
      public float EmoteDisplaySecPerCharacter = 2 / 36.0f;          //It takes me almost 2s to say an emote.
      [Tooltip("The minimum display time for an emote regardless of length.")]
      public float EmoteDisplaySecMinimum = 0.5f;                    //Emotes are usually short so make sure they go up for a decent amount of time.
      /// <summary>
      /// Fade time, separate from the display time.
      /// </summary>
      [Tooltip("How long to display emotes before fading.")]
      public float EmoteDisplayFadeSec = 0.5f;

      [Tooltip("How long to wait until displaying the idle emote")]
      public TimeSpan IdleEmoteTimeout = TimeSpan.FromSeconds(30);   //HS displays at about 35sec.  WOW about 30sec.  Pick somewhere in the middle.

      /// <summary>
      /// Level 2 darkening at 0.8 alpha is twice level 1's 0.4.
      /// </summary>
      [Header("Fullscreen Blur/Darken")]
      public float BlurTime = 0.1f;
      public float BlurSize = 2;
      public float DarkenTime = 0.25f;
      public float DarkAlphaLvl1 = 0.4f;
      public float DarkAlphaLvl2 = 0.8f;

      /// <summary>
      /// One graveyard timing, 0.5 seconds.
      /// </summary>
      [Header("Graveyard")]
      [Tooltip("Time in seconds to animate putting the card into the graveyard.")]
      public float GraveyardAddTimeSec = 0.5f;

      /// <summary>
      /// The background color below has alpha 0, so the hand panel is fully transparent until it is
      /// overridden.
      /// </summary>
      [Header("Hand")]
      [Tooltip("Background panel color")]
      public Color HandBackgroundColor = new Color32(0, 0, 0, 0);
      /// <summary>
      /// Separate offsets for the default (3), small screens (2) and the 2v2 case (2.5).
      /// </summary>
      [Tooltip("Selection card offset towards Camera, Default")]
      public float SelectionCameraPlaneOffset = 3f;
      [Tooltip("Selection card offset towards Camera, Small Screen")]
      public float SelectionCameraPlaneOffsetMax = 2f;
      [Tooltip("Selection card offset towards Camera 2v2 adjustment.")]
      public float SelectionCameraPlaneOffsetMax2V2 = 2.5f;
      /// <summary>
      /// Diagonal thresholds of 7 and 4 bound the selection offset settings.
      /// </summary>
      [Tooltip("Selection card offset towards Camera, Threshold Diagonal Max")]
      public float SelectionCameraPlaneDiagonalMax = 7f;
      [Tooltip("Selection card offset towards Camera, Threshold Diagonal Min")]
      public float SelectionCameraPlaneDiagonalMin = 4f;
      [Tooltip("Selection card offset from the bottom of the screen")]
      public float SelectionOffsetBottom = .5f;
      [Tooltip("Selection card offset in Z for back player")]
      public float SelectionOffsetBackZ = 1f;
      [Tooltip("Time in seconds from library to the 'DrawTarget' when drawing cards")]
      public float DrawZoomStart = .25f;
      [Tooltip("Time in seconds to hold the card at the 'DrawTarget' when drawing cards")]
      public float DrawZoomEnd = .6f;
      [Tooltip("Time in seconds to draw a card (front player)")]
      public float DrawZoomTime = .75f;
      [Tooltip("Time in seconds to draw a card (back player)")]
      public float BackPlayerDrawTime = .3f;
      /// <summary>
      /// Multi-card draws are spaced 0.7 seconds apart.
      /// </summary>
      [Tooltip("Time in seconds between draws when drawing multiple cards")]
      public float TimeBetweenDraws = .7f;
      /// <summary>
      /// The initial hand is spaced 0.35 seconds, half the normal gap.
      /// </summary>
      [Tooltip("Time in seconds between draws in the initial hand draw")]
      public float TimeBetweenDrawsInitial = .35f;
      [Tooltip("Time in seconds to draw an initial card (front player)")]
      public float FrontPlayerDrawSpeedInitial = .1f;
      /// <summary>
      /// With CardSize's width of 1, a 1.1 spacing leaves 0.1 units between neighboring cards.
      /// </summary>
      [Tooltip("Space between cards that are arrayed during initial draw.")]
      public Vector3 InitialDrawCardSpacing = new Vector3(1.1f, 0, 0);
      [Tooltip("Time in seconds when adjusting cards in hand")]
      public float HandAdjustTime = .1f;
      [Tooltip("Time in seconds for cards in hand changing selection state")]
      public float HandSelectionTime = .15f;
      [Tooltip("Speed for cards snapping back to hand")]
      public float SnapToHandSpeed = 25f;
      /// <summary>
      /// Each card in hand sits -0.005 further in z than the previous one, so with 10 cards the
      /// last sits 9 × -0.005 = -0.045 from the first.
      /// </summary>
      [Tooltip("Each card in hand is offset in z by this much from the previous card.")]
      public float HandZMagic = -.005f;
      [Tooltip("Time in seconds between mill draws.")]
      public float TimeBetweenMillsSec = .2f;
      [Tooltip("Seconds to fade in tooltips over.")]
      public float HandTooltipFadeInSec = .7f;
      /// <summary>
      /// 0.667 slope.
      /// </summary>
      [Tooltip("Slope before turning into card riffle mode")]
      public float RiffleSlope = .667f;
      [Tooltip("The height of the riffle zone multiplied by drag threshold")]
      public float RiffleZoneHeightMultiplier;
      [Tooltip("How fast the riffle zone follows the pointer.")]
      public float RiffleZoneAdjustWeight;
      [Tooltip("Delay before falling out of riffle and resetting the anchor.")]
      public float HandAnchorDelay = 1f;
      [Tooltip("Dont check for selection immediately after burn or activating a creature ability")]
      public float HandSelectionDelayAfterAction = .25f;
      [Tooltip("Time in seconds to bounce a creature from board to hand")]
      public float BoardToHandTime = .4f;
      /// <summary>
      /// An AnimationCurve with no initializer, so it is null until assigned.
      /// </summary>
      [Tooltip("Animation curve use when selecting cards in hand (X: 0-1, y: 0-1)")]
      public AnimationCurve HandSelectionAnimationCurve;

      /// <summary>
      /// A mouse double click needs 0.3 seconds, quicker than the 0.5 allowed for a touch double
      /// tap.
      /// </summary>
      [Header("Input - Mouse")]
      [Tooltip("Double click (to zoom) time sensitivity")]
      public float DoubleClickTimeSensitivity = 0.3f;

      [Header("Input - Touch")]
      [Tooltip("How many points before its considered a drag.")]//Original value from unity UI.
      public float TouchDragThresholdPoints = 18;
      [Tooltip("Double tap (to zoom) time sensitivity")]
      public float DoubleTapTimeSensitivity = 0.5f;//Apparently this is the iphone default
      /// <summary>
      /// A press held 0.75 seconds counts as a long press.
      /// </summary>
      [Tooltip("How long to hold down before its considered a long press.")]
      public float LongPressSeconds = 0.75f;

      /// <summary>
      /// Lane enchantment art uses separate front and back materials.
      /// </summary>
      [Header("Lane Enchantment")]
      [Tooltip("Lane enchantment card art material for front side.")]
      public Material LaneEnchFrontCardArtMaterial;
      [Tooltip("Lane enchantment card art material for back side.")]
      public Material LaneEnchBackCardArtMaterial;
      [Tooltip("The distance from the camera to the card tooltip.")]
      public float LaneEnchCardTooltipDistance;
      [Tooltip("The offset of the card and tooltip from the creature.")]
      public Vector3 LaneEnchTooltipOffset;
      [Tooltip("Lane Enchantment art inverse aspect ratio (height/width)")]
      public float LaneEnchArtInverseAspectRatio = 1.4f;
      [Tooltip("Lane Enchantment Fade Period (seconds)")]
      public float LaneEnchFadePeriod = 1.0f;
      /// <summary>
      /// LaneEnchIsBlending chooses between LaneEnchBlendedScale and LaneEnchUnblendedScale; both
      /// scales start at zero vectors until set.
      /// </summary>
      [Tooltip("true to blend lane enchantments together.")]
      public bool LaneEnchIsBlending;
      [Tooltip("When not blending lane enchantments together, how much should they be scaled.")]
      public Vector3 LaneEnchUnblendedScale;
      [Tooltip("When blending lane enchantments together, how much should they be scaled.")]
      public Vector3 LaneEnchBlendedScale;
      public float LaneEnchBlendedArtInverseAspectRatio;

      /// <summary>
      /// The library thickness value is given for a 40-card library.
      /// </summary>
      [Header("Library")]
      [Tooltip("Library thickness when at 40 cards")]
      public float LibraryThickness40 = 0.25f;
      /// <summary>
      /// Both thresholds default to 5: a count of 5 or less is shown and 6 or more is hidden, with
      /// no gap between the two.
      /// </summary>
      [Tooltip("Show the library count when the library count is less than or equal to.")]
      public int LibraryWarningThresholdLow = 5;
      [Tooltip("Hide the library count when it is greater than")]
      public int LibraryWarningThresholdHigh = 5;
      [Tooltip("The delay before showing the count when hovering")]
      public float LibraryTextHoverDelay = 0.2f;//Longer duration gives the user a false sense that there is a count there.  If we let it happen normally, the user knows there is no count there.
      [Tooltip("How fast the count fades in on request")]
      public float LibraryTextFadeRequested = 0.1f;//Fast based on user hover.  We want to give him immediate feedback that there is a number there.
      [Tooltip("How fast the count fades in when low")]
      public float LibraryTextFadeLow = 0.25f;//Really fast based on below the threshold ... the library is running low but we get immedate feedback when a card is drawn that a total update is happening.
      /// <summary>
      /// Library shuffle and the wheel-to-library and board-to-library moves all default to 0.4
      /// seconds or less.
      /// </summary>
      [Tooltip("How long to animate shuffling the library")]
      public float LibraryShuffleAnimLength = 0.25f;
      [Tooltip("Time in seconds to send a card from the wheel to the library")]
      public float WheelToLibraryTime = 0.4f;
      [Tooltip("Time in seconds to send a card from the board to the library")]
      public float BoardToLibraryTime = 0.4f;

      /// <summary>
      /// The blank gem sprite, glow timing and glow alpha for the mana bar.
      /// </summary>
      [Header("Mana Bar")]
      [Tooltip("Blank gem sprite")]
      public Sprite BlankManaGem;
      [Tooltip("Mana Gem Inverse Glow Period")]
      public float ManaGlowInversePeriod = 3f;
      [Tooltip("Mana Gem Glow Min Alpha")]
      public float ManaGlowMinAlpha = 0.33f;
      /// <summary>
      /// Seven glow colors, the same count as ManaDisplayOrder.
      /// </summary>
      [Tooltip("Mana Gem Glow Colors")]
      public Color32[] ManaGlowColors = new Color32[7];
      /// <summary>
      /// new ManaType[7] fills every slot with ManaType's zero value, so the order is meaningful
      /// only once it is set in the Inspector.
      /// </summary>
      [Tooltip("Display order")]
      public ManaType[] ManaDisplayOrder = new ManaType[7];
      /// <summary>
      /// Unspent, temporary and spent gem colors are Color32 fields with no initializers, so they
      /// start as transparent black.
      /// </summary>
      [Tooltip("Unspent mana color")]
      public Color32 UnspentManaGemColor;
      [Tooltip("Temp mana color")]
      public Color32 TempManaGemColor;
      [Tooltip("Spent mana color")]
      public Color32 SpentManaGemColor;

      /// <summary>
      /// The daily mission reward coin sprite.
      /// </summary>
      [Header("Missions")]
      [Tooltip("Daily mission rewards coin sprite")]
      public Sprite RewardsCoin;

      /// <summary>
      /// A 0.5-second delay on concede, and a 1-second minimum turn time for the discard wheel.
      /// </summary>
      [Header("Player")]
      [Tooltip("Delay between emote and sacrificing life on concede")]
      public float ConcedeHealthDelay = 0.5f;
      [Tooltip("Minimum turn time remaining to show the discard card wheel.")]
      public float MinimumDiscardTime = 1f;
      /// <summary>
      /// Four portrait name colors, all fully opaque.
      /// </summary>
      [Tooltip("Portrait name color.")]
      public Color PortraitNameColorDefault = new Color32(255, 238, 64, 255);
      [Tooltip("Portrait name color (qmode).")]
      public Color PortraitNameColorQMode = new Color32(255, 146, 64, 255);
      [Tooltip("Portrait name color (dev).")]
      public Color PortraitNameColorDeveloper = new Color32(174, 180, 195, 255);
      [Tooltip("Portrait name color (champion).")]
      public Color PortraitNameColorChampion = new Color32(166, 150, 255, 255);

      /// <summary>
      /// Floating health text has default, down and up materials.
      /// </summary>
      [Header("Portrait")]
      [Tooltip("Portrait floating health text material.")]
      public Material FloatingHealthTextMaterialDefault;
      [Tooltip("Portrait floating health text material when health is going down.")]
      public Material FloatingHealthTextMaterialDown;
      [Tooltip("Portrait floating health text material when health is going up.")]
      public Material FloatingHealthTextMaterialUp;

      /// <summary>
      /// The social challenge notification sprite.
      /// </summary>
      [Header("Social")]
      [Tooltip("Notification sprites")]
      public Sprite SocialNotifyChallenge;

      /// <summary>
      /// Highlight colors are fully opaque Color32 values converted to Color.
      /// </summary>
      [Header("Highlight Colors")]
      [Tooltip("Action available. (hs: green, mtgd: red)")]
      public Color ActionableHighlightColor = new Color32(0, 255, 0, 255);
      [Tooltip("Card about to be burned.")]
      public Color BurningHighlightColor = new Color32(255, 150, 0, 255);
      [Tooltip("Casting or activating an ability. (hs: blue, mtgd: none)")]
      public Color CastingHighlightColor = new Color32(0, 55, 255, 255);
      [Tooltip("Selected highlight stacks on top of other highlights. (hs: white, mtgd: white)")]
      public Color SelectedHighlightColor = new Color32(255, 255, 255, 255);
      [Tooltip("Highlights valid targets in targeting mode. (hs: fiery, mtgd: red)")]
      public Color TargetableHighlightColor = new Color32(255, 0, 0, 255);

      [Header("Targeting Arrow Colors")]
      [Tooltip("Default targeting arrow color.")]
      public Color DefaultTargetingArrowColor = new Color32(255, 90, 0, 255);
      [Tooltip("Summon minion targeting arrow color.")]
      public Color SummonTargetingArrowColor = new Color32(0, 150, 200, 255);
      [Tooltip("Minion standard action targeting arrow color.")]
      public Color StandardActionTargetingArrowColor = new Color32(220, 150, 50, 255);
      /// <summary>
      /// The spell and ability arrow color starts identical to the default arrow color, (255, 90,
      /// 0).
      /// </summary>
      [Tooltip("Spell or minion ability targeting arrow color.")]
      public Color SpellAbilityTargetingArrowColor = new Color32(255, 90, 0, 255);

      /// <summary>
      /// Zoom-out is quicker than zoom-in at the defaults, 0.15 against 0.25 seconds.
      /// </summary>
      [Header("Zoom")]
      [Tooltip("Time in seconds to zoom in on a card")]
      public float ZoomTime = .25f;
      [Tooltip("Time in seconds to zoom out from a zoomed in card")]
      public float UnzoomTime = .15f;

      /// <summary>
      /// Marquee text alpha and its turn, hint and error colors.
      /// </summary>
      [Header("Marquee")]
      public float MarqueeTextAlpha = 0.75f;
      public Color MarqueeBeginTurnColor = Color.white;
      public Color MarqueeHintColor = Color.white;
      public Color MarqueeErrorColor = Color.red;

      /// <summary>
      /// At the defaults there are 0.1 seconds on black and then a 0.4-second fade in.
      /// </summary>
      [Tooltip("Time to stay on black before fade in to scene")]
      public float SceneFadeInDelay = .1f;
      [Tooltip("Fade in to scene time")]
      public float SceneFadeInTime = .4f;
      [Tooltip("Fade out scene time")]
      public float SceneFadeOutTime = 1f;
      /// <summary>
      /// ErrorMessageTime below has no initializer, so it starts at 0 until set.
      /// </summary>
      [Header("System")]
      [Tooltip("The time to display error messages")]
      public float ErrorMessageTime;
      [Tooltip("How long to display each loading tip")]
      public float LoadingTipDisplaySeconds = 10.0f;
      /// <summary>
      /// Highlight and lowlight are Color32, so the defaults keep byte values such as 0, 128, 255.
      /// </summary>
      [Tooltip("Color to highlight important value in UI text, e.g. prospective coin rewards with bonus pool.")]
      public Color32 UiCostHighlightColor = new Color32(0, 128, 255, 255);
      [Tooltip("Color to lowlight important value in UI text, e.g. prospective coin rewards without bonus pool.")]
      public Color32 UiCostLowlightColor = new Color32(230, 115, 0, 255);
      /// <summary>
      /// Tooltip corners, offset, padding and mini card scale all start at zero until set.
      /// </summary>
      [Tooltip("The offset of the card corner in world units.")]
      public Vector3 TooltipCardCorner;
      [Tooltip("The offset of the path card corner in world units.")]
      public Vector3 TooltipPathCardCorner;
      [Tooltip("The offset from card to tooltip top nearest corner in viewport units.")]
      public Vector3 TooltipCardOffset;
      [Tooltip("Padding from the edge of the screen for tooltips.")]
      public float TooltipViewportPaddingPoints;
      [Tooltip("The scale of the mini card")]
      public Vector3 TooltipMiniCardScale;

      /// <summary>
      /// Primary and secondary tooltips both wait 0.5 seconds by default.
      /// </summary>
      [Header("Tooltips")]
      [Tooltip("Delay time in seconds before showing tooltips.")]
      public float TooltipDelay = 0.5f;
      [Tooltip("Delay time in seconds before showing secondary tooltips, e.g. tooltips for card mini-zoom.")]
      public float SecondaryTooltipDelay = 0.5f;

      /// <summary>
      /// The collection card scaler defaults to 0.27717718.
      /// </summary>
      [Header("Editor")]
      [Tooltip("Default card size in collection view")]
      public float defaultCollectionCardScaler = 0.27717718f;
      /// <summary>
      /// The cell is 0.3003003 wide by 0.4204204 high, and 0.4204204 / 0.3003003 = 1.4, the same
      /// height-to-width ratio as CardSize.
      /// </summary>
      [Tooltip("Default card cell size in collection view")]
      public Vector3 defaultCollectionCellSize = new Vector3(0.3003003f, 0.4204204f, 1);
      [Tooltip("Zoom speed in seconds (Editor)")]
      public float EditorZoomSpeed = .15f;
      [Tooltip("Unzoom speed in seconds (Editor)")]
      public float EditorUnzoomSpeed = .1f;
      [Tooltip("Autoscroll acceleration (Deck Editor)")]
      public float DeckEditorAutoscrollAcceleration = .5f;
      [Tooltip("Autoscroll max velocity (Deck Editor)")]
      public float DeckEditorAutoscrollMaxVelocity = .5f;
      /// <summary>
      /// The five rarity arrays below each hold four slots, in the same order as the other
      /// rarity-indexed arrays.
      /// </summary>
      [Tooltip("Count plates for each rarity")]
      public Sprite[] rarityCountPlates = new Sprite[4];
      [Tooltip("Count plates for each rarity that are small")]
      public Sprite[] rarityCountPlatesSmall = new Sprite[4];
      [Tooltip("Count full pips for each rarity")]
      public Sprite[] rarityCountFullPip = new Sprite[4];
      [Tooltip("Count empty pips for each rarity")]
      public Sprite[] rarityCountEmptyPip = new Sprite[4];
      [Tooltip("Lock plates for each rarity")]
      public Sprite[] rarityLockPlates = new Sprite[4];
      /// <summary>
      /// The editor dangly scaler is 3, against the in-game DanglyScale of 2.
      /// </summary>
      public float EditorDanglyScaler = 3;
      [Tooltip("Card count phantom in deck pip")]
      public Sprite cardCountPhantomInDeckPip;
      [Tooltip("Gallery zoom animation time.")]
      public float GalleryZoomSec;
      [Tooltip("How thick the border around card art is")]
      public float GalleryBorderPoints;
      [Tooltip("Gallery artist name scale when in editor scenes.")]
      public Vector3 GalleryEditorSceneArtistNameScale = new Vector3(0.15f, 0.15f, 1);
      [Tooltip("Gallery artist name scale when in combat scene.")]
      public Vector3 GalleryCombatSceneArtistNameScale = new Vector3(0.04f, 0.04f, 1);
      /// <summary>
      /// Deck art defaults to square, aspect ratio 1.
      /// </summary>
      [Tooltip("Aspect ratio for deck art")]
      public float DeckArtAspectRatio = 1.0f;
      /// <summary>
      /// Five card type icons; elements start null.
      /// </summary>
      [Tooltip("Card type icons")]
      public Sprite[] CardTypeIcons = new Sprite[5];

      /// <summary>
      /// The direction pad uses 10 on both axes and the left stick 8, each as separate fields.
      /// </summary>
      [Header("Controls")]
      [Tooltip("Direction pad sensitivity on X")]
      public float DPadSensitivityX = 10;
      [Tooltip("Direction pad sensitivity on Y")]
      public float DPadSensitivityY = 10;
      [Tooltip("Left stick sensitivity on X")]
      public float LeftStickSensitivityX = 8;
      [Tooltip("Left stick sensitivity on Y")]
      public float LeftStickSensitivityY = 8;
      /// <summary>
      /// The deck editor's vertical dead zone is 0.75, three times the general left stick dead zone
      /// of 0.25.
      /// </summary>
      [Tooltip("Left stick deadzone")]
      public float LeftStickDeadZone = .25f;
      [Tooltip("Controller L/R trigger sensitivity")]
      public float LRTriggerSensitivity = .4f;
      [Tooltip("Deck Editor Left stick Vertical deadzone")]
      public float DeckEditorLeftStickDeadZoneY = .75f;
      [Tooltip("Add/Remove Card Anim Popup Z")]
      public float DeckEditorAddRemoveCardPopupZ = -1;
      [Tooltip("Add/Remove Card Anim Speed Popup")]
      public float DeckEditorAddRemoveCardAnim0 = .09f;
      [Tooltip("Add/Remove Card Anim Speed")]
      public float DeckEditorAddRemoveCardAnim1 = .3f;
      [Tooltip("Coasting velocity threshold")]
      public float CoastingVelocityThreshold = 5f;
      /// <summary>
      /// Defaults to 30 degrees, inside the tooltip's 0 to 90 range.
      /// </summary>
      [Tooltip("The allowed angle of a drag that will be interpreted as a scroll event. This only applies if there is a different interpretation for dragging the other direction, e.g. vertical drag to scroll, horizontal drag to drag a card out of the scroll view. Range (0, 90) in degrees.")]
      public float DragScrollViewAngle = 30;

      /// <summary>
      /// Five rank tier text colors, which start as transparent black until set.
      /// </summary>
      [Header("Ranked")]
      [Tooltip("Text color for rank tiers")]
      public Color[] RankTextColor = new Color[5];
    }
  }
}
