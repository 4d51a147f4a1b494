/*
 * Wraps a uint id that equals, hashes and orders by its number alone, and converts to and from
 * uint only by explicit cast. Zero is the one invalid value, so default(IID) is invalid too.
 */
using System;

namespace BrisaTec
{
    /// <summary>
    /// Id of an entity inside one game (card, lane, player ...). Zero is Invalid (None); a game hands
    /// out new ones by Increment.
    /// </summary>
    public struct IID : IEquatable<IID>, IComparable<IID>, IComparable
    {
        /// <summary>
        /// None is this same value, so both report IsValid as false and compare equal.
        /// </summary>
        public static readonly IID Invalid = new IID(0);
        public static readonly IID None = Invalid;

        public uint value;

        public IID(uint value)
        {
            this.value = value;
        }

        public bool IsValid { get { return value != 0; } }

        public void Increment()
        {
            // In the default unchecked context, incrementing uint.MaxValue wraps to 0, which gives
            // Invalid.
            ++value;
        }

        public override string ToString() { return value.ToString(); }

        public static explicit operator uint(IID iid) { return iid.value; }
        public static explicit operator IID(uint value) { return new IID(value); }

        public static bool operator ==(IID a, IID b) { return a.value == b.value; }
        public static bool operator !=(IID a, IID b) { return a.value != b.value; }
        public static bool operator <(IID a, IID b) { return a.value < b.value; }
        public static bool operator >(IID a, IID b) { return a.value > b.value; }

        public bool Equals(IID other) { return value == other.value; }
        public override bool Equals(object obj) { return obj is IID && ((IID)obj).value == value; }
        public override int GetHashCode() { return value.GetHashCode(); }
        public int CompareTo(IID other) { return value.CompareTo(other.value); }
        /// <summary>
        /// Any object that is not an IID, null included, makes this id sort after it (returns 1)
        /// rather than throwing.
        /// </summary>
        public int CompareTo(object obj) { return obj is IID ? CompareTo((IID)obj) : 1; }
    }
}
