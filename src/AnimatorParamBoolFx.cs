using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
	/// <summary> Class that sets a boolean in the animator at various time points </summary>
	public class AnimatorParamBoolFx : AnimatorParamBaseFx
	{
		public bool SetOnStart = true;
		public bool SetOnStartValue = true;

		public bool SetOnStop = true;
		public bool SetOnStopValue;

		/// <summary>
		/// The base call must run first, because it fills in the animator used below.
		/// </summary>
		protected override void OnStartFx()
		{
			base.OnStartFx();

			if (animator != null && this.SetOnStart)
			{
				animator.SetBool(this.animatorParamHash, this.SetOnStartValue);
			}
		}

		/// <summary>
		/// Runs on both soft and hard stops; hardStop is ignored.
		/// </summary>
		protected override bool OnStopFx(bool hardStop)
		{
			if (animator != null && this.SetOnStop)
			{
				animator.SetBool(this.animatorParamHash, this.SetOnStopValue);
			}
			return true;
		}
	}
}
