/*
 * Supplies two stateless placeholder types: a read-only collection that always holds nothing, and
 * an enumerator over nothing. The collection throws NotSupportedException from Add and Clear,
 * while Contains and Remove return false. Its own enumerator is an iterator that ends at once,
 * separate from EmptyEnumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace BrisaTec {
  internal class EmptyCollection<T> : ICollection<T> {
    #region public instance properties ...
    public int Count { get { return (0); } }
    public bool IsReadOnly { get { return (true); } }
    #endregion

    #region public instance methods ...
    public void Add(T item) { throw (new NotSupportedException()); }
    public void Clear() { throw (new NotSupportedException()); }
    public bool Contains(T item) { return (false); }
    /// <summary>
    /// Copies nothing, and does not check array or arrayIndex.
    /// </summary>
    public void CopyTo(T[] array, int arrayIndex) { return; }
    public IEnumerator<T> GetEnumerator() { yield break; }
    public bool Remove(T item) { return (false); }
    #endregion

    #region IEnumerable implementation ...
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    #endregion
  }

  internal class EmptyEnumerator<T> : IEnumerator<T> {
    #region public instance properties ...
    /// <summary>
    /// Current throws because MoveNext always returns false, so no element is ever reached; Reset
    /// and Dispose do nothing.
    /// </summary>
    public T Current { get { throw new InvalidOperationException(); } }
    object IEnumerator.Current { get { return Current; } }
    #endregion

    #region public instance methods ...
    public bool MoveNext() { return (false); }
    public void Reset() { return; }
    public void Dispose() { return; }
    #endregion
  }
}
