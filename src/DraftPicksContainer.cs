/*
 * Keeps the draft's picked cards as a scrolling grid of slugs sorted by card data, with a helper
 * that lets an editor card zoom to and from fixed poses. A card can fly in through AnimateAndAdd
 * (tracked in pendingAdds until it lands) or appear at once through Add; both end in AddSlug,
 * which either bumps the count of a matching slug or inserts a new one at its binary-search
 * position. Path slugs take the leading indices in one row, and the other slugs fill a
 * column-major grid of RowCount rows after them. Layout sizes are recomputed from screen height
 * whenever the rect changes. Double-clicks zoom a slug under the CardZoom modal state, with
 * scrolling disabled through a reference count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;
using EventSystems = UnityEngine.EventSystems;

namespace BrisaTec.Ccg {

	/// <summary>
	/// Adapts a BaseEditorCard to IZoomableObject, replaying a fixed zoom pose and unzoom pose with
	/// their durations and passing OnZoom to the card.
	/// </summary>
	class EditorCardZoomAdapter : IZoomableObject {

		protected BaseEditorCard Card;
		protected Vector3 ZoomPosition;
		protected Quaternion ZoomRotation;
		protected Vector3 ZoomScale;
		protected float ZoomSec;
		protected Vector3 UnzoomPosition;
		protected Quaternion UnzoomRotation;
		protected Vector3 UnzoomScale;
		protected float UnzoomSec;
		protected Action<bool> OnZoom;

		/// <summary>
		/// Snapshots the two transforms' world position, rotation and lossyScale at construction,
		/// so moving them later has no effect; durations come from the editor zoom speeds in
		/// GameDatabase.
		/// </summary>
		public EditorCardZoomAdapter(BaseEditorCard card, Transform zoomTransform, Transform unzoomTransform)
			: this(card, zoomTransform.position, zoomTransform.rotation, zoomTransform.lossyScale, GameDatabase.Instance.uiData.EditorZoomSpeed, unzoomTransform.position, unzoomTransform.rotation, unzoomTransform.lossyScale, GameDatabase.Instance.uiData.EditorUnzoomSpeed, null) {
		}

		public EditorCardZoomAdapter(BaseEditorCard card, Transform zoomTransform, float zoomSec, Transform unzoomTransform, float unzoomSec)
			: this(card, zoomTransform.position, zoomTransform.rotation, zoomTransform.lossyScale, zoomSec, unzoomTransform.position, unzoomTransform.rotation, unzoomTransform.lossyScale, unzoomSec, null) {
		}

		public EditorCardZoomAdapter(BaseEditorCard card, Vector3 zoomPosition, Quaternion zoomRotation, Vector3 zoomScale, float zoomSec, Vector3 unzoomPosition, Quaternion unzoomRotation, Vector3 unzoomScale, float unzoomSec, Action<bool> onZoom = null) {
			this.Card = card;

			ZoomPosition = zoomPosition;
			ZoomRotation = zoomRotation;
			ZoomScale = zoomScale;
			ZoomSec = zoomSec;

			UnzoomPosition = unzoomPosition;
			UnzoomRotation = unzoomRotation;
			UnzoomScale = unzoomScale;
			UnzoomSec = unzoomSec;

			OnZoom = onZoom;
		}

		public bool IsZoomed {
			get {
				return Card.IsZoomed;
			}
		}

		public bool CanBeUnzoomed() {
			return Card.IsZoomed;
		}

		/// <summary>
		/// Zooming is allowed only while the card is idle, and unzooming only while it is zoomed.
		/// </summary>
		public bool CanBeZoomed() {
			return Card.IsIdle;
		}

		public virtual void Unzoom() {
			Card.Unzoom(UnzoomPosition, UnzoomRotation, UnzoomScale, UnzoomSec, OnZoom);
		}

		public virtual void Zoom() {
			Card.Zoom(ZoomPosition, ZoomRotation, ZoomScale, null, ZoomSec, OnZoom);
		}
	} // End class EditorCardZoomAdapter 


	public class DraftPicksContainer : MonoBehaviour, ISlugContainer {

		public TypogenicText CountText;
		public ScrollRect ScrollRect;

		public RectTransform DeckList;
		public RectTransform Content;
		public ScreenSizeCanvasScaler CanvasScaler;

		public float DefaultSlugScale;
		public float DefaultPathSlugScale;
		public Margin DefaultSlugMargin;
		public Vector2 DefaultSlugCell;
		public Margin DefaultPathSlugMargin;
		public Vector2 DefaultPathSlugCell;
		public Draft Draft;
		public int RowCount;
		/// <summary>
		/// Number of path slugs; getSlugPosition treats indices below this as path slugs, so it
		/// must change together with slugs.
		/// </summary>
		private int pathslugcount = 0;
		/// <summary>
		/// The sizes below are recomputed from screen height in OnRectTransformDimensionsChange and
		/// stay at their defaults until it has run.
		/// </summary>
		private Vector3 slugScale;
		private Margin slugMargin;
		private Vector2 slugCell;
		private Vector3 pathScale;
		private Margin pathMargin;
		private Vector2 pathCell;

		public Image DropTarget;
		public int DropTargetActiveOrderInLayer;
		public int DropTargetInactiveOrderInLayer;
		public float AddCardSpeed;
		public float AddCardZOffset;
		public Transform ZoomTarget;

		private BaseCardSlug focusSlug;
		private BaseCardSlug zoomedSlug;
		private BaseCardSlug lastClickSlug;
		private float lastClickTime;

		/// <summary>
		/// Cards animating toward the container that have not yet become slugs; AddSlug removes
		/// each one when it lands.
		/// </summary>
		private HashSet<BaseEditorCard> pendingAdds = new HashSet<BaseEditorCard>();

		/// <summary>
		/// Reference count of DisableScrolling calls not yet matched by EnableScrolling; the
		/// ScrollRect is enabled only at zero.
		/// </summary>
		private int scrollingDisabled;

		public bool HasCardsInFlight {
			get {
				return pendingAdds.Count > 0;
			}
		}

		public int CardInFlightCount {
			get {
				return pendingAdds.Count;
			}
		}

		private List<BaseCardSlug> slugs = new List<BaseCardSlug>();

		public bool IsDragging { get; private set; }

		public bool CanFocus {
			get {
				return !IsDragging && !ModalStates.Instance.IsActive(ModalState.CardZoom);
			}
		}

		/// <summary>
		/// Inverse of the canvas scale factor, refreshed before each read, or 1 without a scaler;
		/// it turns screen pixels into canvas units.
		/// </summary>
		private float canvasScaleFactor {
			get {
				float result = 1f;
				if (CanvasScaler != null) {
					CanvasScaler.UpdateCanvasScaleFactor();
					result = 1f / CanvasScaler.CanvasScaleFactor;
				}
				return result;
			}
		}


		public void Start() {
			// The drop target starts out not catching raycasts; its LerpToggle later sets that to
			// the toggle's final state once each lerp ends.
			if (XDebug.Verify(DropTarget != null)) {
				DropTarget.raycastTarget = false;
				var toggle = DropTarget.transform.GetComponent<LerpToggle>();
				if (toggle != null) {
					toggle.OnLerpComplete += OnDropTargetLerpComplete;
				}
			}
		}


		public void ShowCardCountText(bool show) {
			if (XDebug.Verify(CountText != null)) {
				CountText.gameObject.SetActive(show);
				if (show) {
					UpdateCardCountText();
				}
			}
		}


		private void UpdateCardCountText() {
			if (XDebug.Verify(CountText != null)) {
				CountText.Text = Localization.GetFormatted("DraftRound", Draft.Round + 1, Draft.TargetRounds);
			}
		}


		//
		// Add an animating editor card at the position it will be placed
		// in this container.
		//
		public void AnimateAndAdd(BaseEditorCard card, Action onAnimateFinished) {
			// Counted as in flight at once, so HasCardsInFlight is true for the whole flight.
			pendingAdds.Add(card);

			// Find desired destination position
			int slugIdx = findSlugInsertionIndex(card);
			// Decodes a negative search result back to the insertion slot: for example ~3 = -4
			// becomes 3 - 1 = 2, while a matched index is used as is.
			int insertionIdx = slugIdx < 0 ? ~slugIdx - 1 : slugIdx;
			var destination = getSlugPosition(insertionIdx);
			// Content-local position scaled and offset into world space; Content's rotation is not
			// applied.
			destination.Scale(Content.lossyScale);
			destination += Content.position;

			// The duration keeps the speed constant over the straight-line distance; an
			// AddCardSpeed of zero gives an instant move.
			float duration = AddCardSpeed != 0.0f ? (destination - card.transform.position).magnitude / AddCardSpeed : 0.0f;

			var path = new List<AnimPath.Node>();

			// If the card is not over the drop target, add a midway point to arc the card
			var dropTargetRect = DropTarget.gameObject.GetComponent<RectTransform>();
			var cam = Camera.main;
			var screenPos = cam.WorldToScreenPoint(card.transform.position);
			// A card that starts outside the drop target arcs through a midpoint pushed
			// AddCardZOffset along forward, reached at half the duration.
			if (!RectTransformUtility.RectangleContainsScreenPoint(dropTargetRect, screenPos, cam)) {
				var midway = (card.transform.position + destination) / 2f + Vector3.forward * AddCardZOffset;
				path.Add(new AnimPath.Node(midway, duration / 2.0f));
			}

			path.Add(new AnimPath.Node(destination, duration));

			AnimPath.Animate(card.gameObject, path, () => {
				// The insertion index is searched again on arrival, because other slugs may have
				// been added during the flight.
				OnCardReachedSlugDestination(card, onAnimateFinished);
			});

			UpdateCardCountText();
		}

		//
		// Add and immediately show an editor card in this container.
		// 
		public void Add(BaseEditorCard card) {
			AddSlug(card, findSlugInsertionIndex(card), null);
		}

		private void OnCardReachedSlugDestination(BaseEditorCard card, Action onAnimateFinished) {
			AddSlug(card, findSlugInsertionIndex(card), onAnimateFinished);
		}

		private BaseCardSlug instantiateSlug(BaseEditorCard card) {
			
			// Missing card data or info, or a zero count, yields null instead of a slug.
			if (!XDebug.Verify(card.CardData != null && card.info != null && card.info.Count != 0)) {
				return null;
			}

			// Create the actual slug.
			if (card.IsPathCard) {
				var slug = UnityEngine.Object.Instantiate(GameDatabase.Instance.prefabs.PathSlug, Content, false);
				slug.transform.localScale = pathScale;
				return slug;
			}
			else {
				var slug = UnityEngine.Object.Instantiate(GameDatabase.Instance.prefabs.CardSlug, Content, false);
				slug.transform.localScale = slugScale;
				// Only card slugs get the card's count; path slugs are created without one.
				slug.UpdateCount((int)card.info.Count, false);
				return slug;
			}
		}


		// Performs instantiation and placement of a slug.
		//
		// There are two cases:
		//  - if idx is non-negative, we treat it as a valid index into slugs and increment
		//    the slug at that index.
		//  - if idx is negative, then ~idx - 1 is the position found by the binary search
		//    in this.slugs.  Insert a new element at that index.
		private void AddSlug(BaseEditorCard card, int idx, Action onAnimateFinished) {
			pendingAdds.Remove(card);

			
			if (idx < 0) {
				// positive or zero
				int insertionIdx = ~idx - 1;

				var slug = instantiateSlug(card);
				slug.Init(card.CardData, false);
				slug.SlugContainer = this;


				// Reposition the slug GameObject in the hierarchy
				slug.transform.SetSiblingIndex(insertionIdx);
				slugs.Insert(insertionIdx, slug);

				if (slug.IsPathSlug) {
					// Counted before the repositioning loop, because getSlugPosition needs the new
					// pathslugcount to tell path slots from grid slots.
					pathslugcount++;
					slug.Card.ShowLockPlate(false);
				}

				// Reposition all slugs after the newly inserted one.
				for (int i = insertionIdx; i < slugs.Count; i++) {
					slugs[i].transform.localPosition = getSlugPosition(i);
				}

				slug.Redraw();

				updateContentWidth();
			}
			else {
				// A matching slug gets one more copy; a matching path slug is left unchanged
				// because it is not a CardSlug.
				var cardSlug = slugs[idx] as CardSlug;
				if (cardSlug != null) {
					cardSlug.UpdateCount(cardSlug.Count + 1, false);
				}
			}

			// Runs after the slug exists, so the caller sees the final layout.
			if (onAnimateFinished != null)
				onAnimateFinished();

			UpdateCardCountText();
		}

		private void updateContentWidth() {
			float contentWidth = 0;
			// Width covers the path row with its margins, then enough columns for the non-path
			// slugs, and is never narrower than the viewport.
			if(pathslugcount > 0 && pathCell.x != 0) {
				contentWidth = pathMargin.Left + pathMargin.Right + pathslugcount * pathCell.x;
			}

			int nonpath = XMath.Max(0, slugs.Count - pathslugcount);

			// Rounds the column count up; for example 5 non-path slugs with RowCount 2 need (5 +
			// 1) / 2 = 3 columns. Expects RowCount above zero.
			contentWidth += slugCell.x * ((nonpath + RowCount - 1) / RowCount)
				+ slugMargin.Left + slugMargin.Right;
			contentWidth = XMath.Max(ScrollRect.viewport.sizeDelta.x, contentWidth);
			Content.sizeDelta = new Vector2(contentWidth, Content.sizeDelta.y);
		}

		public void CancelPendingAnimations() {
			// A copy is looped over, so the set can be cleared first and the loop stays valid if a
			// cancel's events change pendingAdds.
			var existing = new HashSet<BaseEditorCard>(pendingAdds);
			pendingAdds.Clear();
			foreach (var card in existing) {
				AnimPath.Cancel(card.gameObject, useEvents: true);
			}
		}

		private Vector3 getSlugPosition(int index) {
			// Path slugs sit in one row, each centred in its cell.
			if(index < pathslugcount) {
				float x = pathMargin.Left + (index + 0.5f) * pathCell.x;
				float y = -pathMargin.Top - pathCell.y * 0.5f;
				return new Vector3(x, y, 0.0f);
			}

			float total = 0;
			if (pathslugcount > 0 && pathCell.x > 0.5f) {
				total = pathMargin.Left + pathMargin.Right + pathslugcount * pathCell.x;
			}
			// Grid slugs fill column-major after the path row: with RowCount 2 and one path slug,
			// index 4 becomes 3, giving row 1 and column 1, so x = total + left margin + 1.5
			// cells.
			index = XMath.Max(0, index - pathslugcount);
			int row = index % RowCount;
			int col = index / RowCount;
			float slugsX = total + slugMargin.Left + (col + 0.5f) * slugCell.x;
			float slugsY = -slugMargin.Top - slugCell.y * (row + 0.5f);

			return new Vector3(slugsX, slugsY, 0.0f);
		}


		public void OnDropTargetLerpComplete(System.Object sender, LerpCompleteArgs args) {
			DropTarget.raycastTarget = args.IsOn;
		}


		/// <summary>
		/// Unlike the lerp callback, this sets raycast catching at once and then starts the visual
		/// lerp.
		/// </summary>
		public void SetDropTargetActive(bool enabled) {
			DropTarget.raycastTarget = enabled;
			var toggle = DropTarget.transform.GetComponent<LerpToggle>();
			if (toggle != null) {
				toggle.IsOn = enabled;
			}
		}


		//
		// Search for correct place to add new slug. 
		//
		private int findSlugInsertionIndex(BaseEditorCard card) {
			// Binary search over slugs using CardData.Sort; a match returns its index.
			int low = 0;
			int high = slugs.Count;
			while (low < high) {
				int mid = high + low >> 1;
				int cmp = CardData.Sort(card.CardData, slugs[mid].CardData);
				if (cmp < 0) {
					high = mid;
				}
				else if (cmp > 0) {
					low = mid + 1;
				}
				else {
					return mid;
				}
			}

			// With no match the slot low is encoded as ~(low + 1), which is at most -2 and so
			// always negative; callers decode it with ~idx - 1.
			return ~(low + 1);
		}

		protected void OnRectTransformDimensionsChange() {
			// Skips the resize until the database exists and the screen and rect have nonzero
			// size, since sizes are fractions of screen height.
			if (GameDatabase.Instance == null) {
				return;
			}

			if (Screen.height == 0 || Screen.width == 0) {
				return;
			}

			float scale = canvasScaleFactor;

			var rectTransform = GetComponent<RectTransform>();

			var rect = rectTransform.rect;
			rect.height = rect.height.Abs();
			if (rect.height == 0f || rect.width == 0f) {
				return;
			}

			// We always want the card and slug sizes to be a fixed fraction of the live ScreenHeight
			float screenHeight = Screen.height * scale;

			float dim = DefaultSlugScale * screenHeight;
			slugScale = new Vector3(dim, dim, dim);
			slugCell = DefaultSlugCell * screenHeight;
			slugMargin = Geometry.Scale(DefaultSlugMargin, screenHeight);

			dim = DefaultPathSlugScale * screenHeight;
			pathScale = new Vector3(dim, dim, dim);
			pathCell = DefaultPathSlugCell * screenHeight;
			pathMargin = Geometry.Scale(DefaultPathSlugMargin, screenHeight);

			updateContentWidth();

			// Existing slugs get the new scale and slots, path slugs using the path settings.
			for (int i = 0; i < slugs.Count; i++) {
				var slug = slugs[i];
				if (XDebug.Verify(slug != null)) {
					slug.transform.localScale = slug.IsPathSlug ? pathScale : slugScale;
					slug.transform.localPosition = getSlugPosition(i);
				}
			}
		}


		//
		// We need to implement the scroll rect-y event handlers so that we can relay 
		// them to the owned scroll rect. 
		//
		public void OnInitializePotentialDrag(EventSystems.PointerEventData eventData, BaseCardSlug slug) {
			if (XDebug.Verify(ScrollRect != null)) {
				ScrollRect.OnInitializePotentialDrag(eventData);
			}
		}

		public void OnBeginDrag(EventSystems.PointerEventData eventData, BaseCardSlug slug) {
			if (XDebug.Verify(ScrollRect != null)) {
				IsDragging = true;
				ScrollRect.OnBeginDrag(eventData);
			}
		}

		public void OnDrag(EventSystems.PointerEventData eventData, BaseCardSlug slug) {
			if (XDebug.Verify(ScrollRect != null)) {
				ScrollRect.OnDrag(eventData);
			}
		}

		public void OnEndDrag(EventSystems.PointerEventData eventData, BaseCardSlug slug) {
			if (XDebug.Verify(ScrollRect != null)) {
				IsDragging = false;
				ScrollRect.OnEndDrag(eventData);
			}
		}

		public void SetFocusSlug(BaseCardSlug slug) {
			// Setting the same slug again does nothing; otherwise the old focus is unfocused
			// first.
			if (slug == focusSlug) {
				return;
			}

			if (focusSlug != null) {
				focusSlug.Unfocus();
			}

			focusSlug = slug;
		}

		//
		// Handlers for mouse events in edit mode.
		//
		public void OnPointerEnter(EventSystems.PointerEventData eventData, BaseCardSlug slug) {
			if (!XDebug.Verify(slug != null)) {
				return;
			}

			slug.Focus();
		}

		public void OnPointerExit(EventSystems.PointerEventData eventData, BaseCardSlug slug) {
			if (!XDebug.Verify(slug != null)) {
				return;
			}

			// The slug keeps its focus while a card zoom is showing or while it is the zoomed
			// slug.
			if (ModalStates.Instance.IsActive(ModalState.CardZoom) || zoomedSlug == slug) {
				return;
			}

			slug.Unfocus();
		}

		public void OnPointerClick(EventSystems.PointerEventData eventData, BaseCardSlug slug) {
			if (!XDebug.Verify(slug != null && slug.Card != null)) {
				return;
			}

			// A second left click on the same slug within the double-press time zooms it, but only
			// when no zoom is already active.
			if (eventData.button == EventSystems.PointerEventData.InputButton.Left) {
				if (!ModalStates.Instance.IsActive(ModalState.CardZoom)
					&& zoomedSlug == null
					&& Time.time < lastClickTime + InputNormalizer.DoublePressTimeSensitivity
					&& lastClickSlug == slug) {

					Zoom(slug);
					ClearDoubleClick();
				}

				lastClickTime = Time.time;
				lastClickSlug = slug;
			}
		}

		private void Zoom(BaseCardSlug slug) {
			var card = slug.Card;
			var editorCard = card as EditorCard;

			if (!XDebug.Verify(card != null && zoomedSlug == null)) {
				return;
			}

			var zoomTarget = card.IsPathCard ? ZoomTarget : ZoomTarget;

			// The card is reset to its slug-local origin and shown before zooming.
			card.transform.localPosition = Vector3.zero;
			card.SetGameObjectActive(true);

			// Paired with EnableScrolling in unzoom.
			DisableScrolling();

			// zoomedSlug is set before the zoom starts, so the pointer leaving the slug does not
			// unfocus it.
			zoomedSlug = slug;
			// unzoom is registered as the callback for the CardZoom modal state.
			ModalStates.Instance.Set(ModalState.CardZoom, card, () => unzoom(slug));

			if (editorCard != null) {
				editorCard.HideCount();
			}

			slug.Zoom(zoomTarget, null, GameDatabase.Instance.uiData.EditorZoomSpeed, (z, b) => {
			});
		}


		
		private void unzoom(BaseCardSlug slug) {
			if (slug == null) {
				return;
			}

			// Clears zoomedSlug so a later double-click can zoom again.
			zoomedSlug = null;
			slug.Unzoom();

			var editorCard = slug.Card as EditorCard;
			if (editorCard != null) {
				editorCard.HideCount();
			}

			EnableScrolling();
		}




		private void Unzoom() {
			ModalStates.Instance.Clear(ModalState.CardZoom);
		}

		private void ClearDoubleClick() {
			// Negative infinity makes any later click fall outside the double-press time.
			lastClickTime = float.NegativeInfinity;
			lastClickSlug = null;
		}

		public void StopMovement() {
			ScrollRect.StopMovement();
		}

		public void DisableScrolling() {
			// Only the first disable stops the motion and turns the ScrollRect off; nested calls
			// only raise the count.
			if (scrollingDisabled == 0) {
				StopMovement();
				this.ScrollRect.enabled = false;
			}
			scrollingDisabled++;
		}

		public void EnableScrolling() {
			// The count is not lowered below zero; scrolling comes back only when every disable
			// has been matched.
			if (XDebug.Verify(scrollingDisabled > 0)) {
				scrollingDisabled--;
			}
			if (scrollingDisabled == 0) {
				this.ScrollRect.enabled = true;
			}
		}

	} // End class DraftPicksContainer
} // End namespace BrisaTec.Ccg
