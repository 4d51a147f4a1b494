using System;
using System.Text;

namespace BrisaTec.Util
{
	/// <summary>
	/// The game's deterministic random numbers. The whole state is the 32-bit seed, which moves on
	/// by a fixed step per draw and is mixed into the output, so the same seed gives the same
	/// sequence on every machine, a copy (or a stored seed) goes on with the same sequence, and
	/// the game's saved state carries it. Bounds: one-argument forms are [0, max), two-argument
	/// forms [min, max] with both ends included.
	/// </summary>
	public class Rng : IRng
	{
		private const uint Increment = 0x9E3779B9u;
		private const double DoubleUnit = 1.0 / (1UL << 53);
		private const float SingleUnit = 1.0f / (1U << 24);

		/// <summary>
		/// The current state; setting it restarts the sequence from there.
		/// </summary>
		public uint seed;

		private Rng()
		{
		}

		public Rng(uint seed)
		{
			this.seed = seed;
		}

		public Rng(Rng other)
		{
			seed = other.seed;
		}

		/// <summary>
		/// A seed from the clock, for sequences that should differ from run to run.
		/// </summary>
		public static uint GetClockSeed()
		{
			long ticks = DateTime.UtcNow.Ticks;
			return (uint)ticks ^ (uint)(ticks >> 32) ^ (uint)Environment.TickCount;
		}

		/// <summary>
		/// Folds the 64-bit seed into the 32-bit state.
		/// </summary>
		public void SetSeed(ulong seed)
		{
			this.seed = (uint)seed ^ (uint)(seed >> 32);
		}

		public uint GenerateUint()
		{
			seed += Increment;
			uint z = seed;
			z = (z ^ (z >> 16)) * 0x85EBCA6Bu;
			z = (z ^ (z >> 13)) * 0xC2B2AE35u;
			return z ^ (z >> 16);
		}

		public ulong GenerateUlong()
		{
			ulong high = GenerateUint();
			return (high << 32) | GenerateUint();
		}

		public uint GenerateUint(uint max)
		{
			return max == 0 ? 0 : GenerateUint() % max;
		}

		public uint GenerateUint(uint min, uint max)
		{
			if (max <= min)
				return min;
			return min + (uint)(GenerateUint() % ((ulong)max - min + 1));
		}

		/// <summary>
		/// A non-negative int.
		/// </summary>
		public int GenerateInt()
		{
			return (int)(GenerateUint() >> 1);
		}

		public int GenerateInt(int max)
		{
			return max <= 0 ? 0 : (int)(GenerateUint() % (uint)max);
		}

		public int GenerateInt(int min, int max)
		{
			if (max <= min)
				return min;
			return (int)(min + (long)(GenerateUint() % (ulong)((long)max - min + 1)));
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
			return (GenerateUint() >> 8) * SingleUnit;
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
