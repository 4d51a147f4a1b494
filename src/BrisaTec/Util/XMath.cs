using System;

namespace BrisaTec.Util
{
	/// <summary>
	/// Plain math helpers for the game's number types (Min/Max/Clamp have an overload per type so
	/// mixed literals convert as in ordinary arithmetic; the generic ones take any IComparable).
	/// </summary>
	public static class XMath
	{
		private const float ApproximatelyEpsilon = 1e-6f;

		public static int Min(this int a, int b) { return a < b ? a : b; }
		public static uint Min(this uint a, uint b) { return a < b ? a : b; }
		public static long Min(this long a, long b) { return a < b ? a : b; }
		public static ulong Min(this ulong a, ulong b) { return a < b ? a : b; }
		public static float Min(this float a, float b) { return a < b ? a : b; }
		public static double Min(this double a, double b) { return a < b ? a : b; }
		public static T Min<T>(T a, T b) where T : IComparable<T> { return a.CompareTo(b) < 0 ? a : b; }

		public static int Max(this int a, int b) { return a > b ? a : b; }
		public static uint Max(this uint a, uint b) { return a > b ? a : b; }
		public static long Max(this long a, long b) { return a > b ? a : b; }
		public static ulong Max(this ulong a, ulong b) { return a > b ? a : b; }
		public static float Max(this float a, float b) { return a > b ? a : b; }
		public static double Max(this double a, double b) { return a > b ? a : b; }
		public static T Max<T>(T a, T b) where T : IComparable<T> { return a.CompareTo(b) > 0 ? a : b; }

		public static int Clamp(this int value, int min, int max) { return value < min ? min : (value > max ? max : value); }
		public static uint Clamp(this uint value, uint min, uint max) { return value < min ? min : (value > max ? max : value); }
		public static long Clamp(this long value, long min, long max) { return value < min ? min : (value > max ? max : value); }
		public static ulong Clamp(this ulong value, ulong min, ulong max) { return value < min ? min : (value > max ? max : value); }
		public static float Clamp(this float value, float min, float max) { return value < min ? min : (value > max ? max : value); }
		public static double Clamp(this double value, double min, double max) { return value < min ? min : (value > max ? max : value); }
		public static T Clamp<T>(T value, T min, T max) where T : IComparable<T>
		{
			if (value.CompareTo(min) < 0)
				return min;
			if (value.CompareTo(max) > 0)
				return max;
			return value;
		}

		public static int Abs(this int a) { return a < 0 ? -a : a; }
		public static long Abs(this long a) { return a < 0 ? -a : a; }
		public static float Abs(this float a) { return a < 0 ? -a : a; }
		public static double Abs(this double a) { return a < 0 ? -a : a; }

		public static float Sign(float a) { return a < 0f ? -1f : (a > 0f ? 1f : 0f); }

		/// <summary>
		/// Both positive, both negative, or both zero.
		/// </summary>
		public static bool IsSameSign(float a, float b) { return Sign(a) == Sign(b); }

		public static float Square(float a) { return a * a; }

		public static float Pow(this int value, float power) { return (float)Math.Pow(value, power); }

		/// <summary>
		/// Equal within a small tolerance relative to the larger magnitude.
		/// </summary>
		public static bool Approximately(float a, float b)
		{
			float tolerance = Math.Max(ApproximatelyEpsilon * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);
			return Math.Abs(a - b) <= tolerance;
		}

		public static bool Approximately(float a, float b, float epsilon)
		{
			return Math.Abs(a - b) <= epsilon;
		}

		/// <summary>
		/// t is clamped to [0, 1].
		/// </summary>
		public static float Lerp(float a, float b, float t)
		{
			return a + (b - a) * Clamp(t, 0f, 1f);
		}

		public static float LerpUnclamped(float a, float b, float t)
		{
			return a + (b - a) * t;
		}

		/// <summary>
		/// The value that is a at x0 and b at x1, for x between them (clamped to that range).
		/// </summary>
		public static float LerpRef(float a, float b, float x, float x0, float x1)
		{
			if (x1 == x0)
				return x >= x1 ? b : a;
			return Lerp(a, b, (x - x0) / (x1 - x0));
		}

		/// <summary>
		/// Scales from a (at x0) to b (at x1) by where x lies between them; as LerpRef.
		/// </summary>
		public static float Scale(float a, float b, float x, float x0, float x1)
		{
			return LerpRef(a, b, x, x0, x1);
		}

		/// <summary>
		/// Rounds to the nearest multiple of step.
		/// </summary>
		public static float Round(float value, float step)
		{
			if (step == 0f)
				return value;
			return (float)Math.Round(value / step, MidpointRounding.AwayFromZero) * step;
		}

		public static float RoundUp(float value)
		{
			return (float)Math.Ceiling(value);
		}

		/// <summary>
		/// The smallest power of two at or above value (1 for values up to 1).
		/// </summary>
		public static float GetPowerOfTwoCeiling(float value)
		{
			float result = 1f;
			while (result < value)
				result *= 2f;
			return result;
		}
	}
}
