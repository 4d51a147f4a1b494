/*
 * Refreshes the acting player's colored mana. It runs the shared reveal-and-present step first,
 * then marks that step's result successful and returns it. If there is no acting player, the
 * result is an Error and nothing changes.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class RefreshManaColoredEffect : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyPlayer;

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            var player = context.ActingPlayer;
            if (player == null)
                return new ActivationResult(ActivationResultType.Error,
                    "simulate RefreshManaColoredEffect: invalid activating player");

            ActivationResult result = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability,
                context.STarget);
            player.RefreshManaColored(context.sgame);

            result.Success = true;
            return result;
        }
    }
}
