/*
 * Runs the card-collection scene: a scrolling grid of cards built from a collection, with
 * filtering, selection, zooming and crafting hooks. ShowCardCollection stores the result of Clone
 * on the collection in a static field and sets the scene mode before loading the scene; Awake
 * keeps only an instance whose scene mode matches, and Start either uses that stored collection or
 * fetches one from ClientController, then calls onCollectionLoaded to start the first asynchronous
 * filter pass. Each filter pass ends in UpdateCardCount, which refreshes the count text, the
 * filter counts and the auto-unmake button. Keyboard, joystick, mouse-wheel and pointer input all
 * end in Select, Zoom or Unzoom. zoomedCard and the CardZoom modal state together keep a second
 * zoom or any selection from starting while a card is zoomed.
 */
using System;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using Moona;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xml = System.Xml;
using Random = UnityEngine.Random;

namespace BrisaTec.Ccg
{
	public class CardCollectionUi : CardScrollUi, IEditorCardContainer, IBeginDragHandler, IEndDragHandler
	{
		public Transform zoomTarget = null;
		public CardFilters filters = null;
		public Text cardCount = null;
		public ParticleSystem newCardVfx = null;
		public TypogenicText NoMatchText = null;
		public Button ScrollUpButton = null;
		public Button ScrollDownButton = null;
		public LerpToggleBase ScrollUpButtonLerpToggle = null;
		public LerpToggleBase ScrollDownButtonLerpToggle = null;
		public float ScrollButtonFadeThreshold = 30;
		public CardInfoPanel CardInfoPanel = null;
		public CraftingPanel CraftingPanel = null;
		public MObject HoverSound = null;
		public ProxyButton AutoUnmakeButton = null;
		public AutoUnmakePanel AutoUnmakePanel = null;

		/// <summary>
		/// Static so that ShowCardCollection, which runs before this scene loads, can hand the
		/// collection to Start; OnDestroy nulls it again.
		/// </summary>
		static ICardCollection s_collection = null;
		static CardCollectionUi instance = null;
		public static bool IsInstantiated { get { return instance != null; } }
		public static CardCollectionUi Instance { get { return instance; } }
		CardFilterResult	cardFilterResult = null;
		Canvas			canvas = null;
		CanvasGroup		canvasGroup = null;
		/// <summary>
		/// Non-null from the start of Zoom until Unzoom(card); while set, IsSelectionEnabled
		/// returns false and Zoom does nothing.
		/// </summary>
		BaseEditorCard		zoomedCard = null;
		BaseEditorCard		lastClickCard = null;
		/// <summary>
		/// Return has to go down and come back up on the same selected card to zoom it;
		/// ToggleFilter clears this, so a refilter between press and release cancels the zoom.
		/// </summary>
		BaseEditorCard		pendingKeyboardZoomCard = null;
		bool			keyboardActivated = false;
		public bool KeyboardActive { get { return keyboardActivated; } }
		bool			dragging = false;
		public override bool IsDragging { get { return dragging; } }
		bool			touchDrag = false;
		public bool IsTouchDrag { get { return touchDrag; } }
		/// <summary>
		/// Update reads input only while this is true; Start sets the canvas group
		/// non-interactable, and only onCollectionLoaded turns it back on.
		/// </summary>
		public bool	Interactable { get { return Application.isFocused && canvasGroup.interactable; } }
		public bool IsDraggingCard { get { return false; } }

		float			lastClickTime = 0.0f;
		/// <summary>
		/// Per-axis accumulators used by handleJoystickDirection to turn held input into repeated
		/// steps; 0 means the axis is at rest.
		/// </summary>
		float			controllerDpadX = 0.0f, controllerDpadY = 0.0f;
		float			controllerLeftStickX = 0.0f, controllerLeftStickY = 0.0f;
		/// <summary>
		/// Latch for the trigger axis, so one pull acts once and the trigger only fires again after
		/// the axis reads exactly 0.
		/// </summary>
		float			controllerLRTrigger = 0.0f;
		const int		downloadBufferSize = 4096;
		public ParticleSystem NewCardVfx								{ get { return newCardVfx; } }
		public BaseEditorCard SelectedCard			  					{ get { return selectedCard; } }
		public ICardCollection Cards { get { return s_collection; } }
		public override bool HasPendingFilterOperation { get { return base.HasPendingFilterOperation || (filters != null && filters.HasPendingFilterOperation); } }

