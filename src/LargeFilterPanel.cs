/*
 * Runs a deck-editor filter panel that keeps its own copy of the filter toggles and search text of
 * a CardFilters object, previews how many cards would match, and copies the state back only when
 * Apply is clicked. Show copies state from the source toggles while ignoreToggle is raised, so the
 * copy does not fire the change handlers, and wires listeners only on the first call. After that,
 * every click, shortcut key or search edit runs previewFilters. previewFilters builds a FilterInfo
 * and filters CardScrollUi.fullCardList on a worker thread, cancelling the previous run, then
 * hands the result to the main thread through MainThreadDispatcher to update the count text. Mana,
 * cost, type and rarity toggles form groups with solo and refill rules, while the panel registers
 * a modal state for as long as it is enabled.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Changes made here stay local to the panel's own toggles until onClickApply copies them into
    /// the CardFilters passed to Show; Cancel discards them, and the next Show copies again from
    /// the source.
    /// </summary>
    public class LargeFilterPanel : XPanel
    {
        /// <summary>
        /// Indexes 0 to 5 pair with Filters.GemButtons[0..5] in Show and onClickApply, map to
        /// ShowMana0..ShowMana5 in getFlags, and are bound to the keys B, Y, R, G, O and P in
        /// Update.
        /// </summary>
        public Toggle filterMana0;
        public Toggle filterMana1;
        public Toggle filterMana2;
        public Toggle filterMana3;
        public Toggle filterMana4;
        public Toggle filterMana5;

        /// <summary>
        /// Pair with Filters.TypeButtons[0..3] in the same order and are bound to the keys M, S, E
        /// and A.
        /// </summary>
        public Toggle filterCreatures;
        public Toggle filterSpells;
        public Toggle filterLaneEnchantments;
        public Toggle filterArtifacts;

        /// <summary>
        /// Pair with Filters.RarityButtons[0..3]; commons and uncommons use C and U, while rares
        /// and epics use Shift+R and Shift+M. filterEpics sets the ShowMythics flag.
        /// </summary>
        public Toggle filterCommons;
        public Toggle filterUncommons;
        public Toggle filterRares;
        public Toggle filterEpics;

        /// <summary>
        /// Pair with Filters.CostButtons[0..5] and toggle from either the top-row digits 1 to 6 or
        /// the keypad digits.
        /// </summary>
        public Toggle filterCost1;
        public Toggle filterCost2;
        public Toggle filterCost3;
        public Toggle filterCost4;
        public Toggle filterCost5;
        public Toggle filterCost6Plus;

        /// <summary>
        /// initToggle shows or hides this label together with filterDraft, following whether
        /// Filters.filterZero is active. When visible and on, the toggle sets HideZero.
        /// </summary>
        public GameObject filterDraftLabel;
        public Toggle filterDraft;

        /// <summary>
        /// Shown or hidden together with filterUnowned, following whether
        /// Filters.filterUnownedCards is active; the toggle sets ShowUnowned when visible and on.
        /// </summary>
        public GameObject filterUnownedLabel;
        public Toggle filterUnowned;

        /// <summary>
        /// Shown or hidden by initCraftingToggle according to the draft flag rather than by a
        /// source toggle.
        /// </summary>
        public GameObject filterCraftingLabel;
        public Toggle filterCrafting;

        public Toggle filterWild;

        /// <summary>
        /// Its text is copied from Filters.SearchFilter on Show, parsed into the FilterInfo, and
        /// focused by Ctrl+F.
        /// </summary>
        public ProxyInputField SearchFilter;

        /// <summary>
        /// Receives "matching/total" from filterCompleteCallback after each preview.
        /// </summary>
        public Text previewCount;

        /// <summary>
        /// Click handlers for these buttons are set on every Show call.
        /// </summary>
        public ProxyButton ResetButton;
        public ProxyButton ApplyButton;
        public ProxyButton CancelButton;

        /// <summary>
        /// A counter rather than a bool, so suppression nests. For example, Show raises it to 1 and
        /// a setAll inside raises it to 2, then drops back to 1, so the outer suppression still
        /// holds. While it is above 0, all three change handlers return at once, so code-driven
        /// isOn changes neither rerun the preview nor apply group rules.
        /// </summary>
        private int ignoreToggle=0;
        /// <summary>
        /// The last toggle clicked and the Time.time of that click; onGroupToggle compares them to
        /// detect a double click.
        /// </summary>
        private Toggle lastClickedToggle = null;
        private float lastClick = 0f;
        /// <summary>
        /// Becomes true after the first Show so later Show calls do not add duplicate
        /// onValueChanged listeners.
        /// </summary>
        private bool initialized = false;

        /// <summary>
        /// Passed by reference to MonoBehaviourUtil.SafeStartSingleCoroutine in OnEnable.
        /// </summary>
        Coroutine DeferredInitializeCoroutine;

        /// <summary>
        /// Written on the worker thread and taken on the main thread by applyCachedFilterResults,
        /// which swaps it back to null.
        /// </summary>
        private CardFilterResult FilterResults = null;
        /// <summary>
        /// The source for the most recent filter run; it is replaced on each run and cancelled
        /// before the next one starts.
        /// </summary>
        private CancellationTokenSource applyFilterCancel = null;

        /// <summary>
        /// Bundles the worker arguments, because WaitCallback and a Thread start both pass a single
        /// object.
        /// </summary>
        private class FilterParams
        {
            public Func<GUID, EditorCardInfo> GetEditorCardInfo;
            public FilterInfo Filter;
            public Action<CardFilterResult> Callback;
            public CancellationToken CancellationToken;
        }

        /// <summary>
        /// Set by Show. Collection and Deck supply the counts that getEditorCardInfo reads,
        /// possibly from the worker thread.
        /// </summary>
        private CardFilters Filters { get; set; }
        private CardList Collection { get; set; }
        private Deck Deck { get; set; }

        /// <summary>
        /// Stores the references and shows the panel, then copies each source toggle's visibility
        /// and value into the panel. Toggle listeners still fire during the copy, but ignoreToggle
        /// makes them return, so one explicit previewFilters runs at the end. If filters is null,
        /// Verify fails and the copy and preview are skipped, but the buttons and the mode event
        /// are still wired. The finally block marks the panel initialized even if the copy throws.
        /// </summary>
        public void Show(CardList collection, Deck deck, CardFilters filters, bool draft, bool immediate = false)
        {
            this.Filters = filters;
            this.Collection = collection;
            this.Deck = deck;

            Show(immediate);

            if (XDebug.Verify(filters != null))
            {
                // A single closure shared by every listener, so each change has the same effect: a
                // fresh preview.
                Action refreshGallery = () =>
                {
                    this.previewFilters();
                };

                try
                {
                    // Suppresses the handlers while isOn is set from the source toggles below.
                    ignoreToggle++;

                    // Unowned and draft are stand-alone toggles, so they use onSingleToggle and
                    // take a label whose visibility follows the toggle.
                    initToggle(filterUnowned, filterUnownedLabel, filters.filterUnownedCards, (val) => { this.onSingleToggle(this.filterUnowned, refreshGallery); });
                    initToggle(filterDraft, filterDraftLabel, filters.filterZero, (val) => { this.onSingleToggle(this.filterDraft, refreshGallery); });

                    // Each group member passes itself plus the whole group, so onGroupToggle can
                    // test and set its siblings.
                    initToggle(filterMana0, null, Filters.GemButtons[0], (val) => { this.onGroupToggle(this.filterMana0, refreshGallery, filterMana0, filterMana1, filterMana2, filterMana3, filterMana4, filterMana5); });
                    initToggle(filterMana1, null, Filters.GemButtons[1], (val) => { this.onGroupToggle(this.filterMana1, refreshGallery, filterMana0, filterMana1, filterMana2, filterMana3, filterMana4, filterMana5); });
                    initToggle(filterMana2, null, Filters.GemButtons[2], (val) => { this.onGroupToggle(this.filterMana2, refreshGallery, filterMana0, filterMana1, filterMana2, filterMana3, filterMana4, filterMana5); });
                    initToggle(filterMana3, null, Filters.GemButtons[3], (val) => { this.onGroupToggle(this.filterMana3, refreshGallery, filterMana0, filterMana1, filterMana2, filterMana3, filterMana4, filterMana5); });
                    initToggle(filterMana4, null, Filters.GemButtons[4], (val) => { this.onGroupToggle(this.filterMana4, refreshGallery, filterMana0, filterMana1, filterMana2, filterMana3, filterMana4, filterMana5); });
                    initToggle(filterMana5, null, Filters.GemButtons[5], (val) => { this.onGroupToggle(this.filterMana5, refreshGallery, filterMana0, filterMana1, filterMana2, filterMana3, filterMana4, filterMana5); });

                    initToggle(filterCost1, null, Filters.CostButtons[0], (val) => { this.onGroupToggle(this.filterCost1, refreshGallery, filterCost1, filterCost2, filterCost3, filterCost4, filterCost5, filterCost6Plus); });
                    initToggle(filterCost2, null, Filters.CostButtons[1], (val) => { this.onGroupToggle(this.filterCost2, refreshGallery, filterCost1, filterCost2, filterCost3, filterCost4, filterCost5, filterCost6Plus); });
                    initToggle(filterCost3, null, Filters.CostButtons[2], (val) => { this.onGroupToggle(this.filterCost3, refreshGallery, filterCost1, filterCost2, filterCost3, filterCost4, filterCost5, filterCost6Plus); });
                    initToggle(filterCost4, null, Filters.CostButtons[3], (val) => { this.onGroupToggle(this.filterCost4, refreshGallery, filterCost1, filterCost2, filterCost3, filterCost4, filterCost5, filterCost6Plus); });
                    initToggle(filterCost5, null, Filters.CostButtons[4], (val) => { this.onGroupToggle(this.filterCost5, refreshGallery, filterCost1, filterCost2, filterCost3, filterCost4, filterCost5, filterCost6Plus); });
                    initToggle(filterCost6Plus, null, Filters.CostButtons[5], (val) => { this.onGroupToggle(this.filterCost6Plus, refreshGallery, filterCost1, filterCost2, filterCost3, filterCost4, filterCost5, filterCost6Plus); });

                    initToggle(filterCreatures, null, Filters.TypeButtons[0], (val) => { this.onGroupToggle(this.filterCreatures, refreshGallery, filterCreatures, filterSpells, filterLaneEnchantments, filterArtifacts); });
                    initToggle(filterSpells, null, Filters.TypeButtons[1], (val) => { this.onGroupToggle(this.filterSpells, refreshGallery, filterCreatures, filterSpells, filterLaneEnchantments, filterArtifacts); });
                    initToggle(filterLaneEnchantments, null, Filters.TypeButtons[2], (val) => { this.onGroupToggle(this.filterLaneEnchantments, refreshGallery, filterCreatures, filterSpells, filterLaneEnchantments, filterArtifacts); });
                    initToggle(filterArtifacts, null, Filters.TypeButtons[3], (val) => { this.onGroupToggle(this.filterArtifacts, refreshGallery, filterCreatures, filterSpells, filterLaneEnchantments, filterArtifacts); });

                    initToggle(filterCommons, null, Filters.RarityButtons[0], (val) => { this.onGroupToggle(this.filterCommons, refreshGallery, filterCommons, filterUncommons, filterRares, filterEpics); });
                    initToggle(filterUncommons, null, Filters.RarityButtons[1], (val) => { this.onGroupToggle(this.filterUncommons, refreshGallery, filterCommons, filterUncommons, filterRares, filterEpics); });
                    initToggle(filterRares, null, Filters.RarityButtons[2], (val) => { this.onGroupToggle(this.filterRares, refreshGallery, filterCommons, filterUncommons, filterRares, filterEpics); });
                    initToggle(filterEpics, null, Filters.RarityButtons[3], (val) => { this.onGroupToggle(this.filterEpics, refreshGallery, filterCommons, filterUncommons, filterRares, filterEpics); });

                    // In draft the crafting toggle is hidden.
                    initCraftingToggle(draft);

                    // The search text is copied on every Show, but the change handler is attached
                    // only on the first.
                    if (XDebug.Verify(SearchFilter != null && Filters.SearchFilter != null))
                    {
                        this.SearchFilter.Instance.text = Filters.SearchFilter.Instance.text;
                        if (!this.initialized)
                        {
                            ProxyInputField.VerifySetValueChangedHandler(SearchFilter, (val) => { this.onSearchFieldValueChanged(refreshGallery); });
                        }
                    }
                }
                finally
                {
                    // Runs even if a toggle copy throws, so the counter cannot stay raised and
                    // silence every later handler.
                    ignoreToggle--;
                    initialized = true;
                }

                // Needed because the listener-triggered previews were suppressed during the copy.
                previewFilters();
            }

             ProxyButton.VerifySetButtonClickHandler(ResetButton, onClickReset);
             ProxyButton.VerifySetButtonClickHandler(ApplyButton, onClickApply);
             ProxyButton.VerifySetButtonClickHandler(CancelButton, onClickCancel);

            // Paired with the removal in Hide and OnDestroy, so the preview reruns when this mode
            // changes while the panel is open.
            GlobalSingleton<ClientController>.Instance.OnQModeEnableChanged += this.OnQModeEnableChanged;
        }

        protected override void OnDestroy()
        {
            // The unsubscribe is skipped once the application has quit, so the ClientController
            // singleton is not reached during teardown.
            if (!ClientController.HasApplicationQuit)
            {
                GlobalSingleton<ClientController>.Instance.OnQModeEnableChanged -= this.OnQModeEnableChanged;
            }
        }

        /// <summary>
        /// Hiding also drops the mode subscription, so a hidden panel stops rerunning previews.
        /// </summary>
        public override void Hide(float fadeTime)
        {
            base.Hide(fadeTime);

            GlobalSingleton<ClientController>.Instance.OnQModeEnableChanged -= this.OnQModeEnableChanged;
        }

        /// <summary>
        /// Reruns the preview so the count shown matches the current state after the mode changes.
        /// </summary>
        private void OnQModeEnableChanged(object sender, EventArgs args)
        {
            this.previewFilters();
        }

        /// <summary>
        /// Polls keyboard shortcuts each frame. Flipping isOn on a Unity Toggle raises
        /// onValueChanged, so a key press runs the same group rules and preview as a click. Nothing
        /// here runs while ModalStates reports selection disabled.
        /// </summary>
        public void Update()
        {
            if (!ModalStates.Instance.IsSelectionDisabled())
            {
                bool searchHasFocus = false;
                if (this.SearchFilter != null)
                {
                    searchHasFocus = this.SearchFilter.Instance.isFocused;
                }
                // ignore keypress if key being held or if any modifiers used, or if the search field has focus
                if (!InputController.IsAnyModifier && !searchHasFocus)
                {
                    // first letters of each mana color and absolute positions
                    if (Input.GetKeyDown(KeyCode.B))
                    {
                        // Each shortcut checks for null so the panel still works when a toggle is
                        // not assigned in the scene.
                        if (this.filterMana0 != null)
                        {
                            this.filterMana0.isOn = !this.filterMana0.isOn;
                        }
                    }
                    if (Input.GetKeyDown(KeyCode.Y))
                    {
                        if (this.filterMana1 != null)
                        {
                            this.filterMana1.isOn = !this.filterMana1.isOn;
                        }
                    }
                    if (Input.GetKeyDown(KeyCode.R))
                    {
                        if (this.filterMana2 != null)
                        {
                            this.filterMana2.isOn = !this.filterMana2.isOn;
                        }
                    }
                    if (Input.GetKeyDown(KeyCode.G))
                    {
                        if (this.filterMana3 != null)
                        {
                            this.filterMana3.isOn = !this.filterMana3.isOn;
                        }
                    }
                    if (Input.GetKeyDown(KeyCode.O))
                    {
                        if (this.filterMana4 != null)
                        {
                            this.filterMana4.isOn = !this.filterMana4.isOn;
                        }
                    }
                    if (Input.GetKeyDown(KeyCode.P))
                    {
                        if (this.filterMana5 != null)
                        {
                            this.filterMana5.isOn = !this.filterMana5.isOn;
                        }
                    }
                    // Both the keypad and top-row digit count, so either number key toggles the
                    // same cost.
                    if (Input.GetKeyDown(KeyCode.Keypad1) || Input.GetKeyDown(KeyCode.Alpha1))
                    {
                        if (this.filterCost1 != null)
                        {
                            this.filterCost1.isOn = !this.filterCost1.isOn;
                        }
                    }
                    if (Input.GetKeyDown(KeyCode.Keypad2) || Input.GetKeyDown(KeyCode.Alpha2))
                    {
                        if (this.filterCost2 != null)
                        {
                            this.filterCost2.isOn = !this.filterCost2.isOn;
                        }
                    }
                    if (Input.GetKeyDown(KeyCode.Keypad3) || Input.GetKeyDown(KeyCode.Alpha3))
                    {
                        if (this.filterCost3 != null)
                        {
                            this.filterCost3.isOn = !this.filterCost3.isOn;
                        }
                    }
                    if (Input.GetKeyDown(KeyCode.Keypad4) || Input.GetKeyDown(KeyCode.Alpha4))
                    {
                        if (this.filterCost4 != null)
                        {
                            this.filterCost4.isOn = !this.filterCost4.isOn;
                        }
                    }
                    if (Input.GetKeyDown(KeyCode.Keypad5) || Input.GetKeyDown(KeyCode.Alpha5))
                    {
                        if (this.filterCost5 != null)
                        {
                            this.filterCost5.isOn = !this.filterCost5.isOn;
                        }
                    }
                    if (Input.GetKeyDown(KeyCode.Keypad6) || Input.GetKeyDown(KeyCode.Alpha6))
                    {
                        if (this.filterCost6Plus != null)
                        {
                            this.filterCost6Plus.isOn = !this.filterCost6Plus.isOn;
                        }
                    }

                    // 'own'ed cards.
                    if (Input.GetKeyDown(KeyCode.L) && this.filterUnowned != null && this.filterUnowned.gameObject.activeSelf)
                    {
                        // Only toggled while visible, matching getFlags, which ignores this toggle
                        // when it is hidden.
                        this.filterUnowned.isOn = !this.filterUnowned.isOn;
                    }

                    // '0' - filter zero count cards (draft hack)
                    if (Input.GetKeyDown(KeyCode.Keypad0) || Input.GetKeyDown(KeyCode.Alpha0))
                    {
                        // Requires the toggle to be visible, so the hidden draft toggle cannot be
                        // flipped from the keyboard.
                        if (this.filterDraft != null && this.filterDraft.gameObject.activeSelf)
                        {
                            this.filterDraft.isOn = !this.filterDraft.isOn;
                        }
                    }

                    // first letters of each type and absolute positions
                    if (Input.GetKeyDown(KeyCode.M))
                    {
                        // M toggles creatures here, but with Shift held it toggles epics in the
                        // block below.
                        if (this.filterCreatures != null)
                        {
                            this.filterCreatures.isOn = !this.filterCreatures.isOn;
                        }
                    }
                    if (Input.GetKeyDown(KeyCode.S))
                    {
                        if (this.filterSpells != null)
                        {
                            this.filterSpells.isOn = !this.filterSpells.isOn;
                        }
                    }
                    if (Input.GetKeyDown(KeyCode.E))
                    {
                        if (this.filterLaneEnchantments != null)
                        {
                            this.filterLaneEnchantments.isOn = !this.filterLaneEnchantments.isOn;
                        }
                    }
                    if (Input.GetKeyDown(KeyCode.A))
                    {
                        if (this.filterArtifacts != null)
                        {
                            this.filterArtifacts.isOn = !this.filterArtifacts.isOn;
                        }
                    }

                    // first letters of each rarity
                    if (Input.GetKeyDown(KeyCode.C))
                    {
                        if (this.filterCommons != null)
                        {
                            this.filterCommons.isOn = !this.filterCommons.isOn;
                        }
                    }
                    if (Input.GetKeyDown(KeyCode.U))
                    {
                        if (this.filterUncommons != null)
                        {
                            this.filterUncommons.isOn = !this.filterUncommons.isOn;
                        }
                    }
                }

                // use 'shift' for the 'right hand' keys, as 'alt' gets produced from that on windows.
                if (InputController.IsShiftModifier && !InputController.IsControlModifier && !InputController.IsAltModifier)
                {
                    // This block sits outside the modifier-free block above, so R alone toggles
                    // filterMana2 while Shift+R toggles rares; the same split applies to M and C.
                    if (Input.GetKeyDown(KeyCode.R))
                    {
                        if (this.filterRares != null)
                        {
                            this.filterRares.isOn = !this.filterRares.isOn;
                        }
                    }
                    if (Input.GetKeyDown(KeyCode.M))
                    {
                        if (this.filterEpics != null)
                        {
                            this.filterEpics.isOn = !this.filterEpics.isOn;
                        }
                    }
                    if (Input.GetKeyDown(KeyCode.C))
                    {
                        if (this.filterCrafting != null)
                        {
                            this.filterCrafting.isOn = !this.filterCrafting.isOn;
                        }
                    }
                }

                // Ctrl+F focuses the search field; Select followed by ActivateInputField puts the
                // caret in it for typing.
                if (InputController.IsControlModifier)
                {
                    if (Input.GetKeyDown(KeyCode.F))
                    {
                        if (this.SearchFilter != null)
                        {
                            // Select gives the field selection focus, and ActivateInputField then
                            // starts editing.
                            this.SearchFilter.Instance.Select();
                            this.SearchFilter.Instance.ActivateInputField();
                        }
                    }
                }
            }
        }

        #region Init
        /// <summary>
        /// Makes a panel toggle follow a source toggle: it copies visibility, keeps an optional
        /// label in step, attaches the listener only on the first Show, and copies the value only
        /// when visible. A hidden toggle therefore keeps its previous value, and getFlags or
        /// applyToggle skip it where they check activeSelf. If either toggle is null, Verify fails
        /// and nothing is done.
        /// </summary>
        private void initToggle(Toggle toggle, GameObject label, Toggle source, UnityAction<bool> listener)
        {
            if (XDebug.Verify(toggle != null && source != null))
            {
                toggle.gameObject.SetActive(source.gameObject.activeSelf);
                if (label != null)
                {
                    label.SetActive(toggle.gameObject.activeSelf);
                }

                if (!this.initialized)
                {
                    toggle.onValueChanged.AddListener(listener);
                }

                if (toggle.gameObject.activeSelf)
                {
                    toggle.isOn = source.isOn;
                }
            }
        }

        /// <summary>
        /// Hides the crafting toggle and its label in draft. Outside draft it copies the value from
        /// Filters.filterCrafting when that exists. Its listener calls previewFilters directly
        /// instead of the shared closure from Show.
        /// </summary>
        void initCraftingToggle(bool draft)
        {
            if (XDebug.Verify(filterCrafting != null && this.filterCraftingLabel != null))
            {
                this.filterCraftingLabel.SetActive(!draft);
                this.filterCrafting.gameObject.SetActive(!draft);

                if (!this.initialized)
                {
                    this.filterCrafting.onValueChanged.AddListener((val) => { this.onSingleToggle(this.filterCrafting, this.previewFilters); });
                }

                if (!draft)
                {
                    if (this.Filters.filterCrafting != null)
                    {
                        this.filterCrafting.isOn = this.Filters.filterCrafting.isOn;
                    }
                }
            }
        }
        #endregion // Init

        /// <summary>
        /// Starts a background filter pass over the current toggles. It does nothing if Collection
        /// or the full card list is missing. The callback runs later on the main thread, so it
        /// checks the panel still exists in the scene and is active before touching the UI;
        /// otherwise the result is dropped.
        /// </summary>
        private void previewFilters()
        {
            if (!XDebug.Verify(Collection != null && CardScrollUi.fullCardList != null))
            {
                return;
            }

            applyFilterAsyncCancellingPrevious(getEditorCardInfo, GetFilterInfo(),
                (results) =>
                {
                    if (BrisaTec.Util.Extensions.ExistsInScene(this) && this.isActiveAndEnabled)
                    {
                        filterCompleteCallback(results);
                    }
                });
        }

        /// <summary>
        /// Builds per-card counts for the filter. It is called from the worker thread through
        /// DoFilter and on the main thread in filterCompleteCallback. It returns null only when
        /// Collection is null, and DoFilter skips such cards. A card in neither the collection nor
        /// the deck keeps the defaults from the constructor.
        /// </summary>
        private EditorCardInfo getEditorCardInfo(GUID cardguid)
        {
            // Guard against being called when Collection is null
            if (Collection == null)
            {
                return null;
            }
            
            EditorCardInfo newinfo = new EditorCardInfo(cardguid, 0, false, false, false);

            uint cardCountInCollection = (uint)(Collection != null ? Collection.GetCardCount(cardguid) : 0);
            uint cardCountInDeck = (uint)(Deck != null ? Deck.GetCardCount(cardguid) : 0);

            if (cardCountInCollection > 0 || cardCountInDeck > 0)
            {
                // Count is the copies not yet in the deck, floored at 0. For example, collection 3
                // and deck 1 gives 2, while collection 1 and deck 2 gives 0 rather than wrapping
                // round as a uint subtraction would.
                newinfo.Count = cardCountInCollection > cardCountInDeck ? cardCountInCollection - cardCountInDeck : 0;
                newinfo.CountInCollection = cardCountInCollection;
                newinfo.CountInDeck = cardCountInDeck;
                newinfo.isNew = false;
                newinfo.isOwned = cardCountInCollection != 0;
                // Checks IsInstantiated first so the gallery check does not reach a missing
                // ClientController, which matters on the worker thread.
                newinfo.allowGallery = GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.AllowGallery(cardguid);
            }

            return newinfo;
        }

        /// <summary>
        /// Sums the usable copies of each matching card, capping each card at the per-deck limit
        /// for its rarity. For example, a card with Count 3 and a rarity limit of 2 adds 2, and one
        /// with Count 0 adds nothing. The label then reads "sum/ForCompletionTotal".
        /// </summary>
        void filterCompleteCallback(CardFilterResult results)
        {
            uint cardcount = 0;
            foreach (EditorCardInfo info in results.MatchingCards)
            {
                // Modifying this to account for the card's limits.
                EditorCardInfo cei = getEditorCardInfo(info.cardguid);
                if (cei != null)
                {
                    cardcount += Math.Min(cei.Count, GameDatabase.GetMaxCountInDeckByRarity(info.Data.rarity));
                }
            }

            if (results != null && this.previewCount != null)
            {
                this.previewCount.text = string.Format("{0}/{1}",
                    cardcount, results.ForCompletionTotal);
            }
        }

        /// <summary>
        /// Turns the panel toggles into one EditorFilterFlags bitmask, with one bit per toggle that
        /// is on. Unowned, draft and crafting count only while visible, because hidden toggles keep
        /// stale values. Null toggles add no bit, with the one exception below.
        /// </summary>
        private EditorFilterFlags getFlags()
        {
            EditorFilterFlags flags = 0;
            if (this.filterUnowned != null && this.filterUnowned.gameObject.activeSelf && this.filterUnowned.isOn)
            {
                flags |= EditorFilterFlags.ShowUnowned;
            }
            if (this.filterDraft != null && this.filterDraft.gameObject.activeSelf && this.filterDraft.isOn)
            {
                flags |= EditorFilterFlags.HideZero;
            }
            if (this.filterMana0 != null && this.filterMana0.isOn)
            {
                flags |= EditorFilterFlags.ShowMana0;
            }
            if (this.filterMana1 != null && this.filterMana1.isOn)
            {
                flags |= EditorFilterFlags.ShowMana1;
            }
            if (this.filterMana2 != null && this.filterMana2.isOn)
            {
                flags |= EditorFilterFlags.ShowMana2;
            }
            if (this.filterMana3 != null && this.filterMana3.isOn)
            {
                flags |= EditorFilterFlags.ShowMana3;
            }
            if (this.filterMana4 != null && this.filterMana4.isOn)
            {
                flags |= EditorFilterFlags.ShowMana4;
            }
            if (this.filterMana5 != null && this.filterMana5.isOn)
            {
                flags |= EditorFilterFlags.ShowMana5;
            }
            if (this.filterCreatures != null && this.filterCreatures.isOn)
            {
                flags |= EditorFilterFlags.ShowCreatures;
            }
            if (this.filterSpells != null && this.filterSpells.isOn)
            {
                flags |= EditorFilterFlags.ShowSpells;
            }
            // Unlike the other type toggles, a null filterLaneEnchantments still sets
            // ShowLaneEnchantments, so that type is shown when the panel has no such toggle.
            if (this.filterLaneEnchantments == null || this.filterLaneEnchantments.isOn)
            {
                flags |= EditorFilterFlags.ShowLaneEnchantments;
            }
            if (this.filterArtifacts != null && this.filterArtifacts.isOn)
            {
                flags |= EditorFilterFlags.ShowArtifacts;
            }
            if (this.filterCommons != null && this.filterCommons.isOn)
            {
                flags |= EditorFilterFlags.ShowCommons;
            }
            if (this.filterUncommons != null && this.filterUncommons.isOn)
            {
                flags |= EditorFilterFlags.ShowUncommons;
            }
            if (this.filterRares != null && this.filterRares.isOn)
            {
                flags |= EditorFilterFlags.ShowRares;
            }
            // The epic toggle maps to the ShowMythics flag.
            if (this.filterEpics != null && this.filterEpics.isOn)
            {
                flags |= EditorFilterFlags.ShowMythics;
            }
            if (this.filterCost1 != null && this.filterCost1.isOn)
            {
                flags |= EditorFilterFlags.ShowCost1;
            }
            if (this.filterCost2 != null && this.filterCost2.isOn)
            {
                flags |= EditorFilterFlags.ShowCost2;
            }
            if (this.filterCost3 != null && this.filterCost3.isOn)
            {
                flags |= EditorFilterFlags.ShowCost3;
            }
            if (this.filterCost4 != null && this.filterCost4.isOn)
            {
                flags |= EditorFilterFlags.ShowCost4;
            }
            if (this.filterCost5 != null && this.filterCost5.isOn)
            {
                flags |= EditorFilterFlags.ShowCost5;
            }
            if (this.filterCost6Plus != null && this.filterCost6Plus.isOn)
            {
                flags |= EditorFilterFlags.ShowCost6Plus;
            }

            // Crafting also sets ShowUnowned, so turning it on shows unowned cards even when
            // filterUnowned is off.
            if (this.filterCrafting != null && this.filterCrafting.gameObject.activeSelf && this.filterCrafting.isOn)
            {
                flags |= EditorFilterFlags.ShowCraftingMake;
                flags |= EditorFilterFlags.ShowUnowned;
            }

            return flags;
        }

        /// <summary>
        /// Builds a new FilterInfo on each call: flags from getFlags, a card set fixed to Core, the
        /// parsed search text with the raw text kept alongside, and the current Essence. It reads
        /// ClientController.Instance unconditionally, so it needs that singleton to exist.
        /// </summary>
        public FilterInfo GetFilterInfo()
        {
            FilterInfo filter = new FilterInfo();

            filter.FilterFlags = getFlags();

            filter.FilterSet = new HashSet<CardSet>();
            filter.FilterSet.Add(CardSet.Core);

            if (XDebug.Verify(SearchFilter != null))
            {
                filter.SearchString = FilterInfo.Parse(SearchFilter.Instance.text);
                filter.dbgSearchString = SearchFilter.Instance.text;
            }

            filter.Essence = GlobalSingleton<ClientController>.Instance.Essence;

            return filter;
        }

        #region Events
        /// <summary>
        /// Records this toggle as the last click before refreshing. A click on a group toggle right
        /// after it is therefore not taken as a double click.
        /// </summary>
        private void onSingleToggle(Toggle toggle, Action action)
        {
            if (ignoreToggle > 0)
            {
                return;
            }

            this.lastClick = Time.time;
            this.lastClickedToggle = toggle;

            // refresh gallery
            if (action != null)
                action();
        }

        /// <summary>
        /// Search edits only refresh the preview; they do not touch the double-click tracking.
        /// </summary>
        private void onSearchFieldValueChanged(Action action)
        {
            if (ignoreToggle > 0)
            {
                return;
            }

            if (action != null)
                action();
        }

        /// <summary>
        /// Applies group rules after a member changes. Two clicks on the same toggle within
        /// DoublePressTimeSensitivity solo it: it turns on and all others turn off. Otherwise,
        /// turning a toggle off while all others are on solos it. For example, with all six mana
        /// toggles on, clicking Red leaves only Red on. Turning off the last toggle that is on
        /// turns the whole group back on, so a group never ends up empty. The preview runs once
        /// after the rules are applied.
        /// </summary>
        private void onGroupToggle(Toggle toggle, Action action, params Toggle[] toggleList)
        {
            if (ignoreToggle > 0)
            {
                return;
            }

            // user double-clicked a toggle
            // clear all other toggles in the group
            if (this.lastClickedToggle == toggle && Time.time - this.lastClick < InputNormalizer.DoublePressTimeSensitivity)
            {
                // setAll raises ignoreToggle, so these isOn changes do not re-enter this handler
                // for each sibling.
                setAll(toggle, true, toggleList, false);
            }
            else
            {
                lastClick = Time.time;
                this.lastClickedToggle = toggle;

                // turn all others off if toggle is turned on and all are on
                if (!toggle.isOn && isAllOn(toggle, toggleList, true))
                {
                    setAll(toggle, true, toggleList, false);
                }
                else if (!toggle.isOn && isAllOn(toggle, toggleList, false))
                {
                    // all turned off?
                    // turn all on
                    setAll(toggle, true, toggleList, true);
                }
            }

            // refresh gallery after part of group went on or off
            // for instance, 'ALL Creatures' is off and now you turn 'show All' on
            if (action != null)
                action();
        }

        // checks to see if all toggles in list have same state as previousState
        private bool isAllOn(Toggle toggle, Toggle[] toggleList, bool state)
        {
            for (int i = 0; i < toggleList.Length; i++)
            {
                if (toggleList[i] != null && toggleList[i] != toggle)
                {
                    if (toggleList[i].isOn != state)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        // sets state by turning it on and others by off
        private void setAll(Toggle toggle, bool toggleState, Toggle[] toggleList, bool otherState)
        {
            // A null toggle is allowed: onClickReset passes null so every member gets otherState.
            // The counter is raised so the changes do not trigger handlers, and lowered in finally
            // even if a setter throws.
            try 
            {
                ignoreToggle++;

                if (toggle != null)
                {
                    toggle.isOn = toggleState;
                }
                for (int i = 0; i < toggleList.Length; i++)
                {
                    if (toggleList[i] != null && toggleList[i] != toggle)
                    {
                        toggleList[i].isOn = otherState;
                    }
                }
            }
            finally
            {
                ignoreToggle--;
            }
        }
        #endregion // Event Handlers

        #region Unity Events
        /// <summary>
        /// The modal state is set from a coroutine rather than directly, because it must wait for
        /// the singletons it depends on.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();

            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref DeferredInitializeCoroutine, DeferredInitialize());
        }

        /// <summary>
        /// Checks once per frame until both ClientController and DeckEditorUi exist, then sets the
        /// DeckEditorFilters modal state; OnDisable clears it.
        /// </summary>
        IEnumerator DeferredInitialize()
        {
            while (!GlobalSingleton<ClientController>.IsInstantiated || !SceneSingleton<DeckEditorUi>.IsInstantiated)
            {
                yield return null;
            }

            ModalStates.Instance.Set(ModalState.DeckEditorFilters, null, null);
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            ModalStates.Instance.Clear(ModalState.DeckEditorFilters, null);
        }
        #endregion // Unity Events

        #region Button Events
        /// <summary>
        /// Turns every group fully on and unowned, draft and crafting off (only where visible), and
        /// clears the search text. All of this runs under ignoreToggle, including the search-field
        /// change event, so only the single previewFilters call at the end runs. Filters is not
        /// touched until Apply.
        /// </summary>
        private void onClickReset()
        {
            try
            {
                ignoreToggle++;

                setAll(null, false, new Toggle[] { filterMana0, filterMana1, filterMana2, filterMana3, filterMana4, filterMana5 }, true);
                setAll(null, false, new Toggle[] { filterCost1, filterCost2, filterCost3, filterCost4, filterCost5, filterCost6Plus }, true);
                setAll(null, false, new Toggle[] { filterCreatures, filterSpells, filterLaneEnchantments, filterArtifacts }, true);
                setAll(null, false, new Toggle[] { filterCommons, filterUncommons, filterRares, filterEpics }, true);

                if (XDebug.Verify(this.filterUnowned != null) && this.filterUnowned.gameObject.activeSelf)
                {
                    this.filterUnowned.isOn = false;
                }

                if (XDebug.Verify(this.filterDraft != null) && this.filterDraft.gameObject.activeSelf)
                {
                    this.filterDraft.isOn = false;
                }

                if (XDebug.Verify(this.filterCrafting != null) && this.filterCrafting.gameObject.activeSelf)
                {
                    this.filterCrafting.isOn = false;
                }

                if (XDebug.Verify(this.SearchFilter != null))
                {
                    this.SearchFilter.Instance.text = "";
                }
            }
            finally
            {
                ignoreToggle--;
            }

            previewFilters();
        }

        /// <summary>
        /// Copies the panel state into Filters and closes the panel. With no Filters it only hides.
        /// Filters.IgnoreToggle is raised during the copy. The finally block lowers it, calls
        /// Filters.Apply once and hides, so all three happen even if a copy throws.
        /// </summary>
        private void onClickApply()
        {
            if (!XDebug.Verify(this.Filters != null))
            {
                Hide(false);
                return;
            }

            try 
            { 
                this.Filters.IgnoreToggle++;
                
                applyToggle(this.filterUnowned, this.Filters.filterUnownedCards);
                applyToggle(this.filterDraft, this.Filters.filterZero);

                applyToggle(this.filterMana0, this.Filters.GemButtons[0]);
                applyToggle(this.filterMana1, this.Filters.GemButtons[1]);
                applyToggle(this.filterMana2, this.Filters.GemButtons[2]);
                applyToggle(this.filterMana3, this.Filters.GemButtons[3]);
                applyToggle(this.filterMana4, this.Filters.GemButtons[4]);
                applyToggle(this.filterMana5, this.Filters.GemButtons[5]);

                applyToggle(this.filterCost1, this.Filters.CostButtons[0]);
                applyToggle(this.filterCost2, this.Filters.CostButtons[1]);
                applyToggle(this.filterCost3, this.Filters.CostButtons[2]);
                applyToggle(this.filterCost4, this.Filters.CostButtons[3]);
                applyToggle(this.filterCost5, this.Filters.CostButtons[4]);
                applyToggle(this.filterCost6Plus, this.Filters.CostButtons[5]);

                applyToggle(this.filterCreatures, this.Filters.TypeButtons[0]);
                applyToggle(this.filterSpells, this.Filters.TypeButtons[1]);
                applyToggle(this.filterLaneEnchantments, this.Filters.TypeButtons[2]);
                applyToggle(this.filterArtifacts, this.Filters.TypeButtons[3]);

                applyToggle(this.filterCommons, this.Filters.RarityButtons[0]);
                applyToggle(this.filterUncommons, this.Filters.RarityButtons[1]);
                applyToggle(this.filterRares, this.Filters.RarityButtons[2]);
                applyToggle(this.filterEpics, this.Filters.RarityButtons[3]);

                applyToggle(this.filterCrafting, Filters.filterCrafting);
                
                if (XDebug.Verify(this.SearchFilter != null && this.Filters.SearchFilter != null))
                {
                    this.Filters.SearchFilter.Instance.text = this.SearchFilter.Instance.text;
                }
            }
            finally
            {
                Filters.IgnoreToggle--;

                Filters.Apply();

                Hide(false);
            }
        }

        // Apply a filter state if applicable.
        private void applyToggle(Toggle source, Toggle dest)
        {
            if (XDebug.Verify(source != null && dest != null) && source.gameObject.activeSelf && dest.gameObject.activeSelf)
            {
                dest.isOn = source.isOn;
            }
        }

        /// <summary>
        /// Hides without copying, so the panel's edits are discarded and the next Show re-reads
        /// Filters.
        /// </summary>
        private void onClickCancel()
        {
            Hide(false);
        }
        #endregion //Button Events

        #region Filtering
        /// <summary>
        /// Cancels any running pass, then starts one with a fresh token. The worker's callback
        /// checks its own token, so a pass cancelled before it finishes stores nothing. Otherwise
        /// it stores the result in FilterResults and queues applyCachedFilterResults on the main
        /// thread, where the UI may be touched.
        /// </summary>
        void applyFilterAsyncCancellingPrevious(Func<GUID, EditorCardInfo> func, FilterInfo filter,
            Action<CardFilterResult> callback = null)
        {
            cancelAsyncFilter();

            applyFilterCancel = new CancellationTokenSource();
            CancellationToken cancel = applyFilterCancel.Token;

            FilterAsync(func, filter,
                (CardFilterResult infos) =>
                {
                    if (!cancel.IsCancellationRequested)
                    {
                        FilterResults = infos;
                        GlobalSingleton<MainThreadDispatcher>.Instance.Dispatch(
                        () =>
                        {
                            this.applyCachedFilterResults(callback);
                        });
                    }
                }, cancel);
        }

        /// <summary>
        /// Takes the stored result and clears it in one atomic swap. If two completions queue
        /// before either dispatch runs, the first dispatch delivers the newer result and the second
        /// finds null and does nothing.
        /// </summary>
        void applyCachedFilterResults(Action<CardFilterResult> callback)
        {
            CardFilterResult results = Interlocked.Exchange(ref this.FilterResults, null);
            if (results != null && callback != null)
            {
                callback(results);
            }
        }

        /// <summary>
        /// Cancel only signals the token; the worker notices it after each card in DoFilter.
        /// </summary>
        protected void cancelAsyncFilter()
        {
            if (applyFilterCancel != null)
            {
                applyFilterCancel.Cancel();
            }
        }
        /// <summary>
        /// Runs the filter on the thread pool, falling back to a dedicated thread if
        /// QueueUserWorkItem returns false.
        /// </summary>
        void FilterAsync(Func<GUID, EditorCardInfo> func, FilterInfo filter, Action<CardFilterResult> callback,
            CancellationToken cancel)
        {
            FilterParams arguments = new FilterParams { GetEditorCardInfo = func, Filter = filter, Callback = callback, CancellationToken = cancel };
            if (!ThreadPool.QueueUserWorkItem(new WaitCallback(this.DoFilterAsyncWorker), arguments))
            {
                new Thread(DoFilterAsyncWorker).Start(arguments);
            }
        }

        /// <summary>
        /// Catches any exception so a failed filter pass does not escape the worker thread. The
        /// error is reported through MainThreadDispatcher when one exists, otherwise on this
        /// thread. The callback is then never called, so the count label keeps its previous value.
        /// </summary>
        void DoFilterAsyncWorker(System.Object untypedFilterParams)
        {
            try
            {
                FilterParams fp = untypedFilterParams as FilterParams;
                if (XDebug.Verify(fp != null))
                {
                    DoFilter(fp.GetEditorCardInfo, fp.Filter, fp.Callback, fp.CancellationToken);
                }
            }
            catch (Exception e)
            {
                MainThreadDispatcher mtd = GlobalSingleton<MainThreadDispatcher>.Instance;
                if (mtd != null)
                {
                    mtd.Dispatch(() =>
                    {
                        XDebug.Verify(false, "Uncaught exception while filtering editor cards: {0}", e);
                    });
                }
                else
                {
                    XDebug.Verify(false, "Uncaught exception while filtering editor cards: {0}", e);
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread and calls func, which is getEditorCardInfo, for each card in
        /// the full list. CardFilters.ApplyFilter accumulates each card's outcome into a single
        /// CardFilterResult. The token is checked after each card, so a cancelled pass stops early
        /// with a partial result.
        /// </summary>
        void DoFilter(Func<GUID, EditorCardInfo> func, FilterInfo filter, Action<CardFilterResult> callback,
            CancellationToken cancel)
        {
            CardFilterResult result = new CardFilterResult();
            foreach (GUID cardguid in CardScrollUi.fullCardList)
            {
                EditorCardInfo cardinfo = func(cardguid);
                if (cardinfo != null)
                {
                    CardFilters.ApplyFilter(cardinfo, filter, result);
                }
                if (cancel.IsCancellationRequested)
                {
                    break;
                }
            }
            // send the result even if the operation was canceled
            // it should be ignored by the receiver
            if (callback != null)
                callback(result);
        }
        #endregion // Filtering
    }
}
