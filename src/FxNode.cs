/*
 * Gives each effect node in an FX hierarchy a begin time, an end time and an infinite flag, all
 * resolved once during initialization. Times are relative to the root's start or to another
 * referenced effect. A referenced effect is initialized with the root's parameters before its
 * times are read, so chains of references resolve in dependency order. Subclasses hook in through
 * OnInitializeNode, which runs before either time is resolved, and any failure in these steps
 * marks the node as errored.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public abstract class FxNode : FxBase
    {
        /// <summary>
        /// Where the node starts: TimeDelta seconds after the root starts, or TimeDelta after the
        /// referenced effect's begin or end. ReferenceFx is only read for the two reference types.
        /// </summary>
        [System.Serializable]
        public struct BeginTimePointT
        {
            public enum Type
            {
                RootBeginTime,
                ReferenceFxBeginTime,
                ReferenceFxEndTime,
            }
            public Type TimePointType;
            public float TimeDelta;
            public FxBase ReferenceFx;
        }
        public BeginTimePointT BeginTimePoint;
        /// <summary>
        /// Where the node stops. IntrinsicDuration adds the node's own duration to its begin time,
        /// SelfBeginTime and RootBeginTime offset from those points, and Infinite never ends.
        /// </summary>
        [System.Serializable]
        public struct EndTimePointT
        {
            public enum Type
            {
                IntrinsicDuration,
                SelfBeginTime,
                RootBeginTime,
                ReferenceFxBeginTime,
                ReferenceFxEndTime,
                Infinite,
            }
            public Type TimePointType;
            public float TimeDelta;
            public FxBase ReferenceFx;
        }
        [Tooltip("Define the ending time point for looping FX. Others should generally be set to IntrinsicDuration.")]
        public EndTimePointT EndTimePoint;
        /// <summary>
        /// A negative value means the node has no natural end; resolveEndTime then marks it
        /// infinite.
        /// </summary>
        public float IntrinsicDuration { get; set; }
        protected virtual bool OnInitializeNode() {
            return true;
        }

        protected override bool OnInitialize(FxRoot fxRoot) {
            if (!base.OnInitialize(fxRoot)) {
                XDebug.LogWarning("Failed to initialize base in " + GameObjectUtil.HierarchyPath(gameObject));
                return false;
            }

            // Order matters: resolveEndTime reads BeginTime for the IntrinsicDuration and
            // SelfBeginTime cases, so the begin time must be resolved first. Short-circuiting
            // stops at the first failing step.
            if (!OnInitializeNode() || !resolveBeginTime() || !resolveEndTime()) {
                Status = StatusT.Error;
                return false;
            }
            return true;
        }

        bool resolveBeginTime() {
            if (BeginTimePoint.TimePointType == BeginTimePointT.Type.RootBeginTime) {
                BeginTime = BeginTimePoint.TimeDelta;
            }
            else {
                if (BeginTimePoint.ReferenceFx == null) {
                    XDebug.LogWarning(
                        "Invalid configuration for fx " + 
                        GameObjectUtil.HierarchyPath(gameObject) + ". " +
                        "Begin time refers to null fx.");
                        return false;
                }
                // The referenced effect must finish its own initialization so that its BeginTime
                // and EndTime are set before they are read here.
                if (!BeginTimePoint.ReferenceFx.Initialize(FxRoot.FxParams)) {
                    return false;
                }
                if (BeginTimePoint.TimePointType == BeginTimePointT.Type.ReferenceFxBeginTime) {
                    BeginTime = BeginTimePoint.ReferenceFx.BeginTime + BeginTimePoint.TimeDelta;
                }
                else if (BeginTimePoint.TimePointType == BeginTimePointT.Type.ReferenceFxEndTime) {
                    // A begin time cannot follow an endless effect, so this is treated as a
                    // configuration error rather than an infinite result.
                    if (BeginTimePoint.ReferenceFx.IsInfinite) {
                        XDebug.LogWarning(
                            "Invalid configuration for fx " + 
                            GameObjectUtil.HierarchyPath(gameObject) + ". " +
                            "Begin time refers to infinite fx.");
                        return false;
                    }
                    BeginTime = BeginTimePoint.ReferenceFx.EndTime + BeginTimePoint.TimeDelta;
                }
                else {
                    XDebug.LogWarning($"Unhandled begin type point: {BeginTimePoint.TimePointType} in {GameObjectUtil.HierarchyPath(gameObject)}");
                    return false;
                }
            }
            return true;
        }

        bool resolveEndTime() {
            // Both outputs are reset so that values from an earlier resolution never carry into
            // cases that set only one of them.
            IsInfinite = false;
            EndTime = 0.0f;
            if (EndTimePoint.TimePointType == EndTimePointT.Type.IntrinsicDuration) {
                // Example: BeginTime 1.5, IntrinsicDuration 2 and TimeDelta 0.5 give an EndTime of
                // 4. A negative duration makes the node infinite and leaves EndTime at 0.
                if (IntrinsicDuration >= 0.0f) {
                    EndTime = BeginTime + IntrinsicDuration + EndTimePoint.TimeDelta;
                }
                else {
                    IsInfinite = true;
                }
            }
            else if (EndTimePoint.TimePointType == EndTimePointT.Type.SelfBeginTime) {
                EndTime = BeginTime + EndTimePoint.TimeDelta;
            }
            else if (EndTimePoint.TimePointType == EndTimePointT.Type.RootBeginTime) {
                // This is an absolute offset from the root's start and does not depend on this
                // node's own BeginTime.
                EndTime = EndTimePoint.TimeDelta;
            }
            else if (EndTimePoint.TimePointType == EndTimePointT.Type.Infinite) {
                IsInfinite = true;
            }
            else {
                if (EndTimePoint.ReferenceFx == null) {
                    XDebug.LogWarning(
                        "Invalid configuration for fx " + 
                        GameObjectUtil.HierarchyPath(gameObject) + ". " +
                        "End time refers to null fx.");
                        return false;
                }
                if (!EndTimePoint.ReferenceFx.Initialize(FxRoot.FxParams)) {
                    return false;
                }
                if (EndTimePoint.TimePointType == EndTimePointT.Type.ReferenceFxBeginTime) {
                    EndTime = EndTimePoint.ReferenceFx.BeginTime + EndTimePoint.TimeDelta;
                }
                else if (EndTimePoint.TimePointType == EndTimePointT.Type.ReferenceFxEndTime) {
                    // Unlike the begin case, ending on an endless referenced effect is allowed,
                    // and it makes this node endless too.
                    if (EndTimePoint.ReferenceFx.IsInfinite) {
                        IsInfinite = true;
                    }
                    else {
                        EndTime = EndTimePoint.ReferenceFx.EndTime + EndTimePoint.TimeDelta;
                    }
                }
                else {
                    XDebug.LogWarning("Unhandled end type point: " + GameObjectUtil.HierarchyPath(gameObject));
                    return false;
                }
            }
            return true;
        }
    }
}
