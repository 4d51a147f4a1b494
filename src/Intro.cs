using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg {
	/// <summary>
	/// The match intro shown before the first turn: it plays for Duration seconds, or until a
	/// click skips it, then runs the action it was given.
	/// </summary>
	public class Intro : MonoBehaviour {
		public float Duration = 3f;
		public Animator Animator;
		public string AnimatorTrigger = "Show";

		Action onDone;
		Coroutine timer;

		public void Show(Action onDone) {
			this.onDone = onDone;
			gameObject.SetActive(true);
			if (Animator != null && !string.IsNullOrEmpty(AnimatorTrigger))
				Animator.SetTrigger(AnimatorTrigger);
			ModalStates.Instance.Set(ModalState.Intro, this, finish);
			ModalStates.Instance.EnableClickToClear(ModalState.Intro);
			MonoBehaviourUtil.SafeStopCoroutine(this, ref timer);
			timer = MonoBehaviourUtil.DoAfterDelay(this, Duration, () => {
				timer = null;
				ModalStates.Instance.Clear(ModalState.Intro, this);
			});
		}

		// Runs once, when the intro state ends
		void finish() {
			MonoBehaviourUtil.SafeStopCoroutine(this, ref timer);
			gameObject.SetActive(false);
			Action action = onDone;
			onDone = null;
			action?.Invoke();
		}
	}
}
