/*
 * Refreshes the acting player's mana and returns a new Success result without the shared
 * reveal-and-present step; if there is no acting player, the result is an Error.
 */
namespace BrisaTec.Ccg
{
    public class RefreshManaEffect : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyPlayer;

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            var player = context.ActingPlayer;
            if (player == null)
                return new ActivationResult(ActivationResultType.Error,
                    "simulate RefreshManaEffect: invalid activating player");
            player.RefreshMana(context.sgame);
            return new ActivationResult(ActivationResultType.Success, null);
        }
    }
}
