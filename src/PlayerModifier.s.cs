/*
 * Represents one modifier that sits in a player's slot in the simulated game. It wraps an SCard
 * and tracks the controller, slot, energy, durability and an action flag, and it may hold a nested
 * modifier in subEntity to form a stack. State always changes on the simulation side first. When
 * the game is presenting, the needed values are copied into locals and replayed later through
 * Presentation.Sequence callbacks on the PlayerModifier scene object looked up by Iid. Ability
 * changes are delegated to the card's SAbilities and then pass through onAddOrRemoveAbilities.
 * Loading runs in a fixed order: OnAfterJsonDeserialize, then OnAfterJsonDeserialize1Self, then
 * OnAfterJsonDeserialize2Post, and each of these recurses into the nested modifier.
 */
namespace BrisaTec.Ccg{
	using System;
	using System.Collections.Generic;
	using System.Text;

	using BrisaTec.Util;

	[Serializable]
	public class SPlayerModifier : SEntity, ISubSEntity, ISEntity, IJsonSerializeReceiver{
		/// <summary>
		/// Not serialized and left out of checksums. Only the game constructor, Clone and
		/// OnAfterJsonDeserialize1Self set it, so an instance built from a GUID alone keeps null
		/// here.
		/// </summary>
		[NonSerialized, OmitFromChecksum] SGame sgame;

		public bool locked;

		// serialized
		[SerializeToJson] bool hasAction = true;
		[SerializeToJson] BrisaTec.IID  iid;
		[SerializeToJson] GUID cardGuid;
		/// <summary>
		/// Owner of the card, copied from scard.owner. ChangeController leaves it unchanged even
		/// though playerIndex moves to the new controller.
		/// </summary>
		[SerializeToJson] int owner;
		[SerializeToJson] int playerIndex;
		[SerializeToJson] int slotIndex;
		[SerializeToJson] int durability;
		[SerializeToJson] int energy;
		/// <summary>
		/// Next modifier down the stack. ChangeController sets it when a matching stacking modifier
		/// already occupies the target slot. Clone, checksum, Print and both deserialization passes
		/// recurse through it.
		/// </summary>
		[SerializeToJson] ISubSEntity subEntity;

		/// <summary>
		/// Not marked for JSON. OnAfterJsonDeserialize rebuilds it after loading.
		/// </summary>
		CardData cardData; // cached from CardDb

		[SerializeToJson] SCard scard;

		#region Trivia
		/// <summary>
		/// Lets Clone build an empty instance and fill every field itself.
		/// </summary>
		private SPlayerModifier(){}
		/// <summary>
		/// Iid must be generated before setSCard, because setSCard writes this.Iid into the card's
		/// ParentEntityIid. Energy and durability start from the card data's Energy and health, so
		/// a card with health 3 enters with durability 3.
		/// </summary>
		public SPlayerModifier( SGame sgame, SCard scard, int index )
		{
			// initial capture will be revealed, so this restoration will end up with all players recognizing this card
			scard.RevealAll( sgame );

			this.sgame   = sgame;
			this.Iid          = sgame.GenerateIID();
			this.setSCard( scard );
			this.slotIndex = index;
			this.energy       = scard.CardData.Energy;
			this.durability   = scard.CardData.health;
			this.playerIndex  = scard.owner;  // controller may differ from owner

			sgame.AddEntity( this.Iid, this );

			this.owner = scard.owner;
		}
		/// <summary>
		/// Builds a modifier with no game, no Iid and no card. HasCard and IsAlive are therefore
		/// false. cardData falls back to a database lookup by GUID when none is passed.
		/// </summary>
		public SPlayerModifier( GUID cardGuid, CardData cardData = null ){
			this.sgame      = null;
			this.cardGuid   = cardGuid;
			this.cardData   = cardData ?? CardDatabase.Instance.GetCardData( cardGuid );
		}

		/// <summary>
		/// First detaches any current card by clearing its parent link and the cached guid and
		/// data. Then it attaches the new card, moves it to the InPlay zone and copies its guid and
		/// data. Passing null leaves the modifier cardless.
		/// </summary>
		private void setSCard( SCard value ){
			if( this.scard != null ){
				this.scard.ParentEntityIid = BrisaTec.IID.Invalid;
				this.cardGuid = GUID.Invalid;
				this.cardData = null;
			}
			this.scard = value;
			if( this.scard != null ){
				this.scard.ParentEntityIid = this.Iid;
				this.scard.Zone = TargetZone.InPlay;
				this.cardGuid = this.scard.CardGuid;
				this.cardData = this.scard.CardData;
			}
		}
		#endregion

		// a simulated card - it is not in play, but only reachable from within sgame
		public string Desc { get{ return string.Format( "{0} [{1}]", this.SCard.Name, this.Iid ); }}
		public override ISEntity ISEntity{ get{ return this; } }
		public BrisaTec.IID Iid{
			get{ return this.iid; }
			private set{ this.iid = value; } }
		public SGame SGame{ get{ return sgame; } }
		public int  GetPlayerIdx( SGame sgame ){ return this.playerIndex; }
		/// <summary>
		/// The team is resolved through the passed game. GetPlayerIdx ignores its argument and
		/// returns the stored controller index.
		/// </summary>
		public int  GetTeamIndex( SGame sgame ){ return sgame.GetTeamIndex( this.playerIndex ); }

		public bool HasCard{ get{ return this.scard != null; } }

		public SCard    SCard{ get{ return this.scard; } }
		public GUID     CardGuid{ get{ return this.cardGuid; } }
		public CardData CardData{ get{ return this.cardData; } }

		public TargetZone Zone{ get{ return TargetZone.InPlay; } }
		public SAbilities Abilities{ get{ return this.scard.abilities; } }
		public bool HasEffectFlag( CardEffectFlagSet flags ){ return ISEntityExtensions.HasEffectFlag( ((ISEntity) this), flags ); }

