/*
 * Keeps the client's copy of a player's daily and breadcrumb missions in step with server
 * messages. CDailyMissionCollection wraps each SDailyMissionState from the shared state collection
 * in a CDailyMission that holds that same object, so edits made through a wrapper also change the
 * state that Checksum reads. Daily missions live in fixed slots: a slot with an invalid GUID
 * stands empty, gets filled by an added or rerolled mission, and is cleared rather than removed.
 * Breadcrumb and elite missions sit in a separate list that grows and shrinks. A GUID dictionary
 * indexes the non-empty missions for Get, and the Handle methods refresh DailyMissionsPanel when
 * it exists in the scene.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class CDailyMissionCollection
	{
		/// <summary>
		/// Wraps each entry of state.DailyMissions and then of state.BreadcrumbMissions, skipping a
		/// list that is null. An entry that the add methods reject stays in the state list but gets
		/// no wrapper.
		/// </summary>
		public CDailyMissionCollection(SDailyMissionStateCollection state)
		{
			GuidToDailyMissions.Clear();
			DailyMissions.Clear();
			BreadcrumbMissions.Clear();
			this.State = state;
			if (state.DailyMissions != null)
			{
				foreach (SDailyMissionState state2 in state.DailyMissions)
				{
					this.addDailyMission(new CDailyMission(state2));
				}
			}
			if (state.BreadcrumbMissions != null)
			{
				foreach (SDailyMissionState state3 in state.BreadcrumbMissions)
				{
					this.addBreadcrumbMission(new CDailyMission(state3));
				}
			}
		}

		public DateTime LastDailyMissionsRefresh
		{
			get
			{
				return this.State.LastDailyMissionRefresh;
			}
		}

		/// <summary>
		/// Rerolling opens again only once the last reroll is strictly earlier than the latest
		/// rewards refresh that gameSettings computes for serverTime. A reroll stamped exactly at
		/// that refresh time keeps it closed.
		/// </summary>
		public bool IsRerollAvailable(GameSettings gameSettings, DateTime serverTime)
		{
			DateTime lastRewardsRefreshTime = gameSettings.GetLastRewardsRefreshTime(serverTime);
			return this.State.LastReroll < lastRewardsRefreshTime;
		}

		/// <summary>
		/// Accepts either a placeholder with an invalid GUID or a mission whose data is of Daily
		/// type. Anything else fails the check and is dropped.
		/// </summary>
		private void addDailyMission(CDailyMission dailyMission)
		{
			if (!XDebug.Verify(dailyMission.Guid == GUID.Invalid || (dailyMission.Data != null && dailyMission.Data.Type == DailyMissionType.Daily), new ParamGuard(), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\DailyMission.s.cs", 1007))
			{
				return;
			}
			// Placeholders never go into the GUID dictionary, so Get cannot return them. One is
			// added only while fewer than three slots of any kind exist, the same value as
			// SDailyMissionStateCollection.MaxDailyMissions.
			if (dailyMission.Guid == GUID.Invalid)
			{
				// dummy (for adding a blank daily mission to the UI)
				if (XDebug.Verify(this.DailyMissions.Count < 3, new ParamGuard(), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\DailyMission.s.cs", 1014))
				{
					this.DailyMissions.Add(dailyMission);
				}
			}
			else
			{
				CDailyMission missionTmp;
				// A second mission with a GUID that is already known is only logged, so the first
				// one added wins. Daily and breadcrumb missions share this dictionary, so a GUID
				// cannot be listed in both.
				if (!this.GuidToDailyMissions.TryGetValue(dailyMission.Guid, out missionTmp))
				{
					this.GuidToDailyMissions.Add(dailyMission.Guid, dailyMission);
					this.DailyMissions.Add(dailyMission);
				}
				else
				{
					XDebug.LogWarning(string.Format("Duplicate daily mission existing: {0} addAttempt: {1}", missionTmp, dailyMission), new ParamGuard(), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\DailyMission.s.cs", 1027);
				}
			}
		}

		private void addBreadcrumbMission(CDailyMission breadcrumbMission)
		{
			// Breadcrumb wrappers need a valid GUID and data of Breadcrumb or Elite type, so this
			// list never holds placeholders.
			if (!XDebug.Verify(breadcrumbMission.Guid != GUID.Invalid && breadcrumbMission.Data != null && (breadcrumbMission.Data.Type == DailyMissionType.Breadcrumb || breadcrumbMission.Data.Type == DailyMissionType.Elite), new ParamGuard(), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\DailyMission.s.cs", 1036))
			{
				return;
			}
			CDailyMission missionTmp;
			if (!this.GuidToDailyMissions.TryGetValue(breadcrumbMission.Guid, out missionTmp))
			{
				this.GuidToDailyMissions.Add(breadcrumbMission.Guid, breadcrumbMission);
				this.BreadcrumbMissions.Add(breadcrumbMission);
			}
			else
			{
				XDebug.LogWarning(string.Format("Duplicate breadcrumb mission existing: {0} addAttempt: {1}", missionTmp, breadcrumbMission), new ParamGuard(), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\DailyMission.s.cs", 1048);
			}
		}

		/// <summary>
		/// Returns null for an unknown GUID and for GUID.Invalid, because empty slots are never
		/// mapped.
		/// </summary>
		public CDailyMission Get(GUID dailyMissionGuid)
		{
			CDailyMission dailyMission;
			this.GuidToDailyMissions.TryGetValue(dailyMissionGuid, out dailyMission);
			return dailyMission;
		}

		/// <summary>
		/// Yields the real daily missions in slot order, skipping empty slots, and then every
		/// breadcrumb mission.
		/// </summary>
		public IEnumerable<CDailyMission> DailyAndBreadcrumbMissions
		{
			get
			{
				if (this.DailyMissions != null)
				{
					foreach (var dm in this.DailyMissions)
					{
						if (dm.Guid != GUID.Invalid)
						{
							yield return dm;
						}
					}
				}
				if (this.BreadcrumbMissions != null)
				{
					foreach (var dm in this.BreadcrumbMissions)
					{
						yield return dm;
					}
				}
			}
		}

		/// <summary>
		/// An unknown GUID still refreshes the panel and still returns true.
		/// </summary>
		public bool HandleDailyMissionProgressUpdate(DailyMissionProgressUpdate_FeCl message)
		{
			bool justCompleted = false;
			CDailyMission mission = this.Get(message.DailyMissionGuid);
			if (mission != null)
			{
				mission.CurrentValue = message.Progress;
				// justCompleted is true only on a change from incomplete to complete, so repeated
				// completion messages leave the checksum stored on ClientController alone.
				// Progress-only updates don't change the checksum anyway, since the state checksum
				// covers only GUID and completion.
				justCompleted = !mission.IsComplete && message.IsComplete;
				mission.IsComplete = message.IsComplete;
			}
			if (DailyMissionsPanel.Instance.ExistsInScene())
			{
				DailyMissionsPanel.Instance.UpdateProgress(message.DailyMissionGuid);
			}
			if (justCompleted)
			{
				GlobalSingleton<ClientController>.Instance.LastViewedDailyMissions = this.Checksum();
			}
			return true;
		}

		public bool HandleDailyMissionsAdded(DailyMissionsAdded_FeCl message)
		{
			if (!XDebug.Verify(message != null, new ParamGuard(), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\DailyMission.s.cs", 1116))
			{
				return false;
			}
			if (!XDebug.Verify(this.DailyMissions != null, new ParamGuard(), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\DailyMission.s.cs", 1120))
			{
				return false;
			}
			// The refresh time is stored before any mission is examined, even if none of them can
			// be placed.
			this.State.LastDailyMissionRefresh = message.LastDailyMissionRefresh;
			if (message.Missions != null)
			{
				foreach (var newMission in message.Missions)
				{
					DailyMissionData dailyMissionData = MTSingleton<DailyMissionDatabase>.Instance.Get(newMission.Guid, "");
					// A GUID missing from the database returns null here and is skipped.
					if (dailyMissionData == null)
					{
						continue;
					}
					if (dailyMissionData.Type == DailyMissionType.Daily)
					{
						// A daily mission fills the first empty slot by copying its values into
						// that slot's existing state object. When no slot is empty, the mission is
						// dropped without a warning. The GUID must not already be mapped, because
						// Dictionary.Add throws on a duplicate key.
						for (int j = 0; j < this.DailyMissions.Count; ++j)
						{
							if (!this.DailyMissions[j].Guid.IsValid)
							{
								this.DailyMissions[j].setValues(newMission);
								if (newMission.Guid.IsValid)
								{
									this.GuidToDailyMissions.Add(newMission.Guid, DailyMissions[j]);
								}
								break;
							}
						}
						if (DailyMissionsPanel.Instance.ExistsInScene())
						{
							// The ?. operator skips the display refresh when the panel has no
							// entry with the new GUID.
							DailyMissionsPanel.Instance.DailyAndBreadcrumbMissions.FirstOrDefault(dm=>dm.Guid==newMission.Guid)?.UpdateDisplay(true);
						}
					}
					else
					{
						// A breadcrumb already present in the state list or in the wrapper list
						// fails the check and is skipped, so a repeated message adds nothing.
						if (XDebug.Verify((this.State.BreadcrumbMissions == null || this.State.BreadcrumbMissions.Find(ii => ii.Guid == newMission.Guid) == null) &&
								(this.BreadcrumbMissions.Find(ii => ii.Guid == newMission.Guid) == null), new ParamGuard(), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\DailyMission.s.cs", 1155))
						{
							// The same state object goes into the state list and into the new
							// wrapper, so later progress made through the wrapper shows up in the
							// state checksum.
							XList.GetAndCreateIfNull<SDailyMissionState>(ref this.State.BreadcrumbMissions).Add(newMission);
							this.addBreadcrumbMission(new CDailyMission(newMission));
							if (DailyMissionsPanel.Instance.ExistsInScene())
							{
								DailyMissionsPanel.Instance.AddBreadcrumbMission(newMission.Guid);
							}
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// A daily mission is cleared in place, stopping at the first match, so its slot can be
		/// refilled later. Breadcrumbs are taken out of the list by walking backwards, so RemoveAt
		/// does not skip the following entry. Cleared state carries an invalid GUID, which
		/// SDailyMissionState.Checksum ignores.
		/// </summary>
		private void remove(GUID guid)
		{
			if (this.DailyMissions != null)
			{
				for (int i = 0; i < this.DailyMissions.Count; ++i)
				{
					if (this.DailyMissions[i].Guid == guid)
					{
						this.GuidToDailyMissions.Remove(guid);
						this.DailyMissions[i].Clear();
						break;
					}
				}
			}
			if (this.BreadcrumbMissions != null)
			{
				for (int i = this.BreadcrumbMissions.Count - 1; i >= 0; --i)
				{
					var mission = this.BreadcrumbMissions[i];
					if (mission.Guid == guid)
					{
						this.GuidToDailyMissions.Remove(guid);
						this.BreadcrumbMissions.RemoveAt(i);
						mission.Clear();
					}
				}
			}
		}

		public bool HandleDailyMissionsRemoved(DailyMissionsRemoved_FeCl message)
		{
			if (!XDebug.Verify(message != null && this.DailyMissions != null, new ParamGuard(), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\DailyMission.s.cs", 1205))
			{
				return false;
			}
			// Each listed mission triggers one panel call, even when its GUID was not found.
			foreach (SDailyMissionState mission in message.Missions)
			{
				this.remove(mission.Guid);
				if (DailyMissionsPanel.Instance.ExistsInScene())
				{
					DailyMissionsPanel.Instance.RemoveCompletedBreadCrumbMission();
				}
			}
			return true;
		}

		/// <summary>
		/// Finds the slot that holds message.Guid, overwrites it with the new mission and moves its
		/// dictionary entry. If message.Guid is GUID.Invalid, the first empty slot matches, nothing
		/// is unmapped, and the new mission fills that slot. LastReroll is stored even when no slot
		/// matches.
		/// </summary>
		public bool HandleDailyMissionRerollResponseMessage(DailyMissionRerollResponse_FeCl message)
		{
			if (!XDebug.Verify(this.DailyMissions != null && message.Mission != null, new ParamGuard(), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\DailyMission.s.cs", 1224))
			{
				return false;
			}
			for (int i = 0; i < this.DailyMissions.Count; ++i)
			{
				if (this.DailyMissions[i].Guid == message.Guid)
				{
					if (this.DailyMissions[i].Guid.IsValid)
					{
						this.GuidToDailyMissions.Remove(this.DailyMissions[i].Guid);
					}
					this.DailyMissions[i].setValues(message.Mission);
					if (this.DailyMissions[i].Guid.IsValid)
					{
						this.GuidToDailyMissions.Add(this.DailyMissions[i].Guid, this.DailyMissions[i]);
					}
					break;
				}
			}
			this.State.LastReroll = message.LastReroll;
			return true;
		}

		public bool HandleDailyMissionClaimResponse(DailyMissionClaimResponse_FeCl message)
		{
			// The GUID must be known. The claimed mission is then removed the same way as in
			// HandleDailyMissionsRemoved, but without a panel call.
			if (!XDebug.Verify(this.Get(message.Guid) != null, new ParamGuard(), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\DailyMission.s.cs", 1256))
			{
				return false;
			}
			this.remove(message.Guid);
			return true;
		}

		/// <summary>
		/// With no state the result is 0, whatever crc is passed in.
		/// </summary>
		public uint Checksum(uint crc = 0U)
		{
			if (this.State == null)
			{
				return 0U;
			}
			return this.State.Checksum(crc);
		}

		/// <summary>
		/// Maps each daily and breadcrumb wrapper that has a valid GUID. The remove method and the
		/// reroll handler keep it in step with the lists.
		/// </summary>
		private readonly Dictionary<GUID, CDailyMission> GuidToDailyMissions = new Dictionary<GUID, CDailyMission>();
		public readonly List<CDailyMission> DailyMissions = new List<CDailyMission>();
		public readonly List<CDailyMission> BreadcrumbMissions = new List<CDailyMission>();

		private SDailyMissionStateCollection State;
	}

	/// <summary>
	/// A thin view over one SDailyMissionState: Guid, IsComplete and CurrentValue read and write
	/// that object directly, and Data is the database entry for its GUID.
	/// </summary>
	public class CDailyMission
	{
		public GUID Guid { get { return this.State.Guid; } internal set { this.State.Guid = value; } }
		public DailyMissionData Data { get; private set; }
		readonly internal SDailyMissionState State;
		public bool IsComplete { get { return this.State.IsComplete; } set { this.State.IsComplete = value; } }
		public long CurrentValue { get { return this.State.CurrentValue; } set { this.State.CurrentValue = value; } }
		public DateTime Expiration { get { return this.State.Expires; } }

		public uint Checksum(uint crc)
		{
			return State.Checksum(crc);
		}

		public CDailyMission(SDailyMissionState state)
		{
			this.State = state;
			// An invalid GUID skips the lookup. A valid GUID the database doesn't know gets null,
			// and the database logs a warning.
			this.Data = state.Guid != GUID.Invalid
				? MTSingleton<DailyMissionDatabase>.Instance.Get(state.Guid)
				: null;
		}

		/// <summary>
		/// Copies another state's fields into this state object instead of replacing it, so any
		/// list holding the object sees the new values. Data is then looked up again for the new
		/// GUID.
		/// </summary>
		internal void setValues(SDailyMissionState other)
		{
			this.State.SetValues(other);
			this.Data = this.State.Guid != GUID.Invalid
				? MTSingleton<DailyMissionDatabase>.Instance.Get(this.State.Guid)
				: null;
		}

		/// <summary>
		/// Resets the state to the empty-slot form, with an invalid GUID and a default expiry. Data
		/// is left unchanged.
		/// </summary>
		public void Clear()
		{
			this.State.Guid = GUID.Invalid;
			this.State.IsComplete = false;
			this.State.CurrentValue = 0;
			this.State.Expires = new DateTime();
		}

		public override string ToString()
		{
			return string.Format("CDailyMission(guid:{0}, isComplete:{1}, value:{2})", this.Guid, this.IsComplete, this.CurrentValue);
		}
	}
}
