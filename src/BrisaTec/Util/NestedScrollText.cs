using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Util {
	/// <summary>
	/// A Text inside a scroll view that answers pointer enter, exit and click, while drags and the
	/// wheel still reach the scroll view around it.
	/// </summary>
	public class NestedScrollText : Text, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler,
		IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler {
		public Action<PointerEventData> onPointerEnter;
		public Action<PointerEventData> onPointerExit;
		public Action<PointerEventData> onPointerClick;

		ScrollRect parentScroll {
			get { return transform.parent != null ? transform.parent.GetComponentInParent<ScrollRect>() : null; }
		}

		public void OnPointerEnter(PointerEventData eventData) {
			onPointerEnter?.Invoke(eventData);
		}

		public void OnPointerExit(PointerEventData eventData) {
			onPointerExit?.Invoke(eventData);
		}

		public void OnPointerClick(PointerEventData eventData) {
			onPointerClick?.Invoke(eventData);
		}

		public void OnBeginDrag(PointerEventData eventData) {
			parentScroll?.OnBeginDrag(eventData);
		}

		public void OnDrag(PointerEventData eventData) {
			parentScroll?.OnDrag(eventData);
		}

		public void OnEndDrag(PointerEventData eventData) {
			parentScroll?.OnEndDrag(eventData);
		}

		public void OnScroll(PointerEventData eventData) {
			parentScroll?.OnScroll(eventData);
		}
	}
}
