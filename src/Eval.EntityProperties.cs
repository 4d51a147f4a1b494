/*
 * Expression nodes for the ability evaluator that read properties of a game entity: lane occupants
 * and enchantments, controller, opponent, path and power, card data, per-turn counters and keyed
 * stored values. Each node evaluates its subexpression against the SActivationContext to get an
 * entity, branches on that entity's runtime type, and resolves players and teams through
 * context.sgame. TriggerFlags and TargetFlags declare which game events and target kinds a node's
 * value depends on, in most classes passing on the subexpression's target flags. Results are longs
 * (often 1/0 flags), strings, entities or lazily enumerated sequences.
 * EvalStoreEntityValueStoreLong is the only node that writes state, into an entity's value store
 * that EvalLoadEntityValueStoreLong reads back by the same key.
 */
using System;
using System.Collections;
using System.Collections.Generic;

//A B I L I T Y   V M

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Returns 1 when a creature occupies the lane tied to the subexpression's entity and 0
    /// otherwise; the Preserve attribute, used on every class here, keeps Unity's code stripping
    /// from removing the type.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    class EvalPropertyHasCreatureInLane : EvalUnaryBase<ISEntity, long>
    {
        /// <summary>
        /// Declares property changes, moves, and entries into and exits from play as the events
        /// that can change which creature is in a lane.
        /// </summary>
        public override TriggerSet TriggerFlags => new TriggerSet(
            Trigger.PropertyChanged, Trigger.Move, Trigger.EnterPlay, Trigger.LeavePlay);

        /// <summary>
        /// Keeps whatever target kinds the subexpression reports and adds Creature.
        /// </summary>
        public override TargetFlagSet TargetFlags => Subexpression.TargetFlags | TargetFlag.Creature;

        /// <summary>
        /// The parameterless constructor passes null as the subexpression, as in every class below.
        /// </summary>
        EvalPropertyHasCreatureInLane() : base(null) { }

        public EvalPropertyHasCreatureInLane(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override long Evaluate(ref SActivationContext context)
        {
            var target = Subexpression.Evaluate(ref context);
            // The enchantment pattern is tested first, so an entity matching both SLaneEnchantment
            // and SLaneEntity takes the player-based path.
            if (target is SLaneEnchantment lane_enchantment)
            {
                // The enchantment's lane is looked up on the team of the player it belongs to,
                // found through its player index.
                var splayer = context.sgame.GetPlayer(lane_enchantment.GetPlayerIdx(context.sgame));
                return (splayer.Team.GetCreatureFromLane(lane_enchantment.Lane) != null) ? 1 : 0;
            } 
            else if (target is SLaneEntity slane_entity)
            {
                // A lane entity carries its own team index, so the team is fetched directly
                // without going through a player.
                var team = context.sgame.GetTeam(slane_entity.TeamIndex);
                return (team.GetCreatureFromLane(slane_entity.Lane) != null) ? 1 : 0;
            }
            else
            {
                // A null subexpression result yields 0 quietly; any other entity type fails the
                // verification with a message and then also yields 0.
                XDebug.Verify(target == null, "Failed to get creature in lane of {0}", target);
                return 0;
            }
        }
    }

    /// <summary>
    /// Returns 1 when the lane tied to the subexpression's entity holds an enchantment and 0
    /// otherwise.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    class EvalPropertyHasLaneEnchantment : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags => new TriggerSet(
            Trigger.EnterPlay, Trigger.LeavePlay, Trigger.Move, Trigger.ChangeController);

        public override TargetFlagSet TargetFlags => Subexpression.TargetFlags | TargetFlag.LaneEnchantment;

        EvalPropertyHasLaneEnchantment() : base(null) { }

        public EvalPropertyHasLaneEnchantment(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override long Evaluate(ref SActivationContext context)
        {
            var entity = Subexpression.Evaluate(ref context);
            // A creature is mapped to its player's team and checked at the creature's own lane
            // index.
            if (entity is SCreature creature)
            {
                var splayer = context.sgame.GetPlayer(creature.GetPlayerIdx(context.sgame));
                return (splayer.Team.GetEnchantmentFromLane(creature.Lane) != null) ? 1 : 0;
            } 
            else if (entity is SLaneEnchantment)
            {
                // An enchantment is itself the lane enchantment, so the answer is 1 without any
                // lookup.
                return 1;
            }
            else if (entity is SLaneEntity slane_entity)
            {
                var team = context.sgame.GetTeam(slane_entity.TeamIndex);
                return (team.GetEnchantmentFromLane(slane_entity.Lane) != null) ? 1 : 0;
            }
            else
            {
                // Any other type, null included, gives 0 without a verification, unlike
                // EvalPropertyHasCreatureInLane.
                return 0;
            }
        }
    }

    /// <summary>
    /// Yields the lane entities within the lane index range that the given player reports.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    class EvalPropertyLanes : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
    {
        public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

        public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

        EvalPropertyLanes() : base(null) { }

        public EvalPropertyLanes(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// An iterator cannot take a ref parameter, so the context is consumed here and only the
        /// resolved player is passed to the lazy helper.
        /// </summary>
        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            var entity = Subexpression.Evaluate(ref context);
            // Verify returns its condition, so a non-player entity, null included, gets an empty
            // list after the failed check.
            if (XDebug.Verify(entity is SPlayer))
            {
                return Evaluate((SPlayer)entity);
            }
            return new List<ISEntity>();
        }

        /// <summary>
        /// Runs lazily: GetLaneIndexes is called only when the caller starts enumerating, against
        /// the game state at that moment. Bounds are inclusive; with minLane 1 and maxLane 3 it
        /// yields the lane entities at indexes 1, 2 and 3.
        /// </summary>
        IEnumerable<ISEntity> Evaluate(SPlayer splayer)
        {
            splayer.GetLaneIndexes(out var minLane, out var maxLane);
            var team = splayer.Team;
            for (var ii = minLane; ii <= maxLane; ii++)
            {
                yield return team.lanes.GetLaneEntity(ii);
            }
        }
    }

    /// <summary>
    /// Yields every lane entity of the player's team, regardless of the player's own lane range.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    class EvalPropertyTeamLanes : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
    {
        public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

        public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

        EvalPropertyTeamLanes() : base(null) { }

        public EvalPropertyTeamLanes(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            var entity = Subexpression.Evaluate(ref context);
            if (XDebug.Verify(entity is SPlayer))
            {
                return Evaluate((SPlayer)entity);
            }
            return new List<ISEntity>();
        }

        /// <summary>
        /// Walks indexes 0 to Count - 1; a team with four lanes yields indexes 0, 1, 2 and 3, and
        /// zero lanes yields nothing.
        /// </summary>
        IEnumerable<ISEntity> Evaluate(SPlayer splayer)
        {
            SLanes lanes = splayer.Team.lanes;
            for (var ii = 0; ii < lanes.Count; ii++)
            {
                yield return lanes.GetLaneEntity(ii);
            }
        }
    }

    /// <summary>
    /// Returns the lane enchantment tied to the subexpression's entity, or null when none is found.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    class EvalPropertyLaneEnchantment : EvalUnaryBase<ISEntity, ISEntity>
    {
        /// <summary>
        /// Declares no triggers and no target kinds, unlike most nodes here, which pass on the
        /// subexpression's target flags.
        /// </summary>
        public override TriggerSet TriggerFlags => TriggerSet.None;

        public override TargetFlagSet TargetFlags => TargetFlagPreset.None;

        EvalPropertyLaneEnchantment() : base(null) { }

        public EvalPropertyLaneEnchantment(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override ISEntity Evaluate(ref SActivationContext context)
        {
            var target = Subexpression.Evaluate(ref context);

            if (target is SCreature entity)
            {
                // For a creature, the result is whatever its player's team holds in the creature's
                // lane, which may be null.
                return context.sgame.GetPlayer(entity.GetPlayerIdx(context.sgame)).Team.GetEnchantmentFromLane(entity.Lane);
            } 
            else if (target is SLaneEnchantment enchantment)
            {
                return enchantment;
            }
            else if (target is SLaneEntity slane_entity)
            {
                var team = context.sgame.GetTeam(slane_entity.TeamIndex);
                // The lane index is read through the wrapped ISEntity rather than from the lane
                // entity itself.
                return team.GetEnchantmentFromLane(slane_entity.ISEntity.Lane);
            }
            // A null target returns null quietly; an unhandled type fails the verification before
            // returning null.
            XDebug.Verify(target == null, "Failed to get lane enchantment of {0}", target);
            return null;
        }
    }

    /// <summary>
    /// Returns the player controlling the subexpression's entity; a player maps to itself.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    class EvalPropertyController : EvalUnaryBase<ISEntity, ISEntity>
    {
        public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

        public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

        EvalPropertyController() : base(null) { }

        public EvalPropertyController(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override ISEntity Evaluate(ref SActivationContext context)
        {
            var entity = Subexpression.Evaluate(ref context);
            if (entity is SPlayer splayer)
            {
                return splayer;
            }
            // Non-player entities are resolved through their player index on the game.
            return context.sgame.GetPlayer(entity.GetPlayerIdx(context.sgame));
        }
    }

    [UnityEngine.Scripting.Preserve]
    class EvalPropertyOpponent : EvalUnaryBase<ISEntity, ISEntity>
    {
        public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

        public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

        EvalPropertyOpponent() : base(null) { }

        public EvalPropertyOpponent(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// Returns the player opposite the one that the subexpression's entity belongs to.
        /// </summary>
        public override ISEntity Evaluate(ref SActivationContext context)
        {
            var target = Subexpression.Evaluate(ref context);
            // A null entity fails the verification and produces null rather than a player.
            if (!XDebug.Verify(target != null))
            {
                return null;
            }
            return context.sgame.GetOppositePlayer(target.GetPlayerIdx(context.sgame));
        }
    }

    [UnityEngine.Scripting.Preserve]
    class EvalPropertyPath : EvalUnaryBase<ISEntity, ISEntity>
    {
        public override TriggerSet TriggerFlags => TriggerSet.None;

        public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

        EvalPropertyPath() : base(null) { }

        public EvalPropertyPath(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// Returns the path entity of the player tied to the subexpression's entity.
        /// </summary>
        public override ISEntity Evaluate(ref SActivationContext context)
        {
            var entity = Subexpression.Evaluate(ref context);
            // A player is used as is; any other entity is mapped to its player by index.
            var splayer = entity as SPlayer ?? context.sgame.GetPlayer(entity.GetPlayerIdx(context.sgame));
            // When no player is found, NullSEntity.Instance is returned so the caller still
            // receives an entity object instead of null.
            if (splayer == null) return NullSEntity.Instance;
            return splayer.Path;
        }
    }

    [UnityEngine.Scripting.Preserve]
    class EvalPropertyPower : EvalUnaryBase<ISEntity, ISEntity>
    {
        public override TriggerSet TriggerFlags => TriggerSet.None;

        public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

        EvalPropertyPower() : base(null) { }

        public EvalPropertyPower(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// Follows the same player resolution as EvalPropertyPath but returns the player's Power
        /// entity.
        /// </summary>
        public override ISEntity Evaluate(ref SActivationContext context)
        {
            var entity = Subexpression.Evaluate(ref context);
            var splayer = entity as SPlayer ?? context.sgame.GetPlayer(entity.GetPlayerIdx(context.sgame));
            if (splayer == null) return NullSEntity.Instance;
            return splayer.Power;
        }
    }

    [UnityEngine.Scripting.Preserve]
    class EvalPropertyPlayerIndex : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

        public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

        EvalPropertyPlayerIndex() : base(null) { }

        public EvalPropertyPlayerIndex(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// Returns the player index of the subexpression's entity.
        /// </summary>
        public override long Evaluate(ref SActivationContext context)
        {
            var entity = Subexpression.Evaluate(ref context);
            if (entity != null)
            {
                return entity.GetPlayerIdx(context.sgame);
            }
            // A null entity logs a warning and returns 0.
            XDebug.LogWarning("sentity is null");
            return 0;
        }
    }

    [UnityEngine.Scripting.Preserve]
    class EvalIsPlayer : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

        public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

        EvalIsPlayer() : base(null) { }

        public EvalIsPlayer(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override long Evaluate(ref SActivationContext context)
        {
            var entity = Subexpression.Evaluate(ref context);
            // The type test is false for null, so a missing entity reads as not a player.
            return (entity is SPlayer) ? 1 : 0;
        }
    }

    [UnityEngine.Scripting.Preserve]
    class EvalPropertyCardArt : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags => TriggerSet.None;

        public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

        EvalPropertyCardArt() : base(null) { }

        public EvalPropertyCardArt(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// Returns the card art identifier as a long, or 0 when there is no entity or no card data.
        /// </summary>
        public override long Evaluate(ref SActivationContext context)
        {
            var entity = Subexpression.Evaluate(ref context);
            return (entity != null && entity.CardData != null ? (long)entity.CardData.art.value : 0);
        }
    }

    [UnityEngine.Scripting.Preserve]
    class EvalPropertyDisplayName : EvalUnaryBase<ISEntity, string>
    {
        public override TriggerSet TriggerFlags => TriggerSet.None;

        public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

        EvalPropertyDisplayName() : base(null) { }

        public EvalPropertyDisplayName(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override string Evaluate(ref SActivationContext context)
        {
            var entity = Subexpression.Evaluate(ref context);
            // Yields the card data name, or an empty string when the entity or its card data is
            // missing.
            return entity != null && entity.CardData != null ? entity.CardData.name : string.Empty;
        }
    }

    [UnityEngine.Scripting.Preserve]
    class EvalPropertyGuid : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags => TriggerSet.None;

        public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

        EvalPropertyGuid() : base(null) { }

        public EvalPropertyGuid(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override long Evaluate(ref SActivationContext context)
        {
            var entity = Subexpression.Evaluate(ref context);
            // The conditional and the null-conditional both produce a nullable value that
            // collapses to 0; an entity without CardData gives null, then 0.
            return (long)((entity != null ? entity.CardData?.guid.value : null) ?? 0);
        }
    }

    /// <summary>
    /// Filters a sequence of entities, keeping those whose card data equivalence GUID equals the
    /// configured Guid.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    class EvalIsEquivGuid : EvalUnaryBase<IEnumerable<ISEntity>, IEnumerable<ISEntity>>
    {
        /// <summary>
        /// Set only in the constructor and written to JSON along with the node.
        /// </summary>
        [SerializeToJson] readonly global::BrisaTec.GUID Guid;

        EvalIsEquivGuid() : base(null) { }

        public EvalIsEquivGuid(IEval<IEnumerable<ISEntity>> subexpression, global::BrisaTec.GUID guid) : base(subexpression) {
            Guid = guid;
        }

        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            // The subexpression is evaluated eagerly here because the iterator cannot take the ref
            // context; only the filtering is deferred.
            return InternalEvaluate(Subexpression.Evaluate(ref context));
        }

        IEnumerable<ISEntity> InternalEvaluate(IEnumerable<ISEntity> entities)
        {
            // Each enumeration of the result walks the already evaluated source sequence again and
            // re-tests every entity.
            foreach (var entity in entities)
            {
                if (entity.CardData.equiv == this.Guid)
                {
                    yield return entity;
                }
            }
        }
    }

    [UnityEngine.Scripting.Preserve]
    class EvalPropertyEquivGuid : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags => TriggerSet.None;

        public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

        EvalPropertyEquivGuid() : base(null) { }

        public EvalPropertyEquivGuid(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// Returns the equivalence GUID value of the entity's card data, or 0 when entity or card
        /// data is missing, by the same nullable pattern as EvalPropertyGuid.
        /// </summary>
        public override long Evaluate(ref SActivationContext context)
        {
            var entity = Subexpression.Evaluate(ref context);
            return (long)((entity != null ? entity.CardData?.equiv.value : null) ?? 0);
        }
    }

    [UnityEngine.Scripting.Preserve]
    class EvalPropertyHasBrokenStealth : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags => new TriggerSet(Trigger.BreakStealth);

        public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

        EvalPropertyHasBrokenStealth() : base(null) { }

        public EvalPropertyHasBrokenStealth(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// Returns 1 when the entity is a creature whose stealth is broken; BreakStealth is
        /// declared as the trigger for this value.
        /// </summary>
        public override long Evaluate(ref SActivationContext context)
        {
            var entity = Subexpression.Evaluate(ref context);

            if (entity != null)
            {
                if (entity is SCreature creature)
                {
                    return creature.HasBrokenStealth ? 1 : 0;
                }
                // A non-creature logs a warning and falls through to 0; a null entity reaches 0
                // without logging.
                XDebug.LogWarning($"EvalPropertyHasBrokenStealth - Unhandled entity: {entity}");
            }

            return 0;
        }
    }

    [UnityEngine.Scripting.Preserve]
    class EvalPropertyCardType : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

        public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

        EvalPropertyCardType() : base(null) { }

        public EvalPropertyCardType(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override long Evaluate(ref SActivationContext context)
        {
            var entity = Subexpression.Evaluate(ref context);
            // Casts the card type to long, returning -1 rather than 0 when the entity or its card
            // data is missing.
            return (entity != null && entity.CardData != null ? (long)entity.CardData.type : -1);
        }
    }

    /// <summary>
    /// Reads a long from the entity's value store under Key, the counterpart of
    /// EvalStoreEntityValueStoreLong.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    class EvalLoadEntityValueStoreLong : EvalUnaryBase<ISEntity, long>
    {
        /// <summary>
        /// Lookup key for the value store, written to JSON with the node.
        /// </summary>
        [SerializeToJson] string Key;

        public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

        public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

        EvalLoadEntityValueStoreLong() : base(null) { }

        public EvalLoadEntityValueStoreLong(IEval<ISEntity> subexpression, string key) : base(subexpression) {
            Key = key;
        }

        public override long Evaluate(ref SActivationContext context)
        {
            var sentity = Subexpression.Evaluate(ref context);
            // The && short-circuits, so a null entity returns 0 without calling Verify; an entity
            // without a value store fails the verification and also returns 0.
            if (sentity != null && XDebug.Verify(sentity.ImplementsValuesStore, "EvalLoadEntityValueStoreLong() entity doesn't implement value store"))
            {
                var store = sentity.ValueStoreImmutable;
                // A missing key reads as 0, the same as a stored zero.
                if (!store.TryGetValue(Key, out object value))
                {
                    return 0;
                }
                // The store holds object values, so the found value goes through EvalLoadLong's
                // conversion to a long.
                return EvalLoadLong.ConvertToLong(value);
            }
            return 0;
        }
    }

    /// <summary>
    /// Evaluates B and writes its value into the value store of the entity from A under Key,
    /// returning the written value.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    class EvalStoreEntityValueStoreLong : EvalBinOpBase<ISEntity, long, long>
    {
        [SerializeToJson] string Key;

        public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

        /// <summary>
        /// Target flags come from the entity term A alone; B contributes none.
        /// </summary>
        public override TargetFlagSet TargetFlags => A.TargetFlags;

        EvalStoreEntityValueStoreLong() : base(null, null) { }

        public EvalStoreEntityValueStoreLong(IEval<ISEntity> subexpression, string key, IEval<long> b) : base(subexpression, b) {
            Key = key;
        }

        public override long Evaluate(ref SActivationContext context)
        {
            // With a missing term or an empty key, a warning is logged, nothing is written and B
            // is never evaluated.
            if (A == null || B == null || string.IsNullOrEmpty(Key))
            {
                XDebug.LogWarning("EvalStoreEntityValueStoreLong() invalid terms");
                return 0;
            }
            // A is evaluated before B, and B only when the entity exists and has a value store.
            var sentity = A.Evaluate(ref context);
            if (sentity != null && XDebug.Verify(sentity.ImplementsValuesStore, "EvalStoreEntityValueStoreLong() entity doesn't implement value store"))
            {
                var store = sentity.ValueStoreMutable;
                var value = B.Evaluate(ref context);
                // Overwrites any earlier value under the same key; if B yields 3, the store holds
                // 3 for Key and 3 is returned, which a later EvalLoadEntityValueStoreLong with
                // that key reads back.
                store[Key] = value;
                return value;
            }
            return 0;
        }
    }

    [UnityEngine.Scripting.Preserve]
    class EvalPropertyDepletion : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

        public override TargetFlagSet TargetFlags => Subexpression.TargetFlags;

        EvalPropertyDepletion() : base(null) { }

        public EvalPropertyDepletion(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// Returns the player's empty-draw damage; any non-player, null included, fails the
        /// verification and gives 0.
        /// </summary>
        public override long Evaluate(ref SActivationContext context)
        {
            var sentity = Subexpression.Evaluate(ref context);
            var splayer = sentity as SPlayer;
            if (XDebug.Verify(splayer != null, "Unable to get depletion of {0}", sentity))
            {
                return splayer.EmptyDrawDamage;
            }
            return 0;
        }
    }

    [UnityEngine.Scripting.Preserve]
    class EvalPropertyIid : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags => TriggerSet.None;

        public override TargetFlagSet TargetFlags => TargetFlagPreset.None;

        EvalPropertyIid() : base(null) { }

        public EvalPropertyIid(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// Returns the entity's Iid value, or the Invalid IID value when the entity is null.
        /// </summary>
        public override long Evaluate(ref SActivationContext context)
        {
            var keyword = Subexpression.Evaluate(ref context);
            if (keyword != null)
            {
                return keyword.Iid.value;
            }
            return global::BrisaTec.IID.Invalid.value;
        }
    }

    [UnityEngine.Scripting.Preserve]
    class EvalPropertyIsBurned : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags => TriggerSet.None;

        public override TargetFlagSet TargetFlags => TargetFlagPreset.None;

        EvalPropertyIsBurned() : base(null) { }

        public EvalPropertyIsBurned(IEval<ISEntity> subexpression) : base(subexpression) { }

        public override long Evaluate(ref SActivationContext context)
        {
            var sentity = Subexpression.Evaluate(ref context);

            // Library card entities carry their burn state directly and are checked before the
            // general path.
            if (sentity is SLibCardEntity libCard)
            {
                return libCard.BurnState == BurnState.Burned ? 1 : 0;
            }

            // Other entities are checked through their SCard; a null entity or null SCard makes
            // the comparison false and yields 0.
            return sentity?.SCard?.BurnState == BurnState.Burned ? 1 : 0;
        }
    }

    [UnityEngine.Scripting.Preserve]
    class EvalPropertyHasCreatureKilledDuringOpponentsTurn : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags => new TriggerSet(Trigger.Death);

        public override TargetFlagSet TargetFlags => new TargetFlagSet(TargetFlag.Creature);

        EvalPropertyHasCreatureKilledDuringOpponentsTurn() : base(null) { }

        public EvalPropertyHasCreatureKilledDuringOpponentsTurn(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// Returns 1 when the player had a creature killed during the opponent's turn; Death is
        /// declared as the trigger.
        /// </summary>
        public override long Evaluate(ref SActivationContext context)
        {
            var sentity = Subexpression.Evaluate(ref context);
            if (sentity != null)
            {
                var splayer = sentity as SPlayer;
                // A null entity gives 0 quietly, while a non-null non-player fails the
                // verification before returning 0.
                if (XDebug.Verify(splayer != null))
                {
                    return splayer.HasCreaturedKilledDuringOpponentsTurn ? 1 : 0;
                }
            }
            return 0;
        }
    }

    [UnityEngine.Scripting.Preserve]
    class EvalPropertyTurnCreated : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags => TriggerSet.None;

        public override TargetFlagSet TargetFlags => TargetFlagPreset.None;

        EvalPropertyTurnCreated() : base(null) { }

        public EvalPropertyTurnCreated(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// Returns the turn number in which a creature was created.
        /// </summary>
        public override long Evaluate(ref SActivationContext context)
        {
            var sentity = Subexpression.Evaluate(ref context);
            if (sentity != null)
            {
                var screature = sentity as SCreature;
                // A non-null non-creature fails this verification and then the explicit one below,
                // so it logs twice before returning 0.
                if (XDebug.Verify(screature != null))
                {
                    return screature.TurnCreated;
                }
                XDebug.Verify(false, "Implement for entity: {0}", sentity);
            }
            return 0;
        }
    }

    [UnityEngine.Scripting.Preserve]
    class EvalPropertyCreaturesCreatedThisTurnCount : EvalUnaryBase<ISEntity, long>
    {
        /// <summary>
        /// A single trigger is cast straight to a TriggerSet, so only entries into play are
        /// declared.
        /// </summary>
        public override TriggerSet TriggerFlags => (TriggerSet)Trigger.EnterPlay;

        public override TargetFlagSet TargetFlags => TargetFlagPreset.AnyRelation | TargetFlag.Creature;

        EvalPropertyCreaturesCreatedThisTurnCount() : base(null) { }

        public EvalPropertyCreaturesCreatedThisTurnCount(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// Returns how many creatures the player has created this turn, or 0 for a null or
        /// non-player entity, with verification failures logged for the latter.
        /// </summary>
        public override long Evaluate(ref SActivationContext context)
        {
            var sentity = Subexpression.Evaluate(ref context);
            if (sentity != null)
            {
                var splayer = sentity as SPlayer;
                if (XDebug.Verify(splayer != null))
                {
                    return splayer.CreaturesCreatedThisTurnCount;
                }
                XDebug.Verify(false, "Failed to get CreaturesCreatedThisTurnCount for sentity: {0}", sentity);
            }
            return 0;
        }
    }

    [UnityEngine.Scripting.Preserve]
    class EvalPropertyAttackedThisTurn : EvalUnaryBase<ISEntity, long>
    {
        public override TriggerSet TriggerFlags => (TriggerSet)Trigger.PostCombatAttack;

        /// <summary>
        /// Creature target kind combined with the any-relation preset.
        /// </summary>
        public override TargetFlagSet TargetFlags => new TargetFlagSet(TargetFlag.Creature) | TargetFlagPreset.AnyRelation;

        EvalPropertyAttackedThisTurn() : base(null) { }

        public EvalPropertyAttackedThisTurn(IEval<ISEntity> subexpression) : base(subexpression) { }

        /// <summary>
        /// Returns 1 when the creature attacked this turn by either path, with PostCombatAttack
        /// declared as the trigger.
        /// </summary>
        public override long Evaluate(ref SActivationContext context)
        {
            var sentity = Subexpression.Evaluate(ref context);
            if (sentity != null)
            {
                var screature = sentity as SCreature;
                if (XDebug.Verify(screature != null))
                {
                    // Either flag counts, so a creature that attacked only through the standard
                    // path still yields 1.
                    return screature.AttackedThisTurn || screature.AttackedThisTurnUsingStandard ? 1 : 0;
                }
                XDebug.Verify(false, "Failed to get AttackedThisTurn for sentity: {0}", sentity);
            }
            return 0;
        }
    }
}