		/// <summary>
		/// A null collection fails the check, so neither the mode nor the scene changes. The mode
		/// is set before the load because Awake in the new scene reads it.
		/// </summary>
		public static void ShowCardCollection(ICardCollection collection)
		{
			if (XDebug.Verify(collection != null))
			{
				s_collection = collection.Clone();
				GlobalSingleton<CollectionSceneParameters>.Instance.Mode = CollectionSceneParameters.CollectionMode.CardCollection;
				GlobalSingleton<ClientController>.Instance.LoadScene("CardCollection");
			}
		}

		/// <summary>
		/// In any other collection mode this object is deactivated and instance stays null, so
		/// IsInstantiated reports false.
		/// </summary>
		void Awake()
		{
			if (GlobalSingleton<CollectionSceneParameters>.Instance.Mode != CollectionSceneParameters.CollectionMode.CardCollection)
				gameObject.SetActive(false);
			else
				instance = this;
		}

		void Start()
		{
			// Input stays blocked until a collection is available, because
			// canvasGroup.interactable is false until onCollectionLoaded runs.
			ClientController.ApplicationInitialize();

			canvas							= GetComponentInParent<Canvas>();
			canvasGroup						= GetComponentInParent<CanvasGroup>();
			container						= this;
			canvasGroup.interactable		= false;
			keyboardActivated				= false;

			Init(this, RectTransform.Axis.Horizontal);

			TopBar.Init("Title_Collection", true, NavButtonType.Back, OnBackButtonPressed, EscapeKeyHandler);

			if (NoMatchText != null)
				NoMatchText.Text = "";

			if (XDebug.Verify(ScrollUpButton != null && ScrollDownButton != null))
			{
				// Listeners are removed before they are added, so each button pages exactly once
				// per click.
				ScrollUpButton.onClick.RemoveAllListeners();
				ScrollUpButton.onClick.AddListener(()=> { pagePrev(); });
				ScrollDownButton.onClick.RemoveAllListeners();
				ScrollDownButton.onClick.AddListener(()=> { pageNext(); });
			}

			// Disabled until onCollectionLoaded works out whether any card is over its deck limit.
			ProxyButton.VerifySetButtonInteractable(AutoUnmakeButton, false);

			// s_collection is null when the scene was opened without ShowCardCollection; the
			// collection is then fetched asynchronously and onCollectionLoaded runs from the
			// callback.
			if (s_collection == null)
			{
				GlobalSingleton<ClientController>.Instance.RetrieveCollection(collection =>
				{
					if (XDebug.Verify(GlobalSingleton<ClientController>.Instance.HasCollection))
					{
						s_collection	= GlobalSingleton<ClientController>.Instance.Collection.Clone();
						onCollectionLoaded();
					}
				});
			}
			else
				onCollectionLoaded();

			SceneSingleton<FullScreenOverlay>.Instance.FadeInScene();
		}

		/// <summary>
		/// Returns null for a null collection. For a card with count 0 it returns info with count 0
		/// that is not owned. With count 3, Count and CountInCollection are both 3, isOwned is true
		/// and isNew comes from the collection; allowGallery also needs a live ClientController
		/// that allows it.
		/// </summary>
		public static new EditorCardInfo getEditorCardInfo(ICardCollection collection, GUID cardguid)
		{
			if(collection == null)
				return null;

			var	info	= new EditorCardInfo(cardguid, 0, false);

			uint	count	= collection.GetCardCount(cardguid);
			if (count > 0)
			{
				info.Count = info.CountInCollection = count;
				info.isNew		= collection.GetIsNew(cardguid);
				info.isOwned	= true;

				info.allowGallery = GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.AllowGallery(cardguid);
			}

			return info;
		}

		public bool IsSelectionEnabled()
		{
			if(ModalStates.Instance.IsSelectionDisabled() || zoomedCard != null)
				return false;

			return true;
		}

		protected override void onCardAdded(BaseEditorCard card)
		{
			base.onCardAdded(card);

			var editorCard	= card as EditorCard;
			if (editorCard != null)
			{
				editorCard.ShowPipCount(editorCard.Count, 0, 0);
			}
		}

