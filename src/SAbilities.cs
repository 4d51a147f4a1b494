/*
 * Keeps the per-entity list of card abilities that differs from a card's printed defaults, along
 * with the flags, triggers, tags and effect-cache values aggregated from that list, and drives how
 * game triggers reach those abilities. The struct holds one reference-counted inner object, and
 * when that reference is null every getter falls back to the CardData. Each mutator first captures
 * the current list and calls modify. It then writes a new array through copyAbility or
 * cloneAbility, which re-aggregate flags through applyAbility, and finally calls rebuild to
 * recompute tags, effect cache and checksum, possibly dropping the override. The static
 * TriggerAbilities path walks the actor, the players, hands, graveyards and lanes, and executes or
 * schedules activations and expiry checks on the game's trigger queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using BrisaTec.Util;

#pragma warning disable 1591

namespace BrisaTec.Ccg {
	/// <summary>
	/// Value type wrapping a single reference to SAbilitiesInternal. A null reference means the
	/// entity uses its CardData unchanged. Assigning the struct copies only that reference, so
	/// refcount tracks sharing only when CoW or Overwrite is used.
	/// </summary>
	[Serializable]
	public struct SAbilities {
		/// <summary>
		/// Holds the override list and everything aggregated from it. Several SAbilities values can
		/// share one instance. refcount counts the holders that came through CoW, and Modify uses
		/// it to choose between resetting in place and allocating a fresh instance.
		/// </summary>
		[Serializable]
		class SAbilitiesInternal {
			/// <summary>
			/// Full replacement for CardData.Abilities while an override exists. Mutators here
			/// assign a new array rather than resizing or reordering the old one, so an older array
			/// reference held elsewhere keeps its slots.
			/// </summary>
			public SCardAbility[] abilitiesOverride;

			/// <summary>
			/// Union of Data.effectFlags from every entry that applyAbility accepted as active,
			/// that is, not failed, suppressed, source-suppressed or removed.
			/// </summary>
			public CardEffectFlagSet effectFlags;
			/// <summary>
			/// Effect flags that the accepted abilities suppress. GetEffectFlags subtracts these
			/// from effectFlags, and RebuildTags removes the tag names that match them.
			/// </summary>
			public CardEffectFlagSet suppressedEffectFlags;
			/// <summary>
			/// Trigger union used as a quick gate before scanning the list, for example in
			/// TriggerAbilities and GetFirstAbilityWithTrigger.
			/// </summary>
			public TriggerSet abilityTriggers;
			/// <summary>
			/// Global trigger union. triggerAbilitiesGlobally and the broadcast loops test it
			/// before calling into an entity.
			/// </summary>
			public TriggerSet globalAbilityTriggers;
			/// <summary>
			/// Union of every entry's AbilityFlags, whether the entry is active or not, plus
			/// IsTagRestrictedAbility when any entry has tag requirements. HasExpirableAbilities
			/// and similar checks test it before walking the list.
			/// </summary>
			public SCardAbility.Flags abilityFlags;
			/// <summary>
			/// Tag set replacing CardData.TagCache. RebuildTags sets it to null when it equals the
			/// card's set, so GetTags then falls back to the card.
			/// </summary>
			public HashSet<string> TagsOverride;
			/// <summary>
			/// Per-index effect cache values, recomputed by rebuild from the living abilities.
			/// Starts at CardEffect.EffectCacheDefaults.
			/// </summary>
			public ECache effectCache;
			/// <summary>
			/// Trigger and target unions that let IsCachedValueAffected, IsPersistWhileAffected and
			/// IsConditionalAbilityAffected reject a context without walking every ability.
			/// </summary>
			public TriggerSet CachedTriggers;
			public TargetFlagSet CachedValueTargetFlags;
			/// <summary>
			/// Persist-while gates, gathered only from active entries.
			/// </summary>
			public TriggerSet CachedPersistWhileTriggers;
			public TargetFlagSet CachedPersistWhileTargetFlags;
			/// <summary>
			/// Condition-eval gates are gathered from every entry that is not Removed, including
			/// suppressed and failed ones, so a failed condition can still be evaluated again and
			/// pass.
			/// </summary>
			public TriggerSet CachedConditionEvalTriggers;
			public TargetFlagSet CachedConditionEvalTargetFlags;
			/// <summary>
			/// Set when any non-removed entry's condition depends on a controller change.
			/// IsConditionalAbilityAffected then accepts every ChangeController context.
			/// </summary>
			public bool IsConditionEvalAffectedByChangeController;
			/// <summary>
			/// Tag sets unioned from the living abilities in rebuild. Null means the card's set
			/// applies, while an empty set means the override applies and is empty.
			/// </summary>
			public HashSet<string> DamageImmunityFromTags;
			public HashSet<string> AllowClobberTags;
			public HashSet<string> AllowClobberByTags;

			/// <summary>
			/// Cached CRC over the ability list and effect cache, written by ComputeChecksum.
			/// Modify resets it to 0 and rebuild recomputes it.
			/// </summary>
			public uint Checksum;

			/// <summary>
			/// Number of SAbilities holders sharing this instance; 1 on construction.
			/// </summary>
			private int refcount;

			/// <summary>
			/// Private, so instances come only from Clone, Modify or the sharing in CoW. Triggers
			/// and flags start at their default values and abilitiesOverride starts null, so
			/// callers must assign the array afterwards.
			/// </summary>
			private SAbilitiesInternal() {
				refcount = 1;
				effectCache = CardEffect.EffectCacheDefaults;
			}

			/// <summary>
			/// True when no other holder shares this instance, which is the same condition Modify
			/// uses to reset in place.
			/// </summary>
			public bool IsMutable {
				get { return refcount == 1; }
			}

			/// <summary>
			/// Shares src rather than copying it. Raising its refcount means a later Modify on
			/// either holder allocates a new instance instead of wiping data the other holder still
			/// reads. Null in gives null out.
			/// </summary>
			public static SAbilitiesInternal CoW(SAbilitiesInternal src) {
				if (src == null)
					return null;
			
				++src.refcount;

				return src;
			}

			/// <summary>
			/// Produces an independent instance with refcount 1. Each ability is cloned with
			/// Clone(false) and the four tag sets get new HashSets, while flag, trigger and
			/// effect-cache values are assigned directly.
			/// </summary>
			public SAbilitiesInternal Clone() {
				var clone = new SAbilitiesInternal();
			
				// If the Verify check fails, the clone keeps a null abilitiesOverride.
				if (XDebug.Verify(abilitiesOverride != null)) {
					clone.abilitiesOverride = new SCardAbility[abilitiesOverride.Length];
					for (int ii = 0; ii < abilitiesOverride.Length; ++ii)
						clone.abilitiesOverride[ii] = abilitiesOverride[ii].Clone(false);
				}

				clone.effectFlags                            = effectFlags;
				clone.suppressedEffectFlags                  = suppressedEffectFlags;
				clone.abilityTriggers                        = abilityTriggers;
				clone.globalAbilityTriggers                  = globalAbilityTriggers;
				clone.abilityFlags                           = abilityFlags;
				// Tag sets are copied so later rebuilds on either instance do not touch the other;
				// null stays null.
				clone.TagsOverride                           = TagsOverride == null ? null : new HashSet<string>(TagsOverride);
				clone.effectCache                            = effectCache;
				clone.CachedTriggers                         = CachedTriggers;
				clone.CachedValueTargetFlags                 = CachedValueTargetFlags;
				clone.CachedPersistWhileTriggers             = CachedPersistWhileTriggers;
				clone.CachedPersistWhileTargetFlags          = CachedPersistWhileTargetFlags;
				clone.CachedConditionEvalTriggers            = CachedConditionEvalTriggers;
				clone.CachedConditionEvalTargetFlags         = CachedConditionEvalTargetFlags;
				clone.IsConditionEvalAffectedByChangeController = IsConditionEvalAffectedByChangeController;
				clone.DamageImmunityFromTags                 = DamageImmunityFromTags == null ? null : new HashSet<string>(DamageImmunityFromTags);
				clone.AllowClobberTags                       = this.AllowClobberTags == null ? null : new HashSet<string>(this.AllowClobberTags);
				clone.AllowClobberByTags                     = AllowClobberByTags == null ? null : new HashSet<string>(AllowClobberByTags);
				clone.Checksum                               = Checksum;
			
				return clone;
			}

			/// <summary>
			/// Prepares an instance the caller may rewrite. A null or shared input yields a brand
			/// new instance whose abilitiesOverride is null. An unshared one has every aggregate
			/// reset to its empty value and is reused. abilitiesOverride is left as it was on the
			/// reuse path, so callers must read the old list before this call and always assign a
			/// new array after it. Example: refcount 2 returns a new object and leaves the shared
			/// one as it was.
			/// </summary>
			public static SAbilitiesInternal Modify(SAbilitiesInternal abilities) {
				// Shared instances are never reset in place, since other holders still read them.
				if (abilities == null || abilities.refcount > 1)
					return new SAbilitiesInternal();
				else {
					// Aggregates are cleared because copyAbility and cloneAbility OR each entry's
					// contributions back in through applyAbility. Without the reset, flags from
					// abilities the caller drops would linger.
					abilities.effectFlags                            = CardEffectFlagSet.None;
					abilities.suppressedEffectFlags                  = CardEffectFlagSet.None;
					abilities.abilityTriggers.Clear();
					abilities.globalAbilityTriggers.Clear();
					abilities.abilityFlags                           = SCardAbility.Flags.None;
					abilities.TagsOverride                           = null;
					abilities.effectCache                            = CardEffect.EffectCacheDefaults;
					abilities.CachedTriggers.Clear();
					abilities.CachedValueTargetFlags                 = TargetFlagPreset.None;
					abilities.CachedPersistWhileTriggers.Clear();
					abilities.CachedPersistWhileTargetFlags          = TargetFlagPreset.None;
					abilities.CachedConditionEvalTriggers.Clear();
					abilities.CachedConditionEvalTargetFlags         = TargetFlagPreset.None;
					abilities.IsConditionEvalAffectedByChangeController = false;
					abilities.DamageImmunityFromTags                 = null;
					abilities.AllowClobberTags                       = null;
					abilities.AllowClobberByTags                     = null;
					abilities.Checksum                               = 0;
				}

				return abilities;
			}

			/// <summary>
			/// First deserialization pass. It returns false at the first entry whose own pass fails
			/// and leaves later entries unprocessed.
			/// </summary>
			public bool OnAfterJsonDeserialize1Self(SGame sgame, ISEntity containingEntity) {
				if (XDebug.Verify(abilitiesOverride != null)) {
					for (int ii = 0; ii < abilitiesOverride.Length; ++ii) {
						if (!abilitiesOverride[ii].OnAfterJsonDeserialize1Self())
							return false;
					}
				}
				return true;
			}

			/// <summary>
			/// Second pass. Entries whose pass fails are dropped rather than failing the whole
			/// object, so this always returns true.
			/// </summary>
			public bool OnAfterJsonDeserialize2Post(SGame sgame, ISEntity sentity) {
				if (XDebug.Verify(abilitiesOverride != null)) {
					List<int> removelist = null;

					// Indices are added in ascending order, which the copy loop below relies on
					// when it compares src with removelist[0].
					for (int ii = 0; ii < abilitiesOverride.Length; ++ii) {
						if (!abilitiesOverride[ii].OnAfterJsonDeserialize2Post())
							XList.GetAndCreateIfNull(ref removelist).Add(ii);
					}

					// Null means every entry passed and the list stays as loaded.
					if (removelist != null) {
						// Shortcut for the case where every entry failed.
						if (removelist.Count == abilitiesOverride.Length)
							abilitiesOverride = new SCardAbility[0];
						else {
							var old = abilitiesOverride;
							abilitiesOverride = new SCardAbility[old.Length - removelist.Count];
							// Walks the old entries once and consumes removelist from the front as
							// each listed index is reached. Example: five entries with removelist
							// [1, 3] copy entries 0, 2 and 4 into a three-slot array.
							for (int src = 0, dst = 0; src < old.Length; ++src) {
								if (removelist.Count == 0 || src != removelist[0]) {
									abilitiesOverride[dst] = old[src];
									++dst;
								} else if (src == removelist[0])
									removelist.RemoveAt(0);
							}
						}
					}
				}

				// The checksum covers the list, so it must be recomputed after entries are
				// dropped.
				ComputeChecksum();

				return true;
			}

			/// <summary>
			/// Seeds with 0, folds in each ability's Checksum in list order, then the effect cache.
			/// Reordering the list changes the result.
			/// </summary>
			public void ComputeChecksum() {
				var checksum = 0U;
				if (XDebug.Verify(abilitiesOverride != null)) {
					foreach (SCardAbility ability in abilitiesOverride)
						checksum = ability.Checksum(checksum, 0);
				}

				// The effect cache is folded in after the abilities, continuing from their running
				// value.
				checksum = effectCache.Checksum(checksum);

				Checksum = checksum;
			}
		}

		/// <summary>
		/// Null means there is no override. The field is serialized so a loaded game keeps
		/// per-entity changes, and the aggregates are rebuilt after load in
		/// OnAfterJsonDeserialize2Post.
		/// </summary>
		[SerializeToJson]
		SAbilitiesInternal abilities;

		/// <summary>
		/// Static depth counter shared by every TriggerAbilities call, incremented and decremented
		/// with Interlocked.
		/// </summary>
		static int triggerAbilitiesRecursionGuard = 0;
		/// <summary>
		/// TriggerAbilities refuses to run once the depth reaches this value.
		/// </summary>
		const int triggerAbilitiesRecursionMax = 1000;

		/// <summary>
		/// Number of effect cache slots. GetCachedValue and Validate bound their indices by it.
		/// </summary>
		const int EffectCacheCount = (int)CardEffect.EffectCache.Count;
		/// <summary>
		/// Fixed length of the arrays built by BuildAbilityValues.
		/// </summary>
		const int MaxAbilityValues = 4;
		/// <summary>
		/// Bits of AbilityFlags compared when AddAbility decides whether an incoming ability
		/// matches one already present, for both the non-stacking and the stacking rules.
		/// </summary>
		const SCardAbility.Flags AbilityCopyMask = (SCardAbility.Flags)0x1DFFFFFF;

		/// <summary>
		/// Returned by GetAbilities when an override exists but its array is null.
		/// </summary>
		static readonly SCardAbility[] EmptyAbilities = new SCardAbility[0];

		/// <summary>
		/// Folds the cached checksum into cur; with no override, cur comes back unchanged.
		/// </summary>
		public uint Checksum(uint cur, ChecksumFlags checksumFlags) {
			if (abilities != null) {
				// Without ForceRecalculate the cached value is used as is, so it must already have
				// been refreshed by rebuild or deserialization.
				if ((checksumFlags & ChecksumFlags.ForceRecalculate) != (ChecksumFlags)0)
					abilities.ComputeChecksum();
				// The result depends on the order in which callers chain their Checksum calls.
				cur = BrisaTec.Util.CRC32.Add(abilities.Checksum, cur);
			}
			return cur;
		}

		/// <summary>
		/// Writes a readable dump of the override and recomputes the checksum through the Print
		/// variants, which must give the same value as ComputeChecksum. No override leaves strb and
		/// cur untouched.
		/// </summary>
		public uint Print(System.Text.StringBuilder strb, uint cur, ChecksumFlags checksumFlags) {
			if (abilities != null) {
				uint checksum = 0;
				if (XDebug.Verify(abilities.abilitiesOverride != null)) {
					foreach (var ability in abilities.abilitiesOverride)
						checksum = ability.Print(strb, checksum, 0);
				}

				strb.AppendFormat("effectFlags: {0:x}\n", abilities.effectFlags);
				strb.AppendFormat("suppressedEffectFlags: {0:x}\n", abilities.suppressedEffectFlags);
				strb.AppendFormat("abilityTriggers: {0:x}\n", abilities.abilityTriggers.ToString());
				checksum = abilities.effectCache.Print(strb, checksum, checksumFlags);

				// Print and ComputeChecksum follow the same order, abilities then effect cache, so
				// equal data gives equal values. The Verify call reports any difference from the
				// cached value.
				XDebug.Verify(checksum == abilities.Checksum, "Abilities checksum mismatch - calculated:{0}  cached:{1}", checksum, abilities.Checksum);

				cur = BrisaTec.Util.CRC32.Add(checksum, cur);
			}
			return cur;
		}

		/// <summary>
		/// Every getter below uses this to choose between the override and the CardData.
		/// </summary>
		public bool HasOverride { get { return abilities != null; } }
		/// <summary>
		/// Returns the array itself, not a copy, so callers must not write into it. Mutators
		/// capture it before modify and then build a new array.
		/// </summary>
		public SCardAbility[] GetAbilities(CardData data) {
			if (HasOverride) {
				// A failed Verify on a null list returns the shared empty array rather than the
				// card list.
				if (!XDebug.Verify(abilities.abilitiesOverride != null))
					return EmptyAbilities;
				return abilities.abilitiesOverride;
			} else
				return data.Abilities;
		}

		/// <summary>
		/// Deep copy through SAbilitiesInternal.Clone, unlike CoW, which shares.
		/// </summary>
		public SAbilities Clone() {
			var clone = new SAbilities();
			if (abilities != null)
				clone.abilities = abilities.Clone();
			return clone;
		}

		/// <summary>
		/// Makes this value share source's instance, raising its refcount, instead of copying it.
		/// </summary>
		public void Overwrite(SAbilities source) {
			abilities = SAbilitiesInternal.CoW(source.abilities);
		}

		/// <summary>
		/// With no override there is nothing to process.
		/// </summary>
		public bool OnAfterJsonDeserialize1Self(SGame sgame, ISEntity containingEntity) {
			if (abilities != null && !abilities.OnAfterJsonDeserialize1Self(sgame, containingEntity))
				return false;
			return true;
		}

		/// <summary>
		/// After load only the ability list is taken from the file; the aggregates are recomputed
		/// from it.
		/// </summary>
		public bool OnAfterJsonDeserialize2Post(SGame sgame, ISEntity sentity) {
			if (abilities != null) {
				if (!abilities.OnAfterJsonDeserialize2Post(sgame, sentity))
					return false;

				// Saved because modify on a shared instance returns a new object whose list is
				// null.
				var overridelist = abilities.abilitiesOverride;

				var carddata = sentity.CardData;

				// Clears the loaded aggregates so they can be recomputed from the list.
				modify(carddata);

				// Restores the loaded list. applyAbility then re-aggregates flags and triggers
				// from each entry, as copyAbility would.
				abilities.abilitiesOverride = overridelist;

				if (XDebug.Verify(abilities.abilitiesOverride != null)) {
					foreach (var ability in abilities.abilitiesOverride)
						applyAbility(ability, ability.AbilityFlags);
				}

				// rebuild needs a context with the game set; a null sgame would skip tags, effect
				// cache and checksum.
				var context = new SActivationContext(sgame, sentity, TriggerSet.None, sentity);
				// match is false, so the override is kept even if it now equals the card data.
				rebuild(ref context, carddata, false);
			}
			return true;
		}

		/// <summary>
		/// Aggregated flags from the override, or the card's precomputed flags.
		/// </summary>
		public SCardAbility.Flags GetAbilityFlags(CardData data) {
			return HasOverride ? abilities.abilityFlags : data.AbilityFlags;
		}

		/// <summary>
		/// Override effect flags minus the suppressed ones. Example: effectFlags {A, B} with
		/// suppressedEffectFlags {B} give {A}.
		/// </summary>
		public CardEffectFlagSet GetEffectFlags(CardData data) {
			return HasOverride ? (abilities.effectFlags & ~(abilities.suppressedEffectFlags)) : data.EffectFlags;
		}

		/// <summary>
		/// Same as GetEffectFlags, but without removing suppressed flags.
		/// </summary>
		public CardEffectFlagSet GetPreSuppressionEffectFlags(CardData data) {
			return HasOverride ? abilities.effectFlags : data.EffectFlags;
		}

		/// <summary>
		/// With no override nothing is suppressed.
		/// </summary>
		public CardEffectFlagSet GetSuppressedFlags() {
			return HasOverride ? abilities.suppressedEffectFlags : CardEffectFlagSet.None;
		}

		public TriggerSet GetAbilityTriggers(CardData data) {
			return HasOverride ? abilities.abilityTriggers : data.AbilityTriggers;
		}

		public TriggerSet GetGlobalAbilityTriggers(CardData data) {
			return HasOverride ? abilities.globalAbilityTriggers : data.GlobalAbilityTriggers;
		}

		/// <summary>
		/// Out-of-range indices fail the Verify check and read as 0.
		/// </summary>
		public int GetCachedValue(CardData carddata, CardEffect.EffectCache cacheIndex) {
			// The range check uses the enum's integer value.
			if (!XDebug.Verify((int)cacheIndex >= 0 && (int)cacheIndex < EffectCacheCount))
				return 0;

			if (HasOverride)
				return abilities.effectCache[(int)cacheIndex];

			return carddata.GetEffectCacheValue(cacheIndex);
		}

		/// <summary>
		/// Falls back to the card's tag cache whenever the override's set is null, even while an
		/// override exists. rebuild and RebuildTags rely on this.
		/// </summary>
		public HashSet<string> GetTags(CardData data) {
			return HasOverride && abilities.TagsOverride != null ? abilities.TagsOverride : data.TagCache;
		}

		/// <summary>
		/// False when no tag set exists.
		/// </summary>
		public bool HasTag(CardData data, string tag) {
			var set = GetTags(data);
			return set != null && set.Contains(tag);
		}

		/// <summary>
		/// These three follow the same fallback rule as GetTags. When the card has a set, rebuild
		/// turns a null override set into an empty one, so an override that removes all such tags
		/// is not mistaken for the card default.
		/// </summary>
		public HashSet<string> GetDamageImmunityFromTags(CardData data) {
			return HasOverride && abilities.DamageImmunityFromTags != null ? abilities.DamageImmunityFromTags : data.DamageImmunityFromTags;
		}

		public HashSet<string> GetAllowClobberTags(CardData data) {
			return HasOverride && abilities.AllowClobberTags != null ? abilities.AllowClobberTags : data.AllowClobberTags;
		}

		public HashSet<string> GetAllowClobberByTags(CardData data) {
			return HasOverride && abilities.AllowClobberByTags != null ? abilities.AllowClobberByTags : data.AllowClobberByTags;
		}

		/// <summary>
		/// Lazy iterator over the living abilities triggered by any of triggers. It reads the array
		/// reference once when enumeration starts, so later replacement of the list does not affect
		/// an enumeration already in progress.
		/// </summary>
		public IEnumerable<SCardAbility> GetAbilitiesForTrigger(CardData data, TriggerSet triggers) {
			var abilities = GetAbilities(data);
			for (int ii = 0; ii < abilities.Length; ++ii) {
				var ability = abilities[ii];
				if (!ability.IsAlive)
					continue;
				if (!ability.Data.IsTriggered(triggers))
					continue;

				yield return ability;
			}
		}

		/// <summary>
		/// Union of target flags from every living ability triggered by trigger; None when nothing
		/// matches.
		/// </summary>
		public TargetFlagSet GetTargetFlagsForTrigger(CardData data, Trigger trigger) {
			TargetFlagSet targetFlags = TargetFlagPreset.None;

			foreach (var ability in GetAbilitiesForTrigger(data, trigger)) {
				targetFlags |= ability.Data.targetFlags;
			}

			return targetFlags;
		}

		/// <summary>
		/// An ability counts as active only if it is alive and every effect flag it declares is
		/// still present after suppression. Example: an ability declaring {A, B} on a card whose
		/// effective flags are {A} is inactive.
		/// </summary>
		public bool IsActiveAbility(CardData data, SCardAbility ability) {
			return ability.IsAlive && ((ability.Data.effectFlags & GetEffectFlags(data)) == ability.Data.effectFlags);
		}

		/// <summary>
		/// True when the context shares a trigger, the target's type is allowed and the
		/// actor-to-target relation is allowed; all three must hold.
		/// </summary>
		static bool MatchesTriggersAndTargetFlags(TriggerSet triggers, TargetFlagSet targetFlags, ref SActivationContext context) {
			return context.triggers.HasAny(triggers) &&
					targetFlags.CanTargetType(context.STarget) &&
					targetFlags.CanTargetRelation(context.sgame.GetRelation(context.sactor, context.STarget));
		}

		static bool MatchesTriggersAndTargetFlagsForCachedValueEffected(TriggerSet triggers, TargetFlagSet targetFlags, ref SActivationContext context) {
			// Check that the general triggers and target type match before exempting itself from this optimization
			// because we are only concerned with relation changes.
			if (!context.triggers.HasAny(triggers))
				return false;
			if (!targetFlags.CanTargetType(context.STarget))
				return false;

			// For ChangeController the relation test is skipped, since that trigger is the one
			// that alters the relation the stored flags were checked against.
			if (!context.triggers.HasAny(Trigger.ChangeController) &&
				!targetFlags.CanTargetRelation(context.sgame.GetRelation(context.sactor, context.STarget)))
				return false;

			return true;
		}

		/// <summary>
		/// Chooses the override or card gates and applies the relaxed relation check above.
		/// </summary>
		public bool IsCachedValueAffected(CardData data, ref SActivationContext context) {
			TriggerSet triggers;
			TargetFlagSet targetFlags;
			if (HasOverride) {
				triggers = abilities.CachedTriggers;
				targetFlags = abilities.CachedValueTargetFlags;
			} else {
				triggers = data.CachedTriggers;
				targetFlags = data.CachedValueTargetFlags;
			}

			return MatchesTriggersAndTargetFlagsForCachedValueEffected(triggers, targetFlags, ref context);
		}

		/// <summary>
		/// Uses the strict check: trigger, target type and relation must all match.
		/// </summary>
		public bool IsPersistWhileAffected(CardData data, ref SActivationContext context) {
			TriggerSet triggers;
			TargetFlagSet targetFlags;
			if (HasOverride) {
				triggers = abilities.CachedPersistWhileTriggers;
				targetFlags = abilities.CachedPersistWhileTargetFlags;
			} else {
				triggers = data.CachedPersistWhileTriggers;
				targetFlags = data.CachedPersistWhileTargetFlags;
			}

			return MatchesTriggersAndTargetFlags(triggers, targetFlags, ref context);
		}

		/// <summary>
		/// True on a strict match, or on any ChangeController trigger when some ability's condition
		/// depends on the controller.
		/// </summary>
		public bool IsConditionalAbilityAffected(CardData data, ref SActivationContext context) {
			TriggerSet triggers;
			TargetFlagSet targetFlags;
			bool changeController;
			if (HasOverride) {
				triggers = abilities.CachedConditionEvalTriggers;
				targetFlags = abilities.CachedConditionEvalTargetFlags;
				changeController = abilities.IsConditionEvalAffectedByChangeController;
			} else {
				triggers = data.CachedConditionEvalTriggers;
				targetFlags = data.CachedConditionEvalTargetFlags;
				changeController = data.IsConditionEvalAffectedByChangeController;
			}

			// Taken from the context, independently of the stored gates.
			bool hasTrigger = context.triggers.HasTrigger(Trigger.ChangeController);

			return MatchesTriggersAndTargetFlags(triggers, targetFlags, ref context) || (hasTrigger && changeController);
		}

		/// <summary>
		/// Copies every current ability into a new override so rebuild recomputes the cached values
		/// against the current context. Returns true when the override appeared or its checksum
		/// changed. rebuild is called with match false, so the override always exists afterwards; a
		/// call on an entity with no prior override therefore returns true.
		/// </summary>
		public bool UpdateCachedEvalValues(CardData data, ref AddOrRemoveAbilityContext context) {
			var hadOverride = HasOverride;
			var oldchecksum = hadOverride ? abilities.Checksum : 0;
			// Captured before modify, which may leave the override list null or make GetAbilities
			// return the override instead of the card's list.
			var oldList = GetAbilities(data);

			modify(data);

			// Every entry is shared, not cloned, because the aim is re-aggregation and rebuild
			// rather than a change to any entry.
			var newList = abilities.abilitiesOverride = new SCardAbility[oldList.Length];
			for (int ii = 0; ii < oldList.Length; ++ii) {
				copyAbility(newList, ii, oldList[ii]);
			}

			// rebuild recomputes the effect cache from each living ability.
			rebuild(ref context.ActivationContext, data, false);

			var hasOverride = HasOverride;
			// True when the override went from absent to present, or stayed and changed content.
			return (hadOverride != hasOverride) || (hasOverride && oldchecksum != abilities.Checksum);
		}

		public void SetRevealedStealth(CardData carddata, ref AddOrRemoveAbilityContext context, uint revealed) {
			var mask = context.ActivationContext.sgame.RevealedMask;
			// Example: with mask 0b11 and revealed 0b101, masked is 0b01. Bits outside the mask
			// are ignored both in the comparison and in the stored value.
			var masked = revealed & mask;

			var srcabilities = GetAbilities(carddata);
			// matched starts true only when the card defaults are in use. rebuild may then drop
			// the override if no entry needed changing and the caches still equal the card.
			var matched = !HasOverride;
			modify(carddata);
			var dstabilities = abilities.abilitiesOverride = new SCardAbility[srcabilities.Length];
			for (int ii = 0; ii < srcabilities.Length; ++ii) {
				// Entries already in the wanted state are shared as they are. Others are cloned
				// before revealedStealth is written, so the source array, which may be the card's
				// own, is not changed.
				if ((srcabilities[ii].revealedStealth & mask) == masked) {
					copyAbility(dstabilities, ii, srcabilities[ii]);
				} else {
					// Cloned with cloneValues false; only revealedStealth differs from the source
					// entry.
					cloneAbility(dstabilities, ii, srcabilities[ii], false);

					dstabilities[ii].revealedStealth = masked;

					matched = false;
				}
			}

			// The override is dropped only if matched stays true and rebuild finds the caches and
			// tag sets equal to the card.
			rebuild(ref context.ActivationContext, carddata, matched);
		}

		/// <summary>
		/// Same pattern as SetRevealedStealth, with each entry's target bits computed by
		/// SPlayer.Reveal for one player index.
		/// </summary>
		public void RevealStealthToPlayer(CardData carddata, ref AddOrRemoveAbilityContext context, int playerIndex, bool reveal) {
			var mask = context.ActivationContext.sgame.RevealedMask;

			var srcabilities = GetAbilities(carddata);
			var matched = !HasOverride;
			modify(carddata);
			var dstabilities = abilities.abilitiesOverride = new SCardAbility[srcabilities.Length];
			for (int ii = 0; ii < srcabilities.Length; ++ii) {
				// Target bits are masked like the stored value they are compared with.
				var revealedflags = SPlayer.Reveal(srcabilities[ii].revealedStealth, playerIndex, reveal) & mask;

				if ((srcabilities[ii].revealedStealth & mask) == revealedflags) {
					copyAbility(dstabilities, ii, srcabilities[ii]);
				} else {
					cloneAbility(dstabilities, ii, srcabilities[ii], false);

					dstabilities[ii].revealedStealth = revealedflags;

					matched = false;
				}
			}

			rebuild(ref context.ActivationContext, carddata, matched);
		}

		/// <summary>
		/// Same pattern, with the bits for the whole team taken from TeamRevealMask.
		/// </summary>
		public void RevealStealthToTeam(CardData carddata, ref AddOrRemoveAbilityContext context, int playerIndex, bool reveal) {
			var mask = context.ActivationContext.sgame.RevealedMask;

			var srcabilities = GetAbilities(carddata);
			var matched = !HasOverride;
			modify(carddata);
			var dstabilities = abilities.abilitiesOverride = new SCardAbility[srcabilities.Length];
			for (int ii = 0; ii < srcabilities.Length; ++ii) {
				var revealedflags = SPlayer.RevealMask(srcabilities[ii].revealedStealth, context.ActivationContext.sgame.TeamRevealMask(playerIndex), reveal) & mask;

				if ((srcabilities[ii].revealedStealth & mask) == revealedflags) {
					copyAbility(dstabilities, ii, srcabilities[ii]);
				} else {
					cloneAbility(dstabilities, ii, srcabilities[ii], false);

					dstabilities[ii].revealedStealth = revealedflags;

					matched = false;
				}
			}

			rebuild(ref context.ActivationContext, carddata, matched);
		}

		/// <summary>
		/// Same pattern, setting every entry to the all-players bits.
		/// </summary>
		public void RevealStealthAll(CardData carddata, ref AddOrRemoveAbilityContext context) {
			var mask = context.ActivationContext.sgame.RevealedMask;
			// One target value for every entry, computed once outside the loop.
			var revealedflags = context.ActivationContext.sgame.AllPlayersRevealedFlags & mask;

			var srcabilities = GetAbilities(carddata);
			var matched = !HasOverride;
			modify(carddata);
			var dstabilities = abilities.abilitiesOverride = new SCardAbility[srcabilities.Length];
			for (int ii = 0; ii < srcabilities.Length; ++ii) {
				if ((srcabilities[ii].revealedStealth & mask) == revealedflags) {
					copyAbility(dstabilities, ii, srcabilities[ii]);
				} else {
					cloneAbility(dstabilities, ii, srcabilities[ii], false);

					dstabilities[ii].revealedStealth = revealedflags;

					matched = false;
				}
			}

			rebuild(ref context.ActivationContext, carddata, matched);
		}

		/// <summary>
		/// True when any ability with a cost has costManaRemaining set. The list is checked in
		/// order and returns at the first match.
		/// </summary>
		public bool CostManaRemaining(CardData data) {
			var abilities = GetAbilities(data);
			for (int ii = 0; ii < abilities.Length; ++ii) {
				var ability = abilities[ii];

				if (!ability.HasCost)
					continue;

				if (ability.Cost.costManaRemaining)
					return true;
			}
			return false;
		}

		/// <summary>
		/// True when any ability with a cost has a non-zero costGemsRemaining.
		/// </summary>
		public bool CostGemsRemaining(CardData data) {
			var abilities = GetAbilities(data);
			for (int ii = 0; ii < abilities.Length; ++ii) {
				var ability = abilities[ii];

				if (!ability.HasCost)
					continue;

				if (ability.Cost.costGemsRemaining != 0)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Recomputes TagsOverride from the card's base tags and current effect flags, adds the
		/// tags of living abilities, and removes tags named after suppressed effect flags. The set
		/// is cleared when the result equals the card's set. This must run after the aggregates are
		/// final, as it does inside rebuild.
		/// </summary>
		void RebuildTags(CardData data) {
			// GetEffectFlags here reads the override, already minus the suppressed flags.
			abilities.TagsOverride = CardData.BuildTagCache(data.TagCache, data.type, this.GetEffectFlags(data));
			// Dead abilities contribute no tags.
			if (XDebug.Verify(abilities.abilitiesOverride != null)) {
				for (int ii = 0; ii < abilities.abilitiesOverride.Length; ++ii) {
					var ability = abilities.abilitiesOverride[ii];
					if (!ability.IsAlive)
						continue;
					if (ability.Data.abilityTags != null) {
						foreach (var tag in ability.Data.abilityTags)
							abilities.TagsOverride.Add(tag);
					}
				}
			}
			// Walks effect flag indices upward from 0, clears each suppressed bit once its tag
			// name is removed, and stops when no bits remain. Example: suppressed bits 2 and 5
			// make the loop run indices 0 to 5 and remove two tag names.
			var suppressedFlags = GetSuppressedFlags();
			for (var cfi = 0; suppressedFlags.HasAnyFlags; ++cfi) {
				var cfs = new CardEffectFlagSet((CardEffectFlag)cfi);
				if ((suppressedFlags & cfs).HasAnyFlags) {
					abilities.TagsOverride.Remove(BrisaTec.Util.EnumUtil.GetName((CardEffectFlag)cfi));
					suppressedFlags &= ~cfs;
				}
			}
			// Null makes GetTags fall back to the card's set.
			if (abilities.TagsOverride.SetEquals(data.TagCache))
				abilities.TagsOverride = null;
		}

		/// <summary>
		/// Returns a second holder sharing this instance. refcount is raised so the next modify on
		/// either holder allocates a new instance.
		/// </summary>
		public SAbilities CoW() {
			return new SAbilities { abilities = SAbilitiesInternal.CoW(abilities) };
		}

		/// <summary>
		/// The carddata argument is not read. Every mutator calls this before writing a new list.
		/// </summary>
		void modify(CardData carddata) {
			abilities = SAbilitiesInternal.Modify(abilities);
		}

		void recomputeChecksum() {
			if (abilities != null)
				abilities.ComputeChecksum();
		}

		/// <summary>
		/// Merges the incoming ability into the existing entry at index. The entry is cloned along
		/// with its values, each value slot combines both numeric expressions, and the effect cache
		/// is combined using each effect's cache operation. The caller has already run modify and
		/// passes the list captured before it.
		/// </summary>
		void stackAbility(CardData carddata, ref SActivationContext context, SCardAbility[] src, int index, ref SCardAbility ability) {
			// Assigned before copyForStack, which writes into abilities.abilitiesOverride, so this
			// array and dst are the same.
			var dst = abilities.abilitiesOverride = new SCardAbility[src.Length];

			// False when the entry being stacked onto is not alive. The list is still copied, but
			// nothing is merged.
			if (copyForStack(src, src.Length, index, true)) {
				var oldContext = context.Ability;
				context.Ability = ability;		// quick-n-dirty simple case - really want base when Evaluating non-applied ability

				// Copied lazily from the current cache on the first value that maps to an effect.
				int[] effectCache = null;
				for (int ii = 0; ii < ability.Values.Length; ++ii) {
					var leftLong = dst[index].Values[ii].EvalLong;
					var rightLong = ability.Values[ii].EvalLong;
					// Numeric parts combine like this: if both are present they give a simplified
					// sum, so 2 and 3 become an expression built from 2 + 3. If only one is
					// present it is kept. If neither is present the slot gets an empty-string
					// value.
					var stacked = leftLong != null && rightLong != null;
					if (stacked) {
						dst[index].Values[ii] = new AbilityValue(Eval.Simplify(new EvalAdd(dst[index].Values[ii].EvalLong, ability.Values[ii].EvalLong)));
					} else if (leftLong != null && rightLong == null) {
						dst[index].Values[ii] = new AbilityValue(leftLong);
					} else if (leftLong == null && rightLong != null) {
						dst[index].Values[ii] = new AbilityValue(rightLong);
					} else {
						// Non-numeric values on both sides are not combined; the slot is reset to
						// an empty-string value.
						dst[index].Values[ii] = new AbilityValue(string.Empty);
					}

					// Only value slots with a matching effect update the cache; extra values have
					// no effect cache slot.
					if (ii < ability.Data.effects.Length) {
						int cacheIndex = (int)ability.Data.effects[ii].Effect.CacheIndex;
						if (effectCache == null) {
							// copy effect cache
							effectCache = abilities.effectCache.GetValues();
						}

						// The limit comes from the effect's definition, not from the ability.
						int effectMax = ability.Data.effects[ii].Effect.CacheAbsMaxValue;
						// Clamped to plus or minus CacheAbsMaxValue. Example: with a limit of 10,
						// a value of 14 contributes 10 and -14 contributes -10.
						var val = XMath.Clamp(ability.Values[ii].EvaluateInteger(ref context), -effectMax, effectMax);
						// Sum adds to the copied slot. Min and Max compare against the value
						// currently held in abilities.effectCache. Other operations leave the slot
						// unchanged.
						switch (ability.Data.effects[ii].Effect.CacheOperation) {
							case CardEffect.EffectCacheOperation.Sum:
								effectCache[cacheIndex] += val;
								break;
							case CardEffect.EffectCacheOperation.Min:
								effectCache[cacheIndex] = XMath.Min(abilities.effectCache[cacheIndex], val);
								break;
							case CardEffect.EffectCacheOperation.Max:
								effectCache[cacheIndex] = XMath.Max(abilities.effectCache[cacheIndex], val);
								break;
						}
					}
				}

				// The cache is replaced only if some slot was touched.
				if (effectCache != null)
					abilities.effectCache = new ECache(effectCache);

				// Restores the caller's Ability, which was swapped so EvaluateInteger evaluated
				// the incoming ability's values.
				context.Ability = oldContext;
			}
		}

		/// <summary>
		/// Copies the list, cloning only the entry at index, and gives that entry the incoming
		/// ability's Expiry.
		/// </summary>
		void stackExpiry(ref SActivationContext context, SCardAbility[] src, int index, SCardAbility ability) {
			var dst = abilities.abilitiesOverride = new SCardAbility[src.Length];

			if (copyForStack(src, src.Length, index, false)) {
				// just update Expiry to ability copy
				dst[index].setExpiry(ability.Expiry);
			}
		}

		/// <summary>
		/// Fills abilities.abilitiesOverride, which must already have count slots. Every entry is
		/// shared except a living one at indexToStack, which is cloned. Each write goes through
		/// copyAbility or cloneAbility, so the aggregates are rebuilt. Returns whether the clone
		/// happened.
		/// </summary>
		bool copyForStack(SCardAbility[] src, int count, int indexToStack, bool cloneValues) {
			var retval = false;
			if (XDebug.Verify(abilities.abilitiesOverride != null)) {
				var dst = abilities.abilitiesOverride;
				for (int ii = 0; ii < count; ++ii) {
					// A dead entry at indexToStack is shared like the others, and retval stays
					// false.
					if (ii == indexToStack && src[ii].IsAlive) {
						cloneAbility(dst, ii, src[ii], cloneValues);
						retval = true;
					} else {
						copyAbility(dst, ii, src[ii]);
					}
				}
			}
			return retval;
		}

		/// <summary>
		/// ORs one entry's contributions into the aggregates. AbilityFlags are always added, and
		/// condition gates are added unless the entry is Removed. Effect flags, triggers and cached
		/// gates are added only when the entry is not failed, suppressed, source-suppressed or
		/// removed. Returns true only in that last case.
		/// </summary>
		bool applyAbility(SCardAbility ability, SCardAbility.Flags previousFlags) {
			// AbilityFlags accumulate from every entry whatever its state, so flag-based quick
			// checks also see suppressed and removed entries.
			abilities.abilityFlags |= ability.AbilityFlags;
			// Any tag requirement marks the whole set, so tag-restricted expiry checks will run.
			if (ability.TagRequirements != null && ability.TagRequirements.Count > 0)
				abilities.abilityFlags |= SCardAbility.Flags.IsTagRestrictedAbility;

			if ((ability.AbilityFlags & SCardAbility.Flags.Removed) == 0) {
				// Remove/Disable/Failed/Suppressed abilities can't trigger by definition
				// Allow Removed abilities through because they can trigger by the in-play TriggerAbilities check when silencing
				abilities.CachedConditionEvalTriggers            |= ability.CachedConditionEvalTriggers;
				abilities.CachedConditionEvalTargetFlags         |= ability.CachedConditionEvalTargetFlags;
				abilities.IsConditionEvalAffectedByChangeController |= ability.IsConditionEvalAffectedByChangeController;
			}

			// Active entries contribute their full effects, triggers and cached gates.
			if ((ability.AbilityFlags & (SCardAbility.Flags.FailedConditionEval | SCardAbility.Flags.SuppressedSourceAbility | SCardAbility.Flags.Suppressed | SCardAbility.Flags.Removed)) == 0) {
				abilities.effectFlags |= ability.Data.effectFlags;
				abilities.suppressedEffectFlags |= ability.Data.suppressedEffectFlags;
				abilities.abilityTriggers |= ability.Data.triggerFlags;
				abilities.globalAbilityTriggers |= ability.Data.globalTriggerFlags;
				abilities.CachedTriggers |= ability.CachedTriggers;
				abilities.CachedValueTargetFlags |= ability.CachedValueTargetFlags;
				abilities.CachedPersistWhileTriggers |= ability.CachedPersistWhileTrigger;
				abilities.CachedPersistWhileTargetFlags |= ability.CachedPersistWhileTargetFlags;
				return true;
			} else if ((ability.AbilityFlags & SCardAbility.Flags.AbilitySource) != 0) {
				// suppressed source abilities should still trigger for trigger absentors
				// removed abilities need to stay as ability source as they may reappear
				abilities.globalAbilityTriggers |= ability.Data.globalTriggerFlags;
				// For an inactive ability source, only the Occupied part of its local triggers is
				// kept, alongside its full global triggers.
				abilities.abilityTriggers |= ability.Data.triggerFlags & Trigger.Occupied;
			}
			return false;
		}

		/// <summary>
		/// A missing override fails the Verify check and counts as equal.
		/// </summary>
		bool compareEffectCache(CardData data) {
			if (!XDebug.Verify(abilities != null))
				return true;
			return abilities.effectCache.Equals(data.EffectCache);
		}

		/// <summary>
		/// Recomputes the tags, the effect cache and the three tag sets from the living entries,
		/// then recomputes the checksum. When match is requested and everything equals the card
		/// data, it drops the override. Nothing happens when the context has no game. Aggregated
		/// flags are not touched here; callers fill them through copyAbility before calling.
		/// </summary>
		void rebuild(ref SActivationContext context, CardData data, bool match) {
			if (context.sgame != null) {
				RebuildTags(data);

				// Reset so the cache reflects only the abilities still alive.
				abilities.effectCache = CardEffect.EffectCacheDefaults;
				if (XDebug.Verify(abilities.abilitiesOverride != null)) {
					// EffectsCacheAdd fills this array lazily. It stays null when no ability
					// contributes, which leaves the defaults in place.
					int[] originalCache = null;
					foreach (var ability in abilities.abilitiesOverride) {
						if (!ability.IsAlive)
							continue;
						// originalCache is passed by ref so every ability adds into the same
						// array.
						ability.EffectsCacheAdd(ref context, ref originalCache, true);

						// Tag sets from each living ability are merged into the override's sets,
						// which are created on demand.
						if (ability.DamageImmunityFromTags != null) {
							if (abilities.DamageImmunityFromTags == null)
								abilities.DamageImmunityFromTags = new HashSet<string>();

							abilities.DamageImmunityFromTags.UnionWith(ability.DamageImmunityFromTags);
						}

						// AllowClobberTags and AllowClobberByTags are created on first use through
						// XHashSet.GetOrCreate.
						if (ability.AllowClobberTags != null) {
							XHashSet.GetOrCreate(ref this.abilities.AllowClobberTags).UnionWith(ability.AllowClobberTags);
						}
						if (ability.AllowClobberByTags != null)
							XHashSet.GetOrCreate(ref this.abilities.AllowClobberByTags).UnionWith(ability.AllowClobberByTags);
					}

					if (originalCache != null)
						this.abilities.effectCache = new ECache(originalCache);
				}

				// A match requires the caller's flag plus equal effect caches. For each tag set,
				// both must be null, or both non-null with equal contents.
				match = match &&
						compareEffectCache(data) &&
						((data.DamageImmunityFromTags == null && abilities.DamageImmunityFromTags == null) || (data.DamageImmunityFromTags != null && abilities.DamageImmunityFromTags != null && data.DamageImmunityFromTags.SetEquals(abilities.DamageImmunityFromTags))) &&
						((data.AllowClobberTags == null && abilities.AllowClobberTags == null) || (data.AllowClobberTags != null && abilities.AllowClobberTags != null && data.AllowClobberTags.SetEquals(abilities.AllowClobberTags))) &&
						((data.AllowClobberByTags == null && abilities.AllowClobberByTags == null) || (data.AllowClobberByTags != null && abilities.AllowClobberByTags != null && data.AllowClobberByTags.SetEquals(abilities.AllowClobberByTags)));

				// Dropping the override makes every getter read the card data again.
				if (match)
					abilities = null;
				else {
					// An empty override set stops the getters from falling back to the card's
					// non-null set when no living ability supplied tags.
					if (abilities.DamageImmunityFromTags == null && data.DamageImmunityFromTags != null)
						abilities.DamageImmunityFromTags = new HashSet<string>();
					if (this.abilities.AllowClobberTags == null && data.AllowClobberTags != null)
						abilities.AllowClobberTags = new HashSet<string>();
					if (abilities.AllowClobberByTags == null && data.AllowClobberByTags != null)
						abilities.AllowClobberByTags = new HashSet<string>();
				}

				// Runs in both branches; with the override dropped it does nothing.
				recomputeChecksum();
			}
		}

		/// <summary>
		/// Shares the entry without cloning it and aggregates it. Code that changes an entry clones
		/// it first, as cloneAbility and the copyAbility helpers do, because other arrays may hold
		/// the same entry.
		/// </summary>
		void copyAbility(SCardAbility[] dest, int index, SCardAbility ability) {
			dest[index] = ability;
			applyAbility(ability, ability.AbilityFlags);
		}

		/// <summary>
		/// Stores a clone but aggregates the ability passed in. Callers only change
		/// revealedStealth, values or expiry on the clone after this call.
		/// </summary>
		void cloneAbility(SCardAbility[] dest, int index, SCardAbility ability, bool cloneValues) {
			dest[index] = ability.Clone(cloneValues);
			applyAbility(ability, ability.AbilityFlags);
		}

		/// <summary>
		/// Stores a clone carrying suppressionFlag and aggregates it, so its effects no longer
		/// count. A newly suppressed source ability that is not removed is reported through
		/// context, so the abilities it granted elsewhere can be suppressed later.
		/// </summary>
		void copyAbilitySuppress(ref AddOrRemoveAbilityContext context, SCardAbility[] dest, int index, SCardAbility ability, SCardAbility.Flags suppressionFlag = SCardAbility.Flags.Suppressed) {
			// already suppressed abilities (e.g. recursive calls from the same entity) are copied as they are
			if ((ability.AbilityFlags & suppressionFlag) == SCardAbility.Flags.None) {
				ability = ability.Clone(false);
				ability.setFlag(suppressionFlag);
				if ((ability.AbilityFlags & SCardAbility.Flags.AbilitySource) != SCardAbility.Flags.None && (ability.AbilityFlags & SCardAbility.Flags.Removed) == SCardAbility.Flags.None)
					context.AddSuppressedSourceAbility(ability.Data);
			}
			copyAbility(dest, index, ability);
		}

		/// <summary>
		/// Reverse of copyAbilitySuppress: it clears the flag on a clone. Unsilenced is set
		/// whenever a flag is cleared, including FailedConditionEval, and later raises the
		/// Unsilenced trigger.
		/// </summary>
		void copyAbilityUnsuppress(ref AddOrRemoveAbilityContext context, SCardAbility[] dest, int index, SCardAbility ability, SCardAbility.Flags suppressionFlag = SCardAbility.Flags.Suppressed) {
			if ((ability.AbilityFlags & suppressionFlag) != (SCardAbility.Flags)0) {
				ability = ability.Clone(false);
				ability.clearFlag(suppressionFlag);

				context.Unsilenced = true;
				// Reinstatement is reported only for a source ability that will be active again,
				// meaning it is neither still source-suppressed nor removed.
				if ((ability.AbilityFlags & SCardAbility.Flags.AbilitySource) != SCardAbility.Flags.None && (ability.AbilityFlags & SCardAbility.Flags.SuppressedSourceAbility) == SCardAbility.Flags.None && (ability.AbilityFlags & SCardAbility.Flags.Removed) == SCardAbility.Flags.None)
					context.AddReinstatedSourceAbility(ability.Data);
			}
			copyAbility(dest, index, ability);
		}

		/// <summary>
		/// Clears only SuppressedSourceAbility; nothing is reported to context.
		/// </summary>
		void copyAbilityUnsuppressSource(ref AddOrRemoveAbilityContext context, SCardAbility[] dest, int index, SCardAbility ability) {
			if ((ability.AbilityFlags & SCardAbility.Flags.SuppressedSourceAbility) != SCardAbility.Flags.None) {
				ability = ability.Clone(false);
				ability.clearFlag(SCardAbility.Flags.SuppressedSourceAbility);
			}
			copyAbility(dest, index, ability);
		}

		/// <summary>
		/// Keeps the entry in place but marked Removed, so the array length does not change.
		/// </summary>
		void copyAbilityRemove(ref AddOrRemoveAbilityContext context, SCardAbility[] dest, int index, SCardAbility ability) {
			// Not Unsilenceable - can get here at any time (e.g. in-play befor Removed check in AddRemoveAbility)
			if ((ability.AbilityFlags & SCardAbility.Flags.Removed) == SCardAbility.Flags.None) {
				ability = ability.Clone(false);
				ability.setFlag(SCardAbility.Flags.Removed);

				// abilities that should trigger when no longer in-play or hand shouldn't be added to the list for removal
				if ((ability.AbilityFlags & SCardAbility.Flags.AbilitySource) != SCardAbility.Flags.None && (ability.AbilityFlags & SCardAbility.Flags.SuppressedSourceAbility) == SCardAbility.Flags.None
					&& (ability.Data.abilityFlags & (CardAbilityData.Flags.RemoveOnActivate | CardAbilityData.Flags.DisableOnActivate)) == 0)
					context.AddRemovedSourceAbility(ability.Data);
			}
			copyAbility(dest, index, ability);
		}

		/// <summary>
		/// Builds a list of the existing entries plus the new ability and any inner triggered
		/// abilities it sets up. When the card was already silenced, the new and inner entries are
		/// suppressed too, unless they are unsilenceable. It finishes with rebuild, with match
		/// false.
		/// </summary>
		void addAbility(CardData carddata, SCardAbility[] src, SCardAbility ability, bool alreadySilenced, bool isUnsilenceable, ref AddOrRemoveAbilityContext context) {
			// Whether the new ability silences is read from its declared effect flags.
			var abilitiesSilenced = ability.Data.effectFlags.HasFlags(CardEffectFlag.Silenced);
			// A silencing ability that failed its condition does not suppress the existing
			// entries.
			var isFailedConditionEval = ability.IsFailedConditionEval;
			// The array size must equal the number of writes below. getAddedAbilityCount and the
			// loop both count only effects with a valid secondary ability.
			var dst = abilities.abilitiesOverride = new SCardAbility[src.Length + getAddedAbilityCount(ref ability)];
			// dstIndex keeps counting past src.Length, so the new and inner entries land in the
			// slots after the copied list.
			int dstIndex = 0;
			for (; dstIndex < src.Length; ++dstIndex) {
				// Existing entries keep their state when the card is unsilenceable, when the
				// entry's data or flags are unsilenceable, or when the new ability does not
				// silence.
				if (abilitiesSilenced && !isUnsilenceable && ((src[dstIndex].Data.abilityFlags & CardAbilityData.Flags.Unsilenceable) == 0) && ((src[dstIndex].AbilityFlags & SCardAbility.Flags.Unsilenceable) == 0) && !isFailedConditionEval)
					copyAbilitySuppress(ref context, dst, dstIndex, src[dstIndex]);
				else
					copyAbility(dst, dstIndex, src[dstIndex]);
			}

			// Set on the already-cloned ability passed in from AddAbility, marking it as not
			// coming from the card.
			ability.setFlag(SCardAbility.Flags.NonBaseAbility);

			// alreadySilenced is the card's state before this ability. The new entry itself is
			// suppressed when the card already was silenced.
			if (alreadySilenced && !isUnsilenceable && ((ability.Data.abilityFlags & CardAbilityData.Flags.Unsilenceable) == 0) && ((ability.AbilityFlags & SCardAbility.Flags.Unsilenceable) == 0))
				copyAbilitySuppress(ref context, dst, dstIndex++, ability);
			else
				copyAbility(dst, dstIndex++, ability);

			// Each valid secondary ability on a TriggeredTargetedAbility effect becomes its own
			// entry, under the same silence rule.
			if (ability.Data.HasTriggeredActivation) {
				for (int ii = 0; ii < ability.Data.effects.Length; ++ii) {
					if (ability.Data.effects[ii].effectType != CardEffect.Type.TriggeredTargetedAbility)
						continue;
					if (ability.Data.effects[ii].secondaryAbility == GUID.Invalid)
						continue;

					var innerAbility = GrantAbilityEffect.SetupTriggeredAbility(context.ActivationContext.sgame, carddata, ability, ii);

					if (alreadySilenced && !isUnsilenceable && ((innerAbility.Data.abilityFlags & CardAbilityData.Flags.Unsilenceable) == 0) && ((innerAbility.AbilityFlags & SCardAbility.Flags.Unsilenceable) == 0))
						copyAbilitySuppress(ref context, dst, dstIndex++, innerAbility);
					else
						copyAbility(dst, dstIndex++, innerAbility);
				}
			}

			// match is false, so the override is kept.
			rebuild(ref context.ActivationContext, carddata, false);
		}

		/// <summary>
		/// Counts the entries addAbility will write: 1 for the ability, plus one for each
		/// TriggeredTargetedAbility effect with a valid secondary. Example: effects [triggered with
		/// a secondary, other type, triggered with GUID.Invalid] give 2.
		/// </summary>
		int getAddedAbilityCount(ref SCardAbility ability) {
			if (!ability.Data.HasTriggeredActivation)
				return 1;
			var count = 1;
			for (int ii = 0; ii < ability.Data.effects.Length; ++ii) {
				if (ability.Data.effects[ii].effectType != CardEffect.Type.TriggeredTargetedAbility)
					continue;
				if (ability.Data.effects[ii].secondaryAbility == GUID.Invalid)
					continue;
				++count;
			}
			return count;
		}

		/// <summary>
		/// Appends clones of srclist after the current list.
		/// </summary>
		public void AddPersistOutOfPlayAbilities(SGame sgame, ISEntity sentity, CardData carddata, SCardAbility[] srclist) {
			if (!XDebug.Verify(carddata != null))
				return;

			// Returns before modify, so an empty call leaves the override untouched.
			if (srclist == null || srclist.Length == 0)
				return;

			// The local abilities shadows the field; the field is reached through this.abilities
			// below.
			var abilities = GetAbilities(carddata);
			modify(carddata);
			var dst = this.abilities.abilitiesOverride = new SCardAbility[abilities.Length + srclist.Length];

			// Current entries are shared, while the appended ones are cloned.
			for (int iiDest = 0; iiDest < abilities.Length; ++iiDest) {
				copyAbility(dst, iiDest, abilities[iiDest]);
			}

			// jj continues from the end of the copied list.
			int jj = abilities.Length;
			for (int iiSrc = 0; iiSrc < srclist.Length; ++iiSrc) {
				cloneAbility(dst, jj, srclist[iiSrc], false);
				++jj;
			}

			var context = new SActivationContext(sgame, sentity, TriggerSet.None, sentity);
			rebuild(ref context, carddata, false);
		}

		/// <summary>
		/// Adds ability to the entity. Returns false without any change when a non-stacking rule
		/// finds a match. Otherwise it merges into an existing entry (StacksWithSelf), extends an
		/// expiry (StackExtendExpiry) or appends a clone, and returns true.
		/// </summary>
		public bool AddAbility(CardData carddata, SCardAbility ability, ref AddOrRemoveAbilityContext context) {
			if (!XDebug.Verify(carddata != null && ability != null))
				return false;

			var abilities = GetAbilities(carddata);

			// Nonstacking rejects any entry with the same guid and the same masked flags.
			// NonstackingIfSameSource also requires the same source and expiry.
			if ((ability.Data.abilityFlags & CardAbilityData.Flags.Nonstacking) != 0) {
				for (int ii = 0; ii < abilities.Length; ++ii) {
					if ((abilities[ii].Data.guid == ability.Data.guid) && ((ability.AbilityFlags & AbilityCopyMask) == (abilities[ii].AbilityFlags & AbilityCopyMask)))
						return false;		// silently fail to add NonStacking (i.e. Silence) abilities
				}
			} else if ((ability.Data.abilityFlags & CardAbilityData.Flags.NonstackingIfSameSource) != 0) {
				for (int ii = 0; ii < abilities.Length; ++ii) {
					if ((abilities[ii].Data.guid == ability.Data.guid) && (abilities[ii].Source == ability.Source) && ((ability.AbilityFlags & AbilityCopyMask) == (abilities[ii].AbilityFlags & AbilityCopyMask)) && (ability.Expiry == abilities[ii].Expiry))
						return false;		// silently fail to add NonStacking (i.e. Silence) abilities
				}
			}

			// Read before modify. On an unshared instance modify resets effectFlags to None, so
			// reading afterwards would no longer see the card's current flags.
			var effectFlags = GetEffectFlags(carddata);
			var abilitiesSilenced = effectFlags.HasFlags(CardEffectFlag.Silenced);
			var isUnsilenceable = effectFlags.HasFlags(CardEffectFlag.Unsilenceable);

			// From here the override is rewritten, even when a stacking branch below takes over.
			modify(carddata);

			// The first entry with the same guid, source and masked flags absorbs the new one
			// through stackAbility.
			if ((ability.Data.abilityFlags & CardAbilityData.Flags.StacksWithSelf) != 0) {
				for (int ii = 0; ii < abilities.Length; ++ii) {
					if (abilities[ii].Data.guid == ability.Data.guid && abilities[ii].Source == ability.Source && ((ability.AbilityFlags & AbilityCopyMask) == (abilities[ii].AbilityFlags & AbilityCopyMask))) {
						stackAbility(carddata, ref context.ActivationContext, abilities, ii, ref ability);
						rebuild(ref context.ActivationContext, carddata, false);
						return true;
					}
				}
			}

			// Only a positive expiry extends, and the matched entry must also have a positive
			// expiry no later than the new one. Example: an existing 3 with a new 5 extends to 5,
			// while an existing 7 with a new 5 falls through and appends.
			if ((ability.Data.abilityFlags & CardAbilityData.Flags.StackExtendExpiry) != 0 && ability.Expiry > 0) {
				for (int ii = 0; ii < abilities.Length; ++ii) {
					if (abilities[ii].Data.guid == ability.Data.guid && abilities[ii].Source == ability.Source && ((ability.AbilityFlags & AbilityCopyMask) == (abilities[ii].AbilityFlags & AbilityCopyMask)) && (abilities[ii].Expiry > 0) && (abilities[ii].Expiry <= ability.Expiry)) {
						stackExpiry(ref context.ActivationContext, abilities, ii, ability);
						rebuild(ref context.ActivationContext, carddata, false);
						return true;
					}
				}
			}

			// Cloned so the caller's instance is neither flagged nor stored.
			ability = ability.Clone(false);
			ability.setFlag(SCardAbility.Flags.NonBaseAbility);
			addAbility(carddata, abilities, ability, abilitiesSilenced, isUnsilenceable, ref context);
			return true;
		}

		/// <summary>
		/// Index of the first living entry with the guid, or -1.
		/// </summary>
		static int findAbilityIndex(SCardAbility[] abilities, CardAbilityData abilityData) {
			for (int ii = 0; ii < abilities.Length; ++ii)
				if (abilities[ii].Data.guid == abilityData.guid && abilities[ii].IsAlive)
					return ii;

			return -1;
		}

		/// <summary>
		/// IID.Invalid as the source means any source.
		/// </summary>
		static int findAbilityIndex(SCardAbility[] abilities, CardAbilityData abilityData, IID sourceIid) {
			if (sourceIid == IID.Invalid)
				return findAbilityIndex(abilities, abilityData);

			for (int ii = 0; ii < abilities.Length; ++ii) {
				if (abilities[ii].Data.guid == abilityData.guid && abilities[ii].Source == sourceIid && abilities[ii].IsAlive)
					return ii;
			}

			return -1;
		}

		/// <summary>
		/// Narrows the search by source and instance id when the ability has a valid Iid; otherwise
		/// it defers to the source-based search.
		/// </summary>
		static int findAbilityIndex(SCardAbility[] abilities, SCardAbility ability) {
			var abilityData = ability.Data;
			if (!ability.Iid.IsValid)
				return findAbilityIndex(abilities, abilityData, ability.Source);

			for (int ii = 0; ii < abilities.Length; ++ii) {
				if (abilities[ii].Data.guid == abilityData.guid && abilities[ii].Source == ability.Source && abilities[ii].Iid == ability.Iid && abilities[ii].IsAlive)
					return ii;
			}

			return -1;
		}

		/// <summary>
		/// Removes the first living entry matching ability and reports its data as a removed source
		/// ability. Returns false when nothing matches.
		/// </summary>
		public bool RemoveAbility(CardData carddata, SCardAbility ability, ref AddOrRemoveAbilityContext context) {
			var abilities = GetAbilities(carddata);

			// Matches by data and source and, when valid, by Iid. A dead entry is never matched.
			var index = findAbilityIndex(abilities, ability);
			if (index < 0)
				return false;

			modify(carddata);

			// Exactly one slot smaller, since findAbilityIndex returned a single index.
			var dst = this.abilities.abilitiesOverride = new SCardAbility[abilities.Length - 1];

			for (int src = 0, dstIndex = 0; src < abilities.Length; ++src) {
				if (src != index) {
					copyAbility(dst, dstIndex, abilities[src]);
					++dstIndex;
				} else {
					// Reported as removed whether or not it was an ability source.
					context.AddRemovedSourceAbility(abilities[src].Data);
				}
			}

			rebuild(ref context.ActivationContext, carddata, false);
			return true;
		}

		/// <summary>
		/// Marks entries Removed instead of deleting them. The lookup only decides whether anything
		/// is done.
		/// </summary>
		public bool RemoveAbilitySoft(CardData carddata, CardAbilityData abilityData, IID sourceIid, ref AddOrRemoveAbilityContext context) {
			var abilities = GetAbilities(carddata);

			var index = findAbilityIndex(abilities, abilityData, sourceIid);
			if (index < 0)
				return false;

			modify(carddata);

			// Same length as before, because entries are marked rather than dropped.
			var dst = this.abilities.abilitiesOverride = new SCardAbility[abilities.Length];

			for (int ii = 0; ii < abilities.Length; ++ii) {
				// Every entry with the guid goes through copyAbilityRemove, which leaves entries
				// that are already Removed as they are.
				if (abilities[ii].Data.guid == abilityData.guid)
					copyAbilityRemove(ref context, dst, ii, abilities[ii]);
				else
					copyAbility(dst, ii, abilities[ii]);
			}

			rebuild(ref context.ActivationContext, carddata, false);
			return true;
		}

		/// <summary>
		/// Returns the entity to its card's default abilities.
		/// </summary>
		public void ResetDefaultAbilities() {
			abilities = null;
		}

		/// <summary>
		/// Leaving play drops everything except base abilities and the entries marked to persist.
		/// The new array is sized to the number of entries that are kept.
		/// </summary>
		public void RemoveInPlayAbilities(CardData carddata, ref AddOrRemoveAbilityContext context) {
			// Without an override the card's base abilities already apply, so there is nothing to
			// drop.
			if (HasOverride) {
				var remainPersistOutOfPlay = 0;
				var remainCount = 0;
				if (XDebug.Verify(abilities.abilitiesOverride != null)) {
					for (int ii = 0; ii < abilities.abilitiesOverride.Length; ++ii) {
						// Counts the entries that persist out of play, and separately every entry
						// that will remain, base ones included. Example: five entries with two
						// base abilities and one persisting granted ability give
						// remainPersistOutOfPlay 1 and remainCount 3.
						var persists = abilities.abilitiesOverride[ii].PersistOutOfPlay || abilities.abilitiesOverride[ii].PersistWhenRemovingInPlayAbilities;
						if (persists)
							++remainPersistOutOfPlay;
						if (persists || abilities.abilitiesOverride[ii].IsBaseAbility)
							++remainCount;
					}
				}
				// With nothing persisting, dropping the override restores the card's base list
				// directly.
				if (remainPersistOutOfPlay > 0) {
					// Captured before modify, which on a shared instance returns a new object with
					// a null list.
					var oldAbilities = abilities.abilitiesOverride;

					modify(carddata);

					abilities.abilitiesOverride = new SCardAbility[remainCount];

					int dst = 0;
					for (int src = 0; src < oldAbilities.Length; ++src) {
						var oldAbility = oldAbilities[src];
						// Uses the same keep test as the counting loop above.
						if (oldAbility.IsBaseAbility || oldAbility.PersistOutOfPlay || oldAbility.PersistWhenRemovingInPlayAbilities) {
							// base abilities shouldn't be changed by silences in hand
							copyAbility(abilities.abilitiesOverride, dst, oldAbilities[src]);
							++dst;
						}
					}

					// Both loops use the same keep test, so dst should equal remainCount.
					XDebug.Verify(dst == abilities.abilitiesOverride.Length, "Mismatch in copied abilities");

					// match is false, so the kept list stays an override.
					rebuild(ref context.ActivationContext, carddata, false);
				} else
					abilities = null;
			}
		}

		static bool isPersistOutOfPlay(SCardAbility ability) {
			return ability.PersistOutOfPlay;
		}

		/// <summary>
		/// An ability is a base ability unless NonBaseAbility was set, as AddAbility does.
		/// </summary>
		static bool isBaseAbility(SCardAbility ability) {
			return (ability.AbilityFlags & SCardAbility.Flags.NonBaseAbility) == 0;
		}

		/// <summary>
		/// Decides whether an ability granted by source may stay on target. A target that is not on
		/// a lane is always in range. Owner-restricted abilities, meaning NotOwner is set without
		/// NotAlly, need the owner check for lane sources on the same team, or lane control for
		/// other sources. After that, a non-negative Range caps the lane distance.
		/// </summary>
		static bool checkSourceInRange(SGame sgame, SCardAbility ability, ISEntity source, ISEntity target) {
			int targetLane = target.Lane;
			int sourceLane = source.Lane;

			// Range rules apply only when the target is on a lane.
			if (targetLane >= 0) {
				if ((ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceNotOwner) != 0 && (ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceNotAlly) == 0) {
					var targetTeamIndex = target.GetTeamIndex(sgame);
					// Lane sources (a creature or lane enchantment) on the target's team need the
					// owner check. A lane source on another team, or one that is off a lane, is
					// not rejected here.
					if (source.ActionTargetType == ActionTarget.Type.Creature || source.ActionTargetType == ActionTarget.Type.LaneEnchantment) {
						if (sourceLane >= 0 && targetTeamIndex == source.GetTeamIndex(sgame)) {
							if (!sgame.CanApplyPersistentOwnerAbility(sourceLane, targetLane)) {
								return false;
							}
						}
					} else {
						// non-lane source has no range - everything is same side
						var sourcePlayerIdx = source.GetPlayerIdx(sgame);
						if (!sgame.CanControlLane(sourcePlayerIdx, targetTeamIndex, targetLane))
							return false;
					}
				}
				// Example: Range 1 with source lane 2 and target lane 4 gives distance 2, which is
				// out of range. A negative Range or an off-lane source skips this test.
				if (ability.Range >= 0 && sourceLane >= 0 && (XMath.Abs(targetLane - sourceLane)) > ability.Range) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Decides whether a ranged source ability reaches target. Owner-ranged abilities use the
		/// owner and lane-control checks. Otherwise a target on a lane must be within Range, and an
		/// off-lane target qualifies only when Range is negative.
		/// </summary>
		static bool checkTargetInRange(SGame sgame, SCardAbility ability, ISEntity source, ISEntity target) {
			int sourceLane = source.Lane;
			// An off-lane source reaches no target.
			if (sourceLane < 0)
				return false;
			int targetLane = target.Lane;

			// AbilitySourceRangedExcludeSelf rejects the source as its own target.
			if (((ability.Data.abilityFlags & CardAbilityData.Flags.AbilitySourceRangedExcludeSelf) != (CardAbilityData.Flags)0) && source.Iid == target.Iid)
				return false;

			// Owner-ranged abilities ignore Range and use the owner and lane-control checks
			// instead.
			if ((ability.Data.abilityFlags & CardAbilityData.Flags.AbilitySourceRangedOwner) != (CardAbilityData.Flags)0) {
				var targetTeamIndex = target.GetTeamIndex(sgame);
				if (target.ActionTargetType == ActionTarget.Type.Creature || target.ActionTargetType == ActionTarget.Type.LaneEnchantment) {
					return (targetLane >= 0 && targetTeamIndex == source.GetTeamIndex(sgame) && sgame.CanApplyPersistentOwnerAbility(sourceLane, targetLane));
				} else {
					// non-lane source has no range - everything is same side
					var sourcePlayerIdx = target.GetPlayerIdx(sgame);
					return sgame.CanControlLane(sourcePlayerIdx, targetTeamIndex, sourceLane);
				}
			} else if (targetLane >= 0)
				return ability.Range < 0 || !(XMath.Abs(targetLane - sourceLane) > ability.Range);
			else
				return ability.Range < 0;
		}

		/// <summary>
		/// True when ability carries any bit of mask and the condition tied to mask holds. The
		/// else-if chain tests mask in a fixed order, so a mask combining several conditions is
		/// judged by the first branch it reaches.
		/// </summary>
		static bool checkAbilityExpiration(ref SActivationContext context, SCardAbility ability, SCardAbility.Flags mask, ISEntity source) {
			if ((ability.AbilityFlags & mask) != (SCardAbility.Flags)0) {
				// The leaves, relation-changed, persist-while and tag branches require all bits of
				// their flag in mask, while the phase, range and unoccupied branches accept any
				// bit.
				if ((mask & SCardAbility.Flags.ExpiresWhenSourceLeaves) == SCardAbility.Flags.ExpiresWhenSourceLeaves) {
					if (source.Iid.IsValid && ability.Source == source.Iid)
						return true;
				} else if ((mask & SCardAbility.Flags.ExpireAtPhaseMask) != (SCardAbility.Flags)0) {
					// Example: Expiry 5 expires on turn 5 and on every later turn.
					if (context.sgame.Turn >= ability.Expiry)
						return true;
				} else if ((mask & SCardAbility.Flags.ExpiresWhenSourceOutOfRange) != (SCardAbility.Flags)0) {
					// Only abilities from this source are judged, and they expire when the range
					// check fails.
					if (source.Iid.IsValid && ability.Source == source.Iid && !checkSourceInRange(context.sgame, ability, source, context.sactor))
						return true;
				} else if ((mask & SCardAbility.Flags.ExpiresWhenSourceUnoccupied) != (SCardAbility.Flags)0) {
					if (source.Iid.IsValid && ability.Source == source.Iid) {
						// Looks up the creature on the source's lane in its owner's team. An empty
						// lane or a dead creature expires the ability.
						var creature = context.sgame.GetPlayer(source.GetPlayerIdx(context.sgame)).Team.GetCreatureFromLane(source.Lane);
						if (creature == null || !creature.IsAlive)
							return true;
					}
				} else if ((mask & SCardAbility.Flags.ExpiresWhenSourceRelationChanged) == SCardAbility.Flags.ExpiresWhenSourceRelationChanged) {
					if (source.Iid.IsValid && ability.Source == source.Iid) {
						// Builds the relations the source may still have: Owner for NotOwner, Ally
						// for NotAlly, and Opponent plus OpponentAlly for NotEnemy. The ability
						// expires when the current relation is outside them. Example: NotOwner
						// alone allows only Owner, so a source that is now an ally expires the
						// ability.
						TargetFlagSet relationChanged = TargetFlagPreset.None;
						if ((ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceNotOwner) != 0)
							relationChanged |= TargetFlag.Owner;
						if ((ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceNotAlly) != 0)
							relationChanged |= TargetFlag.Ally;
						if ((ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceNotEnemy) != 0)
							relationChanged |= new TargetFlagSet(TargetFlag.Opponent, TargetFlag.OpponentAlly);
						// Relation of the context's actor to the source.
						var relation = context.sgame.GetRelation(context.sactor, source);
						if (!relationChanged.CanTargetRelation(relation))
							return true;
					}
				} else if ((mask & SCardAbility.Flags.PersistWhileEval) == SCardAbility.Flags.PersistWhileEval) {
					// A zero result from the persist-while expression ends the ability.
					if (ability.PersistWhileEval.Evaluate(ref context) == 0)
						return true;
				} else if ((mask & SCardAbility.Flags.IsTagRestrictedAbility) == SCardAbility.Flags.IsTagRestrictedAbility) {
					// Expires when the actor lacks the required tags.
					if (!context.sactor.HasTags(ability.TagRequirements))
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Quick check used before scheduling expiry work. Returns false when no override exists or
		/// no entry carries mask; otherwise returns true at the first entry that has expired.
		/// </summary>
		public bool HasExpirableAbilities(ref SActivationContext context, SCardAbility.Flags mask, ISEntity source) {
			if (!HasOverride)
				return false;
			// The aggregated flags rule out most entities without walking their lists.
			if ((abilities.abilityFlags & mask) == (SCardAbility.Flags)0)
				return false;
			if (XDebug.Verify(abilities.abilitiesOverride != null)) {
				foreach (var ability in abilities.abilitiesOverride) {
					if (checkAbilityExpiration(ref context, ability, mask, source))
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// True when sourceEntity is a ranged source and this entity holds an out-of-range-expiring
		/// ability from it that checkSourceInRange now rejects.
		/// </summary>
		public bool HasAbilitiesExpiryOnOutOfRange(SGame sgame, ISEntity thisEntity, ISEntity sourceEntity) {
			if (!HasOverride)
				return false;
			// The source must carry AbilitySourceRanged in its own aggregated flags.
			if ((sourceEntity.Abilities.GetAbilityFlags(sourceEntity.CardData) & SCardAbility.Flags.AbilitySourceRanged) == (SCardAbility.Flags)0)
				return false;
			if ((abilities.abilityFlags & SCardAbility.Flags.ExpiresWhenSourceOutOfRange) == (SCardAbility.Flags)0)
				return false;
			if (XDebug.Verify(abilities.abilitiesOverride != null)) {
				foreach (var ability in abilities.abilitiesOverride) {
					if ((ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceOutOfRange) != (SCardAbility.Flags)0 && ability.Source == sourceEntity.Iid) {
						if (!checkSourceInRange(sgame, ability, sourceEntity, thisEntity))
							return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Lists, in ascending order, the indices of entries that expired under mask, and reports
		/// whether any surviving entry still silences. context.Ability is set to each entry during
		/// its check and restored afterwards.
		/// </summary>
		List<int> removeExpirableAbilitiesHelper(ref SActivationContext context, SCardAbility.Flags mask, ISEntity source, out bool remainsSilenced) {
			remainsSilenced = false;
			if (!HasOverride || !XDebug.Verify(abilities.abilitiesOverride != null))
				return null;
			// No entry carries mask, so nothing can expire.
			if ((abilities.abilityFlags & mask) == SCardAbility.Flags.None)
				return null;
			List<int> removeList = null;
			var override_abilities = abilities.abilitiesOverride;
			var oldContextAbility = context.Ability;
			for (int index = 0; index < override_abilities.Length; index++) {
				context.Ability = override_abilities[index];
				if (checkAbilityExpiration(ref context, override_abilities[index], mask, source))
					XList.GetAndCreateIfNull(ref removeList).Add(index);
				else if (override_abilities[index].Data.effectFlags.HasFlags(CardEffectFlag.Silenced))
					remainsSilenced = true;
			}
			context.Ability = oldContextAbility;
			return removeList;
		}

		/// <summary>
		/// Drops expired entries and, when nothing left silences, unsuppresses the rest. Removed
		/// source abilities are reported to context. Returns true whenever something was removed.
		/// </summary>
		public bool RemoveExpiredAbilities(SCardAbility.Flags mask, ISEntity source, ref AddOrRemoveAbilityContext context) {
			if (!HasOverride || !XDebug.Verify(abilities.abilitiesOverride != null))
				return false;
			bool remainsSilenced;
			// remainsSilenced decides below whether the surviving entries are unsuppressed.
			var removeList = removeExpirableAbilitiesHelper(ref context.ActivationContext, mask, source, out remainsSilenced);
			if (removeList == null)
				return false;
			var oldOverrideAbilities = abilities.abilitiesOverride;
			// The card data is taken from the context's actor, which is expected to own this
			// SAbilities.
			var cardData = context.ActivationContext.sactor.CardData;

			if (!XDebug.Verify(cardData != null))
				return false;

			modify(cardData);

			var oldDefaultAbilities = cardData.Abilities;
			// matched can only stay true when no silence remains. It turns false as soon as a kept
			// entry differs from the card default at the same position.
			bool matched = !remainsSilenced;

			var dst = abilities.abilitiesOverride = new SCardAbility[oldOverrideAbilities.Length - removeList.Count];
			for (int src = 0, dstIndex = 0; src < oldOverrideAbilities.Length; ++src) {
				// src minus dstIndex is the number of entries skipped so far, which is also the
				// position of the next pending index in removeList. Example: four entries with
				// removeList [1, 3] keep 0 and 2, because at src 1 and src 3 the pending index
				// matches and the entry is skipped.
				var srcIndex = src - dstIndex;
				if (srcIndex < removeList.Count && src == removeList[srcIndex]) {
					// don't copy to dest
					if ((oldOverrideAbilities[src].AbilityFlags & SCardAbility.Flags.AbilitySource) != 0)
						context.AddRemovedSourceAbility(oldOverrideAbilities[src].Data);
				} else {
					// With no silencing entry left, every surviving entry has Suppressed cleared.
					if (!remainsSilenced)
						copyAbilityUnsuppress(ref context, dst, dstIndex, oldOverrideAbilities[src]);
					else
						copyAbility(dst, dstIndex, oldOverrideAbilities[src]);

					// Any kept entry beyond the card's list length, or unequal by != to the card's
					// entry at the same position, clears matched.
					if (dstIndex >= oldDefaultAbilities.Length || dst[dstIndex] != oldDefaultAbilities[dstIndex])
						matched = false;

					++dstIndex;
				}
			}

			// With matched true, rebuild may drop the override entirely.
			rebuild(ref context.ActivationContext, cardData, matched);

			return true;
		}

		/// <summary>
		/// True when this entity already holds an out-of-range-expiring ability from sourceEntity
		/// that one of sourceAbility's persistent-sourced grant effects would grant. An invalid Iid
		/// on sourceAbility matches any instance.
		/// </summary>
		public bool hasGrantedAbility(SGame sgame, ISEntity sourceEntity, SCardAbility sourceAbility) {
			if (!HasOverride || !XDebug.Verify(abilities.abilitiesOverride != null))
				return false;
			if ((abilities.abilityFlags & SCardAbility.Flags.ExpiresWhenSourceOutOfRange) == (SCardAbility.Flags)0)
				return false;
			foreach (var ability in abilities.abilitiesOverride) {
				if ((ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceOutOfRange) != 0 && ability.Source == sourceEntity.Iid) {
					if (sourceAbility.Iid == IID.Invalid || sourceAbility.Iid == ability.Iid) {
						var effects = sourceAbility.Data.effects;
						for (int ii = 0; ii < effects.Length; ++ii) {
							// Compares the held ability's data against each effect's
							// SecondaryAbility.
							if (CardAbilityData.IsPersistentSourcedGrantedAbility(effects[ii]) && effects[ii].SecondaryAbility == ability.Data)
								return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Read-only counterpart of AddMovingIntoRangeAbilities, used to decide whether to schedule
		/// it. Returns true at the first ranged ability that is not yet granted, whose target is in
		/// range, and which would trigger.
		/// </summary>
		static bool hasAbilitiesAddedOnMovingInRange(SGame sgame, ISEntity sourceEntity, ISEntity targetEntity) {
			if ((sourceEntity.Abilities.GetAbilityFlags(sourceEntity.CardData) & SCardAbility.Flags.AbilitySourceRanged) == (SCardAbility.Flags)0)
				return false;
			if (targetEntity.Lane < 0)
				return false;
			var sourceAbilities = sourceEntity.Abilities;
			var abilities = sourceAbilities.GetAbilities(sourceEntity.CardData);
			foreach (var ability in abilities) {
				if ((ability.AbilityFlags & SCardAbility.Flags.AbilitySourceRanged) != 0) {
					// don't grant already granted but expected to be added by this trigger!
					if (!targetEntity.Abilities.hasGrantedAbility(sgame, sourceEntity, ability) && checkTargetInRange(sgame, ability, sourceEntity, targetEntity)) {
						// Lanes are passed as -1, and the trigger set is the same one used when
						// scheduling AddMovingIntoRangeAbilities.
						var context = new SActivationContext(sgame, sourceEntity, TriggerSet.Global | Trigger.AddRangedAbilities, targetEntity, ACTargets.None, -1, -1);
						if (ability.IsTriggeredOnTargetWhetherOrNotSuppressed(context))
							return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Activates each ranged source ability of the actor on the context's target when the
		/// target is in range, the ability is not already granted, and it is triggered. Both actor
		/// and target must be on lanes.
		/// </summary>
		public bool AddMovingIntoRangeAbilities(ref AddOrRemoveAbilityContext context) {
			if ((context.ActivationContext.sactor.Abilities.GetAbilityFlags(context.ActivationContext.sactor.CardData) & SCardAbility.Flags.AbilitySourceRanged) == (SCardAbility.Flags)0)
				return false;
			var sgame = context.ActivationContext.sgame;
			var sourceEntity = context.ActivationContext.sactor;
			var targetEntity = context.ActivationContext.STarget;
			if (sourceEntity.Lane < 0)
				return false;
			if (targetEntity.Lane < 0)
				return false;
			bool madechange = true;
			// Abilities asking to be removed are collected here and removed only after the loop
			// has finished with the list.
			List<STuple<CardAbilityData, IID>> removeList = null;
			var sourceAbilities = context.ActivationContext.sactor.Abilities;
			var abilities = sourceAbilities.GetAbilities(sourceEntity.CardData);
			foreach (var ability in abilities) {
				if ((ability.AbilityFlags & SCardAbility.Flags.AbilitySourceRanged) != 0) {
					// don't grant already granted but expected to be added by this trigger!
					if (!targetEntity.Abilities.hasGrantedAbility(sgame, sourceEntity, ability) && checkTargetInRange(sgame, ability, sourceEntity, targetEntity)) {
						if (ability.IsTriggeredOnTargetWhetherOrNotSuppressed(context.ActivationContext)) {
							// Removal requests are gathered per ability, and a non-null message
							// does not stop the loop.
							var msg = ability.Activate(context.ActivationContext, out var abilityRemove);
							// if suppressed and "not valid target" just silently skip (no message - just want to Add)
							madechange |= (msg == null);
							if (abilityRemove) {
								if (removeList == null)
									removeList = new List<STuple<CardAbilityData, IID>>();
								removeList.Add(new STuple<CardAbilityData, IID>(ability.Data, ability.Source));
							}
						}
					}
				}
			}
			if (removeList != null) {
				// Removal goes through SCreature, so the actor must be a creature here.
				var creature = context.ActivationContext.sactor as SCreature;
				if (XDebug.Verify(creature != null)) {
					foreach (var tup in removeList) {
						var context2 = new SActivationContext(context.ActivationContext);
						creature.RemoveAbility(ref context2, tup.Item1, tup.Item2);
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Counts entries from source with a listed guid that are neither unsilenceable nor already
		/// source-suppressed. Returns 0 without an override.
		/// </summary>
		int countSuppressSourcedAbilities(IID source, HashSet<GUID> abilityGuids) {
			int ret = 0;
			// Verify checks that source is valid.
			if (XDebug.Verify(source != IID.Invalid) && HasOverride && XDebug.Verify(abilities.abilitiesOverride != null)) {
				foreach (var ability in abilities.abilitiesOverride) {
					if (ability.Source == source && abilityGuids.Contains(ability.Data.guid) && (ability.Data.abilityFlags & CardAbilityData.Flags.Unsilenceable) == 0 && ((ability.AbilityFlags & SCardAbility.Flags.Unsilenceable) == 0) && (ability.AbilityFlags & SCardAbility.Flags.SuppressedSourceAbility) == 0)
						++ret;
				}
			}
			return ret;
		}

		/// <summary>
		/// Marks the entries granted by source with a listed guid as SuppressedSourceAbility.
		/// Returns false when none are eligible.
		/// </summary>
		public bool SuppressSourcedAbilities(ISEntity target, IID source, HashSet<GUID> abilityGuids, ref AddOrRemoveAbilityContext context) {
			if (abilityGuids == null)
				return false;
			// A zero count also covers the no-override case, so abilities is non-null below.
			if (countSuppressSourcedAbilities(source, abilityGuids) <= 0)
				return false;

			if (!XDebug.Verify(abilities.abilitiesOverride != null))
				return false;

			var oldabilities = abilities.abilitiesOverride;
			var carddata = target.CardData;
			modify(carddata);

			// Same length, because matching entries are flagged rather than removed.
			var dst = abilities.abilitiesOverride = new SCardAbility[oldabilities.Length];
			for (int ii = 0; ii < oldabilities.Length; ++ii) {
				// only need to canvass overrides
				if (oldabilities[ii].Source == source && abilityGuids.Contains(oldabilities[ii].Data.guid)) {
					copyAbilitySuppress(ref context, dst, ii, oldabilities[ii], SCardAbility.Flags.SuppressedSourceAbility);
				} else {
					copyAbility(dst, ii, oldabilities[ii]);
				}
			}

			// In case we're suppressing from inside another context (e.g. from PseudoAbilityData) in recursive calls from the same entity
			if (context.ActivationContext.sactor != target) {
				// When the actor is another entity, rebuild runs with a fresh context whose actor
				// is target, so evaluations see the entity being changed.
				var context2 = new SActivationContext(context.ActivationContext.sgame, target, TriggerSet.None);
				rebuild(ref context2, carddata, false);
			} else
				rebuild(ref context.ActivationContext, carddata, false);

			return true;
		}

		/// <summary>
		/// Counts the source-suppressed entries from source with a listed guid, gated by the
		/// aggregated SuppressedSourceAbility bit.
		/// </summary>
		int countUnsuppressSourcedAbilities(IID source, HashSet<GUID> abilityGuids) {
			int ret = 0;
			// The aggregated SuppressedSourceAbility bit rules out entities with nothing to
			// reinstate.
			if (XDebug.Verify(source != IID.Invalid && abilityGuids != null) && HasOverride && XDebug.Verify(abilities.abilitiesOverride != null) && (abilities.abilityFlags & SCardAbility.Flags.SuppressedSourceAbility) != 0) {
				foreach (var ability in abilities.abilitiesOverride) {
					if (ability.Source == source && (ability.AbilityFlags & SCardAbility.Flags.SuppressedSourceAbility) != 0 && abilityGuids.Contains(ability.Data.guid))
						++ret;
				}
			}
			return ret;
		}

		/// <summary>
		/// Clears SuppressedSourceAbility on matching entries. Returns false when none carry it.
		/// </summary>
		public bool UnsuppressSourcedAbilities(ISEntity target, IID source, HashSet<GUID> abilityGuids, ref AddOrRemoveAbilityContext context) {
			if (!XDebug.Verify(abilityGuids != null))
				return false;
			if (!HasOverride || !XDebug.Verify(abilities.abilitiesOverride != null))
				return false;
			
			// early exit on 0 count - nothing to do
			if (countUnsuppressSourcedAbilities(source, abilityGuids) <= 0)
				return false;

			var oldabilities = abilities.abilitiesOverride;
			var carddata = target.CardData;
			modify(carddata);

			var dst = abilities.abilitiesOverride = new SCardAbility[oldabilities.Length];
			for (int ii = 0; ii < oldabilities.Length; ++ii) {
				if (oldabilities[ii].Source == source && abilityGuids.Contains(oldabilities[ii].Data.guid)) {
					copyAbilityUnsuppressSource(ref context, dst, ii, oldabilities[ii]);
				} else
					copyAbility(dst, ii, oldabilities[ii]);
			}

			rebuild(ref context.ActivationContext, carddata, false);

			return true;
		}

		/// <summary>
		/// Counts entries from source with a listed guid; RemoveSourcedAbilities sizes its array by
		/// this count.
		/// </summary>
		int countRemovedSourcedAbilities(IID source, HashSet<GUID> abilityGuids) {
			int ret = 0;
			if (XDebug.Verify(source != IID.Invalid) && HasOverride && XDebug.Verify(abilities.abilitiesOverride != null)) {
				foreach (var ability in abilities.abilitiesOverride) {
					if (ability.Source == source && abilityGuids.Contains(ability.Data.guid))
						++ret;
				}
			}
			return ret;
		}

		/// <summary>
		/// Deletes entries from source with a listed guid. The count and the copy loop use the same
		/// test, so the new array is filled exactly.
		/// </summary>
		public bool RemoveSourcedAbilities(ISEntity target, IID source, HashSet<GUID> abilityGuids, ref AddOrRemoveAbilityContext context) {
			if (abilityGuids == null)
				return false;
			if (!HasOverride || !XDebug.Verify(abilities.abilitiesOverride != null))
				return false;

			// Number of entries to delete, which is also how much the array shrinks.
			var noremove = countRemovedSourcedAbilities(source, abilityGuids);
			if (noremove <= 0)
				return false;

			var oldabilities = abilities.abilitiesOverride;
			var carddata = target.CardData;
			modify(carddata);

			var dst = abilities.abilitiesOverride = new SCardAbility[oldabilities.Length - noremove];
			for (int ii = 0, j = 0; ii < oldabilities.Length; ++ii) {
				if (!(oldabilities[ii].Source == source && abilityGuids.Contains(oldabilities[ii].Data.guid))) {
					copyAbility(dst, j, oldabilities[ii]);
					++j;
				}
			}

			rebuild(ref context.ActivationContext, carddata, false);

			return true;
		}

		/// <summary>
		/// Re-evaluates the conditions of abilities whose condition gates match the context, or
		/// that depend on a controller change when one happens. A zero result suppresses with
		/// FailedConditionEval, and a non-zero one unsuppresses. Returns true if any entry switched
		/// state, and records the switched guids in context.
		/// </summary>
		public bool UpdateConditionalAbilities(ISEntity isentity, ref AddOrRemoveAbilityContext context) {
			var retbol = false;

			var carddata = isentity.CardData;

			// Cheap aggregated check before copying the list.
			if (!this.IsConditionalAbilityAffected(carddata, ref context.ActivationContext)) {
				return false;
			}

			var resolveSilenceBool = true;

			// Captured before modify, as in the other mutators.
			var oldabilities = this.GetAbilities(isentity.CardData);

			// Dependence on a controller change is honoured per entry as well as in the aggregated
			// gate.
			var changeController = context.ActivationContext.triggers.HasTrigger(Trigger.ChangeController);

			modify(carddata);

			var newabilities = abilities.abilitiesOverride = new SCardAbility[oldabilities.Length];

			for (int ii = 0; ii < oldabilities.Length; ++ii) {
				// The per-entry test mirrors IsConditionalAbilityAffected but uses the entry's own
				// gates.
				if (MatchesTriggersAndTargetFlags(oldabilities[ii].CachedConditionEvalTriggers, oldabilities[ii].CachedConditionEvalTargetFlags, ref context.ActivationContext) || (changeController && oldabilities[ii].IsConditionEvalAffectedByChangeController)) {
					if (oldabilities[ii].Data.conditionEval != null) {
						var wasfailed = (oldabilities[ii].AbilityFlags & SCardAbility.Flags.FailedConditionEval) != (SCardAbility.Flags)0;
						// A zero result means the condition failed.
						if (oldabilities[ii].Data.conditionEval.Evaluate(ref context.ActivationContext) == 0) {
							// ability should now be suppressed
							copyAbilitySuppress(ref context, newabilities, ii, oldabilities[ii], SCardAbility.Flags.FailedConditionEval);
							// A skipped entry has still been written, since copyAbilitySuppress
							// already stored it.
							if (wasfailed)
								continue; // no change - already suppressed

							// now suppressed and was unsuppressed
							retbol |= resolveSilenceBool;

							// Guids of abilities whose condition just failed are collected for the
							// caller.
							if (context.RemovedConditionEvalAbilities == null)
								context.RemovedConditionEvalAbilities = new HashSet<GUID>();
							context.RemovedConditionEvalAbilities.Add(oldabilities[ii].Data.guid);
						} else {
							// ability should now be unsuppressed
							copyAbilityUnsuppress(ref context, newabilities, ii, oldabilities[ii], SCardAbility.Flags.FailedConditionEval);
							if (!wasfailed)
								continue; // no change - already unsuppressed

							// now unsuppressed and was suppressed
							retbol |= resolveSilenceBool;

							if (context.AddedConditionEvalAbilities == null)
								context.AddedConditionEvalAbilities = new HashSet<GUID>();
							context.AddedConditionEvalAbilities.Add(oldabilities[ii].Data.guid);
						}

						continue;
					}
				}

				// Entries that do not match the context, or that have no condition, are kept
				// unchanged.
				copyAbility(newabilities, ii, oldabilities[ii]);
			}

			// update remaining states
			rebuild(ref context.ActivationContext, carddata, false);

			return retbol;
		}


		/// <summary>
		/// Activates the ability at abilityIndex of the current list. Returns null on success or on
		/// a declined activation, and a message otherwise; remove reports what Activate asked for.
		/// Once-per-turn abilities get their used turn recorded in both the success and the decline
		/// case.
		/// </summary>
		public string TriggerAbility(CardData cardData, SActivationContext context, int abilityIndex, out bool remove) {
			remove = false;

			if (!XDebug.Verify(context.sactor != null))
				return "null context.sactor";

			// Kept so removeOncePerTurnAbility can compare it with the list as it stands after
			// activation.
			var abilitys = GetAbilities(cardData);

			if (!abilitys.IsValidIdx(abilityIndex))
				return "invalid ability index";
			var ability = abilitys[abilityIndex];

			// IsTriggeredOnTarget decides whether this context may activate the ability.
			if (ability.IsTriggeredOnTarget(context)) {
				var msg = ability.Activate(context, out remove);
				if (msg != null) {
					return msg;
				}
				// Records the turn only after a successful activation.
				removeOncePerTurnAbility(context, cardData, abilitys, abilityIndex, ref ability);
				return null;
			} else if (ability.Data.CanDeclineActivation) {
				// action is to decline activation
				removeOncePerTurnAbility(context, cardData, abilitys, abilityIndex, ref ability);
				return null;
			}

			// Neither triggered nor declinable, so the invalid target is reported.
			return string.Format("ability: {0} target: {1} not valid", ability, context.STarget);
		}

		/// <summary>
		/// For once-per-turn abilities, rewrites the list with the entry cloned and stamped with
		/// the current turn. Returns whether an entry was stamped.
		/// </summary>
		bool removeOncePerTurnAbility(SActivationContext context, CardData cardData, SCardAbility[] abilitiesOrOverride, int abilityIndex, ref SCardAbility ability) {
			if (!ability.OncePerTurn)
				return false;

			// Read again after activation, which may have rewritten the list.
			var oldabilities = GetAbilities(cardData);

			var oldAbilityList = oldabilities;
			if (!XDebug.Verify(oldAbilityList != null))
				return false;

			modify(cardData);

			var newabilities = abilities.abilitiesOverride = new SCardAbility[oldAbilityList.Length];

			for (int ii = 0; ii < oldAbilityList.Length; ++ii) {
				copyAbility(newabilities, ii, oldAbilityList[ii]);
			}

			// Reference comparison. If activation replaced the list, abilityIndex may be stale, so
			// the entry is searched for again by data, flags and source; -1 remains when nothing
			// matches.
			if (oldabilities != abilitiesOrOverride) {
				abilityIndex = -1;
				for (int ii = 0; ii < abilities.abilitiesOverride.Length; ++ii) {
					if (abilities.abilitiesOverride[ii].Data == ability.Data && abilities.abilitiesOverride[ii].AbilityFlags == ability.AbilityFlags && abilities.abilitiesOverride[ii].Source == ability.Source) {
						abilityIndex = ii;
						break;
					}
				}
			}

			bool retval = false;
			if (abilityIndex >= 0) {
				// Cloned before setUsedOnTurn because the slot shares its entry with the previous
				// list.
				abilities.abilitiesOverride[abilityIndex] = abilities.abilitiesOverride[abilityIndex].Clone(false);
				abilities.abilitiesOverride[abilityIndex].setUsedOnTurn(context.sgame.Turn);
				retval = true;
			}

			// rebuild uses the activation context passed in by value.
			rebuild(ref context, cardData, false);
			return retval;
		}

		/// <summary>
		/// Runs the actor's global abilities for context and returns the first non-null message.
		/// self is the entity that raised the trigger and is used for ExcludeSelf.
		/// </summary>
		static string triggerAbilitiesGlobally(SActivationContext context, ISEntity self) {
			var sabilities = context.sactor.Abilities;
			foreach (var ability in sabilities.GetAbilities(context.sactor.CardData)) {
				// check it's triggered
				if (ability.Data.globalTriggerFlags.NoMatch(context.triggers))
					continue;
				// ExcludeSelf skips the ability when the entity running it is the one that raised
				// the trigger.
				if (ability.Data.globalTriggerFlags.HasTrigger(Trigger.ExcludeSelf)) {
					if (context.sactor == self)
						continue;
				}

				// Hidden abilities are skipped in a game that is not omniscient.
				if (ability.IsHiddenFromPreviews && context.sgame.IsNonOmniscient)
					continue;

				// some range checking
				if (ability.Data.GlobalMaxRange != -1) {
					// The lane measured against is the source lane, the destination lane or the
					// target lane, chosen by the SrcRange and DstRange target flags. Example:
					// GlobalMaxRange 2 and GlobalMinRange 0, with self lane 1 and trigger lane 4,
					// give distance 3, so the ability is skipped.
					var selfLane = context.sactor.Lane;
					int triggerTargetLane;
					if (ability.Data.globalTargetFlags.HasFlags(TargetFlag.SrcRange)) {
						triggerTargetLane = context.srcLane;
					} else if (ability.Data.globalTargetFlags.HasFlags(TargetFlag.DstRange)) {
						triggerTargetLane = context.dstLane;
					} else
						triggerTargetLane = context.STarget.Lane;

					// An entity or trigger lane below 0 cannot satisfy a range requirement.
					if (selfLane < 0 || triggerTargetLane < 0)
						continue;
					else {
						var laneDifference = XMath.Abs(selfLane - triggerTargetLane);
						if (laneDifference > ability.Data.GlobalMaxRange || laneDifference < ability.Data.GlobalMinRange)
							continue;
					}
				}

				context.Ability = ability.Clone(false);
				if (ability.IsTriggeredOnTargetWhetherOrNotSuppressed(context)) {
					// Execution or scheduling is left to the game, and a non-null message stops
					// the remaining abilities.
					var msg = context.sgame.ExecuteOrScheduleTriggeredActivation(context, ability);
					if (msg != null)
						return msg;
				}
			}
			return null;
		}

		/// <summary>
		/// Schedules, in both directions between target and entity, expiry checks for abilities now
		/// out of range and additions of ranged abilities now in range.
		/// </summary>
		static void scheduleMoveIntoAndOutOfRangeTriggers(SActivationContext context, ISEntity target, ISEntity entity) {
			if (target.Abilities.HasAbilitiesExpiryOnOutOfRange(context.sgame, target, entity))
				context.sgame.Schedule(TriggerQueueNode.Type.ExpiresWhenSourceOutOfRangeAbilities, new SActivationContext(context.sgame, target, TriggerSet.None, entity, context.targets, context.srcLane, context.dstLane));
			if (entity.Abilities.HasAbilitiesExpiryOnOutOfRange(context.sgame, entity, target))
				context.sgame.Schedule(TriggerQueueNode.Type.ExpiresWhenSourceOutOfRangeAbilities, new SActivationContext(context.sgame, entity, TriggerSet.None, target, context.targets, context.srcLane, context.dstLane));
			if (hasAbilitiesAddedOnMovingInRange(context.sgame, entity, target))
				context.sgame.Schedule(TriggerQueueNode.Type.AddMovingIntoRangeAbilities, new SActivationContext(context.sgame, entity, TriggerSet.Global | Trigger.AddRangedAbilities, target, context.targets, context.srcLane, context.dstLane));
			if (hasAbilitiesAddedOnMovingInRange(context.sgame, target, entity))
				context.sgame.Schedule(TriggerQueueNode.Type.AddMovingIntoRangeAbilities, new SActivationContext(context.sgame, target, TriggerSet.Global | Trigger.AddRangedAbilities, entity, context.targets, context.srcLane, context.dstLane));
		}

		/// Special Lane triggers (i.e. Enter Play, Move, Occupied, AfterAttacked)
		static void triggerAbilitiesLocally(ref SActivationContext context) {
			// Schedules an Occupied trigger on the enchantment of the destination lane when a
			// creature arrives there, or on the arriving enchantment when its lane holds a
			// creature. The creature is the target either way.
			if (context.triggers.HasAny(new TriggerSet(Trigger.EnterPlay, Trigger.Move, Trigger.ChangeController))) {
				if (context.sactor.ActionTargetType == ActionTarget.Type.Creature) {
					var ench = context.Team.GetEnchantmentFromLane(context.dstLane);
					if (ench != null)
						context.sgame.Schedule(TriggerQueueNode.Type.Occupied, new SActivationContext(context.sgame, ench, Trigger.Occupied, context.sactor, context.dstLane, context.ValueStore));
				} else if (context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment) {
					var creature = context.Team.GetCreatureFromLane(context.dstLane);
					if (creature != null)
						context.sgame.Schedule(TriggerQueueNode.Type.Occupied, new SActivationContext(context.sgame, context.sactor, Trigger.Occupied, creature, context.dstLane, context.ValueStore));
				}
			}
		}

		/// <summary>
		/// Draw and discard triggers use the target as the subject of global handling; all other
		/// triggers use the actor.
		/// </summary>
		static ISEntity getTargetForGlobalTrigger(ref SActivationContext context) {
			// Weird special case for global triggers from creatures
			// These should use the target as the context/self ("you").
			var sgameTarget = context.sactor;
			// DrawOrDiscard is a set, and any member switches the subject.
			if (context.triggers.HasAny(TriggerSet.DrawOrDiscard))
				sgameTarget = context.STarget;
			return sgameTarget;
		}

		/// Player/Host/Card handling
		static string triggerAbilitiesGlobally(ref SActivationContext context) {
			// Broadcasts the trigger to every player and to their path, power, modifiers, and
			// cards triggered from graveyard and hand, then to lane entities, returning the first
			// non-null message. On leave, move, unoccupy and controller change it also schedules
			// expiry checks.
			var sgameTarget = getTargetForGlobalTrigger(ref context);
			var targets = context.targets;

			// Leaving play is treated as exhaust in the flags below.
			var isExhaust = context.triggers.HasTrigger(Trigger.LeavePlay);
			var isChangeController = context.triggers.HasTrigger(Trigger.ChangeController);
			var isMove = context.triggers.HasTrigger(Trigger.Move);
			var triggerUnOccupy = context.triggers.HasTrigger(Trigger.ExpireUnoccupiedAbilities);

			bool abilitySource = false;
			SLaneEnchantment unoccupiedEnchantment = null;					// or the enchantment if triggerUnOccupy is true
			// abilitySource tells whether the subject grants abilities. unoccupiedEnchantment is
			// set when a lane left empty holds an enchantment whose abilities depend on the lane
			// being occupied.
			if (isExhaust || isMove || isChangeController) {
				var abilitySources = sgameTarget.Abilities;
				abilitySource = (abilitySources.GetAbilityFlags(sgameTarget.CardData) & SCardAbility.Flags.AbilitySource) != (SCardAbility.Flags)0;

				if (isExhaust || isMove) {
					STeam oldTeam = context.Team;
					var occupant = oldTeam.GetCreatureFromLane(context.srcLane);
					// When leaving or moving from the source lane, only an empty lane or a dead
					// occupant can leave the lane unoccupied.
					if (occupant == null || !occupant.IsAlive) {	// check occupant: if occupied, there can be no un-occupy trigger(s)
						var enhance = oldTeam.GetEnchantmentFromLane(context.srcLane);
						if (enhance != null) {
							var enhanceAbility = enhance.Abilities;
							if ((enhanceAbility.GetAbilityFlags(enhance.CardData) & SCardAbility.Flags.AbilitySourceUnoccupied) != (SCardAbility.Flags)0)
								unoccupiedEnchantment = enhance;					// source is an enchantment and it has at least one AbilitySourceUnoccupied
						}
					} else if (isMove && sgameTarget.ActionTargetType == ActionTarget.Type.LaneEnchantment) {			// one move trigger for creature, one for enchantment
						// A moving enchantment arriving at an empty destination lane also counts
						// as unoccupied.
						var enhance = oldTeam.GetEnchantmentFromLane(context.dstLane);
						if (enhance == sgameTarget) {
							var enhanceAbility = enhance.Abilities;
							var abilityFlags = enhanceAbility.GetAbilityFlags(enhance.CardData);
							occupant = oldTeam.GetCreatureFromLane(context.dstLane);
							if ((abilityFlags & SCardAbility.Flags.AbilitySourceUnoccupied) != (SCardAbility.Flags)0 && (occupant == null || !occupant.IsAlive))
								unoccupiedEnchantment = enhance;					// source is an enchantment and it has at least one AbilitySourceUnoccupied
						}
					}
				}
			} else if (triggerUnOccupy) {
				// For an explicit unoccupy trigger the actor is the enchantment; the as cast
				// yields null if it is not one.
				var sourceEnhancement = context.sactor.Abilities;
				abilitySource = (sourceEnhancement.GetAbilityFlags(context.sactor.CardData) & SCardAbility.Flags.AbilitySource) != (SCardAbility.Flags)0;
				unoccupiedEnchantment = context.sactor as SLaneEnchantment;	// source is an enchantment and it has at least one AbilitySourceUnoccupied
			}

			var dstLane = context.dstLane;

			// Player order decides which activations run or queue first.
			foreach (var player in iteratePlayersInTriggerOrder(context.sgame, context.sactor)) {
				var relation = context.sgame.GetRelation(context.sactor, player);
				// The actor's relation to this player adds a relation-specific global trigger.
				var globalTriggers = context.triggers | CardAbilityData.GetGlobalRelationTrigger(relation);
				// True when no global trigger of the player matches.
				var playerNonGlobal = player.Abilities.GetGlobalAbilityTriggers(player.CardData).NoMatch(globalTriggers);
				// Expiry checks are needed only when the player holds an override with
				// leave-expiring or unoccupied-expiring abilities, even if no global trigger
				// matches.
				var needCardRelationTriggerCheck = player.Abilities.HasOverride && (player.Abilities.GetAbilityFlags(player.CardData) & (SCardAbility.Flags.ExpiresWhenSourceLeaves | SCardAbility.Flags.ExpiresWhenSourceUnoccupied)) != 0;

				if (!playerNonGlobal || needCardRelationTriggerCheck) {
					var localContext = new SActivationContext(context.sgame, player, globalTriggers, sgameTarget, targets, relation, player.Lane, dstLane, context.srcLane, context.dstLane, context.ValueStore);

					if (!playerNonGlobal) {
						var retval = triggerAbilitiesGlobally(localContext, context.sactor);
						if (retval != null)
							return retval;
					}
					if (needCardRelationTriggerCheck) {
						tryTriggerExpiresWhenSourceUnoccupied(player, ref localContext, unoccupiedEnchantment);
						tryTriggerExpiresWhenSourceLeaves(player, ref localContext, isExhaust, sgameTarget);
					}
				}

				// Relation-change expiry applies only when the subject is an ability source.
				if (isChangeController && player.Abilities.HasOverride && abilitySource && (player.Abilities.GetAbilityFlags(player.CardData) & SCardAbility.Flags.ExpiresWhenSourceRelationChanged) != (SCardAbility.Flags)0) {
					var localContext2 = new SActivationContext(context.sgame, player, globalTriggers, sgameTarget, targets, relation, player.Lane, dstLane, context.srcLane, context.dstLane, context.ValueStore);
					tryTriggerExpiresWhenSourceRelationChanged(player, ref localContext2, isChangeController, abilitySource, sgameTarget);
				}

				// Path and Power are checked only for matching global triggers, not for expiry.
				if (player.Path != null) {
					var globalAbilities = player.Path.Abilities.GetGlobalAbilityTriggers(player.Path.CardData);
					if (!globalAbilities.NoMatch(globalTriggers)) {
						var retval = triggerAbilitiesGlobally(new SActivationContext(context.sgame, player.Path, globalTriggers, sgameTarget, targets, context.srcLane, context.dstLane, context.ValueStore), context.sactor);
						if (retval != null)
							return retval;
					}
				}

				if (player.Power != null) {
					var globalAbilities = player.Power.Abilities.GetGlobalAbilityTriggers(player.Power.CardData);
					if (!globalAbilities.NoMatch(globalTriggers)) {
						var retval = triggerAbilitiesGlobally(new SActivationContext(context.sgame, player.Power, globalTriggers, sgameTarget, targets, context.srcLane, context.dstLane, context.ValueStore), context.sactor);
						if (retval != null)
							return retval;
					}
				}

				for (int iiPM = 0; iiPM < player.PlayerModifiers.Length; ++iiPM) {
					// Walks a chain of modifiers through SubEntity. The walk of a chain stops at
					// the first modifier that has neither a matching trigger nor expiry work.
					for (var mod = player.PlayerModifiers[iiPM]; mod != null && mod.HasCard; mod = mod.SubEntity as SPlayerModifier) {		// handle chained enchantments
						var globalAbilities = mod.Abilities.GetGlobalAbilityTriggers(mod.CardData);
						var nonglobal = globalAbilities.NoMatch(globalTriggers);
						var needCardRelationTriggerCheck2 = mod.Abilities.HasOverride && (mod.Abilities.GetAbilityFlags(mod.CardData) & (SCardAbility.Flags.ExpiresWhenSourceLeaves | SCardAbility.Flags.ExpiresWhenSourceUnoccupied)) != 0;
						if (nonglobal && !needCardRelationTriggerCheck2)
							break;
						var localContext = new SActivationContext(context.sgame, mod, globalTriggers, sgameTarget, targets, context.srcLane, context.dstLane, context.ValueStore);
						if (!nonglobal) {
							var retval = triggerAbilitiesGlobally(localContext, context.sactor);
							if (retval != null)
								return retval;
						}
						if (needCardRelationTriggerCheck2) {
							tryTriggerExpiresWhenSourceUnoccupied(mod, ref localContext, unoccupiedEnchantment);
							tryTriggerExpiresWhenSourceLeaves(mod, ref localContext, isExhaust, sgameTarget);
						}
					}
				}

				// Graveyard and hand cards listed as triggerable run their matching global
				// abilities.
				if (player.Graveyard.CardsTriggeredFromGraveyard != null) {
					foreach (var modCard in player.Graveyard.CardsTriggeredFromGraveyard) {
						var globalAbilities = modCard.Abilities.GetGlobalAbilityTriggers(modCard.CardData);
						if (globalAbilities.NoMatch(globalTriggers))
							continue;
						var localContext = new SActivationContext(context.sgame, modCard, globalTriggers, sgameTarget, targets, relation, context.srcLane, dstLane, context.srcLane, context.dstLane, context.ValueStore);
						var retval = triggerAbilitiesGlobally(localContext, context.sactor);
						if (retval != null)
							return retval;
					}
				}

				if (player.CardsTriggeredFromHand != null) {
					foreach (var modCard in player.CardsTriggeredFromHand) {
						var globalAbilities = modCard.Abilities.GetGlobalAbilityTriggers(modCard.CardData);
						if (globalAbilities.NoMatch(globalTriggers))
							continue;
						var localContext = new SActivationContext(context.sgame, modCard, globalTriggers, sgameTarget, targets, relation, context.srcLane, dstLane, context.srcLane, context.dstLane, context.ValueStore);
						var retval = triggerAbilitiesGlobally(localContext, context.sactor);
						if (retval != null)
							return retval;
					}
				}

				// Hand and graveyard cards are only checked for expiry here, not triggered. This
				// runs when a source leaves, a lane empties or control changes.
				if (((abilitySource && isExhaust) || unoccupiedEnchantment != null) || isChangeController) {
					for (int handidx = 0; handidx < player.hand.Count; ++handidx) {
						var modCard = player.hand[handidx];
						// don't return early (continue OK)
						var needCardRelationTriggerCheck2 = modCard.Abilities.HasOverride && (modCard.Abilities.GetAbilityFlags(modCard.CardData) & (SCardAbility.Flags.ExpiresWhenSourceLeaves | SCardAbility.Flags.ExpiresWhenSourceUnoccupied | SCardAbility.Flags.ExpiresWhenSourceNotOwner | SCardAbility.Flags.ExpiresWhenSourceNotAlly | SCardAbility.Flags.ExpiresWhenSourceNotEnemy)) != 0;
						if (needCardRelationTriggerCheck2) {
							// Uses the raw triggers, without the relation trigger.
							var localContext = new SActivationContext(context.sgame, modCard, context.triggers, sgameTarget, targets, relation, context.srcLane, dstLane, context.srcLane, context.dstLane, context.ValueStore);		// trigger anyway, expire silence on hand cards...
							tryTriggerExpiresWhenSourceUnoccupied(modCard, ref localContext, unoccupiedEnchantment);
							tryTriggerExpiresWhenSourceLeaves(modCard, ref localContext, isExhaust, sgameTarget);
							tryTriggerExpiresWhenSourceRelationChanged(modCard, ref localContext, isChangeController, abilitySource, sgameTarget);
						}
					}
					// Every graveyard card is checked for all three expiry kinds, and each helper
					// returns at once when its trigger does not apply.
					foreach (var modCard in player.Graveyard.Cards) {
						var localContext = new SActivationContext(context.sgame, modCard, globalTriggers, sgameTarget, targets, context.srcLane, context.dstLane, context.ValueStore);
						tryTriggerExpiresWhenSourceLeaves(modCard, ref localContext, isExhaust, sgameTarget);
						tryTriggerExpiresWhenSourceUnoccupied(modCard, ref localContext, unoccupiedEnchantment);
						tryTriggerExpiresWhenSourceRelationChanged(modCard, ref localContext, isChangeController, abilitySource, sgameTarget);
					}
				}
			}

			// Lanes are processed after every player.
			return triggerAbilitiesGloballyLanes(ref context, unoccupiedEnchantment, abilitySource);
		}

		/// <summary>
		/// Iterate the players starting with whoever's turn it is to act
		/// </summary>
		static IEnumerable<SPlayer> iteratePlayersInTriggerOrder(SGame sgame, ISEntity sactor) {
			// The acting player is the actor's owner, or the game's acting player when there is no
			// actor, clamped to a valid index.
			var actingPlayer = XMath.Clamp(sactor == null ? sgame.ActingPlayer : sactor.GetPlayerIdx(sgame), 0, sgame.players.Count - 1);
			// Four-player games use fixed orders starting with the acting player; index 0 and any
			// other value fall to the default order. Example: acting player 2 yields 2, 3, 0, 1.
			if (sgame.IsFourPlayer) {
				// For 3-4P, special check target first
				switch (actingPlayer) {
					case 1:
						yield return sgame.players[1];
						yield return sgame.players[0];
						yield return sgame.players[3];
						yield return sgame.players[2];
						yield break;
					case 2:
						yield return sgame.players[2];
						yield return sgame.players[3];
						yield return sgame.players[0];
						yield return sgame.players[1];
						yield break;
					case 3:
						yield return sgame.players[3];
						yield return sgame.players[2];
						yield return sgame.players[1];
						yield return sgame.players[0];
						yield break;
					default:
						yield return sgame.players[0];
						yield return sgame.players[1];
						yield return sgame.players[2];
						yield return sgame.players[3];
						yield break;
				}
			}

			// include all other players in the game
			for (int ii = 0; ii < 2; ii++) {
				// With two players the acting player comes first, then the other. Example: acting
				// player 1 yields 1 then 0.
				yield return sgame.players[(ii + actingPlayer) % 2];
			}
		}

		/// <summary>
		/// Runs the lane creatures and enchantments of every team against the trigger and returns
		/// the first non-null message.
		/// </summary>
		static string triggerAbilitiesGloballyLanes(ref SActivationContext context, SLaneEnchantment unoccupiedEnchantment, bool abilitySource) {
			var sgameTarget = getTargetForGlobalTrigger(ref context);

			var isExhaust = context.triggers.HasTrigger(Trigger.LeavePlay);
			var isChangeController = context.triggers.HasTrigger(Trigger.ChangeController);
			var isMove = context.triggers.HasTrigger(Trigger.Move);

			// Teams are visited in the game's order, lane by lane.
			foreach (var team in context.sgame.teams) {
				// The relation of the team's primary player to the subject sets the relation
				// trigger for its lanes.
				Relation relation = context.sgame.GetRelation(team.PrimaryPlayerIndex, sgameTarget);
				TriggerSet globalTriggers = context.triggers | CardAbilityData.GetGlobalRelationTrigger(relation);
				// ownerMode starts true for each team.
				bool ownerMode = true;
				var lanes = team.lanes;
				for (int ii = 0; ii < lanes.Count; ++ii) {
					// In four-player games, reaching lane index 6 or 7 clears ownerMode, and the
					// next occupied lane then adjusts relation. Beyond index 6 it uses the player
					// after the primary; at index 6 an Ally relation becomes Owner. The adjusted
					// relation carries over to later lanes of the team.
					if (context.sgame.IsFourPlayer) {
						if (ii == 6 || ii == 7)
							ownerMode = false;
					}
					if (lanes[ii].creature != null) {
						if (!ownerMode) {
							if (ii > 6) {
								relation = context.sgame.GetRelation(team.PrimaryPlayerIndex + 1, sgameTarget);
								globalTriggers = context.triggers | CardAbilityData.GetGlobalRelationTrigger(relation);
							} else if (relation == Relation.Ally) {
								relation = Relation.Owner;
								globalTriggers = context.triggers | CardAbilityData.GetGlobalRelationTrigger(relation);
							}
							ownerMode = true;
						}

						// Creatures run before the enchantment of the same lane.
						var retval = triggerAbilitiesGloballyLaneCreature(ref context, lanes[ii].creature, ii, relation, globalTriggers, unoccupiedEnchantment, abilitySource, isExhaust, isMove, isChangeController);
						if (retval != null)
							return retval;
					}
					if (lanes[ii].enchantment != null) {
						if (!ownerMode) {
							if (ii > 6) {
								relation = context.sgame.GetRelation(team.PrimaryPlayerIndex + 1, sgameTarget);
								globalTriggers = context.triggers | CardAbilityData.GetGlobalRelationTrigger(relation);
							} else if (relation == Relation.Ally) {
								relation = Relation.Owner;
								globalTriggers = context.triggers | CardAbilityData.GetGlobalRelationTrigger(relation);
							}
							ownerMode = true;
						}

						{
							var retval = triggerAbilitiesGloballyLaneEnchantment(ref context, lanes[ii].enchantment, ii, relation, globalTriggers, unoccupiedEnchantment, abilitySource, isExhaust, isMove, isChangeController);
							if (retval != null)
								return retval;
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Handles one living lane creature: expiry checks gated by its aggregated flags, range
		/// scheduling on a move, its global abilities, an immediate cached-value update, and
		/// scheduled persist-while and conditional updates.
		/// </summary>
		static string triggerAbilitiesGloballyLaneCreature(ref SActivationContext context, SCreature creature, int ii, Relation relation, TriggerSet globalTriggers, SLaneEnchantment unoccupiedEnchantment, bool abilitySource, bool leavePlayTrigger, bool moveTrigger, bool isChangeControllerTrigger) {
			if (creature.IsAlive) {
				var sgameTarget = getTargetForGlobalTrigger(ref context);
				int tdstLane = context.dstLane;
				int tsrcLane = context.dstLane;
				int toldlane = context.srcLane;
				// The lane index ii becomes the local context's lane.
				var localContext = new SActivationContext(context.sgame, creature, globalTriggers, sgameTarget, context.targets, relation, ii, tdstLane, toldlane, tsrcLane, context.ValueStore);
				// Expiry checks need an override, since only granted abilities can expire.
				if (creature.Abilities.HasOverride) {
					var abilityFlags = creature.Abilities.GetAbilityFlags(creature.CardData);
					// only bother triggering if there's a trigger
					if (unoccupiedEnchantment != null && ((abilityFlags & SCardAbility.Flags.ExpiresWhenSourceUnoccupied) != (SCardAbility.Flags)0))
						tryTriggerExpiresWhenSourceUnoccupied(creature, ref localContext, unoccupiedEnchantment);
					// only bother triggering if there's a trigger
					if (leavePlayTrigger && sgameTarget != null && (abilityFlags & SCardAbility.Flags.ExpiresWhenSourceLeaves) != (SCardAbility.Flags)0)
						tryTriggerExpiresWhenSourceLeaves(creature, ref localContext, leavePlayTrigger, sgameTarget);
					// only bother triggering if there's a trigger
					if (isChangeControllerTrigger && abilitySource && ((abilityFlags & SCardAbility.Flags.ExpiresWhenSourceRelationChanged) != (SCardAbility.Flags)0))
						tryTriggerExpiresWhenSourceRelationChanged(creature, ref localContext, isChangeControllerTrigger, abilitySource, sgameTarget);
				}
				// Only moves need range re-checks against the subject.
				if (moveTrigger)
					scheduleMoveIntoAndOutOfRangeTriggers(context, sgameTarget, creature);

				var globalAbilities = creature.Abilities.GetGlobalAbilityTriggers(creature.CardData);
				if (!globalAbilities.NoMatch(globalTriggers)) {
					var retval = triggerAbilitiesGlobally(localContext, context.sactor);
					if (retval != null)
						return retval;
				}

				// Cached values update at once, while persist-while and conditional re-evaluation
				// go through the queue.
				if (creature.SCard.IsCachedValueAffected(ref localContext))
					creature.UpdateCachedEvalValues(ref localContext);

				if (creature.SCard.IsPersistWhileAffected(ref localContext)) {
					context.sgame.Schedule(TriggerQueueNode.Type.CheckPersistWhileEvalAbilities, new SActivationContext(context.sgame, creature, TriggerSet.None, sgameTarget, context.targets, ii, tdstLane, toldlane, tsrcLane, context.ValueStore));
				}

				if (creature.SCard.IsConditionalAbilityAffected(ref localContext)) {
					context.sgame.Schedule(TriggerQueueNode.Type.UpdateConditionalEvalAbilities, new SActivationContext(context.sgame, creature, localContext.triggers, sgameTarget, context.targets, ii, tdstLane, toldlane, tsrcLane, context.ValueStore));
				}
			}

			return null;
		}

		/// <summary>
		/// Enchantment counterpart of the creature handler. It runs without an alive check and
		/// skips cached-value and conditional updates.
		/// </summary>
		static string triggerAbilitiesGloballyLaneEnchantment(ref SActivationContext context, SLaneEnchantment enchantment, int ii, Relation relation, TriggerSet globalTriggers, SLaneEnchantment unoccupiedEnchantment, bool abilitySource, bool leavePlayTrigger, bool moveTrigger, bool isChangeControllerTrigger) {
			// The subject is the actor itself, unlike the creature handler, which uses
			// getTargetForGlobalTrigger.
			var sgameTarget = context.sactor;
			int tdstLane = context.dstLane;
			int tsrcLane = context.dstLane;
			int toldlane = context.srcLane;
			var localContext = new SActivationContext(context.sgame, enchantment, globalTriggers, sgameTarget, context.targets, relation, ii, tdstLane, toldlane, tsrcLane, context.ValueStore);

			var abilityFlags = enchantment.Abilities.GetAbilityFlags(enchantment.CardData);
			if (enchantment.Abilities.HasOverride) {
				// only bother triggering if there's a trigger
				if (unoccupiedEnchantment != null && ((abilityFlags & SCardAbility.Flags.ExpiresWhenSourceUnoccupied) != (SCardAbility.Flags)0))
					tryTriggerExpiresWhenSourceUnoccupied(enchantment, ref localContext, unoccupiedEnchantment);
				// only bother triggering if there's a trigger
				if (leavePlayTrigger && sgameTarget != null && ((abilityFlags & SCardAbility.Flags.ExpiresWhenSourceLeaves) != (SCardAbility.Flags)0))
					tryTriggerExpiresWhenSourceLeaves(enchantment, ref localContext, leavePlayTrigger, sgameTarget);
				// only bother triggering if there's a trigger
				if (isChangeControllerTrigger && abilitySource && ((abilityFlags & SCardAbility.Flags.ExpiresWhenSourceRelationChanged) != (SCardAbility.Flags)0))
					tryTriggerExpiresWhenSourceRelationChanged(enchantment, ref localContext, isChangeControllerTrigger, abilitySource, sgameTarget);
			}
			if (moveTrigger)
				scheduleMoveIntoAndOutOfRangeTriggers(context, sgameTarget, enchantment);

			var globalAbilities = enchantment.Abilities.GetGlobalAbilityTriggers(enchantment.CardData);
			if (!globalAbilities.NoMatch(globalTriggers)) {
				var retval = triggerAbilitiesGlobally(localContext, context.sactor);
				if (retval != null)
					return retval;
			}

			if (enchantment.SCard.IsPersistWhileAffected(ref localContext)) {
				context.sgame.Schedule(TriggerQueueNode.Type.CheckPersistWhileEvalAbilities, new SActivationContext(context.sgame, enchantment, TriggerSet.None, sgameTarget, context.targets, ii, tdstLane, toldlane, tsrcLane, context.ValueStore));
			}
			return null;
		}

		/// <summary>
		/// Convenience check for abilities expiring when the source enchantment's lane becomes unoccupied
		/// </summary>
		static void tryTriggerExpiresWhenSourceUnoccupied(ISEntity entity, ref SActivationContext context, SLaneEnchantment unoccupiedEnchantment) {
			// Schedules only when some ability of entity has actually expired against the
			// enchantment.
			if (unoccupiedEnchantment != null) {
				if (entity.Abilities.HasExpirableAbilities(ref context, SCardAbility.Flags.ExpiresWhenSourceUnoccupied, unoccupiedEnchantment)) {
					context.sgame.Schedule(TriggerQueueNode.Type.ExpiresWhenSourceUnoccupiedAbilities, new SActivationContext(context.sgame, entity, Trigger.ExpireUnoccupiedAbilities, unoccupiedEnchantment, context.targets, entity.Lane, context.dstLane, context.originalSrcLane, context.originalLane, context.ValueStore));
				}
			}
		}

		/// <summary>
		/// Convenience check for abilities expiring when the source entity no longer is on the PlayField
		/// (moved to graveyard, hand, etc.)
		/// </summary>
		static void tryTriggerExpiresWhenSourceLeaves(ISEntity entity, ref SActivationContext context, bool leavePlayTrigger, ISEntity abilitySource) {
			// Schedules only on a leave trigger, and only when an ability sourced from
			// abilitySource has expired.
			if (leavePlayTrigger) {
				if (entity.Abilities.HasExpirableAbilities(ref context, SCardAbility.Flags.ExpiresWhenSourceLeaves, abilitySource)) {
					context.sgame.Schedule(TriggerQueueNode.Type.ExpiresWhenSourceLeavesAbilities, new SActivationContext(context.sgame, entity, context.triggers, abilitySource, context.targets, context.srcLane, context.dstLane, context.originalSrcLane, context.originalLane, context.ValueStore));
				}
			}
		}

		/// <summary>
		/// Convenience check for abilities expiring when the source entity changes relation
		/// </summary>
		static void tryTriggerExpiresWhenSourceRelationChanged(ISEntity entity, ref SActivationContext context, bool isChangeControllerTrigger, bool abilitySource, ISEntity source) {
			// Schedules only on a controller change of an ability source that has an expired
			// relation-bound ability.
			if (isChangeControllerTrigger && abilitySource) {
				if (entity.Abilities.HasExpirableAbilities(ref context, SCardAbility.Flags.ExpiresWhenSourceRelationChanged, source)) {
					context.sgame.Schedule(TriggerQueueNode.Type.ExpiresWhenSourceRelationChangedAbilities, new SActivationContext(context.sgame, entity, TriggerSet.None, source, context.targets, context.srcLane, context.dstLane, context.originalSrcLane, context.originalLane, context.ValueStore));
				}
			}
		}

		/// <summary>
		/// Calls to these two methods compile only when UNITY_EDITOR is defined.
		/// </summary>
		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		static void DebugAbilityGlobal(params object[] unused) {
		}

		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		static void DebugAbilityGlobalSkip(params object[] unused) {
		}

		/// <summary>
		/// Top level ability trigger: This entry applys both default/inherent and overriden/silenced abilities
		/// </summary>
		public static string TriggerAbilities(SActivationContext context, ref int count) {
			// The counter is static and shared by all calls, and finally always decrements it,
			// including on the early returns.
			var depth = Interlocked.Increment(ref triggerAbilitiesRecursionGuard);
			try {
				// A depth of 1000 or more stops with a message instead of recursing further.
				if (!XDebug.Verify(depth < triggerAbilitiesRecursionMax))
					return "TriggerAbilities recursion guard reached";

				if (!XDebug.Verify(context.sactor != null))
					return "TriggerAbilities sactor is null";

				// trigger special abilities on the sactor itself (i.e. not global triggers)

				// only creatures and players (none, path or power) in game can trigger abilities; SCard not in game don't respond
				CardData cardData = null;
				// Players always respond; other entities respond only when they hold a card.
				if (context.sactor.ActionTargetType == ActionTarget.Type.Player)
					cardData = context.sactor.CardData;
				else if (context.sactor.HasCard)
					cardData = context.sactor.CardData;

				// An entity without card data skips its own abilities but still takes part in
				// local and global triggers.
				if (cardData != null) {
					var sactorAbilities = context.sactor.Abilities;
					// The aggregated triggers gate the per-ability scan.
					if (sactorAbilities.GetAbilityTriggers(cardData).HasAny(context.triggers)) {
						foreach (var ability in sactorAbilities.GetAbilities(cardData)) {
							// check it's triggered
							if (ability.IsTriggeredOnTarget(context)) {
								// A non-null message aborts the scan and skips local and global
								// handling.
								var msg = context.sgame.ExecuteOrScheduleTriggeredActivation(context, ability);
								if (msg != null)
									return msg;
								// Counts each ability executed or scheduled, summed into the
								// caller's count.
								++count;
							}
						}
					}
				}

				// trigger global abilities all entities on the field (player/hand), including themselves
				triggerAbilitiesLocally(ref context); // special per-lane triggers
				// The global broadcast runs only when some trigger lies in
				// TriggerSet.NeverGlobalTriggerInverseMask.
				if (context.triggers.HasAny(TriggerSet.NeverGlobalTriggerInverseMask))
					return triggerAbilitiesGlobally(ref context);
				return null;
			} finally {
				Interlocked.Decrement(ref triggerAbilitiesRecursionGuard);
			}
		}

		/// <summary>
		/// Top level ability trigger without a trigger count
		/// </summary>
		public static string TriggerAbilities(SActivationContext context) {
			int count = 0;
			return TriggerAbilities(context, ref count);
		}

		/// <summary>
		/// Handles what an ability change recorded in context, in this order: source suppression,
		/// reinstatement and removal are scheduled, Unsilenced raises the Unsilenced trigger, and a
		/// tag change schedules a tag-restriction check.
		/// </summary>
		public static void TryScheduleOnAbilitiesChanged(ref AddOrRemoveAbilityContext context, ISEntity sentity) {
			// Handle source suppression
			if (context.SuppressedSourceAbilities != null)
				ScheduleSourcedAbilitiesSuppression(ref context, sentity);

			// Handle source reinstatement
			if (context.ReinstatedSourceAbilities != null)
				ScheduleSourcedAbilitiesReinstatement(ref context, sentity);

			// Handle source removal
			if (context.RemovedSourceAbilities != null)
				ScheduleSourcedAbilitiesRemoval(ref context, sentity);

			// Called directly rather than queued.
			if (context.Unsilenced) {
				// handle card abilities that should re-activate after being silenced
				TriggerAbilities(new SActivationContext(context.ActivationContext.sgame, sentity, Trigger.Unsilenced, sentity));
			}
			// Always checked, whatever the flags above.
			TryScheduleExpireTagRestrictedAbilities(ref context, sentity);
		}

		/// <summary>
		/// Schedule suppression of abilities sourced from sentity
		/// </summary>
		public static void ScheduleSourcedAbilitiesSuppression(ref AddOrRemoveAbilityContext context, ISEntity sentity) {
			// Nothing was suppressed during the change.
			if (context.SuppressedSourceAbilities == null)
				return;
			var sgame = context.ActivationContext.sgame;
			if (!XDebug.Verify(sgame != null && sentity != null))
				return;
			
			// One queue entry carries every guid gathered during the change.
			sgame.ScheduleUpdateAbilityId(TriggerQueueNode.Type.SuppressedSourceAbilities, sentity, context.SuppressedSourceAbilities);
		}

		/// <summary>
		/// Suppress entity's Abilities sourced from source based on Ability Guid
		/// </summary>
		public static string SuppressSourcedAbilities(ref SActivationContext context, IID source, HashSet<GUID> abilityGuids) {
			// do it locally to each state instance
			foreach (var p in context.sgame.players) {
				// Every player, and each lane creature and enchantment except the source itself,
				// gets the same context by reference.
				p.SuppressSourcedAbilities(ref context, source, abilityGuids);
			}
			foreach (var team in context.sgame.teams) {
				for(int ii = 0; ii < team.lanes.Count; ii++) {
					var c = team.lanes[ii].creature;
					if (c != null && c.Iid != source)
						c.SuppressSourcedAbilities(ref context, source, abilityGuids);
					var e = team.lanes[ii].enchantment;
					if (e != null && e.Iid != source)
						e.SuppressSourcedAbilities(ref context, source, abilityGuids);
				}
			}
			return null;
		}

		/// <summary>
		/// Schedule reinstatement of abilities sourced from sentity
		/// </summary>
		public static void ScheduleSourcedAbilitiesReinstatement(ref AddOrRemoveAbilityContext context, ISEntity sentity) {
			if (context.ReinstatedSourceAbilities == null)
				return;
			var sgame = context.ActivationContext.sgame;
			if (!XDebug.Verify(sgame != null && sentity != null))
				return;
			
			// One queue entry carries every reinstated guid.
			sgame.ScheduleUpdateAbilityId(TriggerQueueNode.Type.UnsuppressSourcedAbilities, sentity, context.ReinstatedSourceAbilities);
		}

		/// <summary>
		/// Unsuppress entity's Abilities sourced from source based on Ability Guid
		/// </summary>
		public static string UnsuppressSourcedAbilities(ref SActivationContext context, IID source, HashSet<GUID> abilityGuids) {
			// Uses one local context whose actor is switched to each entity before its call, so
			// rebuild evaluates against that entity.
			var localContext = new SActivationContext(context.sgame, NullSEntity.Instance);
			// do it locally to each state instance
			foreach (var p in context.sgame.players) {
				// Players come first, then lane entities, as in the other broadcasts.
				localContext.sactor = p;
				p.UnsuppressSourcedAbilities(ref localContext, source, abilityGuids);
			}
			foreach (var team in context.sgame.teams) {
				for(int ii = 0; ii < team.lanes.Count; ii++) {
					var c = team.lanes[ii].creature;
					if (c != null && c.Iid != source) {
						localContext.sactor = c;
						c.UnsuppressSourcedAbilities(ref localContext, source, abilityGuids);
					}
					var e = team.lanes[ii].enchantment;
					if (e != null && e.Iid != source) {
						localContext.sactor = e;
						e.UnsuppressSourcedAbilities(ref localContext, source, abilityGuids);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Schedule removal of abilities sourced from sentity
		/// </summary>
		public static void ScheduleSourcedAbilitiesRemoval(ref AddOrRemoveAbilityContext context, ISEntity sentity) {
			if (context.RemovedSourceAbilities == null)
				return;
			var sgame = context.ActivationContext.sgame;
			if (!XDebug.Verify(sgame != null && sentity != null))
				return;
			
			// One queue entry carries every removed guid.
			sgame.ScheduleUpdateAbilityId(TriggerQueueNode.Type.RemoveSourcedAbilities, sentity, context.RemovedSourceAbilities);
		}

		/// <summary>
		/// Schedule a check to see if we should expire tag restricted abilities.
		/// </summary>
		public static void TryScheduleExpireTagRestrictedAbilities(ref AddOrRemoveAbilityContext context, ISEntity sentity) {
			// Schedules when the tag set differs from context.OldTags, meaning one is null and the
			// other is not, or both exist with different contents. When both are null nothing is
			// scheduled.
			var tags = sentity.Abilities.GetTags(sentity.CardData);
			if (tags == null && context.OldTags != null || tags != null && (context.OldTags == null || !(tags.SetEquals(context.OldTags))))
				context.ActivationContext.sgame.Schedule(TriggerQueueNode.Type.ExpireTagRestrictedAbilities, new SActivationContext(context.ActivationContext.sgame, sentity, TriggerSet.None, sentity));
		}

		/// <summary>
		/// Remove entity's Abilities sourced from source based on Ability Guid
		/// </summary>
		public static string RemoveSourcedAbilities(ref SActivationContext context, IID source, HashSet<GUID> abilityGuids) {
			// do it locally to each state instance
			foreach (var p in context.sgame.players) {
				// Same traversal as SuppressSourcedAbilities, skipping the source itself.
				p.RemoveSourcedAbilities(ref context, source, abilityGuids);
			}
			foreach (var team in context.sgame.teams) {
				for(int ii = 0; ii < team.lanes.Count; ii++) {
					var c = team.lanes[ii].creature;
					if (c != null && c.Iid != source)
						c.RemoveSourcedAbilities(ref context, source, abilityGuids);
					var e = team.lanes[ii].enchantment;
					if (e != null && e.Iid != source)
						e.RemoveSourcedAbilities(ref context, source, abilityGuids);
				}
			}
			return null;
		}

		/// <summary>
		/// Always returns MaxAbilityValues entries. Inputs beyond that are ignored and missing ones
		/// become 0. Example: (3, 7) gives [3, 7, 0, 0].
		/// </summary>
		public static AbilityValue[] BuildAbilityValues(params long[] values) {
			var ret = new AbilityValue[MaxAbilityValues];
			int ii = 0;
			// Copies min(MaxAbilityValues, values.Length) inputs.
			for (; ii < XMath.Min(ret.Length, values.Length); ++ii) {
				ret[ii] = new AbilityValue(values[ii]);
			}
			for (; ii < ret.Length; ++ii) {
				ret[ii] = new AbilityValue(0L);
			}
			return ret;
		}

		/// <summary>
		/// Returns the data of the first living ability triggered by trigger, after an
		/// aggregated-trigger gate. Returns null when there is none or no card data.
		/// </summary>
		public static CardAbilityData GetFirstAbilityWithTrigger(ISEntity isentity, Trigger trigger) {
			if (!XDebug.Verify(isentity != null))
				return null;
			var carddata = isentity.CardData;
			if (carddata != null) {
				if (isentity.Abilities.GetAbilityTriggers(carddata).HasTrigger(trigger)) {
					foreach (var ability in isentity.Abilities.GetAbilities(carddata)) {
						if (ability.IsAlive && ability.IsTriggered(trigger))
							return ability.Data;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Index of the first entry with the guid in the current list, living or not. Returns -1
		/// when there is none or no card data.
		/// </summary>
		public int GetFirstAbilityWithGuid(CardData cardData, GUID abilityGuid) {
			if (cardData == null)
				return -1;
			var defaultAbilities = this.GetAbilities(cardData);
			if (defaultAbilities != null) {
				for (int ii = 0; ii < defaultAbilities.Length; ii++) {
					if (defaultAbilities[ii].Data.guid == abilityGuid)
						return ii;
				}
			}
			return -1;
		}

	    /// <summary>
	    /// Both outputs default to 1, and each ability triggered by triggers overwrites both, so
	    /// the last matching ability in list order decides. Example: two matching abilities giving
	    /// (1, 2) then (0, 3) yield 0 and 3.
	    /// </summary>
	    public static void GetTargetCounts(SGame sgame, ISEntity sentity, TriggerSet triggers, ISEntity starget, out int targetsMin, out int targetsMax) {
			targetsMin = 1;
			targetsMax = 1;
			// Each iteration builds a new context with starget as its target.
			foreach (var ability in sentity.Abilities.GetAbilitiesForTrigger(sentity.CardData, triggers)) {
				var context = new SActivationContext(sgame, sentity, triggers, starget);
				var t1 = (int)ability.TargetsMin.Evaluate(ref context);
				var t2 = (int)ability.TargetsMax.Evaluate(ref context);
				targetsMin = t1;
				targetsMax = t2;
			}
		}

		/// <summary>
		/// Compares this instance, read with entity's card data, against sabilities, read with
		/// sentity's, and returns false at the first difference. The order is override presence,
		/// ability and effect flags, every effect cache slot, tags, and then each entry's data,
		/// flags, source and expiry.
		/// </summary>
		public bool Validate(SAbilities sabilities, IEntity entity, ISEntity sentity) {
			// Presence of an override must agree before any content is compared.
			if (!XDebug.Verify(HasOverride == sabilities.HasOverride, "Abilities override mismatch Entity:{0} (Presentation:{1}  SGame:{2})", entity.Desc, HasOverride, sabilities.HasOverride))
				return false;
			
			// Two values without an override count as equal.
			if (!HasOverride)
				return true;

			if (!XDebug.Verify(GetAbilityFlags(entity.CardData) == sabilities.GetAbilityFlags(sentity.CardData), "Ability flags mismatch Entity:{0} (Presentation:{1}  SGame:{2})", entity.Desc, GetAbilityFlags(entity.CardData), sabilities.GetAbilityFlags(sentity.CardData)))
				return false;

			if (!XDebug.Verify(GetEffectFlags(entity.CardData) == sabilities.GetEffectFlags(sentity.CardData), "Effect flags mismatch Entity:{0} (Presentation:{1}  SGame:{2})", entity.Desc, GetEffectFlags(entity.CardData), sabilities.GetEffectFlags(sentity.CardData)))
				return false;

			// Walks the cache slots from ModifyAttack up to EffectCacheCount.
			for (var effectCache = CardEffect.EffectCache.ModifyAttack; (int)effectCache < EffectCacheCount; ++effectCache) {
				var p = this.GetCachedValue(entity.CardData, effectCache);
				var s = sabilities.GetCachedValue(sentity.CardData, effectCache);

				if (!XDebug.Verify(p == s, "Effect cache mismatch Entity:{0} (CacheIndex:{1} Presentation:{2}  SGame:{3}", entity.Desc, effectCache, p, s))
					return false;
			}

			var tags = GetTags(entity.CardData);
			var stags = sabilities.GetTags(sentity.CardData);
			// Tags are compared with SequenceEqual, element by element in enumeration order.
			if (!XDebug.Verify(tags == null && stags == null || (tags != null && stags != null && Enumerable.SequenceEqual(tags, stags)), "Tags mismatch Entity:{0} (Presentation:{1}  SGame:{2})", entity.Desc, (tags != null) ? tags.ToDelimitedString(", ") : "(null)", (stags != null) ? stags.ToDelimitedString(", ") : "(null)"))
				return false;

			var abilities = GetAbilities(entity.CardData);
			var sabilities2 = sabilities.GetAbilities(sentity.CardData);

			// Lengths are compared before the per-entry loop indexes both arrays.
			if (!XDebug.Verify(abilities.Length == sabilities2.Length, "Abilities count mismatch Entity:{0} (Presentation:{1}  SGame:{2})", entity.Desc, abilities.Length, sabilities2.Length))
				return false;

			for (int ii = 0; ii < abilities.Length; ++ii) {
				if (!XDebug.Verify(abilities[ii].Data == sabilities2[ii].Data, "Ability data mismatch Entity:{0} Ability:{1} (Presentation:{2}  SGame:{3})", entity.Desc, ii, abilities[ii].Data.description, sabilities2[ii].Data.description))
					return false;
				if (!XDebug.Verify(abilities[ii].AbilityFlags == sabilities2[ii].AbilityFlags, "Ability flags mismatch Entity:{0} Ability:{1} (Presentation:{2}  SGame:{3})", entity.Desc, ii, abilities[ii].AbilityFlags, sabilities2[ii].AbilityFlags))
					return false;
				if (!XDebug.Verify(abilities[ii].Source == sabilities2[ii].Source, "Ability source mismatch Entity:{0} Ability:{1} (Presentation:{2}  SGame:{3})", entity.Desc, ii, abilities[ii].Source, sabilities2[ii].Source))
					return false;
				if (!XDebug.Verify(abilities[ii].Expiry == sabilities2[ii].Expiry, "Ability expiry mismatch Entity:{0} Ability:{1} (Presentation:{2}  SGame:{3})", entity.Desc, ii, abilities[ii].Expiry, sabilities2[ii].Expiry))
					return false;
			}

			return true;
		}
	}
}
