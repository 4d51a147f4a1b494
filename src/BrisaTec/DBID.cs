using System;
using BrisaTec.Util;
using System.Threading;

namespace BrisaTec
{
    /// <summary>
    /// 64-bit database id: the class of what it names in the top 8 bits, the host that generated it
    /// in the next 16, and an incrementor in the low 40. Zero is Invalid. Player ids of host 0 with a
    /// small incrementor are reserved for mobs (computer players).
    /// </summary>
    public struct DBID : IEquatable<DBID>, IComparable<DBID>, IComparable
    {
        public enum Class : byte
        {
            Invalid = 0,
            Player = 1,
            Game = 2,
            Deck = 3,
            Card = 4,
            Event = 5,
            Other = 6,
        }

        private const int ClassShift = 56;
        private const int HostShift = 40;
        private const ulong HostMask = 0xffff;
        private const ulong IncrementorMask = (1UL << HostShift) - 1;
        private const ulong MaxMobIncrementor = 0xff;

        public static readonly DBID Invalid = new DBID(0);

        private static ulong host;
        private static long incrementor;

        public ulong value;

        public DBID(ulong value)
        {
            this.value = value;
        }

        public bool IsValid { get { return value != 0; } }

        public bool IsMob
        {
            get { return GetClass() == Class.Player && GetHost() == 0 && GetIncrementor() <= MaxMobIncrementor; }
        }

        public Class GetClass() { return (Class)(value >> ClassShift); }
        public ulong GetHost() { return (value >> HostShift) & HostMask; }
        public ulong GetIncrementor() { return value & IncrementorMask; }

        /// <summary>
        /// The id without its class, as shown to players (e.g. a match id).
        /// </summary>
        public string GetHostAndIncrementor()
        {
            return string.Format("{0}-{1}", GetHost(), GetIncrementor());
        }

        /// <summary>
        /// Sets the host of the ids generated from now on and restarts their incrementor.
        /// </summary>
        public static void Init(ulong hostId = 0)
        {
            host = hostId & HostMask;
            Interlocked.Exchange(ref incrementor, 0);
        }

        /// <summary>
        /// A new id of the class, from the host's incrementor.
        /// </summary>
        public static DBID Generate(Class cls)
        {
            return Make(cls, host, (ulong)Interlocked.Increment(ref incrementor));
        }

        /// <summary>
        /// The id of the class with the given incrementor and host 0.
        /// </summary>
        public static DBID Generate(Class cls, long incrementorValue)
        {
            return Make(cls, 0, (ulong)incrementorValue);
        }

        private static DBID Make(Class cls, ulong hostId, ulong incrementorValue)
        {
            return new DBID(((ulong)cls << ClassShift) | ((hostId & HostMask) << HostShift) | (incrementorValue & IncrementorMask));
        }

        public override string ToString() { return IdText.ToHex(value); }

        /// <summary>
        /// Reads "0x"-prefixed hexadecimal (the text form) or decimal.
        /// </summary>
        public static bool TryParse(string str, out DBID dbid)
        {
            ulong val;
            bool isok = XString.TryParse(str, out val);
            dbid = new DBID(val);
            return isok;
        }

        public static explicit operator ulong(DBID dbid) { return dbid.value; }
        public static explicit operator DBID(ulong value) { return new DBID(value); }

        public static bool operator ==(DBID a, DBID b) { return a.value == b.value; }
        public static bool operator !=(DBID a, DBID b) { return a.value != b.value; }

        public bool Equals(DBID other) { return value == other.value; }
        public override bool Equals(object obj) { return obj is DBID && ((DBID)obj).value == value; }
        public override int GetHashCode() { return value.GetHashCode(); }
        public int CompareTo(DBID other) { return value.CompareTo(other.value); }
        public int CompareTo(object obj) { return obj is DBID ? CompareTo((DBID)obj) : 1; }
    }
}
