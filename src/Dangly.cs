/*
 * A spring pendulum that hangs from an anchor transform. Init names the object and places it one
 * rest length opposite the gravity normal. Each frame, Update reads its tuning from uiData, with
 * the lengths scaled by lengthScaler. It adds a nonlinear spring force and gravity to the
 * velocity, moves the object, and limits its height and its distance from the anchor. It then
 * applies drag and rotates the anchor toward the object. The object destroys itself once the
 * anchor is gone.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class Dangly : MonoBehaviour
	{
		public Transform Anchor;
		public Vector3 GravityNormal;
		
		private Vector3 velocity;
		private float lengthScaler;

		public void Init(Transform anchor, float lenscaler)
		{
			// The default gravity normal is this object's own up axis.
			Init(anchor, lenscaler, transform.up);
		}

		public void Init(Transform anchor, float lenscaler, Vector3 gravityNormal)
		{
			gameObject.name = string.Format("Dangly ({0})", anchor.gameObject.name);
			Anchor = anchor;
			GravityNormal = gravityNormal;

			lengthScaler = lenscaler;
			velocity = Vector3.zero;

			var DANGLY_LENGTH = GlobalSingleton<GameDatabase>.Instance.uiData.DanglyLength * lengthScaler;

			// For example, with DanglyLength 2 and lenscaler 0.5, the object starts 1 unit along
			// the negated gravity normal from the anchor.
			transform.position = anchor.transform.position + GravityNormal * -DANGLY_LENGTH;
		}

		private void Update()
		{
			if (Anchor == null || !Anchor.gameObject.ExistsInScene())
			{
				Destroy(gameObject);
				return;
			}
			// A zero frame time, as when the game is paused, leaves the position and velocity
			// unchanged.
			if (Mathf.Approximately(Time.deltaTime, 0))
				return;

			var DANGLY_SCALE = GlobalSingleton<GameDatabase>.Instance.uiData.DanglyScale;
			var DANGLY_MIN_LENGTH = GlobalSingleton<GameDatabase>.Instance.uiData.DanglyMinLength * lengthScaler;
			var DANGLY_LENGTH = GlobalSingleton<GameDatabase>.Instance.uiData.DanglyLength * lengthScaler;
			var DANGLY_MAX_LENGTH = GlobalSingleton<GameDatabase>.Instance.uiData.DanglyMaxLength * lengthScaler;
			var DANGLY_STIFFNESS = GlobalSingleton<GameDatabase>.Instance.uiData.DanglyStiffness;
			var DANGLY_TENSION = GlobalSingleton<GameDatabase>.Instance.uiData.DanglyTension;
			var DANGLY_GRAVITY = GlobalSingleton<GameDatabase>.Instance.uiData.DanglyGravity;
			var DANGLY_MASS = GlobalSingleton<GameDatabase>.Instance.uiData.DanglyMass;
			// The damping setting is clamped and then inverted, so 0.25 gives 0.75.
			var DANGLY_DAMPENING = 1.0f - (float)XMath.Clamp(GlobalSingleton<GameDatabase>.Instance.uiData.DanglyDampening, 0, 1);

			Vector3 diff = Anchor.transform.position - transform.position;
			float distance = diff.magnitude;

			float stiffness;
			// The force grows with the square of the error. Since diff points at the anchor,
			// stretching pulls the object in and compression pushes it out. For example, with
			// length 1 and distance 1.5, the stretch gives 0.25 times the tension.
			if (distance >= DANGLY_LENGTH)
			{
				stiffness = distance - DANGLY_LENGTH;
				stiffness = stiffness * stiffness * DANGLY_TENSION;
			}
			else
			{
				stiffness = DANGLY_LENGTH - distance;
				stiffness = -(stiffness * stiffness) * DANGLY_STIFFNESS;
			}

			// Velocity is a displacement per frame, and it is added to the position without a
			// further time factor.
			velocity += (diff * stiffness + GravityNormal * DANGLY_GRAVITY) * DANGLY_SCALE * Time.deltaTime;
			transform.position += velocity;

			// Don't let the object goo below the line established by the anchor
			Vector3 upDir = transform.rotation * Vector3.up;
			float dist = Vector3.Dot(transform.position, upDir);
			float anchorDist = Vector3.Dot(Anchor.position, upDir);
			// Along this object's up axis, the position is capped at two rest lengths under the
			// anchor. For example, with anchorDist 5, length 1 and dist 4, the object is moved
			// down by 1.
			if (dist > anchorDist - DANGLY_LENGTH * 2)
			{
				transform.position -= (upDir * (dist - (anchorDist - DANGLY_LENGTH * 2)));
			}

			diff = transform.position - Anchor.transform.position;
			if (diff.sqrMagnitude < DANGLY_MIN_LENGTH * DANGLY_MIN_LENGTH)
			{
				transform.position = Anchor.transform.position + diff.normalized * DANGLY_MIN_LENGTH;
			}
			else if (diff.sqrMagnitude > DANGLY_MAX_LENGTH * DANGLY_MAX_LENGTH)
			{
				transform.position = Anchor.transform.position + diff.normalized * DANGLY_MAX_LENGTH;
			}

			// Drag above 1 keeps only part of the excess. For example, drag 1.4 with a dampening
			// factor of 0.5 gives 1.2, which reverses the velocity slightly.
			float drag = DANGLY_MASS * DANGLY_SCALE * Time.deltaTime;
			if (drag > 1)
				drag = 1 + (drag - 1) * DANGLY_DAMPENING;

			velocity += velocity * -1f * drag;

			Vector3 lookat = transform.position - Anchor.transform.position;
			// Re-aiming is skipped within about 0.32 units of the anchor. It also waits until the
			// direction has turned by more than about 41 degrees from this object's forward.
			if (lookat.sqrMagnitude > 0.1f)
			{
				lookat.Normalize();

				if ((lookat - transform.rotation * Vector3.forward).sqrMagnitude > 0.5f)
				{
					Anchor.transform.rotation = Quaternion.LookRotation(lookat, transform.rotation * Vector3.forward);
				}
			}
		}
	}
}
