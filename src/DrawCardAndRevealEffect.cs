/*
 * Draws one card for a targeted player and leaves it revealed, then runs the ability's secondary
 * effect on that card. CanTarget and Activate share InternalActivate: CanTarget passes perform
 * false so only the target checks run, while Activate also draws and applies the secondary effect.
 */
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Draw card and leave it revealed in the hand.
  /// </summary>
  public class DrawCardAndRevealEffect : CardEffect
  {
    public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyPlayer; } }

    public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
    {
      // The effect can target anything for which the dry run returns no error; the target must be
      // a player object.
      return InternalActivate(ref context, ability, effectIndex, false).Error == null;
    }

    private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
    {
      if (context.STarget.ActionTargetType != ActionTarget.Type.Player)
      {
        return new ActivationResult( ActivationResultType.Error, "simulate DrawCardAndRevealEffect: invalid target type" );
      }

      var targetPlayer = context.STarget as SPlayer;
      if (targetPlayer == null)
      {
        return new ActivationResult( ActivationResultType.Error, "simulate DrawCardAndRevealEffect: invalid target player" );
      }

      var data = ability.Data.effects[effectIndex];

      var secondaryEffectVfx2 = data.secondaryEffectVfx2;

      var ar = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, perform);

      if (perform)
      {
        var card = targetPlayer.DrawCardReveal( context.sgame, secondaryEffectVfx2, context.sactor.Iid );

        // A null card means nothing was drawn, so no secondary effect runs; a NullEffect secondary
        // is skipped as well.
        if (card != null && !(data.SecondaryEffect is NullEffect))
        {
          // The secondary effect runs under the AddCardToHand trigger, targets the drawn card and
          // starts from the caller's value store.
          SActivationContext secondaryContext = new SActivationContext(context.sgame, context.sactor, Trigger.AddCardToHand, card, context.ValueStore);
          ActivationResult secondaryResult = ApplySecondaryEffect(this, ref secondaryContext, ability, effectIndex);
          if (secondaryResult.Error != null)
          {
            return secondaryResult;
          }

          // Copying the store back lets later effects of the ability read values the secondary
          // effect wrote.
          context.ValueStore = secondaryContext.ValueStore;
        }
      }

      // Success is also set in the dry run, so CanTarget fails only on the error returns above.
      ar.Success = true;
      return ar;
    }

    public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
    {
      return InternalActivate(ref context, ability, effectIndex, true);
    }
  }
}
