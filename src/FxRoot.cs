/*
 * Top-level fx component from which an effect sequence is created and started. Static helpers load
 * a prefab by name through the asset bundle loader under "FxPrefabs/", instantiate it and call
 * StartFx with FxParams. During initialization it resolves ContactTime and ReleaseTime from
 * configured time points, measured from its own begin or end or from a referenced fx that must
 * already be initialized. On start it records the game time, optionally reparents itself to a
 * named scene object, and pushes selected FxParams values into the Animators beneath it. When
 * stopped, it destroys its own GameObject if the params ask for auto-destroy.
 */
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;
using System;

namespace BrisaTec.Ccg
{
    [DisallowMultipleComponent]
    public class FxRoot : FxGroup
    {
        /// <summary>
        /// Runtime parameters for this presentation; not serialized, so prefab data never carries
        /// them. InjectAnimatorParams reads Intensity, Source and Target from here.
        /// </summary>
        [NonSerialized]
        public FxParams FxParams;
        /// <summary>
        /// Seconds from this root's begin, and BeginTime is forced to 0 in OnInitialize;
        /// resolveContactTime writes it.
        /// </summary>
        public float ContactTime { get; set; }
        /// <summary>
        /// Seconds from this root's begin, written by resolveReleaseTime, which may build on
        /// ContactTime.
        /// </summary>
        public float ReleaseTime { get; set; }
        /// <summary>
        /// Time.time captured in OnStartFx; it stays 0 until the first start, and FxTime treats 0
        /// as not started.
        /// </summary>
        public float StartGameTime { get; private set; }
        [Tooltip("Choose whether to block the source entity during the fx presentation sequence. Setting this to false can allow fx on the source to overlap with other fx on the source.")]
        public bool BlockSourceEntity = true;
        [Tooltip("Skips playing the fx if the effect has the following results.")]
        [SkipActivationOnResult]
        public ActivationResultType SkipActivationOnResult = ActivationResultType.DefaultFailed;
        [Tooltip("The contact time specifies when game state changes are applied, e.g. when target creature's health is reduced.")]
        public ContactTimePointT ContactTimePoint;
        [Tooltip("The release time specifies when subsequent effects can start.")]
        public ReleaseTimePointT ReleaseTimePoint;
        [Tooltip("The name of an object to reparent this fx to upon start. You can use / to specify a path.")]
        public string ReparentTarget;
        [Tooltip("Only set this when a programmer tells you to - uses original targets of an effect instead of redirected targets")]
        public bool UseOriginalTargets = false;

        [Tooltip("Parameters to be injected into every animator within this object or it's descendents.")]
        public AnimatorParameterInjectionsType AnimatorParameterInjections = null;

        /// <summary>
        /// Hashed once per type, so injection compares against AnimatorControllerParameter.nameHash
        /// without rehashing strings on each start.
        /// </summary>
        static int AnimParamHashIntensity = Animator.StringToHash("Intensity");
        static int AnimParamHashSourceLeftLane = Animator.StringToHash("SourceLeftLane");
        static int AnimParamHashSourceRightLane = Animator.StringToHash("SourceRightLane");
        static int AnimParamHashTargetLeftLane = Animator.StringToHash("TargetLeftLane");
        static int AnimParamHashTargetRightLane = Animator.StringToHash("TargetRightLane");

        /// <summary>
        /// Each flag turns on one parameter write in InjectAnimatorParams; with all flags false, no
        /// Animator lookup happens at all.
        /// </summary>
        [Serializable]
		public class AnimatorParameterInjectionsType
        {
            [Tooltip("Inject (int)Intensity = FxParams.Intensity")]
            public bool Intensity = false;
            [Tooltip("Inject (bool) SourceLeftLane = FxParams.Source is leftmost lane")]
            public bool SourceLeftLane = false;
            [Tooltip("Inject (bool) SourceRightLane = FxParams.Source is rightmost lane")]
            public bool SourceRightLane = false;
            [Tooltip("Inject (bool) TargetLeftLane = FxParams.Target is leftmost lane")]
            public bool TargetLeftLane = false;
            [Tooltip("Inject (bool) TargetRightLane = FxParams.Target is rightmost lane")]
            public bool TargetRightLane = false;
        }

        /// <summary>
        /// Seconds since this root started, for example StartGameTime 12.5 and Time.time 14.0 give
        /// 1.5; it is 0 when not running or never started.
        /// </summary>
        public float FxTime
        {
            get
            {
                if( !IsRunning || StartGameTime == 0.0f )
                    return 0.0f;
                return Time.time - StartGameTime;
            }
        }

