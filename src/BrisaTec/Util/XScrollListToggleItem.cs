using UnityEngine;

namespace BrisaTec.Util {
	/// <summary>
	/// A row that is on or off; the check mark shows which.
	/// </summary>
	public class XScrollListToggleItem : XScrollListItem {
		public GameObject Check;

		bool toggled;

		public bool Toggled {
			get { return toggled; }
			set {
				toggled = value;
				if (Check != null)
					Check.SetActive(value);
			}
		}

		// Flips the row and returns its new state
		public bool Toggle() {
			Toggled = !Toggled;
			return Toggled;
		}
	}
}