		public int Lane => -1;

		/// <summary>
		/// Artifact cards are targeted as PlayerModifier, and anything else, including having no
		/// card, is targeted as Brand. BuildActionTarget below makes the same choice, so the two
		/// must stay in step.
		/// </summary>
		public ActionTarget.Type ActionTargetType => (this.scard != null && this.scard.CardData.type == CardType.Artifact)
			? ActionTarget.Type.PlayerModifier : ActionTarget.Type.Brand;

		public ActionTarget BuildActionTarget(){
			return (this.scard != null && this.scard.CardData.type == CardType.Artifact)
				? ActionTarget.BuildPlayerModifier( this ) : ActionTarget.BuildBrand( this );
		}

		public void OnAddOrRemoveAbilities( ref AddOrRemoveAbilityContext context ){
			this.onAddOrRemoveAbilities( ref context );
		}

		public bool ImplementsValuesStore{ get{ return this.scard != null; } }
		/// <summary>
		/// Without a card, both stores return the default value instead of reaching into scard.
		/// </summary>
		public SValueStore ValueStoreImmutable{ get{ return this.scard == null ? default : this.scard.ValueStore; } }
		public SValueStore ValueStoreMutable{ get{ return this.scard == null ? default : this.scard.ValueStoreMutable; } }

		public int Energy{
			get{ return this.energy; }
			set{ this.energy = value; } }
		public int Durability{
			get{ return this.durability; }
			set{ this.durability = value; } }
		/// <summary>
		/// Reads the card data's health, not current durability. For example, health 4 with
		/// durability 1 still gives 4. Returns 0 when the modifier has no durability.
		/// </summary>
		public int MaxDurability{ get{ return this.HasDurability ? this.cardData.health : 0; } }

		public bool HasDurability{ get{ return this.cardData != null && this.cardData.HasDurability; } }

		public bool HasAction{
			get{ return this.hasAction; }
			set{ this.hasAction = value; } }
		/// <summary>
		/// A card is required. A modifier without durability stays alive at any Durability value,
		/// while one with durability dies at 0 or below.
		/// </summary>
		public bool IsAlive{ get{ return this.HasCard && ( !this.HasDurability || this.Durability > 0 ); } }
		/// <summary>
		/// IsEphemeral and IsPawn read through scard and require an attached card.
		/// </summary>
		public bool IsEphemeral{ get{ return this.scard.IsEphemeral; } }
		public bool IsPawn{ get{ return this.scard.IsPawn; } }

		public int OwnerIndex{ get{ return this.owner; } }

		public ISubSEntity SubEntity{
			get{ return this.subEntity; }
			set{ this.subEntity = value; } }
		public int controller{ get { return this.playerIndex; } }
		public HashSet<string> Tags { get { return this.scard == null ? null : this.scard.Tags; } }
		public string LocalizedName{ get{ return Localization.Get( this.SCard.Name ); } }
		public int SlotIndex{ get{ return this.slotIndex; } }

		/// <summary>
		/// Looked up from the database on each call. ChangeController compares it between two
		/// modifiers to decide whether they stack.
		/// </summary>
		public GUID BaseGuid{ get{ return CardDatabase.Instance.GetBaseCard( this.cardGuid ); } }

		#region ISubSEntity
		ISubSEntity ISubSEntity.Clone( SGame sgame ){
			return this.Clone( sgame );
		}
		/// <summary>
		/// The card is cloned first, and null is returned if that fails. The clone keeps the same
		/// iid so it stands for the same entity in the other game. cardData is shared, not copied.
		/// The nested modifier is cloned recursively, and the clone is registered only when a game
		/// is given.
		/// </summary>
		public SPlayerModifier Clone( SGame sgame ){
			var clone_scard = this.scard.Clone( sgame );
			if( !XDebug.Verify( clone_scard != null ) )
			    return null;
			
			var    clone = new SPlayerModifier();
			clone.sgame = sgame;
			clone.iid   = this.iid;

			clone.cardGuid   = this.cardGuid;
			clone.cardData   = this.cardData;
			clone.playerIndex = this.playerIndex;
			clone.slotIndex = this.slotIndex;
			clone.scard      = clone_scard;
			clone.hasAction  = this.hasAction;
			clone.energy        = this.energy;

			clone.durability = this.durability;
			clone.owner = this.owner;

			if( this.subEntity != null ){
				clone.subEntity = this.subEntity.Clone( sgame );
			}

			if( sgame != null ){
				sgame.AddEntityClone( this.iid, clone );
			}
			return clone;
		}
		#endregion

		#region [De]serialization
		static int fieldCount = typeof(SPlayerModifier).GetFieldCount();

		/// <summary>
		/// Snapshot of a nested modifier taken at simulation time, so the presentation callback
		/// does not read live state that may have changed by the time it runs. Card fields stay at
		/// their defaults when the modifier has no card.
		/// </summary>
		public class NestedArtifactData{
			public BrisaTec.IID    iid ;
			public BrisaTec.IID    cardIid ;
			public GUID    cardGuid;
			public int     owner;
			public BurnState burnState;
			public uint    revealed;
			public uint    revealedStealth;
			public CardFlags cardFlags;
			public SAbilities abilities;
			public int     durability;
			public int     maxdurability;

