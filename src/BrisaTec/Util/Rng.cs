using System;
using System.Text;
using BrisaTec.Ccg;

namespace BrisaTec.Util
{
	/// <summary>
	/// The game's deterministic random numbers (SplitMix64): the same seed gives the same sequence
	/// on every machine, a copy goes on with the same sequence, and the state is written with the
	/// game so a saved or replayed game continues it. Bounds: one-argument forms are [0, max),
	/// two-argument forms [min, max] with both ends included.
	/// </summary>
	public class Rng : IRng
	{
		private const ulong Increment = 0x9E3779B97F4A7C15UL;
		private const double DoubleUnit = 1.0 / (1UL << 53);
		private const float SingleUnit = 1.0f / (1U << 24);

		[SerializeToJson]
		private ulong state;

		private Rng()
		{
		}

		public Rng(uint seed)
		{
			SetSeed(seed);
		}

		public Rng(ulong seed)
		{
			SetSeed(seed);
		}

		public Rng(Rng other)
		{
			state = other.state;
		}

		/// <summary>
		/// A seed from the clock, for sequences that should differ from run to run.
		/// </summary>
		public static uint GetClockSeed()
		{
			long ticks = DateTime.UtcNow.Ticks;
			return (uint)ticks ^ (uint)(ticks >> 32) ^ (uint)Environment.TickCount;
		}

		public void SetSeed(ulong seed)
		{
			state = seed;
		}

		public ulong GenerateUlong()
		{
			state += Increment;
			ulong z = state;
			z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
			z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
			return z ^ (z >> 31);
		}

		public uint GenerateUint()
		{
			return (uint)(GenerateUlong() >> 32);
		}

		public uint GenerateUint(uint max)
		{
			return max == 0 ? 0 : (uint)(GenerateUlong() % max);
		}

		public uint GenerateUint(uint min, uint max)
		{
			if (max <= min)
				return min;
			return min + (uint)(GenerateUlong() % ((ulong)max - min + 1));
		}

		/// <summary>
		/// A non-negative int.
		/// </summary>
		public int GenerateInt()
		{
			return (int)(GenerateUlong() >> 33);
		}

		public int GenerateInt(int max)
		{
			return max <= 0 ? 0 : (int)(GenerateUlong() % (ulong)max);
		}

		public int GenerateInt(int min, int max)
		{
			if (max <= min)
				return min;
			return (int)(min + (long)(GenerateUlong() % (ulong)((long)max - min + 1)));
		}

		/// <summary>
		/// A non-negative long.
		/// </summary>
		public long GenerateLong()
		{
			return (long)(GenerateUlong() >> 1);
		}

		public long GenerateLong(long max)
		{
			return max <= 0 ? 0 : (long)(GenerateUlong() % (ulong)max);
		}

		public long GenerateLong(long min, long max)
		{
			if (max <= min)
				return min;
			ulong span = (ulong)(max - min) + 1;
			return span == 0 ? (long)GenerateUlong() : min + (long)(GenerateUlong() % span);
		}

		/// <summary>
		/// In [0, 1).
		/// </summary>
		public double GenerateDouble()
		{
			return (GenerateUlong() >> 11) * DoubleUnit;
		}

		public double GenerateDouble(double range)
		{
			return GenerateDouble() * range;
		}

		/// <summary>
		/// In [0, 1).
		/// </summary>
		public float GenerateSingle()
		{
			return (GenerateUlong() >> 40) * SingleUnit;
		}

		public float GenerateSingle(float range)
		{
			return GenerateSingle() * range;
		}

		public float GenerateSingle(float min, float max)
		{
			return min + GenerateSingle() * (max - min);
		}

		public string GenerateString(string chars, int length)
		{
			var strb = new StringBuilder(length);
			for (int i = 0; i < length; ++i)
			{
				strb.Append(chars[GenerateInt(chars.Length)]);
			}
			return strb.ToString();
		}
	}
}
