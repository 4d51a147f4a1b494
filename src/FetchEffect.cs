/*
 * Moves specific cards out of a player's library into that player's hand. CanTarget and Activate
 * share InternalActivate, which checks each target as a library card whose iid and guid match an
 * entry in its owner's library, and changes game state only when perform is true. On presentation
 * builds, cards found in the player's LibraryCardTargets map are animated straight into hand.
 * Whatever is left in that map is animated back into the library at the end, and then the map is
 * cleared.
 */
using BrisaTec.Util;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class FetchEffect : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags
        {
            get { return TargetFlagPreset.Owner | TargetFlagPreset.CardsInLibrary; }
        }

        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool scheduleLogic)
        {
            // This is a dry run with perform false, and it passes only when no target produces an
            // Error. Passing effect index 0 does no harm because the index is read only on the
            // perform path.
            return InternalActivate(ref context, ability, 0, false).Error == null;
        }

        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
        {
            int animationIndex = 0;
            // The result starts as NoTargets and becomes Success only when a None-typed target is
            // met or a card is actually fetched.
            var result = new ActivationResult(ActivationResultType.NoTargets, null);
            InitializeActivationResultStealth(ref result, context.sactor, ability);

            foreach (ISEntity target in context.GetTargets())
            {
                if (target.ActionTargetType == ActionTarget.Type.None)
                {
                    // A None-typed target ends the loop at once, so any later targets in the list
                    // are not examined.
                    result.Success = true;
                    break;
                }

                SLibCardEntity libCardEntity = target as SLibCardEntity;
                if (libCardEntity == null)
                    return new ActivationResult(ActivationResultType.Error, "simulate FetchEffect: invalid library card");

                SPlayer player = context.sgame.GetPlayer(libCardEntity.GetPlayerIdx(context.sgame));
                if (player == null)
                    return new ActivationResult(ActivationResultType.Error, "simulate FetchEffect: invalid target player");

                // The entity is located by iid, and its guid is then checked against the library
                // entry, so an entity whose card no longer matches that entry is reported as an
                // error.
                int lctIndex = player.library.FindIndex(jj => jj.iid == libCardEntity.Iid);
                if (lctIndex < 0)
                    return new ActivationResult(ActivationResultType.Error, "simulate FetchEffect: libary card not found");

                SLibCard libCard = player.library[lctIndex];
                if (libCard.Guid != libCardEntity.CardGuid)
                    return new ActivationResult(ActivationResultType.Error, "simulate FetchEffect: SLibCard vs SLibCardEntity guid mismatch");

                TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget, null, perform);

                if (perform)
                {
                    // Persisted abilities are recalled by iid before the entry is removed, then
                    // attached to the new SCard so they carry over once the card leaves the
                    // library.
                    SCardAbility[] persists = player.library.Recall(libCard.iid);
                    player.library.RemoveAt(lctIndex);

                    // The new card keeps the library card's iid, guid and flags, is revealed to
                    // the owner's team and takes over the burn state.
                    SCard card = new SCard(context.sgame, libCard.iid, libCard.Guid, player.Index, TargetZone.Library, libCard.Flags, false, true);
                    card.AddPersistOutOfPlayAbilities(persists);

                    card.RevealCardFaceAndStealthToTeam(context.sgame, player.Index);
                    card.BurnState = libCard.BurnState;

                    var vfx2 = ability.Data.effects[effectIndex].secondaryEffectVfx2;
                    var activatorIid = context.sactor.Iid;

                    if (context.sgame.IsPresentation)
                    {
                        using (var presentation = Presentation.Build(context.sgame))
                        {
                            Player playerObject = GameController.GetPlayer(player.Index);
                            if (XDebug.Verify(playerObject != null))
                            {
                                Card presentationCard = null;
                                if (playerObject.LibraryCardTargets != null)
                                {
                                    foreach (var kvp in playerObject.LibraryCardTargets)
                                    {
                                        if (kvp.Value.iid == libCardEntity.Iid)
                                        {
                                            presentationCard = kvp.Key;
                                            break;
                                        }
                                    }

                                    if (presentationCard != null)
                                    {
                                        // Removing the matched card from the map keeps the closing
                                        // loop from shuffling it back into the library.
                                        playerObject.LibraryCardTargets.Remove(presentationCard);
                                    }
                                }

                                uint revealed = card.revealed;
                                uint revealedStealth = card.revealedStealth;

                                if (presentationCard != null)
                                {
                                    // When a matching wheel card exists, the card is appended to
                                    // the end of the hand directly, and Draw and AddCardToHand are
                                    // triggered explicitly instead of going through
                                    // DrawCardSpecific.
                                    player.AddCardToHand(card, player.HandCount);

                                    var delay = GameController.Instance.CardWheel.AnimateBetweenCardDelay;
                                    // Each card's animation starts animationIndex times the wheel
                                    // delay later. For example, the third target waits 2 × delay,
                                    // so the draws play one after another.
                                    playerObject.Hand.PresentDrawCardFromWheel(presentationCard.Iid, revealed, revealedStealth, presentation, animationIndex * delay);

                                    SAbilities.TriggerAbilities(new SActivationContext(context.sgame, player, Trigger.Draw, card));
                                    SAbilities.TriggerAbilities(new SActivationContext(context.sgame, card, Trigger.AddCardToHand, NullSEntity.Instance));
                                }
                                else
                                {
                                    player.DrawCardSpecific(context.sgame, card, vfx2, activatorIid);
                                }
                            }
                        }
                    }
                    else
                    {
                        player.DrawCardSpecific(context.sgame, card, vfx2, activatorIid);
                    }

                    result.NoTargets = false;
                    result.Success = true;
                }

                // The counter advances for every target that passed the checks, so the stagger
                // follows target order.
                ++animationIndex;
            }

            if (context.sgame.IsPresentation && perform)
            {
                using (var presentation = Presentation.Build(context.sgame))
                {
                    foreach (ISEntity target in context.GetTargets())
                    {
                        SLibCardEntity libCardEntity = target as SLibCardEntity;
                        if (libCardEntity != null)
                        {
                            SPlayer player = context.sgame.GetPlayer(libCardEntity.GetPlayerIdx(context.sgame));
                            if (player != null)
                            {
                                Player playerObject = GameController.GetPlayer(player.Index);
                                if (XDebug.Verify(playerObject != null))
                                {
                                    if (playerObject.LibraryCardTargets != null)
                                    {
                                        // Only cards still in the map are shuffled back, since
                                        // fetched ones were removed earlier. The map is set to
                                        // null after a player's first target is handled, so
                                        // several targets of one player shuffle only once.
                                        foreach (Card card in playerObject.LibraryCardTargets.Keys)
                                        {
                                            SequenceAnimateAddCardShuffled(presentation, card);
                                        }
                                    }

                                    playerObject.LibraryCardTargets = null;
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        private void SequenceAnimateAddCardShuffled(Presentation presentation, Card card)
        {
            // pnode is declared before the Sequence call so the callback, which runs later, can
            // read the node Sequence returned and pass it to the library animation. The same
            // length sets both the sequence step and the animation.
            PresentationNode pnode = null;
            float animLength = GameDatabase.Instance.uiData.DrawZoomStart; // use uiData in case zoomAnim data gets tweaked for fetch anim
            pnode = presentation.Sequence(card.Iid, PresentationChannel.All, 0, animLength, () =>
            {
                card.Owner.Library.AnimateAddCardShuffled(card, animLength, false, false, pnode);
            });
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return InternalActivate(ref context, ability, effectIndex, true);
        }
    }
}
