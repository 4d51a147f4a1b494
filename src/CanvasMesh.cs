using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Draws the mesh of its MeshFilter as a UI graphic; Reset picks up a changed mesh.
	/// </summary>
	[RequireComponent(typeof(MeshFilter))]
	public class CanvasMesh : MaskableGraphic {
		public void Reset() {
			SetVerticesDirty();
		}

		protected override void OnPopulateMesh(VertexHelper vh) {
			vh.Clear();
			MeshFilter filter = GetComponent<MeshFilter>();
			Mesh mesh = filter != null ? filter.sharedMesh : null;
			if (mesh == null)
				return;
			Vector3[] vertices = mesh.vertices;
			Vector2[] uv = mesh.uv;
			int[] triangles = mesh.triangles;
			for (int i = 0; i < vertices.Length; ++i)
				vh.AddVert(vertices[i], color, i < uv.Length ? uv[i] : Vector2.zero);
			for (int i = 0; i + 2 < triangles.Length; i += 3)
				vh.AddTriangle(triangles[i], triangles[i + 1], triangles[i + 2]);
		}
	}
}
