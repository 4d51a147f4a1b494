/*
 * Scroll view of cardback slugs, with all behaviour inherited from SlugScrollView.
 */
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	public class CardbackScrollView : SlugScrollView<CardbackSlug> {}
}