        /// <summary>
        /// A time point is an anchor plus TimeDelta; ReferenceFx is only read for the two Reference
        /// types, and TimeDelta may be negative to land before the anchor.
        /// </summary>
        [Serializable]
        public struct ContactTimePointT
        {
            public enum Type
            {
                SelfEndTime,
                SelfBeginTime,
                ReferenceFxBeginTime,
                ReferenceFxEndTime,
            }

            public Type TimePointType;
            public float TimeDelta;
            public FxBase ReferenceFx;
        }

        /// <summary>
        /// Like the contact time point but with an extra ContactTime anchor, which is why release
        /// is resolved after contact.
        /// </summary>
        [Serializable]
        public struct ReleaseTimePointT
        {
            public enum Type
            {
                ContactTime,
                SelfBeginTime,
                SelfEndTime,
                ReferenceFxBeginTime,
                ReferenceFxEndTime,
            }

            public Type TimePointType;
            public float TimeDelta;
            public FxBase ReferenceFx;
        }

        /// <summary>
        /// StartGameTime is recorded first, so it already holds this start's time when
        /// base.OnStartFx runs.
        /// </summary>
        protected override void OnStartFx()
        {
            StartGameTime = Time.time;
            base.OnStartFx();

            // GameObject.Find accepts a slash-separated path; if nothing is found the fx only
            // warns and keeps its current parent.
            if ( !string.IsNullOrEmpty( ReparentTarget ) )
            {
                // SetParent with worldPositionStays false keeps the prefab's local position,
                // rotation and scale relative to the new parent.
                GameObject newParent = GameObject.Find( ReparentTarget );
                if ( newParent == null )
                    XDebug.LogWarning( "Could not find new parent {0} for fx {1}.", ReparentTarget, name );
                else
                    gameObject.transform.SetParent( newParent.transform, false );
            }

            // Runs after reparenting and injects into this object's own hierarchy.
            InjectAnimatorParams( this.gameObject );
        }

        /// <summary>
        /// The animators array starts null and is passed by ref, so the Animator lookup happens at
        /// most once and only when the first enabled flag needs it. Intensity is skipped when
        /// FxParams.Intensity has no value; each lane flag writes true only when the Source or
        /// Target lane constraint type matches that side, and false otherwise.
        /// </summary>
        public void InjectAnimatorParams( GameObject parentObject )
        {
            Animator[] animators = null;
            // The value is boxed as object, and its runtime type decides whether SetBool,
            // SetInteger or SetFloat is used.
            if( AnimatorParameterInjections.Intensity && FxParams.Intensity != null )
                injectAnimatorParameter( parentObject, ref animators, AnimParamHashIntensity, FxParams.Intensity.Value );
            if ( AnimatorParameterInjections.SourceLeftLane )
                injectAnimatorParameter( parentObject, ref animators, AnimParamHashSourceLeftLane, FxParams.Source.GetLaneConstraintType() == FxLaneConstraintType.Left );
            if ( AnimatorParameterInjections.SourceRightLane )
                injectAnimatorParameter( parentObject, ref animators, AnimParamHashSourceRightLane, FxParams.Source.GetLaneConstraintType() == FxLaneConstraintType.Right );
            if ( AnimatorParameterInjections.TargetLeftLane )
                injectAnimatorParameter( parentObject, ref animators, AnimParamHashTargetLeftLane, FxParams.Target.GetLaneConstraintType() == FxLaneConstraintType.Left );
            if ( AnimatorParameterInjections.TargetRightLane )
                injectAnimatorParameter( parentObject, ref animators, AnimParamHashTargetRightLane, FxParams.Target.GetLaneConstraintType() == FxLaneConstraintType.Right );
        }

        /// <summary>
        /// For each Animator, finds the parameter whose hash matches, checks that its declared type
        /// fits the value and sets it. Animators without that parameter are skipped, and a value
        /// that is not bool, int or float sets nothing.
        /// </summary>
        void injectAnimatorParameter( GameObject parentObject, ref Animator[] animators, int animaParamHash, object value )
        {
            if ( animators == null )
                animators = parentObject.GetComponentsInChildren<Animator>() ?? new Animator[0];
            foreach ( Animator animator in animators )
            {
                if ( animator == null || animator.parameters == null )
                    continue;
                foreach ( AnimatorControllerParameter parameter in animator.parameters )
                {
                    if ( parameter.nameHash != animaParamHash )
                        continue;

                    if ( value is bool )
                    {
                        XDebug.Verify( parameter.type == AnimatorControllerParameterType.Bool, "Animator parameter needs to be bool type in fx {0}", name );
                        animator.SetBool( animaParamHash, (bool)value );
                    }
                    else if ( value is int )
                    {
                        XDebug.Verify( parameter.type == AnimatorControllerParameterType.Int, "Animator parameter needs to be int type in fx {0}", name );
                        animator.SetInteger( animaParamHash, (int)value );
                    }
                    else if ( value is float )
                    {
                        XDebug.Verify( parameter.type == AnimatorControllerParameterType.Float, "Animator parameter needs to be float type in fx {0}", name );
                        animator.SetFloat( animaParamHash, (float)value );
                    }
                    // Stops after the first parameter with this hash, since each name has only one
                    // hash within a controller.
                    break;
                }
            }
        }