			public NestedArtifactData( SPlayerModifier artifact ){
				this.iid = artifact.Iid;
				var scard = artifact.SCard;
				if( scard != null ){
					this.cardIid    = scard.Iid;
					this.cardGuid   = scard.Guid;
					this.owner      = scard.owner;
					this.burnState  = scard.BurnState;
					this.revealed   = scard.revealed;
					this.revealedStealth  = scard.revealedStealth;
					this.cardFlags  = scard.Flags;
				}
				this.abilities = artifact.Abilities.Clone();
				this.durability = artifact.Durability;
				this.maxdurability = artifact.MaxDurability;
			}
		}
		/// <summary>
		/// Rebuilds the scene view of one slot. If the slot holds a modifier, every value is
		/// captured now and a sequence later builds the card view, installs the modifier and its
		/// nested ones, and refreshes the counters. If the slot is empty, the sequence clears the
		/// slot with invalid ids. Nothing happens when the presentation is inactive.
		/// </summary>
		public static void Present( Presentation presentation, SPlayer splayer, int modifierIndex){
			if( !presentation.IsActive )
				return;
			if( XDebug.Verify( splayer.PlayerModifiers.IsValidIdx( modifierIndex ) ) ) {
				var playerIndex = splayer.Index;
				var sart = splayer.PlayerModifiers[ modifierIndex ];
				if( sart != null ){
					var modifierIid = sart.Iid;
					var scardIid  = sart.scard.Iid;
					var owner      = sart.scard.owner;
					var burnState  = sart.scard.BurnState;
					var _action    = sart.HasAction;
					var _energy     = sart.Energy;
					var curdur     = sart.Durability;
					var maxdur     = sart.scard.CardData.health;
					var cardData   = sart.scard.CardData;
					var abilities  = sart.Abilities.Clone();
					var revealed   = sart.scard.revealed;
					var revealedStealth   = sart.scard.revealedStealth;
					var cardFlags  = sart.scard.Flags;
					var nested     = new List<NestedArtifactData>();
					var subArtifact = sart.SubEntity;
					// Walks down the stack, collecting each nested modifier in order; for example,
					// a stack A to B to C adds B then C. The walk stops at the first null, and an
					// entry that is not an SPlayerModifier ends it after a failed Verify.
					while( subArtifact != null ){ // for each nested artifact, extract info
						var subSart = subArtifact as SPlayerModifier;
						subArtifact = null;
						if( !XDebug.Verify( subSart != null ) )
							break;
						subArtifact = subSart.SubEntity;
						nested.Add( new NestedArtifactData( subSart ) );
					}


					// Runs later and uses only the captured locals. It bails out if the player
					// index is invalid or the player is not in the scene.
					presentation.Sequence( splayer.Iid, PresentationChannel.PlayerModifiers, localSortingWait: 0.0f, duration: 0.1f, () => {
						if( !XDebug.Verify( GameController.Instance.Players.IsValidIdx( playerIndex ) ) )
							return;
						var player = GameController.GetPlayer( playerIndex );
						if( !XDebug.Verify( player.ExistsInScene() ) )
							return;

						BaseCard card;
						// Path cards get a PathCard view. Other cards get a Card view that is also
						// registered with the card tracker as in play.
						if( cardData.UsePathCard ) {
							card = PathCard.Instantiate();
							card.Init( scardIid, cardData, owner, cardFlags);
						} else {
							var fight = Card.Instantiate( cardData );
							card = fight;
							fight.Init( scardIid, cardData, burnState, owner, cardFlags, revealed, revealedStealth, false );
							GameController.TrackCard( owner, player.Index, fight.Iid, fight.CardGuid, fight.BurnState, fight.CardFlags, fight.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.InPlay );
						}
						card.OverwriteAbilities( abilities );
						card.SetState( CardState.InPlay );
						card.SetActive( false );
						card.Setup( null );

						// Returns the slot's PlayerModifier object. Nested entries, energy,
						// durability, stack count and action state are applied only once this
						// succeeds.
						var artifact = player.SetPlayerModifier( modifierIid, scardIid, modifierIndex, true );
						if( !XDebug.Verify( artifact != null ) )
							return;

						artifact.InstantiateSubEntities( player, nested );
						artifact.UpdateEnergy( _energy );               
						artifact.UpdateDurability( curdur, maxdur );
						artifact.UpdateStackCount();
						artifact.UpdateHasAction( _action );
					});
				} else {
					presentation.Sequence( splayer.Iid, PresentationChannel.PlayerModifiers, localSortingWait: 0.0f, duration: 0.1f, () => {
						if( !XDebug.Verify( GameController.Instance.Players.IsValidIdx( playerIndex ) ) )
							return;
						var player = GameController.GetPlayer( playerIndex );
						if( !XDebug.Verify( player.ExistsInScene() ) )
							return;
						player.SetPlayerModifier( BrisaTec.IID.Invalid, BrisaTec.IID.Invalid, modifierIndex, true );
					});
				}
			}
		}

		/// <summary>
		/// A second pass after Present that refreshes persistent effects. TryGetObject lets a
		/// missing scene object be skipped silently.
		/// </summary>
		public static void PostPresent( Presentation presentation, SPlayer splayer, int modifierIndex)
		{
			if( !presentation.IsActive )
				return;

			if( !XDebug.Verify( splayer.PlayerModifiers.IsValidIdx( modifierIndex ) ) )
				return;

			var playerIndex = splayer.Index;
			var sart = splayer.PlayerModifiers[ modifierIndex ];
			if( sart == null )
				return;

			var modifierIid = sart.Iid;
			presentation.Sequence( splayer.Iid, PresentationChannel.PlayerModifiers, localSortingWait: 0.0f, duration: 0.1f, () => {
				var presentedArtifact = GameController.Instance.TryGetObject<PlayerModifier>( modifierIid );
				if( presentedArtifact != null ) {
					presentedArtifact.UpdatePersistentFx();
				}
			});
		}

		#endregion // [De]serialization

		#region Per-turn actions