		/// <summary>
		/// Static with the UI passed in, and checked with ExistsInScene, because the asynchronous
		/// filter can finish after this scene has been destroyed.
		/// </summary>
		static void filterCompleteCallback(CardCollectionUi ui, CardFilterResult results)
		{
			if (ui.ExistsInScene())
				ui.UpdateCardCount(results);
		}

		void onCollectionLoaded()
		{
			if (XDebug.Verify(s_collection != null))
			{
				canvasGroup.interactable	= true;

				filters.InitButtons(ToggleFilter, s_collection, null, false);
				filters.InitButtonShowVariants((value) => { onShowVariantsToggled(value); }, GlobalSingleton<SettingsController>.GetOrCreateInstance().CollectionShowVariants);

				// The collection is captured in a local, so the filter lambdas keep using it even
				// after OnDestroy nulls the static field.
				ICardCollection	collection = s_collection;
				ApplyFilterAsyncCancellingPrevious((guid) => { return getEditorCardInfo(collection, guid); }, filters.GetFilterInfo(), results => { filterCompleteCallback(this, results); });
				resizeContent();
			}

			// Runs even when the collection check fails, so the scroll buttons and the auto-unmake
			// button still get a defined state.
			updateScrollButtonVisibility();
			updateAutoUnmakeButton();
			
			ProxyButton.VerifySetButtonClickHandler(AutoUnmakeButton, autoUnmake);
		}
		
		/// <summary>
		/// Saves the setting, then refilters so the grid shows or hides variants at once.
		/// </summary>
		void onShowVariantsToggled(bool value)
		{
			GlobalSingleton<SettingsController>.GetOrCreateInstance().CollectionShowVariants = value;
			ToggleFilter();
		}

		public float GetCanvasScaleFactor() { if (canvas != null) return canvas.scaleFactor; return 1.0f; }

		/// <summary>
		/// base.Update is skipped as well when the UI is not interactable, not just the input
		/// handlers.
		/// </summary>
		void Update()
		{
			if (Interactable)
			{
				base.Update();

				handleKeyboardInput();
				handleJoystickInput();
				handleMouseInput();
			}
		}

		/// <summary>
		/// Marks input as keyboard-driven, so OnPointerExit and OnPointerEnter stop changing the
		/// selection until the mouse moves again.
		/// </summary>
		void directionArrowHelper(BaseEditorCard card)
		{
			keyboardActivated = true;

			if (card != null)
			{
				Select(card);

				if (!IsFullyInView(card))
					ScrollToTarget(card, false);
			}
		}

		/// <summary>
		/// Steps |dir| cards from LastSelectedCard and stops early at the edge; dir -3 with row
		/// true moves up to three rows back. With no current selection nothing is stepped, and the
		/// last selected card is simply selected again.
		/// </summary>
		void selectInDirection(int dir, bool row, bool wrap = true)
		{
			if (!IsSelectionEnabled())
				return;

			BaseEditorCard	newCard	= LastSelectedCard;

			if (selectedCard != null)
			{
				for (int i = 0; newCard != null && i < Util.XMath.Abs(dir); ++i)
				{
					BaseEditorCard	nextCard = (dir < 0 ? GetPrevCard(newCard, row, wrap) : GetNextCard(newCard, row, wrap));
					if (nextCard == null)
						break;
					newCard = nextCard;
				}
			}

			directionArrowHelper(newCard);
		}

		/// <summary>
		/// Trace with sensitivity 20 and delta 1: register 0 jumps to 100 and steps at once, then
		/// drops to max(1, 0) = 1; it then grows 21, 41 … 101, steps again and resets to 1. The
		/// first push moves right away, and holding repeats at a rate set by sensitivity. Input
		/// inside the deadzone resets the register to 0. The negative side mirrors this with -100
		/// and Min.
		/// </summary>
		void handleJoystickDirection(string name, bool row, float delta, ref float register, float deadzone, float sensitivity)
		{
			if (!IsSelectionEnabled())
				return;

			if (delta < -deadzone)
			{
				register = (register == 0 ? -100 : register + (delta * sensitivity));
				if (register <= -100)
				{
					selectInDirection(-1, row, false);
					register = Util.XMath.Min<float>(-1, register + 100);
				}
			}
			else if (delta > deadzone)
			{
				register = (register == 0 ? 100 : register + (delta * sensitivity));
				if (register >= 100)
				{
					selectInDirection(1, row, false);
					register = Util.XMath.Max<float>(1, register - 100);
				}
			}
			else
				register = 0;
		}

