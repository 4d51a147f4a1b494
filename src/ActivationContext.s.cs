/*
 * A small value type holding the entities an action targets, in one of several shapes chosen by a
 * private tag, with a single object field whose meaning depends on that tag. Constructors pick the
 * shape from how many entities they receive, and Target, GetTargets and Count read it back by
 * switching on the tag. CopyFromUsingSGame rebuilds the same shape against another SGame by
 * looking each entity up by its Iid. ReplaceTarget and ReplaceTargets change the held entities in
 * place.
 */
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public struct ACTargets
    {
        /// <summary>
        /// Shared empty value with a None tag and a null payload; because ACTargets is a struct,
        /// each read of this field yields its own copy.
        /// </summary>
        public static ACTargets None = new ACTargets {type = Type.None};

        private enum Type
        {
            None,
            Single,
            List,
            Tree
        }

        /// <summary>
        /// Decides how obj is read: None keeps null, Single keeps one ISEntity, List keeps a List
        /// of ISEntity.
        /// </summary>
        private Type type;
        private object obj;

        /// <summary>
        /// A List payload gets a fresh list, so adding or removing entries on the copy leaves the
        /// source unchanged, though the entities themselves are shared.
        /// </summary>
        public ACTargets(ACTargets other)
        {
            type = other.type;
            switch (type) {
                case Type.List:
                    obj = new List<ISEntity>(other.obj as List<ISEntity>);
                    break;
                case Type.Tree:
                    XDebug.LogError("NYI");
                    obj = other.obj;
                    break;
                default:
                    obj = other.obj;
                    break;
            }
        }
        public ACTargets(ISEntity target)
        {
            type = Type.Single;
            obj = target;
        }
        /// <summary>
        /// The sequence is enumerated once by Count() and again to build the list or take First(),
        /// so a lazily produced sequence is walked twice. Three entities give a List, one gives
        /// Single, and none gives None with a null payload.
        /// </summary>
        public ACTargets(IEnumerable<ISEntity> targets)
        {
            var count = targets.Count();
            if (count > 1) {
                type = Type.List;
                obj = new List<ISEntity>(targets);
            } else if (count == 1) {
                type = Type.Single;
                obj = count == 1 ? targets.First() : NullSEntity.Instance;
            } else {
                type = Type.None;
                obj = null;
            }
        }

        /// <summary>
        /// Missing or null lookups become NullSEntity.Instance instead of being dropped, so a
        /// rebound list keeps the source's length and order.
        /// </summary>
        public void CopyFromUsingSGame(SGame sgame, ACTargets copySource)
        {
            type = copySource.type;
            switch (type) {
                case Type.None:
                    obj = copySource.obj;
                    break;
                case Type.Single:
                {
                    var se = copySource.obj as ISEntity;
                    if (!XDebug.Verify(se != null)) {
                        obj = NullSEntity.Instance;
                        break;
                    }
                    // The NullSEntity placeholder has no entity in the game to find, so it stays a
                    // placeholder instead of being looked up.
                    if (se != NullSEntity.Instance) {
                        var newse = sgame.GetEntity(se.Iid);
                        if (XDebug.Verify(newse != null))
                            obj = newse;
                        else
                            obj = NullSEntity.Instance;
                    } else obj = NullSEntity.Instance;
                    break;
                }
                case Type.List:
                {
                    var list = new List<ISEntity>();
                    // The empty list is assigned before filling, so a source with no readable list
                    // still leaves a List-tagged value holding an empty list.
                    obj = list; 
                    var otherList = copySource.obj as List<ISEntity>;
                    if (XDebug.Verify(otherList != null)) {
                        foreach (var se in otherList) {
                            var newse = sgame.GetEntity(se.Iid);
                            if (XDebug.Verify(newse != null))
                                list.Add(newse);
                            else
                                list.Add(NullSEntity.Instance);
                        }
                    }
                    break;
                }
                default:
                    XDebug.LogError($"Not implemented: {type}");
                    break;
            }
        }

        /// <summary>
        /// For a List this returns only the first entity, and null when that list is empty.
        /// </summary>
        public ISEntity Target
        {
            get
            {
                switch (type) {
                    case Type.None:
                        return null;
                    case Type.Single:
                        return obj as ISEntity;
                    case Type.List:
                    {
                        var list = obj as List<ISEntity>;
                        if (!XDebug.Verify(list != null))
                            return null;
                        return list.Count <= 0 ? null : list[0];
                    }
                    case Type.Tree:
                    default:
                        XDebug.LogError($"NYI");
                        return null;
                }
            }
        }
        /// <summary>
        /// None counts as singular as well, so a caller that checks this can still get null from
        /// Target.
        /// </summary>
        public bool IsSingularTarget => type == Type.None || type == Type.Single;

        /// <summary>
        /// Runs lazily: nothing is read until the result is enumerated.
        /// </summary>
        public IEnumerable<ISEntity> GetTargets()
        {
            switch (type) {
                case Type.None:
                    yield break;
                case Type.Single:
                    yield return obj as ISEntity;
                    break;
                case Type.List:
                {
                    var list = obj as List<ISEntity>;
                    if (!XDebug.Verify(list != null))
                        yield break;
                    foreach (var t in list) {
                        yield return t;
                    }
                    break;
                }
                case Type.Tree:
                    XDebug.LogError($"NYI");
                    break;
            }
        }
        public int Count
        {
            get {
                switch (type) {
                    case Type.None:
                        return 0;
                    case Type.Single:
                        return 1;
                    case Type.List:
                    {
                        var list = obj as List<ISEntity>;
                        if (!XDebug.Verify(list != null))
                            return 0;
                        return list.Count;
                    }
                    case Type.Tree:
                        XDebug.LogError($"NYI");
                        break;
                    default:
                        XDebug.LogError($"Unhandled actarget type");
                        break;
                }
                return 0;
            }
        }
        
        /// <summary>
        /// Only a Single value may be changed here; passing null turns it into None, so the payload
        /// matches the None shape.
        /// </summary>
        public void ReplaceTarget(ISEntity value)
        {
            if(!XDebug.Verify(type == Type.Single))
                return;
            if (value == null)
                type = Type.None;
            obj = value;
        }
        /// <summary>
        /// Returns at most count leading entries in a new list; with count 5 and three held
        /// entities the result has three, and a zero or negative count gives an empty list.
        /// </summary>
        public List<ISEntity> CopyTargets(int count)
        {
            if (!XDebug.Verify(type == Type.List))
                return null;
            var list = obj as List<ISEntity>;
            if (!XDebug.Verify(list != null))
                return null;
            var retval = new List<ISEntity>();
            for (var i = 0; i < XMath.Min(count, list.Count); ++i) {
                retval.Add(list[i]);
            }
            return retval;
        }
        
        /// <summary>
        /// A list of two or more is kept by reference rather than copied, so later changes the
        /// caller makes to that list show through here.
        /// </summary>
        public void ReplaceTargets(List<ISEntity> replacementTargets)
        {
            if (replacementTargets == null || replacementTargets.Count == 0) {
                type = Type.None;
                obj = null;
            } else if (replacementTargets.Count == 1) {
                type = Type.Single;
                obj = replacementTargets[0];
            } else {
                type = Type.List;
                obj = replacementTargets;
            }
        }
    }
}
