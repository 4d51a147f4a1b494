/*
 * Creates a new generated card from a GUID taken from the ability's value, puts it into a target
 * player's library at the position chosen by the constructor's LibraryTargetT, and shows it
 * arriving when the game is presenting. Activate checks the target, the GUID and the card data
 * first, and returns an Error result before any card exists if one of them fails. The simulation
 * insert happens at once. Presentation is split into a first block that builds the card view and a
 * second that animates it into the library view, and both are keyed on the new card's Iid. When
 * repopulating on reload, the card is recorded with the tracker instead of animated.
 */
using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    using static BrisaTec.XDebug;

    public class InsertCardIntoLibrary : CardEffect
    {
        /// <summary>
        /// Chooses both the simulation insert call and the animation; ShuffledNotTop has its own
        /// insert call but shares the Shuffled animation.
        /// </summary>
        public enum LibraryTargetT
        {
            Top,
            Bottom,
            Shuffled,
            ShuffledNotTop
        }

        /// <summary>
        /// Fixed at construction, so one instance always inserts the same way; it is read again
        /// inside the presentation callback.
        /// </summary>
        private readonly LibraryTargetT libraryTarget;


        public InsertCardIntoLibrary(LibraryTargetT libraryTarget)
        {
            this.libraryTarget = libraryTarget;
        }


        public override TargetFlagSet ValidTargetFlags
        {
            get { return TargetFlagPreset.AnyPlayer; }
        }


        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            if (context.STarget.ActionTargetType != ActionTarget.Type.Player)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate InsertCardIntoLibrary: invalid target type");
            }

            SPlayer targetPlayer = context.STarget as SPlayer;
            if (targetPlayer == null)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate InsertCardIntoLibrary: invalid target player");
            }

            // The card to create comes from this effect's own entry in ability.Values, evaluated
            // against the current context.
            GUID cardGuid = ability.Values[effectIndex].EvaluateGuid(ref context);
            if (!cardGuid.IsValid)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate InsertCardIntoLibrary: invalid card guid");
            }

            // The card data is not used further; the lookup only rejects a GUID the database does
            // not know, before any card is created.
            CardData cardData = CardDatabase.Instance.GetCardData(cardGuid);
            if (cardData == null)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate InsertCardIntoLibrary: card data not found");
            }

            // The returned result carries the stealth-reveal state and becomes the success result
            // returned at the end of the method.
            ActivationResult activationResult = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null);

            // The card is built for the target player's index directly in the Library zone and
            // flagged Generated, so it never passes through another zone.
            SCard sNewCard = new SCard(context.sgame, cardGuid, targetPlayer.Index, TargetZone.Library, CardFlags.Generated,false,true);
            // Revealed to every player before insertion; the Top case also passes
            // AllPlayersRevealedFlags as its reveal mask.
            sNewCard.RevealAll(context.sgame);

            switch (libraryTarget)
            {
                case LibraryTargetT.Top:
                    targetPlayer.library.AddCardToTop(sNewCard, context.sgame.AllPlayersRevealedFlags, 0);
                    break;
                case LibraryTargetT.Bottom:
                    targetPlayer.library.AddCardToBottom(sNewCard);
                    break;
                case LibraryTargetT.Shuffled:
                    targetPlayer.library.AddCardShuffled(context.sgame.rng, sNewCard);
                    break;
                case LibraryTargetT.ShuffledNotTop:
                    targetPlayer.library.AddCardShuffledNotTop(context.sgame.rng, sNewCard);
                    break;
                default:
                    return new ActivationResult(ActivationResultType.Error, "simulate InsertCardIntoLibrary: unhandled insertion scheme");
            }

            
            // PRESENTATION

            

            if (context.sgame.IsPresentation)
            {
                using(Presentation presentation = Presentation.Build(context.sgame, "InsertCardIntoLibrary"))
                {
                    presentation.Block(targetPlayer.Iid, PresentationChannel.FocusCard, 0f, 0f);
                    
                    // The factory lambda decides how the card view appears: it is drawn in the air
                    // as toward the hand, then the player's library view is set as its logical
                    // container.
                    targetPlayer.CreateCardPresent(context.sgame, sNewCard, presentation, (iid, guid, burnState, revealed, revealedStealth, flags) =>
                    {
                        Card newCard = targetPlayer.PresentDrawCardInAirIntoHand(iid, guid, burnState, revealed, revealedStealth, flags);
                        if (XDebug.Verify(newCard != null))
                        {
                            Player targetPlayerSO = GameController.GetPlayer(targetPlayer.Index);
                            if (XDebug.Verify(targetPlayerSO != null))
                            {
                                newCard.SetLogicalContainer(targetPlayerSO.Library);
                            }
                        }
                        return newCard;
                    });
                }
            }
            else if (context.sgame.IsPopulateOnReload)
            {
                // Without presentation but while repopulating on reload, the card is only
                // registered with the card tracker in the Library zone, so the tracker matches the
                // simulation.
                GameController.TrackCard(sNewCard.owner, targetPlayer.Index, sNewCard.Iid, sNewCard.CardGuid, sNewCard.BurnState, sNewCard.Flags,
                                         sNewCard.revealedStealth, CardTracker.TrackedZone.Library);
            }
            
            if (context.sgame.IsPresentation)
            {
                using(Presentation presentation = Presentation.Build(context.sgame, "InsertCardIntoLibrary"))
                {
                    const float animLength = 1f;
					// Declared before the Sequence call so the callback can capture the variable
					// and hand the node returned by Sequence to the library animation.
					PresentationNode pnode = null;
                    // Card fields are copied into locals so the callback uses values fixed at
                    // activation time rather than reading sNewCard.
                    var   libCardIid = sNewCard.Iid;
                    int  owner = sNewCard.owner;
                    bool banish = sNewCard.IsEphemeral;
                    bool addcount = !banish;// ephemeral doesn't show count, was confusing after adding to present SLibrary with total already updated
                    pnode = presentation.Sequence(targetPlayer.Iid, PresentationChannel.FocusCard, 0f, animLength, false, () =>
                    {
                        Card newCard = GameController.Instance.TryGetObject<Card>(libCardIid);
                        if (XDebug.Verify(newCard != null))
                        {
                            Player targetPlayerSO = GameController.GetPlayer(targetPlayer.Index);
                            if(XDebug.Verify(targetPlayerSO != null))
                            {
                                // The reveal mask comes from the controller's live game when the
                                // callback runs, not from context.sgame.
                                uint revealedFlags = GameController.Instance.SGame.AllPlayersRevealedFlags;
                                GameController.TrackCard(owner, targetPlayerSO.Index, newCard.Iid, newCard.CardGuid, newCard.BurnState, newCard.CardFlags, revealedFlags, CardTracker.TrackedZone.Library);
                                // ShuffledNotTop is animated the same way as Shuffled.
                                switch (libraryTarget)
                                {
                                    case LibraryTargetT.Top:
                                        targetPlayerSO.Library.AnimateAddCardTop(newCard, animLength, addcount, banish, pnode);
                                        break;
                                    case LibraryTargetT.Bottom:
                                        targetPlayerSO.Library.AnimateAddCardBottom(newCard, animLength, true, banish, pnode);
                                        break;
                                    case LibraryTargetT.Shuffled:
                                    case LibraryTargetT.ShuffledNotTop:
                                        targetPlayerSO.Library.AnimateAddCardShuffled(newCard, animLength, addcount, banish, pnode);
                                        break;
                                    default:
                                        LogWarning("Unhandled library target: {0}", libraryTarget);
                                        break;
                                }
                            }
                        }
                    });
                }
            }
            
            // Runs after both presentation blocks are built; the callbacks rely only on the copied
            // Iid and fields, not on this entity.
            context.sgame.RemoveEntity(sNewCard.Iid);
            
            // Success is set on the stealth-initialized result so its reveal data is returned with
            // it.
            activationResult.Success = true;
            return activationResult;
        }
    }
}
