using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

/// <summary>
/// Renders one object, seen square on from the front, into a texture that a flat imposter can
/// show in its place. It uses the camera it sits on.
/// </summary>
[RequireComponent(typeof(Camera))]
public class ImposterRenderer : SceneSingleton<ImposterRenderer> {
	// Distance of the camera in front of the object
	public float Distance = 10f;

	// The camera draws only when asked to.
	public override bool Awake() {
		if (!base.Awake())
			return false;
		GetComponent<Camera>().enabled = false;
		return true;
	}

	/// <summary>
	/// size is the world area captured (x by y). A layer mask other than -1 draws only that layer:
	/// the object is moved onto it for the capture.
	/// </summary>
	public Texture2D Render(GameObject go, Vector3 forward, Vector3 up, Vector3 size, int width, int height, int layer = -1) {
		Camera camera = GetComponent<Camera>();
		if (!XDebug.Verify(go != null && camera != null && width > 0 && height > 0))
			return null;

		int layerIndex = -1;
		if (layer != -1) {
			for (int i = 0; i < 32; ++i) {
				if ((layer & (1 << i)) != 0) {
					layerIndex = i;
					break;
				}
			}
		}
		Transform[] parts = go.GetComponentsInChildren<Transform>(true);
		int[] oldLayers = new int[parts.Length];
		for (int i = 0; i < parts.Length; ++i) {
			oldLayers[i] = parts[i].gameObject.layer;
			if (layerIndex >= 0)
				parts[i].gameObject.layer = layerIndex;
		}

		camera.transform.position = go.transform.position - forward * Distance;
		camera.transform.rotation = Quaternion.LookRotation(forward, up);
		camera.orthographic = true;
		camera.orthographicSize = size.y * 0.5f;
		camera.aspect = size.y > 0f ? size.x / size.y : 1f;
		if (layer != -1)
			camera.cullingMask = layer;

		RenderTexture target = RenderTexture.GetTemporary(width, height, 24);
		RenderTexture previous = RenderTexture.active;
		camera.targetTexture = target;
		camera.Render();
		RenderTexture.active = target;
		Texture2D texture = new Texture2D(width, height, TextureFormat.ARGB32, false);
		texture.ReadPixels(new Rect(0, 0, width, height), 0, 0);
		texture.Apply();
		RenderTexture.active = previous;
		camera.targetTexture = null;
		RenderTexture.ReleaseTemporary(target);

		for (int i = 0; i < parts.Length; ++i)
			parts[i].gameObject.layer = oldLayers[i];
		return texture;
	}
}
