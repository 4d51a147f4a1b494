/*
 * Slides a target player's team's creatures, lane enchantments, or both toward one end of the
 * lanes, closing gaps, in the direction chosen by a CastingChoice value. CanTarget and Activate
 * share InternalActivate. With perform false, only the player and team checks and the stealth
 * initialization run, so targeting succeeds whenever those checks pass. With perform true, TryMove
 * relocates entities in the team state lane by lane and records each move. Move triggers fire and
 * creatures are flagged as moved only after every lane has been processed, and when presenting,
 * each recorded move is then replayed on the matching view objects.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    using static Trigger;
    using static XDebug;

    internal class MarchingOrdersEffect : CardEffect
    {
        /// <summary>
        /// One relocation already applied to the simulation, kept so triggers and animation can be
        /// replayed afterwards with both lane indexes.
        /// </summary>
        private struct MoveContext
        {
            public readonly IID Iid;
            public readonly int LaneSrc;
            public readonly int LaneDst;

            public MoveContext(IID iid, int laneSrc, int laneDst)
            {
                Iid = iid;
                LaneSrc = laneSrc;
                LaneDst = laneDst;
            }
        }

        private bool includeCreatures;
        private bool includeEnchantments;


        public MarchingOrdersEffect(bool includeCreatures, bool includeEnchantments)
        {
            this.includeCreatures = includeCreatures;
            this.includeEnchantments = includeEnchantments;
        }


        public override TargetFlagSet ValidTargetFlags
        {
            get { return TargetFlagPreset.AnyRelation | TargetFlag.Player; }
        }


        /// <summary>
        /// Runs the shared path without performing, so it returns true for any player target that
        /// has a team.
        /// </summary>
        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
        {
            return InternalActivate(ref context, ability, false).Error == null;
        }


        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, bool perform)
        {
            SPlayer targetPlayer = context.STarget as SPlayer;
            if(targetPlayer == null)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate MarchingOrders: invalid player");
            }

            var sTeam = targetPlayer.Team;
            if(sTeam == null)
            {
                return new ActivationResult(ActivationResultType.Error, $"simulate MarchingOrders: null team");
            }

            ActivationResult activationResult = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, perform);

            if (perform)
            {
                // Defaults to Right. Only an int stored in ValueStore under CastingChoice that is
                // a defined value equal to Left switches it; a non-int fails Verify and also keeps
                // Right.
                CastingChoice castingChoice = CastingChoice.Right;
                if (context.ValueStore != null && context.ValueStore.TryGetValue("CastingChoice", out var castingChoiceObject))
                {
                    if (XDebug.Verify(castingChoiceObject is int))
                    {
                        int castingChoiceIdx = (int)castingChoiceObject;
                        if (Enum.IsDefined(typeof(CastingChoice), castingChoiceObject) && castingChoiceIdx == (int)CastingChoice.Left)
                        {
                            castingChoice = CastingChoice.Left;
                        }
                    }
                }

                List<MoveContext> moves = new List<MoveContext>();
                targetPlayer.GetLaneIndexes(out var laneIdxMin, out var laneIdxMax);

                int laneStart, laneEnd, laneDir;
                // Right packs toward the highest lane index by scanning from max down to min; Left
                // packs toward the lowest by scanning upward.
                if (castingChoice == CastingChoice.Right)
                {
                    laneStart = laneIdxMax;
                    laneEnd = laneIdxMin;
                    laneDir = -1;
                }
                else
                {
                    laneStart = laneIdxMin;
                    laneEnd = laneIdxMax;
                    laneDir = 1;
                }


                // Separate destination cursors let creatures and enchantments pack independently,
                // each starting at the lane where the scan begins.
                int laneDstCreatures = laneStart;
                int laneDstEnchantments = laneStart;
                // The end test uses laneEnd + laneDir so both end lanes are visited in either
                // direction; for example, Right over lanes 0..3 visits 3, 2, 1, 0.
                for (int laneSrc = laneStart; laneSrc != laneEnd + laneDir; laneSrc += laneDir)
                {
                    // may double move if both creature and enchantment are allowed 

                    if (includeCreatures)
                    {
                        TryMove(laneSrc, ref laneDstCreatures, laneDir, moves,
                                sTeam.GetCreatureFromLane, sTeam.RemoveCreatureFromLane, sTeam.AddCreatureToLane);
                    }

                    if (includeEnchantments)
                    {
                        TryMove(laneSrc, ref laneDstEnchantments, laneDir, moves,
                                sTeam.GetEnchantmentFromLane, sTeam.RemoveEnchantmentFromLane, sTeam.AddEnchantmentToLane);
                    }
                }

                // Triggers run after all lanes are compacted, so each Move trigger sees the final
                // layout and gets the source and destination lanes from its record.
                foreach(var move in moves)
                {
                    var entitySrc = context.sgame.GetEntity(move.Iid);
                    SAbilities.TriggerAbilities(new SActivationContext(context.sgame, entitySrc, Trigger.Move, entitySrc, move.LaneSrc, move.LaneDst, null));

                    if (entitySrc.ActionTargetType == ActionTarget.Type.Creature)
                    {
                        var creature = entitySrc as SCreature;
                        if (creature != null)
                        {
                            creature.MovedThisTurn = true;
                        }
                    }
                }

                if (context.sgame.IsPresentation && moves.Count > 0)
                {
                    using (Presentation presentation = Presentation.Build(context.sgame,"MarchingOrders.InternalActivate"))
                    {
                        int   playerIndex   = targetPlayer.Index;
                        float moveAnimTime = 0.75f;
                        foreach (var move in moves)
                        {
                            // The entity now at the destination lane in the team state is blocked
                            // on the Property channel before the move animation is queued.
                            var targetIid = sTeam.GetLaneEntity(move.LaneDst).Iid;
                            presentation.Block(targetIid, PresentationChannel.Property, 0f, 0f);
                            presentation.Sequence(move.Iid, PresentationChannel.Position|PresentationChannel.Fx, 0f, moveAnimTime, () =>
                            {
                                if(GameController.Instance.Players.IsValidIdx(playerIndex))   // for exit game handling
                                {
                                    Player player = GameController.GetPlayer(playerIndex);
                                    if(player != null)
                                    {
                                        // The view is resolved by Iid when the callback runs and
                                        // may be a Creature or a LaneEnchantment; any other type
                                        // is left untouched.
                                        MonoBehaviour go = GameController.Instance.TryGetObject<MonoBehaviour>(move.Iid);

                                        Creature creature;
                                        if ((creature = go as Creature) != null)
                                        {
                                            player.RemoveCreatureFromLane(creature);
                                            // Re-adding keeps the creature's current lane line,
                                            // and the view also gets the MovedThisTurn flag that
                                            // the simulation set.
                                            player.AddCreatureToLane(creature, player.GetLaneByIndex(move.LaneDst), creature.GetLaneLine(), true);
                                            creature.Flags |= SCreature.CreatureFlags.MovedThisTurn;
                                        }
                                        else
                                        {
                                            LaneEnchantment laneEnchantment;
                                            if ((laneEnchantment = go as LaneEnchantment) != null)
                                            {
                                                player.RemoveEnchantmentFromLane(laneEnchantment);
                                                player.AddEnchantmentToLane(laneEnchantment, player.GetLaneByIndex(move.LaneDst));
                                                // The enchantment's art is set up again for its new
                                                // lane.
                                                laneEnchantment.SetupArt(laneEnchantment.CardData, player.GetLaneByIndex(move.LaneDst));
                                            }
                                        }
                                    }
                                }
                            });
                        }
                    }
                }
            }

            activationResult.Success = true;
            return activationResult;
        }


        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return InternalActivate(ref context, ability, true);
        }


        /// <summary>
        /// Moves the entity in laneSrc to laneDst if laneDst is empty, then advances laneDst one
        /// step whenever laneSrc held an entity, moved or not. Example, Right over lanes 0..3 with
        /// creatures in 3 and 1: at src 3 the destination 3 holds that creature, so nothing moves
        /// and dst becomes 2; src 2 is empty; at src 1 dst 2 is empty, so the creature moves from 1
        /// to 2 and dst becomes 1.
        /// </summary>
        private void TryMove<TSEntity>(int laneSrc, ref int laneDst, int dir, List<MoveContext> moves,
                                       Func<int, TSEntity> getFromLane, Action<TSEntity> removeFromLane, Action<TSEntity, int> addToLane) where TSEntity : ISEntity
        {
            TSEntity entity = getFromLane(laneSrc);
            if (entity != null)
            {
                // When laneDst equals laneSrc this finds the entity itself, so an entity already
                // in place is neither moved nor recorded.
                if (getFromLane(laneDst) == null)
                {
                    removeFromLane(entity);
                    addToLane(entity, laneDst);
                    moves.Add(new MoveContext(entity.Iid, laneSrc, laneDst));
                }
                laneDst += dir;
            }
        }
    }
}
