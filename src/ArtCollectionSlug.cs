/*
 * A clickable art tile that gives its art mesh its own material instance, built from a framing
 * GUID, and forwards pointer clicks to the owning ArtCollectionUi. The material is the hidden-art
 * material or the game database's art material, chosen by the hidden flag. Init and OnEnable both
 * try to set up the art, and the artSetup flag turns later tries into no-ops unless they are
 * forced. A forced call rebuilds the art at the texture quality it passes.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
	public class ArtCollectionSlug : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
	{
		public MeshRenderer artMesh;
		public Transform ArtMeshParent;
		public Material CardArtHiddenMaterial;

		private bool artSetup;
		private Material artMaterialInstance;

		public ArtCollectionUi ArtCollectionUi { get; private set; }
		public float ArtInverseAspectRatio { get { return 1.0f; } }
		public GUID Framing { get; private set; }
		public bool Hidden { get; private set; }
		public string Name { get; private set; }

		/// <summary>
		/// Reading Renderer.material makes Unity clone the shared material for this renderer. The
		/// clone is cached so that each read returns the same copy. The setter assigns the shared
		/// material and destroys the old copy, so the next read clones the newly assigned material.
		/// </summary>
		protected Material ArtMaterial
		{
			get
			{
				if (artMaterialInstance == null)
					artMaterialInstance = artMesh.material;

				return artMaterialInstance;
			}

			set
			{
				artMesh.sharedMaterial = value;
				GameObjectUtil.SafeDestroyMaterial(ref artMaterialInstance);
			}
		}

		private void OnDestroy()
		{
			GameObjectUtil.SafeDestroyMaterial(ref artMaterialInstance);
		}

		private void OnEnable()
		{
			SetupArt(false, ArtTextureQuality.Low);
		}

		public void Init(ArtCollectionUi artCollectionUi, GUID framing, bool hidden, string name)
		{
			ArtCollectionUi = artCollectionUi;
			Framing = framing;
			Hidden = hidden;
			Name = name;

			// Framing and Hiding may already be set, which my complete art setup.
			SetupArt(false, ArtTextureQuality.Low);
		}

		public void SetupArt(bool force, ArtTextureQuality textureQuality)
		{
			// If Framing is invalid, as when OnEnable runs before Init, nothing happens and
			// artSetup stays false, so a later call can still finish the setup.
			if (!artSetup || force)
			{
				if (Framing.IsValid)
				{
					if (XDebug.Verify(artMesh != null))
					{
						// Assigning first and then reading ArtMaterial means SetupMeshArt edits a
						// fresh per-renderer copy, not the shared asset.
						ArtMaterial = Hidden ? CardArtHiddenMaterial : GlobalSingleton<GameDatabase>.Instance.uiData.ArtMaterial;
						CardUtil.SetupMeshArt(ArtMaterial, Framing, CardUtil.LoadTexture(Framing, textureQuality), ArtInverseAspectRatio, Name);
					}

					// This is set even when the artMesh check fails, so unforced calls stop
					// retrying.
					artSetup = true;
				}
			}
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			if (XDebug.Verify(ArtCollectionUi != null))
				ArtCollectionUi.OnPointerClick(this);
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
		}

		public void OnPointerExit(PointerEventData eventData)
		{
		}
	}
}
