using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using BrisaTec.Util;
using SerializableAttribute = System.SerializableAttribute;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// The storage space for all "global" values belonging to the game's state.
    /// </summary>
    /// <remarks>
    /// This struct is cheaper to copy/clone than one might think because it contains
    /// a mutable reference-counted dictionary that is only cloned when an internal
    /// value is modified.
    /// </remarks>
    [Serializable]
    public struct SValueStore : IDictionary<string, object>, IDisposable, IJsonCustomSerialize
    {
        #region Helpers

        // These statics are ICollections that are used when the storage uninitialized
        // in order to avoid object allocations when accessing certain properties. The
        // count is 0 and the various "floid" operations return appropriate but empty
        // enumerations or results.
        // By using statics we avoid allocating a value store object just to read a value
        // or test for the key.
        private static readonly ICollection<string> EmptyKeys = new EmptyCollection<string>();
        private static readonly ICollection<object> EmptyValues = new EmptyCollection<object>();
        private static readonly IEnumerator<KeyValuePair<string, object>> EmptyEnumerator = new EmptyEnumerator<KeyValuePair<string, object>>();

        /// <summary>
        /// Holds the shared dictionary plus a cached checksum. RefCount counts how many SValueStore
        /// copies point at this instance; it starts at 1 for the creator.
        /// </summary>
        private class InternalValueStore
        {
            public uint Checksum;
            public bool HasChecksum;
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
            public int RefCount = 1;

            public InternalValueStore()
            {}

            /// <summary>
            /// Copy used when a shared store is about to be written: the dictionary is duplicated
            /// so other holders keep seeing the old values.
            /// </summary>
            public InternalValueStore(InternalValueStore other)
            {
                Values = new Dictionary<string, object>(other.Values);
                Checksum = other.Checksum;
                HasChecksum = other.HasChecksum;
            }

            /// <summary>
            /// Adopts the given dictionary without copying it, so the caller must not keep using it
            /// afterwards.
            /// </summary>
            public InternalValueStore(Dictionary<string, object> other)
            {
                Values = other;
            }
        }

        /// <summary>
        /// Null means an empty store; reads treat it as having no keys and only Modify allocates
        /// one.
        /// </summary>
        [SerializeToJson] private InternalValueStore InternalStore;
        #endregion Helpers

        #region IDictionary
        // Note that we explicitly implement the interfaces so
        // that direct references to the various methods don't
        // accidentally require a heap allocation to initialize.
        ICollection<string> IDictionary<string, object>.Keys => InternalStore?.Values.Keys ?? EmptyKeys;
        ICollection<object> IDictionary<string, object>.Values => InternalStore?.Values.Values ?? EmptyValues;
        public int Count => InternalStore?.Values.Count ?? 0;

        public bool IsReadOnly => false;

        public void Dispose()
        {
            // Dropping the reference lets the remaining holder's RefCount reach 1, so its next
            // write can skip the copy. Disposing a second time does nothing because the field is
            // already null.
            if (InternalStore != null)
            {
                // Remove our reference to the store
                Interlocked.Decrement(ref InternalStore.RefCount);
                InternalStore = null;
            }
        }

        public void Add(string key, object value)
        {
            // Modify must run first: it allocates the store when null and makes a private copy
            // when shared, so the write never reaches another holder's dictionary.
            Modify();

            InternalStore.Values.Add(key, value);
        }

        public bool ContainsKey(string key)
        {
            return InternalStore?.Values.ContainsKey(key) ?? false;
        }

        public bool Remove(string key)
        {
            if (InternalStore != null)
            {
                // Only a store that exists is copied; removing from an empty store returns false
                // without allocating.
                Modify();

                return InternalStore.Values.Remove(key);
            }

            return false;
        }

        bool IDictionary<string, object>.TryGetValue(string key, out object value)
        {
            if (InternalStore != null)
            {
                return InternalStore.Values.TryGetValue(key, out value);
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Attempts to fetch a value corresponding to a key that has an expected type.
        /// </summary>
        /// <typeparam name="T">The expected type of the value.</typeparam>
        /// <param name="key">The name of the value store item to fetch.</param>
        /// <param name="value">If true is returned this will be set to the fetched value.</param>
        /// <returns>true if a value of the correct type is found at the supplied key.</returns>
        public bool TryGetValue<T>(string key, out T value)
        {
            // Returns false both when the key is missing and when the stored value is not a T, for
            // example an int stored where a long is requested.
            if (InternalStore != null && InternalStore.Values.TryGetValue(key, out object tmp))
            {
                switch (tmp)
                {
                    case T typedValue:
                        value = typedValue;
                        return true;
                }
            }

            value = default;
            return false;
        }

        void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item)
        {
            Modify();

            ((ICollection<KeyValuePair<string, object>>)InternalStore.Values).Add(item);
        }

        public void Clear()
        {
            Modify();

            InternalStore.Values.Clear();
        }

        bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item)
        {
            return ((ICollection<KeyValuePair<string, object>>)InternalStore?.Values)?.Contains(item) ?? false;
        }

        void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<string, object>>)InternalStore?.Values)?.CopyTo(array, arrayIndex);
        }

        bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item)
        {
            Modify();

            return ((ICollection<KeyValuePair<string, object>>)InternalStore.Values).Remove(item);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return InternalStore?.Values.GetEnumerator() ?? EmptyEnumerator;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public object this[string key]
        {
            get
            {
                // Unlike the other reads this throws when the store is null or the key is missing,
                // so use TryGetValue when the key may be absent.
                return InternalStore.Values[key];
            }
            set
            {
                Modify();

                InternalStore.Values[key] = value;
            }
        }
        #endregion IDictionary

        public int Increment(string key, int delta)
        {
            // A missing key, or a value of a different type, leaves current at 0, so the first
            // Increment by 3 stores 3.
            TryGetValue(key, out int current);
            current += delta;
            this[key] = current;
            return current;
        }

        public long Increment(string key, long delta)
        {
            // Only an existing long counts here; an int already stored under the key is treated as
            // 0 and replaced by a long.
            TryGetValue(key, out long current);
            current += delta;
            this[key] = current;
            return current;
        }

        /// <summary>
        /// Call before every write. Copy-on-write: with RefCount 2 the writer gets its own copy and
        /// the old store drops to 1, so the other holder can then write in place. Every path clears
        /// HasChecksum because the values may change.
        /// </summary>
        public void Modify()
        {
            if (InternalStore == null)
            {
                InternalStore = new InternalValueStore();
            }
            else if (InternalStore.RefCount > 1)
            {
                var oldStore = InternalStore;
                InternalStore = new InternalValueStore(oldStore) { HasChecksum = false };
                Interlocked.Decrement(ref oldStore.RefCount);
            }
            else
            {
                InternalStore.HasChecksum = false;
            }
        }

        public SValueStore Clone()
        {
            // Shares the same store instead of copying it; the increment makes the next Modify on
            // either copy duplicate the dictionary first.
            SValueStore newCopy = new SValueStore
            {
                InternalStore = this.InternalStore,
            };
            if (InternalStore != null)
            {
                Interlocked.Increment(ref InternalStore.RefCount);
            }
            return newCopy;
        }

        public const string PlayerDamageDealtThisTurn = "PlayerDamageDealtThisTurn";
        public const string FreePowerActivation = "FreePowerActivation";

        /// <summary>
        /// Folds a CRC of all values into cur. With no flags a cached result is reused until the
        /// next Modify; any flag forces a fresh computation, and that result is not cached.
        /// </summary>
        public uint Checksum(uint cur, ChecksumFlags checksumFlags)
        {
            var result = cur;

            uint valueStoreCrc = 0;
            if (InternalStore != null)
            {
                if (checksumFlags == ChecksumFlags.None && InternalStore.HasChecksum)
                {
                    valueStoreCrc = InternalStore.Checksum;
                }
                else
                {
                    // ValueStore keys are saved in a dictionary and are therefore unordered.  To
                    // ensure a consistent result, we copy the values into a new list for ordering
                    var valueList = new List<KeyValuePair<string, object>>(InternalStore.Values);
                    // Ordinal key order makes two stores with equal contents give the same CRC
                    // whatever their insertion order.
                    valueList.Sort((x, y) => string.CompareOrdinal(x.Key, y.Key));

                    foreach (var item in valueList)
                    {
                        valueStoreCrc = ChecksumItem(item, valueStoreCrc, checksumFlags);
                    }

                    // Only the no-flags result is cached, because the cache is read back only when
                    // no flags are given.
                    if (checksumFlags == ChecksumFlags.None)
                    {
                        InternalStore.Checksum = valueStoreCrc;
                        InternalStore.HasChecksum = true;
                    }
                }
            }

            // An empty or null store still adds a 0, so it contributes to the result.
            result = CRC32.Add(valueStoreCrc, result);
            return result;
        }

        /// <summary>
        /// Same CRC as a fresh Checksum, but each line also shows the running CRC after that item,
        /// which helps find the first key where two states differ.
        /// </summary>
        public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
        {
            var result = cur;

            uint valueStoreCrc = 0;
            if (InternalStore != null)
            {
                // ValueStore keys are saved in a dictionary and are therefore unordered.  To
                // ensure a consistent result, we copy the values into a new list for ordering
                var valueList = new List<KeyValuePair<string, object>>(InternalStore.Values);
                valueList.Sort((x, y) => string.CompareOrdinal(x.Key, y.Key));

                foreach (var item in valueList)
                {
                    valueStoreCrc = ChecksumItem(item, valueStoreCrc, checksumFlags);
                    strb.AppendFormat($"{item.Key}: {item.Value} [{valueStoreCrc}]\n");
                }
            }

            result = CRC32.Add(valueStoreCrc, result);
            return result;
        }

        /// <summary>
        /// The key is always hashed. The value is hashed only for the listed types; any other type,
        /// null included, is logged and skipped, so the CRC ignores its value.
        /// </summary>
        private static uint ChecksumItem(KeyValuePair<string, object> item, uint cur, ChecksumFlags checksumFlags)
        {
            cur = CRC32.Add(item.Key, cur);
            if (item.Value is string stringValue)
            {
                cur = CRC32.Add(stringValue, cur);
            }
            else if (item.Value is sbyte sbyteValue)
            {
                cur = CRC32.Add(sbyteValue, cur);
            }
            else if (item.Value is byte byteValue)
            {
                cur = CRC32.Add(byteValue, cur);
            }
            else if (item.Value is short shortValue)
            {
                cur = CRC32.Add(shortValue, cur);
            }
            else if (item.Value is ushort ushortValue)
            {
                cur = CRC32.Add(ushortValue, cur);
            }
            else if (item.Value is int intValue)
            {
                cur = CRC32.Add(intValue, cur);
            }
            else if (item.Value is uint uintValue)
            {
                cur = CRC32.Add(uintValue, cur);
            }
            else if (item.Value is long longValue)
            {
                cur = CRC32.Add(longValue, cur);
            }
            else if (item.Value is ulong ulongValue)
            {
                cur = CRC32.Add(ulongValue, cur);
            }
            else if (item.Value is float floatValue)
            {
                cur = CRC32.Add(floatValue, cur);
            }
            else if (item.Value is IID)
            {
                // These id wrappers are hashed through their inner value field.
                cur = CRC32.Add(((IID)item.Value).value, cur);
            }
            else if (item.Value is GUID)
            {
                cur = CRC32.Add(((GUID)item.Value).value, cur);
            }
            else if (item.Value is DBID)
            {
                cur = CRC32.Add(((DBID)item.Value).value, cur);
            }
            else
            {
                XDebug.LogError($"Unhandled crc key: {item.Key} object: {item.Value}");
            }

            return cur;
        }

        #region IJsonCustomSerialize
        public bool Write(Json.WriteContext context)
        {
            // A null store is passed through as null rather than as an empty dictionary.
            return Json.WriteGenericDictionary(context, InternalStore?.Values, typeof(string), typeof(object));
        }

        public bool Parse(Json.ReadContext context)
        {
            var status = false;

            if (Json.ParseGenericDictionary(context,
                                            typeof(Dictionary<string, object>),
                                            typeof(Dictionary<string, object>),
                                            out object dataObject))
            {
                // Null data leaves the existing store unchanged and still counts as parsed.
                if (dataObject == null)
                {
                    status = true;
                }
                else if (dataObject is Dictionary<string, object> data)
                {
                    // Replaces the store directly without touching RefCount on the old one, and
                    // the new store starts with no cached checksum.
                    InternalStore = new InternalValueStore(data);
                    status = true;
                }
            }

            return status;
        }
        #endregion IJsonCustomSerialize
    }
}
