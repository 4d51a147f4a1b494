/*
 * Adapts cards to the IGalleryCard interface: EditorGalleryCard wraps editor cards and GalleryCard
 * wraps in-game cards. Both expose the same objects, art mesh, colliders, ownership and show
 * hooks. GalleryPrefabs picks the shared editor prefab wrapper that matches a card's kind: path,
 * full art or normal. Each wrapper is created on its first request and kept in a static field for
 * later calls. Both adapters report that wrapper as their Prefab.
 */
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	internal abstract class GalleryPrefabs
	{
		private static EditorGalleryCard cardPrefab;

		private static EditorGalleryCard cardExPrefab;

		private static EditorGalleryCard pathPrefab;

		/// <summary>
		/// The path check comes first, so a card that is both a path card and full art gets the
		/// path prefab. A null carddata fails XDebug.Verify and returns null.
		/// </summary>
		public static EditorGalleryCard GetPrefab(CardData carddata)
		{
			if (!XDebug.Verify(carddata!=null))
			{
				return null;
			}
			if (carddata.UsePathCard)
			{
				if (pathPrefab == null)
				{
					pathPrefab = new EditorGalleryCard(GameDatabase.Instance.prefabs.EditorPathCard);
				}
				return pathPrefab;
			}
			if (carddata.IsFullArt)
			{
				if (cardExPrefab == null)
				{
					cardExPrefab = new EditorGalleryCard(GameDatabase.Instance.prefabs.EditorCardEx);
				}
				return cardExPrefab;
			}
			if (cardPrefab == null)
			{
				cardPrefab = new EditorGalleryCard(GameDatabase.Instance.prefabs.EditorCard);
			}
			return cardPrefab;
		}
	}

	public class EditorGalleryCard : IGalleryCard
	{
		public readonly BaseEditorCard Card;

		public GameObject GameObject
		{
			get
			{
				if (!(Card!=null))
				{
					return null;
				}
				return Card.gameObject;
			}
		}

		public Transform Transform
		{
			get
			{
				if (!(Card!=null))
				{
					return null;
				}
				return Card.transform;
			}
		}

		public CardData CardData
		{
			get
			{
				return Card.CardData;
			}
		}

		public GUID Framing
		{
			get
			{
				// For editor cards, framing is the card data's art guid, while GalleryCard reports
				// the card's current framing.
				return CardData.art;
			}
		}

		public MeshRenderer ArtMesh
		{
			get
			{
				return Card.artMesh;
			}
		}

		public float ArtInverseAspectRatio
		{
			get
			{
				return Card.ArtInverseAspectRatio;
			}
		}

		public Transform ArtMeshParent
		{
			get
			{
				return Card.Face.transform;
			}
		}

		public Collider Collider
		{
			get
			{
				return Card.Collider;
			}
		}

		public Collider GalleryButtonCollider
		{
			get
			{
				return Card.GalleryButton.gameObject.GetComponent<Collider>();
			}
		}

		public bool Owned
		{
			get
			{
				// A card with no info object counts as not owned.
				if (Card.info==null)
				{
					return false;
				}
				return Card.info.isOwned;
			}
		}

		public IGalleryCard Prefab
		{
			get
			{
				return GalleryPrefabs.GetPrefab(CardData);
			}
		}

		public string Name
		{
			get
			{
				return Card.name;
			}
		}

		public EditorGalleryCard(BaseEditorCard card)
		{
			Card=card;
		}

		/// <summary>
		/// When an OnGalleryFn callback is set, that handler decides what happens. Otherwise the
		/// tooltip call receives the inverse of show, which is true when the gallery closes.
		/// </summary>
		public void OnGalleryShow(bool show)
		{
			if (Card.OnGalleryFn!=null)
			{
				Card.OnGalleryFn(Card, show);
			}
			else
			{
				Card.ShowTooltipCollection(!show, false);
			}
		}

		/// <summary>
		/// Alpha only toggles activity: any nonzero value activates the card (0.3 does), and
		/// exactly 0 deactivates it.
		/// </summary>
		public void ShowCard(float alpha, bool lerp)
		{
			Card.SetActive(alpha!=0f);
		}
	}

	internal class GalleryCard : IGalleryCard
	{
		private readonly BaseCard Card;

		public GameObject GameObject
		{
			get
			{
				if (!(Card!=null))
				{
					return null;
				}
				return Card.gameObject;
			}
		}

		public Transform Transform
		{
			get
			{
				if (!(Card!=null))
				{
					return null;
				}
				return Card.transform;
			}
		}

		public CardData CardData
		{
			get
			{
				return Card.CardData;
			}
		}

		public GUID Framing
		{
			get
			{
				if (!(Card!=null))
				{
					// A null or destroyed card gives GUID.Invalid.
					return GUID.Invalid;
				}
				return Card.CurrentFraming;
			}
		}

		public MeshRenderer ArtMesh
		{
			get
			{
				return Card.ArtMesh;
			}
		}

		public float ArtInverseAspectRatio
		{
			get
			{
				return Card.ArtInverseAspectRatio;
			}
		}

		public Transform ArtMeshParent
		{
			get
			{
				return Card.Face.transform;
			}
		}

		public Collider Collider
		{
			get
			{
				return Card.Collider;
			}
		}

		public Collider GalleryButtonCollider
		{
			get
			{
				ButtonSprite galleryButton = Card.GalleryButton;
				// When the card has no gallery button, no collider is returned.
				if (!(galleryButton!=null))
				{
					return null;
				}
				return galleryButton.gameObject.GetComponent<Collider>();
			}
		}

		public bool Owned
		{
			get
			{
				return Card.IsOwned;
			}
		}

		public IGalleryCard Prefab
		{
			get
			{
				return GalleryPrefabs.GetPrefab(CardData);
			}
		}

		public string Name
		{
			get
			{
				return Card.name;
			}
		}

		public GalleryCard(BaseCard card)
		{
			Card=card;
		}

		/// <summary>
		/// Closing the gallery restores tooltips only for a card that is zoomed or zooming, while
		/// opening it hides them in every case.
		/// </summary>
		public void OnGalleryShow(bool show)
		{
			if (!show)
			{
				if (Card.Zoomed || Card.Zooming)
				{
					Card.ShowTooltipCollection(true);
				}
			}
			else
			{
				Card.HideTooltipCollection(true);
			}
		}

		public void ShowCard(float alpha, bool lerp)
		{
			Card.SetActive(alpha!=0f);
		}
	}
}
