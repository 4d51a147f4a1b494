/*
 * Shows the player's card collection as a scrollable strip inside the deck editor, filters it
 * asynchronously and forwards per-card pointer and drag events to DeckEditorUi. init runs once
 * from whichever of Start, Show or Enable comes first, registers with the CardScrollUi base
 * horizontally, caches the panel CanvasGroup and scroll-button toggles, and subscribes to the
 * client's QMode event, which OnDestroy removes. Filtering builds an EditorCardInfo per GUID from
 * collection and deck counts; the completion callback restores the scroll position and updates the
 * no-match text and filter counts. A drag begun on a card goes to the deck editor if it accepts
 * it, otherwise to the ScrollRect, and routeDragsToScrollRect remembers that choice until the drag
 * ends.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec.Util;
using Moona;
using Debug = UnityEngine.Debug;

namespace BrisaTec.Ccg
{
    public class DeckEditorCollectionUi : CardScrollUi, IEditorCardContainer, IPointerEnterHandler, IPointerExitHandler,
        IPointerDownHandler,
        IBeginDragHandler, IEndDragHandler
    {
        public DeckEditorUi DeckEditor;

        public GameObject Panel;

        /// <summary>
        /// Distance in content units from either end of the strip within which the matching scroll
        /// button is switched off.
        /// </summary>
        public float ScrollButtonFadeThreshold = 10;

        public CardFilters filters;

        public TypogenicText NoMatchText;

        public Button ScrollPrevButton;
        public Button ScrollNextButton;

        public ParticleSystem newCardVfx;

        private CanvasGroup canvasGroup;

        private bool initialized;
        /// <summary>
        /// Set when a card drag is handed to the ScrollRect and cleared in OnEndDrag; IsDragging
        /// reports it.
        /// </summary>
        private bool routeDragsToScrollRect;

        /// <summary>
        /// True when a drag began with no mouse-axis movement, treated as touch; while set,
        /// pointer-enter on the panel or a card is not passed on.
        /// </summary>
        private bool touchDrag = false;

        /// <summary>
        /// Last non-null filter result, kept so UpdateCardCount(null) can recompute counts against
        /// the current collection and deck.
        /// </summary>
        private CardFilterResult cardFilterResult;

        public ICardCollection Collection
        {
            get { return DeckEditor.Collection; }
        }

        public Deck Deck
        {
            get { return DeckEditor.Deck; }
        }

        public CardFilters Filters
        {
            get { return filters; }
        }

        public BaseEditorCard SelectedCard
        {
            get { return DeckEditor.SelectedCard; }
        }

        public override bool IsDragging
        {
            get { return routeDragsToScrollRect; }
        }

        public bool IsCoasting
        {
            get
            {
                // While a card drag is routed to the ScrollRect the content is being held, not
                // coasting.
                if (routeDragsToScrollRect)
                {
                    return false;
                }
                // Squared values are compared, e.g. a threshold of 5 means coasting once
                // sqrMagnitude exceeds 25.
                return scrollrect.velocity.sqrMagnitude > XMath.Square(GlobalSingleton<GameDatabase>.Instance.uiData.CoastingVelocityThreshold);
            }
        }

        public bool IsTouchDrag
        {
            get { return touchDrag; }
        }

        public bool IsDraggingCard => false;

        public float GetCanvasScaleFactor() => DeckEditor.GetCanvasScaleFactor();

        public ParticleSystem NewCardVfx => newCardVfx;

        public LerpToggleBase ScrollPrevButtonLerpToggle { get; private set; }
        public LerpToggleBase ScrollNextButtonLerpToggle { get; private set; }

        public override bool HasPendingFilterOperation
        {
            get
            {
                // A filter operation is pending if either the scroll base or the filter buttons
                // report one.
                return base.HasPendingFilterOperation ||
                       (filters != null && filters.HasPendingFilterOperation);
            }
        }

        public void Start()
        {
            init();
        }

        private void OnDestroy()
        {
            // Unsubscribing is skipped once the application has quit, so the client singleton is
            // not touched during shutdown.
            if(ClientController.HasApplicationQuit == false)
                GlobalSingleton<ClientController>.Instance.OnQModeEnableChanged -= OnQModeEnableChanged;
        }

        private void init()
        {
            // Guard that lets Start, Show and Enable all call init without subscribing or caching
            // twice.
            if (initialized == false)
            {
                initialized = true;

                Init(this, RectTransform.Axis.Horizontal);

                canvasGroup = Panel.gameObject.GetComponent<CanvasGroup>();

                if (XDebug.Verify(ScrollPrevButton != null))
                {
                    ScrollPrevButtonLerpToggle = ScrollPrevButton.GetComponent<LerpToggleBase>();
                }
                if (XDebug.Verify(ScrollNextButton != null))
                {
                    ScrollNextButtonLerpToggle = ScrollNextButton.GetComponent<LerpToggleBase>();
                }

                GlobalSingleton<ClientController>.Instance.OnQModeEnableChanged += OnQModeEnableChanged;

            }
        }

        public void Show()
        {
            init();

            if (XDebug.Verify(Panel != null))
            {
                Panel.SetActive(true);
            }

            if (NoMatchText != null)
            {
                NoMatchText.Text = "";
            }

            if (XDebug.Verify(ScrollPrevButton != null && ScrollNextButton != null))
            {
                // Listeners are cleared before adding so repeated Show calls do not stack handlers
                // that would page several times per click.
                ScrollPrevButton.onClick.RemoveAllListeners();
                ScrollPrevButton.onClick.AddListener(() => pagePrev());

                ScrollNextButton.onClick.RemoveAllListeners();
                ScrollNextButton.onClick.AddListener(() => pageNext());
            }

            updateScrollButtonVisibility();
            Enable(true);
        }

        public void ShowSlugs(bool value, bool delayRefresh = false)
        {
            showSlugs(value, delayRefresh);
        }

        public void RefreshCards()
        {
            applyFilterAsyncCancellingPrevious();
        }

        public void ResetFilter()
        {
            // Filter buttons are given callbacks that rerun the filter; the compact button is set
            // up only in a horizontal layout.
            filters.InitButtons(applyFilterAsyncCancellingPrevious, Collection, Deck, DeckEditor.DraftFilter);
            filters.InitButtonShowVariants(onShowVariantsToggled, GlobalSingleton<SettingsController>.GetOrCreateInstance().EditorShowVariants);

            if (!IsVertical)
            {
                filters.InitButtonCompact(value => DeckEditor.ShowSlugs(value), GlobalSingleton<SettingsController>.GetOrCreateInstance().EditorSlugMode);
            }

            applyFilterAsyncCancellingPrevious();
        }

        private void onShowVariantsToggled(bool value)
        {
            GlobalSingleton<SettingsController>.GetOrCreateInstance().EditorShowVariants = value;
            applyFilterAsyncCancellingPrevious();
        }

        public void Hide()
        {
            if (XDebug.Verify(Panel != null))
            {
                Panel.SetActive(false);
            }
        }

        public void Enable(bool value)
        {
            init();

            if (XDebug.Verify(canvasGroup != null))
            {
                canvasGroup.interactable = value;
                canvasGroup.blocksRaycasts = value;
            }
        }

        public override void OnScroll(Vector2 vec)
        {
            base.OnScroll(vec);

            updateScrollButtonVisibility();
        }

        void updateScrollButtonVisibility()
        {
            // Button states are left unchanged while the deck editor is zooming.
            if(DeckEditor.IsZooming == false)
            {
                if(XDebug.Verify( ScrollPrevButtonLerpToggle != null && ScrollNextButtonLerpToggle != null))
                {
                    if (IsVertical)
                    {
                        ScrollPrevButtonLerpToggle.IsOn =
                            -Content.localPosition.y < Content.rect.height - ScrollButtonFadeThreshold;
                        ScrollNextButtonLerpToggle.IsOn = -Content.localPosition.y - ScrollRect.viewport.rect.height >
                                                          ScrollButtonFadeThreshold;
                    }
                    else
                    {
                        // Content x goes negative as the strip scrolls right. With content width
                        // 2000, viewport 800 and threshold 10, Prev is on once -x exceeds 10 and
                        // Next is on while -x is below 1190.
                        ScrollPrevButtonLerpToggle.IsOn = -Content.localPosition.x > ScrollButtonFadeThreshold;
                        ScrollNextButtonLerpToggle.IsOn = (-Content.localPosition.x < (Content.rect.width - ScrollRect.viewport.rect.width - ScrollButtonFadeThreshold));
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the editor has no collection. Count and CountInCollection both take
        /// the collection count, isNew is queried only for owned cards, and allowGallery is false
        /// when no ClientController exists.
        /// </summary>
        EditorCardInfo getEditorCardInfo(ICardCollection collection, Deck deck, GUID cardguid)
        {
            if (Collection == null)
            {
                return null;
            }

            var editorCardInfo = new EditorCardInfo(cardguid, 0u);

            uint countInCollection = 0;
            uint countInDeck = 0;

            bool isNew = false;

            if (XDebug.Verify(collection != null))
            {
                countInCollection = collection.GetCardCount(cardguid);
                if (countInCollection > 0)
                {
                    isNew = collection.GetIsNew(cardguid);
                }
            }

            if (XDebug.Verify(deck != null))
            {           
                countInDeck = deck.GetCardCount(cardguid);
            }

            editorCardInfo.Count = editorCardInfo.CountInCollection = countInCollection;
            editorCardInfo.CountInDeck = countInDeck;
            editorCardInfo.isNew = isNew;
            editorCardInfo.isOwned = countInCollection != 0;

            editorCardInfo.allowGallery = GlobalSingleton<ClientController>.IsInstantiated &&
                                          GlobalSingleton<ClientController>.Instance.AllowGallery(cardguid);

            return editorCardInfo;
        }

        protected override void onCardAdded(BaseEditorCard card)
        {
            base.onCardAdded(card);

            // set up editor card highlighting
            if (card is EditorCard editorCard)
            {
                uint deckCount = (uint) (Deck!=null? Deck.GetCardCount(card.Guid): 0);
                uint collectionCount = editorCard.Count;
                // The difference is taken in int and clamped at zero, so uint subtraction cannot
                // wrap: deck 3 and collection 1 give 2 missing, deck 1 and collection 3 give 0.
                uint collectionMissing = (uint)Math.Max(0, (int)deckCount - (int)collectionCount);

                editorCard.ShowPipCount(collectionCount, deckCount, collectionMissing);
            }

        }

        private void filterCompleteCallback(CardFilterResult results, float pos)
        {
            // Restores the horizontal position captured when the filter was requested, then a zero
            // scroll refreshes the scroll buttons.
            scrollrect.horizontalNormalizedPosition = pos;
            OnScroll(Vector2.zero);

            UpdateCardCount(results);

            if (results != null && NoMatchText != null)
            {
                bool hasNoCards = results.MatchingCards.Count == 0;
                NoMatchText.Text = hasNoCards ? Localization.Get("NoFilterMatch") : "";
            }
        }

        public void UpdateCardCount(CardFilterResult results)
        {
            if (results != null)
            {
                cardFilterResult = results;
            }

            // Counts are worked out per GUID with the current collection and deck, not those
            // captured at filter time.
            filters.UpdateCounts(cardFilterResult, guid => getEditorCardInfo(Collection, Deck, guid));
        }


        private void OnQModeEnableChanged(object sender, EventArgs args)
        {
            applyFilterAsyncCancellingPrevious();
        }

        private void applyFilterAsyncCancellingPrevious()
        {
            // Any pending keyboard zoom is dropped because the card set is about to change.
            DeckEditor.PendingKeyboardZoomCard = null;

            // Scroll position, collection and deck are captured now, so the callback uses the
            // values from request time.
            var scrollPos = scrollrect.horizontalNormalizedPosition;

            ICardCollection collection = Collection;
            Deck deck = Deck;
            ApplyFilterAsyncCancellingPrevious(
                    guid => getEditorCardInfo(collection, deck, guid),
                    filters.GetFilterInfo(),
                    results =>
                    {
                            // Check again here, our callback may outlive us
                            if (this.ExistsInScene() && isActiveAndEnabled)
                            {
                                filterCompleteCallback(results, scrollPos);
                            }
                    });
        }

        private void Update()
        {
            base.Update();
        }

        private bool isCardInThis(BaseEditorCard card)
        {
            return card != null && card.container == this;
        }

        public BaseEditorCard GetCardUnderPointer()
        {
            // Returns the first card in Cards whose object is among this frame's pointer raycast
            // hits, or null if none is.
            List<RaycastResult> results = FramePointerData.Current.GetRaycastResults();
            foreach (var card in Cards)
            {
                if (results.ContainsGameObject(card.gameObject))
                {
                    return card;
                }
            }

            return null;
        }

        public override void Select(BaseEditorCard card)
        {
            // Early out if there is no selection change
            if (selectedCard == card)
            {
                return;
            }

            // Do deselection first
            if (selectedCard != null)
            {
                var selcard = selectedCard;
                selectedCard = null;

                if (SlugMode)
                {
                    var slug = findSlug(selcard.Guid);
                    if (!XDebug.Verify(slug != null))
                    {
                        return;
                    }

                    slug.Focus(false);
                }
                else
                {
                    selcard.Unselect();
                    selcard.Unfocus();
                    // Positions are recomputed from the grid so a deselected card returns to its
                    // slot.
                    selcard.transform.localPosition = CalcGridPosition(selcard);

                    // The hover-off sound is suppressed while the deck editor is dragging a card.
                    if (!DeckEditor.IsDragging)
                    {
                        GlobalSingleton<AudioData>.Instance.GameplayCardHoverOff?.Play2D();
                    }
                }
            }

            // Now do new selection
            if (card != null)
            {
                SetLastSelectedCard(card);

                selectedCard = card;

                if (SlugMode)
                {
                    var slug=findSlug(card.Guid);
                    if (!XDebug.Verify(slug != null))
                    {
                        return;
                    }

                    slug.Focus(true);
                }
                else
                {
                    card.Select();
                    card.Focus();
                    card.transform.localPosition = CalcGridPosition(card);

                    GlobalSingleton<AudioData>.Instance.GameplayCardHoverOn?.Play2D();
                }
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Only a non-touch pointer makes this the editor's active panel, and only when
            // selection is enabled.
            if (!touchDrag && DeckEditor.IsSelectionEnabled())
            {
                DeckEditor.SetActivePanel(this);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
        }

        public void OnPointerEnter(PointerEventData eventData, BaseEditorCard card)
        {
            if (touchDrag == false)
            {
                DeckEditor.OnPointerEnter(eventData, card);
            }
        }

        public void OnPointerExit(PointerEventData eventData, BaseEditorCard card)
        {
            DeckEditor.OnPointerExit(eventData, card);
            // Leaving a card clears its new flag in the collection, so the new marker lasts until
            // the first hover-out.
            if (Collection != null)
            {
                Collection.SetIsNew(card.Guid, false);
            }
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            // Pressing on the strip stops any coasting scroll.
            StopMovement();
        }

        public void OnPointerDown(PointerEventData eventData, BaseEditorCard card)
        {
            DeckEditor.OnPointerDown(eventData, card);
        }

        public void OnPointerUp(PointerEventData eventData, BaseEditorCard card)
        {
            DeckEditor.OnPointerUp(eventData, card);
        }

        public void OnPointerClick(PointerEventData eventData, BaseEditorCard card)
        {
            DeckEditor.OnPointerClick(eventData, card);
        }

        public void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card)
        {
            // Forwarded so the ScrollRect is prepared if the drag is later routed to it.
            scrollrect.OnInitializePotentialDrag(eventData);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            CardTooltipCollection.HideAll();
            // Heuristic: a drag that starts with no mouse-axis movement is treated as touch.
            touchDrag = Mathf.Approximately(Input.GetAxis("Mouse X"), 0f) &&
                        Mathf.Approximately(Input.GetAxis("Mouse Y"), 0f);
        }

        public void OnBeginDrag(PointerEventData eventData, BaseEditorCard card)
        {
            // Reset each drag; if the deck editor declines the drag, it goes to the ScrollRect
            // instead, with tooltips hidden and the touch heuristic applied.
            routeDragsToScrollRect = false;

            if (!DeckEditor.OnBeginDrag(eventData, card))
            {
                routeDragsToScrollRect = true;
                CardTooltipCollection.HideAll();
                touchDrag = Mathf.Approximately(Input.GetAxis("Mouse X"), 0f) && Mathf.Approximately(Input.GetAxis("Mouse Y"), 0f);
                scrollrect.OnBeginDrag(eventData);
            }
        }

        public void OnDrag(PointerEventData eventData, BaseEditorCard card)
        {
            if (routeDragsToScrollRect)
            {
                scrollrect.OnDrag(eventData);
            }
            else
            {
                DeckEditor.OnDrag(eventData, card);
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            // Ending a drag clears the touch flag and selects whatever card is now under the
            // pointer.
            touchDrag = false;
            selectCardUnderPointer();
        }

        public void OnEndDrag(PointerEventData eventData, BaseEditorCard card)
        {
            if (routeDragsToScrollRect)
            {
                scrollrect.OnEndDrag(eventData);
                // Clearing the route flag here ends IsDragging and lets IsCoasting report velocity
                // again.
                routeDragsToScrollRect = false;
            }
            else
            {
                DeckEditor.OnEndDrag(eventData, card);
            }
            selectCardUnderPointer();
        }

        public override void Unzoom(BaseEditorCard card)
        {
            base.Unzoom(card);
            if (card is EditorCard editorCard)
            {
                // The numeric count is hidden after unzoom.
                editorCard.ShowNumericCount = false;
            }
        }

        public void OnUnzoomed(BaseEditorCard card)
        {
            // In slug mode the selection is not taken from the pointer after unzoom.
            if (SlugMode == false)
            {
                selectCardUnderPointer();
            }
            DeckEditor.OnUnzoomed(card);
        }

        protected override void selectCardUnderPointer()
        {
            EditorCard card = FramePointerData.Current.GetPointerOverObject<EditorCard>();
            if (card != null)
            {
                EditorCard editCard = card.GetComponent<EditorCard>();
                // Only cards belonging to this container are selected, and through
                // DeckEditor.Select rather than this class's Select.
                if (editCard != null && editCard.container == this)
                {
                    DeckEditor.Select(editCard);
                }
            }
        }
    }
}
