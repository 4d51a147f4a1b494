/*
 * Expression nodes for card ability scripts, each evaluated against a shared SActivationContext
 * passed by ref, returning an entity, ability or long. Leaf nodes read fields of the context or
 * game directly. Property nodes first evaluate a child node (Subexpression, or A and B for the
 * two-operand nodes) with the same context, then inspect the result by its runtime type. Each node
 * also reports TriggerFlags and TargetFlags, which several property nodes copy from their child.
 * Yes/no results are encoded as 1 and 0. On a failed check most nodes return 0 or
 * NullSEntity.Instance instead of a value.
 */
using System;
using BrisaTec;
using Scripting = UnityEngine.Scripting;

namespace BrisaTec.Ccg
{
  //Evals expect the activation context to be valid already.
  //Evals must be side effect free (careful with auto-init targeting).
  //Evals are typically only used in a context with target eval
  // unless the subexpression doesn't have a target.
  //
  //Do not inner-activate in evals or
  // it would interfere with the player target selection lockdown.
  [Scripting.Preserve] internal class EvalTarget : EvalBase<ISEntity>
  {
    /// <summary>
    /// Depends on PropertyChanged, unlike the context-only lane and ability nodes below, which
    /// report TriggerSet.None.
    /// </summary>
    public override TriggerSet TriggerFlags {
      get { return new TriggerSet(Trigger.PropertyChanged); }
    }

    public override TargetFlagSet TargetFlags {
      get { return TargetFlagPreset.Any; }
    }

    /// <summary>
    /// Returns STarget exactly as stored, with no substitution of NullSEntity.Instance when it is
    /// null.
    /// </summary>
    public override ISEntity Evaluate(ref SActivationContext context) {
      //Do not inner-activate as it would interfere with the player target selection lockdown.
      return context.STarget;
    }
  }
  [Scripting.Preserve] internal class EvalOriginalTarget : EvalBase<ISEntity>
  {
    public override TriggerSet TriggerFlags {
      get { return new TriggerSet(Trigger.PropertyChanged); }
    }

    public override TargetFlagSet TargetFlags {
      get { return TargetFlagPreset.Any; }
    }

    /// <summary>
    /// Reads the target held in originalTargets rather than STarget, so the two nodes can yield
    /// different entities for the same context.
    /// </summary>
    public override ISEntity Evaluate(ref SActivationContext context) {
      //Do not inner-activate as it would interfere with the player target selection lockdown.
      return context.originalTargets.Target;
    }
  }
  [Scripting.Preserve] internal class EvalSrcLane : EvalBase<long>
  {
    public override TriggerSet TriggerFlags {
      get { return TriggerSet.None; }
    }

    public override TargetFlagSet TargetFlags {
      get { return TargetFlagPreset.None; }
    }

    /// <summary>
    /// The lane is returned unchecked, so it may fall outside a team's lanes; nodes such as
    /// EvalPropertyGetLane verify indexes before using them.
    /// </summary>
    public override long Evaluate(ref SActivationContext context) {
      return context.srcLane;
    }
  }
  [Scripting.Preserve] internal class EvalDstLane : EvalBase<long>
  {
    public override TriggerSet TriggerFlags {
      get { return TriggerSet.None; }
    }

    public override TargetFlagSet TargetFlags {
      get { return TargetFlagPreset.None; }
    }

    public override long Evaluate(ref SActivationContext context) {
      return context.dstLane;
    }
  }
  [Scripting.Preserve] internal class EvalOriginalSourceLane : EvalBase<long>
  {
    public override TriggerSet TriggerFlags {
      get { return TriggerSet.None; }
    }

    public override TargetFlagSet TargetFlags {
      get { return TargetFlagPreset.None; }
    }

    public override long Evaluate(ref SActivationContext context) {
      // Reads the originalSrcLane field, which is kept separately from srcLane.
      return context.originalSrcLane;
    }
  }
  [Scripting.Preserve] internal class EvalOriginalTargetLane : EvalBase<long>
  {
    public override TriggerSet TriggerFlags {
      get { return TriggerSet.None; }
    }

    public override TargetFlagSet TargetFlags {
      get { return TargetFlagPreset.None; }
    }

    public override long Evaluate(ref SActivationContext context) {
      // Reads originalLane, the counterpart of srcLane and dstLane kept in the context.
      return context.originalLane;
    }
  }
  [Scripting.Preserve] internal class EvalActivatingAbility : EvalBase<SCardAbility>
  {
    public override TriggerSet TriggerFlags {
      get { return TriggerSet.None; }
    }

    public override TargetFlagSet TargetFlags {
      get { return TargetFlagPreset.None; }
    }

    public override SCardAbility Evaluate(ref SActivationContext context) {
      // Returns the activating ability itself; EvalAbilitySource uses its Source to look up an
      // entity.
      return context.Ability;
    }
  }
  [Scripting.Preserve] internal class EvalAbilitySource : EvalBase<ISEntity>
  {
    public override TriggerSet TriggerFlags {
      get { return TriggerSet.None; }
    }

    public override TargetFlagSet TargetFlags {
      get { return TargetFlagPreset.None; }
    }

    public override ISEntity Evaluate(ref SActivationContext context) {
      // Resolves the ability's Source through the game's entity lookup.
      var entity = context.sgame.GetEntity(context.Ability.Source);
      // Substitutes NullSEntity.Instance when the lookup finds nothing, so callers receive a
      // non-null entity.
      return entity ?? NullSEntity.Instance;
    }
  }
  [Scripting.Preserve] internal class EvalActor : EvalBase<ISEntity>
  {
    public override TriggerSet TriggerFlags {
      get { return new TriggerSet(Trigger.PropertyChanged); }
    }

    public override TargetFlagSet TargetFlags {
      get { return TargetFlagPreset.Any; }
    }

    public override ISEntity Evaluate(ref SActivationContext context) {
      // Returns the context's sactor field directly.
      return context.sactor;
    }
  }
  [Scripting.Preserve] internal class EvalTurnNumber : EvalBase<long>
  {
    public override TriggerSet TriggerFlags {
      // Triggered at BeginPlayPhase, the point where the turn number read below is expected to
      // change.
      get { return new TriggerSet(Trigger.BeginPlayPhase); }
    }

    public override TargetFlagSet TargetFlags {
      get { return TargetFlagPreset.Any; }
    }

    public override long Evaluate(ref SActivationContext context) {
      // Returns the game's turn counter widened to long.
      return context.sgame.turn;
    }
  }
  [Scripting.Preserve] internal class EvalOccupyingCreature : EvalBase<ISEntity>
  {
    public override TriggerSet TriggerFlags {
      get { return TriggerSet.None; }
    }

    public override TargetFlagSet TargetFlags {
      get { return TargetFlagPreset.Any; }
    }

    public override ISEntity Evaluate(ref SActivationContext context) {
      // Finds the actor's team by first mapping the actor to a player index, then fetching that
      // player.
      var team = context.sgame.GetPlayer(context.sactor.GetPlayerIdx(context.sgame)).Team;
      int lane = context.sactor.Lane;
      // The range check keeps GetCreatureFromLane away from bad lanes. For example, a lane of -1,
      // or a lane of 3 on a team with 3 lanes, falls through to NullSEntity.Instance.
      if (lane >=0 && lane < team.lanes.Count)
      {
        SCreature creature = team.GetCreatureFromLane(lane);
        if (creature != null)
          return creature;
      }
      return NullSEntity.Instance;
    }
  }
  [Scripting.Preserve] internal class EvalOccupyingCreatureOfEntity : EvalUnaryBase<ISEntity, ISEntity>
  {
    public override TriggerSet TriggerFlags {
      // Depends on EnterPlay, LeavePlay and Move, the events that can change which creature stands
      // in a lane.
      get { return new TriggerSet(Trigger.EnterPlay, Trigger.LeavePlay, Trigger.Move); }
    }

    public override TargetFlagSet TargetFlags {
      // Combines every relation with the Creature flag.
      get { return TargetFlagPreset.AnyRelation | TargetFlag.Creature; }
    }

    /// <summary>
    /// The parameterless constructor passes a null subexpression and exists for serialization only.
    /// </summary>
    private EvalOccupyingCreatureOfEntity() : base(null) { /*for serialization*/ }
    public EvalOccupyingCreatureOfEntity(IEval<ISEntity> subexpression) : base(subexpression) { }

    public override ISEntity Evaluate(ref SActivationContext context) {
      // Each level below (entity, player, team, lane range, creature) is checked in turn; a
      // failure at any level ends at NullSEntity.Instance. For example, an entity in lane 2 of a
      // three-lane team yields GetCreatureFromLane(2), or the null entity if that lane is empty.
      var entity = Subexpression.Evaluate(ref context);
      if (entity != null)
      {
        var player = context.sgame.GetPlayer(entity.GetPlayerIdx(context.sgame));
        if (player != null)
        {
          var team = player.Team;
          if (team != null)
          {
            int lane = entity.Lane;
            if (lane >= 0 && lane < team.lanes.Count)
            {
              SCreature creature = team.GetCreatureFromLane(lane);
              if (creature != null)
                return creature;
            }
          }
        }
      }
      return NullSEntity.Instance;
    }
  }
  [Scripting.Preserve] internal class EvalIsAlive : EvalUnaryBase<ISEntity, long>
  {
    public override TriggerSet TriggerFlags {
      get { return TriggerSet.None; }
    }

    public override TargetFlagSet TargetFlags {
      get { return TargetFlagPreset.Any; }
    }

    private EvalIsAlive() : base(null) { /*for serialization*/ }

    public EvalIsAlive(IEval<ISEntity> subexpression) : base(subexpression) { }

    public override long Evaluate(ref SActivationContext context) {
      var entity = Subexpression.Evaluate(ref context);
      // A null entity also fails this check, since `null is SCreature` is false, so both null and
      // non-creatures give 0 before the cast.
      if (!XDebug.Verify(entity is SCreature, "Expected creature {0}", entity))
        return 0;
      var creature = (SCreature)entity;

      // Yields 1 only when the creature is not Destroyed and IsAlive is true. A destroyed creature
      // whose IsAlive is still true yields 0.
      return creature.Destroyed || !creature.IsAlive ? 0 : 1;
    }
  }
  [Scripting.Preserve] internal class EvalPropertyAttack : EvalUnaryBase<ISEntity, long>
  {
    public override TriggerSet TriggerFlags {
      get { return new TriggerSet(Trigger.PropertyChanged); }
    }

    public override TargetFlagSet TargetFlags {
      // Passes the child's target flags through unchanged.
      get { return Subexpression.TargetFlags; }
    }

    private EvalPropertyAttack() : base(null) { /*for serialization*/ }

    public EvalPropertyAttack(IEval<ISEntity> subexpression) : base(subexpression) { }

    public override long Evaluate(ref SActivationContext context) {
      var entity = Subexpression.Evaluate(ref context);
      // Non-creatures and null yield 0 after the failed Verify, so the cast below only runs on an
      // SCreature.
      if (!XDebug.Verify(entity is SCreature, "Unable to get attack of {0}", entity))
        return 0;
      var creature = (SCreature)entity;

      return creature.Attack;
    }
  }
  [Scripting.Preserve] internal class EvalPropertyMana : EvalUnaryBase<ISEntity, long>
  {
    public override TriggerSet TriggerFlags {
      get { return new TriggerSet(Trigger.PropertyChanged); }
    }

    public override TargetFlagSet TargetFlags {
      // Accepts any relation but marks the target as a player.
      get { return TargetFlagPreset.AnyRelation | TargetFlag.Player; }
    }

    private EvalPropertyMana() : base(null) { /*for serialization*/ }

    public EvalPropertyMana(IEval<ISEntity> subexpression) : base(subexpression) { }

    public override long Evaluate(ref SActivationContext context) {
      var player = Subexpression.Evaluate(ref context);
      // A null entity returns 0 without any verification. A non-null entity that is not a player
      // hits Verify(false) and also returns 0.
      if (player != null)
      {
        if (player is SPlayer splayer)
          return splayer.GetMana(ManaType.Clear);
        else
          XDebug.Verify(false, "Unable to get mana of {0}", player);
      }
      return 0;
    }
  }
  [Scripting.Preserve] internal class EvalStartingTeam : EvalBase<long>
  {
    public override TriggerSet TriggerFlags {
      get { return TriggerSet.None; }
    }

    public override TargetFlagSet TargetFlags {
      get { return TargetFlagPreset.None; }
    }

    public override long Evaluate(ref SActivationContext context) {
      // Returns the game's StartingTeam value, which EvalPropertyIsStartingTeam compares against
      // team indexes.
      return context.sgame.StartingTeam;
    }
  }
  [Scripting.Preserve] internal class EvalMatchType : EvalBase<long>
  {
    public override TriggerSet TriggerFlags {
      get { return TriggerSet.None; }
    }

    public override TargetFlagSet TargetFlags {
      get { return TargetFlagPreset.None; }
    }

    public override long Evaluate(ref SActivationContext context) {
      // The MatchType enum is cast to int and then widened to long.
      return (int)context.sgame.MatchType;
    }
  }
  [Scripting.Preserve] internal class EvalLaneCount : EvalBase<long>
  {
    public override TriggerSet TriggerFlags {
      get { return TriggerSet.None; }
    }

    public override TargetFlagSet TargetFlags {
      get { return TargetFlagPreset.None; }
    }

    public override long Evaluate(ref SActivationContext context) {
      // Reads only the first player's lane count. With no players the Verify fails and the result
      // is 0.
      return XDebug.Verify(context.sgame.players.Count > 0) ? context.sgame.players[0].Lanes.Count : 0;
    }
  }
  [Scripting.Preserve] internal class EvalPropertyIsStartingTeam : EvalUnaryBase<ISEntity, long>
  {
    public override TriggerSet TriggerFlags {
      get { return TriggerSet.None; }
    }

    public override TargetFlagSet TargetFlags {
      get { return TargetFlagPreset.None; }
    }

    private EvalPropertyIsStartingTeam() : base(null) { /*for serialization*/ }

    public EvalPropertyIsStartingTeam(IEval<ISEntity> subexpression) : base(subexpression) { }

    public override long Evaluate(ref SActivationContext context) {
      var entity = Subexpression.Evaluate(ref context);
      // A null entity yields 0 after the failed Verify.
      if (XDebug.Verify(entity != null))
      {
        int team = entity.GetTeamIndex(context.sgame);
        // Yields 1 when the entity's team index equals StartingTeam. For example, with
        // StartingTeam 0, entities on team 0 yield 1 and entities on team 1 yield 0.
        return context.sgame.StartingTeam == team ? 1 : 0;
      }
      return 0;
    }
  }
  [Scripting.Preserve] internal class EvalPropertyHasTags : EvalUnaryBase<ISEntity, long>
  {
    /// <summary>
    /// The tag list is stored in JSON and passed unchanged to each entity type's HasTags check.
    /// </summary>
    [SerializeToJson] private string[] tags;

    public override TriggerSet TriggerFlags {
      get { return new TriggerSet(Trigger.PropertyChanged); }
    }

    public override TargetFlagSet TargetFlags {
      get { return Subexpression.TargetFlags; }
    }

    private EvalPropertyHasTags() : base(null) { /*for deserialization*/ }

    public EvalPropertyHasTags(IEval<ISEntity> subexpression, string[] tags) : base(subexpression)
    {
      this.tags = tags;
    }

    public override long Evaluate(ref SActivationContext context) {
      var entity = Subexpression.Evaluate(ref context);
      if (entity != null)
      {
        // Types are tested in order: SCreature, then SLaneEnchantment, then SCard. The first match
        // decides the result, and entities of any other type yield 0.
        if (entity is SCreature creature)
          return creature.HasTags(tags)? 1 : 0;
        if (entity is SLaneEnchantment lenchantment)
          return lenchantment.HasTags(tags) ? 1 : 0;
        if (entity is SCard card)
          return card.HasTags(tags) ? 1 : 0;
      }
      return 0;
    }
  }
  [Scripting.Preserve] internal class EvalCardDataPropertyHasTags : EvalUnaryBase<CardData, long>
  {
    [SerializeToJson] private string[] tags;

    public override TriggerSet TriggerFlags {
      get { return new TriggerSet(Trigger.PropertyChanged); }
    }

    public override TargetFlagSet TargetFlags {
      get { return Subexpression.TargetFlags; }
    }

    private EvalCardDataPropertyHasTags() : base(null) { /*for deserialization*/ }

    public EvalCardDataPropertyHasTags(IEval<CardData> subexpression, string[] tags) : base(subexpression)
    {
      this.tags = tags;
    }

    public override long Evaluate(ref SActivationContext context) {
      var cardData = Subexpression.Evaluate(ref context);
      if (cardData != null)
      {
        // Tests against the card data's TagCache through TagCollection rather than through an
        // entity.
        return TagCollection.HasTags(cardData.TagCache, tags) ? 1 : 0;
      }
      return 0;
    }
  }

