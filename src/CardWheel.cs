using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using UnityEngine.UI;
using EventSystem = UnityEngine.EventSystems.EventSystem;
using UnityEngine.EventSystems;
using TMPro;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class CardWheel : MonoBehaviour,
		ICardContainer, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler,
		IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler
	{
		public float Interval = 235f;
		public float AnimateInTime = .3f;
		public float RearrangeTime = .1f;
		public Canvas Canvas;
		public CardWheelScroll CardScroll;
		public RectTransform Background;
		public RectTransform TitleBackground;
		public RectTransform ButtonBackground;
		public TypogenicText TitleTextTypogenic;
		public Text LeftLabel;
		public Text RightLabel;
		public Vector3 CardScale = new Vector3(192f, 192f, 100f);
		public float Side = 1.0f;
		public float RMult = .5f;
		public float XSplay = 2.0f;
		public float ZSplay = 0.5f;
		public float AnimateBetweenCardDelay = 0f;
		/// <summary> Leftover scroll velocity below this squared magnitude is cancelled while not dragging </summary>
		public float VelocityThreshold = 0.01f;
		/// <summary> Used to scale width & height (settings from when reference width and height were used for selectedCards) </summary>
		public int ReferenceWidth = 1600;
		/// <summary> Used to scale width & height (settings from when reference width and height were used for selectedCards) </summary>
		public int ReferenceHeight = 1000;
		/// <summary> Ideal screen width in pixels at reference resolution </summary>
		public int IdealWidth = 1600;

		// Default buttons
		public ProxyButton OkayButton;
		public ProxyButton CancelButton;

		// Optional buttons
		public ProxyButton Custom0Button;
		public ProxyButton Custom1Button;
		public ProxyButton Custom2Button;

		/// <summary>
		/// Custom2Button is yielded twice, so loops over Buttons visit it twice.
		/// </summary>
		public IEnumerable<ProxyButton> Buttons
		{
			get
			{
				yield return OkayButton;
				yield return CancelButton;
				yield return Custom0Button;
				yield return Custom1Button;
				yield return Custom2Button;
				// Repeated deliberately or not, hiding it twice has no extra effect.
				yield return Custom2Button;
			}
		}

		public Func<Card, string> CanTarget = null;
		public TypogenicText ErrorText;
		public float ErrorTextFadeSec = 0.5f;
		public float ErrorTextFadeDelaySec = 2f;
		public Color ErrorTextColor = Color.red;

		// The switched in validator functions.
		public Func<bool> IsOkayValid = null;
		public Func<bool> IsCustom0Valid = null;
		public Func<bool> IsCustom1Valid = null;
		public Func<bool> IsCustom2Valid = null;

		public TargetingMode TargetingMode
		{
			get { return targetingMode; }
			// Must be set while Inactive; otherwise the value is ignored after the check.
			set { if (XDebug.Verify(Inactive, "Must be setup before adding cards")) targetingMode = value; }
		}
		public int TargetsMax { get; set; }
		public CardWheelControlFlags ControlFlags
		{
			get { return controlFlags; }
			set { if (XDebug.Verify(Inactive, "Must be setup before adding cards")) controlFlags = value; }
		}

		public event EventHandler<CardWheelSelectionChangedArgs> SelectionChanged;
		public IEnumerable<Card> SelectedCards { get { return resultSelectedCards; } }
		/// <summary>
		/// Null when there is no close result or it is empty.
		/// </summary>
		public Card SelectedCardFirst { get { return (resultSelectedCards != null) && (resultSelectedCards.Count > 0) ? resultSelectedCards[0] : null; } }
		public int SelectedCardCount { get { return (resultSelectedCards != null) ? resultSelectedCards.Count : 0; } }
		public int InternalSelectedCardCount { get { return selectedCards.Count; } }
		/// <summary>
		/// Reads the close result list, so it answers false outside OnClose.
		/// </summary>
		public bool IsSelected(Card card)
		{
			if (resultSelectedCards == null)
				return false;

			return resultSelectedCards.Contains(card);
		}

		public IEnumerable<Card> Cards { get { return resultCards; } }
		public int CardCount { get { return resultCards.Count; } }
		public bool IsInCardWheel(Card card)
		{
			// Checks the live list, unlike IsSelected and Cards.
			return IsActive && cards.IndexOf(card) >= 0;
		}

		public bool IsDragging
		{
			get { return isDragging; }
		}

		public bool OverlayEnabled
		{
			get { return overlayEnabled; }
		}

		public string TitleTextLocalized
		{
			get { return TitleTextTypogenic.Text; }
			set
			{
				TitleTextTypogenic.Text = value;
				if (XDebug.Verify(TitleBackground != null))
					TitleBackground.gameObject.SetActive(!string.IsNullOrEmpty(value));
			}
		}

		public event EventHandler<SelectionEventArgs> OnClose;
		public event EventHandler OnAnimatedIn;

		public bool OverlayClickCancels
		{
			get { return overlayClickCancels; }
			set { if (XDebug.Verify(Inactive, "Must be setup before adding cards")) overlayClickCancels = value; }
		}
		public Action<Card> OnBeginAnimateCard = null;

		private SelectionController SelectionController
		{
			get { return ControllingPlayer.SelectionController; }
		}

		public CardWheelType CardWheelType { get; private set; }
		/// <summary>
		/// IsActive includes AnimatingIn; Active means fully settled.
		/// </summary>
		public bool IsActive { get { return state == State.Active || state == State.AnimatingIn; } }
		private bool AnimatingIn { get { return state == State.AnimatingIn; } }
		public bool Active { get { return state == State.Active; } }
		private bool AnimatingOut { get { return state == State.AnimatingOut; } }
		public bool Inactive { get { return state == State.Inactive; } }
		private ModalState ModalState
		{
			// The modal kind depends on whether clicking the overlay may cancel.
			get { return OverlayClickCancels ? Ccg.ModalState.CardWheel : Ccg.ModalState.CardWheelModal; }
		}

		public Player ControllingPlayer = null;
		private bool initializing = false;

		private enum State
		{
			Inactive,
			AnimatingIn,
			Active,
			AnimatingOut,
		}
		private State state;
		private bool isDragging;

		internal List<Card> cards = null;
		/// <summary>
		/// Non-null only while OnClose runs.
		/// </summary>
		private List<Card> resultSelectedCards = null;
		private List<Card> resultCards = null;
		private Vector3 lastPointerPosition;
		private Func<Card, bool> sourceFilter = null;
		private Canvas backgroundCanvas = null;
		private CardWheelControlFlags CloseReason;
		private bool rearranging = false;
		private float initTime;
		private TargetingMode targetingMode;
		private CardWheelControlFlags controlFlags;
		private bool overlayEnabled = true;
		private bool overlayClickCancels = true;
		protected int screenWidth;
		protected int screenHeight;

		public ICardContainer Source { get; private set; }
		private void Awake()
		{
			if (XDebug.Verify(CardScroll != null))
				CardScroll.Init(this);
		}

		private void Start()
		{
			// Disable ourselves until we're ready for use.
			if (cards == null) // Don't needlessly disable if show() was already called.
				gameObject.SetActive(false);

			if (XDebug.Verify(Background != null))
				backgroundCanvas = Background.GetComponent<Canvas>();
		}

		private void Update()
		{
			// Cancel any leftover card velocity after going idle.
			if (!isDragging && CardScroll != null)
				if (CardScroll.velocity.sqrMagnitude < VelocityThreshold)
					CardScroll.velocity = Vector2.zero;

			bool changed = ScaleWidth();

			// if screen size changed, rearrange cards
			if (changed)
				if (XDebug.Verify(CardScroll != null) && cards != null) // If not, then we'll be rearranging in animate in.
					CardScroll.Rearrange();

			// Pointer hover and scroll-wheel cancel are held back until animations settle.
			if (rearranging || AnimatingIn)
				if (!checkReady())
					return;

			if (!Application.isFocused)
				return;

			if (!ModalStates.Instance.IsActive(Ccg.ModalState.CardZoom))
			{
				Vector3 mousePosition = Input.mousePosition;

				if (lastPointerPosition != mousePosition)
				{
					lastPointerPosition = mousePosition;
					OnPointerMove(mousePosition);
				}

				// Scrolling the mouse wheel down acts as a cancel request, subject to
				// OverlayClickCancels and no card being inspected.
				if (Input.GetAxis("Mouse ScrollWheel") < 0f)
					TryCancel();
			}
		}

		/// <summary>
		/// Returns false while any non-zoom-locked card is still animating. The first time all
		/// cards have settled during AnimatingIn, the wheel becomes Active, picks up the hover
		/// under the pointer, shows the buttons and raises OnAnimatedIn.
		/// </summary>
		private bool checkReady()
		{
			foreach (var card in cards)
				if (!card.ZoomLocked && card.Animating)
					return false;

			rearranging = false;

			if (AnimatingIn)
			{
				state = State.Active;
				UpdateFromMousePosition(lastPointerPosition);
				ShowButtons();
				raiseOnAnimatedIn();
			}

			return true;
		}

		/// <summary>
		/// Only valid while Inactive, since several setters refuse changes otherwise. Resets every
		/// option and drops all subscribers before a new setup.
		/// </summary>
		public void ClearValues()
		{
			if (!XDebug.Verify(state == State.Inactive, "Invalid state: {0}. Expected Inactive", state))
				return;

			TargetingMode = Ccg.TargetingMode.None;
			TargetsMax = 0;
			ControlFlags = CardWheelControlFlags.None;
			OverlayClickCancels = true;
			TitleTextLocalized = string.Empty;
			OkayButton.Text = Localization.Get("OK");
			CancelButton.Text = Localization.Get("Cancel");
			ErrorText.Text = "";
			IsOkayValid = null;
			IsCustom0Valid = null;
			IsCustom1Valid = null;
			IsCustom2Valid = null;
			CanTarget = null;
			selectedCards.Clear();
			// The front player becomes the controller by default; button and selection checks
			// depend on it.
			ControllingPlayer = GameController.Instance.FrontPlayer;
			OnClose = null;
			SelectionChanged = null;
			OnAnimatedIn = null;
			OnBeginAnimateCard = null;
			sourceFilter = null;
			if (XDebug.Verify(LeftLabel != null && RightLabel != null))
			{
				LeftLabel.gameObject.SetActive(false);
				RightLabel.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Only runs from Inactive. Activating the object calls Start on first use, and Start skips
		/// self-disabling because cards is set here before Start can see it. The SetClickAction
		/// delegate returns true until DoubleClickTimeSensitivity seconds after opening.
		/// </summary>
		private bool init(CardWheelType wheelType, ICardContainer source, Func<Card, bool> sourceFilter, IEnumerable<Card> cards)
		{
			bool result = false;
			if (XDebug.Verify(state == State.Inactive && CardScroll != null))
			{
				Source = source;

				// Enabling the object here will also activate our background and cause our Start() to be called,
				// so we can init our variables.
				gameObject.SetActive(true);
				initTime = Time.time;

				Ccg.GameController.Instance.SoftReset(GameController.SoftResetStyle.CardWheel);

				ModalStates.Instance.Set(ModalState, this, OnOverlayEnd);
				ModalStates.Instance.SetClickAction(Ccg.ModalState.CardWheel, delegate { return (Time.time - initTime) < GameDatabase.UiData.DoubleClickTimeSensitivity; });
				CardWheelType = wheelType;
				state = State.AnimatingIn;
				this.sourceFilter = sourceFilter;
				this.cards = new List<Card>(cards);
				selectedCards.Clear();
				resultCards = null;
				resultSelectedCards = null;
				CardScroll.horizontalNormalizedPosition = 0f;
				HideButtons();
				ScaleWidth();
				ModalStates.Instance.Changed += OnModalStatesChanged;
				int layer = Ccg.Layers.AboveOverlay;
				// initializing makes AddCard a no-op while the initial cards are being reparented.
				initializing = true;
				for (int i = 0; i < this.cards.Count; ++i)
				{
					var card = this.cards[i];
					card.BeginAnimating();
					card.SetVisualContainer(this, i);
					card.transform.SetParent(CardScroll.content);
					card.SetLayer(layer);
					card.SetCastsShadows(true);
					card.UpdateCastableHighlight();
				}
				CardScroll.SetSize();
				initializing = false;
				if (ControllingPlayer != null)
					ControllingPlayer.Hand.UpdateCastableHighlights();
				result = true;
			}

			return result;
		}

		/// <summary>
		/// Scales the width of the card wheel to automatically fill the screen horizontally.
		/// This requires that this object be a direct child of a camera.
		/// </summary>
		/// <returns>
		/// True if the screen size changed, false otherwise
		/// </returns>
		private bool ScaleWidth()
		{
			if (!XDebug.Verify(Canvas != null))
				return false;

			// Heuristic to determine if screen size has changed, which would call for us to rescale to keep the cardwheel relevant.
			// This covers whether the app is letterboxed or pillarboxed at input/output screen resolution.
			// If input/output resolution capabilites are added, or if screen size changes after game starts,
			// this could need some attention!
			bool screenSizeChanged = screenWidth != Screen.width || screenHeight != Screen.height;
			// The cached size is only updated once a camera is present, so a missing camera
			// retries on every call.
			if (!screenSizeChanged || Screen.width == 0 || Screen.height == 0)
				return false;

			Camera cam = Canvas.worldCamera;
			if (!XDebug.Verify(cam != null))
				return false;

			screenWidth = Screen.width;
			screenHeight = Screen.height;

			float src_dist;
			if (cam.orthographic)
				src_dist = cam.orthographicSize * 2f;
			else
				src_dist = 2 * transform.localPosition.z * Mathf.Tan(Mathf.Deg2Rad * (cam.fieldOfView * .5f));
			src_dist /= Canvas.transform.localScale.x;

			// Source distance that matches aspect ratio of screen resolution
			float fitScreenDist = src_dist * screenWidth / screenHeight;

			RectTransform r = Canvas.GetComponent<RectTransform>();
			if (XDebug.Verify(r != null))
			{
				r.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, fitScreenDist);
				r.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, src_dist);
			}

			return true;
		}

		public void SetLeftRightLabels(string leftLabel, string rightLabel)
		{
			if (XDebug.Verify(LeftLabel != null))
			{
				if (!string.IsNullOrEmpty(leftLabel))
				{
					LeftLabel.gameObject.SetActive(true);
					LeftLabel.text = leftLabel;
				}
				else
				{
					LeftLabel.gameObject.SetActive(false);
				}
			}

			if (XDebug.Verify(RightLabel != null))
			{
				if (!string.IsNullOrEmpty(rightLabel))
				{
					RightLabel.gameObject.SetActive(true);
					RightLabel.text = rightLabel;
				}
				else
				{
					RightLabel.gameObject.SetActive(false);
				}
			}
		}

		/// <summary> Set the text instructions of the card wheel.</summary>
		/// <param name="rootKey"> 
		/// The root key to use to find the Instructions. 
		/// Possible Values: Instructions (generic), AbilityTargets, ClaimDataTargets, ClaimTargets, ControlClaimTargets,
		/// DataSelectionTargets, DeathPayment, DeathRefund, DeclareTargets, DrawToTargets, GrowthPayment, LeaderSpellTargets, MulliganSelection,
		/// offer, RetargetTargets, SpellTargets, UpgradePayment </param>
		/// <param name="cardguid"> Name of the cardData that the card wheel is showing. Will not display unless valid</param>
		/// <param name="targetsMin"> min targets inclusive in the cardwheel. </param>
		/// <param name="targetsMax"> exclusive targets in the cardwheel </param>
		public void SetInstructions(string rootKey, GUID cardguid, int targetsMin, int targetsMax)
		{
			if (!XDebug.Verify(!string.IsNullOrEmpty(rootKey)))
				return;

			string key = rootKey;
			List<object> values = new List<object>();

			string cardNameString = "";
			if(cardguid != GUID.Invalid)
			{
				var cardData = CardDatabase.Instance.GetCardData(cardguid);
				if (XDebug.Verify(cardData != null))
				{
					cardNameString = Localization.Get(cardData.name) + ": ";
				}
			}

			// This title is always replaced below, and without the card name prefix.
			if (targetsMax == 0)
			{
				key = rootKey + "None";
				TitleTextLocalized = Localization.Get(rootKey + "None");
			}
			else if (targetsMin == targetsMax)
			{
				if (targetsMax == 1)
				{
					key = rootKey + "Single";
					values.Add(targetsMin);
				}
				else
				{
					key = rootKey + "Multi";
					values.Add(targetsMin);
				}
			}
			else
			{
				if (targetsMin > 0)
				{
					key = rootKey + "Range";
					values.Add(targetsMin);
					values.Add(targetsMax);
				}
				else
				{
					key = rootKey + "Max";
					values.Add(targetsMax);
				}
			}

			string unusedOutputVariable;
			if (Localization.TryGet(key, out unusedOutputVariable))
				TitleTextLocalized = cardNameString + Localization.GetFormatted(key, values.ToArray());
			else
				TitleTextLocalized = cardNameString + Localization.GetFormatted(rootKey, targetsMin, targetsMax);
		}

		public void Show(CardWheelType wheelType, ICardContainer source, IEnumerable<Card> cards, Func<Card, bool> sourceFilter = null, bool delay = false)
		{
			if (init(wheelType, source, sourceFilter, cards))
			{
				var sound = BrisaTec.Ccg.AudioData.Instance.GameplayCardWheelOpen;
				if (sound != null)
				    sound.Play2D();

				if (delay)
				{
					StartCoroutine(animateInOverFixedTimeDelay());
				}
				else
				{
					animateInOverFixedTime();
				}

			}
		}

		/// <summary>
		/// Removing the last card cancels the whole wheel, which raises OnClose.
		/// </summary>
		public void RemoveCard(Card card)
		{
			restoreCard(card);
			selectedCards.Remove(card);
			cards.Remove(card);
			if (cards.Count <= 0)
				Cancel();
			else
				rearrange();
		}

		/// <summary>
		/// Returns true if the card is, or ends up, in the wheel; cards rejected by sourceFilter
		/// return false. A zoom-locked card is added to the list but keeps its current parent and
		/// layer.
		/// </summary>
		public bool AddCard(Card card)
		{
			bool result = IsInCardWheel(card);
			if (!initializing)
			{
				// Don't bother adding a card that's already in the card wheel and already has the correct parent
				// (eg it was added and then removed very quickly or there was an error)
				if (!result || card.transform.parent != CardScroll.content)
				{
					// Check if card is valid for adding to cardWheel
					if (sourceFilter == null || sourceFilter(card))
					{
						// A card already in the list keeps its index; a new one goes at the end.
						int idx = result ? cards.IndexOf(card) : cards.Count;
						if (!result)
							cards.Add(card);

						if (!card.ZoomLocked)
						{
							AnimPath.Cancel(card.gameObject, true);
							card.SetVisualContainer(this, idx);
							card.transform.SetParent(CardScroll.content);
							card.SetLayer(Layers.AboveOverlay);
							card.SetCastsShadows(true);
							card.UpdateCastableHighlight();
							rearrange();
						}

						result = true;
					}
				}
			}
			return result;
		}

		private void rearrange()
		{
			rearranging = true;
			if (XDebug.Verify(CardScroll != null) && cards != null)
			{
				CardScroll.SetSize();
				CardScroll.Rearrange();
			}
		}

		void animateInOverFixedTime()
		{
			for (int i = 0; i < cards.Count; i++)
			{
				Card card = cards[i];
				if (OnBeginAnimateCard != null)
					OnBeginAnimateCard(card);

				CardScroll.RepositionCard(cards[i], i, AnimateInTime, true, () => onAnimateInCardComplete(card));
			}
		}

		/// <summary>
		/// Staggers the cards by AnimateBetweenCardDelay seconds; the coroutine stops if the object
		/// is deactivated partway.
		/// </summary>
		IEnumerator animateInOverFixedTimeDelay()
		{
			for( int i = 0; i < cards.Count; ++i )
			{
				Card card = cards [i];
				if (OnBeginAnimateCard != null)
					OnBeginAnimateCard(card);

				CardScroll.RepositionCard(cards[i], i, AnimateInTime, true, 
					() => onAnimateInCardComplete(card)
				);
				yield return new WaitForSeconds(AnimateBetweenCardDelay);
			}
		}

		void onAnimateInCardComplete(Card card)
		{
			card.SetState(CardState.CardWheel);
		}

		/// <summary>
		/// Cancels only when overlay clicks cancel and every card reports CardWheel, so nothing is
		/// being inspected or still animating in.
		/// </summary>
		public void TryCancel()
		{
			if (OverlayClickCancels)
			{
				// Make sure we're not inspecting cards
				bool success = true;
				if (cards != null)
				{
					foreach (Card card in cards)
					{
						if (!card.CardWheel)
						{
							success = false;
							break;
						}
					}
				}

				if (success)
				{
					Cancel();
				}
			}
		}

		public void Cancel()
		{
			if (state != State.AnimatingOut && state != State.Inactive)
				Close(CardWheelControlFlags.Cancel);
		}

		/// <summary>
		/// Same as Cancel, with HardClose added to the flags seen by OnClose.
		/// </summary>
		public void HardClose()
		{
			if (state != State.AnimatingOut && state != State.Inactive)
				Close(CardWheelControlFlags.Cancel | CardWheelControlFlags.HardClose);
		}

		/// <summary>
		/// The modal state is cleared after closing; OnOverlayEnd, which may run from that clear,
		/// finds the state already Inactive and does nothing more.
		/// </summary>
		void Close(CardWheelControlFlags closeReason)
		{
			if (state != State.AnimatingOut && state != State.Inactive)
			{
				CloseNoClearModal(closeReason);
				ModalStates.Instance.Clear(ModalState);
			}
		}

		void restoreCard(BaseCard card)
		{
			if (card != null)
			{
				// Stop card animations on all cards
				AnimPath.Cancel(card.gameObject, true);

				// Re-show all cards, since they could be re-used by other card wheels
				card.IsFaceDisabled = false;
				card.UpdateFaceActive();
			}
		}

		void CloseNoClearModal(CardWheelControlFlags closeReason)
		{
			if (state == State.AnimatingOut || state == State.Inactive)
				return;

			var sound = BrisaTec.Ccg.AudioData.Instance.GameplayCardWheelClose;
			if (sound != null)
				sound.Play2D();

			// The state is set to AnimatingOut first so any re-entrant Cancel, Close or
			// OnOverlayEnd triggered by the handlers below returns without closing twice.
			state = State.AnimatingOut;
			CloseReason = closeReason;

			// Give our cards back to their containers, if they're still ours.
			foreach (var card in cards)
			{
				restoreCard(card);
				if (card.VisualContainer == (ICardContainer)this)
					card.HighlightSelector.EnableFlags(HighlightStyleFlags.Targetable, false);
			}

			// Raise the control selected event, before we raise on close,
			// so that the clients can use the the selected card state that lead
			// to the close.
			resultCards = new List<Card>(cards);
			resultSelectedCards = new List<Card>(selectedCards);

			RestoreOverriddenCanvasSortingLayers();

			// Unsubscribed before OnClose is raised so a handler that reopens this wheel can
			// subscribe again without getting a duplicate handler.
			ModalStates.Instance.Changed -= OnModalStatesChanged;
			raiseOnClose();

			// Everything is cleared after OnClose, and state becomes Inactive last, so setup
			// properties guarded by Inactive cannot be changed while handlers run.
			cards.Clear();
			resultCards = null;
			selectedCards.Clear();
			resultSelectedCards = null;
			sourceFilter = null;
			gameObject.SetActive(false);
			state = State.Inactive;
		}

		/// <summary>
		/// Called when the modal overlay ends from outside; closes without clearing the modal
		/// again, since the modal is already ending.
		/// </summary>
		void OnOverlayEnd()
		{
			switch (state)
			{
			case State.AnimatingIn:
			case State.Active:
				CloseNoClearModal(CardWheelControlFlags.Cancel);
				break;
			case State.Inactive:
				break;
			case State.AnimatingOut:
				break;
			}

			if (XDebug.Verify(ControllingPlayer != null))
				ControllingPlayer.Hand.UpdateCastableHighlights();
		}

		#region IContainer

		void ICardContainer.AddLogical(BaseCard card)
		{
			XDebug.LogError("CardWheel is not a logical contianer");
		}

		void ICardContainer.RemoveLogical(BaseCard card)
		{
			XDebug.LogError("CardWheel is not a logical contianer");
		}

		public Transform PlaceholderParent
		{
			get { return CardScroll.content; }
		}

		void ICardContainer.AddVisual(BaseCard card, int index)
		{
			if (XDebug.Verify(card.VisualContainer == this))
			{
				card.transform.SetParent(CardScroll.content, true);
				rearrange();
			}
		}

		void ICardContainer.RemoveVisual(BaseCard card)
		{
			if (XDebug.Verify(card != null))
			{
				restoreCard(card);
				// Detaches the card into the scene root, keeping its world position.
				card.transform.SetParent(null, true);
			}
		}

		void ICardContainer.Select(BaseCard card, SelectionController selector)
		{
			var sound = BrisaTec.Ccg.AudioData.Instance.GameplayCardHoverOn;
			if (sound == null)
				return;
			
			sound.Play2D();
		}

		bool ICardContainer.SelectNext(int dir)
		{
			return false;
		}

		void ICardContainer.Unselect(BaseCard card, SelectionController selector)
		{
			var sound = BrisaTec.Ccg.AudioData.Instance.GameplayCardHoverOff;
			if (sound == null)
				return;
			
			sound.Play2D();
		}

		public void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca)
		{
			// Cards not in the list pass index -1 to CardScroll.
			CardScroll.GetCardPosition(cards.IndexOf(card as Card), out pos, out rot, out sca);
		}

		public void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca)
		{
			XDebug.Verify(placeholder.card != null);
			GetCardPosition(placeholder.card, out pos, out rot, out sca);
		}

		public int LogicalIndex(BaseCard card)
		{
			return -1;
		}

		public int VisualIndex(BaseCard card)
		{
			if (cards == null)
				return -1;

			return cards.IndexOf(card as Card);
		}
		#endregion

		public void Unzoom(BaseCard baseCard)
		{
			Card card = baseCard as Card;
			if (XDebug.Verify(card != null))
			{
				// The callback restores the wheel state, shadows and placeholder once unzooming is
				// done.
				card.Unzoom(Layers.AboveOverlay, false, delegate ()
				{
					// Restore card state
					card.SetState(CardState.CardWheel);

					// Re-enable shadows
					card.SetCastsShadows(true);

					// Now clean up card wheel
					card.DestroyPlaceholder();
				});
			}
		}

		/// <summary>
		/// Works on a copy because SetVisualContainer may call back into RemoveVisual. Only cards
		/// whose visual container is still this wheel are handed back; returnSelected is not read.
		/// </summary>
		public void RemoveAll(CardState returnState, bool returnSelected = true, bool returnRest = true)
		{
			if (cards != null)
			{
				foreach (var card in new List<Card>(cards))
				{
					if (card.VisualContainer == (ICardContainer)this)
					{
						card.SetState(returnState);
						if (returnRest)
						{
							// Without a logical container the card is handed to null at index 0.
							int i = (card.LogicalContainer != null) ? card.LogicalContainer.LogicalIndex(card) : 0;
							card.SetVisualContainer(card.LogicalContainer, i);
						}
						else
						{
							card.SetVisualContainer(null, 0);
						}
					}
				}

				cards.Clear();
			}

			selectedCards.Clear();
		}

		void raiseOnClose()
		{
			if (OnClose != null)
				OnClose(this, new SelectionEventArgs(CloseReason));
			// Handlers are dropped after firing, so each Show needs its own subscriptions and
			// OnClose fires at most once per opening.
			OnClose = null;
		}

		void raiseOnAnimatedIn()
		{
			if (OnAnimatedIn != null)
				OnAnimatedIn(this, new SelectionEventArgs(CardWheelControlFlags.Cancel));
			// Fires once per opening; the Cancel flag passed here carries no close reason.
			OnAnimatedIn = null;
		}

		void OnPointerMove(Vector3 position)
		{
			if (state == State.Active && !rearranging)
			{
				UpdateFromMousePosition(position);
			}
		}

		private void UpdateFromMousePosition(Vector3 position)
		{
			Card card = getCardFromScreenPosition(position);
			if (card != null && cards.Contains(card))
				SelectionController.TrySelect(card);
			else
				SelectionController.Clear();
		}

		Card getCardFromScreenPosition(Vector3 position)
		{
			// The ray is built from the current mouse position, not the position argument; the
			// nearest hit decides the result, and a nearest hit on a card outside the wheel yields
			// null rather than falling through to a card behind it.
			var castArray = Physics.RaycastAll(Camera.main.ScreenPointToRay(Input.mousePosition), float.MaxValue);
			if (castArray != null)
			{
				float mindist = float.MaxValue;
				Card selectedCard = null;
				foreach (var hit in castArray)
				{
					Card hitcard = hit.transform.GetComponentInParent<Card>();
					if (hitcard != null)
					{
						if (VisualIndex(hitcard) < 0)
							hitcard = null;
						if (hit.distance < mindist)
						{
							selectedCard = hitcard;
							mindist = hit.distance;
						}
					}
				}

				return selectedCard;
			}

			return null;
		}

		void Select(Card card)
		{
			// Safety, we should never get in card wheel selection mode with an unselectable card
			if (!XDebug.Verify(VisualIndex(card) >= 0))
			{
				XDebug.Log("CardWheel.Select() card not in wheel: {0}", card);
				return;
			}

			selectedCards.Add(card);
			card.HighlightSelector.EnableFlags(HighlightStyleFlags.Targetable, true);
			var sound = BrisaTec.Ccg.AudioData.Instance.GameplayCardSelectOn;
			if (sound == null)
				return;
			
			sound.Play2D();
		}

		void SelectAndRaise(Card card)
		{
			// Safety, we should never get in card wheel selection mode with an unselectable card
			if (!XDebug.Verify(VisualIndex(card) >= 0))
			{
				XDebug.Log("CardWheel.SelectAndRaise() card not in wheel: {0}", card);
				return;
			}

			Select(card);
			RaiseSelectionAdded(card);
		}

		void Unselect(Card card)
		{
			selectedCards.Remove(card);
			card.HighlightSelector.EnableFlags(HighlightStyleFlags.Targetable, false);
			var sound = BrisaTec.Ccg.AudioData.Instance.GameplayCardSelectOff;
			if (sound == null)
				return;
			
			sound.Play2D();
		}

		void UnselectAndRaise(Card card)
		{
			Unselect(card);
			RaiseSelectionRemoved(card);
		}

		void Clear()
		{
			foreach (Card card in selectedCards)
			{
				card.HighlightSelector.EnableFlags(HighlightStyleFlags.Targetable, false);
			}

			selectedCards.Clear();
		}

		void showError(string error)
		{
			ErrorText.Text = error;
			ErrorText.SetColor(ErrorTextColor);
			Color fadeColor = ErrorTextColor;
			fadeColor.a = 0;
			AnimPath.Animate(ErrorText.gameObject, new AnimPath.Node[]
			{
				new AnimPath.Node(ErrorTextColor, ErrorText.transform.localScale, ErrorTextFadeDelaySec),
				new AnimPath.Node(fadeColor, ErrorText.transform.localScale, ErrorTextFadeSec)
			});
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			if (cards == null)
				return;

			Card card = null;

			// Fix for weird situation where camera is looking into the card wheel right when you hit it.  WG-1524
			if (!eventData.dragging)
			{
				card = getCardFromScreenPosition(eventData.position);

				if (card != null)
				{
					// If some weird bug allows you to target a card behind the card wheel, don't allow it.
					if (VisualIndex(card) < 0)
					{
						XDebug.Log("Clicked a card that isn't in the wheel.");
						return;
					}

					switch (TargetingMode)
					{
					case TargetingMode.None:
						{
							TryDoubleClickZoom(eventData);
							break;
						}
					case TargetingMode.Single:
						{
							if (!TryDoubleClickZoom(eventData))
							{
								if (ControllingPlayer != null && ControllingPlayer.IsUiEnabled)
								{
									// Captured before Clear() empties the list, so the events
									// below can describe what the selection was before this click.
									bool successtargetMultiSelectionDeselect = selectedCards.Count > 1;
									Card successtargetMultiSelectionDeselectCard = selectedCards.Count > 0 ? selectedCards[0] : null;

									string error;
									// Single mode keeps at most one selected card: the new card
									// replaces the whole selection only when CanTarget is unset or
									// returns null; a non-null string is the refusal message and
									// is shown instead.
									if (CanTarget == null || ((error = CanTarget(card)) == null))
									{
										Clear();
										Select(card);
										// So, if we had multiple selectedCards, we have to send a reset command.
										if (successtargetMultiSelectionDeselect)
											RaiseSelectionReset();
										// Otherwise, we just have to remove the old card and add the new one.
										else
										{
											// If there was even a card previously
											if (successtargetMultiSelectionDeselectCard != null)
												RaiseSelectionRemoved(successtargetMultiSelectionDeselectCard);

											RaiseSelectionAdded(card);
										}
									}
									else if (error != null)
										showError(error);
								}
							}

							break;
						}
					case TargetingMode.Toggle:
						{
							// While a card is zoomed, clicks only feed the double-click check and
							// never change the selection.
							if (!ModalStates.Instance.IsActive(Ccg.ModalState.CardZoom))
							{
								if (ControllingPlayer == null || !ControllingPlayer.IsUiEnabled)
									break;

								if (selectedCards.Contains(card))
								{
									// Toggle this card off
									UnselectAndRaise(card);
								}
								else
								{
									string error;
									if (CanTarget != null && ((error = CanTarget(card)) != null))
									{
										showError(error);
									}
									else
									{
										// Toggle this card on
										while (TargetsMax > 0 && selectedCards.Count >= TargetsMax)
											UnselectAndRaise(selectedCards[0]);

										SelectAndRaise(card);
									}
								}
							}

							// Runs even when the card zoom is active or the toggle was refused, so
							// a double click can still zoom or unzoom.
							TryDoubleClickZoom(eventData);
							break;
						}
					}
				}
			}
		}

		bool TryDoubleClickZoom(PointerEventData eventData)
		{
			// Returns true only on a double click, so Single mode skips selection for that click.
			if (!GameController.IsInstantiated || (Ccg.SelectionController.FrontPlayer == null))
				return false;

			Card card = getCardFromScreenPosition(eventData.position);
			if (VisualIndex(card) < 0)
				return false;

			float clickWithinTime = InputNormalizer.DoublePressTimeSensitivity;
			// A count of 2 from CheckDoubleClick within the time window is treated as a double
			// click; zoom takes priority over unzoom.
			if (Ccg.SelectionController.FrontPlayer.CheckDoubleClick(card, clickWithinTime) == 2)
			{
				if (card.CanBeZoomed())
					card.Zoom();
				else if (card.CanBeUnzoomed())
					card.Unzoom();
				return true;
			}

			return false;
		}

		public void OnPointerDown(PointerEventData eventData)
		{
			// Nothing Duh.
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			// Nothing Duh.
		}

		public void OnInitializePotentialDrag(PointerEventData eventData)
		{
			// Nothing Duh.
		}

		public void OnBeginDrag(PointerEventData eventData)
		{
			isDragging = true;
		}

		public void OnEndDrag(PointerEventData eventData)
		{
			isDragging = false;
		}

		public void OnDrag(PointerEventData eventData)
		{
			// Nothing Duh.
		}

		readonly List<OverriddenCanvasSortingLayer> OverriddenCanvasSortingLayers = new List<OverriddenCanvasSortingLayer>();

		struct OverriddenCanvasSortingLayer
		{
			public readonly Canvas Canvas;
			public readonly int OriginalSortingLayer;
			public readonly int OriginalLayer;
			public readonly Camera OriginalCamera;

			public OverriddenCanvasSortingLayer(Canvas canvas)
			{
				Canvas = canvas;
				OriginalLayer = canvas.gameObject.layer;
				OriginalSortingLayer = canvas.sortingLayerID;
				OriginalCamera = canvas.worldCamera;
			}
		}

		public class SelectionEventArgs : EventArgs
		{
			public readonly CardWheelControlFlags SelectionControlFlags;

			public SelectionEventArgs(CardWheelControlFlags selectionControlFlags)
			{
				SelectionControlFlags = selectionControlFlags;
			}
		}

		/// <summary>
		/// Live selection while the wheel is open; copied into resultSelectedCards on close.
		/// </summary>
		private readonly List<Card> selectedCards = new List<Card>();

		#region ICardContainer
		Transform ICardContainer.transform
		{
			get { return this.transform; }
		}
		#endregion

		/// <summary>
		/// Also called on close so layers overridden for a zoom do not survive the wheel.
		/// </summary>
		void RestoreOverriddenCanvasSortingLayers()
		{
			foreach (OverriddenCanvasSortingLayer overridden in OverriddenCanvasSortingLayers)
			{
				Canvas canvas = overridden.Canvas;
				canvas.sortingLayerID = overridden.OriginalSortingLayer;
				canvas.gameObject.layer = overridden.OriginalLayer;
				canvas.worldCamera = overridden.OriginalCamera;
			}
			OverriddenCanvasSortingLayers.Clear();
		}

		public bool CloseOnSoftReset()
		{
			return CardWheelType != Ccg.CardWheelType.OpponentDataSelection &&
					CardWheelType != Ccg.CardWheelType.LibraryZoom;
		}

		// If we're using the card zoom canvas, we need to stop rendering the card wheel so we don't see it behind the zoom OVERLAY (not just the zoom stuff)
		private void OnModalStatesChanged(object sender, ModalStateChangedArgs args)
		{
			var state = args.State;
			// Zoom and settings menus render over the wheel, so while either is set the wheel's
			// sorting canvases move to the default layer and the main camera; the originals are
			// recorded so RestoreOverriddenCanvasSortingLayers can put them back.
			if (state == ModalState.CardZoom || state == ModalState.SettingsMenu)
			{
				if (args.Set)
				{
					// Disable work-around for WG-6112, meaning we have to worry about canvas stuff again :(
					HashSet<Canvas> activeCanvases = new HashSet<Canvas>();
					foreach (Canvas c in GetComponentsInChildren<Canvas>(true))
					{
						// Only override if this canvas is overridden or it's root (root canvases don't sort)
						if (c.overrideSorting || c.isRootCanvas || c == backgroundCanvas)
							activeCanvases.Add(c);
					}

					foreach (Canvas c in activeCanvases)
					{
						// Appends on every set event, so two set events without a clear between
						// record the already-overridden values as well.
						OverriddenCanvasSortingLayers.Add(new OverriddenCanvasSortingLayer(c));
						c.gameObject.layer = Layers.Default;
						c.sortingLayerName = "Default";

						// WG-1524 - Make sure the card zoom overlay camera is still used properly.
						c.worldCamera = Camera.main;
					}
					CcgUtil.SetLayerRecursively(gameObject, Layers.Default);
				}
				else
				{
					CcgUtil.SetLayerRecursively(gameObject, Layers.AboveOverlay);
					RestoreOverriddenCanvasSortingLayers();
				}
			}

			// Set the zoomed card to be on the top card layer, allowing it to appear on top the cardwheel.
			if (args.State == Ccg.ModalState.CardZoom)
			{
				// The zoomed card is lifted back above the overlay after the layers of the wheel
				// were changed.
				Card active = SelectionController.SelectedObject as Card;
				if (active != null)
					active.SetLayer(Ccg.Layers.AboveOverlay);
			}
		}

		void HideButtons()
		{
			if (XDebug.Verify(ButtonBackground != null))
				ButtonBackground.gameObject.SetActive(false);

			foreach (var button in Buttons)
				button.gameObject.SetActive(false);
		}

		/// <summary>
		/// Hides everything first so buttons from an earlier opening never stay visible. Each shown
		/// button's interactable state is refreshed from its validator.
		/// </summary>
		void ShowButtons()
		{
			HideButtons();

			bool anyInputEnabled = false;
			List<ProxyButton> toShow = new List<ProxyButton>();

			//Show Ok button
			if ((ControlFlags & CardWheelControlFlags.Ok) != 0)
			{
				toShow.Add(OkayButton);
				OnOkayValidatorChanged();
				anyInputEnabled = true;
			}

			//Show Custom0 Button
			if ((ControlFlags & CardWheelControlFlags.Custom0) != 0)
			{
				toShow.Add(Custom0Button);
				OnCustom0ValidatorChanged();
				anyInputEnabled = true;
			}

			//Show Custom1 Button
			if ((ControlFlags & CardWheelControlFlags.Custom1) != 0)
			{
				toShow.Add(Custom1Button);
				OnCustom1ValidatorChanged();
				anyInputEnabled = true;
			}

			//Show Custom2 Button
			if ((ControlFlags & CardWheelControlFlags.Custom2) != 0)
			{
				toShow.Add(Custom2Button);
				OnCustom2ValidatorChanged();
				anyInputEnabled = true;
			}

			//Show Cancel button
			if ((ControlFlags & CardWheelControlFlags.Cancel) != 0)
			{
				toShow.Add(CancelButton);
				anyInputEnabled = true;
			}

			if (anyInputEnabled)
			{
				if (XDebug.Verify(ButtonBackground != null))
					ButtonBackground.gameObject.SetActive(true);
			}
			for (int i = 0; i < toShow.Count; ++i)
				toShow[i].gameObject.SetActive(true);
		}

		/// <summary> Triggers when a button is pressed. </summary>
		public void OnOkayClicked()
		{
			if (ControllingPlayer != null && ControllingPlayer.IsUiEnabled)
				Close(CardWheelControlFlags.Ok);
		}

		/// <summary> Triggers when a button is pressed. </summary>
		public void OnCancelClicked()
		{
			if (ControllingPlayer != null && ControllingPlayer.IsUiEnabled)
				Cancel();
		}

		/// <summary> Triggers when a button is pressed. </summary>
		public void OnCustom0Clicked()
		{
			if (ControllingPlayer != null && ControllingPlayer.IsUiEnabled)
				Close(CardWheelControlFlags.Custom0);
		}

		/// <summary> Triggers when a button is pressed. </summary>
		public void OnCustom1Clicked()
		{
			if (ControllingPlayer != null && ControllingPlayer.IsUiEnabled)
				Close(CardWheelControlFlags.Custom1);
		}

		/// <summary> Triggers when a button is pressed. </summary>
		public void OnCustom2Clicked()
		{
			if (ControllingPlayer != null && ControllingPlayer.IsUiEnabled)
				Close(CardWheelControlFlags.Custom2);
		}

		/// <summary> Decides if okay button should be enabled. Triggers when card wheel is validated in some way that would change the validity of the okay button. </summary>
		public void OnOkayValidatorChanged()
		{
			OkayButton.Instance.interactable = ControllingPlayer != null && ControllingPlayer.IsUiEnabled &&
				(IsOkayValid == null || IsOkayValid());
		}

		/// <summary> Decides if the Custom0 button should be enabbled. Triggers when card wheel is validated in some way that would change the validity of the okay button.  </summary>
		public void OnCustom0ValidatorChanged()
		{
			Custom0Button.Instance.interactable = ControllingPlayer != null && ControllingPlayer.IsUiEnabled &&
				(IsCustom0Valid == null || IsCustom0Valid());
		}

		/// <summary> Decides if the Custom1 button should be enabbled. Triggers when card wheel is validated in some way that would change the validity of the okay button. </summary>
		public void OnCustom1ValidatorChanged()
		{
			Custom1Button.Instance.interactable = ControllingPlayer != null && ControllingPlayer.IsUiEnabled &&
				(IsCustom1Valid == null || IsCustom1Valid());
		}

		/// <summary> Decides if the Custom2 button should be enabbled. Triggers when card wheel is validated in some way that would change the validity of the okay button.  </summary>
		public void OnCustom2ValidatorChanged()
		{
			Custom2Button.Instance.interactable = ControllingPlayer != null && ControllingPlayer.IsUiEnabled &&
				(IsCustom2Valid == null || IsCustom2Valid());
		}

		void RaiseSelectionReset()
		{
			RaiseSelectionChanged(CardWheelSelectionChangedArgs.Reset());
		}

		void RaiseSelectionRemoved(Card card)
		{
			// Selection events are suppressed while the controlling player's UI is off, though the
			// selection itself has already changed.
			if (ControllingPlayer == null || !ControllingPlayer.IsUiEnabled)
				return;

			int index = VisualIndex(card);
			// Unlike RaiseSelectionAdded, an invalid index is still sent here.
			if (!XDebug.Verify(index >= 0))
				XDebug.LogWarning("RaiseSelectionRemoved() invalid card index: {0}", index);

			RaiseSelectionChanged(CardWheelSelectionChangedArgs.Remove(card, index));
		}

		void RaiseSelectionAdded(Card card)
		{
			if (ControllingPlayer == null || !ControllingPlayer.IsUiEnabled)
				return;

			int index = VisualIndex(card);
			if (!XDebug.Verify(index >= 0))
			{
				XDebug.LogWarning("RaiseSelectionAdded() invalid card index: {0}", index);
				return;
			}

			RaiseSelectionChanged(CardWheelSelectionChangedArgs.Add(card, index));
		}

		void RaiseSelectionChanged(CardWheelSelectionChangedArgs args)
		{
			if (ControllingPlayer == null || !ControllingPlayer.IsUiEnabled)
				return;

			if (SelectionChanged != null)
				SelectionChanged(this, args);
		}
	}
}
