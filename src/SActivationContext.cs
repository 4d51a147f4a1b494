/*
 * Carries everything an activation needs while it runs. That is the game, the acting entity,
 * current and original targets, triggers, source and destination lanes, and the lanes that started
 * it. It also holds the actor–target relation, the card ability and an optional key-value store
 * for evaluated values. The many constructors chain into three base constructors that assign every
 * field and leave relation as Relation.Invalid. Outer constructors derive lanes from entities
 * through getLane, then overwrite relation explicitly, through sgame.GetRelation, or with
 * Relation.Owner when there is no target.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public struct SActivationContext
    {
        public SGame sgame;
        public Relation relation;
        public ISEntity sactor;
        public ACTargets targets;
        /// <summary>
        /// Targets as first given. Depending on the constructor, this is ACTargets.None, the
        /// caller's value, or the same value assigned to targets.
        /// </summary>
        public ACTargets originalTargets;

        public TriggerSet triggers;

        /// <summary>
        /// Lanes of the actor and target. A value of -1 means no lane, which is what getLane
        /// returns for a null entity.
        /// </summary>
        public int srcLane;
        public int dstLane;

        /// <summary>
        /// This is the lane that caused the action to trigger. This has nothing to do with the card, This is primarily
        /// used for UntypedSource targets.
        /// </summary>
        public int originalLane;
        /// <summary>
        /// This is the source of the action, every action has a source. This primarily used for UntypedSoure targets.
        /// </summary>
        public int originalSrcLane;

        /// <summary>
        /// This is the card effect referenced by this actions "actor".
        /// 
        /// This will be present on all card effects and is basically always for typed actions, and its only here so we don't accidentally 
        /// prevent those actions from functioning.
        /// 
        /// This is not present on untyped actions, and is ignored by them.
        /// </summary>
        public SCardAbility Ability;

        /// <summary>
        /// Stays null until something sets it. Readers go through TryGetValue, which treats a
        /// missing store like a missing key.
        /// </summary>
        public IDictionary<string, object> ValueStore { get; set; }

        /// <summary>
        /// Because this is a struct, the store created here belongs only to this instance. A copy
        /// of the context taken earlier still holds null.
        /// </summary>
        public IDictionary<string, object> GetOrCreateValueStore()
        {
            if (ValueStore == null)
            {
                ValueStore = EvalValueStore.Create();
            }

            return ValueStore;
        }

        /// <summary>
        /// Succeeds only when the store exists, holds the key, and the stored object is a T.
        /// Otherwise value is default(T). For example, a boxed int read as long gives false and 0.
        /// </summary>
        public bool TryGetValue<T>(string key, out T value)
        {
            if (ValueStore != null && ValueStore.TryGetValue(key, out object item) && item is T tItem)
            {
                value = tItem;
                return true;
            }

            value = default(T);
            return false;
        }

        public ISEntity STarget => targets.Target;
        public STeam Team
        {
            get
            {
                // Without an actor there is no player to map, so Verify reports it and the
                // property returns null. Otherwise the actor's player index is mapped to a team
                // index and then to the team.
                if (!XDebug.Verify(sactor != null))
                    return null;

                int teamIdx = sgame.GetTeamIndex(sactor.GetPlayerIdx(sgame));
                return sgame.GetTeam(teamIdx);
            }
        }

        /// <summary>
        /// Copies the scalar fields and references and rebuilds both target holders through the
        /// ACTargets constructor. It creates a store from the source's entries only when the source
        /// has one.
        /// </summary>
        public SActivationContext(SActivationContext other)
        {
            sgame = other.sgame;
            relation = other.relation;
            sactor = other.sactor;
            targets = new ACTargets(other.targets);
            originalTargets = new ACTargets(other.originalTargets);
            triggers = other.triggers;

            srcLane = other.srcLane;
            dstLane = other.dstLane;
            originalLane = other.originalLane;
            originalSrcLane = other.originalSrcLane;

            Ability = other.Ability;
            ValueStore = other.ValueStore != null ? EvalValueStore.Create(other.ValueStore) : null;
        }
        
        /// <summary>
        /// Runs the full copy first, then replaces the store that copy built with the one given,
        /// which may be null.
        /// </summary>
        public SActivationContext(SActivationContext other, IDictionary<string, object> valueStore) : this(other)
        {
            ValueStore = valueStore;
        }

        /// <summary>
        /// A copy with a different trigger set; every other field comes from the copy constructor.
        /// </summary>
        public SActivationContext(SActivationContext other, TriggerSet triggers)
            : this(other)
        {
            this.triggers = triggers;
        }

        /// <summary>
        /// Base constructor for callers that already hold ACTargets and know all four lanes.
        /// Relation starts as Invalid and Ability as null.
        /// </summary>
        public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ACTargets stargets, ACTargets originalTargets, int srcLane, int dstLane, int originalSrcLane, int originalLane, IDictionary<string, object> valueStore = null)
        {
            this.sgame = sgame;
            this.relation = Relation.Invalid;
            this.sactor = sactor;
            this.triggers = triggers;
            this.targets = stargets;
            this.originalTargets = originalTargets;

            this.srcLane = srcLane;
            this.dstLane = dstLane;
            this.originalLane = originalLane;
            this.originalSrcLane = originalSrcLane;

            Ability = null;
            ValueStore = valueStore;
        }

        public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity starget, ACTargets originalTargets, int srcLane, int dstLane, int originalSrcLane, int originalLane, IDictionary<string, object> valueStore = null)
            : this(sgame, sactor, triggers, new ACTargets(starget), originalTargets, srcLane, dstLane, originalSrcLane, originalLane, valueStore)
        { }

        /// <summary>
        /// Single-target base: originalTargets is None and both original lanes are -1, so no
        /// earlier target is recorded.
        /// </summary>
        public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity starget, int srcLane, int dstLane, IDictionary<string, object> valueStore = null)
        {
            this.sgame = sgame;
            this.relation = Relation.Invalid;
            this.sactor = sactor;

            this.triggers = triggers;

            this.targets = new ACTargets(starget);
            this.originalTargets = ACTargets.None;

            this.srcLane = srcLane;
            this.dstLane = dstLane;
            this.originalSrcLane = -1;
            this.originalLane = -1;

            Ability = null;
            ValueStore = valueStore;
        }

        /// <summary>
        /// Multi-target base: the original targets and original lanes start equal to the current
        /// ones. For example, srcLane 2 and dstLane 4 give originalSrcLane 2 and originalLane 4.
        /// </summary>
        public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, IEnumerable<ISEntity> stargets, int srcLane, int dstLane, IDictionary<string, object> valueStore = null)
        {
            this.sgame = sgame;
            this.relation = Relation.Invalid;
            this.sactor = sactor;

            this.triggers = triggers;

            this.targets = new ACTargets(stargets);
            this.originalTargets = targets;

            this.srcLane = srcLane;
            this.dstLane = dstLane;
            this.originalSrcLane = srcLane;
            this.originalLane = dstLane;

            Ability = null;
            ValueStore = valueStore;
        }

        /// <summary>
        /// No triggers and the shared null entity as target, with both lanes -1 and relation left
        /// Invalid.
        /// </summary>
        public SActivationContext(SGame sgame, ISEntity sactor, IDictionary<string, object> valueStore = null)
            : this(sgame, sactor, TriggerSet.None, NullSEntity.Instance, -1, -1, valueStore)
        { }

        /// <summary>
        /// Targetless form with relation Owner. srcLane comes from the actor's lane, and dstLane is
        /// fixed at 0.
        /// </summary>
        public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, IDictionary<string, object> valueStore = null)
            : this(sgame, sactor, triggers, NullSEntity.Instance, getLane(sactor), 0, valueStore)
        {
            relation = Relation.Owner;
        }

        /// <summary>
        /// Lanes are read from the actor and the target, and the relation for that pair is asked of
        /// the game.
        /// </summary>
        public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity starget, ACTargets originalTarget, int originalSrcLane, int originalLane, IDictionary<string, object> valueStore = null)
            : this(sgame, sactor, triggers, starget, originalTarget, getLane(sactor), getLane(starget), originalSrcLane, originalLane, valueStore)
        {
            this.relation = sgame.GetRelation(sactor, starget);
        }

        public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity starget, IDictionary<string, object> valueStore = null)
            : this(sgame, sactor, triggers, starget, ACTargets.None, getLane(sactor), getLane(starget), -1, -1, valueStore)
        {
            this.relation = sgame.GetRelation(sactor, starget);
        }

        public SActivationContext(SGame sgame, ISEntity sactor, Relation relation, TriggerSet triggers, IEnumerable<ISEntity> stargets, int srcLane, int dstLane, IDictionary<string, object> valueStore = null)
            : this(sgame, sactor, triggers, stargets, srcLane, dstLane, valueStore)
        {
            this.relation = relation;
        }

        public SActivationContext(SGame sgame, ISEntity sactor, Relation relation, TriggerSet triggers, ISEntity starget, int srcLane, int dstLane, IDictionary<string, object> valueStore = null)
            : this(sgame, sactor, triggers, starget, srcLane, dstLane, valueStore)
        {
            this.relation = relation;
        }

        public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity starget, int targetLane, IDictionary<string, object> valueStore = null)
            : this(sgame, sactor, triggers, starget, getLane(sactor), targetLane, valueStore)
        {
            this.relation = sgame.GetRelation(sactor, starget);
        }

        /// <summary>
        /// dstLane comes from the first target, so stargets must hold at least one element. An
        /// empty array throws IndexOutOfRangeException before any field is set, and a null first
        /// element gives -1.
        /// </summary>
        public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity[] stargets, IDictionary<string, object> valueStore = null)
            : this(sgame, sactor, triggers, stargets, getLane(sactor), getLane(stargets[0]), valueStore)
        { }

        public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity starget, Relation relation, IDictionary<string, object> valueStore = null)
            : this(sgame, sactor, triggers, starget, getLane(sactor), getLane(starget), valueStore)
        {
            this.relation = relation;
        }

        public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, ISEntity starget, ACTargets originalTargets, Relation relation, int srcLane, int dstLane, int originalSrcLane, int originalLane, IDictionary<string, object> valueStore = null)
            : this(sgame, sactor, triggers, starget, originalTargets, srcLane, dstLane, originalSrcLane, originalLane, valueStore)
        {
            this.relation = relation;
        }

        /// <summary>
        /// Targetless form with lanes chosen by the caller and relation Owner.
        /// </summary>
        public SActivationContext(SGame sgame, ISEntity sactor, TriggerSet triggers, int srcLane, int dstLane, IDictionary<string, object> valueStore = null)
            : this(sgame, sactor, triggers, NullSEntity.Instance, srcLane, dstLane, valueStore)
        {
            relation = Relation.Owner;
        }

        private static int SafeSPlayerIndex(SPlayer splayer)
        {
            return splayer?.Index ?? -1;
        }

        /// <summary>
        /// A negative player index from the actor yields null instead of a player lookup.
        /// </summary>
        public SPlayer ActingPlayer
        {
            get
            {
                int index = sactor.GetPlayerIdx(sgame);
                return index < 0 ? null : sgame.GetPlayer(index);
            }
        }

        public int TargetCount
        {
            get
            {
                return targets.Count;
            }
        }

        public bool IsSingularTarget
        {
            get
            {
                return targets.IsSingularTarget;
            }
        }

        public IEnumerable<ISEntity> GetTargets()
        {
            return targets.GetTargets();
        }

        public IEnumerable<ISEntity> GetOriginalTargets()
        {
            return originalTargets.GetTargets();
        }

        public void ReplaceTarget(ISEntity value)
        {
            targets.ReplaceTarget(value);
        }

        public List<ISEntity> CopyTargets(int count)
        {
            return targets.CopyTargets(count);
        }

        public void ReplaceTargets(List<ISEntity> replacementTargets)
        {
            targets.ReplaceTargets(replacementTargets);
        }

        /// <summary>
        /// Maps a null entity to -1. The shared null entity is itself not null, so its own Lane
        /// value is used.
        /// </summary>
        private static int getLane(ISEntity entity)
        {
            if (entity == null)
                return -1;
            return entity.Lane;
        }
    }
}
