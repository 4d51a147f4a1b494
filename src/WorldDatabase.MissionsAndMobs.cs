using BrisaTec;
using BrisaTec.Util;
using System.Collections.Generic;
using System;
using System.IO;
using UnityEngine;

namespace BrisaTec.Ccg
{
    [Serializable]
    public class MissionData
    {
        #region All serialized fields.

        public GUID Guid;
        public GUID Parent;

        public int Index;  // This is filled in at load time (and convenient, so we serialize it -- +1 line to checksum)

        public int Chapter;
        public int Episode;

        public bool Hide = false;
        public bool DevOnly = false;

        public string Name;

        // We need both a list of child missions to follow the completion of this mission.
        // And we need a back reference to the parent this was derived into.
        // Individual chapters can later override how the children are selected.
        [NonSerialized]
        private List<MissionData> children = new List<MissionData>();

        public List<MissionData> Children { get { return children; } }

        public string Synopsis; /* Name of a localized string */
        public string State;

        public GUID QuicklaunchFraming;
        public GUID StoryPanelFraming;

        public enum MissionType
        {
            None,
            Battle
        }
        public MissionType Type;

        public CardBurnStyle CardBurnStyle;

        public string OnLoad;
        public IEval<long> OnLoadEval;

        public GUID Player;
        public GUID Mob;

        public string OnComplete;

        public GUID FollowedBy;

        public Rewards Rewards;

        public string AssetBundle;
        public string GameScriptFile;


        public List<GUID> PlayerCardOrder = null;
        public List<GUID> MobCardOrder = null;

        public string ReminderNotification;

        #endregion All serialized fields.

        // Parsed versions of the serialized fields. Needed, or at least convenient.
        [NonSerialized]
        public ScenarioScript GameScript;

        /// <summary>
        /// Meant to run after the other tables have loaded. A missing or unreadable script leaves
        /// GameScript null with a warning, and a failed OnLoad parse is only logged.
        /// </summary>
        public void PostProcess()
        {
            if (!string.IsNullOrEmpty(GameScriptFile))
            {
                GameScript = Json.FromJsonResouceFile<ScenarioScript>(GameScriptFile);
                XDebug.VerifyWarn(GameScript != null, "Invalid game script file for mission='{0}' file='{1}'", Name, GameScriptFile);
            }

            if (!String.IsNullOrEmpty(OnLoad))
            {
                if (!EvalParser.TryParse(OnLoad, out OnLoadEval))
                {
                    XDebug.LogWarning("Error parsing OnLoad for mission='{0}' state={1} [guid={2}]", Name, State, Guid);
                }
            }
        }

        /// <summary>
        /// True only while Parent is GUID.Invalid. Loading sets Parent on every later mission that
        /// shares a chapter and episode with an earlier one.
        /// </summary>
        public bool IsParent { get { return Parent == GUID.Invalid; } }

    }

    public class MissionDatabase
    {
        public static GUID Story001Guid = new GUID(913967330543814102);
        public static GUID Story002Guid = new GUID(219977449237408625);
        public static GUID Story003Guid = new GUID(924114967927450839);
        public static GUID Story004Guid = new GUID(547112841959225048);
        public static GUID Story005Guid = new GUID(15388707396463905);
        public static GUID Story006Guid = new GUID(554575473067635457);
        public static GUID Story007Guid = new GUID(703980184074308433);
        public static GUID Story008Guid = new GUID(900913522762823248);
        public static GUID Story009Guid = new GUID(309673492751431320);
        public static GUID Story010Guid = new GUID(637278239513064456);

        public List<MissionData> inorder;  // Fixups require stable ordering.
        [NonSerialized]
        [OmitFromChecksum]
        public MissionData Story001;

        public List<ChapterData> chapters;

        #region Runtime members
        [NonSerialized]
        [OmitFromChecksum]
        public Dictionary<GUID, MissionData> byguid;

        [NonSerialized]
        [OmitFromChecksum]
        public Dictionary<GUID, GUID> relicFixup = null;

        [NonSerialized]
        [OmitFromChecksum]
        const string filename = "MissionDb";

        [NonSerialized]
        [OmitFromChecksum]
        public uint checksum;


