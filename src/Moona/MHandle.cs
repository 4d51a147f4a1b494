using System;

using UnityEngine;

namespace Moona
{
	/// <summary>
	/// One playing instance of an MObject, on its own object with its own AudioSource. It counts as
	/// playing from the play call (a delayed one included) until its source stops; then, or when
	/// stopped, it runs the completion action and destroys its object.
	/// </summary>
	public class MHandle : MonoBehaviour
	{
		private MObject owner;
		private AudioSource source;
		private Action onComplete;

		private float baseVolume = 1f;
		private float startTime;
		private bool started;
		private bool finished;

		private bool fading;
		private float fadeStartTime;
		private float fadeDuration;
		private float fadeFromScale;
		private MUtil.EasingCurve fadeCurve;
		private float fadeScale = 1f;

		/// <summary>
		/// Extra factor on the volume, e.g. the music cap or a mute; 1 leaves it as played.
		/// </summary>
		public float VolumeScale { get; set; } = 1f;

		internal void Begin(MObject owner, AudioClip clip, float volume, float pitch, float pan, bool loop, float delay, Action onComplete)
		{
			this.owner = owner;
			this.onComplete = onComplete;
			baseVolume = volume;

			source = gameObject.AddComponent<AudioSource>();
			source.clip = clip;
			source.loop = loop;
			source.pitch = pitch;
			source.panStereo = pan;
			applyVolume();

			startTime = Time.time + Mathf.Max(0f, delay);
			if (delay <= 0f)
			{
				startSource();
			}
		}

		public bool IsPlaying()
		{
			return !finished && (!started || source.isPlaying);
		}

		public void Stop(MUtil.StopMode stopMode = MUtil.StopMode.Immediate, float fadeTime = -1f, MUtil.EasingCurve curve = MUtil.EasingCurve.Linear)
		{
			if (finished)
			{
				return;
			}

			if (stopMode == MUtil.StopMode.Immediate || !started)
			{
				finish();
				return;
			}

			if (stopMode == MUtil.StopMode.STOP_DUCK)
			{
				fadeScale *= 0.5f;
			}

			fading = true;
			fadeFromScale = fadeScale;
			fadeStartTime = Time.time;
			fadeDuration = fadeTime < 0f ? MUtil.DefaultFadeTime : fadeTime;
			fadeCurve = curve;
			applyVolume();
		}

		void Update()
		{
			if (finished)
			{
				return;
			}

			if (!started)
			{
				if (Time.time < startTime)
				{
					return;
				}
				startSource();
			}

			if (fading)
			{
				float t = fadeDuration > 0f ? (Time.time - fadeStartTime) / fadeDuration : 1f;
				fadeScale = fadeFromScale * (1f - MUtil.Ease(fadeCurve, t));
				if (t >= 1f)
				{
					finish();
					return;
				}
			}

			if (!source.isPlaying)
			{
				finish();
				return;
			}

			applyVolume();
		}

		void OnDestroy()
		{
			if (!finished)
			{
				finished = true;
				owner?.remove(this);
			}
		}

		private void startSource()
		{
			started = true;
			source.Play();
		}

		private void applyVolume()
		{
			source.volume = baseVolume * fadeScale * VolumeScale;
		}

		private void finish()
		{
			finished = true;
			source.Stop();
			owner?.remove(this);
			Destroy(gameObject);
			onComplete?.Invoke();
		}
	}
}
