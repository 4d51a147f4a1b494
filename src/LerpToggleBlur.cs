using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Lerps the blur size of the material on its graphic or renderer, from 0 to BlurSize.
	/// </summary>
	public class LerpToggleBlur : LerpToggleBase {
		public float BlurSize = 2f;
		public string BlurProperty = "_Size";

		bool useGameDatabaseValues;

		/// <summary>
		/// Takes the blur time and size from the game database's UI data.
		/// </summary>
		public bool UseGameDatabaseValues {
			get { return useGameDatabaseValues; }
			set {
				useGameDatabaseValues = value;
				if (value && GameDatabase.IsInstantiated) {
					TransitionSec = GameDatabase.UiData.BlurTime;
					BlurSize = GameDatabase.UiData.BlurSize;
				}
			}
		}

		protected override void UpdateAffected() {
			Material material = null;
			Graphic graphic = GetComponent<Graphic>();
			if (graphic != null)
				material = graphic.material;
			else {
				Renderer renderer = GetComponent<Renderer>();
				if (renderer != null)
					material = renderer.material;
			}
			if (material != null)
				material.SetFloat(BlurProperty, BlurSize * conversionProportion);
		}
	}
}
