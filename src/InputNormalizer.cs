using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Evens out input across platforms: click timings, alternate buttons, and scroll wheel
	/// speed, which differs by platform.
	/// </summary>
	public class InputNormalizer {
		public const float DoublePressTimeSensitivity = 0.3f;
		public const float LongPressSeconds = 0.5f;

		// Scroll rect sensitivity per unit of the multiplier
		const float BaseScrollSensitivity = 20f;

		static float platformScrollScale = 1f;

		/// <summary>
		/// Made once at start-up; reads the platform's wheel scale.
		/// </summary>
		public InputNormalizer() {
			platformScrollScale = Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor ? 0.25f : 1f;
		}

		public static void Normalize(ScrollRect scrollRect, float multiplier = 1f) {
			if (scrollRect != null)
				scrollRect.scrollSensitivity = BaseScrollSensitivity * multiplier * platformScrollScale;
		}

		/// <summary>
		/// Normalizes every scroll rect in the scene.
		/// </summary>
		public static void Normalize() {
			foreach (ScrollRect scrollRect in Object.FindObjectsOfType<ScrollRect>())
				Normalize(scrollRect, 1f);
		}

		// The button that opens a context menu
		public static bool IsContextButtonClicked(PointerEventData eventData) {
			return eventData != null && eventData.button == PointerEventData.InputButton.Right;
		}

		// The right button, or also the middle one when asked
		public static bool IsAltMouseButtonClicked(PointerEventData eventData, bool includeMiddle = false) {
			if (eventData == null)
				return false;
			return eventData.button == PointerEventData.InputButton.Right
				|| (includeMiddle && eventData.button == PointerEventData.InputButton.Middle);
		}
	}

	public static class InputNormalizerExtensions {
		public static void Normalize(this ScrollRect scrollRect, float multiplier = 1f) {
			InputNormalizer.Normalize(scrollRect, multiplier);
		}

		// The scroll rect of the dropdown's list
		public static void Normalize(this Dropdown dropdown) {
			if (dropdown != null && dropdown.template != null)
				InputNormalizer.Normalize(dropdown.template.GetComponentInChildren<ScrollRect>(true));
		}
	}
}