		/// <summary>
		/// A negative pull toggles: it zooms an idle card or unzooms a zoomed one. A positive pull
		/// only unzooms.
		/// </summary>
		void handleLeftRightTriggerZoom()
		{
			if (HasPendingFilterOperation)
				return;

			float axis			= Input.GetAxis("LRTrigger");

			if (axis == 0)
				controllerLRTrigger = 0;
			else if (axis < -GlobalSingleton<GameDatabase>.Instance.uiData.LRTriggerSensitivity && controllerLRTrigger == 0)
			{
				controllerLRTrigger	= axis;

				if (selectedCard != null)
				{
					if (selectedCard.IsIdle)
						Zoom(selectedCard);
					else if (selectedCard.Zoomed || selectedCard.Zooming)
						Unzoom();
				}
			}
			else if (axis > GlobalSingleton<GameDatabase>.Instance.uiData.LRTriggerSensitivity && controllerLRTrigger == 0)
			{
				controllerLRTrigger	= axis;

				if (selectedCard != null)
				{
					if (selectedCard.Zoomed || selectedCard.Zooming)
						Unzoom();
				}
			}
		}

		void handleJoystickInput()
		{
			// The X axes step within a row (row false), and the Y axes step by rows. DpadY is
			// negated before use; LeftStickY is not.
			handleJoystickDirection("DpadX",		false,	Input.GetAxis("DpadX"),			ref controllerDpadX,		0,														GlobalSingleton<GameDatabase>.Instance.uiData.DPadSensitivityX);
			handleJoystickDirection("DpadY",		true,	-Input.GetAxis("DpadY"),		ref controllerDpadY,		0,														GlobalSingleton<GameDatabase>.Instance.uiData.DPadSensitivityY);
			handleJoystickDirection("LeftStickX",	false,	Input.GetAxis("LeftStickX"),	ref controllerLeftStickX,	GlobalSingleton<GameDatabase>.Instance.uiData.LeftStickDeadZone,		GlobalSingleton<GameDatabase>.Instance.uiData.LeftStickSensitivityX);
			handleJoystickDirection("LeftStickY",	true,	Input.GetAxis("LeftStickY"),	ref controllerLeftStickY,	GlobalSingleton<GameDatabase>.Instance.uiData.LeftStickDeadZone,		GlobalSingleton<GameDatabase>.Instance.uiData.LeftStickSensitivityY);
			
			handleLeftRightTriggerZoom();
		}

		/// <summary>
		/// A wheel event first unzooms a zoomed card and is used up by that; while a card is
		/// unzooming, wheel events are ignored.
		/// </summary>
		void OnGUI()
		{
			if (Event.current.type == EventType.ScrollWheel)
			{
				if (selectedCard != null)
				{
					if (selectedCard.Zoomed || selectedCard.Zooming)
					{
						Unzoom();
						return;
					}
					else if (selectedCard.Unzooming)
						return;
				}

				if (Input.GetAxis("Mouse ScrollWheel") < 0)
				{
					if (DenormalizedHeight > 0)
					{
						// Moves one CellHeight in content units: with DenormalizedHeight 1000,
						// position 0.5 and CellHeight 200, the target is 300, or 0.3 normalized,
						// clamped to [0,1].
						float	target	= scrollrect.verticalNormalizedPosition * DenormalizedHeight - CellHeight;
						ScrollToTarget(Util.XMath.Max(0, target / DenormalizedHeight), false);
					}
				}
				else if (Input.GetAxis("Mouse ScrollWheel") > 0)
				{
					if (DenormalizedHeight > 0)
					{
						float	target	= scrollrect.verticalNormalizedPosition * DenormalizedHeight + CellHeight;
						ScrollToTarget(Util.XMath.Min(1, target / DenormalizedHeight), false);
					}
				}
				else if (!IsScrolling)
				{
					// Used when the wheel axis reads 0 but a wheel event still came in; the scroll
					// amount is scaled by 500 over the grid height, with the height floored at 1
					// to avoid dividing by zero.
					float	scrollDelta			= -Event.current.delta.y * Time.deltaTime * (500.0f / Util.XMath.Max(GridHeight, 1));
					scrollrect.verticalNormalizedPosition = Util.XMath.Clamp(scrollrect.verticalNormalizedPosition + scrollDelta, 0, 1);
				}
			}
		}

