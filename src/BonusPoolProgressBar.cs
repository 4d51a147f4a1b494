using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Shows the bonus left today for PvE and PvP play, as bars filled by the share of the daily
	/// bonus, and the persistent bonus as a number.
	/// </summary>
	public class BonusPoolProgressBar : MonoBehaviour {
		public Image PveFill;
		public Image PvpFill;
		public Text PveText;
		public Text PvpText;
		public Text PersistentText;

		int pvePool;
		int pvpPool;
		int persistentPool;

		public int PvePool {
			get { return pvePool; }
			set {
				pvePool = value;
				show(PveFill, PveText, value, GlobalSingleton<ClientController>.Instance.GameSettings.PveBonusPerDay);
			}
		}

		public int PvpPool {
			get { return pvpPool; }
			set {
				pvpPool = value;
				show(PvpFill, PvpText, value, GlobalSingleton<ClientController>.Instance.GameSettings.PvpBonusPerDay);
			}
		}

		public int PersistentPool {
			get { return persistentPool; }
			set {
				persistentPool = value;
				if (PersistentText != null)
					PersistentText.text = value.ToString();
			}
		}

		static void show(Image fill, Text text, int value, int perDay) {
			if (fill != null)
				fill.fillAmount = perDay > 0 ? Mathf.Clamp01((float)value / perDay) : 0f;
			if (text != null)
				text.text = value.ToString();
		}
	}
}