        /// <summary>
        /// Returns null without starting anything if loading or instantiation fails; otherwise it
        /// returns the running instance.
        /// </summary>
        public static FxRoot PlayFromResource( string name, FxParams fxParams )
        {
            FxRoot root = CreateFromResource( name );
            if( root )
                root.StartFx( fxParams );
            return root;
        }

        /// <summary>
        /// The optional parent is passed to Instantiate; a null parent leaves the clone at the
        /// scene root.
        /// </summary>
        public static FxRoot PlayFromPrefab( FxRoot fxPrefab, FxParams fxParams, Transform parent = null )
        {
            FxRoot root = CreateFromPrefab( fxPrefab, parent );
            if( root )
                root.StartFx( fxParams );
            return root;
        }

        /// <summary>
        /// Loads the prefab, warning on failure, and instantiates it with no parent; it does not
        /// start it.
        /// </summary>
        public static FxRoot CreateFromResource( string name )
        {
            FxRoot fxPrefab = GetPrefabOrWarn( name );
            if( fxPrefab != null )
                return CreateFromPrefab( fxPrefab );
            return null;
        }

        /// <summary>
        /// An empty or null name fails VerifyWarn and returns null. It returns the FxRoot on the
        /// loaded prefab asset itself, not an instance, and null when the asset is missing or has
        /// no FxRoot.
        /// </summary>
        public static FxRoot GetPrefab( string name )
        {
            if( !XDebug.VerifyWarn( !string.IsNullOrEmpty( name ) ) )
                return null;
            GameObject prefab = GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>( getPrefabPath( name ) );
            return prefab != null ?  prefab.GetComponent<FxRoot>() : null;
        }

        /// <summary>
        /// Same as GetPrefab but logs the full "FxPrefabs/" path on failure, which helps trace
        /// missing assets.
        /// </summary>
        public static FxRoot GetPrefabOrWarn( string name )
        {
            FxRoot fxPrefab = GetPrefab( name );
            if( fxPrefab == null  )
                XDebug.LogWarning( "Could not load fx resource " + getPrefabPath( name ) );
            return fxPrefab;
        }

        private static string getPrefabPath( string name )
        {
            return "FxPrefabs/" + name;
        }

        /// <summary>
        /// A null prefab fails VerifyWarn and returns null; otherwise Instantiate clones the whole
        /// prefab object and returns its FxRoot.
        /// </summary>
        public static FxRoot CreateFromPrefab( FxRoot fxPrefab, Transform parent = null )
        {
            if ( !XDebug.VerifyWarn( fxPrefab != null ) )
                return null;
            FxRoot instance = Instantiate<FxRoot>( fxPrefab, parent );
            if( instance == null )
                XDebug.LogWarning( "Failed to create fxRoot from prefab: {0}", fxPrefab.name );
            return instance;
        }

        /// <summary>
        /// BeginTime is pinned to 0, so SelfBeginTime anchors equal TimeDelta. Contact is resolved
        /// before release because release can add to ContactTime, and &amp;&amp; skips release once
        /// contact fails.
        /// </summary>
        protected override bool OnInitialize( FxRoot fxRoot )
        {
            if( !base.OnInitialize( fxRoot ) )
            {
                XDebug.LogWarning( "Failed to initialize base" );
                return false;
            }
            BeginTime = 0.0f;
            return resolveContactTime() && resolveReleaseTime();
        }

