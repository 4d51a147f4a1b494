using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Fx node that controls audio clips <br/>
	/// The AudioClip of the AudioSoure is played regardless of whether it's in a loop or not.
	/// The audio is stopped when the Fx is stopped or the specified duration is met.
	/// </summary>
	[RequireComponent(typeof(AudioSource))]
	public class AudioClipFx : FxNode
	{
		private AudioSource audioSource;

		/// <summary>
		/// A missing clip fails initialization. Looping audio reports -1 as its intrinsic duration,
		/// and a one-shot clip reports its length.
		/// </summary>
		protected override bool OnInitializeNode()
		{
			if (audioSource != null)
			{
				if (audioSource.clip == null)
				{
					XDebug.LogWarning("Null audio clip: {0}", audioSource.gameObject.name);
					return false;
				}

				IntrinsicDuration = audioSource.loop ? -1 : audioSource.clip.length;
			}
			return true;
		}

		protected override void OnStartFx()
		{
			if (audioSource != null)
			{
				// Rewinding to 0 makes every restart play from the beginning, not from where the
				// last play stopped.
				audioSource.time = 0;
				audioSource.Play();
			}
		}

		protected override bool OnStopFx(bool hardStop)
		{
			if (audioSource != null)
			{
				audioSource.Stop();
			}
			return true;
		}

		/// <summary>
		/// The AudioSource is fetched in Awake, so it is in place before OnInitializeNode reads it.
		/// </summary>
		public void Awake()
		{
			audioSource = GetComponent<AudioSource>();
		}
	}
}
