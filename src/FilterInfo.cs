using System;
using System.Collections.Generic;
using System.Text;

namespace BrisaTec.Ccg {
	/// <summary>
	/// The filter settings of a card list. The search string is split into words; a card passes
	/// when its localized name and text contain every word, case ignored.
	/// </summary>
	public class FilterInfo {
		public EditorFilterFlags FilterFlags;
		// null accepts every set
		public HashSet<CardSet> FilterSet;
		// null when there is nothing to search for
		public string[] SearchString;
		public string dbgSearchString;
		public int Essence;

		public static string[] Parse(string text) {
			if (string.IsNullOrWhiteSpace(text))
				return null;
			return text.ToLowerInvariant().Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// Runs on the filter worker thread; the searchable text of each card is cached.
		/// </summary>
		public bool Eval(EditorCardInfo info) {
			if (SearchString == null)
				return true;
			CardData data = info.Data;
			if (data == null)
				return false;
			string text;
			lock (CardFilters.cachedCardText) {
				if (!CardFilters.cachedCardText.TryGetValue(info.cardguid, out text)) {
					var sb = new StringBuilder();
					sb.Append(Localization.Get(data.name));
					if (!string.IsNullOrEmpty(data.text))
						sb.Append(' ').Append(Localization.Get(data.text));
					text = CardFilters.formSearchableString(sb).ToLowerInvariant();
					CardFilters.cachedCardText[info.cardguid] = text;
				}
			}
			foreach (string word in SearchString) {
				if (!text.Contains(word))
					return false;
			}
			return true;
		}
	}
}
