/*
 * Holds the material tag strings used in card text, and default card text layout settings drawn
 * from GameDatabase.UiData. ReplaceWithGrayMaterials turns default-tagged text into its gray form,
 * and BuildCardTextDataBase gives virtual defaults that subclasses override.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class CardTextMaterials
	{
		/// <summary>
		/// Per-instance tags start equal to the default constants below.
		/// </summary>
		public string NormalTextMaterial = "\\0";

		public string LinkTextMaterial = "\\1";

		public string GlyphTextMaterial = "\\2";

		public const string DefaultTextMaterial = "\\0";

		public const string DefaultLinkTextMaterial = "\\1";

		public const string DefaultGlyphTextMaterial = "\\2";

		public const string GrayTextMaterial = "\\3";

		public const string GrayLinkTextMaterial = "\\4";

		public const string GrayGlyphTextMaterial = "\\5";

		public static readonly CardTextMaterials Default = new CardTextMaterials();

		/// <summary>
		/// Swaps each default tag for its gray counterpart. No gray tag contains a default tag, so
		/// later passes never rewrite earlier output.
		/// </summary>
		public static string ReplaceWithGrayMaterials(string text)
		{
			text = text.Replace(DefaultTextMaterial, GrayTextMaterial);
			text = text.Replace(DefaultLinkTextMaterial, GrayLinkTextMaterial);
			text = text.Replace(DefaultGlyphTextMaterial, GrayGlyphTextMaterial);
			return text;
		}
	}

	public class BuildCardTextDataBase : IBuildCardTextData
	{
		public virtual bool IsEditor => false;

		/// <summary>
		/// -1 is not a valid index, so no ability is highlighted by default.
		/// </summary>
		public virtual int HighlightedAbilityIndex => -1;

		public virtual float CardTextFontSize => GameDatabase.UiData.CardFontSize;

		public virtual float CardTextMinFontSize => GameDatabase.UiData.CardFontSizeMin;

		public virtual float CardTextAreaHeight => GameDatabase.UiData.CardTextAreaHeight;

		public virtual Material FlavorMaterial => GameDatabase.UiData.CardFlavorTextMaterial;

		public virtual Material HighlightedAbilityFlavorMaterial => GameDatabase.UiData.CardFlavorTextMaterialGray;

		public virtual bool HasBrokenStealth => false;
	}
}