		/// <summary>
		/// On the controller's turn, this restores the action flag, presents it and fires
		/// BeginPlayPhase. Otherwise it fires BeginOpponentPlayPhase. In both cases abilities
		/// flagged ExpiresAtBeginningOfTurn are then removed, and the return value reports whether
		/// any were.
		/// </summary>
		public bool BeginPlayPhase( SGame sgame, bool isCurrentTurn ){
			if( isCurrentTurn ){
				this.HasAction = true;
				if( sgame.IsPresentation ) {
					using( var presentation = new Presentation( "PlayerModifier.BeginPlayPhase" ) ) {
						// Values are captured after HasAction is set, so the view shows the
						// restored action.
						var iid     = this.Iid;
						var _action = this.HasAction;
						var _energy = this.Energy;
						var curdur  = this.Durability;
						var maxdur  = this.scard.CardData.health;

						presentation.Sequence( iid, 0.0f, () => {
							var sartifact = GameController.Instance.GetObject<PlayerModifier>( iid );
							sartifact.UpdateHasAction( _action );
							sartifact.UpdateEnergy( _energy );
							sartifact.UpdateDurability( curdur, maxdur );
						});
					}
				}
				SAbilities.TriggerAbilities( new SActivationContext( sgame, this, Trigger.BeginPlayPhase, this ) );
			} else {
				SAbilities.TriggerAbilities( new SActivationContext( sgame, this, Trigger.BeginOpponentPlayPhase, this ) );
			}
			{
				var activationContext = new SActivationContext(sgame, this, Trigger.DealCombatDamageToPlayer, this);
				return this.RemoveExpiredAbilities(ref activationContext, SCardAbility.Flags.ExpiresAtBeginningOfTurn);
			}
		}
		/// <summary>
		/// Fires the end trigger matching whose turn it was. Abilities flagged ExpiresAtEndOfTurn
		/// are then removed under a context that names both end triggers, whichever turn it was.
		/// </summary>
		public void EndPlayPhase( SGame sgame, bool wasCurrentTurn ){
			if( wasCurrentTurn ){
				SAbilities.TriggerAbilities( new SActivationContext( sgame, this, Trigger.EndPlayPhase, this ) );
			} else {
				SAbilities.TriggerAbilities( new SActivationContext( sgame, this, Trigger.EndOpponentPlayPhase, this ) );
			}
			var activationContext = new SActivationContext( sgame, this, new TriggerSet( Trigger.EndPlayPhase, Trigger.EndOpponentPlayPhase), this );
			this.RemoveExpiredAbilities( ref activationContext, SCardAbility.Flags.ExpiresAtEndOfTurn );
		}

		public void SuppressSourcedAbilities( ref SActivationContext activationContext, BrisaTec.IID source, HashSet<GUID> abilityGuids ){
			// sourced abilities does not depend on whether the source card is still in hand (for cases such as ones to enable precogs wire)
			// so no condition of haventGoneToOpponentHand (necessary status then was wraithborn self)

			var context = new AddOrRemoveAbilityContext( ref activationContext, this );
			// Presentation and change scheduling run only when SAbilities reports that something
			// changed.
			if( this.scard.abilities.SuppressSourcedAbilities( (ISEntity) this, source, abilityGuids, ref context ) ) {
				this.onAddOrRemoveAbilities( ref context );
			}
		}

		public void UnsuppressSourcedAbilities( ref SActivationContext activationContext, BrisaTec.IID source, HashSet<GUID> abilityGuids ){
			var context = new AddOrRemoveAbilityContext( ref activationContext, this );
			if( this.scard.abilities.UnsuppressSourcedAbilities( (ISEntity) this, source, abilityGuids, ref context ) ) {
				this.onAddOrRemoveAbilities( ref context );
			}
		}

		/// <summary>
		/// The card removes the abilities matching the mask and source. Only when something was
		/// removed does the presentation refresh and scheduling run, and true is returned.
		/// </summary>
		public bool RemoveExpiredAbilities( ref SActivationContext activationContext, SCardAbility.Flags mask, ISEntity source ){
			var context = new AddOrRemoveAbilityContext( ref activationContext, this );
			if( this.scard.RemoveExpiredAbilities( ref context, mask, source ) ) {
				this.onAddOrRemoveAbilities( ref context );
				return true;
			}
			return false;
		}

		public void UpdateConditionalAbilities( ref SActivationContext activationContext ){
			var context = new AddOrRemoveAbilityContext( ref activationContext, this );
			if( this.scard.abilities.UpdateConditionalAbilities( this, ref context ) ) {
				this.onAddOrRemoveAbilities( ref context );
			}
		}

		/// <summary>
		/// Uses NullSEntity as the source for callers that have none.
		/// </summary>
		public bool RemoveExpiredAbilities( ref SActivationContext context, SCardAbility.Flags mask ){
			return this.RemoveExpiredAbilities( ref context, mask, NullSEntity.Instance );
		}

		// A player modifier can only be activated on one's own turn - this will need to be changed or deactivated when opponent gets one too
		public bool CanActivate( SGame sgame ){
			if( !sgame.IsPlayersTurn( this.GetPlayerIdx( sgame ) ) )
				return false;
			var sCardAbilities = this.Abilities.GetAbilities( this.CardData );
			for( int i=0; i<sCardAbilities.Length; ++i ){
				var sability = sCardAbilities[ i ];
				if( sability.Data.triggerFlags.HasTrigger( Trigger.Activate ) ){
					if( this.CanActivateAbility( sgame, sability ) )
						return true;
				}
			}
			return false;
		} // CanActivate

