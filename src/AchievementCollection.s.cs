/*
 * Tracks each account's achievement progress and reward claims. SAchievementCollection builds one
 * SAchievementState per achievement from saved states plus blank states for database entries
 * without one, advances active matching achievements as game events arrive through OnGameEvent,
 * pays rewards one level at a time in TryClaimAchievement, and emits states with progress for
 * saving or for the client. CAchievementCollection keeps the same map but only applies progress
 * messages and refreshes the achievement panel. SAchievementState pairs a stored state with its
 * spec from AchievementDatabase, a singleton loaded from a JSON resource, so the database must be
 * loaded before any collection or state is built.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Changes made here are reported as AchievementProgressUpdate_FeCl messages, which callers
    /// collect through the ref updateMessages lists.
    /// </summary>
    public class SAchievementCollection
    {
        /// <summary>
        /// Keyed by achievement GUID; after construction it holds an entry for every database
        /// achievement, saved or not.
        /// </summary>
        private readonly Dictionary<GUID, SAchievementState> guidToAchievementStates = new Dictionary<GUID, SAchievementState>();

        /// <summary>
        /// Each input state is cloned, so later progress does not touch the caller's list; a GUID
        /// repeated in the list makes Dictionary.Add throw.
        /// </summary>
        public SAchievementCollection(List<AchievementState> achievementStateCollection)
        {
            guidToAchievementStates.Clear();
            foreach (var achievementState in achievementStateCollection)
            {
                guidToAchievementStates.Add(achievementState.Guid, new SAchievementState(achievementState.Clone()));
            }

            // Add all achievements that exist in the database but don't have states
            // (So we know where we're at on things)
            foreach (var achievement in MTSingleton<AchievementDatabase>.Instance.ByGuid.Values)
            {
                if (!guidToAchievementStates.ContainsKey(achievement.Guid))
                {
                    guidToAchievementStates.Add(achievement.Guid, new SAchievementState(new AchievementState(achievement.Guid)));
                }
            }
        }
        public IEnumerable<SAchievementState> Achievements
        {
            get
            {
                foreach (var state in guidToAchievementStates.Values)
                {
                    yield return state;
                }
            }
        }
        /// <summary>
        /// Yields states whose IsComplete is false; completed achievements are skipped here and so
        /// receive no more progress from OnGameEvent.
        /// </summary>
        public IEnumerable<SAchievementState> ActiveAchievements
        {
            get
            {
                foreach (var state in guidToAchievementStates.Values)
                {
                    if (!state.IsComplete)
                    {
                        yield return state;
                    }
                }
            }
        }
        public IEnumerable<GUID> AchievementGuids
        {
            get
            {
                foreach (var state in guidToAchievementStates.Values)
                {
                    yield return state.Guid;
                }
            }
        }
        public IEnumerable<GUID> ActiveAchievementGuids
        {
            get
            {
                foreach (var state in ActiveAchievements)
                {
                    yield return state.Guid;
                }
            }
        }

        /// <summary>
        /// Returns null rather than an empty list when no active achievement matches the match
        /// type.
        /// </summary>
        public List<GUID> GetActiveAchievements(MatchType matchType)
        {
            List<GUID> activeMatchingAchievements = new List<GUID>();
            foreach (var state in ActiveAchievements)
            {
                if (GameScript.MatchesConditionContext(matchType, state.AchievementSpec.ConditionContext))
                {
                    activeMatchingAchievements.Add(state.Guid);
                }
            }
            return (activeMatchingAchievements.Count > 0) ? activeMatchingAchievements : null;
        }

        /// <summary>
        /// Returns null for an unknown GUID.
        /// </summary>
        public SAchievementState Get(GUID achievementGuid)
        {
            SAchievementState ret;
            guidToAchievementStates.TryGetValue(achievementGuid, out ret);
            return ret;
        }

        /// <summary>
        /// True as soon as any achievement has completed more levels than it has paid out, for
        /// example LevelCompleted 2 with RewardClaimed 1.
        /// </summary>
        public bool HasUnclaimedRewards
        {
            get
            {
                foreach (var achievement in guidToAchievementStates.Values)
                {
                    if (achievement.RewardClaimed < achievement.LevelCompleted)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Keeps only states with positive progress and sorts them by GUID; the list holds the
        /// collection's own state objects, not copies.
        /// </summary>
        public List<AchievementState> ToPersistenceFormat()
        {
            List<AchievementState> persistenceStates = new List<AchievementState>();
            foreach (var state in guidToAchievementStates.Values)
            {
                if (state.HasProgress)
                {
                    persistenceStates.Add(state.AchievementState);
                }
            }
            persistenceStates.Sort(compareStates);
            return persistenceStates;
        }

        /// <summary>
        /// Same selection and order as ToPersistenceFormat, but each state is cloned so the client
        /// list is detached from later changes.
        /// </summary>
        public List<AchievementState> SerializeForClient()
        {
            List<AchievementState> clientFormat = new List<AchievementState>();
            foreach (var state in guidToAchievementStates.Values)
            {
                if (state.HasProgress)
                {
                    clientFormat.Add(state.AchievementState.Clone());
                }
            }
            clientFormat.Sort(compareStates);
            return clientFormat;
        }

        private static int compareStates(AchievementState a, AchievementState b)
        {
            return a.Guid.CompareTo(b.Guid);
        }

        /// <summary>
        /// Feeds an event value into every enabled, active achievement whose event flags overlap
        /// gameEvent and whose condition context matches the match type. updateMessages is created
        /// only when the first progress message appears, so it stays null if nothing changed.
        /// </summary>
        public void OnGameEvent(ref List<NetMessage> updateMessages, GameScriptEventSet gameEvent, MatchType matchType, object context, int value)
        {
            foreach (var state in ActiveAchievements)
            {
                // States whose GUID is missing from the database or whose spec is disabled get no
                // progress.
                if (state.AchievementSpec == null || !state.AchievementSpec.Enabled)
                {
                    continue;
                }
                if ((state.AchievementSpec.GameScriptEvent & gameEvent).HasAnyFlags)
                {
                    if (!GameScript.MatchesConditionContext(matchType, state.AchievementSpec.ConditionContext))
                    {
                        continue;
                    }
                    // The int value widens to long; UpdateProgress returns null when progress is
                    // unchanged, and no message is added then.
                    var updateMessage = state.UpdateProgress(value);
                    if (updateMessage != null)
                    {
                        (updateMessages ?? (updateMessages = new List<NetMessage>())).Add(updateMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Pays the reward of the next unpaid level and returns the persistence tables to save;
        /// every failure returns None with a client error key and a log line, leaving the state
        /// untouched.
        /// </summary>
        public PersistenceTableAsFlags TryClaimAchievement(IPlayerData playerData, GUID guid, SRewardsController rewardsController, ref List<NetMessage> updateMessages,
            out string clientErrorKey, out string errorLog)
        {
            if (!XDebug.Verify(rewardsController != null))
            {
                clientErrorKey = "InternalError";
                errorLog = $"Null rewards controller in TryClaimAchievement: {guid} on account: {playerData.AccountId}";
                return PersistenceTableAsFlags.None;
            }

            var state = Get(guid);
            if (state == null)
            {
                // The log lists every GUID in the collection next to the one that was not found.
                var availableGuids = string.Join(", ", AchievementGuids);
                clientErrorKey = "AchievementNotFound";
                errorLog = $"Failed to find achievement guid: {guid} on account: {playerData.AccountId} for claiming reward."
                    + $" Available achievement guids: {availableGuids};";
                return PersistenceTableAsFlags.None;
            }

            if (state.AchievementSpec == null || !state.AchievementSpec.Enabled)
            {
                clientErrorKey = "AchievementNotFound";
                errorLog = $"Failed to claim disabled or invalid achievement guid: {guid} on acccount: {playerData.AccountId}";
                return PersistenceTableAsFlags.None;

            }

            // Nothing to pay when every completed level has been claimed already.
            if (state.AchievementState.RewardClaimed >= state.AchievementState.LevelCompleted)
            {
                clientErrorKey = "AchievementRewardClaimed";
                errorLog = $"Cannot claim reward for achievement: {guid} on account: {playerData.AccountId} because "
                    + $"levelClaimed: {state.AchievementState.RewardClaimed} >= levelCompleted: {state.AchievementState.LevelCompleted}";
                return PersistenceTableAsFlags.None;
            }

            // RewardClaimed is used as the index into Levels, so it must lie inside the array.
            if (state.AchievementSpec.Levels == null || state.AchievementState.RewardClaimed >= state.AchievementSpec.Levels.Length)
            {
                clientErrorKey = "InternalError";
                errorLog = $"Invalid achievement level for achievement: {guid} on acccount: {playerData.AccountId}";
                return PersistenceTableAsFlags.None;
            }

            // With LevelCompleted 2 and RewardClaimed 0, Levels[0] is paid now and Levels[1] needs
            // a second call; one claim pays one level.
            var currentLevelSpec = state.AchievementSpec.Levels[state.AchievementState.RewardClaimed];
            var reward = new Rewards();
            switch (currentLevelSpec.RewardCurrency)
            {
                case Currency.Gold:
                    reward.AddGold(currentLevelSpec.RewardAmount);
                    break;
                case Currency.Mythril:
                    reward.AddPremium(currentLevelSpec.RewardAmount);
                    break;
                case Currency.Essence:
                    reward.AddEssence(currentLevelSpec.RewardAmount);
                    break;
                // A currency other than these three is rejected before any state changes.
                default:
                    clientErrorKey = "InternalError";
                    errorLog = $"Unexpected reward currency for achievement: {guid} on acccount: {playerData.AccountId}";
                    return PersistenceTableAsFlags.None;
            }

            // Success
            clientErrorKey = null;
            errorLog = null;
            // The counter moves up before the message and the reward label are built, so both
            // carry the new count, e.g. Achievement_{guid}_1 after the first claim.
            state.AchievementState.RewardClaimed++;
            XList.GetAndCreateIfNull(ref updateMessages).Add(new AchievementProgressUpdate_FeCl(guid, state.AchievementState.Progress, state.AchievementState.LevelCompleted, state.AchievementState.RewardClaimed));

            // Player is included on top of whatever tables the rewards controller reports as
            // changed.
            return PersistenceTableAsFlags.Player | rewardsController.Apply(reward, ref updateMessages, MatchType.None, $"Achievement_{guid}_{state.AchievementState.RewardClaimed}");
        }

        private AchievementProgressUpdate_FeCl UpdateProgress(GUID achievementGuid, long value)
        {
            return Get(achievementGuid).UpdateProgress(value);
        }

        /// <summary>
        /// Overwrites progress, level and claim count with the message values and returns false
        /// when the GUID is unknown or has no state object.
        /// </summary>
        public bool HandleAchievementProgressUpdate(AchievementProgressUpdate_FeCl message)
        {
            var state = Get(message.AchievementGuid);
            if (state == null || !XDebug.Verify(state.AchievementState != null))
            {
                return false;
            }

            state.AchievementState.Progress = message.Progress;
            state.AchievementState.LevelCompleted = message.Level;
            state.AchievementState.RewardClaimed = message.Reward;

            // Update achievement panel if active
            if (AchievementPanel.IsInstantiated)
            {
                AchievementPanel.Instance.UpdateProgress(message.AchievementGuid);
            }
            return true;
        }
    }


    /// <summary>
    /// Holds the same GUID-to-state map as SAchievementCollection, built the same way, but changes
    /// state only through HandleAchievementProgressUpdate.
    /// </summary>
    public class CAchievementCollection
    {
        private readonly Dictionary<GUID, SAchievementState> guidToAchievementStates = new Dictionary<GUID, SAchievementState>();

        public CAchievementCollection(List<AchievementState> achievementStateCollection)
        {
            guidToAchievementStates.Clear();
            foreach (var achievementState in achievementStateCollection)
            {
                guidToAchievementStates.Add(achievementState.Guid, new SAchievementState(achievementState.Clone()));
            }

            // Add all achievements that exist in the database but don't have states
            // (So we know where we're at on things)
            foreach (var achievement in MTSingleton<AchievementDatabase>.Instance.ByGuid.Values)
            {
                if (!guidToAchievementStates.ContainsKey(achievement.Guid))
                {
                    guidToAchievementStates.Add(achievement.Guid, new SAchievementState(new AchievementState(achievement.Guid)));
                }
            }
        }
        public IEnumerable<SAchievementState> Achievements
        {
            get
            {
                foreach (var state in guidToAchievementStates.Values)
                {
                    yield return state;
                }
            }
        }
        public IEnumerable<SAchievementState> ActiveAchievements
        {
            get
            {
                foreach (var state in guidToAchievementStates.Values)
                {
                    if (!state.IsComplete)
                    {
                        yield return state;
                    }
                }
            }
        }
        public IEnumerable<GUID> AchievementGuids
        {
            get
            {
                foreach (var state in guidToAchievementStates.Values)
                {
                    yield return state.Guid;
                }
            }
        }
        public IEnumerable<GUID> ActiveAchievementGuids
        {
            get
            {
                foreach (var state in ActiveAchievements)
                {
                    yield return state.Guid;
                }
            }
        }

        public List<GUID> GetActiveAchievements(MatchType matchType)
        {
            List<GUID> activeMatchingAchievements = new List<GUID>();
            foreach (var state in ActiveAchievements)
            {
                if (GameScript.MatchesConditionContext(matchType, state.AchievementSpec.ConditionContext))
                {
                    activeMatchingAchievements.Add(state.Guid);
                }
            }
            return (activeMatchingAchievements.Count > 0) ? activeMatchingAchievements : null;
        }

        public SAchievementState Get(GUID achievementGuid)
        {
            SAchievementState ret;
            guidToAchievementStates.TryGetValue(achievementGuid, out ret);
            return ret;
        }

        public bool HasUnclaimedRewards
        {
            get
            {
                foreach (var achievement in guidToAchievementStates.Values)
                {
                    if (achievement.RewardClaimed < achievement.LevelCompleted)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        private static int compareStates(AchievementState a, AchievementState b)
        {
            return a.Guid.CompareTo(b.Guid);
        }



        /// <summary>
        /// The three counters are replaced, not merged, so the message is taken as the full current
        /// state of that achievement.
        /// </summary>
        public bool HandleAchievementProgressUpdate(AchievementProgressUpdate_FeCl message)
        {
            var state = Get(message.AchievementGuid);
            if (state == null || !XDebug.Verify(state.AchievementState != null))
            {
                return false;
            }

            state.AchievementState.Progress = message.Progress;
            state.AchievementState.LevelCompleted = message.Level;
            state.AchievementState.RewardClaimed = message.Reward;

            // Update achievement panel if active
            if (AchievementPanel.IsInstantiated)
            {
                AchievementPanel.Instance.UpdateProgress(message.AchievementGuid);
            }
            return true;
        }
    }
    /// <summary>
    /// Pairs a stored AchievementState with its spec; the properties read straight through to the
    /// stored state, so changes made through AchievementState show up in them at once.
    /// </summary>
    public class SAchievementState
    {
        public readonly AchievementState AchievementState;
        public readonly AchievementSpec AchievementSpec;

        public GUID Guid { get { return AchievementState.Guid; } }
        public long Progress { get { return AchievementState.Progress; } }
        /// <summary>
        /// Zero progress counts as none, so untouched achievements are left out of saved and client
        /// lists.
        /// </summary>
        public bool HasProgress { get { return Progress > 0; } }
        /// <summary>
        /// An achievement counts as complete once LevelCompleted reaches 3.
        /// </summary>
        public bool IsComplete { get { return AchievementState.LevelCompleted >= 3; } }
        public int RewardClaimed { get { return AchievementState.RewardClaimed; } }
        public int LevelCompleted { get { return AchievementState.LevelCompleted; } }
        /// <summary>
        /// Claimed is also true when no level is completed yet, since 0 &gt;= 0.
        /// </summary>
        public bool Claimed { get { return AchievementState.RewardClaimed >= AchievementState.LevelCompleted; } }

        /// <summary>
        /// The spec is looked up once here; an unknown GUID leaves AchievementSpec null after a
        /// logged warning.
        /// </summary>
        public SAchievementState(AchievementState achievementState)
        {
            AchievementState = achievementState;
            AchievementSpec = MTSingleton<AchievementDatabase>.Instance.Get(Guid);
        }

        /// <summary>
        /// Does nothing for a disabled spec. Otherwise Sum adds value and Max keeps the larger of
        /// the two, then levels are advanced past every threshold now reached.
        /// </summary>
        public AchievementProgressUpdate_FeCl UpdateProgress(long value)
        {
            AchievementProgressUpdate_FeCl ret = null;
            if (AchievementSpec.Enabled)
            {
                var previousProgress = AchievementState.Progress;
                switch (AchievementSpec.AggregationMethod)
                {
                    case AchievementAggregationMethod.Sum:
                        AchievementState.Progress +=value;
                        break;
                    case AchievementAggregationMethod.Max:
                        AchievementState.Progress = AchievementState.Progress.Max(value);
                        break;
                    default:
                        XDebug.Verify(false, "Unhandled AchievementAggregationMethod: {0}", AchievementSpec.AggregationMethod);
                        break;
                }
                // With thresholds 10, 50 and 100, LevelCompleted 1 and progress 40, a Sum of 15
                // gives 55: level 1's threshold 50 is met so LevelCompleted becomes 2, and 100 is
                // not, so the loop stops; several levels can be passed in one call.
                while (AchievementState.LevelCompleted < AchievementSpec.Levels.Length && AchievementState.Progress >= AchievementSpec.Levels[AchievementState.LevelCompleted].Threshold)
                {
                    AchievementState.LevelCompleted++;
                }
                // A message is returned only when progress changed; under Max, a value of 30
                // against progress 40 leaves it at 40 and returns null.
                if (AchievementState.Progress != previousProgress)
                {
                    ret = new AchievementProgressUpdate_FeCl(Guid, AchievementState.Progress, AchievementState.LevelCompleted, AchievementState.RewardClaimed);
                }
            }
            return ret;
        }

        /// <summary>
        /// Level 0 or below is always reported complete.
        /// </summary>
        public bool IsLevelComplete(int level)
        {
            return AchievementState.LevelCompleted >= level;
        }
    }

    /// <summary>
    /// Singleton map of achievement specs by GUID, filled from the AchievementDb JSON resource.
    /// </summary>
    public class AchievementDatabase : MTSingleton<AchievementDatabase>, ISingleton
    {
        public Dictionary<GUID, AchievementSpec> ByGuid = new Dictionary<GUID, AchievementSpec>();

        [OmitFromChecksum]
        public uint checksum;

        [OmitFromChecksum]
        private const string filename = "AchievementDb";

        /// <summary>
        /// Init reloads from the resource and returns the new instance.
        /// </summary>
        public Util.ISingleton Init()
        {
            return LoadFromResource();
        }

        /// <summary>
        /// Registers the loaded object as the pending instance, then post-processes it; the
        /// checksum is computed after each spec's own post-processing, so it covers the processed
        /// data.
        /// </summary>
        public static AchievementDatabase LoadFromResource()
        {
            var ret = Json.FromJsonResouceFile<AchievementDatabase>(AchievementDatabase.filename, true,
                Json.OptionFlags.PerformVersioning);
            setPendingInstance(ret);
            ret.PostProcess();
            return ret;
        }

        /// <summary>
        /// Logs a warning with debugSource and returns null when the GUID is missing.
        /// </summary>
        public AchievementSpec Get(GUID guid, string debugSource = "")
        {
            AchievementSpec ret;
            if (!ByGuid.TryGetValue(guid, out ret))
            {
                XDebug.LogWarning("DailyMissionDatabase: GUID[{0}, 0x{1}] not found. Source:{2}", guid, guid.value.ToString("X"), debugSource);
            }
            return ret;
        }

        private void PostProcess()
        {
            foreach (var achievementRow in ByGuid.Values)
            {
                achievementRow.PostProcess();
            }

            // The CRC starts from 0, is logged with the entry count and is passed with the file
            // name to GameDatabase.Backup.
            checksum = Util.CRC32.AddObject(this, 0);
            XDebug.Log("AchievementDatabase count: {0}   crc: {1:x}", ByGuid.Count, checksum);
            GameDatabase.Backup(this, filename, checksum);
        }
    }


}
