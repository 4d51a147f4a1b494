/*
 * Holds the live state of one card ability in a running game and carries the logic that decides
 * whom its effects hit and then runs them. That state is the ability's data record, cost,
 * evaluated values, runtime flags, expiry, stealth reveal mask and tag sets. An instance is built
 * from a CardAbilityData or rebuilt from JSON. After a JSON rebuild, PostSerialize or the two
 * OnAfterJsonDeserialize steps must relink Data and recompute the cached triggers, target flags
 * and tag checksums before anything else reads them. Trigger checks go from IsTriggeredOnTarget
 * through CanTarget into GetDirectedTarget, which redirects each candidate target. Activate
 * repeats that redirection for each effect and hands each effect to ActivateWithFx, which
 * schedules visual effects when the game is a presentation. Checksum and Print add the same fields
 * to a CRC in the same order, so a printed trace can be checked against the checksum.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// The debugger shows the data record's name, so an instance whose Data has not been relinked
    /// after deserialization displays an error there instead of a name.
    /// </summary>
    [Serializable, DebuggerDisplay("{Data.name}")]
    public class SCardAbility
    {
        /// <summary>
        /// Bit set of per-instance state. The low bits describe when a granted ability expires,
        /// persists or triggers. The bits from 22 upward record runtime state such as suppression,
        /// removal and a failed condition. Several bits are derived from CardAbilityData in the
        /// constructor or the calculate methods rather than taken as given.
        /// </summary>
        [Flags]
        public enum Flags
        {
            None = 0,
            ExpiresAtEndOfTurn = 1 << 0,
            ExpiresAtBeginningOfTurn = 1 << 1,
            ExpiresTargetNextTurn = 1 << 2,
            ExpiresWhenSourceLeaves = 1 << 3,
            ExpiresWhenSourceOutOfRange = 1 << 4,
            ExpiresWhenSourceUnoccupied = 1 << 5,
            PersistOutOfPlay = 1 << 6,
            GrantToDead = 1 << 7,
            ExpiresWhenSourceNotOwner = 1 << 8,
            ExpiresWhenSourceNotAlly = 1 << 9,
            ExpiresWhenSourceNotEnemy = 1 << 10,
            Unsilenceable = 1 << 11,
            TriggersFromGraveyard = 1 << 12,
            TriggersFromHand = 1 << 13,
            PersistWhileEval = 1 << 14,
            ExpiresNextTurn = 1 << 15,
            AbilityIid = 1 << 16,
            HideFromPreview = 1 << 17,
            ExecuteImmediately = 1 << 18,
            Unsourced = 1 << 19,
            PersistToGraveyard = 1 << 20,
            IsTagRestrictedAbility = 1 << 22, // CardAbility.Tags.RequireTagMask
            IsConditionEvalAffectedByChangeController = 1 << 23,
            FailedConditionEval = 1 << 24,
            SuppressedSourceAbility = 1 << 25, // A source ability that is disabled because the card is not at the right location
            AbilitySource = 1 << 26, // (Ability.Source==-1)
            AbilitySourceUnoccupied = 1 << 27,      // Ability can only activate on an empty lane
            AbilitySourceRanged = 1 << 28,          // Ability can only activate from a specific distance away from the card
            NonBaseAbility = 1 << 29, // This ability is not a base ability, and was not added by a passive (attachment, tex card, etc...)
            Suppressed = 1 << 30,
            /// <summary>
            /// 1 &lt;&lt; 31 is the sign bit of the int backing type, so this member is negative;
            /// the unchecked cast keeps that bit as a plain flag.
            /// </summary>
            Removed = unchecked((int) (1 << 31)), // Ability does not do anything, the last effect cause this ability to not do anything and so was removed off the card

            /// <summary>
            /// SetExpiry does nothing unless a bit of ExpireAtPhaseMask is set, and when both phase
            /// bits are present the end-of-turn branch is taken.
            /// </summary>
            ExpireAtPhaseMask = ExpiresAtEndOfTurn | ExpiresAtBeginningOfTurn,
            DataMask = AbilitySource | AbilitySourceRanged,

            /// <summary>
            /// Union of the three relation-based expiry bits, so a caller can test for any relation
            /// change with one mask.
            /// </summary>
            ExpiresWhenSourceRelationChanged = ExpiresWhenSourceNotOwner | ExpiresWhenSourceNotAlly | ExpiresWhenSourceNotEnemy,
            SourcedMask                      = ExpiresWhenSourceLeaves | ExpiresWhenSourceOutOfRange | ExpiresWhenSourceUnoccupied,
            /// <summary>
            /// Keeps every bit except the four runtime state bits, so two abilities that differ
            /// only by being suppressed, removed or non-base are equal once both flag sets are
            /// masked with it.
            /// </summary>
            StackingCompareMask              = ~(SuppressedSourceAbility | NonBaseAbility | Suppressed | Removed),
        }


        #region Members and Boiler Plate
        /// <summary>
        /// Only the data record's guid is serialized; PostSerialize and OnAfterJsonDeserialize1Self
        /// use it to look Data up again, because the Data property carries no serialization
        /// attribute.
        /// </summary>
        [SerializeToJson] GUID guid;
        [OmitIfDefault, SerializeToJson] GUID cardguid;
        [OmitIfDefault, SerializeToJson] IID iid;
        [SerializeToJson] SCardAbilityCost cost;
        /// <summary>
        /// One entry per effect slot of Data.effects. EffectsCacheAdd reads it by effect index, and
        /// values[0] can stand in for the target count limits.
        /// </summary>
        [SerializeToJson] AbilityValue[] values;
        [OmitIfDefault, SerializeToJson] Flags flags;
        [OmitIfDefault, SerializeToJson] IID source;
        /// <summary>
        /// Turn number written by SetExpiry. 0 means none was set, and it only enters the checksum
        /// when it is positive.
        /// </summary>
        [OmitIfDefault, SerializeToJson] int expiry = 0;
        [OmitIfDefault, SerializeToJson] int range = 0;
        /// <summary>
        /// Starts at -1, which matches no turn, so a fresh once-per-turn ability is not blocked by
        /// the check in InternalIsTriggeredOnTarget. setUsedOnTurn records the turn it fired.
        /// </summary>
        [OmitIfDefault, SerializeToJson] int UsedOnTurn = -1;
        /// <summary>
        /// Union of the trigger flags of the cached value evals, filled by
        /// calculateCachedValueTargetFlags; CachedValueTargetFlags holds the matching target flags.
        /// </summary>
        [OmitIfDefault] public TriggerSet CachedTriggers;
        [OmitIfDefault] public TargetFlagSet CachedValueTargetFlags;
        public GUID CardGuid => cardguid;
        public IID Iid => iid;
        public CardAbilityData Data { get; private set; }
        public SCardAbilityCost Cost => cost;
        public Flags AbilityFlags => flags;
        public IID Source => source;
        public int Expiry => expiry;
        public int Range => range;
        public int usedOnTurn => UsedOnTurn;
        /// <summary>
        /// Taken from Data.TargetsMin/Max, unless the TargetsMinValue0 or TargetsMaxValue0 data
        /// flag substitutes the eval of values[0]. The constructor, PostSerialize and
        /// OnAfterJsonDeserialize1Self all apply that same rule.
        /// </summary>
        private IEval<long> targetsMin = null;
        private IEval<long> targetsMax = null;
        public IEval<long> TargetsMin => targetsMin;
        public IEval<long> TargetsMax => targetsMax;
        public AbilityValue[] Values => values;
        public bool PersistOutOfPlay => ((flags & Flags.PersistOutOfPlay) != 0);
        public bool PersistWhenRemovingInPlayAbilities => ((flags & Flags.PersistToGraveyard) != 0);
        public bool SourceAbility => ((flags & Flags.AbilitySource) != 0);
        public bool GrantToDead => ((flags & Flags.GrantToDead) != 0);
        public bool OncePerTurn => Data.OncePerTurn;
        public bool ExpiresWhenSourceLeaves => ((flags & Flags.ExpiresWhenSourceLeaves) != 0);
        public bool IsHiddenFromPreviews => ((flags & Flags.HideFromPreview) != 0);
        public bool IsExecuteImmediate => ((flags & Flags.ExecuteImmediately) != 0);
        /// <summary>
        /// Checks Data for null first, while OncePerTurn dereferences Data directly and needs it
        /// set.
        /// </summary>
        public bool DoesntBreakStealth => Data != null && Data.DoesntBreakStealth;

        public TriggerSet CachedPersistWhileTrigger => cachedPersistWhileTrigger;
        public TargetFlagSet CachedPersistWhileTargetFlags => cachedPersistWhileTargetFlags;

        /// <summary>
        /// Copies of the data record's condition-eval trigger and target flags, written by
        /// calculateCachedConditionEval only when that eval exists.
        /// </summary>
        private TriggerSet cachedConditionEvalTrigger;
        private TargetFlagSet cachedConditionEvalFlags;

        public TriggerSet CachedConditionEvalTriggers => cachedConditionEvalTrigger;
        public TargetFlagSet CachedConditionEvalTargetFlags => cachedConditionEvalFlags;

        /// <summary>
        /// Defaults to every bit set, so an instance created without an explicit mask starts with
        /// all bits on; SetRevealed, SetRevealedToTeam and SetRevealedAll rewrite it, and it takes
        /// part in equality and the checksum.
        /// </summary>
        [OmitIfDefault] public uint revealedStealth = uint.MaxValue; // SPlayers which can see the stealthed card
        /// <summary>
        /// Leaves Data null until PostSerialize or OnAfterJsonDeserialize1Self runs, so most
        /// members, which read Data, must not be called before then.
        /// </summary>
        private SCardAbility() { } // For serialization / initialization

        /// <summary>
        /// Each tag set is created lazily and may stay null. The paired checksum field is the CRC
        /// of the sorted tags and is kept current by the Add and Set methods and by the
        /// post-deserialization steps. Checksum hashes that value, not the set itself.
        /// </summary>
        [SerializeToJson] private HashSet<string> tagRequirements = null;
        private uint tagRequirementsChecksum = 0;

        [SerializeToJson] private HashSet<string> damageImmunityFromTags = null;
        private uint damageImmunityFromTagsChecksum = 0;

        [SerializeToJson] private HashSet<string> allowClobberTags = null;
        [OmitIfDefault] private uint allowClobberTagsChecksum = 0;

        [SerializeToJson] private HashSet<string> allowClobberByTags = null;
        [OmitIfDefault] private uint allowClobberByTagsChecksum = 0;

        /// <summary>
        /// Only whether this eval is present enters the checksum, not its content.
        /// </summary>
        [SerializeToJson] private IEval<long> persistWhileEval = null;
        private TriggerSet cachedPersistWhileTrigger;
        private TargetFlagSet cachedPersistWhileTargetFlags;
        /// <summary>
        /// Assigning through the setter recomputes the cached persist-while triggers and target
        /// flags. It also sets or clears Flags.PersistWhileEval to match whether an eval is
        /// present, so writing the field directly would leave those out of step.
        /// </summary>
        public IEval<long> PersistWhileEval {
            get => persistWhileEval;
            set { persistWhileEval = value; calculateCachedPersistWhile(); }
        }
        public IReadOnlyCollection<string> DamageImmunityFromTags => damageImmunityFromTags;
        public IReadOnlyCollection<string> AllowClobberTags => allowClobberTags;
        public IReadOnlyCollection<string> AllowClobberByTags => allowClobberByTags;
        public IReadOnlyCollection<string> TagRequirements => tagRequirements;
        /// <summary>
        /// False both when there is no cost object and when the cost object reports no cost.
        /// </summary>
        public bool HasCost => cost != null && cost.HasCost;
        public bool IsSuppressed => (flags & (Flags.SuppressedSourceAbility | Flags.Suppressed)) != 0;
        /// <summary>
        /// IsAlive is false when any of the four runtime state bits is set.
        /// ShouldShowAbilityTooltip ignores only a failed condition, so an ability whose condition
        /// failed still shows its tooltip.
        /// </summary>
        public bool IsAlive => (flags & (Flags.FailedConditionEval | Flags.SuppressedSourceAbility | Flags.Suppressed | Flags.Removed)) == 0;
        public bool ShouldShowAbilityTooltip => (flags & (Flags.SuppressedSourceAbility | Flags.Suppressed | Flags.Removed)) == 0;
        /// <summary>
        /// Removal is reported only when no suppression bit is also set, so an ability that is both
        /// suppressed and removed reads as suppressed, not removed.
        /// </summary>
        public bool IsRemoved => (flags & Flags.Removed) != 0 && (flags & (Flags.SuppressedSourceAbility | Flags.Suppressed)) == 0;
        public bool IsFailedConditionEval => (flags & Flags.FailedConditionEval) != 0;
        public bool IsConditionEvalAffectedByChangeController => (flags & Flags.IsConditionEvalAffectedByChangeController) != 0;
        public bool IsBaseAbility => ((flags & Flags.NonBaseAbility) == 0);
        public bool IsNonBase => ((flags & Flags.NonBaseAbility) != 0);
        /// <summary>
        /// SourceAbility tests the Flags.AbilitySource bit on this instance, but this property asks
        /// the data record and returns false while Data is unset.
        /// </summary>
        public bool IsSourceAbility
        {
            get
            {
                if (Data == null)
                    return false;
                return Data.IsSourceAbility;
            }
        }

        /// <summary>
        /// Adding a tag already present leaves the set unchanged, but the checksum is still rebuilt
        /// from the whole sorted set on every call.
        /// </summary>
        public void AddDamageImmunityFromTag(string tag)
        {
            XHashSet.GetOrCreate(ref damageImmunityFromTags).Add(tag);
            calculateDamageImmunityFromTagsChecksum();
        }

        public void AddAllowClobberTag(string tag)
        {
            XHashSet.GetOrCreate(ref allowClobberTags).Add(tag);
            calculateAllowClobberTagsChecksum();
        }

        public void AddAllowClobberByTag(string tag)
        {
            XHashSet.GetOrCreate(ref allowClobberByTags).Add(tag);
            calculateAllowClobberByTagsChecksum();
        }

        /// <summary>
        /// Replaces rather than merges: the input is copied into a new set. A non-empty result
        /// turns on IsTagRestrictedAbility. Null or an empty sequence clears that flag and leaves
        /// tagRequirementsChecksum at 0, because an empty or null set hashes no strings.
        /// </summary>
        public void SetTagRequirements(IEnumerable<string> tagRequirements)
        {
            this.tagRequirements = (tagRequirements != null) ? new HashSet<string>(tagRequirements) : null;
            if (this.tagRequirements != null && this.tagRequirements.Count > 0)
                flags |= Flags.IsTagRestrictedAbility;
            else
                flags &= ~Flags.IsTagRestrictedAbility;
            calculateTagRequirementChecksum();
        }

        /// <summary>
        /// Indexes the cost's mana array by the enum's integer value. A missing cost, a missing
        /// array or an index outside the array yields 0 instead of throwing.
        /// </summary>
        public int GetManaCost(ManaType manaType)
        {
            if (cost?.costMana == null || !cost.costMana.IsValidIdx((int) manaType))
                return 0;
            return cost.costMana[(int) manaType];
        }

        /// <summary>
        /// Value equality over Data, cost, flags, each value in order, source, expiry, UsedOnTurn
        /// and revealedStealth; cardguid, iid, range and the tag sets take no part. Values arrays
        /// of different lengths are unequal before any element is compared.
        /// </summary>
        public static bool operator ==(SCardAbility a, SCardAbility b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null) return false;
            if (a.Data != b.Data || a.cost != b.cost || a.flags != b.flags) return false;
            if (a.Values.Length != b.Values.Length) return false;
            for (int i = 0; i < a.Values.Length; i++)
            {
                if (a.Values[i] != b.Values[i])
                    return false;
            }
            if (a.source != b.source || a.expiry != b.expiry || a.UsedOnTurn != b.UsedOnTurn)
                return false;
            if (a.revealedStealth != b.revealedStealth)
                return false;
            return true;
        }

        public static bool operator !=(SCardAbility a, SCardAbility b) => !(a == b);

        public bool Equals(SCardAbility obj) => this == obj;
        
        public override bool Equals(object obj) => (obj is SCardAbility) && (this == (SCardAbility) obj);

        /// <summary>
        /// Combines only Data.guid, cost, values and flags, all of which operator== also compares,
        /// so two equal instances always hash alike; a null Data makes this throw.
        /// </summary>
        public override int GetHashCode()
        {
            int ret = 0;
            ret = Algorithm.HashCombine(ret, Data.guid.GetHashCode());
            if (cost != null)
                ret = Algorithm.HashCombine(ret, cost.GetHashCode());
            
            foreach (AbilityValue v in Values)
                ret = Algorithm.HashCombine(ret, v.GetHashCode());
            ret = Algorithm.HashCombine(ret, (int)flags);
            return ret;
        }

        /// <summary>
        /// setFlag ORs bits in and clearFlag masks them out; neither touches the derived bits that
        /// the calculate methods maintain.
        /// </summary>
        internal void setFlag(Flags flags)
        {
            this.flags |= flags;
        }

        internal void clearFlag(Flags flags)
        {
            this.flags &= ~flags;
        }

        internal void setExpiry(int expiry)
        {
            this.expiry = expiry;
        }

        internal void setRange(int range)
        {
            this.range = range;
        }

        internal void setUsedOnTurn(int turn)
        {
            this.UsedOnTurn = turn;
        }
        
        /// <summary>
        /// With ExpiresAtEndOfTurn alone, expiry becomes the current turn, so the ability ends when
        /// this turn ends. Adding ExpiresNextTurn gives Turn + 1; on turn 7 that is 8.
        /// ExpiresTargetNextTurn instead asks the game for the target controller's next turn. Under
        /// ExpiresAtBeginningOfTurn the effect controller's next turn is used unless
        /// ExpiresTargetNextTurn picks the target controller's. With neither phase bit set, expiry
        /// keeps its previous value.
        /// </summary>
        public void SetExpiry(SGame sgame, int effectControllerIndex, int targetControllerIndex)
        {
            if ((flags & Flags.ExpireAtPhaseMask) != 0)
            {
                if ((flags & Flags.ExpiresAtEndOfTurn) != 0)
                {
                    if ((flags & Flags.ExpiresTargetNextTurn) != 0)
                        expiry = sgame.GetNextTurn(targetControllerIndex);
                    else if ((flags & Flags.ExpiresNextTurn) != 0)
                        expiry = sgame.Turn + 1;
                    else
                        expiry = sgame.Turn; // Next turn 'end' for 'this' player is now
                }
                else if ((flags & Flags.ExpiresAtBeginningOfTurn) != 0)
                {
                    if ((flags & Flags.ExpiresTargetNextTurn) != 0)
                        expiry = sgame.GetNextTurn(targetControllerIndex);
                    else if ((flags & Flags.ExpiresNextTurn) != 0)
                        expiry = sgame.GetNextTurn(effectControllerIndex);
                    else
                        expiry = sgame.GetNextTurn(effectControllerIndex);
                }
            }
        }
        
        /// <summary>
        /// Each reveal method hands the current mask to SPlayer or SGame helpers and stores the
        /// returned mask; reveal false asks the helper to clear instead of set.
        /// </summary>
        public void SetRevealed(int playerIndex, bool reveal = true)
        {
            revealedStealth = SPlayer.Reveal(revealedStealth, playerIndex, reveal);
        }

        public void SetRevealedToTeam(SGame sgame, int playerIndex, bool reveal = true)
        {
            revealedStealth = SPlayer.RevealMask(revealedStealth, sgame.TeamRevealMask(playerIndex), reveal);
        }

        public void SetRevealedAll(SGame sgame)
        {
            revealedStealth = sgame.AllPlayersRevealedFlags;
        }

        /// <summary>
        /// Tests this ability's own mask only; the card's stealth state is not consulted here.
        /// </summary>
        public bool IsRevealed(int playerIndex)
        {
            return SPlayer.IsRevealed(revealedStealth, playerIndex);
        }

        // Evaluates the ability values of all cached effects and merges them into the effect cache array
        public void EffectsCacheAdd(ref SActivationContext context, ref int[] effectCache, bool AllowStacking)
        {
            // There is no point if we don't have the effect data or the actual effects
            if (!XDebug.Verify(Data != null && Data.effects != null))
                return;

            // The context's Ability is swapped to this instance so value evals see it, and the old
            // one is put back at the end; any new early return inside the loop would also have to
            // restore it.
            SCardAbility oldAbility = context.Ability;
            context.Ability = this;

            // Loop for each effect
            for (int i = 0; i < Data.effects.Length; i++)
            {
                // Only effect slots that own an effect-cache entry contribute; other slots are
                // skipped without evaluating their values.
                if (Data.effects[i] != null && Data.effects[i].Effect != null && Data.effects[i].Effect.HasEffectCache)
                {
                    // Outside a stacking pass, an ability whose data says it stacks with itself is
                    // flagged by the verify but still merged.
                    XDebug.Verify(AllowStacking || (Data.abilityFlags & CardAbilityData.Flags.StacksWithSelf) == 0, "Ability:{0}", Data.name);

                    // Lazy allocation
                    if (effectCache == null)
                        effectCache = CardEffect.EffectCacheDefaults.GetValues();

                    // Get the effect cache limit
                    int cacheEffectIndex = (int) Data.effects[i].Effect.CacheIndex;
                    // The value is clamped to plus or minus the effect's absolute cap before
                    // merging. With a cap of 10, an eval of 14 becomes 10 and an eval of -20
                    // becomes -10.
                    int cacheMax = Data.effects[i].Effect.CacheAbsMaxValue;

                    // Evaluate what the current ability value is
                    int currCacheEffect = XMath.Clamp(Values[i].EvaluateInteger(ref context), -cacheMax, cacheMax);

                    if (XDebug.Verify(i < Values.Length))
                    {
                        // Based on the type of opcode do cache operation
                        switch (Data.effects[i].Effect.CacheOperation)
                        {
                            // Sum accumulates while Min and Max keep the extreme. Starting from a
                            // cache entry of 3 and a value of 5, Sum gives 8, Min keeps 3 and Max
                            // gives 5. For the first merge the starting entry comes from
                            // EffectCacheDefaults.
                            case CardEffect.EffectCacheOperation.Sum:
                                effectCache[cacheEffectIndex] += currCacheEffect;
                                break;

                            case CardEffect.EffectCacheOperation.Min:
                                effectCache[cacheEffectIndex] = XMath.Min(currCacheEffect, effectCache[cacheEffectIndex]);
                                break;

                            case CardEffect.EffectCacheOperation.Max:
                                effectCache[cacheEffectIndex] = XMath.Max(currCacheEffect, effectCache[cacheEffectIndex]);
                                break;
                        }
                    }
                    
                }
            }

            context.Ability = oldAbility;
        }

        /// <summary>
        /// Adds fields in a fixed order that Print mirrors. Zero flags and non-positive expiry or
        /// range are skipped entirely, so those defaults contribute nothing. The tag sets enter
        /// through their precomputed checksums, which are only correct if the calculate methods ran
        /// after the last change.
        /// </summary>
        public uint Checksum(uint crc, ChecksumFlags checksumFlags)
        {
            crc = CRC32.Add(Data.guid, crc);
            crc = CRC32.Add(cardguid, crc);
            if (cost != null)
                crc = cost.Checksum(crc, checksumFlags);
            if (values != null)
            {
                foreach (AbilityValue value in values)
                    crc = value.Checksum(crc, checksumFlags);
            }
            if (flags != Flags.None)
                crc = CRC32.Add((uint)flags, crc);
            if (expiry > 0)
                crc = CRC32.Add((uint)expiry, crc);
            if (range > 0)
                crc = CRC32.Add((uint)range, crc);
            crc = CRC32.Add((uint)UsedOnTurn, crc);
            crc = CRC32.Add(persistWhileEval != null, crc);
            crc = CRC32.Add(damageImmunityFromTagsChecksum, crc);
            crc = CRC32.Add(allowClobberTagsChecksum, crc);
            crc = CRC32.Add(allowClobberByTagsChecksum, crc);
            crc = CRC32.Add(tagRequirementsChecksum, crc);
            crc = CRC32.Add(revealedStealth, crc);
            return crc;
        }

        /// <summary>
        /// Writes one line per field showing the running CRC after that field, adding fields in
        /// exactly the order Checksum does, then verifies that both results agree. Source is
        /// printed with the crc unchanged because Checksum does not hash it. The card name is
        /// looked up from the database only to make the line readable.
        /// </summary>
        public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
        {
            uint crc = cur;
            strb.AppendFormat("name: {0} [{1:x}]\n", Data.name, crc = CRC32.Add(Data.guid, crc));
            CardData cardData = cardguid != GUID.Invalid ? CardDatabase.Instance.GetCardData(cardguid, "") : null;
            string cardName = cardData != null ? cardData.name : cardguid.ToString();
            strb.AppendFormat("cardguid: {0} [{1:x}]\n", cardName, crc = CRC32.Add(cardguid, crc));
            if (cost != null)
                crc = cost.Print(strb, crc, checksumFlags);
            foreach (AbilityValue value in values)
            {
                string valueText = value.ToString() ?? "(null)";
                strb.AppendFormat("value: {0} [{1:x}]\n", valueText, crc = value.Checksum(crc, checksumFlags));
            }
            if (flags != Flags.None)
                strb.AppendFormat("flags: {0} [{1:x}]\n", flags, crc = CRC32.Add((uint)flags, crc));
            if (source != IID.Invalid)
                strb.AppendFormat("source: {0} [{1:x}]\n", source.value, crc);
            if (expiry > 0)
                strb.AppendFormat("expiry: {0} [{1:x}]\n", expiry, crc = CRC32.Add((uint)expiry, crc));
            if (range > 0)
                strb.AppendFormat("range: {0} [{1:x}]\n", range, crc = CRC32.Add((uint)range, crc));
            strb.AppendFormat("UsedOnTurn: {0} [{1:x}]\n", UsedOnTurn, crc = CRC32.Add((uint)UsedOnTurn, crc));
            strb.AppendFormat("PersistWhileEval: {0} [{1:x}]\n", persistWhileEval, crc = CRC32.Add(persistWhileEval != null, crc));
            crc = printTagSet(strb, "DamageImmunityFromTags", damageImmunityFromTags, damageImmunityFromTagsChecksum, crc);
            crc = printTagSet(strb, "AllowClobberTags", allowClobberTags, allowClobberTagsChecksum, crc);
            crc = printTagSet(strb, "AllowClobberByTags", allowClobberByTags, allowClobberByTagsChecksum, crc);
            crc = printTagSet(strb, "TagRequirements", tagRequirements, tagRequirementsChecksum, crc);
            strb.AppendFormat("revealed: {0} [{1:x}]\n", revealedStealth, crc = CRC32.Add(revealedStealth, crc));
            XDebug.Verify(crc == Checksum(cur, checksumFlags));
            return crc;
        }

        /// <summary>
        /// A null set prints as empty. The line shows the sorted tags, the stored checksum, and the
        /// crc after that checksum has been added.
        /// </summary>
        private static uint printTagSet(StringBuilder strb, string label, HashSet<string> tags, uint checksum, uint crc)
        {
            var sorted = new List<string>(tags ?? new HashSet<string>());
            sorted.Sort();
            strb.AppendFormat("{0} [{1}]: {2} [{3:x}]\n", label, string.Join(",", sorted.ToArray()), checksum, crc = CRC32.Add(checksum, crc));
            return crc;
        }

        /// <summary>
        /// Safe to call before Data is linked: a missing data record or values array prints as
        /// (null).
        /// </summary>
        public override string ToString()
        {
            string name = "(null)";
            GUID abilityGuid = GUID.Invalid;
            CardAbilityData data = Data;
            if (data != null)
            {
                name = data.name;
                abilityGuid = data.guid;
            }

            string valueText = "(null)";
            if (values != null)
                valueText = string.Join(",", values.Select(v => v.ToString()).ToArray());

            return $"SCardAbility({name}[{abilityGuid}], values: [{valueText}])";
        }

        /// <summary>
        /// Copies the caller's values array by reference and derives the runtime flags, range and
        /// targets limits from the data record. Any AbilitySource, ranged, unoccupied,
        /// persist-while, hide-from-preview or execute-immediately bit passed in flags is kept, and
        /// the data can only add bits to it.
        /// </summary>
        public SCardAbility(CardAbilityData abilityData, GUID cardguid, SCardAbilityCost cost, Flags flags, AbilityValue[] values, IID source, IID iid, uint revealed)
        {
            this.guid = abilityData.guid;
            Data = abilityData;
            this.cardguid = cardguid;
            this.iid = iid;
            this.cost = cost;
            this.flags = flags;
            this.values = values;
            this.source = source;
            this.range = 0;
            this.expiry = 0;
            this.UsedOnTurn = -1;
            this.revealedStealth = revealed;
            this.targetsMin = abilityData.TargetsMin;
            this.targetsMax = abilityData.TargetsMax;
            // values is dereferenced only when one of these data flags is set, and then an empty
            // array keeps the data record's eval.
            if ((abilityData.abilityFlags & CardAbilityData.Flags.TargetsMinValue0) != 0 && values.Length > 0)
                targetsMin = values[0].EvalLong;
            if ((abilityData.abilityFlags & CardAbilityData.Flags.TargetsMaxValue0) != 0 && values.Length > 0)
                targetsMax = values[0].EvalLong;
            if ((abilityData.abilityFlags & CardAbilityData.Flags.AbilitySource) != 0)
            {
                this.flags |= Flags.AbilitySource;
            }

            if ((abilityData.abilityFlags & CardAbilityData.Flags.AbilitySourceRanged) != 0)
            {
                this.flags |= Flags.AbilitySourceRanged;
                // A ranged source ability takes its range from the data's GlobalMaxRange;
                // otherwise range stays 0.
                this.range = abilityData.GlobalMaxRange;
            }

            if ((abilityData.abilityFlags & CardAbilityData.Flags.AbilitySourceUnoccupied) != 0)
            {
                this.flags |= Flags.AbilitySourceUnoccupied;
            }
            
            if (abilityData.PersistWhileEval != null)
            {
                persistWhileEval = abilityData.PersistWhileEval;
                this.flags |= Flags.PersistWhileEval;
            }

            if ((abilityData.abilityFlags & CardAbilityData.Flags.HideFromPreview) != 0)
            {
                this.flags |= Flags.HideFromPreview;
            }

            if ((abilityData.abilityFlags & CardAbilityData.Flags.ExecuteImmediately) != 0)
            {
                this.flags |= Flags.ExecuteImmediately;
            }

            // calculateCachedValueTargetFlags ORs into CachedTriggers without resetting it, so it
            // must be cleared first.
            this.CachedTriggers = default;

            calculateCachedValueTargetFlags();
            calculateCachedPersistWhile();
            // These three run after the flags are settled, because calculateCachedPersistWhile and
            // calculateCachedConditionEval also set or clear flag bits themselves.
            calculateCachedConditionEval();

            tagRequirements = null;
            tagRequirementsChecksum = 0;
            allowClobberTags = null;
            allowClobberTagsChecksum = 0;
            allowClobberByTags = null;
            allowClobberByTagsChecksum = 0;
        }

        /// <summary>
        /// Chains down to the full constructor with no cost, and the next overload fills in an
        /// invalid source and iid.
        /// </summary>
        public SCardAbility(CardAbilityData abilityData, GUID cardguid, Flags flags, AbilityValue[] values, uint steathRevealed) : 
            this(abilityData, cardguid, null, flags, values, steathRevealed)
        { }
        
        public SCardAbility(CardAbilityData abilityData, GUID cardguid, SCardAbilityCost cost, Flags flags, AbilityValue[] values, uint stealthRevealed) : 
            this(abilityData, cardguid, cost, flags, values, IID.Invalid, IID.Invalid, stealthRevealed)
        { }

        /// <summary>
        /// Shallow copy: the values array, tag sets, evals, cost and Data are shared by reference,
        /// and cached fields are copied rather than recomputed. Because a tag set is shared, an Add
        /// on either instance changes the set both see.
        /// </summary>
        public SCardAbility(SCardAbility other)
        {
            this.guid = other.guid;
            this.cardguid = other.cardguid;
            this.iid = other.iid;
            this.Data = other.Data;
            this.cost = other.cost;
            this.values = other.values;
            this.flags = other.flags;
            this.source = other.source;
            this.expiry = other.expiry;
            this.range = other.range;
            this.UsedOnTurn = other.UsedOnTurn;
            this.CachedTriggers = other.CachedTriggers;
            this.CachedValueTargetFlags = other.CachedValueTargetFlags;
            this.targetsMin = other.targetsMin;
            this.targetsMax = other.targetsMax;
            this.persistWhileEval = other.persistWhileEval;
            this.cachedPersistWhileTrigger = other.cachedPersistWhileTrigger;
            this.cachedPersistWhileTargetFlags = other.cachedPersistWhileTargetFlags;
            this.cachedConditionEvalTrigger = other.cachedConditionEvalTrigger;
            this.cachedConditionEvalFlags = other.cachedConditionEvalFlags;
            this.tagRequirements = other.tagRequirements;
            this.tagRequirementsChecksum = other.tagRequirementsChecksum;
            this.damageImmunityFromTags = other.damageImmunityFromTags;
            this.damageImmunityFromTagsChecksum = other.damageImmunityFromTagsChecksum;
            this.allowClobberTags = other.allowClobberTags;
            this.allowClobberTagsChecksum = other.allowClobberTagsChecksum;
            this.allowClobberByTags = other.allowClobberByTags;
            this.allowClobberByTagsChecksum = other.allowClobberByTagsChecksum;
            this.revealedStealth = other.revealedStealth;
        }

        /// <summary>
        /// With cloneValues the array itself is duplicated by Array.Clone, so entries can be
        /// replaced on the copy without touching the original. Without it both instances share one
        /// array.
        /// </summary>
        public SCardAbility Clone(bool cloneValues = false)
        {
            var ret = new SCardAbility(this);
            if (cloneValues)
                ret.values = ret.values == null ? null : (AbilityValue[])ret.values.Clone();
            return ret;
        }

        /// <summary>
        /// Shallow copy that differs only in cardguid; as cardguid enters the checksum, the
        /// variant's checksum differs too.
        /// </summary>
        public SCardAbility CloneCardVariant(GUID cardGuid) 
        {
            SCardAbility ability = new SCardAbility(this);
            ability.cardguid = cardGuid;
            return ability;
        }

        /// <summary>
        /// Single-step relink after deserialization: restores Data from guid, remaps cost with the
        /// second argument true, reapplies the targets-limit rule, and rebuilds every cache and
        /// checksum. It returns false, leaving those caches untouched, when the database has no
        /// entry for the guid.
        /// </summary>
        public bool PostSerialize()
        {
            Data = CardAbilityDatabase.Instance.GetCardAbilityData(guid);
            if (!XDebug.Verify(Data != null, $"Card ability deserialization, unable to get data for card ability guid={guid};"))
                return false;

            cost = CardAbilityDatabase.Instance.MapAbilityCost(cost, true);
            targetsMin = Data.TargetsMin;
            targetsMax = Data.TargetsMax;
            if ((Data.abilityFlags & CardAbilityData.Flags.TargetsMinValue0) != 0 && values.Length > 0)
                targetsMin = values[0].EvalLong;
            if ((Data.abilityFlags & CardAbilityData.Flags.TargetsMaxValue0) != 0 && values.Length > 0)
                targetsMax = values[0].EvalLong;

            calculateDamageImmunityFromTagsChecksum();
            calculateAllowClobberTagsChecksum();
            calculateAllowClobberByTagsChecksum();
            calculateCachedValueTargetFlags();
            calculateCachedPersistWhile();
            calculateCachedConditionEval();
            calculateTagRequirementChecksum();
            return true;
        }

        /// <summary>
        /// First of two JSON steps: restores Data, cost (remapped with false) and the targets
        /// limits only. The caches wait for OnAfterJsonDeserialize2Post.
        /// </summary>
        public bool OnAfterJsonDeserialize1Self()
        {
            Data = CardAbilityDatabase.Instance.GetCardAbilityData(guid);
            if (!XDebug.Verify(Data != null, $"Card ability deserialization, unable to get data for card ability guid={guid};"))
                return false;

            cost = CardAbilityDatabase.Instance.MapAbilityCost(cost, false);
            targetsMin = Data.TargetsMin;
            targetsMax = Data.TargetsMax;
            if ((Data.abilityFlags & CardAbilityData.Flags.TargetsMinValue0) != 0 && values.Length > 0)
                targetsMin = values[0].EvalLong;
            if ((Data.abilityFlags & CardAbilityData.Flags.TargetsMaxValue0) != 0 && values.Length > 0)
                targetsMax = values[0].EvalLong;

            return true;
        }

        /// <summary>
        /// Second JSON step. It depends on Data having been linked by the first step and fails when
        /// it was not, then rebuilds the same caches and checksums as PostSerialize.
        /// </summary>
        public bool OnAfterJsonDeserialize2Post()
        {
            if (!XDebug.Verify(Data != null))
                return false;
            calculateDamageImmunityFromTagsChecksum();
            calculateAllowClobberTagsChecksum();
            calculateAllowClobberByTagsChecksum();
            calculateCachedValueTargetFlags();
            calculateCachedPersistWhile();
            calculateCachedConditionEval();
            calculateTagRequirementChecksum();
            return true;
        }
        #endregion

        private void calculateDamageImmunityFromTagsChecksum() => calculateHashSetChecksum(damageImmunityFromTags, out damageImmunityFromTagsChecksum);
        private void calculateAllowClobberTagsChecksum() => calculateHashSetChecksum(allowClobberTags, out allowClobberTagsChecksum);
        private void calculateAllowClobberByTagsChecksum() => calculateHashSetChecksum(allowClobberByTags, out allowClobberByTagsChecksum);

        /// <summary>
        /// Resets CachedValueTargetFlags but not CachedTriggers, so triggers are ORed onto whatever
        /// it already holds; the constructor clears it beforehand. Each value index contributes
        /// only if its effect caches an eval.
        /// </summary>
        private void calculateCachedValueTargetFlags()
        {
            CachedValueTargetFlags = TargetFlagPreset.None;

            if (values != null)
            {
                for (int k = 0; k < values.Length; k++)
                {
                    GetCachedValueEvalDependencies(Data, values, k, out var triggers, out var targetFlags);
                    CachedTriggers |= triggers;
                    CachedValueTargetFlags |= targetFlags;
                }
            }
        }

        /// <summary>
        /// Rebuilds both persist-while caches from scratch and ties Flags.PersistWhileEval to
        /// whether an eval exists, so an eval inherited from data and one set later are treated
        /// alike.
        /// </summary>
        private void calculateCachedPersistWhile()
        {
            cachedPersistWhileTrigger = TriggerSet.None;
            cachedPersistWhileTargetFlags = TargetFlagPreset.None;
            if (persistWhileEval != null)
            {
                flags |= Flags.PersistWhileEval;
                cachedPersistWhileTrigger |= persistWhileEval.TriggerFlags;
                cachedPersistWhileTargetFlags |= persistWhileEval.TargetFlags;
            }
            else
            {
                flags &= ~Flags.PersistWhileEval;
            }
        }

        /// <summary>
        /// When Data has no condition eval, the cached fields keep their earlier contents; the
        /// change-controller flag is rewritten on every call.
        /// </summary>
        private void calculateCachedConditionEval()
        {
            if (Data.conditionEval != null)
            {
                cachedConditionEvalTrigger = Data.conditionEval.TriggerFlags;
                cachedConditionEvalFlags = Data.conditionEval.TargetFlags;
            }
            if (Data.IsConditionEvalAffectedByChangeController)
            {
                flags |= Flags.IsConditionEvalAffectedByChangeController;
            }
            else
            {
                flags &= ~Flags.IsConditionEvalAffectedByChangeController;
            }
        }

        private void calculateTagRequirementChecksum() => calculateHashSetChecksum(tagRequirements, out tagRequirementsChecksum);

        /// <summary>
        /// Sorting first makes the result independent of hash-set order. A set built as {"b","a"}
        /// and one built as {"a","b"} both add "a" then "b". A null or empty set gives 0.
        /// </summary>
        private void calculateHashSetChecksum(HashSet<string> set, out uint checksum)
        {
            checksum = 0;
            if (set != null)
            {
                var sorted = new List<string>(set);
                sorted.Sort();
                foreach (string s in sorted)
                {
                    checksum = CRC32.Add(s, checksum);
                }
            }
        }

        // start/end are inclusive indexes
        // returns false if getting the range failed
        public static bool GetRange(SPlayer splayer, int targetLane, int range, out int start, out int end)
        {
            // Range -1 spans the player's whole lane slice. Otherwise the window is clamped to
            // that slice. With targetLane 3, range 1 and a slice 0..5, low is 2 and high is 5, so
            // start 2 and end 5 cover lanes 2 to 4, with end one past the last lane. A
            // lane-limited range with no target lane fails and returns -1 for both.
            splayer.GetLaneIndexes(out int min, out int max);
            STeam team = splayer.Team;
            if (range == -1)
            {
                start = min;
                end = max + 1;
            }
            else
            {
                if (targetLane == -1)
                {
                    start = -1;
                    end = -1;
                    return false;
                }

                int low = targetLane - range;
                int high = targetLane + range + 1;

                start = XMath.Max(low, min);
                end = XMath.Min(high, max + 1);
            }
            return true;
        }

        /// <summary>
        /// Team-wide form of the same window, clamped to 0 and lanes.Count instead of the player's
        /// slice; range -1 returns the whole list.
        /// </summary>
        public static bool GetRange(STeam team, int targetLane, int range, out int start, out int end)
        {
            if (range == -1)
            {

				start = 0;
				end = team.lanes.Count;

            }
            else
            {
                if (targetLane == -1)
                {
                    start = -1;
                    end = -1;
                    return false;
                }

                int low = targetLane - range;
                int high = targetLane + range + 1;

                start = XMath.Max(low, 0);
                end = XMath.Min(high, team.lanes.Count);
            }
            return true;
        }

        // put directedTarget through TargetFlags filter using TargetFlag selection logic and ObscuredTargetFlagSet precedence
        static public bool GetDirectedTarget(
			ref SActivationContext context, 
			TargetFlagSet abilityTargetFlags, 
			TargetFlagSet effectTargetFlags, 
			HashSet<string> effectTargetTags, 
			IEval<long> evalCondition, 
			ref ISEntity directedTarget, 
			out int lane)
        {
            // The incoming target is kept so that the controller-based redirections below can
            // still read the triggering target after directedTarget has changed.
            ISEntity originalTarget = directedTarget;
            lane = context.dstLane;

            if (!XDebug.Verify(directedTarget != null))
                return false;

            // RULE: Effect that has 'Target Flags' overrides some other target flag on effect or ability(this) TargetFlags
            //       example:  
            //
            //           you can set ability only to traget creatures, but effect can be overrided to only target 'Activator' o any other target-flags.
            if (effectTargetFlags.InheritsTargetFromAbility)
                effectTargetFlags = abilityTargetFlags;

            // The branches from here on are exclusive, and the first matching flag sets the
            // target, relation and lane. Empty flags still succeed, with the null entity as target
            // and lane -1.
            if (!effectTargetFlags.HasAnyFlags())
            {
                // No target flags: the target becomes the null entity, but targeting still succeeds
                directedTarget = NullSEntity.Instance;
                context.relation = Relation.Invalid;

                lane = -1;
            }
            else if (effectTargetFlags.TargetsEffectController)
            {
                // TargetsOwner for ApplyAll decks
                if (context.ActingPlayer != null)
                {
                    // With no acting player this branch leaves the target, relation and lane as
                    // they were.
                    directedTarget = context.ActingPlayer;
                    context.relation = Relation.Owner;
                    lane = -1;
                }
            }
            else if (effectTargetFlags.TargetsOpposingPlayer)
            {
                // Legacy flag.
                directedTarget = context.sgame.GetPlayer(context.sgame.GetOppositePlayerIndex(context.sactor.GetPlayerIdx(context.sgame)));
                context.relation = Relation.Opponent;
                lane = -1;
            }
            else if (effectTargetFlags.TargetsActivator)
            {
                // The activator must have an action target type these flags accept; otherwise
                // targeting fails outright.
                if(!effectTargetFlags.IsValidActivatorTarget(context.sactor.ActionTargetType))
                {
                    return false;
                }

                // Target the entity that activates the ability
                directedTarget = context.sactor;
                context.relation = Relation.Owner;
                lane = context.srcLane;
            }
			else if (effectTargetFlags.TargetsAbilitySource)
			{

				// Needs an ability in the context with a valid source id that still resolves to a
				// real entity. The relation is then worked out between the actor's player and the
				// source's player.
				if (context.Ability == null || !context.Ability.Source.IsValid)
					return false;

				ISEntity target = context.sgame.GetEntity(context.Ability.Source);
				if (target == null || target == NullSEntity.Instance)
					return false;

				directedTarget = target;
                context.relation = context.sgame.GetRelation(context.sactor.GetPlayerIdx(context.sgame), directedTarget.GetPlayerIdx(context.sgame));
                lane = directedTarget.Lane;

			}
            else if (effectTargetFlags.TargetsTargetController && originalTarget.ActionTargetType != ActionTarget.Type.None)
            {
                // Target the player that controls the target of the triggering event.
                directedTarget = context.sgame.GetPlayer(originalTarget.GetPlayerIdx(context.sgame));
                context.relation = context.sgame.GetRelation(context.sactor.GetPlayerIdx(context.sgame), directedTarget.GetPlayerIdx(context.sgame));
                lane = -1;
            }
            else if (effectTargetFlags.TargetsOpposingController && originalTarget.ActionTargetType != ActionTarget.Type.None)
            {
                // Target the player opposing the controller of the target of the triggering event.
                directedTarget = context.sgame.GetPlayer(context.sgame.GetOppositePlayerIndex(originalTarget.GetPlayerIdx(context.sgame)));
                context.relation = context.sgame.GetRelation(context.sactor.GetPlayerIdx(context.sgame), directedTarget.GetPlayerIdx(context.sgame));
                lane = -1;
            }

            // Lane redirection runs after the chain above and can override its result. The
            // activator's own lane is preferred, and the source lane is used when the activator is
            // not in a lane.
            if (effectTargetFlags.TargetsActivatorLane)
            {
                lane = (context.sactor.Lane >= 0) ? context.sactor.Lane : context.srcLane;

                directedTarget = context.sgame.GetPlayer(context.sactor.GetPlayerIdx(context.sgame)).Team.GetLaneEntity(lane);
                context.relation = Relation.Owner;
            }
            else if (effectTargetFlags.TargetsTargetLane)
            {
                // Uses the current target's lane or falls back to the destination lane. With
                // neither valid, targeting fails and clears the target.
                lane = (directedTarget.Lane >= 0) ? directedTarget.Lane : context.dstLane;

                // Handle case where this is a lane target but lane is invalid.
                if (lane < 0)
                {
                    directedTarget = NullSEntity.Instance;
                    context.relation = Relation.Invalid;
                    lane = -1;
                    return false;
                }

                // The lane entity is taken from the team of the player who owns the current
                // target, not the actor's team.
                directedTarget = context.sgame.GetTeam(context.sgame.GetTeamIndex(directedTarget.GetPlayerIdx(context.sgame))).GetLaneEntity(lane);
                context.relation = context.sgame.GetRelation(context.sactor.GetPlayerIdx(context.sgame), directedTarget.GetPlayerIdx(context.sgame));
            }
            if (effectTargetFlags.TargetsOccupyingCreature)
            {
                // A target of type None is replaced by the actor before looking up the creature in
                // its lane. Failure to find a lane or a creature there resets everything and
                // returns false.
                ISEntity target = (directedTarget.ActionTargetType == ActionTarget.Type.None) ? context.sactor : directedTarget;
                if (target == null || target.Lane < 0)
                {
                    directedTarget = NullSEntity.Instance;
                    context.relation = Relation.Invalid;
                    lane = -1;
                    return false;
                }

                SCreature creature = context.sgame.GetPlayer(target.GetPlayerIdx(context.sgame)).Team.GetCreatureFromLane(target.Lane);
                if (creature == null)
                {
                    directedTarget = NullSEntity.Instance;
                    context.relation = Relation.Invalid;
                    lane = -1;
                    return false;
                }

                directedTarget = creature;
                lane = target.Lane;
            } 

            // First/Last graveyard targeting replaces the target with the first graveyard card
            // that passes type, tag and condition checks. Without either flag the graveyard flags
            // leave the target alone.
            if (effectTargetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard))
            {
                bool explicitFirstFlag = effectTargetFlags.HasFlags(TargetFlag.First);
                bool explicitLastFlag = effectTargetFlags.HasFlags(TargetFlag.Last);

                if (explicitFirstFlag || explicitLastFlag)
                {
                    //
                    // TargetFlag.First / TargetFlag.Last graveyard order
                    // - First: [0, 1, 2]  - from the most recent
                    // - Last:  [2, 1, 0]  - from the end
                    //
                    // The target's player is not passed, so it is deduced from the directed target,
                    // falling back to the acting player's graveyard.

                    SPlayer targetGraveyardOwner = context.ActingPlayer;

                    // The graveyard searched belongs to the current target's player when that
                    // index resolves, otherwise to the acting player.
                    int actingPlayerIdx = directedTarget.GetPlayerIdx(context.sgame);
                    {
                        if (actingPlayerIdx != -1 && context.sgame.GetPlayer(actingPlayerIdx) is SPlayer actingPlayer)
                            targetGraveyardOwner = actingPlayer;
                    }

                    bool targetFound = false;
                    if (targetGraveyardOwner != null)
                    {
                        // Try evaluate the effect condition on targeting this card

                        SActivationContext tempContextWithoutTarget = new SActivationContext(context);

                        IEnumerable<SCard> graveyardCards = targetGraveyardOwner.Graveyard.Cards;
                        if (explicitFirstFlag)
                        {
                            // First walks the card list from its end and Last from its start; the
                            // first card to pass wins.
                            graveyardCards = graveyardCards.Reverse();
                        }

                        foreach (var graveyardCard in graveyardCards)
                        {
                            if (effectTargetFlags.CanTargetType(TargetZone.Graveyard, CardData.GetActionTargetType(graveyardCard.CardData.type))
                                && graveyardCard.HasTags(effectTargetTags)
                                && getDirectedTargetEvaluateConditionEval(evalCondition, ref tempContextWithoutTarget, graveyardCard))
                            {
                                directedTarget = graveyardCard;
                                context.relation = context.sgame.GetRelation(context.sactor.GetPlayerIdx(context.sgame), targetGraveyardOwner);
                                targetFound = true;
                                break;
                            }
                        }
                    }
                    // With First or Last requested, finding nothing is a failure even when the
                    // graveyard simply is empty.
                    if (!targetFound)
                    {
                        // no graveyard available to be target but the effect requires a [First] or [Last] targeting.
                        // No graveyards => No graveyard target.
                        // therefore no target found at all

                        directedTarget = NullSEntity.Instance;
                        context.relation = Relation.Invalid;

                        lane = -1;
                        return false;
                    }
                }
            }

            if (effectTargetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary))
            {
                // Same thing as CardsInGraveyard's First/Last

                bool explicitFirstFlag = effectTargetFlags.HasFlags(TargetFlag.First);
                bool explicitLastFlag = effectTargetFlags.HasFlags(TargetFlag.Last);

                if (explicitFirstFlag || explicitLastFlag)
                {
                    SPlayer targetLibraryOwner = context.ActingPlayer;

                    int actingPlayerIdx = directedTarget.GetPlayerIdx(context.sgame);
                    {
                        if (actingPlayerIdx != -1 && context.sgame.GetPlayer(actingPlayerIdx) is SPlayer actingPlayer)
                            targetLibraryOwner = actingPlayer;
                    }

                    bool targetFound = false;
                    if (targetLibraryOwner != null)
                    {
                        SActivationContext tempContextWithoutTarget = new SActivationContext(context);

                        // only library cards that pass the target flags, in reverse order when explicitFirstFlag is set
                        IEnumerable<SLibCardEntity> libraryCards = targetLibraryOwner.Library.GetLibCardEntities(lc => effectTargetFlags.CanTargetType(TargetZone.Library, CardData.GetActionTargetType(lc.Data.type)));
                        if (explicitFirstFlag)
                        {
                            libraryCards = libraryCards.Reverse();
                        }

                        foreach (SLibCardEntity libraryCard in libraryCards)
                        {
                            if (libraryCard.HasTags(effectTargetTags)
                                && getDirectedTargetEvaluateConditionEval(evalCondition, ref tempContextWithoutTarget, libraryCard))
                            {
                                directedTarget = libraryCard;
                                context.relation = context.sgame.GetRelation(context.sactor.GetPlayerIdx(context.sgame), targetLibraryOwner);
                                targetFound = true;

                                break;
                            }
                        }
                    }

                    if (!targetFound)
                    {
                        // no library available to be target but the effect requires a [First] or [Last] targeting.
                        // No library => No library target.
                        // therefore no target found at all

                        directedTarget = NullSEntity.Instance;
                        context.relation = Relation.Invalid;

                        lane = -1;
                        return false;
                    }
                }
            }

            if (effectTargetFlags.TargetsOccupyinganeEnchantment)
            {
                // The current target must sit in a valid lane of its player's team; an empty
                // enchantment slot there fails targeting with lane -1.
                STeam team = context.sgame.GetPlayer(directedTarget.GetPlayerIdx(context.sgame)).Team;

                if (XDebug.Verify(team.lanes.IsValidIdx(directedTarget.Lane), "Illegal lane for LaneEnchantment target flag"))
                {
                    directedTarget = team.GetEnchantmentFromLane(directedTarget.Lane);
                    if (directedTarget == null)
                    {
                        lane = -1;
                        return false;
                    }

                    lane = directedTarget.Lane;
                }
            }

            // Any path that ends on a destroyed creature, or on an entity typed as a creature that
            // is not an SCreature, fails and clears the target.
            if (directedTarget.ActionTargetType == ActionTarget.Type.Creature)
            {
                SCreature creature = directedTarget as SCreature;

                if (creature == null || creature.Destroyed)
                {
                    directedTarget = NullSEntity.Instance;
                    context.relation = Relation.Invalid;
                    lane = -1;
                    return false;
                }
            }

            // Power and path redirection runs last and needs a resolvable player index. A missing
            // power or path becomes the null entity while still returning true. A bad index only
            // logs and keeps the current target.
            if (directedTarget != null && directedTarget != NullSEntity.Instance)
            {
                // After all targeting is finished, redirect to the player's power or path if requested
                if (effectTargetFlags.TargetsPower || effectTargetFlags.TargetsPath)
                {
                    var playerIndex = directedTarget.GetPlayerIdx(context.sgame);
                    
                    if (playerIndex >= 0)
                    {
                        var player = context.sgame.GetPlayer(playerIndex);
                        {
                            if (player != null)
                            {
                                if (effectTargetFlags.TargetsPower) directedTarget = player.Power ?? (ISEntity)NullSEntity.Instance;
                                else if (effectTargetFlags.TargetsPath) directedTarget = player.Path ?? (ISEntity)NullSEntity.Instance;
                            }
                        }
                    }
                    else
                    {
                        XDebug.Log($"Failed to get player index from {directedTarget}");
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Writes the candidate as the sole target of the given context before evaluating, which is
        /// why callers pass a throwaway copy.
        /// </summary>
        static bool getDirectedTargetEvaluateConditionEval(IEval<long> evalCondition, ref SActivationContext context, ISEntity target)
        {
            context.targets = new ACTargets(target);
            return CardAbilityData.EvaluateConditionEval(evalCondition, ref context);
        }
        
        /// <summary>
        /// A gate for global triggers rather than a full targeting pass: it rejects empty flags,
        /// any redirect flag and destroyed creatures, and does not read evalCondition.
        /// </summary>
        public static bool canTrigger(
            ref SActivationContext context,
            TargetFlagSet targetFlags,
            IEval<long> evalCondition)
        {
            ISEntity target = context.STarget;
            if (!XDebug.Verify(target != null))
                return false;

            // targetFlags.HasAnyFlags() false when the flags is set to None.
            // meaning that ability did not specified trigger based on Target's Triggering event
            if (!targetFlags.HasAnyFlags())
                return false;

            // Note: Dynamic Evaluation: 'Ability TargetFlags' can't be "Redirectable"
            if (!XDebug.Verify(!targetFlags.HasRedirectFlag))
                return false;

            if (target.ActionTargetType == ActionTarget.Type.Creature)
            {
                SCreature creature = target as SCreature;
                
                if (creature == null || creature.Destroyed)
                {
                    context.relation = Relation.Invalid;
                    return false; // This case is legal, it can happen if the effect entity remove...
                }
            }

            return true;
        }

        /// <summary>
        /// The context is a by-value copy, so the relation and targets changed here do not reach
        /// the caller. On success directedTarget holds the redirected entity. The secondary effect
        /// swaps in its own effect and tags but keeps the primary's target flags and condition.
        /// </summary>
        public bool EffectCanTarget(SActivationContext context, int effectIndex, bool secondaryEffect, TargetFlagSet targetFlags, HashSet<string> targetTags, int range, out ISEntity directedTarget)
        {
            CardAbilityData.EffectData data = Data.effects[effectIndex];
            TargetFlagSet effectTargetFlags = data.effectTargetFlags;
            directedTarget = context.STarget;
            context.relation = context.sgame.GetRelation(context.sactor.GetPlayerIdx(context.sgame), directedTarget.GetPlayerIdx(context.sgame));

            CardEffect effect = data.Effect;
            HashSet<string> effectTargetTags = data.effectTargetTags;
            if (secondaryEffect)
            {
                effect = data.SecondaryEffect;
                effectTargetTags = data.secondaryEffectTargetTags;
            }

            if (effect == null)
                return false;

            if (!GetDirectedTarget(ref context, effectTargetFlags, targetFlags, effectTargetTags, data.ConditionEval, ref directedTarget, out int lane))
                return false;

            // A ranged persistent source ability treats an ally as its owner when the
            // owner-ability rule allows it, so owner-only flags can still match.
            if ((flags & Flags.AbilitySourceRanged) != 0 && CardAbilityData.IsPersistentSourcedGrantedAbility(data)
                && context.relation == Relation.Ally && CanApplyPersistentOwnerAbility(context.sgame, context.sactor, context.STarget))
            {
                context.relation = Relation.Owner;
            }

            // An Invalid relation skips the relation test, and only the type, effect, self and tag
            // checks then apply.
            if (context.relation != Relation.Invalid && !targetFlags.CanTargetRelation(context.relation))
                return false;

            if (!targetFlags.CanTargetType(directedTarget))
                return false;

            // The effect is asked about a fresh context holding just the redirected target, built
            // from the game, actor, triggers and value store.
            if (!effect.CanTarget(new SActivationContext(context.sgame, context.sactor, context.triggers, directedTarget, context.ValueStore), this, effectIndex, false))
                return false;

            if (directedTarget.ActionTargetType == context.sactor.ActionTargetType && targetFlags.HasFlags(TargetFlag.ExcludeSelf) && context.sactor.Iid == directedTarget.Iid)
                return false;

            // Range is measured from the source lane to the lane chosen during redirection. With
            // srcLane 2, lane 5 and range 2, the distance 3 fails; range -1 disables the check.
            if (range != -1 && Math.Abs(context.srcLane - lane) > range)
                return false;

            return directedTarget.HasTags(targetTags);
        }

        /// <summary>
        /// Different teams never qualify, and in any other game mode the same team is enough. In
        /// Two-Headed Giant lane 6 is shared by both players; lanes below 6 go with even player
        /// indexes and lanes above 6 with odd ones. For example, source lane 2 and target lane 4
        /// match, lane 2 and lane 9 do not, and source lane 3 matches a target owned by player 0.
        /// Entities outside lanes fall back to comparing player indexes.
        /// </summary>
        public static bool CanApplyPersistentOwnerAbility(SGame sgame, ISEntity source, ISEntity target)
        {
            if (source.GetTeamIndex(sgame) != target.GetTeamIndex(sgame))
                return false;

            if (sgame.GameMode != GameMode.TwoHeadedGiant)
                return true;

            // In two headed giant the shared middle lane belongs to both players of the team
            const int sharedLane = 6;
            bool sourceInLane = source.ActionTargetType == ActionTarget.Type.Creature || source.ActionTargetType == ActionTarget.Type.LaneEnchantment;
            bool targetInLane = target.ActionTargetType == ActionTarget.Type.Creature || target.ActionTargetType == ActionTarget.Type.LaneEnchantment;

            if (sourceInLane)
            {
                int sourceLane = source.Lane;
                if (sourceLane < 0)
                    return false;
                if (sourceLane == sharedLane)
                    return true;

                if (targetInLane)
                {
                    int targetLane = target.Lane;
                    if (targetLane < 0)
                        return false;
                    if (targetLane == sharedLane)
                        return true;
                    return (sourceLane < sharedLane) == (targetLane < sharedLane);
                }

                return (sourceLane < sharedLane) == (target.GetPlayerIdx(sgame) % 2 == 0);
            }

            if (targetInLane)
            {
                int targetLane = target.Lane;
                if (targetLane < 0)
                    return false;
                if (targetLane == sharedLane)
                    return true;
                return (targetLane < sharedLane) == (source.GetPlayerIdx(sgame) % 2 == 0);
            }

            return source.GetPlayerIdx(sgame) == target.GetPlayerIdx(sgame);
        }

        /// <summary>
        /// Succeeds when a trigger's target passes the ability's own flags, relation, type, self,
        /// tag and range checks and then at least one effect can act on it. Effects are judged
        /// according to the cascade type. It also rewrites context.relation and possibly
        /// context.targets, and InternalIsTriggeredOnTarget relies on running it before the
        /// condition evals.
        /// </summary>
        bool CanTarget(ref SActivationContext context)
        {
            ISEntity target = context.STarget;
            
            // Select a ABILITY TargetFlag from two entry points
            //   1) First it checks its triggering event through the global trigger event flags
            TargetFlagSet             targetFlags = Data.targetFlags;
            HashSet<string>           targetTags  = Data.targetTriggerTags;
            IEval<long>               evaluation  = Data.triggerConditionEval;
            // Global triggers use the global flags and condition and only go through canTrigger.
            // Local triggers go through the full redirection, and the ability's flags are passed
            // as both the ability and the effect flags.
            if (context.triggers.IsGlobal)
            {
                targetFlags = Data.globalTargetFlags;
                evaluation  = Data.globalTriggerConditionEval;

                if (!canTrigger(ref context, targetFlags, evaluation)) return false;
            } 
            //   2) Otherwise use the local evaluation on the specific acting target
            else
            {
                if (!GetDirectedTarget(ref context, targetFlags, targetFlags, targetTags, evaluation, ref target, out int _lane)) 
                    return false;
            }
            
            // Check the trigger relationship, otherwise a stealthed entity could trigger
            // relative to a player who did not reveal the stealth
            Relation relation = context.relation;
            
            // The relation is upgraded from ally to owner only in a local copy, so
            // context.relation keeps the value redirection gave it.
            if ((flags & Flags.AbilitySourceRanged) != 0 && context.sactor != null)
            {
                if (relation == Relation.Ally)
                {
                    if (CanApplyPersistentOwnerAbility(context.sgame, context.sactor, context.STarget))
                        relation = Relation.Owner;
                }
            }

            if (relation != Relation.Invalid && !targetFlags.CanTargetRelation(relation))
                return false;

            if (!targetFlags.CanTargetType(target))
                return false;

            if (target.ActionTargetType == context.sactor.ActionTargetType && targetFlags.HasFlags(TargetFlag.ExcludeSelf) && context.sactor.Iid == target.Iid)
                return false;

            // Manually adding a trigger tag restriction for the ability 
            if (context.STarget.HasCard && !context.STarget.HasTags(Data.targetTriggerTags))
                return false;

            // Range limits apply only when both lanes are known. With a maximum of 2, lanes 1 and
            // 4 are 3 apart and fail; with a minimum of 2, lanes 3 and 3 are 0 apart and fail. A
            // maximum of -1 or a minimum of 0 disables each side.
            if (context.srcLane >= 0 && context.dstLane >= 0)
            {
                if (Data.TargetMaxRange != -1 && System.Math.Abs(context.srcLane - context.dstLane) > Data.TargetMaxRange)
                {
                    return false;
                }

                if (Data.TargetMinRange > 0 && System.Math.Abs(context.srcLane - context.dstLane) < Data.TargetMinRange)
                {
                    return false;
                }
            }

            bool targetNeitherCaseOfNone_Or_Singular = false; 
            // Under PriorDependency with at least one effect, the ability starts out valid and can
            // only be invalidated by an effect that cannot target.
            if (Data.effectCascadeType == AbilityCascadeType.PriorDependency)
                if (Data.effects.Length > 0)
                {
                    targetNeitherCaseOfNone_Or_Singular = true;
                }

            // previous iteration's valueStore for input/output flow, first iteration has null 
            IDictionary<string, object> input = context.ValueStore != null
                                ? EvalValueStore.Create(context.ValueStore)
                                : null;
            
            // Each effect gets its own context seeded with the value store left by the previous
            // effect, so later effects can read values computed earlier; only effects that reach
            // the tag check pass their store on.
            for (int i = 0; i < Data.effects.Length; ++i)
            {
                var data = Data.effects[i];

                if (data == null || data.Effect == null) 
                    continue;
                var     effectTargetFlags   = data.effectTargetFlags; 
                // Every effect starts again from the trigger's target, not from where the previous
                // effect was redirected.
                ISEntity directedTarget     = context.STarget;
                
                if(!GetDirectedTarget(ref context, targetFlags, effectTargetFlags, data.effectTargetTags, data.ConditionEval ,ref directedTarget, out var _))
                    continue;

                if (directedTarget.HasTags(data.effectTargetTags))
                {
                    // Create a new activation context for the specific effect
                    var ctx = new SActivationContext(context.sgame, context.sactor, context.triggers, directedTarget, context.originalTargets, 
                        context.originalSrcLane, context.originalLane, input)
                              {
                                  Ability = this
                              };

                    // Evaluate the effect's condition for this target
                    if (!data.EvaluateConditionEval(ref ctx))
                    {
                        continue;
                    }
                    
                    // The side effect is evaluated after the condition passes and before the
                    // effect's own target check, so it runs even if that check then fails.
                    data.TryEvaluateSideEffect(ref ctx);

                    // We found a valid target, break out so this ability can be activated
                    if (data.Effect.CanTarget(ctx, this, i, true))
                    {
                        // With the default cascade type, the first effect able to target makes the
                        // ability triggerable. Other cascade types keep looping instead.
                        if (Data.effectCascadeType == default(AbilityCascadeType))
                        {
                            return true;
                        }
                    } 
                    
                    // as a violation, we found an invalid target, and so this ability can no longer be activated
                    else if (Data.effectCascadeType == AbilityCascadeType.PriorDependency)
                    {
                        return false;
                    }

                    // update previous iteration's eval value store for the next iteration.
                    input = ctx.ValueStore;
                }
            }
            
            // Without a qualifying effect, the ability still counts as triggerable when its target
            // has type None and TargetsMin evaluates to 0.
            if (!targetNeitherCaseOfNone_Or_Singular)
            {
                if (context.STarget != null &&
                    context.STarget.ActionTargetType == ActionTarget.Type.None
                    && TargetsMin != null && 0 == TargetsMin.Evaluate(ref context))
                    targetNeitherCaseOfNone_Or_Singular = true;
            }

            return targetNeitherCaseOfNone_Or_Singular;
        }

        /// <summary>
        /// True if any ability of the actor's card would trigger on the context's target, with
        /// suppressed non-source abilities excluded through IsTriggeredOnTarget.
        /// </summary>
        public static bool HasAbilityTriggeredOnTarget(SActivationContext context)
        {
            if (!XDebug.Verify(context.sactor != null && context.sactor.ActionTargetType != ActionTarget.Type.None))
                return false;

            return context.sactor.Abilities.GetAbilities(context.sactor.CardData).Any(x => x.IsTriggeredOnTarget(context));
        }


        public bool IsTriggered(Trigger trigger) => Data.IsTriggered(trigger);
        public bool IsTriggered(TriggerSet triggers) => Data.IsTriggered(triggers);

        
        /// <summary>
        /// The order matters: the cheap trigger test runs first, CanTarget then sets up
        /// context.relation and targets, and the once-per-turn and condition evals read that
        /// prepared context.
        /// </summary>
        private bool InternalIsTriggeredOnTarget(ref SActivationContext context)
        {
            // Dynamic Evaluation Check
            if (!IsTriggered(context.triggers))
                return false;

            if (!CanTarget(ref context))
                return false;

            // A once-per-turn ability is blocked only on the exact turn recorded by setUsedOnTurn.
            if (OncePerTurn && UsedOnTurn == context.sgame.Turn)
                return false;

            // Static Evaluation Check
            if (!context.triggers.IsGlobal)
            {
				// This ability data's trigger flag, compared to event trigger flags.
                // If event triggers sets the bit of this data, returns true
                if (!Data.triggerFlags.HasAny(context.triggers))
                    return false;
                
                // For a local trigger, both the data's trigger flags and the local condition must
                // pass; the global ones are not consulted.
                return CardAbilityData.EvaluateConditionEval(Data.triggerConditionEval, ref context);
            }

            // Note: Ability targets global condition:
            //       - checks the global condition to trigger the ability
            if (Data.globalTriggerFlags.NoMatch(context.triggers))
                return false;
            
            return CardAbilityData.EvaluateConditionEval(Data.globalTriggerConditionEval, ref context);
        }

        /// <summary>
        /// Source abilities are checked even when not alive; any other ability must have none of
        /// the runtime state bits set.
        /// </summary>
        public bool IsTriggeredOnTarget(SActivationContext context)
        {
            if (!IsSourceAbility && !IsAlive)
                return false;
            return InternalIsTriggeredOnTarget(ref context);
        }

        /// <summary>
        /// Skips the alive check so callers can ask whether a suppressed or removed ability would
        /// otherwise have fired.
        /// </summary>
        public bool IsTriggeredOnTargetWhetherOrNotSuppressed(SActivationContext context)
        { 
            return InternalIsTriggeredOnTarget(ref context);
        }

        /// <summary>
        /// The plain Graveyard flag counts as a target without searching. Otherwise each card in
        /// the graveyard of every player whose relation the flags accept is tried as a trigger
        /// target, and the first that triggers returns true.
        /// </summary>
        public bool HasGraveyardTargets(SGame sgame, ISEntity activator, Trigger trigger)
        {
            // First check that this ability will target anything in the graveyard
            if (!Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard|TargetFlag.Graveyard))
                return false;

            // Now, if the target flags says graveyard stop here since that counts
            if (Data.targetFlags.HasFlags(TargetFlag.Graveyard))
                return true;

            // Now go through the entire activator's graveyard and try to find a target
            SPlayer p1 = sgame.GetPlayer(activator.GetPlayerIdx(sgame));
            foreach (SPlayer p2 in sgame.players)
            {
                // The relation is measured between the activator's player and each player in turn,
                // so an owner-only ability searches just its own player's graveyard.
                if (Data.targetFlags.CanTargetRelation(sgame.GetRelation(p1, p2)))
                {
                    foreach (SCard card in p2.Graveyard.Cards)
                    {
                        SActivationContext context = new SActivationContext(sgame, activator, trigger, card);
                        if (IsTriggeredOnTarget(context))
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Library counterpart of HasGraveyardTargets. The plain Library flag counts at once;
        /// otherwise each library card entity of every related player is tried by index as a
        /// trigger target.
        /// </summary>
        public bool HasLibraryTargets(SGame sgame, ISEntity activator, Trigger trigger)
        {
            // First check that this ability will target anything in the library also, and make sure this player has a library
            if (!Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary | TargetFlag.Library))
                return false;

            // Now, if the target flags says library stop here since that counts
            if (Data.targetFlags.HasFlags(TargetFlag.Library))
                return true;

            // Now go through the entire activator's library and try to find a target
            SPlayer p1 = sgame.GetPlayer(activator.GetPlayerIdx(sgame));
            foreach (SPlayer p2 in sgame.players)
            {
                if (Data.targetFlags.CanTargetRelation(sgame.GetRelation(p1, p2)))
                {
                    for (int i = 0; i < p2.library.Count; i++)
                    {
                        SActivationContext context = new SActivationContext(sgame, activator, trigger, p2.library.GetLibCardEntity(i));
                        if (IsTriggeredOnTarget(context))
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True only when the slot has an effect cache and a value eval that is not a constant;
        /// constants never need re-evaluating when their inputs change. The effect at the index
        /// must exist.
        /// </summary>
        public static bool HasCachedEvalAbility(CardAbilityData data, AbilityValue[] values, int index)
        {            
            return index < data.effects.Length && data.effects[index].Effect.HasEffectCache && values[index].EvalLong != null && 
                   !(values[index].EvalLong is EvalConstant<long>);
        }

        // CacheEvals: the values in calculating the cache
        public static void GetCachedValueEvalDependencies(CardAbilityData data, AbilityValue[] values, int index, out TriggerSet triggers, out TargetFlagSet targetFlags)
        {
            // Both outputs default to empty, so indexes beyond the effect list, missing effects
            // and uncached effects contribute nothing when ORed by the caller.
            triggers = default;
            targetFlags = TargetFlagPreset.None;

            if (!XDebug.Verify(data.effects != null, "GetCachedValueEvalDependencies: data.effects is null"))
                return;

            // Logs are spammed when values exceeds effects length
            if (data.effects.Length <= index)
                return;
            
            if (data.effects[index].Effect == null)
            {
                XDebug.LogWarning("{0}[{1}].Effect[{2}] GetCachedValueEvalDependencies Effect is null", data.name, data.guid, index);
                return;
            }
            

            if (index < data.effects.Length && data.effects[index].Effect.HasEffectCache)
            {
                var combinedEval = values[index].EvalLong;
						
                if (combinedEval != null)
                {
                    triggers    = combinedEval.TriggerFlags;
                    targetFlags = combinedEval.TargetFlags;
                }
            }
        }

        /// <summary>
        /// Runs each effect in order and returns null on success or an error string on the first
        /// failure. It may stop partway, leaving earlier effects applied. remove tells the caller
        /// to take the ability off when the data asks for removal or disabling on activation.
        /// </summary>
        public string Activate(SActivationContext context, out bool remove)
        {
            remove = false;
            if (!XDebug.Verify(context.sactor != null))
                return "Null actor in activation context.";

            using (Presentation.Build(context.sgame, "CardAbility.Activate - " + Data.name))
            {
                // The ability-level flags come from the global or local set to match the trigger,
                // the same choice CanTarget makes.
                TargetFlagSet selectedTargetFlags = context.triggers.IsGlobal ? Data.globalTargetFlags : Data.targetFlags;

                SPlayer splayer = null;
                // The target's player is resolved once up front; it is needed only by
                // asset-targeting effects, which fail when it is missing.
                if (context.STarget.ActionTargetType != ActionTarget.Type.None)
                {
                    int playerIndex = context.STarget.GetPlayerIdx(context.sgame);
                    if (playerIndex >= 0)
                    {
                        splayer = context.sgame.GetPlayer(playerIndex);
                    }
                }

                // A fresh value store is created from the caller's and then passed from effect to
                // effect, so each effect sees the values written by the one before it.
                IDictionary<string, object> input = context.ValueStore != null ? EvalValueStore.Create(context.ValueStore) : null;
                bool contextUsed = true;
                for (int i = 0; i < Data.effects.Length; ++i)
                {
                    var data = Data.effects[i];
                    if (data == null || data.Effect == null)
                        continue;
                    
                    // Non-alive abilities still run effects that CardEffect marks as persistent
                    // source effects; all other effects of a non-alive ability are skipped.
                    if (IsAlive || CardEffect.IsPersistentSourceEffect(data))
                    {
                        // contextUsed guards the hand-off: each effect's context must have had its
                        // value store taken into input before the next one is built.
                        XDebug.Verify(contextUsed, "Error: SCardAbility.Activate() - evalValueStore wasn't harvested");

                        var effectContext = new SActivationContext(context, input);
                        contextUsed = false;

                        TargetFlagSet effectTargetFlags = data.effectTargetFlags;
                        int lane = -1;
                        // A singular target is redirected in place. A failed redirect or a tag
                        // mismatch clears the target, so the TargetCount test below skips the
                        // effect.
                        if (effectContext.IsSingularTarget)
                        {
	                        ISEntity originalTarget = effectContext.STarget;
	                        ISEntity directedTarget = originalTarget;
	                        if (!GetDirectedTarget(ref effectContext, selectedTargetFlags, effectTargetFlags, data.effectTargetTags,
		                        data.ConditionEval, ref directedTarget, out lane) || 
	                            directedTarget == null || !directedTarget.HasTags(data.effectTargetTags))
	                        {
		                        effectContext.ReplaceTarget(null);
	                        }
	                        else if (directedTarget != originalTarget)
	                        {
								effectContext.ReplaceTarget(directedTarget);
	                        }
	                        // else, target doesn't change
	                        effectContext.dstLane = lane;
                        }
                        else
                        {
	                        // For several targets the list is copied only once a target is dropped
	                        // or changed, seeded through CopyTargets with t, the number already
	                        // walked. A failed target is simply left out of the new list.
	                        List<ISEntity> newTargets = null;
	                        int t = 0;
							foreach (ISEntity originalTarget in effectContext.GetTargets())
							{
								ISEntity directedTarget = originalTarget;
                                if (!GetDirectedTarget(ref effectContext, selectedTargetFlags, effectTargetFlags, data.effectTargetTags,
                                    data.ConditionEval, ref directedTarget, out lane) || 
                                    directedTarget == null || !directedTarget.HasTags(data.effectTargetTags))
                                {
	                                if (newTargets == null)
	                                    newTargets = effectContext.CopyTargets(t);
                                }
                                else
                                {
	                                if (directedTarget != originalTarget)
	                                {
		                                if (newTargets == null)
											newTargets = effectContext.CopyTargets(t);
	                                }
	                                if (newTargets != null)
	                                    newTargets.Add(directedTarget);
	                                // else, target doesn't change
	                                // remember this last directed target's lane
	                                effectContext.dstLane = lane;
                                }
								
								// dstLane ends up as the lane of the last target that redirected
								// successfully.
								++t;
							}

							if (newTargets != null)
								effectContext.ReplaceTargets(newTargets);
                        }

                        // An effect runs only if some target survived and its condition passes on
                        // the redirected context.
                        if (effectContext.TargetCount > 0 && data.EvaluateConditionEval(ref effectContext))
                        {
                            data.TryEvaluateSideEffect(ref effectContext);

                            // Asset-targeting effects go through ApplyAllEffect for the target's
                            // player with every relation allowed, instead of activating once per
                            // target.
                            if (effectTargetFlags.HasFlags(TargetFlag.TargetsAssets))
                            {
                                if (splayer == null)
                                {
                                    return "Activate (TargetsAssets) - invalid player index";
                                }
                                var activationResult = new ActivationResult(ActivationResultType.NoTargets);
                                CardEffect.InitializeActivationResultStealth(ref activationResult, context.sactor, this);
                                var applyAssetResult = ApplyAllEffect.ActivateApplyAllPlayerAssets(ref effectContext, splayer, lane, this, i, false, data.effectTargetTags, effectTargetFlags|Ccg.TargetFlagPreset.AnyRelation, ref activationResult);
                                if (applyAssetResult != null)
                                {
                                    return applyAssetResult;
                                }
                            }
                            else
                            {
                                // Without a repeat eval the effect runs once; a result of 3 runs
                                // it three times and 0 or less runs it not at all. The first error
                                // returned stops the whole activation.
                                long repeat = 1;
                                if (data.RepeatEval != null)
                                    repeat = data.RepeatEval.Evaluate(ref effectContext);
                                for (int r = 0; r < repeat; ++r)
                                {
                                    string error = ActivateWithFx(ref effectContext, this, i, false).Error;
                                    if (error != null)
                                    {
                                        return error;
                                    }
                                }
                            }
                        }

                        input = effectContext.ValueStore;
                        contextUsed = true;
                    }
                }

                // Set only after every effect has run, so the ability is still present during its
                // own activation.
                if ((Data.abilityFlags & CardAbilityData.Flags.RemoveOnActivate) != 0 ||
                    (Data.abilityFlags & CardAbilityData.Flags.DisableOnActivate) != 0)
                    remove = true;
            }
            return null;
        }

        /// <summary>
        /// Presentation games play the configured visual effect before applying the effect and
        /// always return Success. Other games return the effect's own result and, in preview, add
        /// preview visuals.
        /// </summary>
        public static ActivationResult ActivateWithFx(ref SActivationContext context, SCardAbility ability, int effectIndex, bool secondaryEffect = false)
        {
            // The context receives a clone of the ability, so later changes to the live ability do
            // not alter what this activation sees.
            context.Ability = ability.Clone();
            CardAbilityData.EffectData effectData = ability.Data.effects[effectIndex];
            CardEffect relativeEffect = secondaryEffect ? effectData.SecondaryEffect : effectData.Effect;
            if (context.sgame.IsPresentation)
            {
                float maxEffectReleaseTime = 0f;
                using (Presentation presentation = Presentation.Build( context.sgame, "ActivateWithFx1 - " + ability.Data.name))

                {
                    // This block checks if the ability/effect with a Vfx would be restricted by its resultType
                    string vfxResourceName = secondaryEffect ? effectData.secondaryEffectVfx : effectData.effectVfx;
                    if (!string.IsNullOrEmpty(vfxResourceName))
                    {
                        FxRoot prefab = FxRoot.GetPrefabOrWarn(vfxResourceName);
                        if (prefab != null)
                        {
                            // The invocation result is found by its offset from the performer's
                            // base id; an out-of-range offset skips the visual but still applies
                            // the effect.
                            int effectIndex1 = context.sgame.EffectInvocationId - GamePerformer.Instance.EffectInvocationBase;
                            if (XDebug.Verify(GamePerformer.Instance.EffectInvocationResults.IsValidIdx(effectIndex1)))
                            {
                                var result = GamePerformer.Instance.EffectInvocationResults[effectIndex1];
                                // The visual is skipped when the result type hits the prefab's
                                // skip mask or the ability is not revealed to the local player.
                                if ((result.Type & prefab.SkipActivationOnResult) == 0 && result.IsAbilityRevealedToLocalPlayer)
                                {
                                    PerformFx(context, ability, effectIndex, secondaryEffect, prefab, out float contactTime, out float effectReleaseTime);
                                    presentation.IncrementCurrentTime(contactTime);
                                    // The time left after contact is kept so it can be added to
                                    // whichever presentation is current once the effect has been
                                    // queued.
                                    maxEffectReleaseTime = effectReleaseTime - contactTime;
                                }
                            }
                        }
                        else
                            XDebug.LogWarning("Could not create fx {0}.", vfxResourceName);
                    }

                    using (Presentation.Build( context.sgame, "ActivateWithFx2 - " + ability.Data.name))
                    {
                        // The effect is applied inside its own nested presentation, after time has
                        // been advanced to the visual's contact point.
                        relativeEffect.Activate0(ref context, ability, effectIndex);
                    }
                }

                if(context.sgame.IsPresentation && PresentationQueue.IsInstantiated)
                {
                    Presentation newLastPresentation = PresentationQueue.Instance.Current;
                    if(newLastPresentation != null && newLastPresentation.IsActive)
                    {
                        newLastPresentation.IncrementCurrentTime(maxEffectReleaseTime);
                    }
                }

                // Return result is critical for how irb.Activate handle EffectInvocationResults.
                return new ActivationResult(ActivationResultType.Success);
            }

            // not presentation
            var activationResult = relativeEffect.Activate0(ref context, ability, effectIndex);
            // Only preview runs get the extra visuals; normal simulation returns the result
            // untouched.
            if (context.sgame.IsPreview)
                handlePreview(activationResult, ref context, ability, effectIndex);
            return activationResult;
        }

        /// <summary>
        /// A warded result in preview adds a warded-block visual keyed by the target's id, so
        /// repeated previews reuse one keyed entry instead of stacking.
        /// </summary>
        private static void handlePreview(ActivationResult activationResult, ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            if ((activationResult.Type & ActivationResultType.Warded) != 0 
                && context.STarget != null)
            {
                IEntity ientity = GameController.Instance.GetEntity(context.STarget);
                Entity entity = ientity as Entity;
                if (ientity != null)
                    GameController.Instance.AddKeyedPersistentFx($"$preview_({ientity.Iid})_WardedBlock", GameDatabase.Instance.prefabs.WardedBlockFx, entity);
            }
        }

        /// <summary>
        /// Spawns one visual per target that has a real type and reports the largest contact and
        /// release times among them. Each visual is started at its contact time on the target's Fx
        /// channel. If no target qualifies, a single source-only visual is spawned instead.
        /// </summary>
        private static void PerformFx(SActivationContext context, SCardAbility ability, int effectIndex, bool secondaryEffect, FxRoot fxPrefab, out float contactTime, out float releaseTime)
        {
            contactTime = 0f;
            releaseTime = 0f;

            if (!context.sgame.IsPresentation)
            {
                return;
            }

            var effectData = ability.Data.effects[effectIndex];
            var vfxResourceName = secondaryEffect ? effectData.secondaryEffectVfx : effectData.effectVfx;

            if (string.IsNullOrEmpty(vfxResourceName))
            {
                return;
            }

            var intensity = 0;
            // The CastingChoice value becomes the visual's intensity; it stays 0 when the context
            // holds no such value.
            context.TryGetValue("CastingChoice", out intensity);

            var presentation = PresentationQueue.Instance.Current;
            var validTargetCount = 0;

            bool blockSourceEntity = false;
            
            // The prefab decides whether visuals go to the targets as they were before redirection
            // or to the current ones.
            var targets = fxPrefab.UseOriginalTargets ? context.GetOriginalTargets() : context.GetTargets();
            if (XDebug.Verify(targets != null))
            {
                foreach (var target in targets)
                {
                    if (target.ActionTargetType != ActionTarget.Type.None)
                    {
                        FxRoot fxRoot = InstantiateAndPrepare(context.sactor, target, fxPrefab, intensity);
                        if (fxRoot != null)
                        {
                            var sourceIid = context.sactor.Iid;
                            var targetIid = target.Iid;

                            contactTime = Math.Max(contactTime, fxRoot.ContactTime);
                            releaseTime = Math.Max(releaseTime, fxRoot.ReleaseTime);
                            ++validTargetCount;
                            blockSourceEntity |= fxRoot.BlockSourceEntity;
                            // The ids are captured into locals so the delayed callback resolves
                            // the entities by id when it runs instead of holding them.
                            presentation.Sequence(target.Iid, PresentationChannel.Fx, 0, fxRoot.ContactTime,
                                () => ResolveAndStartFx(fxRoot, sourceIid, targetIid, vfxResourceName));
                        }
                    }
                }
            }

            // If any spawned visual asks for it, the source entity's Fx channel is blocked for the
            // longest contact time.
            if (blockSourceEntity)
            {
                PresentationQueue.Instance.Current.Block(context.sactor.Iid, PresentationChannel.Fx, 0, contactTime);
            }

            if (validTargetCount == 0)
            {
                FxRoot fxRoot = InstantiateAndPrepare(context.sactor, null, fxPrefab, intensity);
                if (fxRoot != null)
                {
                    var sourceIid = context.sactor.Iid;

                    contactTime = fxRoot.ContactTime;
                    releaseTime = fxRoot.ReleaseTime;
                    presentation.Sequence(sourceIid, PresentationChannel.Fx, 0, fxRoot.ContactTime, () => ResolveAndStartFx(fxRoot, sourceIid, IID.Invalid, vfxResourceName));
                }
            }
        }

        /// <summary>
        /// Returns null when the prefab cannot be instantiated; otherwise PrepareFx decides.
        /// </summary>
        private static FxRoot InstantiateAndPrepare(ISEntity actor, ISEntity target, FxRoot fxPrefab, int intensity)
        {
            FxRoot fxRoot = FxRoot.CreateFromPrefab(fxPrefab);
            if (fxRoot == null)
            {
                XDebug.LogWarning("Could not instantiate fx.");
                return null;
            }

            return PrepareFx(actor, target, fxRoot, intensity);
        }

        /// <summary>
        /// Fills source and target positions and intensity, then initializes the visual. On a
        /// failed initialize the component is destroyed and null is returned, so callers never get
        /// a half-built visual.
        /// </summary>
        public static FxRoot PrepareFx(ISEntity actor, ISEntity target, FxRoot fxRoot, int intensity)
        {
            if (fxRoot == null)
            {
                XDebug.LogWarning("fxRoot is null");
                return null;
            }
            
            var fxParams = new FxParams();
            InferSEntityPosition(fxParams.Source, actor);
            InferSEntityPosition(fxParams.Target, target);
            fxParams.Intensity = intensity;

            if (!fxRoot.Initialize(fxParams))
            {
                GameObject.Destroy(fxRoot);
                XDebug.LogWarning($"Failed to initialize fx {fxRoot}.");
                return null;
            }

            return fxRoot;
        }

        /// <summary>
        /// Uses the entity's own view object when one exists. Otherwise it falls back, by action
        /// target type, to the lane, the player, a modifier slot, the library or the graveyard
        /// view. A missing target leaves the fx entity unset.
        /// </summary>
        private static void InferSEntityPosition(FxEntity fxEntity, ISEntity isentity)
        {
            if (isentity == null)
                return;

            var entity = GameController.Instance.TryGetObject<Entity>(isentity.Iid);
            if (entity == null)
            {
                Player player = GameController.GetPlayer(isentity.GetPlayerIdx(GameController.Instance.SGame));
                if (!XDebug.Verify(player != null) || player.Iid == IID.Invalid)
                {
                    return;
                }

                switch (isentity.ActionTargetType)
                {
                    case ActionTarget.Type.Creature:
                    case ActionTarget.Type.LaneEnchantment:
                    case ActionTarget.Type.Lane:
                        // Lane-based fallbacks require the entity to still be in a lane and the
                        // lane index to exist on the team's view.
                        if (!XDebug.Verify(isentity.Lane >= 0, "InferSEntityPosition: entity {0} no longer in play", isentity.Desc))
                            break;

                        Team team = player.Team;
                        if (XDebug.Verify(team != null && team.Lanes.LaneList.IsValidIdx(isentity.Lane)))
                            entity = team.GetLaneByIndex(isentity.Lane);
                        break;

                    case ActionTarget.Type.Card:
                    case ActionTarget.Type.LibraryCard:
                    case ActionTarget.Type.Player:
                    case ActionTarget.Type.Path:
                    case ActionTarget.Type.Power:
                    case ActionTarget.Type.UntypedSource:
                        entity = player;
                        break;

                    case ActionTarget.Type.PlayerModifier:
                    case ActionTarget.Type.Brand:
                        int pmIndex = ((SPlayerModifier) isentity).SlotIndex;
                        entity = player.GetPlayerModifierSlot(pmIndex);
                        break;

                    case ActionTarget.Type.PlayerModifierSlot:
                        int pmsIndex = ((SPlayerModifierSlot) isentity).SlotIndex;
                        entity = player.GetPlayerModifierSlot(pmsIndex);
                        break;

                    case ActionTarget.Type.Library:
                        entity = player.Library;
                        break;

                    case ActionTarget.Type.Graveyard:
                        entity = player.Graveyard;
                        break;
                    
                    default:
                        XDebug.LogError("Unhandled action target type {0}.", isentity.ActionTargetType);
                        break;
                }
            }

            // The fx entity is assigned only when the resolved view has a valid id.
            if (entity != null && entity.IEntity.Iid != IID.Invalid)
            {
                fxEntity.Entity = entity;
            }
        }

        /// <summary>
        /// Called from the presentation sequence at contact time. The visual starts only if its
        /// source and target ids still resolve then.
        /// </summary>
        public static void ResolveAndStartFx(FxRoot fxRoot, BrisaTec.IID sourceIid, BrisaTec.IID targetIid, string fxResourceName)
        {
            if (ResolveSourceAndTarget(fxRoot.FxParams, sourceIid, targetIid, fxResourceName))
            {
                fxRoot.StartFx();
            }
        }

        /// <summary>
        /// An invalid id leaves that side of the parameters as it was, so a source-only visual
        /// resolves just its source.
        /// </summary>
        private static bool ResolveSourceAndTarget(FxParams fxParams, BrisaTec.IID sourceIid, BrisaTec.IID targetIid, string fxResourceName)
        {
            if (!XDebug.Verify(fxParams != null))
                return false;

            if (sourceIid != BrisaTec.IID.Invalid)
            {
                fxParams.Source.Entity = GameController.Instance.TryGetObject<Entity>(sourceIid);
                if (fxParams.Source == null)
                {
                    XDebug.LogWarning("ResloveSourceAndTarget: Can't find source {0} for vfx {1}.", sourceIid, fxResourceName);
                    return false;
                }
            }

            if (targetIid != BrisaTec.IID.Invalid)
            {
                fxParams.Target.Entity = GameController.Instance.TryGetObject<Entity>(targetIid);
                if (fxParams.Target == null)
                {
                    XDebug.LogWarning("ResloveSourceAndTarget: Can't find target {0} for vfx {1}.", targetIid, fxResourceName);
                    return false;
                }
            }            

            return true;
        }

        // Deduces the target of the ability from its target flags alone
        public bool GetInferredTarget(SGame sgame, ISEntity activator, SPlayer player, out ActionTarget target)
        {
            // Returns true with ActionTarget.None when the ability targets nothing, and false when
            // the flags are too broad to pick a single target.
            target = ActionTarget.None;
            if (!XDebug.Verify(sgame != null && activator != null && player != null))
                return false;

            if (Data.targetFlags == TargetFlagPreset.None)
                return true;

            // Owner-player flags, or friendly-player flags when the game has a single enemy, point
            // at the given player. The matching opponent flags below point at the opposite player.
            if (Data.targetFlags.TargetsEffectController
                        || Data.targetFlags == new TargetFlagSet(new[] { TargetFlag.Owner, TargetFlag.Player })
                        || (sgame.SinglularEnemy && Data.targetFlags == (TargetFlagPreset.Friendly | TargetFlag.Player))) // for singular, Player == Enemy
            {
                target = player.BuildActionTarget();
                return true;
            }

            if ((Data.targetFlags.TargetsOpposingPlayer)
                        || Data.targetFlags == new TargetFlagSet(new[] { TargetFlag.Opponent, TargetFlag.Player })
                        || (GameController.Instance.SGame.SinglularEnemy && Data.targetFlags == (TargetFlagPreset.Enemy | TargetFlag.Player)))   // for singular, Player == Enemy
            {
                SPlayer opposingPlayer = sgame.GetOppositePlayer(player.Index);
                if (!XDebug.Verify(opposingPlayer != null))
                    return false;
                target = opposingPlayer.BuildActionTarget();
                return true;
            }

            if (Data.targetFlags.TargetsActivator)
            {
                target = activator.BuildActionTarget();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks only at the relation bits: owner-only, or friendly with a single enemy, gives the
        /// player's own index; opponent-only, or enemy with a single enemy, gives the opposite
        /// index. Anything broader returns -1.
        /// </summary>
        public int GetDeducedTargetPlayer(SGame sgame, ISEntity activator, SPlayer splayer)
        {
            if (!XDebug.Verify(sgame != null && activator != null && splayer != null))
                return -1;
            TargetFlagSet targetFlags = Data.targetFlags & TargetFlagPreset.AnyRelation;
            if (targetFlags == TargetFlagPreset.Owner ||
                (targetFlags == TargetFlagPreset.Friendly && sgame.SinglularEnemy))
                return splayer.Index;
            if (targetFlags == TargetFlagPreset.Opponent ||
                (targetFlags == TargetFlagPreset.Enemy && sgame.SinglularEnemy))
                return sgame.GetOppositePlayerIndex(splayer.Index);
            return -1;
        }

        /// <summary>
        /// Returns false while the deduced player's library, graveyard or all channels are blocked
        /// by the presentation queue for a card zone the ability targets. If no single player can
        /// be deduced, that zone is not checked.
        /// </summary>
        public static bool CheckActivateAbilityPresentationBlocked(SGame sgame, ISEntity activator, SPlayer splayer, SCardAbility ability)
        {
            if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary))
            {
                int playerIdx = ability.GetDeducedTargetPlayer(sgame, activator, splayer);
                if (playerIdx != -1 && PresentationQueue.Instance.IsBlocked(sgame.GetPlayer(playerIdx).Iid, PresentationChannel.Library))
                    return false;
            }

            if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard))
            {
                int playerIdx = ability.GetDeducedTargetPlayer(sgame, activator, splayer);
                if (playerIdx != -1 && PresentationQueue.Instance.IsBlocked(sgame.GetPlayer(playerIdx).Iid, PresentationChannel.Graveyard))
                    return false;
            }

            if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInHand))
            {
                int playerIdx = ability.GetDeducedTargetPlayer(sgame, activator, splayer);
                if (playerIdx != -1 && PresentationQueue.Instance.IsBlocked(sgame.GetPlayer(playerIdx).Iid, PresentationChannel.All))
                    return false;
            }

            return true;
        }
        
        
        ////////////////////////////////////////////////////////////////////////////////////////
        // Editor/Development Debug code
        private static int fieldCount = Extensions.GetFieldCount(typeof(SCardAbility));

        /// <summary>
        /// With the Conditional attributes, calls to these empty methods are removed at compile
        /// time unless UNITY_EDITOR or DEVELOPMENT_BUILD is defined, so their arguments are not
        /// even evaluated in other builds.
        /// </summary>
        [Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
        public static void DebugAbility(params object[] unused) { }

        [Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
        public static void DebugAbilitySkip(params object[] unused) { }
    }
}
