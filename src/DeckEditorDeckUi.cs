/*
 * Shows the cards of the deck being edited as a scrollable strip of cards or slugs, and keeps its
 * header current: the deck name, a total/minimum card count that is tinted when cards or relics
 * are missing, and an essence tooltip. The contents are rebuilt through an async filter whose
 * per-card callback builds display info from the deck, the collection and the relic set, and the
 * scroll position is put back once results arrive. Most pointer and drag events from cards and
 * slugs are forwarded to the owning DeckEditorUi. A card drag that the editor declines goes to the
 * scroll rect instead, and that routing flag also drives IsDragging, CanFocus and IsCoasting. A
 * one-time lazy init lets Show and Enable run safely before Start.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using BrisaTec;
using BrisaTec.Util;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Security.AccessControl;
using System.Timers;
using Moona;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Acts as the card container, slug container and pointer target for the deck side of the
    /// editor. Selection, dragging and zoom are settled by the editor; this class maps slugs back
    /// to their source cards and keeps the deck's own scroll and count display.
    /// </summary>
    public class DeckEditorDeckUi : CardScrollUi, IEditorCardContainer, ISlugContainer,
                                    IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler,
                                    IBeginDragHandler, IEndDragHandler
    {
        public Deck Deck { get { return DeckEditor.Deck; } }
        public BaseEditorCard SelectedCard { get { return DeckEditor.SelectedCard; }

        }
        /// <summary>
        /// Is true only while a drag started on a card has been handed to the scroll rect, not
        /// while a card is being dragged by the editor.
        /// </summary>
        public override bool IsDragging { get { return routeDragsToScrollRect; } }
        /// <summary>
        /// Comparing squared values avoids a square root. With a threshold of 50, a velocity
        /// magnitude of 60 gives 3600 &gt; 2500, so the strip is coasting. It reads as false while
        /// a routed drag is in progress.
        /// </summary>
        public bool IsCoasting { get { return (!routeDragsToScrollRect ? scrollrect.velocity.sqrMagnitude > XMath.Square(GameDatabase.Instance.uiData.CoastingVelocityThreshold) : false); } }
        public bool IsTouchDrag { get { return touchDrag; } }
        public float GetCanvasScaleFactor() { return DeckEditor.GetCanvasScaleFactor(); }
        public bool IsDraggingCard { get { return DeckEditor.IsDragging; } }
		public ParticleSystem NewCardVfx { get { return null; } }

        /// <summary>
        /// Distance in the content's local units that the content must be past an end before the
        /// matching scroll button is turned on.
        /// </summary>
        public float ScrollButtonFadeThreshold = 10f;

        public DeckEditorUi DeckEditor;
        public RectTransform FilterPanel;
        public GameObject Panel;
        public TextMeshProUGUI NameLabel;
        public Text DeckCount;
        public UITooltip DeckCountTooltip;
        public Vector2 DeckCountTooltipBias;
        public LerpToggleBase ScrollPrevButtonLerpToggle { get; private set; }
        public LerpToggleBase ScrollNextButtonLerpToggle { get; private set; }
        public Button ScrollPrevButton;
        public Button ScrollNextButton;
        public MObject SelectSound;

        private CanvasGroup canvasGroup;
        private bool initialized = false;
        private bool routeDragsToScrollRect = false;
        private bool touchDrag = false;
        /// <summary>
        /// The phantom count and the two essence totals are recomputed from zero by
        /// UpdateCardCount. The essence totals are read later by the count tooltip, so the tooltip
        /// shows the values from the last count update.
        /// </summary>
        private uint phantomCount = 0;
        private uint essenceOwned = 0;
        private uint essenceTotal = 0;
        /// <summary>
        /// Holds the label's original color, captured on the first count update, so the label can
        /// drop the phantom tint again.
        /// </summary>
        private Color? defaultCountColor = null;
        /// <summary>
        /// Focus is refused while a drag is routed to the scroll rect, so scrolling over cards does
        /// not change focus.
        /// </summary>
        public bool CanFocus { get { return (!IsDragging); } }
        private BaseCardSlug focusSlug = null;

		public void Start()
		{
            // Hooks enter and exit entries onto the count label's EventTrigger so hovering the
            // count shows and hides the essence tooltip. The entries are skipped if the label or
            // its trigger is missing.
            if (XDebug.Verify(DeckCount != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 65))
            {
                var deckCountTrigger = DeckCount.transform.GetComponent<EventTrigger>();
                if (XDebug.Verify(deckCountTrigger != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 68))
                {
                    var entry = new EventTrigger.Entry();
                    entry.eventID = EventTriggerType.PointerEnter;
                    entry.callback.AddListener((BaseEventData data) => onPointerEnterDeckCount((PointerEventData)data));
                    deckCountTrigger.triggers.Add(entry);

                    entry = new EventTrigger.Entry();
                    entry.eventID = EventTriggerType.PointerExit;
                    entry.callback.AddListener((BaseEventData data) => onPointerExitDeckCount((PointerEventData)data));
                    deckCountTrigger.triggers.Add(entry);
                }
            }

            // Runs after the trigger wiring. The guard in init makes this a no-op if Show or
            // Enable already ran first.
            init();
        }

        private void init()
        {
            // The initialized flag keeps the setup to one run, however many of Start, Show and
            // Enable call in.
            if (!initialized)
            {
                initialized = true;

                // The deck strip scrolls across the editor's main orientation: a vertical editor
                // gets a horizontal strip, and the other layout gets a vertical one.
                var axis = (DeckEditor.IsVerticalDeckEditor ? RectTransform.Axis.Horizontal : RectTransform.Axis.Vertical);

                Init(this, axis);

                // Enable depends on this CanvasGroup. If the panel has none, Enable only reports
                // the failed check.
                canvasGroup = Panel.gameObject.GetComponent<CanvasGroup>();

                if (XDebug.Verify(ScrollPrevButton != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 97))
                {
                    ScrollPrevButtonLerpToggle = ScrollPrevButton.GetComponent<LerpToggleBase>();
                }

                if (XDebug.Verify(ScrollNextButton != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 101))
                {
                    ScrollNextButtonLerpToggle = ScrollNextButton.GetComponent<LerpToggleBase>();
                }
            }
        }

        public void Show()
        {
            init();

            if (XDebug.Verify(Panel != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 113))
            {
                Panel.SetActive(true);
            }

            // Removing the listeners before adding them keeps repeated Show calls from stacking
            // duplicate page handlers on one click.
            if (XDebug.Verify(ScrollPrevButton != null && ScrollNextButton != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 117))
            {
                ScrollPrevButton.onClick.RemoveAllListeners();
                ScrollPrevButton.onClick.AddListener(() => pagePrev());

                ScrollNextButton.onClick.RemoveAllListeners();
                ScrollNextButton.onClick.AddListener(() => pageNext());
            }

            // Refreshes buttons, filtered cards, count and name before the panel is made
            // interactive with Enable(true).
            updateScrollButtonVisibility();
            toggleDeckFilter();
            UpdateCardCount();
            UpdateDeckName();
            Enable(true);

            if (XDebug.Verify(FilterPanel != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 129))
            {
                FilterPanel.gameObject.SetActive(true);
            }
        }

        public void Hide()
        {
            // Hides the panel and filter panel only. The CanvasGroup interactable state is left as
            // the last Enable call set it.
            if (XDebug.Verify(Panel != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 139))
            {
                Panel.SetActive(false);
            }

            if (XDebug.Verify(FilterPanel != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 143))
            {
                FilterPanel.gameObject.SetActive(false);
            }
        }

        public void Enable(bool value)
        {
            init();

            // Turning blocksRaycasts off along with interactable keeps pointer events from
            // reaching the cards while the deck is disabled.
            if (XDebug.Verify(canvasGroup != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 154))
            {
                canvasGroup.interactable = value;
                canvasGroup.blocksRaycasts = value;
            }
        }

        public override void OnScroll(Vector2 vec)
        {
            base.OnScroll(vec);

            // The buttons are recomputed after every scroll so they follow the new content offset.
            updateScrollButtonVisibility();
        }

		private void updateScrollButtonVisibility()
		{
			// No button state is changed while the editor is zooming, so the buttons keep their
			// last state until the next scroll or Show.
			if (!DeckEditor.IsZooming)
			{
				if (XDebug.Verify(ScrollPrevButtonLerpToggle != null && ScrollNextButtonLerpToggle != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 174))
				{
					if (IsVertical)
					{
						// Content offsets are negated because scrolling moves the content in the
						// negative direction. Each button is on while the offset is more than the
						// threshold away from the matching limit.
						ScrollPrevButtonLerpToggle.IsOn = -Content.localPosition.y < Content.rect.height - ScrollButtonFadeThreshold;
						ScrollNextButtonLerpToggle.IsOn = -Content.localPosition.y - ScrollRect.viewport.rect.height > ScrollButtonFadeThreshold;
					}
					else
					{
						// In the horizontal layout both buttons are also forced off when this
						// component is disabled. Prev is on once the content has moved past the
						// threshold from the start. Next is on while more than the threshold
						// remains before the content's end reaches the viewport.
						ScrollPrevButtonLerpToggle.IsOn = enabled && -Content.localPosition.x > ScrollButtonFadeThreshold;
						ScrollNextButtonLerpToggle.IsOn = enabled && -Content.localPosition.x < Content.rect.width - ScrollRect.viewport.rect.width - ScrollButtonFadeThreshold;
					}
				}
			}
		}

		/// <summary>
		/// Normalized position (0 to 1) along whichever axis this strip scrolls. It reads as 0 and
		/// ignores writes when the scroll rect or editor is missing.
		/// </summary>
		private float scrollPosition
		{
			get { return XDebug.Verify(ScrollRect != null && DeckEditor != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 200) ? (IsVertical ? ScrollRect.verticalNormalizedPosition : ScrollRect.horizontalNormalizedPosition) : 0f; }
			set
			{
				if (XDebug.Verify(ScrollRect != null && DeckEditor != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 208))
				{
					if(IsVertical)
					{
						ScrollRect.verticalNormalizedPosition = value;
					}
					else
					{
						ScrollRect.horizontalNormalizedPosition = value;
					}
				}
			}
		}

        private void setScrollRectVelocity(float velocity)
        {
            if (XDebug.Verify(ScrollRect != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 225))
            {
                // The position is held just inside the 0 to 1 range before the velocity is set.
                // Only the x component of the velocity is set.
                scrollPosition = Mathf.Clamp(scrollPosition, 0.0001f, 0.9999f);
                ScrollRect.velocity = new Vector2(velocity, 0f);
            }
        }

        /// <summary>
        /// This is the per-card callback of the deck filter. It returns null for a card that should
        /// not be shown: no deck, no card data, or not in the deck.
        /// </summary>
        private EditorCardInfo getEditorCardInfo(Deck deck, ICardCollection collection, HashSet<GUID> relics, GUID cardguid)
        {
            if (deck == null)
            {
                return null;
            }

            var data = CardDatabase.Instance.GetCardData(cardguid, "");
            if (data == null)
            {
                return null;
            }

            // since players can only have one path/power, displaying even one copy is sufficient
            if (data.type == CardType.Path || data.type == CardType.Power)
            {
                // A path or power is shown only when the deck holds it as a player modifier. It is
                // phantom when a relic set exists and lacks that card, and it is always shown with
                // a count of 1.
                return (deck.HasPlayerModifier(cardguid) ? new EditorCardInfo(cardguid, 0, false, false, false) { Count = 1, isNew = false, isOwned = true, phantom = (relics != null && !relics.Contains(cardguid)), allowGallery = ClientController.IsInstantiated && ClientController.Instance.AllowGallery(cardguid), } : null);
            }
            else
            {
                var collectionCount = (collection == null ? 0 : collection.GetCardCount(cardguid));
                var deckCount = deck.GetCardCount(cardguid);
                // A card shows its deck count and is phantom when the collection holds fewer
                // copies. For example, a deck count of 3 with 1 owned gives Count 3 and phantom
                // true, while a null collection counts as 0 owned.
                return (deckCount > 0 ? new EditorCardInfo(cardguid, 0, false, false, false) { CountInDeck = deckCount, CountInCollection = collectionCount, Count = deckCount, isNew = false, isOwned = true, phantom = collectionCount < deckCount, allowGallery = ClientController.IsInstantiated && ClientController.Instance.AllowGallery(cardguid), } : null);
            }
        }

        protected override void onCardAdded(BaseEditorCard card)
        {
            base.onCardAdded(card);

            var editorCard = card as EditorCard;
            if (editorCard != null)
            {
                var count = DeckEditor.getCollectionCount(card.Guid);
                var count2 = editorCard.Count;
                // Missing pips are computed in int so that more owned than in the deck cannot wrap
                // the unsigned value. Deck 3 with 1 owned gives 2 missing, and deck 1 with 3 owned
                // gives max(0, -2) = 0.
                editorCard.ShowPipCount(count2, count2, (uint)Math.Max(0, (int)count2 - (int)count));
            }
        }

        private void toggleDeckFilter()
        {
            // The scroll position is taken before filtering and restored in the result callback,
            // so a rebuild does not jump the strip back to an end.
            var position = scrollPosition;
            // Every mana, type, rarity, cost, path/power and prestige flag is set with no search
            // text, so the filter hides nothing. Which cards appear is decided only by
            // getEditorCardInfo returning null or not.
            var filterInfo = new FilterInfo { FilterFlags = EditorFilterFlags.ShowMana0 |
                                                            EditorFilterFlags.ShowMana1 |
                                                            EditorFilterFlags.ShowMana2 |
                                                            EditorFilterFlags.ShowMana3 |
                                                            EditorFilterFlags.ShowMana4 |
                                                            EditorFilterFlags.ShowMana5 |
                                                            EditorFilterFlags.ShowCreatures |
                                                            EditorFilterFlags.ShowSpells |
                                                            EditorFilterFlags.ShowLaneEnchantments |
                                                            EditorFilterFlags.ShowArtifacts |
                                                            EditorFilterFlags.ShowCommons |
                                                            EditorFilterFlags.ShowUncommons |
                                                            EditorFilterFlags.ShowRares |
                                                            EditorFilterFlags.ShowMythics |
                                                            EditorFilterFlags.ShowCost1 |
                                                            EditorFilterFlags.ShowCost2 |
                                                            EditorFilterFlags.ShowCost3 |
                                                            EditorFilterFlags.ShowCost4 |
                                                            EditorFilterFlags.ShowCost5 |
                                                            EditorFilterFlags.ShowCost6Plus |
                                                            EditorFilterFlags.ShowPathsAndPowers |
                                                            EditorFilterFlags.ShowPrestige,
                                                  SearchString = null, dbgSearchString = "" };
            // Deck, collection and relics are copied into locals so the async callback uses the
            // objects current when this filter started.
            var deck = Deck;
            var collection = DeckEditor.Collection;
            var relics = DeckEditor.Relics;

            ApplyFilterAsyncCancellingPrevious((GUID guid) => getEditorCardInfo(deck, collection, relics, guid), filterInfo, (CardFilterResult results) => scrollPosition = position);
        }

        public void RefreshCards()
        {
            toggleDeckFilter();
        }

        public BaseEditorCard GetCardUnderPointer()
        {
            // Slugs are hit-tested against the raw mouse position, while full cards are matched
            // against this frame's raycast results. The first match is returned, and null means
            // nothing of this deck is under the pointer.
            if (SlugMode)
            {
                foreach (var slug in Slugs)
                {
                    if (slug.ContainsPoint(Input.mousePosition))
                    {
                        return slug.SourceCard;
                    }
                }
            }
            else
            {
                var results = FramePointerData.Current.GetRaycastResults();
                foreach (var card in Cards)
                {
                    if (results.ContainsGameObject(card.gameObject))
                    {
                        return card;
                    }
                }
            }

            return null;
        }

        public override void Select(BaseEditorCard card)
        {
            // Reselecting the same card does nothing, so the select sound is not replayed.
            if (selectedCard == card)
            {
                return;
            }

            if (selectedCard != null)
            {
                var temp = selectedCard;
                // The field is cleared before the old card is visually released. If its slug
                // cannot be found, the method returns here, leaving nothing selected and the new
                // card unselected.
                selectedCard = null;

                if (SlugMode)
                {
                    var slug = findSlug(temp.Guid);
                    if (!XDebug.Verify(slug != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 359))
                    {
                        return;
                    }

                    slug.Focus(false);
                }
                else
                {
                    temp.Unselect();
                    temp.Unfocus();
                    // The card is put back at its grid slot, since focusing may have moved it.
                    temp.transform.localPosition = CalcGridPosition(temp);
                }
            }

		    if (card != null)
		    {
		        // The last selected card is recorded before the field is set.
		        SetLastSelectedCard(card);
		        selectedCard = card;
		    
		        if (SlugMode)
		        {
		            var slug = findSlug(card.Guid);
                    // A missing slug aborts after selectedCard has already been set, so the card
                    // counts as selected without any focus being shown and without the sound
                    // playing.
                    if (!XDebug.Verify(slug != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 379))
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
		        }
		    
		        if (SelectSound != null)
			        SelectSound.Play2D();
		    }
        }

        // this is called when a pointer enters the deck directly
        public void OnPointerEnter(PointerEventData eventData)
        {
            // During a touch drag, hovering over the deck does not make it the active panel.
            if (!touchDrag && DeckEditor.IsSelectionEnabled())
            {
                DeckEditor.SetActivePanel(this);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {

        }

        // this is called when a pointer enters or leaves a card in the deck
        public void OnPointerEnter(PointerEventData eventData, BaseEditorCard card)
        {
            if (!touchDrag)
            {
                // Hover is forwarded only for mouse input. Exit is always forwarded, so the editor
                // can clear hover state even after a touch drag.
                DeckEditor.OnPointerEnter(eventData, card);
            }
        }

        public void OnPointerExit(PointerEventData eventData, BaseEditorCard card)
        {
            DeckEditor.OnPointerExit(eventData, card);
        }

        // this is called when a pointer enters or leaves a slug in the deck
        public void OnPointerEnter(PointerEventData eventData, BaseCardSlug slug)
        {
            if (!XDebug.Verify(slug != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 434))
            {
                return;
            }

            // Slug events are turned into card events through the slug's source card, so the
            // editor handles only cards.
            OnPointerEnter(eventData, slug.SourceCard);
        }

        public void OnPointerExit(PointerEventData eventData, BaseCardSlug slug)
        {
            if (!XDebug.Verify(slug != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 444))
            {
                return;
            }

            OnPointerExit(eventData, slug.SourceCard);
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);

            // this stops any active coasting when you touch the Ui again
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

        public void OnPointerClick(PointerEventData eventData, BaseCardSlug slug)
        {
            if (XDebug.Verify(slug != null && slug.SourceCard != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 482))
            {
                DeckEditor.OnPointerClick(eventData, slug.SourceCard);
            }
        }

        public void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card)
        {
            // The scroll rect is primed on every potential drag, so it is ready if the editor
            // later declines the drag.
            scrollrect.OnInitializePotentialDrag(eventData);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            CardTooltipCollection.HideAll();

            // A drag that begins with no mouse axis movement is treated as a touch drag. Hover
            // activation is then skipped until OnEndDrag clears the flag.
            touchDrag = (Mathf.Approximately(Input.GetAxis("Mouse X"), 0) && Mathf.Approximately(Input.GetAxis("Mouse Y"), 0));
        }

        public void OnBeginDrag(PointerEventData eventData, BaseEditorCard card)
        {
            // The flag is reset first, so a drag the editor accepts is never routed to the scroll
            // rect, even if an earlier drag left the flag set.
            routeDragsToScrollRect = false;

            // The editor returns false when it will not drag this card. The gesture then scrolls
            // the strip instead: tooltips are hidden, touch is detected and the scroll rect starts
            // its own drag.
            if (!DeckEditor.OnBeginDrag(eventData, card))
            {
                routeDragsToScrollRect = true;

                CardTooltipCollection.HideAll();

                touchDrag = (Mathf.Approximately(Input.GetAxis("Mouse X"), 0) && Mathf.Approximately(Input.GetAxis("Mouse Y"), 0));

                scrollrect.OnBeginDrag(eventData);
            }
        }

        public void OnDrag(PointerEventData eventData, BaseEditorCard card)
        {
            // Each drag frame goes to whichever side took the drag in OnBeginDrag.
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
            // Ending a drag on the panel itself clears the touch flag and selects whatever card of
            // this deck is under the pointer.
            touchDrag = false;

            selectCardUnderPointer();
        }

        public void OnEndDrag(PointerEventData eventData, BaseEditorCard card)
        {
            if (routeDragsToScrollRect)
            {
                scrollrect.OnEndDrag(eventData);

                // The flag is cleared only after the scroll rect has finished its drag. IsDragging
                // stays true until the routed drag is over.
                routeDragsToScrollRect = false;
            }
            else
            {
                DeckEditor.OnEndDrag(eventData, card);
            }

            selectCardUnderPointer();
        }

        protected override void selectCardUnderPointer()
        {
            // Only cards whose container is this deck are selected, so dropping over a card of
            // another panel does not select it here.
            var hit = FramePointerData.Current.GetPointerOverObject<EditorCard>();
            if (hit != null)
            {
                var card = hit.GetComponent<EditorCard>();
                if (card != null && card.container == this)
                {
                    DeckEditor.Select(card);
                }
            }
        }

        public override BaseEditorCard Zoom(BaseEditorCard card, Transform zoomTarget, CardInfoPanel cardInfoPanel, Action<BaseEditorCard, bool> onZoom = null)
        {
            // In slug mode the slug for the card's guid is zoomed instead of the card. If no slug
            // has that guid, nothing is zoomed and null is returned.
            if (SlugMode)
            {
                var slug = findSlug(card.Guid);
                if (slug == null)
                {
                    return null;
                }

                return base.Zoom(slug, zoomTarget, cardInfoPanel, onZoom);
            }

            return base.Zoom(card, zoomTarget, cardInfoPanel, onZoom);
        }

        public override void Unzoom(BaseEditorCard card)
        {
            if (SlugMode)
            {
                var slug = findSlug(card.Guid);
                if (slug != null) slug.Unzoom();
            }
            else
            {
                base.Unzoom(card);
            }
        }

        public void OnUnzoomed(BaseEditorCard card)
        {
            DeckEditor.OnUnzoomed(card);
        }

        public void UpdateDeckName()
        {
            // The name is left unchanged when there is no deck.
            if (XDebug.Verify(NameLabel != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 619) && Deck != null)
            {
                NameLabel.text = Deck.Name;
            }
        }

        private uint getCountInCollection(GUID cardGuid)
        {
            // Returns 0 when the editor or its collection is missing.
            return (XDebug.Verify(DeckEditor != null && DeckEditor.Collection != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 632) ? DeckEditor.Collection.GetCardCount(cardGuid) : 0);
        }

        public void UpdateCardCount()
        {
            uint totalSize = 0;

            // Reset phantom count to check again from scratch
            phantomCount = 0;

			essenceOwned = 0;
			essenceTotal = 0;

			// Tallies total cards, essence and phantoms in one pass over the deck's guid/count
			// pairs. For example, 3 copies of a card with a make amount of 50 and 1 owned give
			// total 3, essenceTotal 150, essenceOwned 50 and 2 phantoms.
			if (Deck != null)
            {
                // See if this deck contains any cards that are not in the collection
                foreach (KeyValuePair<GUID, uint> pair in Deck)
                {
                    var cardGuid = pair.Key;
                    var count = pair.Value;

                    var data = CardDatabase.Instance.GetCardData(cardGuid, "");
                    // A card without data is left out of every total, including the displayed card
                    // count.
                    if (XDebug.Verify(data != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 653))
                    {
                        totalSize += count;

                        essenceTotal += (uint)ClientController.Instance.GetMakeAmount(data) * count;

                        // Without a collection, no card counts as phantom and essenceOwned stays
                        // 0, so the tooltip shows the full essence total as needed.
                        if (DeckEditor.Collection != null)
                        {
                            var inCollectionCount = DeckEditor.Collection.GetCardCount(cardGuid);
                            if (inCollectionCount < count)
                            {
                                phantomCount += (count - inCollectionCount);
                            }

                            // Only owned copies up to the deck count earn essence, so essenceOwned
                            // never exceeds essenceTotal.
                            essenceOwned += ((uint)ClientController.Instance.GetMakeAmount(data) * Math.Min(count, inCollectionCount));
                        }
                    }
                }

                // See if this deck has any phantom relics
                if (DeckEditor.Relics != null && Deck.PlayerModifiers != null)
                {
                    foreach (var guid in Deck.PlayerModifiers)
                    {
                        if (!DeckEditor.Relics.Contains(guid))
                        {
                            phantomCount++;
                        }
                    }
                }
            }

            if (XDebug.Verify(DeckCount != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 680))
            {
				// tint the total number of cards if it's a phantom deck
				DeckCount.text = string.Format("{0}/{1}", totalSize, DeckEditor.MinDeckSize);
                
				// The label's original color is captured once, before any tint is applied, so
				// later updates can restore it.
				if (defaultCountColor == null)
                {
                    defaultCountColor = DeckCount.color;
                }

                // Any phantom card or relic tints the whole count label.
                DeckCount.color = phantomCount > 0 ? GameDatabase.UiData.CardNameColorPhantom : defaultCountColor.Value;
            }
        }

        public uint SetCardMax(GUID cardguid, uint count)
        {
            var card = FindCard(cardguid) as EditorCard;
            if (card != null)
            {
                // Only lowers the count: card 3 with max 2 becomes 2, while card 3 with max 5
                // stays 3 and returns 3. A max of 0 removes the card and returns 0, and a guid not
                // shown returns 0.
                if (card.Count > count)
                {
                    card.Count = count;
                    card.SetupCountPlate();

                    if (count == 0)
                    {
                        RemoveCard(card);

                        return 0;
                    }
                }

                return card.Count;
            }

            return 0;
        }
        
        public void ShowSlugs(bool value, bool delayRefresh = false)
        {
            showSlugs(value, delayRefresh);
        }

        public void UpdateCount(GUID cardGuid, uint numInCollection, uint numInDeck, bool phantom)
        {
            // Does nothing if the guid is not currently shown as an EditorCard.
            if (!(FindCard(cardGuid) is EditorCard editorCard))
            {
                return;
            }

            // The phantom flag comes from the caller. AllowGallery follows the card's existing
            // IsOwned, which this method does not change for the main card.
            editorCard.Phantom = phantom;
            editorCard.SetupPipCount(numInDeck, numInDeck, (uint)Math.Max(0, (int)numInDeck - (int)numInCollection));
            editorCard.AllowGallery = editorCard.IsOwned;

            // In slug mode the slug and its card are updated too. Here phantom and ownership are
            // derived from the counts: owned when at least one copy is in the collection, and
            // phantom when the deck holds more than that.
            if (SlugMode)
            {
                if (!(findSlug(cardGuid) is CardSlug cardSlug))
                {
                    return;
                }

                cardSlug.UpdateCount((int)numInDeck, numInDeck > numInCollection);

                if (!XDebug.Verify(cardSlug.EditorCard != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 741))
                {
                    return;
                }

                cardSlug.EditorCard.IsOwned = numInCollection != 0;
                cardSlug.EditorCard.Phantom = numInDeck > numInCollection;
                cardSlug.EditorCard.AllowGallery = cardSlug.EditorCard.IsOwned;
                cardSlug.EditorCard.SetupCount(numInCollection);
            }
        }

        public void UpdateCountAfterCraft(GUID cardGuid, uint numInCollection)
        {
            if (!(FindCard(cardGuid) is EditorCard card))
            {
                return;
            }

            // The deck count is read back from the deck, because the caller supplies only the new
            // collection count.
            var numInDeck = Deck.GetCardCount(cardGuid);

            card.IsOwned = numInCollection != 0;
            card.Phantom = numInDeck > numInCollection;
            card.AllowGallery = card.IsOwned;
            // A zoomed card shows its collection count; otherwise the deck pips are refreshed with
            // the same missing-copy rule as onCardAdded.
            if (card.IsZoomed)
            {
                card.SetupCount(numInCollection);
            }
            else
            {
                card.SetupPipCount(numInDeck, numInDeck, (uint)Math.Max(0, (int)numInDeck - (int)numInCollection));
            }

            // Repeats the slug update of UpdateCount so the slug reflects the new collection
            // count.
            if (SlugMode)
            {
                if (!(findSlug(cardGuid) is CardSlug cardSlug))
                {
                    return;
                }

                cardSlug.UpdateCount((int)numInDeck, numInDeck > numInCollection);

                if (!XDebug.Verify(cardSlug.EditorCard != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 781))
                {
                    return;
                }

                cardSlug.EditorCard.IsOwned = numInCollection != 0;
                cardSlug.EditorCard.Phantom = numInDeck > numInCollection;
                cardSlug.EditorCard.AllowGallery = cardSlug.EditorCard.IsOwned;
                cardSlug.EditorCard.SetupCount(numInCollection);
            }
        }

		// handler for on pointer enter of the deck card count text
		private void onPointerEnterDeckCount(PointerEventData data)
		{
            // Builds the tooltip when it is first shown, from the essence totals cached by the
            // last UpdateCardCount.
            if(XDebug.Verify(DeckCountTooltip != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 795))
            {
                TooltipManager<UITooltip>.ShowTooltip(DeckCount.gameObject,
                                                      DeckCountTooltipBias,
                                                      DeckCountTooltip,
                                                      (UITooltip t) =>
                                                      {
                                                          DeckBuildTooltip tooltip;
                                                          if (XDebug.Verify((tooltip = t as DeckBuildTooltip) != null, ParamGuard.Null, "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\DeckEditor\\DeckEditorDeckUi.cs", 801))
                                                          {
                                                              // The needed essence is the total minus the owned
                                                              // amount, for example 150 - 50 = 100. It cannot go
                                                              // negative, because owned is capped per card by the
                                                              // deck count.
                                                              var neededEssence = (int)(essenceTotal - essenceOwned);
                                                              tooltip.Init(neededEssence, (int)essenceTotal);
                                                          }

                                                          // The callback returns true even when the tooltip is
                                                          // not a DeckBuildTooltip.
                                                          return true;
                                                      });
            }
        }

		// handler for on pointer exit of the deck card count text
		private void onPointerExitDeckCount(PointerEventData data)
		{
			// Hides only when a tooltip prefab is assigned, matching the condition used when
			// showing it.
			if(DeckCountTooltip != null)
			{
                TooltipManager<UITooltip>.HideTooltip(DeckCount.gameObject);
            }
        }

        public void OnInitializePotentialDrag(PointerEventData eventData, BaseCardSlug slug)
        {
            // Slug drag events map to the card overloads through the source card. A null slug is
            // ignored.
            if (slug != null)
            {
                OnInitializePotentialDrag(eventData, slug.SourceCard);
            }
        }

        public void OnBeginDrag(PointerEventData eventData, BaseCardSlug slug)
        {
            if (slug != null)
            {
                // Any focused slug is released before the drag starts, so it does not stay
                // highlighted while dragging.
                SetFocusSlug(null);
                OnBeginDrag(eventData, slug.SourceCard);
            }
        }

        public void OnDrag(PointerEventData eventData, BaseCardSlug slug)
        {
            if (slug != null)
            {
                OnDrag(eventData, slug.SourceCard);
            }
        }

        public void OnEndDrag(PointerEventData eventData, BaseCardSlug slug)
        {
            if (slug != null)
            {
                OnEndDrag(eventData, slug.SourceCard);
            }
        }

        public void SetFocusSlug(BaseCardSlug slug)
        {
            // The previous slug is unfocused only if it is still active and enabled. The new slug
            // is stored but not focused here.
            if (focusSlug != null && focusSlug.isActiveAndEnabled)
            {
                focusSlug.Unfocus();
            }

            focusSlug = slug;
        }
    }
}
