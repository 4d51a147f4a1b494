/*
 * Mills a target player's library by an integer evaluated from this effect's ability value, and
 * reports NoTargets instead of Success when MillCards reports no cards milled.
 */
namespace BrisaTec.Ccg
{
    using static GamePhaseT;

    public class MillEffect : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags
        {
            get { return TargetFlagPreset.AnyRelation | TargetFlag.Player; }
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            if(context.STarget.ActionTargetType != ActionTarget.Type.Player)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate MillEffect: invalid target type");
            }

            SPlayer targetPlayer = context.STarget as SPlayer;
            if (targetPlayer == null)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate MillEffect: invalid target player");
            }
            
            int amount = ability.Values[effectIndex].EvaluateInteger(ref context);
            // Only whether the returned count is above zero matters: a return of 2 yields Success,
            // a return of 0 yields NoTargets.
            int actuallyMilled = targetPlayer.MillCards(context.sgame, amount);

            return actuallyMilled>0 ?
                new ActivationResult(ActivationResultType.Success, null) : 
                new ActivationResult(ActivationResultType.NoTargets, null) ;
        }
    }
}
