/*
 * Lists relic cards in a scroll view, each card wrapped in a graphic holder sized to fit the
 * viewport. Init clears the list and rebuilds it from GUIDs. A card counts as owned when the owned
 * set is null or contains its GUID. The cards report pointer events back here as their container:
 * hovering selects a card, and a click or an upward scroll zooms it through the CardZoom modal
 * state. That state's clear callback animates the card back, and OnUnzoomed then re-enables
 * scrolling. Drag events are passed on to the ScrollRect, so dragging over a card still scrolls
 * the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class RelicScrollView : BaseScrollView, IEditorCardContainer
	{
		public Transform ZoomTarget;

		/// <summary>
		/// One holder per added card, in the order added; each holder's index and its card's
		/// info.index equal its position in this list.
		/// </summary>
		List<EditorPathCardGraphic> cardholders = new List<EditorPathCardGraphic>();

		private BaseEditorCard zoomedCard;
		private BaseEditorCard selectedCard;

		public override void Awake()
		{
			base.Awake();
		}

		public void Clear()
		{
			if (cardholders != null)
			{
				foreach (var g in cardholders)
				{
					// The card is copied into a local because a foreach iteration variable cannot
					// be passed by ref.
					var g2 = g;
					GameObjectUtil.SafeDestroy(ref g2);
				}
				cardholders.Clear();
			}
		}

		public void Init(IEnumerable<GUID> availableRelics, ICollection<GUID> ownedRelics)
		{
			Clear();
			if (availableRelics != null)
			{
				foreach (var guid in availableRelics)
				{
					// A null ownedRelics makes every listed relic owned.
					AddCard(guid, (ownedRelics == null || ownedRelics.Contains(guid)));
				}
			}
		}

		/// <summary>
		/// Unity calls this when the rect's size changes; each holder is resized to the new
		/// viewport and its card rescaled to match.
		/// </summary>
		protected void OnRectTransformDimensionsChange()
		{
			foreach (var g in cardholders)
			{
				var rt = g.GetComponent<RectTransform>();
				rt.sizeDelta = getCardSize(GameDatabase.Instance.uiData.PathCardAspectRatio);

				if (g.SourceCard != null)
				{
					// The card's uniform scale is the holder's height, clamped at zero; e.g. a
					// holder 300 units tall scales the card by 300 on every axis.
					var squishFactor = Mathf.Max(0, rt.rect.height);
					g.SourceCard.transform.localScale = new Vector3(squishFactor, squishFactor, squishFactor);
				}
			}
		}

		/// <summary>
		/// Fits a card across the scroll axis. With horizontal scrolling the height is fixed to the
		/// viewport and the width is height × aspect; e.g. height 400 and aspect 0.7 give 280×400.
		/// Otherwise the width is fixed and the height is width ÷ aspect.
		/// </summary>
		Vector2 getCardSize(float aspectRatio)
		{
			if (XDebug.Verify(ScrollRect != null))
			{
				var h = Mathf.Max(0, ScrollRect.viewport.rect.height);
				var w = Mathf.Max(0, ScrollRect.viewport.rect.width);

				if (ScrollRect.horizontal)
					return new Vector2(h * aspectRatio, h);
				else
					return new Vector2(w, w / Mathf.Max(.01f, aspectRatio));
			}
			// Fallback size used when no ScrollRect is set.
			return new Vector2(100, 100);
		}

		public void AddCard(GUID cardGuid, bool owned)
		{
			if (!XDebug.Verify((GameDatabase.Instance.prefabs.EditorPathCard != null) && (Content != null)))
				return;

			if (!XDebug.Verify((GameDatabase.Instance.prefabs.EditorPathCardGraphic != null) && (Content != null)))
				return;

			var egui = UnityEngine.Object.Instantiate(GameDatabase.Instance.prefabs.EditorPathCardGraphic, Content);
			var rt = egui.GetComponent<RectTransform>();
			rt.sizeDelta = getCardSize(GameDatabase.Instance.uiData.PathCardAspectRatio);
			// With worldPositionStays false the holder keeps its local size and position under
			// Content.
			rt.SetParent(Content, false);

			var card = UnityEngine.Object.Instantiate(GameDatabase.Instance.prefabs.EditorPathCard, rt);
			// If the card fails, its holder is destroyed so no empty holder is left in Content.
			if (!XDebug.Verify(card != null))
			{
				GameObjectUtil.SafeDestroy(ref egui);
				return;
			}

			// Read after sizeDelta is set, so the scale follows the new holder height.
			var squishFactor = Mathf.Max(0, rt.rect.height);

			card.container = this;
			card.SetState(BaseEditorCard.State.Idle);

			card.transform.localScale = new Vector3(squishFactor, squishFactor, squishFactor);
			card.info = new EditorCardInfo(cardGuid, 1, owned, owned, false);
			card.info.index = cardholders.Count;
			card.Setup(false, true);
			card.DisableInteractableHighlight();

			// The index is the count before Add, so the first card gets 0.
			egui.index = cardholders.Count;
			egui.SetEditorPathCard(card);

			cardholders.Add(egui);
		}

		public void OnPointerClick(PointerEventData eventData, BaseEditorCard card)
		{
			// A click that ends a drag does not zoom.
			if (!eventData.dragging)
				TryZoom(card);
		}

		void TryZoom(BaseEditorCard card)
		{
			// Only one card can be zoomed at a time.
			if ((zoomedCard != null) || (!card.CanBeZoomed()))
				return;

			// Scrolling is stopped and disabled so the list cannot move while a card is zoomed;
			// OnUnzoomed turns it back on.
			ScrollRect.StopMovement();
			ScrollRect.enabled = false;
			zoomedCard = card;

			// The world position and lossyScale are captured before zooming so the unzoom can
			// return the card to them.
			Vector3 originalPosition = card.transform.position;
			Vector3 originalScale = card.transform.lossyScale;
			// Clearing the CardZoom state runs this callback, which starts the unzoom animation.
			ModalStates.Instance.Set(ModalState.CardZoom, card, () =>
			{
				unzoom(card, originalPosition, originalScale);
			});

			card.SetActive(true);
			card.Zoom(ZoomTarget, null, GameDatabase.Instance.uiData.EditorZoomSpeed, null);
		}

		void unzoom(BaseEditorCard card, Vector3 pos, Vector3 sca)
		{
			// When the animation completes, OnUnzoomed restores scrolling and deactivates the
			// card.
			card.Unzoom(pos, card.transform.rotation, sca, GameDatabase.Instance.uiData.EditorUnzoomSpeed, (bool b) => { OnUnzoomed(card); });
		}

		public void OnUnzoomed(BaseEditorCard card)
		{
			ScrollRect.enabled = true;
			zoomedCard = null;
			card.SetActive(false);
		}

		public void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card)
		{
			ScrollRect.OnInitializePotentialDrag(eventData);
		}

		public void OnBeginDrag(PointerEventData eventData, BaseEditorCard card)
		{
			ScrollRect.OnBeginDrag(eventData);
		}

		public void OnDrag(PointerEventData eventData, BaseEditorCard card)
		{
			ScrollRect.OnDrag(eventData);
		}

		public void OnEndDrag(PointerEventData eventData, BaseEditorCard card)
		{
			ScrollRect.OnEndDrag(eventData);
		}

		public void OnPointerEnter(PointerEventData eventData, BaseEditorCard card)
		{
			Select(card);
		}

		public void OnPointerExit(PointerEventData eventData, BaseEditorCard card)
		{
			// Selection is cleared only when the pointer leaves the selected card, so an exit
			// event arriving after the next card's enter does not undo the new selection.
			if (selectedCard == card)
				Select(null);
		}

		/// <summary>
		/// The same card is a no-op, and null clears the selection; otherwise the previous card is
		/// unselected before the new one is selected.
		/// </summary>
		public void Select(BaseEditorCard card)
		{
			if (selectedCard == card)
				return;

			if (selectedCard != null)
				selectedCard.Unselect();

			selectedCard = card;

			if (selectedCard != null)
				selectedCard.Select();
		}

		void OnGUI()
		{
			var evt = Event.current;
			if (evt.type != EventType.ScrollWheel)
				return;

			// A downward wheel closes the zoom when the card allows it, or ends an active gallery.
			// An upward wheel zooms the hovered card.
			if (Input.GetAxis("Mouse ScrollWheel") < 0)
			{
				if (zoomedCard != null)
				{
					if (zoomedCard.CanBeUnzoomed())
					{
						ModalStates.Instance.Clear(ModalState.CardZoom);
					}
					else if (ModalStates.Instance.IsActive(ModalState.Gallery))
					{
						SceneSingleton<GalleryController>.Instance.GalleryEnd();
					}
				}
			}
			else if (Input.GetAxis("Mouse ScrollWheel") > 0)
			{
				if (selectedCard != null)
				{
					TryZoom(selectedCard);
				}
			}
		}

		public BaseEditorCard SelectedCard
		{
			get { return selectedCard; }
		}

		public BaseEditorCard LastSelectedCard
		{	//doesn't keep track of last selected here
			get { return null; }
		}

		public void OnPointerDown(PointerEventData eventData, BaseEditorCard card) { }
		public void OnPointerUp(PointerEventData eventData, BaseEditorCard card) { }

		public bool IsFullyInView(BaseEditorCard card)
		{
			return true;
		}

		public bool IsDraggingCard { get { return false; } }

		public void ScrollToTarget(BaseEditorCard card, bool instant) { }
		public void SetLastSelectedCard(BaseEditorCard card) { }
		public BaseEditorCard GetPrevCard(BaseEditorCard card, bool row, bool wrap) { return null; }	//not needed here
		public BaseEditorCard GetNextCard(BaseEditorCard card, bool row, bool wrap) { return null;}		//not needed here
	
		public float GetCanvasScaleFactor() { return 1f; }
		public ParticleSystem NewCardVfx { get { return null; } }
	}
}
