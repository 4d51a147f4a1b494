/*
 * Animates a daily mission's own progress bar from a start value to an end value, then plays the
 * mission's completion animation when asked to. Show clamps the values, primes the bar and starts
 * a coroutine that waits, interpolates linearly over the fill time and then snaps to the end. The
 * coroutine is stopped when the mission animates out.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class RewardsControllerDailyProgress : MonoBehaviour
	{
		public RectTransform DailyMissionContainer;
		public float ProgressBarFillDelay = 1.0f;
		public float ProgressBarFillTime = 1.0f;
		
		private DailyMission dailyMission;
		private ProgressBar progressBar;
		private bool isComplete;

		public void Show(DailyMission dailyMission, int progressStart, int progressEnd, int progressMax, bool isComplete)
		{
			gameObject.SetActive(true);
			this.dailyMission = dailyMission;
			this.isComplete = isComplete;

			if (XDebug.Verify(dailyMission != null))
			{
				progressBar = dailyMission.Progress;
			}

			if (XDebug.Verify(progressBar != null))
			{
				// Both ends are clamped into 0..progressMax, so a start of 12 with a maximum of 10
				// begins full.
				progressStart = XMath.Clamp(progressStart, 0, progressMax);
				progressEnd = XMath.Clamp(progressEnd, 0, progressMax);

				progressBar.MaximumValue = progressMax;
				progressBar.CurrentValue = progressStart;
				Coroutine progressBarFillCoroutine = StartCoroutine(progressBarUpdateRoutine(progressStart, progressEnd, ProgressBarFillTime));
				dailyMission.AnimatedOut += (sender, args) =>
				{
					MonoBehaviourUtil.SafeStopCoroutine(this, ref progressBarFillCoroutine);
				};
			}
		}
		
		private IEnumerator progressBarUpdateRoutine(int progressStart, int progressEnd, float fillTime)
		{
			WaitForSeconds wait = new WaitForSeconds(ProgressBarFillDelay);
			yield return wait;
			dailyMission.AnimateProgressBar();
			
			if (fillTime > 0)
			{
				float startTime = Time.time;
				float endTime = startTime + fillTime;
				while (endTime > Time.time)
				{
					float diff = progressEnd - progressStart;
					float percent = (Time.time - startTime) / fillTime;
					// With start 2, end 6 and a fill time of 1 s, half a second in gives 2 + 4 ×
					// 0.5 = 4.
					progressBar.CurrentValue = (diff * percent) + progressStart;
					yield return null;
				}
			}

			// Set exactly once the loop ends, since the last interpolated frame stops short of it.
			// A fill time of zero or less jumps straight here.
			progressBar.CurrentValue = progressEnd;
			if (isComplete) {
				dailyMission.AnimateComplete ();
			}
		}
	}

}
