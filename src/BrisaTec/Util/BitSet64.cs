/*
 * Holds up to 64 flags in one ulong, indexed 0 to 63. Indices outside that range read as clear,
 * and Set ignores them. The operators combine whole sets, and ToString and TryParse turn a set
 * into and from its hexadecimal text, so each reads back the other.
 */
using System;
using System.Globalization;

namespace BrisaTec.Util
{
	/// <summary>
	/// 64 bits by index in one value. The text form is "0x" and the bits in hexadecimal.
	/// </summary>
	public struct BitSet64 : IEquatable<BitSet64>
	{
		public const int BitCount = 64;

		public static readonly BitSet64 All = new BitSet64(ulong.MaxValue);

		private ulong bits;

		public BitSet64(ulong bits)
		{
			this.bits = bits;
		}

		/// <summary>
		/// Some bit is set.
		/// </summary>
		public bool HasBits { get { return bits != 0; } }

		public ulong Value { get { return bits; } }

		public bool IsSet(int index)
		{
			// The range check comes first because C# masks a ulong shift count to its low six
			// bits, so 1UL << 64 would test bit 0.
			return index >= 0 && index < BitCount && (bits & (1UL << index)) != 0;
		}

		public void Set(int index)
		{
			if (index >= 0 && index < BitCount)
				bits |= 1UL << index;
		}

		public static BitSet64 operator &(BitSet64 a, BitSet64 b) { return new BitSet64(a.bits & b.bits); }
		public static BitSet64 operator |(BitSet64 a, BitSet64 b) { return new BitSet64(a.bits | b.bits); }
		public static BitSet64 operator ^(BitSet64 a, BitSet64 b) { return new BitSet64(a.bits ^ b.bits); }
		public static BitSet64 operator ~(BitSet64 a) { return new BitSet64(~a.bits); }
		public static bool operator ==(BitSet64 a, BitSet64 b) { return a.bits == b.bits; }
		public static bool operator !=(BitSet64 a, BitSet64 b) { return a.bits != b.bits; }

		public bool Equals(BitSet64 other) { return bits == other.bits; }
		public override bool Equals(object obj) { return obj is BitSet64 && Equals((BitSet64)obj); }
		public override int GetHashCode() { return bits.GetHashCode(); }

		public override string ToString()
		{
			return "0x" + bits.ToString("x", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Reads the text form ("0x" hexadecimal).
		/// </summary>
		public static bool TryParse(string str, out BitSet64 set)
		{
			// The out value is cleared first, so a failed parse leaves an empty set.
			set = new BitSet64();
			if (str == null)
				return false;
			str = str.Trim();
			ulong value;
			// The prefix is required, in either letter case, and only hex digits may follow it:
			// "0xA" gives bits 1 and 3, while "10" or a bare "0x" fails.
			if (!str.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ||
				!ulong.TryParse(str.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
				return false;
			set = new BitSet64(value);
			return true;
		}
	}
}
