using System;
using UnityEngine;

namespace BrisaTec.Ccg {
	public class LerpCompleteArgs : EventArgs {
		// Whether the toggle is on at the end of the lerp
		public bool IsOn { get; private set; }

		public LerpCompleteArgs(bool isOn) {
			IsOn = isOn;
		}
	}

	/// <summary>
	/// Moves a conversion proportion from 0 (off) to 1 (on) over TransitionSec and hands each new
	/// value to UpdateAffected. OnLerpComplete fires when a lerp reaches its target; SnapTo jumps
	/// there without raising it.
	/// </summary>
	public abstract class LerpToggleBase : MonoBehaviour {
		public float TransitionSec = 0.25f;

		[SerializeField]
		protected bool isOn;
		protected float conversionProportion;
		protected float targetConversion;
		bool lerping;
		bool initialized;

		public event EventHandler<LerpCompleteArgs> OnLerpComplete;

		public bool IsOn {
			get { return isOn; }
			set { LerpTo(value ? 1f : 0f); }
		}

		/// <summary>
		/// Setting it moves the current value only; a running lerp goes on from there.
		/// </summary>
		public float ConversionProportion {
			get { return conversionProportion; }
			set {
				initialize();
				conversionProportion = Mathf.Clamp01(value);
				lerping = conversionProportion != targetConversion;
				UpdateAffected();
			}
		}

		public float TargetConversion {
			get { return targetConversion; }
		}

		public bool IsLerping {
			get { return lerping; }
		}

		public bool IsLerpComplete {
			get { return !lerping; }
		}

		public void LerpTo(float target) {
			initialize();
			targetConversion = Mathf.Clamp01(target);
			isOn = targetConversion > 0f;
			lerping = conversionProportion != targetConversion;
		}

		public void SnapTo(float target) {
			initialize();
			targetConversion = Mathf.Clamp01(target);
			isOn = targetConversion > 0f;
			conversionProportion = targetConversion;
			lerping = false;
			UpdateAffected();
		}

		// Ends a running lerp at its target at once
		public void Snap() {
			SnapTo(targetConversion);
		}

		/// <summary>
		/// The handler stays subscribed; when no lerp is needed it is called at once.
		/// </summary>
		public void SetIsOnWithComplete(bool value, EventHandler<LerpCompleteArgs> onComplete = null) {
			if (onComplete != null)
				OnLerpComplete += onComplete;
			IsOn = value;
			if (!lerping)
				onComplete?.Invoke(this, new LerpCompleteArgs(isOn));
		}

		public void AddOnCompleteHandlerAndCallIfComplete(EventHandler<LerpCompleteArgs> onComplete) {
			OnLerpComplete += onComplete;
			if (!lerping)
				onComplete?.Invoke(this, new LerpCompleteArgs(isOn));
		}

		public void ClearOnLerpComplete() {
			OnLerpComplete = null;
		}

		protected abstract void UpdateAffected();

		// Until first used, the toggle rests at the serialized on/off state.
		void initialize() {
			if (initialized)
				return;
			initialized = true;
			conversionProportion = targetConversion = isOn ? 1f : 0f;
		}

		protected virtual void Update() {
			if (!initialized) {
				initialize();
				UpdateAffected();
			}
			if (!lerping)
				return;
			float step = TransitionSec > 0f ? Time.deltaTime / TransitionSec : 1f;
			conversionProportion = Mathf.MoveTowards(conversionProportion, targetConversion, step);
			UpdateAffected();
			if (conversionProportion == targetConversion) {
				lerping = false;
				OnLerpComplete?.Invoke(this, new LerpCompleteArgs(isOn));
			}
		}
	}
}
