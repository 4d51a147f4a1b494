/*
 * Picks the target for a spawned persistent effect from game state instead of the effect's
 * parameters. When the source is a PlayerModifier with a living ability of a fixed GUID, the
 * ability's third value is evaluated as an instance id and the matching Entity becomes the target.
 * Every failure falls back to the inherited target.
 */
using UnityEngine;
using System.Linq;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class FxImperativeBell : FxPersistentParamOverride
    {
        static readonly GUID TargetAbilityGuid = new GUID(823115443571267222ul);
        private const int AbilityValueIndex = 2;
        protected override FxEntity GetTarget(FxRoot fxRoot) {
            var sourcePlayerModifier = fxRoot.FxParams.Source.Entity as PlayerModifier;
            if (sourcePlayerModifier != null) {
                foreach (var ability in sourcePlayerModifier.Abilities.GetAbilities(sourcePlayerModifier.CardData)) {
                    // Only the first living ability with this GUID is examined. The break below
                    // ends the search whether or not a target was found.
                    if (ability.Data.guid == TargetAbilityGuid && ability.IsAlive) {
                        if (ability.Values.IsValidIdx(AbilityValueIndex)) {
                            var sourceEntity = 
                                GameController.Instance.SGame.GetEntity(sourcePlayerModifier.Iid);
                            if (sourceEntity != null) {
                                var context = 
                                    new SActivationContext(
                                        GameController.Instance.SGame, sourceEntity, default);
                                // The value is evaluated in a context built on the modifier's own
                                // entity in SGame, so if that entity is missing, evaluation is
                                // skipped.
                                var targetIid = ability.Values[AbilityValueIndex].EvaluateInteger(ref context);
                                // The integer is reinterpreted as an unsigned instance id, and a
                                // failed lookup only logs a warning.
                                var target = GameController.Instance.TryGetObject<Entity>(new IID((uint)targetIid));
                                if (target != null) {
                                    return new FxEntity(target);
                                }
                                XDebug.LogWarning("Failed to ImperativeBell target from iid: {0}", targetIid);
                            }
                            else {
                                XDebug.LogWarning("Failed to ImperativeBell ssourcePlayerModifier from iid: {0}", sourcePlayerModifier.Iid);
                            }
                        }
                        else {
                            XDebug.LogWarning("Failed to ImperativeBell target iid from values. values index: {0} is invalid", AbilityValueIndex);
                        }
                        break;
                    }
                }
            }
            // Reached when the source is not a PlayerModifier, when no ability matches, or when
            // any lookup failed.
            return base.GetTarget(fxRoot);
        }
    }
}
