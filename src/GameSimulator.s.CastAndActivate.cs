using System;
using System.Collections.Generic;

using BrisaTec.Util;
using System.Diagnostics;
using UnityEngine;

using DCode = BrisaTec.Util.DeserializationException.Code;
using Debug = BrisaTec.XDebug;
using Object = UnityEngine.Object;

namespace BrisaTec.Ccg
{
	public partial class GameSimulator
	{
		/// <summary>
		/// Validates and then applies casting an artifact from hand into one of the caster's player
		/// modifier slots. All checks come before the first mutation. Returns null on success or an
		/// error string.
		/// </summary>
		private static string ApplyCastArtifactCommon( SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction )
		{
			if ( splayer == null )
				return "invalid CastArtifact action: invalid acting player";

			var scardToCast = GetTargetCard( splayer, action.actor, allowNoReference:true );
			if ( scardToCast == null )
				return "invalid CastArtifact action: invalid card";

			if ( ( scardToCast.CardData.type != CardType.Artifact ) )
				return "invalid CastArtifact action: card is not a spell";

			if ( splayer.GetIndexInHand( scardToCast ) < 0 )
			{
				Debug.Log( "Error: invalid CastArtifact action: card [{0}] is not in hand. GameId={1}", scardToCast.Name, sgame.GameId );
				return "invalid CastArtifact action: card is not in hand";
			}

			if ( !splayer.CanPayCastingCost( scardToCast ) )
				return "invalid CastArtifact action: cannot cast card";

			// resolve the target
			var targetEntities = GetEntitiesFromActionTargets( sgame, action.targets );
			if ( targetEntities == null )
				return "invalid CastArtifact action: couldn't resolve target";
			if ( targetEntities.Length != 1 )
				return "invalid CastArtifact action: expected single target";

			var targetSlot = targetEntities[0] as SPlayerModifierSlot;
			if ( targetSlot == null )
				return "invalid CastArtifact action: expected player modifier slot target";

			// The slot must belong to the caster. An artifact cannot be cast into an opponent's
			// slot.
			if ( targetSlot.GetPlayerIdx( sgame ) != splayer.GetPlayerIdx( sgame ) )
				return "invalid CastArtifact action: target slot not owned by casting player";

			// we've checked everything, lets start mutating
			var slotIndex = targetSlot.SlotIndex;

			// confirm the card is cast; reveal card
			splayer.TryRemoveCardFromHand( scardToCast );

			scardToCast.RevealCardFaceToAllAndStealthToTeam( sgame );

			// pay cost
			var actCont = new SActivationContext( sgame, scardToCast, Trigger.PlayCard, targetEntities, null );
			// Paying happens after the card leaves hand and is revealed. Only PlayCard triggers
			// fire next, and the normal trigger queue runs later, once the modifier is in its
			// slot.
			splayer.PayCastingCost( sgame, scardToCast, ref actCont );

			// Just exec PlayerCast Triggers.  We can_t use the default QueueTriggers, as we can't cause responses (which the default queue does before our normal event run)
			SAbilities.TriggerAbilities( actCont );

			// if we're overriding an existing artifact, do that now
			var overridenPlayerModifier = splayer.GetPlayerModifier( slotIndex );

			// These flags and the destroyed list are set during mutation and read again when
			// scheduling the presentation, so the cast animation shows either a stack replacement
			// or a destroy-then-add.
			bool bIsReplacingStackingArtifact = false;
			bool bDestroyByAlly = false;
			SPlayerModifier replacementModifier = null;
			List<SPlayerModifier.PlayerModifierToDestroy> destroyedModifiers = null;

			if ( overridenPlayerModifier != null )
			{
				// Check to see if this is a stacking artifact and we are stacking a copy of it.
				var overridenAbilities = overridenPlayerModifier.Abilities;
				var overridenEffectFlags = overridenAbilities.GetEffectFlags( overridenPlayerModifier.CardData );
				// A stacking artifact is replaced in place only when the incoming card has the
				// same base card. Any other card destroys the occupant and takes an open slot.
				bIsReplacingStackingArtifact = overridenEffectFlags.HasFlags( CardEffectFlag.StackingArtifact )
					&& overridenPlayerModifier != null && overridenPlayerModifier.BaseGuid == CardDatabase.Instance.GetBaseCard( scardToCast.CardGuid );

				if ( bIsReplacingStackingArtifact )
				{
					// We are replacing this stacking artifact with another...
					// The visuals for this don't currently exist, so just have it re-awaken visually

					// make a replacement modifier
					replacementModifier = new SPlayerModifier( sgame, scardToCast, slotIndex );

					// grab the subentity state from the overridden modifier
					replacementModifier.SubEntity = overridenPlayerModifier;

					// null it out before assigning so the events won't have wrong references (the overridden modifier will get destroyed)
					splayer.PlayerModifiers[ slotIndex ] = null;

					// carry over whether this modifier has an action
					replacementModifier.HasAction = overridenPlayerModifier.HasAction;

					// add it to the slot
					splayer.SetPlayerModifier( sgame, replacementModifier, slotIndex );
				}
				else
				{
					// destroy the modifier
					bDestroyByAlly = overridenPlayerModifier.ActionTargetType != ActionTarget.Type.PlayerModifier;

					// Destroying the old modifier can move things around, so the slot index is
					// fetched again afterwards instead of reusing the targeted one.
					string res = SimulateDestroyPlayerModifier( sgame, overridenPlayerModifier, bDestroyByAlly, true, ref destroyedModifiers );
					if ( res != null )
						return res;

					// grab an empty slot
					slotIndex = splayer.GetOpenPlayerModifierSlotIndex();
					// A slot must be open here because the overridden modifier was just destroyed.
					// The card has already left hand and the cost is paid, so this failure path
					// returns with those changes in place.
					if ( !Debug.Verify( slotIndex >= 0 ) )
						return "Failed to find empty modifier slot";
				}
			}

			// make the parent modifier
			if ( replacementModifier == null )
			{
				replacementModifier = new SPlayerModifier( sgame, scardToCast, slotIndex );
				splayer.SetPlayerModifier( sgame, replacementModifier, slotIndex );
			}

			// SEQUENCE: Artifact cast
			if ( sgame.IsPresentation && presentation.IsActive )
			{
				// Values are copied into locals because the lambdas run later on playback, when
				// the simulated card may already have moved zones or changed its reveal state.
				var iidCardToCast = scardToCast.Iid;
				int playerIndex = splayer.Index;

				uint revealed = scardToCast.revealed;
				uint revealedStealth = scardToCast.revealedStealth;

				// Local UI actions skip the show-cast time because the local player already sees
				// the card. With ShowCastArtifactTime 1.0 and PlayCardAnimateTime 0.5, a remote
				// cast takes 1.0 + 0.5 * 2 = 2.0 seconds and a local one takes 1.0 second.
				var visualAnimationTime = ( isLocalUIAction ? 0f : GameDatabase.Instance.uiData.ShowCastArtifactTime ) + GameDatabase.Instance.uiData.PlayCardAnimateTime * 2f;
				if ( !isLocalUIAction )
				{
					presentation.Block( splayer.Iid, PresentationChannel.FocusCard, GameDatabase.Instance.uiData.PlayCardAnimateTime, GameDatabase.Instance.uiData.ShowCastArtifactTime );
				}

				presentation.Sequence( iidCardToCast, PresentationChannel.All, 0f, visualAnimationTime,
					() =>
					{
						if ( Debug.Verify( SceneSingleton<GameController>.Instance.Players.IsValidIdx( playerIndex ) ) )
						{
							Player player = GameController.GetPlayer( playerIndex );
							Card card = SceneSingleton<GameController>.Instance.GetObject<Card>( iidCardToCast );
							if ( Debug.Verify( player != null ) && Debug.Verify( card != null ) )
							{
								card.PrepareToCastOrBurn();

								player.Hand.Remove( card );
								card.SetReveal( revealed, revealedStealth, false );

								var waitTime = card.CastArtifact( player, slotIndex, isLocalUIAction );
								// The duration scheduled above is set here beforehand, so the
								// card's own animation time must match it or later sequences on
								// this timeline would overlap or leave gaps.
								Debug.Verify( waitTime == visualAnimationTime );
							}
						}
					} );
				// This advances the presentation clock so later sequences queue after the cast
				// animation.
				presentation.UpdateTimeToCurrent( 0f );

				// Bam! Artifact cast;
				if ( overridenPlayerModifier != null && !bIsReplacingStackingArtifact )
				{
					PlayerModifier.SequenceDestroyPlayerModifier( sgame, playerIndex, destroyedModifiers, bDestroyByAlly, presentation, true );
				}

				// Add the new player modifier for the Artifact being played
				PlayerModifier.SequenceAddPlayerModifier( replacementModifier.Iid, iidCardToCast, splayer, slotIndex, presentation );

				// A zero-length sequence on the modifier's Iid merges with the add-modifier
				// sequence above, so the awaken effect plays at the moment the modifier appears.
				presentation.Sequence( replacementModifier.Iid, 0f, //<< new sequence with 0 length, will merge with above
					() =>
					{
						Card card = SceneSingleton<GameController>.Instance.GetObject<Card>( iidCardToCast );
						PlayerModifier pm = SceneSingleton<GameController>.Instance.GetObject<PlayerModifier>( replacementModifier.Iid );

						if ( Debug.Verify( card != null ) && Debug.Verify( pm != null ) )
						{
							FxUtil.Play( card.CardData.AwakenFx, playerIndex, Vector3.zero );
						}
					} );
				presentation.UpdateTimeToCurrent( 0f );
			}
			else if ( sgame.IsPopulateOnReload )
			{
				// While repopulating on reload there is no animation, but the tracker still has to
				// record the card as in play.
				GameController.TrackCard( scardToCast.owner, splayer.Index, scardToCast.Iid, scardToCast.CardGuid, scardToCast.BurnState, scardToCast.Flags, scardToCast.revealedStealth, CardTracker.TrackedZone.InPlay );
			}

			// Any action that changes the board cancels a pending soft end of turn.
			cancelSoftEndTurn( sgame, splayer, presentation );

			// do normal event triggers
			string activateErr = ProcessTriggerQueue( sgame, false );
			if ( activateErr != null )
				return activateErr;

			//notify script of play card
			ScenarioScript.FireEvent( GameScriptContext.PlayCard( sgame, splayer, scardToCast, presentation ) );
			return null;
		}

