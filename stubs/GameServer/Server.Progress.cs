// Stands in for the game server: daily missions, achievements, the level and Maat reward tracks, and
// the rewards every part of this server grants, run through the game's own server code
// (SDailyMissionCollection, SAchievementCollection, SRewardsController) on the account's PlayerData.
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;

namespace GameServer
{
    public partial class Server
    {
        /// <summary>
        /// The server settings the game's shared store, loot and mission code reads: the game's
        /// own (StandaloneSettingsHandle), whose GameSettings the clients get.
        /// </summary>
        public IServerSettingsHandle SettingsHandle
        {
            get { return MTSingleton<StandaloneSettingsHandle>.Instance; }
        }

        partial void RegisterProgress()
        {
            On<DailyMissionGenerateNext_ClFe>(onDailyMissionGenerateNext);
            On<DailyMissionReroll_ClFe>(onDailyMissionReroll);
            On<DailyMissionClaim_ClFe>(onDailyMissionClaim);
            On<AchievementRewardClaim_ClFl>(onAchievementRewardClaim);
            On<LevelUpRewardClaim_ClFe>(onLevelUpRewardClaim);
            On<MaatRewardClaim_ClFe>(onMaatRewardClaim);

            // "grant <account> <items>": gives the account what a reward of those items gives
            // (items as for --code: Gold:100,Essence:50,<guid>:1).
            OnCommand("grant", words =>
            {
                Account account = words.Length == 2 ? FindAccount(words[0]) : null;
                Rewards rewards = account != null ? ParseRewards(words[1]) : null;
                if (rewards == null)
                {
                    Console.WriteLine("grant: usage grant <account> <items>");
                    return;
                }
                var progress = new AccountProgress(this, account);
                progress.Apply(rewards, "grant");
                progress.Finish(null);
            });

            // "event <account> <GameScriptEvent> [value]": a game event of that account, as a game
            // reports it, so its missions and achievements make progress.
            OnCommand("event", words =>
            {
                Account account = words.Length >= 2 ? FindAccount(words[0]) : null;
                GameScriptEvent gameEvent;
                int value = 1;
                if (account == null || !Enum.TryParse(words[1], out gameEvent) || (words.Length > 2 && !int.TryParse(words[2], out value)))
                {
                    Console.WriteLine("event: usage event <account> <GameScriptEvent> [value]");
                    return;
                }
                var progress = new AccountProgress(this, account);
                progress.Dispatcher.Fire(ref progress.Updates, gameEvent, MatchType.None, null, value);
                progress.Finish(null);
            });
        }

        /// <summary>
        /// Rewards written as "Name:count,..." where Name is an item of Item.ItemLookup, "Emblem",
        /// or an item, card, portrait, cardback or relic GUID; null when a part does not parse.
        /// </summary>
        public static Rewards ParseRewards(string text)
        {
            var rewards = new Rewards();
            var items = new List<Item>();
            foreach (string part in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = part.Split(':');
                GUID guid;
                int count;
                if (pair.Length != 2 || !int.TryParse(pair[1], out count) || count <= 0)
                {
                    return null;
                }
                if (pair[0] == "Emblem")
                {
                    rewards.AddEmblems(count);
                }
                else if (Item.ItemLookup.TryGetValue(pair[0], out guid) || GUID.TryParse(pair[0], out guid))
                {
                    items.Add(new Item(DBID.Invalid, guid, count));
                }
                else
                {
                    return null;
                }
            }
            return items.Count == 0 || rewards.AddLootTableResults(items, false) ? rewards : null;
        }

        /// <summary>
        /// After the player data: the daily missions brought up to date (new day, breadcrumbs the
        /// level allows) and sent in the client's form (three daily slots, blanks as placeholders),
        /// which PlayerData's own copy is not.
        /// </summary>
        partial void PlayerDataSent(Session session);

        partial void PlayerDataSent(Session session)
        {
            var progress = new AccountProgress(this, session.Account);
            bool modified;
            progress.Missions.UnlockBreadcrumbMissionOnLoad(progress.Player);
            progress.Missions.RefreshDailyMissions(progress.Player, SettingsHandle.ServerSettings, out modified);
            progress.Send(new DailyMissionsReset_FeCl(0, progress.Missions.SerializeForClient()));
            progress.Finish(session);
        }

