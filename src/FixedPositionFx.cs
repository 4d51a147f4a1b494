using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec;

namespace BrisaTec.Ccg
{
	/// <summary> Move the game object to the desired position at the beginning of the Fx until the Fx has finished.
	/// As originally implemented, the FixedPositionFx should be used as a parent of the thing it moves.
	/// The Fx checks for child Fx that are running, and will delay until all children fx are finished.
	///
	/// Keep in mind, when changing this class, that there may be FX nodes that don't use this class that rely on the original lifetime behavior. </summary>
	public class FixedPositionFx : FxNode
	{
		public FxPosition Position = new FxPosition(FxPosition.Type.FxTarget);

		private readonly List<FxBase> fxChildren = new List<FxBase>();

		protected override bool OnInitialize(FxRoot fxRoot)
		{
			if (!base.OnInitialize(fxRoot))
			{
				XDebug.LogWarning("Failed to initialize base");
				return false;
			}

			// Descendant fx are collected only for hard-duration nodes, since only those wait for
			// their children when stopping.
			if (EndTimePoint.TimePointType == EndTimePointT.Type.IntrinsicDuration)
			{
				gameObject.GetComponentsInChildrenOnly(true, fxChildren);
			}
			return true;
		}

		protected override void OnStartFx()
		{
			updatePosition();
		}

		private IEnumerator onStopFxCoroutineEnumerator;
		/// <summary>
		/// Only hard-duration nodes delay their stop. A hard stop cancels any pending wait and
		/// finishes at once. A soft stop starts the wait only once, even if called again.
		/// </summary>
		protected override bool OnStopFx(bool hardStop)
		{
			if (EndTimePoint.TimePointType != EndTimePointT.Type.IntrinsicDuration)
			{
				return true;
			}

			if (hardStop)
			{
				if (onStopFxCoroutineEnumerator != null)
				{
					StopCoroutine(onStopFxCoroutineEnumerator);
					onStopFxCoroutineEnumerator = null;
				}
				return true;
			}
			else
			{
				if (IsRunning && onStopFxCoroutineEnumerator == null)
				{
					Status = StatusT.Stopping;
					onStopFxCoroutineEnumerator = onStopFxCoroutine();
					StartCoroutine(onStopFxCoroutineEnumerator);
				}
			}

			// Returning false keeps the status at Stopping until the coroutine sets it to Stopped.
			return !(Status == StatusT.Stopping);
		}

		private IEnumerator onStopFxCoroutine()
		{
			// Each child is awaited in turn, and a child still at Initialized counts as not
			// finished. A child that never starts keeps this node in Stopping.
			foreach (FxBase fxChild in fxChildren)
			{
				while (fxChild.Status == StatusT.Initialized || fxChild.IsRunning)
					yield return 0;
			}
			Status = StatusT.Stopped;
			onStopFxCoroutineEnumerator = null;
		}

		/// <summary>
		/// The position is reapplied every frame while running, including Stopping, so the object
		/// follows a moving target until all children finish.
		/// </summary>
		public void LateUpdate()
		{
			if (IsRunning)
			{
				updatePosition();
			}
		}

		private void updatePosition()
		{
			Position.ResolveToTransform(FxRoot, transform);
		}
	}
}
