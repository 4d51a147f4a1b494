/*
 * Rebuilds the mesh on the attached MeshFilter as a filled area graph sized to the RectTransform.
 * Each sample becomes a column of two vertices, one on the bottom edge and one at the sample's
 * clamped height. Neighbouring columns are joined by two triangles. Any failed check returns
 * before the mesh is cleared, so bad input leaves the old mesh in place.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec {
public class Graph : MonoBehaviour {
  public void UpdateData(float[] data, float rangeMin, float rangeMax) {
    var rect = GetComponent<RectTransform>();
    if (!XDebug.Verify(rect != null))
      return;

    float rectW = rect.rect.width;
    float rectH = rect.rect.height;

    if (!XDebug.Verify(rangeMax >= rangeMin))
      return;

    if (!XDebug.Verify(data != null) || data.Length == 0)
      return;

    var filter = GetComponent<MeshFilter>();
    if (!XDebug.Verify(filter != null))
      return;

    if (filter.mesh == null) filter.mesh = new Mesh();
    var mesh = filter.mesh;
    mesh.Clear();

    // At least one segment is always built. For example, 3 samples give 2 segments, 6 vertices, 12
    // indices and segmentWidth 0.5.
    int segmentCount = XMath.Max(1, data.Length - 1);

    var verts = new Vector3[(segmentCount + 1) * 2];
    var uvs = new Vector2[(segmentCount + 1) * 2];
    var indices = new int[segmentCount * 6];

    float segmentWidth = 1.0f / segmentCount;
    // A zero-width range would divide by zero; using 1 instead maps every clamped sample to y = 0.
    float range = rangeMax > rangeMin ? rangeMax - rangeMin : 1f;

    for (int sample = 0; sample < data.Length; sample++) {
      float x = segmentWidth * sample;
      float y = ((XMath.Clamp(data[sample], rangeMin, rangeMax) - rangeMin) / range);

      // Even vertices sit on the bottom edge and odd ones at the sample's height. The 0..1 x is
      // scaled to the rect width and shifted by half the size, so the graph is centred on the
      // local origin.
      verts[sample * 2    ] = new Vector3(x * rectW - (rectW / 2f), (-rectH / 2f), -0.01f);
      verts[sample * 2 + 1] = new Vector3(x * rectW - (rectW / 2f), (y  * rectH) - (rectH / 2f), -0.01f);
      uvs  [sample * 2    ] = new Vector2(x, 0);
      uvs  [sample * 2 + 1] = new Vector2(x, y);
    }

    if (data.Length == 1) {

      // a single sample still needs a second column of vertices to close its one segment
      float _y = ((XMath.Clamp(data[0], rangeMin, rangeMax) - rangeMin) / range);

      verts[2] = new Vector3(1 * rectW - (rectW / 2f), (-rectH / 2f), -0.01f);
      verts[3] = new Vector3(1 * rectW - (rectW / 2f), (_y * rectH) - (rectH / 2f), -0.01f);
      uvs[2] = new Vector2(1, 0);
      uvs[3] = new Vector2(1, _y);
    }

    // Segment s joins column s to column s+1 with triangles (2s, 2s+1, 2s+3) and (2s+3, 2s+2, 2s).
    for (int segment = 0; segment < segmentCount; segment++) {
      indices[segment * 6] = (segment * 2);
      indices[segment * 6 + 1] = (segment * 2 + 1);
      indices[segment * 6 + 2] = (segment * 2 + 3);

      indices[segment * 6 + 3] = (segment * 2 + 3);
      indices[segment * 6 + 4] = (segment * 2 + 2);
      indices[segment * 6 + 5] = (segment * 2);
    }

    // The earlier Clear drops the old indices, and vertices are set before triangles, so triangles
    // never point past the vertex array.
    mesh.vertices = verts;
    mesh.uv = uvs;
    mesh.triangles = indices;
    mesh.RecalculateBounds();
  }
}
}
