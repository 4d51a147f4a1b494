/*
 * Defines the numeric codes shared across game rules, social features, matchmaking, persistence,
 * payments and UI state; the file holds only enums and small data structs. Several enums end in a
 * sentinel such as Count or Last that equals the number of members before it. Several [Flags]
 * enums carry combined members built from their single bits. Adding or reordering members can
 * therefore shift those sentinels and combinations.
 */
using System;

namespace BrisaTec.Ccg
{
public enum LibraryInsertTarget
{
	Top = 0,
	Bottom = 1,
	Shuffle = 2
}
/// <summary>
/// Count is 7, the number of colors from Blue to Clear, so it works as a loop or array bound. A new
/// color must go before Count, and Count must then be raised.
/// </summary>
public enum ManaType
{
    Blue = 0,
    Yellow = 1,
    Red = 2,
    Green = 3,
    Orange = 4,
    Purple = 5,
    Clear = 6,
    Count = 7
}
public enum Property
{
	Gold = 0,
	Essence = 1,
	Mythril = 2,
	Experience = 3,
	Maat = 4,
	Emblems = 5,
	RP = 6,
	MMR = 7,
	PveBonusEarnedToday = 8,
	PvpBonusEarnedToday = 9,
	PersistentBonusEarnedToday = 10,
	PersistentBonus = 11,
	DailyWins = 12,
	Karma = 13
}

/// <summary>
/// Start aliases Bronze (both 1), NumTiers is 5 (the tiers Bronze through Champion), and Last is 6,
/// one past Champion. Because 1 and 5 each have two names, Enum.ToString on those values may return
/// either name.
/// </summary>
public enum RankTier
{
	None = 0,
	Bronze = 1,
	Silver = 2,
	Gold = 3,
	Mythril = 4,
	Champion = 5,
	Last = 6,
	Start = 1,
	NumTiers = 5
}

public enum SocialAction
{
	Follow = 0,
	Unfollow = 1,
	Block = 2,
	Unblock = 3,
	Favorite = 4,
	Unfavorite = 5,
	Challenge1v1 = 6,
	Challenge2v2 = 7,
	Challenge2v2Ally = 8,
	CancelChallenge = 9,
	AcceptChallenge = 10,
    DeclineChallenge = 11,
	
	BeginChallenge = 12, // For ordering challenge requests
	LastFromClient = 13, // Any client actions must go before LastFromClient
	
	FollowedBy = 14,
	UnfollowedBy = 15,
	FollowedByLink = 16,
	BlockedBy = 17,
	UnblockedBy = 18,
	FavoritedBy = 19,
	UnfavoritedBy = 20,
	EnterGame = 21,
	ExitGame = 22,
	Challenge1v1By = 23,
	Challenge2v2By = 24,
	Challenge2v2AllyBy = 25,
	CancelChallengeBy = 26,
	AcceptChallengeBy = 27,
	DeclineChallengeBy = 28,
	
