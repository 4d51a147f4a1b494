using UnityEngine;

namespace Moona
{
	/// <summary>
	/// A sound asset: one of its clips, picked at random for each play, at its volume.
	/// </summary>
	public class MSound : MPlayable
	{
		public AudioClip[] Clips;
		[Range(0f, 1f)] public float Volume = 1f;
		public bool Loop;

		/// <summary>
		/// The longest clip, as any play may pick it.
		/// </summary>
		public override float Length
		{
			get
			{
				float length = 0f;
				if (Clips != null)
				{
					foreach (AudioClip clip in Clips)
					{
						if (clip != null && clip.length > length)
						{
							length = clip.length;
						}
					}
				}
				return length;
			}
		}

		protected override AudioClip PickClip()
		{
			if (Clips == null || Clips.Length == 0)
			{
				return null;
			}
			return Clips[Random.Range(0, Clips.Length)];
		}

		protected override float GetVolume()
		{
			return Volume;
		}

		protected override bool GetLoop()
		{
			return Loop;
		}
	}
}