        /// <summary>
        /// Runs right after loading and before PostProcess. Lists missing from the file are
        /// replaced with empty ones, so the loop below sees zero rows instead of null.
        /// </summary>
        void PostSerialize()
        {
            if (inorder == null)
                inorder = new List<MissionData>();

            if (byguid == null)
                byguid = new Dictionary<GUID, MissionData>();

            if (chapters == null)
                chapters = new List<ChapterData>();

            // The first mission read for a (Chapter, Episode) pair becomes the parent listed in
            // the chapter. Every later mission with the same pair becomes its child and gets
            // Parent set to the first one's Guid. Reordering inorder therefore changes which
            // mission is the parent.
            Dictionary<STuple<int, int>, MissionData> by_chapter_episode = new Dictionary<STuple<int, int>, MissionData>();
            // Create all the linkages and mappings.
            for (int i = 0; i < inorder.Count; ++i)
            {
                MissionData md = inorder[i];
                // Index always equals the position in inorder, whatever the file held.
                md.Index = i;

                // A repeated Guid fails this check and the row is skipped entirely. It is not
                // indexed, put in a chapter or made a child, though it keeps its Index.
                if (XDebug.Verify(!byguid.ContainsKey(md.Guid)))
                {
                    byguid.Add(md.Guid, md);

                    STuple<int, int> ce = new STuple<int, int>(md.Chapter, md.Episode);
                    if (!by_chapter_episode.ContainsKey(ce))
                    {
                        by_chapter_episode.Add(ce, md);

                        if (XDebug.Verify(md.Chapter < chapters.Count))
                        {
                            // Only parent missions land in Episodes; children are reached only
                            // through their parent's Children.
                            ChapterData cd = chapters[md.Chapter];
                            if (cd.Episodes == null)
                            {
                                cd.Episodes = new List<MissionData>();
                                // A chapter starts hidden and dev-only when its episode list is
                                // created, and any one visible or non-dev episode clears the flag.
                                // So a chapter stays hidden only if all of its parent episodes are
                                // hidden.
                                cd.Hide = true;
                                cd.DevOnly = true;
                            }

                            cd.Episodes.Add(md);

                            if (!md.Hide)
                            {
                                cd.Hide = false;
                            }

                            if (!md.DevOnly)
                            {
                                cd.DevOnly = false;
                            }
                        }
                    }
                    else
                    {
                        md.Parent = by_chapter_episode[ce].Guid;
                        by_chapter_episode[ce].Children.Add(md);
                    }
                }
            }

            // Story001 stays null if that Guid is not in the table; the check only logs.
            XDebug.Verify(byguid.TryGetValue(Story001Guid, out Story001));

            // The checksum is taken after Index and Parent are filled in, so it covers those
            // derived values as well as the file contents.
            checksum = CRC32.AddObject((object)this, (uint)0, null, null);
            XDebug.Log("MissionDb missions: {0}   crc: {1:x}", byguid.Count, checksum);

            WorldDatabase.Backup(filename, this, checksum);
        }

        public static MissionDatabase LoadFromResource(WorldDatabase wdb)
        {
            // PostSerialize checksums and backs up the table before PostProcess runs, so parsed
            // scripts and evals are not part of the checksum.
            MissionDatabase tble = Json.FromJsonResouceFile<MissionDatabase>(filename);
            tble.PostSerialize();

            return tble;
        }

        public void PostProcess()
        {
            foreach(MissionData md in inorder)
            {
                md.PostProcess();
            }
        }

        public MissionData Get(GUID guid)
        {
            // Logs and returns null for a missing table or an unknown guid.
            if (!XDebug.Verify(byguid != null))
                return null;

            if (!XDebug.Verify(byguid.ContainsKey(guid)))
                return null;

            return byguid[guid];
        }
        #endregion Runtime members
    }


    public class StorySequence
    {
        public List<StoryData> Sequence = new List<StoryData>();

        public float CalcSequenceLength()
        {
            // Starts at 0, so an empty sequence, or one whose end times are all negative, has
            // length 0.
            float seq_len = 0.0f;
            if (Sequence != null)
            {
                foreach (StoryData ca in Sequence)
                {
                    seq_len = XMath.Max(seq_len, ca.TimeEnd);
                }
            }
            return seq_len;
        }

