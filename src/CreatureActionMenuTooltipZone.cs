/*
 * Relays Unity pointer enter, exit and click events on this object to serialized UnityEvents that
 * can be wired in the inspector.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg{
	public class CreatureActionMenuTooltipZone : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler{

		[System.Serializable]
		public class PointerEvent : UnityEngine.Events.UnityEvent<PointerEventData>{
		}

		public PointerEvent OnPointerEnterEvent;
		public PointerEvent OnPointerExitEvent;
		public PointerEvent OnPointerClickEvent;

		public void OnPointerEnter(PointerEventData eventData){
			if(OnPointerEnterEvent != null) OnPointerEnterEvent.Invoke(eventData);
		}
		public void OnPointerExit(PointerEventData eventData){
			// Exit events are dropped while the game is not valid; enter and click are always
			// forwarded.
			if(!GameController.IsGameValid) return;
			if(OnPointerExitEvent != null) OnPointerExitEvent.Invoke(eventData);
		}
		public void OnPointerClick(PointerEventData eventData){
			if(OnPointerClickEvent != null) OnPointerClickEvent.Invoke(eventData);
		}
	}
}
