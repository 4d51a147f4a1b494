/*
 * Builds a vertical scrolling list of relic cards, either paths or powers, for a
 * RelicSelectionPanel. It shows owned relics first, hides entries that are hidden or outside the
 * panel's set filter, but always shows the deck's current player modifier and selects it. Start
 * finds the ScrollRect and canvas scaler, and Init supplies the panel and card type; these can
 * come in either order, and the one-time init runs when both are present. SetupCards rebuilds the
 * card graphics, resizeContent sizes them from the viewport width and stacks them, and
 * RefreshSelection selects the modifier and scrolls to it. Card pointer and drag events arrive
 * through IEditorCardContainer; cards are mapped back to graphics by their index, and drags are
 * passed on to the ScrollRect.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// This component is placed alongside a scroll rect component
	/// which is positioned on one of the game's canvases. It lays
	/// out scrolling list of paths at a scale proportional to its
	/// blank margins all the while constraining its contents.
	/// </summary>
	[RequireComponent(typeof(ScrollRect))]
	public class RelicSelectionScroll : MonoBehaviour, IEditorCardContainer
	{
		#region PRIVATE FIELDS
		/// <summary>
		/// Set by init once the scroll listener is added and the viewport measured; Init and
		/// OnEnable use it to choose between the first init and a plain rebuild.
		/// </summary>
		private bool initialized;
		private CardType cardType;
		private RelicSelectionPanel relicSelectionPanel;
		private ScreenSizeCanvasScaler canvasScaler;

		private ScrollRect scroll;
		/// <summary>
		/// Nesting counter for DisableScrolling/EnableScrolling, so the ScrollRect is only
		/// re-enabled when every disable has been matched.
		/// </summary>
		private int scrollingDisabled;
		/// <summary>
		/// Cached viewport rect with its height made non-negative; a zero width or height means
		/// layout is not ready, and scaling and selection bail out.
		/// </summary>
		private Rect viewportrect;

		/// <summary>
		/// Uniform scale for the inner EditorPathCard; OnRectTransformDimensionsChange sets every
		/// axis to the prefab graphic's height.
		/// </summary>
		private Vector3 cardscale = Vector3.one;
		/// <summary>
		/// Uniform scale for each card graphic, taken from calcGraphicScale.
		/// </summary>
		private Vector3 cardgraphicscale = Vector3.one;

		private EditorPathCardGraphic focusCard;
		private EditorPathCardGraphic selectedCard;
		/// <summary>
		/// Card and time of the last left click, used to detect a double click.
		/// </summary>
		private BaseEditorCard lastClickCard;
		private float lastClickTime;

		/// <summary>
		/// A card's position in this list equals its card.index and its info.index, which
		/// getGraphicCardFromSourceCard relies on to map a source card back to its graphic.
		/// </summary>
		private List<EditorPathCardGraphic> cards = new List<EditorPathCardGraphic>();
		/// <summary>
		/// Set on entry to RefreshSelection and cleared only when it gets past its early returns,
		/// so Update keeps retrying until the viewport has a size.
		/// </summary>
		private bool needsRefreshSelection;

		/// <summary>
		/// Height of the EditorPathCardGraphic prefab's rect, read once in init.
		/// </summary>
		private float editorPathCardGraphicHeight;

		//The threshold in units for when the scroll up/down buttons should fade out when scrolled all the way in either direction.
		[Tooltip("Amount that the scroll rect can deviate from its bounds before the scroll up/down buttons fade out.")]
		public float ScrollButtonFadeThreshold = 10;

		//Lerp toggle fading the scroll up button on and off.
		public LerpToggleBase ScrollUpButtonLerpToggle;

		//Lerp toggle fading the scroll down button on and off.
		public LerpToggleBase ScrollDownButtonLerpToggle;
		//Scroll velocity (units per millisecond) the scroll rect set when scrolling by page.
		public float PageScrollVelocity = 2000;

		/// <summary>
		/// Copied onto each card graphic when it is created.
		/// </summary>
		public EditorPathCardGraphic.SelectionArrowDirectionFlags PathCardSelectionArrowDirectionFlags;
		#endregion

		#region BASE BEHAVIOUR
		/// <summary>
		/// Whichever of Start and Init runs second, with both the scroll and the panel set,
		/// performs the one-time init.
		/// </summary>
		protected void Start()
		{
			XDebug.Verify((canvasScaler = GetComponentInParent<ScreenSizeCanvasScaler>()) != null, default(ParamGuard));
			XDebug.Verify((scroll = GetComponent<ScrollRect>()) != null, default(ParamGuard));

			if(!initialized && relicSelectionPanel != null)
			{
				init();
			}
		}
		#endregion

		#region PRIVATE METHODS
		#region INIT
		/// <summary>
		/// Accepts only Path or Power card types. Before Start has found the ScrollRect it only
		/// stores the values; afterwards it either runs init or rebuilds the cards.
		/// </summary>
		public void Init(RelicSelectionPanel panel, CardType cardtype)
		{
			if(!XDebug.Verify(panel != null &&
				(cardtype == CardType.Path || cardtype == CardType.Power), default(ParamGuard)))
				return;

			relicSelectionPanel			= panel;
			cardType					= cardtype;

			if(scroll != null)
			{
				if(!initialized)
				{
					init();
				}
				else
				{
					SetupCards();
				}
			}
		}

		/// <summary>
		/// Runs once: it caches sizes, hooks scroll changes to the button fading, and builds the
		/// first list.
		/// </summary>
		private void init()
		{
			if(!XDebug.Verify(scroll != null && scroll.viewport != null && scroll.content != null, default(ParamGuard)))
				return;

			editorPathCardGraphicHeight = GameDatabase.Instance.prefabs.EditorPathCardGraphic.GetComponent<RectTransform>().rect.height;

			viewportrect				= scroll.viewport.rect;
			viewportrect.height			= XMath.Abs(viewportrect.height);

			scroll.onValueChanged.AddListener(onScroll);

			initialized					= true;

			SetupCards();
		}
		#endregion

		#region BASE MONOBEHAVIOUR
		/// <summary>
		/// Re-enabling rebuilds the list, so it reflects the panel's current relics, filter and
		/// deck.
		/// </summary>
		private void OnEnable()
		{
			if(initialized)
			{
				SetupCards();
			}
		}
		#endregion
		#endregion

		#region SORTING
		/// <summary>
		/// Sorts in place: owned relics come before unowned ones, and within each group ascending
		/// sortOrdering decides. For example, an owned relic with ordering 5 sorts ahead of an
		/// unowned one with ordering 1.
		/// </summary>
		public static void SortOwnedRelics(List<CardData> relics, ISet<GUID> ownedRelics)
		{
			if(!XDebug.Verify(relics != null, default(ParamGuard)) || !XDebug.Verify(ownedRelics != null, default(ParamGuard)))
				return;

			relics.Sort((CardData a, CardData b) => {
				bool bOwnA = ownedRelics.Contains(a.guid);
				bool bOwnB = ownedRelics.Contains(b.guid);
				//If either (but not both) is not owned, then put the unowned one later.
				if(bOwnA != bOwnB)
				{
					return (!bOwnA ? 1 : -1);
				}
				//otherwise, sort by sort ordering.
				return a.sortOrdering - b.sortOrdering;
			});
		}
		#endregion

		#region SETUP
		/// <summary>
		/// Destroys every existing graphic and clears focus and selection before rebuilding, so no
		/// stale index or reference survives.
		/// </summary>
		public void SetupCards()
		{
			focusCard								= null;
			selectedCard							= null;

			foreach(var card in cards)
			{
				UnityEngine.Object.Destroy(card.gameObject);
			}
			cards.Clear();

			// The database list for the current card type; it is copied below, so the sort does
			// not reorder the database's own list.
			var paths							= cardType == CardType.Path ? CardDatabase.Instance.Relics.Paths : CardDatabase.Instance.Relics.Powers;

			var relics							= relicSelectionPanel.Relics;
			var filter							= relicSelectionPanel.Filter;

			if(XDebug.Verify(relics != null, default(ParamGuard)))
			{
				var pathsCopy					= new List<CardData>(paths);
				SortOwnedRelics(pathsCopy, relics);

				foreach(var def in pathsCopy)
				{
					if(XDebug.Verify(def != null, default(ParamGuard)))
					{
						EditorPathCardGraphic card	= null;
						// Entries of another card type produce no card.
						if(def.type == cardType)
						{
							var shouldHideCard		= false;
							if(def.Hide)
							{
								shouldHideCard		= true;
							}

							//its ok to be null, it will just show all relics
							//if the filter is null or isn't filtering this set
							if(filter != null && filter.FilterSet != null && !filter.FilterSet.Contains(def.set))
							{
								shouldHideCard		= true;
							}

							Deck deck						= relicSelectionPanel.Deck;
							CardData playerModifier = null;

							if(deck != null)
							{
								playerModifier = deck.GetPlayerModifierOfType(cardType);
							}

							// The deck's current modifier is shown even when it is hidden or
							// filtered out.
							var isPlayerModifier			= playerModifier != null && playerModifier.guid == def.guid;
							
							//PS-1904 - Always show if its the Player Modifier
							if(shouldHideCard == false || isPlayerModifier)
							{
								card					= createPathCardGraphic();
								if(XDebug.Verify(card != null, default(ParamGuard)))
								{
									// Index is 1 when the panel's Relics set holds this guid and 0
									// otherwise; inactive mirrors it. graySolo is true when the
									// client has relics and lists this guid as unlocked.
									var index			= relics.Contains(def.guid) ? 1u : 0u;
									var inactive		= index != 0;
									var graySolo		= ClientController.Instance.HasRelics && ClientController.Instance.UnlockedRelics.Contains(def.guid);

									var graphic			= createPathCard(card.transform);
									graphic.info		= new EditorCardInfo(def.guid, index, inactive, graySolo);
									// Overwrites the index with the list position, matching
									// card.index, so later lookups by Index land on this graphic.
									graphic.info.index	= cards.Count;
									graphic.Setup(false, true);
									graphic.DisableInteractableHighlight();
									graphic.SetLayer(Layers.AboveOverlay);

									card.index			= cards.Count;
									card.SetEditorPathCard(graphic);
									cards.Add(card);
								}
							}
						}
					}
				}
			}

			// Lays out the new cards and then reselects the deck's modifier.
			resizeContent();
			RefreshSelection();
		}

		#region UPDATE
		public void Update()
		{
			if(needsRefreshSelection)
			{
				RefreshSelection();
			}
		}

		/// <summary>
		/// Selects the deck's player modifier without a sound and scrolls to it at once; if no card
		/// shows it, Select(null) clears the selection. The pending flag stays set only for the two
		/// early returns.
		/// </summary>
		public void RefreshSelection()
		{
			needsRefreshSelection				= true;

			if(!initialized)
			{
				return;
			}

			if(viewportrect.height == 0 || viewportrect.width == 0)
			{
				return;
			}

			var deck							= relicSelectionPanel.Deck;

			if(XDebug.Verify(deck != null, default(ParamGuard)))
			{
				var relicCardData				= deck.GetPlayerModifierOfType(cardType);
				if(XDebug.Verify(relicCardData != null, default(ParamGuard)))
				{
					var card					= cards.Find((EditorPathCardGraphic entry) => entry.SourceCard.info.cardguid == relicCardData.guid);

					Select(card, false);
					if(card != null)
					{
						ScrollToTarget(card.SourceCard, true);
					}
				}
			}

			needsRefreshSelection				= false;
		}
		#endregion

		#region SCALING CONTENT
		/// <summary>
		/// Re-measures the viewport whenever this rect changes size, recomputes both scales, and
		/// re-lays out the cards; it stops if no positive scale is available yet.
		/// </summary>
		protected void OnRectTransformDimensionsChange()
		{
			if(scroll == null)
				return;

			viewportrect				= scroll.viewport.rect;
			viewportrect.height			= XMath.Abs(viewportrect.height);

			var cardgraphicscalefactor	= calcGraphicScale();
			if(cardgraphicscalefactor <= 0)
				return;

			cardgraphicscale			= new Vector3(cardgraphicscalefactor, cardgraphicscalefactor, cardgraphicscalefactor);
			cardscale					= new Vector3(editorPathCardGraphicHeight, editorPathCardGraphicHeight, editorPathCardGraphicHeight);

			resizeContent();
		}
		#endregion

		#region HELPERS
		//gets the target normalized scrollrect value based on the position and width
		private float calcScrollTarget(float pos, float contentwidth, float viewportwidth)
		{
			if(viewportwidth >= contentwidth)
				return 0.5f;

			return Mathf.Clamp(((pos + (contentwidth - viewportwidth) / 2) / (contentwidth - viewportwidth)), 0, 1);
		}

		/// <summary>
		/// Content height is the larger of the viewport height and the margins plus one scaled cell
		/// per card. With margins 20+20, a scaled cell height of 225 and 4 cards that is 940. Card
		/// 0 then sits at y = 470-20-112.5 = 337.5; x is the left margin minus half a cell plus
		/// half the viewport width. Cards that are not idle are rescaled but not moved.
		/// </summary>
		protected void resizeContent()
		{
			var cardgraphicscalefactor				= calcGraphicScale();
			if(cardgraphicscalefactor <= 0)
				return;

			var rt									= scroll.content;

			// The normalized position is saved and restored, so resizing the content keeps the
			// same relative scroll.
			var tempnormmap							= scroll.verticalNormalizedPosition;
			var defaultmargin						= relicSelectionPanel.DefaultScrollViewMargin;
			var scaledcardcell						= relicSelectionPanel.DefaultCardCell * cardgraphicscalefactor;
			var h									= XMath.Max(viewportrect.height, defaultmargin.Top + defaultmargin.Bottom + scaledcardcell.y * cards.Count);
			rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h);

			scroll.verticalNormalizedPosition		= tempnormmap;

			var startOffset							= defaultmargin.Left - scaledcardcell.x * 0.5f + viewportrect.width * 0.5f;
			foreach(var card in cards)
			{
				if(XDebug.Verify(card != null, default(ParamGuard)))
				{
					var grect						= card.GetComponent<RectTransform>();
					if(XDebug.Verify(grect != null, default(ParamGuard)))
					{
						grect.localScale			= cardgraphicscale;

						var pcard					= card.SourceCard;
						pcard.transform.localScale	= cardscale;

						if(card.SourceCard.IsIdle)
						{
							var py					= h * 0.5f - defaultmargin.Top - (card.index + 0.5f) * scaledcardcell.y;
							grect.anchoredPosition	= new Vector3(startOffset, py, -1);
						}
					}
				}
			}

			updateScrollButtonVisibility();
		}

		//Calculates the scale of the card graphic.
		private float calcGraphicScale()
		{
			if( relicSelectionPanel == null || scroll == null || scroll.viewport == null || scroll.content == null ||
				Screen.height <= 0 || Screen.width <= 0)
				return 0;

			var cardheightscale						= 1f;
			if(cardheightscale < 0.05f)
			{
				return 0;
			}

			if(viewportrect.height == 0 || viewportrect.width == 0)
			{
				return 0;
			}

			var defaultmargin						= relicSelectionPanel.DefaultScrollViewMargin;
			var defaultcardwidth					= relicSelectionPanel.DefaultCardCell.x + defaultmargin.Left + defaultmargin.Right;

			var defaultcardcount					= viewportrect.width / defaultcardwidth;

			var cardgraphicscalefactor				= cardheightscale * defaultcardcount;

			return cardgraphicscalefactor;
		}
		#endregion

		#region HELPERS
		/// <summary>
		/// Creates the inner card under the given graphic. Setting container to this routes the
		/// card's pointer events back here, and the card starts Idle.
		/// </summary>
		private EditorPathCard createPathCard(Transform parent)
		{
			if(!XDebug.Verify(GameDatabase.Instance.prefabs.EditorPathCard != null &&
				scroll != null && scroll.content != null, default(ParamGuard)))
				return null;

			var newcard				= Instantiate<EditorPathCard>(GameDatabase.Instance.prefabs.EditorPathCard, parent);

			if(!XDebug.Verify(newcard != null, default(ParamGuard)))
				return null;

			newcard.container						= this;
			newcard.transform.localScale			= cardscale;
			newcard.SetState(BaseEditorCard.State.Idle);

			return newcard;
		}

		/// <summary>
		/// Creates a card graphic under the scroll content, with the current graphic scale and
		/// arrow flags.
		/// </summary>
		private EditorPathCardGraphic createPathCardGraphic()
		{
			if(!XDebug.Verify(GameDatabase.Instance.prefabs.EditorPathCardGraphic != null &&
				scroll != null && scroll.content != null, default(ParamGuard)))
				return null;

			var card				= Instantiate<EditorPathCardGraphic>(GameDatabase.Instance.prefabs.EditorPathCardGraphic, scroll.content);

			if(!XDebug.Verify(card != null, default(ParamGuard)))
				return null;

			card.transform.localScale				= cardgraphicscale;
			card.selectionArrowDirectionFlags       = PathCardSelectionArrowDirectionFlags;
			return card;
		}
		#endregion
		#endregion

		#region INTERFACE IEditorCardContainer
		#region INPUT
		/// <summary>
		/// Dragging, keyboard and touch are always reported as inactive, so hovering with a visible
		/// cursor always drives focus.
		/// </summary>
		public bool IsDragging { get { return false; } }
		public bool KeyboardActive { get { return false; } }
		public bool TouchActive { get { return false; } }

		/// <summary>
		/// The last selected card is not tracked; the setter ignores its input and the getter
		/// returns null.
		/// </summary>
		public void SetLastSelectedCard(BaseEditorCard card) { }
		public BaseEditorCard LastSelectedCard { get { return null; } }
		public BaseEditorCard SelectedCard
		{
			get
			{
				return (selectedCard != null ? selectedCard.SourceCard : null);
			}
		}
		#endregion

		#region VISUAL
		/// <summary>
		/// Maps the source card to its graphic by index and selects it with the select sound.
		/// </summary>
		public void Select(BaseEditorCard sourcecard)
		{
			var card				= getGraphicCardFromSourceCard(sourcecard);

			Select(card, true);
		}
		#endregion

		#region INTERNAL
		#region INPUT
		public BaseEditorCard CardWithFocus
		{
			get
			{
				return (focusCard != null ? focusCard.SourceCard : null);
			}
		}
		#endregion

		#region VISUAL
		//sets the focused card
		public void SetFocus(EditorPathCardGraphic card)
		{
			if(focusCard != null)
			{
				focusCard.SetFocus(false);
			}
			focusCard				= card;
			if(focusCard != null)
			{
				relicSelectionPanel.HoverSound?.Play2D();
				focusCard.SetFocus(true);
			}
		}

		/// <summary>
		/// Null always clears the selection. A non-null card is selected only if it is owned or the
		/// panel allows phantom selection; otherwise the call does nothing and the old selection
		/// stays.
		/// </summary>
		public void Select(EditorPathCardGraphic card, bool playSound = true)
		{
			if(card == null || (card != null && (card.IsOwned || relicSelectionPanel.AllowPhantom)))
			{
				if(selectedCard != null)
				{
					selectedCard.Select(false);
				}
				selectedCard						= card;
				if(selectedCard != null)
				{
					if(playSound)
					{
						relicSelectionPanel.SelectSound?.Play2D();
					}

					selectedCard.Select(true);
				}
			}
		}
		#endregion
		#endregion
		#endregion

		#region INTERFACE IEditorCardContainer - IEditorCardHandler
		#region INPUT
		/// <summary>
		/// Returns the graphic at the source card's Index, or null when that index is outside the
		/// list.
		/// </summary>
		private EditorPathCardGraphic getGraphicCardFromSourceCard(BaseEditorCard card)
		{
			if(XDebug.Verify(cards != null && card.Index >= 0 && card.Index < cards.Count, default(ParamGuard)))
			{
				return cards[card.Index];
			}
			return null;
		}

		/// <summary>
		/// called when a card pointer enter event is triggered
		/// </summary>
		/// <param name="eventData"></param>
		public void OnPointerEnter(PointerEventData eventData, BaseEditorCard sourcecard)
		{
			// Hover is ignored while the cursor is hidden, and only idle cards take focus.
			var card				= getGraphicCardFromSourceCard(sourcecard);

			if(!Cursor.visible)
				return;

			if(!KeyboardActive && !TouchActive)
			{
				if(card.SourceCard.IsIdle)
				{
					SetFocus(card);
				}
			}
		}

		/// <summary>
		/// called when a card pointer exit event is triggered
		/// </summary>
		/// <param name="eventData"></param>
		public void OnPointerExit(PointerEventData eventData, BaseEditorCard sourcecard)
		{
			var card				= getGraphicCardFromSourceCard(sourcecard);

			// Focus is cleared only when the pointer leaves the card that currently has it.
			if(focusCard == card && !KeyboardActive)
			{
				if(card.SourceCard.IsIdle)
				{
					SetFocus(null);
				}
			}
		}

		public void OnPointerDown(PointerEventData eventData, BaseEditorCard sourcecard)
		{
			if(sourcecard.IsIdle)
			{
				relicSelectionPanel.PressSound?.Play2D();
			}
		}

		public void OnPointerUp(PointerEventData eventData, BaseEditorCard sourcecard)
		{
			// No release sound plays when the press ended a drag.
			if(sourcecard.IsIdle && !eventData.dragging)
			{
				relicSelectionPanel.ReleaseSound?.Play2D();
			}
		}

		/// <summary>
		/// A click on a non-idle card is ignored. A second left click on the same card within the
		/// double-press time zooms it; either way the time and card are then recorded as the last
		/// click.
		/// </summary>
		public void OnPointerClick(PointerEventData eventData, BaseEditorCard sourcecard)
		{
			if(!sourcecard.IsIdle)
				return;

			var card				= getGraphicCardFromSourceCard(sourcecard);

			if(selectedCard != card)
			{
				Select(card, true);
			}

			if(eventData.button == PointerEventData.InputButton.Left)
			{
				if(Time.time < lastClickTime + InputNormalizer.DoublePressTimeSensitivity && lastClickCard == sourcecard)
				{
					relicSelectionPanel.Zoom(sourcecard);
					ClearDoubleClick();
				}
				lastClickTime = Time.time;
				lastClickCard = sourcecard;
			}
		}

		/// <summary>
		/// Negative infinity makes the next time comparison fail, so the next click cannot count as
		/// a double click.
		/// </summary>
		private void ClearDoubleClick()
		{
			lastClickTime = float.NegativeInfinity;
			lastClickCard = null;
		}

		/// <summary>
		/// The card's drag events are passed to the ScrollRect, so dragging on a card scrolls the
		/// list.
		/// </summary>
		public void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card)
		{
			scroll.OnInitializePotentialDrag(eventData);
		}

		/// <summary>
		/// These single-argument overloads do nothing; only the card-aware overloads drive the
		/// scroll.
		/// </summary>
		public void OnBeginDrag(PointerEventData eventData) { }

		public void OnBeginDrag(PointerEventData eventData, BaseEditorCard card)
		{
			scroll.OnBeginDrag(eventData);
		}

		public void OnDrag(PointerEventData eventData, BaseEditorCard card)
		{
			scroll.OnDrag(eventData);
		}

		public void OnEndDrag(PointerEventData eventData) { }

		public void OnEndDrag(PointerEventData eventData, BaseEditorCard card)
		{
			scroll.OnEndDrag(eventData);
		}
		#endregion

		/// <summary>
		/// Focuses the first card whose object is in this frame's raycast results, or clears focus
		/// if there is none.
		/// </summary>
		public void RefreshCardUnderPointer()
		{
			var results						= FramePointerData.Current.GetRaycastResults();
			EditorPathCardGraphic newfocus	= null;
			foreach(var card in cards)
			{
				if(results.ContainsGameObject(card.gameObject))
				{
					newfocus		= card;
					break;
				}
			}
			SetFocus(newfocus);
		}

		public void StopMovement()
		{
			scroll.StopMovement();
		}

		/// <summary>
		/// Only the first of nested calls stops movement and disables the ScrollRect.
		/// </summary>
		public void DisableScrolling()
		{
			if(scrollingDisabled == 0)
			{
				StopMovement();
				scroll.enabled		= false;
			}
			scrollingDisabled++;
		}

		/// <summary>
		/// Re-enables the ScrollRect once the counter reaches zero or less.
		/// </summary>
		public void EnableScrolling()
		{
			scrollingDisabled--;

			if(scrollingDisabled <= 0)
			{
				scroll.enabled		= true;
			}
		}

		public bool IsFullyInView(BaseEditorCard card) { return true; }

		public void OnUnzoomed(BaseEditorCard card) { }

		#region VISUAL
		/// <summary>
		/// Cards count as interactable only while the application has focus.
		/// </summary>
		public bool Interactable { get { return Application.isFocused; } }
		#endregion
		#endregion

		#region INTERFACE IEditorCardContainer - IEditorCardInfoProvider
		#region GENERAL
		public bool IsDraggingCard { get { return false; } }

		public ParticleSystem NewCardVfx { get { return relicSelectionPanel.NewCardVfx; } }
		#endregion
		#endregion

		#region INTERFACE IEditorCardContainer - IEditorCardNavigator
		#region INPUT
		#region SCROLLING

		/// <summary>
		/// Normalized vertical position, where 0 is the bottom and 1 is the top for a ScrollRect.
		/// </summary>
		public void ScrollToTarget(float value)
		{
			scroll.verticalNormalizedPosition = value;
		}

		public void ScrollToTarget(BaseEditorCard sourcecard, bool instant)
		{
			var rt								= getGraphicCardFromSourceCard(sourcecard).GetComponent<RectTransform>();
			if(XDebug.Verify(rt != null, default(ParamGuard)))
			{
				ScrollToTarget(calcScrollTarget(rt.anchoredPosition.y, scroll.content.rect.height, viewportrect.height));
			}
		}

		/// <summary>
		/// Scales the page speed by the viewport height: 2000 with a 500-unit viewport gives 1000.
		/// </summary>
		private float pageScrollVelocity	{ get { return PageScrollVelocity * scroll.viewport.rect.height / 1000f; } }

		private void onScroll(Vector2 vector)
		{
			updateScrollButtonVisibility();
		}

		/// <summary>
		/// Up shows while the content has moved more than the threshold, and down shows until it is
		/// within the threshold of the end. Content 940, viewport 600 and threshold 10 show down
		/// while y &lt; 330.
		/// </summary>
		private void updateScrollButtonVisibility()
		{
			if(XDebug.Verify(ScrollUpButtonLerpToggle != null && ScrollDownButtonLerpToggle != null, default(ParamGuard)))
			{
				ScrollUpButtonLerpToggle.IsOn = scroll.content.localPosition.y > ScrollButtonFadeThreshold;
				ScrollDownButtonLerpToggle.IsOn = scroll.content.localPosition.y < scroll.content.rect.height - scroll.viewport.rect.height - ScrollButtonFadeThreshold;
			}
		}

		private void setScrollRectVelocity(float velocity)
		{
			if(XDebug.Verify(scroll != null, default(ParamGuard)))
			{
				//PS-821: The scroll rect must not be at its upmost or downmost normalized value for the velocity to set.
				//In such a case setting the velocity will have no affect and instead update velocity will reset the normalized value to 0 or 1.
				//To fix this we first clamp the normalized value to be within the scroll rect's range.
				scroll.verticalNormalizedPosition = Mathf.Clamp(scroll.verticalNormalizedPosition, 0.0001f, 0.9999f);

				scroll.velocity = new Vector2(0, velocity);
			}
		}

		/// <summary>
		/// A negative velocity moves the content down, toward the top of the list.
		/// </summary>
		public void PageUp()
		{
			setScrollRectVelocity(-pageScrollVelocity);
		}

		public void PageDown()
		{
			setScrollRectVelocity(pageScrollVelocity);
		}

		#endregion
		#endregion

		#region HELPERS
		#region NAVIGATION
		/// <summary>
		/// Card-to-card navigation is not supported here; both methods always return null.
		/// </summary>
		public BaseEditorCard GetPrevCard(BaseEditorCard card, bool row, bool wrap)
		{
			return null;
		}

		public BaseEditorCard GetNextCard(BaseEditorCard card, bool row, bool wrap)
		{
			return null;
		}
		#endregion

		/// <summary>
		/// Refreshes the scaler before reading its factor, and gives 1 when no scaler was found.
		/// </summary>
		public float GetCanvasScaleFactor()
		{
			var canvasscalefactor				= 1f;
			if(canvasScaler != null)
			{
				canvasScaler.UpdateCanvasScaleFactor();
				canvasscalefactor				= canvasScaler.CanvasScaleFactor;
			}
			return canvasscalefactor;
		}
		#endregion
		#endregion
	}
}