  [Scripting.Preserve] internal class EvalPropertyEffectCache : EvalUnaryBase<ISEntity, long>
  {
    /// <summary>
    /// Read-only; it is set by the public constructor or by JSON deserialization and then handed to
    /// GetCachedValue.
    /// </summary>
    [SerializeToJson] private readonly CardEffect.EffectCache effectCache;

    public override TriggerSet TriggerFlags {
      get { return new TriggerSet(Trigger.PropertyChanged); }
    }

    public override TargetFlagSet TargetFlags {
      get { return Subexpression.TargetFlags; }
    }

    internal EvalPropertyEffectCache() : base(null) { /*for serialization*/ }

    public EvalPropertyEffectCache(IEval<ISEntity> subexpression, CardEffect.EffectCache effectCache)
      : base(subexpression)
    {
      this.effectCache = effectCache;
    }

    public override long Evaluate(ref SActivationContext context) {
      var entity = Subexpression.Evaluate(ref context);
      // Requires a non-null entity that has a card. The entity's Abilities compute the value from
      // its CardData and this cache key.
      if (XDebug.Verify(entity != null && entity.HasCard))
        return entity.Abilities.GetCachedValue(entity.CardData, this.effectCache);
      return 0;
    }
  }
  [Scripting.Preserve] internal class EvalPropertyAbilityValue : EvalUnaryBase<ISEntity, long>
  {
    /// <summary>
    /// Identifies which of the entity's abilities to read; it is compared against each ability's
    /// Data.guid.
    /// </summary>
    [SerializeToJson] private readonly BrisaTec.GUID abilityGuid;
    /// <summary>
    /// Zero-based index into the matching ability's Values array.
    /// </summary>
    [SerializeToJson] private readonly int valueIndex;

    internal EvalPropertyAbilityValue() : base(null) { /*for serialization*/ }

    public EvalPropertyAbilityValue(IEval<ISEntity> subexpression, BrisaTec.GUID abilityGuid, int valueIndex)
      : base(subexpression)
    {
      this.abilityGuid = abilityGuid;
      this.valueIndex = valueIndex;
    }

    public override long Evaluate(ref SActivationContext context) {
      var entity = Subexpression.Evaluate(ref context);
      if (!XDebug.Verify(entity != null && entity.HasCard))
        return 0;

      // Fetches the abilities for the entity's current CardData; a null list yields 0.
      var abilities = entity.Abilities.GetAbilities(entity.CardData);
      if (!XDebug.Verify(abilities != null))
        return 0;

      // Linear scan over the abilities. If a guid matches but valueIndex is out of range, the
      // Verify fails and the scan goes on to later abilities. For example, valueIndex 1 against a
      // Values array of length 1 is skipped.
      foreach (var abilityData in abilities)
      {
        if (abilityData.Data.guid == abilityGuid)
        {
          if (XDebug.Verify(abilityData.Values != null && valueIndex >= 0 && valueIndex < abilityData.Values.Length))
            return abilityData.Values[valueIndex].EvaluateLong(ref context);
        }
      }
      return 0;
    }
  }
  [Scripting.Preserve] internal class EvalPropertyHasRelation : EvalBinOpBase<ISEntity, ISEntity, long>
  {
    /// <summary>
    /// A mask of accepted relations between the two operands; the result is 1 when the actual
    /// relation falls within it.
    /// </summary>
    [SerializeToJson] private readonly TargetFlagSet relation;

    public override TriggerSet TriggerFlags {
      get { return new TriggerSet(Trigger.PropertyChanged); }
    }

    /// <summary>
    /// The serialization constructor sets relation to AnyRelation rather than leaving it at its
    /// default value.
    /// </summary>
    private EvalPropertyHasRelation() : base(null, null) { /*for serialization*/ relation = TargetFlagPreset.AnyRelation; }

    public EvalPropertyHasRelation(IEval<ISEntity> a, IEval<ISEntity> b, TargetFlagSet relation) : base(a, b)
    {
      this.relation = relation;
    }

    public override long Evaluate(ref SActivationContext context) {
      // Both operand nodes must exist; A is evaluated before B, each with the same context.
      if (!XDebug.Verify(A != null && B != null))
        return 0;

      var a = A.Evaluate(ref context);
      var b = B.Evaluate(ref context);
      if (a != null && b != null)
      {
        // GetRelation takes a and b in that order, so swapping the operands can change the
        // relation that is tested.
        var rel = context.sgame.GetRelation(a, b);
        if (relation.CanTargetRelation(rel))
          return 1;
      }
      return 0;
    }
  }
  [Scripting.Preserve] internal class EvalPropertyCastingCost : EvalUnaryBase<ISEntity, long>
  {
    public override TriggerSet TriggerFlags {
      get { return new TriggerSet(Trigger.PropertyChanged); }
    }

    public override TargetFlagSet TargetFlags {
      get { return Subexpression.TargetFlags; }
    }

    private EvalPropertyCastingCost() : base(null) { /*for serialization*/ }

    public EvalPropertyCastingCost(IEval<ISEntity> subexpression) : base(subexpression) { }

    public override long Evaluate(ref SActivationContext context) {
      var entity = Subexpression.Evaluate(ref context);
      if (entity != null)
      {
        // Library card entities are checked first and report ConvertedManaCost, or 0 when CardData
        // is null.
        if (entity is SLibCardEntity libCard)
          return libCard.CardData?.ConvertedManaCost ?? 0;

        // Other entities use their SCard's CastingCostClear; entities without an SCard yield 0.
        if (entity.SCard != null)
          return entity.SCard.CastingCostClear;
      }
      return 0;
    }
  }
  [Scripting.Preserve] internal class EvalPropertyBurnColor : EvalUnaryBase<ISEntity, long>
  {
    public override TriggerSet TriggerFlags {
      // Uses an empty TriggerSet built by the default constructor, and reports no target flags.
      get { return new TriggerSet(); }
    }

    public override TargetFlagSet TargetFlags {
      get { return TargetFlagPreset.None; }
    }

    private EvalPropertyBurnColor() : base(null) { /*for serialization*/ }

    public EvalPropertyBurnColor(IEval<ISEntity> subexpression) : base(subexpression) { }

    public override long Evaluate(ref SActivationContext context) {
      var entity = Subexpression.Evaluate(ref context);
      if (entity != null)
      {
        var cardData = entity.CardData;
        // Returns the card data's burn value as an integer. A null entity or missing card data
        // yields 6 rather than 0.
        if (cardData != null)
          return (int)cardData.burn;
      }
      return 6;
    }
  }
  [Scripting.Preserve] internal class EvalPropertyEnergy : EvalUnaryBase<ISEntity, long>
  {
    public override TriggerSet TriggerFlags {
      get { return new TriggerSet(Trigger.PropertyChanged); }
    }

    public override TargetFlagSet TargetFlags {
      get { return Subexpression.TargetFlags; }
    }

    private EvalPropertyEnergy() : base(null) { /*for serialization*/ }

    public EvalPropertyEnergy(IEval<ISEntity> subexpression) : base(subexpression) { }

    public override long Evaluate(ref SActivationContext context) {
      var sentity = Subexpression.Evaluate(ref context);
      // Reads Energy from relics, creatures or player modifiers; any other type, including null,
      // yields 0.
      if (sentity is SRelic relic)
        return relic.Energy;
      if (sentity is SCreature creature)
        return creature.Energy;
      if (sentity is SPlayerModifier globalModifier)
        return globalModifier.Energy;
      return 0;
    }
  }
  [Scripting.Preserve] internal class EvalPropertyHealth : EvalUnaryBase<ISEntity, long>
  {
    public override TriggerSet TriggerFlags {
      get { return new TriggerSet(Trigger.PropertyChanged); }
    }

    public override TargetFlagSet TargetFlags {
      get { return Subexpression.TargetFlags; }
    }

    private EvalPropertyHealth() : base(null) { /*for serialization*/ }

    public EvalPropertyHealth(IEval<ISEntity> subexpression) : base(subexpression) { }

    public override long Evaluate(ref SActivationContext context) {
      var sentity = Subexpression.Evaluate(ref context);
      // Players and creatures report CurHealth, while player modifiers report Durability in place
      // of health. Other types yield 0.
      if (sentity is SPlayer player)
        return player.CurHealth;
      if (sentity is SCreature creature)
        return creature.CurHealth;
      if (sentity is SPlayerModifier globalModifier)
        return globalModifier.Durability;
      return 0;
    }
  }
  [Scripting.Preserve] internal class EvalPropertyHealthMax : EvalUnaryBase<ISEntity, long>
  {
    public override TriggerSet TriggerFlags {
      get { return new TriggerSet(Trigger.PropertyChanged); }
    }

    public override TargetFlagSet TargetFlags {
      get { return Subexpression.TargetFlags; }
    }

    private EvalPropertyHealthMax() : base(null) { /*for serialization*/ }

    public EvalPropertyHealthMax(IEval<ISEntity> subexpression) : base(subexpression) { }

    public override long Evaluate(ref SActivationContext context) {
      var entity = Subexpression.Evaluate(ref context);
      // Only creatures have a maximum health here; anything else fails the Verify and yields 0.
      if (!XDebug.Verify(entity is SCreature,
        "Unable to get max health of {0}", entity))
      {
        return 0;
      }
      var creature = (SCreature)entity;

      return creature.MaxHealth;
    }
  }
  [Scripting.Preserve] internal class EvalPropertyLevel : EvalUnaryBase<ISEntity, long>
  {
    public override TriggerSet TriggerFlags {
      get { return new TriggerSet(Trigger.PropertyChanged); }
    }

    public override TargetFlagSet TargetFlags {
      get { return Subexpression.TargetFlags; }
    }

    private EvalPropertyLevel() : base(null) { /*for serialization*/ }

    public EvalPropertyLevel(IEval<ISEntity> subexpression) : base(subexpression) { }

    public override long Evaluate(ref SActivationContext context) {
      // Players report their SetupData Level; any other result, including null, yields 0.
      return Subexpression.Evaluate(ref context) is SPlayer player ? player.SetupData.Level : 0;
    }
  }
  [Scripting.Preserve] internal class EvalPropertyLane : EvalUnaryBase<ISEntity, long>
  {
    public override TriggerSet TriggerFlags {
      get { return new TriggerSet(Trigger.PropertyChanged); }
    }

    public override TargetFlagSet TargetFlags {
      get { return Subexpression.TargetFlags; }
    }

    private EvalPropertyLane() : base(null) { /*for serialization*/ }

    public EvalPropertyLane(IEval<ISEntity> subexpression) : base(subexpression) { }

    public override long Evaluate(ref SActivationContext context) {
      var entity = Subexpression.Evaluate(ref context);
      // A null entity yields 0, the same value an entity in lane 0 would give.
      return XDebug.Verify(entity != null) ? entity.Lane : 0;
    }
  }
  /// <summary>
  /// Operand A supplies the entity whose team is used, and operand B supplies the lane index within
  /// that team.
  /// </summary>
  [Scripting.Preserve] internal class EvalPropertyGetLane : EvalBinOpBase<ISEntity, long, ISEntity>
  {
    public override TriggerSet TriggerFlags {
      get { return new TriggerSet(Trigger.PropertyChanged); }
    }

    public override TargetFlagSet TargetFlags {
      get {
        // Target flags come from A alone; B contributes only a lane number.
        return A.TargetFlags;
       }
    }

    private EvalPropertyGetLane() : base(null, null) { /*for serialization*/ }
    
    public EvalPropertyGetLane(IEval<ISEntity> subexpression0, IEval<long> subexpression1) : base(subexpression0, subexpression1)
    { }

    public override ISEntity Evaluate(ref SActivationContext context) {
      var entity = A.Evaluate(ref context);
      if (XDebug.Verify(entity != null))
      {
        // Maps the entity to its team index and then to the team object.
        var teamIdx = entity.GetTeamIndex(context.sgame);
        var team = context.sgame.GetTeam(teamIdx);
        // B is evaluated only after A gave a non-null entity, and the long result is cast to int.
        var idx = (int)B.Evaluate(ref context);
        if (XDebug.Verify(team != null))
        {
          // Invalid indexes fall through to NullSEntity.Instance. For example, B = 1 on a
          // three-lane team returns GetLaneEntity(1), while B = 5 fails this check.
          if (XDebug.Verify(team.lanes.IsValidIdx(idx)))
            return team.GetLaneEntity(idx);
        }
      }
      return NullSEntity.Instance;
    }
  }
  [Scripting.Preserve] internal class EvalPropertyLaneIid : EvalUnaryBase<ISEntity, long>
  {
    public override TriggerSet TriggerFlags {
      get { return TriggerSet.None; }
    }

    public override TargetFlagSet TargetFlags {
      get { return TargetFlagPreset.None; }
    }

    private EvalPropertyLaneIid() : base(null) { /*for serialization*/ }

    public EvalPropertyLaneIid(IEval<ISEntity> subexpression) : base(subexpression) { }

    public override long Evaluate(ref SActivationContext context) {
      // Looks up the lane entity at the entity's own lane on its own team and returns that lane
      // entity's Iid value. Each failed check along the way yields 0.
      var entity = Subexpression.Evaluate(ref context);
      if (XDebug.Verify(entity != null))
      {
        int idx = entity.GetTeamIndex(context.sgame);
        var team = context.sgame.GetTeam(idx);
        if (XDebug.Verify(team != null))
        {
          if (XDebug.Verify(team.lanes.IsValidIdx(entity.Lane)))
          {
            SLaneEntity ase;
            // The lane entity is assigned inside the Verify call so that the null check and the
            // read use the same lookup.
            return XDebug.Verify((ase = team.GetLaneEntity(entity.Lane)) != null) ? ase.Iid.value : 0;
          }
        }
      }
      return 0;
    }
  }
  [Scripting.Preserve] internal class EvalPropertyOpposingPlayer : EvalUnaryBase<ISEntity, ISEntity>
  {
    public override TriggerSet TriggerFlags {
      get { return new TriggerSet(Trigger.PropertyChanged); }
    }

    public override TargetFlagSet TargetFlags {
      get { return Subexpression.TargetFlags; }
    }

    private EvalPropertyOpposingPlayer() : base(null) { /*for serialization*/ }

    public EvalPropertyOpposingPlayer(IEval<ISEntity> subexpression) : base(subexpression) { }

    public override ISEntity Evaluate(ref SActivationContext context) {
      var entity = Subexpression.Evaluate(ref context);
      if (XDebug.Verify(entity != null))
      {
        // Maps the entity to its player index, then asks the game for the opposite player's index.
        int pidx = context.sgame.GetOppositePlayerIndex(entity.GetPlayerIdx(context.sgame));
        return context.sgame.GetPlayer(pidx);
      }
      // A null entity yields null here, whereas the other entity-returning nodes in this group
      // fall back to NullSEntity.Instance.
      return null;
    }
  }
}