        public StoryAbilityEvent[] GetAbilityEvents()
        {
            List<StoryAbilityEvent> abilityEvents = new List<StoryAbilityEvent>();
            foreach (StoryData ss in Sequence)
            {
                if (ss.Abilities != null)
                {
                    foreach (SCardAbility sac in ss.Abilities)
                    {
                        // Each ability takes its row's TimeStart; TimeEnd plays no part. Rows
                        // whose Abilities are still null add nothing.
                        abilityEvents.Add(new StoryAbilityEvent() { Time = ss.TimeStart, Ability = sac });
                    }
                }
            }

            // List.Sort is not stable, so abilities sharing a start time may come out in any order
            // among themselves.
            abilityEvents.Sort((StoryAbilityEvent a, StoryAbilityEvent b) => { return a.Time.CompareTo(b.Time); });
            return abilityEvents.ToArray();
        }

        /// <summary>
        /// Same order as GetAbilityEvents, with the times dropped.
        /// </summary>
        public SCardAbility[] GetAbilities()
        {
            StoryAbilityEvent[] abilityEvents = GetAbilityEvents();
            List<SCardAbility> abilities = new List<SCardAbility>();

            foreach (StoryAbilityEvent ae in abilityEvents)
            {
                abilities.Add(ae.Ability);
            }

            return abilities.ToArray();
        }
    }

    [Serializable]
    public class StoryData
    {
        public enum AnchorType
        {
            None,
            TopLeft,
            TopCenter,
            TopRight,
            MiddleLeft,
            MiddleCenter,
            MiddleRight,
            BottomLeft,
            BottomCenter,
            BottomRight,
            PrevRight,
            PrevBottom
        };


        public GUID Mission;  // StorySequenceId
        public StoryTriggerEvent Trigger;

        public string Asset;  // The image asset to display.
        public float TimeStart;  // At what time (relative to the start of the sequence) it should appear.
        public float TimeEnd;  // When the image disappears
        public AnchorType Anchor;

        public Vector2 PositionStart;  // Where the image should be placed at start: From (left/bottom)
        public Vector2 PositionEnd;  // Where the image should be placed at end.
        public Vector2 Velocity;    // The velocity of the animating image (only if there is an asset... I know, I know)

        public float FadeIn;    // How long it should fade in.
        public float FadeOut;   // How long it should fade out.
        public bool Pause;
        public float Scale;

        public string Text;     // of a localized lable

        public bool EnableDialogLines;
        public Vector2 DialogLineTargetCoord;
        public uint DialogLineColor;
        public uint DialogLineGlowColor;
        public AnchorType DialogLineAnchor;

        public List<AbilitySpec> AbilitySpecs = new List<AbilitySpec>();

        [NonSerialized]
        public SCardAbility[] Abilities;

        /// <summary>
        /// CardAbilityDatabase must be loaded first, since every spec is resolved against it.
        /// </summary>
        public void PostProcess()
        {
            if (AbilitySpecs != null)
            {
                foreach (AbilitySpec a in AbilitySpecs)
                {
                    a.PostProcess();
                }
            }

            int n = (AbilitySpecs == null) ? 0 : AbilitySpecs.Count;
            // The array always has one slot per spec, so indexes line up with AbilitySpecs. A spec
            // whose ability guid is unknown leaves its slot null.
            Abilities = new SCardAbility[n];

            for (int i = 0; i < n; i++)
            {
                AbilitySpec a = AbilitySpecs[i];
                CardAbilityData cad = MTSingleton<CardAbilityDatabase>.Instance.GetCardAbilityData(a.guid);
                if (XDebug.Verify(cad != null))
                {
                    // Always four values. Missing entries pass null into AbilityValue, and entries
                    // past the fourth are ignored. A spec with values ["2","1"] gets null in slots
                    // 2 and 3.
                    AbilityValue[] values = new AbilityValue[4];
                    for (int v = 0; v < 4; ++v)
                    {
                        string tval = null;
                        if (a.value != null && v < a.value.Length)
                        {
                            tval = a.value[v];
                        }
                        values[v] = new AbilityValue(tval);
                    }

                    Abilities[i] = new SCardAbility(cad, GUID.Invalid, SCardAbility.Flags.None, values, 0);
                }
            }
        }

    }