		/// <summary>
		/// Rejects in order when: it is not the controller's turn; the ability is dead or not
		/// Activate-triggered; this modifier cannot cover energy or action; the controlling player
		/// cannot pay its part; a once-per-turn ability was already used this turn; required
		/// graveyard or library targets are absent; or the activation condition is false.
		/// </summary>
		public bool CanActivateAbility( SGame sgame, SCardAbility ability ){
			// A player modifier can only be activated on one's own turn - this will need to be changed or deactivated when opponent gets one too
			if( !sgame.IsPlayersTurn( this.GetPlayerIdx( sgame ) ) )
				return false;

			if( !ability.IsAlive )
				return false;

			if( !ability.IsTriggered( Trigger.Activate ) )
				return false;

			if( !this.CanPayAbilityCost( ability ) )
				return false;

			var	sp = sgame.GetPlayer( this.GetPlayerIdx( sgame ) );
			if( !sp.CanPayAbilityCost( this, ability ) )
				return false;

			// For example, usedOnTurn 5 blocks activation on turn 5 but allows it again on turn 6.
			if( ability.OncePerTurn && ability.usedOnTurn == sgame.Turn )
				return false;

			if( ability.Data.targetFlags.HasAnyFlags( TargetFlagPreset.CardsInGraveyard ) && !ability.HasGraveyardTargets( sgame, this, Trigger.Activate ) )
				return false;

			if( ability.Data.targetFlags.HasAnyFlags( TargetFlagPreset.CardsInLibrary ) && !ability.HasLibraryTargets( sgame, this, Trigger.Activate ) )
				return false;

			if( ability.Data.activationConditionEval != null ) {
				var context = new SActivationContext( sgame, this );
				// The condition yields a number, and only 0 counts as failing.
				if( ability.Data.activationConditionEval.Evaluate( ref context ) == 0 ) {
					return false;
				}
			}

			return true;
		} // CanActivateAbility

		public bool IsTriggeredOnTarget( SGame sgame, ISEntity target, Trigger trigger ) {
			return this.scard.IsTriggeredOnTarget( sgame, target, trigger );
		}

		/// <summary>
		/// A null cost is always payable. Energy cost 2 against Energy 1 fails, and an action cost
		/// fails once HasAction is false.
		/// </summary>
		public bool CanPayAbilityCost( SCardAbility ability ){
			if( ability.Cost == null )
				return true;

			if( ability.Cost.costEnergy > this.Energy )
				return false;
			if( ability.Cost.costEnergyAction && !this.HasAction )
				return false;
			return true;
		}

		/// <summary>
		/// Re-checks payability, then spends the action and subtracts energy; for example, energy 3
		/// with cost 2 leaves 1. Only this modifier's fields change here. Returns false without
		/// changing anything if the cost can't be paid.
		/// </summary>
		public bool PayAbilityCost( SCardAbility ability, Presentation presentation ){
			if( ability.Cost == null )
				return true;
			if( !this.CanPayAbilityCost( ability ) )
				return false;

			if( ability.Cost.costEnergyAction )
				this.HasAction = false; // activatable icon changes upon bag updates
			this.energy       -= ability.Cost.costEnergy;

			if( presentation.IsActive ){
				// Captured after spending, so the view shows the values after payment.
				var _action = this.HasAction;
				var _energy = this.Energy;

				presentation.Sequence( this.Iid, PresentationChannel.Property, localSortingWait: 0.0f, duration: 0.2f, () => {
					var gobj = GameController.Instance.GetObject<PlayerModifier>( this.Iid );
					if( XDebug.Verify( gobj != null ) ) {
						gobj.UpdateEnergy( _energy );  
						gobj.UpdateHasAction( _action );
					}
				});
			}
			return true;
		}

		#endregion


		public SCardAbility[] GetAbilities(){
			return this.Abilities.GetAbilities( this.CardData );
		}

		/// <summary>
		/// Lazy iterator: the context is built on first enumeration, and each ability is yielded
		/// only if it triggers on the given targets.
		/// </summary>
		public IEnumerable<SCardAbility> GetAbilitiesTriggeredOnTargets( SGame sgame, ISEntity[] targets, Trigger trigger ) {
			var context = new SActivationContext( sgame, sactor:this, trigger, targets );
			foreach( var ability in this.GetAbilities() ) {
				if( ability.IsTriggeredOnTarget( context ) ) {
					yield return ability;
				}
			}
		}


		#region Artifacts
		/// <summary>
		/// Pairs a modifier id with its abilities. ChangeController collects these from
		/// SimulateDestroyPlayerModifier and hands them to the destroy presentation.
		/// </summary>
		public struct PlayerModifierToDestroy{
			public IID iid;
			public SAbilities abilities;
			public PlayerModifierToDestroy( IID iid, SAbilities abilities ){
				this.iid       = iid;
				this.abilities = abilities;
			}
		}

		/// <summary>
		/// Unlike the other ability helpers, this notifies unconditionally, whether or not anything
		/// was removed.
		/// </summary>
		private void removeInPlayAbilities( ref AddOrRemoveAbilityContext context ){
			this.scard.RemoveInPlayAbilities(ref context);
			this.OnAddOrRemoveAbilities( ref context );
		}

		/// <summary>
		/// Does nothing and returns false when validation returns a non-null result. Otherwise it
		/// removes the modifier from its controller's slots, strips in-play abilities, then
		/// presents the return. Abilities are cloned after removal, so the view receives the
		/// remaining set.
		/// </summary>
		public bool ReturnFromPlay( SActivationContext activationContext ){
			if( GameSimulator.ValidateDestroyPlayerModifier( activationContext.sgame, this ) != null )
				return false;

			var _sp = activationContext.sgame.GetPlayer( this.GetPlayerIdx( activationContext.sgame ) );
			_sp.RemovePlayerModifier( activationContext.sgame, this );

			var context = new AddOrRemoveAbilityContext( ref activationContext, this );
			this.removeInPlayAbilities( ref context );

			using( var presentation = new Presentation( "PlayerModifier.ReturnFromPlay" ) ) {
				if( activationContext.sgame.IsPresentation ) {
					var playerIid         = _sp.Iid;
					var artifactIid       = this.Iid;
					var scardIid          = this.SCard.Iid;
					var postReturnAbilities = this.Abilities.Clone();

					presentation.Block( playerIid, PresentationChannel.PlayerModifiers, localSortingWait: 0.0f, duration: 0.5f );
					presentation.Sequence(iid, 0f, 0f, () => {
						var gobj = GameController.Instance.GetObject<PlayerModifier>( artifactIid );
						if( XDebug.Verify( gobj != null ) )
							gobj.ReturnFromPlay( postReturnAbilities );
					});
				}
			}
			return true;
		}