	Blocked = 29, // You have been blocked by a user.
	/// <summary>
	/// Last is 30, one past Blocked and equal to the number of actions before it, so it can bound
	/// loops or arrays over every action.
	/// </summary>
	Last = 30
}

public enum SocialNotify
{
	Text = 0,
	Login = 1,
	Logout = 2,
	EnterGame = 3,
	ExitGame = 4,
	SpectatorEnter = 5,
	SpectatorLeave = 6,
	Follow = 7,
	Unfollow = 8,
	FollowedBy = 9,
	Block = 10,
	Unblock = 11,
	Favorite = 12,
	Unfavorite = 13,
	Challenge1v1 = 14,
	Challenge2v2 = 15,
	Challenge2v2Ally = 16,
	Challenged1v1By = 17,
	Challenged2v2By = 18,
	Challenged2v2AllyBy = 19,
	CancelChallenge = 20,
	CancelChallengeBy = 21,
	DeclineChallengeBy = 22,
	AcceptChallengeBy = 23,
	BeginChallenge = 24,
	BeginChallengeBy = 25,
	ChallengePending = 26,
	MatchInQueue = 27,
	MatchOnDeck = 28,
	NotificationBroadcast = 29
}

/// <summary>
/// Favorite and Blocked are separate bits, so one relation can hold both at once, and None means
/// neither.
/// </summary>
[Flags]
public enum SocialFlags
{
	None = 0,
	Favorite = 1,
	Blocked = 2,
}

public enum MatchType
{
	None = 0,
	Demo = 1,
	Practice = 2,
	Story = 3,
	Brawl = 4,
	Gauntlet = 5,
	Versus = 6,
	Ranked = 7,
	Arena = 8,
	TwoHG = 9,
	Puzzle = 10,
	Trials = 11,
	Tourney = 12,
	Count = 13
}

public enum MatchQueueType
{
	OneV1 = 0, 
	Arena = 1, 
	TwoHG = 2,
	TwoHGvsAi = 3,
	OneV1_AiOnly = 4,
    Last = 5
}

[Flags]
public enum MatchFlags
{
	AllowAi = 1,
	AllowPlayer = 2,
	QMode = 4,
	AllowQmode = 8,
	AllowExpandedWindow = 16,
	FeaturedDeck = 32,
	AllowCasualInRanked = 64,
	AllowRankedInCasual = 128,
	/// <summary>
	/// AllowAny is 3, which is AllowAi | AllowPlayer. HasFlag(AllowAny) therefore needs both bits
	/// set, while a nonzero AND with AllowAny passes when either one is set.
	/// </summary>
	AllowAny = 3
}

/// <summary>
/// Its four bools carry separately the choices that four MatchFlags bits of the same names hold as
/// bits.
/// </summary>
[Serializable]
[Readable]
public struct MatchmakingPreferences
{
	public bool AllowAi;
	public bool AllowExpandedWindow;
	public bool AllowCasualInRanked;
	public bool AllowRankedInCasual;
}

/// <summary>
/// Each table gets its own power-of-two bit, from 1 up to 262144, so any set of tables fits in one
/// int and None means no table.
/// </summary>
[Flags]
public enum PersistenceTableAsFlags
{
	None = 0,
	AccountLookupByEmail = 1,
	AccountLookupByPlayerName = 2,
	Account = 4,
	AccountAux = 8,
	Collection = 16,
	DeckList = 32,
	Deck = 64,
	Player = 128,
	Inventory = 256,
	Gauntlet = 512,
	GameRecordings = 1024,
	RankedSeason = 2048,
	RankedLeague = 4096,
	Arena = 8192,
	ExternalTxn = 16384,
	OAuthGoogleIdToAccountId = 32768,
	OAuthFacebookIdToAccountId = 65536,
	MatchHistory = 131072,
	CodeRedeems = 262144
}

[Flags]
public enum PresentationChannel
{
	None = 0,
	Marquee = 1,
	FocusCard = 2,
	PlayerHealth = 4,
	ManaBar = 8,
	Library = 16,
	Graveyard = 32,
	Emote = 64,
	PlayerModifiers = 128,
	Position = 256,
	Property = 512,
	Fx = 1024,
	/// <summary>
	/// All is -1, which has every bit set in two's complement, so it matches each channel above as
	/// well as any bit added later.
	/// </summary>
	All = -1
}

public enum ReplaySpeed
{
	Original = 0,
	Short = 1,
	Fast = 2
}

public enum ReplayType
{
	Live = 0,
	Replay = 1,
	Spectate = 2
}

public enum ScenarioScriptVariableType
{
	Boolean = 0,
	Integer = 1,
}

public enum OAuthProvider
{
	None = 0,
	Rhino = 1,
	Google = 2,
	Facebook = 3,
	Twitch = 4
}

public enum PaymentProvider
{
	None = 0,
	Test = 1,
	Xsolla = 2,
	Steam = 3,
	Google = 4,
	Apple = 5,
	UnityIapFake = 6
}

public enum PaymentRecordType
{
	Purchase = 1,
	Refund = 2,
	RedeemCode = 3,
	CsrGrant = 4
}

/// <summary>
/// Values start at 1, as in PaymentRecordType, so default(PaymentStep), which is 0, is not a named
/// step.
/// </summary>
public enum PaymentStep
{
	Initiated = 1,
	UserCancel = 2,
	ClientError = 3,
	ClientSuccess = 4,
	Paid = 5,
	Refunded = 6,
	ServerError = 7
}

public struct StoryAbilityEvent
{
	public float Time;
	public SCardAbility Ability;
}

public enum TargetZone
{
	InPlay = 0,
	Hand = 1,
	Graveyard = 2,
	Library = 3,
	Banished = 4
}


/// <summary>
/// These are sequential codes, not bit flags. Deprecated, InLibrary and InGraveyard all equal 0 and
/// cannot be told apart at run time. The values 0x26 and 0x27 are skipped between TargetsAssets and
/// SrcRange.
/// </summary>
public enum TargetFlag
{
	Deprecated = 0,
	Owner = 0x1,
	Ally = 0x2,
	Opponent = 0x3,
	OpponentAlly = 0x4,
	Card = 0x5,
	Creature = 0x6,
	InLibrary = 0,
	Lane = 0x7,
	LaneEnchantment = 0x8,
	Player = 0x9,
	InGraveyard = 0,
	Library = 0xa,
	Graveyard = 0xb,
	PlayerModifier = 0xc,
	PlayerModifierSlot = 0xd,
	Brand = 0xe,
	Path = 0xf,
	Power = 0x10,
	CreatureInGraveyard = 0x11,
	LaneEnchantmentInGraveyard = 0x12,
	SpellInGraveyard = 0x13,
	PlayerModifierInGraveyard = 0x14,
	CreatureInLibrary = 0x15,
	LaneEnchantmentInLibrary = 0x16,
	SpellInLibrary = 0x17,
	PlayerModifierInLibrary = 0x18,
	CreatureInHand = 0x19,
	LaneEnchantmentInHand = 0x1a,
	SpellInHand = 0x1b,
	PlayerModifierInHand = 0x1c,
	InheritTarget = 0x1d,
	EffectController = 0x1e,
	Activator = 0x1f,
	TargetController = 0x20,
	TargetOpposingController = 0x21,
	OpposingPlayer = 0x22,
	OccupyingCreature = 0x23,
	OccupyingLaneEnchantment = 0x24,
	TargetsAssets = 0x25,
	SrcRange = 0x28,
	DstRange = 0x29,
	ActivatorLane = 0x2a,
	TargetLane = 0x2b,
	First = 0x2c,
	Last = 0x2d,
	ExcludeSelf = 0x2e,
	/// <summary>
	/// 47 is 0x2f written in decimal; it continues the sequence directly after ExcludeSelf (0x2e).
	/// </summary>
	AbilitySource = 47,
}

public enum ShadowQualityT
{
	Disabled = 0,
	Low = 1,
	High = 2
}

public enum PointerEventType
{
	Enter = 0,
	Exit = 1,
	Down = 2,
	Up = 3,
	Click = 4,
	InitializePotentialDrag = 5,
	BeginDrag = 6,
	Drag = 7,
	EndDrag = 8
}

public enum NodeFunc
{
    None = 0,
    GoArea = 1
}

public enum ModalState
{
	None = 0,
	Intro = 1,
	StorySequence = 2,
	Tutorial = 3,
	TutorialDarken = 4,
	BetweenTurns = 5,
	CardZoom = 6,
	CardDragging = 7,
	CardWheel = 8,
	CardWheelModal = 9,
	OneStageCast = 10,
	TwoStageCast = 11,
	CastingChoice = 12,
	TargetingPlayerCard = 13,
	CreatureActionMenu = 14,
	CreatureDragging = 15,
	Targeting = 16,
	TargetingDarken = 17,
	VisualHistoryZoom = 18,
	CardTrackerZoom = 19,
	BattleHint = 20,
	GameEnd = 21,
	SettingsMenu = 22,
	GameDialog = 23,
	MenuDialog = 24,
	Gallery = 25,
	CrucibleNodeZoom = 26,
	CrucibleReward = 27,
	CardPackDragging = 28,
	PackOpening = 29,
	PackOpenRevealCards = 30,
	LostFocus = 31,
	DailyMission = 32,
	DailyMissionFocused = 33,
	DailyMissionRerollConfirmation = 34,
	Achievements = 35, 
	Options = 36,
	StoreConfirmation = 37,
	StoreConfirmationProcessing = 38,
	StoreWeeklyChest = 39,
	Crafting = 40,
	DisplayReward = 41,
	MainMenu = 42,
	MainMenuLoadInPanel = 43,
	CombatLoadInPanel = 44,
	CancelModalPanel = 45,
	RelicSelection = 46,
	RegisterInGamePanel = 47,
	ResetPasswordPanel = 48,
	AccountUnverifiedWarning = 49,
	ChangeEmail = 50,
	DeckEditorTutorial = 51,
	DeckEditorFilters = 52,
	DeckStatsDialog = 53,
	WinLoseBlackout = 54,
	WelcomePanel = 55,
	ContextMenu = 56,
	LinkRegisterRhinoAccountPanel = 57,
	LoginNotification = 58,
    TriggeredActivateTargeting = 59,
    CreatureActivateAbilityTargeting = 60,
    PlayerModifierActivateTargeting = 61,
    PowerActivateTargeting = 62,
	FindPlayerDialog = 63,
	CointLimitWarning = 64
}

/// <summary>
/// The values are powers of two, but the enum has no [Flags] attribute. Combining them with | works
/// numerically, but ToString prints such a combination as a bare number rather than as names.
/// </summary>
public enum BroadcastFlags
{
	None = 0,
	All = 1,
	LocalOpponent = 2,
	ForceNet = 4
}

public enum SelectionMode
{
	None = 0,
	Single = 1,
	Toggle = 2
}


public enum TargetingMode
{
    None = 0,
    Single = 1,
    DragSingle = 2,
    Toggle = 3,
    Serial = 4
}

public enum TargetingStyle
{
    Default = 0,
    Summon = 1,
    SummonSecondPhase = 2,
    SpellAbility = 3,
    SpellAbilitySecondPhase = 4,
    StandardAction = 5,
    ActivateTargetedAbility = 6,
    ActivateTargetedAbilityCancellable = 7
}


/// <summary>
/// Every refusal-style member is below CanAttack (8), and every CanAttack variant is at or above
/// it. Numeric comparison against CanAttack separates the two groups, provided new members keep
/// that ordering.
/// </summary>
public enum ThreatenResult : int
{
	InvalidLane = 0,
	NotEnemy = 1,
	DefendersCantAttack = 2,
	AttackRestriction = 3,
	OutOfRange = 4,
	Lurking = 5,
	Defended = 6,
	MinionBlockingPlayer = 7,
	CanAttack = 8,
	CanAttackMinionViaAgile = 9,
	CanAttackMinionViaTridentAttack = 10,
	CanAttackMinionWithDefender = 11,
	CanAttackMinion = 12,
	CanAttackPlayer = 13,
	CanAttackPlayerViaAgile = 14,
	CanAttackPlayerViaTridentAttack = 15
}

/// <summary>
/// Owner through OpponentAlly use 1 to 4, the same numbers as the like-named TargetFlag members.
/// </summary>
public enum Relation
{
	Invalid = 0,
	Owner = 1,
	Ally = 2,
	Opponent = 3,
	OpponentAlly = 4
}

[Flags]
public enum NotificationFlag
{
	SocialLog = 1,
	Popup = 4,
	/// <summary>
	/// All is 5, which is SocialLog | Popup; no member uses the value 2.
	/// </summary>
	All = 5
}

public enum NotificationImportance
{
	Unspecified = 0,
	Min = 1,
	Low = 2,
	High = 3,
	Max = 4
}

public enum NavButtonType
{
	None = 0,
	Settings = 1,
	Back = 2
}

public enum SlugState
{
    Disabled = 0,
    Normal = 1,
    Highlighted = 2,
    Selected = 3
}

public struct Token
{
	public TokenType TokenType;
	public string Text;
	public int OffsetInText;
	public int Line;
	public int OffsetInLine;
}

public struct PlayerSurvey
{
	public bool PlayedHearthstone;
	public bool PlayedMagicTheGathering;
}

[Flags]
public enum PlayerSetupFlags
{
	Developer = 1,
	QMode = 2,
	Champion = 4
}

[Flags]
public enum PlayerDataStatusFlags
{
	GauntletInProgress = 1,
	HasNewCards = 2,
	IsGuestAccount = 4,
	IsAccountPendingVerification = 8,
	StoryGameInProgress = 16,
	BrawlGameInProgress = 32,
	DailyMissionsUnlocked = 64,
	ArenaInProgress = 128,
	PracticeGameInProgress = 256,
	PuzzleGameInProgress = 512,
	TrialsInProgress = 1024,
	HasPlayed2v2 = 2048,
	Developer = 4096,
	ExternalTester = 8192,
	QMode = 16384,
	Partner = 32768,
	Champion = 65536,
	UsedNameChange = 131072,
	/// <summary>
	/// AccountBadges is 45056, the sum of Developer (4096), ExternalTester (8192) and Partner
	/// (32768). A nonzero AND with it finds an account holding any of those three flags.
	/// </summary>
	AccountBadges = 45056,
	/// <summary>
	/// QModeAvailable is 12288, which is Developer | ExternalTester.
	/// </summary>
	QModeAvailable = 12288
}
}
