/*
 * Holds game-wide tunable values as public fields with descriptions: rewards, fees, timers,
 * probabilities, crafting multipliers and text lists. Read-only properties scale the base reward
 * fields by global multipliers. Three members turn string settings into cached forms under
 * lock(this): the daily refresh time, the current card sets and the banned 1v1 cards. Each is
 * reparsed when its source string changes. GameSettingsHandleSimple holds the current
 * GameSettings, applies SettingChanged lists to it and raises OnGameSettingsChanged after
 * replacing or editing it. ClientSettings builds its instance from defaults, then a JSON file in
 * the application data folder, then command-line flags, with later sources winning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;

using BrisaTec;
using BrisaTec.Util;

using UnityEngine;

namespace BrisaTec.Ccg
{
	[Serializable]
	public class GameSettings
	{
		/// <summary>
		/// Being const, this value is fixed at compile time into any code that reads
		/// CrashReportHostDefault, unlike the CrashReportHost field it initialises.
		/// </summary>
		public const string CrashReportHostDefault = "https://www.game-portal.example";
		public string CrashReportHost = CrashReportHostDefault;
		public string Environment = "dev";

		/// <summary>
		/// The BonusRefreshTime string that was last parsed; compared with the current field so
		/// DateTime.ParseExact runs only when the setting changes.
		/// </summary>
		private string parsedBonusRefreshTime;
		/// <summary>
		/// The parsed form of BonusRefreshTime; only its hour, minute and second are read below,
		/// and its date part is ignored.
		/// </summary>
		private DateTime bonusRefreshTimeOfDay;

		/// <summary>
		/// Returns the most recent UTC moment, at or before serverTimeUtc, at which the daily
		/// refresh time of day occurred. With the default "10:00 AM": at 08:30 UTC the candidate is
		/// today 10:00, which is later, so yesterday 10:00 is returned. At 14:00 UTC today 10:00 is
		/// returned, and at exactly 10:00 the candidate is not later, so it is returned as is.
		/// </summary>
		public DateTime GetLastRewardsRefreshTime(DateTime serverTimeUtc)
		{
			// Locks this instance so the two cache fields change together across threads; the
			// card-set and banned-list properties take the same lock.
			lock (this)
			{
				try
				{
					if (BonusRefreshTime != parsedBonusRefreshTime)
					{
						parsedBonusRefreshTime = BonusRefreshTime;
						// The "h:mm tt" pattern with the invariant culture accepts values such as
						// "10:00 AM" or "9:30 PM". Any other shape throws FormatException, which
						// the catch below handles.
						bonusRefreshTimeOfDay = DateTime.ParseExact(BonusRefreshTime, "h:mm tt", CultureInfo.InvariantCulture);
					}

					// get the time of day specified by the server
					DateTime bonusRefreshTime = new DateTime(
						serverTimeUtc.Year,
						serverTimeUtc.Month,
						serverTimeUtc.Day,
						bonusRefreshTimeOfDay.Hour,
						bonusRefreshTimeOfDay.Minute,
						bonusRefreshTimeOfDay.Second,
						0,
						DateTimeKind.Utc);

					// if that time of day is in the future, then the rewards haven't been refreshed yet
					// we need to go back a day
					if (bonusRefreshTime > serverTimeUtc)
					{
						bonusRefreshTime -= TimeSpan.FromDays(1);
					}

					return bonusRefreshTime;
				}
				catch (Exception e)
				{
					// On any failure, such as a malformed BonusRefreshTime, the error is logged
					// and the result equals the input time.
					XDebug.LogError($"GetLastBonusRefreshTime({serverTimeUtc}) caught exception {e}");
					return serverTimeUtc;
				}
			}
		}

		[CBX.Config.SettingDescription("Player starting life")]
		public int DefaultPlayerHealth = 20;
		[CBX.Config.SettingDescription("Player starting life (2v2)")]
		public int DefaultPlayerHealth2v2 = 15;

		/// <summary>
		/// Each derived reward multiplies a base field by its global multiplier and rounds with
		/// Math.Round, whose default mode sends midpoints to the even neighbour. Base 50 with
		/// multiplier 1.25 gives 62.5, which becomes 62, while 1.5 gives 75. The value is
		/// recomputed on every read.
		/// </summary>
		public int VsAiExperience { get { return (int)Math.Round(VsAiExperienceBase * GlobalExperienceMultiplier); } }
		public int VsPlayerExperience { get { return (int)Math.Round(VsPlayerExperienceBase * GlobalExperienceMultiplier); } }
		public int VsPlayerExperienceLoss { get { return (int)Math.Round(VsPlayerExperienceLossBase * GlobalExperienceMultiplier); } }

		/// <summary>
		/// Maat rewards follow the same scheme with GlobalMaatMultiplier: the ranked base of 50 at
		/// multiplier 0.5 reads as 25.
		/// </summary>
		public int VsPlayerCasualMaat { get { return (int)Math.Round(VsPlayerCasualMaatBase * GlobalMaatMultiplier); } }
		public int VsPlayerRankedMaat { get { return (int)Math.Round(VsPlayerRankedMaatBase * GlobalMaatMultiplier); } }
		public int VsPlayerArenaMaat { get { return (int)Math.Round(VsPlayerArenaMaatBase * GlobalMaatMultiplier); } }
		public int VsPlayer2v2Maat { get { return (int)Math.Round(VsPlayer2v2MaatBase * GlobalMaatMultiplier); } }

		/// <summary>
		/// Gold rewards scale by GlobalGoldMultiplier: the loss base of 15 at 1.5 gives 22.5, which
		/// rounds to 22.
		/// </summary>
		public int VsAiWinGold { get { return (int)Math.Round(VsAiGoldBase * GlobalGoldMultiplier); } }
		public int VsPlayerWinGold { get { return (int)Math.Round(VsPlayerGoldBase * GlobalGoldMultiplier); } }
		public int VsPlayerLossGold { get { return (int)Math.Round(VsPlayerLossGoldBase * GlobalGoldMultiplier); } }

		/// <summary>
		/// Bonus gold uses the same multiplier as regular gold, so one setting scales both.
		/// </summary>
		public int VsAiWinBonusGold { get { return (int)Math.Round(VsAiWinBonusGoldBase * GlobalGoldMultiplier); } }
		public int VsPlayerWinBonusGold { get { return (int)Math.Round(VsPlayerWinBonusGoldBase * GlobalGoldMultiplier); } }
		public int VsPlayerLossBonusGold { get { return (int)Math.Round(VsPlayerLossBonusGoldBase * GlobalGoldMultiplier); } }

		/// <summary>
		/// Emblem probabilities are scaled without rounding or clamping: base 0.25 at multiplier
		/// 2.0 reads as 0.5.
		/// </summary>
		public double VsAiEmblemProbability { get { return VsAiEmblemProbabilityBase * GlobalEmblemMultiplier; } }
		public double VsPlayerEmblemProbability { get { return VsPlayerEmblemProbabilityBase * GlobalEmblemMultiplier; } }
		public double VsPlayerLossEmblemProbability { get { return VsPlayerLossEmblemProbabilityBase * GlobalEmblemMultiplier; } }

		[CBX.Config.SettingDescription("Diminishing returns period for maat")]
		public int MaatPeriod = 2;
		[CBX.Config.SettingDescription("Can match vs ai in ranked")]
		public bool[] RankedCanMatchVsAi = new bool[6] { true, true, true, true, false, false };
		[CBX.Config.SettingDescription("Can allow casual players in ranked")]
		public bool[] RankedCanMatchVsCasual = new bool[6] { true, true, true, true, false, false };
		[CBX.Config.SettingDescription("Has ranked floor")]
		public bool[] RankedFloor = new bool[6] { true, true, true, true, false, false };

		/// <summary>
		/// All four global multipliers default to 1.0, which makes every derived property equal to
		/// its base field.
		/// </summary>
		[CBX.Config.SettingDescription("The amount to multiply gold amounts by.")]
		public double GlobalGoldMultiplier = 1.0;
		[CBX.Config.SettingDescription("Global player experience multiplier")]
		public double GlobalExperienceMultiplier = 1.0;
		[CBX.Config.SettingDescription("Global maat multiplier")]
		public double GlobalMaatMultiplier = 1.0;
		[CBX.Config.SettingDescription("Global emblem probability multiplier")]
		public double GlobalEmblemMultiplier = 1.0;

		[CBX.Config.SettingDescription("Arena energy required for free arena")]
		public long ArenaEntryFeeEnergy = 777600;
		[CBX.Config.SettingDescription("Arena energy recovered for a complete game - winner")]
		public long ArenaEnergyStageRewardWinner = 24 * 3600;
		[CBX.Config.SettingDescription("Arena energy recovered for a complete game - loser")]
		public long ArenaEnergyStageRewardLoser = 23 * 3600;
		[CBX.Config.SettingDescription("Entry fee for arena in coin")]
		public int ArenaEntryFeeGold = 1800;
		[CBX.Config.SettingDescription("Entry fee for arena in mythril")]
		public int ArenaEntryFeeMythril = 225;
		[CBX.Config.SettingDescription("Entry fee for gauntlet")]
		public int GauntletEntryFeeGold;
		/// <summary>
		/// Read by GetLastRewardsRefreshTime, so it must fit the "h:mm tt" pattern; a 24-hour value
		/// such as "22:00" fails to parse.
		/// </summary>
		[CBX.Config.SettingDescription("Time of day (HH:MM AM/PM) in UTC to refresh players' bonus pools.")]
		public string BonusRefreshTime = "10:00 AM";
		[CBX.Config.SettingDescription("How many daily single cards are awarded each day.")]
		public int DailyWinRewards = 3;
		[CBX.Config.SettingDescription("How much coin to put in the PvE bonus pool per day.")]
		public int PveBonusPerDay = 600;
		[CBX.Config.SettingDescription("How much coin to put in the PvP bonus pool per day.")]
		public int PvpBonusPerDay = 600;

		[CBX.Config.SettingDescription("Rewards multiplier for 2v2")]
		public float TwoHGRewardsMultiplier = 1.5f;

		[CBX.Config.SettingDescription("The amount of xp earned for winning against the AI")]
		public int VsAiExperienceBase = 50;
		[CBX.Config.SettingDescription("The amount of xp earned for winning against another player")]
		public int VsPlayerExperienceBase = 150;
		[CBX.Config.SettingDescription("The amount of xp earned for losing against another player")]
		public int VsPlayerExperienceLossBase = 50;

		[CBX.Config.SettingDescription("The amount of maat rewarded vs another player in casual")]
		public int VsPlayerCasualMaatBase = 25;
		[CBX.Config.SettingDescription("The amount of maat rewarded vs another player in ranked")]
		public int VsPlayerRankedMaatBase = 50;
		[CBX.Config.SettingDescription("The amount of maat rewarded vs another player in arena")]
		public int VsPlayerArenaMaatBase = 35;
		[CBX.Config.SettingDescription("The amount of maat rewarded vs another player in 2v2")]
		public int VsPlayer2v2MaatBase = 100;

		[CBX.Config.SettingDescription("The amount of gold earned for winning against the AI")]
		public int VsAiGoldBase = 10;
		[CBX.Config.SettingDescription("The amount of gold earned for winning against another player")]
		public int VsPlayerGoldBase = 40;
		[CBX.Config.SettingDescription("The amount of gold earned for losing against another player")]
		public int VsPlayerLossGoldBase = 15;

		[CBX.Config.SettingDescription("The amount of bonus gold earned for winning against the AI")]
		public int VsAiWinBonusGoldBase = 40;
		[CBX.Config.SettingDescription("The amount of bonus gold earned for winning against another player")]
		public int VsPlayerWinBonusGoldBase = 80;
		[CBX.Config.SettingDescription("The amount of bonus gold earned for losing against another player")]
		public int VsPlayerLossBonusGoldBase = 35;

		[CBX.Config.SettingDescription("Probability to get a weekly chest seal vs an AI. [0.0-1.0]")]
		public double VsAiEmblemProbabilityBase = 0.1;
		[CBX.Config.SettingDescription("Probability to get a weekly chest seal in a win vs a player. [0.0-1.0]")]
		public double VsPlayerEmblemProbabilityBase = 0.25;
		[CBX.Config.SettingDescription("Probability to get a weekly chest seal in a loss vs a player. [0.0-1.0]")]
		public double VsPlayerLossEmblemProbabilityBase = 0.10;

		[CBX.Config.SettingDescription("Probability to get an unowned path or power vs an AI. [0.0-1.0]")]
		public double VsAiRelicProbability = 0.1;
		[CBX.Config.SettingDescription("Probability to get an unowned path or power vs a player. [0.0-1.0]")]
		public double VsPlayerRelicProbability = 0.333;

		[CBX.Config.SettingDescription("Probability to get an portrait vs an ai. [0.0-1.0]")]
		public double VsAiPortraitProbability = 0.333;
		[CBX.Config.SettingDescription("Probability to get an random portrait vs a player. [0.0-1.0]")]
		public double VsPlayerPortraitProbability = 0.1;

		[CBX.Config.SettingDescription("Probability to get a random cardback vs an ai. [0.0-1.0]")]
		public double VsAiCardbackProbability = 0.05;
		[CBX.Config.SettingDescription("Probability to get a random cardback vs a player. [0.0-1.0]")]
		public double VsPlayerCardbackProbability = 0.2;

		[CBX.Config.SettingDescription("Probability to get a daily win. [0.0-1.0]")]
		public double VsAiDailyWinProbability = 1.0;
		[CBX.Config.SettingDescription("Probability to get a daily win. [0.0-1.0]")]
		public double VsPlayerDailyWinProbability = 1.0;

		[CBX.Config.SettingDescription("Probability to get an elite mission. [0.0-1.0]")]
		public double VsAiEliteMissionProbability = 0.07;
		[CBX.Config.SettingDescription("Probability to get an elite mission. [0.0-1.0]")]
		public double VsPlayerEliteMissionProbability = 0.25;

		[CBX.Config.SettingDescription("Cooldown for elite missions in minutes")]
		public long EliteMissionCooldown = 24 * 60;

		[CBX.Config.SettingDescription("Extra coin awarded for a perfect gauntlet run.")]
		public int PerfectGauntletExtraCoin = 10;
		[CBX.Config.SettingDescription("Extra bonus coin awarded for a perfect gauntlet run.")]
		public int PerfectGauntletExtraBonusCoin = 40;

		/// <summary>
		/// Each crafting multiplier array holds four entries by default; the vanity make values
		/// fall from 8 to 2 across them.
		/// </summary>
		[CBX.Config.SettingDescription("Global crafting make multipliers.")]
		public float[] CraftingMakeMultipliers = new float[4] { 1, 1, 1, 1 };

		[CBX.Config.SettingDescription("Global crafting unmake multipliers.")]
		public float[] CraftingUnmakeMultipliers = new float[4] { 1, 1, 1, 1 };

		[CBX.Config.SettingDescription("Global crafting unmake multipliers for wild cards.")]
		public float[] CraftingUnmakeWildMultipliers = new float[4] { 2, 2, 2, 2 };

		[CBX.Config.SettingDescription("Global crafting make multipliers for vanity cards.")]
		public float[] CraftingMakeVanityMultipliers = new float[4] { 8, 6, 4, 2 };
		[CBX.Config.SettingDescription("Global crafting unmake multipliers for vanity cards.")]
		public float[] CraftingUnmakeVanityMultipliers = new float[4] { 5, 5, 5, 4 };
		[CBX.Config.SettingDescription("Global crafting upgrade multipliers for vanity cards.")]
		public float[] CraftingUpgradeVanityMultipliers = new float[4] { 1, 1, 1, 1 };

		[CBX.Config.SettingDescription("Where clients fetch gallery data from. {0} is the resolution. {1} is the card art name.")]
		public string GalleryUrlFormat = "https://www.game-portal.example/static/gallery/{0}/{1}";

		[CBX.Config.SettingDescription("How many emblems to unlock a weekly chest")]
		public int WeeklyChestEmblemCost = 5;
		/// <summary>
		/// Both weekly chest defaults come from Globals, so each new GameSettings starts from those
		/// shared values.
		/// </summary>
		[CBX.Config.SettingDescription("How much energy the player can store")]
		public TimeSpan WeeklyChestMaxEnergy = Globals.WeeklyChestMaxEnergy;
		[CBX.Config.SettingDescription("How much energy it costs to open a chest")]
		public TimeSpan WeeklyChestEnergyCost = Globals.WeeklyChestEnergyCost;

		[CBX.Config.SettingDescription("The server's OAuth client id for logging in with google most platforms")]
		public string LoginWithGoogleServerClientOAuthId = "YOUR_GOOGLE_OAUTH_CLIENT_ID";
		[CBX.Config.SettingDescription("The server's OAuth client id for logging in with google on android")]
		public string LoginWithGoogleOnAndroidServerClientOAuthId = "YOUR_GOOGLE_OAUTH_CLIENT_ID";

		[CBX.Config.SettingDescription("Password minimum score. 0 # too guessable: risky password. (guesses < 10^3), 1 # very guessable: protection from throttled online attacks. (guesses < 10^6),  2 # somewhat guessable: protection from unthrottled online attacks. (guesses < 10^8), 3 # safely unguessable: moderate protection from offline slow-hash scenario. (guesses < 10^10), 4 # very unguessable: strong protection from offline slow-hash scenario. (guesses >= 10^10)")]
		public int PasswordStrengthScoreMinimum = 2;

		[CBX.Config.SettingDescription("Twitch overlay oauth client id")]
		public string TwitchOverlayOAuthClientId = "YOUR_TWITCH_CLIENT_ID";
		[CBX.Config.SettingDescription("Twitch overlay oauth client id")]
		public string TwitchOverlayPubSubUrlBase = "https://api.twitch.tv";

		[CBX.Config.SettingDescription("The patch highlight news URL. e.g. /permalink/patch-notes-v0-12-1")]
		public string PatchHighlightUrl = "/News";

		[CBX.Config.SettingDescription("The amount of accumulated disconnected time that must pass before player auto-conceded.")]
		public TimeSpan DisconnectedGracePeriod = TimeSpan.FromSeconds(90);
		[CBX.Config.SettingDescription("The max amount of disconnected grace time that a player can accumulate.")]
		public TimeSpan DisconnectedGraceTimeMax = TimeSpan.FromSeconds(180);
		[CBX.Config.SettingDescription("The amount of disconnected grace time that the player accumulates per turn.")]
		public TimeSpan DisconnectedGraceBonusPerTurn = TimeSpan.FromSeconds(10);
		[CBX.Config.SettingDescription("The max allowed amount of grace time that the end turn timer is paused when a player is disconnected.")]
		public TimeSpan DisconnectedEndTurnPauseTimeMax = TimeSpan.FromSeconds(10);

		[CBX.Config.SettingDescription("The max amount of bonus time that can be earned per turn.")]
		public TimeSpan EndTurnTimePerTurnBonusMax = TimeSpan.FromSeconds(10);
		[CBX.Config.SettingDescription("Maximum end turn time that can be banked as a multiplier of the game's TurnTime.")]
		public float EndTurnTimeBankMultiplier = 1.00f;

		[CBX.Config.SettingDescription("How much time a player has to make a decision when it is not their turn.")]
		public TimeSpan OutOfTurnDecisionTimeLimit = TimeSpan.FromSeconds(20);

		[CBX.Config.SettingDescription("Is Q-mode enabled.")]
		public bool QModeEnabled = true;

		[CBX.Config.SettingDescription("1 in N Chance to upgrade partner cards to prestige")]
		public int PartnerUpgrade = 3;

		[CBX.Config.SettingDescription("The base url to fetch game data.")]
		public string GameDataUrlBase = @"https://www.game-portal.example/static/gamedata/tc";

		[CBX.Config.SettingDescription("True if the sever and client and update game data live.")]
		public bool RemoteGameDataEnabled;

		[CBX.Config.SettingDescription("Client events budget to send server, per minute")]
		public int ClientEventThrottle = 60;

		/// <summary>
		/// Kept as one raw string; this class does no splitting of it.
		/// </summary>
		[CBX.Config.SettingDescription("Match types that can be disabled server side. Separate by white space.")]
		public string DisabledGameModes;

		[CBX.Config.SettingDescription("A message to display to users while they log in")]
		public string LoginAlert;

		[CBX.Config.SettingDescription("Displays to users after they've logged into game.")]
		public string ServerAnnouncementTitle;
		[CBX.Config.SettingDescription("Displays to users after they've logged into game.")]
		[DisplayAsTextArea]
		public string ServerAnnouncementText;

		/// <summary>
		/// Lines are tab-separated. The default holds two adjacent tabs, giving an empty field, and
		/// how that is read is up to CardSetData.ParseGameSetting.
		/// </summary>
		[CBX.Config.SettingDescription("The current card sets. CardSet NotBefore NotAfter. Date in ISO 8601 notation (yyyy-mm-ddThh:mm:ss)")]
		[DisplayAsTextArea]
		public string CurrentCardSets = "Core\t2010-01-01T00:00:00\t\t3000-01-01T00:00:00";

		/// <summary>
		/// The cached parse of CurrentCardSets; on change this same set instance is cleared and
		/// refilled, not replaced.
		/// </summary>
		private readonly HashSet<CardSetData> currentCardSetData = new();
		/// <summary>
		/// Null at first, so the first read parses, unless CurrentCardSets is also null, in which
		/// case the empty set is returned.
		/// </summary>
		private string currentCardSetDataCachedStr;
		/// <summary>
		/// Returns the cached set, rebuilding it under lock(this) when CurrentCardSets differs from
		/// the last parsed string. Callers receive the shared instance itself, so a later rebuild
		/// also changes sets already handed out.
		/// </summary>
		public HashSet<CardSetData> CurrentCardSetData
		{
			get
			{
				lock (this)
				{
					// String != compares contents, so assigning an equal string does not trigger a
					// rebuild.
					if (currentCardSetDataCachedStr != CurrentCardSets)
					{
						currentCardSetDataCachedStr = CurrentCardSets;
						currentCardSetData.Clear();
						// Parsed entries go through HashSet.Add, so entries equal under
						// CardSetData's equality collapse to one.
						foreach (var cardSetData in CardSetData.ParseGameSetting(currentCardSetDataCachedStr))
						{
							currentCardSetData.Add(cardSetData);
						}
					}

					return currentCardSetData;
				}
			}
		}

		[CBX.Config.SettingDescription("Banned cards in 1v1 queue, one card per line")]
		[DisplayAsTextArea]
		public string Banned1v1 = "";

		/// <summary>
		/// GUIDs of banned 1v1 cards; as with the card-set cache, one instance is reused and
		/// returned to every caller.
		/// </summary>
		private readonly HashSet<GUID> currentBanned1v1 = new();
		/// <summary>
		/// The Banned1v1 string the set was last cleared for.
		/// </summary>
		private string currentBanned1v1CachedStr;

		[CBX.Config.SettingDescription("The chat filter black list")]
		[DisplayAsTextArea]
		public string ChatFilterBlacklist;

		[CBX.Config.SettingDescription("The chat filter white list")]
		[DisplayAsTextArea]
		public string ChatFilterWhitelist;

		/// <summary>
		/// Splits Banned1v1 on '\n' and resolves each non-empty name to a GUID through the
		/// CardDatabase singleton. The set is cleared only when Banned1v1 changes, but the list is
		/// walked on every read; HashSet.Add ignores GUIDs already present, so repeated reads add
		/// no duplicates.
		/// </summary>
		public HashSet<GUID> CurrentBanned1v1
		{
			get
			{
				lock (this)
				{
					if (currentBanned1v1CachedStr != Banned1v1)
					{
						currentBanned1v1CachedStr = Banned1v1;
						currentBanned1v1.Clear();
					}

					var index = 0;
					while (index < currentBanned1v1CachedStr.Length)
					{
						var cardName = Util.XString.ReadToDelimiter(null, currentBanned1v1CachedStr, '\n', ref index);
						if (cardName == null)
						{
							break;
						}

						if (cardName == "")
						{
							continue;
						}

						// A name that resolves to GUID.Invalid is logged and dropped, and the rest
						// of the list stays in effect.
						var guid = Util.MTSingleton<CardDatabase>.Instance.GetCardGuidFromImport(cardName);
						if (guid == GUID.Invalid)
						{
							XDebug.Log("GameSettings error processing Banned1v1 list:" + cardName);
						}
						else
						{
							currentBanned1v1.Add(guid);
						}
					}
				}

				return currentBanned1v1;
			}
		}

		[CBX.Config.SettingDescription("The hash of the string table.")]
		public string English_US_StringTableHash;
		[CBX.Config.SettingDescription("The hash of the world string table.")]
		public string English_US_WorldStringsHash;
		[CBX.Config.SettingDescription("The hash of the server string table.")]
		public string English_US_ServerStringsHash;
	}

	/// <summary>
	/// Holds one GameSettings reference and notifies subscribers whenever it is replaced or edited
	/// through ApplyChanges.
	/// </summary>
	public class GameSettingsHandleSimple : IGameSettingsHandle
	{
		public GameSettings GameSettings
		{
			get
			{
				return gameSettings;
			}
			set
			{
				// This is a reference comparison: assigning the instance already held raises no
				// event, even if its contents were edited in place.
				if (!ReferenceEquals(gameSettings, value))
				{
					gameSettings = value;

					// A replacement is announced as one Reset change with an empty path, standing
					// for the whole object rather than single fields.
					var changes = new List<SettingChanged> { SettingChanged.Reset(string.Empty) };
					OnGameSettingsChanged?.Invoke(this, new SettingsChangedArgs(changes));
				}
			}
		}

		public GameSettingsHandleSimple(ILog log)
		{
			Log = log;
		}

		/// <summary>
		/// Runs only when Log.Verify accepts changes != null. It applies each change in list order,
		/// then raises OnGameSettingsChanged once with the same list; an empty list still raises
		/// the event.
		/// </summary>
		public void ApplyChanges(List<SettingChanged> changes)
		{
			// caller passes in a list of SettingChanged (path, value) objects,
			// the apply changes union's the value to the member currently contained in the passed GameSettings
			if (Log.Verify(changes != null))
			{
				foreach (SettingChanged change in changes)
				{
					// Changes mutate the object already held, so the reference stays the same and
					// the setter's Reset event is not raised.
					change.Apply(Log, gameSettings);
				}

				// let listeners know of the change
				OnGameSettingsChanged?.Invoke(this, new SettingsChangedArgs(changes));
			}
		}

		public event EventHandler<SettingsChangedArgs> OnGameSettingsChanged;

		private readonly ILog Log;
		/// <summary>
		/// Null until the GameSettings setter runs; ApplyChanges passes whatever is held here to
		/// SettingChanged.Apply.
		/// </summary>
		private GameSettings gameSettings;
	}

	/// <summary>
	/// Per-client settings whose values Init assembles from defaults, an optional JSON file and
	/// command-line flags.
	/// </summary>
	public class ClientSettings : Util.MTSingleton<ClientSettings>, Util.ISingleton
	{
		public string SiteConfigUrl = "https://www.game-portal.example/SiteConfig";
		public string StreamingAssetsFallback;
		public long ConnectTimeoutMs = 10000;
		public string Environment;
		public bool IsTestFlight;

		/// <summary>
		/// Builds and returns a new instance rather than filling this one.
		/// </summary>
		public Util.ISingleton Init()
		{
			// Init our member fields with default values first.
			var instance = new ClientSettings();

			string str = null;
			// The file is looked for directly under Application.dataPath; a missing or empty file
			// leaves the field defaults in place.
			string clientSettingsPath = Util.FileSystem.PathCombine(Application.dataPath, "ClientSettings.txt");
			if (Util.FileSystem.FileExists(clientSettingsPath))
			{
				str = Util.FileSystem.ReadAllText(clientSettingsPath);
			}

			if (!string.IsNullOrEmpty(str))
			{
				XDebug.Log<string>("Client settings read from: {0}", clientSettingsPath);

				// Json.Parse writes its result into instance through the out parameter, so on
				// success the parsed object replaces the default one built above.
				if (!Util.Json.Parse(str, out instance, out string error))
				{
					XDebug.LogError<string>("Failed to parse client settings: {0}", error);
				}
			}
			else
			{
				XDebug.Log<string>("No client settings found at {0}", clientSettingsPath);
			}

			// Apply potential overrides from the command line args:
			var args = System.Environment.GetCommandLineArgs();
			// Command-line pairs such as "-ConnectTimeoutMs 5000" override fields after the file
			// is read; field names match without regard to case.
			if (args != null)
			{
				// Only public fields are returned, so private members cannot be set from the
				// command line.
				var fields = typeof(ClientSettings).GetFields();

				for (var i = 0; i < args.Length; ++i)
				{
					foreach (var field in fields)
					{
						if (Util.XString.EqualsIgnoreCase(args[i], "-" + field.Name))
						{
							// On a match, the next argument is taken as the value, and the outer
							// loop's ++i then moves past it. A flag in last position has no value
							// and changes nothing.
							++i;
							if (i < args.Length)
							{
								var str2 = args[i];

								Type t = field.FieldType;
								// Starts as the raw string so string fields are assigned as is;
								// the chain below replaces it with a parsed number when the field
								// type matches.
								object value = str2;

								// The || chain stops at the first TryParseIfType that succeeds.
								// Only string and these numeric types are ever assigned, so a
								// field of any other type, such as bool, stays as it was. A value
								// that fails to parse also leaves the field unchanged, and the
								// numeric TryParse overloads used here follow the current culture.
								if ((t == typeof(string)) ||

									TryParseIfType<byte>(byte.TryParse, t, str2,
										out value) ||
									TryParseIfType<sbyte>(sbyte.TryParse, t, str2,
										out value) ||
									TryParseIfType<short>(short.TryParse, t, str2,
										out value) ||
									TryParseIfType<ushort>(ushort.TryParse, t, str2,
										out value) ||
									TryParseIfType<int>(int.TryParse, t, str2,
										out value) ||
									TryParseIfType<uint>(uint.TryParse, t, str2,
										out value) ||
									TryParseIfType<long>(long.TryParse, t, str2,
										out value) ||
									TryParseIfType<ulong>(ulong.TryParse, t, str2,
										out value) ||
									TryParseIfType<float>(float.TryParse, t, str2,
										out value) ||
									TryParseIfType<double>(double.TryParse, t, str2,
										out value) ||
									TryParseIfType<decimal>(decimal.TryParse, t,
										str2,
										out value)
									)
								{
									field.SetValue(instance, value);
								}
							}
							// Once a field name matches, no further fields are compared for this
							// argument.
							break;
						}
					}
				}
			}

			return instance;
		}

		/// <summary>
		/// Matches the shape of the built-in TryParse(string, out T) methods, so they can be passed
		/// as method groups.
		/// </summary>
		private delegate bool TryParseDelegate<T>(string str, out T value);

		/// <summary>
		/// Returns true, with the parsed value boxed in obj, only when type is exactly T and the
		/// parse succeeds. A different type returns false silently, while a matching type that
		/// fails to parse logs a warning first. obj is null whenever false is returned.
		/// </summary>
		private static bool TryParseIfType<T>(TryParseDelegate<T> tryParse, Type type, string str, out object obj)
		{
			obj = null;

			if (type == typeof(T))
			{
				if (tryParse(str, out T value))
				{
					obj = value;
					return true;
				}
				else
				{
					XDebug.LogWarning($"Failed to parse {str} as {typeof(T)}");
				}
			}

			return false;
		}
	}
}
