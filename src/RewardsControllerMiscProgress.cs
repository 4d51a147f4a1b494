/*
 * Drives a titled progress panel through an Animator. Show cancels any pending hide, clamps and
 * stores the range, primes the bar and starts a fill coroutine. That coroutine waits, fires
 * "ProgressStart", interpolates linearly and ends with a full or a partial stop trigger. Hide
 * stops the fill, snaps the bar to the stored end, fires "Hide" and deactivates the object after
 * HideDelay.
 */
using BrisaTec.Util;
using System.Collections.Generic;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class RewardsControllerMiscProgress : MonoBehaviour
	{
		public ProgressBar ProgressBar;
		public Animator Animator;
		public TextMeshProUGUI TitleText;
		public float ProgressBarFillDelay = 1.0f;
		public float ProgressBarFillTime = 2.0f;
		public float HideDelay = 1.0f;
		
		private Coroutine progressBarFillCoroutine;
		private Coroutine hideCoroutine;
		private int progressStart;
		/// <summary>
		/// Kept so Hide can snap the bar to its final value when it interrupts the fill.
		/// </summary>
		private int progressEnd;

		public void Show(string titleText, int progressStart, int progressEnd, int progressMax)
		{
			UITextUtility.VerifySetText(TitleText, titleText);

			// Stopping the pending hide keeps a Show that quickly follows Hide from being switched
			// off by the older hide routine.
			MonoBehaviourUtil.SafeStopCoroutine(this, ref hideCoroutine);
			gameObject.SetActive(true);

			if (XDebug.Verify(ProgressBar != null))
			{
				this.progressStart = progressStart = XMath.Clamp(progressStart, 0, progressMax);
				this.progressEnd = progressEnd = XMath.Clamp(progressEnd, 0, progressMax);

				ProgressBar.MaximumValue = progressMax;
				ProgressBar.CurrentValue = progressStart;

				MonoBehaviourUtil.SafeStartSingleCoroutine(
					this, ref progressBarFillCoroutine, progressBarUpdateRoutine(
						progressStart, 
						progressEnd, 
						ProgressBarFillTime));
			}
		}
		
		public void Hide()
		{
			MonoBehaviourUtil.SafeStopCoroutine(this, ref progressBarFillCoroutine);
			ProgressBar.CurrentValue = progressEnd;
			Animator.SetTrigger("Hide");

			MonoBehaviourUtil.SafeStartSingleCoroutine(
				this, ref hideCoroutine, hideRoutine());
		}

		#region routines

		private IEnumerator hideRoutine()
		{
			yield return new WaitForSeconds(HideDelay);
			this.gameObject.SetActive(false);
		}

		private IEnumerator progressBarUpdateRoutine(int progressStart, int progressEnd, float fillTime)
		{
			WaitForSeconds wait = new WaitForSeconds(ProgressBarFillDelay);
			yield return wait;
			Animator.SetTrigger("ProgressStart");
			
			if (fillTime > 0)
			{
				float startTime = Time.time;
				float endTime = startTime + fillTime;
				while (endTime > Time.time)
				{
					float diff = progressEnd - progressStart;
					float percent = (Time.time - startTime) / fillTime;
					ProgressBar.CurrentValue = (diff * percent) + progressStart;
					yield return null;
				}
			}

			ProgressBar.CurrentValue = progressEnd;

			// With a maximum of 10, an end of 10 picks the full stop trigger, while an end of 7
			// picks the plain one.
			if(ProgressBar.CurrentValue == ProgressBar.MaximumValue)
			{
				Animator.SetTrigger("ProgressStopFull");
			}
			else
			{
				Animator.SetTrigger("ProgressStop");
			}
		}

		#endregion
	}
}
