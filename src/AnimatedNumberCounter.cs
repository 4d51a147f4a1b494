/*
 * Animates an integer label from its displayed value toward a target value in coroutine ticks.
 * Each tick's duration and interval come from the largest level whose MinimumValue fits the size
 * of the jump. DisableAnimation freezes the animation and hands out a token; only the latest token
 * re-enables it, and a timeout coroutine re-enables it regardless. The update coroutine and the
 * timeout share the doUpdateCoroutine slot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[Serializable]
	public class AnimatedNumberCounterLevel
	{
		public int MinimumValue;
		public float AnimationTime;
		public float AnimationUpdateInterval;
		public UISoundBank SoundFx;
	}
	
	public class AnimatedNumberCounter : MonoBehaviour
	{
		static float defaultDisableTimeoutSecs = 30;  // counter may be disabled during a reward claim that gets interrupted, so re-enable it after a timeout to avoid it staying stuck
		
		public Text Text;
		
		/// <summary>
		/// Initialize sorts these ascending by MinimumValue, and doUpdate relies on that order when
		/// choosing a level.
		/// </summary>
		public List<AnimatedNumberCounterLevel> Levels;

		bool initialized = false;
		bool animationEnabled = true;
		
		int targetValue;
		
		int displayValue;
		int disableToken;

		Coroutine doUpdateCoroutine;

		public bool IsAnimationEnabled()
		{
			return animationEnabled;
		}
		
		/// <summary>
		/// Bypasses the token scheme: it sets the flag directly and starts or stops the update
		/// coroutine. The timeout uses it to force re-enabling.
		/// </summary>
		public void ForceEnableAnimation(bool enable)
		{
			animationEnabled = enable;
			if (enable)
			{
				this.SafeStartSingleCoroutine(ref doUpdateCoroutine, doUpdate());
			}
			else
			{
				this.SafeStopCoroutine(ref doUpdateCoroutine);
			}
		}
		
		public int DisableAnimation(TimeSpan? timeout = null)
		{
			animationEnabled = false;
			
			string stackTrace = null;
			this.SafeStartSingleCoroutine(ref doUpdateCoroutine, disableAnimationTimeout(timeout, stackTrace));

			// Successive calls return 1, 2 and so on. After the second call, ReenableAnimation
			// with token 1 does nothing, while token 2 re-enables and resets the caller's token to
			// 0.
			return ++disableToken;
		}

		public void ReenableAnimation(ref int token)
		{
			if (token == disableToken)
			{
				token = 0;
				animationEnabled = true;
				this.SafeStartSingleCoroutine(ref doUpdateCoroutine, doUpdate());
			}
		}

		public int TargetValue
		{
			get { return targetValue; }
			set
			{
				targetValue = value;
				if (animationEnabled)
				{
					this.SafeStartSingleCoroutine(ref doUpdateCoroutine, doUpdate());
				}
			}
		}

		public int DisplayValue
		{
			get { return displayValue; }
			set
			{
				DisplayValueInternal = value;
				// While animation is disabled the shared slot holds the disable timeout, so leave it alone.
				if (!animationEnabled)
				{
					return;
				}
				if (DisplayValue == TargetValue)
				{
					this.SafeStopCoroutine(ref doUpdateCoroutine);
				}
				else
				{
					this.SafeStartSingleCoroutine(ref doUpdateCoroutine, doUpdate());
				}
			}
		}

		int DisplayValueInternal
		{
			get { return DisplayValue; }
			set
			{
				displayValue = value;
				UpdateDisplayText();
			}
		}

		void Start()
		{
			Initialize();
		}

		public void Initialize()
		{
			if (!initialized)
			{
				Levels.Sort(CompareAnimatedNumberCounterLevel);
				UpdateDisplayText();
				initialized = true;
			}
		}

		void UpdateDisplayText()
		{
			Text.text = string.Format("{0:n0}", displayValue);
		}
		
		int CompareAnimatedNumberCounterLevel(AnimatedNumberCounterLevel a, AnimatedNumberCounterLevel b)
		{
			return a.MinimumValue - b.MinimumValue;
		}

		/// <summary>
		/// True once DisplayValue has reached or passed TargetValue in the given direction. For
		/// direction 0 it is true only when the display is at or below the target.
		/// </summary>
		bool ExceedsTarget(int direction)
		{
			// if incrementing, don't go higher than target, vice versa
			
			if (direction <= 0)
			{
				return DisplayValue <= TargetValue;
			}
			
			return DisplayValue >= TargetValue;
		}

		public void DisplayTargetValue()
		{
			DisplayValue = TargetValue;
		}
		
		IEnumerator doUpdate()
		{
			var animationStartTime = Time.time;
			var initialDisplayValue = DisplayValue;
			var delta = TargetValue - initialDisplayValue;
			var deltaAbs = XMath.Abs(delta);
			var direction = Math.Sign(delta);
			
			if (Levels.Count > 0)
			{
				// Find the level with the specified criteria
				var level = Levels[0];
				// Because Levels is ascending, this ends on the largest MinimumValue not above the
				// jump. With minimums 0, 100 and 1000 and a jump of 250, the 100 level is used; if
				// none match, Levels[0] is kept.
				foreach (var lvl in Levels)
				{
					if (deltaAbs >= lvl.MinimumValue)
					{
						level = lvl;
					}
				}

				while (Time.time < (animationStartTime + level.AnimationTime) && (direction != 0) && !ExceedsTarget(direction))
				{
					var animationElapsed = Time.time - animationStartTime;
					var percent = animationElapsed / level.AnimationTime;

					var valueToDisplay = DisplayValueInternal;					
					valueToDisplay = (int)XMath.Round(XMath.Lerp(initialDisplayValue, initialDisplayValue + delta, percent), 1);
					if (direction > 0)
					{
						// Each tick moves at least one unit, so a lerp that rounds to the same
						// value still advances: going from 10 toward 20 with a lerp result of 10,
						// 11 is shown.
						DisplayValueInternal = XMath.Max(valueToDisplay, DisplayValueInternal + 1);
					}
					else
					{
						DisplayValueInternal = Math.Min(valueToDisplay, DisplayValueInternal - 1);
					}

					if (ExceedsTarget(direction))
					{
						break;
					}
					
					yield return new WaitForSeconds(level.AnimationUpdateInterval);
				}
			}
			
			// Whether time ran out, the loop broke or Levels is empty, the label always ends
			// exactly on the target.
			DisplayValueInternal = TargetValue;

			doUpdateCoroutine = null;
		}
		
		IEnumerator disableAnimationTimeout(TimeSpan? timeout = null, string stackTrace = null)
		{
			var timeoutSecs = timeout != null ? (float)timeout.Value.TotalSeconds : defaultDisableTimeoutSecs;
			yield return new WaitForSeconds(timeoutSecs);
			
			ForceEnableAnimation(true);
		}
	}
}