		void handleMouseInput()
		{
			if (!IsSelectionEnabled())
				return;

			// Any mouse movement hands the selection back to hover.
			if (Input.GetAxis("Mouse X") != 0.0f || Input.GetAxis("Mouse Y") != 0.0f)
				keyboardActivated = false;
		}

		void handleKeyboardInput()
		{
			// Keys are ignored while the search field has focus, so typing doesn't move the
			// selection, and also while a filter is pending.
			if ((filters != null && filters.IsSearchFieldFocused) || HasPendingFilterOperation)
				return;

			if (Input.GetKeyDown(KeyCode.Return))
				pendingKeyboardZoomCard = selectedCard;

			if (Input.GetKeyUp(KeyCode.Return) && selectedCard != null && selectedCard == pendingKeyboardZoomCard)
			{
				if (!ModalStates.Instance.IsActive(ModalState.CardZoom) && zoomedCard == null && selectedCard.IsIdle)
					Zoom(selectedCard);
				else if (selectedCard.Zoomed || selectedCard.Zooming)
					Unzoom();
			}

			if (Input.GetKeyUp(KeyCode.LeftArrow))
				selectInDirection(-1, false);

			if (Input.GetKeyUp(KeyCode.RightArrow))
				selectInDirection(1, false);

			if (Input.GetKeyUp(KeyCode.UpArrow))
				selectInDirection(-1, true);

			if (Input.GetKeyUp(KeyCode.DownArrow))
				selectInDirection(1, true);

			// Pages PageHeight - 1 rows, but at least 2: PageHeight 5 moves 4 rows, and PageHeight
			// 2 moves 2.
			if (Input.GetKeyDown(KeyCode.PageUp))
				selectInDirection(-Util.XMath.Max(PageHeight - 1, 2), true);

			if (Input.GetKeyDown(KeyCode.PageDown))
				selectInDirection(Util.XMath.Max(PageHeight - 1, 2), true);
		}

		public override void OnScroll(Vector2 vec)
		{
			base.OnScroll(vec);
			updateScrollButtonVisibility();
		}

		/// <summary>
		/// Left alone while a card is zoomed. Horizontal example with content width 1000, viewport
		/// 400 and threshold 30: "down" stays on while -x &lt; 570, and "up" turns on once -x &gt;
		/// 30.
		/// </summary>
		void updateScrollButtonVisibility()
		{
			if (!ModalStates.Instance.IsActive(ModalState.CardZoom))
			{
				if (XDebug.Verify(ScrollUpButtonLerpToggle != null && ScrollDownButtonLerpToggle != null))
				{
					if (IsVertical)
					{
						ScrollUpButtonLerpToggle.IsOn		= (-Content.localPosition.y < (Content.rect.height - ScrollButtonFadeThreshold));
						ScrollDownButtonLerpToggle.IsOn		= (((-Content.localPosition.y - ScrollRect.viewport.rect.height) > ScrollButtonFadeThreshold));
					}
					else
					{
						ScrollUpButtonLerpToggle.IsOn		= ((-Content.localPosition.x) > ScrollButtonFadeThreshold);
						ScrollDownButtonLerpToggle.IsOn		= ((-Content.localPosition.x) < (Content.rect.width - ScrollRect.viewport.rect.width - ScrollButtonFadeThreshold));
					}
				}
			}
		}

		/*! Updates text when the total # of cards changes and/or when a filter applies, e.g. you check Healthy. */
		public void UpdateCardCount(CardFilterResult results)
		{
			if (cardCount != null)
				cardCount.text	= s_collection.Count.ToString();

			ICardCollection	collection	= s_collection;
			// A null results argument, as from UpdateCard, reuses the last stored filter result,
			// so counts refresh without running a new filter.
			if (results != null)
				cardFilterResult	= results;
			filters.UpdateCounts(cardFilterResult, ((guid) => getEditorCardInfo(collection, guid)));

			// The no-match text only changes when a fresh result arrives.
			if (results != null && NoMatchText != null)
			{
				var noMatch = (results.MatchingCards.Count == 0);
				NoMatchText.Text = noMatch ? Localization.Get("NoFilterMatch") : "";
			}
			
			updateAutoUnmakeButton();
		}

