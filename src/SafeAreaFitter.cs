using UnityEngine;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Fits its rect to the screen's safe area (clear of notches and rounded corners), shrunk
	/// further by Margin in canvas units.
	/// </summary>
	[RequireComponent(typeof(RectTransform))]
	public class SafeAreaFitter : MonoBehaviour {
		[SerializeField]
		Margin margin;

		Rect appliedSafeArea;
		Vector2Int appliedScreen;

		public Margin Margin {
			get { return margin; }
		}

		public RectTransform SafeRect {
			get { return (RectTransform)transform; }
		}

		public void SetMargin(Margin value) {
			margin = value;
			apply();
		}

		/// <summary>
		/// How far the safe area lies inside each screen edge, in the canvas's units.
		/// </summary>
		public static Margin GetOffsetsInCanvasCoordinates(Canvas canvas) {
			float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
			Rect safe = Screen.safeArea;
			return new Margin(
				safe.xMin / scale,
				(Screen.width - safe.xMax) / scale,
				(Screen.height - safe.yMax) / scale,
				safe.yMin / scale);
		}

		void OnEnable() {
			apply();
		}

		void Update() {
			if (Screen.safeArea != appliedSafeArea || Screen.width != appliedScreen.x || Screen.height != appliedScreen.y)
				apply();
		}

		void apply() {
			appliedSafeArea = Screen.safeArea;
			appliedScreen = new Vector2Int(Screen.width, Screen.height);
			if (Screen.width <= 0 || Screen.height <= 0)
				return;
			Canvas canvas = GetComponentInParent<Canvas>();
			Margin offsets = GetOffsetsInCanvasCoordinates(canvas);
			RectTransform rt = SafeRect;
			rt.anchorMin = Vector2.zero;
			rt.anchorMax = Vector2.one;
			rt.offsetMin = new Vector2(offsets.Left + margin.Left, offsets.Bottom + margin.Bottom);
			rt.offsetMax = new Vector2(-(offsets.Right + margin.Right), -(offsets.Top + margin.Top));
		}
	}
}
