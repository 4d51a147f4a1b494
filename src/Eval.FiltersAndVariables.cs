using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Scripting;

namespace BrisaTec.Ccg
{
    #region Enumerable generators

    /// <summary>
    /// This returns a property for a player
    /// </summary>
    [Preserve]
    class EvalPropertyLibrary : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
    {
        /// <summary>
        /// Specify which triggers cause this node to re-evaluate.
        /// <para />
        /// It'll usually be the combination all the sub-expressions this node's expression
        /// depends on plus those Specific to this Node.
        /// </summary>
        public override TriggerSet TriggerFlags
        {
            get { return new TriggerSet(Trigger.PropertyChanged); }
        }

        /// <summary>
        /// Get the bitmask of flags related to targeting.
        /// </summary>
        public override TargetFlagSet TargetFlags
        {
            get
            {
                return Subexpression.TargetFlags;
            }
        }

        private EvalPropertyLibrary() : base(null)
        {
        }

        public EvalPropertyLibrary(IEval<ISEntity> subexpression)
            : base(subexpression)
        {
        }

        /// <summary>
        /// Evaluate the result from within a specified context.
        /// <para />
        /// Make sure to dirty/or not dirty things as needed.
        /// </summary>
        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            var player = Subexpression.Evaluate(ref context) as SPlayer;
            if (XDebug.Verify(player != null))
            {
                return InternalEvaluate(context.sgame, player);
            }
            else
            {
                // A non-player subexpression result gives an empty sequence, never null.
                return new ISEntity[0];
            }
        }

