using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Util {
	/// <summary>
	/// A text label on a UI Text of its own GameObject; FontSize and MaxFontSize are the size and
	/// the largest best-fit size.
	/// </summary>
	public class XTextLabel : MonoBehaviour {
		Text label;

		Text Label {
			get {
				if (label == null)
					label = GetComponentInChildren<Text>(true);
				return label;
			}
		}

		public string Text {
			get { return Label != null ? Label.text : null; }
			set {
				if (Label != null)
					Label.text = value;
			}
		}

		public Color Color {
			get { return Label != null ? Label.color : Color.white; }
			set {
				if (Label != null)
					Label.color = value;
			}
		}

		public int FontSize {
			get { return Label != null ? Label.fontSize : 0; }
			set {
				if (Label != null)
					Label.fontSize = value;
			}
		}

		public int MaxFontSize {
			get { return Label != null ? Label.resizeTextMaxSize : 0; }
			set {
				if (Label != null)
					Label.resizeTextMaxSize = value;
			}
		}

		// Shows the localized text of the key
		public void SetKey(string key) {
			Text = BrisaTec.Ccg.Localization.Get(key);
		}
	}
}
