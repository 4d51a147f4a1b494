/*
 * Shows a deck-customisation screen where the player picks deck art from a scroll list, changes
 * the deck name and picks a cardback background or trim. Show prepares it for one deck: it runs
 * the one-time wiring in Start, hides the deck editor, builds the art choices in initSlugs and
 * loads the deck's current name and cardback. While the screen is open, scroll selections, name
 * edits and cardback picks are held only in this component and its children. OnClickOk copies any
 * changed value back to the deck and marks the editor modified. Cancel and the top-bar Back button
 * discard them. Both paths hide this screen and show the deck editor again.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class ArtSelectorUi : MonoBehaviour
	{
		public DeckEditorUi DeckEditorUi;
		public GameObject TopBarOverlay;
		public GameObject LayoutParent;
		public GameObject NamePanel;

		public DeckSlug DeckSlugPrefab;
		public DeckManagerScrollView ScrollView;
		public ProxyInputField NameField;
		public ProxyButton OKButton;
		public ProxyButton CancelButton;
		public ProxyToggle SelectDeckArtButton;
		public ProxyToggle SelectCardBackButton;
		public ProxyToggle SelectCardTrimButton;
		public Color DeckNameColor = Color.white;
		public CardbackSelectionUi CardbackSelection;
		public UnityEngine.UI.RawImage DeckArtPreview;

		/// <summary>
		/// This is the list handed to ScrollView.Init, so initSlugs finds slug indices here after
		/// adding them through the scroll view.
		/// </summary>
		List<DeckSlug> artslugs = new List<DeckSlug>();
		/// <summary>
		/// Set by onScrollViewSelect each time the scroll view picks a slug, and written to the
		/// deck only in OnClickOk.
		/// </summary>
		public GUID CurrentDeckArtSelection;

		Deck deck;
		bool started;
		/// <summary>
		/// Computed only on the first Start, so these toggles stay enabled or disabled for as long
		/// as this component lives.
		/// </summary>
		bool hasShownCardMaterials;
		bool hasShownCardTrims;

		Canvas canvas;
		/// <summary>
		/// Measures the parent canvas against a 500-unit reference height: a canvas 1000 units tall
		/// gives 2. It returns 1 until Start has found the canvas.
		/// </summary>
		public float GetCanvasScaleFactor()
		{
			var scaleFactor = 1f;

			if (canvas != null)
			{
				scaleFactor = canvas.gameObject.GetComponent<RectTransform>().rect.height / 500f;
			}

			return scaleFactor;
		}

		/// <summary>
		/// Show calls Start directly, so the started flag keeps the handler wiring from running
		/// twice. The toggle interactable states below still refresh on every call.
		/// </summary>
		void Start()
		{
			if (!started)
			{
				XDebug.Verify((canvas = gameObject.GetComponentInParent<Canvas>()) != null);

				if (XDebug.Verify(ScrollView != null))
				{
					ScrollView.AutoSelectOnScroll = true;
					ScrollView.Init(artslugs);
					ScrollView.OnSelect += onScrollViewSelect;
				}

				if (XDebug.Verify(NameField != null))
				{
					NameField.Instance.characterLimit = 40;
					NameField.Instance.onValidateInput = onDeckNameValidateInput;
					NameField.Instance.onValueChanged.AddListener(onNameChanged);
				}

				ProxyButton.VerifySetButtonClickHandler(OKButton, OnClickOk);
				ProxyButton.VerifySetButtonClickHandler(CancelButton, OnClickCancel);
				ProxyToggle.VerifySetValueChangedAction(SelectDeckArtButton, value => { if (value) OnSelectDeckArtButton(); });
				ProxyToggle.VerifySetValueChangedAction(SelectCardBackButton, value => { if (value) OnSelectCardMaterialButton(); });
				hasShownCardMaterials =
					CardbackSelectionUi.GetVisibleUnlockedCardbacks(CardbackType.Background).Count > 0 ||
					CardbackSelectionUi.GetVisibleLockedCardbacks(CardbackType.Background).Count > 0;
				ProxyToggle.VerifySetValueChangedAction(SelectCardTrimButton, value => { if (value) OnSelectCardTrimButton(); });
				hasShownCardTrims =
					CardbackSelectionUi.GetVisibleUnlockedCardbacks(CardbackType.Trim).Count > 0 ||
					CardbackSelectionUi.GetVisibleLockedCardbacks(CardbackType.Trim).Count > 0;
				CardbackSelection.Init();

				started = true;
			}

			ProxyToggle.VerifySetInteractable(SelectDeckArtButton, true);
			ProxyToggle.VerifySetInteractable(SelectCardBackButton, hasShownCardMaterials);
			ProxyToggle.VerifySetInteractable(SelectCardTrimButton, hasShownCardTrims);
		}

		public void Show(Deck deck)
		{
			if (XDebug.Verify(LayoutParent != null))
			{
				LayoutParent.SetActive(true);
			}

			// Runs the wiring even if Unity has not started this object yet, because the slugs
			// built below need the scroll view to be initialised.
			Start();

			// Must be set before initSlugs and before the name and cardback are read, since all of
			// them use the stored deck.
			this.deck = deck;

			if (XDebug.Verify(DeckEditorUi != null))
			{
				DeckEditorUi.Hide();
			}

			initSlugs();

			if (XDebug.Verify(NameField != null && deck != null))
			{
				NameField.Instance.text = deck.Name;
			}

			gameObject.SetActive(true);

			if (XDebug.Verify(NamePanel != null))
			{
				NamePanel.SetActive(true);
			}

			TopBar.SetNavButton(NavButtonType.Back, OnBackButtonPressed);
			if (XDebug.Verify(TopBar.IsInstantiated && TopBar.Instance.BackButton != null))
			{
				TopBar.Instance.BackButton.Tooltip = "Cancel";
			}

			TooltipManager<UITooltip>.Clear();

			if (XDebug.Verify(TopBarOverlay != null))
			{
				TopBarOverlay.SetActive(true);
			}

			if (XDebug.Verify(CardbackSelection != null) && deck != null)
			{
				CardbackSelection.SetSelectedCardback(deck.Cardback);
			}

			if (XDebug.Verify(SelectDeckArtButton != null))
			{
				SelectDeckArtButton.isOn = true;
			}
		}

		public void Hide()
		{
			gameObject.SetActive(false);

			if (XDebug.Verify(NamePanel != null))
			{
				NamePanel.SetActive(false);
			}

			if (XDebug.Verify(TopBarOverlay != null))
			{
				TopBarOverlay.SetActive(false);
			}

			if (XDebug.Verify(CardbackSelection != null))
			{
				CardbackSelection.Hide();
			}

			TooltipManager<UITooltip>.Clear();

			if (XDebug.Verify(LayoutParent != null))
			{
				LayoutParent.SetActive(false);
			}
		}

		/// <summary>
		/// Rebuilds the art choices: the default new-deck art comes first, then one slug per
		/// distinct valid art of any card the deck contains, then the path modifier's art unless
		/// that modifier is a default relic. The HashSet keeps two cards that share an art from
		/// adding it twice.
		/// </summary>
		void initSlugs()
		{
			ScrollView.Clear();
			var currentArt = GUID.Invalid;

			if (XDebug.Verify(deck != null))
			{
				currentArt = deck.Art;
			}

			// An unset deck art falls back to the default art, which is always the first slug. For
			// example, a new deck with an invalid Art selects index 0.
			if (currentArt == GUID.Invalid)
			{
				currentArt = Globals.NewDeckArt;
			}

			if (deck != null)
			{
				ScrollView.AddSlug(DeckSlugPrefab).Init(null, DBID.Invalid, deck.Name, Color.white, Globals.NewDeckArt, null, deck.PathPlayerModifier, deck.PowerPlayerModifier, deck.CardColorFlags);

				HashSet<GUID> existingArts = new HashSet<GUID>();
				foreach (var pair in CardDatabase.Instance.byguid)
				{
					if (deck.GetCardCount(pair.Key) > 0 && pair.Value.deckArt.IsValid && existingArts.Add(pair.Value.deckArt))
					{
						ScrollView.AddSlug(DeckSlugPrefab).Init(null, DBID.Invalid, deck.Name, Color.white, pair.Value.deckArt, null, deck.PathPlayerModifier, deck.PowerPlayerModifier, deck.CardColorFlags);
					}
				}

				if (deck.PathPlayerModifier.IsValid && !CardDatabase.Instance.Relics.IsDefaultRelic(deck.PathPlayerModifier))
				{
					var modifier = CardDatabase.Instance.GetCardData(deck.PathPlayerModifier);
					if (modifier != null && modifier.deckArt.IsValid)
					{
						ScrollView.AddSlug(DeckSlugPrefab).Init(null, DBID.Invalid, deck.Name, Color.white, modifier.deckArt, null, deck.PathPlayerModifier, deck.PowerPlayerModifier, deck.CardColorFlags);
					}
				}
			}

			ScrollView.Show(true);

			// FindIndex returns the first match, so art that appears in more than one slug selects
			// the earliest one. If nothing matches, no selection is made.
			var index = artslugs.FindIndex(ii => ii.DeckArt == currentArt);
			if (index >= 0)
			{
				ScrollView.Select(index, true);
			}
		}

		/// <summary>
		/// Each of the three checks marks the editor modified only when the value actually differs.
		/// An invalid art selection is ignored, and a name that fails ValidateDeckName is silently
		/// dropped, leaving the old name.
		/// </summary>
		void OnClickOk()
		{
			if (XDebug.Verify(deck != null) &&
				deck.Art != CurrentDeckArtSelection && CurrentDeckArtSelection != GUID.Invalid)
			{
				DeckEditorUi.SetModified();
				deck.Art = CurrentDeckArtSelection;
			}

			if (XDebug.Verify(deck != null) &&
				Deck.ValidateDeckName(NameField.Instance.text) &&
				string.Compare(deck.Name, NameField.Instance.text) != 0)
			{
				DeckEditorUi.SetModified();
				deck.Name = NameField.Instance.text;
			}

			if (XDebug.Verify(deck != null) &&
				!deck.Cardback.Equals(CardbackSelection.SelectedCardback))
			{
				DeckEditorUi.SetModified();
				deck.Cardback = CardbackSelection.SelectedCardback;
			}

			Hide();

			if (XDebug.Verify(DeckEditorUi != null))
			{
				DeckEditorUi.Show();
			}
		}

		void OnClickCancel()
		{
			Hide();

			if (XDebug.Verify(DeckEditorUi != null))
			{
				DeckEditorUi.Show();
			}
		}

		void OnBackButtonPressed()
		{
			OnClickCancel();
		}

		void OnSelectDeckArtButton()
		{
			ScrollView.gameObject.SetActive(true);
			ScrollView.Show(false);
			CardbackSelection.Hide();
		}

		void OnSelectCardMaterialButton()
		{
			ScrollView.gameObject.SetActive(false);
			CardbackSelection.Show(CardbackType.Background);
		}

		void OnSelectCardTrimButton()
		{
			ScrollView.gameObject.SetActive(false);
			CardbackSelection.Show(CardbackType.Trim);
		}

		/// <summary>
		/// Returning '\0' makes the TextMeshPro input field reject the typed character. For
		/// example, an accented letter or a comma is refused, and letters, digits and the listed
		/// symbols pass.
		/// </summary>
		char onDeckNameValidateInput(string text, int charIndex, char ch)
		{
			var allowChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 !@#$%^&*()-_+<>?";
			if (allowChars.IndexOf(ch) < 0)
			{
				return '\0';
			}

			return ch;
		}

		/// <summary>
		/// Disables the top-bar Back button while the typed name fails validation.
		/// </summary>
		void onNameChanged(string str)
		{
			if (XDebug.Verify(NameField != null))
			{
				TopBar.SetNavButtonInteractable(Deck.ValidateDeckName(NameField.Instance.text));
			}
		}

		void onScrollViewSelect()
		{
			var slug = ScrollView.CurrentSlug;
			if (slug != null)
			{
				CurrentDeckArtSelection = slug.DeckArt;

				if (XDebug.Verify(DeckArtPreview != null))
				{
					var tex = CardUtil.LoadTexture(slug.DeckArt);
					DeckArtPreview.texture = tex;
					// The UV rect comes from the art database for this texture, so the preview
					// shows the same region the deck slug uses.
					DeckArtPreview.uvRect = ArtDatabase.Instance.GetUVRect(slug.DeckArt, tex);
				}
			}
		}
	}
}
