/*
 * Keeps elements in insertion order, each stored with the running total of all weights up to and
 * including it, so a single random number below the grand total selects one element. Add and
 * AddRange extend the total from the last entry. Pick and PickAndRemove draw from rng, bounded by
 * the last entry's total, and hand the list and a comparison to Algorithm.Pick. RemoveAt lowers
 * the totals after the removed slot, and the enumerator turns totals back into per-element
 * weights.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace BrisaTec.Util {
	// A helper class for picking random elements from a weighted list.
	public class Picker<T> : IEnumerable<KeyValuePair<T, int>>
	{
		private readonly Func<T, int> GetWeight;

		/// <summary>
		/// Running totals of weight; for weights 2, 3, 5 the stored totals are 2, 5, 10.
		/// </summary>
		private readonly List<PickerEntry> Entries = new List<PickerEntry>();

		private struct PickerEntry
		{
			public readonly T Element;
			public readonly int CumulativeWeight;

			public PickerEntry(T element, int cumulativeWeight)
			{
				Element = element;
				CumulativeWeight = cumulativeWeight;
			}
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}

		public IEnumerator<KeyValuePair<T, int>> GetEnumerator() {
			int previous = 0;
			foreach (var entry in this.Entries) {
				// Subtracting neighbouring totals recovers each weight: 2, 5, 10 yields 2, 3, 5.
				yield return KeyValuePairExtensions.Create(entry.Element, entry.CumulativeWeight - previous);
				previous = entry.CumulativeWeight;
			}
		}

		// Constructor
		public Picker() : this(DefaultGetWeight) {}

		public Picker(Func<T, int> getWeight)
		{
			GetWeight = getWeight;
		}

		public Picker(Picker<T> other)
		{
			GetWeight = other.GetWeight;
			// Copies the entry structs, so later adds or removes on either picker leave the
			// other's list unchanged.
			Entries.AddRange(other.Entries);
		}

		public int Count => Entries.Count;

		public void Add(T element)
		{
			Add(element, GetWeight(element));
		}

		public void Add(T element, int weight)
		{
			int cumulativeWeight = weight;
			if (Entries.Count > 0)
			{
				cumulativeWeight = Entries[Entries.Count - 1].CumulativeWeight + weight;
			}

			Entries.Add(new PickerEntry(element, cumulativeWeight));
		}

		public void AddRange(IEnumerable<T> elements) {
			int cumulativeWeight = 0;
			if (Entries.Count > 0)
			{
				cumulativeWeight = Entries[Entries.Count - 1].CumulativeWeight;
			}

			foreach (var element in elements) {
				cumulativeWeight += GetWeight(element);
				Entries.Add(new PickerEntry(element, cumulativeWeight));
			}
		}

		public void Clear()
		{
			Entries.Clear();
		}

		// Pick with replacement
		public T Pick(IRng rng)
		{
			if (!XDebug.Verify(rng != null && Entries.Count > 0)) {
				return default(T);
			}

			// The last entry's total is the sum of every weight and bounds the draw.
			int pickedWeight = rng.GenerateInt(Entries[Entries.Count-1].CumulativeWeight);

			int pickedIndex = Algorithm.Pick(Entries, pickedWeight, Pick);
			return Entries[pickedIndex].Element;
		}

		public T PickAndRemove(IRng rng) {
			if (!XDebug.Verify(Entries.Count > 0)) {
				return default(T);
			}

			int pickedIndex = Algorithm.Pick(Entries, rng.GenerateInt(Entries[Entries.Count-1].CumulativeWeight), Pick);

			T item = Entries[pickedIndex].Element;
			this.RemoveAt(pickedIndex);
			return item;
		}

		public void Remove(T element) {
			var entriesSize = Entries.Count;
			for (var index = 0; index < entriesSize; index++)
			{
				var entry = Entries[index];
				// Only the first matching element is removed.
				if (!entry.Element.Equals(element)) {
					continue;
				}

				RemoveAt(index);
				break;
			}
		}

		private void RemoveAt(int index) {
			// Example: with totals 2, 5, 10, index 1 gives weight 3, the following entry shifts
			// down as 7, and dropping the last slot leaves 2, 7.
			var weight = Entries[index].CumulativeWeight - (index > 0 ? Entries[index-1].CumulativeWeight : 0);
			for (var i = index; i < Entries.Count - 1; ++i) {
				Entries[i] = new PickerEntry(Entries[i+1].Element, Entries[i+1].CumulativeWeight - weight);
			}
			Entries.RemoveAt(Entries.Count-1);
		}

        public T[] ToArray()
        {
            var array = new T[Entries.Count];
            for (var index = 0; index < Entries.Count; index++)
            {
	            var entry = Entries[index];
                array[index] = entry.Element;
            }

            return array;
        }

		/// <summary>
		/// Returns a negative number when the drawn value is below this entry's total, zero when
		/// equal, and a positive number when above.
		/// </summary>
		private static int Pick(int pickedWeight, PickerEntry entry) {
			return pickedWeight - entry.CumulativeWeight;
		}

		/// <summary>
		/// Gives every element an equal weight of 1.
		/// </summary>
		private static int DefaultGetWeight(T element) {
			return 1;
		}
	}
}
