using UnityEngine;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Fades the colour of a typogenic text, scaled by its alpha at Initialize.
	/// </summary>
	public class LerpToggleTypogenic : LerpToggle {
		public TypogenicText TypogenicText;

		float baseAlpha = 1f;
		bool initialized;

		public void Initialize() {
			if (TypogenicText == null)
				TypogenicText = GetComponent<TypogenicText>();
			if (TypogenicText != null)
				baseAlpha = TypogenicText.ColorTopLeft.a;
			initialized = true;
		}

		protected override void UpdateAffected() {
			if (!initialized)
				Initialize();
			if (TypogenicText != null)
				SetAlpha(TypogenicText, baseAlpha * Alpha);
		}

		public static void SetAlpha(TypogenicText text, float alpha) {
			Color c = text.ColorTopLeft;
			c.a = alpha;
			text.SetColor(c);
		}
	}
}
