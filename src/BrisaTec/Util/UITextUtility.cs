using BrisaTec.Ccg;
using UnityEngine.UI;

namespace BrisaTec.Util {
	public static class UITextUtility {
		// Sets the text when the component is there; a missing one is reported
		public static bool VerifySetText(this Text text, string value) {
			if (!XDebug.Verify(text != null))
				return false;
			text.text = value;
			return true;
		}

		public static bool VerifySetText(this TMPro.TextMeshProUGUI text, string value) {
			if (!XDebug.Verify(text != null))
				return false;
			text.text = value;
			return true;
		}
	}
}
