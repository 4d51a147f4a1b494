/*
 * Card effect that creates a new generated card and puts it into a target player's hand. Activate
 * checks the player target and evaluates the card guid from the ability's values at the effect
 * index. It swaps that guid for the variant matching the source card, builds the card, runs an
 * optional secondary effect on it, and finally fires AddCardToHand triggers with the new card as
 * actor. Presentation steps bracket the secondary effect: the card is shown being created before
 * it and drawn into the hand after it.
 */
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;

using Debug = BrisaTec.XDebug;

namespace BrisaTec.Ccg
{
    /////////////////////////////////////////////////////////////////////////////////////
    public class AddCardToHandEffect : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags
        {
            get { return (TargetFlagSet)TargetFlagPreset.AnyPlayer; }
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            if (context.STarget.ActionTargetType != ActionTarget.Type.Player)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate AddCardToHandEffect: invalid target type");
            }

            SPlayer target = context.STarget as SPlayer;
            if (target == null)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate AddCardToHandEffect: invalid target player");
            }

            // The value list is indexed by the effect index, so each effect reads its own entry.
            GUID cardguid = ability.Values[effectIndex].EvaluateGuid(ref context);
            if (!cardguid.IsValid)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate AddCardToHandEffect: invalid card guid");
            }
            // If the source card is, say, a vanity variant in some set, the new card becomes the
            // variant of its base with that same set and vanity. When no such variant is
            // registered, the evaluated guid is kept.
            cardguid = MTSingleton<CardDatabase>.Instance.GetMatchingCardDataVariant(cardguid, ability.CardGuid);

            CardData carddata = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid, nameof(AddCardToHandEffect) + "::" + nameof(Activate));
            if (carddata == null)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate AddCardToHandEffect: card data not found");
            }
            // On success Activate returns this result; trigger errors are written into it.
            var res = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, true);
            // The new card is owned by the target player's index, starts in the hand zone and
            // carries the Generated flag.
            SCard newcard = new SCard(context.sgame, cardguid, target.Index, TargetZone.Hand, CardFlags.Generated);
            newcard.RevealAll(context.sgame);

            // Cards whose data is not burnable are set to Unburnable.
            newcard.BurnState = carddata.IsBurnable ? BurnState.Available : BurnState.Unburnable;

            target.AddCardToHand(newcard);
            string vfx = ability.Data.effects[effectIndex].secondaryEffectVfx2;

            // -----------------------------------------------------
            if (context.sgame.IsPresentation)
            {
                // Create block and focus cards before drawing cards to ensure focus cards are a higher priority
                using (var presobj = Presentation.Build(context.sgame, nameof(AddCardToHandEffect)))
                {
                    presobj.Block(target.Iid, PresentationChannel.FocusCard, 0.0f, 0.0f);

                    target.CreateCardPresent(context.sgame, newcard, presobj, target.PresentDrawCardInAirIntoHand, vfx, 
                                             context.sactor.Iid, 0f, null);
                }
            }
            // -----------------------------------------------------

            if (!(ability.Data.effects[effectIndex].SecondaryEffect is NullEffect))
            {
                // The secondary effect runs with the new card as its target and the caller's value
                // store. The store it ends with is copied back, so later effects see its changes.
                // An error returns at once and skips the draw presentation and the triggers.
                var subcontext = new SActivationContext(context.sgame, context.sactor, Trigger.AddCardToHand, newcard, context.ValueStore);
                var r2 = ApplySecondaryEffect(this, ref subcontext, ability, effectIndex);
                if (r2.Error != null)
                    return r2;
                context.ValueStore = subcontext.ValueStore;
            }

            // Clear focus and draw cards in hand
            if (context.sgame.IsPresentation)
            {
                using (var presobj = Presentation.Build(context.sgame, nameof(AddCardToHandEffect)))
                {
                    presobj.Block(target.Iid, PresentationChannel.FocusCard, 0.0f, 1.0f);
                    // Note that present of card should occur after the secondary effect, for mobile clients the card must become revealed before the card is created!
                    if (Debug.Verify(newcard != null))
                        target.DrawCardPresent(context.sgame, newcard, presobj, 1);
                }
            }

            // Abilities on the new card itself react to being added to a hand.
            var exception = SAbilities.TriggerAbilities(new SActivationContext(context.sgame, newcard, Trigger.AddCardToHand, NullSEntity.Instance, null));
            if (exception != null)
            {
                res.SetError(exception);
                return res;
            }
            return res;
        }
    }
}
