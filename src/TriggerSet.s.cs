/*
 * Stores a set of Trigger values as bits of one 64-bit word, in which trigger t takes bit 1UL <<
 * t. Static sets name common groups, and Aggregates maps group names to raw bits so that parsing
 * can accept them. Operators return new sets and leave their inputs unchanged, while Clear and
 * Parse change the value in place. Write emits the set either as trigger names joined by '|' or as
 * a hex string, and Parse accepts names, aggregate names and numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using BrisaTec.Util;

namespace BrisaTec.Ccg {
  public struct TriggerSet : BrisaTec.Util.IJsonCustomSerialize, IEquatable<TriggerSet> {
    #region Constants
    /// <summary>
    /// None is the empty set, with no bits set.
    /// </summary>
    public static TriggerSet None = new TriggerSet(0UL);
    /// <summary>
    /// The four global triggers cover owner, ally, opponent and opponent-ally; IsGlobal and NoMatch
    /// test against this set.
    /// </summary>
    public static TriggerSet Global = new TriggerSet(Trigger.OwnerGlobal, Trigger.AllyGlobal, Trigger.OpponentGlobal, Trigger.OpponentAllyGlobal);
    public static TriggerSet FriendlyGlobal = new TriggerSet(Trigger.OwnerGlobal, Trigger.AllyGlobal);
    public static TriggerSet EnemyGlobal = new TriggerSet(Trigger.OpponentGlobal, Trigger.OpponentAllyGlobal);
    /// <summary>
    /// Static fields initialize in text order, so sets built from Global must stay below it. This
    /// complement also holds every bit at or above Trigger.Last.
    /// </summary>
    public static TriggerSet NotGlobal = ~TriggerSet.Global;
    public static TriggerSet DealCombatDamage = new TriggerSet(Trigger.DealCombatDamageToPlayer, Trigger.DealCombatDamageToCreature);
    /// <summary>
    /// Turn-phase triggers grouped apart; NeverGlobalTriggerInverseMask is their complement and
    /// keeps every other bit.
    /// </summary>
    public static TriggerSet NeverGlobalTrigger = new TriggerSet(Trigger.BeginPlayPhase, Trigger.BeginOpponentPlayPhase, Trigger.EndPlayPhase, Trigger.EndOpponentPlayPhase);
    public static TriggerSet NeverGlobalTriggerInverseMask = ~TriggerSet.NeverGlobalTrigger;
    public static TriggerSet DrawOrDiscard = new TriggerSet(Trigger.Draw, Trigger.Discard);

    /// <summary>
    /// Parse uses these names when a token is not a Trigger name. The Range entries map to 0, so
    /// parsing them adds no bits. The initializer reads the static sets above, so it must stay
    /// below them.
    /// </summary>
    public static Dictionary<string, ulong> Aggregates = new Dictionary<string, ulong>() {
      {"None", 0},
      {"Global", TriggerSet.Global.value},
      {"FriendlyGlobal", TriggerSet.FriendlyGlobal.value},
      {"EnemyGlobal", TriggerSet.EnemyGlobal.value},
      {"DealCombatDamage", TriggerSet.DealCombatDamage.value},
      {"RangeUnlimited", 0},
      {"Range0", 0},
      {"Range1", 0},
      {"Range2", 0},
      {"Range3", 0},
      {"Range4", 0},
      {"Range5", 0},
      {"Range6", 0},
    };
    #endregion
    #region Members
    /// <summary>
    /// Bit t is set exactly when trigger t is in the set.
    /// </summary>
    ulong value;
    #endregion
    #region Constructor
    /// <summary>
    /// Takes raw bits; kept private so that callers build sets from Trigger values or through the
    /// operators.
    /// </summary>
    private TriggerSet(ulong value) { this.value = value; }
    public TriggerSet(TriggerSet other) { value = other.value; }
    /// <summary>
    /// For a ulong, the shift count uses only its low six bits, so Trigger values must stay below
    /// 64 to get distinct bits.
    /// </summary>
    public TriggerSet(Trigger flag) {value = 1UL << (Int32)flag;}
    /// <summary>
    /// Lets a single Trigger be passed wherever a TriggerSet is expected.
    /// </summary>
    public static implicit operator TriggerSet(Trigger flag) { return new TriggerSet(flag); }
    public TriggerSet(Trigger flag1, Trigger flag2){
      value = (1UL << (Int32)flag1) | (1UL << (Int32)flag2);
    }
    public TriggerSet(Trigger flag1, Trigger flag2, Trigger flag3){
      value = (1UL << (Int32)flag1) | (1UL << (Int32)flag2) | (1UL << (Int32)flag3);
    }
    public TriggerSet(Trigger flag1, Trigger flag2, Trigger flag3, Trigger flag4){
      value = (1UL << (Int32)flag1) | (1UL << (Int32)flag2) | (1UL << (Int32)flag3) | (1UL << (Int32)flag4);
    }
    /// <summary>
    /// Needs at least two triggers; any further ones are ORed in from the params array.
    /// </summary>
    public TriggerSet(Trigger flag1, Trigger flag2, params Trigger [] flags){
      value = (1UL << (Int32)flag1) | (1UL << (Int32)flag2);
      foreach (var flag in flags)
        value |= (1UL << (Int32)flag);
    }
    #endregion
    #region Override and Required boolean comparison methods
    /// <summary>
    /// Flips all 64 bits, including bits that belong to no named trigger.
    /// </summary>
    public static TriggerSet operator ~ (TriggerSet a) { return new TriggerSet(~a.value); }
    public static TriggerSet operator & (TriggerSet a, TriggerSet b) { return new TriggerSet(a.value & b.value); }
    public static TriggerSet operator & (TriggerSet a, Trigger flag) { return new TriggerSet(a.value & (1UL << (Int32)flag)); }
    public static TriggerSet operator & (Trigger flag, TriggerSet b) { return new TriggerSet(b.value & (1UL << (Int32)flag)); }
    public static TriggerSet operator | (TriggerSet a, TriggerSet b) { return new TriggerSet(a.value | b.value); }
    public static TriggerSet operator | (TriggerSet a, Trigger flag) { return new TriggerSet(a.value | (1UL << (Int32)flag)); }
    /// <summary>
    /// ORs raw bits in without checking them against Trigger.Last.
    /// </summary>
    public static TriggerSet operator | (TriggerSet a, ulong value) { return new TriggerSet(a.value | value); }
    public static TriggerSet operator | (Trigger flag, TriggerSet b) { return new TriggerSet(b.value | (1UL << (Int32)flag)); }
    /// <summary>
    /// Two sets are equal when their bits are identical, and the hash code follows the same bits.
    /// </summary>
    public static bool operator == (TriggerSet a, TriggerSet b) { return a.value == b.value; }
    public static bool operator != (TriggerSet a, TriggerSet b) { return !(a == b); }
    public override bool Equals(object obj) {return (obj is TriggerSet && Equals((TriggerSet)obj));}
    public bool Equals(TriggerSet other) {return (this.value == other.value);}
    public override int GetHashCode() { return value.GetHashCode(); }
    #endregion
    #region Public methods
    /// <summary>
    /// Mutates this value in place, unlike the operators.
    /// </summary>
    public void Clear(){value = 0;}
    /// <summary>
    /// True if at least one of the four global triggers is present.
    /// </summary>
    public Boolean IsGlobal {get { return HasAny(Global); }}
    public bool HasTrigger(Trigger trigger) { return ((value & (1UL << (int)trigger)) != 0); }
    /// <summary>
    /// True when the two sets share at least one bit.
    /// </summary>
    public bool HasAny(TriggerSet triggers){return ((value & (triggers.value)) != 0);}
    /// <summary>
    /// Takes the bits shared with triggers. Returns true when the shared bits are all global, all
    /// non-global, or absent, and false when they mix both kinds. For example, {Draw, OwnerGlobal}
    /// against {Draw, OwnerGlobal} gives false, and against {Draw} gives true.
    /// </summary>
    public bool NoMatch(TriggerSet triggers) {
      var A = value & triggers.value;
      return ((A & NotGlobal.value) == 0 || (A & Global.value) == 0);
    }
    #endregion
    #region Private methods
    /// <summary>
    /// Writes the set names joined by '|', or "0" when empty. Only bits from CastSpell up to below
    /// Last are named; "first" means a name is already written.
    /// </summary>
    void toString(StringBuilder strb) {
      if (value == 0) {
        strb.Append("0");
      }
      else {
        Boolean first = false;
        // Walks the enum range in ascending order, so names come out in bit order, for example
        // "Draw|Discard".
        for (Trigger i = Trigger.CastSpell; i < Trigger.Last; ++i) {
          if ((value & (1UL << (int)i)) != 0) {
            if (first) strb.Append('|');
            strb.Append(i.ToString());
            first = true;
          }
        }
      }
    }
    #endregion
    #region override ToString()
    public override string ToString() {
      var strb = new System.Text.StringBuilder();
      toString(strb);
      return (strb.ToString());
    }
    #endregion
    #region Json serialization
    /// <summary>
    /// Writes the set as a quoted JSON string; it fails with an error message on the context when
    /// no builder is present.
    /// </summary>
    public Boolean Write(Json.WriteContext context) {
      XDebug.Verify(true);

      if (!XDebug.Verify(context.strb != null))
      {
        context.Error = "context.strb was Null";
        return false;
      }

      // With the string-enum option, trigger names are written inside quotes. Otherwise the value
      // is written as quoted lowercase hex, for example bits 18 become "0x12".
      if ((context.options.flags & Json.OptionFlags.WriteEnumsAsStrings) != 0) {
        context.strb.Append('"');
        toString(context.strb);
        context.strb.Append('"');
      } else {
        context.strb.AppendFormat("\"0x{0:x}\"", value);
      }
      return (true);
    }

    /// <summary>
    /// Resolves one token in a fixed order: Trigger name, then aggregate name, then a number read
    /// by XString.TryParse. The result is ORed into value. Returns false and sets context.error
    /// when nothing matches.
    /// </summary>
    private bool parseTriggerFlag(Json.ReadContext context, Dictionary<string, Util.Reflection.ExFieldInfo> db, string tok) {
      if (db.ContainsKey(tok)) {
        // Reads the enum constant through reflection and converts it to Int32 before casting it
        // back to Trigger.
        Trigger t = (Trigger)Convert.ChangeType(db[tok].FI.GetRawConstantValue(), typeof(Int32));
        // Rejects enum values at or past Last, since they have no bit in the set.
        if (t < Trigger.Last) {
          value |= (1UL << (Int32)t);
        } else {
          context.error = string.Format("Unrecognized TriggerFlag value '{0}'  {1}.", tok, JsonUtil.GetErrorLine(context));
          XDebug.LogWarning(context.error);
          return false;
        }
      } else if (Aggregates.ContainsKey(tok)) {
        value |= Aggregates[tok];
      } else if (XString.TryParse(tok, out ulong result)) {
        value |= result;
      } else {
        context.error = string.Format("Unrecognized TriggerFlag value '{0}'  {1}.", tok, JsonUtil.GetErrorLine(context));
        XDebug.LogWarning(context.error);
        return false;
      }
      return true;
    }
    public Boolean Parse(Json.ReadContext context) {
      XDebug.Verify(true);
      // Field info for Trigger lets each token be looked up by enum name.
      var db = Util.Reflection.GetFieldInfo(typeof(Trigger));
      // Reset value in case we run after a reset
      value = 0;
      // Trigger enums are ascending values of a bit (1UL<<i), so we OR them in.
      do {
        // First tries a quoted string. If there is none and no error was raised, the value is read
        // as a bare token instead.
        string triggerList = JsonUtil.GetString(context);
        if (triggerList == null) {
          if (context.error != null) return (false);
          string byValue = JsonUtil.GetToken(context);
          if (byValue == null) {
            context.error = string.Format("Expected TriggerFlag value  {0}.", JsonUtil.GetErrorLine(context));
            XDebug.LogWarning(context.error);
            return (false);
          }
          if (!parseTriggerFlag(context, db, byValue)) return false;
        } else {
          int position = 0;
          // Splits the string on '|' and allows whitespace around it, so "Draw | Discard" sets
          // both bits.
          string tok = JsonUtil.GetToken(triggerList, ref position);
          while (tok != null) {
            if (!parseTriggerFlag(context, db, tok)) return false;
            JsonUtil.SkipWhitespace(triggerList, ref position);
            if (position >= triggerList.Length) break; // Strings will usually end here.
            // Any character other than '|' between tokens is a parse error.
            if (triggerList[position] != '|') {
              context.error = string.Format("Expected '|' in TriggerFlags {0}.", JsonUtil.GetErrorLine(context));
              XDebug.LogWarning(context.error);
              return false;
            }
            ++position;
            tok = JsonUtil.GetToken(triggerList, ref position);
          }
        }
      } while (JsonUtil.GetChar(context, '|'));
      return true;
    }
    #endregion
  }
}
