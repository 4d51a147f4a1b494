/*
 * Takes control of enemy creatures for the acting player and moves each one into the same lane
 * index on the acting player's team. InternalActivate first checks the acting player and team.
 * Then, for each target, it checks that the target is a living creature in play and that the
 * matching lane on the new side exists and is empty. CanTarget runs this as a dry run. Activate
 * runs it for real, changing the controller and, in presentation games, queuing a lane-to-lane
 * animation.
 */
using System.Collections.Generic;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// change allegiance of enemy creature to your control
	/// </summary>
	public class BrainWashingEffect : CardEffect
	{
        public override TargetFlagSet ValidTargetFlags
		{
            get	{ return TargetFlagPreset.Enemy | TargetFlag.Creature; }
        }

        public override bool CanTarget( SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling )
        {
            // Requires Success as well as no error, so an empty target list, which leaves only
            // NoTargets set, makes the effect untargetable.
            ActivationResult result = InternalActivate( ref context, ability, 0, false );
            return result.Error == null && result.Success;
        }

        /// <summary>
        /// Each failure returns a fresh result at once and discards the stealth and success bits
        /// gathered so far. When performing, creatures handled in earlier iterations keep their new
        /// controller.
        /// </summary>
        ActivationResult InternalActivate( ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform )
		{
			SPlayer splayer = context.ActingPlayer;
			if ( splayer == null )
				return new ActivationResult( ActivationResultType.Error, "simulate BrainWashingEffect: invalid activating player" );

			STeam steam = splayer.Team;
			if ( steam == null )
				return new ActivationResult( ActivationResultType.Error, "simulate BrainWashingEffect: null team" );

            ActivationResult result = new ActivationResult( ActivationResultType.NoTargets, null );
            InitializeActivationResultStealth(ref result, context.sactor, ability);
			IEnumerable<ISEntity> targets = context.GetTargets();
			foreach( ISEntity target in targets )
			{
				SCreature screature = target as SCreature;
				if ( screature == null )
					return new ActivationResult( ActivationResultType.Error, "simulate BrainWashingEffect: invalid creature" );

				SPlayer newownerPlayer = splayer;
                SPlayer oldownerPlayer = context.sgame.GetPlayer(screature.GetPlayerIdx(context.sgame));
                STeam newownerTeam = newownerPlayer.Team;
				if( newownerTeam == null )
					return new ActivationResult( ActivationResultType.Error, "simulate BrainWashingEffect: null team" );

				// A creature that has left play or died returns Destroyed without an error;
				// CanTarget still treats this as untargetable because Success is not set.
				if( !screature.IsInPlay( context.sgame ) || !screature.IsAlive )
					return new ActivationResult( ActivationResultType.Destroyed, null );

				// The lane index is kept across the swap: an enemy creature in lane 2 can only
				// move if lane 2 exists on the new team and holds no creature.
				int laneIndex = screature.Lane;
				if ( !newownerTeam.lanes.IsValidIdx( laneIndex ) )
					return new ActivationResult( ActivationResultType.Error, "simulate BrainWashingEffect: invalid lane index" );

				if ( newownerTeam.GetCreatureFromLane( laneIndex ) != null )
					return new ActivationResult( ActivationResultType.Error, "simulate BrainWashingEffect: opposing lane must not have a creature in it" );

                // If we don't have any issues then the card effect has been revealed
                TryRevealStealthAndPresent( ref result, context.sgame, context.sactor, NullSEntity.Instance, null, perform );
                // Reveal is attempted for the activating actor and then for the creature itself.
                TryRevealStealthAndPresent( ref result, context.sgame, screature, NullSEntity.Instance, null, perform );
                if ( perform )
				{
                    // oldownerPlayer was looked up before this call, so it still refers to the
                    // previous controller when its index is read for the presentation.
                    screature.ChangeController( context.sgame, newownerPlayer, laneIndex );

                    if ( context.sgame.IsPresentation )
					{
                        IID creatureIid = screature.Iid;
                        int oldPlayerIndex = oldownerPlayer.Index;
                        int newPlayerIndex = newownerPlayer.index;
                        int newTeamIndex = context.sgame.GetTeamIndex( newPlayerIndex );

                        using ( Presentation pres = Presentation.Build( context.sgame, "BrainWashingEffect" ) )
                        {
                            float animTime = GlobalSingleton<GameDatabase>.Instance.uiData.CreatureBrainWashingTime;

                            IID newuwnerLaneIid = newownerTeam.GetLaneEntity( laneIndex ).Iid;
                            // Zero-length blocks on the Property channel of the lane entities are
                            // queued before the creature's own sequence.
                            pres.Block( newuwnerLaneIid, PresentationChannel.Property, 0, 0 );

                            IID oldOwnerLaneIid = steam.GetLaneEntity( laneIndex ).Iid;
                            pres.Block( oldOwnerLaneIid, PresentationChannel.Property, 0, 0 );

                            // Runs on every channel of the creature. The view removes the creature
                            // from the old player's lane, plays root motion to the new lane over
                            // CreatureBrainWashingTime, and then switches its team and lane.
                            pres.Sequence( creatureIid, PresentationChannel.All, 0, animTime, () =>
                            {
                                // get creature and players
                                Creature creature = SceneSingleton<GameController>.Instance.TryGetObject<Creature>( creatureIid );
                                Player oldOwnerPlayer = GameController.GetPlayer( oldPlayerIndex );
                                Player newOwnerPlayer = GameController.GetPlayer( newPlayerIndex );
                                if ( XDebug.Verify(  creature != null && newOwnerPlayer != null ) )     // ensure they exist
                                {
                                    // Find the new lane to animate the creature to
                                    Team newOwnerTeam = newOwnerPlayer.Team;
                                    if( XDebug.Verify(  newOwnerTeam != null ) ) // ensure it exists
                                    {
                                        Lane newownerLane = newOwnerTeam.GetLaneByIndex(laneIndex);

                                        if( XDebug.Verify(  newownerLane != null ) ) // ensure it exists
                                        {
                                            // Actually animate the creature over the new, updates the creature parent lane.
                                            oldOwnerPlayer.RemoveCreatureFromLane( creature );
                                            creature.PlayRootMotionToLane( newownerLane, animTime );
                                            creature.ChangeTeam( newTeamIndex, newownerLane );
                                        }
                                    }
                                }
                            } );
						}
					}
				}

                result.NoTargets = false;
				result.Success = true;
			}
            return result;
		}

		public override ActivationResult Activate( ref SActivationContext context, SCardAbility ability, int effectIndex )
		{
			return InternalActivate( ref context, ability, effectIndex, true );
		}
	}
}
