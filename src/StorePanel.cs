using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// The store: one tile per store display entry, an info line for the hovered product, and at
	/// most one zoomed tile, held as the StoreConfirmation modal state. It is made under whatever
	/// parent first asks for it and destroyed when closed.
	/// </summary>
	public class StorePanel : XPanel
	{
		public RectTransform TileContainer;
		public Text InfoTitle;
		public Text InfoText;

		private static StorePanel instance = null;

		public static StorePanel Instance { get { return instance; } }
		public static bool IsInstantiated { get { return instance != null; } }

		private readonly List<IStoreTile> tiles = new List<IStoreTile>();
		private IStoreTile zoomedTile;

		/// <summary>
		/// Only the first call builds the panel and its tiles; later calls show the same instance.
		/// param is what the store was opened with; no tile reads it.
		/// </summary>
		public static bool InstantiateAndShow(Transform parent, bool immediate = false, object param = null)
		{
			if (!IsInstantiated)
			{
				if (!XDebug.Verify(parent != null))
				{
					return false;
				}
				instance = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.StorePanel, parent, false);
				instance.createTiles();
			}

			instance.Show(immediate);
			return true;
		}

		public override void Show(bool immediate = false)
		{
			SetInfoText(null, null);
			foreach (IStoreTile tile in tiles)
			{
				if (tile.IsQualifiedToShow)
				{
					tile.SetActive(true);
					tile.OnStoreOpening();
				}
				else
				{
					tile.OnNotQualifiedToShow();
				}
			}

			base.Show(immediate);

			foreach (IStoreTile tile in tiles)
			{
				if (tile.IsQualifiedToShow)
				{
					tile.OnStoreOpened();
				}
			}
		}

		/// <summary>
		/// Unzooms, hides (fading when the panel has a fader and immediate is not set) and then
		/// destroys the panel; the next InstantiateAndShow builds a new one.
		/// </summary>
		public void Close(bool immediate = false)
		{
			if (instance == this)
			{
				instance = null;
			}

			ModalStates.Instance.Clear(ModalState.StoreConfirmation, this);
			foreach (IStoreTile tile in tiles)
			{
				tile.OnStoreClosing();
			}

			Action closed = () =>
			{
				foreach (IStoreTile tile in tiles)
				{
					tile.OnStoreClosed();
				}
				Destroy(gameObject);
			};

			if (immediate || GetComponent<XPanelFade>() == null)
			{
				Hide(true);
				closed();
			}
			else
			{
				Hide(closed, false);
			}
		}

		/// <summary>
		/// A zoomable tile was clicked: it becomes the zoomed tile, and the one zoomed before is
		/// unzoomed.
		/// </summary>
		public void OnPointerClick(IStoreTile tile, PointerEventData eventData)
		{
			if (tile == null || !tile.IsZoomable || tile == zoomedTile)
			{
				return;
			}

			ModalStates.Instance.Clear(ModalState.StoreConfirmation, this);
			zoomedTile = tile;
			ModalStates.Instance.Set(ModalState.StoreConfirmation, this, onZoomEnded);
			tile.Zoom();
		}

		/// <summary>
		/// A click beside the tiles unzooms, unless a purchase is being processed.
		/// </summary>
		public void OnPointerClickBackground()
		{
			if (ModalStates.Instance.IsActive(ModalState.StoreConfirmationProcessing))
			{
				return;
			}

			ModalStates.Instance.Clear(ModalState.StoreConfirmation, this);
			SetInfoText(null, null);
		}

		/// <summary>
		/// Null clears a line.
		/// </summary>
		public void SetInfoText(string title, string text)
		{
			if (InfoTitle != null)
			{
				InfoTitle.text = title ?? string.Empty;
			}
			if (InfoText != null)
			{
				InfoText.text = text ?? string.Empty;
			}
		}

		protected override void OnDestroy()
		{
			if (instance == this)
			{
				instance = null;
			}
			base.OnDestroy();
		}

		private void onZoomEnded()
		{
			IStoreTile tile = zoomedTile;
			zoomedTile = null;
			if (tile != null && tile.MonoBehaviour != null)
			{
				tile.Unzoom();
			}
		}

		private void createTiles()
		{
			foreach (StoreDisplayData displayData in MTSingleton<StoreDisplayDatabase>.Instance.Entries)
			{
				IStoreTile tile = instantiateTile(displayData);
				if (tile != null)
				{
					tile.Initialize(this, displayData);
					tiles.Add(tile);
				}
			}
		}

		/// <summary>
		/// An entry may name its own tile prefab in DisplayPrefab (a heading, the code tile ...);
		/// every other entry gets the standard product tile.
		/// </summary>
		private IStoreTile instantiateTile(StoreDisplayData displayData)
		{
			if (string.IsNullOrEmpty(displayData.DisplayPrefab))
			{
				return Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.StoreTile, TileContainer, false);
			}

			GameObject prefab = GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>(displayData.DisplayPrefab);
			if (!XDebug.Verify(prefab != null && prefab.GetComponent<IStoreTile>() != null, "No store tile prefab {0} for {1}", displayData.DisplayPrefab, displayData.Name))
			{
				return null;
			}
			return Instantiate(prefab, TileContainer, false).GetComponent<IStoreTile>();
		}
	}
}
