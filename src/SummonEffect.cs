/*
 * Summons a generated card into a lane as a creature or a lane enchantment. InternalActivate does
 * the work for both callers. CanTarget runs it with perform false and looks only at the Error.
 * Activate runs it with perform true to build the card, fire and drain PreEnterPlay triggers,
 * queue the client-side creation and sound, and hand the card to GameSimulator.SummonCreature or
 * EnchantLane.
 */
using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class SummonEffect : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags => new TargetFlagSet(TargetFlag.Lane);

        /// <summary>
        /// Even with perform false, this check still calls InitializeAndTryRevealStealthAndPresent
        /// further down.
        /// </summary>
        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex,
            bool evaluateForTriggerScheduling) =>
            InternalActivate(ref context, ability, effectIndex, false).Error == null;

        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability,
            int effectIndex,
            bool perform)
        {
            // Example: dstLane 1 with the target in lane 2 uses lane 1, while dstLane -1 uses the
            // target's lane 2.
            int laneIdx = context.dstLane;
            if (context.STarget.ActionTargetType != ActionTarget.Type.Lane)
                return new ActivationResult(ActivationResultType.Error, "invalid target type");

            if (laneIdx == -1)
                laneIdx = context.STarget.Lane;

            GUID baseCardGuid = ability.Values[effectIndex].EvaluateGuid(ref context);
            // The GUID taken from the ability's value is swapped for the variant that matches the
            // ability's own card before the card data is loaded.
            baseCardGuid = MTSingleton<CardDatabase>.Instance.GetMatchingCardDataVariant(baseCardGuid, ability.CardGuid);

            CardData summonedCardData = MTSingleton<CardDatabase>.Instance.GetCardData(baseCardGuid, "SummonEffect::Activate");

            // The message prints the GUID in hexadecimal.
            if (summonedCardData == null)
                return new ActivationResult(ActivationResultType.Error,
                    $"invalid card guid 0x{baseCardGuid.value:X}");

            int playerIdx = context.STarget.GetPlayerIdx(context.sgame);
            // The player index is checked through its team index before players[playerIdx] is
            // read.
            if (!context.sgame.teams.IsValidIdx(context.sgame.GetTeamIndex(playerIdx)))
                return new ActivationResult(ActivationResultType.Error,
                    "simulate SummonEffect: invalid target player index");

            SPlayer splayer = context.sgame.players[playerIdx];

            if (splayer == null)
                return new ActivationResult(ActivationResultType.Error,
                    "simulate SummonEffect: invalid target player");

            STeam steam = splayer.Team;

            if (steam == null)
                return new ActivationResult(ActivationResultType.Error,
                    "simulate SummonEffect: invalid target team");

            // The lane index is checked against this team's lanes only after the player and team
            // are known.
            if (!steam.lanes.IsValidIdx(laneIdx))
                return new ActivationResult(ActivationResultType.Error, $"invalid lane");

            switch (summonedCardData.type)
            {
                case CardType.Creature:
                    // Occupancy is checked on the resolved laneIdx.
                    // Unlike reanimation, any creature, even a dead one, blocks.
                    if (steam.GetCreatureFromLane(laneIdx) != null)
                        return new ActivationResult(ActivationResultType.Blocked,
                            "simulate SummonEffect: lane occupied with creature");
                    break;
                case CardType.LaneEnchantment:
                    // A lane's enchantment slot is checked on its own, so a creature does not
                    // block an enchantment summon, and an enchantment does not block a creature.
                    if (steam.GetEnchantmentFromLane(laneIdx) != null)
                        return new ActivationResult(ActivationResultType.Blocked,
                            "simulate SummonEffect: lane occupied with enchantment");
                    break;
                default:
                    // Types other than creature and lane enchantment fail here, before any state
                    // changes.
                    return new ActivationResult(ActivationResultType.Error, "Unhandled summon type.");
            }

            string error = null;
            ActivationResult result = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability,
                context.STarget);

            if (perform)
            {
                // The new card is owned by the target player, flagged Generated and created in the
                // InPlay zone.
                SCard summonedCard = new SCard(context.sgame, baseCardGuid, splayer.Index, TargetZone.InPlay,
                    CardFlags.Generated, false, true);
                // The card is made Unburnable and revealed to all players before any trigger sees
                // it.
                summonedCard.BurnState = BurnState.Unburnable;
                summonedCard.RevealAll(context.sgame);

                // PreEnterPlay gets the context's raw srcLane and dstLane, not the resolved
                // laneIdx.
                error = SAbilities.TriggerAbilities(new SActivationContext(context.sgame, summonedCard,
                    Trigger.PreEnterPlay, summonedCard, context.srcLane, context.dstLane));
                if (error != null)
                    return new ActivationResult(ActivationResultType.Error,
                        "simulate SummonEffect: invalid PreEnterPlay TriggerAbilities action: " + error);

                // Draining the queue settles PreEnterPlay reactions before the card is placed; an
                // error here returns before any presentation or placement happens.
                error = GameSimulator.ProcessTriggerQueue(context.sgame);
                if (error != null)
                    return new ActivationResult(ActivationResultType.Error, error);

                summonedCard.InitializeAbilityRevealForCreatureSummon(context.sgame);

                // This instance IID is separate from the card's Iid; it is used for the
                // presentation block and for the creature or enchantment that is placed.
                IID summonedInstanceIid = context.sgame.GenerateIID();

                using (Presentation presentation = Presentation.Build(context.sgame, "SummonEffect"))
                {
                    if (presentation.IsActive)
                    {
                        // Values are read into locals now so that the deferred lambda uses the
                        // state at this point; the abilities are taken through Clone.
                        int playerIndex = splayer.Index;
                        int teamIndex = splayer.TeamIndex;
                        IID cardIid = summonedCard.Iid;
                        int owner = summonedCard.owner;
                        CardData newCardData = summonedCard.CardData;
                        BurnState burnState = summonedCard.BurnState;
                        CardFlags cardFlags = summonedCard.Flags;
                        uint revealed = summonedCard.revealed;
                        uint revealedStealth = summonedCard.revealedStealth;
                        SAbilities abilities = summonedCard.Abilities.Clone();
                        // The reveal icon shows only for a stealth card that is already revealed
                        // to the opposing team.
                        bool showRevealIcon = summonedCard.HasStealth &&
                                              SPlayer.IsRevealedToOpposingTeam(context.sgame, revealedStealth,
                                                  playerIndex);

                        // The new instance is blocked on all channels for one second while the
                        // card's own sequence runs.
                        presentation.Block(summonedInstanceIid, PresentationChannel.All, 0f, 1f);
                        presentation.Sequence(cardIid, 0f, () =>
                        {
                            Card card = Card.Instantiate(newCardData);
                            if (XDebug.Verify(card != null))
                            {
                                card.Init(cardIid, newCardData, burnState, owner, cardFlags, revealed,
                                    revealedStealth, showRevealIcon);
                                card.OverwriteAbilities(abilities);
                                card.SetState(CardState.InPlay);
                                // The view card is set up in the InPlay state but left inactive.
                                card.SetActive(false);

                                GameController.TrackCard(owner, playerIndex, card.Iid, card.CardGuid, card.BurnState,
                                    card.CardFlags, card.RevealedAndRevealedStealthFlags,
                                    CardTracker.TrackedZone.InPlay);

                                // The sound plays at the lane's position, or at Vector3.zero when
                                // the team or lane cannot be found.
                                Vector3 source = Vector3.zero;

                                Team team = GameController.GetTeam(teamIndex);
                                if (XDebug.Verify(team != null))
                                {
                                    Lane laneByIndex = team.GetLaneByIndex(laneIdx);
                                    if (XDebug.Verify(laneByIndex != null))
                                        source = laneByIndex.transform.position;
                                }

                                FxUtil.Play(card.CardDataOrStealthCardData.EnterSfx, playerIndex, source);
                            }
                        });
                    }
                    else
                    {
                        // Without active presentation, the card is tracked only while the game
                        // repopulates on reload.
                        if (context.sgame.IsPopulateOnReload)
                            GameController.TrackCard(summonedCard.owner, splayer.Index, summonedCard.Iid,
                                summonedCard.CardGuid, summonedCard.BurnState,
                                summonedCard.Flags, summonedCard.revealedStealth, CardTracker.TrackedZone.InPlay);
                    }


                    // Placement happens inside the same using block, and only SummonCreature
                    // receives the presentation; the type was already checked by the earlier
                    // switch.
                    switch (summonedCardData.type)
                    {
                        case CardType.Creature:
                            error = GameSimulator.SummonCreature(context.sgame, summonedInstanceIid, summonedCard,
                                splayer,
                                laneIdx,
                                presentation);
                            break;
                        case CardType.LaneEnchantment:
                            error = GameSimulator.EnchantLane(context.sgame, summonedInstanceIid, summonedCard, splayer,
                                laneIdx);
                            break;
                        default:
                            return new ActivationResult(ActivationResultType.Error,
                                "simulate SummonEffect: Unhandled summon type.");
                    }
                }
            }

            // A placement error, or the null error when perform is false, reaches this point; only
            // a non-null error is prefixed and set on the shared result.
            if (error != null)
            {
                error = "simulate SummonEffect: " + error;
                result.SetError(error);
            }

            return result;
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return InternalActivate(ref context, ability, effectIndex, true);
        }
    }
}
