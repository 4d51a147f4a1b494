/*
 * Writes LerpToggle's current Alpha into a RawImage's colour and keeps its RGB. When no image is
 * assigned, one on the same object is looked up lazily.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Fades a RawImage's alpha.
	/// </summary>
	public class LerpToggleRawImage : LerpToggle {
		[SerializeField]
		RawImage graphic;

		public RawImage Graphic {
			get {
				if (graphic == null)
					graphic = GetComponent<RawImage>();
				return graphic;
			}
		}

		protected override void UpdateAffected() {
			if (Graphic == null)
				return;
			Color color = Graphic.color;
			color.a = Alpha;
			Graphic.color = color;
		}
	}
}
