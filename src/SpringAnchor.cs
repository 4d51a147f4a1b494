using System;
using UnityEngine;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Pulls Target toward Anchor like a damped spring, keeping it between MinDistance and
	/// MaxDistance of it; OnAtRest fires each time the target comes to rest on the anchor.
	/// </summary>
	public class SpringAnchor : MonoBehaviour {
		public Transform Anchor;
		public Transform Target;
		public float SpringConstant = 100f;
		public float Damping = 10f;
		// Closer than this and slower than it per second, the target is at rest
		public float MinDistance = 0.001f;
		public float MaxDistance = float.MaxValue;

		public event EventHandler OnAtRest;

		Vector3 velocity;
		bool atRest = true;

		public bool AtRest {
			get { return atRest; }
		}

		void Update() {
			if (Anchor == null || Target == null)
				return;
			float dt = Time.deltaTime;
			Vector3 offset = Target.position - Anchor.position;
			if (offset.magnitude > MaxDistance) {
				offset = offset.normalized * MaxDistance;
				Target.position = Anchor.position + offset;
			}
			if (offset.magnitude <= MinDistance && velocity.magnitude <= MinDistance) {
				velocity = Vector3.zero;
				Target.position = Anchor.position;
				if (!atRest) {
					atRest = true;
					OnAtRest?.Invoke(this, EventArgs.Empty);
				}
				return;
			}
			atRest = false;
			velocity += (-SpringConstant * offset - Damping * velocity) * dt;
			Target.position += velocity * dt;
		}
	}
}
