/*
 * Keeps one account's match history as a list of at most 100 entries, plus a dictionary by game id
 * that is not serialized and that buildLookup creates lazily from the list. EnterGame adds a live
 * entry, whose Result is the int.MinValue sentinel, when a game starts or resumes. RecordResult
 * later finds that entry, or creates one, and fills in the result. Adding an entry first drops
 * live entries of the same match type and then, at capacity, the oldest entry. Removals go through
 * helpers that update both the list and the dictionary.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class MatchHistory : ISequencedPersistenceData, IJsonSerializeReceiver, IEnumerable<MatchEntry>
    {
        public long PersistenceSequenceNumber;
        long ISequencedPersistenceData.PersistenceSequenceNumber
        { get { return PersistenceSequenceNumber; } set { PersistenceSequenceNumber = value; } }
        public DBID AccountId;
        public List<MatchEntry> Matches;
        private const int MaxSize = 100;
        /// <summary>
        /// Rebuilt from Matches by buildLookup, which also throws out duplicate entries.
        /// </summary>
        [NonSerialized]
        private Dictionary<DBID, MatchEntry> lookup; // created lazily

        public MatchEntry this[int ii] { get { 
                // An index outside the list, or a missing list, gives null instead of throwing.
                if (Matches == null || !Matches.IsValidIdx(ii))
                {
                    return null;
                }
                return Matches[ii];
            } }

        public int Count { get {
                if (Matches == null)
                {
                    return 0;
                }
                return Matches.Count;
            } }

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
		public IEnumerator<MatchEntry> GetEnumerator() {
            if (Matches == null)
            {
                return IEnumerableExtensions.GetEmpty<MatchEntry>();
            }
            return Matches.GetEnumerator();
        }

		public void OnBeforeJsonSerialize(Json.OptionFlags flags)
        {
        }

        public void OnAfterJsonDeserialize(Json.OptionFlags flags)
        {
        }

        private MatchHistory()
        {
        }

        public MatchHistory(DBID accountId)
        {
            AccountId = accountId;
        }

        // Returns 'true' if added, or 'false' is not added
        public bool EnterGame(GameSetup gameSetup, DBID accountId, bool resume = false)
        {
            switch (gameSetup.MatchType)
            {
                // Puzzle games are never recorded.
                case MatchType.Puzzle:
                    //This game isn't going against anyone, so there's nothing to record in the match history
                    return false;
            }

            var playerSetup = gameSetup.GetPlayer(accountId);
            if (!XDebug.Verify(playerSetup != null))
                return false;

            // Builds lookup before remove checks it; with an empty history, lookup stays null.
            buildLookup();
            var timeToUse = DateTime.MinValue;
            MatchEntry current = null;
            // On resume, the original start time is carried over to the replacement entry.
            if (resume && lookup != null && lookup.TryGetValue(gameSetup.id, out current))
            {
                timeToUse = current.Time;
            }
            // Drops any existing entry for this game so that addNew does not hit a duplicate key.
            remove(gameSetup.id);

            // The match type comes from this account's player setup, not from the game setup.
            current = new MatchEntry(gameSetup.id, playerSetup.MatchType);
            current.Players = new BaseMatchEntry.Player[gameSetup.players.Count];
            for (int ii = 0; ii < gameSetup.players.Count; ++ii)
            {
                var entry = gameSetup.players[ii];
                current.Players[ii] = new BaseMatchEntry.Player(entry.MatchType, entry.id, entry.mobGuid, entry.portrait, entry.name, entry.RP, entry.Level);
            }
            current.Time = timeToUse != DateTime.MinValue ? timeToUse : DateTime.UtcNow;
            current.Result = int.MinValue;
            addNew(current);
            return true;
        }

        public bool RecordResult(GameResult gameResult, GameResultPlayer player)
        {
            var matchType = gameResult.MatchType;
            switch (matchType)
            {
                case MatchType.Puzzle:
                    //This game isn't going against anyone, so there's nothing to record in the match history
                    return false;
            }
            buildLookup();
            // buildLookup leaves lookup null for an empty history, so it is created here.
            if (lookup == null)
            {
                lookup = new Dictionary<DBID, MatchEntry>();
            }
            MatchEntry current = null;
            // A result for a game that was never entered still gets an entry, which is added as
            // live until the result below is set.
            if (!lookup.TryGetValue(gameResult.GameId, out current))
            {
                current = new MatchEntry(gameResult.GameId, gameResult.MatchType);
                current.Players = new BaseMatchEntry.Player[gameResult.Players.Count];
                for (int ii = 0; ii < gameResult.Players.Count; ++ii)
				{
					GameResultPlayer entry = gameResult.Players[ii];
					current.Players[ii] = new BaseMatchEntry.Player(entry.MatchType, entry.AccountId, entry.MobGuid, entry.Portrait, entry.Name, entry.RP, entry.Level);
                }
                addNew(current);
            }

            if (XDebug.Verify(gameResult.Players != null && player != null))
            {
                // Update RP
                if (player.Rewards != null && player.Rewards.rewards != null)
                {
                    // The first RP reward found, if any, becomes the Result.
                    var rpReward = player.Rewards.rewards.Find(ii => ii.type == Rewards.Type.RP);
                    if (rpReward != null)
                    {
                        current.Result = rpReward.value.iValue;
                    }
                }
                // Without an RP reward, a win stores +WinLoseMagic, a loss stores -WinLoseMagic
                // and anything else stores 0. A result set earlier is kept.
                if (current.Result == int.MinValue)
                {
                    current.Result = player.IsWinner ? BaseMatchEntry.WinLoseMagic : player.IsLoser ? -BaseMatchEntry.WinLoseMagic : 0;
                }
            }
            // The time is reset whenever a result is recorded.
            current.Time = DateTime.UtcNow;
            return true;
        }

        private void addNew(MatchEntry matchEntry)
        {
            if (Matches == null)
            {
                Matches = new List<MatchEntry>();
            }
            if (lookup == null)
            {
                lookup = new Dictionary<DBID, MatchEntry>();
            }
            // Clears live entries of the same match type; for example, type 2 gives mask 4.
            Prune(1u << (int)matchEntry.MatchType);

            // At 100 entries, the first entry in the list, which is the oldest one added, is
            // evicted.
            if (Matches.Count >= MaxSize)
            {
                removeAt(0);
            }
            Matches.Add(matchEntry);
            // Throws on a duplicate game id, so callers must remove or check for an existing entry
            // first.
            lookup.Add(matchEntry.GameId, matchEntry);
        }
        
        public List<MatchEntry> GetSortedByTime()
        {
            if (Matches != null)
            {
                // Sorts a copy; the stored list keeps insertion order.
                var list = new List<MatchEntry>(Matches);
                // Sort by descending time (most recent first)
                list.Sort((a, b) =>
                {
                    // Entries without a time count as now, so they sort ahead of dated ones.
                    var aTime = a.Time != DateTime.MinValue ? a.Time : DateTime.UtcNow;
                    var bTime = b.Time != DateTime.MinValue ? b.Time : DateTime.UtcNow;
                    return -aTime.CompareTo(bTime);
                });
                return list;
            }
            // A history with no list returns null, not an empty list.
            return null;
        }

        // MatchType flags
        public void Prune(uint matchTypes)
        {
            if (Matches == null)
                return;

            // Walks backwards so that removals do not shift indexes still to be visited.
            for (int ii = Matches.Count - 1; ii >= 0; --ii)
            {
                // Only live entries whose match type bit is set in the mask are removed.
                if (Matches[ii].IsLive && (matchTypes & (1u << (int)Matches[ii].MatchType)) != 0)
                {
                    removeAt(ii);
                }
            }
        }

        private void removeAt(int index)
        {
            if (XDebug.Verify(Matches.Count > index))
            {
                if (lookup != null)
                {
                    lookup.Remove(Matches[index].GameId);
                }
                Matches.RemoveAt(index);
            }
        }

        // just in case...
        private void remove(DBID gameId)
        {
            // Acts only when lookup knows the game, and removes the last list entry with that id.
            if (lookup != null && lookup.ContainsKey(gameId))
            {
                if (XDebug.Verify(Matches != null))
                {
                    var idx = Matches.FindLastIndex(ii => ii.GameId == gameId);
                    if (XDebug.Verify(idx >= 0))
                    {
                        Matches.RemoveAt(idx);
                    }
                }
                lookup.Remove(gameId);
            }
        }

        private void buildLookup()
        {
            bool hasLive = false;
            // Runs only when the dictionary does not exist yet and the list has entries; after
            // that, the add and removal helpers keep it current.
            if (lookup == null && Matches != null && Matches.Count > 0)
            {
                lookup = new Dictionary<DBID, MatchEntry>();
                // Scans from the end of the list, so the last entry added for each game id is
                // kept, and only the last live entry survives.
                for (int ii = Matches.Count - 1; ii >= 0; --ii)
                {
                    var current = Matches[ii];
                    if (current.IsLive && hasLive)
                    {
                        // not overly likely but there can only ever be one live match.
                        Matches.RemoveAt(ii);
                    }
                    else if (lookup.ContainsKey(current.GameId))
                    {
                        // Remove duplicates
                        Matches.RemoveAt(ii);
                    }
                    else
                    {
                        lookup.Add(current.GameId, current);
                        if (current.IsLive)
                        {
                            hasLive = true;
                        }
                    }
                }
            }
        }
    }

    [Serializable]
    public class MatchEntry : BaseMatchEntry
    {
        /// <summary>
        /// The parameterless constructor skips the base setup, so Result stays 0 instead of the
        /// live sentinel.
        /// </summary>
        private MatchEntry()
        {
        }

        public MatchEntry(DBID gameId, MatchType matchType)
            :base(gameId)
        {
            MatchType = matchType;
        }

        public MatchType MatchType;
    }
}
