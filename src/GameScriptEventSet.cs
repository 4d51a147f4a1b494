using BrisaTec.Util;
using static BrisaTec.Util.Json;

namespace BrisaTec.Ccg
{
  /// <summary>A set of GameScriptEvent values, written in data as "A|B" like the other flag sets.</summary>
  public struct GameScriptEventSet : IJsonCustomSerialize
  {
    BitSet64 bits;

    public GameScriptEventSet(params GameScriptEvent[] events)
    {
      this = new GameScriptEventSet(); // Force empty bits.
      foreach (var e in events)
        bits.Set((int) e);
    }

    GameScriptEventSet(BitSet64 bits) { this.bits = bits; }

    public bool HasAnyFlags { get { return bits.HasBits; } }

    /// <summary>
    /// True only if every listed event is in the set; an empty list returns true.
    /// </summary>
    public bool HasFlags(params GameScriptEvent[] events)
    {
      foreach (var e in events)
        if (!bits.IsSet((int) e))
          return false;
      return true;
    }

    public static GameScriptEventSet operator &(GameScriptEventSet a, GameScriptEventSet b) { return new GameScriptEventSet(a.bits & b.bits); }

    #region IJsonCustomSerialize Implementation

    public bool Parse(ReadContext context)
    {
      return BitSetCustomJsonSerializer.Parse<GameScriptEvent>(ref bits, context);
    }

    public bool Write(WriteContext context)
    {
      return BitSetCustomJsonSerializer.Write<GameScriptEvent>(bits, context);
    }

    #endregion

    public override string ToString()
    {
      return BitSetCustomJsonSerializer.ToString<GameScriptEvent>(bits);
    }
  }
}
