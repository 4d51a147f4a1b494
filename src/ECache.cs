/*
 * Holds an int array together with a cached CRC32 of its elements, folded value by value from 0.
 * The cache is recomputed whenever values is replaced: in the constructor, in Parse and after JSON
 * deserialization. Checksum and Print read that cache to extend a caller's running checksum, and
 * Print can also rebuild the CRC element by element and verify it against the cache.
 */
using System.Text;
using BrisaTec;
using BrisaTec.Util;
using static BrisaTec.Util.Json;

namespace BrisaTec.Ccg
{
  /// <summary>Sourcing/triggering variables for CardEffects.</summary>
  public struct ECache : IJsonSerializeReceiver, IJsonCustomSerialize
  {
    [SerializeToJson] int[] values;
    /// <summary>
    /// Should equal computeCRC() for the current values, and stays 0 while values is null.
    /// </summary>
    uint crc;

    public ECache(int[] values)
    {
      this.values = null;
      crc = 0;
      if (values != null)
      {
        // Copies the caller's array, so later edits to it cannot change values without updating
        // crc.
        this.values = new int[values.Length];
        for (int i = 0; i < values.Length; ++i)
          this.values[i] = values[i];
        crc = computeCRC();
      }
    }

    public int this[int index]
    {
      get
      {
        // A null array or an out-of-range index fails the check and yields 0 instead of indexing.
        if (!XDebug.Verify(values != null && index >= 0 && index < values.Length))
          return 0;
        return values[index];
      }
    }

    public int[] GetValues()
    {
      if (!XDebug.Verify(values != null))
        return null;
      // Hands out a copy, so callers cannot alter values behind the cached crc.
      var copiedValues = new int[values.Length];
      for (var i = 0; i < values.Length; ++i)
        copiedValues[i] = values[i];
      return copiedValues;
    }

    public bool Equals(ECache other)
    {
      if (values != null)
      {
        if (other.values == null)
          return false;
        // Same array reference is equal without a scan; arrays of different length fail the check
        // and compare unequal.
        if (values == other.values)
          return true;
        if (!XDebug.Verify(values.Length == other.values.Length))
          return false;
        for (int i = 0; i < values.Length; ++i)
        {
          if (values[i] != other.values[i])
            return false;
        }
        return true;
      }
      // Two caches with null values are equal.
      return other.values == null;
    }

    /// <summary>
    /// Folds the cached crc into the caller's running value without reading the array again.
    /// </summary>
    public uint Checksum(uint crc) { return CRC32.Add(this.crc, crc); }

    public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
    {
      ParamGuard nothrow = new ParamGuard();
      // Here the CRC is rebuilt from values, each element printed with its running checksum, then
      // checked against the cached crc; cur only advances when values is non-null.
      if ((checksumFlags & ChecksumFlags.ForceRecalculate) != 0)
      {
        if (XDebug.Verify(values != null, nothrow))
        {
          uint vc = 0;
          for (int i = 0; i < values.Length; ++i)
          {
            vc = CRC32.Add(values[i], vc);
            strb.AppendFormat("effectCache[{0}]: {1} [{2:x}]\n", i, values[i], vc);
          }
          XDebug.Verify(vc == crc, nothrow);
          // The assignment inside the arguments advances cur, which is returned so calls can
          // chain.
          strb.AppendFormat("effectCache: {0:x} [{1:x}]\n", vc, cur = CRC32.Add(vc, cur));
        }
      }
      else
      {
        strb.AppendFormat("effectCache: {0} [{1:x}]\n", crc, cur = CRC32.Add(crc, cur));
        XDebug.Verify(crc == computeCRC(), nothrow);
      }
      return cur;
    }

    #region IJsonSerializeReceiver Implementation

    public void OnBeforeJsonSerialize(OptionFlags flags) { }
    /// <summary>
    /// Deserialization sets values directly, so crc must be rebuilt here.
    /// </summary>
    public void OnAfterJsonDeserialize(OptionFlags flags) { crc = computeCRC(); }

    uint computeCRC()
    {
      uint crc = 0;
      if (values != null)
        foreach (var value in values)
          crc = CRC32.Add(value, crc);
      return crc;
    }

    #endregion

    #region IJsonCustomSerialize Implementation

    public bool Write(WriteContext context)
    {
      return context.WriteList(values, typeof(int));
    }

    public bool Parse(ReadContext context)
    {
      object obj;
      if (!context.ParseArray(typeof(int[]), out obj))
        return false;
      values = obj as int[];
      // A null result, such as a JSON null, leaves values null and still succeeds with crc 0; only
      // a non-null object of another type fails.
      if (values == null && obj != null)
      {
        XDebug.LogWarning(string.Format("Failed to cast {0} as int[]", obj.ToString()));
        return false;
      }
      crc = computeCRC();
      return true;
    }

    #endregion

  }
}