        /// <summary>
        /// SelfBeginTime gives TimeDelta directly. SelfEndTime gives Duration plus TimeDelta, for
        /// example Duration 2.0 and TimeDelta -0.5 give 1.5, and fails for infinite fx. The
        /// Reference types need a non-null ReferenceFx whose status is Initialized and use its
        /// BeginTime or EndTime.
        /// </summary>
        private bool resolveContactTime()
        {
            if ( ContactTimePoint.TimePointType == ContactTimePointT.Type.SelfBeginTime )
            {
                ContactTime = ContactTimePoint.TimeDelta;
                return true;
            }

            else if ( ContactTimePoint.TimePointType == ContactTimePointT.Type.SelfEndTime )
            {
                if ( IsInfinite )
                {
                    XDebug.LogWarning( "Invalid configuration for fx {0}. Contact time is infinite.", name );
                    return false;
                }
                ContactTime = Duration + ContactTimePoint.TimeDelta;
                return true;
            }

            // Verify - references are correct
            if ( ContactTimePoint.ReferenceFx == null )
            {
                XDebug.LogWarning( "Invalid configuration for fx {0}. Contact time refers to null fx.", name );
                return false;
            }
            if ( ContactTimePoint.ReferenceFx.Status != FxBase.StatusT.Initialized )
            {
                XDebug.LogWarning( "Invalid configuration for fx {0}. Contact time refers to uninitialized fx.", name );
                return false;
            }
            if ( ContactTimePoint.TimePointType == ContactTimePointT.Type.ReferenceFxBeginTime )
            {
                ContactTime = ContactTimePoint.ReferenceFx.BeginTime + ContactTimePoint.TimeDelta;
                return true;
            }
            else if ( ContactTimePoint.TimePointType == ContactTimePointT.Type.ReferenceFxEndTime )
            {
                if ( ContactTimePoint.ReferenceFx.IsInfinite )
                {
                    XDebug.LogWarning( "Invalid configuration for fx {0}. Contact time is infinite.", name );
                    return false;
                }
                ContactTime = ContactTimePoint.ReferenceFx.EndTime + ContactTimePoint.TimeDelta;
                return true;
            }

            // A type value that matches no branch leaves ContactTime unchanged and fails
            // initialization.
            return false;
        }

        /// <summary>
        /// Mirrors resolveContactTime and adds a ContactTime anchor: for example ContactTime 1.5
        /// and TimeDelta 0.25 give a ReleaseTime of 1.75.
        /// </summary>
        private bool resolveReleaseTime()
        {
            if ( ReleaseTimePoint.TimePointType == ReleaseTimePointT.Type.ContactTime )
            {
                ReleaseTime = ContactTime + ReleaseTimePoint.TimeDelta;
                return true;
            }
            else if ( ReleaseTimePoint.TimePointType == ReleaseTimePointT.Type.SelfBeginTime )
            {
                ReleaseTime = ReleaseTimePoint.TimeDelta;
                return true;
            }
            else if ( ReleaseTimePoint.TimePointType == ReleaseTimePointT.Type.SelfEndTime )
            {
                if ( IsInfinite )
                {
                    XDebug.LogWarning( "Invalid configuration for fx {0}. Release time is infinite.", name );
                    return false;
                }
                ReleaseTime = Duration + ReleaseTimePoint.TimeDelta;
                return true;
            }

            // Verify - references are correct
            if ( ReleaseTimePoint.ReferenceFx == null )
            {
                XDebug.LogWarning( "Invalid configuration for fx {0}. Release time refers to null fx.", name );
                return false;
            }
            if ( ReleaseTimePoint.ReferenceFx.Status != FxBase.StatusT.Initialized )
            {
                XDebug.LogWarning( "Invalid configuration for fx {0}. Release time refers to uninitialized fx.", name );
                return false;
            }

            if ( ReleaseTimePoint.TimePointType == ReleaseTimePointT.Type.ReferenceFxBeginTime )
            {
                ReleaseTime = ReleaseTimePoint.ReferenceFx.BeginTime + ReleaseTimePoint.TimeDelta;
                return true;
            }
            else if ( ReleaseTimePoint.TimePointType == ReleaseTimePointT.Type.ReferenceFxEndTime )
            {
                if ( ReleaseTimePoint.ReferenceFx.IsInfinite )
                {
                    XDebug.LogWarning( "Invalid configuration for fx {0}. Release time is infinite.", name );
                    return false;
                }
                ReleaseTime = ReleaseTimePoint.ReferenceFx.EndTime + ReleaseTimePoint.TimeDelta;
                return true;
            }

            // An unmatched type value fails initialization and leaves ReleaseTime unchanged.
            return false;
        }

        /// <summary>
        /// Base stop handling runs first; the GameObject is then destroyed only when
        /// FxParams.AutoDestroyOnEnd is set, otherwise the instance stays for reuse or manual
        /// cleanup.
        /// </summary>
        protected override void OnStopped()
        {
            base.OnStopped();

            if( FxRoot.FxParams.AutoDestroyOnEnd )
                GameObject.Destroy( gameObject );
        }
    }

    /// <summary>
    /// Marker with no members, placed on the SkipActivationOnResult field; as a PropertyAttribute
    /// it lets an editor property drawer target that field.
    /// </summary>
    public class SkipActivationOnResultAttribute : PropertyAttribute { }
}