        /// <summary>
        /// Deferred: the library is read when the caller enumerates, not when Evaluate runs, so
        /// cards added or removed in between are reflected.
        /// </summary>
        IEnumerable<ISEntity> InternalEvaluate(SGame sgame, SPlayer splayer)
        {
            foreach (var libCard in splayer.library.LibCardEntities)
            {
                yield return libCard;
            }
        }
    }

    [Preserve]
    class EvalPlayers : EvalBase<IEnumerable<ISEntity>>
    {
        /// <summary>
        /// Specify which triggers cause this node to re-evaluate.
        /// <para />
        /// It'll usually be the combination all the sub-expressions this node's expression
        /// depends on plus those Specific to this Node.
        /// </summary>
        public override TriggerSet TriggerFlags
        {
            get { return new TriggerSet(Trigger.EnterPlay); }
        }

        /// <summary>
        /// Get the bitmask of flags related to targeting.
        /// </summary>
        public override TargetFlagSet TargetFlags
        {
            get
            {
                return TargetFlagPreset.AnyRelation | TargetFlag.Player;
            }
        }

        /// <summary>
        /// Evaluate the result from within a specified context.
        /// <para />
        /// Make sure to dirty/or not dirty things as needed.
        /// </summary>
        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            return InternalEvaluate(context);
        }

        /// <summary>
        /// Deferred like the other generators: the players list is read at enumeration time. The
        /// context is passed by value, so later changes to the caller's context are not seen.
        /// </summary>
        IEnumerable<ISEntity> InternalEvaluate(SActivationContext context)
        {
            foreach (var player in context.sgame.players)
            {
                yield return player;
            }
        }
    }
    [Preserve]
    class EvalSubscript<TResult> : EvalUnaryBase<IEnumerable<TResult>, TResult>
    {

        [SerializeToJson]
        IEval<long> Index;

        public override TriggerSet TriggerFlags
        {
            get { return new TriggerSet(Trigger.EnterPlay); }
        }

        public override TargetFlagSet TargetFlags
        {
            get
            {
                return TargetFlagPreset.AnyRelation | TargetFlag.Player;
            }
        }
        public EvalSubscript() : base(null)
        {
        }
        public EvalSubscript(IEval<IEnumerable<TResult>> collection, IEval<long> index) : base(collection)
        {
            this.Index = index;
        }

        public override TResult Evaluate(ref SActivationContext context)
        {
            // Both the sequence and the index are evaluated before the null check, so any store or
            // side effect in the index runs even when the sequence is null.
            var sequence = Subexpression.Evaluate(ref context);
            long index = Index.Evaluate(ref context);
            if (!XDebug.Verify(sequence != null))
            {
                return default(TResult);
            }
            
            using (var enumerator = sequence.GetEnumerator())
            {
                int i;
                // Walks index + 1 steps so Current lands on element "index": for index 2, MoveNext
                // runs three times. A negative index never enters the loop, so Current is read
                // before any MoveNext and its value is undefined.
                for (i = 0; i <= index; ++i)
                {
                    // Running out of elements fails the check and yields default(TResult),
                    // reporting the requested index and how many steps were taken.
                    if (!XDebug.Verify(
                        enumerator.MoveNext(), 
                        "Index out of range: {0}, max: {1}",
                        index,
                        i))
                    {
                        return default(TResult);
                    }
                }
                return enumerator.Current;
            }
        }
    }

    /// <summary>
    /// This class returns the entities with specified tags, 
    /// a list can be empty but this method will not return NULL
    /// </summary>
    [Preserve]
    class EvalHasTags : EvalUnaryBase<IEnumerable<ISEntity>, IEnumerable<ISEntity>>
    {

        [SerializeToJson]
        readonly HashSet<string> Tags;

        /// <summary>
        /// Specify which triggers cause this node to re-evaluate.
        /// <para />
        /// It'll usually be the combination all the sub-expressions this node's expression
        /// depends on plus those Specific to this Node.
        /// </summary>
        public override TriggerSet TriggerFlags
        {
            get { return Subexpression.TriggerFlags | Trigger.PropertyChanged; }
        }

        private EvalHasTags() : base(null)
        {
        }

        public EvalHasTags(IEval<IEnumerable<ISEntity>> subexpression, HashSet<string> tags)
            : base(subexpression)
        {
            this.Tags = tags;
        }

        /// <summary>
        /// Evaluate the result from within a specified context.
        /// <para />
        /// Make sure to dirty/or not dirty things as needed.
        /// </summary>
        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            // The subexpression is evaluated now, but filtering is deferred. A null sequence
            // throws only when enumeration starts, and an entity without all the Tags is dropped
            // at that point.
            return InternalEvaluate(Subexpression.Evaluate(ref context));
        }

        IEnumerable<ISEntity> InternalEvaluate(IEnumerable<ISEntity> entities)
        {
            foreach (var entity in entities)
            {
                if (entity.HasTags(Tags))
                {
                    yield return entity;
                }
            }
        }
    }

    /// <summary>
    /// This eval returns the entities with a certain card, 
    /// a list can be empty but this method will not return NULL
    /// </summary>
    [Preserve]
    class EvalIsGuid : EvalUnaryBase<IEnumerable<ISEntity>, IEnumerable<ISEntity>>
    {
        [SerializeToJson]
        readonly GUID Guid;
        private EvalIsGuid():base(null)
        {
            
        }
        public EvalIsGuid(IEval<IEnumerable<ISEntity>> subexpression, GUID guid)
            : base(subexpression)
        {
            this.Guid = guid;
        }

        /// <summary>
        /// Evaluate the result from within a specified context.
        /// <para />
        /// Make sure to dirty/or not dirty things as needed.
        /// </summary>
        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            return InternalEvaluate(Subexpression.Evaluate(ref context));
        }

        IEnumerable<ISEntity> InternalEvaluate(IEnumerable<ISEntity> entities)
        {
            foreach (var entity in entities)
            {
                // Exact card id match only. EvalPropertyIsEquivGuid compares the equiv id instead.
                if (entity.CardData.guid == Guid )
                {
                    yield return entity;
                }
            }
        }
    }

    [Preserve]
    class EvalPropertyIsGuid : EvalUnaryBase<ISEntity, long>
    {
        [SerializeToJson]
        readonly GUID Guid;
        private EvalPropertyIsGuid() : base(null)
        {

        }
        public EvalPropertyIsGuid(IEval<ISEntity> subexpression, GUID guid)
            : base(subexpression)
        {
            this.Guid = guid;
        }

        /// <summary>
        /// Evaluate the result from within a specified context.
        /// <para />
        /// Make sure to dirty/or not dirty things as needed.
        /// </summary>
        public override long Evaluate(ref SActivationContext context)
        {
            var entity = Subexpression.Evaluate(ref context);
            // Returns 1 or 0 as a boolean. A null entity or one with no card gives 0, and CardGuid
            // is never read in those cases.
            return entity != null && entity.HasCard && entity.CardGuid == Guid ? 1 : 0;
        }
    }

    [Preserve]
    class EvalPropertyIsEquivGuid : EvalUnaryBase<ISEntity, long>
    {
        [SerializeToJson]
        readonly GUID Guid;
        private EvalPropertyIsEquivGuid() : base(null)
        {

        }
        public EvalPropertyIsEquivGuid(IEval<ISEntity> subexpression, GUID guid)
            : base(subexpression)
        {
            this.Guid = guid;
        }

        /// <summary>
        /// Evaluate the result from within a specified context.
        /// <para />
        /// Make sure to dirty/or not dirty things as needed.
        /// </summary>
        public override long Evaluate(ref SActivationContext context)
        {
            var entity = Subexpression.Evaluate(ref context);
            // Same as EvalPropertyIsGuid but matches the card's equiv id, so any card sharing that
            // equivalence gives 1.
            return entity != null && entity.HasCard && entity.CardData.equiv == Guid ? 1 : 0;
        }
    }

    /// <summary>
    /// List of entities that fit the relation
    /// </summary>
    [Preserve]
    class EvalRelation : EvalUnaryBase<IEnumerable<ISEntity>, IEnumerable<ISEntity>>
    {
        [SerializeToJson]
        readonly TargetFlagSet Relation;
        private EvalRelation() : base(null)
        {
        }

        public override TargetFlagSet TargetFlags
        {
            get
            {
                // Clears every relation bit of the inner expression and puts back only those that
                // are also in Relation. Non-relation bits pass through unchanged, so the result
                // can only narrow the relations, never add one.
                return Subexpression.TargetFlags & ~TargetFlagPreset.AnyRelation | (TargetFlagPreset.AnyRelation & Relation);
            }
        }
        public EvalRelation(IEval<IEnumerable<ISEntity>> subexpression, TargetFlagSet relation)
            : base(subexpression)
        {
            this.Relation = relation;
        }

        /// <summary>
        /// Evaluate the result from within a specified context.
        /// <para />
        /// Make sure to dirty/or not dirty things as needed.
        /// </summary>
        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            return InternalEvaluate(context, Subexpression.Evaluate(ref context));
        }

        IEnumerable<ISEntity> InternalEvaluate(SActivationContext context, IEnumerable<ISEntity> entities)
        {
            foreach (var entity in entities)
            {
                // Relation is measured from the acting entity of the context, not from the owner
                // of each entity.
                var relation = context.sgame.GetRelation(context.sactor, entity);
                if (Relation.CanTargetRelation(relation))
                {
                    yield return entity;
                }
            }
        }
    }

    [Preserve]
    class EvalExcludeEntity : EvalUnaryBase<IEnumerable<ISEntity>, IEnumerable<ISEntity>>
    {

        [SerializeToJson]
        readonly IEval<ISEntity> ToExclude;

        private EvalExcludeEntity() : base(null)
        {
        }

        public override TriggerSet TriggerFlags
        {
            get { return Subexpression.TriggerFlags | ToExclude.TriggerFlags; }
        }

        public override TargetFlagSet TargetFlags
        {
            get
            {
                return Subexpression.TargetFlags | ToExclude.TargetFlags;
            }
        }

        public EvalExcludeEntity(IEval<IEnumerable<ISEntity>> subexpression, IEval<ISEntity> toExclude)
            : base(subexpression)
        {
            ToExclude = toExclude;
        }

        /// <summary>
        /// Evaluate the result from within a specified context.
        /// <para />
        /// Make sure to dirty/or not dirty things as needed.
        /// </summary>
        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            // The entity to exclude is evaluated once, up front, so every element is compared
            // against that one value.
            return InternalEvaluate(context, Subexpression.Evaluate(ref context), ToExclude.Evaluate(ref context));
        }

        IEnumerable<ISEntity> InternalEvaluate(SActivationContext context, IEnumerable<ISEntity> entities, ISEntity toExclude)
        {
            foreach (var entity in entities)
            {
                // Reference inequality: only that exact instance is removed. A null toExclude
                // keeps every element unless the sequence holds null.
                if (entity != toExclude)
                {
                    yield return entity;
                }
            }
        }
    }

    /// <summary>
    /// Get the creatures in the given range, the target is the [owner]
    /// </summary>
    [Preserve]
    class EvalCreaturesInRange : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
    {
        [SerializeToJson]
        IEval<long> Range;

        /// <summary>
        /// Specify which triggers cause this node to re-evaluate.
        /// <para />
        /// It'll usually be the combination all the sub-expressions this node's expression
        /// depends on plus those Specific to this Node.
        /// </summary>
        public override TriggerSet TriggerFlags
        {
            get
            {
                return new TriggerSet(
                    Trigger.EnterPlay,
                    Trigger.LeavePlay,
                    Trigger.Move,
                    Trigger.ChangeController);
            }
        }

        /// <summary>
        /// Get the bitmask of flags related to targeting.
        /// </summary>
        public override TargetFlagSet TargetFlags
        {
            get
            {
                return new TargetFlagSet(TargetFlag.Creature, TargetFlag.Owner, TargetFlag.Ally);
            }
        }

        private EvalCreaturesInRange() : base(null)
        {
        }

        public EvalCreaturesInRange(IEval<ISEntity> entity, IEval<long> range)
            : base(entity)
        {
            Range = range;
        }

        /// <summary>
        /// Evaluate the result from within a specified context.
        /// <para />
        /// Make sure to dirty/or not dirty things as needed.
        /// </summary>
        public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
        {
            var target = Subexpression.Evaluate(ref context);
            var range = Range.Evaluate(ref context);

            // Range is cut from long to int without a check, so values outside the int range wrap
            // around. A null target gives an empty sequence, not null.
            return target != null ? InternalEvaluate(context.sgame, target, (int)range) : new ISEntity[0];
        }

        IEnumerable<ISEntity> InternalEvaluate(SGame sgame, ISEntity target, int range)
        {
            int startIdx, laneEnd;
            // The team comes from the player found through the target's player index, so the range
            // is looked up in that player's team lanes.
            SPlayer splayer = sgame.GetPlayer(target.GetPlayerIdx(sgame));
            STeam team = splayer.Team;
            // GetRange gives a half-open lane window [startIdx, laneEnd). The loop also keeps idx
            // inside the team's lane list, so a window that runs past either end is clipped.
            SCardAbility.GetRange(team, target.Lane, range, out startIdx, out laneEnd);
            for (var idx = startIdx; idx >= 0 && idx < team.lanes.Count && idx < laneEnd; ++idx)
            {
                var creature = team.lanes.GetCreature(idx);
                // Empty lanes and creatures that are not alive are skipped.
                if (creature != null && creature.IsAlive)
                {
                    yield return creature;
                }
            }
        }
    }
    #endregion

    [Preserve]
    class EvalCanTarget : EvalBase<long>
    {
        [SerializeToJson]
        TargetFlagSet CanTargetFlags;
        [SerializeToJson]
        int PlayerIndex;

        private EvalCanTarget()
        {

        }

        public EvalCanTarget(int playerIndex, TargetFlagSet targetFlags)
        {
            this.PlayerIndex = playerIndex;
            this.CanTargetFlags = targetFlags;
        }

        public override long Evaluate(ref SActivationContext context)
        {
            // An index out of range or a missing target gives 0 rather than a failed check.
            if (context.sgame.players.IsValidIdx(PlayerIndex) && context.STarget != null)
            {
                var player = context.sgame.players[PlayerIndex];
                if (XDebug.Verify(player != null))
                {
                    var relation = context.sgame.GetRelation(player, context.STarget);
                    // Both the relation between this player and the target and the target's type
                    // must be allowed by the flags.
                    if (CanTargetFlags.CanTargetRelation(relation) && CanTargetFlags.CanTargetType(context.STarget))
                    {
                        return 1;
                    }
                }
            }
            return 0;
        }
    }

    [Preserve]
    class EvalIsNull : EvalBase<long>
    {
        [SerializeToJson]
        IEval Subexpression;

        /// <summary>
        /// Overriden from Eval base class
        /// </summary>
        /// <param name="context">
        /// evaluation context to evaluate the content of this node
        /// </param>
        /// <returns>
        /// true if the passed entity is null, false if not.
        /// </returns>
        public override long Evaluate(ref SActivationContext context)
        {
            var value = this.Subexpression.EvaluateUntyped(ref context);
            // NullSEntity.Instance counts as null here, as does a real null.
            return value == null || value == NullSEntity.Instance ? 1 : 0;
        }

        public EvalIsNull()
        {

        }

        public EvalIsNull(IEval subexpression)
        {
            this.Subexpression = subexpression;
        }
    }

    [Preserve]
    class EvalStatements : EvalReduceBase
    {
        private EvalStatements() : base(null, null)
        {
        }
        public EvalStatements(IEval subexpression0, IEnumerable<IEval> subexpressions) : base(subexpression0, subexpressions)
        {
        }
        /// <summary>
        /// Every statement is evaluated and the last one's result wins, so the list yields the
        /// value of its final statement.
        /// </summary>
        protected override object Aggregate(object b, object p)
        {
            return p;
        }
    }

    [Preserve]
    class EvalStore<T> : EvalUnaryBase<T, T>
    {
        [SerializeToJson]
        string Key;
        public EvalStore() : base(null)
        {
        }
        public EvalStore(string key, IEval<T> subexpression) :base(subexpression)
        {
            this.Key = key;
        }

        public override T Evaluate(ref SActivationContext context)
        {
            var value = Subexpression.Evaluate(ref context);
            // Overwrites any earlier value under the same Key, and creates the store on first use.
            // The value is also passed through, so a store can sit inside a larger expression.
            context.GetOrCreateValueStore()[Key] = value;
            return value;
        }
    }

    [Preserve]
    abstract class EvalLoadBase<T> : EvalBase<T>
    {
        [SerializeToJson]
        string Key;
        /// <summary>
        /// Called only with a non-null value that was found in the store.
        /// </summary>
        protected abstract T Convert(object o);
        // anything can be stored into a value store.
        public override TargetFlagSet TargetFlags
        {
            get
            {
                // The stored value could be any kind of entity, so every target flag is reported.
                return TargetFlagPreset.Any;
            }
        }
        public override TriggerSet TriggerFlags
        {
            get
            {
                // A load depends only on the per-activation store, not on game events, so no
                // trigger re-evaluates it.
                return TriggerSet.None;
            }
        }

        protected EvalLoadBase()
        {
            Key = null;
        }
        public EvalLoadBase(string key)
        {
            XDebug.Verify(key != null);
            Key = key;
        }

        public override T Evaluate(ref SActivationContext context)
        {
            if (XDebug.Verify(!String.IsNullOrEmpty(Key)))
            {
                if (XDebug.Verify(context.ValueStore != null))
                {
                    object value;
                    // A missing key and a stored null are treated the same: a warning that lists
                    // the available keys, then default(T).
                    if (XDebug.Verify(context.ValueStore.TryGetValue(Key, out value)) && value != null)
                    {
                        return Convert(value);
                    }
                    else
                    {
                        XDebug.LogWarning("Failed to get key: {0}. Available keys: {1}. GameId={2}; Actor:{3}; Ability:{4}",
                            Key, String.Join(", ", context.ValueStore.Keys.ToArray()), context.sgame.GameId, context.sactor, context.Ability);
                    }
                }
                else
                {
                    XDebug.LogWarning("Value store is null. Key={0}; GameId={1}; Actor:{2}; Ability:{3}",
                            Key, context.sgame.GameId, context.sactor, context.Ability);
                }
            }
            // Reached on any failure. long loads give 0, string and entity loads give null.
            return default(T);
        }
    }

    [Preserve]
    class EvalLoadLong : EvalLoadBase<long>
    {
        private EvalLoadLong()
        {
        }

        public EvalLoadLong(string key) : base(key)
        {
        }

        protected override long Convert(object o)
        {
            return ConvertToLong(o);
        }
        public static long ConvertToLong(object o)
        {
            var type = o.GetType();
            // Matches the exact runtime type, so boxed enums and other types fall through to 0.
            if (type == typeof(long)) { return (long)o; }
            else if (type == typeof(int)) { return (int)o; }
            else if (type == typeof(byte)) { return (byte)o; }
            else if (type == typeof(sbyte)) { return (sbyte)o; }
            else if (type == typeof(char)) { return (char)o; }
            else if (type == typeof(short)) { return (short)o; }
            else if (type == typeof(ushort)) { return (ushort)o; }
            else if (type == typeof(uint)) { return (uint)o; }
            else if (type == typeof(ulong)) { return (long)(ulong)o; }
            else if (type == typeof(float)) { return (long)(float)o; }
            else if (type == typeof(double)) { return (long)(double)o; }
            else if (type == typeof(decimal)) { return (long)(decimal)o; }
            else
            {
                return 0;
            }
        }
    }
    [Preserve]
    class EvalLoadString : EvalLoadBase<string>
    {
        private EvalLoadString()
        {
        }

        public EvalLoadString(string key) : base(key)
        {
        }

        protected override string Convert(object o)
        {
            return o != null ? o.ToString() : null;
        }
    }
    [Preserve]
    class EvalLoadEntity : EvalLoadBase<ISEntity>
    {
        private EvalLoadEntity()
        {
        }

        public EvalLoadEntity(string key) : base(key)
        {
        }

        protected override ISEntity Convert(object o)
        {
            XDebug.Verify(o is ISEntity, "Failed to convert {0} into ISEntity", o);
            // A value of the wrong type fails the check and yields null.
            return o as ISEntity;
        }
    }
    /// <summary>
    /// Special eval that should not be cached, as 
    /// special context is needed to evaluate this correctly.
    /// </summary>
    [Preserve]
    class EvalSelectedEntity : EvalBase<IEntity>
    {

        public override IEntity Evaluate(ref SActivationContext context)
        {
            // Reads global selection state instead of the context, so the result depends on the UI
            // at call time.
            if (SelectionController.FrontPlayer == null)
            {
                return null;
            }
            return SelectionController.FrontPlayer.SelectedObject as IEntity;
        }
    }
    /// <summary>
    /// Special eval that should not be cached, as 
    /// special context is needed to evaluate this correctly.
    /// </summary>
    [Preserve]
    class EvalSlowFindGameObjectByName : EvalBase<UnityEngine.GameObject>
    {
        [SerializeToJson]
        string ObjectName;

        public EvalSlowFindGameObjectByName(string objectName)
        {
            ObjectName = objectName;
        }

        public override UnityEngine.GameObject Evaluate(ref SActivationContext context)
        {
            object obj;
            UnityEngine.GameObject value;
            var valueStore = context.ValueStore;
            // A GameObject stored under ObjectName takes priority. The scene-wide search, which
            // includes inactive objects, runs only when there is no store, no entry, or an entry
            // that is not a GameObject.
            if (valueStore == null || !valueStore.TryGetValue(ObjectName, out obj) || (value = obj as UnityEngine.GameObject) == null)
            {
                value = GameObjectUtil.SlowFindByNameIncludeInactive(ObjectName);
            }
            return value;
        }
    }
    
    [Preserve]
    class EvalSEntityToEntity<TEntity> : EvalUnaryBase<ISEntity, TEntity> where TEntity : class, IEntity
    {
        private EvalSEntityToEntity() : base(null)
        {
        }

        public EvalSEntityToEntity(IEval<ISEntity> subexpression) : base(subexpression)
        {
        }

        public override TEntity Evaluate(ref SActivationContext context)
        {
            var entity = this.Subexpression.Evaluate(ref context);
            if (XDebug.Verify(entity != null))
            {
                // Maps the simulation entity to its presentation entity through the global
                // GameController; the lookup result is returned as is.
                return GameController.Instance.TryGetEntity<TEntity>(entity);
            }
            return null;
        }
    }
    [Preserve]
    class EvalSEntityToEntity : EvalSEntityToEntity<IEntity>
    {
        private EvalSEntityToEntity() : base(null)
        {
        }

        public EvalSEntityToEntity(IEval<ISEntity> subexpression) : base(subexpression)
        {
        }
    }

    [Preserve]
    class EvalGetGameObject : EvalUnaryBase<IEntity, UnityEngine.GameObject>
    {
        private EvalGetGameObject() : base(null)
        {
        }
        public EvalGetGameObject(IEval<IEntity> subexpression) : base(subexpression)
        {
        }

        public override UnityEngine.GameObject Evaluate(ref SActivationContext context)
        {
            var target = Subexpression.Evaluate(ref context);
            if (XDebug.Verify(target != null))
            {
                // Null when the entity has no MonoBehaviour; the check then fails and the node
                // returns null.
                var self = target.ToMonoBehaviour();
                if (XDebug.Verify(self != null))
                {
                    return self.gameObject;
                }
            }
            return null;
        }
    }
}
