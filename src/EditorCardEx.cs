/*
 * Declares the full-art card variant, which adds nothing to EditorCard.
 */
namespace BrisaTec.Ccg
{
	public class EditorCardEx : EditorCard { }
}
