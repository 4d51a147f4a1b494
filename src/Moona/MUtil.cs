namespace Moona
{
	/// <summary>
	/// Shared settings of the sound playback: how a sound stops and how a fade runs.
	/// </summary>
	public static class MUtil
	{
		/// <summary>
		/// Fade time used when a stop asks for a fade but gives no time (a negative one).
		/// </summary>
		public const float DefaultFadeTime = 0.5f;

		public enum StopMode
		{
			/// <summary>
			/// Stops at once.
			/// </summary>
			Immediate,
			/// <summary>
			/// Fades from the current volume to silence, then stops.
			/// </summary>
			FadeOut,
			/// <summary>
			/// Ducks to half the current volume at once, then fades out from there.
			/// </summary>
			STOP_DUCK,
		}

		public enum EasingCurve
		{
			Linear,
			EaseIn,
			EaseOut,
			EaseInOut,
		}

		/// <summary>
		/// Maps the linear progress t (0 to 1) through the curve.
		/// </summary>
		public static float Ease(EasingCurve curve, float t)
		{
			t = t < 0f ? 0f : (t > 1f ? 1f : t);
			switch (curve)
			{
				case EasingCurve.EaseIn:
					return t * t;
				case EasingCurve.EaseOut:
					return t * (2f - t);
				case EasingCurve.EaseInOut:
					return t * t * (3f - 2f * t);
				default:
					return t;
			}
		}
	}
}
