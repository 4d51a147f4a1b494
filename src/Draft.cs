/*
 * Runs the Unity scene where a player drafts cards. ShowDraft puts the draft state, title and done
 * callback in static fields and then loads the "Draft" scene. Start reads those fields, or builds
 * a standalone draft if none were set, then shows the current options and rebuilds the picks panel
 * and histogram. When logged in, each pick sends a request, and the response updates round,
 * options and picks. Once a response marks the draft done, the done callback fires after no pick
 * animations remain in flight, and OnDestroy clears the static fields.
 */
using System;
using System.Collections;
using BrisaTec.Util;
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class Draft : UnityEngine.MonoBehaviour 
	{
		public DraftOptionContainer DraftOptionContainer;
		public DraftPicksContainer DraftPicksContainer;
		public DraftPicksContainerResizer StatsToggle;
		public UnityEngine.Transform ZoomTarget;
		/// <summary>
		/// Update zooms or unzooms this object with the mouse wheel, and does nothing while it is
		/// null.
		/// </summary>
		public IZoomableObject ZoomCandidate;

		public float HistogramWidth = 300f;
		public float HistogramMargin = 4f;	
		public CardHistogram CardHistogram;

    /// <summary>
    /// SendPick raises this for each request it sends and handleDraftResponse lowers it for each
    /// reply, so it counts picks still waiting on the server.
    /// </summary>
    public int NetworkPendingDraftPickRequests = 0;

		private bool Done = false; // Used to trigger ending the draft only once any outstanding draft pick animations finish
		private static string s_title;
		/// <summary>
		/// Static so that ShowDraft can hand state to the instance created by the scene load; Round
		/// and TargetRounds read it without a null check, so they need it set first.
		/// </summary>
		internal static SDraft s_draftState = null;
		private static Action<Draft> s_doneAction;
		private UnityEngine.Coroutine updateSafeAreaCoroutine;
		public int Round { get { return s_draftState.Round; } }
		public int TargetRounds { get { return s_draftState.TargetRounds; } }
		public bool CanPick { get { return s_draftState != null && s_draftState.CanPick; } }
		public int ConcurrentPicks => s_draftState == null ? 0 : s_draftState.ConcurrentPicks;
		public uint CurrentPicks => s_draftState == null ? 0 : s_draftState.CurrentPicks;
		public CardList Collection => s_draftState == null ? null : s_draftState.Collection;

        /// <summary>
        /// A null draftState stops here before anything is stored or loaded; the statics must be
        /// set before LoadScene because the new instance's Start reads them.
        /// </summary>
        public static void ShowDraft(SDraft draftState, string title, Action pickAction, Action<Draft> doneAction)
		{
			if (XDebug.Verify(draftState != null) == false)
				return;

			s_draftState = draftState;
			s_draftState.OnPickAction = pickAction; // OnPickAction is a callback for a notification that the draft pick/random pick actions have been taken by a player
			s_title = title;
			s_doneAction = doneAction;

			ClientController.Instance.LoadScene( "Draft" );
		}

		private void Start()
		{
			ClientController.ApplicationInitialize();

			// Grab a reference to the DraftParameters. We'll need it potentially later to create and initialize
				// the draft state. The only reason to get it now is to determine if it's valid.
			SDraftParameters parameters = SDraftParameters.GetOrLoadFromResource( "DraftParameters" );
			XDebug.Verify( parameters != null );
			XDebug.Verify( parameters.CardSets != null );

			if ( XDebug.Verify( CardHistogram != null ) )
				CardHistogram.Init( StatsToggle, false, EnableStats , true);

			if ( s_title == null )
				s_title = "Title_Draft";

			TopBar.Init( titleKey: s_title, showCurrencyPanel: false, navButtonType: NavButtonType.Back, onNavButtonClick: OnBackButtonPressed, onEscape: EscapeKeyHandler );

			// No state was passed through ShowDraft, so a fresh standalone draft is created, with
			// every mana type from Blue up to Count unlocked.
			if ( s_draftState == null )
			{
				var statUnlockList = new System.Collections.Generic.HashSet<ManaType>();
				for(ManaType i = ManaType.Blue; i < ManaType.Count; ++i)
				{
					statUnlockList.Add(i);
				}
				// A seeded generator from the client is passed in, along with the parameters
				// loaded above, an empty GUID set and an empty card list.
				s_draftState = new SDraft(ClientController.Instance.CreateRng(), parameters, new System.Collections.Generic.HashSet<BrisaTec.GUID>(), new CardList(), statUnlockList, null, 0);
			}

			startOrContinue();
			MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref updateSafeAreaCoroutine, updateSafeArea());

			InputNormalizer.Normalize();
			SceneSingleton<FullScreenOverlay>.Instance.FadeInScene();

		}

		/// <summary>
		/// Rebuilds the picks panel from state already held, so a draft entered midway shows
		/// earlier picks; each relic counts once and each collection entry uses its value as the
		/// count.
		/// </summary>
		private void startOrContinue()
		{
			DraftOptionContainer.Show(s_draftState.CurrentOptions, s_draftState.CurrentPicks, s_draftState.ConcurrentPicks);
			DraftPicksContainer.ShowCardCountText(true);

			if ( s_draftState.Relics != null )
			{
				foreach( var relic in s_draftState.Relics )
					initCard( relic, 1 );
			}

			if ( s_draftState.Collection != null )
			{
				foreach( var card in s_draftState.Collection )
					initCard( card.Key, card.Value );
			}		
		}
		private BaseEditorCard instantiatePathCard( BrisaTec.GUID guid )
		{
			return UnityEngine.Object.Instantiate<EditorPathCard>( GameDatabase.Instance.prefabs.EditorPathCard, DraftPicksContainer.transform, false );
		}

		private BaseEditorCard instantiateEditorCard( CardData carddata, uint count )
		{
			var container = EditorCard.InstantiateEditorCard( carddata.IsFullArt, DraftPicksContainer.transform );
			container.HideCount();

			if ( ClientController.IsInstantiated )
				container.SetupCardback( ClientController.Instance.FavoriteCardback );
			
			return container;
		}

		/// <summary>
		/// An invalid GUID or a zero count is skipped; the card counts as owned when the client
		/// collection holds at least one copy of it.
		/// </summary>
		private void initCard( BrisaTec.GUID guid, uint count )
		{
			if ( XDebug.Verify( guid != BrisaTec.GUID.Invalid && count != 0 ) == false )
				return;

			if ( XDebug.Verify( DraftPicksContainer != null && DraftOptionContainer != null ) == false )
				return;

			bool owned = ClientController.IsInstantiated && ClientController.Instance.Collection != null && ClientController.Instance.Collection.GetCardCount( guid ) != 0;
			EditorCardInfo info = new EditorCardInfo( guid, count, true, owned );
			BaseEditorCard card = null;

			// Cards flagged to use a path card get the path prefab; all others get a regular
			// editor card.
			if ( info.Data.UsePathCard )
			{
				card = instantiatePathCard( guid );
			}
			else
			{
				card = instantiateEditorCard( info.Data, count );
			}

			if ( XDebug.Verify( card != null ) == false )
				return;

			card.transform.localPosition = UnityEngine.Vector3.zero;
			card.transform.localScale = DraftOptionContainer.CardScale;
			card.InteractableHighlight.sortingOrder = 1;

			card.info = info;
			card.Setup( false, true );

			DraftPicksContainer.Add( card );
			CardHistogram.Add( card );
			UnityEngine.Object.Destroy( card.gameObject ); // Only created to get the bound box dimensions
		}

		/// <summary>
		/// Unlike Pick, the done check waits for the animation callback, so the draft cannot end
		/// while this card is still moving.
		/// </summary>
		public void AnimatePick( BaseEditorCard card, int index )
		{
			SendPick( card.Guid, index );

			DraftPicksContainer.AnimateAndAdd( card, () =>
			{
				OnAnimatePickFinish( card );
			});

			CardHistogram.Add( card );
		}

		public void Pick( BaseEditorCard card, int index)
		{
			SendPick( card.Guid, index );

			DraftPicksContainer.Add( card );
			CardHistogram.Add( card );

			CheckDraftDone();
		}

		/// <summary>
		/// Round, options and picks are overwritten before the error check, so even a failed pick
		/// replaces them.
		/// </summary>
		internal void handleDraftResponse( DraftResponse response)
		{
      NetworkPendingDraftPickRequests--;
			s_draftState.Round = response.Round;
			s_draftState.CurrentOptions = new System.Collections.Generic.List<GUID>(response.CurrentOptions);
			s_draftState.CurrentPicks = response.CurrentPicks;

			if (XDebug.Verify(response.Error == null, "Pick failed: " + response.Error) == true)
			{
				if (ClientController.Instance.IsStandAlone == false) // If logged in, we need to register this response
				{
					s_draftState.HandlePickResponse(response);
				}

				// DraftDone takes priority over PickRoundDone; with cards still animating,
				// CheckDraftDone runs later from OnAnimatePickFinish.
				if (response.DraftDone == true)
				{
					Done = true;
					if (!DraftPicksContainer.HasCardsInFlight)
						CheckDraftDone();
				}
				else if ( response.PickRoundDone == true )
				{
					DraftOptionContainer.Show(response.CurrentOptions, response.CurrentPicks, response.ConcurrentPicks);
				}
			}
		}

    /// <summary>
    /// When not logged in, nothing is sent and the pending counter is not changed.
    /// </summary>
    private void SendPick(BrisaTec.GUID cardGuid, int index)
    {
        if (XDebug.Verify(ClientController.Instance.IsLoggedIn) == true)
        {
          NetworkPendingDraftPickRequests++;
            // The handler is registered first because its request id goes into the outgoing
            // message, and the reply is routed back through it.
            ulong requestId = ClientController.Instance.RegisterMessageHandler(this, 
                (BrisaTec.NetMessage untypedResponse, BrisaTec.ResponseTable.CallbackContext callbackContext) =>
                {
                    DraftResponse_FeCl response = untypedResponse as DraftResponse_FeCl;
                    if (XDebug.Verify(response != null && response.Response != null) == true)
                    {
                        handleDraftResponse( response.Response );
                    }
                }
            );

            // Sends the round currently held in state, together with the chosen card and its
            // option index.
            ClientController.Instance.Send(new DraftPick_ClFe(requestId, s_draftState.Round, cardGuid, index));
        }
    }

		private void OnAnimatePickFinish( BaseEditorCard card )
		{
			DraftOptionContainer.OnAnimatePickFinish( card );

			CheckDraftDone();
		}

		private void CheckDraftDone() // Once done (ie. done from the response AND there's no animating cards), do the callback.
		{
			if (Done == true && s_doneAction != null) {
				DraftPicksContainer.CancelPendingAnimations();
				DraftOptionContainer.Clear(s_doneAction);
				// Because s_doneAction is null after this, every later call does nothing even
				// though Done stays true.
				s_doneAction = null; // So that it doesn't re-trigger
			}
		}

		public void EnableStats( bool enabled )
		{
			StatsToggle.IsOn = enabled;
		}

		/// <summary>
		/// A negative wheel value unzooms and a positive one zooms, each only if the candidate
		/// allows it; a zero value does nothing.
		/// </summary>
		private void Update()
		{
			if ( UnityEngine.Application.isFocused && ZoomCandidate != null )
			{
				float scrollAxis = UnityEngine.Input.GetAxis( "Mouse ScrollWheel" );

				if ( scrollAxis < 0f )
				{
					if ( ZoomCandidate.CanBeUnzoomed() )
					{
						ZoomCandidate.Unzoom();
					}
					else { return; }
				}
				else if ( scrollAxis > 0f )
				{
					if ( ZoomCandidate.CanBeZoomed() )
					{
						ZoomCandidate.Zoom();
					}
					else { return; }
				}		
			}
		}

		public void OnBackButtonPressed()
		{ 
			ClientController.Instance.LoadLastScene(); 
		}

		/// <summary>
		/// Ignored while the app is unfocused; an open modal gets the escape first, and the scene
		/// goes back only if none handled it.
		/// </summary>
		public void EscapeKeyHandler()
		{
			if ( UnityEngine.Application.isFocused == false )
				return;

			if ( ModalStates.TryEscape() == true )
				return;

			OnBackButtonPressed();
		}

		/// <summary>
		/// Clearing the statics means a later load without ShowDraft starts a fresh standalone
		/// draft with the default title.
		/// </summary>
		public void OnDestroy()
		{
			s_draftState = null;
			s_doneAction = null;
			s_title = null;
		}		
		/// <summary>
		/// Resizing restarts the safe-area update through the same coroutine field that Start uses.
		/// </summary>
		protected void OnRectTransformDimensionsChange()
		{
			MonoBehaviourUtil.SafeStartSingleCoroutine( this, ref updateSafeAreaCoroutine, updateSafeArea() );
		}		

		/// <summary>
		/// Waits one frame, then passes the safe-area offsets of this object's Canvas to the
		/// histogram.
		/// </summary>
		private IEnumerator updateSafeArea()
		{
			yield return null;

			if ( XDebug.Verify( CardHistogram != null ) )
			{
				Margin offsets = SafeAreaFitter.GetOffsetsInCanvasCoordinates( transform.GetComponent<UnityEngine.Canvas>() );
				CardHistogram.UpdateSafeArea( offsets );
			}
		}
	}
}
