using System;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Util {
	/// <summary>
	/// A ScrollRect that tells its owner when a drag begins and ends.
	/// </summary>
	public class XScrollRect : ScrollRect {
		public Action<PointerEventData> OnBeginDragHandler;
		public Action<PointerEventData> OnEndDragHandler;

		public override void OnBeginDrag(PointerEventData eventData) {
			base.OnBeginDrag(eventData);
			OnBeginDragHandler?.Invoke(eventData);
		}

		public override void OnEndDrag(PointerEventData eventData) {
			base.OnEndDrag(eventData);
			OnEndDragHandler?.Invoke(eventData);
		}
	}
}
