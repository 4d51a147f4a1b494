using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Fx element that broadcast Activate / Deactivate events. Used to coordinate external objects in
	/// a timely manner. Does nothing on its own. Can be used by Animation/Particle events to executed
	/// desired effects in a given time.
	/// </summary>
	public class ActivatorFx : FxNode {
		[Tooltip("Event to fire on activation")]
		public UnityEvent ActivateEvent;
		[Tooltip("Event to fire on deactivation")]
		public UnityEvent DeactivateEvent;

		protected override void OnStartFx() {
			if( ActivateEvent != null ) {
				ActivateEvent.Invoke();
			}
		}

		protected override bool OnStopFx(bool hardStop) {
			if( DeactivateEvent != null ) {
				DeactivateEvent.Invoke();
			}
			// Returns true at once, since this node has no stop animation of its own to wait for.
			return true;
		}
	}
}
