namespace BrisaTec.Ccg {
	/// <summary>
	/// Drives the alpha of an editor card.
	/// </summary>
	public class LerpToggleEditorCard : LerpToggleBase {
		public BaseEditorCard EditorCard;

		protected override void UpdateAffected() {
			if (EditorCard != null)
				EditorCard.Alpha = conversionProportion;
		}
	}
}
