/*
 * Makes the target player draw a number of cards evaluated from the ability's value, then applies
 * the ability's secondary effect to each drawn card in draw order. Every call performs the draw;
 * no dry-run path exists here.
 */
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Card effect that makes the target player draw cards.
  /// </summary>
  public class DrawCardEffect : CardEffect
  {
    public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyPlayer; } }

    public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
    {
      if (context.STarget.ActionTargetType != ActionTarget.Type.Player)
      {
        return new ActivationResult( ActivationResultType.Error, "simulate DrawCardEffect: invalid target type" );
      }

      var targetPlayer = context.STarget as SPlayer;
      if (targetPlayer == null)
      {
        return new ActivationResult( ActivationResultType.Error, "simulate DrawCardEffect: invalid target player" );
      }

      int count = ability.Values[effectIndex].EvaluateInteger(ref context);

      var data = ability.Data.effects[ effectIndex ];

      var secondaryEffectVfx2 = data.secondaryEffectVfx2;

      var ar = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, true);

      // The count comes straight from the evaluated value, and the returned list drives the
      // secondary-effect loop below.
      var list = targetPlayer.DrawCardsFromLibrary( context.sgame, count, secondaryEffectVfx2, context.sactor.Iid );

      if (list != null && list.Count > 0 && !(data.SecondaryEffect is NullEffect))
      {
        foreach (var zCard in list)
        {
          // Each card gets its own AddCardToHand context built from the current value store, and
          // the store is copied back after each card, so values written for one card are visible
          // when the next card is processed.
          SActivationContext secondaryContext = new SActivationContext(context.sgame, context.sactor, Trigger.AddCardToHand, zCard, context.ValueStore);
          ActivationResult secondaryResult = ApplySecondaryEffect(this, ref secondaryContext, ability, effectIndex);
          // An error stops the loop, and the remaining cards get no secondary effect.
          if (secondaryResult.Error != null)
          {
            return secondaryResult;
          }

          context.ValueStore = secondaryContext.ValueStore;
        }
      }

      return ar;
    }
  }
}
