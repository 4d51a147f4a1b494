/*
 * Defines the stored form of a player's missions and the script hook that counts mission progress
 * during a game. SDailyMissionStateCollection holds the daily slots, the breadcrumb list and the
 * refresh and reroll times, while SDailyMissionState holds one mission's GUID, progress,
 * completion flag and expiry. InitializeScript turns a mission definition into a session trigger
 * whose action increments that mission's progress. Checksums cover only the GUID and completion
 * flag of missions with a valid GUID, so a change in progress alone never alters them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;
using OmitIfDateTimeIsDefault = global::OmitIfDefault;


namespace BrisaTec.Ccg
{
    public class SDailyMissionStateCollection
    {
        public List<SDailyMissionState> DailyMissions;
        public List<SDailyMissionState> BreadcrumbMissions;
        [DoNotTransmit]
        public List<GUID> CompletedBreadcrumbMissions;
        public DateTime LastDailyMissionRefresh;
        public DateTime LastReroll;
        [DoNotTransmit]
        public ulong RollSeed;

        [DoNotTransmit]
        [OmitIfDateTimeIsDefault]
        public int EliteLevel;
        [DoNotTransmit]
        [OmitIfDateTimeIsDefault]
        public DateTime LastEliteMission;

        public const int MaxDailyMissions = 3;

        /// <summary>
        /// Folds each daily entry and then each breadcrumb entry into crc in that order, so
        /// reordering either list changes the result. A null list adds nothing.
        /// </summary>
        public uint Checksum(uint crc = 0)
        {
            if (this.DailyMissions != null)
            {
                foreach (var state in this.DailyMissions)
                {
                    crc = state.Checksum(crc);
                }
            }
            if (this.BreadcrumbMissions != null)
            {
                foreach (var state in this.BreadcrumbMissions)
                {
                    crc = state.Checksum(crc);
                }
            }
            return crc;
        }
    }

    public class SDailyMissionState
    {
        public GUID Guid;
        public long CurrentValue;
        public bool IsComplete;
        [OmitIfDateTimeIsDefault]
        public DateTime Expires;

        SDailyMissionState()
        {
        }
        public SDailyMissionState(GUID guid)
        {
            this.Guid = guid;
            this.Expires = new DateTime();
        }

        /// <summary>
        /// If the definition is missing, the check fails and no trigger is added.
        /// </summary>
        public static void InitializeScript(ScenarioScript script, GameSetup gameSetup, PlayerSetup playerSetup, GUID dailyMissionGuid)
        {
            DailyMissionData dailyMissionData = MTSingleton<DailyMissionDatabase>.Instance.Get(dailyMissionGuid);
            if (XDebug.Verify(dailyMissionData != null))
            {
                int playerIndex = gameSetup.FindPlayerIndex(playerSetup.id);
                GameScriptTrigger scriptTrigger = new GameScriptTrigger();
                scriptTrigger.Name = GetScriptTriggerName(playerIndex, dailyMissionGuid);
                scriptTrigger.Events = dailyMissionData.GameScriptEvent;
                IEval<long> targetFlagCondition = null;
                IEval<long> onTriggerCondition = dailyMissionData.TriggerConditionEval;
                // The condition depends on which evaluators exist. If both exist they are joined
                // with a logical AND, if only one exists it is used alone, and with neither the
                // trigger has no condition, so every matching event counts.
                if (dailyMissionData.TargetFlags != TargetFlagPreset.None)
                {
                    targetFlagCondition = new EvalCanTarget(gameSetup.FindPlayerIndex(playerSetup.id), dailyMissionData.TargetFlags);
                }
                if (targetFlagCondition != null && onTriggerCondition != null)
                {
                    scriptTrigger.AddCondition(new GameScriptConditionEval(new EvalBoolAnd(targetFlagCondition, onTriggerCondition)));
                }
                else if(targetFlagCondition != null || onTriggerCondition != null)
                {
                    scriptTrigger.AddCondition(new GameScriptConditionEval(targetFlagCondition != null ? targetFlagCondition : onTriggerCondition));
                }
                // Each time the trigger fires, the given player's progress on this mission grows
                // by the definition's ValueEval.
                scriptTrigger.AddAction(new GameScriptActionDailyMissionProgressIncrement(playerSetup, dailyMissionGuid, dailyMissionData.ValueEval));
                script.AddSessionTrigger(scriptTrigger);
            }
        }

        public static string GetScriptTriggerName(int playerIndex, GUID missionGuid)
        {
            return string.Format("Player[{0}].DailyMission[{1}]", playerIndex, missionGuid);
        }

        /// <summary>
        /// For player index 1 this gives "Player[1].DailyMission[...].Progress", with the GUID's
        /// string form inside the second brackets.
        /// </summary>
        public static string GetProgressVariableName(int playerIndex, GUID missionGuid)
        {
            return string.Format("Player[{0}].DailyMission[{1}].Progress", playerIndex, missionGuid);
        }

        /// <summary>
        /// Clone and SerializeForClient build the same copy of all four fields.
        /// </summary>
        public SDailyMissionState Clone()
        {
            return new SDailyMissionState(this.Guid) { CurrentValue=this.CurrentValue, IsComplete = this.IsComplete, Expires = this.Expires };
        }

        public SDailyMissionState SerializeForClient()
        {
            // shallow copy all the relevant fields
            return new SDailyMissionState(this.Guid) { CurrentValue = this.CurrentValue, IsComplete = this.IsComplete, Expires = this.Expires };
        }

        /// <summary>
        /// Produces the empty-slot form with an invalid GUID, the kind CDailyMissionCollection
        /// keeps as a placeholder daily slot.
        /// </summary>
        public static SDailyMissionState SerializeForClientPlaceholder()
        {
            var state = new SDailyMissionState(GUID.Invalid) { CurrentValue = 0L, IsComplete = false };
            state.Expires = new DateTime();
            return state;
        }

        /// <summary>
        /// An entry with an invalid GUID leaves crc unchanged, and CurrentValue and Expires are
        /// never included.
        /// </summary>
        public uint Checksum(uint crc)
        {
            if (Guid != GUID.Invalid)
            {
                crc = CRC32.Add(this.Guid.value, crc);
                crc = CRC32.Add(this.IsComplete, crc);
            }
            return crc;
        }

        public void SetValues(SDailyMissionState other)
        {
            this.Guid = other.Guid;
            this.CurrentValue = other.CurrentValue;
            this.IsComplete = other.IsComplete;
            this.Expires = other.Expires;
        }
    }
}
