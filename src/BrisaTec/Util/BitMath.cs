/*
 * Bit helpers on unsigned integers: counting set bits, reversing byte order and taking the low 32
 * bits.
 */
namespace BrisaTec.Util
{
	public static class BitMath
	{
		public static int CountSetBits(uint value)
		{
			int count = 0;
			while (value != 0)
			{
				// Clears the lowest set bit, so the loop runs once per set bit: 0b1010 takes two
				// passes.
				value &= value - 1;
				++count;
			}
			return count;
		}

		public static int CountSetBits(ulong value)
		{
			int count = 0;
			while (value != 0)
			{
				value &= value - 1;
				++count;
			}
			return count;
		}

		/// <summary>
		/// The bytes in reverse order.
		/// </summary>
		public static ulong SwapBytes(ulong value)
		{
			ulong result = 0;
			for (int i = 0; i < 8; ++i)
			{
				result = (result << 8) | (value & 0xff);
				value >>= 8;
			}
			return result;
		}

		public static uint GetLowDword(this ulong value)
		{
			return (uint)value;
		}
	}
}
