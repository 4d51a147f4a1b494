using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Util {
	/// <summary>
	/// A main menu entry: a button, an icon, and two tooltip lines (the second one coloured), set
	/// by the menu's validate call before it is shown.
	/// </summary>
	public class XMenuItem : MonoBehaviour {
		public XButton Button;
		public GameObject Icon;

		public string Tooltip;
		public string Tooltip2;
		public Color Tooltip2Color = Color.white;

		public void Enable(bool enable) {
			if (Button != null)
				Button.Interactable = enable;
		}

		public void EnableIcon(bool enable) {
			if (Icon != null)
				Icon.SetActive(enable);
		}
	}
}