    public class StoryDatabase
    {
        public List<StoryData> inorder = new List<StoryData>();

        [NonSerialized]
        [OmitFromChecksum]
        public Dictionary<StorySequenceId, StorySequence> storySequences = new Dictionary<StorySequenceId, StorySequence>();

        [NonSerialized]
        [OmitFromChecksum]
        const string filename = "StoryDb";

        [NonSerialized]
        [OmitFromChecksum]
        public uint checksum;

        /// <summary>
        /// Two passes: rows are grouped by (Mission, Trigger) first, so every sequence is complete
        /// before any negative TimeEnd is measured against it. Filling inside the first loop would
        /// measure only the rows read so far.
        /// </summary>
        void PostSerialize()
        {
            // Index this up.
            for(int i = 0; i < inorder.Count; ++i)
            {
                StoryData sd = inorder[i];
                var ssid = new StorySequenceId() { Mission = sd.Mission, Trigger = sd.Trigger };
                StorySequence seq = storySequences.GetOrAdd(ssid);
                seq.Sequence.Add(sd);
            }

            // This is run late to give everything else a chance to get instantiated.
            foreach(StoryData sd in inorder)
            {
                // A negative TimeEnd means the row lasts until the end of its sequence. With rows
                // ending at 2.5, 4 and -1, the last becomes 4. A row filled earlier cannot change
                // the length seen by a later one, since it takes the maximum that is already
                // there.
                if (sd.TimeEnd < 0.0f)
                {
                    // This is meant to take the value from the longest thing in the timebase.
                    StorySequence seq = GetStorySequence(sd.Mission, sd.Trigger);
                    if (XDebug.Verify(seq != null))
                    {
                        sd.TimeEnd = seq.CalcSequenceLength();
                    }
                }
            }

            // Taken after the fill, so resolved end times are part of the checksum.
            checksum = CRC32.AddObject((object)this, (uint)0, null, null);
            XDebug.Log("StoryDb rows: {0} sequences: {1}   crc: {2:x}", inorder.Count, storySequences.Count, checksum);

            WorldDatabase.Backup(filename, this, checksum);
        }


        public void PostProcess()
        {
            foreach(StoryData sd in inorder)
            {
                sd.PostProcess();
            }
        }

        public static StoryDatabase LoadFromResource(WorldDatabase wdb)
        {
            StoryDatabase tble = Json.FromJsonResouceFile<StoryDatabase>(filename);
            tble.PostSerialize();

            return tble;
        }

        public StorySequence GetStorySequence(GUID missionGuid, StoryTriggerEvent storyTriggerEvent)
        {
            if (!XDebug.Verify(storySequences != null))
                return null;

            StorySequenceId ssid = new StorySequenceId() { Mission = missionGuid, Trigger = storyTriggerEvent };
            // An unknown (mission, trigger) pair returns null without logging; callers must check.
            if (storySequences.ContainsKey(ssid))
                return storySequences[ssid];
            return null;
        }
    }

    /// <summary>
    /// All of the bits and knobs that make up a mob.
    /// </summary>
    [Serializable]
    public class MobData : IJsonSerializeReceiver
    {
        public GUID guid;   // The key for the mob.
        /// <summary>
        /// The account-agnostic mob for the story AI, which might be named "Anubis". 
        /// </summary>
        public string name;
        public string NameKey;
        public int Level; // The authored level of the mob.
        public int HitPoints;
        public int HitPointModifierEasy;
        public int StartingHandSize;
        public int StartingHandSizeModifierEasy;
        public int Initiative;
        public int InitiativeModifierEasy;
        public bool editorOnly;
        public bool IsEnabledInRelease;
        /// <summary>
        /// min level the mob appears in the brawl mode dropdown
        /// </summary>
        public int BrawlMin;
        /// <summary>
        /// max level the mob appears in the brawl mode dropdown
        /// </summary>
        public int BrawlMax;
        /// <summary>
        /// The likelihood of this mob id showing up in the brawl mode dropdown. 
        /// </summary>
        public int BrawlWeight;
        /// <summary>
        /// path to the portrait guid
        /// describes what image shows up in the player profile
        /// </summary>
        public GUID portrait;
        /// <summary>
        /// Describes what lore text shows up in the player profile.
        /// looks for a localized string based on this key
        /// </summary>
        public string Lore;
        public string CruciblePortrait;
        public AIType aiType;
        public string deck1;
        public string deck2;
        public string deck3;

