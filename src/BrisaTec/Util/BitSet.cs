using System;
using BrisaTec.Ccg;

namespace BrisaTec.Util
{
	/// <summary>
	/// A resizable set of bits by index (saved with the player's data). Bits past Length read as
	/// clear.
	/// </summary>
	public class BitSet
	{
		private const int WordBits = 32;

		[SerializeToJson]
		private int length;
		[SerializeToJson]
		private uint[] words;

		private BitSet()
		{
			words = new uint[0];
		}

		public BitSet(int length)
		{
			this.length = Math.Max(0, length);
			words = new uint[wordCount(this.length)];
		}

		public BitSet(BitSet other)
		{
			length = other.length;
			words = (uint[])other.words.Clone();
		}

		public int Length { get { return length; } }

		/// <summary>
		/// No bit is set.
		/// </summary>
		public bool IsZero
		{
			get
			{
				foreach (uint word in words)
				{
					if (word != 0)
						return false;
				}
				return true;
			}
		}

		public bool this[int index]
		{
			get { return Get(index); }
			set { Set(index, value); }
		}

		public bool Get(int index)
		{
			if (index < 0 || index >= length)
				return false;
			return (words[index / WordBits] & (1u << (index % WordBits))) != 0;
		}

		/// <summary>
		/// Sets (or clears) the bit; an index past Length grows the set to hold it.
		/// </summary>
		public void Set(int index, bool value = true)
		{
			if (index < 0)
				return;
			if (index >= length)
				Resize(index + 1);
			if (value)
				words[index / WordBits] |= 1u << (index % WordBits);
			else
				words[index / WordBits] &= ~(1u << (index % WordBits));
		}

		/// <summary>
		/// Changes Length, keeping the bits below the new length.
		/// </summary>
		public void Resize(int newLength)
		{
			newLength = Math.Max(0, newLength);
			Array.Resize(ref words, wordCount(newLength));
			length = newLength;
			clearUnused();
		}

		/// <summary>
		/// Moves every bit count places up (bit i becomes bit i + count); bits moved past Length
		/// are lost.
		/// </summary>
		public void ShiftLeft(int count)
		{
			for (int i = length - 1; i >= 0; --i)
			{
				Set(i, i - count >= 0 && Get(i - count));
			}
		}

		/// <summary>
		/// Keeps only the bits also set in other.
		/// </summary>
		public void And(BitSet other)
		{
			for (int i = 0; i < words.Length; ++i)
			{
				words[i] &= i < other.words.Length ? other.words[i] : 0;
			}
		}

		private void clearUnused()
		{
			int used = length % WordBits;
			if (used != 0 && words.Length > 0)
				words[words.Length - 1] &= (1u << used) - 1;
		}

		private static int wordCount(int length)
		{
			return (length + WordBits - 1) / WordBits;
		}
	}
}