        void onDailyMissionGenerateNext(Session session, DailyMissionGenerateNext_ClFe message)
        {
            var progress = new AccountProgress(this, session.Account);
            bool modified;
            progress.Missions.UnlockBreadcrumbMissionOnLoad(progress.Player);
            List<SDailyMissionState> added = progress.Missions.RefreshDailyMissions(progress.Player, SettingsHandle.ServerSettings, out modified);
            if (added != null && added.Count > 0)
            {
                progress.Send(new DailyMissionsAdded_FeCl(added, progress.Missions.LastDailyMissionRefresh));
            }
            progress.Finish(session);
        }

        void onDailyMissionReroll(Session session, DailyMissionReroll_ClFe message)
        {
            var progress = new AccountProgress(this, session.Account);
            XResult<SDailyMission> result = progress.Missions.Reroll(GameSettings, progress.Player, message.MissionGuid);
            if (result.IsFaulted)
            {
                session.Error(message, result.Error.ErrorMsg);
                return;
            }
            progress.Send(new DailyMissionRerollResponse_FeCl(message.Token, message.MissionGuid, result.Result.SerializeForClient(), progress.Missions.LastReroll));
            progress.Finish(session);
        }

        void onDailyMissionClaim(Session session, DailyMissionClaim_ClFe message)
        {
            var progress = new AccountProgress(this, session.Account);
            PersistenceTableAsFlags changed = PersistenceTableAsFlags.None;
            XResult<List<NetMessage>> result = progress.Missions.TryClaim(message.Token, message.DailyMissionGuid, progress.Player, progress.Rewards, ref changed);
            if (result.IsFaulted)
            {
                session.Error(message, result.Error.ErrorMsg);
                return;
            }
            foreach (NetMessage reply in result.Result)
            {
                progress.Send(reply);
            }
            progress.Finish(session);
        }

        void onAchievementRewardClaim(Session session, AchievementRewardClaim_ClFl message)
        {
            var progress = new AccountProgress(this, session.Account);
            string error;
            string errorLog;
            progress.Achievements.TryClaimAchievement(progress.Player, message.AchievementGuid, progress.Rewards, ref progress.Updates, out error, out errorLog);
            if (error != null)
            {
                Console.WriteLine(errorLog);
                session.Error(message, error);
                return;
            }
            session.Send(new SuccessMessage(message.Token));
            progress.Finish(session);
        }

        void onLevelUpRewardClaim(Session session, LevelUpRewardClaim_ClFe message)
        {
            PlayerData data = session.Account.Data;
            PlayerLevelData level = WorldDatabase.Instance.GetPlayerLevelData(message.Level);
            if (level == null || message.Level > data.Level)
            {
                session.Error(message, "RewardNotReached");
                return;
            }
            BitSet claimed = claim(data.ClaimedLevelRewards, WorldDatabase.Instance.MaxPlayerLevel + 1, message.Level);
            if (claimed == null)
            {
                session.Error(message, "ErrorAlreadyClaimed");
                return;
            }
            data.ClaimedLevelRewards = claimed;
            var progress = new AccountProgress(this, session.Account);
            Rewards rewards = level.Rewards != null ? level.Rewards.Clone() : new Rewards();
            progress.Apply(rewards, "LevelUp_" + message.Level);
            session.Send(new LevelUpRewardClaim_FeCl(message.Token, message.Level, rewards));
            progress.Finish(session);
        }

        void onMaatRewardClaim(Session session, MaatRewardClaim_ClFe message)
        {
            PlayerData data = session.Account.Data;
            PlayerMaatData maat = WorldDatabase.Instance.GetPlayerMaatData(message.Index);
            if (maat == null || data.Maat < maat.Maat)
            {
                session.Error(message, "RewardNotReached");
                return;
            }
            BitSet claimed = claim(data.ClaimedMaatRewards, WorldDatabase.Instance.MaxMaatIndex + 1, message.Index);
            if (claimed == null)
            {
                session.Error(message, "ErrorAlreadyClaimed");
                return;
            }
            data.ClaimedMaatRewards = claimed;
            var progress = new AccountProgress(this, session.Account);
            Rewards rewards = maat.Rewards != null ? maat.Rewards.Clone() : new Rewards();
            progress.Apply(rewards, "Maat_" + message.Index);
            session.Send(new MaatRewardClaim_FeCl(message.Token, message.Index, rewards));
            progress.Finish(session);
        }

        /// <summary>
        /// Sets the bit of a reward track, sized to the track; null when it was set already.
        /// </summary>
        static BitSet claim(BitSet claimed, int size, int index)
        {
            if (claimed == null)
            {
                claimed = new BitSet(size);
            }
            else
            {
                claimed.Resize(size);
            }
            if (claimed.Get(index))
            {
                return null;
            }
            claimed.Set(index);
            return claimed;
        }

