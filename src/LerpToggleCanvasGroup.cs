using UnityEngine;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Fades a CanvasGroup; it takes input only while fully on.
	/// </summary>
	public class LerpToggleCanvasGroup : LerpToggleBase {
		public CanvasGroup CanvasGroup;

		protected override void UpdateAffected() {
			if (CanvasGroup == null)
				CanvasGroup = GetComponent<CanvasGroup>();
			if (CanvasGroup == null)
				return;
			CanvasGroup.alpha = conversionProportion;
			bool on = isOn && conversionProportion >= 1f;
			CanvasGroup.interactable = on;
			CanvasGroup.blocksRaycasts = on;
		}
	}
}
