/*
 * Passes the EventSystem's drop, pointer-enter and pointer-exit calls on to UnityEvents set in the
 * inspector, so other objects can react to a card dropped here without code in this component.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace BrisaTec.Ccg {

/// A component to place on UI elements that should act as drop targets for drags
public class DropTarget : MonoBehaviour, IDropHandler, IEventSystemHandler, IPointerEnterHandler, IPointerExitHandler {

	[Serializable]
	public class PointerEvent : UnityEvent<PointerEventData> { }

	public PointerEvent OnDropEvent;
	public PointerEvent OnPointerEnterEvent;
	public PointerEvent OnPointerExitEvent;

	public void OnDrop(PointerEventData eventData) {
		// The null checks cover events never assigned, as when the component is added from code.
		if (OnDropEvent != null) {
			OnDropEvent.Invoke(eventData);
		}
	}

	public void OnPointerEnter(PointerEventData eventData) {
		if (OnPointerEnterEvent != null) {
			OnPointerEnterEvent.Invoke(eventData);
		}
	}

	public void OnPointerExit(PointerEventData eventData) {
		if (OnPointerExitEvent != null) {
			OnPointerExitEvent.Invoke(eventData);
		}
	}

}

}
