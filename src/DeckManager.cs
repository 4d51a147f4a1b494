/*
 * Drives a deck-list screen: it loads the player's decks from the client controller into a scroll
 * view of deck slugs, keeps them sorted, and turns clicks into equip, create, copy, edit, delete
 * and practice actions. Each action checks that the panel is interactable, disables the panel,
 * plays a scroll-view animation, and then continues in a callback. Loading waits on a polling
 * coroutine that opens the editor once the collection and deck are present, or shows the panel
 * again on timeout. The flags isRefreshingDecks and isButtonPanelInteractable, along with the
 * current slug, feed one method that recomputes every button's state after each change.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;
using System.Collections.Generic;
using System;
using System.Collections;
using System.Linq;
using UnityEngine.Events;
using Moona;

namespace BrisaTec.Ccg
{
	public class DeckManager : XBandPanel<DeckManager> 
	{
		/// <summary>
		/// Sort orders the sort button cycles through; Last is only the count used for the
		/// wrap-around and has no label of its own.
		/// </summary>
		public enum DeckSortMode
		{
			LastPlayed,
			LastModified,
			Name,
			Last
		}

		public DeckEditorUi DeckEditor;
		public DeckManagerScrollView DeckManagerScrollView;
		public CanvasGroup CanvasGroup;
		public ProxyButton SelectButton;
		public ProxyButton NewButton;
		public ProxyButton CopyButton;
		public ProxyButton EditButton;
		public ProxyButton DeleteButton;
		public ProxyButton PracticeButton;
		public Text DeckStats;
		public Button DeckStatsButton;
		public Material LegalDeckArtMaterial;
		public Material InvalidDeckArtMaterial;
		public Color LegalDeckNameColor;
		public Color InvalidDeckNameColor;
		public DeckSlug DeckSlugPrefab;
		public DeckSlug FeaturedDeckSlugPrefab;
		public DeckStatsDialog DeckStatsDialogPrefab;
		public MObject SelectSound;

		public XButton SortButton;

		/// <summary>
		/// The same list object is handed to the scroll view's Init, and slugs are inserted and
		/// removed through the scroll view, so indices here match scroll-view indices.
		/// </summary>
		private List<DeckSlug> deckSlugs = new List<DeckSlug>();
		private bool initialized = false;
		/// <summary>
		/// False while the panel is hidden or busy with an animation; set only through
		/// enableButtonPanel.
		/// </summary>
		private bool isButtonPanelInteractable = true;

		const string errorRetrievingDecklist = "Error retrieving decklist.";

		/// <summary>
		/// Returns the localized label for the sort button; Last or any other value logs a warning
		/// and shows "??".
		/// </summary>
		private static string GetDeckSortModeLabel(DeckSortMode deckSortMode)
		{
			switch (deckSortMode)
			{
				case DeckSortMode.LastModified:
					return Localization.Get("DeckManagerSort_LastModified");
				case DeckSortMode.LastPlayed:
					return Localization.Get("DeckManagerSort_LastPlayed");
				case DeckSortMode.Name:
					return Localization.Get("DeckManagerSort_Name");
				default:
					XDebug.LogWarning($"Unsupported deck manager sort {deckSortMode}.");
					return "??";
			}
		}

		/// <summary>
		/// True from the decklist request until its callback runs; while set, every action button
		/// is disabled.
		/// </summary>
		private bool isRefreshingDecks = false;
		/// <summary>
		/// Marks the panel as busy before requesting, so buttons stay disabled until OnGetDecks
		/// clears the flag and rebuilds the slugs.
		/// </summary>
		private void refreshDecks()
		{
			isRefreshingDecks = true;
			updateButtonsInteractable();
			GlobalSingleton<ClientController>.Instance.RetrieveDecklist(deckList => OnGetDecks());
		}

		public bool Visible
		{
			get { return (gameObject.activeSelf == true); }
		}
		
		/// <summary>
		/// Runs its setup only once, on the first Show, so handlers are not subscribed twice when
		/// the panel is shown again.
		/// </summary>
		void init()
		{
			if (!initialized)
			{
				if (XDebug.Verify(DeckManagerScrollView != null))
				{
					// Scrolling alone does not select a deck; selection changes come from Select
					// calls and clicks, and each change refreshes the buttons through
					// OnCurrentDeckChanged.
					DeckManagerScrollView.AutoSelectOnScroll = false;
					DeckManagerScrollView.OnCurrentChanged += OnCurrentDeckChanged;
					DeckManagerScrollView.Init(deckSlugs);
				}
				
				ProxyButton.VerifySetButtonClickHandler(SelectButton, OnClickSelectButton);
				ProxyButton.VerifySetButtonClickHandler(EditButton, OnClickEditButton);
				ProxyButton.VerifySetButtonClickHandler(DeleteButton, OnClickDeleteButton);
				ProxyButton.VerifySetButtonClickHandler(PracticeButton, OnClickPracticeButton);

				if (XDebug.Verify(SortButton != null))
				{
					SortButton.SetClickAction(OnClickSortButton);
					SortButton.SetText(GetDeckSortModeLabel(GlobalSingleton<ClientController>.Instance.DeckManagerSort));
				}

				if (XDebug.Verify(NewButton != null))
				{
					NewButton.SetButtonClickHandler(OnClickNewButton);
					// New and Copy keep their tooltip visible while disabled, so the max-decks
					// reason can be shown.
					NewButton.Instance.IsTooltipShownWhenNotInteractable = true;
				}

				
				if (XDebug.Verify(CopyButton != null))
				{
					CopyButton.SetButtonClickHandler(OnClickCopyButton);
					CopyButton.Instance.IsTooltipShownWhenNotInteractable = true;
				}

				updateButtonsInteractable();

				initialized = true;
			}
		}

		/// <summary>
		/// Returns string.Empty while busy or before digests exist (the buttons are disabled but no
		/// tooltip is shown), "MaxDecksReached" when the cap is hit, and null only when New and
		/// Copy may be enabled. For example, 100 digests gives "MaxDecksReached" and 99 gives null.
		/// </summary>
		string getNewAndCopyButtonInteractableError()
		{
			List<DeckDigest> deckDigests = GlobalSingleton<ClientController>.Instance.DeckDigests;
			if (isRefreshingDecks || deckDigests == null || !isButtonPanelInteractable)
				return string.Empty;

			const int maxDecks = 100;
			if (deckDigests.Count >= maxDecks)
				return "MaxDecksReached";

			return null;
		}

		/// <summary>
		/// Single place that recomputes every button's state from the refresh flag, panel flag,
		/// equipped deck and current slug; it is called after any change to these.
		/// </summary>
		void updateButtonsInteractable()
		{
			string buttonInteractableError = getNewAndCopyButtonInteractableError();
			string buttonInteractableTooltip = string.IsNullOrEmpty(buttonInteractableError) ? null : buttonInteractableError;
			if (NewButton != null)
				NewButton.Tooltip = buttonInteractableTooltip;
			if (CopyButton != null)
				CopyButton.Tooltip = buttonInteractableTooltip;

			bool isInteractable = (isButtonPanelInteractable && !isRefreshingDecks);
			// DBID.Invalid stands for no equipped deck, which also disables Practice below.
			DBID selectedDeck = GlobalSingleton<ClientController>.Instance.EquippedDigest != null ? GlobalSingleton<ClientController>.Instance.EquippedDigest.Dbid : DBID.Invalid;
			bool isCurrentDeckSelected = false;
			bool isCurrentDeckUsable = false;
			bool isFeaturedDeckSelected = false;
			DeckSlug currentSlug = DeckManagerScrollView.CurrentSlug;
			string deckStats = "";
			if (currentSlug != null)
			{
				isCurrentDeckSelected = (currentSlug.Dbid == selectedDeck);
				isCurrentDeckUsable = GlobalSingleton<ClientController>.Instance.IsDeckUsable(currentSlug.Dbid);

				Deck deck = GlobalSingleton<ClientController>.Instance.DeckList.Get(currentSlug.Dbid);
				if (deck != null)
				{
					isFeaturedDeckSelected = deck.IsFeatured;
					if (deck.IsFeatured)
					{
						deckStats = Localization.Get("DeckManager_Featured");
					}
					else
					{
						deckStats = deck.StatsDesc;
					}
				}
			}
			// Featured decks show a localized label instead of stats; an empty text disables the
			// stats button.
			if (XDebug.Verify(DeckStats != null))
			{
				DeckStats.text = deckStats;
				if (XDebug.Verify(DeckStatsButton != null))
				{
					DeckStatsButton.interactable = !string.IsNullOrEmpty(deckStats);
					// Clearing the listeners before adding one keeps a single click handler, since
					// this method runs many times.
					DeckStatsButton.onClick.RemoveAllListeners();
					DeckStatsButton.onClick.AddListener(OnClickDeckStatsButton);
				}
			}
			ProxyButton.VerifySetButtonText(EditButton, isFeaturedDeckSelected ? "DeckManager_View" : "DeckManager_Edit");
			ProxyButton.VerifySetButtonInteractable(NewButton, isInteractable && buttonInteractableError == null);
			ProxyButton.VerifySetButtonInteractable(CopyButton, isInteractable && buttonInteractableError == null);
			// Select needs a deck that is usable, not already equipped, and the IsMob mode off.
			ProxyButton.VerifySetButtonInteractable(SelectButton, isInteractable && deckSlugs.Count > 0 && !isCurrentDeckSelected && isCurrentDeckUsable && !GlobalSingleton<ClientController>.Instance.IsMob);
			ProxyButton.VerifySetButtonInteractable(EditButton, (isInteractable && deckSlugs.Count > 0));
			// Delete is also blocked for featured decks and in IsMob mode.
			ProxyButton.VerifySetButtonInteractable(DeleteButton, (isInteractable && deckSlugs.Count > 0 && !GlobalSingleton<ClientController>.Instance.IsMob && !isFeaturedDeckSelected));
			ProxyButton.VerifySetButtonInteractable(PracticeButton, isInteractable && deckSlugs.Count > 0 && selectedDeck != DBID.Invalid && isCurrentDeckUsable);
		}

		/// <summary>
		/// Callback for the decklist request. The first load builds the slugs from scratch and
		/// later loads reconcile them in place, so existing slug objects are kept.
		/// </summary>
		void OnGetDecks()
		{
			isRefreshingDecks = false;

			if (deckSlugs.Count > 0)
			{
				updateSlugs();
			}
			else
			{
				initSlugs();
			}

			this.DeckManagerScrollView.Show(true);

			// The focus goes to the last edited deck if its digest still exists, otherwise to the
			// equipped deck, otherwise to the first slug.
			DBID selectedDeck = DBID.Invalid;
			if (GlobalSingleton<ClientController>.Instance.HasDigest(GlobalSingleton<ClientController>.Instance.LastEditedDeck))
			{
				selectedDeck = GlobalSingleton<ClientController>.Instance.LastEditedDeck;
			}
			else if (GlobalSingleton<ClientController>.Instance.EquippedDigest != null)
			{
				selectedDeck = GlobalSingleton<ClientController>.Instance.EquippedDigest.Dbid;
			}

			if (deckSlugs.Count > 0)
			{
				// FindIndex returns -1 when the deck is not found, and Max turns that into 0 (the
				// first slug).
				int index = XMath.Max(0, deckSlugs.FindIndex(ii => ii.Dbid == selectedDeck));
				DeckManagerScrollView.Select(index, false);
			}

			updateButtonsInteractable();
		}

		/// <summary>
		/// Clears the view and adds a slug for each deck, skipping featured ones unless the
		/// controller's DisplayFeaturedDecks is set, then sorts. A missing deck list is fatal and
		/// returns to the main menu.
		/// </summary>
		void initSlugs()
		{
			if (!XDebug.Verify(DeckManagerScrollView != null))
				return;

			DeckManagerScrollView.Clear();

			DeckList deckList = GlobalSingleton<ClientController>.Instance.DeckList;
			if (!XDebug.Verify(deckList != null))
			{
				fatalError(errorRetrievingDecklist);
				return;
			}

			foreach (Deck deck in deckList.Decks)
			{
				if ((deck.Flags & DeckFlags.Featured) == 0 || GlobalSingleton<ClientController>.Instance.DisplayFeaturedDecks)
				{
					addDeck(deck);
				}
			}

			sortDecks(true);
		}

		/// <summary>
		/// Copies a deck's digest into its slug: art falls back to the new-deck art when unset, and
		/// colour and material show whether the deck is valid.
		/// </summary>
		void updateSlug(DeckSlug slug, Deck deck)
		{
			DeckDigest digest = deck.GetDigest();
			GUID deckArt = digest.Art != GUID.Invalid ? digest.Art : Globals.NewDeckArt;
			// In IsMob mode every deck counts as valid; otherwise it must be standard-legal and
			// not phantom.
			bool isValid = GlobalSingleton<ClientController>.Instance.IsMob ||
							(digest.IsStandardLegal && !digest.IsPhantom);
			Color deckNameColor = isValid ? LegalDeckNameColor : InvalidDeckNameColor;
			Material deckArtMaterial = isValid ? LegalDeckArtMaterial : InvalidDeckArtMaterial;
			slug.Init(this, digest.Dbid, digest.Name, deckNameColor, deckArt, deckArtMaterial, digest.PathCard, digest.PowerCard, digest.CardColorFlags);
			slug.Invalid = !isValid;

			// Selected marks the equipped deck, which is separate from the scroll view's current
			// slug.
			slug.Selected = GlobalSingleton<ClientController>.Instance.EquippedDigest != null &&
							digest.Dbid == GlobalSingleton<ClientController>.Instance.EquippedDigest.Dbid;

			slug.LastModified = deck.LastModified;
			slug.LastUsed = deck.LastUsed;
			slug.DeckFlags = deck.Flags;
		}

		/// <summary>
		/// Reconciles slugs with the deck list by Dbid: it adds slugs for new decks, refreshes
		/// existing ones, then removes slugs whose deck is gone.
		/// </summary>
		void updateSlugs()
		{
			DeckList deckList = GlobalSingleton<ClientController>.Instance.DeckList;
			if (!XDebug.Verify(deckList != null))
			{
				fatalError(errorRetrievingDecklist);
				return;
			}
			
			foreach (Deck deck in deckList.Decks)
			{
				DeckSlug slug = deckSlugs.Find(ii => ii.Dbid == deck.Dbid);
				if (slug == null)
				{
					addDeck(deck);
				}
				else
				{
					updateSlug(slug, deck);
				}
			}

			// Walking backwards keeps the remaining indices valid while slugs are removed.
			for (int index = deckSlugs.Count - 1; index >= 0; --index)
			{
				DeckSlug slug = deckSlugs[index];
				if (!deckList.HasDeck(slug.Dbid))
				{
					this.DeckManagerScrollView.RemoveSlug(index);
				}
			}

			// addDeck inserts at index 0, so this sort is what puts new slugs in their final
			// order.
			sortDecks(true);
		}

		/// <summary>
		/// init must run before refreshDecks, because the scroll view needs the shared slug list
		/// and handlers first.
		/// </summary>
		public override void Show(bool immediate = false, object param = null)
		{
			init();

			CanvasGroup.interactable = true;
			this.DeckManagerScrollView.Interactable = true;

			// If the panel was hidden, the slugs are cleared so OnGetDecks rebuilds them through
			// initSlugs.
			if (PanelHidden)
				this.DeckManagerScrollView.Clear();

			refreshDecks();

			base.Show(immediate, param);
			TooltipManager<UITooltip>.Clear();
			// Opens the button panel, but the buttons stay disabled until the pending decklist
			// request returns.
			enableButtonPanel(true, true);
		}

		public override void Hide(bool immediate = false)
		{
			CanvasGroup.interactable = false;
			this.DeckManagerScrollView.Interactable = false;
			base.Hide(immediate);
		}

		/// <summary>
		/// Advances the stored sort mode cyclically: LastPlayed(0) to LastModified(1) to Name(2),
		/// then (2+1)%3 = 0 wraps back to LastPlayed. The mode is kept on the client controller.
		/// </summary>
		void OnClickSortButton()
		{
			DeckSortMode deckSortMode = GlobalSingleton<ClientController>.Instance.DeckManagerSort;

			deckSortMode = (DeckSortMode)(((int)deckSortMode + 1) % (int)DeckSortMode.Last);
			GlobalSingleton<ClientController>.Instance.DeckManagerSort = deckSortMode;

			sortDecks(false);
			SortButton?.SetText(GetDeckSortModeLabel(deckSortMode));
		}

		/// <summary>
		/// Sorts the shared slug list in place by the stored mode, redraws, and then reselects the
		/// slug that was current, matched by Dbid because its index may have moved.
		/// </summary>
		void sortDecks(bool immediate)
		{
			DeckSlug currentSlug = this.DeckManagerScrollView.CurrentSlug;
			switch (GlobalSingleton<ClientController>.Instance.DeckManagerSort)
			{
				case DeckSortMode.LastModified:
				{
					deckSlugs.Sort((x, y) =>
					{
						if (x.IsFeatured != y.IsFeatured)
						{
							// Negating the bool comparison puts true before false.
							return -x.IsFeatured.CompareTo(y.IsFeatured); // featured decks first
						}
						if (x.LastModified != y.LastModified)
						{
							return -x.LastModified.CompareTo(y.LastModified); // reverse chronological
						}
						return x.DeckName.CompareTo(y.DeckName);
					});
					break;
				}
				case DeckSortMode.LastPlayed:
				{
					// Ties on LastUsed fall back to LastModified, then to name. For example, two
					// decks never played sort newest-edited first.
					deckSlugs.Sort((x, y) =>
					{
						if (x.IsFeatured != y.IsFeatured)
						{
							return -x.IsFeatured.CompareTo(y.IsFeatured); // featured decks first
						}
						if (x.LastUsed != y.LastUsed)
						{
							return -x.LastUsed.CompareTo(y.LastUsed); // reverse chronological
						}
						if (x.LastModified != y.LastModified)
						{
							return -x.LastModified.CompareTo(y.LastModified);
						}
						return x.DeckName.CompareTo(y.DeckName);
					});
					break;
				}
				case DeckSortMode.Name:
				{
					deckSlugs.Sort((x, y) =>
					{
						if (x.IsFeatured != y.IsFeatured)
						{
							return -x.IsFeatured.CompareTo(y.IsFeatured); // featured decks first
						}
						return x.DeckName.CompareTo(y.DeckName);
					});
					break;
				}
			}

			DeckManagerScrollView.RefreshSlugs(immediate);

			if (currentSlug != null)
			{
				int currentIndex = deckSlugs.FindIndex(ii => ii.Dbid == currentSlug.Dbid);
				if (currentIndex >= 0)
				{
					DeckManagerScrollView.Select(currentIndex, immediate);
				}
			}
		}

		/// <summary>
		/// Records the deck as last edited so the next OnGetDecks focuses it. Without an in-scene
		/// editor, it pushes the editor scene and opens featured decks as read-only.
		/// </summary>
		private void ShowDeckEditor(Deck deck)
		{
			GlobalSingleton<ClientController>.Instance.LastEditedDeck = deck.Dbid;
			if (DeckEditor != null)
			{
				DeckEditor.Show(deck);
			}
			else
			{
				GlobalSingleton<ClientController>.Instance.PushScene("MainMenu2", "DeckSelect");
				EditorSettings editorSettings = new EditorSettings();
				editorSettings.ResetToDefault();
				editorSettings.Deck = deck;
				if (deck.IsFeatured)
				{
					editorSettings.Flags |= EditorSettings.EFlags.Readonly;
				}

				GlobalSingleton<ClientController>.Instance.ShowEditor(editorSettings);
			}
		}

        /// <summary>
        /// Featured decks use their own slug prefab. The insert position is temporary because
        /// callers sort afterwards.
        /// </summary>
        private DeckSlug addDeck(Deck deck)
		{
			DeckSlug prefab = deck.IsFeatured ? FeaturedDeckSlugPrefab : DeckSlugPrefab;
			DeckSlug slug = this.DeckManagerScrollView.InsertSlug(prefab, 0);
			updateSlug(slug, deck);
			return slug;
		}

		void OnCurrentDeckChanged()
		{
			updateButtonsInteractable();
		}
				
		/// <summary>
		/// Equips the scroll view's current deck after checking the index is within the slug list.
		/// </summary>
		void OnClickSelectButton()
		{
			int index = DeckManagerScrollView.Current;
			if (!XDebug.Verify(index >= 0 && index < deckSlugs.Count))
			{
				errorDialog("Invalid deck index", false);
				return;
			}

			selectDeck(deckSlugs[index], index);
		}

		/// <summary>
		/// Returns false without changes if the panel is not interactable, the digest is missing,
		/// the deck is not equippable, or it is already equipped. The deck is read from
		/// deckSlugs[index], not from the slug argument.
		/// </summary>
		bool selectDeck(DeckSlug slug, int index)
		{
			if (!CanvasGroup.interactable)
				return false;

			DBID deckDbid = deckSlugs[index].Dbid;
			DeckDigest digest = GlobalSingleton<ClientController>.Instance.DeckDigests.Find(ii => ii.Dbid == deckDbid);
			if (!XDebug.Verify(digest != null))
			{
				return false;
			}

			if (!digest.IsEquippable)
				return false;
			if (GlobalSingleton<ClientController>.Instance.EquippedDigest != null && GlobalSingleton<ClientController>.Instance.EquippedDigest.Dbid == deckDbid)
				return false;

			GlobalSingleton<ClientController>.Instance.SetEquippedDeck(deckDbid);

			// The equipped digest is read back after SetEquippedDeck and used to move the scroll
			// view and set each slug's Selected flag.
			DBID selectedDeck = GlobalSingleton<ClientController>.Instance.EquippedDigest != null ? GlobalSingleton<ClientController>.Instance.EquippedDigest.Dbid : DBID.Invalid;
			int selectedIndex	= deckSlugs.FindIndex(ii => ii.Dbid == selectedDeck);
			if (selectedIndex >= 0)
			{
				DeckManagerScrollView.Select(selectedIndex, false);
			}

			foreach (DeckSlug ii in deckSlugs)
			{
				ii.Selected = (GlobalSingleton<ClientController>.Instance.EquippedDigest != null && ii.Dbid == GlobalSingleton<ClientController>.Instance.EquippedDigest.Dbid);
			}

			SelectSound?.Play2D();
			updateButtonsInteractable();
			return true;
		}

		/// <summary>
		/// Creates a deck with a unique name, adds its slug just after the current one, and opens
		/// it in the editor once the new-deck animation ends.
		/// </summary>
		void OnClickNewButton()
		{
			if (XDebug.Verify(CanvasGroup != null))
			{
				if (!CanvasGroup.interactable)
					return;

				if (!XDebug.Verify(ArtDatabase.Instance.ContainsFraming(Globals.NewDeckArt), "Missing new deck art in DeckArtDatabase"))
				{
					errorDialog("Unable to find new deck art in DeckArtDatabase.", false);
					return;
				}

				// Places the new slug after the current one. For example, Current 4 with 10 slugs
				// gives 5, and Current -1 on an empty list gives 0.
				int createDeckIndex = XMath.Clamp(DeckManagerScrollView.Current + 1, 0, deckSlugs.Count);

				string deckName = Localization.Get("New Deck");
				List<DeckDigest> deckDigests = GlobalSingleton<ClientController>.Instance.DeckDigests;
				if (XDebug.Verify(deckDigests != null))
				{
					HashSet<String> deckNames = new HashSet<string>();
					foreach (var digest in deckDigests)
					{
						deckNames.Add(digest.Name);
					}
					// The first name is "New Deck"; if it is taken, the formatted name is tried
					// with 2, 3 and so on until it is unused among the digests.
					int uniqueName = 1;
					while (deckNames.Contains(deckName))
					{
						uniqueName++;
						deckName = Localization.GetFormatted("New Deck Number", uniqueName);
					}
				}

				Deck deck = GlobalSingleton<ClientController>.Instance.CreateDeck(deckName);
				if (!XDebug.Verify(deck != null))
				{
					errorDialog("Failed to create deck.", false);
					return;
				}

				deck.Cardback = GlobalSingleton<ClientController>.Instance.FavoriteCardback;

				DeckSlug prefab = deck.IsFeatured ? FeaturedDeckSlugPrefab : DeckSlugPrefab;
				DeckSlug slug = this.DeckManagerScrollView.InsertSlug(prefab, createDeckIndex);
				if (!XDebug.Verify(slug != null))
				{
					errorDialog("Failed to add deck to scroll view.", false);
					return;
				}

				// A new deck is drawn as legal with the default art, without going through
				// updateSlug.
				slug.Init(this, deck.Dbid, deck.Name, LegalDeckNameColor, Globals.NewDeckArt, LegalDeckArtMaterial, deck.PathPlayerModifier, deck.PowerPlayerModifier, deck.CardColorFlags);

				DeckManagerScrollView.SnapTo(createDeckIndex);
				// Disabling here blocks further clicks until the editor opens or the panel is
				// shown again.
				enable(false);

				GlobalSingleton<ClientController>.Instance.RetrieveCollection();
				// showEditor(Deck) waits only for the collection, because the new deck is already
				// held in memory.
				DeckManagerScrollView.DoNewAnimation(createDeckIndex, delegate()
				{
					showEditor(deck);
				});
			}
		}

		/// <summary>
		/// Copies the current deck: it adds a placeholder slug with DBID.Invalid and a derived
		/// name, requests the collection and the original deck, and continues in copyDeck after the
		/// copy animation.
		/// </summary>
		void OnClickCopyButton()
		{
			if (deckSlugs.Count <= 0)
				return;

			if (XDebug.Verify(CanvasGroup != null && DeckManagerScrollView.Current < deckSlugs.Count))
			{
				if (!CanvasGroup.interactable)
					return;

				int currentIndex = DeckManagerScrollView.Current;
				if (!XDebug.Verify(currentIndex >= 0 && currentIndex < deckSlugs.Count))
				{
					errorDialog("Invalid deck index", false);
					return;
				}

				DeckSlug original = deckSlugs[currentIndex];
				if (!XDebug.Verify(original != null && original.Dbid != DBID.Invalid))
				{
					errorDialog("Failed to copy deck", false);
					return;
				}
					
				string copyOfName = copyDeckName(original.DeckName);

				int newIndex;
				DeckSlug slug = this.DeckManagerScrollView.CopySlug(DeckSlugPrefab, currentIndex, out newIndex);
				if (!XDebug.Verify(slug != null && newIndex >= 0))
				{
					errorDialog("Failed to copy deck", false);
					return;
				}

				// The placeholder reuses the original's look; the real deck only exists once the
				// editor saves the clone.
				slug.Init(this, DBID.Invalid, copyOfName, original.NameColor, original.DeckArt, original.ArtMaterial, original.PathCard, original.PowerCard, original.CardColorFlags);
				
				enable(false);
				GlobalSingleton<ClientController>.Instance.RetrieveCollection();
				GlobalSingleton<ClientController>.Instance.RetrieveDeck(original.Dbid);
					
				// The copy starts at the original's position, offset by -10 on local z, with the
				// same scale, so the animation begins from the original.
				slug.transform.localPosition = original.transform.localPosition + new Vector3(0, 0, -10);
				slug.transform.localScale = original.transform.localScale;

				DeckManagerScrollView.DoCopyAnimation(currentIndex, delegate()
				{
					copyDeck(original.Dbid, copyOfName);
				});
			}
		}

		/// <summary>
		/// Waits for the collection and the original deck, then opens the editor on a clone with no
		/// id and the new name. The Featured flag is cleared so the copy can be edited. On timeout
		/// or a missing deck, the panel is shown again.
		/// </summary>
		private void copyDeck(DBID deckId, string name)
		{
			if (!XDebug.Verify(deckId != DBID.Invalid))
			{
				errorDialog("Error copying deck.", false);
				return;
			}

			StartCoroutine(waitForLoad(deckId, delegate()
			{
				Hide(false);
				Deck deck = GlobalSingleton<ClientController>.Instance.GetDeck(deckId);
				if (!XDebug.Verify(deck != null))
				{
					errorDialog("Error retrieving deck or collection", false);
					Show();
					return;
				}
				deck = deck.Clone(DBID.Invalid);
				deck.Name = name;
				deck.Flags &= ~DeckFlags.Featured;
				ShowDeckEditor(deck);
			}, delegate()
			{
				Show();
			}));
		}

		/// <summary>
		/// Requests the collection and the deck up front so that loading overlaps the edit
		/// animation before showEditor polls for them.
		/// </summary>
		void editDeck(DeckSlug slug, int index)
		{
			if (!CanvasGroup.interactable)
				return;

			enable(false);
			GlobalSingleton<ClientController>.Instance.RetrieveCollection();
			GlobalSingleton<ClientController>.Instance.RetrieveDeck(slug.Dbid);

			DeckManagerScrollView.DoEditAnimation(index, delegate()
			{
				showEditor(slug.Dbid);
			});
		}

		/// <summary>
		/// Called by a slug on click. A click on a non-current slug only scrolls to it; a click on
		/// the current slug equips it, or edits it on a double click. Slugs with no id, such as
		/// copy placeholders, are ignored.
		/// </summary>
		public void OnPointerClick(PointerEventData eventData, DeckSlug slug)
		{
			if (slug != null && slug.Dbid != DBID.Invalid)
			{
				int index = deckSlugs.FindIndex(ii => ii == slug);
				if (index >= 0)
				{
					int currentIndex = DeckManagerScrollView.Current;
					if (index == currentIndex)
					{
                        // If double clicked, flip the deck
                        if (eventData.clickCount > 1)
						{
						    editDeck(slug, index);
						}
						else
						{
							selectDeck(slug, index);
						}
					}
					else
					{
						DeckManagerScrollView.Select(index, false);
					}
				}
			}
		}

		/// <summary>
		/// Edits the current deck after checking the list, the panel state and the index.
		/// </summary>
		void OnClickEditButton()
		{
			if (deckSlugs.Count <= 0)
				return;

			if (!CanvasGroup.interactable)
				return;

			int currentIndex = DeckManagerScrollView.Current;
			if (!XDebug.Verify(currentIndex >= 0 && currentIndex < deckSlugs.Count))
			{
				errorDialog("Invalid deck index", false);
				return;
			}

			DeckSlug deck = deckSlugs[currentIndex];
			if (!XDebug.Verify(deck != null && deck.Dbid != DBID.Invalid))
			{
				errorDialog("Null deck", false);
				return;
			}
				
			editDeck(deck, currentIndex);
		}

        /// <summary>
        /// Asks for confirmation before deleting the current deck; the deck chosen for the pending
        /// match cannot be deleted.
        /// </summary>
        void OnClickDeleteButton()
		{
			if (deckSlugs.Count <= 0)
				return;

			int index = DeckManagerScrollView.Current;
			if (!XDebug.Verify(index >= 0 && index < deckSlugs.Count))
			{
				errorDialog("Invalid deck index", false);
				return;
			}

			DeckSlug slug = deckSlugs[index];
			if (!XDebug.Verify(slug != null && slug.Dbid != DBID.Invalid))
			{
				errorDialog("Null deck", false);
				return;
			}

			if (GlobalSingleton<ClientController>.Instance.MatchSelectedDeckId.IsValid && slug.Dbid == GlobalSingleton<ClientController>.Instance.MatchSelectedDeckId)
			{
				errorDialog("Match_DeckInUse");
				return;
			}

			// The panel stays disabled while the dialog is open; Cancel hides the dialog and
			// enables it again.
			enable(false);
			GameDialog.Show(
				Localization.Get("Editor_ConfirmDeckDeletion"),
				Localization.Get("OK"), delegate(int tok)
				{
					deleteDeckOk(tok, index, slug.Dbid);
				},
				Localization.Get("Cancel"), delegate(int tok)
				{
					GameDialog.Hide(tok);
					enable(true);
				});
		}

        /// <summary>
        /// The dialog is closed first, and the deletion itself runs only after the delete animation
        /// completes.
        /// </summary>
        void deleteDeckOk(int token, int index, DBID deckId)
        {
			GameDialog.Hide(token);
			DeckManagerScrollView.DoDeleteAnimation(index, delegate()
            {
                deleteDeck(index, deckId);
            });
        }

		/// <summary>
		/// Checks that the index still holds the same deck before deleting on the controller,
		/// because the list can change between confirmation and the end of the animation. Any
		/// failure is fatal and returns to the main menu.
		/// </summary>
		bool deleteDeck(int index, DBID deckId)
		{
			if (!XDebug.Verify(index >= 0 && index < deckSlugs.Count))
			{
				fatalError("Failed to delete deck.");
				return false;
			}

			DeckSlug slug = deckSlugs[index];
			if (!XDebug.Verify(slug.Dbid == deckId))
			{
				fatalError("Failed to delete deck.");
				return false;
			}

			if (!GlobalSingleton<ClientController>.Instance.DeleteDeck(deckId))
			{
				fatalError("Failed to delete deck.");
				return false;
			}

			deckSlugs.RemoveAt(index);
			updateButtonsInteractable();
			Destroy(slug.gameObject);

			// Focus moves to the previous slug. For example, index 3 goes to 2, index 0 stays 0,
			// and an empty list uses 0.
			if (deckSlugs.Count > 0)
			    index = XMath.Clamp(index - 1, 0, deckSlugs.Count - 1);
			else
				index = 0;

			this.DeckManagerScrollView.FinishDeleteAnimation(index, delegate()
			{
				enable(true);
			});

			return true;
		}

		/// <summary>
		/// Enabling a hidden panel shows it first, so the button panel is never enabled while
		/// invisible.
		/// </summary>
		void enable(bool interactable)
		{
			bool isAlreadyVisible = this.gameObject.activeSelf;
			if (interactable && !isAlreadyVisible)
			{
				Show();
				isAlreadyVisible = true;
			}
			CanvasGroup.interactable = interactable;
			enableButtonPanel(isAlreadyVisible, interactable);
		}

		/// <summary>
		/// The button panel is interactable only while visible; the scroll view follows the same
		/// flag.
		/// </summary>
		private void enableButtonPanel(bool visible, bool interactable)
		{
			interactable = visible && interactable;

			isButtonPanelInteractable = interactable;
			this.DeckManagerScrollView.Interactable = interactable;

			updateButtonsInteractable();
		}

		/// <summary>
		/// Lets other code refresh the stats text and buttons after the deck data changes.
		/// </summary>
		public void UpdateDeckStats()
		{
			updateButtonsInteractable();
		}

		/// <summary>
		/// Waits only for the collection, since this deck is in memory. It hides the panel and
		/// opens the editor on a clone with the same id, so edits do not touch this deck until
		/// saved; on timeout the panel is shown again.
		/// </summary>
		void showEditor(Deck deck)
		{
			if (!XDebug.Verify(deck != null))
			{
				errorDialog("Null deck", false);
				return;
			}

			StartCoroutine(waitForLoad(DBID.Invalid, delegate()
			{
				Hide();
				if (!XDebug.Verify(deck != null))
				{
					errorDialog("Failed to retrieve deck", false);
					Show();
					return;
				}
				
				ShowDeckEditor(deck.Clone(deck.Dbid));
			}, delegate()
			{
				Show();
			}));
		}

		/// <summary>
		/// Waits for the collection and this deck to load, then opens the editor on a clone of the
		/// loaded deck, or shows the panel again on failure.
		/// </summary>
		void showEditor(DBID deckId)
		{
			if (!XDebug.Verify(deckId != DBID.Invalid))
			{
				errorDialog("Invalid deck id", false);
				return;
			}

			StartCoroutine(waitForLoad(deckId, delegate()
			{
				Hide(false);
				Deck deck = GlobalSingleton<ClientController>.Instance.GetDeck(deckId);
				if (!XDebug.Verify(deck != null))
				{
					errorDialog("Failed to retrieve deck", false);
					Show(false);
					return;
				}

				ShowDeckEditor(deck.Clone(deck.Dbid));
			}, delegate()
			{
				Show(false);
			}));
		}

		/// <summary>
		/// Polls every 0.1 s up to 120 times (about 12 s) until the collection exists and, when
		/// deckId is valid, the deck too. It then runs actionOnLoad once, or actionOnFail after the
		/// last try.
		/// </summary>
		IEnumerator waitForLoad(DBID deckId, Action actionOnLoad, Action actionOnFail = null)
		{
			bool success = false;
			for(int ii = 0; ii < 120; ++ii)
			{
				if (GlobalSingleton<ClientController>.Instance.HasCollection)
				{
					if (deckId == DBID.Invalid || GlobalSingleton<ClientController>.Instance.HasDeck(deckId))
					{
						if (XDebug.Verify(actionOnLoad != null))
						{
							actionOnLoad();
							success = true;
							break;
						}
					}
				}
				yield return new WaitForSeconds(0.1f);
			}

			if (!success && actionOnFail != null)
			{
				actionOnFail();
			}
		}

		/// <summary>
		/// Strips a trailing " (n)" suffix and a leading copy prefix, compared case-insensitively.
		/// For example, "Copy of Aggro (3)" becomes "Copy of Aggro" and then "Aggro".
		/// </summary>
		string getNameRoot(string name, string copyOfString)
		{
			if (name[name.Length - 1] == ')') //there's possibly a number to parse
			{
				int openParen = name.LastIndexOf('(');
				if (openParen >= 1 && name[openParen - 1] == ' ')
				{
					//it does end with ')' and have a space before the last '('
					name = name.Substring(0, openParen - 1);
				}
			}
			// Substring skips the prefix plus one character for the space that follows it.
			if (String.Compare(name, 0, copyOfString, 0, copyOfString.Length, true) == 0)
			{
				// The name starts with a copy of string so remove it.
				name = name.Substring(copyOfString.Length + 1);
			}
			return name;
		}

		/// <summary>
		/// Builds a name for a copy from the root name and the numbers already in use. For example,
		/// root "Aggro" with slugs "Aggro" and "Aggro (2)" gives bestIndex 2, so the result is
		/// "Aggro (3)"; with only "Aggro", the result is "Copy of Aggro".
		/// </summary>
		string copyDeckName(string original)
		{
			string copyOfString = Localization.Get("Copy of");
			string nameRoot = getNameRoot(original, copyOfString);

			int bestIndex = 0;

			foreach (DeckSlug deckSlug in deckSlugs)
			{
				// An exact, case-sensitive match of the root counts as index 1.
				if (String.Compare(deckSlug.DeckName, nameRoot, false) == 0)
				{
					bestIndex = XMath.Max(bestIndex, 1);
				}
				// A slug named with the copy prefix and this root counts as index 2, so the next
				// copy uses " (3)".
				if (String.Compare(deckSlug.DeckName, 0, copyOfString, 0, copyOfString.Length, true) == 0)
				{
					//we know that there's a copy of string at the front, so...
					string deckRootName = deckSlug.DeckName.Substring(copyOfString.Length + 1);
					if (String.Compare(nameRoot, deckRootName, true) == 0)
					{
						bestIndex = XMath.Max(bestIndex, 2);
					}
				}

				// A slug that starts with the root and ends in "(n)" contributes n when the text
				// between the last parentheses parses as an integer.
				if (String.Compare(deckSlug.DeckName, 0, nameRoot, 0, nameRoot.Length, true) == 0 &&
					deckSlug.DeckName[deckSlug.DeckName.Length - 1] == ')') //there's possibly a copyOf(n) to parse
				{
					int openParen = deckSlug.DeckName.LastIndexOf('(');
					int comparedIndex;
					if (openParen >= 0 && Int32.TryParse(deckSlug.DeckName.Substring(openParen + 1,
							deckSlug.DeckName.Length - openParen - 2), out comparedIndex))
					{
						bestIndex = XMath.Max(bestIndex, comparedIndex);
					}
				}
			}

			// The prefixed form is used only while no numbered copy exists and it fits in 40
			// characters.
			if (bestIndex <= 1)
			{
				string testName = copyOfString + " " + nameRoot;
				if (testName.Length <= 40) //max length set via maxlength="40" in DeckManager.prefab DeckNameInput
				{
					return testName;
				}
			}
			bestIndex++;

			//Must use copy of (N) form
			string idxString = " (" + bestIndex.ToString() + ")";
			// Trims the root so the root plus suffix fits in 40 characters. For example, " (3)" is
			// 4 characters, so the root is cut to 36.
			string deckName = (nameRoot.Substring(0,
							XMath.Clamp(40 - idxString.Length, 0, nameRoot.Length))) +
				idxString;
			if (deckName.Length <= 40)
			{
				return deckName;
			}

			return "Deck";
		}

		/// <summary>
		/// Starts a practice match with the current slug's deck, but only when some deck is
		/// equipped; the coin-limit warning can cancel it first.
		/// </summary>
		void OnClickPracticeButton()
		{
			if (deckSlugs.Count <= 0)
				return;

			if (!CanvasGroup.interactable)
				return;

			DBID deckID = GlobalSingleton<ClientController>.Instance.EquippedDigest != null ? GlobalSingleton<ClientController>.Instance.EquippedDigest.Dbid : DBID.Invalid;
			if (deckID == DBID.Invalid)
				return;

			int index = DeckManagerScrollView.Current;
			if (!XDebug.Verify(index >= 0 && index < deckSlugs.Count))
			{
				errorDialog("Invalid deck index", false);
				return;
			}

			DeckSlug slug = deckSlugs[index];
			if (!XDebug.Verify(slug != null && slug.Dbid != DBID.Invalid))
			{
				errorDialog("Null deck", false);
				return;
			}

			ShowCoinLimitWarningIfNeeded(MainMenu2.Instance?.LoadInPanelParent, continueAnyway =>
			{
				if (continueAnyway)
				{
					enable(false);
					// The slug is flipping usually so animate back to the front. Ignored if it isn't flipping.
					DeckManagerScrollView.DoEditAnimation(index, delegate()
					{
						GlobalSingleton<ClientController>.Instance.BeginSinglePlayerPractice(slug.Dbid);
					});
				}
			});
		}

		/// <summary>
		/// Previews practice rewards for the player without assuming a win, then passes the credit
		/// amount to the coin-limit warning. The callback receives whether to continue.
		/// </summary>
		public static void ShowCoinLimitWarningIfNeeded(Transform parent, Action<bool> callback)
		{
			BaseGameMode.GetRewardsPreview(
				MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings,
				MatchType.Practice,
				GlobalSingleton<ClientController>.Instance.PlayerData,
				false, // Set to false even though assuming victory, since entry fee still matters.
				out int creditsReward, out bool isCreditsReducedByLimit,
				out _, out _, out _);
			CoinLimitWarning.ShowIfNeeded(creditsReward, parent, callback);
		}

		/// <summary>
		/// Opens the stats dialog for the current slug's deck; nothing happens if there is no slug
		/// or deck.
		/// </summary>
		void OnClickDeckStatsButton()
		{
			if (XDebug.Verify(DeckStatsDialogPrefab != null))
			{
				DeckSlug slug = DeckManagerScrollView.CurrentSlug;
				if (slug != null)
				{
					Deck deck = GlobalSingleton<ClientController>.Instance.DeckList.Get(slug.Dbid);
					if (deck != null)
					{
						DeckStatsDialog.InstantiateAndShow(DeckStatsDialogPrefab, false, deck);
					}
				}
			}
		}

		/// <summary>
		/// Messages are localization keys unless localize is false, in which case they are shown as
		/// given. The dialog's OK has no callback.
		/// </summary>
		void errorDialog(string message, bool localize = true)
		{
			if (localize)
			{
				message = Localization.Get(message);
			}
			GameDialog.Show(message, Localization.Get("OK"), null);
		}

		/// <summary>
		/// Always localizes the message; pressing OK loads the main menu.
		/// </summary>
		void fatalError(string message)
		{
			GameDialog.Show(Localization.Get(message),
							Localization.Get("OK"), token => GlobalSingleton<ClientController>.Instance.LoadMainMenu());
		}
	}
}
