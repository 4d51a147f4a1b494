/*
 * Holds the configuration for one match (version, id, match type, game mode, RNG seed, player
 * list, optional scenario and cheat bits) and moves it to and from JSON. Both load paths,
 * ReadFromJson and LoadFromResource, finish through PostSerialize, which runs Init: the CRC32
 * checksum is computed first and then handed with the setup to GameDatabase.Backup, so the
 * checksum is current when the backup is made. WriteToPersistence saves a copy with the id value
 * zeroed, and LoadFromResource prefers that saved file over the bundled resource. Static helpers
 * derive game mode, player count and turn timer from a MatchType.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

using XDebug = BrisaTec.XDebug;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Setup of the game state, loaded from json for offline testing for the most part.
    /// </summary>
    [Serializable]
    public class GameSetup
    {
        /// <summary>
        /// Set only by LoadFromResource; when it stays null, Init backs up under the name
        /// "GameSetup" instead.
        /// </summary>
        [NonSerialized, OmitFromChecksum]
        public string filename;
        /// <summary>
        /// Filled by Checksum and not updated by later field changes until Checksum runs again.
        /// </summary>
        [NonSerialized, OmitFromChecksum]
        public uint checksum;

        public int Version;
        public DBID id;
        public MatchType MatchType;
        public GameMode gameMode;

        /// <summary>
        /// Initial state of the rng.
        /// </summary>
        public ulong rngSeed = 1;

        public List<PlayerSetup> players = new List<PlayerSetup>();

        // the mission guid for the current play session, only applies if this is a 1v1 offline game
        public GUID MissionGuid;

        public bool CanGiveRewards;
        public ScenarioScript Scenario;
        public string ScenarioScript;

        public ulong CheatSettings = 0;

        [NonSerialized, OmitFromChecksum]
        public Func<SGame, GameHistory, bool> SaveFunc;

        /// <summary>
        /// Leaves Version at 0, so a setup built this way fails the Version check in Clone unless
        /// Version is set afterwards.
        /// </summary>
        public GameSetup()
        {
        }

        public static GameSetup CreateDummy()
        {
            // Uses an invalid id, seed 0 and MatchType.None.
            return new GameSetup(DBID.Invalid, 0, MatchType.None, GameMode.FreeForAll);
        }

        public GameSetup(DBID dbid, ulong seed, MatchType matchType, GameMode gameMode)
        {
            // Stamps the current version, which Clone later verifies.
            Version = XVersion.Current;
            id = dbid;
            rngSeed = seed;
            this.MatchType = matchType;
            this.gameMode = gameMode;
        }

        public void Checksum()
        {
            // The CRC32 is started from 0 and taken over this whole object.
            checksum = CRC32.AddObject(this, 0);
        }

        public void Init()
        {
            Checksum();
            XDebug.Log("GameSetup players: {0}   crc: {1:x}", players.Count, checksum);
            // The backup is keyed by the file name and the checksum just computed, so Checksum
            // must run before this call.
            GameDatabase.Backup(this, filename ?? "GameSetup", checksum);
        }

        private void PostSerialize()
        {
            Init();
        }

        public static GameSetup ReadFromJson(string json, bool generateBackup = false)
        {
            GameSetup ret;
            XDebug.Verify(Json.Parse(json, out ret, Json.OptionFlags.PerformVersioning));
            ret.PostSerialize();

            return ret;
        }

        private static string persistentGameSetupFilePath(string filename)
        {
            // For example, filename "duel" gives PersistentDataPath + "/Setup/duel.json".
            return FileSystem.PersistentDataPath + "/Setup/" + filename + ".json";
        }

        public void WriteToPersistence(string filename)
        {
            XDebug.Log("Writing game setup.");

            // The id value is zeroed only while the JSON is written and then restored, so the
            // saved file carries id 0 while this object keeps its id; LoadFromResource replaces
            // the id on load anyway.
            DBID id = this.id;
            this.id.value = 0;
            string json = Json.Write(this, Json.OptionFlags.WriteEnumsAsStrings | Json.OptionFlags.DoNotMask | Json.OptionFlags.WriteVersion | Json.OptionFlags.Persistence);
            this.id = id;

            // this is world-io, but we can support outside of a worker since it is quick and infrequent.
            FileSystem.WriteAllTextRobust(persistentGameSetupFilePath(filename), json);
        }

        public static GameSetup LoadFromResource(string filename)
        {
            GameSetup setup = null;

            string path = persistentGameSetupFilePath(filename);
            // The Setup directory is created if needed before checking for the file.
            FileSystem.VerifyDirectoryExists(FileSystem.GetDirectoryFromFilePath(path));

            // we store the game setup in persistent storage only if it's been written in the game. Otherwise we load it from resources.
            if (FileSystem.FileExists(path))
            {
                string error;
                if (!Json.Parse(FileSystem.ReadAllText(path), out setup, out error, Json.OptionFlags.PerformVersioning))
                {
                    XDebug.Verify(false, "Error parsing game setup: {0} from {1}", error, path);
                    // After reporting the parse error, loading falls back to the bundled resource
                    // of the same name.
                    setup = Json.FromJsonResouceFile<GameSetup>(filename, true, Json.OptionFlags.PerformVersioning);
                }
            }
            else
            {
                setup = Json.FromJsonResouceFile<GameSetup>(filename, true, Json.OptionFlags.PerformVersioning);
            }

            // Whatever id came from JSON is replaced by a newly generated DBID of class Other.
            DBID.Init(0);
            setup.id = DBID.Generate(DBID.Class.Other);

            // Set before PostSerialize so that Init backs up under this name rather than the
            // default.
            setup.filename = filename;

            setup.PostSerialize();

            return setup;
        }

        public bool IsFourPlayer
        {
            // Only TwoHeadedGiant counts as four-player.
            get { return gameMode == GameMode.TwoHeadedGiant; }
        }

        // for bypassing player id checks when player controlled by ai
        public bool IsMultiplayer
        {
            get
            {
                // True when any player's controller differs from player 0's; for example
                // controllers A, A, B give true, all A give false, and an empty list fails the
                // Verify and gives false.
                bool isMultiplayer = false;
                if (XDebug.Verify(players.Count > 0))
                {
                    DBID playerControllerId = players[0].controller;
                    for (int i = 1; i < players.Count; i++)
                    {
                        if (players[i].controller != playerControllerId)
                        {
                            isMultiplayer = true;
                            break;
                        }
                    }
                }

                return isMultiplayer;
            }
        }

        public bool UseTrueClientServer
        {
            get { return IsMultiplayer; }
        }

        public bool DisconnectedAutoConcedeEnabled
        {
            // Since UseTrueClientServer returns IsMultiplayer, this is the same as IsMultiplayer.
            get { return IsMultiplayer && UseTrueClientServer; }
        }

        public static GameMode GetGameModeFromMatchType(MatchType matchType)
        {
            switch (matchType)
            {
                case MatchType.Demo:
                case MatchType.Practice:
                case MatchType.Story:
                case MatchType.Brawl:
                case MatchType.Gauntlet:
                case MatchType.Versus:
                case MatchType.Arena:
                case MatchType.Puzzle:
                case MatchType.Trials:
                    return GameMode.FreeForAll;
                case MatchType.Ranked:
                    // Ranked is reported as unexpected but still mapped to FreeForAll like Versus.
                    XDebug.Verify(false, "Ranked games should have a match type of versus");
                    return GameMode.FreeForAll;
                case MatchType.TwoHG:
                    return GameMode.TwoHeadedGiant;
                default:
                    XDebug.Verify(false, "Unexpected match type");
                    return GameMode.FreeForAll;
            }
        }

        /// <summary>
        /// Returns 0 for the solo match types, 75 for Versus, Ranked and Arena, and 90 for TwoHG;
        /// an unknown type asserts and returns 0.
        /// </summary>
        public int GetPlayerTurnTimer(PlayerSetup playerSetup, bool isRanked, bool hasMobs)
        {
            switch (MatchType)
            {
                case MatchType.Demo:
                case MatchType.Practice:
                case MatchType.Story:
                case MatchType.Brawl:
                case MatchType.Gauntlet:
                case MatchType.Puzzle:
                case MatchType.Trials:
                    return 0;

                case MatchType.Versus:
                case MatchType.Ranked:
                case MatchType.Arena:
                    return 75;

                case MatchType.TwoHG:
                    return 90;

                default:
                    XDebug.Verify(false, "Unexpected match type");
                    return 0;
            }
        }

        public static int GetPlayerCountFromMatchType(MatchType matchType)
        {
            switch (matchType)
            {
                case MatchType.Demo:
                case MatchType.Practice:
                case MatchType.Story:
                case MatchType.Brawl:
                case MatchType.Gauntlet:
                case MatchType.Puzzle:
                case MatchType.Trials:
                    return 1;

                case MatchType.Versus:
                case MatchType.Arena:
                    return 2;

                case MatchType.Ranked:
                    XDebug.Verify(false, "Ranked games should have a match type of versus");
                    return 2;

                case MatchType.TwoHG:
                    return 4;

                default:
                    XDebug.Verify(false, "Unexpected match type: {0}", matchType);
                    // An unknown type yields 0 players, which IsSinglePlayerFromMatchType then
                    // counts as single player.
                    return 0;
            }
        }

        public static bool IsSinglePlayerFromMatchType(MatchType matchType)
        {
            // For example, Versus gives 2 and so false, while Story gives 1 and so true.
            return GetPlayerCountFromMatchType(matchType) <= 1;
        }

        public GameSetup Clone()
        {
            // Cloning requires the setup to be at the current version.
            XDebug.Verify(Version == XVersion.Current);
            // CanGiveRewards and CheatSettings are copied into the clone along with the other
            // fields.
            GameSetup setup = new GameSetup(id, rngSeed, MatchType, gameMode);
            setup.CanGiveRewards = CanGiveRewards;
            setup.CheatSettings = CheatSettings;
            // Each player is cloned into a new list, so changes to the clone's players leave this
            // setup's list untouched; filename, checksum and SaveFunc are not carried over.
            setup.players = new List<PlayerSetup>(players.Count);
            setup.MissionGuid = MissionGuid;
            foreach (PlayerSetup player in players)
            {
                setup.players.Add(player.Clone());
            }

            // scripting demos
            if (Scenario != null)
            {
                // The scenario is cloned only when present, while ScenarioScript is assigned as
                // is.
                setup.Scenario = Scenario.Clone();
            }
            setup.ScenarioScript = ScenarioScript;

            return setup;
        }

        public int FindPlayerIndex(DBID accountId)
        {
            // Matches only non-AI players with this id and returns -1 when none matches.
            return players.FindIndex(player => player.id == accountId && !player.isAi);
        }

        public PlayerSetup GetPlayer(DBID accountId)
        {
            // Unlike FindPlayerIndex, this also matches AI players and returns the first match, or
            // null when none matches.
            return players.Find(player => player.id == accountId);
        }
    }
}
