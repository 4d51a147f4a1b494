/*
 * Wraps a 64-bit BitSet64 so that each TargetFlag value is one bit index, and builds set algebra
 * on top of it: operators, any/all queries and per-flag properties. Zone and type checks decide
 * what a set may target. PostProcess widens a set with the flags its special targets imply. Flags
 * are read from JSON either as a raw bit string or as '|'-separated names of single flags or of
 * presets; the preset table is filled by reflection over TargetFlagPreset's public static fields
 * the first time a name is parsed. Named parsing, writing and ToString all mask the result with
 * TargetFlagPreset.NonDeprecated, so deprecated bits are dropped there.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public struct TargetFlagSet : IEquatable<TargetFlagSet>, IJsonCustomSerialize
	{
		/// <summary>
		/// The only instance state, so equality, hashing and every query depend on these bits
		/// alone; a default-constructed set has no bits and is the empty set.
		/// </summary>
		BitSet64 bits;

		const int BitCount = 64;

		/// <summary>
		/// Null until staticInitialize runs, then maps each public static field name of
		/// TargetFlagPreset to that field's value.
		/// </summary>
		static Dictionary<string, TargetFlagSet> PresetNameToPresets;

		#region Serialization
		static void staticInitialize()
		{
			// Later calls return here, so the reflection scan happens only once per run.
			if (PresetNameToPresets != null) {
				return;
			}
			Dictionary<string, TargetFlagSet> presetNameToPresets = new Dictionary<string, TargetFlagSet>();

			// The table is built in a local and assigned to the static field only when complete,
			// so the null check above never sees a half-filled dictionary.
			FieldInfo[] fields = typeof(TargetFlagPreset).GetFields(BindingFlags.Static | BindingFlags.Public);
			if (fields != null) {
				foreach (FieldInfo field in fields) {
					// Each public static field of TargetFlagPreset must hold a TargetFlagSet, or
					// this cast throws.
					presetNameToPresets.Add(field.Name, (TargetFlagSet)field.GetValue(null));
				}
			}
			PresetNameToPresets = presetNameToPresets;
		}
		#endregion

		#region Constructors

		public TargetFlagSet(TargetFlag flag)
		{
			// Assigning a fresh default value gives every field a value before the struct is used
			// and starts from an empty set.
			this = new TargetFlagSet();
			// The enum's integer value is used directly as the bit index, so a flag with value 3
			// sets bit 3.
			bits.Set((int)flag);
		}

		/// <summary>
		/// An empty argument list gives an empty set, and flags that repeat just set the same bit
		/// again.
		/// </summary>
		public TargetFlagSet(params TargetFlag[] flags)
		{
			this = new TargetFlagSet();

			foreach (var flag in flags) {
				bits.Set((int)flag);
			}
		}

		/// <summary>
		/// Takes a raw bit set without checks; the operators use it to wrap their bitwise results.
		/// </summary>
		internal TargetFlagSet(BitSet64 bits)
		{
			this.bits = bits;
		}
		#endregion

		#region Query
		public bool HasAnyFlags()
		{
			return this.bits.HasBits;
		}

		/// <summary>
		/// True as soon as one listed flag is set; with no arguments it returns false.
		/// </summary>
		public bool HasAnyFlags(params TargetFlag[] flags)
		{
			foreach (var flag in flags) {
				if (bits.IsSet((int)flag)) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Intersects the two bit sets, so it is true when the sets share at least one flag.
		/// </summary>
		public bool HasAnyFlags(TargetFlagSet flags)
		{
			return (bits & flags.bits).HasBits;
		}

		public bool HasFlags(TargetFlag flag)
		{
			return bits.IsSet((int)flag);
		}

		/// <summary>
		/// Every listed flag must be set; with no arguments the loop never runs and the result is
		/// true.
		/// </summary>
		public bool HasFlags(params TargetFlag[] flags)
		{
			foreach (var flag in flags) {
				if (!bits.IsSet((int)flag)) {
					return false;
				}
			}
			return true;
		}
		#endregion

		#region Operators

		/// <summary>
		/// The single-flag operators turn the flag into a one-bit set and reuse the set operators,
		/// which is what makes "set |= flag" work in ParseToken.
		/// </summary>
		public static TargetFlagSet operator &(TargetFlagSet a, TargetFlag b)
		{
			return a & new TargetFlagSet(b);
		}

		public static TargetFlagSet operator |(TargetFlagSet a, TargetFlag b)
		{
			return a | new TargetFlagSet(b);
		}

		public static TargetFlagSet operator &(TargetFlagSet a, TargetFlagSet b)
		{
			return new TargetFlagSet(a.bits & b.bits);
		}
		public static TargetFlagSet operator |(TargetFlagSet a, TargetFlagSet b)
		{
			return new TargetFlagSet(a.bits | b.bits);
		}

		public static TargetFlagSet operator ^(TargetFlagSet a, TargetFlagSet b)
		{
			return new TargetFlagSet(a.bits ^ b.bits);
		}

		/// <summary>
		/// Inverts all 64 bits, including bit positions that no TargetFlag value uses.
		/// </summary>
		public static TargetFlagSet operator ~(TargetFlagSet a)
		{
			return new TargetFlagSet(~a.bits);
		}

		public static bool operator ==(TargetFlagSet a, TargetFlagSet b)
		{
			return a.bits == b.bits;
		}

		public static bool operator !=(TargetFlagSet a, TargetFlagSet b)
		{
			return a.bits != b.bits;
		}

		public override bool Equals(object obj)
		{
			// A boxed TargetFlagSet compares by bits; any other type, or null, is unequal.
			return obj is TargetFlagSet && Equals((TargetFlagSet)obj);
		}
		#endregion

		#region IEquatable<TargetFlagSet>

		public bool Equals(TargetFlagSet other)
		{
			return this.bits.Equals(other.bits);
		}
		#endregion

		public override int GetHashCode()
		{
			return this.bits.GetHashCode();
		}

		#region Properties
		/// <summary>
		/// True only when the bits equal exactly those of TargetFlagPreset.None.
		/// </summary>
		public bool TargetsNone { get { return Equals(TargetFlagPreset.None); } }

		/// <summary>
		/// Specifically targets inheriting target from ability.
		/// </summary>
		public bool InheritsTargetFromAbility
		{
			get { return HasFlags(TargetFlag.InheritTarget); }
		}

		/// <summary>
		/// Specifically targets effect controller.
		/// </summary>
		public bool TargetsEffectController
		{
			get { return HasFlags(TargetFlag.EffectController); }
		}

		public bool HasRedirectFlag
		{
			// True when any flag in the RedirectFlags preset is present.
			get { return HasAnyFlags(TargetFlagPreset.RedirectFlags); }
		}

		public bool TargetsOpposingPlayer
		{
			get { return HasFlags(TargetFlag.OpposingPlayer); }
		}

		public bool TargetsOccupyingCreature
		{
			get { return HasFlags(TargetFlag.OccupyingCreature); }
		}

		public bool TargetsOccupyinganeEnchantment
		{
			get { return HasFlags(TargetFlag.OccupyingLaneEnchantment); }
		}

		public bool TargetsActivator
		{
			get { return HasFlags(TargetFlag.Activator); }
		}

		public bool TargetsAbilitySource
		{
			get { return HasFlags(TargetFlag.AbilitySource); }
		}
		public bool TargetsTargetController
		{
			get { return HasFlags(TargetFlag.TargetController); }
		}

		public bool TargetsOpposingController
		{
			get { return HasFlags(TargetFlag.TargetOpposingController); }
		}

		public bool TargetsLane
		{
			get { return HasFlags(TargetFlag.Lane); }
		}

		public bool TargetsActivatorLane
		{
			get { return HasFlags(TargetFlag.ActivatorLane); }
		}

		public bool TargetsTargetLane
		{
			get { return HasFlags(TargetFlag.TargetLane); }
		}

		public bool TargetsCreature
		{
			get { return HasFlags(TargetFlag.Creature); }
		}

		public bool TargetsLaneEnchantment
		{
			get { return HasFlags(TargetFlag.LaneEnchantment); }
		}

		public bool TargetsPower
		{
			// PostProcess adds Power and Path whenever Activator or AbilitySource is set, so this
			// returns false for such sets even when the Power bit is on; TargetsPath below works
			// the same way.
			get { return HasFlags(TargetFlag.Power) && !TargetsActivator && !TargetsAbilitySource; }
		}

		public bool TargetsPath
		{
			get { return HasFlags(TargetFlag.Path) && !TargetsActivator && !TargetsAbilitySource; }
		}

		public bool CanTargetSelf
		{
			// Selection is allowed by default; only an explicit ExcludeSelf bit forbids it.
			get { return !HasFlags(TargetFlag.ExcludeSelf); }
		}
		#endregion

		#region Queries
		/// <summary>
		/// Ignores this set's bits entirely: the answer depends only on the type, and seven types
		/// are accepted.
		/// </summary>
		public bool IsValidActivatorTarget(ActionTarget.Type targetType)
		{
			switch (targetType) {
			case ActionTarget.Type.Card:
			case ActionTarget.Type.Creature:
			case ActionTarget.Type.LaneEnchantment:
			case ActionTarget.Type.PlayerModifier:
			case ActionTarget.Type.Brand:
			case ActionTarget.Type.Path:
			case ActionTarget.Type.Power:
				return true;
			}
			return false;
		}

		/// <summary>
		/// Each of the four named relations requires its own flag; any other relation value passes.
		/// Example: a set with only Owner gets false for Opponent and true for Owner.
		/// </summary>
		public bool CanTargetRelation(Relation relation)
		{
			if (relation == Relation.Owner	&& !HasFlags(TargetFlag.Owner)) return false;
			if (relation == Relation.Opponent	&& !HasFlags(TargetFlag.Opponent)) return false;
			if (relation == Relation.Ally	&& !HasFlags(TargetFlag.Ally)) return false;
			if (relation == Relation.OpponentAlly	&& !HasFlags(TargetFlag.OpponentAlly)) return false;
			return true;
		}

		public bool CanTargetType(ISEntity entity)
		{
			// A null entity fails the check and is reported as not targetable.
			if (!XDebug.Verify(entity != null)) {
				return false;
			}

			var targetType = entity.ActionTargetType;
			if (targetType == ActionTarget.Type.Card || targetType == ActionTarget.Type.LibraryCard) {
				// A plain Card passes at once when the Card flag is set, before any zone is looked
				// at, so it also covers cards in hand or graveyard.
				if (targetType == ActionTarget.Type.Card) {
					if (HasFlags(TargetFlag.Card)) {
						return true;
					}
				}

				// Otherwise a card is judged by the type of its card data, so a card whose data is
				// a creature is checked as Creature in its zone.
				if (entity.HasCard && entity.CardData != CardData.Invalid) {
					targetType = entity.CardData.ActionTargetType;
				}
			}
			return CanTargetType(entity.Zone, targetType);
		}

		/// <summary>
		/// Lookup table of zone by entity type. On the field the general flags apply; in hand,
		/// graveyard and library only the zone-specific flags count, and lanes, players, slots,
		/// brands, paths and powers are never targetable there.
		/// </summary>
		public bool CanTargetType(TargetZone zone, ActionTarget.Type targetType)
		{
			switch (zone) {
			case TargetZone.InPlay:
				switch (targetType) {
				case ActionTarget.Type.Card: return HasFlags(TargetFlag.Card);
				// Library cards can be targeted only while in the library zone, where they always
				// pass.
				case ActionTarget.Type.LibraryCard: return false;
				case ActionTarget.Type.Creature: return HasFlags(TargetFlag.Creature);
				case ActionTarget.Type.LaneEnchantment: return HasFlags(TargetFlag.LaneEnchantment);
				case ActionTarget.Type.Lane: return HasFlags(TargetFlag.Lane);
				case ActionTarget.Type.Player: return HasFlags(TargetFlag.Player);
				case ActionTarget.Type.PlayerModifier: return HasFlags(TargetFlag.PlayerModifier);
				case ActionTarget.Type.PlayerModifierSlot: return HasFlags(TargetFlag.PlayerModifierSlot);
				case ActionTarget.Type.Library: return HasFlags(TargetFlag.Library);
				case ActionTarget.Type.Graveyard: return HasFlags(TargetFlag.Graveyard);
				case ActionTarget.Type.Brand: return HasFlags(TargetFlag.Brand);
				case ActionTarget.Type.Path: return HasFlags(TargetFlag.Path);
				case ActionTarget.Type.Power: return HasFlags(TargetFlag.Power);
				}
				break;

			case TargetZone.Hand:
				switch (targetType) {
				case ActionTarget.Type.Card: return HasFlags(TargetFlag.SpellInHand);
				case ActionTarget.Type.LibraryCard: return false;
				case ActionTarget.Type.Creature: return HasFlags(TargetFlag.CreatureInHand);
				case ActionTarget.Type.LaneEnchantment: return HasFlags(TargetFlag.LaneEnchantmentInHand);
				case ActionTarget.Type.Lane: return false;
				case ActionTarget.Type.Player: return false;
				case ActionTarget.Type.PlayerModifier: return HasFlags(TargetFlag.PlayerModifierInHand);
				case ActionTarget.Type.PlayerModifierSlot: return false;
				case ActionTarget.Type.Library: return false;
				case ActionTarget.Type.Graveyard: return false;
				case ActionTarget.Type.Brand: return false;
				case ActionTarget.Type.Path: return false;
				case ActionTarget.Type.Power: return false;
				}
				break;

			case TargetZone.Graveyard:
				switch (targetType) {
				case ActionTarget.Type.Card: return HasFlags(TargetFlag.SpellInGraveyard);
				case ActionTarget.Type.LibraryCard: return false;
				case ActionTarget.Type.Creature: return HasFlags(TargetFlag.CreatureInGraveyard);
				case ActionTarget.Type.LaneEnchantment: return HasFlags(TargetFlag.LaneEnchantmentInGraveyard);
				case ActionTarget.Type.Lane: return false;
				case ActionTarget.Type.Player: return false;
				case ActionTarget.Type.PlayerModifier: return HasFlags(TargetFlag.PlayerModifierInGraveyard);
				case ActionTarget.Type.PlayerModifierSlot: return false;
				case ActionTarget.Type.Library: return false;
				case ActionTarget.Type.Graveyard: return false;
				case ActionTarget.Type.Brand: return false;
				case ActionTarget.Type.Path: return false;
				case ActionTarget.Type.Power: return false;
				}
				break;

			case TargetZone.Library:
				switch (targetType) {
				case ActionTarget.Type.Card: return HasFlags(TargetFlag.SpellInLibrary);
				case ActionTarget.Type.LibraryCard: return true;
				case ActionTarget.Type.Creature: return HasFlags(TargetFlag.CreatureInLibrary);
				case ActionTarget.Type.LaneEnchantment: return HasFlags(TargetFlag.LaneEnchantmentInLibrary);
				case ActionTarget.Type.Lane: return false;
				case ActionTarget.Type.Player: return false;
				case ActionTarget.Type.PlayerModifier: return HasFlags(TargetFlag.PlayerModifierInLibrary);
				case ActionTarget.Type.PlayerModifierSlot: return false;
				case ActionTarget.Type.Library: return false;
				case ActionTarget.Type.Graveyard: return false;
				case ActionTarget.Type.Brand: return false;
				case ActionTarget.Type.Path: return false;
				case ActionTarget.Type.Power: return false;
				}
				break;
			}
			// Any zone or type that the switches do not list falls through to here and is allowed.
			return true;
		}

		public bool CanTargetCardType
		{
			get { return HasAnyFlags(TargetFlag.Card, TargetFlag.Creature, TargetFlag.LaneEnchantment, TargetFlag.PlayerModifier); }
		}
		#endregion

		#region Post Processing

		/// <summary>
		/// Adds the implied type and relation flags for the special targets
		/// (effect controller, activator, ability source, controllers,
		/// opposing player, occupying creature and lanes).
		/// </summary>
		public void PostProcess()
		{
			if (TargetsEffectController) {
				this = this | new TargetFlagSet(TargetFlag.Owner, TargetFlag.Player);
				return;
			}

			// If it involves targeting activator or ability source, we just add creature,
			// lane enchantment, and player modifier.
			if (TargetsActivator || TargetsAbilitySource) {
				this = this | TargetFlagPreset.AnyRelation | new TargetFlagSet(TargetFlag.Creature, TargetFlag.LaneEnchantment, TargetFlag.PlayerModifier, TargetFlag.Card, TargetFlag.Path, TargetFlag.Power);
				return;
			}

			//
			// If we target a controller,
			//
			if (this.TargetsTargetController) {
				// Targeting a controller or the opposing controller resolves to a player of any
				// relation.
				this = this | TargetFlagPreset.AnyRelation | new TargetFlagSet(TargetFlag.Player);
				return;
			}

			//
			// If we target a controller of combat target (the defending controller),
			//
			if (TargetsOpposingController) {
				this = this | TargetFlagPreset.AnyRelation | new TargetFlagSet(TargetFlag.Player);
				return;
			}

			//
			// If we target the defending player during combat, add graveyard.
			//
			if (TargetsOpposingPlayer) {
				this = this | new TargetFlagSet(TargetFlag.Graveyard);
				return;
			}

			if (TargetsOccupyingCreature) {
				// An occupying creature is a creature. AnyRelation is added only when no relation
				// bit is present, so a relation limit that is already set stays in force.
				this = this | new TargetFlagSet(TargetFlag.Creature);
				// If anyrelation not set, set this.
				if (!(this & TargetFlagPreset.AnyRelation).HasAnyFlags()) {
					this = this | TargetFlagPreset.AnyRelation;
				}
			} else if ((this & new TargetFlagSet(TargetFlag.ActivatorLane, TargetFlag.TargetLane)).HasAnyFlags()) {
				this = this | new TargetFlagSet(TargetFlag.Lane);
			}
		}
		#endregion

		#region IJsonCustomSerialize
		/// <summary>
		/// Accepts three forms: an empty string means None, a string BitSet64 can parse is stored
		/// as read, and anything else goes through FromString. Only a missing string sets
		/// context.error.
		/// </summary>
		public bool Parse(BrisaTec.Util.Json.ReadContext context)
		{
			context.error = null;
			string str = JsonUtil.GetString(context);
			if (str == null) {
				context.error = "Failed to get string from json while parsing target flags";
				return false;
			}
			if (str == string.Empty) {
				this = TargetFlagPreset.None;
				return true;
			}
			if (BitSet64.TryParse(str, out bits)) {
				return true;
			}
			return FromString(str, out this);
		}

		/// <summary>
		/// Splits on '|', trims each segment, and ORs either the matching single flag or the
		/// matching preset into the result. Example: "Creature | Owner" yields those two bits. The
		/// first unknown segment is logged and makes the method return false, leaving only the
		/// flags gathered so far in set.
		/// </summary>
		public static bool FromString(string str, out TargetFlagSet set)
		{
			staticInitialize();
			set = new TargetFlagSet();

			// Help to find the failed entry.
			string[] split = str.Split(new char[]{'|'});
			foreach (string segment in split) {
				string flag = segment.Trim();
				TargetFlag targetFlag;
				// Try to parse as a single flag, then as a name of precomposed flags
				if (EnumUtil.TryParse(flag, out targetFlag)) {
					set |= new TargetFlagSet(targetFlag);
					continue;
				}
				TargetFlagSet preset;
				if (PresetNameToPresets.TryGetValue(flag, out preset)) {
					set |= preset;
					continue;
				}
				XDebug.LogWarning("Failed to parse {0} as TargetFlags", segment);
				return false;
			}
			// Deprecated bits are removed only after all segments are merged, so a preset that
			// includes them still parses.
			set = set & TargetFlagPreset.NonDeprecated;
			return true;
		}

		/// <summary>
		/// Adds one untrimmed token to an existing set, then masks the whole accumulated set. On
		/// failure targetFlags is left unchanged. Enum.TryParse also accepts a numeric string,
		/// which is taken as the flag value.
		/// </summary>
		public static bool ParseToken(string token, ref TargetFlagSet targetFlags)
		{
			staticInitialize();
			TargetFlag targetFlag;
			// Try to parse as a single flag, then as a name of precomposed flags
			if (Enum.TryParse<TargetFlag>(token, out targetFlag)) {
				targetFlags |= targetFlag;
				targetFlags = targetFlags & TargetFlagPreset.NonDeprecated;
				return true;
			}
			TargetFlagSet preset;
			if (PresetNameToPresets.TryGetValue(token, out preset)) {
				targetFlags |= preset;
				targetFlags = targetFlags & TargetFlagPreset.NonDeprecated;
				return true;
			}
			return false;
		}

		public bool Write(BrisaTec.Util.Json.WriteContext context)
		{
			// Masks before writing, so deprecated bits never reach the output even if the set
			// holds them.
			return BitSetCustomJsonSerializer.Write<TargetFlag>(bits & TargetFlagPreset.NonDeprecated.bits, context);
		}
		#endregion

		#region ToString
		public override string ToString()
		{
			// Uses the same masked bits as Write, so the text matches the serialized form.
			return BitSetCustomJsonSerializer.ToString<TargetFlag>(bits & TargetFlagPreset.NonDeprecated.bits);
		}
		#endregion
	}
}
