using System.Collections.Generic;

namespace BrisaTec.Ccg {
	/// <summary>
	/// What a filter pass over the card list found, with the collection completion counts of the
	/// cards that passed.
	/// </summary>
	public class CardFilterResult {
		public List<EditorCardInfo> MatchingCards = new List<EditorCardInfo>();
		public uint ForCompletionOwned;
		public uint ForCompletionTotal;
	}
}
