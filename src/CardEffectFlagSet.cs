/*
 * Wraps a 64-bit bit set in which each CardEffectFlag value, cast to int, is the index of one bit.
 * Sets are built from flag lists or a single flag through the implicit conversion, combined with
 * bitwise operators, and compared by their raw bits. JSON parsing, writing and ToString all go
 * through BitSetCustomJsonSerializer, typed by CardEffectFlag.
 */
using System;
using BrisaTec.Util;
using static BrisaTec.Util.Json;

namespace BrisaTec.Ccg
{
  /// <summary>Mappings for the bits in CardEffect.Flags.</summary>
  public struct CardEffectFlagSet : IJsonCustomSerialize, IEquatable<CardEffectFlagSet>
  {
    public const int Bits = 64;
    public static readonly int FlagCount = Enum.GetValues(typeof(CardEffectFlag)).Length;

    BitSet64 bits;

    public CardEffectFlagSet(params CardEffectFlag[] events)
    {
      // Zeroes every field before the loop, so the result holds exactly the passed flags; with no
      // arguments the set is empty.
      this = new CardEffectFlagSet(); // Force empty bits.
      foreach (var e in events)
        bits.Set((int) e);
    }

    public static implicit operator CardEffectFlagSet(CardEffectFlag flag)
    {
      return new CardEffectFlagSet(flag);
    }
    CardEffectFlagSet(BitSet64 bits) { this.bits = bits; }

    public bool HasAnyFlags { get { return bits.HasBits; } }
    /// <summary>
    /// True only when every listed flag's bit is set, so an empty argument list returns true.
    /// </summary>
    public bool HasFlags(params CardEffectFlag[] flags)
    {
      foreach (var flag in flags)
        if (!bits.IsSet((int) flag))
          return false;
      return true;
    }

    /// <summary>
    /// Each operator works on the whole 64-bit word, so ~ also sets bits that no CardEffectFlag
    /// maps to.
    /// </summary>
    public static CardEffectFlagSet operator &(CardEffectFlagSet a, CardEffectFlagSet b) { return new CardEffectFlagSet(a.bits & b.bits); }
    public static CardEffectFlagSet operator |(CardEffectFlagSet a, CardEffectFlagSet b) { return new CardEffectFlagSet(a.bits | b.bits); }
    public static CardEffectFlagSet operator ^(CardEffectFlagSet a, CardEffectFlagSet b) { return new CardEffectFlagSet(a.bits ^ b.bits); }
    public static CardEffectFlagSet operator ~(CardEffectFlagSet a) { return new CardEffectFlagSet(~a.bits); }
    public static bool operator ==(CardEffectFlagSet a, CardEffectFlagSet b) { return a.bits == b.bits; }
    public static bool operator !=(CardEffectFlagSet a, CardEffectFlagSet b) { return a.bits != b.bits; }

    /// <summary>
    /// Its default value has no bits set.
    /// </summary>
    public static CardEffectFlagSet None;

    public override bool Equals(object obj)
    {
      // A null or differently typed object gives false before the unboxing cast runs.
      return (obj is CardEffectFlagSet) && Equals((CardEffectFlagSet) obj);
    }

    public bool Equals(CardEffectFlagSet other) { return bits.Equals(other.bits); }

    public override int GetHashCode() { return bits.GetHashCode(); }

    #region IJsonCustomSerialize Implementation

    /// <summary>
    /// Fills bits in place through ref, with CardEffectFlag telling the serializer which flags it
    /// maps.
    /// </summary>
    public bool Parse(ReadContext context)
    {
      return BitSetCustomJsonSerializer.Parse<CardEffectFlag>(ref bits, context);
    }

    public bool Write(WriteContext context)
    {
      return BitSetCustomJsonSerializer.Write<CardEffectFlag>(bits, context);
    }

    #endregion

    public override string ToString()
    {
      return BitSetCustomJsonSerializer.ToString<CardEffectFlag>(bits);
    }
  }
} // namespace BrisaTec.Ccg