		public void ToggleFilter()
		{
			pendingKeyboardZoomCard				= null;

			if (s_collection != null)
			{
				// The scroll position is read before refiltering and written back in the callback,
				// so the view stays where it was.
				float targetScrollValue			= scrollrect.verticalNormalizedPosition;
				ICardCollection	collection		= s_collection;
				ApplyFilterAsyncCancellingPrevious((guid) => { return getEditorCardInfo(collection, guid); }, filters.GetFilterInfo(), (results) =>
				{
					if (this.ExistsInScene())
					{
						scrollrect.verticalNormalizedPosition		= targetScrollValue;
						UpdateCardCount(results);
					}
				});
			}
		}

		/// <summary>
		/// The old card is deselected, snapped back to its grid slot and given the hover-off sound
		/// before the drag check. While dragging or coasting, the method therefore leaves nothing
		/// selected, and OnEndDrag selects the card under the pointer afterwards.
		/// </summary>
		public override void Select(BaseEditorCard card)
		{
			// If we are selecting a new card,
			// remove selection from the old card:
			if (selectedCard != null && selectedCard != card)
			{
				BaseEditorCard	card2	= selectedCard;
				selectedCard			= null;
				card2.Unselect();
				card2.Unfocus();
				card2.transform.localPosition = CalcGridPosition(card2);
				
				if (!SlugMode)
					GlobalSingleton<AudioData>.Instance.GameplayCardHoverOff?.Play2D();
			}

			// Don't select if dragging or scrolling
			if (IsDragging || HasVelocity)
				return;

			selectedCard				= card;
			SetLastSelectedCard(card);
			if (card != null)
			{
				card.Select();
				card.Focus();
				
				if (!SlugMode)
				{
					card.transform.localPosition = CalcGridPosition(card);
					GlobalSingleton<AudioData>.Instance.GameplayCardHoverOn?.Play2D();
				}
			}
		}

		/// <summary>
		/// The hover sound plays even during a touch drag; selection needs mouse-driven input and
		/// an idle card.
		/// </summary>
		public void OnPointerEnter(PointerEventData eventData, BaseEditorCard card)
		{
			if (!IsSelectionEnabled())
				return;
			
			GlobalSingleton<AudioData>.Instance.GameplayCardHoverOn?.Play2D();
		
			if (IsTouchDrag)
				return;

			if (!KeyboardActive && card.IsIdle)
				Select(card);
		}

		/// <summary>
		/// Hovering off a card clears its new flag in the scene collection. Keyboard selections
		/// survive the pointer leaving.
		/// </summary>
		public void OnPointerExit(PointerEventData eventData, BaseEditorCard card)
		{
			if (selectedCard == card && !keyboardActivated && card.IsIdle)
				Select(null);

			if (s_collection != null)
				s_collection.SetIsNew(card.Guid, false);
		}

		public void	OnPointerDown(PointerEventData eventData, BaseEditorCard card)
		{
			if (selectedCard != card)
				Select(card);
		}

		public void	OnPointerUp(PointerEventData eventData, BaseEditorCard card)
		{}

		public void OnPointerClick(PointerEventData eventData, BaseEditorCard card)
		{
			if (!HasPendingFilterOperation && eventData.button == PointerEventData.InputButton.Left)
			{
				// A double click is a second left click on the same card within
				// DoublePressTimeSensitivity seconds of the first.
				bool doubleClick = (Time.time < lastClickTime + InputNormalizer.DoublePressTimeSensitivity) && lastClickCard == card;
				if (doubleClick)
				{
					Zoom(card);
					ClearDoubleClick();
				}

				lastClickTime = Time.time;
				lastClickCard = card;
			}
		}

		void ClearDoubleClick()
		{
			// Negative infinity makes the time test fail for any Time.time.
			lastClickTime = float.NegativeInfinity;
			lastClickCard = null;
		}

		/// <summary>
		/// Card drag events are passed to the scroll rect, so dragging on a card scrolls the grid.
		/// </summary>
		public void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card)
		{
			scrollrect.OnInitializePotentialDrag(eventData);
		}

