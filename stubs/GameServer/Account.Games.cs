// Game server stand-in (not the real server): the account state of games against the AI that PlayerData
// has no field for, and the account seen through the game's IPlayerData by the shared reward code.
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;

namespace GameServer
{
    public partial class Account
    {
        // The history of the saved puzzle (PlayerData keeps the puzzle's state, SavedPuzzleState).
        public GameHistory SavedPuzzleHistory;

        // The daily missions the game over this account's state, built on first use.
        SDailyMissionCollection dailyMissions;
        SGameEventDispatcher gameEvents;

        public SGameEventDispatcher GameEvents
        {
            get
            {
                if (gameEvents == null)
                {
                    gameEvents = new SGameEventDispatcher();
                    if (Data.DailyMissionStateCollection == null)
                    {
                        Data.DailyMissionStateCollection = new SDailyMissionStateCollection();
                    }
                    if (Data.AchievementStateCollection == null)
                    {
                        Data.AchievementStateCollection = new List<AchievementState>();
                    }
                    dailyMissions = new SDailyMissionCollection(XDebug.LogInstance, gameEvents, Data.DailyMissionStateCollection);
                    gameEvents.InitializeRefereneces(new SAchievementCollection(Data.AchievementStateCollection), dailyMissions);
                }
                return gameEvents;
            }
        }

        public SDailyMissionCollection DailyMissions
        {
            get
            {
                return GameEvents != null ? dailyMissions : null;
            }
        }

        // The account as the shared game-mode and reward code reads it.
        public IPlayerData PlayerData
        {
            get { return new AccountPlayerData(this); }
        }
    }

    // PlayerData's IPlayerData, with the daily missions the account has on the server (PlayerData itself
    // throws for them) and no deck table (the reward code then only logs that it adds no won card to a deck).
    class AccountPlayerData : IPlayerData
    {
        readonly Account account;
        readonly IPlayerData data;

        public AccountPlayerData(Account account)
        {
            this.account = account;
            data = account.Data;
        }

        public DBID AccountId => data.AccountId;
        public string Name => data.Name;
        public GameDifficulty Difficulty => data.Difficulty;
        public GUID Portrait => data.Portrait;
        public int Level { get => data.Level; set => data.Level = value; }
        public int Experience { get => data.Experience; set => data.Experience = value; }
        public int Maat { get => data.Maat; set => data.Maat = value; }
        public int Karma { get => data.Karma; set => data.Karma = value; }
        public Ranking Ranking { get => data.Ranking; set => data.Ranking = value; }
        public void OnUpdateRanking() { }
        public int Gold { get => data.Gold; set => data.Gold = value; }
        public int Premium { get => data.Premium; set => data.Premium = value; }
        public int Emblems { get => data.Emblems; set => data.Emblems = value; }
        public int Essence { get => data.Essence; set => data.Essence = value; }
        public DBID CurrentDeck => data.CurrentDeck;
        public PlayerDataStatusFlags Flags { get => data.Flags; set => data.Flags = value; }
        public HashSet<GUID> PlayerModifiers => data.PlayerModifiers;
        public ulong WeeklyChestSeed { get => data.WeeklyChestSeed; set => data.WeeklyChestSeed = value; }
        public DateTime WeeklyChestLastOpen { get => data.WeeklyChestLastOpen; set => data.WeeklyChestLastOpen = value; }
        public DateTime WeeklyChestEnergyTimestamp { get => data.WeeklyChestEnergyTimestamp; set => data.WeeklyChestEnergyTimestamp = value; }
        public SHints Hints => data.Hints;
        public DateTime LastBonusRefreshTime { get => data.LastBonusRefreshTime; set => data.LastBonusRefreshTime = value; }
        public int PveBonusEarnedToday { get => data.PveBonusEarnedToday; set => data.PveBonusEarnedToday = value; }
        public int PvpBonusEarnedToday { get => data.PvpBonusEarnedToday; set => data.PvpBonusEarnedToday = value; }
        public int PersistentBonusEarnedToday { get => data.PersistentBonusEarnedToday; set => data.PersistentBonusEarnedToday = value; }
        public int PersistentBonus { get => data.PersistentBonus; set => data.PersistentBonus = value; }
        public int DailyWins { get => data.DailyWins; set => data.DailyWins = value; }
        public Inventory Inventory => data.Inventory;
        public GauntletState GauntletState => data.GauntletState;
        public ArenaState ArenaState => data.ArenaState;
        public MissionState MissionState => data.MissionState;
        public ICardCollection Collection => data.Collection;
        public SStoreWeeklyChest StoreWeeklyChest => null;
        public IDeckList Decklist => data.Decklist;
        public IDictionary<DBID, DbDeck> Decks => null;
        public SDailyMissionCollection DailyMissionCollection => account.DailyMissions;
        public PlayStats PlayStats => data.PlayStats;
        public PlayerSurvey PlayerSurvey => data.PlayerSurvey;
        public HashSet<GUID> UnlockedPlayerPortraits => data.UnlockedPlayerPortraits;
        public HashSet<GUID> UnlockedCardbacks => data.UnlockedCardbacks;
        public MatchHistory MatchHistory => data.MatchHistory;
        public Dictionary<GUID, DateTime> StoreSkuToLimitedOfferData { get => data.StoreSkuToLimitedOfferData; set => data.StoreSkuToLimitedOfferData = value; }
        public Dictionary<int, ulong> PuzzleProgress { get => data.PuzzleProgress; set => data.PuzzleProgress = value; }
        public BitSet ClaimedLevelRewards { get => data.ClaimedLevelRewards; set => data.ClaimedLevelRewards = value; }
        public BitSet ClaimedMaatRewards { get => data.ClaimedMaatRewards; set => data.ClaimedMaatRewards = value; }
        public void UpdateCardCompletion() { data.UpdateCardCompletion(); }
        public Dictionary<GUID, PlayerLoginNotificationData> PlayerLoginNotificationData { get => data.PlayerLoginNotificationData; set => data.PlayerLoginNotificationData = value; }
        public PlayerActivityLog PlayerActivityLog => data.PlayerActivityLog;
        public long GetArenaEnergy() { return data.GetArenaEnergy(); }
        public long ModifyArenaEnergy(GameSettings gameSettings, long delta) { return data.ModifyArenaEnergy(gameSettings, delta); }
    }
}
