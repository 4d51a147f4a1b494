using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Shows a text tooltip while the pointer is over the object: the localized MouseOverString,
	/// or what PopulateValues puts in it.
	/// </summary>
	public class MouseOver : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
		public string MouseOverString;
		public Vector3 Bias;

		public Action<UITooltip> PopulateValues;

		public void OnPointerEnter(PointerEventData eventData) {
			if (PopulateValues == null && string.IsNullOrEmpty(MouseOverString))
				return;
			TooltipManager<UITooltip>.ShowTooltip(gameObject, Bias, tooltip => {
				if (PopulateValues != null) {
					PopulateValues(tooltip);
					return true;
				}
				return tooltip.SetValues(Localization.Get(MouseOverString), TextAnchor.MiddleCenter);
			});
		}

		public void OnPointerExit(PointerEventData eventData) {
			TooltipManager<UITooltip>.HideTooltip(gameObject);
		}

		void OnDisable() {
			TooltipManager<UITooltip>.HideTooltip(gameObject);
		}
	}
}