		#endregion // Artifacts

		/// <summary>
		/// Uses the context the caller built and notifies only when SAbilities accepts the ability.
		/// </summary>
		public bool AddAbility( SCardAbility ability, ref AddOrRemoveAbilityContext context ){
			if( this.scard.abilities.AddAbility( this.CardData, ability, ref context ) ){
				this.OnAddOrRemoveAbilities( ref context );
				return true;
			}
			return false;
		}

		/// <summary>
		/// Notifies and returns true only when SAbilities reports the removal.
		/// </summary>
		public bool RemoveAbility( ref SActivationContext activationContext, CardAbilityData abilityData, BrisaTec.IID sourceIid ){
			var context = new AddOrRemoveAbilityContext( ref activationContext, this );
			if( this.scard.abilities.RemoveAbilitySoft( this.CardData, abilityData, sourceIid, ref context ) ){
				this.onAddOrRemoveAbilities( ref context );
				return true;
			}
			return false;
		}

		public void RemoveSourcedAbilities( ref SActivationContext activationContext, BrisaTec.IID source, HashSet<GUID> abilityGuids ){
			var context = new AddOrRemoveAbilityContext( ref activationContext, this );
			// Forces the acting entity to this modifier before the removal runs.
			context.ActivationContext.sactor = this;
			// sourced abilities does not depend on whether the source card is still in hand (for cases such as ones to enable precogs wire)
			// so no condition of haventGoneToOpponentHand (necessary status then was wraithborn self)
			if( this.scard.abilities.RemoveSourcedAbilities( (ISEntity) this, source, abilityGuids, ref context ) ) {
				this.onAddOrRemoveAbilities( ref context );
			}
		}

		/// <summary>
		/// Snapshots the abilities and the added and removed condition-evaluation lists. Effects
		/// play for added ones, then removed ones, before the view's abilities are overwritten. The
		/// abilities-changed scheduling runs whether or not the game is presenting.
		/// </summary>
		private void onAddOrRemoveAbilities( ref AddOrRemoveAbilityContext context ){
			if( context.ActivationContext.sgame.IsPresentation ) {
				using( var presentation = new Presentation( "Player.OnAddOrRemoveAbilities" ) ) {
					var iid = this.Iid;
					var abilities = this.Abilities.Clone();
					var addedConditionEvalAbilities = context.AddedConditionEvalAbilities;
					var removedConditionEvalAbilities = context.RemovedConditionEvalAbilities;
					presentation.Sequence( this.Iid, PresentationChannel.Property, localSortingWait: 0.0f, () => {
						var gobj = GameController.Instance.TryGetObject<PlayerModifier>( iid );
						if( gobj != null ) {
							CardAbilities.TryPlayConditionEvalAbilitiesFx( addedConditionEvalAbilities, gobj, true );
							CardAbilities.TryPlayConditionEvalAbilitiesFx( removedConditionEvalAbilities, gobj, false );
							gobj.OverwriteAbilities( abilities );
						}
					});
				}
			}
			SAbilities.TryScheduleOnAbilitiesChanged( ref context, this );
		}

		/// <summary>
		/// Clamps delta and writes the applied amount back through ref. With perform false it is a
		/// dry run that reports whether a change would happen. Damage example: durability 3, delta
		/// -5 clamps to -3, durability becomes 0 and the modifier is destroyed. Heal example: max
		/// 4, durability 2, delta +5 clamps to +2. A delta of 0 skips both branches and returns
		/// true.
		/// </summary>
		public bool DurabilityModify( SGame sgame, ref int delta, bool perform = true ){
			if( !this.HasDurability )
				return false;

			int durability = this.Durability;
			if( delta < 0 ) {
				int minDelta = -durability;
				delta        = XMath.Clamp( delta, minDelta, 0 );
				if( delta >= 0 ) // no count change
					return false;

				if( perform ) {
					durability    += delta;
					this.durability   = durability;

					if( durability <= 0 ){
						// At 0 or below, the modifier is destroyed instead of presenting a
						// durability change.
						GameSimulator.DestroyPlayerModifier( sgame, this );
					} else {
						this.sequenceModifyDurability( sgame, delta, durability );
					}
				}
			} else if( delta > 0 ) {
				// A modifier already at 0 cannot be healed.
				if( durability <= 0 ) 
					return false;
				int maxDelta = this.MaxDurability - durability;
				delta        = XMath.Clamp( delta, 0, maxDelta );
				if( delta <= 0 ) // no count change
					return false;

				if( perform ) {
					durability        += delta;
					this.durability    = durability;
					this.sequenceModifyDurability( sgame, delta, durability );
				}
			}
			return true;
		}

		/// <summary>
		/// Presentation only; the durability value has already been changed by the caller.
		/// </summary>
		private void sequenceModifyDurability( SGame sgame, int delta, int dur ) {
			if( sgame.IsPresentation ) {
				using( var presentation = Presentation.Build( sgame, "ModifyDurability" ) ) {
					if( presentation.IsActive ) {
						PlayerModifier.SequenceModifyDurability( sgame, this, delta, dur, presentation );
					}
				}
			}
		}

