using UnityEngine;

namespace BrisaTec.Ccg {
	/// <summary>
	/// An arrow from a source to a destination, to the sticky target, or else to the pointer on the
	/// source's height. The arrow points along its z axis and is stretched along z to the length.
	/// </summary>
	public class TargetingArrowBase : MonoBehaviour {
		Transform source;
		Transform destination;
		Color tintColor = Color.white;

		public Transform StickyTarget { get; set; }
		// The arrow removes itself when it has no destination
		public bool DestroyIfNullTarget { get; set; }

		public Color TintColor {
			get { return tintColor; }
			set {
				tintColor = value;
				foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) {
					if (r.sharedMaterial != null)
						r.material.color = value;
				}
			}
		}

		public void Begin(Color color, Transform source, Transform destination = null) {
			this.source = source;
			this.destination = destination;
			TintColor = color;
			gameObject.SetActive(true);
			Update();
		}

		public void End() {
			source = null;
			destination = null;
			StickyTarget = null;
			gameObject.SetActive(false);
		}

		public void Update() {
			if (source == null)
				return;
			if (DestroyIfNullTarget && destination == null) {
				Destroy(gameObject);
				return;
			}
			Vector3 start = source.position;
			Vector3 end;
			Transform target = destination != null ? destination : StickyTarget;
			if (target != null)
				end = target.position;
			else if (!pointerPoint(start, out end))
				return;
			Vector3 delta = end - start;
			transform.position = start;
			if (delta.sqrMagnitude > 0f)
				transform.rotation = Quaternion.LookRotation(delta);
			Vector3 scale = transform.localScale;
			scale.z = delta.magnitude;
			transform.localScale = scale;
		}

		static bool pointerPoint(Vector3 start, out Vector3 point) {
			point = start;
			Camera camera = Camera.main;
			if (camera == null)
				return false;
			Ray ray = camera.ScreenPointToRay(Input.mousePosition);
			if (Mathf.Approximately(ray.direction.y, 0f))
				return false;
			float t = (start.y - ray.origin.y) / ray.direction.y;
			if (t < 0f)
				return false;
			point = ray.origin + ray.direction * t;
			return true;
		}
	}
}
