using System;
using System.Collections.Generic;

using UnityEngine;

namespace Moona
{
	/// <summary>
	/// A sound asset that can be played: flat (2D), at a point, or following a transform. Each
	/// play makes an MHandle that owns its own AudioSource; Stop stops every handle of this asset.
	/// </summary>
	public abstract class MObject : ScriptableObject
	{
		private readonly List<MHandle> handles = new List<MHandle>();

		/// <summary>
		/// A negative volume means the asset's own volume. The pan runs from -1 (left) to 1 (right).
		/// </summary>
		public MHandle Play2D(float pan = 0f, float volume = -1f, float pitch = 1f, float delay = 0f)
		{
			return play(null, null, pan, volume, pitch, delay, null);
		}

		/// <summary>
		/// Plays attached to target, so the sound follows it; onComplete runs when it has finished
		/// or been stopped.
		/// </summary>
		public MHandle Play(Transform target, Action onComplete = null)
		{
			return play(target, null, 0f, -1f, 1f, 0f, onComplete);
		}

		public MHandle Play(Vector3 position)
		{
			return play(null, position, 0f, -1f, 1f, 0f, null);
		}

		public void Stop(MUtil.StopMode stopMode = MUtil.StopMode.Immediate, float fadeTime = -1f, MUtil.EasingCurve curve = MUtil.EasingCurve.Linear)
		{
			foreach (MHandle handle in handles.ToArray())
			{
				handle.Stop(stopMode, fadeTime, curve);
			}
		}

		public bool IsPlaying()
		{
			return handles.Count > 0;
		}

		/// <summary>
		/// The clip for the next play; null when the asset has none.
		/// </summary>
		protected abstract AudioClip PickClip();

		protected abstract float GetVolume();

		protected abstract bool GetLoop();

		internal MHandle play(Transform target, Vector3? position, float pan, float volume, float pitch, float delay, Action onComplete)
		{
			GameObject go = new GameObject("MHandle " + name);
			if (target != null)
			{
				go.transform.SetParent(target, false);
			}
			else
			{
				// Not tied to any object, so a sound carries on across scene loads until it ends or
				// is stopped.
				DontDestroyOnLoad(go);
				if (position.HasValue)
				{
					go.transform.position = position.Value;
				}
			}

			MHandle handle = go.AddComponent<MHandle>();
			handles.Add(handle);
			handle.Begin(this, PickClip(), volume < 0f ? GetVolume() : volume, pitch, pan, GetLoop(), delay, onComplete);
			return handle;
		}

		internal void remove(MHandle handle)
		{
			handles.Remove(handle);
		}
	}
}
