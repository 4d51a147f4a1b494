using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Lerps an Image's alpha between AlphaOff and AlphaOn when AlphaAffected is set.
	/// </summary>
	public class LerpToggleImage : LerpToggle {
		public Image Image;
		public bool AlphaAffected = true;

		/// <summary>
		/// Recomputes the proportion so the alpha shown now stays the same under the new end
		/// points; for example alpha 0.25 between 0 and 0.5 becomes proportion 0.5.
		/// </summary>
		public void AdjustConversionAfterEndpointChange(float oldOff, float oldOn, float newOff, float newOn) {
			float alpha = Mathf.Lerp(oldOff, oldOn, conversionProportion);
			ConversionProportion = Mathf.Approximately(newOn, newOff) ? (isOn ? 1f : 0f) : Mathf.InverseLerp(newOff, newOn, alpha);
		}

		protected override void UpdateAffected() {
			if (Image == null)
				Image = GetComponent<Image>();
			if (Image == null || !AlphaAffected)
				return;
			Color color = Image.color;
			color.a = Alpha;
			Image.color = color;
		}
	}
}
