/*
 * Builds and holds the game's static data tables as one singleton. Each table comes from its own
 * LoadFromResource call, and a post-processing pass runs once all tables are assigned. Most
 * members forward a lookup to one table, and many guard the table with XDebug.Verify, returning
 * null, 0, -1 or false when that check fails. The class also contains the arithmetic for clamping
 * player experience, advancing player level and clamping maat.
 */
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class WorldDatabase : MTSingleton<WorldDatabase>, ISingleton
    {
        public PlayerLevelDatabase playerleveldb;
        public PlayerMaatDatabase playermaatdb;
        public MobDatabase mobdb;
        public GauntletMobDatabase gauntletmobdb;
        public GauntletDatabase gauntletdb;
        public ArenaDatabase arenadb;
        public GauntletLevelDatabase gauntletleveldb;
        public MissionDatabase missiondb;
        public AreaDatabase areadb;
        public NodeDatabase nodedb;
        public PlayerPortraitDatabase playerportraitdb;
        public CardbackDatabase cardbackdb;
        public RarityDatabase raritydb;
        public StoryDatabase storydb;
        public SeasonDatabase seasondb;
        public PreconDecksDatabase precondb;
        public TagsDatabase tagsdb;
        public PuzzleDatabase puzzledb;

        /// <summary>
        /// The singleton's initialisation does not reuse an existing object; it builds a fresh
        /// instance through loadFromResource, so it returns null if that call refuses to load.
        /// </summary>
        public ISingleton Init()
        {
            return loadFromResource();
        }

        /// <summary>
        /// This flag is set once and never cleared in this class, so only the first call builds a
        /// database and every later call returns null.
        /// </summary>
        static bool isLoadingFromResource;
        public static WorldDatabase loadFromResource()
        {
            WorldDatabase wdb = null;

            if (XDebug.Verify(isLoadingFromResource == false))
            {
                isLoadingFromResource = true;

                // Each loader receives the partly built instance. Fields assigned earlier in this
                // sequence are already set, while later ones are still null, so reordering these
                // lines can change what a loader finds on wdb.
                wdb = new WorldDatabase();
                wdb.playerportraitdb = PlayerPortraitDatabase.LoadFromResource(wdb);
                wdb.playerleveldb = PlayerLevelDatabase.LoadFromResource(wdb);
                wdb.playermaatdb = PlayerMaatDatabase.LoadFromResource(wdb);
                wdb.areadb = AreaDatabase.LoadFromResource(wdb);
                wdb.nodedb = NodeDatabase.LoadFromResource(wdb);
                wdb.mobdb = MobDatabase.LoadFromResource(wdb);
                wdb.gauntletmobdb = GauntletMobDatabase.LoadFromResource(wdb);
                wdb.gauntletdb = GauntletDatabase.LoadFromResource(wdb);
                wdb.gauntletleveldb = GauntletLevelDatabase.LoadFromResource(wdb);
                wdb.arenadb = ArenaDatabase.LoadFromResource(wdb);
                wdb.cardbackdb = CardbackDatabase.LoadFromResource(wdb);
                wdb.missiondb = MissionDatabase.LoadFromResource(wdb);
                wdb.raritydb = RarityDatabase.LoadFromResource(wdb);
                wdb.storydb = StoryDatabase.LoadFromResource(wdb);
                wdb.seasondb = SeasonDatabase.LoadFromResource(wdb);
                wdb.tagsdb = TagsDatabase.LoadFromResource(wdb);
                wdb.precondb = PreconDecksDatabase.LoadFromResource(wdb);
                wdb.puzzledb = PuzzleDatabase.LoadFromResource(wdb);
                // Post-processing runs only after every table field has been assigned, because it
                // reads the mission, gauntlet and story tables.
                wdb.PostSerialize();
            }

            return wdb;
        }


        public static void Backup(string filename, object obj, uint checksum)
        {
        }


        /// <summary>
        /// The gauntlet table receives this instance, so its post-processing can read the other
        /// tables. A table whose Verify check fails is skipped and the remaining ones still run.
        /// </summary>
        public void PostSerialize()
        {

            if (XDebug.Verify(missiondb != null))
                missiondb.PostProcess();

            if (XDebug.Verify(gauntletdb != null))
                gauntletdb.PostProcess(this);

            if (XDebug.Verify(storydb != null))
                storydb.PostProcess();
        }

        public RarityData GetRarityData(CardRarity rarity)
        {
            return raritydb.Get(rarity);
        }


        public AreaData GetArea(GUID guid)
        {
            return areadb.Get(guid);
        }


        public AreaData GetArea(string name)
        {
            return areadb.Get(name);
        }

        /// <summary>
        /// Returns the mission table's own list object, so a caller that modifies it changes the
        /// table's data.
        /// </summary>
        public List<MissionData> Missions
        {
            get
            {
                if (!XDebug.Verify(missiondb != null))
                    return null;

                return missiondb.inorder;
            }
        }

        public List<ChapterData> Chapters
        {
            get
            {
                if (!XDebug.Verify(missiondb != null))
                    return null;

                return missiondb.chapters;
            }
        }

        public MobData GetMob(string name)
        {
            return mobdb.Get(name);
        }


        public MobData GetMob(GUID guid)
        {
            return mobdb.Get(guid);
        }


        public MobData TryGetMob(GUID guid)
        {
            return mobdb.TryGet(guid);
        }

        public GauntletMobDatabase GetGauntletMobs()
        {
            return gauntletmobdb;
        }

        public GauntletData GetGauntletData(int level, int stage)
        {
            return gauntletdb.GetStage(level, stage);
        }


        /// <summary>
        /// Level data comes from gauntletdb.GetLevel, not from gauntletleveldb.
        /// </summary>
        public GauntletLevelData GetGauntletLevelData(int level)
        {
            return gauntletdb.GetLevel(level);
        }


        public GUID GetArenaRewards(int wins)
        {
            return arenadb.GetRewards(wins);
        }


        public PlayerLevelData GetPlayerLevelData(int level)
        {
            if (!XDebug.Verify(playerleveldb != null))
                return null;

            return playerleveldb.Get(level);
        }


        /// <summary>
        /// Fills the progress values for the current level; both outputs stay 0 if a level entry is
        /// missing. For example, with level 3 needing 300 XP, level 4 needing 500 XP and currentXp
        /// 380, maxLevelXp is 200 and currentLevelXp is 80. At the top level there is no next
        /// entry, so both outputs become the gap between the last two levels, which reads as a full
        /// bar.
        /// </summary>
        public void GetPlayerLevelProgress(int level, int currentXp, out int currentLevelXp, out int maxLevelXp)
        {
            currentLevelXp = maxLevelXp = 0;

            PlayerLevelData currentLevel = MTSingleton<WorldDatabase>.Instance.GetPlayerLevelData(level);

            if (XDebug.Verify(currentLevel != null))
            {
                if (level < MTSingleton<WorldDatabase>.Instance.MaxPlayerLevel)
                {
                    PlayerLevelData nextLevel = MTSingleton<WorldDatabase>.Instance.GetPlayerLevelData(level + 1);

                    if (XDebug.Verify(nextLevel != null))
                    {
                        maxLevelXp = nextLevel.Experience - currentLevel.Experience;
                        currentLevelXp = currentXp - currentLevel.Experience;
                    }
                }
                else
                {
                    PlayerLevelData prevLevel = MTSingleton<WorldDatabase>.Instance.GetPlayerLevelData(level - 1);

                    if (XDebug.Verify(prevLevel != null))
                    {
                        maxLevelXp = currentLevel.Experience - prevLevel.Experience;
                        currentLevelXp = currentLevel.Experience - prevLevel.Experience;
                    }
                }
            }
        }


        /// <summary>
        /// Scans levels in table order and returns the Level of the first one whose rewards hold an
        /// entry of this type whose ulValue equals the GUID's value. It returns -1 when nothing
        /// matches or the table is missing.
        /// </summary>
        public int FindPlayerLevelReward(Rewards.Type type, GUID guid)
        {
            if (XDebug.Verify(playerleveldb != null && playerleveldb.data != null))
            {
                foreach (var ld in playerleveldb.data)
                {
                    if (ld.Rewards != null && (ld.Rewards.rewards != null))
                    {
                        foreach (Rewards.Reward rr in ld.Rewards.rewards)
                        {
                            if (rr == null)
                                continue;

                            if (rr.type == type && rr.value.ulValue == guid.value)
                                return ld.Level;
                        }
                    }
                }
            }

            return -1;
        }


        public PlayerMaatData GetPlayerMaatData(int index)
        {
            if (!XDebug.Verify(playermaatdb != null))
                return null;

            return playermaatdb.Get(index);
        }

        public int GetPlayerMaatIndex(int maat)
        {
            if (!XDebug.Verify(playermaatdb != null))
                return 0;

            return playermaatdb.GetIndex(maat);
        }

        /// <summary>
        /// Same search as FindPlayerLevelReward, run over the maat table; it returns the matching
        /// entry's Index, or -1.
        /// </summary>
        public int FindPlayerMaatReward(Rewards.Type type, GUID guid)
        {
            if (XDebug.Verify(playermaatdb != null && playermaatdb.data != null))
            {
                foreach (var ld in playermaatdb.data)
                {
                    if (ld.Rewards != null && ld.Rewards.rewards != null)
                    {
                        foreach (Rewards.Reward rr in ld.Rewards.rewards)
                        {
                            if (rr == null)
                                continue;

                            if (rr.type == type && rr.value.ulValue == guid.value)
                                return ld.Index;
                        }
                    }
                }
            }

            return -1;
        }

        public PlayerPortraitDatabase GetPlayerPortraits()
        {
            return playerportraitdb;
        }


        public PlayerPortraitData GetPlayerPortrait(GUID guid)
        {
            if (!XDebug.Verify(playerportraitdb != null))
                return null;

            return playerportraitdb.Get(guid);
        }


        public CardbackDatabase GetCardbacks()
        {
            return cardbackdb;
        }


        /// <summary>
        /// Reports false with a null result both when the table is missing and when the GUID is
        /// absent.
        /// </summary>
        public bool TryGetCardback(GUID guid, out CardbackData cardbackData)
        {
            if (!XDebug.Verify(cardbackdb != null))
            {
                cardbackData = null;
                return false;
            }

            return cardbackdb.ByGuid.TryGetValue(guid, out cardbackData);
        }


        /// <summary>
        /// The boolean result is ignored, so a missing cardback simply comes back as null.
        /// </summary>
        public CardbackData GetCardback(GUID guid)
        {
            CardbackData cardbackData;
            TryGetCardback(guid, out cardbackData);
            return cardbackData;
        }


        public MissionData GetMission(GUID guid)
        {
            if (!XDebug.Verify(missiondb != null))
                return null;

            return missiondb.Get(guid);
        }


        /// <summary>
        /// A mission that cannot be found counts as hidden.
        /// </summary>
        public bool IsMissionHidden(GUID guid)
        {
            MissionData mission = GetMission(guid);
            return mission == null || mission.Hide;
        }

        
        /// <summary>
        /// The entry count serves as the top level. AddXpAndCheckPlayerLevel compares level against
        /// it and fetches level + 1, so entries are looked up by level numbers up to this count.
        /// </summary>
        public int MaxPlayerLevel
        {
            get
            {
                if (!XDebug.Verify(playerleveldb != null))
                    return 0;

                return playerleveldb.data.Count;
            }
        }

        /// <summary>
        /// The top level's threshold is taken from the last entry in the list, which is also the
        /// cap on total experience.
        /// </summary>
        public int MaxPlayerExperience
        {
            get
            {
                if (!XDebug.Verify(playerleveldb != null && playerleveldb.data != null && playerleveldb.data.Count > 0))
                    return 0;

                return playerleveldb.data[playerleveldb.data.Count - 1].Experience;
            }
        }


        /// <summary>
        /// First clamps xpgain to the range 0 up to the experience remaining below the cap, and
        /// writes the clamped value back to the caller. For example, with a cap of 1000, experience
        /// 950 and xpgain 200, leftxp is 50, xpgain becomes 50 and experience becomes 1000. The
        /// loop then advances one level at a time while the next level's threshold is reached, so a
        /// single gain can raise several levels.
        /// </summary>
        public bool AddXpAndCheckPlayerLevel(ref int level, ref int experience, ref int xpgain, Rewards rewards = null, int ip = 0)
        {
            int leftxp = XMath.Max<int>(MTSingleton<WorldDatabase>.Instance.MaxPlayerExperience - experience, 0);
            xpgain = XMath.Clamp<int>(xpgain, 0, leftxp);

            experience += xpgain;

            bool levelup = false;

            while (level < MaxPlayerLevel)
            {

                PlayerLevelData pland = playerleveldb.Get(level + 1);

                if (!XDebug.Verify(pland != null) || experience < pland.Experience)
                    break;

                levelup = true;
                level++;
            }

            // Even when no level was gained, a player already at the top level has experience
            // reset to that level's threshold.
            if (level == MaxPlayerLevel)
            {
                // Set the can't exceed experience once we are at the top level
                PlayerLevelData pland = playerleveldb.Get(level);

                if (XDebug.Verify(pland != null))
                    experience = pland.Experience;
            }

            return levelup;
        }


        /// <summary>
        /// The last valid index, which is -1 for an empty table.
        /// </summary>
        public int MaxMaatIndex
        {
            get
            {
                if (!XDebug.Verify(playermaatdb != null))
                    return 0;

                return playermaatdb.data.Count - 1;
            }
        }

        public int MaxMaat
        {
            get
            {
                if (!XDebug.Verify(playermaatdb != null && playermaatdb.data != null && playermaatdb.data.Count > 0))
                    return 0;

                return playermaatdb.data[playermaatdb.data.Count - 1].Maat;
            }
        }


        /// <summary>
        /// Clamps delta so that maat stays between 0 and MaxMaat, and writes the clamped delta
        /// back. For example, with maat 10 and delta -15, minmaat is -10, so delta becomes -10 and
        /// maat becomes 0. With maat 40, MaxMaat 50 and delta 30, delta becomes 10.
        /// </summary>
        public bool AddAndCheckMaat(ref int maat, ref int delta)
        {
            int leftmaat = XMath.Max<int>(MTSingleton<WorldDatabase>.Instance.MaxMaat - maat, 0);

            int minmaat = -maat;

            if (delta > leftmaat)
            {
                delta = leftmaat;
            }
            else if (delta < minmaat)
            {
                delta = minmaat;
            }

            maat += delta;

            return false;
        }


        public SeasonData GetSeasonData(int index)
        {
            return seasondb.Get(index);
        }


        public SeasonData GetSeasonData(DBID dbid)
        {
            return seasondb.GetByDbid(dbid);
        }


        /// <summary>
        /// With no argument, the lookup returns the season table's current season.
        /// </summary>
        public SeasonData GetSeasonData()
        {
            return seasondb.GetCurrent();
        }


        /// <summary>
        /// A static shortcut that always reads from the singleton instance, not from any particular
        /// WorldDatabase object.
        /// </summary>
        public static PuzzleDatabase PuzzleDatabase
        {
            get
            {
                return MTSingleton<WorldDatabase>.Instance.puzzledb;
            }
        }


        public static PuzzleData GetPuzzleData(int index)
        {
            var puzdb = PuzzleDatabase;
            
            // Returns null for an index outside 0 up to Count - 1, instead of letting the list
            // throw.
            if (!XDebug.Verify(puzdb != null && puzdb.Data != null && (index >= 0) && (index < puzdb.Data.Count)))
                return null;

            return puzdb.Data[index];
        }

        public static PuzzleData GetPuzzleData(GUID guid)
        {
            var puzdb = PuzzleDatabase;

            if (!XDebug.Verify(puzdb != null && puzdb.byguid != null))
                return null;

            PuzzleData pd = null;
            // TryGetValue leaves pd null when the GUID is absent.
            puzdb.byguid.TryGetValue(guid, out pd);
            
            return pd;
        }

        /// <summary>
        /// Sorts the caller's list in place by ascending score from the tag table. Tags not in the
        /// table get int.MaxValue and move to the end. For example, with scores a=2 and b=1, the
        /// list [c, a, b] becomes [b, a, c]. List.Sort is not stable, so unknown tags, or tags with
        /// equal scores, may swap places among themselves. Nothing is changed if the singleton or
        /// the tag data is not available.
        /// </summary>
        public static void ReorderDisplayTags(List<string> taglist)
        {
            if (XDebug.Verify(taglist != null && MTSingleton<WorldDatabase>.IsInstantiated && MTSingleton<WorldDatabase>.Instance.tagsdb != null && MTSingleton<WorldDatabase>.Instance.tagsdb.Tags != null))
            {
                var tags = MTSingleton<WorldDatabase>.Instance.tagsdb.Tags;

                taglist.Sort((string a, string b) => 
                {
                    int score1;
                    int score2;
                    if (!tags.TryGetValue(a, out score1))
                        score1 = int.MaxValue;
                    if (!tags.TryGetValue(b, out score2))
                        score2 = int.MaxValue;
                    return score1.CompareTo(score2);
                });
            }
        }

    }
}
