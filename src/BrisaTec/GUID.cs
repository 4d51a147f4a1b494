using System;
using System.Globalization;
using BrisaTec.Util;

namespace BrisaTec
{
    /// <summary>
    /// 64-bit id of a piece of game data (card, ability, art ...). Zero is Invalid. Its text form
    /// is the one the json files use: "0x" and the value in hexadecimal.
    /// </summary>
    public struct GUID : IEquatable<GUID>, IComparable<GUID>, IComparable
    {
        public static readonly GUID Invalid = new GUID(0);

        public ulong value;

        public GUID(ulong value)
        {
            this.value = value;
        }

        public bool IsValid { get { return value != 0; } }

        public ulong ToUInt64() { return value; }

        public string ToHexString() { return value.ToString("x16", CultureInfo.InvariantCulture); }

        public override string ToString() { return IdText.ToHex(value); }

        /// <summary>
        /// Reads "0x"-prefixed hexadecimal (the text form) or decimal.
        /// </summary>
        public static bool TryParse(string str, out GUID guid)
        {
            ulong val;
            bool isok = XString.TryParse(str, out val);
            guid = new GUID(val);
            return isok;
        }

        public static explicit operator ulong(GUID guid) { return guid.value; }
        public static explicit operator GUID(ulong value) { return new GUID(value); }

        public static bool operator ==(GUID a, GUID b) { return a.value == b.value; }
        public static bool operator !=(GUID a, GUID b) { return a.value != b.value; }
        public static bool operator <(GUID a, GUID b) { return a.value < b.value; }
        public static bool operator >(GUID a, GUID b) { return a.value > b.value; }

        public bool Equals(GUID other) { return value == other.value; }
        public override bool Equals(object obj) { return obj is GUID && ((GUID)obj).value == value; }
        public override int GetHashCode() { return value.GetHashCode(); }
        public int CompareTo(GUID other) { return value.CompareTo(other.value); }
        public int CompareTo(object obj) { return obj is GUID ? CompareTo((GUID)obj) : 1; }
    }

    internal static class IdText
    {
        public static string ToHex(ulong value)
        {
            return "0x" + value.ToString("x", CultureInfo.InvariantCulture);
        }
    }
}
