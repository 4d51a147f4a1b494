/*
 * Moves the sibling XPanel's anchored position toward TargetPosition by a deadline, with the
 * component enabled only while a move runs. MoveTo sets the target and duration, Update steps each
 * frame and snaps at the end, and StopMovement ends the move and reports OnMoveEnd to the panel.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace BrisaTec.Util {
	public class XPanelMove : MonoBehaviour
	{
		public Vector2 TargetPosition { get; set; }
		/// <summary>
		/// Deadline in Time.time seconds; 0 means no move is running.
		/// </summary>
		float endTime;

		public Vector2 AnchoredPosition {
			get {
				XPanel panel = GetComponent<XPanel>();
				if (!BrisaTec.XDebug.Verify(panel != null))
					return Vector2.zero;
				return panel.AnchoredPosition;
			}
			set {
				XPanel panel = GetComponent<XPanel>();
				if (BrisaTec.XDebug.Verify(panel != null)) {
					panel.AnchoredPosition = value;
				}
			}
		}

		public void Update() {
			if (Time.time < endTime) {
				Vector2 diff = TargetPosition - AnchoredPosition;

				// Uses the same per-frame share as the fade: the remaining distance times
				// deltaTime/(remaining time + deltaTime), which gives a steady speed.
				float t = BrisaTec.Util.XMath.Clamp<float>(Time.deltaTime / (endTime - Time.time + Time.deltaTime), 0, 1);
				AnchoredPosition += diff * t;
			} else {
				AnchoredPosition = TargetPosition;
				StopMovement();
			}
		}

		public void StopMovement() {
			// The zero check keeps OnMoveEnd from firing twice when stopping an idle mover.
			if (endTime != 0) {
				endTime = 0;
				enabled = false;
				XPanel panel = GetComponent<XPanel>();
				if (panel != null)
					panel.OnMoveEnd();
			}
		}

		bool setTargetPosition(Vector2 target) {
			Vector2 displacement = target - AnchoredPosition;

			// don't if we're already there
			if (displacement.sqrMagnitude < 0.1f) {
				XPanel panel = GetComponent<XPanel>();
				if (panel != null)
					panel.OnMoveBegin();
				AnchoredPosition = target;
				TargetPosition = AnchoredPosition;
				if (panel != null)
					panel.OnMoveEnd();
				return true;
			}

			TargetPosition = target;
			return false;
		}

		void moveBegin(float animationTime) {
			endTime = Time.time + animationTime;
			enabled = true;

			XPanel panel = GetComponent<XPanel>();
			if (panel != null)
				panel.OnMoveBegin();
		}

		public bool MoveTo(Vector2 target, Vector2 expectedOrigin, float animationTime) {
			if (setTargetPosition(target))
				return true;

			// The duration shrinks with the distance left. Target (100,0), origin (0,0), current
			// (50,0) and 1 s give 0.5 s.
			float desiredMovement = (target - expectedOrigin).magnitude;
			float actualMovement = (target - AnchoredPosition).magnitude;
			if (!BrisaTec.Util.XMath.Approximately(desiredMovement, actualMovement)) {
				animationTime *= actualMovement / desiredMovement;
			}

			// start moving
			moveBegin(animationTime);
			return false;
		}


		public bool MoveTo(Vector2 target, float velocity) {
			// don't if we're already there
			if (setTargetPosition(target) || !BrisaTec.XDebug.Verify(velocity > 0.01f))
				return true;

			// The duration is distance divided by speed, so 300 units at 600 per second takes 0.5
			// s.
			float animationTime = (target - AnchoredPosition).magnitude / velocity;

			// start moving
			moveBegin(animationTime);
			return false;
		}
	}
}
