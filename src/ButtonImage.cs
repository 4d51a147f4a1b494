using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	/// <summary>
	/// A button's art whose glow (and additive glow) are shader values on its own material.
	/// </summary>
	public class ButtonImage : Image {
		static readonly int GlowID = Shader.PropertyToID("_Glow");
		static readonly int GlowAddID = Shader.PropertyToID("_GlowAdd");

		public float Glow;
		public float GlowAdd;

		Material instance;

		// Writes Glow and GlowAdd to the material
		public void ForceUpdate() {
			if (instance == null) {
				if (material == null)
					return;
				instance = new Material(material);
				material = instance;
			}
			instance.SetFloat(GlowID, Glow);
			instance.SetFloat(GlowAddID, GlowAdd);
		}
	}
}
