/*
 * Moves creatures, lane enchantments, player modifiers and loose cards back to their owner's hand
 * or into the owner's library, either as a dry run that only checks whether it would work or for
 * real. InternalActivate walks the context's targets and hands each one, by target type, to a
 * bounce helper. Objects in play are first taken out of play, and loose cards are first removed
 * from hand or graveyard. Every path then goes through sendCardToDestination, which picks
 * sendToHand or sendToLibrary. One ActivationResult is threaded by ref through all helpers, so
 * flags from every target accumulate in it, and presentation games also queue deferred view
 * actions that find cards by IID.
 */
using BrisaTec.Util;
using BrisaTec;
using System.Collections.Generic;
using System;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Bounce a creature, lane enchantment, player modifier, or card from play, hand, or graveyard to its owner's hand or library
    /// </summary>
    public class BounceEffect : CardEffect
    {
        //================================================================================
        // Member Variables
        //================================================================================
        #region Member Variables
        public enum Destination
        {
            /// <summary>
            /// Selects what sendCardToDestination does with the card: the first value goes to
            /// sendToHand, and the four library values go to sendToLibrary.
            /// </summary>
            ToOwnersHand                        = 0,
            ShuffledIntoOwnersLibrary           = 1,
            ShuffledIntoOwnersLibraryNotTop     = 2,
            TopOfOwnersLibrary                  = 3,
            BottomOfOwnersLibrary               = 4,
        }

        enum CardSource
        {
            None,
            Hand,
            Graveyard,
        }

        readonly Destination destination;
        /// <summary>
        /// Passed to the library's AddCardToTop only for TopOfOwnersLibrary; the other destinations
        /// ignore it.
        /// </summary>
        readonly int offset;
        #endregion //Member Variables

        //================================================================================
        // Constructor
        //================================================================================
        #region Constructor
        public BounceEffect( Destination destination, int offset = 0 )
        {
            this.destination = destination;
            this.offset = offset;
        }
        #endregion //Constructor

        //================================================================================
        // Creation handler
        //================================================================================
        #region Creation Handler
		public override TargetFlagSet ValidTargetFlags
		{
            // Accepts creatures, lane enchantments and cards on either side. InternalActivate also
            // handles player-modifier targets when the context supplies them.
            get	{ return TargetFlagPreset.AnyRelation | new TargetFlagSet( TargetFlag.Creature, TargetFlag.LaneEnchantment, TargetFlag.Card ); }
        }

        /// <summary>
        /// Performs a full dry run with perform set to false and reports true whenever no error was
        /// set. Targets that only yield CantTarget or Destroyed therefore still count as
        /// targetable, and an empty target list also returns true.
        /// </summary>
        public override bool CanTarget( SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling )
        {
            return InternalActivate( ref context, ability, effectIndex, false ).Error == null;
        }

        /// <summary>
        /// Starts from NoTargets so a call with no targets reports that, and the destination
        /// helpers clear it once a card gets through. Helpers record failures with SetError, but
        /// the loop keeps going, so later targets are still processed and Error holds the last
        /// message. Only an unrecognised target type returns at once and leaves the remaining
        /// targets untouched.
        /// </summary>
        ActivationResult InternalActivate( ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform )
        {
						ActivationResult result = new ActivationResult(ActivationResultType.NoTargets, null);
            InitializeActivationResultStealth(ref result, context.sactor, ability);
			IEnumerable<ISEntity> targets = context.GetTargets();
			foreach( ISEntity itarget in targets )
            {
                // The as-casts yield null if ActionTargetType disagrees with the runtime type;
                // each helper checks for null and reports an error.
                switch ( itarget.ActionTargetType )
                {
                    case ActionTarget.Type.Creature:
                        bounceCreature( ref context, itarget as SCreature, destination, ability, effectIndex, perform, ref result );
                        break;
                    case ActionTarget.Type.LaneEnchantment:
                        bounceLaneEnchantment( ref context, itarget as SLaneEnchantment, destination, ability, effectIndex, perform, ref result );
                        break;
                    case ActionTarget.Type.PlayerModifier:
                        bounceArtifact(ref context, itarget as SPlayerModifier, destination, ability, effectIndex, perform, ref result);
                        break;
                    case ActionTarget.Type.Card:
                        bounceCard( ref context, itarget as SCard, destination, ability, effectIndex, perform, ref result );
                        break;
                    default:
                        result.SetError( "BounceEffect - unhandled target type" );
                        return result;
                }
            }
            return result;
        }

        /// <summary>
        /// Runs the effect immediately outside any card ability. With a null ability and index -1,
        /// removeCardFromSource skips the graveyard-only check and sendToHand skips the secondary
        /// effect. Returns null on success and otherwise the last error message; flags such as
        /// CantTarget are not passed back.
        /// </summary>
        public static string BounceCard( SGame sgame, SPlayer splayer, ISEntity target, Destination destination, int offset = 0 )
        {
            BounceEffect effect = new BounceEffect( destination, offset );
            SActivationContext context = new SActivationContext( sgame, splayer, TriggerSet.None, target );
            ActivationResult result = effect.InternalActivate( ref context, null, -1, true );
            return result.Error;
        }

        /// <summary>
        /// A creature without an SCard, or one already destroyed, is reported as Destroyed rather
        /// than as an error, and the log line is only written in presentation games. Otherwise the
        /// creature is removed from play (only when performing), its card is sent to the
        /// destination, and LeavePlay triggers fire last.
        /// </summary>
        void bounceCreature( ref SActivationContext context, 
                             SCreature screature, 
                             Destination destination, 
                             SCardAbility ability, 
                             int effectIndex, 
                             bool perform, 
                             ref ActivationResult result )
        {
            if( screature == null )
            {
                result.SetError( "BounceEffect - error casting creature" );
                return;
            }

            SCard scard = screature.SCard;
            if ( scard == null )
            {
                result.Destroyed = true;
                return;
            }

            if( screature.Destroyed )
            {
                if( context.sgame.IsPresentation )
                {
                    XDebug.Log( "BounceEffect failed to activate on {0} because creature is destroyed ({1}).", screature, screature.Destroyed );
                }
                result.Destroyed = true;
                return;
            }

            // Runs for every creature that is not destroyed, including ephemeral ones, before
            // anything is moved.
            TryRevealStealthAndPresent( ref result, context.sgame, context.sactor, context.STarget, null, perform );

            // Ephemeral creatures are killed rather than returned. The result is Destroyed, not
            // Success, and nothing is sent to a destination.
            if ( screature.IsEphemeral )
            {
                if( perform )
                    GameSimulator.KillCreature( context.sgame, screature, true );
                result.Destroyed = true;
                return;
            }

            SPlayer powner = context.sgame.players[scard.owner];
            SPlayer ploc = context.sgame.players[screature.GetPlayerIdx( context.sgame )];

            // Built before the creature leaves play but fired only after its card has reached the
            // destination, so LeavePlay abilities run once the move is complete.
            SActivationContext leaveplayContext = new SActivationContext( context.sgame, screature, Trigger.LeavePlay, screature );
            if ( perform )
            {
                // A failed removal stops this target before its card is sent anywhere.
                if( !screature.ReturnFromPlay( context ) )
                {
                    result.SetError( "bounceCreature failed to remove creature from play" );
                    return;
                }
            }

            // In a dry run this still runs with perform false, so checks made there, such as the
            // owner lookup for library destinations, decide the outcome.
            sendCardToDestination( ref context, scard, destination, ability, effectIndex, perform, ref result );
            // When the destination step sets an error, the LeavePlay triggers are skipped, even
            // though the creature has already left play when performing.
            if ( result.Error != null )
                return;

            if ( perform )
                SAbilities.TriggerAbilities( leaveplayContext );
        }

        /// <summary>
        /// Follows the same order as bounceCreature with these differences: a missing SCard is an
        /// error rather than Destroyed, and the controlling player and lane index are checked
        /// first. An ephemeral enchantment is destroyed and reported as Success. LeavePlay triggers
        /// fire whatever the destination step reported, and the card is sent to the effect's
        /// destination field.
        /// </summary>
        void bounceLaneEnchantment( ref SActivationContext context, 
                                    SLaneEnchantment slaneEnchantment, 
                                    Destination detistination, 
                                    SCardAbility ability, 
                                    int effectIndex, 
                                    bool perform, 
                                    ref ActivationResult result )
        {
            if( slaneEnchantment == null )
            {
                result.SetError( "BounceEffect - error casting lane enchantment" );
                return;
            }

            SCard scard = slaneEnchantment.SCard;
            if( scard == null )
            {
                result.SetError( "BounceEffect: lane enchantment missing scard" );
                return;
            }

            SPlayer splayer = context.sgame.GetPlayer( slaneEnchantment.GetPlayerIdx( context.sgame ) );
            if( !XDebug.Verify( splayer != null ) )
            {
                result.SetError( "BounceEffect: invalid lane enchantment lane" );
                return;
            }

            SLanes slanes = splayer.Team.lanes;
            // The lane index is checked against the lanes of the controlling player's team; an
            // index out of range stops this target with an error.
            if( !slanes.IsValidIdx( slaneEnchantment.Lane ) )
            {
                result.SetError( "BounceEffect: invalid lane enchantment lane" );
                return;
            }

            TryRevealStealthAndPresent( ref result, context.sgame, context.sactor, context.STarget, null, perform );

            if ( slaneEnchantment.IsEphemeral )
            {
                if( perform )
                    GameSimulator.DestroyEnchantment( context.sgame, slaneEnchantment, true );
                result.Success = true;
                return;
            }

            SGame sgame = context.sgame;
            SPlayer powner = sgame.players[scard.owner];
            SPlayer ploc = sgame.players[slaneEnchantment.GetPlayerIdx( context.sgame )];

            SActivationContext leaveplayContext = new SActivationContext( context.sgame, slaneEnchantment, Trigger.LeavePlay, slaneEnchantment );
            if( perform )
            {
                if( !slaneEnchantment.ReturnFromPlay( context ) )
                {
                    result.SetError( "bounceLaneEnchantment failed to remove enchantment from play" );
                    return;
                }
            }

            sendCardToDestination( ref context, scard, destination, ability, effectIndex, perform, ref result );

            if ( perform )
                SAbilities.TriggerAbilities( leaveplayContext );
        }
        /// <summary>
        /// Handles player-modifier targets like lane enchantments, except that the check is on the
        /// modifier's SlotIndex. The slot must be below the controlling player's
        /// PlayerModifiersMax, so with a maximum of 3 a slot of 3 is rejected with an error.
        /// Ephemeral modifiers are destroyed and reported as Success.
        /// </summary>
        void bounceArtifact(ref SActivationContext context,
                                     SPlayerModifier sartifact,
                                     Destination detistination,
                                     SCardAbility ability,
                                     int effectIndex,
                                     bool perform,
                                     ref ActivationResult result)
        {
            if (sartifact == null)
            {
                result.SetError("BounceEffect - error casting player modifier");
                return;
            }

            SCard scard = sartifact.SCard;
            if (scard == null)
            {
                result.SetError("BounceEffect: artifact missing scard");
                return;
            }

            SPlayer splayer = context.sgame.GetPlayer(sartifact.GetPlayerIdx(context.sgame));
            if (!XDebug.Verify(splayer != null) || sartifact.SlotIndex >= splayer.PlayerModifiersMax)
            {
                result.SetError("BounceEffect: invalid artifact slot");
                return;
            }
            TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget, null, perform);

            if (sartifact.IsEphemeral)
            {
                if (perform)
                    GameSimulator.DestroyPlayerModifier(context.sgame, sartifact, true, false);
                result.Success = true;
                return;
            }

            SGame sgame = context.sgame;
            SPlayer powner = sgame.players[scard.owner];
            SPlayer ploc = sgame.players[scard.owner];

            // As with creatures, LeavePlay fires after the card reaches its destination, but here
            // it fires even if that step set an error.
            SActivationContext leaveplayContext = new SActivationContext(context.sgame, sartifact, Trigger.LeavePlay, sartifact);
            if (perform)
            {
                if (!sartifact.ReturnFromPlay(context))
                {
                    result.SetError("BounceEffect failed to remove artifact from play");
                    return;
                }
            }

            sendCardToDestination(ref context, scard, destination, ability, effectIndex, perform, ref result);

            if (perform)
                SAbilities.TriggerAbilities(leaveplayContext);
        }

        /// <summary>
        /// Bounces a card that is not on the board, taking it out of its owner's hand or graveyard
        /// before sending it on.
        /// </summary>
        void bounceCard( ref SActivationContext context, 
                         SCard scard, 
                         Destination destination, 
                         SCardAbility ability, 
                         int effectIndex, 
                         bool perform, 
                         ref ActivationResult result )
        {
            if( scard == null )
            {
                result.SetError( "BounceEffect - error casting card" );
                return;
            }

            // Can't bounce a spell if it's banished after use.
            if( context.triggers.HasAny( Trigger.CastSpell ) && scard.BanishAfterUse )
            {
                result.CantTarget = true;
                return;
            }

            // Success is cleared so that only removeCardFromSource can set it for this card, and
            // the value from earlier targets is restored if removal fails. Example: an earlier
            // target bounced and left Success true, and this card cannot be bounced. Removal sets
            // CantTarget and leaves Success false, bounceCard restores Success to true, and this
            // card is not sent anywhere.
            bool succeededBefore = result.Success;
            result.Success = false;
            removeCardFromSource( ref context, scard, ability, effectIndex, perform, ref result );
            if( !result.Success )
            {
                result.Success = succeededBefore;
                return;
            }

            sendCardToDestination( ref context, scard, destination, ability, effectIndex, perform, ref result );
        }

        /// <summary>
        /// Checks run in order: a card no longer registered in the game is Destroyed, a card that
        /// cannot be bounced is CantTarget, and a missing owner is an error. When the ability
        /// targets graveyard cards, the card must be in its owner's graveyard; otherwise the hand
        /// is tried before the graveyard. A card found in neither place is not removed from
        /// anything, yet Success is still set, so bounceCard goes on to send it to the destination.
        /// </summary>
        void removeCardFromSource( ref SActivationContext context,
                                   SCard scard,
                                   SCardAbility ability, 
                                   int effectIndex, 
                                   bool perform, 
                                   ref ActivationResult result )
        {
            // A null here means the card is no longer registered, for example after an earlier
            // RemoveEntity in sendToHand or sendToLibrary.
            if( context.sgame.GetEntity( scard.Iid ) == null )
            {
                result.Destroyed = true;
                return;
            }

            if( !scard.CanBeBounced )
            {
                result.CantTarget = true;
                return;
            }

            SPlayer powner = context.sgame.GetPlayer( scard.owner );
            if( powner == null )
            {
                result.SetError( "simulate BounceEffect: invalid card owner" );
                return;
            }

            // If we want to bounce from the graveyard, make sure it's actually there
            if ( ability != null && ability.Data != null && ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard) )
            {
                if( !powner.graveyard.Contains( scard ) )
                {
                    result.SetError( "simulate BounceEffect: card not in graveyard" );
                    return;
                }
                removeFromGraveyard( ref context, ref ability, scard, powner, perform, ref result );
            }
            else if ( powner.hand.Contains( scard ) )
            {
                removeFromHand( ref context, ref ability, scard, powner, perform, ref result );
            }
            else if( powner.graveyard.Contains( scard ) )
            {
                removeFromGraveyard( ref context, ref ability, scard, powner, perform, ref result );
            }

            result.Success = true;
        }

        /// <summary>
        /// Removes the card from the owner's simulated graveyard at once and, in presentation
        /// games, queues a matching view update. Owner index, IID and reveal masks are copied into
        /// locals, so the deferred action uses the values from this step instead of reading scard
        /// when the presentation plays.
        /// </summary>
        void removeFromGraveyard( ref SActivationContext context, ref SCardAbility ability, SCard scard, SPlayer sowner, bool perform, ref ActivationResult result )
        {
            TryRevealStealthAndPresent( ref result, context.sgame, context.sactor, context.STarget, null, perform );

            if ( perform )
            {
                sowner.graveyard.Remove(context.sgame, scard);
                if ( context.sgame.IsPresentation )
                {
                    IID presCardIid = scard.Iid;

                    int ownerIndex = scard.owner;
                    uint revealed = scard.revealed;
                    uint revealedStealth = scard.revealedStealth;

                    using( Presentation pres = Presentation.Build( context.sgame, "BounceEffect.RemoveFromSource" ) )
                    {
                        float animDelay = 0;
                        // The view removal is sequenced on the card's Position channel, starting
                        // at 0 and lasting DrawZoomStart.
                        float animLength = GlobalSingleton<GameDatabase>.Instance.uiData.DrawZoomStart;
                        Action action = () =>
                        {
                            Player player = GameController.GetPlayer( ownerIndex );
                            if( XDebug.Verify(  player != null ) )    // ensure the player could be found
                            {
                                Card card = SceneSingleton<GameController>.Instance.TryGetObject<Card>( presCardIid );// ensure the card could be found
                                if( XDebug.Verify(  card != null ) )
                                {
                                    player.Graveyard.TryRemove( card );
                                    card.SetReveal( revealed, revealedStealth, true );
                                }
                            }
                        };

                        pres.Sequence( presCardIid, PresentationChannel.Position, animDelay, animDelay + animLength, action );
                    }
                }
            }

            result.Success = true;
        }

        /// <summary>
        /// Mirrors removeFromGraveyard for the hand. The simulated removal uses
        /// TryRemoveCardFromHand, and the view step takes the card out of the hand view and passes
        /// false rather than true as SetReveal's last argument.
        /// </summary>
        void removeFromHand( ref SActivationContext context, ref SCardAbility ability, SCard scard, SPlayer sowner, bool perform, ref ActivationResult result )
        {
            TryRevealStealthAndPresent( ref result, context.sgame, context.sactor, context.STarget, null, perform );

            if (perform)
            {
                sowner.TryRemoveCardFromHand(scard);
                if ( context.sgame.IsPresentation )
                {
                    IID presCardIid = scard.Iid;
                    
                    int ownerIndex = scard.owner;
                    uint revealed = scard.revealed;
                    uint revealedStealth = scard.revealedStealth;

                    using (Presentation pres = Presentation.Build(context.sgame, "BounceEffect.RemoveFromSource"))
                    {
                        float animDelay = 0;
                        float animLength = GlobalSingleton<GameDatabase>.Instance.uiData.DrawZoomStart;
                        Action action = () =>
                        {
                            Player player = GameController.GetPlayer( ownerIndex );
                            if( XDebug.Verify(  player != null ) )    // ensure the player could be found
                            {
                                Card card = SceneSingleton<GameController>.Instance.TryGetObject<Card>( presCardIid );// ensure the card could be found
                                if( XDebug.Verify(  card != null ) )
                                {
                                    player.Hand.TryRemove( card );
                                    card.SetReveal( revealed, revealedStealth, false );
                                }
                            }
                        };

                        pres.Sequence( presCardIid, PresentationChannel.Position, animDelay, animDelay + animLength, action );
                    }
                }
            }

            result.Success = true;
        }

        /// <summary>
        /// Sends all four library destinations to sendToLibrary, which switches on destination
        /// again to choose where the card goes. Any value outside the enum, for example a cast
        /// integer 7, sets an error that names it.
        /// </summary>
        void sendCardToDestination( ref SActivationContext context, 
                                    SCard scard, 
                                    Destination destination, 
                                    SCardAbility ability,
                                    int effectIndex,
                                    bool perform, 
                                    ref ActivationResult result )
        {
            if( scard == null )
            {
                result.SetError( "BounceEffect.SendToDestination() scard was null" );
                return;
            }

            switch( destination )
            {
                case Destination.ToOwnersHand:              { sendToHand( ref context, scard, ability, effectIndex, perform, ref result ); return; }
                case Destination.ShuffledIntoOwnersLibrary: 
                case Destination.ShuffledIntoOwnersLibraryNotTop: 
                case Destination.TopOfOwnersLibrary:
                case Destination.BottomOfOwnersLibrary:     { sendToLibrary( ref context, scard, destination, ability, effectIndex, perform, ref result ); return; }

                default:
                {
                    string error = string.Format( "Unhandled bounce destination: {0}", destination );
                    result.SetError( error );
                    return;
                }
            }
        }

        /// <summary>
        /// A dry run checks nothing here: NoTargets is cleared and Success set. When performing,
        /// the owner must exist. An ephemeral card is banished and unregistered instead of entering
        /// the hand. Then a presentation action is queued, the ability's secondary effect runs
        /// against the card, and finally AddCardToHand triggers fire with the card as actor.
        /// </summary>
        void sendToHand( ref SActivationContext context, SCard scard, SCardAbility ability, int effectIndex, bool perform, ref ActivationResult result )
        {
            if( perform )
            {
                SPlayer powner = context.sgame.GetPlayer( scard.owner );
                if(powner == null )
                {
                    result.SetError("BounceEffect.sendToHand() null owner");
                    return;
                }

                if ( scard.IsEphemeral )
                {
                    // Ephemeral cards disappear if bounced.
                    scard.Zone = TargetZone.Banished;
                    context.sgame.RemoveEntity( scard.Iid );
                }
                else
                {
                    // Put the card in the player's hand
                    powner.AddCardToHand(scard);
                }

                // The queued action takes the card view out of the graveyard view before placing
                // it. turn is captured now so that a failed lookup can be logged with the turn of
                // this step.
                if (context.sgame.IsPresentation)
                {
                    IID presCardIid = scard.Iid;
                    int ownerIndex = scard.owner;
                    uint revealed = scard.revealed;
                    uint revealedStealth = scard.revealedStealth;
                    bool isEphemeral = scard.IsEphemeral;  
                    int turn = context.sgame.turn;
                    // Add a new presentation for the card being moved from the hero graveyard to hero hand
                    using (Presentation pres = Presentation.Build( context.sgame, "BounceEffect.sendToHand" ))
                    {
                        // BoardToHandTime is used both as the sequence length and as the duration
                        // given to PutCardInHand.
                        float animationLength = GlobalSingleton<GameDatabase>.Instance.uiData.BoardToHandTime;
                        Action action = () =>
                        {
                            Player player = GameController.GetPlayer( ownerIndex );
                            if( XDebug.Verify(  player != null ) )
                            {
                                Card card = SceneSingleton<GameController>.Instance.TryGetObject<Card>( presCardIid );
                                if( card == null )
                                {
                                    SGame sgame = SceneSingleton<GameController>.Instance.SGame;
                                    int moveIndex = SceneSingleton<GameController>.Instance.History.GameActionCount;

                                    string error = string.Format( "BounceEffect() failed to get card during presentation. GameId={0}; Turn={1}; MoveIndex={2}", sgame.GameId, turn, moveIndex );
                                    XDebug.LogError( error );
                                    return;
                                }

                                player.Graveyard.TryRemove(card);
                                card.SetReveal(revealed, revealedStealth, true);
                                if( isEphemeral )
                                {
                                    // Ephemeral cards go directly to the exile graveyard after bouncing
                                    card.BanishFromGame();
                                }
                                else
                                {
                                    // Non-ephemeral cards normally go to the player's hand
                                    player.Hand.PutCardInHand(card, animationLength);
                                }
                            }
                        };

                        pres.Sequence( presCardIid, PresentationChannel.Position, 0, animationLength, action );
                    }
                }
                // The secondary effect runs under an AddCardToHand trigger that targets the
                // bounced card and shares the context's ValueStore. It runs only when there is an
                // ability with Data, so BounceCard never applies it.
                SActivationContext aifContext = new SActivationContext( context.sgame, context.sactor, Trigger.AddCardToHand, scard, context.ValueStore );
                if ( ability != null && ability.Data != null )
                {
                    ActivationResult aifResult = ApplySecondaryEffect(this, ref aifContext, ability, effectIndex);
                    // An error from the secondary effect returns before the AddCardToHand trigger
                    // fires and before Success is set for this card.
                    if( aifResult.Error != null )
                    {
                        result.SetError( aifResult.Error );
                        return;
                    }
                    MergeStealthActivationResult(ref result, aifResult.Type);
                }
                // Copies back any values the secondary effect stored; context is a ref parameter,
                // so the caller's context sees them.
                context.ValueStore = aifContext.ValueStore;
                // Fires even for ephemeral cards that were just banished, with the card itself as
                // actor and no target.
                SActivationContext addedToHandContext = new SActivationContext( context.sgame, scard, Trigger.AddCardToHand, NullSEntity.Instance );
                SAbilities.TriggerAbilities( addedToHandContext );
            }
            // The idea here is that we want to tell the world about this change
			result.NoTargets = false;
			result.Success = true;
        }

        /// <summary>
        /// Unlike sendToHand, this checks the owner in dry runs too, so a missing owner makes
        /// CanTarget false for library destinations. When performing, a non-ephemeral card is
        /// placed according to destination, and an ephemeral card is not placed at all. In both
        /// cases the card is then unregistered from the game with RemoveEntity.
        /// </summary>
        void sendToLibrary( ref SActivationContext context, 
                            SCard scard, 
                            Destination destination, 
                            SCardAbility ability,
                            int effectIndex,
                            bool perform,
                            ref ActivationResult result)
        {
            SPlayer powner = context.sgame.GetPlayer(scard.owner);
            if ( powner == null )
            {
                result.SetError( "BounceEffect.sendToLibrary() null owner" );
                return;
            }

            if ( perform )
            {
                if ( !scard.IsEphemeral )
                {
                    // Put the card in the player's library
                    switch ( destination )
                    {
                        // This is the only use of offset; the card's reveal mask is passed along
                        // with it.
                        case Destination.TopOfOwnersLibrary:                powner.library.AddCardToTop( scard, scard.revealed, offset );                break;
                        case Destination.BottomOfOwnersLibrary:             powner.library.AddCardToBottom( scard );                                     break;
                        case Destination.ShuffledIntoOwnersLibraryNotTop:   powner.library.AddCardShuffledNotTop( context.sgame.rng, scard );            break;
                        case Destination.ShuffledIntoOwnersLibrary:         powner.library.AddCardShuffled( context.sgame.rng, scard );                  break;

                        // Not reachable through sendCardToDestination, which only forwards the
                        // four library values.
                        default:
                            break;
                    }
                }

                // Simulate the removal of the card from game zones.
                context.sgame.RemoveEntity( scard.Iid );

                // Prepare animations
                if ( context.sgame.IsPresentation )
                {
                    // Values are copied into locals for the deferred actions. banish and addcount
                    // are passed to every library animation and are always opposites.
                    IID sCardIid = scard.Iid;
                    IID sOwnerIid = powner.Iid;
                    int ownerIndex = scard.owner;
                    bool banish = scard.IsEphemeral;
                    bool addcount = !banish;

                    using ( Presentation pres = Presentation.Build( context.sgame, "BounceEffect.sendToLibrary" ) )
                    {
                        float animTime = GlobalSingleton<GameDatabase>.Instance.uiData.BoardToLibraryTime;

                        // Declared before the call so that the lambda can refer to the node this
                        // same Sequence call returns; the lambda only runs later, after the
                        // assignment.
                        PresentationNode pnode = null;

                        // Each failure path inside the action sets pnode.released itself; on the
                        // normal paths pnode is handed to the library animation instead.
                        pnode = pres.Sequence( sCardIid, PresentationChannel.Position, 0, animTime + 0.1f, false, () =>
                        {
                            // get the card and player
                            Player player = GameController.GetPlayer( ownerIndex );
                            if( !XDebug.Verify( player != null ) )   // ensure it exists
                            {
                                pnode.released = true;
                                return;
                            }

                            Card card = SceneSingleton<GameController>.Instance.TryGetObject<Card>( sCardIid );
                            if( !XDebug.Verify( card != null ) )   // ensure it exists
                            {
                                pnode.released = true;
                                return;
                            }

                            card.HideTooltipCollection( true );

                            // remove it from where the card was
                            player.Hand.TryRemove( card );
                            player.Graveyard.TryRemove( card );

                            // add it to the top/bottom/shuffled position
                            switch ( destination )
                            {
                                case Destination.ShuffledIntoOwnersLibrary:
                                case Destination.ShuffledIntoOwnersLibraryNotTop:
                                    {
                                        player.Library.AnimateAddCardShuffled( card, animTime, addcount, banish, pnode );            break;
                                    }

                                case Destination.TopOfOwnersLibrary:         player.Library.AnimateAddCardTop( card, animTime, addcount, banish, pnode );                break;
                                case Destination.BottomOfOwnersLibrary:      player.Library.AnimateAddCardBottom( card, animTime, addcount, banish, pnode );             break;

                                default:
                                {
                                    pnode.released = true;
                                    break;
                                }
                            }
                        } );

                        // add shuffle
                        if ( destination == Destination.ShuffledIntoOwnersLibrary || destination == Destination.ShuffledIntoOwnersLibraryNotTop )
                        {
                            float doneTime = GlobalSingleton<GameDatabase>.Instance.uiData.LibraryShuffleAnimLength;

                            pres.Sequence( sOwnerIid, PresentationChannel.Library, 0, doneTime, () =>
                            {
                                // get the card and player
                                Player player = GameController.GetPlayer( ownerIndex );
                                if( XDebug.Verify(  player != null ) )   // ensure it exists
                                {
                                    player.Library.AnimateShuffle( null );
                                }
                            } );
                        }

                        //known cards animation
                        Library.PresentKnownList( pres, powner, 0 );
                    }
                }
                else if( context.sgame.IsPopulateOnReload )
                {
                    GameController.TrackCard( scard.owner, powner.Index, scard.Iid, scard.CardGuid, scard.BurnState, scard.Flags, scard.revealedStealth, CardTracker.TrackedZone.Library );
                }
            }
            // Also reached in dry runs once the owner lookup has passed.
            result.NoTargets = false;
			result.Success = true;
        }

        /// <summary>
        /// Takes the same path as CanTarget but with perform set, so the moves, triggers and
        /// presentation actually happen.
        /// </summary>
        public override ActivationResult Activate( ref SActivationContext context, SCardAbility ability, int effectIndex )
        {
            return InternalActivate( ref context, ability, effectIndex, true );
        }
        #endregion //Creation Handler
    }
}
