using UnityEngine;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Builds a nine-slice quad from (0, 0) to (Width, Height) into its MeshFilter: the corners keep
	/// their size (Border, showing UvBorder of the texture) and the edges and middle stretch.
	/// </summary>
	[RequireComponent(typeof(MeshFilter))]
	public class NineSliceMesh : MonoBehaviour {
		public float Width = 1f;
		public float Height = 1f;
		public float Border = 0.1f;
		[Range(0f, 0.5f)]
		public float UvBorder = 0.25f;

		public void CreateMesh() {
			MeshFilter filter = GetComponent<MeshFilter>();
			if (!XDebug.Verify(filter != null))
				return;
			if (filter.sharedMesh == null)
				filter.sharedMesh = new Mesh();
			Mesh mesh = filter.sharedMesh;
			mesh.Clear();

			float border = Mathf.Min(Border, Width * 0.5f, Height * 0.5f);
			float[] xs = { 0f, border, Width - border, Width };
			float[] ys = { 0f, border, Height - border, Height };
			float[] uvs = { 0f, UvBorder, 1f - UvBorder, 1f };

			var vertices = new Vector3[16];
			var uv = new Vector2[16];
			for (int y = 0; y < 4; ++y) {
				for (int x = 0; x < 4; ++x) {
					vertices[y * 4 + x] = new Vector3(xs[x], ys[y], 0f);
					uv[y * 4 + x] = new Vector2(uvs[x], uvs[y]);
				}
			}
			var triangles = new int[9 * 6];
			int t = 0;
			for (int y = 0; y < 3; ++y) {
				for (int x = 0; x < 3; ++x) {
					int i = y * 4 + x;
					triangles[t++] = i;
					triangles[t++] = i + 4;
					triangles[t++] = i + 5;
					triangles[t++] = i;
					triangles[t++] = i + 5;
					triangles[t++] = i + 1;
				}
			}
			mesh.vertices = vertices;
			mesh.uv = uv;
			mesh.triangles = triangles;
			mesh.RecalculateBounds();
		}
	}
}
