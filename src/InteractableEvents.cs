/*
 * Groups serializable UnityEvent fields: three carry BaseEventData and four carry
 * PointerEventData. Each is created non-null, so listeners can be added or the event invoked
 * without a null check.
 */
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Events a proxy raises for its widget, set up in the inspector.
	/// </summary>
	[Serializable]
	public class InteractableEvents {
		/// <summary>
		/// These concrete subclasses exist because Unity serializes only non-generic UnityEvent
		/// types.
		/// </summary>
		[Serializable]
		public class BaseEvent : UnityEvent<BaseEventData> {
		}

		[Serializable]
		public class PointerEvent : UnityEvent<PointerEventData> {
		}

		public BaseEvent onSubmit = new BaseEvent();
		public BaseEvent onSelect = new BaseEvent();
		public BaseEvent onDeselect = new BaseEvent();
		public PointerEvent onClick = new PointerEvent();
		public PointerEvent onPointerEnter = new PointerEvent();
		public PointerEvent onPointerExit = new PointerEvent();
		public PointerEvent onPointerDown = new PointerEvent();
	}
}
