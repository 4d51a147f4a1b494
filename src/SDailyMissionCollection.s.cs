/*
 * Manages a player's active daily, breadcrumb and elite missions on the server, on top of a
 * persisted SDailyMissionStateCollection whose mission lists are edited in step with an in-memory
 * guid lookup. Missions enter through AddMission, which writes the state entry first and then
 * indexes an SDailyMission wrapper; they leave through Remove, which clears both. Daily missions
 * are topped up once per refresh boundary, can be rerolled once per period, and are picked by
 * weight from RollSeed, whose updated value is stored back after every pick. SDailyMission wraps
 * one state entry plus its database data, and OnGameEvent advances its progress, firing a
 * completion event once.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Server;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	// Supports coming back on a new day and getting new random missions
	// using the original seed (derived from guid)
	public class SDailyMissionCollection
	{
		/// <summary>
		/// Also read by each SDailyMission through its Collection back-reference.
		/// </summary>
		internal ILog Log;
		/// <summary>
		/// SDailyMission.SetProgress fires CompleteDailyMission through this dispatcher when a
		/// mission first completes.
		/// </summary>
		internal SGameEventDispatcher GameEventDispatcher;
		/// <summary>
		/// Persisted state; the wrappers below hold references to the entries in its lists, so
		/// progress written through a wrapper lands here.
		/// </summary>
		private SDailyMissionStateCollection State;

		// Once complete, has to be claimed: gives rewards, fires off new mission available

		public const int MaxDailyMissions = 3;
		/// <summary>
		/// With no state, reports int.MaxValue.
		/// </summary>
		public int EliteLevel => State == null ? int.MaxValue : State.EliteLevel;

		/// <summary>
		/// Indexes every mission in both lists by guid; addInternal and Remove keep this and the
		/// two lists in step.
		/// </summary>
		private readonly Dictionary<GUID, SDailyMission> GuidToDailyMissions = new Dictionary<GUID, SDailyMission>();
		public readonly List<SDailyMission> DailyMissions = new List<SDailyMission>();
		/// <summary>
		/// Holds every non-Daily type, so Elite missions live here too.
		/// </summary>
		public readonly List<SDailyMission> BreadcrumbMissions = new List<SDailyMission>();

		/// <summary>
		/// Rebuilds wrappers from saved state: daily entries with an invalid guid are skipped,
		/// breadcrumb entries are not, and addInternal then drops any entry whose data is missing
		/// or whose guid is already indexed.
		/// </summary>
		public SDailyMissionCollection(ILog log, SGameEventDispatcher gameEventDispatcher, SDailyMissionStateCollection state)
		{
			Log = log;
			GameEventDispatcher = gameEventDispatcher;
			GuidToDailyMissions.Clear();
			DailyMissions.Clear();
			BreadcrumbMissions.Clear();
			State = state;

			if (state.DailyMissions != null)
			{
				foreach (var value in state.DailyMissions)
				{
					if (value.Guid != GUID.Invalid)
					{
						addInternal(new SDailyMission(this, value));
					}
				}
			}

			if (state.BreadcrumbMissions != null)
			{
				foreach (var value in state.BreadcrumbMissions)
				{
					addInternal(new SDailyMission(this, value));
				}
			}
		}

		/// <summary>
		/// Elite expiry runs first so an expired elite no longer counts as an active mission. Then,
		/// only when no breadcrumb or elite mission is active, the unlock list is walked in its
		/// stored order and the first uncompleted entry the player's level allows is added. The
		/// walk stops at the first entry above the player's level, so later entries are never
		/// reached. For example, with unlock levels 5 then 10, a level-7 player who completed the
		/// first gets nothing.
		/// </summary>
		public void UnlockBreadcrumbMissionOnLoad(IPlayerData playerData)
		{
			ExpireEliteMissions();

			if (playerData == null || BreadcrumbMissions == null || BreadcrumbMissions.Count > 0)
			{
				return;
			}

			if (State == null || !DailyMissionDatabase.IsInstantiated || DailyMissionDatabase.Instance.BreadcrumbUnlock == null)
			{
				return;
			}

			foreach (var guid in DailyMissionDatabase.Instance.BreadcrumbUnlock)
			{
				var data = DailyMissionDatabase.Instance.Get(guid);
				if (data != null && data.Type == DailyMissionType.Breadcrumb)
				{
					if (playerData.Level < data.UnlockLevel)
					{
						break;
					}

					if (State.CompletedBreadcrumbMissions == null || !State.CompletedBreadcrumbMissions.Contains(guid))
					{
						AddMission(guid);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Guids are gathered first and removed afterwards, because Remove edits BreadcrumbMissions
		/// and changing a list while enumerating it throws. A default Expiration means no time
		/// limit, since AddMission sets Expires only when TimeLimit &gt; 0. Completed elites are
		/// kept so they can still be claimed. Returns true when anything was removed.
		/// </summary>
		public bool ExpireEliteMissions()
		{
			bool modified = false;
			if (BreadcrumbMissions != null)
			{
				List<GUID> expireGuids = null;
				foreach (var s in BreadcrumbMissions)
				{
					if (s.Data != null)
					{
						if (s.Data.Type == DailyMissionType.Elite && !s.IsComplete)
						{
							if (s.Expiration != default && s.Expiration < (DateTime.UtcNow + GracePeriod))
							{
								XList.GetAndCreateIfNull(ref expireGuids).Add(s.Guid);
							}
						}
					}
				}

				if (expireGuids != null)
				{
					foreach (var guid in expireGuids)
					{
						Remove(guid);
					}
					modified = true;
				}
			}
			return modified;
		}

		/// <summary>
		/// Three gates apply. The cooldown in minutes runs from LastEliteMission; with a cooldown
		/// of 60 and the last elite 30 minutes ago, the result is false. Any active breadcrumb or
		/// elite mission also blocks. Finally, the MaxEliteLevel of the last EliteMissions entry
		/// acts as the cap.
		/// </summary>
		public bool CanReceiveEliteMission(GameSettings gameSettings)
		{
			if (gameSettings == null || State == null)
			{
				return false;
			}

			if (DateTime.UtcNow - State.LastEliteMission < TimeSpan.FromMinutes(gameSettings.EliteMissionCooldown))
			{
				return false;
			}

			if (BreadcrumbMissions != null && BreadcrumbMissions.Count > 0)
			{
				return false;
			}

			var eliteMissions = DailyMissionDatabase.Instance.EliteMissions;
			if(eliteMissions == null || eliteMissions.Count == 0 || State.EliteLevel > eliteMissions[eliteMissions.Count - 1].MaxEliteLevel)
			{
				// already completed max level
				return false;
			}
			return true;
		}

		/// <summary>
		/// Uses the same walk as UnlockBreadcrumbMissionOnLoad, but only reports the guid it would
		/// add; it neither adds the mission nor expires elites.
		/// </summary>
		public GUID GetLevelupMission(IPlayerData playerData)
		{
			if (playerData == null || BreadcrumbMissions == null || BreadcrumbMissions.Count > 0)
			{
				return GUID.Invalid;
			}

			if (State == null || !DailyMissionDatabase.IsInstantiated || DailyMissionDatabase.Instance.BreadcrumbUnlock == null)
			{
				return GUID.Invalid;
			}

			foreach (var guid in DailyMissionDatabase.Instance.BreadcrumbUnlock)
			{
				var data = DailyMissionDatabase.Instance.Get(guid);
				if (data != null && data.Type == DailyMissionType.Breadcrumb)
				{
					if (playerData.Level < data.UnlockLevel)
					{
						break;
					}

					if (State.CompletedBreadcrumbMissions == null || !State.CompletedBreadcrumbMissions.Contains(guid))
					{
						return guid;
					}
				}
			}
			return GUID.Invalid;
		}

		/// <summary>
		/// These properties read and write straight through to State, so changes persist.
		/// </summary>
		public DateTime LastDailyMissionRefresh
		{
			get => State.LastDailyMissionRefresh;
			set => State.LastDailyMissionRefresh = value;
		}

		public DateTime LastReroll
		{
			get => State.LastReroll;
			set => State.LastReroll = value;
		}

		private ulong RollSeed
		{
			get => State.RollSeed;
			set => State.RollSeed = value;
		}

		/// <summary>
		/// Counts daily and breadcrumb missions together.
		/// </summary>
		public int Count => GuidToDailyMissions == null ? 0 : GuidToDailyMissions.Count;

		/// <summary>
		/// Yields dailies first, then breadcrumbs, lazily over the live lists; callers must not add
		/// or remove missions while iterating.
		/// </summary>
		public IEnumerable<SDailyMission> DailyAndBreadcrumbMissions
		{
			get
			{
				if (DailyMissions != null)
				{
					foreach (var m in DailyMissions)
					{
						yield return m;
					}
				}

				if (BreadcrumbMissions != null)
				{
					foreach (var m in BreadcrumbMissions)
					{
						yield return m;
					}
				}
			}
		}

		/// <summary>
		/// Only indexes the wrapper and never touches State, so callers must already have put its
		/// state entry in State's lists. Daily type goes to DailyMissions and every other type to
		/// BreadcrumbMissions; a duplicate guid is logged and ignored.
		/// </summary>
		private void addInternal(SDailyMission dailyMission)
		{
			if (!XDebug.Verify(dailyMission.Data != null))
			{
				return;
			}

			if (!GuidToDailyMissions.TryGetValue(dailyMission.Guid, out var existingValue))
			{
				GuidToDailyMissions.Add(dailyMission.Guid, dailyMission);

				if (dailyMission.Data.Type == DailyMissionType.Daily)
				{
					DailyMissions.Add(dailyMission);
				}
				else
				{
					BreadcrumbMissions.Add(dailyMission);
				}
			}
			else
			{
				Log.LogWarning("Duplicate daily mission existing: {0} addAttempt: {1}", existingValue, dailyMission);
			}
		}

		/// <summary>
		/// Returns null for an unknown guid.
		/// </summary>
		public SDailyMission Get(GUID dailyMissionGuid)
		{
			GuidToDailyMissions.TryGetValue(dailyMissionGuid, out var result);
			return result;
		}

		/// <summary>
		/// Searches both lists linearly rather than the dictionary; an unknown guid is a no-op.
		/// </summary>
		public void Remove(GUID guid)
		{
			SDailyMission foundMission = null;
			if (DailyMissions != null)
			{
				foundMission = DailyMissions.Find(mm => mm.Guid == guid);
			}

			if (foundMission == null && BreadcrumbMissions != null)
			{
				foundMission = BreadcrumbMissions.Find(mm => mm.Guid == guid);
			}

			if (foundMission != null)
			{
				Remove(foundMission);
			}
		}

		/// <summary>
		/// Acts only if the guid was indexed. It removes the wrapper and its state entry by
		/// reference, and nulls the State list once it is empty, which is why AddMission recreates
		/// the list with GetAndCreateIfNull.
		/// </summary>
		public void Remove(SDailyMission dailyMission)
		{
			if (GuidToDailyMissions.Remove(dailyMission.Guid))
			{
				if (dailyMission.IsDaily)
				{
					DailyMissions.Remove(dailyMission);
					State.DailyMissions.Remove(dailyMission.State);
					if (State.DailyMissions.Count == 0)
					{
						State.DailyMissions = null;
					}
				}
				else
				{
					BreadcrumbMissions.Remove(dailyMission);
					State.BreadcrumbMissions.Remove(dailyMission.State);
					if (State.BreadcrumbMissions.Count == 0)
					{
						State.BreadcrumbMissions = null;
					}
				}
			}
		}
		
		/// <summary>
		/// Pads dailies with placeholders up to MaxDailyMissions; for example, one daily becomes
		/// one serialized entry plus two placeholders, while more than three are all kept unpadded.
		/// RollSeed, EliteLevel, LastEliteMission and the completed list are not sent.
		/// </summary>
		public static SDailyMissionStateCollection SerializeForClient(SDailyMissionStateCollection state)
		{
			if (!XDebug.Verify(state != null))
			{
				return null;
			}

			var ret = new SDailyMissionStateCollection();
			ret.DailyMissions = new List<SDailyMissionState>(MaxDailyMissions);
			int count = 0;
			if (state.DailyMissions != null)
			{
				foreach (var value in state.DailyMissions)
				{
					ret.DailyMissions.Add(value.SerializeForClient());
					count++;
				}
			}

			for (; count < MaxDailyMissions; ++count)
			{
				ret.DailyMissions.Add(SDailyMissionState.SerializeForClientPlaceholder());
			}

			if (state.BreadcrumbMissions != null)
			{
				ret.BreadcrumbMissions = new List<SDailyMissionState>();
				foreach(var value in state.BreadcrumbMissions)
				{
					ret.BreadcrumbMissions.Add(value.SerializeForClient());
				}
			}

			ret.LastDailyMissionRefresh = state.LastDailyMissionRefresh;
			ret.LastReroll = state.LastReroll;
			return ret;
		}

		public SDailyMissionStateCollection SerializeForClient()
		{
			return SerializeForClient(State);
		}

		/// <summary>
		/// A mission that is missing or incomplete returns an error with nothing changed. A
		/// breadcrumb found in the completed list is removed and flags Player but still errors.
		/// Otherwise the mission is removed before its follow-ups are added; the wrapper keeps its
		/// Data and Expiration for the steps below.
		/// </summary>
		public XResult<List<NetMessage>> TryClaim(ulong token, GUID dailyMissionGuid, IPlayerData playerData, SRewardsController rewardsController, ref PersistenceTableAsFlags changedTables)
		{
			var curTime = DateTime.UtcNow;
			var mission = Get(dailyMissionGuid);
			if (mission == null)
			{
				Log.LogWarning("Failed find daily or breadcrumb mission guid: {0} on account: {1}[{2}] for claiming reward", dailyMissionGuid, playerData.Name, playerData.AccountId);
				return XResult<List<NetMessage>>.FromError("DailyMissionNotFound");
			}

			if (!mission.IsComplete)
			{
				Log.LogWarning("Failed to claim incomplete mission guid: {0} on account: {1}[{2}]", dailyMissionGuid, playerData.Name, playerData.AccountId);
				return XResult<List<NetMessage>>.FromError("DailyMissionIncomplete");
			}

			if (!mission.IsDaily && State.CompletedBreadcrumbMissions != null && State.CompletedBreadcrumbMissions.Contains(mission.Guid))
			{
				Log.LogWarning("Failed to claim breadcrump mission guid: {0} on account: {1}[{2}]. Already claimed", dailyMissionGuid, playerData.Name, playerData.AccountId);
				changedTables |= PersistenceTableAsFlags.Player;
				Remove(mission);
				return XResult<List<NetMessage>>.FromError("ErrorAlreadyClaimed");
			}

			var result = new List<NetMessage>();
			changedTables |= PersistenceTableAsFlags.Player;
			Remove(mission);
			if (!mission.IsDaily)
			{
				if (mission.Data.FollowedByGuid != null)
				{
					var newMissions = new List<SDailyMissionState>();
					// Follow-ups that are already completed or already active are skipped; only
					// those found in the database are added and reported to the client.
					foreach (var followedByGuid in mission.Data.FollowedByGuid)
					{
						if (State.CompletedBreadcrumbMissions != null && State.CompletedBreadcrumbMissions.Contains(followedByGuid))
						{
							// this mission was completed already, carry on
						}
						else
						{
							if (!GuidToDailyMissions.TryGetValue(followedByGuid, out var dm))
							{
								if (DailyMissionDatabase.Instance.Get(followedByGuid) != null)
								{
									var followup = AddMission(followedByGuid);
									if (followup != null)
									{
										newMissions.Add(followup.State.SerializeForClient());
									}
								}
								else
								{
									Log.LogWarning("Failed to find followed by guid: {0}", followedByGuid);
								}
							}
						}
					}
					if (newMissions.Count > 0)
					{
						result.Add(new DailyMissionsAdded_FeCl(newMissions, LastDailyMissionRefresh));
					}
				}

				// A breadcrumb is recorded as completed so it cannot be claimed or unlocked again;
				// an elite instead raises EliteLevel, which happens before and regardless of the
				// expiry check below.
				if (mission.Data.Type == DailyMissionType.Breadcrumb)
				{
					XList.GetAndCreateIfNull(ref State.CompletedBreadcrumbMissions).Add(mission.Guid);
				}
				else if (mission.Data.Type == DailyMissionType.Elite)
				{
					State.EliteLevel++;
				}
			}
			
			var rewards = new Rewards();
			bool claimAllowed = true;
			// An elite with a time limit that has expired is still removed, but it grants nothing
			// and the response carries an empty Rewards.
			if (mission.Data.Type == DailyMissionType.Elite && mission.Data.TimeLimit > 0 && mission.Expiration < (curTime + GracePeriod))
			{
				claimAllowed = false;
				// Expired
			}

			if (claimAllowed)
			{
				rewards.AddGold(mission.Data.RewardGold);
				if (mission.Data.Rewards != null)
				{
					rewards.Merge(mission.Data.Rewards);
				}

				// Apply may append its own messages to result, and the table flags it returns are
				// merged into changedTables.
				changedTables |= rewardsController.Apply(rewards, ref result, MatchType.None, $"DailyMission_{ dailyMissionGuid }");
			}

			// Added after any follow-up and reward messages, so the claim response comes last.
			result.Add(new DailyMissionClaimResponse_FeCl(
				token,
				dailyMissionGuid,
				rewards));

			SMetrics.Instance.BeginWrite(new SMetricsDailyMissionClaim(playerData.AccountId, dailyMissionGuid));

			return XResult.FromResult(result);
		}

		/// <summary>
		/// A zero grace period means expiration is compared directly against the current time.
		/// </summary>
		public static readonly TimeSpan GracePeriod = TimeSpan.FromMinutes(0);

		/// <summary>
		/// LastDailyMissionRefresh advances and the modified flag is set even when there is no free
		/// slot, so missed days do not pile up. Returns null when nothing is added, and the loop
		/// stops early if a pick fails.
		/// </summary>
		public List<SDailyMissionState> RefreshDailyMissions(IPlayerData playerData, IServerSettings serverSettings, out bool dailyMissionsModified)
		{
			dailyMissionsModified = false;
			if (!XDebug.Verify(playerData != null && serverSettings != null))
			{
				return null;
			}

			if ((playerData.Flags & PlayerDataStatusFlags.DailyMissionsUnlocked) == 0)
			{
				// not at unlock level
				return null;
			}

			var lastRefresh = serverSettings.GameSettings.GetLastRewardsRefreshTime(DateTime.UtcNow);
			// Partial days round up; 1.2 days gives 2. A default stored time gives a huge count,
			// which the slot cap below reduces to at most MaxDailyMissions.
			var numDays = (int)Math.Ceiling((lastRefresh - LastDailyMissionRefresh).TotalDays);
			if (numDays <= 0)
			{
				// no need to refresh
				return null;
			}

			LastDailyMissionRefresh = lastRefresh;
			dailyMissionsModified = true;

			int numDailyMissions = DailyMissions?.Count ?? 0;
			// For example, numDays 2 with two active dailies leaves one free slot, so one mission
			// is added.
			int spaceForMissions = MaxDailyMissions - numDailyMissions;
			int missionsToRefresh = Math.Min(numDays, spaceForMissions);
			if (missionsToRefresh <= 0)
			{
				// no need to refresh
				return null;
			}

			var result = new List<SDailyMissionState>();
			for (int ii = 0; ii < missionsToRefresh; ++ii)
			{
				var newMission = AddDailyMission(playerData.Level);
				if (newMission == null)
				{
					break;
				}
				result.Add(newMission.SerializeForClient());
				SMetrics.Instance.BeginWrite(new SMetricsDailyMissionAdd(playerData.AccountId, newMission.Guid));
			}
			return result;
		}

		/// <summary>
		/// Returns DateTime.MaxValue when missions are locked or all slots are full; otherwise one
		/// day after the boundary at currentTime.
		/// </summary>
		public DateTime GetNextRefreshTime(IPlayerData playerData, IServerSettings serverSettings, DateTime currentTime)
		{
			if (!XDebug.Verify(playerData != null && serverSettings != null) || 
				(playerData.Flags & PlayerDataStatusFlags.DailyMissionsUnlocked) == 0 ||
				(DailyMissions != null && DailyMissions.Count >= MaxDailyMissions))
			{
				return DateTime.MaxValue;
			}

			return serverSettings.GameSettings.GetLastRewardsRefreshTime(currentTime) + TimeSpan.FromDays(1);
		}

		/// <summary>
		/// Allowed once per refresh period, when LastReroll is before the current boundary.
		/// </summary>
		public XResult<SDailyMission> Reroll(
			GameSettings gameSettings,
			IPlayerData playerData,
			GUID missionGuid)
		{
			SDailyMission newMission = null;
			var refreshTime = gameSettings.GetLastRewardsRefreshTime(DateTime.UtcNow);
			if (LastReroll < refreshTime)
			{
				var existingMission = Get(missionGuid);
				if (existingMission != null)
				{
					// Tags are collected before removal, so the replacement also excludes the
					// rerolled mission's own name and tags. If no replacement can be picked, the
					// old mission stays removed and InternalError is returned.
					var exclusiveTags = GetExclusiveTags();
					Remove(existingMission);
					newMission = AddDailyMission(playerData.Level, exclusiveTags);
					if (newMission != null)
					{
						LastReroll = DateTime.UtcNow;
						SMetrics.Instance.BeginWrite(new SMetricsDailyMissionReroll(playerData.AccountId, missionGuid));
						SMetrics.Instance.BeginWrite(new SMetricsDailyMissionAdd(playerData.AccountId, newMission.Guid));
					}
					else
					{
						return XResult<SDailyMission>.FromError("InternalError");
					}
				}
				else
				{
					Log.LogWarning("Failed to reroll mission guid {0} on {1}[{2}]: Not found", missionGuid, playerData.Name, playerData.AccountId);
					return XResult<SDailyMission>.FromError("DailyMissionNotFound");
				}
			}
			else
			{
				Log.LogWarning("Failed to reroll mission guid {0}: On cooldown. LastReroll: {1}.", missionGuid, LastReroll);
				return XResult<SDailyMission>.FromError("DailyMissionsRerollUnavailable");
			}

			return XResult.FromResult(newMission);
		}

		/// <summary>
		/// minLevel is the player's level, checked against each candidate's MinLevel.
		/// </summary>
		private SDailyMission AddDailyMission(int minLevel)
		{
			return AddDailyMission(minLevel, GetExclusiveTags());
		}

		/// <summary>
		/// Candidates must be Daily type, within level, not named in exclusiveTags, and must not
		/// have ExclusiveTags that overlap it; names and tags share one set. For example, with an
		/// active mission whose tags are {T}, a candidate tagged T and a candidate named T are both
		/// excluded.
		/// </summary>
		private SDailyMission AddDailyMission(int minLevel, HashSet<string> exclusiveTags)
		{
			SDailyMission result = null;
			var p = new Picker<DailyMissionData>(GetWeight);

			foreach (var value in DailyMissionDatabase.Instance.ByGuid.Values)
			{
				if (value.Type == DailyMissionType.Daily &&
					minLevel >= value.MinLevel &&
					!exclusiveTags.Contains(value.Name))
				{
					// check the exclusive tags of this mission against the mission tags of our daily missions,
					//only proceed if we don't overlap
					if (value.ExclusiveTags == null || !value.ExclusiveTags.Overlaps(exclusiveTags))
					{
						p.Add(value);
					}
				}
			}

			// The (uint) cast keeps only the low 32 bits of RollSeed.
			var seed = new Rng((uint)RollSeed);
			var pickedValue = p.Pick(seed);
			if (Log.Verify(pickedValue != null))
			{
				result = AddMission(pickedValue.Guid);
			}

			// Written back even when nothing was picked.
			RollSeed = seed.seed;
			return result;
		}

		/// <summary>
		/// A guid that is already active is rejected with an error log, and an unknown guid logs a
		/// warning; both return null.
		/// </summary>
		public SDailyMission AddMission(GUID guid)
		{
			if (GuidToDailyMissions.TryGetValue(guid, out var existingMission))
			{
				Log.LogError(string.Format("Duplicate mission found in player mission collection. guid:{0}; existing:{1};", (object)guid, (object)existingMission.ToString()));
				return null;
			}

			SDailyMission result = null;
			DailyMissionData data = DailyMissionDatabase.Instance.Get(guid);
			if (data != null)
			{
				// The state entry goes into State's list before the wrapper is indexed, which is
				// the order addInternal depends on.
				var ds = new SDailyMissionState(guid);
				if (data.Type == DailyMissionType.Daily)
				{
					XList.GetAndCreateIfNull(ref State.DailyMissions);
					State.DailyMissions.Add(ds);
				}
				else
				{
					XList.GetAndCreateIfNull(ref State.BreadcrumbMissions);
					State.BreadcrumbMissions.Add(ds);

					// For an elite, a TimeLimit of 120 expires it two hours from now.
					// LastEliteMission is set even with no limit, which starts the cooldown
					// checked by CanReceiveEliteMission.
					if (data.Type == DailyMissionType.Elite)
					{
						var curTime = DateTime.UtcNow;
						if (data.TimeLimit > 0)
						{
							ds.Expires = curTime + TimeSpan.FromMinutes(data.TimeLimit);
						}
						State.LastEliteMission = curTime;
					}
				}

				result = new SDailyMission(this, ds);
				addInternal(result);
			}
			else
			{
				Log.LogWarning("Failed to find daily or breadcrumb mission guid: {0}", guid);
			}
			return result;
		}

		/// <summary>
		/// Lists missions that are still in progress and match the match type; returns null rather
		/// than an empty list.
		/// </summary>
		public List<GUID> GetActiveDailyAndBreadcrumbMissionGuids(MatchType matchType)
		{
			var result = new List<GUID>();
			foreach (var m in DailyAndBreadcrumbMissions)
			{
				var missionData = DailyMissionDatabase.Instance.Get(m.Guid);
				if (missionData != null)
				{
					// this check, IsComplete, verifies that the criteria is complete for this mission.
					// this does not indictate that the rewards have been claimed for this mission
					if (!m.IsComplete && GameScript.MatchesConditionContext(matchType, missionData.ConditionContext))
					{
						result.Add(m.Guid);
					}
				}
				else
				{
					Log.LogWarning("Failed to find daily mission guid: {0}", m.Guid);
				}
			}

			if (result.Count <= 0)
			{
				return null;
			}
			return result;
		}

		/// <summary>
		/// Every matching mission is incremented, including completed ones; progress keeps growing,
		/// but completion fires only once.
		/// </summary>
		public void OnGameEvent(ref List<NetMessage> updateMessages, GameScriptEventSet gameEvent, MatchType matchType, object context, int value)
		{
			foreach (var m in DailyAndBreadcrumbMissions)
			{
				if (m.MatchesContext(gameEvent, matchType, context))
				{
					m.IncrementProgress(ref updateMessages, value);
				}
			}
		}

		/// <summary>
		/// Only dailies contribute, with each mission's name added alongside its exclusive tags.
		/// </summary>
		private HashSet<string> GetExclusiveTags()
		{
			HashSet<string> exclusiveTags = new HashSet<string>();
			if (DailyMissions != null)
			{
				foreach (var dailyMission in DailyMissions)
				{
					exclusiveTags.Add(dailyMission.Data.Name);
					if (dailyMission.Data.ExclusiveTags != null)
					{
						exclusiveTags.UnionWith(dailyMission.Data.ExclusiveTags);
					}
				}
			}

			return exclusiveTags;
		}

		private static int GetWeight(DailyMissionData data)
		{
			return data.PickWeight;
		}

		/// <summary>
		/// Builds a copy from cloned entries. Dailies with an invalid guid are dropped, and the
		/// daily list stays null if none remain; the breadcrumb list is copied whenever present,
		/// even if empty. Unlike the client form, this includes the seed, elite data and completed
		/// list.
		/// </summary>
		public SDailyMissionStateCollection ToPersistenceFormat()
		{
			var result = new SDailyMissionStateCollection();
			if (State.DailyMissions != null)
			{
				foreach (var value in State.DailyMissions)
				{
					if (value.Guid.IsValid)
					{
						XList.GetAndCreateIfNull(ref result.DailyMissions).Add(value.Clone());
					}
				}
			}

			if (State.BreadcrumbMissions != null)
			{
				result.BreadcrumbMissions = new List<SDailyMissionState>();
				foreach(var value in State.BreadcrumbMissions)
				{
					result.BreadcrumbMissions.Add(value.Clone());
				}
			}

			if (State.CompletedBreadcrumbMissions != null)
			{
				result.CompletedBreadcrumbMissions = new List<GUID>(State.CompletedBreadcrumbMissions);
			}

			result.LastDailyMissionRefresh = State.LastDailyMissionRefresh;
			result.LastReroll = State.LastReroll;
			result.RollSeed = State.RollSeed;
			result.EliteLevel = State.EliteLevel;
			result.LastEliteMission = State.LastEliteMission;

			return result;
		}

		/// <summary>
		/// Sends the generate request only when a ClientController exists and IsMob is false.
		/// </summary>
		public static void RefreshDailyMissions()
		{
			if (!ClientController.IsInstantiated || ClientController.Instance.IsMob)
			{
				return;
			}
			ClientController.Instance.Send(new DailyMissionGenerateNext_ClFe());
		}
	}

	/// <summary>
	/// Wraps one state entry that is shared with the collection's State list, together with its
	/// database data looked up by guid.
	/// </summary>
	public class SDailyMission
	{
		private readonly SDailyMissionCollection Collection;
		internal readonly SDailyMissionState State;

		private ILog Log => Collection.Log;

		public GUID Guid => State.Guid;
		/// <summary>
		/// Null when the guid is invalid or missing from the database; the members below
		/// dereference it, and addInternal only keeps missions that have it.
		/// </summary>
		public DailyMissionData Data { get; private set; }

		public bool IsComplete
		{
			get => State.IsComplete;
			set => State.IsComplete = value;
		}

		public bool IsDaily => Data.Type == DailyMissionType.Daily;

		/// <summary>
		/// Default when the mission has no time limit.
		/// </summary>
		public DateTime Expiration => State.Expires;

		public long CurrentValue
		{
			get => State.CurrentValue; 
			set => State.CurrentValue = value;
		}

		public SDailyMission(SDailyMissionCollection collection, SDailyMissionState state)
		{
			Collection = collection;
			State = state;
			Data = state.Guid != GUID.Invalid ? DailyMissionDatabase.Instance.Get(state.Guid) : null;
		}

		/// <summary>
		/// Data is looked up again because the copied state may carry a different guid.
		/// </summary>
		public void SetValues(SDailyMissionState other)
		{
			State.SetValues(other);
			Data = (State.Guid != GUID.Invalid) ? DailyMissionDatabase.Instance.Get(State.Guid) : null;
		}

		/// <summary>
		/// For missions triggered by completing another mission, if the player has already
		/// completed it, progress jumps to Threshold. An update message is then appended on top of
		/// any that SetProgress added.
		/// </summary>
		public void RecheckCompletion(ref List<NetMessage> updateMessages, IPlayerData playerData)
		{
			if (Data.GameScriptEvent.HasFlags(GameScriptEvent.CompleteMission) && GUID.TryParse(Data.TriggerConditionEvalStr, out GUID missionGuid))
			{
				if (playerData.MissionState.IsComplete(missionGuid))
				{
					SetProgress(ref updateMessages, Data.Threshold);
					XList.GetAndCreateIfNull(ref updateMessages).Add(new DailyMissionProgressUpdate_FeCl(Guid, CurrentValue, IsComplete));
				}
			}
		}

		/// <summary>
		/// For example, a current value of 3 plus 2 calls SetProgress(5).
		/// </summary>
		public PersistenceTableAsFlags IncrementProgress(ref List<NetMessage> updateMessages, long amount)
		{
			return SetProgress(ref updateMessages, CurrentValue + amount);
		}

		/// <summary>
		/// An update message and the Player flag appear only when the value or completion changed.
		/// With threshold 5, setting 6 from 4 completes the mission and fires the event; setting 6
		/// again does nothing.
		/// </summary>
		public PersistenceTableAsFlags SetProgress(ref List<NetMessage> updateMessages, long value)
		{
			var result = PersistenceTableAsFlags.None;

			var oldValue = CurrentValue;
			var oldInComplete = IsComplete;

			CurrentValue = value;
			// Progress is not capped at Threshold. The completion event fires only on the update
			// that first brings the mission to or above the threshold.
			if (CurrentValue >= Data.Threshold && !oldInComplete)
			{
				// Mission completes
				IsComplete = true;
				// Messages produced by event handlers go into the same updateMessages list.
				Collection.GameEventDispatcher.Fire(ref updateMessages, GameScriptEvent.CompleteDailyMission, MatchType.None, null, 1);
			}

			if (oldValue != CurrentValue || oldInComplete != IsComplete)
			{
				XList.GetAndCreateIfNull(ref updateMessages).Add(new DailyMissionProgressUpdate_FeCl(Guid, CurrentValue, IsComplete));
				result |= PersistenceTableAsFlags.Player;
			}

			return result;
		}

		/// <summary>
		/// The event must share at least one flag with the mission's events, and the match type
		/// must satisfy its ConditionContext. For CompleteMission, context must be a GUID. An empty
		/// TriggerConditionEvalStr accepts any completed mission, while an unparseable one logs a
		/// warning and never matches.
		/// </summary>
		public bool MatchesContext(GameScriptEventSet gameEvent, MatchType matchType, object context)
		{
			if (!(Data.GameScriptEvent & gameEvent).HasAnyFlags || !GameScript.MatchesConditionContext(matchType, Data.ConditionContext))
			{
				return false;
			}

			if (gameEvent.HasFlags(GameScriptEvent.CompleteMission))
			{
				// complete could be any mission, you need a context to check which mission it is
				if (!Log.Verify(context is GUID))
				{
					return false;
				}

				var contextMissionGuid = (GUID)context;
				if (!String.IsNullOrEmpty(Data.TriggerConditionEvalStr))
				{
					// ConditionEval is a guid of the mission that needs to be completed
					if (!GUID.TryParse(Data.TriggerConditionEvalStr, out var missionGuid))
					{
						Log.LogWarning("Failed to parse {0} as mission guid in daily mission: {1}[{2}]", Data.TriggerConditionEvalStr, Data.Name, Data.Guid);
						return false;
					}

					if (missionGuid != contextMissionGuid)
					{
						return false;
					}
				}
			}

			return true;
		}

		public SDailyMissionState SerializeForClient()
		{
			return State.SerializeForClient();
		}

		/// <summary>
		/// Used in the duplicate warnings logged by addInternal and AddMission.
		/// </summary>
		public override string ToString()
		{
			return $"SDailyMission(guid:{Guid},isComplete:{IsComplete},value:{CurrentValue})";
		}
	}
}
