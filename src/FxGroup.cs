/*
 * Runs the FxBase components found below this object as one node. Initialization gathers and
 * initializes them, without descending past a nested FxGroup. The group's own window runs from the
 * earliest child BeginTime to the latest child EndTime, and it is infinite if any child is.
 * Starting launches ready children; Update restarts or stops the group by PersistentConstraints
 * and its direct parent's status; stopping is passed to every child, and a coroutine waits for any
 * child that finishes on its own.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;
using BrisaTec;

namespace BrisaTec.Ccg
{
	[DisallowMultipleComponent]
	public class FxGroup : FxBase
	{
		/// <summary>
		/// Children whose Initialize succeeded, rebuilt on each initialization. This includes
		/// children whose OnInitialize set Excluded, which StartFx then ignores.
		/// </summary>
		private readonly List<FxBase> fxChildren = new List<FxBase>();

		[Tooltip("Constraints that govern whether this FX node will continue to play.")]
		public FxBase.ActivationConstraintsType PersistentConstraints;

		/// <summary>
		/// Non-null while a soft stop waits on children; OnStopFx uses it to tell that a stop is
		/// already in progress.
		/// </summary>
		private IEnumerator onSoftStopFxCoroutineEnumerator;

		protected override bool OnInitialize(FxRoot fxRoot)
		{
			if (!base.OnInitialize(fxRoot))
			{
				XDebug.LogWarning("Failed to initialize base");
				return false;
			}

			// Must follow base.OnInitialize, since the child scan reads FxRoot.FxParams set there.
			initializeFxChildren();

			IsInfinite = false;
			// Sentinels that the first child's times replace; with no children the window is 0 to
			// 0. For example, children spanning 0.5–2 and 1–3 give BeginTime 0.5, EndTime 3 and
			// Duration 2.5.
			BeginTime = (fxChildren.Count == 0) ? 0f : float.MaxValue;
			EndTime = (fxChildren.Count == 0) ? 0f : float.MinValue;

			foreach (FxBase fxChild in fxChildren)
			{
				IsInfinite = IsInfinite || fxChild.IsInfinite;
				BeginTime = Mathf.Min( BeginTime, fxChild.BeginTime );
				EndTime = Mathf.Max( EndTime, fxChild.EndTime );
			}
			// Falls back to 0 if a sentinel survives the loop, such as when a child itself reports
			// that extreme value.
			if (BeginTime == float.MaxValue)
				BeginTime = 0;
			if (EndTime == float.MinValue)
				EndTime = 0;

			return true;
		}

		private void initializeFxChildren()
		{
			fxChildren.Clear();

			List<Transform> transformsToScan = new List<Transform>();
			for (int i = 0; i < transform.childCount; i++)
			{
				transformsToScan.Add(transform.GetChild(i));
			}

			List<FxBase> scriptCache = new List<FxBase>();
			while (transformsToScan.Count > 0)
			{
				Transform transformToScan = transformsToScan[transformsToScan.Count - 1];
				transformsToScan.RemoveAt(transformsToScan.Count - 1);

				scriptCache.Clear();
				transformToScan.GetComponents(scriptCache);
				bool childGroupFound = false;
				foreach (FxBase fxChild in scriptCache)
				{
					if (fxChild.Initialize(FxRoot.FxParams))
					{
						fxChildren.Add(fxChild);
					}
					if (fxChild is FxGroup)
					{
						childGroupFound = true;
					}
				}
				// A transform holding an FxGroup is not descended, since that group gathers its
				// own subtree; this holds even if that group's Initialize failed.
				if (!childGroupFound)
				{
					for (int i = 0; i < transformToScan.childCount; i++)
					{
						transformsToScan.Add(transformToScan.GetChild(i));
					}
				}
			}
		}

		private bool checkPersistentConstraints()
		{
			if (PersistentConstraints == null)
				return true;

			FxParams fxParams = FxRoot.FxParams;

			ActionTarget.Type[] targetEntityTypeConstraints = PersistentConstraints.TargetEntityTypeConstraints;
			if (targetEntityTypeConstraints != null
				&& targetEntityTypeConstraints.Length > 0
				&& !targetEntityTypeConstraints.Contains(fxParams.Target?.Entity?.IEntity?.ActionTargetType ?? ActionTarget.Type.None))
			{
				return false;
			}

			FxLaneConstraintType[] sourceLaneConstraints = PersistentConstraints.SourceLaneConstraints;
			if (sourceLaneConstraints != null && sourceLaneConstraints.Length > 0)
			{
				FxLaneConstraintType? fxSourceLaneConstraint = FxLaneConstraintTypeFxns.GetLaneConstraintType(fxParams.Source);
				// Unlike the activation check in FxBase, an entity with no lane constraint type
				// fails here whenever lane constraints are set.
				if (fxSourceLaneConstraint == null || !sourceLaneConstraints.Contains(fxSourceLaneConstraint.Value))
					return false;
			}

			FxLaneConstraintType[] targetLaneConstraints = PersistentConstraints.TargetLaneConstraints;
			if (targetLaneConstraints != null && targetLaneConstraints.Length > 0)
			{
				FxLaneConstraintType? fxTargetLaneConstraint = FxLaneConstraintTypeFxns.GetLaneConstraintType(fxParams.Target);
				if (fxTargetLaneConstraint == null || !targetLaneConstraints.Contains(fxTargetLaneConstraint.Value))
					return false;
			}

			return true;
		}

		protected override void OnStartFx()
		{
			// On failure the group is already Started but starts no children.
			if (!checkPersistentConstraints())
				return;

			// This is intend to operate on the sub-fxNode of the FxNode... but of course, there's
			// nothing preventing FxNodes from being contained directly under another FxNode.
			foreach (FxBase fxChild in fxChildren)
			{
				// Children already running or pending are left alone, and Excluded or errored ones
				// are skipped.
				if (fxChild.Status == StatusT.Initialized || fxChild.Status == StatusT.Stopped)
				{
					fxChild.StartFx();
				}
			}
		}

		private void Update()
		{
			if (this.FxRoot != null)
			{
				if (this.Status == StatusT.Started || this.Status == StatusT.Stopping || this.Status == StatusT.Stopped)
				{
					// Only the direct parent's FxBase is consulted; a group with no FxBase parent
					// is never re-checked here.
					FxBase parentBase = gameObject.transform?.parent?.gameObject?.GetComponent<FxBase>();
					if (parentBase != null)
					{
						bool persistentCheck = checkPersistentConstraints();
						if (persistentCheck && parentBase.Status == StatusT.Started)
						{
							// Given the outer check, this restarts a Stopped group while its
							// parent runs, and the branch below stops a Started group once its
							// constraints fail.
							if (this.Status == StatusT.Initialized || this.Status == StatusT.Stopped)
							{
								this.StartFx();
							}
						}
						else if (!persistentCheck)
						{
							if (this.Status == StatusT.Started || this.Status == StatusT.PendingStart)
							{
								this.StopFx(false);
							}
						}
					}
				}
			}
		}

		protected override bool OnStopFx(bool hardStop)
		{
			if (onSoftStopFxCoroutineEnumerator != null)
			{
				// A second soft stop while waiting leaves the group Stopping; a hard stop cancels
				// the wait and stops the children at once.
				if (!hardStop)
					return false;

				StopCoroutine(onSoftStopFxCoroutineEnumerator);
				onSoftStopFxCoroutineEnumerator = null;
			}

			Status = StatusT.Stopping;
			bool didStopSuccessfully = true;
			foreach (FxBase fxChild in fxChildren)
			{
				fxChild.StopFx(hardStop);
				if (fxChild.Status != StatusT.Stopped)
				{
					XDebug.Verify(!hardStop, "FxGroup.OnStopFx {0} did not hard stop", fxChild.GetType());
					didStopSuccessfully = false;
				}
			}
			if (!didStopSuccessfully)
			{
				onSoftStopFxCoroutineEnumerator = onSoftStopFxCoroutine();
				StartCoroutine(onSoftStopFxCoroutineEnumerator);
				return false;
			}
			OnStopped();
			return true;
		}

		protected virtual void OnStopped()
		{
			onSoftStopFxCoroutineEnumerator = null;
			Status = StatusT.Stopped;
		}

		private IEnumerator onSoftStopFxCoroutine()
		{
			foreach (FxBase fxChild in fxChildren)
			{
				// Checks once per frame for each child in turn; the group reaches Stopped only
				// after every child has stopped running.
				while (fxChild.IsRunning)
					yield return 0;
			}
			OnStopped();
		}
	}
}
