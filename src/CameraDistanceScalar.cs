using UnityEngine;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Scales the object with its distance from the camera, so it keeps the size on screen it has
	/// at ReferenceDistance.
	/// </summary>
	public class CameraDistanceScalar : MonoBehaviour {
		public Camera Camera;
		public float ReferenceDistance = 10f;

		Vector3 baseScale;
		bool hasBaseScale;

		public void UpdateCameraPosition() {
			Camera camera = Camera != null ? Camera : Camera.main;
			if (camera == null || ReferenceDistance <= 0f)
				return;
			if (!hasBaseScale) {
				baseScale = transform.localScale;
				hasBaseScale = true;
			}
			float distance = Vector3.Dot(transform.position - camera.transform.position, camera.transform.forward);
			transform.localScale = baseScale * (Mathf.Abs(distance) / ReferenceDistance);
		}

		void LateUpdate() {
			UpdateCameraPosition();
		}
	}
}
