using UnityEngine;
using TMPro;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Shows a player's health beside the mana bar, and lends the mana bar its burn drop zone, hit
	/// zone and animator.
	/// </summary>
	public class BurnHealthIndicator : MonoBehaviour {
		public ManaBarDropZone DropZone;
		public RectTransform HitZone;
		public Animator Animator;
		public TextMeshProUGUI HealthText;

		public void Init(int health) {
			SetHealthText(health);
		}

		public void SetHealthText(int health) {
			if (HealthText != null)
				HealthText.text = health.ToString();
		}
	}
}
