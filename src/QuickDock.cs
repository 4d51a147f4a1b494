/*
 * A vertical dock that stacks its active child panels from the top down, with Spacing between
 * them, and sizes itself to fit. It lays them out again when its children or its size change.
 * StopAllMovement freezes the children in place and blocks any layout until it is turned off
 * again.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg {
	public class QuickDock : XPanel {
		public float AnimationVelocity = 1000f;
		public float Spacing = 5f;

		bool movementStopped = false;

		private void OnTransformChildrenChanged() {
			Rearrange();
		}

		protected override void OnRectTransformDimensionsChange() {
			Rearrange();
		}

		public void StopAllMovement(bool value) {
			if (movementStopped == value) {
				return;
            }

			movementStopped = value;
			if (value) {
				foreach (Transform child in transform) {
					var panel = child.GetComponent<XPanel>();
					if (panel != null && panel.IsActive()) { 
						panel.StopMovement();
					}
				}
			}
			else {
				Rearrange();
			}
        }

		public void Rearrange() {
			if (movementStopped) {
				return;
            }

			// Calculate height
			float height = 0;
			foreach (Transform child in transform) {
				var panel = child.GetComponent<XPanel>();
				if (panel != null && panel.IsActive()) {
					// Each active panel adds its height plus Spacing, so the total carries one
					// trailing gap.
					height += panel.Height + Spacing;
				}
			}

			// When the height has to change, only the height is set and positioning is skipped.
			// The children are placed on a later call made once the height already matches, such
			// as from OnRectTransformDimensionsChange.
			if (height != Height) {
				Height = height;
				return;
			}

			// Now go through and position panels
			Vector2 offset = new Vector2(0, 0);
			foreach (Transform child in transform) {
				var panel = child.GetComponent<XPanel>();
				if (panel != null && panel.IsActive()) {
					// Each panel is moved to its centre below the running offset. For example,
					// with heights 40 and 60 and Spacing 5, the centres are at -20 and -75.
					panel.MoveTo(offset - new Vector2(0, panel.Height/2), AnimationVelocity);
					offset.y -= (panel.Height + Spacing);
				}
			}
		}
	}
}
