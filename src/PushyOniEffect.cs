/*
 * A card effect that moves the creature standing in the actor's lane on the target lane's team
 * into the target lane. InternalActivate is shared: CanTarget runs it without performing, and
 * Activate performs it. Performing updates the team's lanes, fires Move triggers with the source
 * and destination lanes, and marks the creature MovedThisTurn. In presentation games it also
 * queues a 0.75-second animation that repeats the move on the UI Player and Creature.
 */
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
    class PushyOniEffect : CardEffect {
        /// <summary>
        /// Targets a lane, on a team of any relation to the actor.
        /// </summary>
        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyRelation | TargetFlag.Lane;

        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling) {
            return InternalActivate(ref context, ability, false).Error == null;
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex) {
            return InternalActivate(ref context, ability, true);
        }

        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, bool perform) {
            SLaneEntity targetLane = context.STarget as SLaneEntity;
            if (targetLane == null) {
                return new ActivationResult(ActivationResultType.Error, "simulate PushyOni: invalid target");
            }

            // The team comes from the target lane, so the creature that moves belongs to that
            // team, which may be the opponent's.
            STeam team = context.sgame.GetTeam(targetLane.TeamIndex);
            if (team == null) {
                return new ActivationResult(ActivationResultType.Error, "simulate PushyOni: null team");
            }

            // The source lane is the actor's lane. For example, an actor in lane 1 targeting that
            // team's lane 3 moves the team's lane-1 creature into lane 3.
            int srcLane = context.sactor.Lane;
            SCreature actingCreature = team.GetCreatureFromLane(srcLane);
            // In both modes an empty source lane gives a Fizzled result before any stealth
            // handling.
            if (actingCreature == null) {
                // no dude to move
                return new ActivationResult(ActivationResultType.Fizzled);
            }

            // initialize and handle effect stealth

            ActivationResult result = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, perform);

            // if this is not just evaluation, apply it

            if (perform) {
                int dstLane = targetLane.Lane;

                // move creature

                team.RemoveCreatureFromLane(actingCreature);
                // The creature is removed first so it is never listed in two lanes.
                team.AddCreatureToLane(actingCreature, dstLane);

                // execute move triggers

                SAbilities.TriggerAbilities(new SActivationContext(context.sgame, actingCreature, Trigger.Move, actingCreature, srcLane, dstLane));

                // The flag is set after the Move triggers have run.
                actingCreature.MovedThisTurn = true;

                // present movement

                if (context.sgame.IsPresentation) {
                    using (Presentation presentation = Presentation.Build(context.sgame, "PushyOni.InternalActivate")) {
                        float duration = 0.75f;
                        IID targetLaneIid = targetLane.Iid;
                        IID creatureIid = actingCreature.Iid;
                        int playerIndex = actingCreature.GetPlayerIdx(context.sgame);

                        // Blocks the lane's Property channel at time zero, next to the creature's
                        // position and FX sequence.
                        presentation.Block(targetLaneIid, PresentationChannel.Property, 0.0f, 0.0f);
                        presentation.Sequence(creatureIid, PresentationChannel.Position | PresentationChannel.Fx, 0.0f, duration, () => {
                            // Each UI lookup is guarded; a bad player index or a missing player or
                            // creature skips the visual move without an error.
                            if (GameController.Instance.Players.IsValidIdx(playerIndex)) {
                                Player player = GameController.GetPlayer(playerIndex);
                                if (player != null) {
                                    Creature creature = GameController.Instance.TryGetObject<Creature>(creatureIid);
                                    if (creature != null) {
                                        player.RemoveCreatureFromLane(creature);
                                        player.AddCreatureToLane(creature, player.GetLaneByIndex(dstLane), creature.GetLaneLine(), true);
                                        creature.Flags |= SCreature.CreatureFlags.MovedThisTurn;
                                    }
                                }
                            }
                        });
                    }
                }
            }

            // Success is set in both modes, so a dry run that finds a creature to move reports
            // Success.
            result.Success = true;
            return result;
        }
    }
}
