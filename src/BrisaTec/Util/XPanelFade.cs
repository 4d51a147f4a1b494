/*
 * Animates a panel's alpha toward TargetAlpha by a deadline, with Update enabled only while a fade
 * is in progress. FadeTo sets the target and end time, and each frame writes Alpha through the
 * sibling XPanel, also switching the GameObject's active state. When the deadline passes it snaps
 * to the target, disables itself, runs the stored one-shot callback and then calls the panel's
 * OnFadeEnd.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace BrisaTec.Util {
	public class XPanelFade : MonoBehaviour
	{
		public float FadeTime = 0.3f;
		public float TargetAlpha { get; set; }
		/// <summary>
		/// A positive value is the fade deadline in Time.time seconds, and -1 marks idle.
		/// </summary>
		private float endTime = -1;
		private System.Action endAction;

		public bool Fading {
			get { return endTime > 0; }
		}

		public bool FadingIn {
			get { return Fading && TargetAlpha > Alpha; }
		}
		public bool FadingOut {
			get { return Fading && TargetAlpha < Alpha; }
		}

		public float Alpha {
			get {
				XPanel panel = GetComponent<XPanel>();
				if (panel != null)
					return panel.Alpha;
				else
					return gameObject.activeSelf ? 1f : 0f;
			}
			set {
				XPanel panel = GetComponent<XPanel>();
				if (panel != null)
					panel.Alpha = value;
				// Only an exact 0 with DisableOnFadeOut deactivates the object. Any other value
				// activates it.
				bool b = value == 0 ? !DisableOnFadeOut : true;
				gameObject.SetActive(b);
			}
		}
		public bool DisableOnFadeOut = true;

		public void Update() {
			if (Time.time < endTime) {
				// Each frame closes the share deltaTime/(remaining+deltaTime) of the gap, which
				// keeps the fade linear in time. With 0.2 s left after a 0.1 s frame, a third of
				// the gap is closed.
				float t = BrisaTec.Util.XMath.Clamp<float>(Time.deltaTime / (endTime - Time.time + Time.deltaTime), 0, 1);
				Alpha = BrisaTec.Util.XMath.Lerp(Alpha, TargetAlpha, t);
			} else {
				endTime = -1;
				enabled = false;
				Alpha = TargetAlpha;
				doEndAction();
				XPanel panel = GetComponent<XPanel>();
				if (panel != null)
					panel.OnFadeEnd();
			}
		}

		void doEndAction() {
			if (endAction != null) {
				// Cleared before invoking, so a callback that starts a new fade keeps its own new
				// callback.
				System.Action action = endAction;
				endAction = null;
				action();
			}
		}

		/// <summary>
		/// Returns true and snaps when alpha is already at the target, so no fade is started.
		/// </summary>
		public bool setTargetAlpha(float alpha) {
			if (BrisaTec.Util.XMath.Approximately(Alpha, alpha)) {
				Alpha = TargetAlpha = alpha;
				return true;
			}
			TargetAlpha = alpha;
			return false;
		}

		void fadeBegin(float animationTime) {
			endTime = Time.time + animationTime;
			enabled = true;

			XPanel panel = GetComponent<XPanel>();
			if (panel != null)
				panel.OnFadeBegin();
		}

		public bool FadeTo(float target, float expectedOrigin, float animationTime, System.Action endAction = null) {
			this.endAction = endAction;

			// don't if no panel
			XPanel panel = GetComponent<XPanel>();
			if (!BrisaTec.XDebug.Verify(panel != null)) {
				doEndAction();
				return true;
			}

			if (animationTime <= 0) {
				panel.OnFadeBegin();
				enabled = false;
				Alpha = target;
				doEndAction();
				panel.OnFadeEnd();
				return true;
			}

			// don't if we're already there
			if (setTargetAlpha(target)) {
				doEndAction();
				return true;
			}

			// Scales the duration to the part of the range still left, keeping the rate constant
			// when a fade reverses midway. Target 0, origin 1, current 0.5 and 0.3 s give 0.15 s.
			float desiredDelta = target - expectedOrigin;
			float actualDelta = target - panel.Alpha;
			if (!BrisaTec.Util.XMath.Approximately(desiredDelta, actualDelta)) {
				animationTime *= actualDelta / desiredDelta;
			}

			// start fading
			fadeBegin(animationTime);
			return false;
		}

		public bool FadeTo(float target, float velocity, System.Action endAction) {
			this.endAction = endAction;

			// don't if no panel
			if (!BrisaTec.XDebug.Verify(GetComponent<XPanel>() != null)) {
				doEndAction();
				return true;
			}

			// don't if we're already there
			if (setTargetAlpha(target) || !BrisaTec.XDebug.Verify(velocity > 0.01f)) {
				doEndAction();
				return true;
			}

			// Alpha 0.2 to 1 at velocity 2 takes 0.4 s. Velocities at or below 0.01 end
			// immediately above.
			float animationTime = Mathf.Abs(target - Alpha) / velocity;

			// start fading
			fadeBegin(animationTime);
			return false;
		}
	}
}
