using UnityEngine;
using BrisaTec.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using XDebug = BrisaTec.XDebug;
using ParamGuard = BrisaTec.ParamGuard;

namespace BrisaTec.Ccg
{
	public abstract class FxBase : MonoBehaviour
	{
		public enum StatusT
		{
			Uninitialized,
			Initializing,
			Initialized,
			PendingStart,
			Started,
			Stopping,
			Stopped,
			Excluded,
			Error
		}

		static public bool DebugFx;
		
		public FxRoot FxRoot { get; private set; }

		/// <summary>
		/// Every change in status is routed through the setter so that it can be logged.
		/// </summary>
		public StatusT Status
		{
			get
			{
				return initializeStatus;
			}

			set
			{
				if (initializeStatus != value)
				{
					DebugLog("State set to " + value.ToString());
				}

				initializeStatus = value;
			}
		}
		/// <summary>
		/// Stopping counts as running, so a node that is finishing on its own is still treated as
		/// active.
		/// </summary>
		public bool IsRunning
		{
			get
			{
				return Status == StatusT.Started || Status == StatusT.Stopping;
			}
		}
		public bool IsPendingStart
		{
			get
			{
				return Status == StatusT.PendingStart;
			}
		}

		/// <summary> Whether this node plays fx without a time limit. </summary>
		public bool IsInfinite {get; protected set;}
		/// <summary> Get the start Fx time, relative to time 0. </summary>
		public float BeginTime { get; protected set; }
		/// <summary> Get the end Fx time, relative to time 0. </summary>
		public float EndTime { get; protected set; }
		/// <summary> Get the duration of the Fx Node. </summary>
		public float Duration
		{
			get
			{
				return EndTime - BeginTime;
			}
		}

		[System.Serializable]
		public class ActivationConstraintsType
		{
			[Tooltip("Only activate this FX node if the target entity type is in this list.")]
			public ActionTarget.Type[] TargetEntityTypeConstraints;
			[Tooltip("Only activate this FX node if the source lane constraint is in this list.")]
			public FxLaneConstraintType[] SourceLaneConstraints;
			[Tooltip("Only activate this FX node if the target lane constraint is in this list.")]
			public FxLaneConstraintType[] TargetLaneConstraints;
		}
		[Tooltip("Constraints that govern whether this FX node will be activated.")]
		public ActivationConstraintsType ActivationConstraints;

		/// <summary> Will be called after or during fx initialization. Initialize based on FxParams. </summary>
		protected virtual bool OnInitialize(FxRoot fxRoot)
		{
			FxRoot = fxRoot;
			return true;
		}

		/// <summary>
		/// Constraints and the active state are checked before the status, so an earlier
		/// Initialized or Error can still become Excluded.
		/// </summary>
		public bool Initialize(FxParams fxParams)
		{
			if (!checkActivationConstraints(fxParams) || !isActiveAndEnabled)
			{
				Status = StatusT.Excluded;
				return false;
			}

			if (Status == StatusT.Initialized)
				return true;
			if (Status == StatusT.Excluded)
				Status = StatusT.Uninitialized;
			if (Status == StatusT.Error)
				return false;

			// Reaching Initializing again before this call has finished means an fx started
			// initializing itself through a cycle, so the call is refused.
			if (Status == StatusT.Initializing)
			{
				XDebug.LogWarning("Reference cycle detected while initializing fx " + gameObject.HierarchyPath());
				return false;
			}

			// A node that is running or waiting to start is hard-stopped before it is set up
			// again.
			if (IsRunning || IsPendingStart)
			{
				StopFx( true );
			}

			Status = StatusT.Initializing;

			FxRoot fxRoot = gameObject.GetComponentInParent<FxRoot>();
			// On this path the status stays Initializing, so a later call reports a reference
			// cycle.
			if (fxRoot == null)
			{
				XDebug.LogWarning("Failed to find fxRoot in " + gameObject.HierarchyPath());
				return false;
			}

			// The params are written onto the shared root, so every node under the root sees the
			// values from the latest Initialize.
			fxRoot.FxParams = fxParams;

			if (!OnInitialize(fxRoot))
			{
				XDebug.LogWarning("Error initializing fx " + gameObject.HierarchyPath());
				Status = StatusT.Error;
				return false;
			}

			// OnInitialize may set the status to Excluded; that is still a success. Any other
			// change is treated as an error.
			if (Status == StatusT.Initializing)	//do the stuff that MUST happen at end of Initialize
			{
				Status = StatusT.Initialized;
			}
			else if (Status != StatusT.Excluded)
			{
				XDebug.LogWarning($"Error initializing fx {gameObject.HierarchyPath()}. Unexpected status: {Status}");
				Status = StatusT.Error;
				return false;
			}

			return true;
		}

		public bool StartFx(FxParams fxParams)
		{
			if (Initialize(fxParams))
			{
				StartFx();
				return true;
			}
			return false;
		}

