/*
 * Defines one achievement as loaded data and turns it into a per-player trigger in a scenario
 * script. PostProcess parses the two expression strings into the non-serialized
 * TriggerConditionEval and ValueEval, and it must run before InitializeScript, which reads those
 * parsed fields. InitializeScript looks the spec up by GUID and builds a trigger. The trigger's
 * condition combines an optional targeting check with the parsed condition, and its action adds
 * the evaluated value to that player's progress on the achievement.
 */
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class AchievementSpec
    {
        public GUID Guid;
        public bool Enabled;
        public string Name;
        public string Instructions;
        public int SortOrder;

        // Event Trigger
        public string ConditionContext;
        public GameScriptEventSet GameScriptEvent;
        public TargetFlagSet TargetFlags;
        public string TriggerConditionEvalStr;       // i.e. ""

        // AggregateValue
        public string ValueEvalStr;                  // i.e. "?::Actor.Attack"
        public AchievementAggregationMethod AggregationMethod;
        public AchievementLevelSpec[] Levels;
        public const int LevelCount = 3;

        /// <summary>
        /// PostProcess fills these from the matching string fields. They are not serialized, so a
        /// freshly loaded spec has them unset until PostProcess runs.
        /// </summary>
        [System.NonSerialized] public IEval<long> TriggerConditionEval;
        [System.NonSerialized] public IEval<long> ValueEval;

        public static void InitializeScript(ScenarioScript script, GameSetup gameSetup, PlayerSetup playerSetup, GUID achievementGuid)
        {
            AchievementSpec achievementSpec = MTSingleton<AchievementDatabase>.Instance.Get(achievementGuid);

            if (achievementSpec == null)
            {
                // A missing spec is logged with the player id, or with DBID.Invalid when there is
                // no player setup, and nothing is added to the script.
                XDebug.LogWarning("Failed to get achievement guid: {0} on player: {1}", achievementGuid, playerSetup != null ? playerSetup.id : DBID.Invalid);
                return;
            }

            // Disabled achievements are skipped without a log, so no trigger exists for them in
            // this script.
            if (achievementSpec.Enabled == false)
                return;

            int playerIndex = gameSetup.FindPlayerIndex(playerSetup.id);
            GameScriptTrigger gameScriptTrigger = new GameScriptTrigger();
            gameScriptTrigger.Name = GetScriptTriggerName(playerIndex, achievementGuid);
            gameScriptTrigger.Events = achievementSpec.GameScriptEvent;

            IEval<long> newConditionEval = null;
            IEval<long> triggerConditionEval = achievementSpec.TriggerConditionEval;
            // With both a targeting check and a parsed condition, the two are ANDed. With exactly
            // one, that one is used alone. With neither, no condition is added to the trigger.
            if (achievementSpec.TargetFlags.HasAnyFlags())
            {
                newConditionEval = new EvalCanTarget(gameSetup.FindPlayerIndex(playerSetup.id), achievementSpec.TargetFlags);
            }

            if (newConditionEval != null && triggerConditionEval != null)
            {
                gameScriptTrigger.AddCondition(new GameScriptConditionEval(new EvalBoolAnd(newConditionEval, triggerConditionEval)));
            }
            else if (newConditionEval != null || triggerConditionEval != null)
            {
                gameScriptTrigger.AddCondition(new GameScriptConditionEval(newConditionEval ?? triggerConditionEval));
            }

            gameScriptTrigger.AddAction(new GameScriptActionAchievementProgressIncrement(playerSetup, achievementGuid, achievementSpec.ValueEval));

            script.AddSessionTrigger(gameScriptTrigger);
        }

        /// <summary>
        /// The name is unique per player index and achievement: player index 1 gives
        /// "Player[1].Achievement[", then the GUID, then "]".
        /// </summary>
        public static string GetScriptTriggerName(int playerIndex, GUID achievementGuid)
        {
            return $"Player[{playerIndex}].Achievement[{achievementGuid}]";
        }

        public void PostProcess()
        {
            if (!EvalParser.TryParse(TriggerConditionEvalStr, out TriggerConditionEval, out string error))
            {
                XDebug.VerifyWarn(false, "Failed to parse {0}.TriggerConditionEval: {1}: {2}", this, TriggerConditionEvalStr, error);
            }

            // An empty ValueEvalStr falls back to the constant 1, so each firing of the trigger
            // adds one to progress. A non-empty string that fails to parse only logs a warning.
            if (string.IsNullOrEmpty(ValueEvalStr))
            {
                ValueEval = new EvalConstant<long>(1);
            }
            else if (!EvalParser.TryParse(ValueEvalStr, out ValueEval, out error))
            {
                XDebug.VerifyWarn(false, "Failed to parse {0}.ValueEval: {1}: {2}", this, ValueEvalStr, error);
            }
        }

        public override string ToString() => $"AchievementSpec({Name}[{Guid}])";
    }
}
