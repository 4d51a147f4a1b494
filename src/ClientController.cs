/*
 * Holds the client's session state for a card game and exposes it to the rest of the client. Most
 * properties pass straight through to playerData; the setters for in-progress modes also copy the
 * value into LocalPlayerSave when one exists, so the two stores stay in step. Display and
 * matchmaking preferences are kept in PlayerPrefs; when a matchmaking setter changes a value while
 * the player is queued for that match type, updated preferences are pushed to the server. Outgoing
 * messages go through Send, which puts them in a reliable buffer while logged in or reconnecting
 * and holds them back from the wire during a reconnect. refreshDailyRewards keeps rescheduling
 * itself with Invoke so daily bonus counters reset at each daily boundary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Threading;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Purchasing;
using Object = UnityEngine.Object;
using Random = System.Random;
using Task = System.Threading.Tasks.Task;

namespace BrisaTec.Ccg
{
    [Serializable]
    public partial class ClientController : GlobalSingleton<ClientController>
    {
        private const string LoginOnDiskKey = "LoginOnDisk";

        private const string LoginOnDiskFile = "/LoginOnDisk.dat";

        private const string ServerAddressKey = "ServerAddress";

        private const string LoginInfoKey = "LoginInfo";

        private const Int64 ReconnectExpiry = 120000;

        private const string ClosedCaptionKey = "ClosedCaption";

        public const ulong kInvalidToken = 0; // response tokens start at 1

        private ulong ReconnectToken;
        /// <summary>
        /// Set in Start; until then it is null and never equals Thread.CurrentThread, so
        /// IsMainThread reads false on every thread.
        /// </summary>
        private static Thread MainThread;

        private ConnectionState connectionState;

        public bool IsMobile
        {
            get { return false; }
        }

        public string ServerAddress { get; private set; }

        public bool RememberMe { get; set; }

        public ConnectionState ConnectionState
        {
            get { return connectionState; }
            // Assigning the current value returns early, so ConnectionStateChangedEvent fires only
            // on a real transition, with the new state as the first argument and the old state as
            // the second.
            private set
            {
                if (value == connectionState)
                    return;

                var oldValue = connectionState;
                connectionState = value;
                if (ConnectionStateChangedEvent != null)
                {
                    ConnectionStateChangedEvent.Invoke(value, oldValue);
                }
            }
        }

        public event Action<ConnectionState, ConnectionState> ConnectionStateChangedEvent;

        private bool isHelloResponseReceived;


        /// <summary>
        /// IsInGame needs this to be InGame and the client to be logged in; ClearGameId puts it
        /// back to Idle, but SetGameId leaves it unchanged.
        /// </summary>
        private GameState gameState = GameState.Idle;

        public Action OnDisconnect;
        public Action<ReconnectResponseMessage> OnReconnectSuccess;
        public Action<string> OnReconnectFailed;

        private CrucibleState crucibleState;
        
        public SRewardsController StandAloneRewardsController;

        private bool initialized = false;

        public long ApplicationResumeTime;
        public long ApplicationPauseTime;
        public long LastReportedPlayerCount;

        private static bool applicationInitialized;

        public int GameSyncCounter { get; private set; }

        public int PuzzleStartTurn { get; set; }

        public bool HasStartedStory001ImmediatelyOnLogin { get; set; }

        /// <summary>
        /// Kept out of serialization even though the class is marked Serializable; every mirroring
        /// setter below reads it through LocalPlayerSave.
        /// </summary>
        [NonSerialized]
        private PlayerSaveData localPlayerSave;

        private LoginParameters loginParams;

        public SStoreWeeklyChest SStoreWeeklyChest { get; private set; }
        
        public HashSet<MatchType> DisabledMatchTypes { get; private set; }

        private string disabledMatchTypeStr;

        private UnityEngine.Coroutine TryCancelLocalNotificationCoroutine;

        private SceneNode currentScene;

        public SceneNode CurrentScene { get { return currentScene; } }

        public ChatFilter ChatFilter { get; private set; }
        public PaymentHandler PaymentHandler { get; private set; }
        /// <summary>
        /// Reads null when no settings handle exists, so callers such as refreshDailyRewards depend
        /// on the handle being set before they run.
        /// </summary>
        public GameSettings GameSettings { get { return GameSettingsHandle == null ? null : GameSettingsHandle.GameSettings; } }
        
        private GameSettingsHandleSimple GameSettingsHandleInternal;
        
        public IGameSettingsHandle GameSettingsHandle { get { return GameSettingsHandleInternal; } }
        public TimeSpan ServerTimeDelta { get; private set; }
        /// <summary>
        /// Adds the server offset to local UTC; for example, local 12:00:00 with a delta of +5
        /// seconds gives a server time of 12:00:05.
        /// </summary>
        public DateTime ServerTimeUtc { get { return DateTime.UtcNow + ServerTimeDelta; } }
        public PlayerData PlayerData { get { return playerData; } }
        /// <summary>
        /// These accessors dereference playerData without a null check, unlike the Has* and
        /// InProgress* members, so they are only valid once player data has been assigned.
        /// </summary>
        public DBID AccountId { get { return playerData.AccountId; } }
        public string PlayerName { get { return playerData.Name; } }
        public GUID Portrait { get { return playerData.Portrait; } }
        public GameDifficulty Difficulty { get { return playerData.Difficulty; } }
        public int PlayerLevel { get { return playerData.Level; } set { playerData.Level = value; } }
        public int Experience { get { return playerData.Experience; } set { playerData.Experience = value; } }
        public int Maat { get { return playerData.Maat; } set { playerData.Maat = value; } }
        /// <summary>
        /// Derives an index from the Maat value through WorldDatabase rather than storing it, so it
        /// always follows the current Maat.
        /// </summary>
        public int MaatIndex { get { return WorldDatabase.Instance.GetPlayerMaatIndex(playerData.Maat); } }

        public Ranking Ranking { get { return playerData.Ranking; } }

        private UnityEngine.Coroutine updateActivityCoroutine;

        public event EventHandler RankingUpdated;

        public int Gold { get { return playerData.Gold; } }
        public int Mythril { get { return playerData.Premium; } }
        public int Essence { get { return playerData.Essence; } }

        /// <summary>
        /// A level of 0 is taken to mean no player data has been loaded; playerData itself must
        /// still be non-null for this to be read.
        /// </summary>
        public bool HasPlayerData
        {
            get { return playerData.Level != 0; }
        }

        public bool HasCollection
        {
            get { return playerData.Collection != null; }
        }

        public CardCollection Collection
        {
            get { return playerData.Collection; }
        }

        public int CardsInCollection { get { return playerData.CardsInCollection; } }

        public bool HasDecklist
        {
            get { return playerData.DeckList != null; }
        }

        public List<DeckDigest> DeckDigests
        {
            get { return playerData.GetDeckDigests(); }
        }

        public DeckDigest EquippedDigest
        {
            get { return playerData.EquippedDigest; }
        }

        public DeckList DeckList
        {
            get { return playerData.DeckList; }
        }

        public DBID LastEditedDeck { get; set; }

        /// <summary>
        /// Both relic members use the null-conditional operator, so they read false and null
        /// instead of throwing when playerData is null.
        /// </summary>
        public bool HasRelics { get { return playerData?.PlayerModifiers != null; } }

        public HashSet<GUID> UnlockedRelics { get { return playerData?.PlayerModifiers; } }

        public Deck GetDeck(DBID deckId)
        {
            return playerData.GetDeck(deckId);
        }

        public GUID LoginNotificationGuid;

        public bool HasInventory
        {
            get { return playerData.Inventory != null; }
        }

        public Inventory Inventory
        {
            get { return playerData.Inventory; }
        }

        public bool HasMissionState
        {
            get { return playerData != null && playerData.Missions != null; }
        }

        public MissionState MissionState
        {
            get { return playerData.Missions; }
        }

        public bool HasGauntletState
        {
            get { return playerData != null && playerData.GauntletState != null; }
        }

        /// <summary>
        /// The flag lives in playerData's status flags; the setter goes through SetPlayerDataFlag
        /// so the local save gets the same flag.
        /// </summary>
        public bool GauntletInProgress
        {
            get
            {
                return playerData != null && playerData.GetFlag(PlayerDataStatusFlags.GauntletInProgress);
            }
            set
            {
                SetPlayerDataFlag(PlayerDataStatusFlags.GauntletInProgress, value);
            }
        }

        public GauntletState GauntletState
        {
            get { return playerData.GauntletState; }
            set
            {
                // playerData is written first and the local save copy only when a save exists, so
                // with no save the state is held in memory only.
                playerData.GauntletState = value;
                if (LocalPlayerSave != null)
                {
                    LocalPlayerSave.GauntletState = value;
                }
            }
        }

        private Queue<GameActionMessage_FeCl> pregameActionQueue;

        public bool HasArenaState
        {
            get { return playerData != null && playerData.ArenaState != null; }
        }

        public bool ArenaInProgress
        {
            get
            {
                return playerData != null && playerData.GetFlag(PlayerDataStatusFlags.ArenaInProgress);
            }
            set
            {
                SetPlayerDataFlag(PlayerDataStatusFlags.ArenaInProgress, value);
            }
        }

        public ArenaState ArenaState
        {
            get { return playerData.ArenaState; }
            set
            {
                playerData.ArenaState = value;
                if (LocalPlayerSave != null)
                {
                    LocalPlayerSave.ArenaState = value;
                }
            }
        }

        public bool HasTrialsState
        {
            get { return playerData != null && playerData.Trials != null; }
        }

        public bool TrialsInProgress
        {
            get
            {
                return playerData != null && playerData.GetFlag(PlayerDataStatusFlags.TrialsInProgress);
            }
            set
            {
                SetPlayerDataFlag(PlayerDataStatusFlags.TrialsInProgress, value);
            }
        }

        public Trials Trials
        {
            get { return playerData.Trials; }
            set
            {
                playerData.Trials = value;
                if (LocalPlayerSave != null)
                {
                    LocalPlayerSave.Trials = value;
                }
            }            
        }

        public bool PuzzleGameInProgress
        {
            get
            {
                return playerData != null && playerData.GetFlag(PlayerDataStatusFlags.PuzzleGameInProgress);
            }
            set
            {
                SetPlayerDataFlag(PlayerDataStatusFlags.PuzzleGameInProgress, value);
            }
        }

        public bool StoryGameInProgress
        {
            get
            {
                return playerData != null && playerData.GetFlag(PlayerDataStatusFlags.StoryGameInProgress);
            }
            set
            {
                SetPlayerDataFlag(PlayerDataStatusFlags.StoryGameInProgress, value);
            }
        }

        public bool BrawlGameInProgress
        {
            get
            {
                return playerData != null && playerData.GetFlag(PlayerDataStatusFlags.BrawlGameInProgress);
            }
            set
            {
                SetPlayerDataFlag(PlayerDataStatusFlags.BrawlGameInProgress, value);
            }
        }

        public SGame SavedGameState
        {
            get { return playerData.SavedGameState; }
            // The chained assignment runs right to left: LocalPlayerSave is written first, so
            // LocalPlayerSave must be non-null here, and if it is null playerData is left
            // unchanged.
            set { playerData.SavedGameState = LocalPlayerSave.SavedGameState = value; }
        }

        public SGame SavedPuzzleState
        {
            get { return playerData.SavedPuzzleState; }
            set { playerData.SavedPuzzleState = LocalPlayerSave.SavedPuzzleState = value; }
        }

        public GameHistory SavedGameHistory
        {
            get { return playerData.SavedGameHistory; }
            set { playerData.SavedGameHistory = LocalPlayerSave.SavedGameHistory = value; }
        }

        public bool HasDailyMissionCollection { get { return DailyMissionCollection != null; } }

        public CDailyMissionCollection DailyMissionCollection { get; set; }

        public CAchievementCollection AchievementCollection { get; set; }

        public ClientSocial Social { get; private set; }

        /// <summary>
        /// Returns GUID.Invalid instead of throwing when no player data exists, so it is safe to
        /// read before login.
        /// </summary>
        public GUID InProgressGuid
        {
            get
            {
                if (playerData == null)
                {
                    return GUID.Invalid;
                }

                return playerData.InProgressGuid;
            }
        }

        public GUID InProgressPuzzleGuid
        {
            get
            {
                if (playerData == null)
                {
                    return GUID.Invalid;
                }

                return playerData.InProgressPuzzleGuid;
            }
        }

        public string LoginAlert { get; private set; }

        public event EventHandler LoginAlertChanged;

        public TitleTextPair ServerAnnouncement { get; private set; }

        public event EventHandler ServerAnnouncementChanged;

        public MatchHistory MatchHistory { get { return playerData.MatchHistory; } }

        public Dictionary<Int32, UInt64> PuzzleProgress { get { return playerData.PuzzleProgress; } }

        public BitSet ClaimedLevelRewards { get { return playerData.ClaimedLevelRewards; } }
        public BitSet ClaimedMaatRewards { get { return playerData.ClaimedMaatRewards; } }

        public uint LastViewedDailyMissions { get; set; }

        public Rng CreateRng()
        {
            return new Rng(Rng.GenerateUint(100000));
        }

        public SHints SHints { get { return playerData.Hints; } }

        public float LookingForMatchTime { get; set; }

        public DBID PracticeDeckId
        {
            get { return playerData.PracticeDeckId; }
            set { playerData.PracticeDeckId = value; }
        }

        public EPanel CurrentPanel
        {
            get 
            {
                // An empty panel stack counts as being on the main panel.
                return this.PanelStack.Empty ? EPanel.Main : this.PanelStack.Top;
            }
        }
        
        public event EventHandler GuestAccountRegistrationStatusChanged;
        
        public static IPlayerData IPlayerData
        {
            get { return Instance.PlayerData; }
        }

        public static IServerSettings IServerSettings
        {
            get { return StandaloneSettingsHandle.Instance.ServerSettings; }
        }

        public static bool HasApplicationQuit { get; private set; }

        public static bool IsMainThread
        {
            get { return Thread.CurrentThread == MainThread; }
        }

        /// <summary>
        /// Unity calls Start on the main thread, which is why the thread captured here serves as
        /// the reference for IsMainThread.
        /// </summary>
        private void Start()
        {
            MainThread = Thread.CurrentThread;
        }

        /// <summary>
        /// A new ClientServerPlayer is built on every read, so two reads never return the same
        /// object.
        /// </summary>
        public static IServerPlayer ServerPlayer
        {
            get { return new ClientServerPlayer(); }
        }

        public PlayerDigest PlayerDigest
        {
            get
            {
                return new PlayerDigest(AccountId, PlayerName, Portrait);
            }
        }

        public bool IsGuestModeAvailable
        {
            get
            {
                // Guest mode is offered only when a guest account id is stored and no registered
                // login has been recorded on this device.
                return !string.IsNullOrEmpty(PlayerPrefs.GetString("GuestAccountId")) && !HasRegisteredLoggedIn;
            }
        }

        /// <summary>
        /// Only the presence of the key is tested, so its stored value does not matter; setting
        /// false deletes the key rather than writing 0.
        /// </summary>
        public bool HasRegisteredLoggedIn
        {
            get { return PlayerPrefs.HasKey("HasRegisteredLoggedIn"); }
            set
            {
                if (value)
                {
                    PlayerPrefs.SetInt("HasRegisteredLoggedIn", 1);
                }
				else
                {
	                PlayerPrefs.DeleteKey("HasRegisteredLoggedIn");
                }
            }
        }

        /// <summary>
        /// Writes the flag into playerData and, when a local save exists, into the save as well;
        /// value defaults to true, so a call with only the flag sets it.
        /// </summary>
        public void SetPlayerDataFlag(PlayerDataStatusFlags flag, bool value = true)
        {
            playerData.SetFlag(flag, value);
            if (LocalPlayerSave != null)
            {
                LocalPlayerSave.SetFlag(flag, value);
            }
        }

        public int DisplayCueValueGold
        {
            get { return PlayerPrefs.GetInt("DisplayCueValueGold", 0); }
            set { PlayerPrefs.SetInt("DisplayCueValueGold", value); }
        }

        public int DisplayCueValuePacks
        {
            get { return PlayerPrefs.GetInt("DisplayCueValuePacks", 0); }
            set { PlayerPrefs.SetInt("DisplayCueValuePacks", value); }
        }

        public bool IsHintsEnabled
        {
            get { return (PlayerPrefs.GetInt("NoHints", 0) == 0); }
            set { PlayerPrefs.SetInt("NoHints", value ? 1 : 0); }
        }

        public DeckManager.DeckSortMode DeckManagerSort
        {
            get
            {
                var output = DeckManager.DeckSortMode.LastPlayed;
                // The sort mode is stored as the enum name; a missing or unparseable string falls
                // back to LastPlayed.
                return System.Enum.TryParse(PlayerPrefs.GetString("DeckManagerSort"), out output) ? output : DeckManager.DeckSortMode.LastPlayed;
            }
            set { PlayerPrefs.SetString("DeckManagerSort", value.ToString()); }
        }

        /// <summary>
        /// Each of these toggles is stored as 1 or 0, and the second argument to GetInt is the
        /// value used when the key has never been written, so these default to on.
        /// </summary>
        public bool VerticalDeckEditor
        {
            get { return PlayerPrefs.GetInt("VerticalDeckEditor", 1) == 1; }
            set { PlayerPrefs.SetInt("VerticalDeckEditor", value ? 1 : 0); }
        }

        public bool DisplayFeaturedDecks
        {
            get { return PlayerPrefs.GetInt("DisplayFeaturedDecks", 1) == 1; }
            set { PlayerPrefs.SetInt("DisplayFeaturedDecks", value ? 1 : 0); }
        }

        public bool SmoothScroll
        {
            get { return PlayerPrefs.GetInt("SmoothScroll", 1) == 1; }
            set { PlayerPrefs.SetInt("SmoothScroll", value ? 1 : 0); }
        }

        public bool ScreenShake
        {
            get { return PlayerPrefs.GetInt("ScreenShake", 1) == 1; }
            set { PlayerPrefs.SetInt("ScreenShake", value ? 1 : 0); }
        }

        /// <summary>
        /// This one defaults to off, because the fallback value 0 is not equal to 1.
        /// </summary>
        public bool AlwaysShowPrestigeText
        {
            get { return PlayerPrefs.GetInt("AlwaysShowPrestigeText", 0) == 1; }
            set { PlayerPrefs.SetInt("AlwaysShowPrestigeText", value ? 1 : 0); }
        }

        /// <summary>
        /// Stored under the HandStyle key; the default of 1 means the hand is auto-arranged.
        /// </summary>
        public bool AutoArrangeHand
        {
            get { return PlayerPrefs.GetInt("HandStyle", 1) == 1; }
            set { PlayerPrefs.SetInt("HandStyle", value ? 1 : 0); }
        }

        /// <summary>
        /// Unlike the PlayerPrefs toggles, this is kept in the player's UserSettings; it reads
        /// false when player data or settings are missing, and the setter writes only when the
        /// Verify condition holds.
        /// </summary>
        public bool DisableAutoDeckPrestigeUpgrade
        {
            get { return PlayerData?.UserSettings?.DisableAutoDeckPrestigeUpgrade ?? false; }
            set
            {
                if (XDebug.Verify(PlayerData != null && PlayerData.UserSettings != null))
                    PlayerData.UserSettings.DisableAutoDeckPrestigeUpgrade = value;
            }
        }

        public int PrivacySetting
        {
            // Reads 0 when player data or its UserSettings are absent.
            get { return PlayerData?.UserSettings?.PrivacySetting ?? 0; }
            set
            {
                if (XDebug.Verify(PlayerData != null && PlayerData.UserSettings != null))
                    PlayerData.UserSettings.PrivacySetting = value;
            }
        }

        public bool ExtendedCombatPreview => true;

        public bool GetPlayerPrefs_AllowAiMatch(MatchType matchType)
        {
            // The key is built by appending the MatchType's string form, so each match type has
            // its own stored value; unset keys default to allowing AI matches.
            return PlayerPrefs.GetInt("AllowAiMatch" + matchType, 1) != 0;
        }
        
        public void SetPlayerPrefs_AllowAiMatch(MatchType matchType, bool value)
        {
            // The write and the server update happen only when the value actually changes, so
            // setting the same value again sends nothing.
            if (value != GetPlayerPrefs_AllowAiMatch(matchType))
            {
                PlayerPrefs.SetInt("AllowAiMatch" + matchType, value ? 1 : 0);
                updateMatchmakingPreferences(matchType);
            }
        }

        
        public bool GetPlayerPrefs_AllowPlayerMatch(MatchType matchType)
        {
            return PlayerPrefs.GetInt("AllowPlayerMatch" + matchType, 1) != 0;
        }

        public void SetPlayerPrefs_AllowPlayerMatch(MatchType matchType, bool value)
        {
            if (value != GetPlayerPrefs_AllowPlayerMatch(matchType))
            {
                PlayerPrefs.SetInt("AllowPlayerMatch" + matchType, value ? 1 : 0);
                updateMatchmakingPreferences(matchType);
            }
        }
        
        public bool GetPlayerPrefs_AllowMatchExpandedWindow(MatchType matchType)
        {
            // Defaults to 0, so the expanded window is off until the player turns it on.
            return PlayerPrefs.GetInt("AllowMatchExpandedWindow" + matchType, 0) != 0;
        }
        
        public void SetPlayerPrefs_AllowMatchExpandedWindow(MatchType matchType, bool value)
        {
            if (value != GetPlayerPrefs_AllowMatchExpandedWindow(matchType))
            {
                PlayerPrefs.SetInt("AllowMatchExpandedWindow" + matchType, value ? 1 : 0);
                updateMatchmakingPreferences(matchType);
            }
        }
        
        public bool GetPlayerPrefs_AllowCasualPlayersInRanked(MatchType matchType)
        {
            // matchType is not part of this key, so one stored value covers every match type; the
            // same is true of AllowRankedPlayersInCasual.
            return PlayerPrefs.GetInt("AllowCasualPlayersInRanked", 1) != 0;
        }
        
        public void SetPlayerPrefs_AllowCasualPlayersInRanked(MatchType matchType, bool value)
        {
            if (value != GetPlayerPrefs_AllowCasualPlayersInRanked(matchType))
            {
                PlayerPrefs.SetInt("AllowCasualPlayersInRanked", value ? 1 : 0);
                updateMatchmakingPreferences(matchType);
            }
        }
        
        public bool GetPlayerPrefs_AllowRankedPlayersInCasual(MatchType matchType)
        {
            return PlayerPrefs.GetInt("AllowRankedPlayersInCasual", 1) != 0;
        }
        
        public void SetPlayerPrefs_AllowRankedPlayersInCasual(MatchType matchType, bool value)
        {
            if (value != GetPlayerPrefs_AllowRankedPlayersInCasual(matchType))
            {
                PlayerPrefs.SetInt("AllowRankedPlayersInCasual", value ? 1 : 0);
                updateMatchmakingPreferences(matchType);
            }
        }

        /// <summary>
        /// Sends only when the player is queued and the changed preference belongs to the queued
        /// match type; all four preferences are read again so the message carries the full current
        /// set, tied to the current match session id.
        /// </summary>
        private void updateMatchmakingPreferences(MatchType matchType)
        {
            if (InMatchQueue)
            {
                if (XDebug.Verify(MatchQueueMatchType != 0) && MatchQueueMatchType == matchType)
                {
                    var allowAi = GetPlayerPrefs_AllowAiMatch(MatchQueueMatchType);
                    var allowExpandedWindow = GetPlayerPrefs_AllowMatchExpandedWindow(MatchQueueMatchType);
                    var allowCasualInRanked = GetPlayerPrefs_AllowCasualPlayersInRanked(matchType);
                    var allowRankedInCasual = GetPlayerPrefs_AllowRankedPlayersInCasual(matchType);

                    Instance.Send(
                        new MatchmakingUpdatePreferences_ClFe(0, Instance.MatchSessionId,
                            new MatchmakingPreferences
                            {
                                AllowAi = allowAi,
                                AllowExpandedWindow =
                                    allowExpandedWindow,
                                AllowCasualInRanked = allowCasualInRanked,
                                AllowRankedInCasual = allowRankedInCasual
                            }));
                }
            }
        }

        private void refreshDailyRewards()
        {
            // Cancels any pending scheduled call first, so at most one refresh is ever queued even
            // when this is called directly.
            CancelInvoke("refreshDailyRewards");

            // Returns without rescheduling when no player data exists, so the refresh cycle has to
            // be started again after data arrives.
            if (!HasPlayerData)
            {
                return;
            }

            var now = ServerTimeUtc;
            var updated = playerData.RefreshDailyRewards(now, GameSettings);
            if (updated)
            {
                // Property listeners hear about the four daily counters only when
                // RefreshDailyRewards reports a change.
                PropertyChangeHandler.Activate(Property.PveBonusEarnedToday, playerData.PveBonusEarnedToday);
                PropertyChangeHandler.Activate(Property.PvpBonusEarnedToday, playerData.PvpBonusEarnedToday);
                PropertyChangeHandler.Activate(Property.PersistentBonusEarnedToday, playerData.PersistentBonusEarnedToday);
                PropertyChangeHandler.Activate(Property.DailyWins, playerData.DailyWins);
            }

            // Waits until one day after the last refresh boundary plus one second, so the next run
            // lands just past the boundary; for example, a last refresh at 00:00 with now at 23:00
            // gives 3600 seconds, and the call runs after 3601.
            var delta = (GameSettings.GetLastRewardsRefreshTime(now) + TimeSpan.FromDays(1)) - now;
            var diff = (float)delta.TotalSeconds;
            Invoke("refreshDailyRewards", diff + 1);
        }

        public MatchFlags GetPlayerPrefs_GetMatchFlags(MatchType matchType)
        {
            // Combines the four per-type preferences into one bit set; for example, with AI
            // allowed, the expanded window off and both cross-ranking options on, the result is
            // AllowAi | AllowCasualInRanked | AllowRankedInCasual.
            return
                (GetPlayerPrefs_AllowAiMatch(matchType) ? MatchFlags.AllowAi : 0) |
                (GetPlayerPrefs_AllowMatchExpandedWindow(matchType) ? MatchFlags.AllowExpandedWindow : 0) |
                (GetPlayerPrefs_AllowCasualPlayersInRanked(matchType) ? MatchFlags.AllowCasualInRanked : 0) |
                (GetPlayerPrefs_AllowRankedPlayersInCasual(matchType) ? MatchFlags.AllowRankedInCasual : 0);
        }

        /// <summary>
        /// Zero when IsMob is true or when no level data is found for the player's level; otherwise
        /// it is the MinDeck value for the current level.
        /// </summary>
        public int MinDeckSize
        {
            get
            {
                var minDeckSize = 0;
                if (!IsMob)
                {
                    var playerLevel = PlayerLevel;
                    var levelData = WorldDatabase.Instance.GetPlayerLevelData(playerLevel);
                    if (XDebug.Verify(levelData != null))
                    {
                        minDeckSize = levelData.MinDeck;
                    }
                }
                return minDeckSize;
            }
        }

        public ResponseTable ResponseTable
        {
            get { return responseTable; }
        }

        public bool IsConnected
        {
            // Delegates to clientConnection with no null check, unlike Send, so clientConnection
            // must exist before this is read.
            get { return clientConnection.IsConnected; }
        }

        public bool IsReconnecting
        {
            // Both reconnect phases count as reconnecting, and IsLoggedIn treats them as logged
            // in, so in-game logic keeps running while the connection is being restored.
            get { return (ConnectionState == ConnectionState.Reconnecting || ConnectionState == ConnectionState.LoggingInReconnect); }
        }

        public bool AllowStandAlone
        {
            get { return false; }
        }

        public bool IsStandAlone { get; private set; }

        public bool AllowAutoConnect { get; set; }

        public bool CanLoginWithToken
        {
            // A token login needs stored LoginInfo, a valid account id and a non-empty token; all
            // three must hold.
            get { return XDebug.Verify(LoginInfo != null) && LoginInfo.AccountId.IsValid && !string.IsNullOrEmpty(LoginInfo.Token); }
        }

        public bool IsLoggedIn
        {
            get { return ConnectionState == ConnectionState.LoggedIn || (IsReconnecting); }
        }

        public bool IsInGame
        {
            get { return gameState == GameState.InGame && IsLoggedIn; }
        }

        public DBID GameId
        {
            get { return gameData.GameId; }
        }

        public void ClearGameId()
        {
            // Also sets the replay type back to Live and the game state back to Idle, so IsInGame
            // becomes false at once.
            gameData.GameId = DBID.Invalid;
            gameData.ReplayType = ReplayType.Live;
            gameState = GameState.Idle;
        }

        public void SetGameId(DBID dbid, ReplayType replayType)
        {
            gameData.GameId = dbid;
            gameData.ReplayType = replayType;
        }

        public ReplayType ReplayType
        {
            get { return gameData.ReplayType; }
        }

        /// <summary>
        /// Returns the amount of time (in ms) that the client has been in the matching queue
        /// </summary>
        public long TimeInMatchQueue
        {
            // An enter time of 0 means the player is not queued; for example, entering at 10,000
            // ms with the clock at 25,000 ms gives 15,000.
            get
            {
                if (matchMakingData.matchQueueEnterTime != 0)
                {
                    return XTime.Milliseconds - matchMakingData.matchQueueEnterTime;
                }
                return 0;
            }
        }

        public bool InMatchQueue
        {
            get { return matchMakingData.matchQueueEnterTime != 0; }
        }

        public bool IsMatchOnDeck
        {
            get { return matchMakingData.onDeckGameId != DBID.Invalid; }
        }

        public DBID MatchOnDeckGameId
        {
            get { return matchMakingData.onDeckGameId; }
        }

        public MatchType MatchQueueMatchType
        {
            get { return matchMakingData.matchType; }
        }

        public long MatchOnDeckExpiry
        {
            get
            {
                // Returns the milliseconds left before the on-deck match expires, clamped at zero;
                // for example, an expiry of 50,000 with the clock at 52,000 gives 0, and an expiry
                // of 0 means none is set.
                if (matchMakingData.onDeckExpiry == 0)
                {
                    return 0;
                }
                return XMath.Max(0L, matchMakingData.onDeckExpiry - XTime.Milliseconds);
            }
        }

        public bool MatchLocalPlayerReady { get { return matchMakingData.localPlayerReady; } }
        public bool MatchAllowAutoReady { get { return matchMakingData.allowAutoReady; } }
        public bool MatchTriggerAutoReady { get { return matchMakingData.triggerAutoReady; } }
        public int MatchPlayerCount { get { return matchMakingData.playerCount; } }
        public int MatchReadyCount { get { return matchMakingData.readyCount; } }
        public DBID MatchSelectedDeckId { get { return matchMakingData.matchDeckId; } }
        public DBID MatchSessionId { get { return matchMakingData.matchSessionId; } }

        public event Action<MatchMakingEvent, MatchType> OnMatchMakingDataChanged;

        private Coroutine matchMakingNotificationCoroutine;

        public uint MatchQueueActivityFlags { get; private set; }

        public event Action OnMatchQueueActvityFlagsChanged;

        public bool IsSceneChanging { get; private set; }

        public event EventHandler<SceneLoadArgs> BeforeSceneLoad;
        public event EventHandler AfterSceneStarted;

        public bool TrueClientServer
        {
            get
            {
                // True client/server mode applies only when the client is not standalone, is in a
                // game, and the scene's GameController has the mode enabled.
                return !IsStandAlone && IsInGame && SceneSingleton<GameController>.Instance.UseTrueClientServer;
            }
        }

        private float currentGameEventThrottle;
        private float lastGameEventThrottle;

        /// <summary>
        /// Tokens come from the response table; a handler registered under a token receives the
        /// messages tied to it until UnregisterMessageHandler removes it.
        /// </summary>
        public ulong GetResponseToken()
        {
            return responseTable.GetToken();
        }

        public ulong RegisterMessageHandler(MonoBehaviour behaviour, Action<NetMessage, ResponseTable.CallbackContext> callback)
        {
            return responseTable.Register(behaviour, callback);
        }

        /// <summary>
        /// This overload attaches a callback to a token the caller already holds, for example one
        /// obtained from GetResponseToken, instead of creating a new one.
        /// </summary>
        public void RegisterMessageHandler(MonoBehaviour behaviour, ulong tok, Action<NetMessage, ResponseTable.CallbackContext> callback)
        {
            responseTable.Register(behaviour, tok, callback);
        }

        public void UnregisterMessageHandler(ulong tok)
        {
            responseTable.Unregister(tok);
        }

        public void RegisterPropertyChangeHandler(Property property, PropertyChangeResponseTable.MessageHandler<int> callback)
        {
            PropertyChangeHandler.Register(property, callback);
        }

        public void UnregisterPropertyChangeHandler(Property property, PropertyChangeResponseTable.MessageHandler<int> callback)
        {
            PropertyChangeHandler.Unregister(property, callback);
        }

        public void Send(NetMessage message)
        {
            if (!XDebug.Verify(clientConnection != null))
            {
                return;
            }

            ulong umid = 0;

            // The message is serialized once, and that same string is used both for the reliable
            // buffer and for the direct send.
            string data = clientConnection.GetSerializedMessageAsString(message);
            // Only sessions that are logged in or reconnecting buffer messages reliably and get a
            // message id (umid); during login the message is sent with umid 0 and is not kept for
            // resending.
            if (ConnectionState == ConnectionState.LoggedIn || IsReconnecting)
            {
                if (!netMessageReliableBuffer.EnqueueReliableMessage(message.EMessage, data, LogLevel.Debug, null, out umid))
                {
                    // A failed enqueue calls rebootConnection, and the method then carries on to
                    // the direct send below.
                    rebootConnection("Error enqueuing reliable message");
                }
            }
            // While reconnecting, the message only goes into the reliable buffer and is not
            // written to the connection.
            if (!IsReconnecting)
            {
                clientConnection.SendPreserialized(new NetMessageNode(message.EMessage, data, LogLevel.Debug, null, umid));
            }
        }

        /// <summary>
        /// Unreliable messages are not buffered, so any sent during a reconnect are dropped.
        /// </summary>
        public void SendUnreliable(NetMessage message)
        {
            if (!IsReconnecting)
            {
                if (XDebug.Verify(clientConnection != null))
                {
                    clientConnection.SendUnreliable(message);
                }
            }
        }

        public static bool CheatsEnabled { get { return false; } }
        public static bool SinglePlayerCheatsEnabled { get { return false; } }

        /// <summary>
        /// Loads the ClientController prefab from the asset bundle; if the asset or its component
        /// is missing, DefaultPrefab is null, and AutoInstantiate is false so the singleton is not
        /// created from it automatically.
        /// </summary>
        public static CreationParams GetCreationParams()
        {
            var ce = GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>("ClientController");
            var cc = ce ? ce.GetComponent<ClientController>() : null;
            return new CreationParams
            {
                AutoInstantiate = false,
                DefaultPrefab = cc
            };
        }
    }
}