        /// <summary>
        /// One request's view of an account's progress: its missions and achievements and the
        /// rewards controller over them, as the game's server code wants them. Updates collects the
        /// pushes (property changes, mission and achievement progress) that Finish sends.
        /// </summary>
        public sealed class AccountProgress
        {
            public readonly Server Server;
            public readonly Account Account;
            public readonly AccountPlayerData Player;
            public readonly SGameEventDispatcher Dispatcher = new SGameEventDispatcher();
            public readonly SAchievementCollection Achievements;
            public readonly SDailyMissionCollection Missions;
            public readonly SRewardsController Rewards;
            public List<NetMessage> Updates;
            readonly List<NetMessage> replies = new List<NetMessage>();

            public AccountProgress(Server server, Account account)
            {
                Server = server;
                Account = account;
                PlayerData data = account.Data;
                if (data.AchievementStateCollection == null)
                {
                    data.AchievementStateCollection = new List<AchievementState>();
                }
                if (data.DailyMissionStateCollection == null)
                {
                    data.DailyMissionStateCollection = new SDailyMissionStateCollection();
                }
                Achievements = new SAchievementCollection(data.AchievementStateCollection);
                Missions = new SDailyMissionCollection(XDebug.LogInstance, Dispatcher, data.DailyMissionStateCollection);
                Dispatcher.InitializeRefereneces(Achievements, Missions);
                Player = new AccountPlayerData(data, Missions, server.GameSettings);
                Rewards = new SRewardsController(XDebug.LogInstance, Player, server.SettingsHandle, Dispatcher);
            }

            public void Apply(Rewards rewards, string source)
            {
                Rewards.Apply(rewards, ref Updates, MatchType.None, source);
            }

            /// <summary>
            /// Queues a reply, sent by Finish before the pushes.
            /// </summary>
            public void Send(NetMessage message)
            {
                replies.Add(message);
            }

