using System.Collections.Generic;
using BrisaTec.Ccg;
using UnityEngine;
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

		// The size value takes in the text's font and settings, laid out within extents
		public static Vector3 GetTextExtents(this Text text, string value, Vector2 extents) {
			var settings = text.GetGenerationSettings(extents);
			var generator = text.cachedTextGenerator;
			return new Vector3(generator.GetPreferredWidth(value, settings), generator.GetPreferredHeight(value, settings)) / settings.scaleFactor;
		}

		public static void AddOption(this List<Dropdown.OptionData> options, string text) {
			options.Add(new Dropdown.OptionData(text));
		}

		// Selects the option showing text; with none, the value stays
		public static void SetValue(this Dropdown dropdown, string text) {
			int index = dropdown.options.FindIndex(option => option.text == text);
			if (index >= 0)
				dropdown.value = index;
		}
	}
}
