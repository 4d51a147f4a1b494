using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Util {
	// Runs OnClick when the object is clicked
	public class XUIEventHandler : MonoBehaviour, IPointerClickHandler {
		public Action OnClick;

		public void OnPointerClick(PointerEventData eventData) {
			OnClick?.Invoke();
		}
	}
}