		/// <summary>
		/// Returns null on success or an error message. This modifier's nested one takes its old
		/// slot. At the destination, a modifier that has the StackingArtifact flag and the same
		/// base card stacks on top of the occupant. Otherwise the occupant is destroyed and a free
		/// slot is used.
		/// </summary>
		public string ChangeController( SPlayer newSController, int slotIndex ){
			var sgame   = newSController.SGame;
			var oldSController = sgame.GetPlayer( this.playerIndex );

			// remove from previous player
			var stackArtifact = this.SubEntity as SPlayerModifier;
			this.subEntity = null;
			// The nested modifier, or null, takes over the old slot, so a stack loses only its
			// top.
			oldSController.PlayerModifiers[ this.SlotIndex ] = stackArtifact;
			oldSController.ShiftPlayerModifiers();

			// add to new player as a sub artifact if a same artifact exists
			var destinationArtifact = newSController.GetPlayerModifier( slotIndex );
			var stackingArtifact    = false;
			var expectedHasAction   = true;
			List<PlayerModifierToDestroy> modifiersToDestroy = null;
			bool cardNotPlayedFromHand = false;

			if( destinationArtifact != null ) {
				stackingArtifact = CardData.EffectFlags.HasFlags( CardEffectFlag.StackingArtifact ) && this.BaseGuid == destinationArtifact.BaseGuid;
				if( stackingArtifact ){
					this.subEntity = destinationArtifact;
					newSController.PlayerModifiers[ slotIndex ] = null;
					// When stacking, the new top inherits the action state of the modifier it
					// covers.
					expectedHasAction = destinationArtifact.HasAction;
				} else {
					//remove the existing artifact in the new controller's side
					if( destinationArtifact.ActionTargetType != ActionTarget.Type.PlayerModifier ) //don't treat artifacts as played-from-hand - in case we are replacing an existing card with another artifact, 
						cardNotPlayedFromHand=true;	                                               //   or vice versa; such artifact effects that exist as cards when they enter play in this manner use a hard-coded action; the active trigger doesn't exist because the effect involves an existing card.
					GameSimulator.SimulateDestroyPlayerModifier( sgame, destinationArtifact, cardNotPlayedFromHand, true, ref modifiersToDestroy );

					//now get a free slot for the new artifact
					slotIndex = newSController.GetOpenPlayerModifierSlotIndex();
					if( !XDebug.Verify( slotIndex >= 0 ) ){
						return "PlayerModifier.ChangeController - no available slot index";
					}
				}
			}

			// Controller and slot are switched before triggers fire, so abilities see the new
			// controller.
			this.playerIndex = newSController.Index;
			this.slotIndex = slotIndex;
			newSController.PlayerModifiers[ slotIndex ] = this;

			if( this.Abilities.HasOverride ) {
				var cardAbilities = this.Abilities.GetAbilities( this.CardData );
				for( int i = 0; i < cardAbilities.Length; ++i ) {
					var ability = cardAbilities[ i ];
					// Abilities flagged to expire when their relation to the source changes are
					// scheduled for re-evaluation, but only while the source entity still exists.
					if( 0 != ( ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceRelationChanged ) ) {
						var sactor = sgame.GetEntity( ability.Source );
						if( sactor != null ) {
							sgame.Schedule( TriggerQueueNode.Type.ExpiresWhenSourceRelationChangedAbilities, new SActivationContext( sgame, this, TriggerSet.None, sactor ) );
						}
					}
				}
			}

			SAbilities.TriggerAbilities( new SActivationContext( sgame, this, Trigger.ChangeController, this ) );

			// Applied after the ChangeController trigger, so it overrides any action change made
			// there. Energy resets to the card's full value when the card has energy.
			this.HasAction = expectedHasAction;
			if( this.CardData.HasEnergy ) {
				this.Energy = this.CardData.Energy;
			}

			if( sgame.IsPresentation ) {
				using( var presentation = Presentation.Build( sgame, "ChangeController" ) ) {
					var subPlayerModifierIid   = IID.Invalid;
					SAbilities subPlayerModifierAbilities;

					var iid           = this.Iid;
					var _action       = this.HasAction;
					var abilities    = this.Abilities.Clone();
					var cardowner = this.scard.owner;
					var cardiid   = this.scard.iid;
					var cardguid  = this.scard.CardGuid;
					var burnState = this.scard.BurnState;
					var cardFlags = this.scard.Flags;
					var oldlayerIid    = oldSController.Iid;
					var oldControllerIndex = oldSController.Index;
					var newControllerIndex = newSController.Index;
					var energy = this.Energy;
					subPlayerModifierAbilities = default;

					if( stackArtifact != null ) {
						subPlayerModifierIid = stackArtifact.Iid;
						subPlayerModifierAbilities = stackArtifact.Abilities.Clone();
					}

					BrisaTec.IID newSubEntityIid = BrisaTec.IID.Invalid;
					// When stacking, the covered modifier's id is passed as the new nested entry.
					// Otherwise the destroyed occupants are presented.
					if( stackingArtifact && destinationArtifact!=null ){
						newSubEntityIid = destinationArtifact.Iid;
					} else {
						PlayerModifier.SequenceDestroyPlayerModifier( sgame, playerIndex, modifiersToDestroy, cardNotPlayedFromHand, presentation, false );
					}

					presentation.Block( oldlayerIid, PresentationChannel.PlayerModifiers, localSortingWait: 0.0f, duration: 0.5f );
					presentation.Sequence( iid, PresentationChannel.All, localSortingWait: 0.0f, duration: 0.0f, () => {
						PlayerModifier.StealArtifact( oldControllerIndex, newControllerIndex, slotIndex, iid, abilities: abilities, _action, energy, newSubEntityIid, subPlayerModifierIid, subPlayerModifierAbilities );

						// change the controller of the card object representing this artifact (each artifact is always associated with a card)
						GameController.TrackCard( cardowner, newControllerIndex, cardiid, cardguid, burnState, cardFlags, GameController.Instance.SGame.AllPlayersRevealedFlags, CardTracker.TrackedZone.InPlay );
					});
				}
			} else {
				// On reload without presentation, only the card tracker is updated with the new
				// controller.
				if( sgame.IsPopulateOnReload ) {
					if( this.scard != null ) {
						GameController.TrackCard( this.scard.owner, this.controller, this.scard.iid, this.scard.cardguid, this.scard.BurnState, this.scard.Flags, sgame.AllPlayersRevealedFlags, CardTracker.TrackedZone.InPlay );
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Changes only the stored index. It does not move the modifier within the player's slot
		/// array.
		/// </summary>
		public void SetSlotIndex( int index ){
			this.slotIndex = index;
		}

		#region [De]serialization

		public void OnBeforeJsonSerialize( Json.OptionFlags flags ){
		}

		/// <summary>
		/// Prefers the database entry and falls back to the card's own data.
		/// </summary>
		public void OnAfterJsonDeserialize( Json.OptionFlags flags ){
			this.cardData = CardDatabase.Instance.GetCardData( this.cardGuid ) 
				?? (this.scard == null ? null : this.scard.CardData);
		}

		/// <summary>
		/// Fails on a duplicate Iid, a controller mismatch with the loading player, or a missing
		/// card. The card's zone is set before its own fixup, then the game link is set and the
		/// entity is restored. Returns false at the first failure, including one in the nested
		/// modifier.
		/// </summary>
		public bool OnAfterJsonDeserialize1Self( SGame sgame, SPlayer splayer ){
			if( !XDebug.Verify( sgame.GetEntity<SEntity>( this.Iid ) == null, "Game state deserialization player modifier Iid duplication" ) ) 
				return false;
			if( !XDebug.Verify(  this.GetPlayerIdx( sgame ) == splayer.Index, "Game state deserialization player modifier controller mismatch" ) ) 
				return false;
			if( !XDebug.Verify( this.scard != null, "Game state deserialization player modifier null scard" ) ) 
				return false;

			this.scard.Zone = TargetZone.InPlay;
			if( !this.scard.OnAfterJsonDeserialize1Self( sgame, this, sgame.AllPlayersRevealedFlags, sgame.AllPlayersRevealedFlags ) ) // can't be done without the context of place
			    return false;
			this.sgame = sgame;
			sgame.RestoreEntity( iid, this );

			// Saves with a setup version below 25 get durability reset to the card's health.
			if( sgame.GameSetup.Version < 25 && this.scard.CardData.HasDurability ) {
				this.durability = this.scard.CardData.health;
			}
			if( this.subEntity != null && !this.subEntity.OnAfterJsonDeserialize1Self( sgame, splayer ) )
				return false;
			return true;
		}

		/// <summary>
		/// Second pass, run after every entity exists. It finishes the card, then the nested
		/// modifier.
		/// </summary>
		public bool OnAfterJsonDeserialize2Post( SGame sgame, SPlayer splayer ){
			if( !this.scard.OnAfterJsonDeserialize2Post( sgame, this ) ) // setting scard and state
				return false;

			if( this.subEntity != null && !this.subEntity.OnAfterJsonDeserialize2Post( sgame, splayer ) )
				return false;
			return true;
		}

		/// <summary>
		/// Folds values in a fixed order: the Iid unless IgnoreIid is set, the card, controller,
		/// energy, durability, hasAction as 1.0f or 0.0f, then the nested modifier. Print must keep
		/// the same order to reproduce the hash.
		/// </summary>
		public uint Checksum( uint cur, ChecksumFlags checksumFlags ){
			uint ret = cur;
			if( ( checksumFlags & ChecksumFlags.IgnoreIid ) == 0 )
				ret = CRC32.Add( (uint) this.Iid, ret );
			ret = this.scard.Checksum( ret, checksumFlags );
			ret = CRC32.Add( (uint) this.playerIndex, ret );
			ret = CRC32.Add( (uint) this.energy, ret );
			ret = CRC32.Add( (uint) this.durability, ret );
			ret = CRC32.Add( this.hasAction ? 1.0f : 0.0f, ret );

			if( this.subEntity != null )
				ret = this.subEntity.Checksum( ret, checksumFlags );
			return ret;
		}

		/// <summary>
		/// Writes each value next to the running hash in hex, so two prints can be compared to find
		/// the first field that diverges. A nested entry is printed only if it is an
		/// SPlayerModifier.
		/// </summary>
		public uint Print( StringBuilder strb, uint cur, ChecksumFlags checksumFlags ){
			uint ret = cur;
			if( ( checksumFlags & ChecksumFlags.IgnoreIid ) == 0 )
				ret = CRC32.Add( (uint) this.Iid, ret );
			ret = this.scard.Print( strb, ret, checksumFlags );
			strb.AppendFormat( "playerIndex: {0} [{1:x}]\n", this.playerIndex, ret = CRC32.Add( (uint) this.playerIndex, ret ) );
			strb.AppendFormat( "energy: {0} [{1:x}]\n", this.energy, ret = CRC32.Add( (uint) this.energy, ret ) );
			strb.AppendFormat( "durability: {0} [{1:x}]\n", this.durability, ret = CRC32.Add( (uint) this.durability, ret ) );
			strb.AppendFormat( "hasAction: {0} [{1:x}]\n", this.hasAction, ret = CRC32.Add( this.hasAction ? 1.0f : 0.0f, ret ) );
			if( this.subEntity != null ){
				var ssubEntity = this.subEntity as SPlayerModifier;
				if( XDebug.Verify( ssubEntity != null ) ){
					ret = ssubEntity.Print( strb, ret, checksumFlags );
				}
			}

			return ret;
		}

		#endregion


		#region Object overloads
		/// <summary>
		/// Uses a placeholder name when no card is attached.
		/// </summary>
		public override string ToString() {
			var cardName = "UnknownPlayerModifier";
			if( this.scard != null )
				cardName = this.scard.Name;
			return string.Format( "SPlayerModifier({0}[{1}])@{2}", cardName, this.cardGuid, this.iid );
		}
		#endregion
	} // SPlayerModifier

}