        public GUID[] StartingInPlayCards;

        public string[] Emotes = new string[12];

        public float EmoteReactionDelay;
        public float EmoteDisplayTime;
        public float EmoteDisplayIncrement;

        public string EmoteFont;
        public int EmoteFontSize;
        public uint EmoteColor;

        public void OnBeforeJsonSerialize(Json.OptionFlags flags)
        {

        }
        /// <summary>
        /// Pads Emotes to twelve entries so indexes 0 to 11 are always in range; longer arrays are
        /// kept as they are. Five saved emotes stay at 0 to 4, and 5 to 11 are null.
        /// </summary>
        public void OnAfterJsonDeserialize(Json.OptionFlags flags)
        {
            if (Emotes == null)
            {
                Emotes = new string[12];
            }
            else if (Emotes.Length < 12)
            {
                string[] save = Emotes;
                Emotes = new string[12];
                for(int i = 0; i < save.Length; ++i)
                {
                    Emotes[i] = save[i];
                }
            }
        }

    }


    /// <summary>
    /// All the known mobs, loaded from the MobDb resource and indexed by guid and by name.
    /// </summary>
    [Serializable]
    public class MobDatabase
    {
        #region Serialized fields
        public Dictionary<GUID, MobData> byguid;
        #endregion Serialized fields

        #region Runtime fields

        [NonSerialized]
        [OmitFromChecksum]
        const string filename = "MobDb";

        [NonSerialized]
        [OmitFromChecksum]
        public uint checksum;

        [NonSerialized]
        [OmitFromChecksum]
        public Dictionary<string, MobData> byname;

        void PostSerialize()
        {
            if (byguid == null)
                byguid = new Dictionary<GUID, MobData>();

            checksum = CRC32.AddObject((object)this, (uint)0, null, null);
            XDebug.Log("MobDb mobs: {0}   crc: {1:x}", byguid.Count, checksum);

            byname = new Dictionary<string, MobData>();
            foreach (KeyValuePair<GUID, MobData> kvp in byguid)
            {
                // Dictionary.Add throws on a repeated or null name, so every mob must carry a
                // unique, non-null name for the table to load.
                byname.Add(kvp.Value.name, kvp.Value);
            }

            WorldDatabase.Backup(filename, this, checksum);
        }

        public static MobDatabase LoadFromResource(WorldDatabase wdb)
        {
            MobDatabase tble = Json.FromJsonResouceFile<MobDatabase>(filename);
            tble.PostSerialize();

            return tble;
        }

        /// <summary>
        /// Because this encapsulates the GUID fiddling, it is shorter and sweeter at the expense of obscurity.
        /// </summary>
        public MobData Get(GUID guid)
        {
            // An unknown guid gives null without logging, unlike MissionDatabase.Get. TryGet below
            // behaves the same.
            MobData mdd;
            if (byguid.TryGetValue(guid, out mdd))
            {
                return mdd;
            }
            return null;
        }
        /// <summary>
        /// Because this encapsulates the GUID fiddling, it is shorter and sweeter at the expense of obscurity.
        /// </summary>
        public MobData TryGet(GUID guid)
        {
            MobData mdd;
            if (byguid.TryGetValue(guid, out mdd))
            {
                return mdd;
            }
            return null;
        }

        // This is for gauntlet mode.
        public MobData Get(string name)
        {
            // Built on demand when PostSerialize has not run; the same unique-name rule applies.
            if (byname == null)
            {
                byname = new Dictionary<string, MobData>();
                foreach (KeyValuePair<GUID, MobData> kvp in byguid)
                {
                    byname.Add(kvp.Value.name, kvp.Value);
                }
            }

            MobData mdd;
            if (byname.TryGetValue(name, out mdd))
            {
                return mdd;
            }
            return null;
        }
        #endregion Resource fields
    }

    [Serializable]
    public class GauntletMobData
    {
        public GUID Portrait;
        public GUID EmoteLike;
        public string NameStyle;
        public string NameTraits;
        public DeckCardback Cardback;
        public bool[] Mana = new bool[6];
    }

