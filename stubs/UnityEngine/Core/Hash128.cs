// Engine stand-in: a 128-bit hash (of an asset bundle), kept as its 32 hex digits.
using System;

namespace UnityEngine
{
    public struct Hash128 : IEquatable<Hash128>
    {
        readonly string m_Hex;

        Hash128(string hex) { m_Hex = hex; }

        /// <summary>
        /// Keeps the trimmed, lowercased text rather than parsing it into 128 bits as Unity does,
        /// so equality and ToString work on that text.
        /// </summary>
        public static Hash128 Parse(string hashString) => new Hash128((hashString ?? "").Trim().ToLowerInvariant());

        public bool isValid => !string.IsNullOrEmpty(m_Hex) && m_Hex.Trim('0').Length > 0;

        public bool Equals(Hash128 other) => (m_Hex ?? "") == (other.m_Hex ?? "");
        public override bool Equals(object obj) => obj is Hash128 h && Equals(h);
        public override int GetHashCode() => (m_Hex ?? "").GetHashCode();
        public static bool operator ==(Hash128 a, Hash128 b) => a.Equals(b);
        public static bool operator !=(Hash128 a, Hash128 b) => !a.Equals(b);
        public override string ToString() => string.IsNullOrEmpty(m_Hex) ? new string('0', 32) : m_Hex;
    }
}