		private static string ApplyCastSpellAction( SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction )
		{
			SPlayer splayer = GetActingPlayerAndCheckTurn( sgame, action );
			if ( splayer == null )
				return "invalid CastSpell action: invalid acting player";

			return ApplyCastSpellActionCommon( sgame, splayer, action, presentation, isLocalUIAction );
		}

		/// <summary>
		/// Used for out-of-turn casts, so the turn check is skipped here, unlike in
		/// ApplyCastSpellAction.
		/// </summary>
		public static string ApplyCastSpellOutOfTurn( SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction )
		{
			if ( splayer == null )
				return "invalid CastSpellOutOfTurn action: invalid acting player";

			return ApplyCastSpellActionCommon( sgame, splayer, action, presentation, isLocalUIAction );
		}

		/// <summary>
		/// Shared path for in-turn and out-of-turn spell or item casts. It resolves all targets,
		/// pays, removes the card from hand, fires its abilities and then banishes it or sends it
		/// to the graveyard.
		/// </summary>
		private static string ApplyCastSpellActionCommon( SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction )
		{
			if ( splayer == null )
				return "invalid CastSpell action: invalid acting player";

			// resolve the spell
			var scardToCast = GetTargetCard( splayer, action.actor, allowNoReference: true );
			if ( scardToCast == null )
				return "invalid CastSpell action: invalid card";

			if ( ( scardToCast.CardData.type != CardType.Spell ) && ( scardToCast.CardData.type != CardType.Item ) )
				return "invalid CastSpell action: card is not a spell";

			if ( splayer.GetIndexInHand( scardToCast ) < 0 )
			{
				Debug.Log( "Error: invalid CastSpell action: card [{0}] is not in hand. GameId={1}", scardToCast.Name, sgame.GameId );
				return "invalid CastSpell action: card is not in hand";
			}

			if ( !splayer.CanPayCastingCost( scardToCast ) )
				return "invalid CastSpell action: cannot cast card";

			// resolve all the targets
			var targets = GetEntitiesFromActionTargets( sgame, action.targets );
			// Every requested target has to resolve. A count mismatch means some target no longer
			// exists.
			if ( targets == null || ( targets.Length != action.targets.Length ) )
				return "invalid CastSpell action: couldn't resolve target";

			// get the trigger for this card's spell
			Trigger castSpellTrigger;
			if ( !scardToCast.CardData.TryGetCastSpellOrItemTrigger( out castSpellTrigger ) )
				return "invalid CastSpell action: cound't get trigger";

			scardToCast.RevealCardFaceAll( sgame );

			// create the activation context
			var triggers = new TriggerSet( Trigger.PlayCard, castSpellTrigger );
			var actCont = new SActivationContext( sgame, scardToCast, triggers, targets, null );

			//Semantic packet: by passing actCont into CopyActionValueStoreToContext, we enable persistant semantic packet state on blink/blinks.
			CopyActionValueStoreToContext( action, ref actCont );

			// copy modal choice value from Action to ActivationContext if it exists
			int modalChoice;
			// An explicit CastingChoice value takes precedence over value0. A value0 of zero
			// counts as no modal choice and leaves the store without the key.
			if ( action.TryGetValue( "CastingChoice", out modalChoice ) )
				actCont.GetOrCreateValueStore()[ "CastingChoice" ] = modalChoice;
			else if ( action.value0 != 0 )
				actCont.GetOrCreateValueStore()[ "CastingChoice" ] = action.value0;

			// pay the cost, carrying over variable costs to this activation context as necessary
			splayer.PayCastingCost( sgame, scardToCast, ref actCont );

			// TriggerAbilities counts the abilities it fires here. A spell that fires none counts
			// as a failed cast.
			int Activated = 0;

			// Remove the card from the hand early to make sure it gets sent to grave and not dumped back to deck for digits proc (v11.05 push)
			// note this can't be before 'paying the cost' as that could causes a deck dump and risk random swapping of the card with the digits.
			splayer.TryRemoveCardFromHand( scardToCast );

			// execute the spell!
			string activationResult = SAbilities.TriggerAbilities( actCont, ref Activated );

			if ( activationResult != null )
				return "invalid CastSpell action: " + activationResult;

			// if no abilities were activated, we want to fail castspell activation
			if ( Activated == 0 )
				return "invalid CastSpell action: no abilities activated";

			cancelSoftEndTurn( sgame, splayer, presentation );

			// SEQUENCE: Spell cast
			if ( presentation.IsActive )
			{
				presentation.DebugDesc = "ApplyCastSpellAction";
				int currentPlayer = splayer.Index;
				IID cardIid = scardToCast.Iid;
				CardData data = scardToCast.CardData;
				var revealed = scardToCast.revealed;
				var revealedStealth = scardToCast.revealedStealth;

				// Don't block focus for local UI actions: we want the card to render in player's hand as it re-balloons into hand
				// to shrink; the card presentation code will re-follow the hand when tweening is done.
				if ( !isLocalUIAction )
				{
					// These fixed 0.6 and 1.3 second focus blocks keep other focus-card
					// presentation from playing over a remote player's cast.
					presentation.Block( splayer.Iid, PresentationChannel.FocusCard, 0.6f, 1.3f );
				}

				float playCardAnimateTime = GameDatabase.Instance.uiData.PlayCardAnimateTime;

				// Cast spell.
				presentation.Sequence( cardIid, PresentationChannel.Position, 0f, playCardAnimateTime,
					() =>
					{
						Player player = GameController.GetPlayer( currentPlayer );
						Card card = SceneSingleton<GameController>.Instance.GetObject<Card>( cardIid );
						if ( Debug.Verify( player != null && card != null ) )
						{
							card.SetData( data );
							card.PrepareToCastOrBurn();
							player.Hand.Remove( card );
							card.SetReveal( revealed, revealedStealth, false );
							card.CastSpell( player, targets, isLocalUIAction );
						}
					} );
				presentation.UpdateTimeToCurrent( 0f );
			}

			// do normal event triggers
			string activateErr = ProcessTriggerQueue( sgame, false );
			if ( activateErr != null )
				return activateErr;

			presentation.MergeChildren();

			// if, after all abilities have resolved, the entity is still in the game delete it
			// the other option is that it got back into the player hand for some reason
			// also if it has a parent entity this is a sub-card that will be dealt with previously in the code
			if ( ( sgame.GetEntity( scardToCast.Iid ) != null ) && !scardToCast.ParentEntityIid.IsValid )
			{
				// Banish-after-use and ephemeral cards leave the game entirely. Zone and entity
				// removal happen for the simulation even when nothing is animated.
				if ( scardToCast.BanishAfterUse || scardToCast.IsEphemeral )
				{
					if ( presentation.IsActive )
					{
						int playerIndex = splayer.Index;
						GUID scardGuid = scardToCast.Guid;
						IID scardIid = scardToCast.Iid;
						int owner = scardToCast.owner;
						BurnState scardBurnState = scardToCast.BurnState;
						CardFlags scardFlags = scardToCast.Flags;
						uint scardRevealed = scardToCast.revealedStealth;
						float animLength = GameDatabase.Instance.uiData.CardBanishTime;
						presentation.Sequence( scardToCast.Iid, PresentationChannel.All, 0f, animLength,
							() =>
							{
								Card card = SceneSingleton<GameController>.Instance.GetObject<Card>( scardIid );
								if ( Debug.Verify( card != null ) )
								{
									card.BanishFromGame();
								}

								GameController.TrackCard( owner, playerIndex, scardIid, scardGuid, scardBurnState, scardFlags, scardRevealed, CardTracker.TrackedZone.Banished );

							} );
					}
					else if ( sgame.IsPopulateOnReload )
					{
						GameController.TrackCard( scardToCast.owner, splayer.Index, scardToCast.Iid, scardToCast.CardGuid, scardToCast.BurnState, scardToCast.Flags, scardToCast.revealedStealth, CardTracker.TrackedZone.Banished );
					}

					scardToCast.Zone = TargetZone.Banished;
					sgame.RemoveEntity( scardToCast.Iid );
				}
				else
				{
					// cards are either removed from the game when played, or sent to the graveyard.
					// the case of returning a card to hand should have been handled above when we check for !Alive
					splayer.SendCardToGraveyard( sgame, scardToCast );

					if ( presentation.IsActive )
					{
						int currentPlayer = splayer.Index;
						IID cardIid = scardToCast.Iid;
						float graveyardAnimDuration = GameDatabase.Instance.uiData.GraveyardAddTimeSec;
						// The abilities are cloned now, so the graveyard card shows the state at
						// the time of the cast, not later changes.
						var abilities = scardToCast.Abilities.Clone();

						// send to graveyard
						presentation.Sequence( splayer.Iid, PresentationChannel.Graveyard, 0f, graveyardAnimDuration,
							() =>
							{
								Player player = GameController.GetPlayer( currentPlayer );
								Card card = SceneSingleton<GameController>.Instance.GetObject<Card>( cardIid );
								if ( Debug.Verify( player != null && card != null ) )
								{
									card.OverwriteAbilities( abilities );
									card.SendToGraveyard();
								}
							} );
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Routes an ActivateAbility action by actor type. Artifact and brand actors share the
		/// player modifier path but must have the matching card type. The power comes from the
		/// player, not from a lookup of the actor.
		/// </summary>
		private static string ApplyActivateAbilityAction( SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction )
		{
			SPlayer splayer = GetActingPlayerAndCheckTurn( sgame, action );
			if ( splayer == null )
				return "invalid ActivateAbility: invalid acting player";

			switch ( action.actor.type )
			{
				case ActionTarget.Type.Creature:
					{
						SCreature screature = GetTargetCreature( splayer, action.actor );
						if ( screature == null )
							return "invalid ActivateAbility: creature actor not found";

						return ApplyActivateCreatureAbilityAction( sgame, splayer, screature, action, presentation, isLocalUIAction );
					}
				case ActionTarget.Type.PlayerModifier:
					{
						SPlayerModifier smodifier = GetTargetPlayerModifier( splayer, action.actor );
						if ( ( smodifier == null ) || ( smodifier.CardData.type != CardType.Artifact ) )
							return "invalid ActivateAbility: artifact actor not found or invalid";

						return ApplyActivatePlayerModifierAbilityAction( sgame, splayer, smodifier, action, presentation, isLocalUIAction );
					}
				case ActionTarget.Type.Brand:
					{
						SPlayerModifier smodifier = GetTargetBrand( splayer, action.actor );
						if ( ( smodifier == null ) || ( smodifier.CardData.type != CardType.Brand ) )
							return "invalid ActivateAbility: brand actor not found or invalid";

						return ApplyActivatePlayerModifierAbilityAction( sgame, splayer, smodifier, action, presentation, isLocalUIAction );
					}
				case ActionTarget.Type.Power:
					{
						SRelic srelic = splayer.Power;
						if ( srelic == null )
							return "invalid ActivateAbility: power actor not found";

						return ApplyActivateRelicAbilityAction( sgame, splayer, srelic, action, presentation, isLocalUIAction );
					}
			}

			return "invalid ActivateAbility: invalid actor type";
		}

		/// <summary>
		/// Valid only while the game waits on a targeted ability, and only for that phase's actor.
		/// If the actor is no longer an entity, a source is rebuilt from the phase state.
		/// </summary>
		private static string ApplyActivateTriggeredAbilityAction( SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction, ISEntity sactor )
		{
			SPlayer splayer = GetActingPlayerAndCheckTurn( sgame, action );
			if ( splayer == null )
				return "invalid ActivateTriggeredAbility: invalid acting player";

			if ( sgame.GamePhase != GamePhaseT.ActivateTargetedAbility )
				return "invalid ActivateTriggeredAbility: invalid game phase";

			var patap = sgame.CurrentPhaseState as ActivateTargetedAbilityPhaseState;
			if ( patap == null )
				return "invalid ActivateTriggeredAbility: invalid game phase";

			if ( action.actor.iid != patap.actorIID )
				return "invalid ActivateTriggeredAbility: invalid actor";

			if ( sactor == null )
			{
				sactor = sgame.GetEntity( patap.actorIID );
				if ( sactor == null )
					sactor = patap.BuildUntypedSource();
			}

			// resolve the targets
			var targets = GetEntitiesFromActionTargets( sgame, action.targets );
			if ( targets == null || (targets.Length != action.targets.Length) )
				return "invalid ActivateTriggeredAbilityAction action: unable to resolve targets";

			// Apply the actual targeted effect
			return TriggeredTargetedAbilityEffect.ApplyAction( sgame, splayer, sactor, targets, action.value0, isLocalUIAction );
		}

		/// <summary>
		/// Activates an artifact or brand ability. Costs are checked for every triggered ability
		/// before any is paid.
		/// </summary>
		private static string ApplyActivatePlayerModifierAbilityAction( SGame sgame, SPlayer splayer, SPlayerModifier splayerModifier, GameAction action, Presentation presentation, bool isLocalUIAction )
		{
			//verify some things are there
			if ( splayerModifier == null )
				return "invalid ActivateAbility action: invalid splayer modifier";

			if ( !splayerModifier.CanActivate( sgame ) )
				return "invalid ActivateAbility action: player modifier cannot activate";

			// resolve the targets
			var targets = GetEntitiesFromActionTargets( sgame, action.targets );
			if ( targets == null || ( targets.Length != action.targets.Length ) )
				return "invalid ActivateAbility action: unable to resolve target";

			// get a list of the abilities that trigger on these targets
			var triggeredAbilities = new List<SCardAbility>( splayerModifier.GetAbilitiesTriggeredOnTargets( sgame, targets, Trigger.Activate ) );

			if ( triggeredAbilities == null || triggeredAbilities.Count == 0 )
				return "invalid ActivateAbility action: no modifier abilities activated";

			// make the activation context
			var actCont = new SActivationContext( sgame, splayerModifier, Trigger.Activate, targets, null );

			// copy modal choice value from Action to ActivationContext if it exists
			CopyActionValueStoreToContext( action, ref actCont );

			// check all ability costs first
			foreach ( SCardAbility ability in triggeredAbilities )
			{
				// Both player-side and modifier-side costs are checked for every ability before
				// paying, so a failure here leaves nothing partially paid.
				if ( !splayer.CanPayAbilityCost( splayerModifier, ability ) )
					return "invalid ActivateAbility action: cannot pay modifier player ability cost";
				if ( !splayerModifier.CanPayAbilityCost( ability ) )
					return "invalid ActivateAbility action: cannot pay modifier ability cost";
			}

			// Play the count opening animation
			if ( presentation.IsActive )
			{
				IID iid = splayerModifier.Iid;
				float animLength = GameDatabase.Instance.uiData.ArtifactActivateWindUpTime;
				presentation.Sequence( iid, PresentationChannel.Position, 0f, animLength,
					() =>
					{
						var entity = SceneSingleton<GameController>.Instance.GetObject<PlayerModifier>( iid );
						if ( entity != null )
							entity.BeginActivateAbilityTargeting( animLength, targets, isLocalUIAction );
					} );
			}

			// pay the costs and prepare to do the abilities
			foreach ( SCardAbility ability in triggeredAbilities )
			{
				// execute ability cost
				Debug.Verify( splayer.PayAbilityCost( sgame, splayerModifier, ability, ref actCont ) );
				Debug.Verify( splayerModifier.PayAbilityCost( ability, presentation ) );
			}

			// execute the ability!!
			int Activated = 0;
			string activationResult = SAbilities.TriggerAbilities( actCont, ref Activated );

			if ( activationResult != null )
				return "invalid ActivateAbility action: " + activationResult;

			// Play the count closing animation
			if ( presentation.IsActive )
			{
				IID iid = splayerModifier.Iid;

				// Remote activations with a targeting line wait one extra second before winding
				// down, so the line stays visible.
				float closingAnimationWait = ( !isLocalUIAction && splayerModifier.CardData.TargetingLine ) ? 1f : 0f;

				float animLength = GameDatabase.Instance.uiData.ArtifactActivateWindDownTime;
				presentation.Sequence( iid, PresentationChannel.Position, closingAnimationWait, animLength,
					() =>
					{
						var entity = SceneSingleton<GameController>.Instance.GetObject<PlayerModifier>( iid );
						if ( entity != null )
							entity.EndActivateAbilityTargeting( animLength );
					} );

			}

			cancelSoftEndTurn( sgame, splayer, presentation );

			return null;
		}


		/// <summary>
		/// Activates a power ability. The payment is made here, before TriggerAbilities, instead of
		/// inside trigger processing.
		/// </summary>
		private static string ApplyActivateRelicAbilityAction( SGame sgame, SPlayer splayer, SRelic srelic, GameAction action, Presentation presentation, bool isLocalUIAction )
		{
			if ( srelic == null )
				return "invalid ActivateAbility action: invalid relic";

			if ( !srelic.CanActivateAnyAbilities( sgame ) )
				return "invalid ActivateAbility action: srelic cannot activate";

			// resolve the targets
			var targets = GetEntitiesFromActionTargets( sgame, action.targets );
			if ( targets == null || ( targets.Length != action.targets.Length ) )
				return "invalid ActivateAbility action: unable to resolve target";

			var triggers = (TriggerSet)Trigger.Activate;

			// if this is a power, add the "UsePower" trigger
			if ( srelic.ActionTargetType == ActionTarget.Type.Power )
				triggers |= Trigger.UsePower;

			// make the activation context
			var actCont = new SActivationContext( sgame, srelic, triggers, targets, null );

			// if only targeting one thing, set the relation up
			if ( targets.Length == 1 )
				actCont.relation = sgame.GetRelation( srelic.GetPlayerIdx( sgame ), targets[ 0 ].GetPlayerIdx( sgame ) );

			// copy modal choice value from Action to ActivationContext if it exists
			CopyActionValueStoreToContext( action, ref actCont );

			// get a list of the abilities that trigger on these targets
			var triggeredAbilities = new List<SCardAbility>( srelic.GetAbilitiesTriggeredOnTargets( actCont ) );

			if ( triggeredAbilities == null || triggeredAbilities.Count == 0 )
				return "invalid ActivateAbility action: no modifier abilities activated";

			// verify that playing this is legal
			foreach ( SCardAbility ability in triggeredAbilities )
			{
				if ( !srelic.CanActivateAbility( sgame, ability ) )
					return "invalid ActivateAbility action: cannot activate ability";
			}

			// Play the count opening animation
			if ( presentation.IsActive )
			{
				int playerIdx = splayer.Index;
				IID iid = srelic.Iid;
				float animLength = GameDatabase.Instance.uiData.ArtifactActivateWindUpTime;
				presentation.Sequence( iid, PresentationChannel.Position, 0f, animLength,
					() =>
					{
						// crash bug repro 10/20; check player power is still non-null
						Player uiPlayer = GameController.GetPlayer( playerIdx );
						// The UI power may have changed by playback, so the code checks that it
						// still exists and has the same Iid before animating.
						if ( Debug.Verify( uiPlayer != null && uiPlayer.Power != null && uiPlayer.Power.Iid == iid ) )
							uiPlayer.Power.BeginActivateAbility( animLength, targets, isLocalUIAction );
					} );
			}

			//now do the things,  note we have to pull payment out of the process trigger as it is normally handled after the first targeting application
			foreach ( SCardAbility ability in triggeredAbilities )
			{
				// pay any ability specific costs
				if ( ability.IsTriggeredOnTarget( actCont ) )
					Debug.Verify( srelic.PayAbilityCost( ref actCont, ability, presentation ) );
			}

			// execute the ability!
			int Activated = 0;
			string activationResult = SAbilities.TriggerAbilities( actCont, ref Activated );
			if ( activationResult != null )
				return "invalid ActivateAbility action: " + activationResult;

			presentation.MergeChildren();

			// Play the count closing animation
			if ( presentation.IsActive )
			{
				IID iid = srelic.Iid;

				float closingAnimationWait = ( !isLocalUIAction && srelic.CardData.TargetingLine ) ? 1f : 0f;

				float animLength = GameDatabase.Instance.uiData.ArtifactActivateWindDownTime;
				presentation.Sequence( iid, PresentationChannel.Position, closingAnimationWait, animLength,
					() =>
					{
						// crash bug repro 10/20; check player power is still non-null
						Player uiPlayer = GameController.GetPlayer( splayer.Index );
						if ( Debug.Verify( uiPlayer != null && uiPlayer.Power != null && uiPlayer.Power.Iid == iid ) )
							uiPlayer.Power.EndActivateAbility( animLength );
					} );
			}

			cancelSoftEndTurn( sgame, splayer, presentation );

			return null;
		}
	}
}
