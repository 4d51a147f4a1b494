/*
 * Presents a player's power relic: it instantiates the relic's prefab, keeps its animator and cost
 * badge in step with the simulated game state, and turns pointer input into ability activation.
 * Init or CreateDefault load the prefab for a card guid through instancePowerObject and then
 * refresh the cost. Play phase, action and enable events all lead into UpdateActionIndicators. A
 * left click or drag either activates directly or starts targeting, with IsValidTarget filtering
 * targets, onEnterTargetFn and onExitTargetFn showing and hiding a preview, and OnEndTargeting
 * activating or cancelling. Activation builds a GameAction against the SRelic with the same Iid
 * and hands it to GamePerformer.
 */
using System.Collections;
using BrisaTec.Util;
using Moona;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BrisaTec.Ccg
{
	public class PowerObject :
		RelicObject,
		IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler,
		IBeginDragHandler, IDragHandler, IEndDragHandler,
		IBeginPlayPhaseHandler, IEndPlayPhaseHandler
	{
		/// <summary>
		/// Hashed once; the names must match the parameters of the instantiated prefab's animator.
		/// </summary>
		private static readonly int AnimatorParamCanUse = Animator.StringToHash( "CanUse" );
		private static readonly int AnimatorParamThreatenUse = Animator.StringToHash( "ThreatenUse" );
		private static readonly int AnimatorParamUnthreatenUse = Animator.StringToHash( "UnthreatenUse" );
		private static readonly int AnimatorParamBeginUse = Animator.StringToHash( "BeginUse" );

		public TouchableGraphic touchable;
		public Transform Container;
		public RectTransform Cost;
		public bool HideIfEmpty;

		/// <summary>
		/// The instantiated prefab and the Animator on its root; both are null when no prefab
		/// loaded, so every animator use checks for null.
		/// </summary>
		private GameObject powerObject;
		private Animator animator;
		/// <summary>
		/// Long-press timer started on pointer down and stopped on pointer up; it can only zoom if
		/// the press outlasts InputNormalizer.LongPressSeconds.
		/// </summary>
		private Coroutine tooltipLongClickCoroutine;

		public RectTransform PointerHitRect => touchable?.rectTransform;

		protected override void Start()
		{
			base.Start();
		}

		/// <summary>
		/// Indicator updates are skipped while disabled, so enabling catches up on any change that
		/// was missed.
		/// </summary>
		private void OnEnable()
		{
			UpdateActionIndicators();
		}

		public static void CreateDefault( Presentation presentation, SPlayer splayer )
		{
			if ( !XDebug.Verify( presentation.IsActive ) )
			{
				return;
			}

			// Only the index is captured; the Player is looked up again when the sequenced step
			// runs.
			var playerIndex = splayer.Index;

			presentation.Sequence( splayer.Iid, 0f, () =>
			{
				var player = GameController.GetPlayer( playerIndex );

				if ( XDebug.Verify( player.Power != null && MTSingleton<CardDatabase>.Instance.Relics.DefaultPower != null ) )
				{
					// Goes straight to instancePowerObject with the default power, without
					// rerunning Init.
					player.Power.instancePowerObject( player, MTSingleton<CardDatabase>.Instance.Relics.DefaultPower.guid );
					player.Power.UpdateCost();
				}
			} );
		}

		public override void Init( Player player, IID iid, PathCard card, Transform tooltipTarget )
		{
			base.Init( player, iid, card, tooltipTarget );

			// Removes any prefab left from an earlier Init before the new card's prefab is loaded.
			destroyPowerObject();

			if ( XDebug.Verify( Owner != null ) )
			{
				instancePowerObject( Owner, card.CardGuid );
			}

			UpdateCost();
		}

		private void instancePowerObject( Player player, GUID cardGuid )
		{
			destroyPowerObject();

			if ( MTSingleton<CardDatabase>.Instance.Relics.ByCardGuid.TryGetValue( cardGuid, out var data ) )
			{
				// Back and front players use different assets of the same relic entry. An unknown
				// guid logs a warning and leaves no prefab, so the animator stays null.
				string assetName = player.IsBackPlayer ? data.assetback : data.assetfront;
				GameObject powerObjectPrefab = GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>( assetName );
				if ( powerObjectPrefab != null )
				{
					powerObject = Instantiate( powerObjectPrefab, Container != null ? Container : transform );
					if ( powerObject != null )
					{
						animator = powerObject.GetComponent<Animator>();
					}
				}
			}
			else
			{
				XDebug.LogWarning( "Path card {0} missing world asset.", Card != null ? Card.Name : cardGuid.ToHexString() );
			}

			// An invalid or default power hides the whole object when HideIfEmpty is set; this
			// class never makes it active again.
			if ( cardGuid == GUID.Invalid || cardGuid == MTSingleton<CardDatabase>.Instance.Relics.DefaultPower.guid )
			{
				if ( HideIfEmpty )
				{
					gameObject.SetActive( false );
				}
			}
		}

		private void destroyPowerObject()
		{
			if ( powerObject != null )
			{
				Destroy( powerObject );
				powerObject = null;
				// Dropping the animator together with its prefab keeps later calls from touching a
				// destroyed component.
				animator = null;
			}
		}

		public override void OnDestroy()
		{
			base.OnDestroy();
			destroyPowerObject();
		}

		public void OnBeginPlayPhase( bool resume )
		{
			UpdateActionIndicators();
		}

		public void OnEndPlayPhase()
		{
			UpdateActionIndicators();
		}

		public void UpdateActionIndicators()
		{
			if ( !isActiveAndEnabled )
			{
				return;
			}

			UpdateCost();

			if ( animator != null )
			{
				bool canUse = false;

				var sgame = SceneSingleton<GameController>.Instance.SGame;
				var sRelic = sgame.GetEntity<SRelic>( Iid );
				// The power counts as usable only on the controller's turn, in a valid game, after
				// the turn has begun, and when the relic has an ability it can activate.
				if ( Controller.IsCurrentTurn && GameController.IsGameValid && SceneSingleton<GameController>.Instance.HasTurnBegun )
				{
					canUse = sRelic != null && sRelic.CanActivateAnyAbilities( sgame );
				}

				if ( canUse )
				{
					animator.SetBool( AnimatorParamCanUse, true );
					// Runs on every evaluation that finds the power usable, not only when it
					// changes to usable.
					Hints.OnPowerReady();
				}
				else
				{
					// Clearing the queued threaten triggers keeps them from firing after the power
					// has become unusable.
					animator.ResetTrigger( AnimatorParamThreatenUse );
					animator.ResetTrigger( AnimatorParamUnthreatenUse );
					animator.SetBool( AnimatorParamCanUse, false );
				}
			}
		}

		public override void UpdateHasAction( bool hasAction )
		{
			base.UpdateHasAction( hasAction );
			UpdateActionIndicators();
		}

		public override void UpdateFreeActivations( int freeActivations )
		{
			base.UpdateFreeActivations( freeActivations );
			UpdateActionIndicators();
		}

		public override void OnSelected( SelectionController controller )
		{
			ShowCardTooltip( true );
		}

		public override void OnUnselected( SelectionController controller )
		{
			ShowCardTooltip( false );
		}

		public void EnableRaycast( bool value )
		{
			if ( XDebug.Verify( touchable != null ) )
			{
				touchable.raycastTarget = value;
			}
		}

		public void OnPointerEnter( PointerEventData eventData )
		{
			if ( !GameController.IsGameValid || Controller == null || !XDebug.Verify( Card != null ) )
			{
				return;
			}

			base.OnPointerEnter( eventData );

			if ( Controller.IsUiEnabled && CanActivate && !ModalStates.Instance.IsActive( ModalState.Targeting ) )
			{
				GlobalSingleton<AudioData>.Instance.GameplayButtonHover?.Play2D();
			}
		}

		public void OnPointerDown( PointerEventData eventData )
		{
			if ( !GameController.IsGameValid || Controller == null || !XDebug.Verify( Card != null ) )
			{
				return;
			}

			// Started for any button; OnPointerUp stops it, so only a held press reaches the zoom.
			MonoBehaviourUtil.SafeStartSingleCoroutine( this, ref tooltipLongClickCoroutine, ShowCardTooltipDelayed() );

			if ( eventData.button == PointerEventData.InputButton.Left && Controller.IsUiEnabled && CanActivate && !ModalStates.Instance.IsActive( ModalState.Targeting ) )
			{
				GlobalSingleton<AudioData>.Instance.GameplayButtonClick?.Play2D();
			}
		}

		public void OnPointerUp( PointerEventData eventData )
		{
			MonoBehaviourUtil.SafeStopCoroutine( this, ref tooltipLongClickCoroutine );
		}

		IEnumerator ShowCardTooltipDelayed()
		{
			yield return new WaitForSeconds( InputNormalizer.LongPressSeconds );

			// The wait can outlive the game scene or the front player, so both are checked again
			// afterwards.
			if ( !SceneSingleton<GameController>.IsInstantiated || SelectionController.FrontPlayer == null )
			{
				yield break;
			}

			if ( CanBeZoomed() )
			{
				if ( ModalStates.Instance.IsActive( ModalState.Targeting ) )
				{
					yield break;
				}

				SelectionController.FrontPlayer.TrySelect( this );
				Zoom();
			}
		}

		public override void OnPointerClick( PointerEventData eventData )
		{
			if ( !GameController.IsGameValid || Controller == null || !XDebug.Verify( Card != null ) )
			{
				return;
			}

			switch ( eventData.button )
			{
				case PointerEventData.InputButton.Left:
					if ( Controller.IsUiEnabled && CanActivate && !ModalStates.Instance.IsActive( ModalState.Targeting ) )
					{
						ShowCardTooltip( false );
						
						// Targeted abilities hand off to the TargetingController, whose end
						// callback calls OnEndTargeting; untargeted ones activate at once with
						// NullEntity.
						if ( Card.RequiresTargetSelection( Trigger.Activate ) )
						{
							SceneSingleton<TargetingController>.Instance.StartTargeting(
								GameController.GetActiveController( this ),
								this, TargetingStyle.Default, true,
								IsValidTarget,
								args => { OnEndTargeting( args.target ); },
								onEnterTargetFn,
								onExitTargetFn
							);
						}
						else
						{
							Activate();
						}
					}
					break;
			}
		}

		public void OnBeginDrag( PointerEventData eventData )
		{
			if ( !XDebug.Verify( Controller != null && Card != null ) )
			{
				return;
			}

			if ( Controller.IsUiEnabled && CanActivate && Card.RequiresTargetSelection( Trigger.Activate ) )
			{
				// With isLocalUIAction true, this plays ThreatenUse without drawing casting
				// arrows; the PowerActivateTargeting modal state set next is cleared in
				// OnEndTargeting.
				BeginActivateAbility( 0.1f, null, true );
				ModalStates.Instance.Set( ModalState.PowerActivateTargeting );
				
				SceneSingleton<TargetingController>.Instance.StartDragTargeting(
					GameController.GetActiveController( this ),
					this, TargetingStyle.Default, true,
					IsValidTarget,
					args => { OnEndTargeting( args.target ); },
					onEnterTargetFn,
					onExitTargetFn
				);
			}
			else
			{
				// Clearing pointerDrag ends the drag for this object, so the drag handlers below
				// get no further calls.
				eventData.pointerDrag = null;
			}
		}

		public void OnDrag( PointerEventData eventData )
		{
		}

		public void OnEndDrag( PointerEventData eventData )
		{
		}

		public bool CanActivate
		{
			get
			{
				bool canUse = false;
				if ( Card == null || Controller == null )
				{
					return false;
				}

				// Gated by GameController.CanPerformNormalTurnActions for the controller's index,
				// not by the turn checks used in UpdateActionIndicators; a null Card or Controller
				// gives false.
				if ( GameController.CanPerformNormalTurnActions( Controller.Index ) )
				{
					var sgame = SceneSingleton<GameController>.Instance.SGame;
					var sRelic = sgame.GetEntity<SRelic>( Iid );
					canUse = sRelic != null && sRelic.CanActivateAnyAbilities( sgame );
				}

				return canUse;
			}
		}

		private bool IsValidTarget( IEntity target )
		{
			var sgame = SceneSingleton<GameController>.Instance.SGame;
			// Sets the game's ActingPlayer to the owner before the query; a target that is absent
			// from the game is rejected.
			sgame.ActingPlayer = Owner.Index;
			var sRelic = sgame.GetEntity<SRelic>( Iid );
			if ( sRelic != null )
			{
				var sTarget = sgame.GetEntity<SEntity>( target.Iid );
				if ( sTarget != null )
				{
					return sRelic.IsTriggeredOnTarget( sgame, sTarget.ISEntity, Trigger.Activate );
				}
			}

			return false;
		}

		private void onEnterTargetFn( IEntity target )
		{
			// Previews are built only when ExtendedCombatPreview is on.
			if ( !GlobalSingleton<ClientController>.Instance.ExtendedCombatPreview )
			{
				return;
			}

			var sgame = SceneSingleton<GameController>.Instance.SGame;
			var sRelic = sgame.GetEntity<SRelic>( Iid );
			if ( !XDebug.Verify( sRelic != null ) )
			{
				return;
			}

			// A target of type None maps to NullSEntity, so an untargeted activation can still be
			// previewed.
			ISEntity ientityTarget = target.ActionTargetType == ActionTarget.Type.None
				? NullSEntity.Instance
				: sgame.GetEntity( target.Iid );
			if ( ientityTarget == null )
			{
				return;
			}

			var playerIdx = sRelic.GetPlayerIdx( sgame );

			sgame.ActingPlayer = playerIdx;
			// The preview applies the same activate action that Activate would perform, in the
			// target's lane; any error logs a warning and nothing is shown.
			var previewDispose = new GameActionPreview( sgame, sgame.ActingPlayer, ientityTarget.Lane );
			var action = GameAction.BuildActivateAbility( sRelic, ientityTarget.BuildActionTarget() );

			previewDispose.SpecificOnly = false;
			var error = previewDispose.ApplyAction( PlayerIdx, action );
			if ( !XDebug.VerifyWarn( error == null, "Failed to preview activate power: {0}", error ) )
			{
				return;
			}

			previewDispose.Show();
		}

		private void hidePreview()
		{
			// Removes every persistent effect keyed with the $preview_ prefix as well as the
			// preview itself.
			SceneSingleton<GameController>.Instance.RemoveKeyedPersistentFx( key => key.StartsWith( "$preview_" ) );
			GameActionPreview.Hide();
		}

		private void onExitTargetFn( IEntity target )
		{
			hidePreview();
		}

		private void OnEndTargeting( IEntity target )
		{
			hidePreview();
			ModalStates.Instance.Clear( ModalState.PowerActivateTargeting );
			// A null or NullEntity target means targeting ended without a choice, which plays
			// UnthreatenUse and cancels casting arrows instead of activating.
			if ( target != null && target != NullEntity.Instance )
			{
				Activate( target );
			}
			else
			{
				EndActivateAbility( 0.1f );
			}
		}

		public void BeginActivateAbility( float animLength, System.Collections.Generic.IEnumerable<ISEntity> targets, bool isLocalUIAction )
		{
			if ( animator != null )
			{
				animator.SetTrigger( AnimatorParamThreatenUse );
			}

			// Casting arrows are drawn only for actions that did not come from local input, when
			// arrows are enabled and the card data asks for a targeting line.
			if ( !isLocalUIAction && SceneSingleton<GameController>.Instance.ShowCastingArrows && CardData.TargetingLine )
			{
				ShowTargetingLines( Owner, targets );
			}
		}

		public void EndActivateAbility( float animLength )
		{
			if ( animator != null )
			{
				animator.SetTrigger( AnimatorParamUnthreatenUse );
			}

			SceneSingleton<TargetingController>.Instance.CancelCastingArrows( Iid );
		}

		private void Activate()
		{
			Activate( NullEntity.Instance );
		}

		private void Activate( IEntity target )
		{
			// Conditions are checked again because targeting may end after the power has stopped
			// being usable.
			if ( XDebug.Verify( Controller != null && Controller.IsUiEnabled && CanActivate ) )
			{
				var sgame = SceneSingleton<GameController>.Instance.SGame;
				var sRelic = sgame.GetEntity<SRelic>( Iid );
				if ( sRelic == null ) // Could have been removed by wipe.
				{
					return;
				}
				var sTarget = sgame.GetEntity( target.Iid );

				// A target that is not in the game falls back to ActionTarget.None, which is how
				// the NullEntity overload activates without a target.
				var action = GameAction.BuildActivateAbility( sRelic,
					sTarget != null ? sTarget.BuildActionTarget() : ActionTarget.None );

				GamePerformer.Instance.Perform( Controller, action );

				if ( animator != null )
				{
					// BeginUse fires after the action has been handed to GamePerformer.
					animator.SetTrigger( AnimatorParamBeginUse );
				}
			}
		}

		public void UpdateCost()
		{
			if ( Cost != null )
			{
				var sgame = SceneSingleton<GameController>.Instance.SGame;
				if ( sgame == null || !sgame.IsGameStarted )
				{
					return;
				}

				var sRelic = sgame.GetEntity<SRelic>( Iid );
				if ( sRelic == null )
				{
					return;
				}

				int freeCosts;
				// CastingCostClear returns the cost and reports freeCosts; the badge shows only
				// while freeCosts is above 0.
				int cost = sRelic.CastingCostClear( sgame, out freeCosts );

				if ( freeCosts > 0 )
				{
					Cost.gameObject.SetActive( true );

					var player = GameController.GetPlayer( sRelic.GetPlayerIdx( sgame ) );
					if ( !sgame.IsFourPlayer && player.IsBackPlayer )
					{
						// In a two-player game the back player's badge takes the absolute value of
						// its y, so a negative offset becomes positive.
						Cost.anchoredPosition = new Vector2( Cost.anchoredPosition.x, Mathf.Abs( Cost.anchoredPosition.y ) );
					}

					Text costText = Cost.gameObject.GetComponentInChildren<Text>();
					if ( XDebug.Verify( costText != null ) )
					{
						// For example, a cost of 2 shows 2, but with one free activation left it
						// shows 0.
						int toDisplay = sRelic.FreeActivations > 0 ? 0 : cost;
						costText.text = string.Format( "{0}", toDisplay );
					}
				}
				else
				{
					Cost.gameObject.SetActive( false );
				}
			}
		}
	}
}
