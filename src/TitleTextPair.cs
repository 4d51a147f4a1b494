/*
 * Holds a title and its text, set together or one by one.
 */
namespace BrisaTec.Ccg {
	public class TitleTextPair {
		public string Title;
		public string Text;

		public TitleTextPair() {
		}

		public TitleTextPair(string title, string text) {
			Title = title;
			Text = text;
		}
	}
}
