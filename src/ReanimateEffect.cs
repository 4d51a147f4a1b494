/*
 * A card effect that brings a dead creature back into a lane of the acting team as a new creature
 * instance. canTargetInternal checks the target: a dead creature that still has a card, is not
 * marked for banish, has none of the excluded tags and can be controlled by the acting player; the
 * destination lane must also be empty. Activate runs those checks again, removes the card from the
 * graveyard and the old creature, and runs PreEnterPlay triggers and the trigger queue before
 * checking the lane once more. It then places a creature under a fresh IID, mirrors this in
 * presentation, applies the secondary effect, fires EnterPlay and schedules FinalizeEnterPlay.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
    public class ReanimateEffect : CardEffect {
        public override TargetFlagSet ValidTargetFlags => new TargetFlagSet(TargetFlag.Lane);

        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling) {
            bool canTarget = false;
            // Every Reanimate entry in the ability is checked with its own index, and one passing
            // entry is enough; an ability with no Reanimate entry returns false.
            for (int i = 0; i < ability.Data.effects.Length; ++i) {
                if ((ability.Data.effects[i].effectType == CardEffect.Type.Reanimate) && (canTargetInternal(context, ability, i, out _).Error == null)) {
                    canTarget = true;
                }
            }
            return canTarget;
        }

        /// <summary>
        /// Returns Success or a typed failure. lane is set from context.dstLane, or -1 when there
        /// is no acting player, so Activate can reuse it.
        /// </summary>
        private ActivationResult canTargetInternal(SActivationContext context, SCardAbility ability, int effectIndex, out int lane) {

            // verify player

            SPlayer player = context.ActingPlayer;
            if (player == null) {
                lane = -1;
                return new ActivationResult(ActivationResultType.Error, "ReanimateEffect: null acting player");
            }

            // preload lane

            lane = context.dstLane;

            // verify target

            if (context.STarget.ActionTargetType == ActionTarget.Type.Creature) {
                // creature target

                // verify target lane

                if (lane < 0) {
                    // A negative dstLane means no destination lane was chosen.
                    return new ActivationResult(ActivationResultType.Error, "ReanimateEffect: target lane was invalid");
                }

                // verify target is a creature

                SCreature targetCreature = context.STarget as SCreature;
                if (!XDebug.Verify(targetCreature != null)) {
                    return new ActivationResult(ActivationResultType.Error, "ReanimateEffect: unable to resolve target to creature");
                }

                // verify the card still exists? and is dead and can be summoned

                if (!targetCreature.HasCard || targetCreature.IsMarkedForBanish) {
                    // A creature with no card or one marked for banish reports Destroyed rather
                    // than an Error; a living creature reports CantTarget below.
                    return new ActivationResult(ActivationResultType.Destroyed);
                }
                if (targetCreature.IsAlive) {
                    return new ActivationResult(ActivationResultType.CantTarget);
                }

                // verify tags

                if (ability.Data.effects[effectIndex].SecondaryAbility != null) {
                    // The secondary ability's tags act as exclusions: a card carrying any of them
                    // cannot be targeted. For example, tags {A} against card tags {A,B} give
                    // CantTarget.
                    HashSet<string> tags = ability.Data.effects[effectIndex].SecondaryAbility.abilityTags;
                    if (tags != null) {
                        HashSet<string> cardTags = targetCreature.SCard.Tags;
                        foreach (string tag in tags) {
                            // ReSharper disable once PossibleNullReferenceException
                            if (cardTags.Contains(tag)) {
                                return new ActivationResult(ActivationResultType.CantTarget);
                            }
                        }
                    }
                }

                // verify control

                if (!targetCreature.CanBeControlledBy(context.sgame, player.Index)) {
                    return new ActivationResult(ActivationResultType.CantTarget);
                }

                // validate lane

                SCreature occupant = context.Team.GetCreatureFromLane(lane);
                // An occupied destination lane on context.Team gives Blocked.
                if (occupant != null) {
                    return new ActivationResult(ActivationResultType.Blocked);
                }
            } else {
                // invalid target type

                return new ActivationResult(ActivationResultType.Error, "ReanimateEffect: invalid target type");
            }

            return new ActivationResult(ActivationResultType.Success);
        }

        /// <summary>
        /// Any check failure returns that result unchanged. Both Destroyed and Blocked are checked
        /// again before anything is changed.
        /// </summary>
        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex) {

            // re-validate target in case something changed (cards can shift lanes due to summons)

            ActivationResult canTargetResult = canTargetInternal(context, ability, effectIndex, out int lane);
            if (canTargetResult.Error != null) {
                return canTargetResult;
            }

            // get contextual

            SPlayer player = context.ActingPlayer;
            if (player == null) {
                return new ActivationResult(ActivationResultType.Error, "ReanimateEffect: null acting player");
            }
            STeam team = context.Team;

            SCreature creature = context.STarget as SCreature;
            if (creature == null) {
                return new ActivationResult(ActivationResultType.Error, "ReanimateEffect: target is null");
            }
            // Besides the checks made earlier, this also rejects a creature flagged Destroyed.
            if (!creature.HasCard || creature.Destroyed || creature.IsAlive || creature.IsMarkedForBanish) {
                if (context.sgame.IsPresentation) {
                    XDebug.Log("ReanimateEffect failed to activate on {0} because creature is destroyed ({1}) or alive ({2}).", creature, creature.Destroyed, creature.IsAlive);
                }
                return new ActivationResult(ActivationResultType.Destroyed);
            }
            SCard targetCard = creature.SCard;

            if (team.GetCreatureFromLane(lane) != null) {
                if (context.sgame.IsPresentation) {
                    XDebug.Log("ReanimateEffect failed to activate on {0} because lane is occupied by {1}.", creature, team.GetCreatureFromLane(lane));
                }
                return new ActivationResult(ActivationResultType.Blocked);
            }

            // initialize and handle effect stealth

            ActivationResult result = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, true);

            // remove card from graveyard and creature's iid from instanceIIDGenerator

            player.Graveyard.Remove(context.sgame, targetCard);
            creature.FinalizeRemoveCard(context.sgame);
            targetCard.RevealAll(context.sgame);

            // send card through pre-enter play

            string error = SAbilities.TriggerAbilities(new SActivationContext(context.sgame, targetCard, Ccg.Trigger.PreEnterPlay, targetCard, context.srcLane, context.dstLane));
            // PreEnterPlay triggers fire for the card itself and receive the context's source and
            // destination lanes.
            if (error != null) {
                return new ActivationResult(ActivationResultType.Error, "simulate reanimate effect: invalid PreEnterPlay TriggerAbilities action: " + error);
            }
            // The trigger queue is drained now, so PreEnterPlay effects resolve before the
            // creature is placed.
            error = GameSimulator.ProcessTriggerQueue(context.sgame, false);
            if (error != null) {
                return new ActivationResult(ActivationResultType.Error, error);
            }
            // If a trigger filled the lane, Blocked is returned after the card has already left
            // the graveyard and the old creature.
            if (team.GetCreatureFromLane(lane) != null) {
                if (context.sgame.IsPresentation) {
                    XDebug.Log("ReanimateEffect failed to activate on {0} because lane is occupied by {1}.", creature, team.GetCreatureFromLane(lane));
                }
                return new ActivationResult(ActivationResultType.Blocked);
            }

            // generate a new iid for the creature

            IID newIid = context.sgame.GenerateIID();

            // allocate and place creature

            SCreature sciprogCreature = new SCreature(context.sgame, newIid, targetCard, team.TeamIndex) {
                IsEnteringPlay = true
            };
            // The counter goes up once per reanimated creature, before it is placed.
            player.CreaturesCreatedThisTurnCount += 1;
            // The lane is checked again after the trigger queue runs, before it is used.
            team.AddCreatureToLane(sciprogCreature, lane);

            // present before, during, and after to allow for animation and/or instantiating objects that EnterPlay secondary abilities would expect

            if (context.sgame.IsPresentation) {
                using (Presentation presentation = new Presentation("Reanimiate")) {

                    // gather contextual before stuff gets removed

                    int playerIndex = player.Index;
                    int teamIndex = team.TeamIndex;
                    IID oldIid = creature.Iid;
                    IID cardIid = targetCard.Iid;
                    int creatureLane = lane;
                    int laneLine = sciprogCreature.GetLaneLine();

                    // store contextual now so that later actions will be consistent

                    int attack = sciprogCreature.Attack;
                    int curHealth = sciprogCreature.CurHealth;
                    int maxHealth = sciprogCreature.MaxHealth;
                    uint revealed = sciprogCreature.Revealed;
                    uint revealedStealth = sciprogCreature.RevealedStealth;
                    bool isRevealedToOpposingTeam = SPlayer.IsRevealedToOpposingTeam(context.sgame, revealedStealth, playerIndex);
                    SCreature.CreatureFlags flags = sciprogCreature.flags & SCreature.CreatureFlags.PresentMask;
                    Creature.PresentationFlag presentationFlags = sciprogCreature.GetPresentationFlags(context.sgame);
                    ushort standardActions = sciprogCreature.StandardActions;
                    ushort moveActions = sciprogCreature.MoveActions;

                    presentation.Sequence(newIid, 0.0f, () => {
                    });

                    // finalize things

                    presentation.Sequence(creature.Iid, 0.0f, () => {
                        // The UI mirror removes the card from the graveyard and finalizes the old
                        // creature if it still exists. It then creates a new Creature at the
                        // stored lane and line, using the snapshot values taken above.
                        Player localPlayer = GameController.GetPlayer(playerIndex);
                        if (!XDebug.Verify(localPlayer != null)) {
                            return;
                        }

                        Card card = GameController.Instance.GetObject<Card>(cardIid);
                        if (!XDebug.Verify(card != null)) {
                            return;
                        }

                        // remove it from the user's graveyard
                        localPlayer.Graveyard.TryRemove(card);

                        Creature oldCreature = GameController.Instance.TryGetObject<Creature>(oldIid);
                        if (oldCreature != null) {
                            oldCreature.FinalizeRemoveCard();
                        }

                        // UI placement is skipped when the UI lane already holds a creature.
                        if (!XDebug.Verify(localPlayer.Team.Lanes.GetCreature(creatureLane) == null)) {
                            return;
                        }
                        Creature newCreature = Creature.Instantiate();
                        if (!XDebug.Verify(newCreature != null)) {
                            return;
                        }

                        newCreature.Init(newIid, card, teamIndex, standardActions, moveActions, flags, presentationFlags, attack, curHealth, maxHealth);
                        localPlayer.AddCreatureToLane(newCreature, localPlayer.Team.Lanes.Get(creatureLane), laneLine, true);
                        newCreature.SetState(Creature.State.IdleInPlay);
                        newCreature.UpdateTargetableIfTargeting();
                        newCreature.SetReveal(revealed, revealedStealth, isRevealedToOpposingTeam);
                        // A zoom-locked card is not sent to its idle-in-play state.
                        if (!card.ZoomLocked) {
                            card.GoIdleInPlay(null);
                        }
                    });
                }
            }

            // apply on enter play effect
            // if we do this before we destroy the actor, then there's a bunch of effort that needs to be made in the reanimate method

            SActivationContext seffectContext = new SActivationContext(context.sgame, context.sactor, Ccg.Trigger.EnterPlay, sciprogCreature, context.ValueStore);
            // The secondary effect runs with EnterPlay as trigger and the new creature as target.
            // Its ValueStore is copied back so later steps see any values it stored.
            ActivationResult presult = ApplySecondaryEffect(this, ref seffectContext, ability, effectIndex);
            if (presult.Error != null) {
                return presult;
            }
            context.ValueStore = seffectContext.ValueStore;

            // enqueue trigger for SEnterPlay action, play SAbilities generatated FX with SEnterPlay so they don't interfere with FinalizeEnterPlay

            string err = SAbilities.TriggerAbilities(new SActivationContext(context.sgame, sciprogCreature, Ccg.Trigger.EnterPlay, sciprogCreature));
            // An EnterPlay trigger error is returned after the creature has already been placed.
            if (err != null) {
                return new ActivationResult(ActivationResultType.Error, err);
            }

            // schedule finalize enter play

            context.sgame.Schedule(TriggerQueueNode.Type.FinalizeEnterPlay, new SActivationContext(context.sgame, sciprogCreature, TriggerSet.None, NullSEntity.Instance));

            // Success is reported after scheduling. FinalizeEnterPlay is queued with no trigger
            // set and NullSEntity as its target.
            result.Success = true;
            return result;
        }
    }
}
