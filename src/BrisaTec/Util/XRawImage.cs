/*
 * A RawImage that also writes each vertex's position within the pixel-adjusted rect into uv1,
 * scaled from 0 to 1 starting at the rect's lower-left corner, making that position available to a
 * shader.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Util {
	public class XRawImage : RawImage {
		protected XRawImage()
		{}

		protected override void OnPopulateMesh(VertexHelper vh) {
			base.OnPopulateMesh(vh);

			// and the uv1 is set to a per-vertex ratio
			var count = vh.currentVertCount;
			if (count > 0) {
				var rect = GetPixelAdjustedRect();
				UIVertex v = new UIVertex ();
				// Skipped for an empty rect to avoid dividing by zero. With rect x -50 and width
				// 100, a vertex at x 0 gets uv1.x 0.5.
				if (rect.width > 0 && rect.height > 0) {
					for (int i = 0; i < count; i++) {
						vh.PopulateUIVertex (ref v, i);
						v.uv1.x = (v.position.x - rect.x) / rect.width;
						v.uv1.y = (v.position.y - rect.y) / rect.height;
						vh.SetUIVertex (v, i);
					}
				}
			}
		}
	}
}
