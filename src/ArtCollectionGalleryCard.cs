using UnityEngine;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Adapts an art collection tile to the gallery interface. It has no colliders and always
	/// counts as owned.
	/// </summary>
	internal class ArtCollectionGalleryCard : IGalleryCard
	{
		public readonly ArtCollectionSlug Card;


		public GameObject GameObject
		{
			// Only these two getters tolerate a missing tile; the other members dereference Card
			// directly.
			get { return Card != null ? Card.gameObject : null; }
		}

		public Transform Transform
		{
			get { return Card != null ? Card.transform : null; }
		}

		public GUID Framing
		{
			get { return Card.Framing; }
		}

		public MeshRenderer ArtMesh
		{
			get { return Card.artMesh; }
		}

		public float ArtInverseAspectRatio
		{
			get { return Card.ArtInverseAspectRatio; }
		}

		public Transform ArtMeshParent
		{
			get { return Card.ArtMeshParent; }
		}

		public Collider Collider
		{
			get { return null; }
		}

		public Collider GalleryButtonCollider
		{
			get { return null; }
		}

		public bool Owned
		{
			// All cards are in the ArtCollection card gallery are 'owned,' since
			// card collectibility checks happen upstream.

			get { return true; }
		}

		public IGalleryCard Prefab
		{
			get { return Card.ArtCollectionUi.DefaultGalleryCardPrefab; }
		}

		public string Name
		{
			get { return Card.Name; }
		}

		// Constructor
		public ArtCollectionGalleryCard(ArtCollectionSlug card)
		{
			Card = card;
		}

		public void OnGalleryShow(bool show)
		{
			// In gallery mode, we want to show higher resolution card art.

			if (Card != null)
				Card.SetupArt(true, show ? ArtTextureQuality.Default : ArtTextureQuality.Low);
		}

		public void ShowCard(float alpha, bool lerp)
		{
		}
	}
}
