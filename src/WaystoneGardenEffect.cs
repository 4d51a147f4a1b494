/*
 * Card effect that moves a lane enchantment from the acting card's lane to the lane of a targeted
 * creature. CanTarget and Activate both go through InternalActivate, which runs the same checks
 * and, only when perform is true, moves the enchantment, fires its Move trigger and, in
 * presentation games, queues the visual move.
 */
namespace BrisaTec.Ccg
{
    using BrisaTec.Util;


    /// <summary>
    /// Move an enchantment lane
    /// </summary>
    internal class WaystoneGardenEffect : CardEffect
    {
        #region Implementation

        public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyRelation | TargetFlag.Creature; } }
        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
        {
            // Validation runs the full activation path with perform false, so the target is
            // acceptable when that path returns no error.
            return InternalActivate(ref context, ability, false).Error == null;
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return InternalActivate(ref context, ability, true);
        }

        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, bool perform)
        {
            if (context.STarget == null)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate WaystoneGarden: invalid target");
            }
            int dstLane = context.STarget.Lane;

            // Both the source and destination lanes are looked up on the target's team, not
            // necessarily the actor's.
            STeam team = context.sgame.GetTeam( context.STarget.GetTeamIndex(context.sgame) );
            if (team == null)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate WaystoneGarden: null team");
            }
            SLaneEntity dstLaneEntity = team.GetLaneEntity(dstLane);
            if (dstLaneEntity == null)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate WaystoneGarden: failed to get lane");
            }

            // The enchantment to move is the one in the actor's lane; with none there the effect
            // fizzles.
            int srcLaneIndex = context.sactor.Lane;
            SLaneEnchantment laneEnchantment = team.GetEnchantmentFromLane( srcLaneIndex );
            if ( laneEnchantment == null )
            {
                return new ActivationResult(ActivationResultType.Fizzled);
            }

            // An occupied destination fizzles, which also covers a target in the actor's own lane:
            // actor and target both in lane 1 find the enchantment already in lane 1.
            if (team.GetEnchantmentFromLane(dstLane) != null)
            {
                return new ActivationResult(ActivationResultType.Fizzled);
            }

            ActivationResult result = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, perform);
            if (perform)
            {
                // Removing before adding keeps the enchantment in exactly one lane.
                team.RemoveEnchantmentFromLane(laneEnchantment);
                team.AddEnchantmentToLane(laneEnchantment, dstLane);

                // Trigger movement
                SAbilities.TriggerAbilities(new SActivationContext(context.sgame, laneEnchantment, Trigger.Move, laneEnchantment, srcLaneIndex, dstLane));
                
                // The simulation state has already changed; this only schedules the matching
                // visuals.
                if (context.sgame.IsPresentation)
                {
                    using (Presentation presentation = Presentation.Build(context.sgame, "WaystoneGarden.InternalActivate"))
                    {
                        float moveDuration = 0.75f;

                        IID dstLaneIid = dstLaneEntity.Iid;
                        IID enchantmentIid = laneEnchantment.Iid;
                        int playerIndex = laneEnchantment.GetPlayerIdx(context.sgame);

                        presentation.Block(dstLaneIid, PresentationChannel.Property, 0, 0);
                        // The 0.75-second move looks up the owner and the enchantment object by id
                        // when it plays, and each lookup that comes back empty skips the visual
                        // move.
                        presentation.Sequence(enchantmentIid, PresentationChannel.Position | PresentationChannel.Fx, 0, moveDuration, () =>
                        {
                            if (GameController.Instance.Players.IsValidIdx(playerIndex))
                            {
                                Player owner = GameController.GetPlayer(playerIndex);
                                if (owner != null)
                                {
                                    LaneEnchantment enchantment = GameController.Instance.TryGetObject<LaneEnchantment>(enchantmentIid);
                                    if (enchantment != null)
                                    {
                                        owner.RemoveEnchantmentFromLane(enchantment);
                                        owner.AddEnchantmentToLane(enchantment, owner.GetLaneByIndex(dstLane));
                                    }
                                }
                            }
                        });
                    }
                }
            }

            // Success is set in both check and perform modes.
            result.Success = true;
            return result;
        }

        #endregion
    }
}