    [Serializable]
    public class GauntletMobDatabase : IEnumerable<GauntletMobData>
    {
        public List<GauntletMobData> Data;

        #region Runtime fields
        [NonSerialized]
        [OmitFromChecksum]
        const string filename = "GauntletMobDb";

        [NonSerialized]
        [OmitFromChecksum]
        public uint checksum;

        [NonSerialized]
        [OmitFromChecksum]
        public Dictionary<GUID, GauntletMobData> ByPortraitGuid;

        void PostSerialize()
        {
            // Checksum and backup come before the portrait index is built, and that index is
            // omitted from the checksum.
            checksum = CRC32.AddObject((object)this, (uint)0, null, null);
            XDebug.Log("GauntletMobDb count: {0}   crc: {1:x}", (Data == null) ? 0 : Data.Count, checksum);

            WorldDatabase.Backup(filename, this, checksum);

            // With no Data, ByPortraitGuid stays null.
            if (Data != null)
            {
                ByPortraitGuid = new Dictionary<GUID, GauntletMobData>();
                foreach(GauntletMobData d in Data)
                {
                    // The first entry for a portrait wins. Later ones are logged and left out of
                    // the lookup, but they still appear when enumerating Data.
                    if (ByPortraitGuid.ContainsKey(d.Portrait))
                    {
                        XDebug.LogWarning("Duplicate portrait in gauntlet mob db");
                        continue;
                    }
                    ByPortraitGuid.Add(d.Portrait, d);
                }
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return Data.GetEnumerator();
        }

        public IEnumerator<GauntletMobData> GetEnumerator()
        {
            return Data.GetEnumerator();
        }

        public static GauntletMobDatabase LoadFromResource(WorldDatabase wdb)
        {
            GauntletMobDatabase tble = Json.FromJsonResouceFile<GauntletMobDatabase>(filename);
            tble.PostSerialize();

            return tble;
        }
        #endregion Runtime fields
    }

    /// <summary>
    /// PlayerLevelData defines the player level
    /// </summary>
    [Serializable]
    public class PlayerLevelData
    {
        public int Level; // Player Level
        public int Experience;  // The amount of experience points needed to hit the next level.
        public int HitPoints;
        public int MinDeck;
        public int RelicSlots;
        public int ArtifactSlots;

        // Rewards are things given to the user, and more generally all encompassing.  This is things like artifacts or packs of cards.
        public Rewards Rewards;

    }

    [Serializable]
    public class PlayerLevelDatabase
    {
        public List<PlayerLevelData> data;  // This should be one for each level, in test file order.
        #region Runtime fields
        [NonSerialized]
        [OmitFromChecksum]
        const string filename = "PlayerLevelDb";

        [NonSerialized]
        [OmitFromChecksum]
        public uint checksum;

        void PostSerialize()
        {
            checksum = CRC32.AddObject((object)this, (uint)0, null, null);
            XDebug.Log("PlayerLevelDb: {0} rows   crc: {1:x}", data.Count, checksum);

            WorldDatabase.Backup(filename, this, checksum);
        }

        public static PlayerLevelDatabase LoadFromResource(WorldDatabase wdb)
        {
            PlayerLevelDatabase tble = Json.FromJsonResouceFile<PlayerLevelDatabase>(filename);
            tble.PostSerialize();

            return tble;
        }
        #endregion Runtime fields

        /// <summary>
        /// Return the PlayerLevelData 
        /// </summary>
        public PlayerLevelData Get(int level)
        {
            // Levels are 1-based, and the list must hold one row per level in order. Get(3) reads
            // data[2] and returns null unless that row's Level is 3.
            int ip = level - 1;
            if (!XDebug.Verify(data != null && ip >= 0 && ip < data.Count && data[ip].Level == level))
                return null;

            return data[ip];
        }
    }

    [Serializable]
    public class PlayerMaatData
    {
        public int Index;
        public int Maat;
        public Rewards Rewards;
    }

    [Serializable]
    public class PlayerMaatDatabase
    {
        public List<PlayerMaatData> data = new List<PlayerMaatData>();
        #region Runtime fields
        [NonSerialized]
        [OmitFromChecksum]
        const string filename = "PlayerMaatDb";

