/*
 * Drives a player profile screen: one singleton panel fills a header of name, level, rank and stat
 * entries from a PlayerProfileData. Below the header sits a horizontally paged strip of middle
 * panels, and which panels are visible depends on whether the profile is the local player, a mob
 * or private. InstantiateAndShow creates or reuses the instance and reaches show, which calls
 * initialize once and then UpdateProfileData to rebuild every widget, request uncached match
 * history and apply a requested page. Drag handlers, tab clicks and Update share scroll fields to
 * animate snapping between pages, while reward and match lists reuse pooled rows placed by scroll
 * offset. A static list of visited profiles backs the back button, and static link-code state
 * gates the OAuth link buttons.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Moona;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg {

/// <summary>
/// Only one instance is expected at a time: Instantiate stores it in the static field and OnDestroy
/// clears it, so the static helpers below all act on that one object.
/// </summary>
public class PlayerProfileDetailsPanel : XPanel {
  public static PlayerProfileDetailsPanel Instance { get { return instance; } }

  public static bool IsInstantiated { get { return  instance != null; } }
  private static PlayerProfileDetailsPanel instance = null;

  public EPanel Panel { get { return panel; } }

  /// <summary>
  /// True when the shown profile's id matches the logged-in account; false while no profile is set,
  /// which also makes the other profile-dependent flags below false.
  /// </summary>
  public bool IsMe { get { return profile != null && profile.Id == ClientController.Instance.AccountId; } }
  /// <summary>
  /// Any setting ranked above Public counts as private, so this relies on the enum's ordering.
  /// </summary>
  public bool IsPrivate { get { return profile != null && profile.PrivacySetting > PlayerPrivacySetting.Public; } }
  public bool IsMob { get { return profile != null && profile.IsMob; } }
  public int Level { get { return profile == null ? 0 : profile.Level; } }

  /// <summary>
  /// Captures the current view so it can be restored later: the shown account (or the local account
  /// when nothing is shown), the page nearest the scroll position and the match history's vertical
  /// position, which defaults to 1 when that scroll rect is absent.
  /// </summary>
  public ShowPlayerProfileParams GetPanelParams()
  {
    DBID accountId = profile != null ? profile.Id : ClientController.Instance.AccountId;
    float scrollPos = MatchHistoryScroll != null ? MatchHistoryScroll.verticalNormalizedPosition : 1;
    return new ShowPlayerProfileParams(accountId, clearHistory:false, page:curPageName, scrollPos:scrollPos, profileData:profile);
  }

  public float FastSwipeTimeThreshold = 0.4f; // max time in seconds between mouse-down & mouse-up that triggers a 'fast-swipe' behavior
  public float FastSwipeDistanceThreshold = 10f; // min distance in pixels between mouse-down & mouse-up required to trigger a 'fast-swipe' behavior
  public float ScrollSpeed = 500f; // speed in pixels per second
  public float ShortNameWidth = 110f;
  public float LongNameWidth = 156f; // width that fits the longest player name
  public Color GrayText = Color.gray;
  public Color TieTextColor = Color.gray;
  public Color LoseTextColor = Color.red;
  public Color WinTextColor = Color.green;
  public Color OnlineTextColor = Color.blue;
  public Color OfflineTextColor = Color.gray;
  public Color PlayerLevelSlugBackground0 = Color.black;
  public Color PlayerLevelSlugBackground1 = Color.gray;
  public Color PlayerLevelSlugRewardSocket0 = Color.gray;
  public Color PlayerLevelSlugRewardSocket1 = Color.black;
  public Color MaatRewardSlugBackground0 = Color.black;
  public Color MaatRewardSlugBackground1 = Color.gray;
  public Color MaatRewardSlugRewardSocket0 = Color.gray;
  public Color MaatRewardSlugRewardSocket1 = Color.black;
  public float RewardWidthCount = 70f;
  public float RewardWidthNoCount = 30f;
  #region profile details

  public Text NameField;
  public Text AccountIdText;
  public Text LevelValue;
  public ScrollRect Details;

  public PlayerProfilePanelCollectionRarityProgress CollectionProgressCommon;
  public PlayerProfilePanelCollectionRarityProgress CollectionProgressUncommon;
  public PlayerProfilePanelCollectionRarityProgress CollectionProgressRare;
  public PlayerProfilePanelCollectionRarityProgress CollectionProgressMythic;

  public RectTransform AccountPanel;
  public RectTransform SettingsPanel;
  public RectTransform StatusPanel;
  public Text OnlineStatus;
  public ProxyButton BackButton;

  public ProgressBar ExperienceBar;

  public ProxyButton LinkToGoogleButton;
  public ProxyButton LinkToFacebookButton;
  public ProxyButton LinkToObvaBexButton;
  public ProxyButton LogoutButton;
  public ProxyButton EditNameButton;
  public ProxyButton NotificationsButton;
  public ProxyButton LanguageButton;

  public PortraitSelectionUi PortraitSelectionUiPrefab;
  public Portrait _Portrait;
  public XButton PortraitButton;

  #endregion

  #region middle panels

  public PlayerProfileDetailsPanelMiddleScroll MiddlePanelScroll;
  public Text LoreText;
  public RectTransform TabContainer;
  public XToggle[] MiddleTabs;
  public RectTransform[] MiddlePanels;
  public MatchHistoryContextMenu ContextMenu;

  public NestedScrollRect MatchHistoryScroll;
  public RectOffset MatchHistoryPadding;
  public float MatchHistorySpacing;
  public MatchHistoryEntry MatchHistoryEntryPrefab;

  public NestedScrollRect PlayerLevelScroll;
  public RectOffset PlayerLevelPadding;
  public float PlayerLevelSpacing;
  public PlayerLevelSlug PlayerLevelSlugPrefab;
  public NestedScrollRect MaatRewardsScroll;
  public RectOffset MaatRewardPadding;
  public float MaatRewardSpacing;
  public MaatRewardSlug MaatRewardSlugPrefab;

  public Sprite RewardCoin;
  public Sprite RewardPack;
  public Sprite RewardEssence;
  public Sprite RewardCardback;

  public RectTransform TooltipParent;
  public UITooltip prefabRewardCoinTooltip;
  public UITooltip prefabRewardEssenceTooltip;
  public RewardTooltip prefabRewardPackTooltip;
  public RewardTooltip prefabRewardWildTooltip;
  public RewardTooltip prefabRewardRelicTooltip;
  public RewardTooltipRaw prefabRewardPortraitTooltip;
  public RewardTooltipRaw prefabRewardCardbackTooltip;

  public PlayerProfileDetailsEntry DetailsEntryPrefab;

  #endregion

  /// <summary>
  /// The profile currently displayed; null until show or UpdateProfileData supplies one.
  /// </summary>
  private PlayerProfileData profile;
  /// <summary>
  /// Set once by initialize so that handler registration and panel checks run only on the first
  /// show.
  /// </summary>
  private bool initialized;
  /// <summary>
  /// While true, Update moves the horizontal strip from scrollSource toward scrollTarget;
  /// OnBeginDrag clears it so the drag takes over, and OnEndDrag, onClickTab and initialize set it.
  /// </summary>
  private bool refreshScrollPosition;
  private float beginDragTime;
  /// <summary>
  /// Normalized horizontal positions (0 left edge, 1 right edge) at the start and end of an
  /// animated page scroll; the next two fields hold the Time.time window it spans.
  /// </summary>
  private float scrollSource;
  private float scrollTarget;
  private float scrollBeginTime;
  private float scrollEndTime;
  /// <summary>
  /// Vertical normalized position to apply once match history is laid out; set from the scrollPos
  /// argument before the history request so a later server reply still honors it.
  /// </summary>
  private float targetMatchHistoryScrollPos;
  private float targetPlayerLevelScrollPos;
  private float targetMaatRewardScrollPos;
  /// <summary>
  /// Count of middle panels made active by setupMiddlePanels; horizontal scrolling is enabled only
  /// when it is above one.
  /// </summary>
  private int panelCount;
  private EPanel panel = EPanel.PlayerProfileDetails;
  private ModalState modalState = ModalState.MainMenuLoadInPanel;

  private Vector2 beginDragPos = Vector2.zero;

  /// <summary>
  /// Active panels and their tabs, kept at matching indices in left-to-right order; page indices
  /// used throughout refer to these lists, not to MiddlePanels.
  /// </summary>
  private List<RectTransform> activePanels = new List<RectTransform>();
  private List<XToggle> activeTabs = new List<XToggle>();

  private ToggleGroup tabsToggleGroup = null;

  private List<MatchHistoryEntry> matchHistorySlugs = new List<MatchHistoryEntry>();
  /// <summary>
  /// Match row under the pointer, set by OnPointerEnter and cleared by OnPointerExit; Ctrl+C copies
  /// its id while it is valid.
  /// </summary>
  private DBID selectedMatchHistoryId = DBID.Invalid;
  /// <summary>
  /// Deferred show action, run once from Start on a newly instantiated panel.
  /// </summary>
  private Action onStart = null;

  // These are used to refresh data after too much time spent out of the panel
  private const long RefreshTime = 90000;  // time in milliseconds
  /// <summary>
  /// One back-navigation step: the profile that was displayed plus the page name and match history
  /// scroll position to restore with it.
  /// </summary>
  private struct HistoryNode {
    public HistoryNode(PlayerProfileData profile, string page, float scrollpos) {
      Profile = profile;
      Page = page;
      ScrollPos = scrollpos;
    }
    public PlayerProfileData Profile;
    public string Page;
    public float ScrollPos;
  }
  // Cache of profiles browsed to from this profile
  //   'back' is implemented by popping from this list
  private static List<HistoryNode> history = new List<HistoryNode>();

  /// <summary>
  /// Link code put into OAuth link URLs; static, so it outlives any one panel object. It is
  /// requested again when null or at least 30 minutes old, and cleared after a browser link
  /// completes.
  /// </summary>
  private static string LinkCode = null;
  private static DateTime LinkCodeTime = DateTime.MinValue;

  /// <summary>
  /// Token of the open login-with-browser dialog, 0 when none is tracked.
  /// </summary>
  private int LoginWithBrowserDialogToken = 0;

  /// <summary>
  /// The tab toggle group is looked up on or above the tab container so setupMiddlePanels can put
  /// every tab into it, letting only one tab be on at a time.
  /// </summary>
  protected override void Awake() {
    base.Awake();

    if (XDebug.Verify(TabContainer != null)) {
      tabsToggleGroup = TabContainer.GetComponentInParent<ToggleGroup>();
    }
  }

  /// <summary>
  /// Input normalization runs before base.Start; then the pending onStart action is taken and
  /// cleared before it is invoked, so it runs at most once.
  /// </summary>
  protected override void Start() {
    if (XDebug.Verify(MiddlePanelScroll != null)) {
      InputNormalizer.Normalize(MiddlePanelScroll);
    }
    
    base.Start();

    if (onStart != null) {
      var fn = onStart;
      onStart = null;
      fn();
    }
  }

  /// <summary>
  /// Handlers registered in initialize are removed only while the client controller still exists;
  /// clearing the static instance lets Instantiate create a fresh panel later.
  /// </summary>
  protected override void OnDestroy() {
    if (GlobalSingleton<ClientController>.IsInstantiated) {
      GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister(EMessage.LinkOAuthProviderBrowserLinked, onAccountLinked);
      GlobalSingleton<ClientController>.Instance.MessageHandler.Unregister(EMessage.GetMatchHistory, onRetrieveMatchHistory);
    }

    base.OnDestroy();
    instance = null;
  }

  /// <summary>
  /// Each frame handles Ctrl+C and, while an animated page scroll is pending, moves the horizontal
  /// position linearly across the scheduled time window.
  /// </summary>
  private void Update() {
    updateKeyboardInput();

    if (refreshScrollPosition == false || MiddlePanelScroll == null) {
      return;
    }
    else {
      // t is the elapsed fraction of the window, clamped to [0,1]; a zero-length window jumps
      // straight to 1. Example: begin 10.0, end 10.6 and now 10.3 give t 0.5, halfway from source
      // to target.
      float t = scrollEndTime > scrollBeginTime
                  ? XMath.Clamp((Time.time - scrollBeginTime) / (scrollEndTime - scrollBeginTime), 0, 1)
                  : 1;
      MiddlePanelScroll.horizontalNormalizedPosition = Mathf.Lerp(scrollSource, scrollTarget, t);

      // On arrival the tab is synced to the landed page, with a sound only if the highlighted tab
      // changed, and the panel stack entry is updated so returning to this panel reopens the same
      // page.
      if (t >= 1) {
        refreshScrollPosition = false;
        if (updateTabs()) {
          var sound = GlobalSingleton<AudioData>.Instance.UiPanelTransitionMinor;
          if (sound != null) {
            sound.Play2D();
          }
        }
        if (profile != null) {
          ClientController.Instance.PanelStack.SetValue(EPanel.PlayerProfileDetails, new ShowPlayerProfileParams(profile.Id, clearHistory:false, page:curPageName, scrollPos:0, profileData:profile));
        }
      }
    }
  }

  /// <summary>
  /// Compares the page nearest the scroll position with a panel name; the bounds check guards
  /// against an empty active list.
  /// </summary>
  private bool isCurrentPanel(string name) {
    int curPage = getCurPage();
    return curPage >= 0 && curPage < activePanels.Count && string.Compare(activePanels[curPage].gameObject.name, name) == 0;
  }

  /// <summary>
  /// Ctrl+C copies the hovered match's formatted id to the system clipboard and logs it; nothing
  /// happens while no match row is hovered.
  /// </summary>
  private void updateKeyboardInput() {
    if (InputController.IsControlC) {
      if (selectedMatchHistoryId != DBID.Invalid) {
        string matchIdText = Localization.GetFormatted("MatchId", selectedMatchHistoryId.GetHostAndIncrementor());
        XDebug.Log(matchIdText);
        GUIUtility.systemCopyBuffer = matchIdText;
        var sound = GlobalSingleton<AudioData>.Instance.UiOptionsClose;
        if (sound != null) {
          sound.Play2D();
        }
      }
    }
  }

  /// <summary>
  /// Runs once per instance on the first show: wires button handlers, checks the middle panel
  /// layout, clears stale match rows and registers for server messages. The two OAuth buttons open
  /// a URL built at click time, and building it also raises the browser dialog.
  /// </summary>
  public void initialize() {
    if (initialized == false) {
      ProxyButton.VerifySetButtonClickHandler(LogoutButton, onLogoutButtonClicked);
      ProxyButton.VerifySetButtonClickHandler(LinkToObvaBexButton, onLinkToObvaBexButtonClicked);
      ProxyButton.VerifySetOpenUrl(LinkToGoogleButton, () => GetOAuthLinkUrl(OAuthProvider.Google));
      ProxyButton.VerifySetOpenUrl(LinkToFacebookButton, () => GetOAuthLinkUrl(OAuthProvider.Facebook));
      XButton.VerifySetClickAction(PortraitButton, onProfilePortraitButtonClicked);
      ProxyButton.VerifySetButtonClickHandler(EditNameButton, onEditNameButtonClicked);
     // The portrait component is disabled; UpdateProfileData sets its image directly through
     // Portrait.SetupArt.
     if (XDebug.Verify(_Portrait != null)) _Portrait.enabled = false;
      ProxyButton.VerifySetButtonClickHandler(BackButton, onBackButtonClicked);

      if (XDebug.Verify(MiddlePanelScroll != null && MiddlePanelScroll.viewport != null && MiddlePanelScroll.content != null && MiddlePanels != null && MiddlePanels.Length > 0)) {
        // isMiddlePanelActive and getMiddlePanelTabName switch on these exact object names, and
        // setupMiddlePanels lays panels out in array order, so the six panels must carry these
        // names in this order.
        XDebug.Verify(MiddlePanels.Length == 6, "PlayerProfileDetailsPanel: Unexpected MiddlePanels length");
        XDebug.Verify(MiddlePanels[0] != null && string.Compare(MiddlePanels[0].gameObject.name, "CollectionPanel") == 0, "PlayerProfileDetailsPanel: Expected panel 0 to be 'CollectionPanel'");
        XDebug.Verify(MiddlePanels[1] != null && string.Compare(MiddlePanels[1].gameObject.name, "MatchHistoryPanel") == 0, "PlayerProfileDetailsPanel: Expected panel 1 to be 'MatchHistoryPanel'");
        XDebug.Verify(MiddlePanels[2] != null && string.Compare(MiddlePanels[2].gameObject.name, "LorePanel") == 0, "PlayerProfileDetailsPanel: Expected panel 2 to be 'LorePanel'");
        XDebug.Verify(MiddlePanels[3] != null && string.Compare(MiddlePanels[3].gameObject.name, "PlayerLevelPanel") == 0, "PlayerProfileDetailsPanel: Expected panel 3 to be 'PlayerLevelPanel'");
        XDebug.Verify(MiddlePanels[4] != null && string.Compare(MiddlePanels[4].gameObject.name, "MaatPanel") == 0, "PlayerProfileDetailsPanel: Expected panel 4 to be 'MaatPanel'");
        XDebug.Verify(MiddlePanels[5] != null && string.Compare(MiddlePanels[5].gameObject.name, "PrivacyPanel") == 0, "PlayerProfileDetailsPanel: Expected panel 5 to be 'PrivacyPanel'");

        // The scroll receives this panel, and refreshScrollPosition lets the next Update settle at
        // position 0 and sync the tabs, since source, target and times still hold their defaults
        // on first use.
        MiddlePanelScroll.Init(this);
        refreshScrollPosition = true;

        clearMatchHistory();
        // Match history starts at the top, which is 1 in a ScrollRect's vertical normalized
        // position.
        targetMatchHistoryScrollPos = 1;

        // Server match history replies arrive through this handler; UpdateProfileData sends the
        // matching request.
        GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.GetMatchHistory, onRetrieveMatchHistory);
      }

      // Registered even when the panel layout checks fail, so link confirmations are still
      // handled.
      GlobalSingleton<ClientController>.Instance.MessageHandler.Register(EMessage.LinkOAuthProviderBrowserLinked, onAccountLinked);

      initialized = true;
    }
  }

  /// <summary>
  /// Decides which middle panels a profile gets. Mobs get lore; the local player gets collection,
  /// match history, level and Maat panels; another public player gets collection and match history;
  /// another private player gets only the privacy panel. A private mob gets both lore and privacy.
  /// </summary>
  private static bool isMiddlePanelActive(string name, bool isMob, bool isMe, bool isPrivate) {
    switch (name) {
      case "CollectionPanel":
        return isMob == false && (isMe == true || isPrivate == false);
      case "MatchHistoryPanel":
        return isMob == false && (isMe == true || isPrivate == false);
      case "LorePanel":
        return isMob == true;
      case "PlayerLevelPanel":
        return isMe == true && isMob == false;
      case "MaatPanel":
        return isMe == true && isMob == false;
      case "PrivacyPanel":
        return isMe == false && isPrivate == true;
      default:
        XDebug.LogError("Unexpected middle panel");
        return false;
    }
  }
  
  /// <summary>
  /// Maps each panel object name to the localization key of its tab label; an unknown name logs an
  /// error and yields an empty key.
  /// </summary>
  private static string getMiddlePanelTabName(string name) {
    switch (name) {
      case "CollectionPanel":
        return "Title_Collection";
      case "MatchHistoryPanel":
        return "Title_MatchHistory";
      case "LorePanel":
        return "Title_Lore";
      case "PlayerLevelPanel":
        return "Title_LevelRewards";
      case "MaatPanel":
        return "Title_MaatRewards";
      case "PrivacyPanel":
        return "Title_Private";
      default:
        XDebug.LogError("Unexpected middle panel");
        return string.Empty;
    }
  }

  // Turn on the panels
  private void setupMiddlePanels(bool isMob, bool isMe, bool isPrivate) {
    // Tabs and panels are paired by index, so both arrays must have the same length. The lists and
    // count are reset because this runs on every profile update.
    if (XDebug.Verify(MiddlePanelScroll != null && MiddlePanelScroll.viewport != null && MiddlePanelScroll.content != null && MiddlePanels != null && MiddlePanels.Length > 0 && MiddleTabs.Length == MiddlePanels.Length)) {
      activePanels.Clear();
      activeTabs.Clear();
      panelCount = 0;

      float width = 0;
      for (int ii = 0; ii < MiddlePanels.Length; ii++) {
        RectTransform panel = MiddlePanels[ii];
        XToggle tab = MiddleTabs[ii];
        bool isActive = isMiddlePanelActive(panel.gameObject.name, isMob, isMe, isPrivate);

        // Each panel is placed at the summed width of the active panels before it, so active
        // panels sit side by side; an inactive panel still gets a position but adds no width.
        // Example: widths 400, 400, 400 with the middle one inactive place panels at 0, 400 and
        // 400, giving content 800 wide.
        panel.anchoredPosition = new Vector2(width, 0);
        panel.gameObject.SetActive(isActive);
        tab.gameObject.SetActive(isActive);
        // activeSelf reflects the SetActive call just above, so this branch follows isActive.
        if (panel.gameObject.activeSelf) {
          width += panel.rect.width;
          activePanels.Add(panel);
          activeTabs.Add(tab);

          panelCount++;
        }
      }

      // Content width is the sum of active panel widths; getCurPage and getScrollTarget divide by
      // this width minus the viewport width.
      MiddlePanelScroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
      MiddlePanelScroll.horizontal = panelCount > 1;

      for (int ii = 0; ii < activeTabs.Count; ii++) {
        XToggle tabToggle = activeTabs[ii];
        if (XDebug.Verify(tabToggle != null)) {
          TextMeshProUGUI tabTextUi = tabToggle.GetComponentInChildren<TextMeshProUGUI>();
          if (XDebug.Verify(tabTextUi != null)) {
            tabTextUi.text = Localization.Get(getMiddlePanelTabName(activePanels[ii].gameObject.name));
          }
          int index = ii; // Lambda captures by reference
          // The listener acts only when a tab turns on outside updateTabs, which raises
          // ignoreToggle while it sets isOn itself, so programmatic highlighting does not start a
          // scroll.
          tabToggle.onValueChanged.AddListener((bool value) => { if (value && ignoreToggle == 0) { onClickTab(index); } });
          if (XDebug.Verify(tabsToggleGroup != null)) {
            tabToggle.group = tabsToggleGroup;
          }
        }
      }
    }
  }

  #region OAuth
  /// <summary>
  /// Uses the static link code held at click time.
  /// </summary>
  private string GetOAuthLinkUrl(OAuthProvider oauthProvider) {
    return GetOAuthLinkUrl(oauthProvider, LinkCode);
  }

  /// <summary>
  /// Builds the website's external link URL with the link code and provider name as query
  /// parameters; calling it also opens the waiting dialog for the local player.
  /// </summary>
  public string GetOAuthLinkUrl(OAuthProvider oauthProvider, string linkCode) {
    // Clicking on the link tells the server that we're interested in opening
    //   the browser for linking, and the server will then send the link key
    //   to its associated client.
    onLinkToOAuthProviderClicked(oauthProvider);

    string url = HttpUtil.PrefixWithHttpOrHttpsIfMissing(SiteConfig.Instance.GetWebsiteUrl("/Account/ExternalAccountLink?"));

    StringBuilder query = new StringBuilder();
    HttpUtil.AppendUrlKeyValue(query, "LinkCode", linkCode);
    HttpUtil.AppendUrlKeyValue(query, "OAuthProvider", oauthProvider.ToString());

    return url + query;
  }

  /// <summary>
  /// Refreshes the three link buttons from the player's linked-provider set; called when the local
  /// profile is shown, when a link code arrives, and after a link completes or fails.
  /// </summary>
  public void UpdateLinkedOAuthProviders() {
    updateLinkedOAuthProviderButton(OAuthProvider.Google, LinkToGoogleButton, "LinkedToGoogle");
    updateLinkedOAuthProviderButton(OAuthProvider.Facebook, LinkToFacebookButton, "LinkedToFacebook");
    updateLinkedOAuthProviderButton(OAuthProvider.Rhino, LinkToObvaBexButton, "LinkedToObvaBex");
  }

  /// <summary>
  /// A linked provider's button shows its linked text key; any button is clickable only while its
  /// provider is unlinked and a link code is held, since the link URL carries that code.
  /// </summary>
  private void updateLinkedOAuthProviderButton(OAuthProvider oauthProvider, ProxyButton button, string linkedTextKey) {
    if(XDebug.Verify(button != null) && button.ExistsInScene()) {
      HashSet<OAuthProvider> providers = ClientController.Instance.PlayerData.LinkedOAuthProviders;
      bool linked = providers != null && providers.Contains(oauthProvider);

      if(linked) {
        button.Text = linkedTextKey;
      }

      button.Instance.Interactable = linked == false && LinkCode != null;
    }
  }
  #endregion

  /// <summary>
  /// Creates the single panel under parent, hidden, with the panel id, modal state and an optional
  /// action for Start to run. An existing instance is left untouched and the new arguments are
  /// ignored. Returns false only when the prefab or parent is null.
  /// </summary>
  public static bool Instantiate(PlayerProfileDetailsPanel prefab, Transform parent, EPanel panel, ModalState modalState, Action onStart = null) {
    if (instance == null) {
      if (XDebug.Verify(prefab != null)
      &&  XDebug.Verify(parent != null)) {
        instance = Instantiate(prefab, parent.transform);
        instance.panel = panel;
        instance.modalState = modalState;
        instance.onStart = onStart;
        instance.profile = null;
        // Starts hidden; the caller activates the object and show makes it visible.
        instance.Hide(true);
      } else return false;
    }

    if (XDebug.Verify(instance != null)) {
      return true;
    } else return false;
  }

  /// <summary>
  /// Opens the panel for a profile, dropping back-navigation entries first when clearHistory is
  /// set. An existing instance registers its modal state and shows at once; a new one defers show
  /// to its own Start through onStart, after Awake and Start have run.
  /// </summary>
  public static bool InstantiateAndShow(PlayerProfileDetailsPanel prefab, Transform parent, EPanel panel, ModalState modalState, bool clearHistory, PlayerProfileData profile, bool pushed = false, bool immediate = false, string page = null, float scrollPos = 1) {
    if (clearHistory) {
      history.Clear();
    }

    if (IsInstantiated) {
      // The callback hides the panel when the modal state system pops it.
      ClientController.SetModalStateForPanel(panel, modalState, instance, pushed, () => { HideIfVisible(true); });
      Instance.panel = panel;
      Instance.modalState = modalState;
      Instance.show(profile, page, scrollPos, immediate);

      return true;
    }

    if (Instantiate(prefab, parent, panel, modalState, onStart: () => { Instance.show(profile, page, scrollPos, immediate); }) == false) {
      return false;
    }

    instance.gameObject.SetActive(true);
    ClientController.SetModalStateForPanel(panel, modalState, instance, pushed, () => { HideIfVisible(true); });
    return true;
  }

  /// <summary>
  /// Releases or suppresses the panel's modal state, then hides it if active; a popped hide also
  /// empties the back-navigation history.
  /// </summary>
  public static void HideIfVisible(bool popped) {
    if (instance != null) {
      ClientController.ClearOrSuppressModalStateForPanel(instance.modalState, instance, popped);

      if (instance.IsActive()) {
        instance.hide(popped);
      }
    }
  }

  /// <summary>
  /// The parameterless show is blocked because a profile is required; InstantiateAndShow is the
  /// entry point.
  /// </summary>
  public override void Show(bool immediate = false) {
    throw new NotSupportedException();
  }

  /// <summary>
  /// When popped, the back-navigation history is discarded so the next opening starts with no back
  /// steps.
  /// </summary>
  private void hide(bool popped) {
    var sound = GlobalSingleton<AudioData>.Instance.UiPanelTransition;
    if (sound != null) {
      sound.Play2D();
    }

    if (popped) {
      history.Clear();
    }

    base.Hide(false);
  }

  /// <summary>
  /// initialize must run before UpdateProfileData, which depends on the registered handlers and
  /// checked panels. With a null profile only the account panel is hidden.
  /// </summary>
  private void show(PlayerProfileData profile, string page = null, float scrollPos = 1, bool immediate = false) {
    initialize();
    base.Show(immediate);

    if (XDebug.Verify(profile != null)) {
      UpdateProfileData(profile, page, scrollPos);
      if (XDebug.Verify(ContextMenu != null)) {
        ContextMenu.Hide(true);
      }
    } else {
      if (XDebug.Verify(AccountPanel != null)) {
        AccountPanel.gameObject.SetActive(false);
      }
    }
  }

  /// <summary>
  /// Rebuilds every part of the screen for profile, which must be non-null since it is dereferenced
  /// at once. When the same profile is already shown on an active panel, the level and Maat lists
  /// keep their vertical positions.
  /// </summary>
  public void UpdateProfileData(PlayerProfileData profile, string page, float scrollPos = 1) {
    bool restorePreviousState = IsActive() && this.profile != null && this.profile.Id == profile.Id;    // If this is the same profile we're already displaying, retrain the state (scrollbar, panel)
    this.profile = profile;

    // Viewing one's own profile resets back-navigation.
    if (IsMe) {
      history.Clear();
    }

    // The integer argument in this and the following helper calls only tags the warning logged
    // when its widget is null.
    verifySetText(NameField, profile.Name, 64608232);
    if (verifySetActive(AccountIdText, !IsMob, 64608233)) {
      AccountIdText.text = Localization.GetFormatted("AccountId", profile.Id.value);
    }
    verifySetText(LevelValue, profile.Level.ToString(), 64608234);

    if (XDebug.Verify(Details != null && Details.content != null)) {
      // Entries are rebuilt from scratch on each update; their order below is their display order.
      Details.content.DestroyChildren();
    }
    // The rank getters return Color.clear when there is no rank, and this overload treats clear as
    // keeping the prefab's text color.
    addDetailsEntry("CurrentRank", getCurrentRank(out Color rankColor), rankColor, null, 64608235);
    addDetailsEntry("HighestRank", getHighestRank(out rankColor), rankColor, null, 64608236);
    addDetailsEntry("CareerWins", profile.Wins.ToString(), null, 64608237);
    addDetailsEntry("SeasonWins", getCurrentSeasonWins().ToString(), null, 64608238);
    addDetailsEntry("LadderWins", getLadderWins().ToString(), null, 64608239);
    addDetailsEntry("Maat", profile.Maat.ToString(), "MaatHint", 64608240);
    addDetailsEntry("Renown", getRenown().ToString(), "RenownHint", 64608241);
    addDetailsEntry("FavoriteCard", getFavoriteCard(), "FavoriteCardHint", 64608242);
    addDetailsEntry("Creation", getCreation(), null, 64608243);
    // Time played is listed only on the local player's own profile.
    if (IsMob == false && IsMe == true) {
      addDetailsEntry("TimePlayed", getTotalTimePlayed(), null, 64608244);
    }

    if (XDebug.Verify(ExperienceBar != null)) {
      if (IsMob == false) {
        ExperienceBar.gameObject.SetActive(true);
        int progress, total;
        WorldDatabase.Instance.GetPlayerLevelProgress(profile.Level, profile.XP, out progress, out total);
        ExperienceBar.CurrentValue = progress;
        ExperienceBar.MaximumValue = total;
      } else {
        ExperienceBar.gameObject.SetActive(false);
      }
    }

    if (XDebug.Verify(_Portrait != null)) {
      Portrait.SetupArt(_Portrait.portraitImage, profile.Pic, false, 1f);
    }
    // Portrait changes need the local player and the main menu scene, because the portrait picker
    // is opened as a main menu panel.
    XButton.VerifySetButtonInteractable(PortraitButton, IsMe && SceneSingleton<MainMenu2>.IsInstantiated);

    if (XDebug.Verify(EditNameButton != null)) {
      bool active = false;
      // Renaming needs the local player in the main menu, a non-guest account and an unused name
      // change; otherwise the button is both hidden and disabled.
      if (IsMe && SceneSingleton<MainMenu2>.IsInstantiated && GlobalSingleton<ClientController>.Instance.PlayerData.IsGuestAccount == false && GlobalSingleton<ClientController>.Instance.UsedNameChange == false) {
        active = true;
      }
      ProxyButton.VerifySetButtonActive(EditNameButton, active);
      ProxyButton.VerifySetButtonInteractable(EditNameButton, active);
    }

    // Entries 0 to 3 of the returned proportions feed the common, uncommon, rare and mythic bars
    // in that order.
    var collectionCompletionPercent = PlayerProfileData.GetCollectionCompletionPercent(CardSet.Core, profile.Cards);
    if (XDebug.Verify(collectionCompletionPercent != null)) {
      verifySetCompletionProportion(CollectionProgressCommon, collectionCompletionPercent[0], 64618240);
      verifySetCompletionProportion(CollectionProgressUncommon, collectionCompletionPercent[1], 64618241);
      verifySetCompletionProportion(CollectionProgressRare, collectionCompletionPercent[2], 64618242);
      verifySetCompletionProportion(CollectionProgressMythic, collectionCompletionPercent[3], 64618243);
    }

    // Settings show only for the local player and the status panel only for others, so exactly one
    // of the two is visible.
    if (XDebug.Verify(SettingsPanel != null)) {
      SettingsPanel.gameObject.SetActive(IsMe);
    }

    if (XDebug.Verify(StatusPanel != null)) {
      StatusPanel.gameObject.SetActive(!IsMe);
    }

    if(verifySetActive(OnlineStatus, !IsMe && !IsMob, 64618244)) {
      OnlineStatus.text = Localization.Get(profile.Online ? "Online" : "Offline");
      OnlineStatus.color = profile.Online ? OnlineTextColor : OfflineTextColor;
    }

    // Only need a back button if we are viewing another player and have browsed to another profile
    bool backbuttonvisible = history.Count > 0 || IsMe == false;
    // Another player's profile always gets a back button; with empty history, pressing it closes
    // the panel.
    ProxyButton.VerifySetButtonActive(BackButton, backbuttonvisible);

    bool accountPanelEnabled = IsMe && SceneSingleton<MainMenu2>.IsInstantiated && ClientController.Instance.IsLoggedIn;
    if (XDebug.Verify(AccountPanel != null)) {
        AccountPanel.gameObject.SetActive(accountPanelEnabled);
    }

    if(ClientController.Instance.IsStandAlone == false
        && IsMe && SceneSingleton<MainMenu2>.IsInstantiated) {
      UpdateLinkedOAuthProviders();

      // A link code is requested when none is held or the held one is at least 30 minutes old; the
      // reply arrives in onLinkOAuthBrowserLinkCodeReceived, which refreshes the buttons.
      if(LinkCode == null || DateTime.UtcNow >= LinkCodeTime + TimeSpan.FromMinutes(30)) {
        ClientController.Instance.LinkOAuthBrowser(onLinkOAuthBrowserLinkCodeReceived);
      }
    }

    // The notifications button is always hidden here.
    verifySetActive(NotificationsButton, false, 64618246);

    // The language button appears on the local player's profile but stays disabled.
    if (verifySetActive(LanguageButton, IsMe, 64618247)) {
      ProxyButton.VerifySetButtonInteractable(LanguageButton, false);
    }

    bool logoutButtonEnabled = IsMe && SceneSingleton<MainMenu2>.IsInstantiated && ClientController.Instance.IsLoggedIn;
    if(verifySetActive(LogoutButton, logoutButtonEnabled, 64618248)) {
      ProxyButton.VerifySetButtonInteractable(LogoutButton, logoutButtonEnabled);
    }

    // The level and Maat lists reposition only when the profile changed; setupMiddlePanels then
    // sets the visible panels and updateTabs highlights the tab for the current scroll position.
    initPlayerLevelPanel(IsMe, setvpos: !restorePreviousState);
    initMaatPanel(IsMe, setvpos: !restorePreviousState);
    setupMiddlePanels(profile.IsMob, IsMe, IsPrivate);
    updateTabs();

    // Lore is filled only for a mob with a valid guid; an unknown mob or empty lore shows an empty
    // string, otherwise the lore key is localized.
    if (profile.IsMob && profile.MobGuid != GUID.Invalid) {
      if (XDebug.Verify(LoreText != null)) {
        string lore = null;
        var mob = WorldDatabase.Instance.TryGetMob(profile.MobGuid);
        if(mob != null) { lore = mob.Lore; }
        LoreText.text = string.IsNullOrEmpty(lore) == true ? "" : Localization.TryGet(lore);
      }
    }

    // Stored before the branch so both the immediate render and a later server reply use the
    // requested position.
    targetMatchHistoryScrollPos = scrollPos;
    // Cached history, or a mob whose history is never requested, renders at once; passing null
    // makes onRetrieveMatchHistory read profile.MatchHistory and clear the list when that is null.
    if(profile.MatchHistory != null || IsMob == true) {
      onRetrieveMatchHistory(null);
    } else if(XDebug.Verify(ClientController.Instance.IsLoggedIn)) {
      // The reply arrives later through the handler registered in initialize.
      GetMatchHistoryMessage_ClFe message = new GetMatchHistoryMessage_ClFe(profile.Id);
      ClientController.Instance.Send(message);
    }

    if (XDebug.Verify(MiddlePanelScroll != null)) {
      // A requested page is applied one frame later by the coroutine held in scrollPageCoroutine,
      // without animation.
      if (page != null) {
        MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref scrollPageCoroutine, doScrollToPage(page));
      }
    }

    var sound2 = GlobalSingleton<AudioData>.Instance.UiPanelTransition;
    if (sound2 != null) {
      sound2.Play2D();
    }
  }

  /// <summary>
  /// Adds one label and value row to the details list. The label key must exist in localization and
  /// the value must be non-null, otherwise no row is made and the verify id is logged; a hint key
  /// is attached only when it also exists.
  /// </summary>
  private void addDetailsEntry(string labelKey, string value, string mouseover, int verifyId) {
    if(XDebug.Verify(Details != null && Details.content != null
        && DetailsEntryPrefab != null
        && !string.IsNullOrEmpty(labelKey)
        && Localization.HasKey(labelKey)
        && value != null)) {

      PlayerProfileDetailsEntry entry = Instantiate(DetailsEntryPrefab, Details.content);

      if(XDebug.Verify(entry != null
        && entry.Label != null
        && entry.Value != null)) {

        entry.Label.text = Localization.Get(labelKey);
        entry.Value.text = value;

        if(!string.IsNullOrEmpty(mouseover)) {
          if(XDebug.Verify(entry.MouseOver != null && Localization.HasKey(mouseover))) {
            entry.MouseOver.MouseOverString = mouseover;
          }
        }
      }
    } else {
      XDebug.LogWarning(string.Format("addDetailsEntry. VerifyID: {0}", verifyId));
    }
  }

  /// <summary>
  /// Same as the overload above, but also tints the value unless valueColor is Color.clear, which
  /// callers pass to mean no tint.
  /// </summary>
  private void addDetailsEntry(string labelKey, string value, Color valueColor, string mouseover, int verifyId) {
    if(XDebug.Verify(Details != null && Details.content != null
        && DetailsEntryPrefab != null
        && !string.IsNullOrEmpty(labelKey)
        && Localization.HasKey(labelKey)
        && value != null)) {

      PlayerProfileDetailsEntry entry = Instantiate(DetailsEntryPrefab, Details.content);

      if(XDebug.Verify(entry != null
        && entry.Label != null
        && entry.Value != null)) {

        entry.Label.text = Localization.Get(labelKey);
        entry.Value.text = value;

        if(valueColor != Color.clear) {
          entry.Value.color = valueColor;
        }

        if(!string.IsNullOrEmpty(mouseover)) {
          if(XDebug.Verify(entry.MouseOver != null && Localization.HasKey(mouseover))) {
            entry.MouseOver.MouseOverString = mouseover;
          }
        }
      }
    } else {
      XDebug.LogWarning(string.Format("addDetailsEntry. VerifyID: {0}", verifyId));
    }
  }

  /// <summary>
  /// Sets the label from the current sign-up flag and binds the click handler again.
  /// </summary>
  private void UpdateNotificationsButton() {
    if (XDebug.Verify(NotificationsButton != null)) {
      NotificationsButton.LocalizeText = true;
      NotificationsButton.Text = ClientController.Instance.PlayerData.IsSignedUpForMobileNotifications ? "NotificationsOn" : "NotificationsOff";
      NotificationsButton.SetButtonClickHandler(OnNotificationsButtonClicked);
    }
  }

  /// <summary>
  /// The button stays disabled while the toggle request is pending and is re-enabled in the
  /// callback whatever the result; turning sign-up off clears local notifications. The label is
  /// read back from the stored flag after the request, not from the requested value.
  /// </summary>
  private void OnNotificationsButtonClicked() {
    if (XDebug.Verify(NotificationsButton != null)) {
      NotificationsButton.Interactable = false;
      ClientController.Instance.SetIsSignedUpForMobileNotifications(!ClientController.Instance.PlayerData.IsSignedUpForMobileNotifications, error => {
        if (!ClientController.Instance.PlayerData.IsSignedUpForMobileNotifications) {
          LocalNotificationController.Instance.ClearNotifications();
        }
        UpdateNotificationsButton();
        NotificationsButton.Interactable = true;
      });
    }
  }

  /// <summary>
  /// The page name is resolved to an index among active panels; a name not found leaves the scroll
  /// untouched.
  /// </summary>
  private IEnumerator doScrollToPage(string page) {
    // Moving a frame ahead before using sizeDelta will prevent an exception
    // because the horizontal component of the sizeDelta is not yet initialized.
    yield return null;

    int pageIndex = getPageIndex(page);
    if (pageIndex >= 0) {
      MiddlePanelScroll.horizontalNormalizedPosition = getScrollTarget(pageIndex);
      updateTabs();
    }

    yield break;
  }

  /// <summary>
  /// Waits one frame, as doScrollToPage does, before setting the vertical position, so layout has
  /// sized the content first.
  /// </summary>
  private IEnumerator doScrollVert(ScrollRect scroll, float position) {
    yield return null;

    scroll.verticalNormalizedPosition = position;

    yield break;
  }

  /// <summary>
  /// A null bar only logs, with the verify id naming which one.
  /// </summary>
  private void verifySetCompletionProportion(PlayerProfilePanelCollectionRarityProgress collectionProgress, float proportionComplete, int verifyId) {
    if (collectionProgress != null) {
      collectionProgress.ProportionComplete = proportionComplete;
    } else {
      XDebug.LogWarning("collectionProgress is null. VerifyID: {0}", verifyId);
    }
  }

  /// <summary>
  /// Shows a rank only when the latest ranking entry belongs to the current season. If the season
  /// database or current season is null, the lifted comparison is false and the result stays
  /// unranked with Color.clear.
  /// </summary>
  private string getCurrentRank(out Color color) {
    color = Color.clear;

    string rank = Localization.Get("unranked");

    if(profile == null || profile.Ranking == null) {
      return rank;
    }

    int season; DBID gameId; int rp; int wins;
    profile.Ranking.GetLatestInfo(out season, out gameId, out rp, out wins);

    if (season == WorldDatabase.Instance.seasondb?.GetCurrent()?.Index) {  // Check that the player actually played this season.
      rank = Ranking.GetLongRankCode(rp);
      color = Ranking.GetRankColor(Ranking.GetRankTierFromRP(rp));
    }

    return rank;
  }

  /// <summary>
  /// Takes the highest RP over all seasons, starting from 0, and turns it into a rank code and tier
  /// color; it reads profile directly, so UpdateProfileData must have set it first.
  /// </summary>
  private string getHighestRank(out Color color) {
    color = Color.clear;

    string rank = Localization.Get("unranked");

    if(profile.Ranking != null && profile.Ranking.Data != null && profile.Ranking.Data.Count > 0) {
      int rp = 0;
      foreach (Ranking.Node node in profile.Ranking.Data) {
        rp = Math.Max(rp, node.HighestRP);
      }
        rank = Ranking.GetLongRankCode(rp);
        color = Ranking.GetRankColor(Ranking.GetRankTierFromRP(rp));
    }

    return rank;
  }

  /// <summary>
  /// Returns the wins of the first ranking entry whose season equals the current season index.
  /// </summary>
  private int getCurrentSeasonWins() {
    int wins = 0;

    if(profile.Ranking != null && profile.Ranking.Data != null && profile.Ranking.Data.Count > 0) {
      foreach (Ranking.Node node in profile.Ranking.Data) {
        if (node.Season == WorldDatabase.Instance.seasondb?.GetCurrent()?.Index) {
          wins = node.W;
          break;
        }
      } // SHOULD find that node in there for the current season. If it doesn't, we just default wins to 0.
    }

    return wins;
  }

  /// <summary>
  /// Sums wins over every season's ranking entry; 0 when there is no ranking data.
  /// </summary>
  private int getLadderWins() {
    int wins = 0;

    if(profile.Ranking != null && profile.Ranking.Data != null && profile.Ranking.Data.Count > 0) {
      foreach (Ranking.Node node in profile.Ranking.Data) {
        wins += node.W;
      }
    }

    return wins;
  }

  /// <summary>
  /// Renown is the ranking MMR, or 0 without a ranking. Non-developers never see a negative value:
  /// an MMR of -20 shows as 0, while developers see -20.
  /// </summary>
  private int getRenown() {
    int mmr = profile.Ranking?.MMR ?? 0;
    if (!ClientController.Instance.IsDeveloper) {
      mmr = XMath.Max(0, mmr);
    }
    return mmr;
  }

  /// <summary>
  /// Looks up the favorite card; when none is set or the lookup returns null, a fixed default card
  /// id is used instead, and an empty string is returned if that also fails.
  /// </summary>
  private string getFavoriteCard() {
    CardData favoriteCard = null;
    if (profile.FavoriteCard != GUID.Invalid) {
      favoriteCard = CardDatabase.Instance.GetCardData(profile.FavoriteCard);
    }

    if (favoriteCard == null) {
      favoriteCard = CardDatabase.Instance.GetCardData(new GUID(71156249580506694ul));
    }

    if (XDebug.Verify(favoriteCard != null)) {
      return Localization.Get(favoriteCard.name);
    }
    return "";
  }

  /// <summary>
  /// Creation is a millisecond timestamp shown as a local short date ('d' format); 0 means unknown
  /// and gives an empty string.
  /// </summary>
  private string getCreation() {
    long creation = profile != null ? profile.Creation : 0;
    if (creation != 0) {
      DateTime dt = XTime.TimestampMillisecondsToDateTime(creation);
      return dt.ToLocalTime().ToString("d");
    }

    return "";
  }

  /// <summary>
  /// Milliseconds are first cut to whole minutes, then turned into fractional hours. Example:
  /// 5,430,000 ms becomes 90 minutes (the extra 30 seconds are dropped), which is 1.5 hours.
  /// </summary>
  private string getTotalTimePlayed() {
    long minutes = (profile != null ? profile.TotalTimePlayed : 0) / 60000;
    double hours = XMath.Max(0, (minutes / 60.0));

    return Localization.GetFormatted("TimePlayedHours", hours);
  }

  /// <summary>
  /// Returns the value applied, so callers fill a widget only when it exists and was made visible;
  /// a null component returns false after a warning.
  /// </summary>
  private bool verifySetActive(MonoBehaviour component, bool value, int verifyId) {
    if (component != null) {
      component.gameObject.SetActive(value);
      return value;
    }
    XDebug.LogWarning("Component is null. VerifyID: {0}", verifyId);
    return false;
  }

  /// <summary>
  /// Activates the text object before setting its text.
  /// </summary>
  private void verifySetText(Text textUi, string text, int verifyId) {
    if (textUi != null) {
      textUi.gameObject.SetActive(true);
      textUi.text = text;
    } else {
      XDebug.LogWarning("Text element is null. VerifyID: {0}", verifyId);
    }
  }

  /// <summary>
  /// Sets a text color, logging the verify id when the widget is null.
  /// </summary>
  private void verifySetTextColor(Text textUi, Color color, int verifyId) {
    if (textUi != null) {
      textUi.color = color;
    } else {
      XDebug.LogWarning("Text element is null. VerifyID: {0}", verifyId);
    }
  }

  #region event handlers

  /// <summary>
  /// Opens a name dialog prefilled with the current name, limited to 15 characters filtered by
  /// playerNameValidateChar. OK validates the name: errors are localized and listed one per line
  /// while the input stays open; otherwise the input closes, a progress dialog shows and the change
  /// is sent.
  /// </summary>
  private void onEditNameButtonClicked() {
    if (XDebug.Verify(IsMe) == false) {
      return;
    }

    var config = new TextInputDialogConfig {
      Prompt = Localization.Get("InputPlayerName"),
      InputInitialValue = profile.Name,
      InputCharacterLimit = 15,
      InputCharValidate = playerNameValidateChar
    };
    config.ButtonConfigs.Add(new ButtonConfig {
      ButtonText = Localization.Get("OK"),
      OnClick = () => {
        string playerName = TextInputDialog.Instance.Input.Instance.text;
        IEnumerable<string> invalidationErrors = AccountDataShared.ValidatePlayerName(ClientController.Instance.ChatFilter, playerName);
        var invalidationErrorsLocalized = new List<string>();
        foreach (string error in invalidationErrors) {
          invalidationErrorsLocalized.Add(Localization.Get(error));
        }
        if (invalidationErrorsLocalized.Count > 0) {
          GameDialog.ShowOk(string.Join("\n", invalidationErrorsLocalized.ToArray()));
        } else {
          TextInputDialog.Hide(config.Token);
          int changingNameToken = GameDialog.Show(Localization.Get("ChangingName"));
          ClientController.Instance.ChangePlayerName(playerName, untypedResponse => {
            GameDialog.Hide(changingNameToken);
            // Only success updates the displayed name; an ErrorMessage gets no extra dialog here,
            // and any other response type shows an internal error.
            if (untypedResponse is SuccessMessage) {
              NameField.text = playerName;
            } else if (!(untypedResponse is ErrorMessage)) {
              XDebug.LogWarning("Unhandled response: {0}", untypedResponse);
              GameDialog.ShowOk(Localization.Get("InternalError"));
            }
          });
        }
      }
    });
    config.AddCancelButton();
    TextInputDialog.Show(config);
  }

  /// <summary>
  /// Returning '\0' rejects the typed character; allowed characters are those in PlayerNameChars.
  /// </summary>
  private char playerNameValidateChar(string text, int charIndex, char ch) {
    return AccountDataShared.PlayerNameChars.IndexOf(ch) >= 0 ? ch : '\0';
  }

  private void onProfilePortraitButtonClicked() {
    if(XDebug.Verify(IsMe) == false) {
      return;
    }

    if(SceneSingleton<MainMenu2>.IsInstantiated) {
      SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.PortraitSelect);
    }
  }

  /// <summary>
  /// Opens a main menu panel directly instead of building a link URL.
  /// </summary>
  private void onLinkToObvaBexButtonClicked() {
     SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.LinkRegisterRhinoAccountPanel);
  }

  /// <summary>
  /// Shows the waiting dialog with a cancel button and keeps its token so a cancel or a link
  /// confirmation can close it.
  /// </summary>
  private void onLinkToOAuthProviderClicked(OAuthProvider oauthProvider) {
    if(XDebug.Verify(IsMe) == false) {
      return;
    }

    string message = Localization.Get("OAuthLoginWithBrowser");
    string cancelButtonText = Localization.Get("Cancel");
    LoginWithBrowserDialogToken = GameDialog.Show(message, cancelButtonText, onLoginWithBrowserCancel);

    // The URL is opened by the ProxyButton that invoked us. We'll get more details from the server soon.
  }

  private void onLoginWithBrowserCancel(int dialogToken) {
    hideLoginWithBrowserDialog();
  }

  /// <summary>
  /// A failed fetch clears the code, which disables the link buttons; a success stores it with its
  /// time so UpdateProfileData can tell when it turns 30 minutes old.
  /// </summary>
  private void onLinkOAuthBrowserLinkCodeReceived(XResult<string> linkCodeXResult) {
    if(linkCodeXResult.IsFaulted) {
      XDebug.LogWarning("Failed to get oauth link code: {0}", linkCodeXResult.Error);
      LinkCode = null;
    } else {
      LinkCode = linkCodeXResult.Result;

      LinkCodeTime = DateTime.UtcNow;
    }

    UpdateLinkedOAuthProviders();
  }

  private void hideLoginWithBrowserDialog() {
    GameDialog.Hide(LoginWithBrowserDialogToken);
    LoginWithBrowserDialogToken = 0;
  }

  /// <summary>
  /// Server confirmation that a browser link finished: the waiting dialog closes, the code is
  /// cleared and the buttons refresh; a new code is requested on the next own-profile update.
  /// </summary>
  private void onAccountLinked(NetMessage untypedMessage) {
    if(XDebug.Verify(untypedMessage is LinkOAuthProviderBrowserLinked_FeCl) == false) {
      return;
    }

    hideLoginWithBrowserDialog();
    LinkCode = null;
    UpdateLinkedOAuthProviders();
  }

  /// <summary>
  /// Handles a local Google sign-in result. Success shows a cancellable modal when the main menu
  /// exists, whose closing cancels the link request through the token, then links the returned
  /// code; each error code shows its own message, and unknown codes log and show an internal error.
  /// </summary>
  private void onLoggedInWithGoogleLocally(LoginWithGoogleResult result) {
    switch(result.ErrorCode) {
      case LoginWithGoogleResultErrorCode.Success: {
        CancellationTokenSource cancel = new CancellationTokenSource();
        if (SceneSingleton<MainMenu2>.IsInstantiated) {
          SceneSingleton<MainMenu2>.Instance.ShowCancelModalPanel(Localization.Get("MainMenu_AccountLinking"), true);
          CancelModalPanel.Instance.Closed += onClosed;
          // The local function removes itself from Closed before cancelling, so one modal closing
          // cancels once.
          void onClosed(object sender, CancelModalPanelClosedEventArgs args) {
            CancelModalPanel.Instance.Closed -= onClosed;
            cancel.Cancel();
          }
        }
        OAuthProvider oauthProvider = OAuthProvider.Google;
        ClientController.Instance.LinkOAuth(oauthProvider, result.Code, cancel.Token, onOAuthLinked);
        break;
      }

      case LoginWithGoogleResultErrorCode.NetworkError: {
        GameDialog.ShowOk(Localization.Get("MainMenu_OAuthLinkError_NetworkError"));
        break;
      }

      case LoginWithGoogleResultErrorCode.Timeout: {
        GameDialog.ShowOk(Localization.Get("MainMenu_OAuthLinkError_Timeout"));
        break;
      }

      case LoginWithGoogleResultErrorCode.SignInCancelled: {
        GameDialog.ShowOk(Localization.Get("MainMenu_OAuthLinkError_Cancelled"));
        break;
      }

      case LoginWithGoogleResultErrorCode.SignInFailed: {
        GameDialog.ShowOk(Localization.Get("MainMenu_OAuthLinkError_SignInFailed"));
        break;
      }

      case LoginWithGoogleResultErrorCode.InternalError:
      case LoginWithGoogleResultErrorCode.CcgInternalError: {
        GameDialog.ShowOk(Localization.Get("InternalError"));
        break;
      }

      default: {
        XDebug.LogWarning("Unhandled login result: {0}", result.ErrorCode);
        GameDialog.ShowOk(Localization.Get("InternalError"));
        break;
      }
    }
  }

  /// <summary>
  /// Pops the cancel modal, refreshes the link buttons, then reports the localized error or a
  /// success message.
  /// </summary>
  private void onOAuthLinked(XResult result) {
    if(SceneSingleton<MainMenu2>.IsInstantiated) {
      SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.CancelModalPanel);
    }

    UpdateLinkedOAuthProviders();
    string message;
    if(result.IsFaulted) {
      message = Localization.Get(result.Error.ErrorMsg);
    } else {
      message = Localization.Get("MainMenu_AccountLinked");
    }

    GameDialog.ShowOk(message);
  }

  /// <summary>
  /// Disables the whole panel while the main menu's logout flow runs, and listens to modal state
  /// changes to re-enable it.
  /// </summary>
  private void onLogoutButtonClicked() {
    if (XDebug.Verify(IsMe) == false) {
      return;
    }

    Interactable = false;
    ModalStates.Instance.Changed += onModalStatesChangedDuringLogoutPanel;
    SceneSingleton<MainMenu2>.Instance.OnClickLogoutButton();
  }

  /// <summary>
  /// Re-enables the panel when a game dialog state is cleared.
  /// </summary>
  private void onModalStatesChangedDuringLogoutPanel(object sender, ModalStateChangedArgs args) {
    if (args.State == ModalState.GameDialog
    &&  args.Set == false) {
      Interactable = true;
    }
  }

  #endregion

  /// <summary>
  /// Switches on the tab of the page nearest the scroll position and reports whether it was off
  /// before, which callers use to decide on a sound. ignoreToggle is raised around the change so
  /// the tab listener does not treat it as a click, and try/finally keeps the counter balanced if
  /// the setter throws.
  /// </summary>
  private bool updateTabs() {
    bool changed = false;

    if(XDebug.Verify(activeTabs != null)) {
      int curPage = getCurPage();
      if(XDebug.Verify(curPage < activeTabs.Count && activeTabs[curPage] != null)) {
        changed = !activeTabs[curPage].isOn;

        // The natural "UI" response is to highlight the button
        // associated with this panel. The Toggle group for this panel
        // is monadic-- there's only ever one able to be on, so check it.
        try {
          ignoreToggle++;
          activeTabs[curPage].isOn = true;
        }
        finally {
          ignoreToggle--;
        }
      }
    }

    return changed;
  }

  /// <summary>
  /// Records when and where the drag began, for fast-swipe detection in OnEndDrag.
  /// </summary>
  public void OnBeginDrag(PointerEventData eventData) {
    refreshScrollPosition = false; // interrupt the automatic scroll (if in use)
    beginDragTime = Time.time;
    beginDragPos = eventData.position;
  }

  /// <summary>
  /// Finds the active panel whose left edge, as a normalized position, is closest to the current
  /// position. Example: three 400-wide panels in a 400-wide viewport give a range of 800 and edges
  /// at 0, 0.5 and 1; a position of 0.3 is nearest 0.5, so page 1. Returns 0 with no active panels.
  /// </summary>
  private int getCurPage() {
    if(XDebug.Verify(MiddlePanelScroll && activePanels != null && activePanels.Count > 0) == false)
      return 0;

    // The range is at least 1 so content no wider than the viewport does not divide by zero.
    float contentRange = XMath.Max(1, MiddlePanelScroll.content.rect.width - MiddlePanelScroll.viewport.rect.width);
    int theChosenOne = -1;
    float gap = float.MaxValue;
    float position = 0;

    // Panels are ordered Left to right, with the traverse along the while content
    for (int ii = 0; ii < activePanels.Count; ii++) {
      var t = XMath.Abs((position / contentRange) - MiddlePanelScroll.horizontalNormalizedPosition);
      if (t < gap) {
        gap = t;
        theChosenOne = ii;
      }
      position += activePanels[ii].rect.width;
    }

    return XMath.Max(0, theChosenOne);
  }

  /// <summary>
  /// Name of the nearest page's panel object, or null when no panel is active.
  /// </summary>
  private string curPageName {
    get {
      int page = getCurPage();
      if (XDebug.Verify(page >= 0 && page < activePanels.Count)) {
        return activePanels[page].gameObject.name;
      }
      return null;
    }
  }

  /// <summary>
  /// Index among active panels of the panel with this name, or -1 when no active panel has it.
  /// </summary>
  private int getPageIndex(string name) {
    if (XDebug.Verify(activePanels != null, "PlayerProfileDetailsPanel: activePanels is null")) {
      for (int ii = 0; ii < activePanels.Count; ii++) {
        if (string.Compare(activePanels[ii].gameObject.name, name) == 0) {
          return ii;
        }
      }
    }
    return -1;
  }

  /// <summary>
  /// Converts an active page index into the normalized position of its left edge, clamped to [0,1].
  /// Example: edges at 0 and 400 px with a range of 800 put page 1 at 0.5. A negative or
  /// out-of-range page gives 0.
  /// </summary>
  private float getScrollTarget(int page) {
    if (page < 0) {
      return 0;
    }

    float contentRange = XMath.Max(1, MiddlePanelScroll.content.rect.width - MiddlePanelScroll.viewport.rect.width);
    float targetPosition = 0;

    // Panels are ordered Left to right, with the traverse along the while content
    for (int ii = 0; ii < activePanels.Count; ii++) {
      if (activePanels[ii].gameObject.activeSelf) {
        if (ii == page) {
          return XMath.Clamp(targetPosition / contentRange, 0, 1);
        }
        targetPosition += activePanels[ii].rect.width;
      }
    }

    return 0;
  }

  /// <summary>
  /// Moves by delta pages, clamped to the active pages; returns false when clamping leaves the page
  /// unchanged, for example delta +1 on the last page.
  /// </summary>
  public bool ScrollPage(int delta) {
    if (XDebug.Verify(activePanels != null) == false)
      return false;

    int curPage = getCurPage();
    int targetPage = XMath.Clamp(curPage + delta, 0, activePanels.Count - 1);
    if (targetPage == curPage) {
      return false;
    }

    onClickTab(targetPage);
    return true;
  }

  /// <summary>
  /// Snaps to the nearest page on release, or one page further for a fast swipe, and schedules the
  /// animation that Update plays.
  /// </summary>
  public void OnEndDrag(PointerEventData eventData) {
    // automatic movement, if any, is done within an 'Update()'
    refreshScrollPosition = true;
    
    int adj = 0;

    // Check for 'fast swipe' - snap to the next page regardless of the swipe distance
    if ((Time.time - beginDragTime) <= FastSwipeTimeThreshold) {
      float delta = eventData.position.x - beginDragPos.x;
      if (XMath.Abs(delta) >= FastSwipeDistanceThreshold) {
        adj = delta > 0 ? -1 : 1;
      }
    }

    scrollSource = MiddlePanelScroll.horizontalNormalizedPosition;
    scrollTarget = getScrollTarget(XMath.Clamp(getCurPage() + adj, 0, activePanels.Count - 1));

    float contentRange = XMath.Max(1, MiddlePanelScroll.content.rect.width - MiddlePanelScroll.viewport.rect.width);
    // Duration is the pixel distance over ScrollSpeed, with 1000 used when the speed is not
    // positive. Example: 0.2 to 0.5 across an 800 px range is 240 px, which at 500 px/s takes 0.48
    // s.
    float distance = XMath.Abs(scrollTarget - scrollSource) * contentRange;

    scrollBeginTime = Time.time;
    scrollEndTime = scrollBeginTime + (distance / (ScrollSpeed > 0 ? ScrollSpeed : 1000));
  }

  /// <summary>
  /// During a drag the tab follows the nearest page, with a sound each time it changes.
  /// </summary>
  public void OnDrag(PointerEventData eventData) {
    if (updateTabs()) {
      var sound = GlobalSingleton<AudioData>.Instance.UiPanelTransitionMinor;
      if (sound != null) {
        sound.Play2D();
      }
    }
  }

  /// <summary>
  /// Starts an animated scroll to the tab's page with the same timing as OnEndDrag and plays a
  /// sound at once.
  /// </summary>
  private void onClickTab(int index) {
    // automatic movement is done within 'Update()'
    refreshScrollPosition = true;

    scrollSource = MiddlePanelScroll.horizontalNormalizedPosition;
    scrollTarget = getScrollTarget(XMath.Clamp(index, 0, activePanels.Count - 1));

    float contentRange = XMath.Max(1, MiddlePanelScroll.content.rect.width - MiddlePanelScroll.viewport.rect.width);
    float distance = XMath.Abs(scrollTarget - scrollSource) * contentRange;

    scrollBeginTime = Time.time;
    scrollEndTime = scrollBeginTime + (distance / (ScrollSpeed > 0 ? ScrollSpeed : 1000));

    var sound = GlobalSingleton<AudioData>.Instance.UiPanelTransitionMinor;
    if (sound != null) {
      sound.Play2D();
    }
  }

  /// <summary>
  /// Holds the running page-scroll coroutine, passed by reference when a page scroll is started.
  /// </summary>
  private Coroutine scrollPageCoroutine = null;

  #region Player Levels Panel

  /// <summary>
  /// Pooled level reward rows, reused as the list scrolls.
  /// </summary>
  private List<BaseRewardSlug> playerLevelSlugs = new List<BaseRewardSlug>();
  /// <summary>
  /// Player levels that carry rewards, in level order; rebuilt only for the local player.
  /// </summary>
  private List<PlayerLevelData> rewardLevels;
  private Coroutine scrollLevelCoroutine = null;

  /// <summary>
  /// Builds the level reward list for the local player only. Levels 1 through MaxPlayerLevel - 1
  /// with at least one reward are kept, and the first whose reward is unclaimed, or the first kept
  /// level when there is no claim data, marks the current index.
  /// </summary>
  private void initPlayerLevelPanel(bool isMe, bool setvpos = true) {
    if (XDebug.Verify(PlayerLevelScroll != null && PlayerLevelScroll.viewport != null && PlayerLevelScroll.content != null && PlayerLevelSlugPrefab != null) == false) {
      return;
    }
    if (isMe == false) {
      return;
    }

    rewardLevels = new List<PlayerLevelData>();
    int currentLevelIndex = -1;
    for (int level = 1, n = WorldDatabase.Instance.MaxPlayerLevel; level < n; level++)
    {
      var levelData = WorldDatabase.Instance.GetPlayerLevelData(level);
      if (XDebug.Verify(levelData != null) && levelData.Rewards != null && levelData.Rewards.Count > 0) {
        rewardLevels.Add(levelData);
          if (currentLevelIndex < 0)  {
            if (ClientController.Instance.ClaimedLevelRewards == null || !ClientController.Instance.ClaimedLevelRewards.Get(levelData.Level)) {
              currentLevelIndex = rewardLevels.Count - 1;
            }
          }
      }
    }

    // Content height is the padding plus one row height and spacing per reward level, never less
    // than the viewport; measuring the row height may create the first pooled row.
    float height = PlayerLevelPadding.top + PlayerLevelPadding.bottom + rewardLevels.Count * (getSlugHeight(PlayerLevelScroll, playerLevelSlugs, PlayerLevelSlugPrefab) + PlayerLevelSpacing);
    PlayerLevelScroll.ScrollHandler = onPlayerLevelScroll;

    height = XMath.Max(PlayerLevelScroll.viewport.rect.height, height);
    PlayerLevelScroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
    RefreshPlayerLevelScroll();

    if (setvpos) {
      // Position 1 is the top; the target is (count - index) / (count - 1), then clamped. Example:
      // 11 rewards with index 3 give 8/10 = 0.8. With nothing unclaimed the index clamps from -1
      // to 0, giving 11/10, clamped to 1. A single-entry list is skipped, avoiding division by
      // zero.
      if (XDebug.Verify(rewardLevels.Count > 1)) {
        currentLevelIndex = XMath.Clamp(currentLevelIndex, 0, rewardLevels.Count - 1);
        targetPlayerLevelScrollPos = (float)(rewardLevels.Count - currentLevelIndex) / (float)(rewardLevels.Count - 1);
        MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref scrollLevelCoroutine, doScrollVert(PlayerLevelScroll, XMath.Clamp(targetPlayerLevelScrollPos, 0f, 1f)));
      }
    }
  }

  /// <summary>
  /// Measures row height from a row under the content; GetComponentInChildren finds only active
  /// components by default, so with none active it uses the first pooled row, or instantiates one
  /// into the pool when the pool is empty. Returns 0 if the row or its RectTransform is null.
  /// </summary>
  private float getSlugHeight(NestedScrollRect scrollrect, List<BaseRewardSlug> slugs, BaseRewardSlug prefab)
  {
    // Find or create a prototype slug & find it's height
    var slug = scrollrect.content.GetComponentInChildren<BaseRewardSlug>();
    if (slug == null) {
      if (XDebug.Verify(slugs != null) == false)
        return 0;

      if (slugs.Count == 0) {
        slug = Instantiate(prefab, scrollrect.content);
        slugs.Add(slug);
      } else {
        slug = slugs[0];
      }
    }

    if (XDebug.Verify(slug != null) == false) {
      return 0;
    }
    var slugrt = slug.GetComponent<RectTransform>();
    if (XDebug.Verify(slugrt != null) == false) {
      return 0;
    }

    return slugrt.rect.height;
  }

  /// <summary>
  /// Rows sit at x 0; only their y varies.
  /// </summary>
  private static void setAnchoredPosition(Transform transform, float y) {
    var rt = transform.GetComponent<RectTransform>();
    if (XDebug.Verify(rt != null)) {
      rt.anchoredPosition = new Vector2(0, y);
    }
  }

  /// <summary>
  /// Reloads every visible level row's data, even for rows whose index did not change.
  /// </summary>
  public void RefreshPlayerLevelScroll() {
    refreshRewardScroll(PlayerLevelScroll, PlayerLevelSlugPrefab, playerLevelSlugs, PlayerLevelPadding, PlayerLevelSpacing, forceRefresh:true, setData:(ss, ii) => {
      var slug = ss as PlayerLevelSlug;
      if (XDebug.Verify(slug != null)) {
        slug.SetData(this, ii, rewardLevels[ii]);
      }
    });
  }

  public void RefreshMaatRewardScroll() {
    refreshRewardScroll(MaatRewardsScroll, MaatRewardSlugPrefab, maatRewardSlugs, MaatRewardPadding, MaatRewardSpacing, forceRefresh:true, setData:(ss, ii) => {
      var slug = ss as MaatRewardSlug;
      if (XDebug.Verify(slug != null)) {
        slug.SetData(this, ii, maatRewards[ii]);
      }
    });
  }

  /// <summary>
  /// Scroll handler: repositions rows and reloads data only for rows whose index changed.
  /// </summary>
  private void onPlayerLevelScroll(Vector2 value) {
    refreshRewardScroll(PlayerLevelScroll, PlayerLevelSlugPrefab, playerLevelSlugs, PlayerLevelPadding, PlayerLevelSpacing, forceRefresh:false, setData:(ss, ii) => {
      var slug = ss as PlayerLevelSlug;
      if (XDebug.Verify(slug != null)) {
        slug.SetData(this, ii, rewardLevels[ii]);
      }
    });
  }

  private void onMaatRewardScroll(Vector2 value) {
    refreshRewardScroll(MaatRewardsScroll, MaatRewardSlugPrefab, maatRewardSlugs, MaatRewardPadding, MaatRewardSpacing, forceRefresh:false, setData:(ss, ii) => {
      var slug = ss as MaatRewardSlug;
      if (XDebug.Verify(slug != null)) {
        slug.SetData(this, ii, maatRewards[ii]);
      }
    });
  }

  // The pool of slugs persists while the desired index is in a range, or it's number can be changed.
  // The pool of slugs can expand in either direction, to fit all indices in a list
  // The pool of slugs can contract in both directions, removing excess slugs that won't fit in the view or contiguous range
  // Any stale slug as made visible, it's 'setData' acion is called to configure content for the index.
  private void refreshRewardScroll(NestedScrollRect scrollrect, BaseRewardSlug prefab, List<BaseRewardSlug> slugs, RectOffset padding, float spacing, bool forceRefresh, Action<BaseRewardSlug, int> setData) {
    // Virtualized list: only rows near the viewport are active. Rows are reused from the pool in
    // order, new ones are instantiated when the pool runs short, and leftovers are deactivated
    // rather than destroyed.
    if (XDebug.Verify(scrollrect != null && prefab != null && slugs != null) == false) {
      return;
    }
    
    // Disabling a scroll rect disables its updates, so we end up with stale data & positions. 
    if (isActiveAndEnabled == false) {
      return;
    }

    // The row count comes from whichever reward list belongs to this scroll rect; an empty list
    // stops here.
    int n = scrollrect == MaatRewardsScroll ? maatRewards.Count : rewardLevels.Count;
    if (XDebug.Verify(n > 0) == false) {
      return;
    }

    // Scroll the list, positioning pool of slugs to make new, visible
    float ymin = scrollrect.content.anchoredPosition.y;
    float ymax = ymin + scrollrect.viewport.rect.height;
    float dy = getSlugHeight(scrollrect, slugs, prefab) + spacing;

    // Determine indices of visible elements in the list with a few extra to pad
    int ii = XMath.Clamp((int)(((ymin - padding.top) / dy) - 1), 0,n - 1);
    // ii and jj bound the rows to show: the viewport's top and bottom converted to indices, with
    // one extra row before and two after, clamped to the list. Example: offset 0, viewport 200,
    // paddings 10 and step 50 give ii = 0 and jj = 6 in a list of 10.
    int jj = XMath.Clamp((int)(((ymax + padding.bottom) / dy) + 2), 0, n - 1);

    // Reposition visible slugs & load data if missing
    int pool = 0;

    int index = ii;
    for (; index <= jj; ) {
      if (pool < slugs.Count) {
        var slug = slugs[pool];
        if (slug.gameObject.activeSelf == false) {
          slug.gameObject.SetActive(true);
        }
        // A reused row reloads only when it now shows a different index, unless a refresh is
        // forced.
        if (slug.Index != index || forceRefresh == true) {
          setData(slug, index);
        }
        // Index 0 gets the largest y: y = bottom padding + (n - index - 0.5) * step. Example: n
        // 10, step 50 and bottom padding 10 place index 0 at 485 and index 9 at 35.
        setAnchoredPosition(slug.transform, padding.bottom + ((n - index - .5f) * dy));

        index++;
        pool++;
      } else {
        break; 
      } 
    }

    // Also create more slugs & load data if needed
    if (index <= jj) {
      while (index <= jj) {
        var slug = Instantiate(prefab, scrollrect.content);
        if (slug.gameObject.activeSelf == false) {
          slug.gameObject.SetActive(true);
        }
        if (slug.Index != index || forceRefresh == true) {
          setData(slug, index);
        }
        setAnchoredPosition(slug.transform, padding.bottom + ((n - index - .5f) * dy));
        slugs.Add(slug);

        ++index;
        ++pool;
      }
    }

    // Hide the remaining slugs
    while(pool < slugs.Count) {
      var slug = slugs[pool];
      if (slug.gameObject.activeSelf == true) {
        slug.gameObject.SetActive(false);
      }
      pool++;
    }
 }
  #endregion


  #region Maat Panel

  private List<BaseRewardSlug> maatRewardSlugs = new List<BaseRewardSlug>();
  private List<PlayerMaatData> maatRewards;
  private Coroutine scrollMaatCoroutine = null;
  /// <summary>
  /// Nesting counter: while above 0, tab listeners ignore isOn changes; updateTabs raises and
  /// lowers it.
  /// </summary>
  private int ignoreToggle = 0;

  /// <summary>
  /// Builds the Maat reward list for the local player from thresholds 1 through MaxMaatIndex - 1
  /// that carry rewards, sized and filled like the level list.
  /// </summary>
  private void initMaatPanel(bool isMe, bool setvpos = true) {
    if (XDebug.Verify(MaatRewardsScroll != null && MaatRewardsScroll.viewport != null && MaatRewardsScroll.content != null && MaatRewardSlugPrefab != null) == false) {
      return;
    }
    if (isMe == false) {
      return;
    }

    // Sequence panel Rewards
    maatRewards = new List<PlayerMaatData>();
    int currentLevelIndex = -1;
    for (int maat = 1, n = WorldDatabase.Instance.MaxMaatIndex; maat < n; maat++)
    {
      var threshold = WorldDatabase.Instance.GetPlayerMaatData(maat);
      if (XDebug.Verify(threshold != null) && threshold.Rewards != null && threshold.Rewards.Count > 0) {
        maatRewards.Add(threshold);
      }
    }

    float height = MaatRewardPadding.top + MaatRewardPadding.bottom + maatRewards.Count * (getSlugHeight(MaatRewardsScroll, maatRewardSlugs, MaatRewardSlugPrefab) + MaatRewardSpacing);
    MaatRewardsScroll.ScrollHandler = onMaatRewardScroll;

    height = XMath.Max(MaatRewardsScroll.viewport.rect.height, height);
    MaatRewardsScroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

    RefreshMaatRewardScroll();

    if (setvpos) {
      if (XDebug.Verify(maatRewards.Count > 1)) {
        // currentLevelIndex is not updated in the loop above, so it clamps from -1 to 0; the
        // target (count - 0) / (count - 1) then exceeds 1 and the clamp below scrolls to the top.
        currentLevelIndex = XMath.Clamp(currentLevelIndex, 0, maatRewards.Count - 1);
        targetMaatRewardScrollPos = (float)(maatRewards.Count - currentLevelIndex) / (float)(maatRewards.Count - 1);
        MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref scrollMaatCoroutine, doScrollVert(MaatRewardsScroll, XMath.Clamp(targetMaatRewardScrollPos, 0f, 1f)));
      }
    }
  }

  #endregion


  #region Match History Panel

  /// <summary>
  /// Detaches and destroys every child row, shrinks the content to the viewport height and empties
  /// the pool. Rows are unparented first because Destroy is deferred to the end of the frame, so
  /// childCount would not drop and the loop would not end.
  /// </summary>
  private void clearMatchHistory() {
    if(XDebug.Verify(MatchHistoryScroll != null && MatchHistoryScroll.viewport != null && MatchHistoryScroll.content != null)) {
      while(MatchHistoryScroll.content.childCount > 0) {
        Transform transform = MatchHistoryScroll.content.GetChild(0);
        transform.SetParent(null);
        Destroy(transform.gameObject);
      }

      float height = MatchHistoryScroll.viewport.rect.height;
      MatchHistoryScroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
    }

    matchHistorySlugs.Clear();
  }

  /// <summary>
  /// Receives the server's match history, or null for a direct render. A reply is stored only when
  /// it belongs to the profile on screen, so a late reply for an earlier profile is ignored, and
  /// the stored history is reused on later visits. With no history the list is cleared.
  /// </summary>
  private void onRetrieveMatchHistory(NetMessage untypedMessage) {
    if(untypedMessage != null) {
      GetMatchHistoryMessage_FeCl message = untypedMessage as GetMatchHistoryMessage_FeCl;
      if(XDebug.Verify(message != null)) {
        if(message.Account == profile.Id && message.MatchHistory != null) {
          profile.MatchHistory = message.MatchHistory;
        }
      }
    }

    MatchHistory matchHistory = profile.MatchHistory;

    if(matchHistory == null) {
      clearMatchHistory();
      return;
    }

    if(XDebug.Verify(MatchHistoryScroll != null && MatchHistoryScroll.viewport != null && MatchHistoryScroll.content != null
        && MatchHistoryEntryPrefab != null)
    == false) {
      return;
    }

    // Content height fits every match plus padding, no less than the viewport.
    float height = MatchHistoryPadding.top + MatchHistoryPadding.bottom + (matchHistory.Count * (getMatchHistorySlugHeight() + MatchHistorySpacing));

    height = XMath.Max(MatchHistoryScroll.viewport.rect.height, height);
    MatchHistoryScroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

    MatchHistoryScroll.ScrollHandler = onMatchHistoryScroll;

    // The requested position is applied before rows are laid out, so the first refresh already
    // uses the matching offset.
    MatchHistoryScroll.verticalNormalizedPosition = XMath.Clamp(targetMatchHistoryScrollPos, 0f, 1f);

    refreshMatchHistoryScroll(true);
  }

  /// <summary>
  /// Same prototype lookup as getSlugHeight, for match rows and the match pool.
  /// </summary>
  private float getMatchHistorySlugHeight() {
    // Find or create a prototype slug & find it's height
    var entry = MatchHistoryScroll.content.GetComponentInChildren<MatchHistoryEntry>();
    if (entry == null) {
      if (XDebug.Verify(matchHistorySlugs != null) == false)
        return 0;

      if (matchHistorySlugs.Count == 0) {
        entry = Instantiate(MatchHistoryEntryPrefab, MatchHistoryScroll.content);
        matchHistorySlugs.Add(entry);
      } else {
        entry = matchHistorySlugs[0];
      }
    }

    if (XDebug.Verify(entry != null) == false) {
      return 0;
    }
    var entryRt = entry.GetComponent<RectTransform>();
    if(XDebug.Verify(entryRt != null) == false) {
      return 0;
    }

    return entryRt.rect.height;
  }

  private void onMatchHistoryScroll(Vector2 value) {
    refreshMatchHistoryScroll(false);
  }

  /// <summary>
  /// Same pooled layout as refreshRewardScroll, over matches sorted by time; row data also takes
  /// the profile id and a flag set from whether the main menu scene exists.
  /// </summary>
  private void refreshMatchHistoryScroll(bool forceRefresh) {
    if(XDebug.Verify(profile != null) == false) {
      return;
    }

    if(profile.MatchHistory == null) {
      return;
    }

    List<MatchEntry> entries = profile.MatchHistory.GetSortedByTime();
    int n = entries.Count;
    if(n <= 0) {
      return;
    }

    bool isCanvasRenderModeCameraOrWorldSpace = SceneSingleton<MainMenu2>.IsInstantiated;

    // Scroll the list, positioning pool of slugs to make new, visible
    float ymin = MatchHistoryScroll.content.anchoredPosition.y;
    float ymax = ymin + MatchHistoryScroll.viewport.rect.height;
    float dy = getMatchHistorySlugHeight() + MatchHistorySpacing;

    // Determine indices of visible elements in entries with a few extra to pad
    int ii = XMath.Clamp((int)(((ymin - MatchHistoryPadding.top) / dy) - 1), 0, n - 1);
    int jj = XMath.Clamp((int)(((ymax + MatchHistoryPadding.bottom) / dy) + 2), 0, n - 1);

    // Reposition visible slugs & load data if missing
    int pool = 0;

    // If the panel is tall enough to fit all current match histories, need to move the list to the bottom on the content window
    float pad = MatchHistoryPadding.bottom;
    float vh = MatchHistoryScroll.viewport.rect.height;
    float ch = (MatchHistoryPadding.top + MatchHistoryPadding.bottom + (entries.Count * (getMatchHistorySlugHeight() + MatchHistorySpacing))); 
    // When all rows fit inside the viewport, the unused height is added to the offset. Example:
    // viewport 600, three rows of step 100 and paddings of 10 make the content 320, so the offset
    // grows from 10 to 290 and rows land at y 540, 440 and 340.
    if (ch < vh) {
      pad += vh - ch;
    }

    int index = ii;
    for(; index <= jj; ) {
      if(pool < matchHistorySlugs.Count) {
        MatchHistoryEntry prototypeSlug = matchHistorySlugs[pool];
        if(prototypeSlug.gameObject.activeSelf == false) {
          prototypeSlug.gameObject.SetActive(true);
        }
        if(prototypeSlug.Index != index || forceRefresh == true) {
          prototypeSlug.SetData(this, index, profile.Id, entries[index], isCanvasRenderModeCameraOrWorldSpace, showBorder: false);
        }
        setAnchoredPosition(prototypeSlug.transform, pad + (((n - index) - .5f) * dy));

        index++;
        pool++;
      }
      else {
        break;
      }
    }

    // Also create more slugs & load data if needed
    if(index <= jj) {
      while(index <= jj) {
        MatchHistoryEntry newSlug = Instantiate(MatchHistoryEntryPrefab, MatchHistoryScroll.content);
        if(newSlug.gameObject.activeSelf == false) {
          newSlug.gameObject.SetActive(true);
        }
        if(newSlug.Index != index || forceRefresh == true) {
          newSlug.SetData(this, index, profile.Id, entries[index], isCanvasRenderModeCameraOrWorldSpace, showBorder: false);
        }
        setAnchoredPosition(newSlug.transform, pad + (((n - index) - .5f) * dy));
        matchHistorySlugs.Add(newSlug);

        ++index;
        ++pool;
      }
    }

    // Hide the remaining slugs
    for(; pool < matchHistorySlugs.Count; ++pool) {
      MatchHistoryEntry prototypeSlug = matchHistorySlugs[pool];
      if(prototypeSlug.gameObject.activeSelf == true) {
        prototypeSlug.gameObject.SetActive(false);
      }
    }
  }

  /// <summary>
  /// Hovering a match row selects its game id for Ctrl+C.
  /// </summary>
  public void OnPointerEnter(MatchHistoryEntry matchHistoryEntry, PointerEventData eventData) {
    selectedMatchHistoryId = matchHistoryEntry.GameId;
  }

  /// <summary>
  /// Cleared only if the row being left is the selected one, so a late exit from an earlier row
  /// keeps a newer selection.
  /// </summary>
  public void OnPointerExit(MatchHistoryEntry matchHistoryEntry, PointerEventData eventData) {
    if(selectedMatchHistoryId == matchHistoryEntry.GameId) {
      selectedMatchHistoryId = DBID.Invalid;
    }
  }
  #endregion

  /// <summary>
  /// Switches the panel to another player's profile. The current profile, page and match history
  /// position are pushed first so back can return. If the target was visited less than RefreshTime
  /// ago, its cached data is shown directly on the current page; otherwise the main menu reopens
  /// this panel for that player.
  /// </summary>
  public void BrowsePlayerProfile(PlayerEntryContext playerEntry) {
    if(XDebug.Verify(playerEntry != null) == false) {
      return;
    }

    // Choosing the profile already shown does nothing.
    if(profile.Id == playerEntry.Id) {
      return;
    }

    string curPage = curPageName;
    history.Add(new HistoryNode(profile, curPage, MatchHistoryScroll.verticalNormalizedPosition));
    // The search runs after the push, but the pushed node has a different id, so only earlier
    // visits can match.
    int index = history.FindIndex(ii => ii.Profile.Id == playerEntry.Id);
    if (index >= 0 && XTime.Milliseconds - history[index].Profile.Time < RefreshTime) {
      UpdateProfileData(history[index].Profile, curPage, history[index].ScrollPos);
    } else {
      if(SceneSingleton<MainMenu2>.IsInstantiated) {
        SceneSingleton<MainMenu2>.Instance.ShowPanel(panel, immediate: false, param: new ShowPlayerProfileParams(playerEntry, page: curPage, clearHistory: false));
      }
    }
  }

  /// <summary>
  /// With no history the modal state is cleared, closing the panel. Otherwise the last node is
  /// popped and shown directly if its data is younger than RefreshTime, or reopened through the
  /// main menu with its id, page and scroll position.
  /// </summary>
  private void onBackButtonClicked() {
    if (history.Count == 0) {
        ModalStates.Instance.Clear(modalState, this);
        return;
    }

    HistoryNode back = history[history.Count - 1];
    history.RemoveAt(history.Count - 1);

    if (XTime.Milliseconds - back.Profile.Time < RefreshTime) {
      UpdateProfileData(back.Profile, back.Page, back.ScrollPos);
    } else {
      if(SceneSingleton<MainMenu2>.IsInstantiated) {
        SceneSingleton<MainMenu2>.Instance.ShowPanel(panel, immediate: false, param: new ShowPlayerProfileParams(back.Profile.Id, clearHistory:false, page:back.Page, scrollPos: back.ScrollPos, profileData: back.Profile));
      }
    }
  }

  /// <summary>
  /// Builds the context menu for a player in a match row. Watch and Profile are always listed,
  /// Watch enabled only for a valid game in the main menu. Social items need another, non-mob
  /// player and a social system: Challenge when allowed, Follow when neither blocked nor followed,
  /// Unfollow when followed, Block when not blocked, Unblock when blocked.
  /// </summary>
  public void OnClickMatchHistoryPlayer(PlayerEntryContext playerEntry, RectTransform clickedTransform, PointerEventData data) {
    if(XDebug.Verify(playerEntry != null
      && clickedTransform != null
      && ContextMenu != null)
    == false) {
      return;
    }

    DBID accountId = playerEntry.Id;

    bool canWatch = playerEntry.GameId != DBID.Invalid && SceneSingleton<MainMenu2>.IsInstantiated;
    bool canViewProfile = true;
    bool mayChallenge = (accountId != ClientController.Instance.AccountId) && (!playerEntry.IsMob) && (ClientController.Instance.Social != null);
    bool canChallenge = mayChallenge && GlobalSingleton<ClientSocialManager>.Instance.CanChallenge(accountId);
    bool candFollow = mayChallenge && ClientController.Instance.Social.IsBlocking(accountId) == false;
    bool mayUnblock = mayChallenge && ClientController.Instance.Social.IsBlocking(accountId);
    bool canFollow = mayChallenge && candFollow == true && ClientController.Instance.Social.IsFollowing(accountId) == false;
    bool canUnfollow = mayChallenge && ClientController.Instance.Social.IsFollowing(accountId);

    List<STuple<string, Action<MatchEntryContext>, bool>> items = new List<STuple<string, Action<MatchEntryContext>, bool>>();
    items.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Watch", e => onClickContextWatch(e, accountId), canWatch));
    items.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Profile", onClickContextProfile, canViewProfile));
    if (canChallenge) {
      items.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Challenge", ctx =>
      {
        GlobalSingleton<ClientSocialManager>.Instance.ConfirmChallenge(accountId, act => {
          onClickContextSocialAction(ctx, act);
        });
      }, true));
    }
    
    if (canFollow) {
      items.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Follow", ctx => onClickContextSocialAction(ctx, SocialAction.Follow), true));
    }
    
    if(canUnfollow) {
      items.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Unfollow", ctx => onClickContextSocialAction(ctx, SocialAction.Unfollow), true));
    }

    if (candFollow) {
      items.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Block", ctx => {
        GlobalSingleton<ClientSocialManager>.Instance.ConfirmBlock(accountId, () => {
          onClickContextSocialAction(ctx, SocialAction.Block);
        });
      }, true));
    }
    
    if (mayUnblock) {
      items.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Unblock", ctx => onClickContextSocialAction(ctx, SocialAction.Unblock), true));
    }

    ContextMenu.Show(clickedTransform.position, playerEntry, items);
  }

  /// <summary>
  /// Forwards to the public handler with the clicked player's id as point of view.
  /// </summary>
  private void onClickContextWatch(MatchEntryContext matchEntry, DBID pov) {
    OnClickContextWatch(matchEntry, pov);
  }

  /// <summary>
  /// Requests a replay of the match; the handler registered on this behaviour passes a replay reply
  /// to the client controller with pov as viewpoint and flags error or unexpected replies through
  /// Verify.
  /// </summary>
  public void OnClickContextWatch(MatchEntryContext matchEntry, DBID pov) {
    if(XDebug.Verify(matchEntry != null && matchEntry.GameId != DBID.Invalid)) {
      if(XDebug.Verify(ClientController.Instance.IsLoggedIn)) {
        // Send a message to the server to look for the match, responding with either a Success or Error message
        var messageId = ClientController.Instance.RegisterMessageHandler(
          behaviour: this,
          callback: (untypedResponse, callCtx) => {
            switch (untypedResponse.EMessage) {
              case EMessage.Error: {
                ErrorMessage untypedError = untypedResponse as ErrorMessage;
                string message = untypedError != null ? untypedError.Error : "Cast error";
                XDebug.Verify(false, "Error={0}", message);
                  break;
              }
              case EMessage.Replay: {
                ClientController.Instance.HandleReplayMessage(untypedResponse as Replay_FeCl, pov);
                break;
              }
              default: {
                XDebug.Verify(false, "Unexpected response");
                break;
              }
            }
          }
        );
        ClientController.Instance.Send(new Replay_ClFe(messageId, matchEntry.GameId));
      }
    }
  }

  /// <summary>
  /// An entry that is not a player entry becomes null after the cast, which BrowsePlayerProfile
  /// rejects.
  /// </summary>
  private void onClickContextProfile(MatchEntryContext entry) {
    BrowsePlayerProfile(entry as PlayerEntryContext);
  }

  /// <summary>
  /// Social actions are refused in standalone mode; the action is stamped with the current UTC
  /// time.
  /// </summary>
  private void onClickContextSocialAction(MatchEntryContext entry, SocialAction action) {
    if(XDebug.Verify(ClientController.Instance.IsStandAlone == false) == false) {
      return;
    }

    PlayerEntryContext playerEntry = entry as PlayerEntryContext;
    if(XDebug.Verify(playerEntry != null) == false) {
      return;
    }

    GlobalSingleton<ClientSocialManager>.Instance.PerformSocialAction(action, playerEntry.Name, playerEntry.Id, playerEntry.Pic, DateTime.UtcNow);
  }

  /// <summary>
  /// Builds a display-only profile for a mob from a match entry. Level comes from the mob record
  /// found by the entry's picture; failing that, a negative RP is negated into the level, so RP -7
  /// gives level 7; otherwise 1. XP is that level's experience value, and ranking, wins and dates
  /// stay empty.
  /// </summary>
  public static PlayerProfileData GenerateMobProfileData(PlayerEntryContext playerEntry) {
    if (XDebug.Verify(playerEntry != null && playerEntry.IsMob == true) == false) {
      return null;
    }

    var profileData = new PlayerProfileData {
      Id = playerEntry.Id,
      Name = playerEntry.LocalizedName,
      Pic = playerEntry.Portrait,
      MobGuid = playerEntry.MobGuid,
      FavoriteCard = GUID.Invalid
    };
    int level = 1;
    var mob = WorldDatabase.Instance.TryGetMob(playerEntry.Pic);
    if (mob != null)
    {
      level = mob.Level;
    }
    else if (playerEntry.RP < 0)
    {
      level = -playerEntry.RP;
    }
    profileData.Level = level;
    int xp = 0;
    var levelData = WorldDatabase.Instance.GetPlayerLevelData(level);
    if (levelData != null)
    {
      xp = levelData.Experience;
    }

    profileData.XP = xp;
    profileData.Maat = 0;
    profileData.Wins = 0;
    profileData.Ranking = null;
    profileData.Creation = 0;
    profileData.TotalTimePlayed = 0;

    return profileData;
  }

  /// <summary>
  /// Builds a mob profile from an in-game player's setup data. The id is invalid, the level is
  /// clamped to 1 through MaxPlayerLevel (0 becomes 1), and XP is that level's experience value.
  /// </summary>
  public static PlayerProfileData GenerateMobProfileData(Player player) {
    if (XDebug.Verify(player != null && player.IsMob == true && player.SetupData != null) == false) {
      return null;
    }

    var profileData = new PlayerProfileData();

    profileData.Id = DBID.Invalid;
    profileData.Name = player.Name;
    profileData.Pic = player.SetupData.portrait;
    profileData.MobGuid = player.SetupData.mobGuid;

    profileData.Level = XMath.Clamp(player.SetupData.Level, 1, WorldDatabase.Instance.MaxPlayerLevel);
    int xp = 0;
    var levelData = WorldDatabase.Instance.GetPlayerLevelData(profileData.Level);
    if (levelData != null)
    {
      xp = levelData.Experience;
    }

    profileData.XP = xp;
    profileData.Maat = 0;
    profileData.Wins = 0;
    profileData.Ranking = null;
    profileData.Creation = 0;
    profileData.TotalTimePlayed = 0;
    profileData.FavoriteCard = GUID.Invalid;

    return profileData;
  }

}

}
