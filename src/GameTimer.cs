/*
 * Counts a timer down once per frame. Each frame turns the Rotator's z angle from 360 to 0, drains
 * the Fill from 1 to 0 and shows the whole seconds left; at the end it invokes the callback given
 * to SetTimer. SetTimer turns the LerpToggle on and starts the countdown. CancelTimer turns the
 * toggle off, drops the callback and stops the coroutine, so the callback never fires.
 */
using System;
using System.Collections;
using BrisaTec;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BrisaTec.Ccg
{
    public class GameTimer : MonoBehaviour
    {
        public GameObject Rotator;
        public Image Fill;
        public LerpToggleBase LerpToggle;
        public TextMeshProUGUI Text;
        public Animator Animator;

        Coroutine timerUpdate;
        Action onTimerAction;

        IEnumerator updateTimer(float timer)
        {
            var timeStart = Time.time;
            var timeEnd = timeStart + timer;
            float t;
            while ( (t = Time.time) < timeEnd)
            {
                if (Rotator != null)
                {
                    Rotator.transform.localEulerAngles = new Vector3(Rotator.transform.localEulerAngles.x,
                                                                     Rotator.transform.localEulerAngles.y,
                                                                     XMath.LerpRef(360, 0, t, timeStart, timeEnd));
                }

                if (Fill != null)
                {
                    Fill.fillAmount = XMath.LerpRef(1, 0, t, timeStart, timeEnd);
                }

                if (Text != null)
                {
                    // Remaining seconds round to nearest and never go below zero: with a 10 second
                    // timer and 3.4 seconds elapsed, 6.6 shows as 7.
                    Text.text = Math.Max(0, Mathf.RoundToInt(timer - (t - timeStart))).ToString();
                }
                
                yield return null;
            }

            // Reached only after the full duration; a cancelled timer stops earlier and never gets
            // here.
            onTimerAction?.Invoke();
        }

        private void Awake()
        {
        }

        void Start()
        {
            if (XDebug.Verify(LerpToggle != null, new ParamGuard()))
            {
                // The toggle starts snapped to 0 until SetTimer turns it on.
                LerpToggle.SnapTo(0);
            }
        }

        public void SetTimer(float timerValue, Action action = null)
        {
            // A new SetTimer call replaces both the callback and any countdown that is still
            // running.
            onTimerAction = action;

            if (XDebug.Verify(LerpToggle != null, new ParamGuard()))
            {
                LerpToggle.IsOn = true;
            }
            this.SafeStartSingleCoroutine(ref timerUpdate, updateTimer(timerValue));
        }

        public void CancelTimer()
        {
            if (XDebug.Verify(LerpToggle != null, new ParamGuard()))
            {
                LerpToggle.IsOn = false;
            }

            onTimerAction = null;
            this.SafeStopCoroutine(ref timerUpdate);
        }
    }   
}