		/// <summary>
		/// Handles drags on the grid itself; the overload below handles drags that start on a card.
		/// A drag that begins with no mouse-axis movement is treated as touch, and touch disables
		/// hover selection.
		/// </summary>
		public void OnBeginDrag(PointerEventData eventData)
		{
			CardTooltipCollection.HideAll();
			dragging	= true;
			touchDrag	= Mathf.Approximately(Input.GetAxis("Mouse X"), 0) && Mathf.Approximately(Input.GetAxis("Mouse Y"), 0);
		}

		public void OnBeginDrag(PointerEventData eventData, BaseEditorCard card)
		{
			scrollrect.OnBeginDrag(eventData);
			CardTooltipCollection.HideAll();
			dragging	= true;
			touchDrag	= Mathf.Approximately(Input.GetAxis("Mouse X"), 0) && Mathf.Approximately(Input.GetAxis("Mouse Y"), 0);
		}

		public void OnDrag(PointerEventData eventData, BaseEditorCard card)
		{
			scrollrect.OnDrag(eventData);
		}

		/// <summary>
		/// Select ignores calls while dragging, so the card under the pointer is selected once the
		/// drag ends.
		/// </summary>
		public void OnEndDrag(PointerEventData eventData)
		{
			touchDrag	= false;
			dragging	= false;
			selectCardUnderPointer();
		}

		public void OnEndDrag(PointerEventData eventData, BaseEditorCard card)
		{
			scrollrect.OnEndDrag(eventData);
			dragging	= false;
			selectCardUnderPointer();
		}

		/// <summary>
		/// Invalid GUIDs are ignored, and so are cards not in the current grid, such as
		/// filtered-out ones.
		/// </summary>
		public void UpdateCard(GUID cardGuid)
		{
			if (cardGuid == GUID.Invalid)
				return;
				
			var card	= FindCard(cardGuid) as EditorCard;
			if (card != null)
				UpdateCard(card);
		}

		/// <summary>
		/// Takes the count from ClientController's collection and writes it into the scene's
		/// collection and the card. For example, unmaking the last copy gives 0, which clears
		/// IsOwned and AllowGallery.
		/// </summary>
		public void UpdateCard(EditorCard card)
		{
			if (!XDebug.Verify(card != null))
				return;

			uint countInCollection				= GlobalSingleton<ClientController>.Instance.Collection.GetCardCount(card.Guid);

			s_collection.SetCardCount(card.Guid, countInCollection);
			card.Count							= countInCollection;
			card.IsOwned						= countInCollection != 0;
			card.Phantom						= false;
			card.AllowGallery					= card.IsOwned;
			card.Setup(true, false);
			
			UpdateCardCount(null);
		}

		/// <summary>
		/// Passed to CardInfoPanel.Init in Zoom, so crafting or unmaking refreshes the zoomed card.
		/// </summary>
		void craftingUpdate(EditorCard card, bool unmake)
		{
			if (XDebug.Verify(card != null && s_collection != null))
				UpdateCard(card.Guid);
		}
		
		/// <summary>
		/// Showing the gallery hides the tooltips and the info panel. Hiding it fades the panel
		/// back in, and shows the tooltips only if the panel is disabled or doesn't overlap them.
		/// </summary>
		void onGallery(BaseEditorCard card, bool showGallery)
		{
			if (!XDebug.Verify(card != null && CardInfoPanel != null && CraftingPanel != null))
				return;
			
			if (showGallery)
			{
				card.ShowTooltipCollection(false, false);
				CardInfoPanel.FadeInOut(false);
			}
			else
			{
				if (!CardInfoPanel.Enabled || !CardInfoPanel.OverlapsTooltips)
					card.ShowTooltipCollection(true, true);

				CardInfoPanel.FadeInOut(true);
			}
		}
		
