/*
 * Holds a player's persisted state and loads, repairs and stores it. Load sends names that start
 * with MobPrefix to LoadMob, which reads deck data from a resource file, and sends all other names
 * to LoadLocal, which parses a JSON string from PlayerPrefs or else clones the default player and
 * stores that clone. Every loader ends in PostLoadInitialize, which fills in missing defaults,
 * applies mob data and adds default unlocks. OnAfterJsonDeserialize clears in-progress flags whose
 * saved game does not match them. The deck methods keep currentDeck a valid index and give new
 * decks the lowest free id incrementor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrisaTec.Util;
using BrisaTec.Ccg;
using UnityEngine;

namespace BrisaTec.Ccg {
[Serializable]
public class PlayerSaveData : IJsonSerializeReceiver {
    /// <summary>
    /// Not serialized; the loaders set it after parsing, and it also forms the PlayerPrefs save
    /// key.
    /// </summary>
    [NonSerialized]
    public string name;
    /// <summary>
    /// True only when LoadDefaultPlayer is called with allowSave; LoadLocal and
    /// CloneFromDefaultPlayer set it to false.
    /// </summary>
    [NonSerialized]
    public bool isDefaultPlayer;
    /// <summary>
    /// Set by LoadMob before PostLoadInitialize; it switches that method to the mob branch and
    /// stops Save from writing locally.
    /// </summary>
    [NonSerialized]
    public bool isMob;

    public GUID portrait;
    public PlayerDataStatusFlags flags;
    public GameDifficulty Difficulty;

    public long Creation;
    public long TotalTimePlayed;

    public int    Level;
    public int    Experience;
    public int    Maat;
    public int    Ka;
    public Ranking Ranking;

    public int    Karma;

    public int    Gold;
    public int    Premium;
    public int    Essence;
    public int    Emblems;

    public ulong WeeklyChestSeed;
    public DateTime WeeklyChestLastOpen;
    public DateTime WeeklyChestEnergyTimestamp;
    public DateTime LastBonusRefreshTime;
    public int      PveBonusEarnedToday;
    public int      PvpBonusEarnedToday;
    public int      PersistentBonusEarnedToday;
    public int      PersistentBonus;
    public long     ArenaEnergy;
    public DateTime ArenaEnergyTimeStamp;
    public int      DailyWins;
    public GUID FavoriteCard;
    public DeckCardback FavoriteCardback;

    public Inventory Inventory;
    public Dictionary<GUID, DateTime> StoreSkuToLimitedOfferData;

    public CardCollection collection = new CardCollection();

    public List<Deck> decks = new List<Deck>();
    /// <summary>
    /// Index into decks; PostLoadInitialize resets it to 0 when it is out of range.
    /// </summary>
    public int currentDeck;

    public HashSet<GUID> playerModifiersUnlocked = new HashSet<GUID>();
    public int playerModifiersAllowedCount = 2;

    /// <summary>
    /// A value is kept only if it is non-negative and either 0 or below decks.Count, so 0 is
    /// accepted even with no decks; with 3 decks, setting 3 leaves the old value.
    /// </summary>
    public int CurrentDeck {
        get { return currentDeck;}
        set {
            if (XDebug.Verify(value >= 0)) {
                if(XDebug.Verify((value == 0 || value < decks.Count))) {
                    currentDeck = value;
                }
            }
        }
    }
    /// <summary>
    /// Indexes decks directly, so it needs a deck at currentDeck.
    /// </summary>
    public Deck CurrentDeckData {
        get { return decks[currentDeck]; }
    }

    public SHints Hints;
    public PlayerSurvey PlayerSurvey;

    public GUID currentArea;

    /// <summary>
    /// Load strips this leading character and looks up the rest as a mob name, so "-Name" looks up
    /// mob "Name".
    /// </summary>
    public const char MobPrefix = '-';

    /// <summary>
    /// For example, "Player1" gives the key "Player1.sav".
    /// </summary>
    public static string getSaveKey(string playerName) { return playerName + ".sav"; }

    public HashSet<GUID> UnlockedPlayerPortraits = new HashSet<GUID>();
    public HashSet<GUID> UnlockedCardbacks = new HashSet<GUID>();

    public MissionState Missions;
    public CrucibleState   CrucibleState;
    public GauntletState GauntletState;
    public ArenaState ArenaState;
    public Trials Trials;
    public Dictionary<int, UInt64> PuzzleProgress;

    public BitSet ClaimedLevelRewards;
    public BitSet ClaimedMaatRewards;

    public SDailyMissionStateCollection DailyMissionCollection;
    public List<AchievementState> AchievementStateCollection;

    public SGame SavedGameState;
    public GameHistory SavedGameHistory;
    public SGame SavedPuzzleState;
    public MatchHistory MatchHistory;

    public Dictionary<GUID, PlayerLoginNotificationData> PlayerLoginNotificationData;

    public PlayStats PlayStats;
    public UserSettings UserSettings;
    public PlayerTourneyState TourneyState;

    public PlayerActivityLog PlayerActivityLog;

    /// <summary>
    /// With several flags OR-ed together this returns true if any one of them is set.
    /// </summary>
    public bool GetFlag(PlayerDataStatusFlags flag) { return (flags & flag) != 0; }
    public void SetFlag(PlayerDataStatusFlags flag, bool value = true) {
        if (value) {
            flags |= flag;
        } else {
            flags &= ~flag;
        }
    }

    public static string DefaultName { get { return Environment.UserName; } }
    /// <summary>
    /// Reads the name that Save last wrote; a missing or empty value falls back to the OS user
    /// name.
    /// </summary>
    public static string PlayerPrefsName {
        get {
            string name = null;
            if (PlayerPrefs.HasKey("PlayerName")) {
                name = PlayerPrefs.GetString("PlayerName");
            }

            if (string.IsNullOrEmpty(name)) {
                name = DefaultName;
                XDebug.Log("Pulled name [{0}] from environment", name);
            }

            return name;
        }
    }

    /// <summary>
    /// An empty or unparsable save counts as missing; with buildDefaultOnError the default clone is
    /// written back at once, so the next load finds a save.
    /// </summary>
    static PlayerSaveData LoadLocal(string playerName, bool buildDefaultOnError = true) {
        var data = (PlayerSaveData)null;
        var key = getSaveKey(playerName);
        var text = (string)null;
        if (PlayerPrefs.HasKey(key)) {
            text = PlayerPrefs.GetString(key);
        }

        if (!string.IsNullOrEmpty(text)) {
            XDebug.Log("Load player [{0}] save: {1}", playerName, text);
            string errorMessage;
            if (Json.Parse(text, out data, out errorMessage, Json.OptionFlags.PerformVersioning)) {
                data.name = playerName;
            } else {
                XDebug.LogError("Error parsing player save: " + errorMessage);
                data = null;
            }
        }

        if (data == null && buildDefaultOnError) {
            XDebug.Log("Missing savefile, loading default player. Savefile:{0};", key);
            data = CloneFromDefaultPlayer(playerName);
            data.SaveLocal();
        }

        // Runs after a possible clone so that defaults are filled in either way; fixDeckDbids then
        // gives ids to decks whose ids are not of the Deck class.
        data.PostLoadInitialize();
        data.fixDeckDbids();
        data.isDefaultPlayer = false;
        return data;
    }

    /// <summary>
    /// Returns null when the name has the mob prefix but the world database has no such mob.
    /// </summary>
    public static PlayerSaveData Load(string name) {
        if(name.Length > 0 && name[0] == MobPrefix) {
            string newname = name.Substring(1);

            var mob = MTSingleton<WorldDatabase>.Instance.GetMob(newname);
            if (mob == null) {
                return null;
            }

            return LoadMob(mob);
        }
        return LoadLocal(name);
    }
    public static PlayerSaveData LoadLast() { return Load(PlayerPrefsName); }

    /// <summary>
    /// For mobs, gives decks without an id an id from their list position and overwrites the
    /// portrait, the level and up to three deck names from the mob record; other players get the
    /// default-unlocked relics. Both kinds then have their deck list, index and core fields
    /// repaired.
    /// </summary>
    void PostLoadInitialize() {
        if (isMob) {
            foreach (var deck in this.decks) {
                if (deck.Dbid == DBID.Invalid) {
                    // The list position becomes the incrementor, so the third deck gets
                    // incrementor 2.
                    deck.Dbid = DBID.Generate(DBID.Class.Deck, this.decks.IndexOf(deck));
                }
            }
            var mob = MTSingleton<WorldDatabase>.Instance.GetMob(name);
            if (XDebug.Verify(mob != null)) {
                this.portrait = mob.portrait;
                this.Level = mob.Level;
                if (this.decks.Count > 0 && !string.IsNullOrEmpty(mob.deck1)) {
                    this.decks[0].Name = mob.deck1;
                    decks[0].CheckDefaultEquippedPlayerModifiers();
                }
                if (this.decks.Count > 1 && !string.IsNullOrEmpty(mob.deck2)) {
                    this.decks[1].Name = mob.deck2;
                    decks[1].CheckDefaultEquippedPlayerModifiers();
                }
                if (this.decks.Count > 2 && !string.IsNullOrEmpty(mob.deck3)) {
                    this.decks[2].Name = mob.deck3;
                    decks[2].CheckDefaultEquippedPlayerModifiers();
                }
            }
        } else {
            foreach (var relic in MTSingleton<CardDatabase>.Instance.Relics.GetDefaultUnlocked()) {
                playerModifiersUnlocked.Add(relic);
            }
        }
        // An empty deck list gets one new deck named by the raw key "DefaultDeckName"; SaveDeck
        // stores it and makes it current.
        if (decks.Count == 0) {
            var deck = CreateDeck("DefaultDeckName");
            if (XDebug.Verify(deck != null)) {
                SaveDeck(deck);
            }
        } else {
            foreach (var deck in decks) {
                deck.CheckDefaultEquippedPlayerModifiers();
            }
        }

        if (currentDeck >= decks.Count) {
            currentDeck = 0;
        }

        if (Inventory == null) {
            Inventory = new Inventory();
        }

        // A zero Level or Creation is treated as unset and replaced with 1 or the current time.
        if (Level == 0) {
            Level = 1;
        }

        if(Creation == 0) {
            Creation = XTime.Milliseconds;
        }

        if (Ranking == null) {
            Ranking = null;
        }

        if(Hints == null) {
            Hints = new SHints();
        }

        // A portrait with no framing in the ArtDatabase is set to Invalid.
        if (!ArtDatabase.Instance.ContainsFraming(this.portrait)) {
            this.portrait = GUID.Invalid;
        }
        // The default-unlocked portraits and cardbacks are added on every load; the hash sets drop
        // duplicates.
        foreach (var p in MTSingleton<WorldDatabase>.Instance.GetPlayerPortraits()) {
            if (p.DefaultUnlocked) {
                UnlockedPlayerPortraits.Add(p.Portrait);
            }
        }

        foreach (var c in MTSingleton<WorldDatabase>.Instance.GetCardbacks()) {
            if (c.DefaultUnlocked) {
                UnlockedCardbacks.Add(c.Guid);
            }
        }
    }

    /// <summary>
    /// Reads the DefaultPlayer text asset and builds a player in code when that asset is missing or
    /// fails to parse. The name, PersistentBonus and Creation are then set over whatever the asset
    /// held.
    /// </summary>
    public static PlayerSaveData LoadDefaultPlayer(bool allowSave = false) {
        PlayerSaveData player = null;
        var obj = Resources.Load(FileSystem.PathCombine(FileSystem.GameDataResourcePath, "DefaultPlayer"));
        var text = obj as TextAsset;
        if (text != null) {
            if (!Json.Parse(text.text, out player, Json.OptionFlags.PerformVersioning)) {
                player = null;
            }
        }
        if (!XDebug.Verify(player != null, "Unable to load DefaultPlayer.json - building default from code.")) {
            player = buildDefaultInCodePlayer();
        }
        player.name = "DefaultPlayer";
        player.PersistentBonus = 10800;
        player.isDefaultPlayer = allowSave;
        player.Creation = XTime.Milliseconds;
        player.PostLoadInitialize();
        return player;
    }

    /// <summary>
    /// Builds a player with one card at one copy, in both the collection and a single deck. It
    /// writes that player as DefaultPlayer.json to the writable game data path, with the same JSON
    /// options SaveLocal uses.
    /// </summary>
    static PlayerSaveData buildDefaultInCodePlayer() {
        var p = new PlayerSaveData();
        p.collection.SetCardCount((GUID)423771288673588760UL, 1);
        var deck = new Deck();
        deck.Name = Localization.Get("DefaultDeckName");
        deck.SetCardCount((GUID)423771288673588760UL, 1);
        p.decks.Add(deck);
        p.CurrentDeck = 0;
        string output;
        output = Json.Write(p, Json.OptionFlags.WriteEnumsAsStrings | Json.OptionFlags.DoNotMask | Json.OptionFlags.WriteVersion | Json.OptionFlags.Persistence, int.MaxValue);
        FileSystem.WriteAllTextRobust(FileSystem.PathCombine(FileSystem.WriteableGameDataJsonPath, "DefaultPlayer.json"), output);
        return p;
    }

    /// <summary>
    /// Loads the default player again on each call, so every caller gets its own object.
    /// </summary>
    static PlayerSaveData CloneFromDefaultPlayer(string playerName) {
        var data = LoadDefaultPlayer();
        data.isDefaultPlayer = false;
        data.name = playerName;
        return data;
    }

    /// <summary>
    /// Does nothing for an empty deck name. An index past the end adds a deck with DBID index + 1
    /// only for editor-only mobs, so index 0 gives DBID 1; otherwise the existing deck is renamed.
    /// </summary>
    static void initMobDeck(MobData mobData, PlayerSaveData data, int index, string deckName) {
        if (!string.IsNullOrEmpty(deckName)) {
            if (data.decks.Count <= index) {
                if (mobData.editorOnly) {
                    data.decks.Add(new Deck(new DBID((ulong)index + 1), deckName, GUID.Invalid, new DeckCardback(), 0, 0, 0, DeckFlags.StandardLegal, GUID.Invalid, GUID.Invalid, 0, null));
                }
            } else {
                data.decks[index].Name = deckName;
            }
        }
    }

    /// <summary>
    /// Returns null with a warning when the MobDecks resource is missing; on success the collection
    /// is replaced with an empty one before initialization.
    /// </summary>
    public static PlayerSaveData LoadMob(MobData mobData) {
        var deckData = Json.FromJsonResouceFile<PlayerSaveData>("MobDecks/" + mobData.name, false, Json.OptionFlags.PerformVersioning);
        if (deckData == null) {
            if (mobData.IsEnabledInRelease) {
                XDebug.LogWarning("Failed to load mob " + mobData.name + ".");
            } else {
                XDebug.LogWarning("Failed to load mob " + mobData.name + ". It's set to development only.");
            }
            return null;
        }
        
        deckData.name = mobData.name;
        deckData.isMob = true;
        if (deckData.decks == null) {
            deckData.decks = new List<Deck>();
        }
        initMobDeck(mobData, deckData, 0, mobData.deck1);
        initMobDeck(mobData, deckData, 1, mobData.deck2);
        initMobDeck(mobData, deckData, 2, mobData.deck3);

        deckData.collection = new CardCollection();
        deckData.PostLoadInitialize();
        return deckData;
    }

    /// <summary>
    /// Writes the same versioned JSON that LoadLocal parses, under the key from getSaveKey.
    /// </summary>
    public void SaveLocal() {
        var key = getSaveKey(this.name);
        var text = Json.Write(this , Json.OptionFlags.WriteEnumsAsStrings | Json.OptionFlags.DoNotMask | Json.OptionFlags.WriteVersion | Json.OptionFlags.Persistence, int.MaxValue);
        PlayerPrefs.SetString(key, text);
    }

    /// <summary>
    /// Mobs are not written locally, but their name is still stored as the PlayerName that LoadLast
    /// reads.
    /// </summary>
    public void Save(bool saveMob) {
        var nameCopy = this.name;
        if (!this.isMob) {
            SaveLocal();
        }
        PlayerPrefs.SetString("PlayerName", nameCopy);
    }

    /// <summary>
    /// Returns false when no deck has that id or it is already the current deck.
    /// </summary>
    public bool SetEquippedDeck(DBID deckId) {
        var newDeckIndex = decks.FindIndex(ii => ii.Dbid == deckId);
        if (newDeckIndex >= 0 && newDeckIndex < decks.Count && currentDeck != newDeckIndex) {
            currentDeck = newDeckIndex;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Picks the lowest positive incrementor no deck uses; decks with 1, 2 and 4 give 3. Null decks
    /// are skipped.
    /// </summary>
    DBID getNewDeckId() {
        var existingDeckIncrementors = new HashSet<UInt64>();
        foreach (var deck in decks) {
            if (deck != null) {
                existingDeckIncrementors.Add(deck.Dbid.GetIncrementor());
            }
        }
        for (int i = 1; i < System.Int32.MaxValue; i++) {
            if (!existingDeckIncrementors.Contains((ulong)i)) {
                return DBID.Generate(DBID.Class.Deck, i);
            }
        }
        XDebug.LogError("Unable to get new deck id");
        return DBID.Generate(DBID.Class.Deck);
    }

    /// <summary>
    /// The deck is not added to decks; SaveDeck must be called to store it.
    /// </summary>
    public Deck CreateDeck(string name) {
        var deck = new Deck { Name = name, Dbid = getNewDeckId() };
        deck.CheckDefaultEquippedPlayerModifiers();
        return deck;
    }

    /// <summary>
    /// Matches by Dbid. An unknown id is replaced with a fresh one and the deck is appended, while
    /// a known id replaces the deck in place; either way the deck becomes current.
    /// </summary>
    public int SaveDeck(Deck deck) { // returns index of deck in decks
        if (!XDebug.Verify(deck != null)) { return -1; }
        var curIdx = decks.FindIndex(ii => ii.Dbid == deck.Dbid);
        if (curIdx < 0) {
            deck.Dbid = getNewDeckId();
            decks.Add(deck);
            CurrentDeck = decks.Count - 1;
        } else {
            decks[curIdx] = deck;
            CurrentDeck = curIdx;
        }
        return CurrentDeck;
    }

    /// <summary>
    /// The clone gets a new id and is inserted just after its source, pushing later decks down;
    /// copying index 1 puts the copy at 2 and makes it current.
    /// </summary>
    public int CopyDeck(int index, string name) { // returns index of copied deck in decks
        if (!XDebug.Verify(index >= 0 && index < decks.Count)) { return -1; }
        var newDeck = decks[index].Clone(getNewDeckId());
        ++index;
        decks.Insert(index, newDeck);
        CurrentDeck = index;
        return CurrentDeck;
    }

    /// <summary>
    /// Removing a deck at or before the current one moves the current index back by one, clamped to
    /// the list; with current 2, deleting index 0 gives 1. The result is saved at once.
    /// </summary>
    public bool DeleteDeck(DBID deckId) {
        var curIdx = decks.FindIndex(ii => ii.Dbid == deckId);
        if (!XDebug.Verify(curIdx >= 0)) { return false; }

        decks.RemoveAt(curIdx);

        if (curIdx <= currentDeck) {
            if (decks.Count > 0) {
                currentDeck = XMath.Clamp(currentDeck - 1, 0, decks.Count - 1);
            } else {
                currentDeck = 0;
            }
        }

        SaveLocal();

        return true;
    }

    /// <summary>
    /// Returns the first deck whose name matches exactly, or null.
    /// </summary>
    public Deck GetDeck(string name) {
        foreach (var d in decks) {
            if (d.Name == name) {
                return d;
            }
        }
        return null;
    }

    public Deck GetDeck(DBID dbid) {
        return decks.Find(ii => ii.Dbid == dbid);
    }

    /// <summary>
    /// The first pass sets maxIncrementor to one more than the highest Deck-class incrementor. The
    /// second pass numbers each deck of another class from above that. For incrementors 1 and 3,
    /// max becomes 4, and such decks get 5, then 6.
    /// </summary>
    public void fixDeckDbids() {
        int maxIncrementor = 0;
        foreach (var deck in decks) {
            if (deck.Dbid.GetClass() != DBID.Class.Deck) { continue; }
            int curValue = (int)deck.Dbid.GetIncrementor();
            if (curValue >= maxIncrementor) {
                maxIncrementor = curValue + 1;
            }
        }

        foreach (var deck in decks) {
            if (deck.Dbid.GetClass() != DBID.Class.Deck) {
                deck.Dbid = DBID.Generate(DBID.Class.Deck, ++maxIncrementor);
            }
        }
    }

    public void OnBeforeJsonSerialize(Json.OptionFlags flags) { }

    /// <summary>
    /// Makes sure each deck has a PlayerModifiers list and that the collection exists. It then
    /// clears each in-progress flag whose saved state is missing or has a different match type. A
    /// story game is also cleared when its mission is hidden.
    /// </summary>
    public void OnAfterJsonDeserialize(Json.OptionFlags flags) {
        foreach (var deck in decks) {
            XList.GetAndCreateIfNull(ref deck.PlayerModifiers);
        }
        if (this.collection == null) {
            this.collection = new CardCollection();
        }
        if (this.playerModifiersUnlocked == null && !this.isMob) {
            this.playerModifiersUnlocked = new HashSet<GUID>();
        }
        if (!ArtDatabase.Instance.ContainsFraming(this.portrait)) {
            this.portrait = Globals.DefaultPlayerPortrait;
        }
        if ((this.Missions == null) && !this.isMob) {
            this.Missions = new MissionState();
        }
        if ((this.GauntletState == null) && !this.isMob) {
            this.GauntletState = new GauntletState();
        }
        //PVE
        if (this.GetFlag(PlayerDataStatusFlags.StoryGameInProgress)) {
            if (SavedGameState == null || SavedGameState.GameSetup == null || SavedGameState.GameSetup.MatchType != MatchType.Story) {
                this.SetFlag(PlayerDataStatusFlags.StoryGameInProgress, false);
            } else if (SavedGameState != null && MTSingleton<WorldDatabase>.Instance.IsMissionHidden(SavedGameState.GameSetup.MissionGuid)) {
                this.SetFlag(PlayerDataStatusFlags.StoryGameInProgress, false);
            }
        }
        //Brawl
        if (this.GetFlag(PlayerDataStatusFlags.BrawlGameInProgress)) {
            if (SavedGameState == null || SavedGameState.GameSetup == null || SavedGameState.GameSetup.MatchType != MatchType.Brawl) {
                this.SetFlag(PlayerDataStatusFlags.BrawlGameInProgress, false);
            }
        }
        //Practice
        if (this.GetFlag(PlayerDataStatusFlags.PracticeGameInProgress)) {
            if (SavedGameState == null || SavedGameState.GameSetup == null || SavedGameState.GameSetup.MatchType != MatchType.Practice) {
                this.SetFlag(PlayerDataStatusFlags.PracticeGameInProgress, false);
            }
        }
        //Trials
        if (this.GetFlag(PlayerDataStatusFlags.TrialsInProgress)) {
            if (SavedGameState == null || SavedGameState.GameSetup == null || SavedGameState.GameSetup.MatchType != MatchType.Trials) {
                this.SetFlag(PlayerDataStatusFlags.TrialsInProgress, false);
            }
        }
        //Puzzle
        if (this.GetFlag(PlayerDataStatusFlags.PuzzleGameInProgress)) {
            if (SavedPuzzleState == null || SavedPuzzleState.GameSetup == null || SavedPuzzleState.GameSetup.MatchType != MatchType.Puzzle) {
                this.SetFlag(PlayerDataStatusFlags.PuzzleGameInProgress, false);
            }
        }

        // SavedGameState and its history are kept only while the story or the brawl flag is still
        // set.
        if (SavedGameState != null && !this.GetFlag(PlayerDataStatusFlags.StoryGameInProgress | PlayerDataStatusFlags.BrawlGameInProgress)) {
            SavedGameState = null;
            SavedGameHistory = null;
        }
        if (SavedPuzzleState != null && !this.GetFlag(PlayerDataStatusFlags.PuzzleGameInProgress)) {
            SavedPuzzleState = null;
        }
    }
}
}