            /// <summary>
            /// Keeps the achievement states (the collection works on copies) and sends the replies
            /// and pushes to the account's live sessions.
            /// </summary>
            public void Finish(Session session)
            {
                Account.Data.AchievementStateCollection = Achievements.ToPersistenceFormat();
                foreach (NetMessage reply in replies)
                {
                    session.Send(reply);
                }
                if (Updates == null)
                {
                    return;
                }
                foreach (Session live in Server.Sessions)
                {
                    if (live.Account == Account)
                    {
                        foreach (NetMessage update in Updates)
                        {
                            live.Send(update);
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// The account's PlayerData as the game's server code sees a player (IPlayerData), with the
    /// daily missions of this request and the weekly chest over the same data; PlayerData itself
    /// serves the client and leaves those out.
    /// </summary>
    public sealed class AccountPlayerData : IPlayerData, IStoreWeeklyChestDataAccessor
    {
        public readonly PlayerData Data;
        readonly SDailyMissionCollection missions;
        readonly GameSettings gameSettings;
        SStoreWeeklyChest weeklyChest;

        public AccountPlayerData(PlayerData data, SDailyMissionCollection missions, GameSettings gameSettings)
        {
            Data = data;
            this.missions = missions;
            this.gameSettings = gameSettings;
            if (Data.Inventory == null)
            {
                Data.Inventory = new Inventory();
            }
            if (Data.Collection == null)
            {
                Data.Collection = new CardCollection();
            }
            if (Data.DeckList == null)
            {
                Data.DeckList = new DeckList();
            }
        }

        public DBID AccountId => Data.AccountId;
        public string Name => Data.Name;
        public GameDifficulty Difficulty => Data.Difficulty;
        public GUID Portrait => Data.Portrait;
        public int Level { get => Data.Level; set => Data.Level = value; }
        public int Experience { get => Data.Experience; set => Data.Experience = value; }
        public int Maat { get => Data.Maat; set => Data.Maat = value; }
        public int Karma { get => Data.Karma; set => Data.Karma = value; }
        public Ranking Ranking { get => Data.Ranking; set => Data.Ranking = value; }

        public void OnUpdateRanking()
        {
        }

        public int Gold { get => Data.Gold; set => Data.Gold = value; }
        public int Premium { get => Data.Premium; set => Data.Premium = value; }
        public int Emblems { get => Data.Emblems; set => Data.Emblems = value; }
        public int Essence { get => Data.Essence; set => Data.Essence = value; }
        public DBID CurrentDeck => Data.DeckList.Equipped;
        public PlayerDataStatusFlags Flags { get => Data.Flags; set => Data.Flags = value; }
        public HashSet<GUID> PlayerModifiers => Data.PlayerModifiers;
        public ulong WeeklyChestSeed { get => Data.WeeklyChestSeed; set => Data.WeeklyChestSeed = value; }
        public DateTime WeeklyChestLastOpen { get => Data.WeeklyChestLastOpen; set => Data.WeeklyChestLastOpen = value; }
        public DateTime WeeklyChestEnergyTimestamp { get => Data.WeeklyChestEnergyTimestamp; set => Data.WeeklyChestEnergyTimestamp = value; }
        public SHints Hints => Data.Hints;
        public DateTime LastBonusRefreshTime { get => Data.LastBonusRefreshTime; set => Data.LastBonusRefreshTime = value; }
        public int PveBonusEarnedToday { get => Data.PveBonusEarnedToday; set => Data.PveBonusEarnedToday = value; }
        public int PvpBonusEarnedToday { get => Data.PvpBonusEarnedToday; set => Data.PvpBonusEarnedToday = value; }
        public int PersistentBonusEarnedToday { get => Data.PersistentBonusEarnedToday; set => Data.PersistentBonusEarnedToday = value; }
        public int PersistentBonus { get => Data.PersistentBonus; set => Data.PersistentBonus = value; }
        public int DailyWins { get => Data.DailyWins; set => Data.DailyWins = value; }
        public Inventory Inventory => Data.Inventory;
        public GauntletState GauntletState => Data.GauntletState;
        public ArenaState ArenaState => Data.ArenaState;
        public MissionState MissionState => Data.Missions;
        public ICardCollection Collection => Data.Collection;

        public SStoreWeeklyChest StoreWeeklyChest
        {
            get { return weeklyChest ?? (weeklyChest = new SStoreWeeklyChest(this)); }
        }

        public IDeckList Decklist => Data.DeckList;

        /// <summary>
        /// The server's own deck rows are not kept here; rewards that would also put cards into the
        /// equipped deck only go to the collection.
        /// </summary>
        public IDictionary<DBID, DbDeck> Decks => null;

        public SDailyMissionCollection DailyMissionCollection => missions;
        public PlayStats PlayStats => Data.PlayStats;
        public PlayerSurvey PlayerSurvey => Data.PlayerSurvey;
        public HashSet<GUID> UnlockedPlayerPortraits => Data.UnlockedPlayerPortraits;
        public HashSet<GUID> UnlockedCardbacks => Data.UnlockedCardbacks;
        public MatchHistory MatchHistory => Data.MatchHistory;
        public Dictionary<GUID, DateTime> StoreSkuToLimitedOfferData { get => Data.StoreSkuToLimitedOfferData; set => Data.StoreSkuToLimitedOfferData = value; }
        public Dictionary<int, ulong> PuzzleProgress { get => Data.PuzzleProgress; set => Data.PuzzleProgress = value; }
        public BitSet ClaimedLevelRewards { get => Data.ClaimedLevelRewards; set => Data.ClaimedLevelRewards = value; }
        public BitSet ClaimedMaatRewards { get => Data.ClaimedMaatRewards; set => Data.ClaimedMaatRewards = value; }

        public void UpdateCardCompletion()
        {
            ((IPlayerData)Data).UpdateCardCompletion();
            Data.CardsInCollection = (int)Data.Collection.Count;
        }

        public Dictionary<GUID, PlayerLoginNotificationData> PlayerLoginNotificationData { get => Data.PlayerLoginNotificationData; set => Data.PlayerLoginNotificationData = value; }
        public PlayerActivityLog PlayerActivityLog => Data.PlayerActivityLog;
        public long GetArenaEnergy() => Data.GetArenaEnergy();
        public long ModifyArenaEnergy(GameSettings settings, long delta) => Data.ModifyArenaEnergy(settings, delta);

        DateTime IStoreWeeklyChestDataAccessor.LastOpen { get => Data.WeeklyChestLastOpen; set => Data.WeeklyChestLastOpen = value; }
        DateTime IStoreWeeklyChestDataAccessor.EnergyTimestamp { get => Data.WeeklyChestEnergyTimestamp; set => Data.WeeklyChestEnergyTimestamp = value; }
        ulong IStoreWeeklyChestDataAccessor.ChestSeed { get => Data.WeeklyChestSeed; set => Data.WeeklyChestSeed = value; }
        GameSettings IStoreWeeklyChestDataAccessor.GameSettings => gameSettings;
    }
}
