/*
 * Fires or clears the animator trigger named by AnimatorParam at two moments: once after the base
 * class finds the animator on start, and once on stop, with a separate action for each.
 */
using UnityEngine;
using System;
using BrisaTec;

namespace BrisaTec.Ccg
{
	/// <summary> Class that sets a trigger in the animator at begin/end time </summary>
	public class AnimatorParamTriggerFx : AnimatorParamBaseFx
	{
		public enum Action
		{
			NoAction,
			Set,			//animator.SetTrigger()
			Reset			//animator.ResetTrigger();
		}

		public Action StartAction = Action.Set;
		public Action StopAction;

		protected override void OnStartFx()
		{
			base.OnStartFx();
			this.doAction(this.StartAction);
		}

		protected override bool OnStopFx(bool hardStop)
		{
			// Returns true, so stopping completes at once and nothing waits on the animator.
			this.doAction(this.StopAction);
			return true;
		}

		private void doAction(Action action)
		{
			// With no animator found, both actions quietly do nothing.
			if (animator != null)
			{
				switch (action)
				{
				case Action.NoAction:
					break;

				case Action.Set:
					animator.SetTrigger(this.AnimatorParam);
					break;

				case Action.Reset:
					animator.ResetTrigger(this.AnimatorParam);
					break;

				default:
					XDebug.LogWarning("Unhandled action: {0} in {1}", action, this);
					break;
				}
			}
		}
	}
}
