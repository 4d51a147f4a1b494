/*
 * Shows a path card as a compact slug, and gives phantom cards a greyed-out look with alternate
 * name and border colors. Init runs the base setup, checks that the card is an EditorPathCard, and
 * then applies the phantom look. Symbol and Background each get their own material copy before the
 * grayscale value is set. OnDestroy destroys those copies.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;
using TMPro;

namespace BrisaTec.Ccg
{
	public class PathCardSlug : BaseCardSlug
	{
		public Image Symbol;
		public Image Border;

		public EditorPathCard PathCard
		{
			get { return Card as EditorPathCard; }
		}

		public override float ArtInverseAspectRatio
		{
			get
			{
				// Power cards use a square art area (inverse ratio 1); every other type uses the
				// configured path slug ratio.
				if (CardData.type == CardType.Power)
					return 1f;
				return GameDatabase.Instance.uiData.PathSlugArtInverseAspectRatio;
			}
		}

		public override void Init(BaseEditorCard baseCard)
		{
			base.Init(baseCard);

			var pathCard = baseCard as EditorPathCard;
			if (!XDebug.Verify(pathCard != null))
				return;

			var phantom = pathCard.Phantom;

			if (XDebug.Verify(Art != null))
				Art.material.SetFloat("_Grayscale", (phantom ? 1f : 0));

			if (XDebug.Verify(Symbol != null))
			{
				// The material is copied first so the grayscale value changes only this slug's
				// symbol; OnDestroy frees the copy.
				Symbol.material = new Material(Symbol.material);
				Symbol.material.SetFloat("_Grayscale", (phantom ? 1f : 0));
			}

			if (XDebug.Verify(Background != null))
			{
				Background.material = new Material(Background.material);
				Background.material.SetFloat("_Grayscale", (phantom ? 1f : 0));
			}

			if (XDebug.Verify(Name != null))
				Name.color = (phantom ? GameDatabase.UiData.SlugNameColorPhantom : GameDatabase.UiData.SlugNameColor);

			if (XDebug.Verify(Border != null))
				Border.color = (phantom ? GameDatabase.UiData.SlugBorderColorPhantom : GameDatabase.UiData.SlugBorderColor);
		}

		public override BaseEditorCard InstantiateCard(CardData cardData)
		{
			if (!XDebug.Verify(GameDatabase.Instance.prefabs.EditorPathCard != null))
				return null;

			// Passing false for worldPositionStays places the new card by its local transform
			// under this slug.
			return Instantiate(GameDatabase.Instance.prefabs.EditorPathCard, this.transform, false);
		}

		void OnDestroy()
		{
			if (Background != null)
			{
				// Frees the per-slug copy made in Init, then clears the Image's reference so it
				// does not keep pointing at the destroyed material.
				DestroyImmediate(Background.material);
				Background.material = null;
			}

			if (Symbol != null)
			{
				DestroyImmediate(Symbol.material);
				Symbol.material = null;
			}

			onDestroy();
		}
	}
}
