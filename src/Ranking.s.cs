/*
 * Describes ranked seasons, the leagues inside them and each player's ranked history, and converts
 * rank points (RP) into tiers, levels and display text. SeasonInfo keeps, for every tier, a set of
 * league digests keyed by a league DBID that packs tier, season index and league index into one
 * 64-bit value. LeagueInfo holds one league's ladder, kept in descending RP order, and its most
 * recent matches, each with a dictionary index that must be rebuilt after deserialization before
 * lookups work. UpdateMatch reads RP rewards from a game result, writes them into the ladder
 * entries and takes a daily RP snapshot. Ranking stores a player's per-season nodes with the
 * current season at the front, and its static helpers derive tiers, levels and strings from raw
 * RP.
 */
using BrisaTec;
using BrisaTec.Util;
using static BrisaTec.Util.Json;
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace BrisaTec.Ccg
{
    //---
    [System.Serializable]
    public class SeasonInfo : ISequencedPersistenceData
    {
        /// <summary>
        /// Exposed to the persistence layer through the explicit ISequencedPersistenceData property
        /// below.
        /// </summary>
        public long PersistenceSequenceNumber;
        public int Index;
        public DBID Dbid;
        /// <summary>
        /// Not serialized, so it does not survive a save and load.
        /// </summary>
        [NonSerialized]
        public uint SequenceId;

        public string Name;
        public string Welcome;
        public DateTime Start;
        public DateTime End;

        /// <summary>
        /// Filled by PostLoadFixup so that every tier from Bronze up to Last has an entry holding
        /// at least one league.
        /// </summary>
        public Dictionary<RankTier, TierInfo> Tiers;

        long ISequencedPersistenceData.PersistenceSequenceNumber
        {
            get { return PersistenceSequenceNumber; }
            set { PersistenceSequenceNumber = value; }
        }

        /// <summary>
        /// Holds one tier's league digests; the dictionary key is the same DBID stored in the
        /// digest.
        /// </summary>
        public class TierInfo
        {
            // keyed by league DBID
            public Dictionary<DBID, LeagueDigest> Leagues = new Dictionary<DBID, LeagueDigest>();
        }

        /// <summary>
        /// League DBID layout: tier in bits 60-63, season index in bits 48-59 and league index in
        /// bits 0-15, with bits 16-47 left zero.
        /// </summary>
        const int LEAGUE_DBID_TIER_BITS = 4;
        const int LEAGUE_DBID_TIER_SHIFT = 60;
        const int LEAGUE_DBID_SEASON_BITS = 12;
        const int LEAGUE_DBID_SEASON_SHIFT = 48;
        const ulong LEAGUE_DBID_INDEX_MASK = 0x0000FFFF;

        /// <summary>
        /// A light summary of one league. Name is filled only on clones made with a locale.
        /// </summary>
        public class LeagueDigest
        {
            private LeagueDigest()
            {
                // for serialization only 
            }

            /// <summary>
            /// The dbid is expected to come from GenerateLeagueDbid for the same tier and index.
            /// </summary>
            public LeagueDigest(int index, DBID dbid)
            {
                Index = index; Dbid = dbid;
            }
            public int Index;
            public DBID Dbid;
            public string Name;
            public int Count;
        }

        private SeasonInfo()
        {
            // for serialization only 
        }

        /// <summary>
        /// Tiers stay null until Init or PostLoadFixup runs.
        /// </summary>
        public SeasonInfo(int index, DBID dbid,  DateTime start, DateTime end)
        {
            Index = index;
            Dbid = dbid;
            Start = start;
            End = end;
        }

        /// <summary>
        /// The localization key pads the index to three digits, so season 5 looks up "Season005".
        /// </summary>
        public string GetSeasonName(string locale)
        {
            var nameCode = string.Format("Season{0:000}", Index);
            return Localization.Get(locale, nameCode);
        }

        public string GetSeasonWelcome(string locale)
        {
            var welcomeCode = string.Format("Season{0:000}Welcome", Index);
            return Localization.Get(locale, welcomeCode);
        }

        /// <summary>
        /// With a league index of 7 the key ends in "007"; the tier code between "League" and the
        /// index comes from SeasonDatabase.
        /// </summary>
        public static string GetLeagueName(string locale, RankTier tier, int index)
        {
            var nameCode = string.Format("League{0}{1:000}", SeasonDatabase.GetTierCode(tier), index);
            return Localization.Get(locale, nameCode);
        }

        /// <summary>
        /// A league may exist only if its name key resolves, so the count of leagues per tier is
        /// set by the localization data.
        /// </summary>
        public static bool CanLeagueBeCreated(RankTier tier, int index)
        {
            var nameCode = string.Format("League{0}{1:000}", SeasonDatabase.GetTierCode(tier), index);
            return Localization.TryGet(nameCode) != null;
        }

        // Admin only!  number limited by fields in DBID
        public void Init()
        {
            // Season indexes must fit the 12 season bits of a league DBID (0 to 4095); a larger
            // index would be masked when DBIDs are generated.
            XDebug.Verify(Index < 0x1000);
            PostLoadFixup();
        }

        /// <summary>
        /// Returns true when it added anything, so the caller knows to persist the season again.
        /// </summary>
        public bool PostLoadFixup()
        {
            bool dirty = false;

            if (Tiers == null)
            {
                Tiers = new Dictionary<RankTier, TierInfo>();
                dirty = true;
            }

            // Every tier from Bronze up to, but not including, Last gets an entry and at least
            // league 0. The return value tells the caller whether the data changed and needs
            // saving.
            for (RankTier tier = RankTier.Bronze; tier < RankTier.Last; tier++)
            {
                if (!Tiers.ContainsKey(tier))
                {
                    Tiers.Add(tier, new TierInfo());
                    dirty = true;
                }

                TierInfo tierInfo = Tiers[tier];
                if (tierInfo.Leagues == null)
                {
                    tierInfo.Leagues = new Dictionary<DBID, LeagueDigest>();
                    dirty = true;
                }

                // An empty tier gets league 0, whose DBID is built from this season's Index.
                if (tierInfo.Leagues.Count <= 0)
                {
                    var league = new SeasonInfo.LeagueDigest(0, GenerateLeagueDbid(tier, 0));
                    tierInfo.Leagues.Add(league.Dbid, league);
                    dirty = true;
                }
            }

            return dirty;
        }

        // DBIDs are generated at runtime, since theoretically the number of leagues can
        //  change dynamically.  But we do need to be able to
        public static bool IsValidLeagueDbid(DBID id, int season, RankTier tier, int index)
        {
            // Each field is decoded and compared separately; bits 16-47 are not examined.
            if (GetSeasonFromLeagueDbid(id) != season) return false;
            if (GetTierFromLeagueDbid(id) != tier) return false;
            if (GetIndexFromLeagueDbid(id) != index) return false;
            return true;
        }
        /// <summary>
        /// Example: a tier whose enum value is 2, season Index 3 and league index 5 give
        /// 0x2003000000000005. Out-of-range values are masked silently, so league index 65536 would
        /// encode as 0.
        /// </summary>
        public DBID GenerateLeagueDbid( RankTier tier, int leagueIndex)
        {
            return new DBID( 0
                | (((ulong)tier & ((1UL << LEAGUE_DBID_TIER_BITS) - 1)) << LEAGUE_DBID_TIER_SHIFT )
                | (((ulong)Index & ((1UL << LEAGUE_DBID_SEASON_BITS) - 1)) << LEAGUE_DBID_SEASON_SHIFT)
                | (((ulong)leagueIndex) & LEAGUE_DBID_INDEX_MASK)
                );
        }

        /// <summary>
        /// Reverses the tier part of GenerateLeagueDbid by shifting bits 60-63 down and masking to
        /// 4 bits.
        /// </summary>
        public static RankTier GetTierFromLeagueDbid(DBID id)
        {
            return (RankTier) ((id.value >> LEAGUE_DBID_TIER_SHIFT) & ((1UL << LEAGUE_DBID_TIER_BITS) - 1));
        }
        /// <summary>
        /// Returns the 12-bit season field, 0 to 4095.
        /// </summary>
        public static int GetSeasonFromLeagueDbid(DBID id)
        {
            return  (int)((id.value >> LEAGUE_DBID_SEASON_SHIFT) & ((1UL << LEAGUE_DBID_SEASON_BITS) - 1));
        }
        /// <summary>
        /// Returns only the low 16 bits; any bits above them are ignored.
        /// </summary>
        public static int GetIndexFromLeagueDbid(DBID id)
        {
            return  (int)((id.value) & LEAGUE_DBID_INDEX_MASK);
        }

        public SeasonInfo Clone(string locale)
        {
            // Produces a new object graph: with a null locale the season and league names are
            // null, otherwise they are looked up again from localization.
            SeasonInfo clone = new SeasonInfo(Index, Dbid, Start, End);
            // use locale data for top level strings...
            clone.Name = locale != null ? GetSeasonName(locale) : null;
            clone.Welcome = locale != null ? GetSeasonWelcome(locale) : null;

            // note copy of dates is redundant, but no harm in doing so
            clone.Start = Start;
            clone.End = End;

            // clone our tiers/leagues
            if (Tiers != null)
            {
                clone.Tiers = new Dictionary<RankTier, TierInfo>();
                foreach (KeyValuePair<RankTier, TierInfo> kv in Tiers)
                {
                    // clone tierinfo
                    TierInfo tierClone = new TierInfo();
                    // A tier whose Leagues is null still appears in the clone, with an empty
                    // league dictionary from the TierInfo initializer.
                    if (kv.Value.Leagues != null)
                    {
                        foreach (KeyValuePair<DBID, LeagueDigest> kv2 in kv.Value.Leagues)
                        {
                            // Null digests are dropped, so the clone can hold fewer leagues than
                            // the source.
                            if (kv2.Value != null)
                            {
                                LeagueDigest leagueClone = new LeagueDigest(kv2.Value.Index, kv2.Value.Dbid);
                                leagueClone.Name = locale != null ? GetLeagueName(locale, kv.Key, leagueClone.Index) : null;
                                tierClone.Leagues.Add(kv2.Key, leagueClone);
                            }
                        }
                    }
                    clone.Tiers.Add(kv.Key, tierClone);
                }
            }
            return clone;
        }

        /// <summary>
        /// Returns null when Tiers is missing or has no non-null entry for the tier; callers must
        /// check.
        /// </summary>
        public SeasonInfo.TierInfo GetTier(RankTier tier)
        {
            if (!XDebug.Verify(Tiers != null))
            {
                return null;
            }
            SeasonInfo.TierInfo tierInfo;
            if (!XDebug.Verify(Tiers.TryGetValue(tier, out tierInfo) && tierInfo != null))
            {
                return null;
            }

            return tierInfo;
        }

        /// <summary>
        /// Looks only inside the given tier; a DBID from another tier gives null even if this
        /// season contains it.
        /// </summary>
        public SeasonInfo.LeagueDigest GetLeague(RankTier tier, DBID leagueId)
        {
            SeasonInfo.TierInfo tierInfo = GetTier(tier);
            if (tierInfo == null || tierInfo.Leagues == null)
            {
                return null;
            }
            SeasonInfo.LeagueDigest leagueDigest;
            if (!tierInfo.Leagues.TryGetValue(leagueId, out leagueDigest))
            {
                return null;
            }
            return leagueDigest;
        }

        /// <summary>
        /// Scans every tier until one holds the DBID. When nothing matches, tier stays None and
        /// null is returned.
        /// </summary>
        public SeasonInfo.LeagueDigest GetLeague(DBID leagueId, out RankTier tier)
        {
            tier = RankTier.None;
            if (!XDebug.Verify(Tiers != null))
            {
                return null;
            }
            foreach (KeyValuePair<RankTier, TierInfo> kv in Tiers)
            {
                LeagueDigest leagueDigest;
                if (kv.Value != null && kv.Value.Leagues != null && kv.Value.Leagues.TryGetValue(leagueId, out leagueDigest) && leagueDigest != null)
                {
                    tier = kv.Key;
                    return leagueDigest;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns DBID.Invalid when the tier is missing or has no leagues.
        /// </summary>
        public DBID GetFirstLeagueId(RankTier tier)
        {
            if (!XDebug.Verify(Tiers != null))
            {
                return DBID.Invalid;
            }
            SeasonInfo.TierInfo tierInfo;
            if (!XDebug.Verify(Tiers.TryGetValue(tier, out tierInfo) && tierInfo != null))
            {
                return DBID.Invalid;
            }
            if (!XDebug.Verify(tierInfo.Leagues != null && tierInfo.Leagues.Count > 0))
            {
                return DBID.Invalid; 
            }
            // Returns the key of the first non-null digest that the dictionary enumeration yields.
            foreach (KeyValuePair<DBID, SeasonInfo.LeagueDigest> kv in tierInfo.Leagues)
            {
                if (XDebug.Verify(kv.Value != null))
                {
                    return kv.Key;
                }
            }
            return DBID.Invalid;
        }
    }

    //---
    [System.Serializable]
    public class LeagueInfo : ISequencedPersistenceData, Util.IJsonSerializeReceiver
    {
        public long PersistenceSequenceNumber;
        public RankTier Tier;
        public int Index;
        public DBID Dbid;
        /// <summary>
        /// A season DBID, not an index. When it is missing after load, OnAfterJsonDeserialize
        /// resolves it from the index encoded in Dbid.
        /// </summary>
        public DBID Season;

        // public property will be filled in too much later (ie past end of season), but just in case
        // we add this so it will be filled in a little more available for export as last season for rewards/leaderboards
        [DoNotTransmit]
        public DateTime PrevTime;

        /// <summary>
        /// Not serialized, so it is empty after loading unless something sets it again.
        /// </summary>
        [NonSerialized]
        public string Name;
        /// <summary>
        /// Kept in descending RP order by Add and UpdateMatch; ladderLookup indexes the same entry
        /// objects by account id.
        /// </summary>
        public List<LadderEntry> Ladder;
        [NonSerialized]
        private Dictionary<DBID, LadderEntry> ladderLookup;

        /// <summary>
        /// Newest first and capped at 200 by AddMatch; matchLookup indexes the same objects by
        /// GameId.
        /// </summary>
        public List<RnkMatchEntry> Matches;
        [NonSerialized]
        private Dictionary<DBID, RnkMatchEntry> matchLookup;

        private LeagueInfo()
        {
            // serialization only
        }

        /// <summary>
        /// The lookup dictionaries are not created here; Add and AddMatch create them on first use.
        /// </summary>
        public LeagueInfo(RankTier tier, int index, DBID dbid)
        {
            Tier = tier;
            Index = index;
            Dbid = dbid;
            Ladder = new List<LadderEntry>();
            Matches = new List<RnkMatchEntry>();
            // MinValue makes the first UpdateMatch past its 24-hour check take a snapshot at once.
            PrevTime = DateTime.MinValue;
        }

        public void OnBeforeJsonSerialize(OptionFlags flags)
        {
        }
        /// <summary>
        /// Rebuilds both lookups from the serialized lists. Dictionary.Add throws if two ladder
        /// entries share an Id or two matches share a GameId.
        /// </summary>
        public void OnAfterJsonDeserialize(OptionFlags flags)
        {
            ladderLookup = new Dictionary<DBID, LadderEntry>();
            if (Ladder != null)
            {
                foreach (LadderEntry entry in Ladder)
                {
                    ladderLookup.Add(entry.Id, entry);
                }
            }

            matchLookup = new Dictionary<DBID, RnkMatchEntry>();
            if (Matches != null)
            {
                foreach (var match in Matches)
                {
                    matchLookup.Add(match.GameId, match);
                }
            }

            // The season index comes from the season bits of this league's own Dbid (see
            // SeasonIndex).
            if (Season == DBID.Invalid)
            {
                SeasonData seasonData = MTSingleton<WorldDatabase>.Instance.GetSeasonData(SeasonIndex);
                if (XDebug.Verify(seasonData != null))
                {
                    Season = seasonData.Dbid;
                }
            }
        }

        long ISequencedPersistenceData.PersistenceSequenceNumber
        {
            get { return PersistenceSequenceNumber; }
            set { PersistenceSequenceNumber = value; }
        }

        /// <summary>
        /// Decoded from the league DBID instead of being stored.
        /// </summary>
        public int SeasonIndex
        {
            get { return SeasonInfo.GetSeasonFromLeagueDbid(Dbid); }
        }

        // Sorted!
        public class LadderEntry
        {
            /// <summary>
            /// Kept private so only serialization and code inside LeagueInfo can build an empty
            /// entry.
            /// </summary>
            private LadderEntry()
            {
                // Serialization & internal calls
            }

            public LadderEntry(DBID accountId, GUID pic, string name, int rp)
            {
                Id = accountId;
                Pic = pic;
                Name = name;
                RP = rp;
                // Peak begins at the starting RP and later grows only through updateLadderEntry.
                Peak = rp;
                Prev = 0;
                Last = DateTime.UtcNow;
            }

            public DBID Id;
            public GUID Pic;
            public string Name;

            //  Mythics are +40000 -> 50000, and use the raw number (normal /10 + 1000)
            public int RP;
            public int Peak;
            public int W, L, T;
            /// <summary>
            /// S is a streak: positive counts consecutive ranked wins, negative counts consecutive
            /// losses, and ties leave it unchanged.
            /// </summary>
            public int S;

            // Previous RP snapshots, stored as RP / 10 in 16-bit slots
            public uint Prev;
            /// <summary>
            /// Reads the upper 16-bit slot, which is the snapshot taken before the latest one; a
            /// slot of 1234 gives 12340.
            /// </summary>
            public int PrevRP { get { return (int)(Prev >> 16) * 10; } }

            public DateTime Last;
        }

        /// <summary>
        /// Creates an empty lookup only when none exists, so entries already indexed are kept.
        /// </summary>
        private void prepareLadderLookup()
        {
            if (ladderLookup == null)
            {
                ladderLookup = new Dictionary<DBID, LadderEntry>();
            }
        }
        private void prepareMatchLookup()
        {
            if (matchLookup == null)
            {
                matchLookup = new Dictionary<DBID, RnkMatchEntry>();
            }
        }

        /// <summary>
        /// Inserts the entry into the descending ladder and returns its position. The entry's Id
        /// must not already be in the lookup, or Dictionary.Add throws.
        /// </summary>
        public int Add(LadderEntry entry)
        {
            XList.GetAndCreateIfNull(ref Ladder);
            // The comparer never returns zero, so the search is expected to return a complemented
            // insertion point; returning 1 when the new RP is at most the entry's RP places the
            // new entry according to that descending order.
            int index = Algorithm.BinarySearch(Ladder, entry.RP,
                delegate (int key, LadderEntry ii) { return key <= ii.RP ? 1 : -1; });
            // Turns the complemented search result back into an insertion index, which is then
            // checked to lie within 0..Count.
            index = ~index;
            if (XDebug.Verify(index >= 0 && index <= Ladder.Count))
            {
                XDebug.Log("Inserting {0}[{1}] at index {2} in league: {3}[{4}]", entry.Name, entry.Id, index, Name, Dbid);
                Ladder.Insert(index, entry);
                prepareLadderLookup();
                ladderLookup.Add(entry.Id, entry);
            }
            return index;
        }

        /// <summary>
        /// Records a match at the head of the list and refreshes the name, picture and last-seen
        /// time of every non-mob player found on the ladder.
        /// </summary>
        public void AddMatch(ILog Log, RnkMatchEntry match, DateTime time)
        {
            if (!XDebug.Verify(match != null))
            {
                return;
            }

            if (Matches == null) Matches = new List<RnkMatchEntry>();
            prepareMatchLookup();
            // At the 200 cap, the oldest match at the tail is removed from both the list and the
            // lookup before the new one goes in.
            if (Matches.Count >= 200)
            {
                RnkMatchEntry oldest = Matches[Matches.Count - 1];
                Matches.RemoveAt(Matches.Count - 1);
                matchLookup.Remove(oldest.GameId);
            }
            Matches.Insert(0, match);
            // A GameId already in the lookup makes Dictionary.Add throw here.
            matchLookup.Add(match.GameId, match);
            if (XDebug.Verify(Ladder != null))
            {
                // update picture URL/name in ladders, since we know them here (note could be a duplicate)
                foreach (BaseMatchEntry.Player player in match.Players)
                {
                    if (!player.IsMob)
                    {
                        // Players who are not on this league's ladder are skipped.
                        LadderEntry ladder = FindLadderEntry(player.Id);
                        if (ladder != null)
                        {
                            ladder.Pic = player.Pic;
                            ladder.Name = player.Name;
                            if (ladder.Last < time)
                            {
                                // Do not let older results overwrite the Last time on the ladder, most recent time is important
                                ladder.Last = time;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Needs ladderLookup to exist. On a freshly built league that has never had Add called,
        /// this returns null.
        /// </summary>
        public LadderEntry FindLadderEntry(DBID id)
        {
            if (!XDebug.Verify(ladderLookup != null))
            {
                return null;
            }

            LadderEntry entry;
            ladderLookup.TryGetValue(id, out entry);
            return entry;
        }

        /// <summary>
        /// Finds only matches still inside the 200-entry window, since older ones have been dropped
        /// from the lookup.
        /// </summary>
        public RnkMatchEntry FindMatchEntry(DBID gameId)
        {
            if (!XDebug.Verify(matchLookup != null))
            {
                return null;
            }

            RnkMatchEntry entry;
            matchLookup.TryGetValue(gameId, out entry);
            return entry;
        }
        /// <summary>
        /// Applies a finished Versus game to its recorded match and to the ladder. Returns false
        /// when the game is not tracked here or was already applied, so a repeated call has no
        /// effect.
        /// </summary>
        public bool UpdateMatch(ILog Log, GameResult gameResult, DateTime time)
        {
            if (!Log.Verify(gameResult != null && gameResult.MatchType == MatchType.Versus && gameResult.Players != null && gameResult.Players.Count > 0))
            {
                return false;
            }

            RnkMatchEntry match = FindMatchEntry(gameResult.GameId);
            if (match == null)
            {
                return false;  // Older than the first match in this population
            }
            // IsLive is treated as the sign that the result has not yet been written.
            if (!match.IsLive)
            {
                return false;  // already updated
            }

            // Game players are matched to the stored match by account id; the stored match's first
            // player is taken as player one.
            GameResultPlayer player1 = gameResult.Players.Find(ii => ii.AccountId == match.Players[0].Id);

            if (!XDebug.Verify(player1 != null))
            {
                return false;
            }
            // A one-player match has no second player, and neither ladder update for it can change
            // anything.
            GameResultPlayer player2 = (match.Players.Length == 1) ? null : gameResult.Players.Find(ii => ii.AccountId == match.Players[1].Id);

            LadderEntry ladder1 = FindLadderEntry(player1.AccountId);
            LadderEntry ladder2 = (player2 != null) ? FindLadderEntry(player2.AccountId) : null;

            // for logging and confirmation, we find RP from the reward, which is how it's sent back to the client.  Let's pull back and get it from the ladder entries probably.

            int player1DeltaRP = 0, player1NewRP = 0;
            int player2DeltaRP = 0, player2NewRP = 0;
            if (player1.Rewards != null && player1.Rewards.rewards != null)
            {
                Rewards.Reward r1 = player1.Rewards.rewards.Find(ii => ii.type == Rewards.Type.RP);
                if (r1 != null)
                {
                    // iValue holds the RP change and jValue the new RP total, as taken from the RP
                    // reward sent to the client.
                    player1DeltaRP = r1.value.iValue;
                    player1NewRP = r1.value.jValue;

                }
            }
            if (player2 != null && player2.Rewards != null && player2.Rewards.rewards != null)
            {
                Rewards.Reward r2 = player2.Rewards.rewards.Find(ii => ii.type == Rewards.Type.RP);
                if (r2 != null)
                {
                    player2DeltaRP = r2.value.iValue;
                    player2NewRP = r2.value.jValue;
                }
            }

            // Update Ranked results and some other entry results
            if (player1DeltaRP != 0)
            {
                // Result is seen from player one: their own delta, or else the negated delta of
                // player two.
                match.Result = player1DeltaRP;
            }
            else if (player2DeltaRP != 0)
            {
                match.Result = -player2DeltaRP;
            }
            else if (player1.IsWinner)
            {
                // With no RP movement, plus or minus 10000 records a plain win or loss for player
                // one; a draw without RP leaves Result unchanged.
                match.Result = 10000;  // exciting unranked match win sans rp
            }
            else if (player1.IsLoser)
            {
                match.Result = -10000;  // exciting unranked match loss sans rp
            }

            match.Time = time;

            // Single | evaluates both calls so that both players are updated; with || a true first
            // result would skip player two.
            if (updateLadderEntry(ladder1, player1, player1DeltaRP, player1NewRP, time) |
                updateLadderEntry(ladder2, player2, player2DeltaRP, player2NewRP, time))
            {
                // only sort the ladder if something changed
                Algorithm.InsertionSort(Ladder, (a, b) => { return a.RP < b.RP ? 1 : a.RP > b.RP ? -1 : 0; });
            }

            // Update history snapshot every 24h until reset at the end of the season
            if ((time - PrevTime).TotalHours >= 24d)
            {
                // Runs once 24 hours or more have passed since the last snapshot, measured against
                // the game time passed in.
                updatePrev(time);
            }

            return true;
        }

        /// <summary>
        /// Pushes a new RP snapshot into every ladder entry and records when it was taken.
        /// </summary>
        private void updatePrev(DateTime time)
        {
            // 0-65535 x 10 = 655,350 max
            foreach (LadderEntry e in Ladder)
            {
                // The shift moves the latest snapshot into the upper slot and drops the older one,
                // so only two days of history are kept.
                e.Prev = e.Prev << 16;
                // Stores RP / 10 clamped to 0..65535; for example RP 12345 becomes 1234, and
                // negative RP becomes 0.
                e.Prev |= ((uint)XMath.Clamp(XMath.Max(e.RP, 0) / 10, 0, 0xFFFF)) & 0xFFFF;
            }
            PrevTime = time;
        }
            

        /// <summary>
        /// Returns true whenever both the entry and the player exist, even if nothing changed,
        /// which is what triggers the ladder sort.
        /// </summary>
        private bool updateLadderEntry(LadderEntry ladderEntry, GameResultPlayer player, int rpdelta, int newrp, DateTime time)
        {
            if (ladderEntry == null || player == null)
            {
                return false;
            }
            // A zero delta leaves RP and Peak unchanged, so a draw or an unranked game does not
            // move the ladder.
            if (rpdelta != 0)
            {
                ladderEntry.RP = newrp;
                ladderEntry.Peak = XMath.Max(ladderEntry.Peak, newrp);
            }

            // Only Ranked games count toward wins, losses, ties and streaks; Last is updated for
            // every game.
            if (player.MatchType == MatchType.Ranked)
            {
                if (player.IsWinner)
                {
                    ladderEntry.W++;
                    // A win either extends a winning streak or starts a new one at 1, replacing a
                    // losing streak.
                    ladderEntry.S = ladderEntry.S > 0 ? ladderEntry.S + 1 : 1;
                }
                else if (player.IsLoser)
                {
                    ladderEntry.L++;
                    // A loss either extends a losing streak or starts one at -1.
                    ladderEntry.S = ladderEntry.S < 0 ? ladderEntry.S - 1 : -1;
                }
                else
                {
                    ladderEntry.T++;
                }
            }

            ladderEntry.Last = time;

            return true;
        }

    }

    //---
    [System.Serializable]
    public class Ranking
    {
        /// <summary>
        /// Per-season history with the newest node at index 0; most members read only Data[0].
        /// </summary>
        public List<Node> Data;
        /// <summary>
        /// Copied by Clone but not used by any calculation in this class.
        /// </summary>
        public int MMR;



        /// <summary>
        /// Deep copy: each node is rebuilt with the Node copy constructor, and a null Data stays
        /// null.
        /// </summary>
        public Ranking Clone()
        {
            Ranking clone = new Ranking();
            if (Data != null)
            {
                clone.Data = new List<Node>(Data.Count);
                foreach (Ranking.Node node in Data)
                {
                    clone.Data.Add(new Node(node));
                }
            }
            clone.MMR = MMR;
            return clone;
        }

        /// <summary>
        /// Only the front node is compared, so older seasons' nodes never count as being ranked
        /// now.
        /// </summary>
        public bool HasRanking(int currentSeason)
        {
            if ((Data == null) || (Data.Count <= 0) || (currentSeason < 0))
            {
                return false;
            }
            return Data[0].Season == currentSeason;
        }

        public static bool HasRanking(Ranking ranking, int currentSeason)
        {
            return ranking != null && ranking.HasRanking(currentSeason);
        }

        /// <summary>
        /// For a player with no history it returns season -1, an invalid league and zero RP values.
        /// </summary>
        public void GetLatestInfo(out int seasonIndex, out DBID leagueId, out int rp, out int rpgc)
        {
            if (Data == null || Data.Count == 0)
            {
                seasonIndex = -1;
                leagueId = DBID.Invalid;
                rp = 0;
                rpgc = 0;
            }
            else
            {
                seasonIndex = Data[0].Season;
                leagueId = Data[0].League;
                rp = Data[0].RP;
                rpgc = Data[0].RPgc;
            }
        }

        /// <summary>
        /// Returns the front node's RP even when that node belongs to an earlier season.
        /// </summary>
        public int GetLatestRP
        {
            get
            {
                if (Data == null || Data.Count == 0)
                {
                    return 0;
                }
                return Data[0].RP;
            }
        }
        /// <summary>
        /// Each tier spans 10000 RP starting at tier 1. RP 23450 gives 2 + 1 = 3; negative RP gives
        /// 1, because division truncates toward zero before the clamp.
        /// </summary>
        public static RankTier GetRankTierFromRP(int rp)
        {
            // clamp rp here - we believe this is good practical boundary for out of bound server issues
            // which were giving massivley negative RPs due to false losses for quitters)
            return (RankTier) XMath.Clamp( rp / 10000 + 1, 1, (int)RankTier.Champion);
        }

        /// <summary>
        /// Champion always reports level 1. Other tiers split their 10000 RP into ten 1000-point
        /// levels.
        /// </summary>
        public static int GetRankLevelFromRP(int rp)
        {
            if (GetRankTierFromRP(rp) == RankTier.Champion)
            {
                return 1;
            }
            // clamp rp here - we believe this is good practical boundary for out of bound server issues
            // which were giving massivley negative RPs due to false losses for quitters)
            rp = XMath.Clamp(rp, 0, 49999);
            // RP 23450 gives (3450 / 1000) + 1 = 4.
            return XMath.Clamp( ((rp % 10000) / 1000) + 1, 1, 10);
        }

        /// <summary>
        /// Index 0 of the threshold table is never read. The first threshold above mmr decides the
        /// tier, and values beyond every threshold map to Mythril.
        /// </summary>
        public static RankTier ConvertMmrToRankTier(int mmr)
        {
            for (int i = 1; i < Globals.MmrToRankTier.Length; ++i)
            {
                if (mmr < Globals.MmrToRankTier[i])
                    return (RankTier)i;
            }

            return RankTier.Mythril;
        }

        /// <summary>
        /// Like GetRankLevelFromRP, but returns 0 when unranked or when RP is negative, and gives
        /// 10 at 50000 and above instead of Champion's 1.
        /// </summary>
        public int GetRankLevel(int currentSeason)
        {
            if (!HasRanking(currentSeason))
            {
                // unranked
                return 0;
            }

            int rp = Data[0].RP;
            if (rp < 0)
            {
                return 0;  // We're in a weird error state
            }
            if (rp >= 50000)
            {
                return 10;  // High end mythics are >40000, so just cap this for the medal
            }
            // RP 23450 gives (23 % 10) + 1 = 4.
            return XMath.Clamp((rp / 1000) % 10 + 1, 1, 10);
        }

        public static string GetTierName(RankTier tier)
        {
            return Localization.Get( string.Format("RankedTier{0}", (int)tier) );
        }

        /// <summary>
        /// HasRanking has already confirmed that Data[0] is the current season, so the loop returns
        /// on its first node.
        /// </summary>
        public RankTier GetRankTier(int currentSeason)
        {
            if (!HasRanking(currentSeason))
            {
                // unranked
                return RankTier.None;
            }

            foreach (Node node in Data)
            {
                if (node.Season == currentSeason)
                {
                    return GetRankTierFromRP(node.RP);
                }
            }
            return RankTier.None;
        }

        public static RankTier GetRankTier(Ranking ranking, int currentSeason)
        {
            if (ranking == null)
            {
                return RankTier.None;
            }
            return ranking.GetRankTier(currentSeason);
        }

        /// <summary>
        /// Returns the string "0" for players with no current-season ranking.
        /// </summary>
        public static string GetRankPointsShort(Ranking ranking, int currentSeason)
        {
            if (ranking == null || !ranking.HasRanking(currentSeason))
            {
                // unranked
                return "0";
            }

            return GetRankPointsShort(ranking.Data[0].RP);
        }

        /// <summary>
        /// Champion and above show (RP - 40000) / 10 + 1000, never less than 1000, so RP 45000
        /// shows "1500".
        /// </summary>
        public static string GetRankPointsShort(int rp)
        {
            // Changing this number later will change figures above points
            if (GetRankTierFromRP(rp) >= RankTier.Champion)
            {
                // Mythics start at 1000 pts
                rp = XMath.Max(((rp - 40000) / 10) + 1000, 1000);
                return rp.ToString();
            }
            else
            {
                // Below Champion only the progress within the current 1000-point level is shown,
                // as a one-decimal figure.
                rp = XMath.Max(rp, 0);
                // RP 23456 leaves 456, which is written as "45.6".
                int rpmod = rp % 1000;
                return string.Format("{0}.{1}", rpmod / 10, rpmod % 10);
            }
        }

        /// <summary>
        /// Gives wins-losses-ties from the front node, such as "12-7-1".
        /// </summary>
        public static string GetRecordText(Ranking ranking, int currentSeason)
        {
            if (ranking == null || !ranking.HasRanking(currentSeason))
            {
                // unranked
                return Localization.Get("norecord");
            }
            return string.Format("{0}-{1}-{2}", ranking.Data[0].W, ranking.Data[0].L, ranking.Data[0].T);
        }

        /// <summary>
        /// Champion and above have a single level, so only the tier name is returned.
        /// </summary>
        public static string GetRankCode(RankTier tier, int level)
        {
            string tierName = Localization.Get(string.Format("RankCode{0}", (int)tier));
            if (tier >= RankTier.Champion)
            {
                return tierName;
            }
            return Localization.GetFormatted("RankFmt", tierName, level);
        }

        /// <summary>
        /// Like GetRankCode, but works straight from RP; every Champion-or-higher RP uses the
        /// Champion tier's full name.
        /// </summary>
        public static string GetLongRankCode(int rp)
        {
            RankTier tier = GetRankTierFromRP(rp);
            if (tier >= RankTier.Champion)
            {
                return Localization.Get(string.Format("RankedTier{0}", (int)RankTier.Champion));
            }
            string tierName = Localization.Get(string.Format("RankCode{0}", (int)tier));
            int level = GetRankLevelFromRP(rp);
            return Localization.GetFormatted("RankFmt", tierName, level);
        }

        /// <summary>
        /// Only the first character is checked, so any string starting with "G" maps to Gold.
        /// </summary>
        public static RankTier GetRankTier(string rank)
        {
            if (string.IsNullOrEmpty(rank))
                return RankTier.None;

            switch (rank[0])
            {
                case 'B':
                    return RankTier.Bronze;
                case 'S':
                    return RankTier.Silver;
                case 'G':
                    return RankTier.Gold;
                case 'M':
                    return RankTier.Mythril;
                default:
                    return RankTier.None;
            }
        }


        /// <summary>
        /// Returns an empty string when unranked.
        /// </summary>
        public string GetRankCode(int currentSeason)
        {
            if (!HasRanking(currentSeason))
            {
                return "";
            }
            int level = GetRankLevel(currentSeason);
            return GetRankCode(GetRankTier(currentSeason), level);
        }

        /// <summary>
        /// The tier's numeric value indexes the UI color table; a missing table or an out-of-range
        /// tier gives white.
        /// </summary>
        public static Color GetRankColor(RankTier tier)
        {
            if (!XDebug.Verify(GameDatabase.UiData.RankTextColor != null && tier >= 0 && (int)tier < GameDatabase.UiData.RankTextColor.Length))
            {
                return Color.white;
            }
            return GameDatabase.UiData.RankTextColor[(int)tier];
        }

        /// <summary>
        /// Returns the front node's league only while that node is the current season.
        /// </summary>
        public DBID GetLeague(int currentSeason)
        {
            if (!HasRanking(currentSeason))
            {
                return DBID.Invalid;
            }
            return Data[0].League;
        }

        /// <summary>
        /// The tier is decoded from the league DBID, so it can differ from the tier GetRankTier
        /// derives from RP.
        /// </summary>
        public RankTier GetLeagueTier(int currentSeason)
        {
            DBID leagueId = GetLeague(currentSeason);
            if (leagueId == DBID.Invalid)
            {
                return RankTier.None;
            }
            return SeasonInfo.GetTierFromLeagueDbid(leagueId);
        }

        public static RankTier GetLeagueTier(Ranking ranking, int currentSeason)
        {
            if (ranking == null)
            {
                return RankTier.None;
            }
            return ranking.GetLeagueTier(currentSeason);
        }

        /// <summary>
        /// Looks for the league's display name in the season data first, then in the name cached on
        /// the front node, and falls back to "?".
        /// </summary>
        public string GetLeagueName(SeasonInfo seasonInfo, int currentSeason)
        {

            DBID leagueId = GetLeague(currentSeason);
            if (leagueId == DBID.Invalid)
            {
                return Localization.Get("unranked");
            }
            // Every tier is searched because the caller supplies only a league DBID. A digest
            // found here is returned with its Name even when that Name is null.
            if (seasonInfo != null)
            {
                if (XDebug.Verify(seasonInfo.Tiers != null))
                {
                    foreach (SeasonInfo.TierInfo tierInfo in seasonInfo.Tiers.Values)
                    {
                        SeasonInfo.LeagueDigest leagueDigest;
                        if (tierInfo != null && tierInfo.Leagues != null && tierInfo.Leagues.TryGetValue(leagueId, out leagueDigest))
                        {
                            return leagueDigest.Name;
                        }
                    }
                }
            }
            // The cached LeagueName is marked DoNotTransmit, so on the receiving side it can be
            // null and the fallback applies.
            if (Data != null && Data.Count > 0 && Data[0].LeagueName != null)
            {
                return Data[0].LeagueName;
            }
            return "?";
        }

        /// <summary>
        /// Records joining a league. A new season adds a node at the front; rejoining in the same
        /// season replaces the front node.
        /// </summary>
        public void JoinLeague(int seasonIndex, DBID leagueId, string leagueName, int rp)
        {
            if (Data == null)
            {
                Data = new List<Node>();
            }
            // Older seasons' nodes stay behind the new front node as history.
            if (Data.Count == 0 || Data[0].Season != seasonIndex)
            {
                Data.Insert(0, new Node(seasonIndex, leagueId, rp, rp));
            }
            else
            {
                // Replacing the node resets W, L, T and RPgc to zero and keeps only the higher of
                // the old HighestRP and the new RP.
                Data[0] = new Node(seasonIndex, leagueId, rp, Math.Max(Data[0].HighestRP, rp));
            }

            // Set after the node is built because the Node constructor does not take a name.
            Data[0].LeagueName = leagueName;
        }

        /// <summary>
        /// One season's ranking for a player: its league, RP, the highest RP reached and the win,
        /// loss and tie counts.
        /// </summary>
        public class Node
        {
            public int Season;
            public DBID League;
            [DoNotTransmit]
            public string LeagueName;

            // Total top end RP = 49,990
            //  Take this to account in the UI when making the progress bar for mythic
            //  Anything after this will be scaled to 1000-1999 RP to diffentiate from 5000 cut off for leaderboards
            public int RP;

            // Gameplay "hidden" score that is not revealed, used for much faster convergence, tentatively -50,000 -> +50,000
            public int RPgc;
            /// <summary>
            /// Starts at the RP given when the node is created; JoinLeague keeps the higher value
            /// when a node is replaced within a season.
            /// </summary>
            public int HighestRP;
            public int W, L, T;

            private Node()
            {
            }
            /// <summary>
            /// Counters and RPgc start at zero and LeagueName stays null.
            /// </summary>
            public Node(int season, DBID league, int rp, int highestRP)
            {
                Season = season;
                League = league;
                RP = rp;
                RPgc = 0;
                HighestRP = highestRP;
                W = 0;
                L = 0;
                T = 0;
            }

            /// <summary>
            /// Copies every field, LeagueName included, for Ranking.Clone.
            /// </summary>
            public Node(Node other)
            {
                Season = other.Season;
                League = other.League;
                LeagueName = other.LeagueName;
                RP = other.RP;
                RPgc = other.RPgc;
                HighestRP = other.HighestRP;
                W = other.W;
                L = other.L;
                T = other.T;
            }
        }
    }
}
