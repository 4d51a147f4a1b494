using UnityEngine.UI;

namespace BrisaTec.Util {
	/// <summary>
	/// A Toggle with an icon image that its proxy can swap.
	/// </summary>
	public class XToggle : Toggle {
		public Image Icon;
	}
}
