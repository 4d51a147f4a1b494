/*
 * Runs a single shared community panel with up to four tabs: following, followers, blocked and
 * guild. Each tab pairs a toggle, a panel and a scroll view. Show creates or reuses the instance,
 * and initialize registers the tabs in a fixed order and wires the find-player buttons. On the
 * next frame the scroll views are hooked up and the first tab is selected, while setup applies a
 * requested tab. A tab refresh pulls filtered, sorted rows from the client social service into a
 * reused list, sizes the scroll content, and lays out only the visible rows from a pool of
 * entries. Clicking a player opens a context menu built from the relation checks below.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// MonoBehaviour for the Ccg version of the community panel. Manages interactions with community panel and ModalState.
    /// </summary>
    //CCG Specific
    public class CommunityPanel : XPanel
    {
        /// <summary>
        /// Raised by Hide just before the fade-out starts, and only when the panel counted as
        /// active.
        /// </summary>
        public event EventHandler Closing;

        /// <summary>
        /// Raised once the fade toggle reports its lerp complete in the off state after a Hide.
        /// </summary>
        public event EventHandler Closed;

        // these are both used as fields.
        public float EntrySpacing = 34f;
        /// <summary>
        /// Drives the show and hide fade. Its IsOn value also decides IsActive while the game
        /// object is active.
        /// </summary>
        public LerpToggleBase CanvasGroupLerpToggle;

        [Header("Main")]
        public RectTransform TabContainer;
        public XToggle FollowingButton;
        public XToggle FollowersButton;
        public XToggle BlockingButton;
        public XToggle GuildButton;

        [Header("Panels")]
        public XPanel FollowingPanel;
        public XPanel FollowersPanel;
        public XPanel BlockingPanel;
        public XPanel GuildPanel;

        [Header("Scroll Rects")]
        public ScrollRect FollowingScroll;
        public ScrollRect FollowersScroll;
        public ScrollRect BlockingScroll;
        public ScrollRect GuildScroll;

        [Header("Filter Controls")]
        //"ProxyInputField" as a field
        public ProxyInputField FollowingFilterInputField;
        //"ProxyInputField" as a field
        public ProxyInputField FollowersFilterInputField;
        //"ProxyInputField" as a field
        public ProxyInputField BlockingFilterInputField;
        public ProxyButton FollowingFindPlayerButton;
        public ProxyButton BlockingFindPlayerButton;

        [Header("Prefabs")]
        public FindPlayerDialog FindPlayerDialogPrefab;
        public CommunityFriendEntry FriendEntryPrefab;
        public CommunityRelationEntry RelationEntryPrefab;

        [Header("Sprites")]
        public Sprite FavoriteOff;
        public Sprite FavoriteOn;

        [Header("Other")]
        public SocialContextMenu ContextMenu;

        /// <summary>
        /// Pending normalized vertical scroll applied by the next successful updateData, after
        /// which it becomes -1 so later refreshes keep the user's position. It starts at 1, which
        /// is the top of a ScrollRect.
        /// </summary>
        private float currentScroll = 1f;
        /// <summary>
        /// Order is the order of addTab calls in initialize. That index is what tabIndex returns
        /// and what CommunityPanelParams.Tab selects, so reordering the calls changes saved tab
        /// indices.
        /// </summary>
        private List<TabData> tabs = new List<TabData>();
        /// <summary>
        /// Panel of the selected tab. updateData and onScroll do nothing for any other panel.
        /// </summary>
        private XPanel currentTab;
        private UnityEngine.UI.ToggleGroup tabsToggleGroup;
        /// <summary>
        /// Coroutine handle passed by reference to SafeDoNextFrame for the one-frame-delayed scroll
        /// setup.
        /// </summary>
        private Coroutine delayedInitialize;

        /// <summary>
        /// Requested state from Show. setup reads its tab index and then clears it so it is applied
        /// only once.
        /// </summary>
        private CommunityPanelParams panelParams;

        /// <summary>
        /// Find-player dialogs are created on first use and reused on later clicks.
        /// </summary>
        private FindPlayerDialog findPlayerDialogFollow;
        private FindPlayerDialog findPlayerDialogBlock;

        #region Friend Lists

        /// <summary>
        /// Each data list is refilled in place by its get method on every refresh. Each entries
        /// list is a pool of row objects created under the scroll content and reused across
        /// refreshes and scrolls.
        /// </summary>
        private List<ClientSocialFriend> followingData = new List<ClientSocialFriend>();
        private List<CommunityFriendEntry> followingEntries = new List<CommunityFriendEntry>();
        private List<ClientSocialFriend> followersData = new List<ClientSocialFriend>();
        private List<CommunityRelationEntry> followersEntries = new List<CommunityRelationEntry>();
        private List<ClientSocialRelation> blockingData = new List<ClientSocialRelation>();
        private List<CommunityRelationEntry> blockingEntries = new List<CommunityRelationEntry>();
        #endregion

        #region Static - Instance

        /// <summary>
        /// Set by Show. IsInstantiated is just a null check on it.
        /// </summary>
        public static CommunityPanel Instance;

        public static bool IsInstantiated
        {
            get
            {
                return Instance != null;
            }
        }
        #endregion

        /// <summary>
        /// Binds one tab's toggle, panel and scroll view to its show and refresh callbacks. setTab
        /// and getTabData find it by panel.
        /// </summary>
        private class TabData
        {
            public XToggle Button;
            public XPanel Panel;
            public ScrollRect Scroll;
            public Action OnShow;
            public Action UpdateData;
        }

        /// <summary>
        /// The local currentScroll shadows the field and reads the live scroll position of the
        /// selected tab, or 0 when none is found. The tab index falls back to 0 when no tab
        /// matches.
        /// </summary>
        public CommunityPanelParams GetPanelParams()
        {
            float currentScroll = 0.0f;
            TabData data = getTabData(currentTab);
            if (data != null && data.Scroll != null)
            {
                currentScroll = data.Scroll.verticalNormalizedPosition;
            }
            return new CommunityPanelParams(tabIndex, currentScroll);
        }

        /// <summary>
        /// Lower-cased filter text per list, or empty, via getFilterText.
        /// </summary>
        private string FollowingFilterText
        {
            get { return getFilterText(FollowingFilterInputField); }
        }
        private string FollowersFilterText
        {
            get { return getFilterText(FollowersFilterInputField); }
        }
        private string BlockingFilterText
        {
            get { return getFilterText(BlockingFilterInputField); }
        }

        /// <summary>
        /// Any edit in a filter field refreshes that field's list. The refresh only does work while
        /// that list's tab is the selected one.
        /// </summary>
        protected override void Awake()
        {
            ProxyInputField.VerifySetValueChangedHandler(FollowingFilterInputField,
                (filterText) =>
                {
                    updateFollowingData();
                });
            ProxyInputField.VerifySetValueChangedHandler(FollowersFilterInputField,
                (filterText) =>
                {
                    updateFollowersData();
                });
            ProxyInputField.VerifySetValueChangedHandler(BlockingFilterInputField,
                (filterText) =>
                {
                    updateBlockingData();
                });

            // addTab uses this group to make the tab toggles mutually exclusive. It is looked up
            // from TabContainer and its parents.
            if (XDebug.Verify(TabContainer != null))
            {
                tabsToggleGroup = TabContainer.GetComponentInParent<ToggleGroup>();
            }
        }

        /// <summary>
        /// Reuses the existing instance or instantiates the prefab under parent. Returns null only
        /// when a new instance is needed and the prefab is missing.
        /// </summary>
        public static CommunityPanel Show(CommunityPanel prefab, Transform parent, CommunityPanelParams panelParams)
        {
            if (!Instance.ExistsInScene())
            {
                if (!XDebug.Verify(prefab != null))
                {
                    return null;
                }

                Instance = UnityEngine.Object.Instantiate(prefab, parent, false);
                Instance.panelParams = panelParams;
                Instance.SetActive(true);
                // Registers tabs and buttons and schedules scroll setup for the next frame. The
                // requested tab is applied later, by Start calling setup.
                Instance.initialize();

                if (XDebug.Verify(Instance.CanvasGroupLerpToggle != null))
                {
                    Instance.CanvasGroupLerpToggle.IsOn = true;
                }
            }
            else
            {
                // An instance already exists, so its tabs are registered. setup can apply the new
                // tab at once, and the fade is turned back on.
                Instance.panelParams = panelParams;
                Instance.SetActive(true);
                Instance.setup();
                Instance.CanvasGroupLerpToggle.IsOn = true;
            }

            return Instance;
        }

        /// <summary>
        /// For a freshly instantiated panel this runs after Show has stored panelParams, so the
        /// requested tab is applied here.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            setup();
        }

        /// <summary>
        /// Always releases the find-player modal state held by this panel. Calling it while already
        /// hidden or fading out only finishes the fade when immediate is set.
        /// </summary>
        public override void Hide(bool immediate = false)
        {
            ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);
            // IsActive turns false as soon as the fade toggle is off, so a second Hide during a
            // fade-out lands here instead of raising Closing again.
            if (!IsActive())
            {
                if (immediate)
                {
                    if (!CanvasGroupLerpToggle.IsLerpComplete)
                    {
                        CanvasGroupLerpToggle.SnapTo(0.0f);
                    }
                }

                return;
            }

            if (Closing != null)
            {
                Closing(this, EventArgs.Empty);
            }
            if (!immediate)
            {
                CanvasGroupLerpToggle.IsOn = false;
            }
            else
            {
                CanvasGroupLerpToggle.SnapTo(0.0f);
            }

            // The handler removes itself on its first off-state completion, so each Hide raises
            // Closed at most once. An on-state completion leaves it registered.
            EventHandler<LerpCompleteArgs> closedHandler = null;
            closedHandler = (sender, args) =>
            {
                if (!args.IsOn)
                {
                    CanvasGroupLerpToggle.OnLerpComplete -= closedHandler;
                    closedHandler = null;

                    if (Closed != null)
                    {
                        Closed(this, EventArgs.Empty);
                    }
                }
            };
            CanvasGroupLerpToggle.AddOnCompleteHandlerAndCallIfComplete(closedHandler);
        }

        #region Events

        /// <summary>
        /// These handlers run from showTab right after the tab's panel is shown. Each fills its
        /// list through the shared generic path.
        /// </summary>
        private void onShowFollowingPanel()
        {
            onShowPanel(FollowingPanel, FollowingScroll, true, FriendEntryPrefab, followingData, followingEntries, getFollowingData, setFriendEntry);
        }

        private void onShowFollowersPanel()
        {
            onShowPanel(FollowersPanel, FollowersScroll, false, RelationEntryPrefab, followersData, followersEntries, getFollowersData, setRelationEntry);
        }

        private void onShowBlockingPanel()
        {
            onShowPanel(BlockingPanel, BlockingScroll, false, RelationEntryPrefab, blockingData, blockingEntries, getBlockingData, setRelationEntry);
        }

        /// <summary>
        /// The guild tab has no list, so its show and refresh handlers do nothing.
        /// </summary>
        private void onShowGuildPanel()
        {

        }

        /// <summary>
        /// T is the row component, U the row data. data and entriesCache are the tab's own lists,
        /// getData refills data, and setData binds one row.
        /// </summary>
        private void onShowPanel<T, U>(XPanel panel, ScrollRect scrollRect, bool canFav, T entryPrefab, List<U> data, List<T> entriesCache, Action<List<U>> getData, Action<T, U, int, bool> setData) where T : MonoBehaviour
        {
            updateData(panel, scrollRect, canFav, entryPrefab, data, entriesCache, getData, setData);
        }

        /// <summary>
        /// Refreshes one tab's list. It refills data, resizes the scroll content, applies any
        /// pending scroll, then lays out the visible rows.
        /// </summary>
        private void updateData<T, U>(XPanel panel, ScrollRect scrollRect, bool canFav, T entryPrefab, List<U> data, List<T> entriesCache, Action<List<U>> getData, Action<T, U, int, bool> setData) where T : MonoBehaviour
        {
            if (!XDebug.Verify(panel != null && scrollRect != null && entryPrefab != null && data != null && entriesCache != null && setData != null))
            {
                return;
            }

            // A viewport with no height yet, for instance before layout has run, returns here
            // before currentScroll is consumed, so the pending position survives for a later
            // refresh.
            if (scrollRect.viewport.rect.height <= 0.0f)
            {
                return;
            }

            // Only the selected tab is filled. Hidden tabs are refilled when setTab shows them.
            if (currentTab != panel)
            {
                return;
            }

            getData(data);

            // For example, 25 rows at 34 units give content 850 units tall. That height is what
            // lets the ScrollRect scroll far enough to reach the last row.
            scrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, data.Count * EntrySpacing);
            // Applied only once. After this, refreshes from filter edits or UpdateData keep the
            // user's current scroll.
            if (currentScroll >= 0.0f)
            {
                scrollRect.verticalNormalizedPosition = currentScroll;
                currentScroll = -1.0f;
            }

            // The scroll value argument is not needed, because onScroll reads the content position
            // itself.
            onScroll(panel, scrollRect, entryPrefab, data, entriesCache, setData, canFav, Vector2.zero);
        }

        /// <summary>
        /// Refresh entry points used by the filter handlers and, through TabData.UpdateData, by the
        /// public UpdateData.
        /// </summary>
        private void updateFollowingData()
        {
            onShowPanel(FollowingPanel, FollowingScroll, true, FriendEntryPrefab, followingData, followingEntries, getFollowingData, setFriendEntry);
        }

        private void updateFollowersData()
        {
            onShowPanel(FollowersPanel, FollowersScroll, false, RelationEntryPrefab, followersData, followersEntries, getFollowersData, setRelationEntry);
        }

        private void updateBlockingData()
        {
            onShowPanel(BlockingPanel, BlockingScroll, false, RelationEntryPrefab, blockingData, blockingEntries, getBlockingData, setRelationEntry);
        }

        private void updateGuildData()
        {
        }

        /// <summary>
        /// Refreshes whichever tab is selected. It is checked as an error when no tab matches
        /// currentTab.
        /// </summary>
        public void UpdateData()
        {
            TabData data = getTabData(currentTab);
            if (!XDebug.Verify(data != null))
            {
                return;
            }

            if (data.UpdateData != null)
            {
                data.UpdateData();
            }
        }

        /// <summary>
        /// Returns the field text lower-cased with the invariant culture. A missing field, null
        /// text or empty text gives an empty string, which the name filter receives as is.
        /// </summary>
        private string getFilterText(ProxyInputField proxyInputField)
        {
            if (XDebug.Verify(proxyInputField != null))
            {
                if (!string.IsNullOrEmpty(proxyInputField.Text))
                {
                    return proxyInputField.Text.ToLowerInvariant();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Fills data through the social service using the name filter and friend sort. Without a
        /// social service the list is emptied, so the tab shows no rows.
        /// </summary>
        private void getFollowingData(List<ClientSocialFriend> data)
        {
            if (ClientController.Instance.Social != null)
            {
                // The filter is read once into a local, so every name in this fill is compared
                // against the same text.
                string filter = FollowingFilterText;
                ClientController.Instance.Social.GetFollowingData(data, (name) =>
                {
                    return ClientSocial.DefaultNameFilter(name, filter);
                }, ClientSocial.DefaultSortFriend);
            }
            else
            {
                data.Clear();
            }
        }

        private void getFollowersData(List<ClientSocialFriend> data)
        {
            if (ClientController.Instance.Social != null)
            {
                string filter = FollowersFilterText;
                ClientController.Instance.Social.GetFollowersData(data, (name) =>
                {
                    return ClientSocial.DefaultNameFilter(name, filter);
                }, ClientSocial.DefaultSortFriend);
            }
            else
            {
                data.Clear();
            }
        }

        private void getBlockingData(List<ClientSocialRelation> data)
        {
            if (ClientController.Instance.Social != null)
            {
                string filter = BlockingFilterText;
                ClientController.Instance.Social.GetBlockingData(data, (name) =>
                {
                    return ClientSocial.DefaultNameFilter(name, filter);
                }, ClientSocial.DefaultSortRelation);
            }
            else
            {
                data.Clear();
            }
        }

        #endregion

        #region Scrolling

        /// <summary>
        /// Places only the rows near the viewport, reusing pooled entries before creating new ones
        /// and deactivating the rest. The same checks as updateData apply, so only the selected,
        /// laid-out tab is touched.
        /// </summary>
        private void onScroll<T, U>(XPanel panel, ScrollRect scrollRect, T entryPrefab, List<U> data, List<T> entriesCache, Action<T, U, int, bool> setData, bool canFav, Vector2 value) where T : MonoBehaviour
        {
            if (!XDebug.Verify(panel != null && scrollRect != null && entryPrefab != null && data != null && entriesCache != null && setData != null))
            {
                return;
            }

            if (scrollRect.viewport.rect.height <= 0.0f)
            {
                return;
            }

            if (currentTab != panel)
            {
                return;
            }

            int count = data.Count;
            float minY = scrollRect.content.anchoredPosition.y;
            float maxY = minY + scrollRect.viewport.rect.height;
            // One row above the view and two below are added as margin. With spacing 34, content y
            // 100 and viewport height 200: minY 100, maxY 300, minI = 2-1 = 1, maxI = 8+2 = 10,
            // clamped to count-1. With no rows maxI is -1, so nothing is bound and every pooled
            // entry is deactivated.
            int minI = Math.Max(0, ((int)(minY / EntrySpacing)) - 1);
            int maxI = Math.Min(count - 1, ((int)(maxY / EntrySpacing)) + 2);

            // First use existing instances
            int jj = 0;
            // The first jj pooled entries take rows minI onward. Entry order in the pool has no
            // fixed link to row index; each bind resets the position.
            for (int ii = minI; ii <= maxI && jj < entriesCache.Count; ii++)
            {
                T entry = entriesCache[jj];
                setData(entry, data[ii], ii, canFav);
                jj++;
            }

            // Then instantiate new instances if we need more
            for (int ii = minI + jj; ii <= maxI; ii++)
            {
                // New entries are created under the scroll content and kept in the pool, so the
                // pool grows to the largest visible range seen and never shrinks.
                T entry = UnityEngine.Object.Instantiate(entryPrefab, scrollRect.content);
                setData(entry, data[ii], ii, canFav);
                entriesCache.Add(entry);
                jj++;
            }

            // Finally disable any entries we don't need
            for (int ii = jj; ii < entriesCache.Count; ii++)
            {
                // Surplus entries are deactivated, not destroyed, and are reactivated by setData
                // when needed again.
                entriesCache[ii].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Registered as ScrollRect value-changed listeners in delayedInitializeScrollRect, so rows
        /// are rebound on every scroll movement.
        /// </summary>
        private void onFollowingScroll(Vector2 value)
        {
            onScroll(FollowingPanel, FollowingScroll, FriendEntryPrefab, followingData, followingEntries, setFriendEntry, true, value);
        }

        private void onFollowersScroll(Vector2 value)
        {
            onScroll(FollowersPanel, FollowersScroll, RelationEntryPrefab, followersData, followersEntries, setRelationEntry, false, value);
        }

        private void onBlockingScroll(Vector2 value)
        {
            onScroll(BlockingPanel, BlockingScroll, RelationEntryPrefab, blockingData, blockingEntries, setRelationEntry, false, value);
        }

        /// <summary>
        /// Activates the pooled entry, binds the row, and moves it to its slot. Row 3 at spacing 34
        /// sits at y = -102.
        /// </summary>
        private void setFriendEntry(CommunityFriendEntry entry, ClientSocialFriend data, int ii, bool showFav)
        {
            entry.gameObject.SetActive(true);
            entry.SetData(data, showFav);
            setAnchoredPosition(entry.transform, -ii * EntrySpacing);
        }

        private void setRelationEntry(CommunityRelationEntry entry, ClientSocialRelation data, int ii, bool showFav)
        {
            entry.gameObject.SetActive(true);
            entry.SetData(data);
            setAnchoredPosition(entry.transform, -ii * EntrySpacing);
        }

        /// <summary>
        /// Puts the entry at x 0 and the given y within the content, measured downward as negative
        /// y.
        /// </summary>
        private static void setAnchoredPosition(Transform transform, float y)
        {
            RectTransform rt = transform.GetComponent<RectTransform>();
            if (XDebug.Verify(rt != null))
            {
                rt.anchoredPosition = new Vector2(0.0f, y);
            }
        }

        #endregion

        #region Tabs

        /// <summary>
        /// Runs one frame after initialize. It hooks each scroll view and then selects the first
        /// registered tab immediately.
        /// </summary>
        private void delayedInitializeScrollRect()
        {
            delayedInitializeScrollRect(FollowingScroll, onFollowingScroll);
            delayedInitializeScrollRect(FollowersScroll, onFollowersScroll);
            delayedInitializeScrollRect(BlockingScroll, onBlockingScroll);

            if (XDebug.Verify(tabs.Count > 0))
            {
                TabData tab = tabs[0];
                if (tab != null)
                {
                    setTab(tab, true);
                }
            }
        }

        /// <summary>
        /// Existing listeners are removed before adding the handler, so running setup again does
        /// not bind rows twice per scroll.
        /// </summary>
        private void delayedInitializeScrollRect(ScrollRect scrollRect, UnityEngine.Events.UnityAction<Vector2> onScroll)
        {
            if (XDebug.Verify(scrollRect != null))
            {
                InputNormalizer.Normalize(scrollRect);
                scrollRect.onValueChanged.RemoveAllListeners();
                scrollRect.onValueChanged.AddListener(onScroll);
            }
        }

        /// <summary>
        /// Returns null when no registered tab uses the panel, for example when currentTab is still
        /// unset.
        /// </summary>
        private TabData getTabData(XPanel panel)
        {
            return tabs.Find((ii) => ii.Panel == panel);
        }

        /// <summary>
        /// Position of the selected tab in tabs, or 0 when none is selected.
        /// </summary>
        private int tabIndex
        {
            get
            {
                int index = tabs.FindIndex((ii) => ii.Panel == currentTab);
                if (index >= 0)
                {
                    return index;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Registers one tab: it localizes the label, stores the callbacks and makes the toggle
        /// select the tab when turned on. It starts the panel hidden and adds the toggle to the
        /// shared group. Missing buttons or panels are skipped, which shifts the indices of later
        /// tabs.
        /// </summary>
        private void addTab(string label, XToggle button, XPanel panel, ScrollRect scroll, Action onShow = null, Action updateData = null)
        {
            if (XDebug.Verify(button != null && panel != null))
            {
                TextMeshProUGUI text = button.gameObject.GetComponentInChildrenCreateProxies<TextMeshProUGUI>();
                if (XDebug.Verify(text != null))
                {
                    text.text = Localization.Get(label);
                }

                TabData tabData = new TabData();
                tabData.Button = button;
                tabData.Panel = panel;
                tabData.Scroll = scroll;
                tabData.OnShow = onShow;
                tabData.UpdateData = updateData;
                tabs.Add(tabData);

                // Turning a toggle off does nothing. The tab that gets switched on drives setTab,
                // which hides the others.
                button.onValueChanged.AddListener((value) =>
                {
                    if (value)
                    {
                        setTab(tabData, false);
                    }
                });

                // Every panel starts hidden, so showTab's not-active check lets the first
                // selection show it and run OnShow.
                panel.Hide(true);

                if (XDebug.Verify(tabsToggleGroup != null))
                {
                    Toggle toggle = button.GetComponent<Toggle>();
                    if (XDebug.Verify(toggle != null))
                    {
                        toggle.group = tabsToggleGroup;
                    }
                }

                //make the first added button active
                button.isOn = (tabs.Count == 1);
            }
        }

        /// <summary>
        /// A tab whose panel is already showing is left as is, so OnShow and its refresh do not run
        /// again.
        /// </summary>
        private void showTab(TabData tabData, bool immediate)
        {
            if (tabData.Panel && !tabData.Panel.IsActive())
            {
                tabData.Panel.Show(immediate);

                if (tabData.OnShow != null)
                {
                    tabData.OnShow();
                }
            }
        }

        private void hideTab(TabData tabData, bool immediate)
        {
            if (tabData.Panel.IsActive())
            {
                tabData.Panel.Hide(immediate);
            }
        }

        /// <summary>
        /// currentTab is set before showTab, so the refresh triggered by OnShow passes the
        /// selected-panel check in updateData.
        /// </summary>
        private void setTab(TabData tab, bool immediate)
        {
            foreach (TabData tabData in tabs)
            {
                if (tabData == tab)
                {
                    currentTab = tabData.Panel;
                    showTab(tabData, immediate);
                }
                else
                {
                    hideTab(tabData, immediate);
                }
            }
        }

        #endregion

        #region Util

        public bool IsMob(DBID accountId)
        {
            return accountId.IsMob;
        }

        /// <summary>
        /// Excludes the local account, mob accounts, and any case without a social service. The Can
        /// checks below rely on this order so Social is non-null before they use it.
        /// </summary>
        public bool CanSocialize(DBID accountId)
        {
            return (accountId != ClientController.Instance.AccountId
                 && !IsMob(accountId)
                 && ClientController.Instance.Social != null);
        }

        public bool CanBlock(DBID accountId)
        {
            return (CanSocialize(accountId) && !ClientController.Instance.Social.IsBlocking(accountId));
        }
        public bool CanUnblock(DBID accountId)
        {
            return (CanSocialize(accountId) && ClientController.Instance.Social.IsBlocking(accountId));
        }
        /// <summary>
        /// Requires that the account is neither blocked nor already followed.
        /// </summary>
        public bool CanFollow(DBID accountId)
        {
            return (CanSocialize(accountId) && !ClientController.Instance.Social.IsBlocking(accountId) && !ClientController.Instance.Social.IsFollowing(accountId));
        }
        public bool CanUnfollow(DBID accountId)
        {
            return (CanSocialize(accountId) && ClientController.Instance.Social.IsFollowing(accountId));
        }
        /// <summary>
        /// Builds the context menu items for a clicked player and shows the menu at the centre of
        /// the clicked element. The profile item is always first; the others appear only when their
        /// checks pass.
        /// </summary>
        public void OnClickPlayer(DBID accountId, RectTransform clickedTransform, PointerEventData data)
        {
            if(!XDebug.Verify(accountId != DBID.Invalid && clickedTransform != null && ContextMenu != null))
            {
                return;
            }

            bool canViewPlayerProfiles = true;
            
            bool canSocialize = CanSocialize(accountId);

            bool canWatch = canSocialize && ClientSocialManager.Instance.CanWatch(accountId);
            
            bool canAcceptChallenge = canSocialize && ClientSocialManager.Instance.CanAcceptChallenge(accountId);
            bool canDeclineChallenge = canSocialize && ClientSocialManager.Instance.CanDeclineChallenge(accountId);
            // Offering a new challenge is suppressed while a challenge from this player can be
            // accepted or declined.
            bool canChallenge = canSocialize && !canAcceptChallenge && !canDeclineChallenge && ClientSocialManager.Instance.CanChallenge(accountId);
            bool canCancelChallenge = canSocialize && ClientSocialManager.Instance.CanCancelChallenge(accountId);
            
            bool canBlock = CanBlock(accountId);
            bool canUnblock = CanUnblock(accountId);

            bool canFollow = CanFollow(accountId);
            bool canUnfollow = CanUnfollow(accountId);


            // Each item is a localization key, the action run with the account id, and whether the
            // item is enabled.
            List<STuple<string, Action<DBID>, bool>> items = new List<STuple<string, Action<DBID>, bool>>();

            items.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_Profile", onClickContextProfile, canViewPlayerProfiles));

            if (canWatch)
            {
                items.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_Watch", onClickContextWatch, true));
            }
            if (canAcceptChallenge)
            {
                MatchType matchType; bool isFriendlyChallenge; bool isPrivateMatch;
                // The label reads invite or challenge depending on the friendly flag. The item is
                // dropped when the challenge info cannot be found.
                if (XDebug.Verify(ClientSocialManager.Instance.TryGetChallengeInfo(accountId, out matchType, out isFriendlyChallenge, out isPrivateMatch)))
                {
                    items.Add(new STuple<string, Action<DBID>, bool>(isFriendlyChallenge ? "ContextMenu_AcceptInvite" : "ContextMenu_AcceptChallenge", onClickAcceptChallenge, true));
                }
            }
            if (canDeclineChallenge)
            {
                MatchType matchType; bool isFriendlyChallenge; bool isPrivateMatch;
                if (XDebug.Verify(ClientSocialManager.Instance.TryGetChallengeInfo(accountId, out matchType, out isFriendlyChallenge, out isPrivateMatch)))
                {
                    items.Add(new STuple<string, Action<DBID>, bool>(isFriendlyChallenge ? "ContextMenu_DeclineInvite" : "ContextMenu_DeclineChallenge", onClickDeclineChallenge, true));
                }
            }
            // Cancel is offered only when a new challenge is not, because of the else branch.
            if (canChallenge)
            {
                items.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_Challenge", (acctid) =>
                {
                    ClientSocialManager.Instance.ConfirmChallenge(acctid, (act) => onClickContextSocialAction(acctid, act)); }, true));
            }
            else if (canCancelChallenge)
            {
                items.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_CancelChallenge", onClickCancelChallenge, true));
            }
            if (canFollow)
            {
                items.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_Follow", (acctid) => onClickContextSocialAction(acctid, SocialAction.Follow), true));
            }
            if (canUnfollow)
            {
                items.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_Unfollow", (acctid) => onClickContextSocialAction(acctid, SocialAction.Unfollow), true));
            }
            if (canBlock)
            {
                // Blocking goes through a confirmation first. The block action runs only from its
                // callback.
                items.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_Block", (acctid) => 
                {
                    ClientSocialManager.Instance.ConfirmBlock(acctid, () => onClickContextSocialAction(acctid, SocialAction.Block));
                }, true));
            }
            if (canUnblock)
            {
                items.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_Unblock", (acctid) => onClickContextSocialAction(acctid, SocialAction.Unblock), true));
            }

            // The clicked element's rect centre is converted from local to world space for the
            // menu position.
            ContextMenu.Show(clickedTransform.TransformPoint(clickedTransform.rect.center), 
                            accountId, 
                            items);
        }

        /// <summary>
        /// Saves the current tab and scroll under the community panel's stack entry before opening
        /// the profile panel, so the values stored there match what GetPanelParams would return.
        /// </summary>
        private void onClickContextProfile(DBID accountId)
        {
            if (!ClientSocialManager.IsInstantiated)
            {
                return;
            }

            PlayerEntryContext ctx = ClientSocialManager.Instance.GetPlayerEntryContext(accountId);
            if (!XDebug.Verify(ctx != null))
            {
                return;
            }
            //collect community panel state

            int tabIndex = this.tabIndex;
            float currentScroll = tabs[tabIndex].Scroll != null ? tabs[tabIndex].Scroll.verticalNormalizedPosition : 0.0f;

            ClientController.Instance.PanelStack.SetValue(EPanel.Community, new CommunityPanelParams(tabIndex, currentScroll));
            MainMenu2.Instance.ShowPanel(EPanel.PlayerProfileDetails, false, new ShowPlayerProfileParams(ctx, "MatchHistoryPanel", true));
        }

        private void onClickContextWatch(DBID dbid)
        {
            ClientSocialManager.Instance.WatchMatch(dbid);
        }
        private void onClickAcceptChallenge(DBID dbid)
        {
            ClientSocialManager.Instance.AcceptChallenge(dbid);
        }
        private void onClickDeclineChallenge(DBID dbid)
        {
            ClientSocialManager.Instance.DeclineChallenge(dbid);
        }
        /// <summary>
        /// Checks that the client is online, has a current challenge and that the challenge
        /// involves this account before sending the cancel.
        /// </summary>
        private void onClickCancelChallenge(DBID accountId)
        {
            if (!XDebug.Verify(!ClientController.Instance.IsStandAlone))
            {
                return;
            }

            ClientSocial social = ClientController.Instance.Social;
            if (!XDebug.Verify(social.CurrentChallenge != null))
            {
                return;
            }

            if (!XDebug.Verify(social.CurrentChallenge.ContainsOther(accountId)))
            {
                return;
            }

            //lookup the account, using the same methods as ClientSocialManager.Lookup
            string name; GUID ddid; long RIV;
            ClientSocialManager.Instance.Lookup(accountId, out name, out ddid, out RIV);

            //copy the challenge dbid, and we'll pass it back to the server
            DBID dbid = social.CurrentChallenge.MatchGroupId;
            
            // The challenge's match group id is sent with the cancel action. Match type is None.
            ClientSocialManager.Instance.PerformSocialAction(SocialAction.CancelChallenge, name, accountId, ddid, DateTime.UtcNow, MatchType.None, dbid);
        }
        /// <summary>
        /// Resolves the account's name and the ddid value through the social manager's lookup, then
        /// sends the action stamped with the current UTC time. It does nothing in standalone mode.
        /// </summary>
        private void onClickContextSocialAction(DBID accountId, SocialAction action)
        {
            if (!XDebug.Verify(!ClientController.Instance.IsStandAlone))
            {
                return;
            }
            
            //lookup the account, using the same methods as ClientSocialManager.Lookup
            string name; GUID ddid; long RIV;
            ClientSocialManager.Instance.Lookup(accountId, out name, out ddid, out RIV);
            ClientSocialManager.Instance.PerformSocialAction(action, name, accountId, ddid, DateTime.UtcNow);
        }


        /// <summary>
        /// Row callback for the follow dialog. It sets whether the player can be picked and the
        /// reason text, with blocking taking precedence over already following. It always returns
        /// true.
        /// </summary>
        private bool findPlayerSelectFollow(NameIdPair player, out bool interactable, out string statusText)
        {
            interactable = CanFollow(player.AccountId);

            if (ClientController.Instance.Social.IsBlocking(player.AccountId))
            {
                statusText = Localization.Get("SocialError_Blocking");
            }
            else if (ClientController.Instance.Social.IsFollowing(player.AccountId))
            {
                statusText = Localization.Get("SocialError_AlreadyFollowing");
            }
            else
            {
                statusText = string.Empty;
            }

            return true;
        }

        /// <summary>
        /// The modal state is cleared first so only one find-player dialog is registered at a time.
        /// The dialog is then shown and registered with a close callback.
        /// </summary>
        private void onClickFindPlayerFollow()
        {
            ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);
            
            if (XDebug.Verify(IsInstantiated))
            {
                if (XDebug.Verify(OverlayCamera.IsInstantiated))
                {
                    if (XDebug.Verify(OverlayCamera.Instance.Canvas != null))
                    {
                        // The dialog is created once on the overlay canvas and reused on later
                        // clicks.
                        if (findPlayerDialogFollow == null)
                        {
                            Transform parent = OverlayCamera.Instance.Canvas.transform;
                            findPlayerDialogFollow = UnityEngine.Object.Instantiate(FindPlayerDialogPrefab, parent, false);
                            findPlayerDialogFollow.Init(Localization.Get("FindPlayerDialog_Title"), Localization.Get("ContextMenu_Follow"), onFindPlayerSelectFollow, new List<FindPlayerDialog.FindPlayerSource>() {FindPlayerDialog.FindPlayerSource.All, FindPlayerDialog.FindPlayerSource.Online}, findPlayerSelectFollow);
                        }
                        findPlayerDialogFollow.Show();
                        // The modal entry is owned by this panel. Hide and the select handler
                        // clear it through the same owner.
                        ModalStates.Instance.Set(ModalState.FindPlayerDialog, this, () => findPlayerDialogFollow.Hide());
                    }
                }
            }
        }

        /// <summary>
        /// Releases the modal state, then sends a follow for the chosen player.
        /// </summary>
        private void onFindPlayerSelectFollow(NameIdPair nameId)
        {
            ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);
            onClickContextSocialAction(nameId.AccountId, SocialAction.Follow);
        }

        /// <summary>
        /// Row callback for the block dialog. Players already blocked show a reason text, and
        /// pickability follows CanBlock.
        /// </summary>
        private bool findPlayerSelectBlock(NameIdPair player, out bool interactable, out string statusText)
        {
            interactable = CanBlock(player.AccountId);

            if (ClientController.Instance.Social.IsBlocking(player.AccountId))
            {
                statusText = Localization.Get("SocialError_AlreadyBlocking");
            }
            else
            {
                statusText = string.Empty;
            }

            return true;
        }

        private void onClickFindPlayerBlock()
        {
            ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);

            if (XDebug.Verify(IsInstantiated))
            {
                if (XDebug.Verify(OverlayCamera.IsInstantiated))
                {
                    if (XDebug.Verify(OverlayCamera.Instance.Canvas != null))
                    {
                        if (findPlayerDialogBlock == null)
                        {
                            Transform parent = OverlayCamera.Instance.Canvas.transform;
                            findPlayerDialogBlock = UnityEngine.Object.Instantiate(FindPlayerDialogPrefab, parent, false);
                            findPlayerDialogBlock.Init(Localization.Get("FindPlayerDialog_Title"), Localization.Get("ContextMenu_Block"), onFindPlayerSelectBlock, new List<FindPlayerDialog.FindPlayerSource>() {FindPlayerDialog.FindPlayerSource.All, FindPlayerDialog.FindPlayerSource.Online}, findPlayerSelectBlock);
                        }
                        findPlayerDialogBlock.Show();
                        ModalStates.Instance.Set(ModalState.FindPlayerDialog, this, () => findPlayerDialogBlock.Hide());
                    }
                }
            }
        }

        private void onFindPlayerSelectBlock(NameIdPair nameId)
        {
            ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);

            onClickContextSocialAction(nameId.AccountId, SocialAction.Block);
        }


        /// <summary>
        /// Runs once per instance, from Show. The addTab order fixes tab indices 0 to 3 as
        /// following, followers, blocked and guild.
        /// </summary>
        private void initialize()
        {
            addTab("Social_Following", FollowingButton, FollowingPanel, FollowingScroll, onShowFollowingPanel, updateFollowingData);
            addTab("Social_Followers", FollowersButton, FollowersPanel, FollowersScroll, onShowFollowersPanel, updateFollowersData);
            addTab("Social_Blocked", BlockingButton, BlockingPanel, BlockingScroll, onShowBlockingPanel, updateBlockingData);
            addTab("Social_Guild", GuildButton, GuildPanel, GuildScroll, onShowGuildPanel, updateGuildData);

            // The guild tab is registered but its toggle cannot be clicked.
            GuildButton.interactable = false;

            ProxyButton.VerifySetButtonClickHandler(FollowingFindPlayerButton,
                    () =>
                    {
                        onClickFindPlayerFollow();
                    });

            ProxyButton.VerifySetButtonClickHandler(BlockingFindPlayerButton,
                    () =>
                    {
                        onClickFindPlayerBlock();
                    });

            // Scroll hookup and first-tab selection wait one frame.
            this.SafeDoNextFrame(ref delayedInitialize, delayedInitializeScrollRect);
        }

        private void setup()
        {
            //CCG Specific
            if (panelParams != null)
            {
                // The requested tab is clamped to the registered tabs, so a request for tab 7 with
                // four tabs selects tab 3.
                int index = Mathf.Clamp(panelParams != null ? panelParams.Tab : 0, 0, tabs.Count - 1);
                this.setTab(tabs[index], true);
                // Cleared so the same request is not applied again by a later setup.
                panelParams = null;
            }
        }


        /// <summary>
        /// Toggles only the game object. The fade is driven separately through
        /// CanvasGroupLerpToggle.
        /// </summary>
        private void SetActive(bool active)
        {
            gameObject.SetActive(active);
        }

        //CCG specific
        public override bool IsActive()
        {
            // An inactive game object counts as hidden. Otherwise the fade toggle's target state
            // decides, so the panel reports hidden as soon as a fade-out begins.
            if (!gameObject.activeSelf)
            {
                return false;
            }
            return CanvasGroupLerpToggle.IsOn;
        }

        #endregion
    }
}
