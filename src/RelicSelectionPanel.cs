/*
 * Lets the player choose the deck's two player modifiers, one path card and one power card, from
 * two selection scrolls. InstantiateAndShow creates the panel hidden under the deck editor. Start
 * then wires up the scrolls and buttons, registers the RelicSelection modal state (whose clear
 * callback hides the panel), and shows it. OK and Cancel both close the panel by clearing that
 * state; OK also writes the selection to the deck editor. Zooming a card uses a CardZoom modal
 * state and an overlay, and the card is unzoomed by scrolling down or clicking the overlay.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec.Util;
using Moona;

namespace BrisaTec.Ccg
{
	public class RelicSelectionPanel : XPanel
	{
		public RelicSelectionScroll PathsScroll;
		public RelicSelectionScroll PowersScroll;

		public GameObject ZoomOverlay;
		public Transform ZoomTarget;

		public ProxyButton OkButton;
		public ProxyButton CancelButton;

		public Margin DefaultScrollViewMargin;
		public Vector2 DefaultCardCell;

		public ParticleSystem NewCardVfx;

		public MObject SelectSound;
		public MObject PressSound;
		public MObject ReleaseSound;
		public MObject HoverSound;

		private BaseEditorCard zoomedCard;

		private DeckEditorUi DeckEditor;

		/// <summary>
		/// These read through DeckEditor and give null or false until InstantiateAndShow assigns
		/// it.
		/// </summary>
		public HashSet<GUID> Relics { get { return DeckEditor == null ? null : DeckEditor.Relics; } }
		public Deck Deck { get { return DeckEditor == null ? null : DeckEditor.Deck; } }
		public CardFilters Filter { get { return DeckEditor == null ? null : DeckEditor.CollectionUi.Filters; } }
		public bool AllowPhantom { get { return DeckEditor == null ? false : DeckEditor.AllowOverInclude; } }

		public static RelicSelectionPanel InstantiateAndShow(DeckEditorUi deckEditorUi, bool immediate = false)
		{
			if (!XDebug.Verify((deckEditorUi != null) && (deckEditorUi.RelicSelectionPanelPrefab != null) && (deckEditorUi.LoadInParent != null)))
				return null;

			RelicSelectionPanel instance = Instantiate(deckEditorUi.RelicSelectionPanelPrefab, deckEditorUi.LoadInParent);
			if (!XDebug.Verify(instance != null))
				return null;

			instance.DeckEditor = deckEditorUi;
			// The panel is hidden immediately but left active, so Start runs and then plays the
			// animated Show.
			instance.Hide(true);
			instance.gameObject.SetActive(true);

			return instance;
		}

		void init()
		{
			if (XDebug.Verify(PathsScroll != null))
			{
				PathsScroll.Init(this, CardType.Path);
				PathsScroll.PathCardSelectionArrowDirectionFlags = EditorPathCardGraphic.SelectionArrowDirectionFlags.Left;
			}

			if (XDebug.Verify(PowersScroll != null))
			{
				PowersScroll.Init(this, CardType.Power);
				PowersScroll.PathCardSelectionArrowDirectionFlags = EditorPathCardGraphic.SelectionArrowDirectionFlags.Right;
			}

			ProxyButton.VerifySetButtonClickHandler(OkButton, clickOk);
			ProxyButton.VerifySetButtonClickHandler(CancelButton, clickCancel);
		}

		protected override void Start()
		{
			init();

			// Registration is skipped when the state is already active; clearing the state later
			// hides the panel.
			if (!ModalStates.Instance.IsActive(ModalState.RelicSelection))
				ModalStates.Instance.Set(ModalState.RelicSelection, this, () => Hide(false));

			if (ZoomOverlay != null)
				ZoomOverlay.SetActive(false);

			Show(false);
		}

		public override void Show(bool immediate = false)
		{
			base.Show(immediate);

			// Each Show re-reads the selection into both scrolls.
			if (XDebug.Verify(PathsScroll != null))
				PathsScroll.RefreshSelection();

			if (XDebug.Verify(PowersScroll != null))
				PowersScroll.RefreshSelection();
		}

		public override void Hide(bool immediate = false)
		{
			base.Hide(immediate);
		}

		/// <summary>
		/// The panel closes through the modal state, so Hide runs from the callback registered in
		/// Start.
		/// </summary>
		void hide()
		{
			ModalStates.Instance.Clear(ModalState.RelicSelection);
		}

		void clickOk()
		{
			// Both a path and a power must be selected; otherwise the panel closes without
			// touching the deck.
			if (XDebug.Verify(PathsScroll.SelectedCard != null && PowersScroll.SelectedCard != null))
			{
				if (XDebug.Verify(Deck != null))
				{
					// SetPlayerModifiers is called only when at least one GUID differs from the
					// deck's current pair. The list order is path first, then power.
					if ((Deck.PathPlayerModifier != PathsScroll.SelectedCard.Guid) || (Deck.PowerPlayerModifier != PowersScroll.SelectedCard.Guid))
						DeckEditor.SetPlayerModifiers(new List<GUID>() { PathsScroll.SelectedCard.Guid, PowersScroll.SelectedCard.Guid });
				}
			}

			hide();
		}

		void clickCancel()
		{
			hide();
		}

		public void Zoom(BaseEditorCard baseCard)
		{
			if (baseCard.CanBeZoomed())
			{
				// Both scrolls stay frozen while zoomed; onUnzoomed re-enables them.
				PathsScroll.DisableScrolling();
				PowersScroll.DisableScrolling();

				if (ZoomOverlay != null)
					ZoomOverlay.SetActive(true);
				
				zoomedCard = baseCard;

				Vector3 originalPosition = baseCard.transform.position;
				Vector3 originalScale = baseCard.transform.lossyScale;
				ModalStates.Instance.Set(ModalState.CardZoom, baseCard, () =>
				{
					unzoom(baseCard, originalPosition, originalScale);
				});

				baseCard.SetActive(true);
				baseCard.Zoom(ZoomTarget, null, GameDatabase.Instance.uiData.EditorZoomSpeed, null);
			}
		}

		public void OnClickZoomOverlay()
		{
			if ((zoomedCard != null) && zoomedCard.CanBeUnzoomed())
			{
				ModalStates.Instance.Clear(ModalState.CardZoom);
			}
			else if (ModalStates.Instance.IsActive(ModalState.Gallery))
			{
				SceneSingleton<GalleryController>.Instance.GalleryEnd();
			}
		}

		void unzoom(BaseEditorCard card, Vector3 pos, Vector3 sca)
		{
			// The card returns to its saved position and scale, taking the panel's rotation.
			card.Unzoom(pos, this.transform.rotation, sca, GameDatabase.Instance.uiData.EditorUnzoomSpeed, (b) => { onUnzoomed(card); });
		}

		void onUnzoomed(BaseEditorCard card)
		{
			// The card's own container is notified first. After scrolling is restored, each scroll
			// refreshes the card under the pointer so hover state matches where the pointer now
			// is.
			card.container.OnUnzoomed(card);
			card.SetActive(false);
			zoomedCard = null;

			if (ZoomOverlay != null)
				ZoomOverlay.SetActive(false);

			PathsScroll.EnableScrolling();
			PathsScroll.RefreshCardUnderPointer();
			PowersScroll.EnableScrolling();
			PowersScroll.RefreshCardUnderPointer();
		}

		void OnGUI()
		{
			var evt = Event.current;
			if (evt.type != EventType.ScrollWheel)
				return;

			// Only a downward wheel is handled here; an upward wheel does not zoom in this panel.
			if (Input.GetAxis("Mouse ScrollWheel") < 0)
			{
				if ((zoomedCard != null) && zoomedCard.CanBeUnzoomed())
				{
					ModalStates.Instance.Clear(ModalState.CardZoom);
				}
				else if (ModalStates.Instance.IsActive(ModalState.Gallery))
				{
					SceneSingleton<GalleryController>.Instance.GalleryEnd();
				}
			}
		}
	}
}
