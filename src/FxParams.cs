/*
 * Describes the endpoints and strength of an effect. FxEntity wraps either a scene object or a
 * fixed player index and pose. For a scene object, its Entity component, owning player and pose
 * are re-read from the scene at most once per frame. The first resolution also captures the
 * initial pose. FxParams bundles a source and a target FxEntity with an optional intensity and an
 * auto-destroy flag.
 */
namespace BrisaTec.Ccg
{
    using UnityEngine;
    using System;
    using Object = UnityEngine.Object;
    using Sett = ClearUiFxUnitySettings;
    using BrisaTec.Util;

    [Serializable]
    public class FxEntity 
    {
        /// <summary>
        /// -1 means no owning player. It is overwritten from the entity's IEntity when one is
        /// found.
        /// </summary>
        [SerializeField] private int playerIdx = -1;
        [SerializeField] private GameObject gameObject;
        [SerializeField] private Vector3 position;
        [SerializeField] private Vector3 eulerAngles;
        [SerializeField] private Vector3 scale;
        [SerializeField] private Vector3 initialPosition;
        [SerializeField] private Vector3 initialEulerAngles;
        [SerializeField] private Vector3 initialScale;

        /// <summary>
        /// This field is not serialized; resolve re-derives it from gameObject.
        /// </summary>
        private Entity entity;

        public GameObject GameObject {
            get { return gameObject; }
            set {
                if (gameObject != value) {
                    gameObject = value;
                    // Clearing the object also drops the entity and the player, but the last
                    // resolved pose is kept.
                    if (value == null) {
                        entity = null;
                        playerIdx = -1;
                    }
                    // Resetting the frame stamp forces resolve to run now and to recapture the
                    // initial pose for the new object.
                    resolveFrameCount = -1;
                    resolve();
                }
            }
        }
        public Entity Entity {
            get { return entity; }
            // Setting null clears the game object and the entity; otherwise the entity field is
            // updated through resolve.
            set { GameObject = value != null ? value.gameObject : null; }
        }
        public int PlayerIdx {
            get { resolve(); return playerIdx; }
        }
        public Vector3 Position {
            get { resolve(); return position; }
        }
        public Vector3 EulerAngles {
            get { resolve(); return eulerAngles; }
        }
        public Vector3 Scale {
            get { resolve(); return scale; }
        }
        public Vector3 InitialPosition {
            get { resolve(); return initialPosition; }
        }
        public Vector3 InitialEulerAngles {
            get { resolve(); return initialEulerAngles; }
        }
        public Vector3 InitialScale {
            get { resolve(); return initialScale; }
        }
        /// <summary>
        /// Holds the Time.frameCount of the last resolve, or -1 before the first one. Getters reuse
        /// the cached values within the same frame.
        /// </summary>
        private int resolveFrameCount = -1;

        public FxEntity() { }
        public FxEntity(GameObject gameObject) {
            this.gameObject = gameObject;
            resolve();
        }
        public static implicit operator FxEntity(GameObject gameObject) {
            return new FxEntity(gameObject);
        }
        public FxEntity(Entity entity) {
            this.gameObject = entity != null ? entity.gameObject : null;
            resolve();
        }
        public static implicit operator FxEntity(Entity entity) {
            return new FxEntity(entity);
        }
        /// <summary>
        /// Without a game object, resolve leaves these values untouched, so the pose stays fixed. A
        /// null transform gives a position and angles of zero and a scale of one.
        /// </summary>
        public FxEntity(int playerIdx, Transform transform) {
            this.playerIdx = playerIdx;
            this.position = transform != null ? transform.position : Vector3.zero;
            this.eulerAngles = transform != null ? transform.eulerAngles : Vector3.zero;
            this.scale = transform != null ? transform.lossyScale : Vector3.one;
            resolve();
        }
        public FxEntity(int playerIdx, Vector3 position, Vector3 eulerAngles, Vector3 scale) {
            this.playerIdx = playerIdx;
            this.position = position;
            this.eulerAngles = eulerAngles;
            this.scale = scale;
            resolve();
        }
        void resolve() {
            // Repeated getter calls within one frame return the cached values, and the next frame
            // rereads the transform.
            if (resolveFrameCount == Time.frameCount) {
                return;
            }
            if (gameObject != null) {
                entity = gameObject.GetComponent<Entity>();
                position = gameObject.transform.position;
                eulerAngles = gameObject.transform.eulerAngles;
                scale = gameObject.transform.lossyScale;
            }
            if (entity != null && entity.IEntity != null) {
                playerIdx = entity.IEntity.PlayerIdx;
            }
            if (entity != null) {
                // Cards and creatures report the pose of their child Animation rather than their
                // root transform. If there is no Animation, Verify fails and the root pose read
                // above stays.
                if (entity is Card || entity is Creature) {
                    var animation = entity.GetComponentInChildren<Animation>();
                    if (XDebug.Verify(animation != null)) {
                        position = animation.transform.position;
                        eulerAngles = animation.transform.eulerAngles;
                        scale = animation.transform.lossyScale;
                    }
                }
                else if (entity is Player) {
                    Player player = entity as Player;
                    if (player != null) {
                        position = player.Portrait.portraitImage.transform.position;
                        eulerAngles = player.Portrait.portraitImage.transform.eulerAngles;
                        scale = player.Portrait.portraitImage.transform.lossyScale;
                    }
                }
            }
            // Only the first resolve captures the initial pose, so the Initial values stay fixed
            // while Position and the others track the object.
            if (resolveFrameCount == -1) {
                initialPosition = position;
                initialEulerAngles = eulerAngles;
                initialScale = scale;
            }
            resolveFrameCount = Time.frameCount;
        }
    }

    [Serializable]
    public class FxParams
    {
        public FxEntity Source;
        public FxEntity Target;
        /// <summary>
        /// Unity's serializer does not store nullable ints, so the value is split into a flag and a
        /// plain int. Setting null stores false and 0.
        /// </summary>
        public int? Intensity {
            get { return HasIntensity ? IntensityValue : default(int?); }
            set {
                HasIntensity = value != null;
                IntensityValue = value ?? default(int);
            }
        }
        [SerializeField] bool HasIntensity;
        [SerializeField] int IntensityValue;
        public bool AutoDestroyOnEnd = true;

        public FxParams() { 
            Source = new FxEntity(); 
            Target = new FxEntity(); 
        }
        public FxParams(
            FxEntity source = null, FxEntity target = null, int? intensity = null) 
        { 
            Source = source ?? new FxEntity(); 
            Target = target ?? new FxEntity(); 
            Intensity = intensity;
        }
    }

}