		void Zoom(BaseEditorCard baseCard)
		{
			if (!ModalStates.Instance.IsActive(ModalState.CardZoom) && zoomedCard == null)
			{
				// zoomedCard is set before base.Zoom, so selection and further zooms are blocked
				// for the whole zoom.
				zoomedCard								= baseCard;
				ModalStates.Instance.Set(ModalState.CardZoom, baseCard, () => { Unzoom(baseCard); });

				var editorCard							= baseCard as EditorCard;
				if (editorCard != null)
					editorCard.HideCount();
					
				base.Zoom(baseCard, zoomTarget, CardInfoPanel, (z, b) =>
				{
					var card							= z as EditorCard;
					if (card != null)
					{
						card.OnGalleryFn				= onGallery;
						
						if (card != null && XDebug.Verify(CardInfoPanel != null && CraftingPanel != null))
						{
							card.ShowCount(card.Count);
							// When the crafting filter is on, the info panel is told to hide cards
							// that cannot be crafted.
							var hideNotCraftable		= filters != null && filters.filterCrafting.isOn;
							CardInfoPanel.Init(card, hideNotCraftable, CraftingPanel, craftingUpdate);
							CardInfoPanel.Show(false);
						}
					}
				});
			}
		}

		/// <summary>
		/// Only clears the CardZoom modal state; Zoom registered a callback with that state that
		/// calls Unzoom(card).
		/// </summary>
		void Unzoom()
		{
			ModalStates.Instance.Clear(ModalState.CardZoom);
		}

		public override void Unzoom(BaseEditorCard basecard)
		{
			base.Unzoom(basecard);

			// Clearing this re-enables selection and zooming.
			zoomedCard						= null;

			var card						= basecard as EditorCard;

			if (card != null)
				card.HideCount();

			if (XDebug.Verify(CardInfoPanel != null))
			{
				CardInfoPanel.Hide(false);
				if (XDebug.Verify(CraftingPanel != null))
					CraftingPanel.ClearCard();
			}
		}
		
		/// <summary>
		/// Restores the pips hidden during the zoom, then selects whatever is under the pointer,
		/// since selection was blocked while zoomed.
		/// </summary>
		public void OnUnzoomed(BaseEditorCard card)
		{
			var editorCard							= card as EditorCard;
			if (editorCard != null)
				editorCard.ShowPipCount(editorCard.Count, 0, 0);
				
			selectCardUnderPointer();
		}
			
		public void OnBackButtonPressed()
		{
			// Clears the new-card flags before leaving the scene.
			GlobalSingleton<ClientController>.Instance.ClearNewCards();
			GlobalSingleton<ClientController>.Instance.LoadLastScene();
		}
		
		/// <summary>
		/// Escape is handled in order: first an open modal state such as a zoom, then the filters,
		/// then leaving the scene.
		/// </summary>
		public void EscapeKeyHandler()
		{
			if (Application.isFocused)
			{
				if (ModalStates.TryEscape())
					return;
				if (filters != null && filters.TryEscape())
					return;
				OnBackButtonPressed();
			}
		}
		
		public void OnDestroy()
		{
			// Nulling the statics means a later Start without ShowCardCollection fetches the
			// collection again.
			s_collection						= null;
			instance							= null;
		}
		
		/// <summary>
		/// Returns false below player level 1. Otherwise it returns true when any card that is
		/// valid in a deck is owned beyond its rarity's deck maximum; for example, 3 copies with a
		/// maximum of 2 returns true.
		/// </summary>
		bool hasCardsToAutoUnmake()
		{
			if (GlobalSingleton<ClientController>.Instance.PlayerLevel < 1)
				return false;
				
			if (XDebug.Verify(s_collection != null))
			{
				foreach (var keyvalue in s_collection)
				{
					GUID	cardid		= keyvalue.Key;
					uint	count		= keyvalue.Value;
					var		card		= MTSingleton<CardDatabase>.Instance.GetCardData(cardid);

					if (card.IsValidInDeck(GlobalSingleton<ClientController>.Instance.GameSettings))
					{
						if (XDebug.Verify(card != null))
						{
							if (count > GameDatabase.GetMaxCountInDeckByRarity(card.rarity))
								return true;
						}
					}
				}
			}
			
			return false;
		}
		
		void updateAutoUnmakeButton()
		{
			// Runs after each load and count update, so the button tracks the current counts.
			ProxyButton.VerifySetButtonInteractable(AutoUnmakeButton, hasCardsToAutoUnmake());
		}

		void autoUnmake()
		{
			if (XDebug.Verify(AutoUnmakePanel != null))
				AutoUnmakePanel.Show(this);
		}
    }
}
