/*
 * Swaps the object's local transform between values saved at initialization and the configured
 * override values. On start it uses the override only when the fx target, or the source when there
 * is no target, belongs to a player flagged as the back player; on stop it restores the saved
 * values if ResetOnEnd is set.
 */
using UnityEngine;
using BrisaTec.Util;
using BrisaTec;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// This will adjust the transform of the gameobject to the set transform if the fx's target is the back player or fx's source if there's no target.
	/// </summary>
	[ExecuteInEditMode]
	public class BackPlayerTransformOverrideFx : FxNode {
		public Vector3 OverridePosition;
		[EulerInspector]
		public Quaternion OverrideRotation;
		public Vector3 OverrideScale;
		public bool ResetOnEnd;

		private Vector3 NormalPosition;
		private Quaternion NormalRotation;
		private Vector3 NormalScale;

		protected override bool OnInitializeNode() {
			if (!base.OnInitializeNode()) {
				return false;
			}

			// Saved on every initialization, so whatever local transform the object holds at that
			// moment becomes the restore point.
			NormalPosition = transform.localPosition;
			NormalRotation = transform.localRotation;
			NormalScale = transform.localScale;

			return true;	
		}

		protected override void OnStartFx() {
			// Restoring first means a later start for a player who is not the back player undoes
			// an override left by an earlier run.
			transform.localPosition = NormalPosition;
			transform.localRotation = NormalRotation;
			transform.localScale = NormalScale;
			FxEntity target = FxRoot.FxParams.Target ?? FxRoot.FxParams.Source;
			if(target != null) {
				Player player = GameController.GetPlayer(target.PlayerIdx);
				if(player != null && player.IsBackPlayer) {
					transform.localPosition = OverridePosition;
					transform.localRotation = OverrideRotation;
					transform.localScale = OverrideScale;
				}
			}
		}

		protected override bool OnStopFx(bool hardStop) {
			if(ResetOnEnd)
			{
				transform.localPosition = NormalPosition;
				transform.localRotation = NormalRotation;
				transform.localScale = NormalScale;
			}

			return true;
		}
	}
}
