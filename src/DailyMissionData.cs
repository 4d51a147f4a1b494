/*
 * Holds one mission definition as loaded from the database file, plus the evaluators that
 * PostProcess parses from its expression strings. The game script trigger uses
 * TriggerConditionEval as its condition and ValueEval as the progress amount.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections.Generic;


namespace BrisaTec.Ccg
{
    public class DailyMissionData
    {
        public GUID Guid;

        public string Name;
        public string Instructions;

        public DailyMissionType Type;

        public string ConditionContext;

        public HashSet<string> ExclusiveTags;

        public int MinLevel;
        public int UnlockLevel; // for breadcrumb missions, level at which it is unlocked/visible
        public int MinEliteLevel;
        public int MaxEliteLevel;

        public int TimeLimit;

        public int PickWeight;

        public GameScriptEventSet GameScriptEvent;
        public TargetFlagSet TargetFlags;
        public string TriggerConditionEvalStr;
        public string ValueEvalStr;
        public long Threshold;

        public int RewardGold;
        public Rewards Rewards;
        public HashSet<GUID> FollowedByGuid;

        //
        // Post Processed members
        //

        public IEval<long> ValueEval;
        public IEval<long> TriggerConditionEval;

        /// <summary>
        /// Runs for each entry while the database loads. ValueEvalStr is optional, but
        /// TriggerConditionEvalStr is always handed to the parser. A parse failure is only logged,
        /// so loading carries on with whatever the parser left in the field.
        /// </summary>
        public void PostProcess()
        {
            string error;
            if (string.IsNullOrEmpty(this.ValueEvalStr))
            {
                // default increments one for each occurrence of the Event specified
                this.ValueEval = new EvalConstant<long>(1L);
            }
            else if (!EvalParser.TryParse(this.ValueEvalStr, out this.ValueEval, out error))
            {
                XDebug.LogWarning("{0} failed to parse TriggerCondition: {1}: {2}", this, this.ValueEvalStr, error);
            }
            if (!EvalParser.TryParse(this.TriggerConditionEvalStr, out this.TriggerConditionEval, out error))
            {
                XDebug.LogWarning("{0} failed to parse TriggerCondition: {1}: {2}", this, this.TriggerConditionEvalStr, error);
            }
        }

        public override string ToString()
        {
            return string.Format("DailyMissionData({0}[{1}])", Name, Guid.ToString());
        }
    }
}
