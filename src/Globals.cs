/*
 * Holds the game's shared settings as static members: resource and save paths, PlayerPrefs keys,
 * scene names, deck, hand, currency and reward limits, unlock levels, and per-tier matchmaking and
 * ranked-reward tables. Most are const, so their values are compiled into every place that reads
 * them. A few are static readonly, and the payment timeouts, SteamAppId and the RewardsScaler
 * values are plain statics that code can reassign at runtime. GlobalExt adds two extension methods
 * that sort Relation values into hostile and friendly groups.
 */
using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class Globals
	{
		/// <summary>
		/// DemoMode and Hints are static readonly rather than const, so reads of them are evaluated
		/// at runtime instead of being folded into callers at compile time.
		/// </summary>
		public static readonly bool DemoMode = false;
		public static readonly bool Hints = true;

		public const string DefaultServerAddress = "frontend.battle-server.example:5222";

		public const bool EnableSecureWebSockets = true;

		public const string WinRegistry = @"Software\Northbay Studio\Mythgard";

		public const string GameDataBackupPath = "/GameData/Backup";
		/// <summary>
		/// Placeholder {0} inserts the first argument as-is and {1:x} writes the second as
		/// lowercase hexadecimal, so the arguments ("deck", 255) give "/deck.ff.dat".
		/// </summary>
		public const string GameDataBackupNameFormat = "/{0}.{1:x}.dat";
		public const string PortraitResourcePath = "Portraits/";
		public const string CardPackResourcePath = "CardPacks/";
		public const string AreaResourcePath = "Areas/";
		public const string DefaultPlayerName = "DefaultPlayer";
		public const string DefaultCollection = "DefaultCollection";
		public const string DefaultDeckList = "DefaultDeckList";
		public const string MobFolder = "MobDecks/";
		public const string PuzzleFolder = "Puzzles/";
		public const string PreconFolder = "Decks/";

		public const string GameSetupPath = "/Setup";
		public const string MSoundResourceRoot = @"Assets/Audio/Moona/Data/MSound/";
		public const string GameSetupFileName = "GameSetup";
		public const string DraftParametersFileName = "DraftParameters";
		
		public const string LocalDataPath = "/LocalData";
		public const string GameSavePath = "/Save";
		/// <summary>
		/// Only placeholder {1} appears, so string.Format needs at least two arguments and ignores
		/// the first: ("a", "b") gives "/b.sav", while passing a single argument throws
		/// FormatException.
		/// </summary>
		public const string GameSaveFileFormat = "/{1}.sav";
		public const int GameSaveExpiryDays = 14;
		public const string LocalPlayerSavePath = "/PlayerSave";

		public const string PlayerPrefsIsStandAloneKey = "IsStandAlone";
		public const string PlayerPrefsSendClientPingsKey = "SendClientPings";

		public const string PlayerPrefsPlayerNameKey = "PlayerName";
		public const string PlayerPrefsGuestAccountIdKey = "GuestAccountId";
		public const string PlayerPrefsGuestPasswordKey = "GuestAccountPassword";
		public const string PlayerPrefsGuestLoginCountKey = "GuestLoginCount";
		public const string PlayerPrefsHasRegisteredLoggedIn = "HasRegisteredLoggedIn";

		public const string PlayerSlotsKey = "PlayerSlots";

        public const string PlayerPrefsNoHintsKey = "NoHints";
        public const string PlayerPrefsAllowAiMatchPrefix = "AllowAiMatch";
        public const string PlayerPrefsAllowPlayerMatchPrefix = "AllowPlayerMatch";
        public const string PlayerPrefsAllowMatchExpandedWindowPrefix = "AllowMatchExpandedWindow";
        public const string PlayerPrefsAllowCasualPlayersInRanked = "AllowCasualPlayersInRanked";
        public const string PlayerPrefsAllowRankedPlayersInCasual = "AllowRankedPlayersInCasual";
        public const string PlayerPrefsResolutionKey = "Resolution";
        public const string PlayerPrefsFullScreenKey = "FullScreen";
        public const string PlayerPrefsResolutionPendingKey = "ResolutionPending";
        public const string PlayerPrefsVerticalDeckEditorKey = "VerticalDeckEditor";
        public const string PlayerPrefsDisplayFeaturedDecks = "DisplayFeaturedDecks";
        public const string PlayerPrefsSmoothScrollKey = "SmoothScroll";
        public const string PlayerPrefsScreenShakeKey = "ScreenShake";
        public const string PlayerPrefsHandStyleKey = "HandStyle";
        public const string PlayerPrefsCastingArrowsKey = "CastingArrows";
        public const string PlayerPrefsDeckTrackerSortKey = "DeckTrackerSort";
            public const string PlayerPrefsDeckTrackerZoneKey = "DeckTrackerZoned";
        public const string PlayerPrefsDeckManagerSortKey = "DeckManagerSort";
        public const string PlayerPrefsDisplayCueValueGoldKey = "DisplayCueValueGold";
        public const string PlayerPrefsDisplayCueValuePacksKey = "DisplayCueValuePacks";
        public const string PlayerPrefsAlwaysShowPrestigeTextKey = "AlwaysShowPrestigeText";

		public const string CrucibleTileArt = "Crucible/Tiles/";
		
		public const string DraftDeckName = "DraftDeck";

		/// <summary>
		/// ManaLetters lines up index by index with the first six ManaTypes entries (B for blue
		/// through P for purple). "clear" at index 6 has no letter, so index 6 is out of range for
		/// ManaLetters.
		/// </summary>
		public static readonly string[] ManaTypes = {"blue", "yellow", "red", "green", "orange", "purple", "clear"};
		public static readonly char[] ManaLetters = {'B', 'Y', 'R', 'G', 'O', 'P'};

		/// <summary>
		/// Both GUIDs are built from fixed 64-bit values and are only meaningful through the data
		/// that uses them.
		/// </summary>
		public static readonly GUID NewDeckArt = new GUID(1078397659772807967ul);

		public static readonly GUID DefaultPlayerPortrait = new GUID(687893062118186754ul);

		/// <summary>
		/// These timeouts are neither const nor readonly, so any code can reassign them at runtime.
		/// </summary>
		public static TimeSpan PaymentTimeout = TimeSpan.FromSeconds(15);
		public static TimeSpan PaymentLongTimeout = TimeSpan.FromSeconds(60);

		public const string AssetBundleGameDataSfx = "gamedatasfx";
		public const string AssetBundleGameDataSfxAssignments = "gamedatasfx";
		public const string GameSettingsPrefix = "GameSettings.";

		/// <summary>
		/// Starts at 0 and, being a plain static, can be set at runtime.
		/// </summary>
		public static uint SteamAppId = 0u;

		public static readonly IID GameIid = new IID(0);
		public static readonly IID InitialIid = new IID(1000);

		public const int MinimumWindowWidth  = 640;
		public const int MinimumWindowHeight = 480;

		/// <summary>
		/// 1.3333334f is 4/3 as a float, the same ratio as the minimum window of 640 by 480.
		/// </summary>
		public const float MinimumAspectRatio = 1.3333334f;

		public const int LocalNotificationStoryId = 10;

		public const int MaxPlayerModifiers = 5;

		public const int NumLanes = 7;
		public const int NumLanes2v2 = 13;
		public const int RemovedLaneOffset = 20;

		public const int DefaultPlayerHealth = 20;
		public const int DefaultPlayerHealth2v2 = 15;
		public const int MaxEmptyDrawDamage = 1048576; //base 2^20
		public const int HandSize = 7;
		// max hand size, normal or augmented with hand size modifiers
		public const int HandSizeMax = 9;
		public const int TurnTime = 75;
		public const int TurnTime2v2 = 90;
		public const int ServerTurnTimeTolerance = 10;

		/// <summary>
		/// -1 is also what List.IndexOf and List.FindIndex return when nothing is found, so their
		/// results can be compared with this value directly.
		/// </summary>
		public const int InvalidIdx = -1;

		public static readonly int[] VanityCardBoosterChance = {38, 50, 60, 25};
		public static readonly int[] WildCardBoosterChance = {50, 50, 50, 50};

		public const int ArenaStages = 9;
		public const int ArenaMinDeckSize = 40;
		public const int StandardLegalMinDeckSize = 40;
		public const int MaxDeckSize = 200;
		public const int MaxDecksCount = 100;

		/// <summary>
		/// The maximum stored energy of 14 days is twice the 7-day cost, so a full store pays for
		/// two weekly chests.
		/// </summary>
		public static readonly TimeSpan WeeklyChestMaxEnergy = TimeSpan.FromDays(14);
		public static readonly TimeSpan WeeklyChestEnergyCost = TimeSpan.FromDays(7);
		/// <summary>
		/// Both windows are stored as whole seconds: 7 days is 604800 and 3 minutes is 180.
		/// </summary>
		public static readonly long CraftingOpsWindow = (long)TimeSpan.FromDays(7).TotalSeconds;
		public static readonly long CraftingUndoWindow = (long)TimeSpan.FromMinutes(3).TotalSeconds;
		/// <summary>
		/// The RewardsScaler values are mutable statics rather than constants. The turn bounds are
		/// 0 to 12 for wins and 6 to 12 for losses, and the minimum multipliers are 0.25 for wins
		/// and 0 for losses.
		/// </summary>
		public static int RewardsScalerMinTurnsWin = 0;
		public static int RewardsScalerMaxTurnsWin = 12;
		public static int RewardsScalerMinTurnsLoss = 6;
		public static int RewardsScalerMaxTurnsLoss = 12;
		public static float RewardsScalerMinWin = 0.25f;
		public static float RewardsScalerMinLoss = 0.00f;
		public static float RewardsScalerChallengeGame = 0.5f;

		public const float RatingScale = 0.2f;

		public const string ScenesRoot = "Assets/Scenes";
		public const string TutorialScenesRoot = "Assets/Scenes/Tutorial";

		public const string SpecialEventsPath = "SpecialEvents/";

		public const string MainMenuSceneName = "MainMenu";
		public const string MainMenu2SceneName = "MainMenu2";
		public const string ConnectingSceneName = "Connecting";
		public const string CombatSceneName = "combat";
		public const string DraftSceneName = "Draft";
		public const string DeckEditorSceneName = "DeckEditor";
		public const string CardCollectionSceneName = "CardCollection";
		public const string InitialLoadSceneName = "InitialLoad";
		public const string WorldSceneName = "World";
		public const string CrucibleSceneName = "Crucible";

        public const string PlayerPrefsTutorialLevel = "TutorialLevel";
		public const string TutorialMenuSceneName = "TutorialMenu";
		public const string TutorialSceneName = "Tutorial";
		public const string PackOpeningSceneName = "PackOpening";

		public const string PreferredSocketAddressFamilyKey = "PreferredSocketAddressFamily";
		public const string PreferredSocketAddressFamilyIpv4 = "ipv4";
		public const string PreferredSocketAddressFamilyIpv6 = "ipv6";

		/// <summary>
		/// Life of each backup, after which the backup will be swept.
		/// </summary>
		public const int BackupExpiryDays = 14;

		/// <summary>
		/// Takes three arguments: for example ("2", 1005, "Ready") produces "Player 2 [IID:1005
		/// Ready]".
		/// </summary>
		public const string PlayerDescFormat = "Player {0} [IID:{1} {2}]";

		public const uint MobCollectionCount = 9;

		/// <summary>
		/// Two star characters exist: the filled star is for card text and the ASCII asterisk is
		/// the plain-text form.
		/// </summary>
		public const char StarCharacterCardText = '★';
		public const char StarCharacter = '*';

		public const string CostManaRemaining = "CostManaRemaining";
		public const string CostGemsRemainingPrefix = "CostGemsRemaining";

		public const string ErrorInvalidClientVersion = "InvalidClientVersion";
		public const string ErrorInvalidLoginKey = "InvalidLogin";
		public const string ErrorTryAgainKey = "MainMenu_TryAgainLater";
		public const string ErrorClosedBetaAccessRequired = "ErrorClosedBetaAccessRequired";
		public const string ErrorDisabledKey = "ErrorDisabled";
		public const string ErrorInvalidUserName = "Invalid username";
		public const string OkKey = "OK";

		public const ulong MinitaurGuid = 71156249580506694UL;

		public const int NetworkSeqAckMessageFrequency = 20;
		public const int NetworkMaxBufferedReliableMessages = 1000;

		public const long PerformanceTrackerHistorySecs = 60L;
		/// <summary>
		/// The initial mark is 200 × 1024 × 1024 and the step is 10 × 1024 × 1024.
		/// </summary>
		public const long NotifyWebUsedMemoryHighwaterMarkInitial = 209715200L;
		public const long NotifyWebUsedMemoryHighwaterMarkQuantum = 10485760L;

		/// <summary>
		/// Player names must be between 2 and 15 characters long, and deck names may have up to 40.
		/// </summary>
		public const int MinPlayerNameLength = 2;
		public const int MaxPlayerNameLength = 15;
		public const int MaxDeckNameLength = 40;
		/// <summary>
		/// Allowed name characters are ASCII letters, digits, space and the listed punctuation.
		/// Period, comma, quotes and non-ASCII letters are not in the list.
		/// </summary>
		public const string NameWhitelist = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 !@#$%^&*()-_+<>?";
		/// <summary>
		/// These are the 64 characters of the standard Base64 alphabet in index order, without the
		/// '=' padding character.
		/// </summary>
		public const string B64Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

		/// <summary>
		/// With MaxGold at 50000 and a booster costing 1200 coins, a full gold balance covers at
		/// most 41 packs (50000 / 1200 ≈ 41.7).
		/// </summary>
		public const int MaxGold = 50000;
		public const int MaxEssence = 100000;
		public const int MaxPremium = 100000;
		public const int MaxEmblems = 5;
		public const int BoosterPackCoinCost = 1200;
		public const int WeeklyChestEmblemCost = 5;
		public const int SpecialBoosterChance = 200;

		public const int GoldRewardSanityCheck = 20000;
		public const int ExperienceRewardSanityCheck = 500;
		public const int MaatRewardSanityCheck = 2000;
		public const int MaxKarma = 100;
		public const int Karma2RewardSanityCheck = 50;
		public const int EssenceRewardSanityCheck = 5000;
		public const int PremiumRewardSanityCheck = 100;
		public const int SpecialBoosterSanityCheck = 100;
		public const int VanityCardBoosterSanityCheck = 10;
		public const int WildCardBoosterSanityCheck = 40;

		public const float PvpShortcutCancelBlock = 300f;

		public const int BrawlUnlockLevel = 1;
		public const int PuzzleUnlockLevel = 3;
		public const int TrialsUnlockLevel = 7;
		public const int GauntletUnlockLevel = 3;
		public const int CrucibleUnlockLevel = 5;
		public const int CasualUnlockLevel = 1;
		public const int TwoHGUnlockLevel = 4;
		public const int RankedUnlockLevel = 5;
		public const int ArenaUnlockLevel = 6;
		public const int TourneyUnlockLevel = 8;
		public const int MinimumCraftingLevel = 1;

		/// <summary>
		/// RanksPerTier and PointsPerRank multiply to 1000 points for a tier of ten ranks of 100
		/// points each.
		/// </summary>
		public const int RanksPerTier = 10;
		public const int RPBasis = 10;
		public const int PointsPerRank = 100;
		public const int QueueTimetoMatchDisallowPlayerSec = 3;
		public const int RandomBiasRP = 250;
		public const int RandomBiasMMR = 250;
		public const int FeaturedDeckBiasRP = 500;
		public const int FeaturedDeckBiasMMR = 500;
		public const int MinimumMMR = -2000;
		public const int RankedEven = 100;
		public const int MmrEven = 300;
		public const int ArenaMMRMultiplier = 150;
		public const int NewAccountBonusPool = 10800;
		public const int ChallengeLockout = 25;
		public const int LeagueCountMatchBuffer = 200;
		public const int PrevUpdateHours = 24;
		public const int LoginNotificationsWinsMinimum = 1;
		public const uint MaxFindPlayerSearchResults = 20u;
		public const int DemoModeLevel = 10;

		/// <summary>
		/// The six boundary values split the integer line into five ranges. int.MinValue and
		/// int.MaxValue at the ends make sure every MMR value falls into one of them, for example
		/// 1500 lies between 1300 and 2300.
		/// </summary>
		public static readonly int[] MmrToRankTier = {int.MinValue, 350, 1300, 2300, 4000, int.MaxValue};
		/// <summary>
		/// Each per-tier table below has exactly six entries, so all of them can be read with the
		/// same index.
		/// </summary>
		public static readonly int[] QueueTimeToMatchSec = {20, 20, 40, 60, 120, 180};
		public static readonly int[] QueueTimeToMatchAnyoneSec = {300, 300, 300, 300, 300, 300};
		public static readonly int[] MatchMakerWindowMidRP = {750, 750, 750, 750, 1250, 1500};
		public static readonly int[] MatchMakerWindowMidMMR = {750, 750, 750, 750, 1250, 1500};
		public static readonly int[] MatchMakerWindowFullRP = {1000, 1000, 1000, 1000, 1500, 2000};
		public static readonly int[] MatchMakerWindowFullMMR = {1000, 1000, 1000, 1000, 1500, 2000};
		public static readonly int[] MatchMakerWindowAnyoneRP = {5000, 5000, 5000, 5000, 5000, 5000};
		public static readonly int[] MatchMakerWindowAnyoneMMR = {5000, 5000, 5000, 5000, 5000, 5000};
		/// <summary>
		/// Index 0 is 0 in every ranked limit and reward table below, so that index never changes a
		/// player's points.
		/// </summary>
		public static readonly int[] RankedLimitRP = {0, 999, 1999, 1999, 1999, 1999};
		public static readonly int[] RankedLimitMMR = {0, 1000, 1500, 1500, 1750, 1750};
		/// <summary>
		/// The reward tables are signed point deltas. For example, at index 2 a win gives 10
		/// against AI, 30 against even, 20 against lower and 50 against higher opponents, and a
		/// loss costs 20, 15, 20 and 5 respectively.
		/// </summary>
		public static readonly int[] RankedRewardLossVsAi = {0, -3, -20, -30, -30, -30};
		public static readonly int[] RankedRewardWinVsAi = {0, 15, 10, 5, 2, 2};
		public static readonly int[] RankedRewardLossVsEven = {0, -1, -15, -30, -30, -30};
		public static readonly int[] RankedRewardWinVsEven = {0, 30, 30, 30, 30, 30};
		public static readonly int[] RankedRewardLossVsLower = {0, -1, -20, -35, -50, -50};
		public static readonly int[] RankedRewardWinVsLower = {0, 20, 20, 15, 10, 10};
		public static readonly int[] RankedRewardLossVsHigher = {0, 0, -5, -15, -20, -20};
		public static readonly int[] RankedRewardWinVsHigher = {0, 50, 50, 50, 50, 50};

		public const string InternalErrorKey = "InternalError";
		public const string NotFoundErrorKey = "ErrorNotFound";
		public const string FieldRequiredKey = "FieldRequired";
		public const string NotSupportedErrorKey = "NotSupported";
		public const string ErrorEmailInUseKey = "EmailInUse";
		public const string ErrorNameTaken = "ErrorPlayerNameInUse";
		public const string TemporarilyUnavailableErrorKey = "TemporarilyUnavailable";
		public const string CanceledKey = "Canceled";
		public const string ErrorNetwork = "NetworkError";
		public const string ErrorNetworkHttp = "NetworkErrorHttp";
		public const string ErrorInvalidDeck = "InvalidDeckGeneric";

		public const int LoginExternalAuthTokenLength = 48;

		public const string DiscordLink = "https://discord.gg/example-invite";

		/// <summary>
		/// Twelve emote categories, listed as lowercase keys.
		/// </summary>
		public static readonly string[] EmoteClasses = {"greeting", "win", "lose", "praise", "diss", "thank", "oops", "threaten", "boast", "goodgame", "playagain", "thinking"};

		/// <summary>
		/// FastTimeScale (8) and SlowTimeScale (0.125) are reciprocals, so one exactly undoes the
		/// other. SloMoTimeScale halves speed.
		/// </summary>
		public const float FastTimeScale = 8.0f;
		public const float SlowTimeScale = 0.125f;
		public const float SloMoTimeScale = 0.5f;

		public const int FeaturedDecksPerPlayer = 2;

		public const bool TournamentsEnabled = false;
	}

	/// <summary>
	/// Groups Relation values by side: Opponent and OpponentAlly count as hostile, and Owner and
	/// Ally count as friendly. Any other Relation value returns false from both methods.
	/// </summary>
	public static class GlobalExt
	{
		public static bool IsRelationHostile(this Relation relation)
		{
			return relation == Relation.Opponent || relation == Relation.OpponentAlly;
		}

		public static bool IsRelationFriendly(this Relation relation)
		{
			return relation == Relation.Owner || relation == Relation.Ally;
		}
	}
}
