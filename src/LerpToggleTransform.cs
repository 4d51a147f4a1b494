using UnityEngine;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Moves the transform between two world positions.
	/// </summary>
	public class LerpToggleTransform : LerpToggleBase {
		public Vector3 PositionOff;
		public Vector3 PositionOn;

		protected override void UpdateAffected() {
			transform.position = Vector3.Lerp(PositionOff, PositionOn, conversionProportion);
		}
	}
}
