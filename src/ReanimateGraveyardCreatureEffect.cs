/*
 * Moves a creature card from the target player's graveyard back into play as a new creature in a
 * lane. A shared check finds the player and team. It picks the first creature card in the
 * graveyard whose tags cover the ability's tags, and it rejects a lane that holds a living
 * creature. CanTarget and Activate both rely on that check. Activate then takes the card out of
 * the graveyard, runs and drains PreEnterPlay triggers, and checks the lane again before it builds
 * the SCreature. It may queue the client-side animation, then applies the secondary effect and
 * fires EnterPlay before it schedules FinalizeEnterPlay.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    internal class ReanimateGraveyardCreatureEffect : CardEffect
    {
        /// <summary>
        /// Only lanes are offered as targets; the target's player index decides whose graveyard and
        /// team are used.
        /// </summary>
        public override TargetFlagSet ValidTargetFlags => new TargetFlagSet(TargetFlag.Lane);

        /// <summary>
        /// A target is accepted when the shared check's result has no Error; the player and card it
        /// finds are thrown away here and looked up again by Activate.
        /// </summary>
        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex,
            bool evaluateForTriggerScheduling) =>
            canTargetInternal(context, ability, out SPlayer splayer, out SCard reanimateTarget).Error == null;

        /// <summary>
        /// Fills splayer and reanimateTarget as it goes, so a caller can get splayer set even when
        /// the result is a failure; reanimateTarget stays null unless a matching card was found.
        /// </summary>
        private ActivationResult canTargetInternal(SActivationContext context, SCardAbility ability,
            out SPlayer splayer,
            out SCard reanimateTarget)
        {
            reanimateTarget = null;
            splayer = context.sgame.GetPlayer(context.STarget.GetPlayerIdx(context.sgame));
            if (splayer == null)
                return new ActivationResult(ActivationResultType.Error,
                    "simulate ReanimateGraveyardCreature: invalid player");

            var steam = splayer.Team;
            if (steam == null)
                return new ActivationResult(ActivationResultType.Error,
                    "simulate ReanimateGraveyardCreature: invalid team");

            // Example: ability tags {A} match a creature tagged {A, B}, and null or empty ability
            // tags match any creature. The first match in Graveyard.Cards order wins and later
            // creatures are ignored.
            foreach (var card in splayer.Graveyard.Cards)
                if (card.CardData.type == CardType.Creature &&
                    ((ability.Data.abilityTags == null) || (ability.Data.abilityTags.Count == 0) ||
                     ability.Data.abilityTags.IsSubsetOf(card.Tags)))
                {
                    reanimateTarget = card;
                    break;
                }

            if (reanimateTarget == null)
                return new ActivationResult(ActivationResultType.NoTargets,
                    "simulate ReanimateGraveyardCreature: no last creature");

            // This check uses the raw target lane, and only a living creature blocks; a dead
            // creature still in the lane does not.
            var currentCreature = steam.GetCreatureFromLane(context.STarget.Lane);
            if ((currentCreature != null) && currentCreature.IsAlive)
                return new ActivationResult(ActivationResultType.Blocked,
                    "simulate ReanimateGraveyardCreature: lane already occupied");

            return new ActivationResult(ActivationResultType.Success, null);
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            SPlayer splayer;
            SCard reanimateTarget;
            // The targeting check runs again so that the graveyard, the tags and the lane are
            // judged on the state at resolution time.
            ActivationResult result = canTargetInternal(context, ability, out splayer, out reanimateTarget);
            if (result.Error != null)
                return result;

            if (reanimateTarget == null)
                return new ActivationResult(ActivationResultType.Error, "null card");

            SGame sgame = context.sgame;
            // The reveal/present result becomes the value returned; its Success is set only at the
            // end, once EnterPlay triggers raise no error.
            result = InitializeAndTryRevealStealthAndPresent(sgame, context.sactor, ability, context.STarget);

            // The card leaves the graveyard before PreEnterPlay triggers run, so those triggers
            // already find it gone.
            splayer.Graveyard.Remove(sgame, reanimateTarget);

            int laneIdx = context.STarget.Lane;
            // laneIdx goes into this context unresolved, so it may still be negative here.
            var error = SAbilities.TriggerAbilities(new SActivationContext(sgame, reanimateTarget,
                Trigger.PreEnterPlay, reanimateTarget, -1, laneIdx));
            if (error != null)
                return new ActivationResult(ActivationResultType.Error,
                    $"ReanimateGraveyardCreatureEffect: invalid PreEnterPlay TriggerAbilities action: {error}");

            // Draining the queue lets PreEnterPlay reactions finish before the creature is placed.
            error = GameSimulator.ProcessTriggerQueue(sgame);
            if (error != null)
                return new ActivationResult(ActivationResultType.Error, error);

            IID newIid = sgame.GenerateIID();

            // A negative lane falls back to the lane of the targeted creature; for example, lane
            // -1 on a creature whose PreviousOrCurrentLane is 1 gives lane 1. A target that is not
            // a creature fails.
            if (laneIdx < 0)
            {
                var originatingCreature = context.STarget as SCreature;
                if (originatingCreature == null)
                    return new ActivationResult(ActivationResultType.Error, "invalid lane");
                laneIdx = originatingCreature.PreviousOrCurrentLane;
            }

            var steam = splayer.Team;
            // The lane is checked again, as the PreEnterPlay triggers may have filled it.
            if (steam.GetCreatureFromLane(laneIdx) != null)
                return new ActivationResult(ActivationResultType.Blocked,
                    "ReanimateGraveyardCreatureEffect: lane occupied");

            // The creature gets a fresh IID but keeps the graveyard card as its card;
            // IsEnteringPlay is set before it is added to the lane.
            var screature = new SCreature(sgame, newIid, reanimateTarget, steam.TeamIndex);
            screature.IsEnteringPlay = true;
            splayer.CreaturesCreatedThisTurnCount++;
            steam.AddCreatureToLane(screature, laneIdx);

            if (sgame.IsPresentation)
            {
                // Every value the animation needs is read into locals now, so the deferred lambda
                // shows the state at this point and not whatever the simulation holds when it
                // runs.
                using (var presentation = new Presentation("Reanimiate"))
                {
                    int playerIndex = splayer.Index;
                    int teamIndex = steam.TeamIndex;
                    IID cardIid = reanimateTarget.Iid;
                    int owner = reanimateTarget.owner;
                    CardFlags cardFlags = reanimateTarget.Flags;
                    BurnState burnState = reanimateTarget.BurnState;
                    int line = screature.GetLaneLine();
                    int attack = screature.Attack;
                    int currHealth = screature.CurHealth;
                    int maxHealth = screature.MaxHealth;
                    IID laneIID = steam.GetLaneEntity(laneIdx).Iid;
                    // Only the flag bits inside PresentMask are passed to the view.
                    SCreature.CreatureFlags creatureFlags = screature.flags & SCreature.CreatureFlags.PresentMask;
                    Creature.PresentationFlag presentationFlags = screature.GetPresentationFlags(sgame);
                    ushort standardActions = screature.StandardActions;
                    ushort moveActions = screature.MoveActions;
                    float duration = 0.5f;

                    // The new creature is blocked on all channels for the 0.5 s duration and the
                    // lane's property channel is blocked too, while the sequence runs on the
                    // card's IID.
                    presentation.Block(newIid, PresentationChannel.All, 0f, duration);
                    presentation.Block(laneIID, PresentationChannel.Property);

                    presentation.Sequence(cardIid, 0f, () =>
                        {
                            Player player = GameController.GetPlayer(playerIndex);
                            if (!XDebug.Verify(player != null))
                                return;

                            // Each check quietly stops the animation when the view disagrees with
                            // the simulation, for example when the view lane is occupied or the
                            // card is not in the graveyard view.
                            if (!XDebug.Verify(player.Team.Lanes.GetCreature(laneIdx) == null))
                                return;

                            var card = SceneSingleton<GameController>.Instance.GetObject<Card>(cardIid);
                            if (!XDebug.Verify(card != null))
                                return;

                            if (!XDebug.Verify(player.Graveyard.TryRemove(card)))
                                return;

                            Creature creature = Creature.Instantiate();
                            if (!XDebug.Verify(creature != null))
                                return;

                            creature.Init(newIid, card, teamIndex, standardActions, moveActions, creatureFlags,
                                presentationFlags, attack, currHealth, maxHealth);
                            player.AddCreatureToLane(creature, player.Team.Lanes.Get(laneIdx), line, true);
                            creature.SetState(Creature.State.IdleInPlay);
                            creature.UpdateTargetableIfTargeting();

                            // A zoom-locked card keeps its current state instead of going idle.
                            if (!card.ZoomLocked)
                                card.GoIdleInPlay();
                            uint allPlayersRevealedFlags =
                                SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags;
                            GameController.TrackCard(owner, playerIndex, cardIid, card.CardGuid, burnState, cardFlags,
                                allPlayersRevealedFlags, CardTracker.TrackedZone.InPlay);
                        }
                    );
                }
            }
            else
            {
                // Without presentation, the card is tracked as InPlay only while the game
                // repopulates on reload.
                if (sgame.IsPopulateOnReload)
                    GameController.TrackCard(reanimateTarget.owner, splayer.Index, reanimateTarget.Iid,
                        reanimateTarget.CardGuid, reanimateTarget.BurnState, reanimateTarget.Flags,
                        reanimateTarget.revealedStealth,
                        CardTracker.TrackedZone.InPlay);
            }

            // The secondary effect runs as an EnterPlay activation that targets the new creature
            // and shares the caller's ValueStore; the updated store is written back so later
            // effects see it.
            var secondaryActContext = new SActivationContext(sgame, context.sactor, Trigger.EnterPlay, screature,
                context.ValueStore);
            ActivationResult secondaryResult = ApplySecondaryEffect(this, ref secondaryActContext, ability, effectIndex);
            if (secondaryResult.Error != null)
                return secondaryResult;

            context.ValueStore = secondaryActContext.ValueStore;

            // If the EnterPlay triggers report an error, the result carries it and
            // FinalizeEnterPlay is not scheduled.
            error = SAbilities.TriggerAbilities(new SActivationContext(sgame, screature, Trigger.EnterPlay, screature));
            if (error != null)
            {
                result.SetError(error);
            }
            else
            {
                sgame.Schedule(TriggerQueueNode.Type.FinalizeEnterPlay,
                    new SActivationContext(sgame, screature, TriggerSet.None, NullSEntity.Instance));
                result.Success = true;
            }

            return result;
        }
    }
}
