/*
 * Plays a named FX prefab when this node initializes and stops it when this node stops. Source,
 * target and intensity come from the root's parameters through virtual hooks, which subclasses
 * override to redirect them.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class FxPersistentParamOverride : FxNode
	{
		public string PrefabName;
        static readonly GUID TargetAbilityGuid = new GUID(443141045780009599ul);
        /// <summary>
        /// This field is static, so one count is shared by every instance of this class and its
        /// subclasses, while each component checks it against its own InstanceLimit.
        /// </summary>
        static int InstanceCount = 0;
        public int InstanceLimit = 100;
        private const int LaneIndexValueIndex = 1;
        FxRoot SpawnedFx;

        protected virtual FxEntity GetSource(FxRoot fxRoot) {
            return fxRoot.FxParams.Source;
        }

        protected virtual FxEntity GetTarget(FxRoot fxRoot) {
            return fxRoot.FxParams.Target;
        }

        protected virtual int? GetIntensity(FxRoot fxRoot) {
            return fxRoot.FxParams.Intensity;
        }

        protected override bool OnInitialize(FxRoot fxRoot) {
            if (!base.OnInitialize(fxRoot)) {
                XDebug.LogWarning("Failed to initialize base");
                return false;
            }

            if (InstanceCount >= InstanceLimit) {
                XDebug.LogWarning("Attempt to create {0}. InstanceCount: {1}, InstanceLimit: {2}", this, InstanceCount, InstanceLimit);
                return false;
            }

            var spawnParams = new FxParams(
                GetSource(fxRoot),
                GetTarget(fxRoot),
                GetIntensity(fxRoot)
            );

            SpawnedFx = FxRoot.PlayFromResource(PrefabName, spawnParams);
            // The count rises only when a spawn succeeded. This matches the decrement in OnStopFx,
            // which also runs only while a spawn is held.
            if (SpawnedFx != null) {
                InstanceCount++;
            }
            return true;
        }

        protected override void OnStartFx() {
        }

        protected override bool OnStopFx(bool hardStop) {
            if (SpawnedFx != null) {
                SpawnedFx.StopFx(hardStop);
                SpawnedFx = null;
                InstanceCount--;
            }
            return true;
        }

    }
}
