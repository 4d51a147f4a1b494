using UnityEngine;

namespace Moona
{
	public static class MObjectExtension
	{
		/// <summary>
		/// Plays attached to target after delay seconds. A negative volume means the asset's own.
		/// </summary>
		public static MHandle Play(this MObject mObject, Transform target, float volume = -1f, float pitch = 1f, float delay = 0f)
		{
			return mObject.play(target, null, 0f, volume, pitch, delay, null);
		}
	}
}
