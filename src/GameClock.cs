/*
 * Shows the local time in ClockText and refreshes it once per minute by waiting until the next
 * whole minute, instead of updating every frame.
 */
using BrisaTec;
using BrisaTec.Util;

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class GameClock : MonoBehaviour
	{
		public Text ClockText;

		public void Start()
		{
			StartCoroutine(updateClock());
		}

		System.Collections.IEnumerator updateClock()
		{
			// If ClockText is null at Start, the coroutine ends at once and is never retried.
			if (ClockText != null)
			{
				while (true)
				{
					ClockText.text = XTime.ShortLocalTimeString;
					DateTime now = DateTime.Now;
					DateTime targetTime = now.AddMinutes(1);
					// For 10:15:42.300, adding a minute and removing the seconds and milliseconds
					// gives 10:16:00.000, which is a 17.7 s wait.
					targetTime = targetTime.AddSeconds(-targetTime.Second);
					targetTime = targetTime.AddMilliseconds(-targetTime.Millisecond);
					// Real-time waiting keeps the clock ticking while time scale is changed or
					// zero.
					yield return new WaitForSecondsRealtime((float)(targetTime - now).TotalSeconds);
				}
			}
		}
	}
}
