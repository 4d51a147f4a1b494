/*
 * Searches the target player's library for a card that carries any of the tags in the ability's
 * value string, and draws that card. The scan runs from the last index down to 0. CanTarget runs
 * the scan without drawing, and Activate draws the found card by its index.
 */
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Draw the first card from the library that matches a tag and put it in the player's hand.
  /// </summary>
  public class DrawCardWithTagsEffect : CardEffect
  {
    public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyPlayer; } }

    public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
    {
      return  InternalActivate(ref context, ability, effectIndex, false).Error == null;
    }

    private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
    {
      if (context.STarget.ActionTargetType != ActionTarget.Type.Player)
      {
        return new ActivationResult( ActivationResultType.Error, "simulate DrawCardWithTagEffect: invalid target type" );
      }

      var targetPlayer = context.STarget as SPlayer;
      if (targetPlayer == null)
      {
        return new ActivationResult( ActivationResultType.Error, "simulate DrawCardWithTagEffect: invalid target player" );
      }

      if (string.IsNullOrEmpty(ability.Values[effectIndex].String))
      {
        return new ActivationResult( ActivationResultType.Error, "simulate DrawCardWithTagEffect: no tags specified" );
      }

      // Tags are split on '|', so "A|B" matches a card tagged A or B; any overlap with the card's
      // tag cache counts as a match.
      var targetTags = new HashSet<string>( ability.Values[effectIndex].String.Split( '|' ) );

      int idx = targetPlayer.library.Count - 1;

      // using success to indicate found card in this case and NoTargets to indicate we haven't found the card.
      var ar = new ActivationResult( ActivationResultType.NoTargets, null );
      InitializeActivationResultStealth(ref ar, context.sactor, ability);

      for ( ; idx >= 0; idx--)
      {
        var libCard = targetPlayer.library[ idx ];

        // A card with an unknown identity is skipped in a presentation or omniscient game; in a
        // non-omniscient simulation the scan stops here, and the code below treats this index as
        // the found card.
        if (libCard.Guid == GUID.Invalid)
        {
          if (context.sgame.IsPresentation || !context.sgame.IsNonOmniscient)
          {
            continue;
          }
          else
          {
            break;
          }
        }

        var cardData = MTSingleton<CardDatabase>.Instance.GetCardData( libCard.Guid, "DrawCardWithTagEffect.InternalActivate" );
        if ( cardData != null && targetTags.Overlaps( cardData.TagCache ) )
        {
          break;
        }

        // This line is reached only for cards that were checked and did not match.
        TryRevealStealthAndPresent(ref ar, context.sgame, context.sactor, NullSEntity.Instance, null, perform);
      }

      // idx is -1 only when the loop ran past index 0 without a break. For example, a 3-card
      // library with a match at index 1 leaves idx at 1 and draws that card; with no match idx
      // ends at -1, giving NoTargets without an error.
      if (idx < 0)
      {
        ar.NoTargets = true;
      }
      else
      {
        if (perform)
        {
          string secondaryEffectVfx2 = ability.Data.effects[ effectIndex ].secondaryEffectVfx2;
          targetPlayer.DrawCardAtIndex( context.sgame, idx, secondaryEffectVfx2, context.sactor.Iid );
        }

        ar.NoTargets = false;
        ar.Success = true;
      }

      return ar;
    }

    public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
    {
      return InternalActivate(ref context, ability, effectIndex, true);
    }
  }
}
