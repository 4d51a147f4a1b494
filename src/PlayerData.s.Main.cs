/*
 * Holds a player's account and game state as public fields, fills them from a PlayerSaveData in
 * InitFromPlayerSave and copies them back in WriteToPlayerSave. Other code can reach the same
 * fields through IPlayerData, whose explicit members mostly forward reads and writes to the field
 * of the same name. A few runtime-only values (DataReceiveTime, RetrievedDecks, PracticeDeckId)
 * are never written to the save. RetrievedDecks gates GetDeck, so a deck is only returned once its
 * id has been recorded there. Status bits live in Flags and are read and changed through GetFlag
 * and SetFlag. Arena energy is stored as a base value plus a timestamp, and the current amount is
 * computed on demand.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using static BrisaTec.Util.Json;
using UnityEngine;
using OAuthProvider = BrisaTec.Net.ExOAuth.Provider;
using static BrisaTec.XDebug;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Public fields are the stored state; the explicit IPlayerData members below expose them to
    /// code that only holds the interface.
    /// </summary>
    [Serializable]
    // Named "Data" to avoid confusion with PlayerProfileData that is a different class
    public class PlayerData : IJsonSerializeReceiver, IPlayerData
    {
        // -----------------------------------------------------------------------------------------
        #region Serialized fields
        public DBID AccountId;
        public string Email;
        public string Name;
        public GameDifficulty Difficulty;
        public GUID Portrait;
        public int Level;
        public int Experience;
        public int Maat;
        public Ranking Ranking;
        public int Gold;
        public int Premium;
        public int Emblems;
        public int Essence;
        public int CardsInCollection;
        public int Packs;
        public int Karma;
        public GUID FavoriteCard;
        public DeckCardback FavoriteCardback;
        public DBID CurrentDeck;
        /// <summary>
        /// Starts as an empty set, but InitFromPlayerSave replaces it with the save's set, and
        /// OnAfterJsonDeserialize passes it by ref to XHashSet.GetOrCreate after JSON loading.
        /// </summary>
        public HashSet<GUID> PlayerModifiers = new HashSet<GUID>();
        /// <summary>
        /// Bit field read with GetFlag and changed with SetFlag; the IsGuestAccount,
        /// IsAccountPendingVerification and IsDailyMissionsUnlocked properties are views of single
        /// bits.
        /// </summary>
        public PlayerDataStatusFlags Flags;

        public ulong WeeklyChestSeed;
        public DateTime WeeklyChestLastOpen;
        public DateTime WeeklyChestEnergyTimestamp;
        public SHints Hints;
        public HashSet<GUID> UnlockedPlayerPortraits = new HashSet<GUID>();
        public HashSet<GUID> UnlockedCardbacks = new HashSet<GUID>();
        public DateTime LastBonusRefreshTime;
        public int PveBonusEarnedToday;
        public int PvpBonusEarnedToday;
        public int PersistentBonusEarnedToday;
        public int PersistentBonus;
        /// <summary>
        /// Base value only; the current energy is this plus the whole seconds elapsed since
        /// ArenaEnergyTimeStamp, as computed by GetArenaEnergy.
        /// </summary>
        public long ArenaEnergy;
        public DateTime ArenaEnergyTimeStamp;
        public int DailyWins;
        public PlayStats PlayStats;
        public PlayerSurvey PlayerSurvey;
        public string GuestRegisterToken;
        public GUID InProgressGuid;
        public GUID InProgressPuzzleGuid;
        public bool IsSignedUpForMobileNotifications;
        /// <summary>
        /// Neither read from nor written to the save here; it is rebuilt from Collection by
        /// IPlayerData.UpdateCardCompletion.
        /// </summary>
        public Dictionary<CardSet, uint[]> CardCompletion;
        public string FirebaseMessagingToken;
        public Dictionary<GUID, DateTime> StoreSkuToLimitedOfferData;
        public Dictionary<GUID, PlayerLoginNotificationData> PlayerLoginNotificationData;
        public SDailyMissionStateCollection DailyMissionStateCollection;
        public List<AchievementState> AchievementStateCollection;

        public Dictionary<int, ulong> PuzzleProgress;
        public BitSet ClaimedLevelRewards;
        /// <summary>
        /// Constructed with 101 as its argument, but InitFromPlayerSave overwrites it with the
        /// save's BitSet, which may be a different instance or null.
        /// </summary>
        public BitSet ClaimedMaatRewards = new BitSet(101);

        public UserSettings UserSettings;
        public PlayerTourneyState TourneyState;
        public long Creation;
        public long TotalTimePlayed;
        public PlayerActivityLog PlayerActivityLog;
        #endregion Serialized fields

        // -----------------------------------------------------------------------------------------
        #region Not serialized fields
        public long DataReceiveTime { get; set; }
        /// <summary>
        /// Filled with the Dbid of every deck in the save during InitFromPlayerSave; GetDeck
        /// returns null for any id missing here, even if DeckList holds that deck.
        /// </summary>
        [NonSerialized] public HashSet<DBID> RetrievedDecks = new HashSet<DBID>();
        #endregion Not serialized fields

        // -----------------------------------------------------------------------------------------
        #region Private fields

        public CardCollection Collection;
        public DeckList DeckList;
        public Inventory Inventory;
        public CrucibleState CrucibleState;
        public MissionState Missions;
        public GauntletState GauntletState;
        public ArenaState ArenaState;
        public Trials Trials;
        public MatchHistory MatchHistory;
        public SGame SavedGameState;
        public GameHistory SavedGameHistory;
        public SGame SavedPuzzleState;
        public HashSet<OAuthProvider> LinkedOAuthProviders;
        #endregion Private fields

        // -----------------------------------------------------------------------------------------
        #region StoryPlayerData interface
        DBID IPlayerData.AccountId => AccountId;
        string IPlayerData.Name => Name;
        GUID IPlayerData.Portrait => this.Portrait;

        int IPlayerData.Level
        {
            get => Level;
            set => Level = value;
        }
        GameDifficulty IPlayerData.Difficulty => this.Difficulty;

        int IPlayerData.Experience
        {
            get => Experience;
            set => Experience = value;
        }
        int IPlayerData.Maat
        {
            get => Maat;
            set => Maat = value;
        }
        int IPlayerData.Karma
        {
            get => Karma;
            set => Karma = value;
        }
        
        Ranking IPlayerData.Ranking
        {
            get => Ranking;
            set => Ranking = value;
        }
        /// <summary>
        /// Forwards to the ClientController singleton; nothing here calls it after Ranking changes,
        /// so callers that set Ranking call it themselves.
        /// </summary>
        public void OnUpdateRanking()
        {
            ClientController.Instance.OnUpdateRanking();
        }
        int IPlayerData.Gold
        {
            get => Gold;
            set => Gold = value;
        }
        int IPlayerData.Premium
        {
            get => Premium;
            set => Premium = value;
        }
        int IPlayerData.Emblems
        {
            get => Emblems;
            set => Emblems = value;
        }
        int IPlayerData.Essence
        {
            get => Essence;
            set => Essence = value;
        }
        DBID IPlayerData.CurrentDeck => this.CurrentDeck;
        PlayerDataStatusFlags IPlayerData.Flags
        {
            get => Flags;
            set => Flags = value;
        }
        HashSet<GUID> IPlayerData.PlayerModifiers => this.PlayerModifiers;
        ulong IPlayerData.WeeklyChestSeed
        {
            get => WeeklyChestSeed;
            set => WeeklyChestSeed = value;
        }
        DateTime IPlayerData.WeeklyChestLastOpen
        {
            get => WeeklyChestLastOpen;
            set => WeeklyChestLastOpen = value;
        }
        DateTime IPlayerData.WeeklyChestEnergyTimestamp
        {
            get => WeeklyChestEnergyTimestamp;
            set => WeeklyChestEnergyTimestamp = value;
        }
        SHints IPlayerData.Hints => this.Hints;
        DateTime IPlayerData.LastBonusRefreshTime
        {
            get => LastBonusRefreshTime;
            set => LastBonusRefreshTime = value;
        }
        int IPlayerData.PveBonusEarnedToday
        {
            get => PveBonusEarnedToday;
            set => PveBonusEarnedToday = value;
        }
        int IPlayerData.PvpBonusEarnedToday
        {
            get => PvpBonusEarnedToday;
            set => PvpBonusEarnedToday = value;
        }
        int IPlayerData.PersistentBonusEarnedToday
        {
            get => PersistentBonusEarnedToday;
            set => PersistentBonusEarnedToday = value;
        }
        int IPlayerData.PersistentBonus
        {
            get => PersistentBonus;
            set => PersistentBonus = value;
        }
        int IPlayerData.DailyWins
        {
            get => DailyWins;
            set => DailyWins = value;
        }
        PlayStats IPlayerData.PlayStats => this.PlayStats;
        PlayerSurvey IPlayerData.PlayerSurvey => this.PlayerSurvey;
        Inventory IPlayerData.Inventory => this.Inventory;
        GauntletState IPlayerData.GauntletState => this.GauntletState;
        ArenaState IPlayerData.ArenaState => this.ArenaState;
        MissionState IPlayerData.MissionState => Missions;
        ICardCollection IPlayerData.Collection => Collection;

        /// <summary>
        /// These three members throw NotSupportedException, so code holding an IPlayerData that may
        /// be a PlayerData must not read StoreWeeklyChest, Decks or DailyMissionCollection.
        /// </summary>
        SStoreWeeklyChest IPlayerData.StoreWeeklyChest => throw new NotSupportedException();
        IDeckList IPlayerData.Decklist => DeckList;
        IDictionary<DBID, DbDeck> IPlayerData.Decks => throw new NotSupportedException();
        SDailyMissionCollection IPlayerData.DailyMissionCollection => throw new NotSupportedException();
        HashSet<GUID> IPlayerData.UnlockedPlayerPortraits => this.UnlockedPlayerPortraits;
        HashSet<GUID> IPlayerData.UnlockedCardbacks => this.UnlockedCardbacks;
        MatchHistory IPlayerData.MatchHistory => this.MatchHistory;

        Dictionary<int, ulong> IPlayerData.PuzzleProgress
        {
            get => PuzzleProgress;
            set => PuzzleProgress = value;
        }

        BitSet IPlayerData.ClaimedLevelRewards
        {
            get => ClaimedLevelRewards;
            set => ClaimedLevelRewards = value;
        }
        BitSet IPlayerData.ClaimedMaatRewards
        {
            get => this.ClaimedMaatRewards;
            set => this.ClaimedMaatRewards = value;
        }

        /// <summary>
        /// Not copied to or from the save; Clear resets it to DBID.Invalid.
        /// </summary>
        public DBID PracticeDeckId { get; set; }

        Dictionary<GUID, DateTime> IPlayerData.StoreSkuToLimitedOfferData
        {
            get => StoreSkuToLimitedOfferData;
            set => StoreSkuToLimitedOfferData = value;
        }

        Dictionary<GUID, PlayerLoginNotificationData> IPlayerData.PlayerLoginNotificationData
        {
            get => this.PlayerLoginNotificationData;
            set => this.PlayerLoginNotificationData = value;
        }
        PlayerActivityLog IPlayerData.PlayerActivityLog => this.PlayerActivityLog;

        /// <summary>
        /// CardCompletion is replaced only when Verify accepts a non-null Collection; otherwise it
        /// keeps whatever value it had before.
        /// </summary>
        void IPlayerData.UpdateCardCompletion()
        {
            if (Verify(this.Collection != null))
            {
                this.CardCompletion = PlayerProfileData.GetCollectionCompletionCount(this.Collection);
            }
        }

        /// <summary>
        /// Derived from Flags, so SetFlag and Clear change these results immediately.
        /// </summary>
        public bool IsGuestAccount => GetFlag(PlayerDataStatusFlags.IsGuestAccount);
        public bool IsAccountPendingVerification => GetFlag(PlayerDataStatusFlags.IsAccountPendingVerification);

        public bool IsDailyMissionsUnlocked => GetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked);
        #endregion StoryPlayerData interface

        // -----------------------------------------------------------------------------------------
        #region Methods
        public bool GetFlag(PlayerDataStatusFlags flag)
        {
            // True if any bit of the mask is set; e.g. with only IsGuestAccount set,
            // GetFlag(IsGuestAccount | IsAccountPendingVerification) returns true.
            return (this.Flags & flag) != 0;
        }
        /// <summary>
        /// With value true the mask bits are OR-ed in; with false they are removed by AND with the
        /// complement. Bits outside the mask are left unchanged either way.
        /// </summary>
        public void SetFlag(PlayerDataStatusFlags flag, bool value = true)
        {
            if (value)
            {
                this.Flags |= flag;
            }
            else
            {
                this.Flags &= ~flag;
            }
        }

        #region IJsonSerializeReceiver
        public void OnBeforeJsonSerialize(OptionFlags flags)
        {
        }
        /// <summary>
        /// Called after JSON loading, so collections and Hints absent from the payload become
        /// usable empty objects before other code touches them.
        /// </summary>
        public void OnAfterJsonDeserialize(OptionFlags flags)
        {
            XHashSet.GetOrCreate(ref PlayerModifiers);
            XHashSet.GetOrCreate(ref RetrievedDecks);
            if (this.Hints == null) this.Hints = new SHints();
        }
        #endregion IJsonSerializeReceiver

        /// <summary>
        /// Resets identity, currencies, progress and most runtime state. Fields not listed here,
        /// such as AccountId, Email, Difficulty, Emblems, the weekly chest fields, ArenaState and
        /// the saved game states, keep their current values.
        /// </summary>
        public void Clear()
        {
            Name = null;
            Portrait = GUID.Invalid;
            Level = 0;
            Experience = 0;
            Maat = 0;
            Ranking = null;
            Gold = 0;
            Premium = 0;
            Essence = 0;
            Karma = 0;
            // Clears every status bit at once, including the guest and pending-verification bits.
            Flags = 0;
            CurrentDeck = DBID.Invalid;
            // Empties the existing set instead of replacing it, so any other holder of this set
            // instance also sees it emptied.
            PlayerModifiers.Clear();
            Collection = null;
            DeckList = null;
            Inventory = null;
            CrucibleState = null;
            GauntletState = null;
            Missions = null;
            this.Hints = null;
            AchievementStateCollection = null;
            DailyMissionStateCollection = null;
            this.MatchHistory = null;
            this.FavoriteCard = GUID.Invalid;
            this.RetrievedDecks.Clear();
            this.PracticeDeckId = DBID.Invalid;
            PveBonusEarnedToday = 0;
            PvpBonusEarnedToday = 0;
            PersistentBonusEarnedToday = 0;
            ArenaEnergy = 0;
            // new DateTime() is DateTime.MinValue, so until ModifyArenaEnergy stamps a new time,
            // GetArenaEnergy adds the seconds elapsed since that date; ModifyArenaEnergy then
            // clamps the sum to the entry fee.
            ArenaEnergyTimeStamp = new DateTime();
            DailyWins = 0;
            PersistentBonus = 0;
            // UserSettings gets a fresh object rather than null, unlike most reference fields
            // here.
            this.UserSettings = new UserSettings();
            TourneyState = null;
            this.Creation = 0;
            this.TotalTimePlayed = 0;
        }

        /// <summary>
        /// A null save returns immediately and leaves every field untouched. Otherwise fields are
        /// overwritten from the save, with defaults created for Hints, DailyMissionStateCollection,
        /// AchievementStateCollection and UserSettings when the save has none.
        /// </summary>
        public void InitFromPlayerSave(PlayerSaveData playerSave, IServerSettings serverSettings)
        {
            if (playerSave == null)
                return;

            // playerSave.name must be non-null. The hash code is cast to uint, so in an unchecked
            // context a negative hash wraps around, e.g. -1 becomes 4294967295.
            AccountId = new DBID((uint)playerSave.name.GetHashCode());
            Name = playerSave.name;
            Difficulty = playerSave.Difficulty;
            Portrait = playerSave.portrait;
            Flags = playerSave.flags;
            Level = playerSave.Level;
            Experience = playerSave.Experience;
            Maat = playerSave.Maat;
            Karma = playerSave.Karma;
            Ranking = playerSave.Ranking;
            Gold = playerSave.Gold;
            Premium = playerSave.Premium;
            Essence = playerSave.Essence;
            Inventory = playerSave.Inventory;
            Emblems = playerSave.Emblems;
            FavoriteCard = playerSave.FavoriteCard;
            FavoriteCardback = playerSave.FavoriteCardback;
            // Zero when the save has no collection; otherwise the collection's Count cast to int.
            CardsInCollection = playerSave.collection != null ? (int)playerSave.collection.Count : 0;
            WeeklyChestSeed = playerSave.WeeklyChestSeed;
            WeeklyChestLastOpen = playerSave.WeeklyChestLastOpen;
            WeeklyChestEnergyTimestamp = playerSave.WeeklyChestEnergyTimestamp;
            LastBonusRefreshTime = playerSave.LastBonusRefreshTime;
            PveBonusEarnedToday = playerSave.PveBonusEarnedToday;
            PvpBonusEarnedToday = playerSave.PvpBonusEarnedToday;
            PersistentBonusEarnedToday = playerSave.PersistentBonusEarnedToday;
            PersistentBonus = playerSave.PersistentBonus;
            ArenaEnergy = playerSave.ArenaEnergy;
            ArenaEnergyTimeStamp = playerSave.ArenaEnergyTimeStamp;
            DailyWins = playerSave.DailyWins;
            Collection = playerSave.collection;
            DeckList = new DeckList();
            // The deck list is rebuilt before CurrentDeck is resolved, because the saved
            // CurrentDeck is an index into this list, not an id.
            DeckList.Init(playerSave.decks);
            // Only an in-range index pointing at a non-null deck is accepted; e.g. CurrentDeck 2
            // with three decks equips the third deck's Dbid in both CurrentDeck and
            // DeckList.Equipped. Otherwise CurrentDeck keeps its previous value.
            if (Verify(playerSave.CurrentDeck >= 0 && playerSave.CurrentDeck < DeckList.Count && DeckList.Decks[playerSave.CurrentDeck] != null))
                CurrentDeck = DeckList.Equipped = DeckList.Decks[playerSave.CurrentDeck].Dbid;
            this.Hints = playerSave.Hints == null ? new SHints() : playerSave.Hints;
            PlayerSurvey = playerSave.PlayerSurvey;
            PlayerModifiers = playerSave.playerModifiersUnlocked;
            Missions = playerSave.Missions;
            GauntletState = playerSave.GauntletState;
            ArenaState = playerSave.ArenaState;
            DailyMissionStateCollection = playerSave.DailyMissionCollection;
            if (DailyMissionStateCollection == null)
            {
                DailyMissionStateCollection = new SDailyMissionStateCollection();
            }
            AchievementStateCollection = playerSave.AchievementStateCollection;
            if (AchievementStateCollection == null)
            {
                AchievementStateCollection = new List<AchievementState>();
            }
            SavedGameState = playerSave.SavedGameState;
            SavedGameHistory = playerSave.SavedGameHistory;
            // The story mission is recorded only when a saved state exists, the
            // StoryGameInProgress flag is set, the setup is a Story match and the mission is not
            // hidden; if any check fails, InProgressGuid is left unchanged.
            if (SavedGameState != null && playerSave.GetFlag(PlayerDataStatusFlags.StoryGameInProgress))
            {
                if (Verify(this.SavedGameState.GameSetup != null && this.SavedGameState.GameSetup.MatchType == MatchType.Story))
                {
                    // If the missionGuid is hidden, do not log the in-progress game
                    if (Verify(!MTSingleton<WorldDatabase>.Instance.IsMissionHidden(SavedGameState.GameSetup.MissionGuid)))
                    {
                        InProgressGuid = SavedGameState.GameSetup.MissionGuid;
                    }
                }
            }

            SavedPuzzleState = playerSave.SavedPuzzleState;
            // Runs after the story block and writes the same InProgressGuid, so when both a story
            // and a puzzle game qualify, the puzzle's mission id wins. InProgressPuzzleGuid is not
            // set here.
            if (SavedPuzzleState != null && playerSave.GetFlag(PlayerDataStatusFlags.PuzzleGameInProgress))
            {
                if (Verify(this.SavedPuzzleState.GameSetup != null && this.SavedPuzzleState.GameSetup.MatchType == MatchType.Puzzle))
                {
                    // If the puzzleGuid is not valid, do not log the in-progress game
                    if (Verify(WorldDatabase.GetPuzzleData(this.SavedPuzzleState.GameSetup.MissionGuid) != null))
                    {
                        InProgressGuid = SavedPuzzleState.GameSetup.MissionGuid;
                    }
                }
            }

            // In the unlikely event of a stored DBID collision, the webserver may erroneously call undone. 
            // Take it as a sign we should not worry about this deck : it's already retrieved
            if (playerSave.decks != null)
                foreach (Deck deck in playerSave.decks)
                    RetrievedDecks.Add(deck.Dbid);
            UnlockedPlayerPortraits = playerSave.UnlockedPlayerPortraits;
            UnlockedCardbacks = playerSave.UnlockedCardbacks;
            MatchHistory = playerSave.MatchHistory;
            StoreSkuToLimitedOfferData = playerSave.StoreSkuToLimitedOfferData;
            PlayerLoginNotificationData = playerSave.PlayerLoginNotificationData;
            PuzzleProgress = playerSave.PuzzleProgress;
            ClaimedLevelRewards = playerSave.ClaimedLevelRewards;
            ClaimedMaatRewards = playerSave.ClaimedMaatRewards;
            PlayStats = playerSave.PlayStats;
            // A missing UserSettings is replaced by a new instance before OnReceive, so OnReceive
            // always runs on a non-null object.
            UserSettings = playerSave.UserSettings != null ? playerSave.UserSettings : new UserSettings();
            UserSettings.OnReceive();
            TourneyState = playerSave.TourneyState;
            Creation = playerSave.Creation;
            TotalTimePlayed = playerSave.TotalTimePlayed;
            DataReceiveTime = XTime.Milliseconds;
            PlayerActivityLog = playerSave.PlayerActivityLog;
        }

        /// <summary>
        /// A null save returns with nothing written. AccountId, Email, CardsInCollection and the
        /// runtime-only fields are not copied, so a save written here does not carry them.
        /// </summary>
        public void WriteToPlayerSave(PlayerSaveData playerSave)
        {
            if (playerSave == null)
                return;

            playerSave.name = Name;
            playerSave.Difficulty = Difficulty;
            playerSave.portrait = Portrait;
            playerSave.Level = Level;
            playerSave.Experience = Experience;
            playerSave.Maat = Maat;
            playerSave.flags = Flags;
            playerSave.Karma = Karma;
            playerSave.Ranking = Ranking;
            playerSave.Gold = Gold;
            playerSave.Premium = Premium;
            playerSave.Essence = Essence;
            playerSave.Inventory = Inventory;
            playerSave.Emblems = Emblems;
            playerSave.FavoriteCard = FavoriteCard;
            playerSave.FavoriteCardback = FavoriteCardback;
            playerSave.WeeklyChestSeed = WeeklyChestSeed;
            playerSave.WeeklyChestLastOpen = WeeklyChestLastOpen;
            playerSave.WeeklyChestEnergyTimestamp = WeeklyChestEnergyTimestamp;
            playerSave.LastBonusRefreshTime = LastBonusRefreshTime;
            playerSave.PveBonusEarnedToday = PveBonusEarnedToday;
            playerSave.PvpBonusEarnedToday = PvpBonusEarnedToday;
            playerSave.PersistentBonusEarnedToday = PersistentBonusEarnedToday;
            playerSave.PersistentBonus = PersistentBonus;
            playerSave.ArenaEnergy = ArenaEnergy;
            playerSave.ArenaEnergyTimeStamp = ArenaEnergyTimeStamp;
            playerSave.DailyWins = DailyWins;

            playerSave.collection = Collection;
            // With no DeckList the save gets an empty list, which the next line relies on to skip
            // the equipped lookup.
            playerSave.decks = DeckList == null ? new List<Deck>() : DeckList.Decks;
            // Stores the equipped deck as an index; e.g. decks [A, B, C] with B equipped gives 1.
            // An empty list gives 0 without evaluating the lambda, which would otherwise read
            // DeckList.Equipped. An equipped id not found in the list gives -1.
            playerSave.CurrentDeck = (playerSave.decks.Count > 0) ? playerSave.decks.FindIndex(ii => ii.Dbid == DeckList.Equipped) : 0;
            playerSave.playerModifiersUnlocked = PlayerModifiers;
            playerSave.DailyMissionCollection = DailyMissionStateCollection;
            playerSave.AchievementStateCollection = AchievementStateCollection;
            playerSave.Missions = Missions;
            playerSave.Hints = Hints;
            playerSave.PlayerSurvey = PlayerSurvey;
            playerSave.GauntletState = GauntletState;
            playerSave.ArenaState = ArenaState;
            playerSave.SavedGameState = SavedGameState;
            playerSave.SavedGameHistory = SavedGameHistory;
            playerSave.SavedPuzzleState = SavedPuzzleState;
            playerSave.UnlockedPlayerPortraits = UnlockedPlayerPortraits;
            playerSave.UnlockedCardbacks = UnlockedCardbacks;
            playerSave.MatchHistory = MatchHistory;
            playerSave.StoreSkuToLimitedOfferData = StoreSkuToLimitedOfferData;
            playerSave.PlayerLoginNotificationData = PlayerLoginNotificationData;
            playerSave.PuzzleProgress = PuzzleProgress;
            playerSave.ClaimedLevelRewards = ClaimedLevelRewards;
            playerSave.ClaimedMaatRewards = ClaimedMaatRewards;
            playerSave.PlayStats = PlayStats;
            playerSave.UserSettings = UserSettings;
            playerSave.TourneyState = TourneyState;
            playerSave.Creation = this.Creation;
            playerSave.TotalTimePlayed = this.TotalTimePlayed;
            playerSave.PlayerActivityLog = this.PlayerActivityLog;
        }
        #endregion Methods

        // -----------------------------------------------------------------------------------------
        #region Playerdata Services
        public DBID EquippedDeckId => DeckList == null ? DBID.Invalid : DeckList.Equipped;
        public DeckDigest EquippedDigest => DeckList == null ? null : DeckList.GetEquippedDeckDigest();
        public List<DeckDigest> GetDeckDigests() => DeckList == null ? null : DeckList.GetDigests();
        /// <summary>
        /// Returns null unless the id is in RetrievedDecks and a DeckList exists; only then is
        /// DeckList.Get consulted.
        /// </summary>
        public Deck GetDeck(DBID deckId) => !RetrievedDecks.Contains(deckId) || DeckList == null ? null : DeckList.Get(deckId);

        /// <summary>
        /// Replaces the deck with the same Dbid in place, or appends it if none matches. DeckList
        /// must be non-null. The id is not added to RetrievedDecks, so GetDeck returns a newly
        /// appended deck only if its id was already recorded there.
        /// </summary>
        public void SetDeck(Deck deck)
        {
            if (Verify(deck != null))
            {
                int idx = DeckList.Decks.FindIndex(dd => deck.Dbid == dd.Dbid);
                if (idx < 0)
                {
                    DeckList.Decks.Add(deck);
                }
                else
                {
                    DeckList.Decks[idx] = deck;
                }
            }
        }

        /// <summary>
        /// Stored energy plus whole seconds since the timestamp, with the elapsed time floored at 0
        /// for a future timestamp; e.g. 40 stored and a stamp 25 seconds old gives 65. No upper cap
        /// is applied here.
        /// </summary>
        public long GetArenaEnergy()
        {
            long energy = this.ArenaEnergy;
            long duration = XMath.Max(0, (long)(DateTime.UtcNow - this.ArenaEnergyTimeStamp).TotalSeconds);
            return energy + duration;
        }

        /// <summary>
        /// A null settings object returns 0 without changing any state. Otherwise the current
        /// energy plus delta is clamped to the range from 0 to ArenaEntryFeeEnergy; e.g. with a fee
        /// of 100 and 65 current, delta -50 gives 15 and delta +60 gives 100.
        /// </summary>
        public long ModifyArenaEnergy(GameSettings gameSettings, long delta)
        {
            if (gameSettings == null)
                return 0;
            long energy = XMath.Clamp<long>(GetArenaEnergy() + delta, 0, gameSettings.ArenaEntryFeeEnergy);
            // Storing the accrued total and resetting the timestamp together folds the elapsed
            // seconds into the base value, so they are not counted twice by the next
            // GetArenaEnergy.
            this.ArenaEnergy = energy;
            this.ArenaEnergyTimeStamp = DateTime.UtcNow;
            return energy;
        }
        #endregion Playerdata Services
    }

}
