/*
 * Defines the entries of a trigger queue: each node pairs a Type tag with the SActivationContext
 * it runs in, and subclasses add a payload, either a source IID with a set of ability GUIDs or a
 * damage amount whose constructor fixes the tag to DamageArtifacts. Each class overrides ToString
 * to render the node as one line of text.
 */
using System.Collections.Generic;
using System.Text;

namespace BrisaTec.Ccg {
    public class TriggerQueueNode {
        public Type type;

        public SActivationContext context;

        public TriggerQueueNode(Type type, SActivationContext context) {
            this.type = type;
            this.context = context;
        }

        public override string ToString() {
            // Renders only the tag, e.g. "TriggerQueueNode(type=ActivateAbility;)"; the context is
            // not shown.
            return string.Format(string.Format("TriggerQueueNode(type={0};)", type), System.Array.Empty<object>());
        }

        /// <summary>
        /// Invalid is the first member, so an unassigned or default Type value reads as Invalid.
        /// </summary>
        public enum Type { 
            Invalid,
            ActivateAbility,
            SuppressedSourceAbilities,
            UnsuppressSourcedAbilities,
            RemoveSourcedAbilities,
            UpdateConditionalEvalAbilities,
            AddMovingIntoRangeAbilities,
            ExpiresWhenSourceLeavesAbilities,
            ExpiresWhenSourceUnoccupiedAbilities,
            ExpiresWhenSourceOutOfRangeAbilities,
            ExpiresWhenSourceRelationChangedAbilities,
            ExpireTagRestrictedAbilities,
            CheckPersistWhileEvalAbilities,
            FinalizeEnterPlay,
            FinalizeDeathRemoveFromPlay,
            FinalizeDeath,
            LeavePlay,
            Occupied,
            DamageArtifacts
        }
    }

    public class TriggerQueueNodeUpdateAbilities : TriggerQueueNode {
        public IID Source { get; private set; }

        public HashSet<GUID> AbilityGuids { get; private set; }

        /// <summary>
        /// The set is stored by reference, so later changes the caller makes to it are seen through
        /// AbilityGuids.
        /// </summary>
        public TriggerQueueNodeUpdateAbilities(Type type, SActivationContext context, IID source, HashSet<GUID> abilityGuids) : base(type, context) {
            Source = source;
            AbilityGuids = abilityGuids;
        }

        public override string ToString() {
            var sb = new StringBuilder();

            sb.AppendFormat(string.Format("TriggerQueueNodeUpdateAbilities(type={0};  source={1};  abilityGuids=", type, Source), System.Array.Empty<object>());

            // A null set prints "null", an empty set prints nothing before ')', and two GUIDs
            // print as "g1, g2"; the flag keeps the separator off the first entry.
            if (AbilityGuids != null) {
                var firstGuid = true;
                foreach (var abilityGuid in AbilityGuids) {
                    if (!firstGuid) sb.Append(", ");
                    sb.Append(abilityGuid.ToString());
                    firstGuid = false;
                }
            }
            else {
                sb.Append("null");
            }

            sb.Append(')');

            return sb.ToString();
        }
    }

    public class TriggerQueueNodeDamageArtifacts : TriggerQueueNode {
        public int Damage;
        public TriggerQueueNodeDamageArtifacts(SActivationContext context, int damage):base(Type.DamageArtifacts, context) {
            Damage = damage;
        }

        public override string ToString() {
            return string.Format(string.Format("TriggerQueueNodeDamageArtifact(type={0};  damage={1})", type, Damage),System.Array.Empty<object>());
        }
    }
}
