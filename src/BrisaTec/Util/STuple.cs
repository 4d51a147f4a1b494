/*
 * Tuples whose public fields hold their items and which compare and hash by those items. The
 * static Create methods infer the type arguments. Equals and GetHashCode read the same fields, so
 * a tuple must not be changed while it keys a dictionary.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Util
{
	/// <summary>
	/// Serializable tuples: public fields (so the json writer sends them), and equal by value so
	/// they can key dictionaries.
	/// </summary>
	public static class STuple
	{
		public static STuple<T1, T2> Create<T1, T2>(T1 item1, T2 item2)
		{
			return new STuple<T1, T2>(item1, item2);
		}

		public static STuple<T1, T2, T3> Create<T1, T2, T3>(T1 item1, T2 item2, T3 item3)
		{
			return new STuple<T1, T2, T3>(item1, item2, item3);
		}
	}

	public class STuple<T1, T2> : IEquatable<STuple<T1, T2>>
	{
		public T1 Item1;
		public T2 Item2;

		/// <summary>
		/// Reflection.CreateInstance builds objects only through a parameterless constructor, and
		/// this one lets it do so.
		/// </summary>
		public STuple()
		{
		}

		public STuple(T1 item1, T2 item2)
		{
			Item1 = item1;
			Item2 = item2;
		}

		public bool Equals(STuple<T1, T2> other)
		{
			// Null, or a tuple with other type arguments reaching here as null, is unequal. Items
			// compare with their default comparers, so (1, null) equals (1, null).
			return other != null
				&& EqualityComparer<T1>.Default.Equals(Item1, other.Item1)
				&& EqualityComparer<T2>.Default.Equals(Item2, other.Item2);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as STuple<T1, T2>);
		}

		public override int GetHashCode()
		{
			// Combines exactly the items that Equals compares, so equal tuples hash alike.
			return HashCode.Combine(Item1, Item2);
		}

		public override string ToString()
		{
			// A null item formats as empty, so (3, null) prints as "(3, )".
			return string.Format("({0}, {1})", Item1, Item2);
		}
	}

	public class STuple<T1, T2, T3> : IEquatable<STuple<T1, T2, T3>>
	{
		public T1 Item1;
		public T2 Item2;
		public T3 Item3;

		public STuple()
		{
		}

		public STuple(T1 item1, T2 item2, T3 item3)
		{
			Item1 = item1;
			Item2 = item2;
			Item3 = item3;
		}

		public bool Equals(STuple<T1, T2, T3> other)
		{
			return other != null
				&& EqualityComparer<T1>.Default.Equals(Item1, other.Item1)
				&& EqualityComparer<T2>.Default.Equals(Item2, other.Item2)
				&& EqualityComparer<T3>.Default.Equals(Item3, other.Item3);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as STuple<T1, T2, T3>);
		}

		public override int GetHashCode()
		{
			// Built from the same three items as Equals, keeping equal tuples in the same hash
			// bucket.
			return HashCode.Combine(Item1, Item2, Item3);
		}

		public override string ToString()
		{
			return string.Format("({0}, {1}, {2})", Item1, Item2, Item3);
		}
	}
}