		public void StartFx()
		{
			if (Status == StatusT.Excluded)
				return;

			// A node that was never initialized, or has already stopped, is set up again from the
			// root's current params before it starts.
			if (Status != StatusT.Initialized)
			{
				FxRoot fxRoot = gameObject.GetComponentInParent<FxRoot>();
				if (fxRoot == null)
				{
					XDebug.LogWarning("Failed to find fxRoot in " + gameObject.HierarchyPath());
					return;
				}

				if (!Initialize(fxRoot.FxParams))
				{
					return;
				}
			}

			// With a begin time of 0 the node starts at once; any other value waits that many
			// seconds in PendingStart.
			if (BeginTime == 0)
			{
				OnPendingStartComplete();
			}
			else
			{
				Status = StatusT.PendingStart;
				this.SafeStartSingleCoroutine(ref scheduledStartFxCoroutineEnumerator, doPendingStart());
			}
		}

		private Coroutine scheduledStopFxCoroutineEnumerator;
		private Coroutine scheduledStartFxCoroutineEnumerator;

		private IEnumerator doPendingStart()
		{
			yield return new WaitForSeconds(BeginTime);
			OnPendingStartComplete();
			scheduledStartFxCoroutineEnumerator = null;
		}

		/// <summary>
		/// The status becomes Started before OnStartFx runs, so overrides already see IsRunning as
		/// true.
		/// </summary>
		private void OnPendingStartComplete()
		{
			Status = StatusT.Started;
			OnStartFx();
			if (!IsInfinite)
			{
				// A node with zero or negative duration stops right after it starts.
				if (Duration <= 0)
				{
					StopFx( false );
				}
				else if (Duration > 0)
				{
					this.SafeStartSingleCoroutine(ref scheduledStopFxCoroutineEnumerator, scheduledStopFxCoroutine());
				}
			}
		}

		/// <summary>
		/// Empty or null lists impose no rule. A missing target entity type counts as Board. A lane
		/// that cannot be resolved passes here, unlike the persistent check in FxGroup.
		/// </summary>
		private bool checkActivationConstraints(FxParams fxParams)
		{
			if (ActivationConstraints == null)
				return true;

			ActionTarget.Type[] targetEntityTypeConstraints = ActivationConstraints.TargetEntityTypeConstraints;
			if (targetEntityTypeConstraints != null 
				&& targetEntityTypeConstraints.Length > 0 
				&& !targetEntityTypeConstraints.Contains(fxParams.Target?.Entity?.IEntity?.ActionTargetType ?? ActionTarget.Type.None))
			{
				return false;
			}

			FxLaneConstraintType[] sourceLaneConstraints = ActivationConstraints.SourceLaneConstraints;
			if (sourceLaneConstraints != null && sourceLaneConstraints.Length > 0)
			{
				FxLaneConstraintType? fxSourceLaneConstraint = FxLaneConstraintTypeFxns.GetLaneConstraintType(fxParams.Source);
				if (fxSourceLaneConstraint != null && !sourceLaneConstraints.Contains(fxSourceLaneConstraint.Value))
					return false;
			}

			FxLaneConstraintType[] targetLaneConstraints = ActivationConstraints.TargetLaneConstraints;
			if (targetLaneConstraints != null && targetLaneConstraints.Length > 0)
			{
				FxLaneConstraintType? fxTargetLaneConstraint = FxLaneConstraintTypeFxns.GetLaneConstraintType(fxParams.Target);
				if (fxTargetLaneConstraint != null && !targetLaneConstraints.Contains(fxTargetLaneConstraint.Value))
					return false;
			}

			return true;
		}

		/// <summary>
		/// The extra wait for a fixed update places the stop after the physics step that follows
		/// the end of the duration.
		/// </summary>
		private IEnumerator scheduledStopFxCoroutine()
		{
			yield return new WaitForSeconds( Duration );
			yield return TempObject.WaitForFixedUpdate;
			StopFx( false );
		}

		/// <summary>
		/// The scheduled stop is cancelled before OnStopFx, so a manual stop cannot be followed by
		/// a second, timed one. A false result from OnStopFx leaves the node in Stopping.
		/// </summary>
		public void StopFx( bool hardStop = false )
		{
			if (IsRunning)
			{
				this.SafeStopCoroutine(ref scheduledStopFxCoroutineEnumerator);
				Status = StatusT.Stopping;
				if (!OnStopFx( hardStop ))
					return;
			}
			else if (IsPendingStart)
			{
				this.SafeStopCoroutine(ref scheduledStartFxCoroutineEnumerator);
			}
			Status = StatusT.Stopped;
		}

		/// <summary>
		/// Will be called whenever the fx starts, after the state has been set to started.
		/// </summary>		
		protected abstract void OnStartFx();

		/// <summary>
		/// Will be called whenever the running fx tries to stop. If this method returns false, the state stays stopping
		/// and the fx is expected to finish on its own. If this returns true, the state will be set to stopped.
		/// Needs to be completely safe to run multiple times.
		/// </summary>
		/// <returns><c>true</c> if OnStop finished immediately (Fx.StopFx does a cleanup), <c>false</c> if it decides to take the time to finish the fx (via a coroutine) </returns>
		protected abstract bool OnStopFx(bool hardStop);

		/// <summary>
		/// Disabling a node hard-stops it, except while the application is quitting.
		/// </summary>
		public void OnDisable()
		{
			if (!ClientController.HasApplicationQuit)
				StopFx(true);
		}

		public void DebugLog( string message )
		{
		}

		private StatusT initializeStatus;
	}
}
