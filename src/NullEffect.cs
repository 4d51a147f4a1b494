/*
 * Changes nothing and only reports whether it had a target, with stealth reveal data initialized
 * from the ability or, without one, from all players' reveal flags.
 */
namespace BrisaTec.Ccg
{
    public class NullEffect : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.None;

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            ActivationResult results = new ActivationResult(ActivationResultType.Success, null);

            InitializeActivationResultStealth(ref results, context.sactor, ability?.revealedStealth ?? context.sgame.AllPlayersRevealedFlags);

            // No targets, or a singular target that is null or the NullSEntity instance, marks
            // NoTargets; anything else counts as success.
            if(context.TargetCount == 0 || (context.IsSingularTarget && (context.STarget == null || context.STarget == NullSEntity.Instance)))
            {
                results.NoTargets = true;
            }
            else
            {
                results.Success = true;
                results.NoTargets = false;
            }

            return results;
        }
    }
}