        [NonSerialized]
        [OmitFromChecksum]
        public uint checksum;

        void PostSerialize()
        {
            checksum = CRC32.AddObject((object)this, (uint)0, null, null);
            XDebug.Log("PlayerMaatDb: {0} rows   crc: {1:x}", data.Count, checksum);

            WorldDatabase.Backup(filename, this, checksum);
        }

        public static PlayerMaatDatabase LoadFromResource(WorldDatabase wdb)
        {
            PlayerMaatDatabase tble = Json.FromJsonResouceFile<PlayerMaatDatabase>(filename);
            tble.PostSerialize();

            return tble;
        }
        #endregion Runtime fields

        public PlayerMaatData Get(int index)
        {
            // Unlike player levels, this table is 0-based: row i must carry Index i.
            if (!XDebug.Verify(data != null && index >= 0 && index < data.Count && data[index].Index == index))
                return null;

            return data[index];
        }

        /// <summary>
        /// Maps a Maat total to the index of the band it falls in. It returns 0 when the table is
        /// missing or the search lands out of range, so callers cannot tell those cases from the
        /// first band.
        /// </summary>
        public int GetIndex(int maat)
        {
            if (!XDebug.Verify(data != null))
                return 0;

            // data must be sorted ascending by Maat. A negative result is read as the complement
            // of the insertion point, so ~index - 1 picks the last row whose Maat is at or below
            // the value. With thresholds 0, 100 and 250, a value of 180 inserts at 2 and gives
            // index 1. A value of 100 matches exactly and also gives 1.
            int index = Algorithm.BinarySearch(data, maat, (int a, PlayerMaatData b) => a.CompareTo(b.Maat));
            if (index < 0)
            {
                // A value below the first threshold gives -1 here. It is clamped to row 0, and the
                // check below then logs because maat is under that row's Maat, yet 0 is still
                // returned.
                index = XMath.Max(0, ~index - 1);
            }

            if (!XDebug.Verify(index >= 0 && index < data.Count))
                return 0;

            PlayerMaatData pmd = data[index];
            XDebug.Verify(maat >= pmd.Maat);

            if (index < data.Count - 1)
            {
                PlayerMaatData npmd = data[index + 1];
                XDebug.Verify(maat < npmd.Maat);
            }

            return index;
        }
    }

    [Serializable]
    public class GauntletLevelData
    {
        public int Level; // Player Level
        public int Lives;


    }


    [Serializable]
    public class GauntletLevelDatabase
    {
        public List<GauntletLevelData> data;  // This should be one for each level, in test file order.
        #region Runtime fields
        [NonSerialized]
        [OmitFromChecksum]
        const string filename = "GauntletLevelDb";

        [NonSerialized]
        [OmitFromChecksum]
        public uint checksum;

        void PostSerialize()
        {
            checksum = CRC32.AddObject((object)this, (uint)0, null, null);
            XDebug.Log("GauntletLevelDb: {0} rows   crc: {1:x}", data.Count, checksum);

            WorldDatabase.Backup(filename, this, checksum);
        }

        public static GauntletLevelDatabase LoadFromResource(WorldDatabase wdb)
        {
            GauntletLevelDatabase tble = Json.FromJsonResouceFile<GauntletLevelDatabase>(filename);
            tble.PostSerialize();

            return tble;
        }
        #endregion Runtime fields
    }

    [Serializable]
    public class GauntletData
    {
        public int Level;
        public int Stage;
        public int Pool0;  // Index into which pools we want.  -1 means stop building pools.
        public int Pool1;
        public int Options;  // How many different mobs we will have on the map at a time.
        public int Path;   // How many steps forward we have to traverse the map.
        public int Power;
        public int Skip;  // One of the options may be skippable, and this is the percentage of it being available.
        public int Health; // The player's health mod to add.
        public int Initiative; // Again, for player, the starting item.
        public int Think; // Additional thinking time for richer mobs.
        public int EmblemChance;
        public int ColorsWeight2;  // Percentage of two-color mobs
        public int ColorsWeight3;  // Percentage of three-color mobs
        public GUID MatchReward;   // Reward for winning a correct match.
        public GUID EndReward;   // winning the last match of a stage reward.

    }

}
