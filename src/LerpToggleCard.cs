using UnityEngine;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Fades a card through its face imposter, the only part drawn while the card is partly shown.
	/// </summary>
	public class LerpToggleCard : LerpToggleBase {
		public BaseCard Card;

		protected override void UpdateAffected() {
			if (Card == null || Card.Imposter == null || Card.Imposter.sharedMaterial == null)
				return;
			Color color = Card.Imposter.material.color;
			color.a = conversionProportion;
			Card.Imposter.material.color = color;
		}
	}
}
