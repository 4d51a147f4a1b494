/*
 * Defines the data model for card abilities and a singleton database that loads it.
 * CardAbilityDatabase.LoadFromResource deserializes every CardAbilityData keyed by GUID. Its
 * PostProcess then builds a name index, drops records with no usable effects, runs each record's
 * own PostProcess, looks up the named built-in abilities, registers keyword abilities in
 * keywordOrder and computes a CRC checksum. Each CardAbilityData.PostProcess resolves its effect
 * slots to CardEffect objects, links secondary abilities through the database, and derives
 * ability-level flags, ranges and granted abilities from the per-effect data. SCardAbilityCost
 * compares by content, so the database's costmap can hand out one shared instance for all equal
 * costs.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
/// <summary>
/// A set of costs for activating an ability, made of boolean requirements, per-mana amounts in
/// costMana, counts, and a bitmask of mana types in costGemsRemaining; equality and hashing are by
/// content so instances can serve as dictionary keys in CardAbilityDatabase.costmap.
/// </summary>
[Serializable]
public class SCardAbilityCost : IEquatable<SCardAbilityCost>
{
    [OmitIfDefault] public bool costAction;
    [OmitIfDefault] public bool costEnergyAction;
    [OmitIfDefault] public bool costSacrificeSelf;
    [OmitIfDefault] public bool costManaRemaining;
    public int[] costMana;
    [OmitIfDefault] public int costDiscardCards;
    [OmitIfDefault] public int costSacrificeGem;
    [OmitIfDefault] public int costSacrificeCreature;
    [OmitIfDefault] public int costCreatureLife;
    [OmitIfDefault] public int costPlayerLife;
    [OmitIfDefault] public int costEnergy;
    [OmitIfDefault] public byte costGemsRemaining;

    public uint Checksum(uint crc, ChecksumFlags checksumFlags) { return crc; }
    public uint Print(System.Text.StringBuilder strb, uint crc, ChecksumFlags checksumFlags) { return crc; }

    public bool HasCost {
        // Any non-null costMana counts as a cost, even an empty array or one holding only zeros;
        // the integer counts only count when above zero, so a negative value is treated like no
        // cost.
        get { return costAction || costEnergyAction || costSacrificeSelf || costManaRemaining || costMana != null ||
            costDiscardCards > 0 || costSacrificeGem > 0 || costSacrificeCreature > 0 || costPlayerLife > 0 ||  costCreatureLife > 0 ||  costEnergy > 0 || costGemsRemaining > 0; }
    }

    public bool CostGemsRemaining(ManaType manaType)
    {
        // costGemsRemaining holds one bit per ManaType, indexed by the enum's integer value; for a
        // manaType whose value is 2 the mask is 1 << 2 = 4, so the result is true only when that
        // bit is set.
        return (costGemsRemaining & (byte)(1 << (int)manaType )) != 0;
    }

    public override int GetHashCode()
    {
        // Hashes only a subset of what Equals compares: costManaRemaining and costGemsRemaining
        // are left out. Equal costs therefore still hash equal, and costs that differ only in
        // those two fields share a hash and are told apart by Equals.
        var hashCode = 0;
        hashCode = Algorithm.HashCombine( hashCode, costAction ? 0 : 1 );
        hashCode = Algorithm.HashCombine( hashCode, costEnergyAction ? 0 : 1 );
        hashCode = Algorithm.HashCombine( hashCode, costSacrificeSelf ? 0 : 1 );

        // A null costMana and an empty one both add nothing here, matching Equals, which treats
        // both as a count of zero.
        if (costMana != null)
        {
            foreach (var cost in costMana)
            {
                hashCode = Algorithm.HashCombine(hashCode, cost);
            }
        }

        hashCode = Algorithm.HashCombine( hashCode, costDiscardCards );
        hashCode = Algorithm.HashCombine( hashCode, costSacrificeGem );
        hashCode = Algorithm.HashCombine( hashCode, costSacrificeCreature );
        hashCode = Algorithm.HashCombine( hashCode, costCreatureLife );
        hashCode = Algorithm.HashCombine( hashCode, costPlayerLife );
        hashCode = Algorithm.HashCombine( hashCode, costEnergy );
        return hashCode;
    }

    public bool Equals(SCardAbilityCost other)
    {
        if (other == null)
            return false;
        if (ReferenceEquals(this, other))
            return true;

        // The array check runs only when at least one side has an array. Lengths are taken as 0
        // for null, so null and an empty array compare equal, while {2} and {2, 0} differ by
        // length.
        if (costMana != null || other.costMana != null)
        {
            var count = costMana != null ? costMana.Length : 0;
            var otherCount = other.costMana != null ? other.costMana.Length : 0;
            if (count != otherCount)
                return false;

            for (var i = 0; i < count; i++)
            {
                // Safe to index both arrays here: equal counts above zero mean neither array is
                // null.
                if (costMana[i] != other.costMana[i])
                    return false;
            }
        }

        if (costAction != other.costAction || costEnergyAction != other.costEnergyAction
        || costSacrificeSelf != other.costSacrificeSelf || costManaRemaining != other.costManaRemaining
        || costDiscardCards != other.costDiscardCards || costSacrificeGem != other.costSacrificeGem
        || costSacrificeCreature != other.costSacrificeCreature
        || costCreatureLife != other.costCreatureLife || costPlayerLife != other.costPlayerLife || costEnergy != other.costEnergy ||
        costGemsRemaining != other.costGemsRemaining )
        {
            return false;
        }

        return true;
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;
        // Anything that is not an SCardAbilityCost, including a subclass-unrelated type, is
        // unequal; otherwise the typed overload decides.
        var other = obj as SCardAbilityCost;
        if (other == null)
            return false;
        return Equals(other);
    }
}

/// <summary>
/// Static definition of one ability, loaded from JSON. Besides display and tooltip text it holds
/// the trigger, condition and targeting rules, and up to EffectCount effect slots. PostProcess must
/// run once after loading, before use, to fill the derived fields effectFlags,
/// suppressedEffectFlags, the resolved CardEffect references, the AbilitySource* flags and
/// grantedAbilities.
/// </summary>
[Serializable]
// ReSharper disable once InconsistentNaming
[System.Diagnostics.DebuggerDisplay("{name}")]
public class CardAbilityData
{
    public GUID guid;
    [OmitIfDefault] public string description = "";
    [OmitIfDefault] public string EditorDescriptionOverride = "";
    [OmitIfDefault] public string tooltip = "";
    [OmitIfDefault] public string ModifierDesc = "";
    [OmitIfDefault] public string actionIcon = "";
    [OmitIfDefault] public string iconName = "";
    public string name;

    public IEval<long> alternativeDescriptionEval;
    public IEval[] descriptionValueEvals;
    [OmitIfDefault] public int keywordOrder;
    public TooltipAdditionGuid[] tooltipAdditionGuids;

    public struct TooltipAdditionGuid
    {
        public GUID Guid;
        public string[] Values;
    }

    [OmitIfDefault] public HistoryFormat HistoryFormat;
    [OmitIfDefault] public GUID ModifierCombineWith;
    [OmitIfDefault] public bool TargetingLine;
    [OmitIfDefault] public bool tooltipOnlyIcon;
    public IEval<GUID> AlternateTokenFraming;

    /// <summary>
    /// Fixed size of the effects array; unused slots stay null, and every loop over effects skips
    /// them.
    /// </summary>
    public const int EffectCount = 5;
    public const int RangeUnlimited = -1;

    [Flags]
    public enum Flags
    {
        None                                  = 0,
        StacksWithSelf                        = 1 << 0,
        Nonstacking                           = 1 << 1,
        NonstackingIfSameSource               = 1 << 2,
        StackExtendExpiry                     = 1 << 3,
        AbilitySource                         = 1 << 4,
        AbilitySourceRanged                   = 1 << 5,
        AbilitySourceUnoccupied               = 1 << 6,
        AbilityValuesIsCardGuid               = 1 << 7,
        AbilityValuesAreStringKey             = 1 << 8,
        Unsilenceable                         = 1 << 9,
        DisallowSacrificeOnSap                = 1 << 10,
        RemoveOnActivate                      = 1 << 11,
        DisableOnActivate                     = 1 << 12,
        TargetsMinValue0                      = 1 << 13,
        TargetsMaxValue0                      = 1 << 14,
        BanishAfterUse                        = 1 << 15,
        TriggersFromGraveyard                 = 1 << 16,
        TriggersFromHand                      = 1 << 17,
        PlayerModifierSummon                  = 1 << 18,
        OncePerTurn                           = 1 << 19,
        HideIfFailedConditionEval             = 1 << 20,
        AbilitySourceRangedOwner              = 1 << 21,
        AbilitySourceRangedExcludeSelf        = 1 << 22,
        TriggeredActivation                   = 1 << 23,
        CanDeclineActivation                  = 1 << 24,
        HideFromPreview                       = 1 << 25,
        ExecuteImmediately                    = 1 << 26,
        IsAwaken                              = 1 << 27,
        DoesntBreakStealth                    = 1 << 28,
        CheckAbilityPresentOnActivate         = 1 << 29,
        IsConditionEvalAffectedByChangeController = 1 << 31,
    }

    [OmitIfDefault] public Flags abilityFlags;
    [OmitIfDefault] public CardEffectFlagSet effectFlags;
    [OmitIfDefault] public CardEffectFlagSet suppressedEffectFlags;
    /// <summary>
    /// The shorthand properties below each test a single bit of abilityFlags. Several of those bits
    /// can be set by PostProcess as well as by the loaded data.
    /// </summary>
    public bool OncePerTurn => (abilityFlags & Flags.OncePerTurn) != 0;
    public bool HideIfFailedConditionEval => (abilityFlags & Flags.HideIfFailedConditionEval) != 0;
    public bool DisableOnActivate => (abilityFlags & Flags.DisableOnActivate) != 0;
    public bool DoesntBreakStealth => (abilityFlags & Flags.DoesntBreakStealth) != 0;
    public bool IsConditionEvalAffectedByChangeController => (abilityFlags & Flags.IsConditionEvalAffectedByChangeController) != 0;
    public bool HasTriggeredActivation => (abilityFlags & Flags.TriggeredActivation) != 0;
    public bool CanDeclineActivation => (abilityFlags & Flags.CanDeclineActivation) != 0;
    public bool IsValuesCardGuid => (abilityFlags & Flags.AbilityValuesIsCardGuid) != 0;
    public bool IsValuesStringKey => (abilityFlags & Flags.AbilityValuesAreStringKey) != 0;
    public bool IsSourceAbility => (abilityFlags & Flags.AbilitySource) != 0;

    public HashSet<string> abilityTags;

    [OmitIfDefault] public TriggerSet triggerFlags;
    public IEval<long> conditionEval;
    public IEval<long> activationConditionEval;
    public IEval<long> triggerConditionEval;

    [OmitIfDefault] public TriggerSet globalTriggerFlags;
    public IEval<long> globalTriggerConditionEval;

    [OmitIfDefault] public TargetFlagSet targetFlags;
    public IEval<long> TargetsMin;
    public IEval<long> TargetsMax;
    [OmitIfDefault] public int TargetMinRange;
    /// <summary>
    /// Defaults to -1, the value of RangeUnlimited, while the min range defaults to 0.
    /// </summary>
    [OmitIfDefault] public int TargetMaxRange = -1;
    [OmitIfDefault] public int GlobalMinRange;

    public HashSet<string> targetTriggerTags;
    // the globalTargetFlags are the flags used in filtering from a large set of candidate targets/items.
    //  they are not necessarily distinct from targetFlags used to evaluate a valid target specifically.

    [OmitIfDefault] public TargetFlagSet globalTargetFlags = TargetFlagPreset.None;
    /// <summary>
    /// Starts at -1. PostProcess may overwrite it with a granted ability's range only while it is
    /// still zero or below.
    /// </summary>
    [OmitIfDefault] public int GlobalMaxRange = -1;

    public IEval<long> PersistWhileEval;
    /// <summary>
    /// Stays null until PostProcess finds a granted secondary ability, so readers must allow for a
    /// null set.
    /// </summary>
    public HashSet<GUID> grantedAbilities;
    [OmitIfDefault] public GUID CardTooltipGuid;
    [OmitIfDefault] public AiStyle aiStyle;
    [OmitIfDefault] public float AiQuant;

    [OmitIfDefault] public GUID EquivGuid;
    [OmitIfDefault] public bool GlossaryEntry;
    [OmitIfDefault] public string PersistentFx = "";
    [OmitIfDefault] public string HoverFx = "";
    [OmitIfDefault] public string ConditionEvalFxAdd = "";
    [OmitIfDefault] public string ConditionEvalFxRemove = "";
    [OmitIfDefault] public string WheelTitle = "";
    [OmitIfDefault] public float TriggeredTargetingDelay;

    public List<CastingChoice> ActivationChoices;

    [OmitIfDefault] public AbilityCascadeType effectCascadeType;
    /// <summary>
    /// Always EffectCount slots long after construction; index 0 is the primary effect, which
    /// CardAbilityDatabase.PostProcess requires to be present.
    /// </summary>
    public EffectData[] effects = new EffectData[ EffectCount ];

    /// <summary>
    /// One constant-1 evaluator shared by every ability whose TargetsMin or TargetsMax was not
    /// supplied.
    /// </summary>
    private static IEval<long> evalOne = new EvalConstant<long>(1);

    public enum AiStyle
    {
        Default,
        Offensive,
        Defensive,
        HacksOnly,
        OffHealBodies,
        DefHealBodies,
        OffHealMana,
        DefHealManaVit,
    }

    /// <summary>
    /// One effect slot of an ability: a primary effect with its own targeting, plus an optional
    /// secondary effect, secondary ability, cost and evaluators. Effect, SecondaryEffect and
    /// SecondaryAbility are filled by CardAbilityData.PostProcess from the type and GUID fields.
    /// </summary>
    public class EffectData
    {
        public CardEffect.Type effectType;
        [OmitIfDefault] public int effectValue;
        [OmitIfDefault] public TargetFlagSet effectTargetFlags;
        [OmitIfDefault] public int EffectTargetMinRange;
        [OmitIfDefault] public int EffectTargetMaxRange = -1;
        [OmitIfDefault] public string effectVfx = "";
        public HashSet<string> effectTargetTags;

        public CardEffect Effect { get; set; }

        [OmitIfDefault] public CardEffect.Type secondaryEffectType;
        [OmitIfDefault] public int SecondaryTargetMinRange;
        /// <summary>
        /// Unlike EffectTargetMaxRange this has no initializer, so it defaults to 0. PostProcess
        /// treats 0 as a real range, and only a negative value skips its ranged handling.
        /// </summary>
        [OmitIfDefault] public int SecondaryTargetMaxRange;
        [OmitIfDefault] public TargetFlagSet secondaryTargetFlags = TargetFlagPreset.None;
        [OmitIfDefault] public string secondaryEffectVfx = "";
        [OmitIfDefault] public string secondaryEffectVfx2 = "";
        [OmitIfDefault] public GUID secondaryAbility;
        [OmitIfDefault] public SCardAbility.Flags secondaryAbilityFlags;
        [OmitIfDefault] public SCardAbilityCost secondaryCost;
        public HashSet<string> secondaryEffectTargetTags;
        public IEval<long> SecondaryConditionEval;
        public IEval EvalSideEffect;

        public IEval<long> ConditionEval = null;
        public IEval<long> OnActivateSuccessEval = null;

        public IEval<long> SecondaryPersistWhileEval = null;
        public CardEffect SecondaryEffect { get; set; }
        public CardAbilityData SecondaryAbility { get; set; }

        public bool EvaluateConditionEval(ref SActivationContext context)
        {
            // A missing ConditionEval counts as passing, through the shared static helper.
            return CardAbilityData.EvaluateConditionEval(ConditionEval, ref context );
        }

        public bool TryEvaluateSideEffect(ref SActivationContext context)
        {
            // The evaluation result is discarded; the return value only says whether a side effect
            // existed and was run.
            if (EvalSideEffect != null)
            {
                EvalSideEffect.EvaluateUntyped(ref context);
                return true;
            }
            return false;
        }

        [OmitIfDefault] public AbilityValue[] Values = null;
        public IEval<long> ExtraValueEval;
        public IEval<long> RepeatEval;
    }

    public CardAbilityData()
    {
        // Gives every new instance five empty slots, the same as the field initializer.
        effects = new EffectData[ EffectCount ];
    }

    public bool IsTriggered( Trigger trigger )
    {
        // Trigger.Last marks the end of the valid range; it is also what GetGlobalRelationTrigger
        // returns for an unknown relation, so that case fails this check and returns false.
        if ( !BrisaTec.XDebug.Verify((trigger < Trigger.Last) ) )
        {
            return false;
        }
        return triggerFlags.HasTrigger(trigger);
    }
    public bool IsAwaken => (abilityFlags & Flags.IsAwaken) != 0;

    public bool IsTriggered( TriggerSet triggers )
    {
       // Global trigger sets are matched against globalTriggerFlags and all others against
       // triggerFlags. Each branch returns false only when its own test rejects the set, so an
       // ability is considered triggered by default.
       if (triggers.IsGlobal)
       {
           if (globalTriggerFlags.NoMatch(triggers))
               return false;
       }
       else
       {
           if (!triggers.HasAny(triggerFlags))
           {
              return false;
           }
       }

       return true;
    }

    public static Trigger GetGlobalRelationTrigger(Relation relation)
    {
        switch (relation)
        {
            case Relation.Owner: return Trigger.OwnerGlobal;
            case Relation.Ally: return Trigger.AllyGlobal;
            case Relation.Opponent: return Trigger.OpponentGlobal;
            case Relation.OpponentAlly: return Trigger.OpponentAllyGlobal;
            // Trigger.Last serves as a no-match value for relations without a global trigger;
            // IsTriggered(Trigger) rejects it.
            default: return Trigger.Last;
        }
    }

    public static bool EvaluateConditionEval(IEval<long> conditionEval, ref SActivationContext context)
    {
        // A null condition is treated as always true; otherwise any nonzero result counts as
        // passing.
        return conditionEval == null || conditionEval.Evaluate(ref context) != 0;
    }

    public static bool IsPersistentSourcedGrantedAbility(EffectData effect)
    {
        // True only for a persistent-source effect whose granted ability expires when the source
        // leaves; PostProcess uses this to decide whether range handling applies.
        return CardEffect.IsPersistentSourceEffect(effect) && (effect.secondaryAbilityFlags & SCardAbility.Flags.ExpiresWhenSourceLeaves) != 0;
    }

    private void addGrantedAbility(GUID guid)
    {
        // GUID.Invalid is ignored, so effects without a secondary ability never add an entry. The
        // set is created on first use, and being a set it ignores the same GUID added by several
        // branches.
        if (guid != GUID.Invalid)
        {
            XHashSet.GetOrCreate(ref grantedAbilities).Add(guid);
        }
    }

    /// <summary>
    /// Called by CardAbilityDatabase.PostProcess once all abilities are loaded, because secondary
    /// abilities and costs are resolved through that database. The secondary ability looked up here
    /// may not have had its own PostProcess yet, since dictionary enumeration order is unspecified.
    /// </summary>
    public void PostProcess( CardAbilityDatabase cardAbilityDb )
    {
        if (TargetsMin == null)
        {
            TargetsMin = evalOne;
        }

        if (TargetsMax == null)
        {
            TargetsMax = evalOne;
        }

        {
            // Both derived flag sets are reset before being OR-ed together from the effects, so
            // they reflect only the current effects instead of adding to earlier values.
            effectFlags = CardEffectFlagSet.None;
            suppressedEffectFlags = CardEffectFlagSet.None;

            for ( int i = 0; i < effects.Length; i++ )
            {
                if ( effects[ i ] != null )
                {
                    effects[ i ].Effect = TryGetCardEffect( effects[ i ].effectType );
                    effects[ i ].SecondaryEffect = TryGetCardEffect( effects[ i ].secondaryEffectType );

                    effectFlags |= effects[i].Effect.Flags;

                    if (effects[i].secondaryCost != null)
                    {
                        // Replaces the cost with the database's shared instance for an equal cost,
                        // or registers this one, so equal costs across abilities end up as one
                        // object.
                        effects[ i ].secondaryCost = cardAbilityDb.MapAbilityCost(effects[ i ].secondaryCost, addIfNotFound: true);
                    }

                    effects[ i ].effectTargetFlags.PostProcess();

                    // A SuppressEffect names the effect to suppress through its secondary type.
                    // Its flags are collected only when that secondary effect resolved and has
                    // flags, otherwise XDebug.Verify fails and nothing is added.
                    if (effects[i].effectType == CardEffect.Type.SuppressEffect)
                    {
                        if (XDebug.Verify(effects[i].SecondaryEffect != null && effects[i].SecondaryEffect.Flags != CardEffectFlagSet.None))
                        {
                            suppressedEffectFlags |= effects[i].SecondaryEffect.Flags;
                        }
                    }

                    if ( effects[ i ].secondaryAbility != GUID.Invalid )
                    {
                        CardAbilityData ability = cardAbilityDb.GetCardAbilityData(effects[i].secondaryAbility);

                        if ( XDebug.Verify( ability != null, "Invalid secondary ability in CardAbilityDb for ability [{0}]", name ) )
                        {
                            effects[i].SecondaryAbility = ability;
                            effects[ i ].secondaryTargetFlags.PostProcess();
                        }
                    }

                    // Each of these three secondary flags marks the whole ability as an ability
                    // source and records the granted secondary ability;
                    // ExpiresWhenSourceUnoccupied also adds AbilitySourceUnoccupied.
                    if ((effects[i].secondaryAbilityFlags & SCardAbility.Flags.AbilitySource) != 0)
                    {
                        abilityFlags |= Flags.AbilitySource;
                        addGrantedAbility(effects[i].secondaryAbility);
                    }

                    if ((effects[i].secondaryAbilityFlags & SCardAbility.Flags.ExpiresWhenSourceLeaves) != 0)
                    {
                        abilityFlags |= Flags.AbilitySource;
                        addGrantedAbility(effects[i].secondaryAbility);
                    }

                    if ((effects[i].secondaryAbilityFlags & SCardAbility.Flags.ExpiresWhenSourceUnoccupied) != 0)
                    {
                        abilityFlags |= Flags.AbilitySource | Flags.AbilitySourceUnoccupied;
                        addGrantedAbility(effects[i].secondaryAbility);
                    }

                    if (IsPersistentSourcedGrantedAbility(effects[i]))
                    {
                        // Owner-only targeting with a nonzero range takes the ranged-owner path;
                        // the self-exclusion flag is added when the secondary targets cannot
                        // include the source itself.
                        if ((effects[i].SecondaryTargetMaxRange != 0) &&
                            (effects[i].secondaryTargetFlags.CanTargetRelation(Relation.Owner) &&
                            !effects[i].secondaryTargetFlags.CanTargetRelation(Relation.Ally)))
                        {
                            effects[i].secondaryAbilityFlags |= SCardAbility.Flags.ExpiresWhenSourceOutOfRange;
                            abilityFlags |= Flags.AbilitySourceRanged | Flags.AbilitySourceRangedOwner;
                            addGrantedAbility(effects[i].secondaryAbility);

                            if (!effects[i].secondaryTargetFlags.CanTargetSelf)
                            {
                                abilityFlags |= Flags.AbilitySourceRangedExcludeSelf;
                            }

                            // Both ranged branches add AddRangedAbilities to the global triggers.
                            globalTriggerFlags |= Trigger.AddRangedAbilities;
                        }
                        else if ((effects[i].SecondaryTargetMaxRange >= 0))
                        {
                            // Only a min range of 0 is supported on this path; a nonzero min is
                            // reported but still copied into GlobalMinRange below.
                            XDebug.Verify(effects[i].SecondaryTargetMinRange == 0,
                                "Unhandled min range for ability:{0} effect:{1}",
                                name, i);

                            effects[i].secondaryAbilityFlags |= SCardAbility.Flags.ExpiresWhenSourceOutOfRange;
                            abilityFlags |= Flags.AbilitySourceRanged;
                            addGrantedAbility(effects[i].secondaryAbility);

                            if (GlobalMaxRange <= 0)
                            {
                                GlobalMaxRange = effects[i].SecondaryTargetMaxRange;
                            }

                            if (GlobalMinRange == 0)
                            {
                                GlobalMinRange = effects[i].SecondaryTargetMinRange;
                            }

                            globalTriggerFlags |= Trigger.AddRangedAbilities;
                        }
                    }
                }
            }
        }
    }

    CardEffect TryGetCardEffect(CardEffect.Type type)
    {
        // A zero type means no effect and yields null without a lookup; PostProcess calls this for
        // both the primary and the secondary type of each slot.
        if (type == 0)
        {
            return null;
        }

        return CardEffect.GetFromType(type);
    }

    /// <summary>
    /// Needs more than one choice; a list with a single choice gives false, the same as a null
    /// list.
    /// </summary>
    public bool HasActivationChoices { get { return ActivationChoices != null && ActivationChoices.Count > 1; } }

    public override string ToString()
    {
        return $"CardAbilityData({name}[{guid}])";
    }

    /// <summary>
    /// Returns the first non-null slot whose resolved Effect is a TCardEffect, and its index. If
    /// none matches, the result is null and effectIndex stays 0, which the Verify reports; callers
    /// should check for null rather than trust index 0.
    /// </summary>
    public TCardEffect FindEffectAndIndex<TCardEffect>(out int effectIndex) where TCardEffect : CardEffect
    {
        TCardEffect ret = default;
        effectIndex = 0;
        for (int i = 0; i < effects.Length; i++)
        {
            if (effects[i] == null)
            {
                continue;
            }

            ret = effects[i].Effect as TCardEffect;
            if (ret != null)
            {
                effectIndex = i;
                break;
            }
        }

        XDebug.Verify(effectIndex >= 0 && ret != null);
        return ret;
    }
}

/// <summary>
/// Singleton store of all CardAbilityData, indexed by GUID (deserialized) and by name (rebuilt in
/// PostProcess). It also keeps costmap, which interns equal SCardAbilityCost values, and properties
/// holding the built-in abilities that are looked up by fixed names.
/// </summary>
public class CardAbilityDatabase : MTSingleton<CardAbilityDatabase>, ISingleton
{
    [OmitFromChecksum] const string filename = "CardAbilityDb";

	public Dictionary< GUID, CardAbilityData > byguid = new Dictionary<GUID, CardAbilityData>();
    /// <summary>
    /// Not deserialized; PostProcess rebuilds it from byguid, so it is null until PostProcess has
    /// run.
    /// </summary>
    [NonSerialized]
    public Dictionary< string, CardAbilityData > byname;
    [NonSerialized]
	public Dictionary< SCardAbilityCost, SCardAbilityCost > costmap = new Dictionary< SCardAbilityCost, SCardAbilityCost >();

    [NonSerialized]
    [OmitFromChecksum]
    public uint checksum;

    public CardAbilityData AttackHealthModifier { get; private set; }
    public CardAbilityData BlightModifier { get; private set; }
    public CardAbilityData SapModifier { get; private set; }
    public CardAbilityData Energy { get; private set; }
    public CardAbilityData Awaken { get; private set; }
    public CardAbilityData Demise { get; private set; }
    public CardAbilityData DefyDeathActivate { get; private set; }
    public CardAbilityData TransformationMemento { get; private set; }
    public CardAbilityData Depletion { get; private set; }

    [OmitFromChecksum] private const string AwakenAbilityName = "Awaken";

    public ISingleton Init() { return LoadFromResource(); }

    public static CardAbilityDatabase LoadFromResource()
    {
        // Loads and deserializes the JSON resource named by filename. The instance is registered
        // as pending, then post-processed, then handed to UserSettings.Init, in that order.
        CardAbilityDatabase instance = Json.FromJsonResouceFile< CardAbilityDatabase >( filename, true, Json.OptionFlags.PerformVersioning );
        setPendingInstance( instance );
        instance.PostProcess();
        UserSettings.Init( instance );
        return instance;
    }

	public CardAbilityData GetCardAbilityData( BrisaTec.GUID guid )
	{
		CardAbilityData ret;
		// Returns null and logs an error with the GUID's value for an unknown GUID, so callers
		// must handle null.
		if( byguid.TryGetValue( guid, out ret ) )
		{
			return ret;
		}

        XDebug.LogError("CardAbilityDatabase: GUID[{0:X}] not found.", guid.value);
		return null;
	}

    /// <summary>
    /// Runs once after deserialization. Each ability must post-process before the named built-ins
    /// are looked up, and the keyword list is rebuilt from scratch, so repeated runs do not leave
    /// stale keywords.
    /// </summary>
    void PostProcess()
    {
        List<GUID> unfound = new List<GUID>();
        List< CardAbilityData > keywords = new List< CardAbilityData >();

        byname = new Dictionary< string, CardAbilityData >();

        foreach( var pair in byguid )
        {
            var carddata = pair.Value;
            // Dictionary.Add throws on a duplicate key, so ability names must be unique across the
            // whole database.
            byname.Add(pair.Value.name, pair.Value);
            carddata.targetFlags.PostProcess();
            carddata.globalTargetFlags.PostProcess();
            XDebug.Verify(!carddata.globalTargetFlags.HasRedirectFlag, $"Illegal redirect flag found in global target flags for ability={carddata.name} [{carddata.guid}]");

            // Unusable records are only noted here and removed after the loop, because removing
            // entries from byguid while it is being enumerated would throw.
            if ( carddata.effects == null )
            {
                XDebug.LogWarning("CardAbility {0} (guid: {1}) missing effects.", carddata.name, carddata.guid);
                unfound.Add(pair.Key);
                continue;
            }

            if ( carddata.effects[ 0 ] == null )
            {
                XDebug.LogWarning("CardAbility {0} (guid: {1}) effects[0] missing type.", carddata.name, carddata.guid);
                unfound.Add(pair.Key);
                continue;
            } else if ( carddata.effects[ 0 ].effectType == CardEffect.Type.None)
            {
                // An empty primary type is inferred from the ability's name; if that also fails,
                // the ability is skipped without its own PostProcess and is not queued for
                // removal.
                carddata.effects[ 0 ].effectType = CardEffect.GetTypeFromName(carddata.name);

                if ( carddata.effects[ 0 ].effectType == CardEffect.Type.None )
                {
                    XDebug.LogError("Invalid CardEffect.Type for ability {0}.", carddata.name);
                    continue;
                }
            }

            carddata.PostProcess(this);

            if ( carddata.keywordOrder > 0 )
            {
                keywords.Add(carddata);
            }
        }

        // Each built-in ability is assigned and checked in one step; a missing name leaves the
        // property null and reports through Verify and GetByName's warning.
        XDebug.Verify((AttackHealthModifier = GetByName("AttackHealthModifier")) != null);
        XDebug.Verify((BlightModifier = GetByName("BlightModifier")) != null);
        XDebug.Verify((SapModifier = GetByName("HealthModifierSap")) != null);
        XDebug.Verify((Energy = GetByName("Energy")) != null);
        XDebug.Verify((Awaken = GetByName(AwakenAbilityName)) != null);
        XDebug.Verify((Demise = GetByName("Demise")) != null);
        XDebug.Verify((DefyDeathActivate = GetByName("DefyDeathPlayerActivate")) != null);
        XDebug.Verify((TransformationMemento = GetByName("TransformationMemento")) != null);
        XDebug.Verify((Depletion = GetByName("Depletion")) != null);

        foreach( var id in unfound )
        {
            byguid.Remove( id );
        }

        CardEffect.KeywordList.Clear();

        // Keywords are registered in ascending keywordOrder; only abilities with an order above
        // zero were collected, and each is keyed by its primary effect type.
        keywords.Sort( ( CardAbilityData a, CardAbilityData b ) => { return a.keywordOrder.CompareTo( b.keywordOrder ); } );

        foreach( var key in keywords )
        {
            CardEffect.RegisterKeyword(key.effects[0].effectType, key);
        }

        // The checksum is computed after all post-processing and removals, so it covers the final
        // processed data; it is then logged and passed with the database to GameDatabase.Backup.
        checksum = CRC32.AddObject(this);
        XDebug.Log("CardAbilityDatabase count: {0}   crc: {1:x}", byguid.Count, checksum);
        GameDatabase.Backup(this, filename, checksum);
    }

    public CardAbilityData GetByName( string name )
	{
        // Null or empty names return null without a warning; unknown names log a warning and
        // return null.
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        CardAbilityData carddata;
        if( !byname.TryGetValue( name, out carddata ) )
		{
            XDebug.LogWarning("CardAbilityDb name [{0}] not found.", name );
        }

        return carddata;
	}

    public SCardAbilityCost MapAbilityCost(SCardAbilityCost key, bool addIfNotFound = false)
    {

        // Null stays null. A known cost returns the existing equal instance. An unknown one is
        // returned as is, and it is stored for later calls only when addIfNotFound is true. For
        // example, two abilities with equal costs mapped with addIfNotFound both end up holding
        // the first one's object.
        if (key == null)
        {
            return null;
        }

        if (costmap.TryGetValue(key, out var cost))
        {
            return cost;
        }

        if (addIfNotFound)
        {
            costmap.Add(key, key);
        }

        return key;
    }
}
}
