using System;
using System.Collections.Generic;
using System.Text;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// What a library remembers of the cards in it: the abilities that persist out of play of a
    /// card that went back into the library, by the card's IID, until the card leaves again.
    /// Copy-on-write like SAbilities: CoW shares the storage, and the first change made through a
    /// shared copy gives that copy storage of its own.
    /// </summary>
    [Serializable]
    public struct SLibraryMemory
    {
        [Serializable]
        class SLibraryMemoryInternal
        {
            /// <summary>
            /// Sorted by IID, so equal memories checksum equally whatever order they were filled in.
            /// </summary>
            public SortedDictionary<IID, SCardAbility[]> abilities = new SortedDictionary<IID, SCardAbility[]>();

            /// <summary>
            /// 1 for the creator, one more for each CoW share; never decremented.
            /// </summary>
            private int refcount;

            private SLibraryMemoryInternal()
            {
                refcount = 1;
            }

            public static SLibraryMemoryInternal CoW(SLibraryMemoryInternal src)
            {
                if (src != null)
                    ++src.refcount;
                return src;
            }

            /// <summary>
            /// An instance that may be written to: a new one when null or shared.
            /// </summary>
            public static SLibraryMemoryInternal Modify(SLibraryMemoryInternal src)
            {
                if (src == null)
                    return new SLibraryMemoryInternal();
                if (src.refcount > 1)
                    return new SLibraryMemoryInternal { abilities = new SortedDictionary<IID, SCardAbility[]>(src.abilities) };
                return src;
            }
        }

        [SerializeToJson]
        SLibraryMemoryInternal memory;

        /// <summary>
        /// Nothing to remember (null or empty) forgets what was remembered for the card.
        /// </summary>
        public void Remember(IID iid, SCardAbility[] abilities)
        {
            if (abilities == null || abilities.Length == 0)
            {
                Forget(iid);
                return;
            }
            memory = SLibraryMemoryInternal.Modify(memory);
            memory.abilities[iid] = abilities;
        }

        public SCardAbility[] Recall(IID iid)
        {
            SCardAbility[] abilities = null;
            if (memory != null)
                memory.abilities.TryGetValue(iid, out abilities);
            return abilities;
        }

        public void Forget(IID iid)
        {
            if (memory == null || !memory.abilities.ContainsKey(iid))
                return;
            memory = SLibraryMemoryInternal.Modify(memory);
            memory.abilities.Remove(iid);
        }

        public SLibraryMemory CoW()
        {
            return new SLibraryMemory { memory = SLibraryMemoryInternal.CoW(memory) };
        }

        public uint Checksum(ChecksumFlags checksumFlags)
        {
            uint crc = 0;
            if (memory != null)
                foreach (var entry in memory.abilities)
                {
                    if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
                        crc = CRC32.Add(entry.Key.value, crc);
                    foreach (SCardAbility ability in entry.Value)
                        crc = ability.Checksum(crc, checksumFlags);
                }
            return crc;
        }

        /// <summary>
        /// Prints the remembered abilities, folding the same values in the same order as Checksum.
        /// </summary>
        public uint Print(StringBuilder strb, ChecksumFlags checksumFlags)
        {
            uint crc = 0;
            if (memory != null && memory.abilities.Count > 0)
            {
                strb.Append("LibraryMemory:\n");
                foreach (var entry in memory.abilities)
                {
                    if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
                        crc = CRC32.Add(entry.Key.value, crc);
                    strb.AppendFormat("Card {0}:\n", entry.Key.value);
                    foreach (SCardAbility ability in entry.Value)
                        crc = ability.Print(strb, crc, checksumFlags);
                }
            }
            return crc;
        }

        public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer)
        {
            if (memory == null)
                return true;
            foreach (var entry in memory.abilities)
                foreach (SCardAbility ability in entry.Value)
                    if (!ability.OnAfterJsonDeserialize1Self())
                        return false;
            return true;
        }

        /// <summary>
        /// Abilities that fail their own post-load check are dropped, as SAbilities does.
        /// </summary>
        public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer)
        {
            if (memory == null)
                return true;
            var keys = new List<IID>(memory.abilities.Keys);
            foreach (IID iid in keys)
            {
                var kept = new List<SCardAbility>();
                foreach (SCardAbility ability in memory.abilities[iid])
                    if (ability.OnAfterJsonDeserialize2Post())
                        kept.Add(ability);
                if (kept.Count == 0)
                    memory.abilities.Remove(iid);
                else
                    memory.abilities[iid] = kept.ToArray();
            }
            return true;
        }
    }
}
