/*
 * Drives a Unity card-game deck-editing screen that shows the player's collection and a deck side
 * by side, in either a horizontal or a vertical layout. The static EditorSettings holds the deck,
 * collection, relics, flags and back action. ShowDeckEditor sets it before loading the scene, and
 * Start fills in defaults when nothing was set. Mouse, keyboard, touch and controller input move a
 * single selection between the two panels. Cards move by drag-and-drop or by animated clones, and
 * clones still in flight are counted in the per-card limit checks. Each add or remove updates the
 * Deck model, the deck view, the histogram and the collection counts, while back, save, import and
 * export run through ModalStates and GameDialog.
 */
#pragma warning disable 0219
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using Moona;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using XDebug = BrisaTec.XDebug;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Scene-wide singleton. Every permission and layout property reads the static s_settings, so
    /// ShowDeckEditor or Start must set it before any of them is read.
    /// </summary>
    public class DeckEditorUi : SceneSingleton<DeckEditorUi>
    {
        /// <summary>
        /// Root objects of the two editor layouts. setupLayout activates the one chosen by
        /// IsVerticalDeckEditor and deactivates the other.
        /// </summary>
        public GameObject HorizontalEditorLayout;
        public GameObject VerticalEditorLayout;

        /// <summary>
        /// Candidate collection panel roots. setupLayout picks one by CollectionUi.IsVertical, and
        /// isEnabled reads the chosen one's CanvasGroup to decide whether input is handled.
        /// </summary>
        public GameObject collectionPanelH;
        public GameObject collectionPanelV;

        /// <summary>
        /// Chosen panel root. Its CanvasGroup must be interactable for Update to process any input.
        /// </summary>
        public GameObject CollectionPanel { get; private set; }
        public DeckEditorCollectionUi CollectionUi { get; private set; }

        public GameObject deckPanelH;
        public GameObject deckPanelV;

        public GameObject DeckPanel { get; private set; }
        public DeckEditorDeckUi DeckUi { get; private set; }

        /// <summary>
        /// Found inside the active layout with includeInactive, so it is set even while the
        /// histogram is hidden. Every add, remove and import updates it.
        /// </summary>
        public CardHistogram Histogram { get; private set; }
        /// <summary>
        /// Layout-specific histogram toggles. HistogramToggle is taken from the active layout's
        /// children rather than from these fields.
        /// </summary>
        public DraftPicksContainerResizer histogramToggleH;
        public DraftPicksContainerResizer histogramToggleV;
        /// <summary>
        /// Toggle that EnableStats switches. Its state is mirrored into
        /// SettingsController.HistogramVisible.
        /// </summary>
        public DraftPicksContainerResizer HistogramToggle { get; private set; }

        /// <summary>
        /// Parents of the tutorial panels for each orientation. setupLayout chooses one by
        /// DeckUi.IsVertical.
        /// </summary>
        public Transform tutorialsH;
        public Transform tutorialsV;
        /// <summary>
        /// Root of the active tutorial panels. OnHelpClicked activates it, and the final tutorial
        /// step deactivates it after the last fade completes.
        /// </summary>
        public Transform Tutorials { get; private set; }
        /// <summary>
        /// Tutorial panels, shown in a fixed order by DoShowTutorial. Any of them may be null, and
        /// the sequence then skips that step.
        /// </summary>
        public LerpToggleCanvasGroup TopPanelTutorial { get; private set; }
        public LerpToggleCanvasGroup BottomPanelTutorial { get; private set; }
        public LerpToggleCanvasGroup CardletButtonTutorial { get; private set; }
        public LerpToggleCanvasGroup FilterButtonTutorial { get; private set; }
        public LerpToggleCanvasGroup RenameDeckTutorial { get; private set; }
        public LerpToggleCanvasGroup HistogramTutorial { get; private set; }
        public LerpToggleCanvasGroup PageTutorial { get; private set; }

        /// <summary>
        /// Activated while the editor is shown and deactivated on hide.
        /// </summary>
        public GameObject TopBarOverlay;
        /// <summary>
        /// Zoom destination for normal cards. Path cards zoom to cardZoomTargetPath instead.
        /// </summary>
        public Transform cardZoomTarget;
        public Transform cardZoomTargetPath;
        public Transform tooltipTarget;
        public Transform tooltipTransform;

        /// <summary>
        /// Passed to TopBar.Init each time the editor is shown.
        /// </summary>
        public string Title {
            get { return s_settings.Title; }
        }

        /// <summary>
        /// Inserted into the invalid-deck prompt when saving a deck that fails validation.
        /// </summary>
        public uint MinDeckSize {
            get { return s_settings.MinDeckSize; }
        }

        public bool AllowDeckNaming {
            // The mask tests two flags at once, so naming is allowed only when both are clear.
            // Readonly alone is enough to disable naming, relic selection, editing and import.
            get { return (s_settings.Flags & (EditorSettings.EFlags.DisallowDeckNaming | EditorSettings.EFlags.Readonly)) == 0; }
        }

        public bool AllowRelicSelection {
            get { return (s_settings.Flags & (EditorSettings.EFlags.DisallowRelicSelection | EditorSettings.EFlags.Readonly)) == 0; }
        }

        public bool AllowDeckEditing {
            get { return (s_settings.Flags & EditorSettings.EFlags.Readonly) == 0; }
        }

        public bool AllowDeckImport {
            get { return (s_settings.Flags & (EditorSettings.EFlags.DisallowImport | EditorSettings.EFlags.Readonly)) == 0; }
        }

        public bool AllowDeckExport {
            // Only DisallowExport is tested, so a Readonly deck can still be exported.
            get { return (s_settings.Flags & EditorSettings.EFlags.DisallowExport) == 0; }
        }

        public bool DraftFilter
        {
            // When set, the back panel, exit-without-saving and save-and-exit paths refuse to run,
            // through their Verify checks.
            get { return (s_settings.Flags & EditorSettings.EFlags.DraftFilter) != 0; }
        }

        public bool SkipDeckValidation
        {
            // When set, saving skips Deck.Validate and the path/power prompts and goes straight to
            // saveAndExit.
            get { return (s_settings.Flags & EditorSettings.EFlags.SkipDeckValidation) != 0; }
        }

        public bool AllowOverInclude
        {
            get
            {
                // Over-including, meaning more copies in the deck than are owned (phantom copies),
                // needs two things: DisallowOverInclude must be clear, and the unowned-cards
                // filter toggle must be on. If the filters are not yet set up, the result is
                // false.
                if ((s_settings.Flags & EditorSettings.EFlags.DisallowOverInclude) == 0)
                {
                    if (XDebug.Verify(CollectionUi != null && CollectionUi.Filters != null && CollectionUi.Filters.filterUnownedCards != null))
                        return CollectionUi.Filters.filterUnownedCards.isOn;
                }
                return false;
            }
        }

        /// <summary>
        /// When a back action is set, the back button and Escape run it instead of the save/cancel
        /// panel, and SetModified leaves the back tooltip unchanged.
        /// </summary>
        public bool HasBackAction
        {
            get { return s_settings.BackAction != null; }
        }

        public void BackAction()
        {
            if (s_settings.BackAction != null)
                s_settings.BackAction(this);
        }

        public bool IsPlayerCollection
        {
            get { return (s_settings.Flags & EditorSettings.EFlags.PlayerCollection) != 0; }
        }

        /// <summary>
        /// Stores the settings statically before the scene load, so the new scene's Start finds
        /// them instead of building defaults.
        /// </summary>
        public static void ShowDeckEditor(EditorSettings settings)
        {
            DeckEditorUi.Settings = settings;
            ClientController.Instance.LoadScene("DeckEditor");
        }

        #region initialization

        /// <summary>
        /// Start must call Show before CollectionUi.ResetFilter, because setupLayout inside Show is
        /// what assigns CollectionUi.
        /// </summary>
        private void Start()
        {
            // Runs before anything else in Start, so the ClientController.Instance calls below run
            // after it.
            ClientController.ApplicationInitialize();

            canvas = GetComponentInParent<Canvas>();
            if (XDebug.Verify(BackPanel != null))
                backPanelCanvasGroup = BackPanel.GetComponent<CanvasGroup>();

            if (XDebug.Verify(ArtSelectorUi != null))
                ArtSelectorUi.Hide();

            hasBeenModified = false;

            // Reached when the scene was loaded without ShowDeckEditor, or after OnDestroy cleared
            // the static settings. It builds default settings around the equipped deck.
            if (s_settings == null)
            {
                s_settings = new EditorSettings();
                s_settings.ResetToDefault();

                // With no equipped deck, Deck stays as ResetToDefault left it. initHistogram and
                // other Deck users then depend on that value.
                if (ClientController.Instance.EquippedDigest != null)
                {
                    // The editor works on the result of Clone rather than on the deck GetDeck
                    // returned. The Dbid is passed along, which saveAndExit later checks.
                    var deck = ClientController.Instance.GetDeck(ClientController.Instance.EquippedDigest.Dbid);
                    if (XDebug.Verify(deck != null))
                        s_settings.Deck = deck.Clone(deck.Dbid);
                }
            }

            Show();
            CollectionUi.ResetFilter();

            // The scene fade-in starts only after the layout and both panels are shown.
            FullScreenOverlay.Instance.FadeInScene();

            if (XDebug.Verify(HelpButton != null))
                HelpButton.SetClickAction(OnHelpClicked);

            // Runs once at start because OnRectTransformDimensionsChange fires only on later size
            // changes.
            Util.MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref updateSafeAreaCoroutine, updateSafeArea());
        }

        /// <summary>
        /// Called on every Show, so flipping the orientation setting and showing again switches
        /// layouts and re-resolves every panel reference.
        /// </summary>
        private void setupLayout()
        {
            var primaryLayout = HorizontalEditorLayout;
            var secondaryLayout = VerticalEditorLayout;
            // ForceVerticalEditor and ForceHorizontalEditor in the settings override the client
            // preference (see IsVerticalDeckEditor).
            if (IsVerticalDeckEditor)
            {
                primaryLayout = VerticalEditorLayout;
                secondaryLayout = HorizontalEditorLayout;
            }

            if (XDebug.Verify(primaryLayout != null && secondaryLayout != null))
            {
                primaryLayout.SetActive(true);
                secondaryLayout.SetActive(false);

                // The true argument includes inactive children, so components under hidden
                // sub-panels are still found.
                Histogram = primaryLayout.GetComponentInChildren<CardHistogram>(true);
                XDebug.Verify(Histogram != null);

                CollectionUi = primaryLayout.GetComponentInChildren<DeckEditorCollectionUi>(true);
                if (XDebug.Verify(CollectionUi != null))
                {
                    CollectionPanel = CollectionUi.IsVertical ? collectionPanelV : collectionPanelH;
                }

                DeckUi = primaryLayout.GetComponentInChildren<DeckEditorDeckUi>(true);
                if (XDebug.Verify(DeckUi != null))
                {
                    DeckPanel = DeckUi.IsVertical ? deckPanelV : deckPanelH;
                }
                DeckPanel = CollectionUi.IsVertical ? collectionPanelV : collectionPanelH;

                HistogramToggle = primaryLayout.GetComponentInChildren<DraftPicksContainerResizer>(true);
                XDebug.Verify(HistogramToggle != null);

                // Tutorials follow the deck panel's orientation, not the layout flag itself.
                Tutorials = DeckUi.IsVertical ? tutorialsV : tutorialsH;
                if (XDebug.Verify(Tutorials != null))
                {
                    TopPanelTutorial = findTutorial<LerpToggleCanvasGroup>(Tutorials, "TopPanelTutorial");
                    BottomPanelTutorial = findTutorial<LerpToggleCanvasGroup>(Tutorials, "BottomPanelTutorial");
                    // CardletButtonTutorial is optional (required false), so a layout without it
                    // raises no Verify failure and the tutorial simply skips that step.
                    CardletButtonTutorial = findTutorial<LerpToggleCanvasGroup>(Tutorials, "CardletButtonTutorial", false);
                    FilterButtonTutorial = findTutorial<LerpToggleCanvasGroup>(Tutorials, "FilterPanelTutorial");
                    RenameDeckTutorial = findTutorial<LerpToggleCanvasGroup>(Tutorials, "RenameDeckTutorial");
                    HistogramTutorial = findTutorial<LerpToggleCanvasGroup>(Tutorials, "HistogramTutorial");
                    PageTutorial = findTutorial<LerpToggleCanvasGroup>(Tutorials, "PageTutorial");
                }

            }
        }

        /// <summary>
        /// Returns null when the parent is null or the named child is missing. A missing child only
        /// trips Verify when required is true. A child that exists but lacks T always trips Verify
        /// and returns null.
        /// </summary>
        private T findTutorial<T>(Transform tutorialsParent, string name, bool required = true)
            where T: LerpToggleBase
        {
            if (tutorialsParent == null)
                return (T)null;

            // Transform.Find matches a direct child name or a slash-separated path, so these names
            // must match the hierarchy exactly.
            var transform = tutorialsParent.Find(name);
            if (transform == null)
            {
                XDebug.Verify(!required);
                return (T)null;
            }

            var tutorial = transform.GetComponent<T>();
            XDebug.Verify(tutorial != null);

            return tutorial;
        }

        /// <summary>
        /// Rebuilds everything from the current s_settings: layout, both panels, histogram and
        /// button visibility. Both Start and Show(Deck) rely on this.
        /// </summary>
        public void Show()
        {
            setupLayout();
            show(true);
            // No animations are in flight at this point, so pending counts start from the Deck
            // alone.
            inFlightToDeck.Clear();
            inFlightToCollection.Clear();

            CollectionUi.Show();
            DeckUi.Show();
            EnableStats(GlobalSingleton<SettingsController>.GetOrCreateInstance().HistogramVisible);

            // Keyboard, wheel and controller navigation start in the collection panel.
            activePanel = CollectionUi;


            if (XDebug.Verify(NameButton != null))
            {
                NameButton.gameObject.SetActive(true);
                // The name button stays visible even when naming is disallowed; it just becomes
                // non-interactable.
                NameButton.interactable = AllowDeckNaming;
            }

            if (XDebug.Verify(EditNameButton != null && EditNameButtonObject != null))
            {
                EditNameButtonObject.SetActive(AllowDeckNaming);
                if (AllowDeckNaming)
                    ProxyButton.VerifySetButtonClickHandler(EditNameButton, OnSettingsNameButtonClicked);
            }

            if (XDebug.Verify(ExportButton != null && ExportButtonObject != null))
            {
                bool isEnabled = AllowDeckExport;
                ExportButtonObject.SetActive(isEnabled);
                if (isEnabled)
                    ProxyButton.VerifySetButtonClickHandler(ExportButton, OnExportButtonClicked);
            }

            if (XDebug.Verify(ImportButton != null && ImportButtonObject != null))
            {
                bool isEnabled = AllowDeckImport;
                ImportButtonObject.SetActive(isEnabled);
                if (isEnabled)
                    ProxyButton.VerifySetButtonClickHandler(ImportButton, OnImportButtonClicked);
            }

            if (XDebug.Verify(SnapshotButton != null && SnapshotButtonObject != null))
            {
                // isEnabled is fixed at false, so the snapshot button is always hidden and never
                // given a click handler.
                bool isEnabled = false;
                SnapshotButtonObject.SetActive(isEnabled);
                if (isEnabled)
                    ProxyButton.VerifySetButtonClickHandler(SnapshotButton, OnSnapshotButtonClicked);
            }

            if (XDebug.Verify(PurchaseEssenceButton != null && PurchaseEssenceObject != null))
            {
                PurchaseEssenceObject.SetActive(false);
            }

            initHistogram();

            // Opens the tutorial automatically the first time: the hint must still be unset and
            // hints enabled, and the isMob mode is excluded.
            if (ClientController.Instance.SHints.Get(Hint.DeckEditor) == 0 && ClientController.Instance.IsHintsEnabled && !isMob)
            {
                OnHelpClicked();
            }

            // force this at least once
            if (IsVerticalDeckEditor)
                DeckUi.ShowSlugs(true, true);
        }

        /// <summary>
        /// Slug mode applies to the collection panel in the vertical editor and to the deck panel
        /// in the horizontal one. Each choice is saved to its own SettingsController field.
        /// </summary>
        public void ShowSlugs(bool value)
        {
            if (IsVerticalDeckEditor)
            {
                GlobalSingleton<SettingsController>.GetOrCreateInstance().EditorCollectionSlugMode = value;
                CollectionUi.ShowSlugs(value, false);
            }
            else
            {
                GlobalSingleton<SettingsController>.GetOrCreateInstance().EditorSlugMode = value;
                DeckUi.ShowSlugs(value, false);
            }
        }

        /// <summary>
        /// Swaps the deck in the shared settings, then fully re-shows, so the layout, histogram and
        /// views all rebuild from the new deck.
        /// </summary>
        public void Show(Deck deck)
        {
            s_settings.Deck = deck;
            Show();
            CollectionUi.ResetFilter();
        }

        public void Hide()
        {
            show(false);
        }

        /// <summary>
        /// DeckEditorHelpStage is post-incremented on each pass, so every call advances at least
        /// one stage. A stage whose showTutorialPanel returns false falls through the loop to the
        /// next stage. For example, with CardletButtonTutorial null, stage 2 returns false, and
        /// stage 3 then hides nothing and shows FilterButtonTutorial. The method returns true while
        /// a panel is on screen and false once the sequence has ended.
        /// </summary>
        private bool DoShowTutorial()
        {
            while (true)
            {
                // Each step hides the previous panel and shows the next. This lets the ModalStates
                // click action call this method repeatedly to walk the sequence.
                switch (DeckEditorHelpStage++)
                {
                    case 0:
                        if (showTutorialPanel((LerpToggleBase)null, TopPanelTutorial))
                            return true;
                        break;
                    case 1:
                        if (showTutorialPanel(TopPanelTutorial, BottomPanelTutorial))
                            return true;
                        break;
                    case 2:
                        if (showTutorialPanel(BottomPanelTutorial, CardletButtonTutorial))
                            return true;
                        break;
                    case 3:
                        if (showTutorialPanel(CardletButtonTutorial, FilterButtonTutorial))
                            return true;
                        break;
                    // The histogram toggle is turned on while its tutorial shows, and stage 5
                    // turns it off again. If the histogram or its toggle is missing, the stage
                    // falls through even though the panel was shown.
                    case 4:
                        if (showTutorialPanel(FilterButtonTutorial, HistogramTutorial))
                        {
                            if (XDebug.Verify(Histogram != null && Histogram.Toggle != null))
                            {
                                Histogram.Toggle.IsOn = true;
                                return true;
                            }
                        }
                        break;
                    case 5:
                        if (showTutorialPanel(HistogramTutorial, RenameDeckTutorial))
                        {
                            if (XDebug.Verify(Histogram != null && Histogram.Toggle != null))
                            {
                                Histogram.Toggle.IsOn = false;
                                return true;
                            }
                        }
                        break;
                    // Final step. It hides the rename tutorial, deactivates the Tutorials root
                    // after that fade finishes, and records the hint so the tutorial does not
                    // auto-open again.
                    default:
                        showTutorialPanel(RenameDeckTutorial, null, true);

                        if (ClientController.Instance.SHints.Get(Hint.DeckEditor) == 0)
                        {
                            ClientController.Instance.SetHint(Hint.DeckEditor);
                        }

                        // New code expects return value to indicate if a "next" step exists or not
                        // This really only counts tutorial popups and not signals to other areas of UI
                        return false;
                }
            }
        }

        /// <summary>
        /// Hides prev (if any), then shows cur. The return value is false only when cur is null,
        /// which tells DoShowTutorial to move on.
        /// </summary>
        private bool showTutorialPanel(LerpToggleBase prev, LerpToggleBase cur, bool last=false)
        {
            if (prev != null)
            {
                // ClearOnLerpComplete runs first so handlers from earlier runs cannot fire. The
                // new handler removes itself before deactivating the tutorial root.
                if (last)
                {
                    prev.ClearOnLerpComplete();
                    prev.OnLerpComplete += (o, s) => { prev.ClearOnLerpComplete(); Tutorials.gameObject.SetActive(false); };
                }
                prev.IsOn = false;
            }

            // prev has already been hidden, so a null cur still closes the earlier panel.
            if (cur == null)
                return false;

            cur.gameObject.SetActive(true);
            cur.IsOn = true;

            // The panel was just activated, so its ContentSizeFitters are forced to lay out
            // horizontally at once rather than on a later layout pass.
            foreach (var tf in cur.GetComponentsInChildren<ContentSizeFitter>())
            {
                tf.SetLayoutHorizontal();
            }

            return true;
        }

        /// <summary>
        /// Restarts the sequence at stage 0. DoShowTutorial is also registered as the modal's click
        /// action, so each click on the tutorial modal shows the next panel.
        /// </summary>
        private void OnHelpClicked()
        {
            if (Tutorials != null)
            {
                Tutorials.gameObject.SetActive(true);
                DeckEditorHelpStage = 0;

                ModalStates.Instance.Set(ModalState.DeckEditorTutorial, null, null);
                ModalStates.Instance.SetClickAction(ModalState.DeckEditorTutorial, DoShowTutorial);

                DoShowTutorial();
            }
        }

        /// <summary>
        /// Writes to the settings only when the value differs, so a repeat call with the same value
        /// leaves the stored setting untouched.
        /// </summary>
        public void EnableStats(bool enabled)
        {
            if (XDebug.Verify(HistogramToggle != null))
            {
                HistogramToggle.IsOn = enabled;

                if (GlobalSingleton<SettingsController>.GetOrCreateInstance().HistogramVisible != enabled)
                    GlobalSingleton<SettingsController>.GetOrCreateInstance().HistogramVisible = enabled;
            }
        }

        /// <summary>
        /// Returns before Init when there is no deck. Otherwise it rebuilds the histogram from
        /// scratch by adding each card GUID with its count.
        /// </summary>
        private void initHistogram()
        {
           var histogram = Histogram;
            if (Deck == null)
                return;

            if (XDebug.Verify(histogram != null))
            {
                histogram.Init(HistogramToggle, IsVerticalDeckEditor, EnableStats, GlobalSingleton<SettingsController>.GetOrCreateInstance().HistogramVisible);
                histogram.Clear();
                foreach (KeyValuePair<GUID, uint> card in Deck)
                    histogram.Add(CardDatabase.Instance.GetCardData(card.Key), card.Value);
            }
        }

        /// <summary>
        /// Shared show/hide path. It stops scrolling in both panels first and clears tooltips at
        /// the end in both cases.
        /// </summary>
        private void show(bool value)
        {
            // Stops any ongoing scroll momentum before the panels are shown, hidden or rebuilt.
            stopMovement();

            if (value)
            {
                showDeckEditorLayout(true);

                enabled = true;
                // Clears every modal state left from earlier screens before the top bar and input
                // are set up.
                ModalStates.Instance.HardReset();
                InputNormalizer.Normalize();

                TopBar.Init(Title, false, NavButtonType.Back, OnBackButtonPressed, EscapeKeyHandler);

                if (XDebug.Verify(TopBar.IsInstantiated && TopBar.Instance.BackButton != null))
                {
                    // The back tooltip signals unsaved changes. SetModified switches it later when
                    // edits happen.
                    TopBar.Instance.BackButton.Tooltip = hasBeenModified ? "SaveOrCancelTooltip" : "Cancel";
                }

                if (XDebug.Verify(TopBarOverlay != null))
                {
                    TopBarOverlay.SetActive(true);
                }
            }
            else
            {
                enabled = false;
                CollectionUi.Hide();
                DeckUi.Hide();

                if (XDebug.Verify(TopBarOverlay != null))
                {
                    TopBarOverlay.SetActive(false);
                }

                showDeckEditorLayout(false);
            }

            // Enable(value) is forwarded to both panels after the layout has been shown or hidden.
            TooltipManager<UITooltip>.Clear();
            Enable(value);
        }

        public void Enable(bool value)
        {
            CollectionUi.Enable(value);
            DeckUi.Enable(value);
        }

        #endregion

        #region IsVerticalDeckEditor property

        /// <summary>
        /// ForceVerticalEditor wins if both force flags are set. With neither flag, or with null
        /// settings (which trips Verify), the client-wide VerticalDeckEditor preference decides.
        /// </summary>
        public bool IsVerticalDeckEditor
        {
            get
            {
                if (XDebug.Verify(s_settings != null))
                {
                    if ((s_settings.Flags & EditorSettings.EFlags.ForceVerticalEditor) != 0)
                        return true;
                    if ((s_settings.Flags & EditorSettings.EFlags.ForceHorizontalEditor) != 0)
                        return false;
                }
                return ClientController.Instance.VerticalDeckEditor;
            }
        }

        #endregion

        #region controls

        // If this returns TRUE, potential issue is often this UI view needs to be repurposed to use the view layer
        private bool isEnabled
        {
            // True only when both chosen panels have an interactable CanvasGroup. A panel that
            // lacks a CanvasGroup also yields false, and all input in Update is skipped.
            get
            {
                var collectionPanel = CollectionPanel;
                var deckPanel = DeckPanel;

                if (!XDebug.Verify(collectionPanel != null && deckPanel != null))
                    return false;

                var canvasGroup = collectionPanel.GetComponent<CanvasGroup>();
                if (!XDebug.Verify(canvasGroup != null) || !canvasGroup.interactable)
                    return false;

                canvasGroup = deckPanel.GetComponent<CanvasGroup>();
                if (!XDebug.Verify(canvasGroup != null) || !canvasGroup.interactable)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Marks unsaved changes, which makes the back button offer the save panel. When a custom
        /// back action exists, the tooltip is left alone.
        /// </summary>
        public void SetModified()
        {
            hasBeenModified = true;

            if (XDebug.Verify(TopBar.IsInstantiated && TopBar.Instance.BackButton != null) && s_settings.BackAction == null)
            {
                TopBar.Instance.BackButton.Tooltip = "SaveOrCancelTooltip";
            }
        }

        /// <summary>
        /// Applies each modifier GUID to the deck, then refreshes the deck view's counts and cards
        /// and marks the deck modified.
        /// </summary>
        public void SetPlayerModifiers(List<GUID> cardguids)
        {
            foreach (GUID guid in cardguids)
                Deck.SetPlayerModifier(guid);

            DeckUi.UpdateCardCount();
            DeckUi.RefreshCards();
            SetModified();
        }

        /// <summary>
        /// Falls back to a factor of 1 when no parent canvas was found in Start.
        /// </summary>
        public float GetCanvasScaleFactor()
        {
            if (canvas == null)
                return 1;
            return canvas.scaleFactor;
        }

        #region Input

        /// <summary>
        /// Input is polled only while the application has focus and both panels are interactable.
        /// Any touch switches the editor into touch mode, which stops hover selection in
        /// OnPointerEnter.
        /// </summary>
        private void Update()
        {
            if (Application.isFocused)
            {
                if (isEnabled)
                {
                    handleMouseInput();
                    handleKeyboardInput();
                    if (Input.touchCount > 0)
                        touchActivated = true;
                }
            }
        }

        #region Keyboard/Mouse Controls

        /// <summary>
        /// Used by the Space key, the controller button and alt-click. The card's current panel
        /// decides the direction: collection adds, deck removes. multiAdd moves as many copies as
        /// allowed. SetModified runs only if the move actually started.
        /// </summary>
        private void doAddOrRemoveCard(BaseEditorCard baseCard, bool multiAdd=false)
        {
            if (!AllowDeckEditing)
                return;

            var card = baseCard as EditorCard;
            if (card == null)
                return;

            card.DisableInteractableHighlight();
            // Only cards inside a CardScrollUi are handled. Drag and animation clones have no
            // container and fail this check.
            var scrollUi = getScrollUi(card);
            if (!XDebug.Verify(scrollUi != null))
                return;

            if (scrollUi == CollectionUi)
            {
                if (rightClickAddCardToDeck(card, multiAdd))
                    SetModified();
            }
            else if (scrollUi == DeckUi)
            {
                if (rightClickRemoveCardFromDeck(card, multiAdd))
                    SetModified();
            }
        }

        /// <summary>
        /// Scrolls the opposite panel to the matching GUID, but only when that card exists there
        /// and is not already fully visible.
        /// </summary>
        private void showCardInOtherView(BaseEditorCard baseCard)
        {
            var card = baseCard as EditorCard;
            if (card == null)
                return;

            // Any card not in the collection, including a deck card, uses the collection panel as
            // its other view.
            var scrollUi = (getScrollUi(card) == CollectionUi) ? DeckUi : CollectionUi as CardScrollUi;
            var targetCard = scrollUi.FindCard(card.Guid);
            if (targetCard != null && !scrollUi.IsFullyInView(targetCard))
                scrollUi.ScrollToTarget(targetCard, false);
        }

        /// <summary>
        /// Mouse wheel handling. A downward scroll while zoomed unzooms first. Otherwise the wheel
        /// scrolls a vertical active panel, or zooms the selected card in a horizontal one.
        /// </summary>
        private void handleMouseInput()
        {
            var wheelDelta = Input.GetAxis("Mouse ScrollWheel");

            // Unzooming takes priority and consumes the wheel for this frame. The gallery modal
            // blocks it so the gallery can use the wheel.
            if (wheelDelta < 0 && zoomedCard != null && !ModalStates.Instance.IsActive(ModalState.Gallery))
            {
                Unzoom();
                return;
            }

            if (!IsSelectionEnabled())
                return;

            // Any mouse movement leaves keyboard and touch mode, so hover selection in
            // OnPointerEnter works again.
            if (Input.GetAxis("Mouse X") != 0 || Input.GetAxis("Mouse Y") != 0)
            {
                keyboardActivated = false;
                touchActivated = false;
            }

            // Scrolls by one cell per wheel notch, converted to the normalized position. For
            // example, with DenormalizedHeight 1000, position 0.5 and CellHeight 200: down gives
            // (500-200)/1000 = 0.3 and up gives 0.7, always clamped to 0..1.
            if (activePanel.IsVertical)
            {
                if (activePanel.DenormalizedHeight > 0)
                {
                    if (wheelDelta < 0)
                    {
                        var currentPos = activePanel.VerticalNormalizedPosition * activePanel.DenormalizedHeight;
                        var moveValue = currentPos - activePanel.CellHeight;
                        activePanel.ScrollToTarget(XMath.Max(0, moveValue/activePanel.DenormalizedHeight), false);
                    }
                    else if (wheelDelta > 0)
                    {
                        var currentPos = activePanel.VerticalNormalizedPosition * activePanel.DenormalizedHeight;
                        var moveValue = currentPos + activePanel.CellHeight;
                        activePanel.ScrollToTarget(XMath.Min(1, moveValue / activePanel.DenormalizedHeight), false);
                    }
                }
            }
            else
            {
                // In a horizontal panel, scrolling up zooms the selected card, provided it is idle
                // and nothing is zoomed yet.
                if (wheelDelta > 0)
                {
                    if (selectedCard != null && selectedCard.IsIdle && zoomedCard == null)
                        Zoom(selectedCard);
                }
            }
        }

        /// <summary>
        /// Marks keyboard mode so hover and pointer-exit stop changing the selection, selects the
        /// card, and scrolls its panel until it is fully visible.
        /// </summary>
        private void directionArrowHelper(BaseEditorCard card)
        {
            keyboardActivated = true;
            if (card != null)
            {
                Select(card);

                if (card.container != null && !card.container.IsFullyInView(card))
                    card.container.ScrollToTarget(card, false);
            }
        }

        /// <summary>
        /// Moves abs(dir) cards from the active panel's last selected card, stopping early at the
        /// first null neighbour. If no card is currently selected, no steps are taken and the last
        /// selected card is simply reselected.
        /// </summary>
        private void selectInDirection(int dir, bool row, bool wrap = true)
        {
            if (!IsSelectionEnabled())
                return;

            if (activePanel != null)
            {
                var card = activePanel.LastSelectedCard;

                // With row true, GetPrev/NextCard move by rows; with wrap false, they stop at
                // panel edges instead of wrapping.
                if (selectedCard != null)
                {
                    for (int i = 0; i < XMath.Abs(dir) && card != null; ++i)
                    {
                        var next = dir < 0 ? activePanel.GetPrevCard(card, row, wrap) : activePanel.GetNextCard(card, row, wrap);
                        if (next == null)
                            break;
                        card = next;
                    }
                }

                directionArrowHelper(card);
            }
        }

        /// <summary>
        /// Keyboard navigation, zoom, add/remove and the Ctrl+C/Ctrl+V shortcuts, read each frame
        /// from Update.
        /// </summary>
        private void handleKeyboardInput()
        {
            // Skipped entirely while the search field is focused or a filter operation is pending,
            // so typed keys do not navigate or trigger shortcuts.
            if ((CollectionUi != null && CollectionUi.filters != null && CollectionUi.filters.IsSearchFieldFocused) ||
                (CollectionUi != null && CollectionUi.HasPendingFilterOperation))
                return;

            if (ModalStates.Instance.IsActive(ModalState.SettingsMenu))
                return;

            // Zoom happens on key-up, and only if the same card was selected at key-down. A Return
            // press that began on another card, or before any selection, does nothing.
            if (Input.GetKeyDown(KeyCode.Return))
                PendingKeyboardZoomCard = selectedCard;

            if (Input.GetKeyUp(KeyCode.Return))
            {
                if (selectedCard != null && selectedCard == PendingKeyboardZoomCard)
                {
                    if (!ModalStates.Instance.IsActive(ModalState.CardZoom) && zoomedCard == null && selectedCard.IsIdle)
                    {
                        Zoom(selectedCard);
                    }
                    else if (selectedCard.Zoomed || selectedCard.Zooming)
                    {
                        Unzoom();
                    }
                }
            }

            // PageUp and PageDown jump PageWidth-1 cards, but at least 2, without wrapping.
            // PageWidth 6 moves 5 cards; PageWidth 2 moves 2.
            if (Input.GetKeyUp(KeyCode.PageUp) && activePanel != null)
                selectInDirection(-XMath.Max(2, activePanel.PageWidth - 1), false, false);

            if (Input.GetKeyUp(KeyCode.PageDown))
                selectInDirection(XMath.Max(2, activePanel.PageWidth - 1), false, false);

            // In the vertical editor, arrow keys navigate only the collection panel: Up/Down by
            // rows, Left/Right by single cards. While the deck panel is active, arrows do nothing.
            if (IsVerticalDeckEditor)
            {
                if (activePanel == CollectionUi)
                {
                    if (Input.GetKeyUp(KeyCode.UpArrow))
                        selectInDirection(-1, true);

                    if (Input.GetKeyUp(KeyCode.DownArrow))
                        selectInDirection(1, true);

                    if (Input.GetKeyUp(KeyCode.LeftArrow))
                        selectInDirection(-1, false);

                    if (Input.GetKeyUp(KeyCode.RightArrow))
                        selectInDirection(1, false);
                }
            }
            else
            {
                if (Input.GetKeyUp(KeyCode.LeftArrow))
                    selectInDirection(-1, false);

                if (Input.GetKeyUp(KeyCode.RightArrow))
                    selectInDirection(1, false);

                // In the horizontal editor, Up and Down switch panels (Up to the collection, Down
                // to the deck). They clear the selection and resume at the target panel's last
                // selected card.
                if (Input.GetKeyUp(KeyCode.UpArrow) && activePanel == DeckUi)
                {
                    Select(null);
                    activePanel = CollectionUi;
                    directionArrowHelper(activePanel.LastSelectedCard);
                }

                if (Input.GetKeyUp(KeyCode.DownArrow) && activePanel == CollectionUi)
                {
                    Select(null);
                    activePanel = DeckUi;
                    directionArrowHelper(activePanel.LastSelectedCard);
                }
            }

            // Activate button
            if (Input.GetKeyUp(KeyCode.Space) && selectedCard != null)
            {
                // Space adds a selected collection card or removes a selected deck card, one copy
                // at a time.
                doAddOrRemoveCard(selectedCard);
            }
                

            // Hot key overrides
            var cmdLeft = Input.GetKey(KeyCode.LeftControl);
            var cmdRight = Input.GetKey(KeyCode.RightControl);
            // Either Control key counts as the command modifier for the copy and paste shortcuts
            // below.
            var isCommand = cmdLeft || cmdRight;

            if (Input.GetKeyUp(KeyCode.C) & isCommand)
                exportDeck();

            if (Input.GetKeyUp(KeyCode.V) & isCommand)
                importDeck();
        }

        #endregion

        #region Controller Controls

        /// <summary>
        /// Turns an analog axis into discrete steps through an accumulator. The first push past the
        /// deadzone sets the register to ±100, so the selection moves at once. After that each
        /// frame adds delta*sensitivity, and every time it reaches ±100 the selection moves one
        /// card and 100 is taken off. The remainder is kept at least ±1 so it is never mistaken for
        /// a fresh push. For example, with delta 0.5 and sensitivity 50, the selection moves on the
        /// first frame and then every fourth frame.
        /// </summary>
        private void handleJoystickDirection(string name, bool row, float delta, ref float register, float deadzone, float sensitivity)
        {
            if (!IsSelectionEnabled())
                return;

            // Beyond the negative deadzone, the register counts toward -100.
            if (delta < -deadzone)
            {
                register = (register == 0) ? -100 : register + (delta * sensitivity);

                if (register <= -100)
                {
                    selectInDirection(-1, row, false);
                    register = XMath.Min(-1, register + 100);
                }
            }
            else if (delta > deadzone)
            {
                // Mirror of the negative branch for positive deflection.
                register = (register == 0) ? 100 : register + (delta * sensitivity);

                if (register >= 100)
                {
                    selectInDirection(1, row, false);
                    register = XMath.Max(1, register - 100);
                }
            }
            else if ((delta == 0) && (register != 0))
            {
                // The register resets only when the axis reads exactly 0. A reading that is inside
                // the deadzone but not zero keeps any accumulated progress.
                register = 0;
            }
        }

        /// <summary>
        /// Edge-triggered zoom for the shared trigger axis. controllerLRTrigger remembers the
        /// press, so holding the trigger acts once, and it resets when the axis returns to exactly
        /// 0. The negative side toggles zoom; the positive side only unzooms.
        /// </summary>
        private void handleLeftRightTriggerZoom()
        {
            var delta = Input.GetAxis("LRTrigger");
            if (delta == 0)
            {
                controllerLRTrigger = 0;
                return;
            }

            // The sensitivity threshold acts as a deadzone. A press smaller than it neither acts
            // nor latches controllerLRTrigger.
            if (delta < -GameDatabase.Instance.uiData.LRTriggerSensitivity && controllerLRTrigger == 0)
            {
                controllerLRTrigger = delta;

                if (selectedCard != null)
                {
                    if (selectedCard.IsIdle)
                    {
                        Zoom(selectedCard);
                    }
                    else if (selectedCard.Zoomed || selectedCard.Zooming)
                    {
                        Unzoom();
                    }
                }
            }
            else if (delta > GameDatabase.Instance.uiData.LRTriggerSensitivity && controllerLRTrigger == 0)
            {
                controllerLRTrigger = delta;

                if (selectedCard != null)
                {
                    if (selectedCard.Zoomed || selectedCard.Zooming)
                    {
                        Unzoom();
                    }
                }
            }
        }

        /// <summary>
        /// Switches panels only on a fresh push (register 0), so holding the stick switches once.
        /// Any value inside the deadzone clears the register so the next push can switch again.
        /// </summary>
        private void handleJoystickSwitchPanel(string name, float delta, ref float register, float deadzone)
        {
            if (!IsSelectionEnabled())
                return;

            if (delta < -deadzone)
            {
                // A negative value moves from the deck to the collection, and a positive value
                // moves from the collection to the deck, matching the Up and Down arrow keys.
                if (register == 0 && activePanel == DeckUi)
                {
                    Select(null);
                    activePanel = CollectionUi;
                    directionArrowHelper(activePanel.LastSelectedCard);
                }

                register = delta;
            }
            else if (delta > deadzone)
            {
                if (register == 0 && activePanel == CollectionUi)
                {
                    Select(null);
                    activePanel = DeckUi;
                    directionArrowHelper(activePanel.LastSelectedCard);
                }

                register = delta;
            }
            else
            {
                register = 0;
            }
        }

        /// <summary>
        /// Per-axis accumulators for the handlers above. They persist across frames so held input
        /// can repeat or latch.
        /// </summary>
        private float controllerDpadX;
        private float controllerDpadY;
        private float controllerLeftStickX;
        private float controllerLeftStickY;
        private float controllerLRTrigger;

        /// <summary>
        /// Controller handling. The D-pad and left stick X step through cards, their Y axes switch
        /// panels, the triggers zoom, and Fire1 adds or removes the selected card.
        /// </summary>
        private void handleJoystickInput()
        {
            handleJoystickDirection("DpadX", false, Input.GetAxis("DpadX"), ref controllerDpadX, 0, GameDatabase.Instance.uiData.DPadSensitivityX);
            // DpadY is negated so its up/down direction matches the LeftStickY handling in the
            // panel switch.
            handleJoystickSwitchPanel("DpadY", -Input.GetAxis("DpadY"), ref controllerDpadY, 0);

            handleJoystickDirection("LeftStickX", false, Input.GetAxis("LeftStickX"), ref controllerLeftStickX, GameDatabase.Instance.uiData.LeftStickDeadZone, GameDatabase.Instance.uiData.LeftStickSensitivityX);
            handleJoystickSwitchPanel("LeftStickY", Input.GetAxis("LeftStickY"), ref controllerLeftStickY, GameDatabase.Instance.uiData.DeckEditorLeftStickDeadZoneY);

            handleLeftRightTriggerZoom();

            if (Input.GetButtonDown("Fire1") && selectedCard != null)
            {
                doAddOrRemoveCard(selectedCard);
            }
        }

        #endregion

        #endregion

        #region Card management (aka implementation of card management methods)

        /// <summary>
        /// Returns null for clones made by duplicateCard, which have no container. The source panel
        /// of those clones is read through getSourceUi instead.
        /// </summary>
        private CardScrollUi getScrollUi(BaseEditorCard card)
        {
            return card.container as CardScrollUi;
        }

        private CardScrollUi getSourceUi(BaseEditorCard card)
        {
            return card.SourceContainer as CardScrollUi;
        }

        /// <summary>
        /// Both membership checks trip Verify and return false when the card or its container is
        /// null, so they are not meant as null tests.
        /// </summary>
        private bool isInCollectionUi(BaseEditorCard card)
        {
            if (!XDebug.Verify(card != null && card.container != null))
                return false;

            return card.container == CollectionUi;
        }

        private bool isInDeckUi(BaseEditorCard card)
        {
            if (!XDebug.Verify(card != null && card.container != null))
                return false;

            return card.container == DeckUi;
        }

        public void SetActivePanel(CardScrollUi panel)
        {
            activePanel = panel;
        }

        private void setActivePanelFromCard(BaseEditorCard card)
        {
            if (card != null && card.container != null)
            {
                if (isInDeckUi(card))
                {
                    activePanel = DeckUi;
                }
                else if (isInCollectionUi(card))
                {
                    activePanel = CollectionUi;
                }
            }
        }

        private void stopCardContainerMovement(EditorCard card)
        {
            if (card != null && card.container != null)
            {
                if (isInDeckUi(card))
                    DeckUi.StopMovement();
                else if (isInCollectionUi(card))
                    CollectionUi.StopMovement();
            }
        }

        /// <summary>
        /// Selection, hover, clicks, navigation and drag starts all check this. Selection is
        /// blocked by a modal that disables it, by a card being dragged, or by either panel being
        /// drag-scrolled.
        /// </summary>
        public bool IsSelectionEnabled()
        {
            if (ModalStates.Instance != null && ModalStates.Instance.IsSelectionDisabled())
                return false;

            if (IsDragging)
                return false;

            if (DeckUi.IsDragging || CollectionUi.IsDragging)
                return false;

            // NOTE: DON'T disable selection if the card is zoomed, the controller doesn't support it

            return true;
        }

        /// <summary>
        /// Returns at once if the card is already selected. Otherwise the old card is unselected
        /// through its container when it has one, then the new card is selected and becomes the
        /// active panel's card. Select(null) just clears the selection.
        /// </summary>
        public void Select(BaseEditorCard card)
        {
            if (selectedCard == card)
                return;

            // unselect old card if we're going to
            if (selectedCard != null)
            {
                // While the current card is unzooming, the call is ignored and the old selection
                // stays.
                if (selectedCard.Unzooming)
                    return;

                var prev = selectedCard;
                selectedCard = null;

                if (prev.container != null)
                    prev.container.Select(null);
                else
                    prev.Unselect();
            }

            // can only select again in certain conditions
            if (card != null && card.container != null)
            {
                // If the target panel is being dragged or still has scroll velocity, the method
                // returns after the old card was already unselected, leaving nothing selected.
                if (isInCollectionUi(card))
                {
                    if (CollectionUi.IsDragging || CollectionUi.HasVelocity)
                        return;
                }
                else if (isInDeckUi(card))
                {
                    if (DeckUi.IsDragging || DeckUi.HasVelocity)
                        return;
                }
            }

            // select new card
            selectedCard = card;
            if (card != null)
            {
                setActivePanelFromCard(card);
                if (XDebug.Verify(card.container != null))
                    card.container.Select(selectedCard);
                else
                    selectedCard.Select();
            }
        }

        /// <summary>
        /// Hover selection only works with a visible cursor, outside keyboard and touch mode, with
        /// no drag running, and on an idle card.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData, BaseEditorCard card)
        {
            if (!IsSelectionEnabled()
                || DeckUi.IsDragging
                || !Cursor.visible
                || CollectionUi.IsDragging)
                return;

            // A card that is zooming or animating is not selected on hover.
            if (!KeyboardActive && !TouchActive && !IsDragging && card.IsIdle)
                Select(card);
        }

        /// <summary>
        /// Hover-out clears the selection only in mouse mode and only for an idle card. In deck
        /// slug mode, the zoomed card keeps its selection.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData, BaseEditorCard card)
        {
            if (selectedCard == card && card.IsIdle && !KeyboardActive)
            {
                // The condition only keeps the selection when slug mode is on and this card is the
                // zoomed one.
                if (!DeckUi.SlugMode || zoomedCard != card)
                {
                    Select(null);
                }
            }
        }

        /// <summary>
        /// Pressing selects the card. An alternate mouse button also scrolls the opposite panel to
        /// its copy.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData, BaseEditorCard card)
        {
            if (!IsSelectionEnabled())
                return;

            if (selectedCard != card)
                Select(card);

            if (InputNormalizer.IsAltMouseButtonClicked(eventData))
                showCardInOtherView(card);
        }

        public void OnPointerUp(PointerEventData eventData, BaseEditorCard card)
        {
            // noop when it used to be for card preview logic
        }

        /// <summary>
        /// A left click waits for a possible second click. Two clicks on the same card within
        /// DoublePressTimeSensitivity zoom it and cancel the pending single-click action and any
        /// marquee. An alternate-button click opens relic selection for path cards, or otherwise
        /// adds or removes a card, moving the whole allowed stack when Shift is held.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData, BaseEditorCard card)
        {
            if (!XDebug.Verify(eventData != null && card != null))
                return;

            if (!IsSelectionEnabled())
                return;

            if (eventData.button == PointerEventData.InputButton.Left)
            {
                if (
                     (DeckUi.SlugMode && isInDeckUi(card) == true) // Bug fix - not sure why adding the slug into the transform cause the disconnect here.
                     || card.gameObject.activeSelf
                     )
                {
                    // The double-click test needs no zoom in progress, a previous click inside the
                    // time window, and the same card both times.
                    if (!ModalStates.Instance.IsActive(ModalState.CardZoom) && zoomedCard == null && Time.time < lastClickTime + InputNormalizer.DoublePressTimeSensitivity && lastClickCard == card)
                    {
                        Zoom(card);
                        ClearDoubleClick();
                        Util.MonoBehaviourUtil.SafeStopCoroutine(this, ref DelayedCardSingleClickCoroutine);
                        Marquee.TryCancel(ref LastMarqueeMessage);
                    }
                    else
                    {
                        // A single click only acts after the double-click window ends (see
                        // DelayedSingleClick). Starting a new one replaces any pending one.
                        Util.MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref DelayedCardSingleClickCoroutine, DelayedSingleClick(card));
                    }

                    lastClickTime = Time.time;
                    lastClickCard = card;
                }
            }
            else if (InputNormalizer.IsAltMouseButtonClicked(eventData, true))
            {
                // Path cards are never added or removed here; they only open relic selection, and
                // only when relic selection is allowed.
                if (card.CardData.UsePathCard)
                {
                    if (AllowRelicSelection)
                        showRelicSelectionPanel();
                }
                else
                    doAddOrRemoveCard(card, InputController.IsShiftModifier);
            }
        }

        /// <summary>
        /// Runs the single-click action after the double-click window. Path cards open relic
        /// selection. A deck card scrolls the collection to its matching card. A collection card
        /// gets no action here.
        /// </summary>
        IEnumerator DelayedSingleClick(BaseEditorCard card)
        {
            yield return new WaitForSeconds(InputNormalizer.DoublePressTimeSensitivity);

            // card is read after the wait, so the card's data must still be valid at that point.
            if (card.CardData.UsePathCard)
            {
                if (AllowRelicSelection)
                    showRelicSelectionPanel();
            }
            else
            {
                if (isInDeckUi(card))
                {
                    var targetCard = CollectionUi.FindCard(card.Guid);
                    if (targetCard != null)
                        CollectionUi.ScrollToTarget(targetCard, false);
                }
            }
            // Clearing the handle marks that no single click is pending.
            DelayedCardSingleClickCoroutine = null;
        }

        /// <summary>
        /// Cancels the previous marquee first, so only one message shows at a time. The new handle
        /// is kept for later cancelling.
        /// </summary>
        void displayMarqueeMessage(string localizedMessage, TextAnchor anchor, Color color, float duration)
        {
            Marquee.TryCancel(ref LastMarqueeMessage);
            LastMarqueeMessage =
                Marquee.Display(localizedMessage, anchor, color, duration, false, -1, Marquee.EntryBehavior.FadeIn, Marquee.ExitBehavior.FadeOut);
        }

        /// <summary>
        /// Like displayMarqueeMessage, but it skips null or empty text, uses a pop-in, and plays
        /// the error sound.
        /// </summary>
        void displayMarqueeError(string localizedMessage, TextAnchor anchor, Color color, float duration)
        {
            if (!string.IsNullOrEmpty(localizedMessage))
            {
                Marquee.TryCancel(ref LastMarqueeMessage);
                LastMarqueeMessage =
                    Marquee.Display(localizedMessage, anchor, color, duration, false, -1, Marquee.EntryBehavior.PopIn, Marquee.ExitBehavior.FadeOut);
                AudioData.Instance.GameplayError?.Play2D();
            }
        }

        /// <summary>
        /// NegativeInfinity makes the next time comparison fail, so the next click is always
        /// treated as a first click.
        /// </summary>
        void ClearDoubleClick()
        {
            lastClickTime = Single.NegativeInfinity;
            lastClickCard = null;
        }


        void stopMovement()
        {
            DeckUi.StopMovement();
            CollectionUi.StopMovement();
        }

        /// <summary>
        /// Called when a zoom ends. It restores the pip count hidden during zoom, then reselects
        /// whatever is under the pointer, because a card that stays under the pointer never
        /// receives a pointer-exit.
        /// </summary>
        public void OnUnzoomed(BaseEditorCard card)
        {
            zoomedCard = null;
            var editorCard = card as EditorCard;
            if (editorCard != null)
            {
                editorCard.ShowPipCount(editorCard.Count, editorCard.CountHighlighted, editorCard.CountPhantomHighlighted);
            }

            // Fix for zoom then unzoom weirdness.
            // Card you unzoomed won't get unhovered because the pointer didn't actually leave. This will reset things
            refreshCardUnderPointer();
        }

        /// <summary>
        /// Prefers the deck panel's card, and selects null when neither panel has a card under the
        /// pointer.
        /// </summary>
        private void refreshCardUnderPointer()
        {
            var card = DeckUi.GetCardUnderPointer();
            if (card == null)
                card = CollectionUi.GetCardUnderPointer();
            Select(card);
        }

        /// <summary>
        /// A card is shown as phantom when the deck holds more copies than the collection owns.
        /// </summary>
        private void updateCountInDeckViewAfterUnzoom(GUID cardGuid)
        {
            var collectionCount = getCollectionCount(cardGuid);
            var deckCount = Deck.GetCardCount(cardGuid);
            DeckUi.UpdateCount(cardGuid, collectionCount, deckCount, deckCount > collectionCount);
        }

        private void updateCountInCollectionViewAfterCraft(GUID cardGuid)
        {
            updateCollectionCardCount(cardGuid, false);
        }

        private void updateCountInDeckViewAfterCraft(GUID cardGuid)
        {
            DeckUi.UpdateCountAfterCraft(cardGuid, getCollectionCount(cardGuid));
        }

        /// <summary>
        /// Copies the client-wide owned count for the GUID into the editor's collection, then
        /// refreshes that card in the collection view, the collection totals and the deck view.
        /// </summary>
        public void UpdateCard(GUID cardGuid)
        {
            uint cardCount = ClientController.Instance.Collection.GetCardCount(cardGuid);
            Collection.SetCardCount(cardGuid, cardCount);
            updateCountInCollectionViewAfterCraft(cardGuid);
            CollectionUi.UpdateCardCount(null);
            updateCountInDeckViewAfterCraft(cardGuid);
        }

        /// <summary>
        /// Refresh after crafting or unmaking from the info panel. When a vanity card is crafted,
        /// one copy of its base card in the deck is swapped for it. For example, 2 base copies
        /// become 1 base and 1 vanity. This only happens if editing is allowed and auto-upgrade is
        /// not disabled.
        /// </summary>
        private void craftingUpdate(EditorCard card, bool unmake)
        {
            if (XDebug.Verify(card != null && Collection != null))
            {
                UpdateCard(card.Guid);

                // Check to see if the upgraded card is in your prestige deck and player wants to replace
                // Remove the base card and add the prestige and swap out based on player preferences
                // Add prestige card to your deck (based on player pref)
                if (!unmake && card.CardData.IsVanity && AllowDeckEditing && !ClientController.Instance.DisableAutoDeckPrestigeUpgrade)
                {
                    // The swap uses GetBaseCard, so it only happens when the deck holds at least
                    // one copy of that exact base GUID.
                    GUID baseGuid = CardDatabase.Instance.GetBaseCard(card.Guid);

                    if (Deck.GetCardCount(baseGuid) > 0)
                    {
                        if (XDebug.Verify(removeCardFromDeck(baseGuid, 1)))
                        {
                            XDebug.Verify(addCardToDeck(card.Guid, 1));
                        }
                        UpdateCard(baseGuid);
                        UpdateCard(card.Guid);
                    }
                }
            }

            DeckUi.UpdateCardCount();
        }

        /// <summary>
        /// Gallery callback set on zoomed cards. Opening the gallery hides the tooltips and the
        /// info panel. Closing it fades the info panel back, and restores tooltips only when the
        /// panel is disabled or does not overlap them.
        /// </summary>
        private void onGallery(BaseEditorCard card, bool showGallery)
        {
            if  (!XDebug.Verify(card != null && CardInfoPanel != null && CraftingPanel != null))
                return;

            if (showGallery)
            {
                card.ShowTooltipCollection(false, false);
                CardInfoPanel.FadeInOut(false);
            }
            else
            {
                if (!CardInfoPanel.Enabled || !CardInfoPanel.OverlapsTooltips)
                    card.ShowTooltipCollection(true, true);
                CardInfoPanel.FadeInOut(true);
            }
        }

        /// <summary>
        /// Sets the CardZoom modal, whose clear callback runs unzoom. Clearing that modal anywhere
        /// (Unzoom, Escape, a modal reset) therefore ends the zoom. zoomedCard itself is cleared
        /// later by OnUnzoomed.
        /// </summary>
        private void Zoom(BaseEditorCard baseCard)
        {   
            var card = baseCard as EditorCard;
            zoomedCard = baseCard;
            // Path cards zoom to their own target.
            var target = baseCard.IsPathCard ? cardZoomTargetPath : cardZoomTarget;
            ModalStates.Instance.Set(ModalState.CardZoom, baseCard, () => unzoom(baseCard));

            // Only cards inside a CardScrollUi are animated. For others, the modal and zoomedCard
            // are still set but nothing moves.
            var cardScrollUi = baseCard == null ? null : baseCard.container as CardScrollUi;
            if (cardScrollUi != null)
            {
                // BUG: Hide the count until we can get the count to display reliably in zoomed card 
                if (card != null)
                    card.HideCount();
                cardScrollUi.Zoom(baseCard, target, CardInfoPanel,
                    (z, b) =>
                    {
                        var c = z as EditorCard;
                        if (c != null)
                        {
                            c.OnGalleryFn = this.onGallery;
                            if (DeckEditorUi.Settings.IsPlayerCollection)
                            {
                                if (XDebug.Verify(CardInfoPanel != null && CraftingPanel != null))
                                {
                                    c.ShowCount(getCollectionCount(card.Guid));
                                    bool showCollection = CollectionUi.filters != null && CollectionUi.filters.filterCrafting.isOn;
                                    CardInfoPanel.Init(c, showCollection, CraftingPanel, craftingUpdate);
                                    CardInfoPanel.Show(false);
                                }
                            }
                        }
                    }
                );
            }
        }

        /// <summary>
        /// Modal clear callback from Zoom. For player collections it also refreshes the deck count,
        /// hides the info panel and clears the crafting panel, and it always re-hides the count
        /// badge on editor cards.
        /// </summary>
        private void unzoom(BaseEditorCard baseCard)
        {
            if (baseCard == null)
                return;

            var cardScrollUi = baseCard.container as CardScrollUi;
            if (cardScrollUi != null)
            {
                cardScrollUi.Unzoom(baseCard);
                if (DeckEditorUi.Settings.IsPlayerCollection)
                {
                    updateCountInDeckViewAfterUnzoom(baseCard.Guid);
                    if (XDebug.Verify(CardInfoPanel != null))
                    {
                        CardInfoPanel.Hide(false);
                        if (XDebug.Verify(CraftingPanel != null))
                            CraftingPanel.ClearCard();
                    }
                }
                var card = baseCard as EditorCard;
                if (card!=null)
                    card.HideCount();
            }
        }

        /// <summary>
        /// Clearing the CardZoom modal triggers the unzoom callback registered in Zoom.
        /// </summary>
        private void Unzoom()
        {
            ModalStates.Instance.Clear(ModalState.CardZoom);
        }

        /// <summary>
        /// Hides the selected card's tooltips in both panels before a drag or animation starts.
        /// </summary>
        private void hideCardTooltips()
        {
            if (SelectedCard != null)
            {
                CollectionUi.HideTooltipCard(SelectedCard.Guid);
                DeckUi.HideTooltipCard(SelectedCard.Guid);
            }
        }

        // Returning FALSE for drags indicates the system should not trigger a drag event - it ignores the drag because HANDLED is false
        public bool OnBeginDrag(PointerEventData eventData, BaseEditorCard baseCard)
        {
            // Drag scroll will cause whole drag event to be ignored.
            // Hint: review this if trying to do legal drag-n-drop actions in scrollviews.
            if (!IsSelectionEnabled())
                return true;
            
            // While selection is blocked, true is returned with no drag started, so the event is
            // consumed. False passes the drag on to the scroll view: read-only decks, non-editor
            // cards and mostly-scroll gestures all return false.
            if (!AllowDeckEditing)
                return false;
            if (baseCard as EditorCard == null)
                return false;
            if (isScrollDrag(eventData, baseCard))
                return false;

            BeginDrag(baseCard);
            return true;
        }

        /// <summary>
        /// Each panel has a direction in which a card must be pulled to count as a card drag: right
        /// or left in vertical panels, down or up in horizontal ones. A pointer movement whose
        /// angle from that direction exceeds 90 minus DragScrollViewAngle is treated as a scroll.
        /// </summary>
        private bool isScrollDrag(PointerEventData eventData, BaseEditorCard card)
        {
            var delta = eventData.position - eventData.pressPosition;
            var scrollUi = getScrollUi(card);
            if (scrollUi != null)
            {
                var inCollection = isInCollectionUi(card);
                var vertical = scrollUi.IsVertical;

                Vector2 scrollDir =
                    inCollection && vertical ? new Vector2(1, 0) :
                    !inCollection && vertical ? new Vector2(-1, 0) :
                    inCollection && !vertical ? new Vector2(0, -1) :
                    new Vector2(0, 1);

                // For example, with DragScrollViewAngle 30 the limit is 60 degrees, so a drag 70
                // degrees off the pull direction scrolls the panel instead.
                var max = 90 - GameDatabase.Instance.uiData.DragScrollViewAngle;
                if (Vector2.Angle(delta, scrollDir) > max)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Ends the drag on draggingCard, the clone, rather than the card the event came from.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData, BaseEditorCard card)
        {
            EndDrag(draggingCard);
        }

        public void OnDrag(PointerEventData eventData, BaseEditorCard card)
        {
            updateDraggingCardPosition();
        }

        /// <summary>
        /// Puts the clone under the mouse, one unit nearer the camera than the canvas plane, so it
        /// shows above the panels.
        /// </summary>
        private void updateDraggingCardPosition()
        {
            if (draggingCard != null)
            {
                var screenpos = Input.mousePosition;
                // planeDistance assumes the canvas renders in screen-space camera mode with
                // Camera.main.
                screenpos.z = canvas.planeDistance - 1;
                draggingCard.transform.position = Camera.main.ScreenToWorldPoint(screenpos);
            }
        }

        /// <summary>
        /// Makes a detached copy for drags and add/remove animations. It always carries a count of
        /// 1 until SetupCount or ShowCount changes it, and it remembers its source panel. EndDrag
        /// and the finish callbacks expect the copy to have no container.
        /// </summary>
        private EditorCard duplicateCard(EditorCard card)
        {
            var clone = GameObject.Instantiate(card.gameObject);
            clone.transform.position = card.transform.position;
            clone.transform.rotation = card.transform.rotation;
            // The clone is created at the root, so the source's world (lossy) scale is copied into
            // localScale to keep its on-screen size.
            clone.transform.localScale = card.transform.lossyScale;
            clone.SetActive(true);

            var editorCard = clone.GetComponent<EditorCard>();
            editorCard.info = new EditorCardInfo(card.Guid, 1, card.IsOwned, card.AllowGallery, false);
            editorCard.Phantom = card.Phantom;
            editorCard.Setup(true, true);
            editorCard.SourceContainer = card.container;
            return editorCard;
        }

        /// <summary>
        /// Clears any earlier draggingCard. If no drag can start (for example, the add limit is 0),
        /// draggingCard stays null and EndDrag does nothing.
        /// </summary>
        private void BeginDrag(BaseEditorCard baseCard)
        {
            draggingCard = null;
            var card = baseCard as EditorCard;
            if (card == null)
                return;

            // Dragging an unselected card drops the current selection.
            if (selectedCard != card)
                Select(null);

            card.DisableInteractableHighlight();
            var scrollUi = getScrollUi(card);
            if (scrollUi == CollectionUi)
            {
                beginDragFromCollection(card);
            }
            else if (scrollUi == DeckUi)
            {
                beginDragFromDeck(card);
            }

            AudioData.Instance.GameplayCardUnsnap?.Play2D();
        }

        /// <summary>
        /// Starts a drag only when canAddCardToDeck allows at least one copy. Shift drags the full
        /// limit. The clone is shown as phantom if pending deck copies plus the dragged ones exceed
        /// the owned count: with 2 owned, 1 pending and 2 dragged, 3 &gt; 2 makes it phantom.
        /// </summary>
        private void beginDragFromCollection(EditorCard card)
        {
            uint limit;
            var error = canAddCardToDeck(card, out limit);
            if (error != null || limit == 0)
                return;

            // The collection view is not changed here, so a failed drop from the collection needs
            // no restore.
            var newCount = (uint)(InputController.IsShiftModifier ? limit : 1);
            draggingCard = duplicateCard(card);

            var fullCount = getCollectionCount(card.Guid);
            bool phantom = getPendingDeckCount(card.Guid, inFlightToDeck) + newCount > fullCount;
            beginDragging(draggingCard, phantom, newCount);
        }

        /// <summary>
        /// Only the deck view's count drops now, to the remaining copies; the Deck model is only
        /// changed when the card drops on the collection. With 3 copies and Shift, all 3 are
        /// dragged and the view shows 0. dragFromDeckFailed adds them back.
        /// </summary>
        private void beginDragFromDeck(EditorCard card)
        {
            if (card.Count == 0)
                return;
            var newCount = (uint)(InputController.IsShiftModifier ? card.Count : 1);
            var remaining = card.Count - newCount;

            draggingCard = duplicateCard(card);
            
            // A card dragged from the deck takes the collection card scale, so it matches the
            // panel it is dragged to.
            draggingCard.transform.localScale = CollectionUi.GetCardScale();
            beginDragging(draggingCard, card.Phantom, newCount);
            var collectionCount = getCollectionCount(card.Guid);
            var phantom = collectionCount < remaining;
            DeckUi.UpdateCount(card.Guid, collectionCount, remaining, phantom);
        }

        /// <summary>
        /// Shared drag setup. It hides tooltips, sets the phantom state and layer, starts the
        /// card's drag mode, shows the count badge only for multi-copy drags, and attaches a new
        /// dangly effect to the clone.
        /// </summary>
        private void beginDragging(EditorCard draggingCard, bool phantom, uint count)
        {
            if (!XDebug.Verify(draggingCard != null))
                return;

            hideCardTooltips();

            // NOTE: this is to match up with what EndDrag does
            draggingCard.ShowTooltipCollection(false, false);
            draggingCard.Phantom = phantom;

            // A dangly left from an earlier drag trips Verify and is destroyed before a new one is
            // created.
            if (!XDebug.Verify(dangly == null))
                Destroy(dangly.gameObject);

            draggingCard.SetLayer(Layers.AboveOverlay);
            draggingCard.BeginDrag();

            // A single copy gets its count set but the badge hidden; larger stacks show the
            // number.
            if (count == 1)
            {
                draggingCard.SetupCount(count);
                draggingCard.HideCount();
            }
            else
            {
                draggingCard.ShowCount(count);
            }

            updateDraggingCardPosition();
            dangly = GameObject.Instantiate(
                GameDatabase.Instance.prefabs.Dangly, null, false
                );
            dangly.transform.rotation = Quaternion.LookRotation(Vector3.up, new Vector3(0, 0, -1));
            dangly.Init(draggingCard.transform, GameDatabase.Instance.uiData.EditorDanglyScaler);
        }

        /// <summary>
        /// Resolves a drag on mouse release by source panel and drop target. Collection to deck
        /// adds, deck to collection removes, and anything else restores the source view. The clone
        /// is destroyed at the end.
        /// </summary>
        private void EndDrag(BaseEditorCard baseCard)
        {
            if (draggingCard == null)
                return;

            var card = baseCard as EditorCard;
            // The card must be the current clone: detached, with a known source panel.
            if (!XDebug.Verify(card != null && card == draggingCard && card.container == null && card.SourceContainer != null))
                return;

            card.EndDrag();
            Util.MonoBehaviourUtil.SafeDestroyGameObject(ref dangly);

            var sourceUi = getSourceUi(card);
            var fromCollection = (CollectionUi == sourceUi);
            var fromDeck = (DeckUi == sourceUi);
            bool overCollection = checkIntersection(CollectionUi, Input.mousePosition);
            bool overDeck = checkIntersection(DeckUi, Input.mousePosition);
            bool dropped = false;

            // A collection drag only counts when dropped over the deck, and a deck drag only when
            // dropped over the collection. Dropping back on the source counts as a failed drop.
            if (fromCollection)
            {
                // Add only
                if (overDeck)
                    dropped = dragFromCollectionToDeck(card);
            }
            else if (fromDeck)
            {
                // Remove only
                if (overCollection)
                    dropped = dragFromDeckToCollection(card);
            }

            if (!dropped)
            {
                if (fromCollection)
                    dragFromCollectionFailed(card);
                else if (fromDeck)
                    dragFromDeckFailed(card);
                AudioData.Instance.GameplayCardSnap?.Play2D();
            }

            // The clone is destroyed whether or not the drop succeeded. Its count has already been
            // applied or restored.
            Destroy(card.gameObject);
        }

        /// <summary>
        /// Rechecks the add limit at drop time and adds the clone's count to the deck. When the
        /// check returns an error key, it shows that key's localized text. A zero limit without an
        /// error fails silently.
        /// </summary>
        private bool dragFromCollectionToDeck(EditorCard card)
        {
            if (XDebug.Verify(card != null && getSourceUi(card) == CollectionUi))
            {
                uint limit;
                var error = canAddCardToDeck(card, out limit);
                if (error == null && limit > 0)
                {
                    addCardToDeck(card);
                    return true;
                }
                else if (error != null)
                {
                    displayMarqueeError(Localization.Get(error), TextAnchor.MiddleCenter, Color.white, 2.0f);
                }
            }
            return false;
        }

        /// <summary>
        /// Removes the dragged copies from the Deck model, then refreshes and scrolls to the card
        /// in the collection. The deck view was already lowered when the drag began.
        /// </summary>
        private bool dragFromDeckToCollection(EditorCard card)
        {
            if (XDebug.Verify(card != null && getSourceUi(card) == DeckUi))
            {
                // remove it from the deck now so that things stay consistent
                removeCardFromDeckFinalize(card);

                // update the total count in the collection and add it to histogram
                updateCollectionCardCount(card.Guid, true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The collection view was not changed when the drag began, so a failed drop here leaves
        /// the counts as they were.
        /// </summary>
        private void dragFromCollectionFailed(EditorCard card)
        {
            if (!XDebug.Verify(card != null && getSourceUi(card) == CollectionUi, "dragFromCollectionFailed() - null card or unexpected source"))
                return;

            var foundCard = CollectionUi.FindCard(card.Guid) as EditorCard;
            if (foundCard == null)
            {
                // do nothing - card not in collection view (perhaps it was sorted out?)
            }
        }

        /// <summary>
        /// Restores the deck view after a failed drop: the view count plus the dragged copies,
        /// capped at the rarity maximum (200 in isMob mode). Without over-include it is also capped
        /// at the owned count; with it, the card is flagged phantom when above ownership.
        /// </summary>
        private void dragFromDeckFailed(EditorCard card)
        {
            if (!XDebug.Verify(card != null && getSourceUi(card) == DeckUi, "dragFromDeckFailed() - null card or unexpected source"))
                return;

            var deckCard = DeckUi.FindCard(card.Guid) as EditorCard;
            if (deckCard == null)
            {
                XDebug.Log("dragFromDeckFailed() - failed to find source card");
                return;
            }

            // For example, shift-dragging 3 copies leaves the view at 0, so the restored count is
            // min(0+3, max), and without over-include it is also capped at the owned count.
            var maxCount = isMob ? 200u : GameDatabase.GetMaxCountInDeckByRarity(card.CardData.rarity);
            var count = deckCard.Count + card.Count;
            count = XMath.Min(count, maxCount);

            var collectionCount = getCollectionCount(deckCard.Guid);
            var isPhantom = false;
            if (!AllowOverInclude)
            {
                // if we don't allow over includes, properly bound the count
                count = XMath.Min(count, collectionCount);
            }
            else
            {
                isPhantom = count > collectionCount;
            }
            DeckUi.UpdateCount(card.Guid, collectionCount, count, isPhantom);
        }

        #endregion

        #region Core clone implementation

        /// <summary>
        /// Tests the panel's RectTransform against Camera.main. The canvas must be rendered by that
        /// camera for the drop test to match what is on screen.
        /// </summary>
        private bool checkIntersection(CardScrollUi scrollview, Vector3 screenpos)
        {
            if (RectTransformUtility.RectangleContainsScreenPoint(scrollview.GetComponent<RectTransform>(), screenpos, Camera.main))
                return true;

            return false;
        }

        /// <summary>
        /// Returns 0 when there is no collection, which makes every deck copy look over-included.
        /// </summary>
        public uint getCollectionCount(GUID cardGuid)
        {
            if (Collection == null)
                return 0;
            return Collection.GetCardCount(cardGuid);
        }

        // Helper that returns the pending (not modified) base card count in the deck plus the live count minus the deleted count in pending list.
        private uint getPendingDeckBaseCardCount(GUID cardGuid, List<EditorCard> inFlightList)
        {
            // Counts every variant that shares a base card, the deck's base count plus matching
            // in-flight clones. For example, 1 base and 1 vanity copy in the deck, plus 1 clone in
            // flight, gives 3 against the rarity limit.
            uint cardCount = Deck.GetBaseCardCount(cardGuid);
            if (inFlightList != null)
            {
                var baseCardGuid = CardDatabase.Instance.GetBaseCard(cardGuid);
                foreach (EditorCard inFlightCard in inFlightList)
                {
                    if (CardDatabase.Instance.GetBaseCard(inFlightCard.Guid) == baseCardGuid)
                    {
                        cardCount += inFlightCard.Count;    // Note: if we go over 200 this list will return 200+ not a min of 200.
                    }
                }
            }
            return cardCount;
        }

        // Helper that returns the total pending count in the deck plus the live count minus the deleted count in pending list.
        private uint getPendingDeckCount(GUID cardGuid, List<EditorCard> inFlightList)
        {
            // Unlike the base-card version, this counts only the exact GUID, in the deck and in
            // flight.
            uint cardCount = Deck.GetCardCount(cardGuid);
            if (inFlightList != null)
            {
                foreach (EditorCard inFlightCard in inFlightList)
                {
                    if (inFlightCard.Guid == cardGuid)
                    {
                        cardCount += inFlightCard.Count;    // Note: if we go over 200 this list will return 200+ not a min of 200.
                    }
                }
            }
            return cardCount;
        }

        /// <summary>
        /// Whole-deck total including in-flight copies, used for the 200-card cap in
        /// canAddCardToDeck.
        /// </summary>
        private uint getPendingDeckCount(List<EditorCard> inFlightLookup)
        {
            uint cardCount = Deck.Count;
            if (XDebug.Verify(inFlightLookup != null))
            {
                foreach (EditorCard inFlightCard in inFlightLookup)
                {
                    cardCount += inFlightCard.Count;
                }
            }
            return cardCount;
        }

        /// <summary>
        /// Cancels all running add and remove animations. Back, rename, export and import call it
        /// before acting.
        /// </summary>
        private void finishInFlightCards()
        {
            finishInFlightCards(inFlightToCollection);
            finishInFlightCards(inFlightToDeck);
        }

        private void finishInFlightCards(List<EditorCard> inFlightList)
        {
            if (XDebug.Verify(inFlightList != null))
            {
                // Iterates over a copy of the list, so the list can change while each animation is
                // cancelled.
                foreach (EditorCard card in new List<EditorCard>(inFlightList))
                {
                    AnimPath.Cancel(card.gameObject, true);
                }
            }
        }

        private void removeInFlightCard(List<EditorCard> inFlightList, EditorCard card)
        {
            if (XDebug.Verify(inFlightList != null && card != null))
            {
                XDebug.Verify(inFlightList.Remove(card));
            }
        }

        /// <summary>
        /// Starts an animated add. It checks ownership and canAddCardToDeck, picks 1 copy or the
        /// full limit, flies a clone from the collection to the deck position, and only changes the
        /// Deck when the animation finishes. Returns false with an error sound when nothing can be
        /// added.
        /// </summary>
        private bool rightClickAddCardToDeck(EditorCard card, bool stack=false)
        {
            if (!XDebug.Verify(card != null && getScrollUi(card) == CollectionUi))
                return false;
            if (!card.IsValidInDeck)
                return false;

            // Includes copies already flying to the deck, so rapid repeat clicks cannot go past
            // ownership.
            uint deckCount = getPendingDeckCount(card.Guid, inFlightToDeck);
            uint collCount = getCollectionCount(card.Guid);
            // Cast to int so the difference can go negative when phantom copies exist, for example
            // 2 owned and 3 in the deck gives -1, instead of wrapping as an unsigned value.
            var available = (int) (collCount - deckCount);

            if (AllowOverInclude == false && available <= 0)
            {
                AudioData.Instance.GameplayError?.Play2D();
                displayMarqueeMessage(Localization.Get("AllCopiesAdded"), TextAnchor.MiddleCenter, Color.white, 2.0f);
                return false;
            }

            uint limit;
            var error = canAddCardToDeck(card, out limit);
            if (error != null || limit <= 0)
            {
                if (error != null)
                    displayMarqueeMessage(Localization.Get(error), TextAnchor.MiddleCenter, Color.white, 2.0f);
                AudioData.Instance.GameplayError?.Play2D();
                return false;
            }

            // newCount is 0 only if the limit check above let a zero through. It is guarded
            // anyway.
            var newCount = (uint)(stack ? limit : 1);
            if (newCount == 0)
            {
                AudioData.Instance.GameplayError?.Play2D();
                return false;
            }

            hideCardTooltips();
            stopMovement();

            var animatedCard = duplicateCard(card);
            animatedCard.Phantom = (deckCount + newCount) > collCount;
            animatedCard.SetupCount(newCount);
            animatedCard.HideCount();
            animatedCard.BeginDrag();

            // The start position is pushed forward on Z by a configured offset so the clone pops
            // above the panel. The path has two nodes with configured timings.
            var currPos = CollectionUi.GetCardOrSlugPosition(card) + new Vector3(0, 0, GameDatabase.Instance.uiData.DeckEditorAddRemoveCardPopupZ);
            var destPos = DeckUi.GetCardDestination(card);

            AnimPath.Animate(animatedCard.gameObject, new[] {
                new AnimPath.Node(currPos, card.transform.rotation, animatedCard.transform.localScale, GameDatabase.Instance.uiData.DeckEditorAddRemoveCardAnim0),
                new AnimPath.Node(destPos, card.transform.rotation, animatedCard.transform.localScale, GameDatabase.Instance.uiData.DeckEditorAddRemoveCardAnim1)
            },
            () => rightClickAddCardToDeckFinish(animatedCard));

            // Tracked until rightClickAddCardToDeckFinish removes it, so pending counts and limit
            // checks include copies still in the air.
            inFlightToDeck.Add(animatedCard);

            return true;
        }

        /// <summary>
        /// Animated remove. Unlike adding, the Deck model and deck view change at once, then a
        /// clone flies to the collection, whose count is refreshed when it lands.
        /// </summary>
        private bool rightClickRemoveCardFromDeck(EditorCard card, bool stack = false)
        {
            if (!XDebug.Verify(card != null && getScrollUi(card) == DeckUi))
                return false;
            if (card.Count == 0)
                return false;
            // The view count must equal the deck's count for this GUID, or nothing is removed.
            if (!XDebug.Verify(Deck.GetCardCount(card.Guid) == card.Count))
                return false;

            hideCardTooltips();
            stopMovement();

            // Shift removes the whole stack. remaining is clamped so it cannot go below zero.
            var removeCount = (uint)(stack ? card.Count : 1);
            var remaining = (uint)((card.Count >= removeCount) ? card.Count - removeCount : 0);
            var currPos = DeckUi.GetCardOrSlugPosition(card);

            var animatedCard = duplicateCard(card);
            animatedCard.SetupCount(removeCount);
            animatedCard.HideCount();
            animatedCard.transform.position = currPos;
            animatedCard.transform.localScale = CollectionUi.GetCardScale();
            var collectionCount = getCollectionCount(card.Guid);
            var isPhantom = remaining > collectionCount;
            DeckUi.UpdateCount(card.Guid, collectionCount, remaining, isPhantom);
            // Removes the clone's count (removeCount) from the deck model now. This may also
            // delete the card from the deck view.
            removeCardFromDeckFinalize(animatedCard);
            DeckUi.OnScroll(Vector2.zero);

            animatedCard.BeginDrag();

            var destPos = CollectionUi.GetCardDestination(card);
            currPos = currPos + new Vector3(0, 0, GameDatabase.Instance.uiData.DeckEditorAddRemoveCardPopupZ);

            AnimPath.Animate(animatedCard.gameObject, new[] {
                new AnimPath.Node(currPos, card.transform.rotation, animatedCard.transform.localScale, GameDatabase.Instance.uiData.DeckEditorAddRemoveCardAnim0),
                new AnimPath.Node(destPos, card.transform.rotation, animatedCard.transform.localScale, GameDatabase.Instance.uiData.DeckEditorAddRemoveCardAnim1)
            },
            () => rightClickRemoveCardFromDeckFinish(animatedCard));

            inFlightToCollection.Add(animatedCard);

            return true;
        }

        /// <summary>
        /// Animation completion handlers. Each one untracks the clone, applies its effect (add to
        /// deck, or refresh the collection count), then destroys it.
        /// </summary>
        private void rightClickAddCardToDeckFinish(EditorCard card)
        {
            if (!XDebug.Verify(card != null && card.container == null && getSourceUi(card) == CollectionUi))
                return;

            // removeInFlightCard runs before addCardToDeck, so the clone's copies are only counted
            // once, through the Deck.
            removeInFlightCard(inFlightToDeck, card);
            addCardToDeck(card);
            Destroy(card.gameObject);
        }

        private void rightClickRemoveCardFromDeckFinish(EditorCard card)
        {
            if (!XDebug.Verify(card != null && card.container == null && getSourceUi(card) == DeckUi))
                return;

            removeInFlightCard(inFlightToCollection, card);
            updateCollectionCardCount(card.Guid, true);
            Destroy(card.gameObject);
        }

        /// <summary>
        /// Adds the clone's count through the GUID overload. A failed add is only logged; the clone
        /// is still destroyed by the caller.
        /// </summary>
        private void addCardToDeck(EditorCard card)
        {
            if (!XDebug.Verify(card != null && card.CardData != null) || card.Count == 0)
                return;

            if (addCardToDeck(card.Guid, card.Count))
            {
                AudioData.Instance.DeckEditorAddCard?.Play2D();
            }
            else
            {
                XDebug.Log("addCardToDeck - fail:{0}; added={1};", card);
            }
        }

        /// <summary>
        /// Clamps the requested count to what is left under the rarity cap (200 in isMob mode), and
        /// to the owned count unless over-including. For example, with cap 3, 1 already in the
        /// deck, 1 owned and 2 requested: available = 2, then min(2,1) = 1, so 1 copy is added.
        /// </summary>
        private bool addCardToDeck(GUID cardGuid, uint count)
        {
            CardData cardData;
            if (!XDebug.Verify(CardDatabase.Instance.GetCardData(cardGuid, out cardData)))
                return false;

            uint currentDeckCount = Deck.GetBaseCardCount(cardGuid);
            uint maxCount = isMob ? 200u : GameDatabase.GetMaxCountInDeckByRarity(cardData.rarity);
            uint collectionCount = getCollectionCount(cardGuid);

            // The base-card count is used, so all variants of a card share one rarity cap.
            uint available = (uint)((maxCount > currentDeckCount) ? (maxCount - currentDeckCount) : 0);
            
            if (!AllowOverInclude)
                available = XMath.Min(available, collectionCount);

            count = XMath.Min(available, count);
            if (count <= 0)
                return false;

            // A null collection is passed when over-including, so the deck does not limit the add
            // to owned copies.
            ICardCollection collection = AllowOverInclude ? null : Collection;
            uint newCardTotalCount;            
            bool ok = Deck.AddCardFromCollection(collection, cardGuid, count, out newCardTotalCount, isMob);
            if (!ok)
                return false;
            SetModified();

            // Phantom whenever the new total exceeds ownership. With 0 owned, the deck card is
            // shown disabled and unhighlighted.
            var phantom = collectionCount < newCardTotalCount;
            var enabled = collectionCount != 0;
            var highlighted = enabled;
            DeckUi.SetCardCount(cardGuid, newCardTotalCount, enabled, highlighted, phantom, true);
            DeckUi.UpdateCount(cardGuid, collectionCount, newCardTotalCount, phantom);
            DeckUi.UpdateCardCount();
            DeckUi.OnScroll(Vector2.zero);

            var histogram = Histogram;
            if (XDebug.Verify(histogram != null))
            {
                histogram.Add(cardData, count);
            }

            updateCollectionCardCount(cardGuid, false);
            return true;
        }

        /// <summary>
        /// Removes copies from the model, updates the histogram and the deck count, and marks the
        /// deck modified. Returns false without side effects if the card data is missing or the
        /// deck refuses the removal.
        /// </summary>
        private bool removeCardFromDeck(GUID cardGuid, uint count)
        {
            CardData cardData;
            if (!XDebug.Verify(CardDatabase.Instance.GetCardData(cardGuid, out cardData)))
                return false;

            if (!Deck.RemoveCard(cardGuid, count))
                return false;

            SetModified();

            // The deck view card is removed only when no copies remain, counting copies still
            // flying in. The horizontal scroll position is saved and restored around the removal.
            if (getPendingDeckCount(cardGuid, inFlightToDeck) == 0)
            {
                var smoothCard = DeckUi.FindCard(cardGuid);
                if (SelectedCard == smoothCard)
                    Select(null);
                var pos = DeckUi.HorizontalNormalizedPosition;
                DeckUi.RemoveCard(smoothCard as EditorCard);
                DeckUi.HorizontalNormalizedPosition = pos;
            }

            DeckUi.UpdateCardCount();

            var histogram = Histogram;
            if (XDebug.Verify(histogram != null))
            {
                histogram.Remove(cardData, count);
            }

            return true;
        }

        private void removeCardFromDeckFinalize(EditorCard card)
        {
            if (!XDebug.Verify(card != null))
                return;
            removeCardFromDeck(card.Guid, card.Count);
            AudioData.Instance.DeckEditorRemoveCard?.Play2D();
        }

        /// <summary>
        /// Returns null plus the number of copies that may be added, or a localization key with
        /// limit 0. Checks run in order: card validity, the 200-card deck total, the isMob
        /// shortcut, the rarity cap on base-card copies, then ownership. In-flight copies count
        /// throughout.
        /// </summary>
        private string canAddCardToDeck(EditorCard card, out uint limit)
        {
            if (!XDebug.Verify(card != null))
            {
                limit = 0;
                return "InternalError";
            }

            if (!card.IsValidInDeck)
            {
                limit = 0;
                return "NotValidInDeck";
            }

            // In-flight copies count toward the total, so a clone still animating uses up deck
            // space.
            var total = getPendingDeckCount(inFlightToDeck);
            if (total >= 200u)
            {
                limit = 0;
                return "DeckMaxReached";
            }

            // The isMob path allows up to 4 copies per add within the 200 total and skips the
            // rarity and ownership limits.
            if (isMob)
            {
                limit = XMath.Min(4u, 200u - total);
                return null;
            }

            // Base-card counting makes vanity variants share the cap with their base card.
            uint currCount = getPendingDeckBaseCardCount(card.Guid, inFlightToDeck);
            uint maxCountByRarity = GameDatabase.GetMaxCountInDeckByRarity(card.CardData.rarity);
            if (currCount >= maxCountByRarity)
            {
                limit = 0;
                return getLimitByRarityErrorString(card.Rarity);
            }

            // other constraints (in the proper order from most to least restrictive)
            limit = XMath.Min(200u - total, maxCountByRarity - currCount);
            // For example, with a total of 40, a rarity cap of 3 and 1 base copy, the limit is
            // min(160, 2) = 2. If 1 copy is owned and 0 are in the deck, ownership then lowers it
            // to 1.
            if (!AllowOverInclude)
            {
                uint deckCount = getPendingDeckCount(card.Guid, inFlightToDeck);
                uint collCount = getCollectionCount(card.Guid);
                if (collCount <= deckCount)
                    limit = 0;
                limit = XMath.Min(limit, collCount - deckCount);
            }

            return null;
        }
        
        /// <summary>
        /// Maps a rarity to the localization key shown when its cap is reached. Any other rarity
        /// logs a warning and returns InternalError.
        /// </summary>
        private string getLimitByRarityErrorString(CardRarity rarity)
        {
            switch (rarity)
            {
                case CardRarity.Common:
                    return "DeckMaxCommon";
                case CardRarity.Uncommon:
                    return "DeckMaxUncommon";
                case CardRarity.Rare:
                    return "DeckMaxRare";
                case CardRarity.Epic:
                    return "DeckMaxEpic";
                default:
                    XDebug.LogWarning("Unhandled card rarity: {0}", rarity);
                    break;
            }
            return "InternalError";
        }

        /// <summary>
        /// Refreshes one collection card from the current owned and deck counts. Cards with 0 owned
        /// are shown disabled, and cards are flagged phantom when the deck holds more than is
        /// owned. scrollTo is passed to SetCardCount.
        /// </summary>
        private void updateCollectionCardCount(GUID cardguid, bool scrollTo)
        {
            var collCount = getCollectionCount(cardguid);
            var deckCount = Deck.GetCardCount(cardguid);
            var enabled = collCount != 0;
            var highlighted = enabled;
            var phantom = deckCount > collCount;
            if (!XDebug.Verify(CardDatabase.Instance.GetCardData(cardguid) != null))
                return;

            CollectionUi.SetCardCount(cardguid, collCount, enabled, highlighted, phantom, scrollTo);
            var card = CollectionUi.FindCard(cardguid) as EditorCard;
            if (card != null)
            {
                // The third pip value counts copies in the deck beyond ownership, clamped at 0.
                // For example, deck 3 and owned 2 gives 1; deck 1 and owned 2 gives 0.
                card.SetupPipCount(collCount, deckCount, (uint)Math.Max(0, (int)(deckCount - collCount)));
            }
        }

        #endregion

        #endregion

        #region main menu options
        
        /// <summary>
        /// Pushes this scene so the collection screen can return here.
        /// </summary>
        public void OnCollectionButtonClicked()
        {
            ClientController.Instance.PushScene("DeckEditor");
            ClientController.Instance.ShowCardCollection();
        }

        #endregion
        
        #region Prompt keys functions

        /// <summary>
        /// Leaves without saving. It clears the modified flag and all modal state, then loads the
        /// previous scene. saveAndExit also reaches it through the save callback.
        /// </summary>
        public void exit()
        {
            hasBeenModified = false;
            ModalStates.Instance.Clear(ModalState.SettingsMenu);
            ModalStates.Instance.HardReset();
            ClientController.Instance.LoadLastScene();
        }

        /// <summary>
        /// Cancels in-flight animations first, so the deck is settled. It then runs the custom back
        /// action if set, or otherwise the save/cancel flow.
        /// </summary>
        public void OnBackButtonPressed()
        {
            finishInFlightCards();

            if (HasBackAction)
            {
                BackAction();
            }
            else
            {
                displayBackPanel();
            }
        }

        /// <summary>
        /// Escape closes the topmost modal first, then any open filter UI, and only then acts as
        /// the back button.
        /// </summary>
        public void EscapeKeyHandler()
        {
            if (Application.isFocused)
            {
                if (ModalStates.TryEscape())
                {
                    return;
                }

                if (CollectionUi != null && CollectionUi.Filters != null && CollectionUi.Filters.TryEscape())
                {
                    return;
                }

                OnBackButtonPressed();
            }
        }

        /// <summary>
        /// Refused in draft mode. It exits at once when nothing changed; otherwise it shows the
        /// save/cancel panel as a SettingsMenu modal whose clear hides the panel.
        /// </summary>
        private void displayBackPanel()
        {
            if (!XDebug.Verify(DraftFilter == false))
                return;
            
            if (!hasBeenModified)
            {
                exit();
            }
            else
            {
                BackPanel.gameObject.SetActive(true);
                ModalStates.Instance.Set(ModalState.SettingsMenu, null, () => BackPanel.gameObject.SetActive(false));
                AudioData.Instance.UiNotificationLow?.Play2D();
            }
        }

        private CanvasGroup backPanelCanvasGroup;

        /// <summary>
        /// Saving checks the deck first, except in isMob mode or with SkipDeckValidation. An
        /// invalid deck gets a prompt, or a hard stop when it is the deck picked for a match. A
        /// deck with unset path/power relics, while the player owns non-default ones, also gets a
        /// prompt. Otherwise it saves and exits.
        /// </summary>
        public void OnSettingsSaveAndExitButtonClicked()
        {
            ModalStates.Instance.Clear(ModalState.SettingsMenu);

            if (!isMob && !SkipDeckValidation)
            {
                Deck.Validate(XDebug.LogInstance,
                              ClientController.Instance.AccountId,
                              ClientController.IPlayerData,
                              Collection,
                              Relics,
                              true, 
                              ClientController.Instance.IsMob,
                              ClientController.Instance.GameSettings
                              );
                // For a non-equippable deck, the match-deck case only offers OK. Other cases let
                // the player save anyway or go back, and the wording differs for phantom decks.
                if (!Deck.IsEquippable)
                {
                    if (ClientController.Instance.MatchSelectedDeckId.IsValid && Deck.Dbid == ClientController.Instance.MatchSelectedDeckId)
                    {
                        GameDialog.Show(Localization.Get("Match_DeckInUse"), Localization.Get("OK"),  tok => GameDialog.Hide(tok));
                    }
                    else
                    {
                        GameDialog.Show(Localization.GetFormatted(Deck.IsPhantom ? "InvalidDeckPrompt_Phantom" : "InvalidDeckPrompt", MinDeckSize), Localization.Get("OK"),
                                        tok => { GameDialog.Hide(tok); saveAndExit(); },
                                        Localization.Get("BACK"), GameDialog.Hide);
                    }                    
                    return;
                }

                // A slot counts as set only when it holds a valid GUID other than the default
                // relic. The prompt appears only if a slot is unset and the player owns a
                // non-default relic of that type.
                GUID pathguid = Deck.PathPlayerModifier;
                GUID powerguid = Deck.PowerPlayerModifier;
                GUID defaultPathGuid = CardDatabase.Instance.Relics.DefaultPath != null ? CardDatabase.Instance.Relics.DefaultPath.guid : GUID.Invalid;
                GUID defaultPowerGuid = CardDatabase.Instance.Relics.DefaultPower != null ? CardDatabase.Instance.Relics.DefaultPower.guid : GUID.Invalid;
                bool pathGuidValid = pathguid != GUID.Invalid && pathguid != defaultPathGuid;
                bool powerGuidValid = powerguid != GUID.Invalid && powerguid != defaultPowerGuid;
                if (!pathGuidValid || !powerGuidValid)
                {
                    bool powers = false;
                    bool paths = false;
                    foreach (var guid in Relics)
                    {
                        if (guid == defaultPathGuid || guid == defaultPowerGuid) continue;
                        var cardData = CardDatabase.Instance.GetCardData(guid);
                        if (cardData != null)
                        {
                            if (cardData.type == CardType.Power)
                                powers = true;
                            else if (cardData.type == CardType.Path)
                                paths = true;
                        }
                    }
                    if ((!powerGuidValid && powers) || (!pathGuidValid && paths))
                    {
                        GameDialog.Show(Localization.GetFormatted("SetPathAndPowerPrompt"), Localization.Get("OK"),
                                        tok => { GameDialog.Hide(tok); saveAndExit(); },
                                        Localization.Get("BACK"), GameDialog.Hide);
                        return;
                    }
                }
            }
            saveAndExit();
        }

        public void OnSettingsExitWithoutSavingButtonClicked()
        {
            if (XDebug.Verify(DraftFilter == false))
                exit();
        }

        public void OnSettingsCancelButtonClicked()
        {
            ModalStates.Instance.Clear(ModalState.SettingsMenu);
        }

        /// <summary>
        /// Refused in draft mode. It disables the back panel so it cannot be clicked twice, then
        /// saves; exit runs in the save callback.
        /// </summary>
        private void saveAndExit()
        {
            if (!XDebug.Verify(DraftFilter == false))
                return;

            if (XDebug.Verify(backPanelCanvasGroup != null))
                backPanelCanvasGroup.interactable = false;
            // Equipping is requested right after the save request, without waiting for its
            // callback. It only happens for a deck with a valid Dbid that passes IsEquippable.
            ClientController.Instance.SaveDeck(Deck, () => exit());
            if (Deck.Dbid != DBID.Invalid && Deck.IsEquippable)
                ClientController.Instance.SetEquippedDeck(Deck.Dbid);
        }

        /// <summary>
        /// Toggles whichever layout matches the current orientation.
        /// </summary>
        private void showDeckEditorLayout(bool value)
        {
            var layoutObj = IsVerticalDeckEditor ? VerticalEditorLayout : HorizontalEditorLayout;
            if (XDebug.Verify(layoutObj != null))
                layoutObj.SetActive(value);
        }

        /// <summary>
        /// Finishes pending animations so the deck is settled before the name and art editor opens
        /// on it.
        /// </summary>
        public void OnSettingsNameButtonClicked()
        {
            finishInFlightCards();
            ModalStates.Instance.Clear(ModalState.SettingsMenu);

            // Edit deck name and art choice
            if (XDebug.Verify(ArtSelectorUi != null))
                ArtSelectorUi.Show(Deck);
        }

        #endregion

        #region Export / Import

        /// <summary>
        /// Finishes pending animations so exported text includes every move already made.
        /// </summary>
        public void OnExportButtonClicked()
        {
            finishInFlightCards();
            ModalStates.Instance.Clear(ModalState.SettingsMenu);
            exportDeck();
        }

        private void exportDeck()
        {
            // Copies the human-readable deck to the system clipboard. Nothing is copied and no
            // dialog shows when the text is empty.
            var text = Deck.ExportHumanReadable();
            if (!string.IsNullOrEmpty(text))
            {
                GUIUtility.systemCopyBuffer = text;
                GameDialog.ShowOk(Localization.Get("DeckExported"));
            }
        }

        /// <summary>
        /// Clears the settings modal, then imports. importDeck itself finishes pending animations
        /// first.
        /// </summary>
        public void OnImportButtonClicked()
        {
            ModalStates.Instance.Clear(ModalState.SettingsMenu);
            importDeck();
        }

        /// <summary>
        /// Reads the system clipboard. An empty clipboard shows a message. A non-empty deck asks
        /// for confirmation before being replaced, and an empty deck imports at once.
        /// </summary>
        private void importDeck()
        {
            finishInFlightCards();
            var import = GUIUtility.systemCopyBuffer;
            if (string.IsNullOrEmpty(import))
            {
                GameDialog.ShowOk(Localization.Get("DeckImportEmptyClipboard"));
                return;
            }

            // The clipboard text is captured before the dialog, so the confirmed import uses that
            // text.
            if (Deck != null && Deck.Count > 0)
            {
                // prompt the user to confrim
                GameDialog.Show(Localization.Get("DeckImportConfirm"), Localization.Get("OK"), (tok) =>
                    {
                        importDeck(import);
                        GameDialog.Hide(tok);
                    },
                    Localization.Get("Cancel"), tok => GameDialog.Hide(tok));
            }
            else
            {
                // empty deck, proceed without prompting
                importDeck(import);
            }
        }

        /// <summary>
        /// Parses the text with Deck.Import. A null or empty result, or a failure applying it,
        /// shows the import error dialog.
        /// </summary>
        private void importDeck(string import)
        {
            var deck = Deck.Import(import, XDebug.LogInstance);
            if (deck != null && deck.Count > 0 && importDeck(deck))
                return;

            GameDialog.ShowOk(Localization.Get("DeckImportError"));
        }

        /// <summary>
        /// Copies the parsed deck into the current Deck in place rather than replacing it. Name
        /// (only if non-empty), art, player modifiers and cards are overwritten, then the histogram
        /// and both views are rebuilt.
        /// </summary>
        private bool importDeck(Deck deck)
        {
            if (!XDebug.Verify(DeckUi != null))
                return false;

            if (!XDebug.Verify(deck != null && deck.Cards != null))
                return false;

            stopMovement();


            // update deck name
            if (!string.IsNullOrEmpty(deck.Name))
                Deck.Name = deck.Name;

            // update art
            Deck.Art = deck.Art;
            
            // clear/update the set of player modifiers
            Deck.ClearPlayerModifiers();
            // Existing modifiers are always cleared, so an import without modifiers leaves none.
            if (deck.PlayerModifiers != null)
            {
                foreach (var guid in deck.PlayerModifiers)
                    Deck.SetPlayerModifier(guid);
            }

            // update cards
            Deck.SetAllCards(deck.Cards);

            // update histogram
            var histogram = Histogram;
            // The histogram is rebuilt from the new cards rather than adjusted.
            if (XDebug.Verify(histogram != null))
            {
                histogram.Clear();
                foreach (KeyValuePair<GUID, uint> kvp in Deck)
                    histogram.Add(CardDatabase.Instance.GetCardData(kvp.Key), kvp.Value);
            }

            // The import counts as an edit, so the back button will offer to save.
            SetModified();
            DeckUi.RefreshCards();
            DeckUi.UpdateDeckName();
            DeckUi.UpdateCardCount();
            CollectionUi.RefreshCards();

            return true;
        }

        #endregion

        #region Snapshot

        // This stuff is not currently used - it would be how to snapshot a user's deck to show as their icon.

        public void OnSnapshotButtonClicked()
        {
            ModalStates.Instance.Clear(ModalState.SettingsMenu);
            snapshotDeck();
        }

        protected IEnumerator snapshotDeck()
        {
            if (!XDebug.Verify(RenderToTextureCamera != null))
                 yield return null;

            yield return TempObject.WaitForFixedUpdate;
        }

        #endregion

        #region Future features

        /// <summary>
        /// When the panel already exists and its modal is not active, it is registered as the
        /// RelicSelection modal, whose clear hides it, and then shown. If the modal is already
        /// active, only the panel's visible state is checked.
        /// </summary>
        protected void showRelicSelectionPanel()
        {
            if (RelicSelectionPanel == null)
            {
                if (!XDebug.Verify(RelicSelectionPanelPrefab != null && LoadInParent))
                    return;

                RelicSelectionPanel = RelicSelectionPanel.InstantiateAndShow(this, false);
            }
            else
            {
                // It's already instantiated so we can instantly show it on request.
                if (ModalStates.Instance.IsActive(ModalState.RelicSelection))
                    XDebug.Verify(RelicSelectionPanel.IsActive());
                else
                {
                    // Clearing the RelicSelection modal, for example with Escape, hides the panel.
                    ModalStates.Instance.Set(ModalState.RelicSelection, RelicSelectionPanel, () =>
                    {
                        RelicSelectionPanel.Hide(false);
                    });
                    RelicSelectionPanel.Show(false);
                }
            }
        }

        public RelicSelectionPanel RelicSelectionPanel { get; private set; }
        public RelicSelectionPanel RelicSelectionPanelPrefab;
        public XButton NameButton;
        public GameObject EditNameButtonObject;
        public ProxyButton EditNameButton;
        public GameObject ExportButtonObject;
        public ProxyButton ExportButton;
        public GameObject ImportButtonObject;
        public ProxyButton ImportButton;
        public GameObject SnapshotButtonObject;
        public ProxyButton SnapshotButton;
        public GameObject PurchaseEssenceObject;
        public ProxyButton PurchaseEssenceButton;
        public Transform[] DragGuides;
        public Canvas BackPanel;
        public Transform LoadInParent;
        public ArtSelectorUi ArtSelectorUi;
        public CardInfoPanel CardInfoPanel;
        public CraftingPanel CraftingPanel;
        public Marquee Marquee;
        public XButton HelpButton;
        public Camera RenderToTextureCamera;

        #endregion

        #region MISC

        public bool KeyboardActive
        {
            get { return keyboardActivated; }
        }

        public bool TouchActive
        {
            get { return touchActivated; }
        }

        public bool IsDragging
        {
            get { return draggingCard != null; }
        }

        public bool IsZooming
        {
            get { return zoomedCard != null; }
        }

        public BaseEditorCard SelectedCard
        {
            get { return selectedCard; }
        }

        public bool IsDraft
        {
            get { return s_settings != null && (s_settings.Flags & (EditorSettings.EFlags.DraftFilter)) != 0; }
        }

        /// <summary>
        /// Parent canvas found in Start. It supplies the scale factor and the plane distance used
        /// to place dragged cards.
        /// </summary>
        private Canvas canvas;
        /// <summary>
        /// Set by SetModified and cleared by Start and exit. It decides whether back leaves at once
        /// or offers to save.
        /// </summary>
        private bool hasBeenModified;
        /// <summary>
        /// The one selected card across both panels. Only Select writes it.
        /// </summary>
        private BaseEditorCard selectedCard;
        /// <summary>
        /// Set by Zoom and cleared in OnUnzoomed. Blocks a second zoom and drives the wheel and
        /// Return handling.
        /// </summary>
        private BaseEditorCard zoomedCard;
        /// <summary>
        /// The detached clone under the mouse. Non-null means a drag is running and selection is
        /// blocked.
        /// </summary>
        private EditorCard draggingCard;
        public  BaseEditorCard PendingKeyboardZoomCard { get; set; }
        /// <summary>
        /// Set by keyboard or controller navigation and cleared by mouse movement. While set, hover
        /// does not change the selection.
        /// </summary>
        private bool keyboardActivated;
        private bool touchActivated;
        private Dangly dangly;
        /// <summary>
        /// The panel that navigation, paging and wheel scrolling act on. It follows the selected
        /// card's panel.
        /// </summary>
        private CardScrollUi activePanel;

        /// <summary>
        /// Time and card of the last left click, compared for double-click detection and reset by
        /// ClearDoubleClick.
        /// </summary>
        private float lastClickTime;
        private BaseEditorCard lastClickCard;
        private Coroutine DelayedCardSingleClickCoroutine;
        private int LastMarqueeMessage;
        /// <summary>
        /// Clones still animating toward the deck or the collection. They are counted by the
        /// pending-count helpers and cleared on Show.
        /// </summary>
        private List<EditorCard> inFlightToDeck = new List<EditorCard>();
        private List<EditorCard> inFlightToCollection = new List<EditorCard>();
        /// <summary>
        /// Next tutorial step for DoShowTutorial. It is reset to 0 by OnHelpClicked.
        /// </summary>
        private int DeckEditorHelpStage = 0;
        /// <summary>
        /// Static, so it survives scene loads. ShowDeckEditor sets it before loading and OnDestroy
        /// clears it.
        /// </summary>
        private static EditorSettings s_settings;

        // SHARED GLOBAL STATE for special deck editor workflows
        public static EditorSettings Settings
        {
            get { return s_settings; }
            set { s_settings = value; }
        }

        public HashSet<GUID> Relics
        {
            get { return DeckEditorUi.s_settings.Relics; }
        }

        public ICardCollection Collection
        {
            get { return DeckEditorUi.s_settings.Collection; }
        }

        public Deck Deck
        {
            get { return DeckEditorUi.s_settings.Deck; }
        }

        /// <summary>
        /// Client-wide mode that changes several limits: 200-copy caps, up to 4 copies per add, and
        /// no save validation or auto tutorial.
        /// </summary>
        private bool isMob
        {
            get { return ClientController.Instance.IsMob; }
        }

        /// <summary>
        /// Shows a one-button dialog. The message is treated as a localization key unless localize
        /// is false.
        /// </summary>
        private void errorDialog(String message, bool localize=true)
        {
            if (localize)
                message = Localization.Get(message);
            GameDialog.Show(message, Localization.Get("OK"));
        }

        /// <summary>
        /// Like errorDialog, but OK returns to the main menu.
        /// </summary>
        private void fatalError(String message, bool localize=true)
        {
            if (localize)
                message = Localization.Get(message);
            GameDialog.Show(message, Localization.Get("OK"), (tok) => ClientController.Instance.LoadMainMenu());
        }

        #endregion

        /// <summary>
        /// Clears the shared settings so the next scene load without ShowDeckEditor starts from
        /// defaults.
        /// </summary>
        public override void OnDestroy()
        {
            s_settings = null;
            base.OnDestroy();
        }

        #region Safe area

        /// <summary>
        /// Any size change restarts the safe-area update as a single coroutine, so repeated changes
        /// do not stack.
        /// </summary>
        protected void OnRectTransformDimensionsChange()
        {
            Util.MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref updateSafeAreaCoroutine, updateSafeArea());
        }

        Coroutine updateSafeAreaCoroutine; 

        /// <summary>
        /// Waits one frame so the new size has settled, then passes the canvas safe-area offsets to
        /// the histogram.
        /// </summary>
        private IEnumerator updateSafeArea()
        {
            yield return null;
            if (XDebug.Verify(Histogram != null))
            {
                var margin = SafeAreaFitter.GetOffsetsInCanvasCoordinates(this.transform.GetComponent<Canvas>());
                Histogram.UpdateSafeArea(margin);
            }
        }
        #endregion
    }
}
