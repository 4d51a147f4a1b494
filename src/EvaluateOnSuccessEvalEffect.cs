/*
 * Wraps a per-effect evaluator as a card effect. CanTarget and Activate both treat a null or
 * None-typed target as having nothing to act on. Otherwise Activate runs the effect's
 * OnActivateSuccessEval against the activation context and reports success.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class EvaluateOnSuccessEvalEffect : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags
        {
            get { return TargetFlagPreset.AnyRelation; }
        }

        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool scheduleLogic)
        {
            if (context.STarget == null || context.STarget.ActionTargetType == ActionTarget.Type.None)
                return false;

            return true;
        }
        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            if (context.STarget == null || context.STarget.ActionTargetType == ActionTarget.Type.None)
                return new ActivationResult(ActivationResultType.NoTargets | ActivationResultType.Success, null);

            if (ability.Data.effects[effectIndex].OnActivateSuccessEval != null)
                ability.Data.effects[effectIndex].OnActivateSuccessEval.Evaluate(ref context);

            if (context.sgame.IsPresentation && context.STarget.ActionTargetType == ActionTarget.Type.Power)
            {
                using (var presentation = new Presentation("PowerfulRamen"))
                {
                    // The iid is copied to a local because a lambda cannot capture the ref
                    // parameter context. The queued step looks up the power object by this id when
                    // it runs.
                    BrisaTec.IID powerIid = context.STarget.Iid;

                    presentation.Sequence(powerIid, 0f, 0f, () =>
                    {
                        PowerObject powerObject = GameController.Instance.GetObject<PowerObject>(powerIid);
                        if (XDebug.Verify(powerObject != null))
                        {
                            powerObject.UpdateActionIndicators();
                        }
                    });
                }
            }

            return new ActivationResult(ActivationResultType.Success, null);
        }
    }
}
