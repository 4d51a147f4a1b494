/*
 * Specializes the editor card for path cards. A nested text-data object, returned from
 * getBuildCardTextData, supplies path-card font sizes, text area height and flavor material from
 * the UI settings. Setup adds a lock plate, a name color and art for a second mesh whose texture
 * comes from relic data. That mesh's material is cloned lazily on first read and destroyed when it
 * is replaced or when the card is destroyed.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class EditorPathCard : BaseEditorCard
    {
	public MeshRenderer textArtMesh;

	/// <summary>
	/// Handed to the text builder so that card text uses the path-card font sizes, minimum size,
	/// area height and flavor material from GameDatabase.UiData.
	/// </summary>
	private class BuildCardTextDataEditorPathCard : BuildCardTextDataBaseEditorCard
	{
		private readonly EditorPathCard Card;

		public override float CardTextFontSize
		{
			get
			{
				return GameDatabase.UiData.PathCardFontSize;
			}
		}

		public override float CardTextMinFontSize
		{
			get
			{
				return GameDatabase.UiData.PathCardFontSizeMin;
			}
		}

		public override float CardTextAreaHeight
		{
			get
			{
				return GameDatabase.UiData.PathCardTextAreaHeight;
			}
		}

		public override Material FlavorMaterial
		{
			get
			{
				return GameDatabase.UiData.PathCardFlavorTextMaterial;
			}
		}

		public BuildCardTextDataEditorPathCard(EditorPathCard card)
		{
			this.Card = card;
		}
	}

	private Material textArtMaterialInstance;

	public override float ArtInverseAspectRatio
	{
		get
		{
			return GameDatabase.Instance.uiData.PathCardArtInverseAspectRatio;
		}
	}

	public override bool AllowGallery
	{
		get
		{
			return false;
		}
	}

	/// <summary>
	/// Reading Renderer.material makes Unity clone the material for this renderer, so the first
	/// read creates an instance and later reads reuse the cached clone.
	/// </summary>
	public Material TextArtMaterial
	{
		get
		{
			if (textArtMaterialInstance == null)
			{
				textArtMaterialInstance = textArtMesh.material;
			}
			return textArtMaterialInstance;
		}
		set
		{
			// Assigning sharedMaterial puts the given material on the mesh without cloning it, and
			// the clone cached by the getter is then released.
			textArtMesh.sharedMaterial=value;
			GameObjectUtil.SafeDestroyMaterial(ref textArtMaterialInstance);
		}
	}

	protected override void OnDestroy()
	{
		// Unity does not free instanced materials along with their object, so the lazily created
		// clone is destroyed before base cleanup runs.
		GameObjectUtil.SafeDestroyMaterial(ref textArtMaterialInstance);
		base.OnDestroy();
	}

	public void Awake()
	{
		awake();
	}

	public override bool Setup(bool force = false, bool unselect = true)
	{
		bool result = base.Setup(force, unselect);
		if (result)
		{
			// Runs only after base setup succeeds: the lock plate shows when the card is not
			// owned, and the name uses the phantom color when Phantom is set.
			ShowLockPlate(!IsOwned);
			setupArt(CardData);
			if (nameText != null)
			{
				nameText.color=(Phantom ? GameDatabase.UiData.CardNameColorPhantom : GameDatabase.UiData.CardNameColor);
			}
		}
		return result;
	}

	protected override void setupType(CardData carddata)
	{
		if (XDebug.Verify(carddata!=null && typeText!=null))
		{
			typeText.Text=(CardData.LocalizedPathCardTypeString);
		}
	}

	public void BeginDrag()
	{
	}

	public void EndDrag()
	{
	}

	protected override IBuildCardTextData getBuildCardTextData()
	{
		return new BuildCardTextDataEditorPathCard(this);
	}

	public override string ToString()
	{
		return string.Format("EditorPathCard({0})", Name);
	}

	protected override void setupArt(CardData carddata)
	{
		base.setupArt(carddata);
		// Text art is looked up in relic data by the card's guid, and with no relic entry or an
		// empty textart name the text-art mesh is left as it was.
		RelicData relicData = MTSingleton<CardDatabase>.Instance.Relics.GetRelicData(carddata.guid);
		if (relicData != null && !string.IsNullOrEmpty(relicData.textart))
		{
			Texture2D artTexture = CardUtil.LoadTexture(relicData.textart, ArtTextureQuality.Default);

			// The grayscale flag is 1 when IsGray and 0 otherwise, and it is written to the cloned
			// material before the texture is applied.
			TextArtMaterial.SetFloat("_EnableGrayscale", IsGray ? 1f : 0f);

			CardUtil.SetupMeshArt(TextArtMaterial, GUID.Invalid, artTexture, ArtInverseAspectRatio, carddata.name);
		}
	}
    }
}
