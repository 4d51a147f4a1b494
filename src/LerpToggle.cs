using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Fades the alpha of what sits on its own GameObject (a CanvasGroup, else a UI graphic, a
	/// sprite, a typogenic text or a mesh material) between AlphaOff and AlphaOn. The LerpToggle*
	/// subclasses fade one kind of thing each.
	/// </summary>
	public class LerpToggle : LerpToggleBase {
		public float AlphaOn = 1f;
		public float AlphaOff = 0f;

		CanvasGroup canvasGroup;
		Graphic graphic;
		SpriteRenderer spriteRenderer;
		TypogenicText typogenicText;
		Renderer meshRenderer;
		bool cached;

		/// <summary>
		/// Null-safe: with doLerp the toggle lerps to activeOnLerp, otherwise it snaps there.
		/// </summary>
		public static bool TryEnable(LerpToggleBase lerpToggle, bool activeOnLerp, bool doLerp) {
			if (lerpToggle == null)
				return false;
			if (doLerp)
				lerpToggle.IsOn = activeOnLerp;
			else
				lerpToggle.SnapTo(activeOnLerp ? 1f : 0f);
			return true;
		}

		// The alpha for the current proportion
		protected float Alpha {
			get { return Mathf.Lerp(AlphaOff, AlphaOn, conversionProportion); }
		}

		// The first of these on the object is faded.
		protected override void UpdateAffected() {
			if (!cached) {
				cached = true;
				canvasGroup = GetComponent<CanvasGroup>();
				graphic = GetComponent<Graphic>();
				spriteRenderer = GetComponent<SpriteRenderer>();
				typogenicText = GetComponent<TypogenicText>();
				meshRenderer = GetComponent<Renderer>();
			}
			float alpha = Alpha;
			if (canvasGroup != null)
				canvasGroup.alpha = alpha;
			else if (graphic != null)
				graphic.color = withAlpha(graphic.color, alpha);
			else if (spriteRenderer != null)
				spriteRenderer.color = withAlpha(spriteRenderer.color, alpha);
			else if (typogenicText != null)
				LerpToggleTypogenic.SetAlpha(typogenicText, alpha);
			else if (meshRenderer != null && meshRenderer.sharedMaterial != null)
				meshRenderer.material.color = withAlpha(meshRenderer.material.color, alpha);
		}

		static Color withAlpha(Color color, float alpha) {
			color.a = alpha;
			return color;
		}
	}
}
