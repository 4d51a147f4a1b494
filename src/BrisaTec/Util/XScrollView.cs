using Moona;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Util {
	/// <summary>
	/// A panel that scrolls its ScrollRect from drags and the wheel anywhere on it, reports each
	/// scroll to onScroll and each click that is not the end of a drag to onClick, and can glide
	/// or snap to a normalized position.
	/// </summary>
	public class XScrollView : XPanel, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler, IPointerClickHandler {
		public ScrollRect ScrollRect;
		public MObject SelectSound;
		// Sets how fast ScrollTo glides: about two thirds of the way in this many seconds
		public float ScrollToTime = 0.15f;

		float scrollTarget = -1f;

		public bool HasStarted { get; private set; }
		public bool IsDragging { get; private set; }

		public RectTransform Content {
			get { return ScrollRect != null ? ScrollRect.content : null; }
		}

		public Vector2 Velocity {
			get { return ScrollRect != null ? ScrollRect.velocity : Vector2.zero; }
			set {
				if (ScrollRect != null)
					ScrollRect.velocity = value;
			}
		}

		public float horizontalNormalizedPosition {
			get { return ScrollRect != null ? ScrollRect.horizontalNormalizedPosition : 0f; }
			set {
				if (ScrollRect != null)
					ScrollRect.horizontalNormalizedPosition = value;
			}
		}

		protected override void Start() {
			base.Start();
			if (ScrollRect == null)
				ScrollRect = GetComponentInChildren<ScrollRect>(true);
			if (ScrollRect != null)
				ScrollRect.onValueChanged.AddListener(value => onScroll(value, false));
			HasStarted = true;
		}

		/// <summary>
		/// Returns false when there is nothing to scroll; subclasses place their content here.
		/// </summary>
		protected virtual bool onScroll(Vector2 scrollDelta, bool immediate) {
			return ScrollRect != null && Content != null;
		}

		public virtual void onClick(PointerEventData eventData) {
		}

		public virtual void Update() {
			if (scrollTarget < 0f || ScrollRect == null || IsDragging)
				return;
			ScrollRect.velocity = Vector2.zero;
			// Closes a share of the remaining distance each frame, so the glide slows as it arrives.
			float step = ScrollToTime > 0f ? Mathf.Clamp01(Time.deltaTime / ScrollToTime) : 1f;
			float position = Mathf.Lerp(horizontalNormalizedPosition, scrollTarget, step);
			if (Mathf.Abs(position - scrollTarget) < 0.0005f) {
				position = scrollTarget;
				scrollTarget = -1f;
			}
			horizontalNormalizedPosition = position;
		}

		/// <summary>
		/// Moves to a horizontal normalized position, at once or gliding there.
		/// </summary>
		public void ScrollTo(float normalizedPosition, bool immediate) {
			if (ScrollRect == null)
				return;
			if (immediate) {
				StopMovement();
				horizontalNormalizedPosition = normalizedPosition;
				onScroll(Vector2.zero, true);
			} else {
				scrollTarget = Mathf.Clamp01(normalizedPosition);
			}
		}

		/// <summary>
		/// Jumps to a normalized position; a negative coordinate leaves that axis where it is.
		/// </summary>
		public void SnapTo(Vector2 normalizedPosition) {
			if (ScrollRect == null)
				return;
			StopMovement();
			if (normalizedPosition.x >= 0f)
				ScrollRect.horizontalNormalizedPosition = normalizedPosition.x;
			if (normalizedPosition.y >= 0f)
				ScrollRect.verticalNormalizedPosition = normalizedPosition.y;
			onScroll(Vector2.zero, true);
		}

		public void StopMovement() {
			scrollTarget = -1f;
			if (ScrollRect != null)
				ScrollRect.StopMovement();
		}

		public virtual void OnInitializePotentialDrag(PointerEventData eventData) {
			if (ScrollRect != null)
				ScrollRect.OnInitializePotentialDrag(eventData);
		}

		public virtual void OnBeginDrag(PointerEventData eventData) {
			IsDragging = true;
			scrollTarget = -1f;
			if (ScrollRect != null)
				ScrollRect.OnBeginDrag(eventData);
		}

		public virtual void OnDrag(PointerEventData eventData) {
			if (ScrollRect != null)
				ScrollRect.OnDrag(eventData);
		}

		public virtual void OnEndDrag(PointerEventData eventData) {
			IsDragging = false;
			if (ScrollRect != null)
				ScrollRect.OnEndDrag(eventData);
		}

		public virtual void OnScroll(PointerEventData eventData) {
			if (ScrollRect != null)
				ScrollRect.OnScroll(eventData);
		}

		public void OnPointerClick(PointerEventData eventData) {
			if (!eventData.dragging)
				onClick(eventData);
		}
	}
}
