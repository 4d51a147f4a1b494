using UnityEngine;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Fades the material colour alpha of a mesh renderer.
	/// </summary>
	public class LerpToggleMesh : LerpToggle {
		public MeshRenderer MeshRenderer;

		protected override void UpdateAffected() {
			if (MeshRenderer == null)
				MeshRenderer = GetComponent<MeshRenderer>();
			if (MeshRenderer == null || MeshRenderer.sharedMaterial == null)
				return;
			Color color = MeshRenderer.material.color;
			color.a = Alpha;
			MeshRenderer.material.color = color;
		}
	}
}
