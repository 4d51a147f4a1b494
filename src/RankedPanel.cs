/*
 * Drives the ranked-play menu: an overview of the current season and the player's rank, ladder and
 * match-history tabs browsed through linked season, tier and league dropdowns, a promotion screen,
 * and the matchmaking controls of an embedded MatchPanel. Show restores saved selections, fills
 * the season dropdowns and picks a tab. A season change fetches SeasonInfo to refill the tiers, a
 * tier change refills the leagues, and a league change fetches the LeagueInfo that the two scroll
 * lists draw from. selectedSeasonIndex, selectedTier and selectedLeague are shared by both list
 * tabs, and each RankingCache callback checks that the panel still exists and is active before
 * touching the UI. The lists bind only the rows near the viewport, reusing pooled entry objects.
 */
namespace BrisaTec.Ccg
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using TMPro;
	using Moona;
	using BrisaTec;
	using BrisaTec.Util;
	using UnityEngine.SceneManagement;
	using UnityEngine;
	using UnityEngine.EventSystems;
	using UnityEngine.UI;
	using UnityEngine.Events;

	public class RankedPanel : XBandPanel<RankedPanel>
	{
		/// <summary>
		/// Links a tab's toggle, content panel, optional scroll view and an optional callback that
		/// runs when the panel becomes visible; the promotion tab has no toggle.
		/// </summary>
		private class TabData
		{
			public XToggle Toggle;
			public XPanel Panel;
			public ScrollRect Scroll;
			public Action OnShow;
		}

		/// <summary>
		/// Dropdown entries that carry the season, tier or league they stand for, so handlers read
		/// the selection from the option rather than from its display text.
		/// </summary>
		private class SeasonOption : Dropdown.OptionData
		{
			public SeasonData Season;
			public string Name;

			public SeasonOption(SeasonData season, string name)
			{
				Season = season;
				Name = name;
				text = name;
			}
		}

		private class TierOption : Dropdown.OptionData
		{
			public RankTier Tier;

			public TierOption(RankTier tier)
			{
				Tier = tier;
				text = Ranking.GetTierName(tier);
			}
		}

		private class LeagueOption : Dropdown.OptionData
		{
			public RankTier Tier;
			public DBID LeagueId;

			public LeagueOption(SeasonInfo seasonInfo, RankTier tier, DBID id, string name)
			{
				Tier = tier;
				LeagueId = id;
				// A missing league name is shown as a placeholder rather than leaving the caption
				// null.
				text = name != null ? name : "???";
			}
		}

		public RectTransform TabContainer;

		public XToggle OverviewButton;
		public XToggle LaddersButton;
		public XToggle ActionButton;

		public Transform PanelParent;

		public XPanel OverviewPanel;
		public Text SeasonName;
		public Text SeasonStart;
		public Text SeasonEnd;
		public Text SeasonWelcome;
		public Text LeagueName;
		public Text Rank;
		public Text RankPoints;
		public Text Record;
		public ScrollRect MedalsScroll;

		public XPanel LaddersPanel;
		public ProxyDropdown LaddersSeasons;
		public ProxyDropdown LaddersTiers;
		public ProxyDropdown LaddersLeagues;
		public ScrollRect LaddersScroll;
		public RankedLadderEntry LadderEntryPrefab;
		/// <summary>
		/// Row height in content units: each row sits at -index * spacing, and the content height
		/// is count * spacing.
		/// </summary>
		public float LadderEntrySpacing = 25f;

		public XPanel ActionPanel;
		public ProxyDropdown ActionSeasons;
		public ProxyDropdown ActionTiers;
		public ProxyDropdown ActionLeagues;
		public ScrollRect ActionScroll;
		public RankedMatchEntry MatchEntryPrefab;
		public float ActionEntrySpacing = 25f;
		public MatchPanel MatchPanelInstance;

		public Sprite MovementEven;
		public Sprite MovementUp;

		public Color ColorEven = new Color32(128, 128, 128, 255);
		public Color ColorUp = new Color32(0x3f, 0xff, 0x3d, 0xff);
		public Color ColorDown = new Color32(0xff, 0, 0, 0xff);
		public Color Background0 = Color.gray;
		public Color Background1 = Color.black;
		public Color GrayText = new Color32(179, 179, 179, 255);

		public XPanel PromotionPanel;
		public TypogenicText PromotionText;
		public TypogenicText PromotionStatusText;

		public MatchHistoryContextMenu ContextMenu;

		public Text ErrorText;

		/// <summary>
		/// Localization key of the intro that MatchPanel shows when the player is not queued.
		/// </summary>
		private const string MatchIntro = "RankedMenu_Intro";

		/// <summary>
		/// Fixed to Ranked; matchmaking events for any other match type are ignored.
		/// </summary>
		private MatchType matchType = MatchType.Ranked;

		private ToggleGroup tabsToggleGroup = null;
		private XPanel currentTab = null;

		/// <summary>
		/// Selection shared by the Ladders and Action tabs; DBID.Invalid means no league is chosen,
		/// which blocks every list fetch.
		/// </summary>
		private int selectedSeasonIndex;
		private RankTier selectedTier;
		private DBID selectedLeague = DBID.Invalid;

		/// <summary>
		/// Saved state to restore; update() applies it once and then sets it to null.
		/// </summary>
		private RankedPanelParams panelParams;
		/// <summary>
		/// Set on the first Show and never cleared in this class, so selection setup from params or
		/// ranking happens once per panel instance.
		/// </summary>
		private bool initializing;
		private bool initialized;

		/// <summary>
		/// One-time initial scroll shared by both list tabs. Whichever list loads first uses
		/// initialScrollTarget (a saved normalized position, or -1 for the default) and then sets
		/// hasInitiallyScrolled.
		/// </summary>
		private bool hasInitiallyScrolled;
		private float initialScrollTarget = -1f;

		/// <summary>
		/// Pools of row objects reused by the scroll handlers; they only grow, and surplus rows are
		/// deactivated.
		/// </summary>
		private List<RankedLadderEntry> ladderEntries = new List<RankedLadderEntry>();
		private List<RankedMatchEntry> matchEntries = new List<RankedMatchEntry>();

		/// <summary>
		/// True while the client's matchmaking queue is for Ranked; false when no ClientController
		/// exists.
		/// </summary>
		public bool IsMatchmaking
		{
			get { return ClientController.IsInstantiated && ClientController.Instance.MatchQueueMatchType == matchType; }
		}

		/// <summary>
		/// Response token of the pending queue request; 0 means none is registered.
		/// </summary>
		private ulong matchToken = 0;

		/// <summary>
		/// Time.time after which Update next refreshes the deck text; UpdateInterval also paces the
		/// promotion dot animation and the league polling.
		/// </summary>
		private float nextUpdate;
		private const float UpdateInterval = 0.25f;

		/// <summary>
		/// Handles of the two promotion coroutines; each coroutine sets its own handle to null when
		/// it runs to the end.
		/// </summary>
		private Coroutine promotionTextUpdate;
		private Coroutine promotionMessageUpdate;
		/// <summary>
		/// Last status text shown on the promotion screen, and the dot phase (0 to 2) that
		/// replaceDots cycles through.
		/// </summary>
		private string lookingText;
		private int dotCount;

		/// <summary>
		/// Player's tier in the current season, computed with season index -1 when there is no
		/// current season, and RankTier.None when no ClientController exists.
		/// </summary>
		public RankTier MyRankTier { get { return ClientController.IsInstantiated ? Ranking.GetRankTier(ClientController.Instance.Ranking, MTSingleton<WorldDatabase>.Instance.seasondb?.GetCurrent()?.Index ?? -1) : RankTier.None; } }

		/// <summary>
		/// Per-tier switches from the game settings, indexed by the numeric value of MyRankTier.
		/// </summary>
		public bool AllowAiMatch { get { return ClientController.Instance.GameSettings.RankedCanMatchVsAi[(int)MyRankTier]; } }
		public bool AllowExpandedWindow { get { return true; } }
		public bool AllowCasualPlayersInRanked { get { return ClientController.Instance.GameSettings.RankedCanMatchVsCasual[(int)MyRankTier]; } }

		/// <summary>
		/// Captures the live state for the panel stack: tab index, selections, the current tab's
		/// normalized scroll position (0 when the tab has no scroll view) and, if the profile panel
		/// is open, its own params so it can be reopened on return.
		/// </summary>
		public RankedPanelParams GetPanelParams()
		{
			float scrollPos = 0f;
			var tabData = getTabData(currentTab);
			if (tabData != null && tabData.Scroll != null)
			{
				scrollPos = tabData.Scroll.verticalNormalizedPosition;
			}

			ShowPlayerProfileParams playerProfileParams = null;
			if (PlayerProfileDetailsPanel.IsInstantiated && PlayerProfileDetailsPanel.Instance.IsActive())
			{
				playerProfileParams = PlayerProfileDetailsPanel.Instance.GetPanelParams();
			}
			return new RankedPanelParams(tabIndex, selectedSeasonIndex, selectedTier, selectedLeague, scrollPos, playerProfileParams);
		}

		/// <summary>
		/// Tabs in the order they are added in Awake; that order defines the tab indices stored in
		/// RankedPanelParams.
		/// </summary>
		private List<TabData> tabs = new List<TabData>();

		private TabData getTabData(XToggle toggle)
		{
			return tabs.Find(ii => ii.Toggle == toggle);
		}

		private TabData getTabData(XPanel panel)
		{
			return tabs.Find(ii => ii.Panel == panel);
		}

		/// <summary>
		/// Index of currentTab in tabs, falling back to 0 (Overview) when no tab has been set.
		/// </summary>
		private int tabIndex
		{
			get
			{
				int idx = tabs.FindIndex(ii => ii.Panel == currentTab);
				return idx >= 0 ? idx : 0;
			}
		}

		/// <summary>
		/// Registers a clickable tab: localizes its label, hides the panel, joins the toggle to the
		/// shared ToggleGroup and turns on only the first tab added. The listener ignores
		/// toggle-off events, so a tab switch makes one setTab call, from the toggle that turns on.
		/// </summary>
		private void addTab(string label, XToggle button, XPanel panel, ScrollRect scroll, Action onShow = null)
		{
			if (XDebug.Verify(button != null && panel != null))
			{
				var comp = button.gameObject.GetComponentInChildrenCreateProxies<TextMeshProUGUI>();
				if (XDebug.Verify(comp != null))
				{
					comp.text = Localization.Get(label);
				}
				tabs.Add(new TabData
				{
					Toggle = button,
					Panel = panel,
					Scroll = scroll,
					OnShow = onShow,
				});
				button.onValueChanged.AddListener(value => { if (value) { onTabClicked(button); } });
				panel.Hide(true);
				if (XDebug.Verify(tabsToggleGroup != null))
				{
					var toggle = button.GetComponent<Toggle>();
					if (XDebug.Verify(toggle != null))
					{
						toggle.group = tabsToggleGroup;
					}
				}
				button.isOn = tabs.Count == 1;
			}
		}

		/// <summary>
		/// Registers a tab without a toggle; it can only be shown through setTab, as the promotion
		/// flow does.
		/// </summary>
		private void addTab(XPanel panel, Action onShow = null)
		{
			if (XDebug.Verify(panel != null))
			{
				tabs.Add(new TabData
				{
					Toggle = null,
					Panel = panel,
					OnShow = onShow,
				});
				panel.Hide(true);
			}
		}

		protected override void Awake()
		{
			base.Awake();

			if (XDebug.Verify(LaddersScroll != null))
			{
				LaddersScroll.Normalize(1f);
				// Removing the existing listeners first leaves onLaddersScroll as the only
				// handler, and it redraws the visible rows on each scroll.
				LaddersScroll.onValueChanged.RemoveAllListeners();
				LaddersScroll.onValueChanged.AddListener(onLaddersScroll);
			}
			if (XDebug.Verify(ActionScroll != null))
			{
				ActionScroll.Normalize(1f);
				ActionScroll.onValueChanged.RemoveAllListeners();
				ActionScroll.onValueChanged.AddListener(onActionScroll);
			}

			if (XDebug.Verify(TabContainer != null))
			{
				tabsToggleGroup = TabContainer.GetComponentInParent<ToggleGroup>();
			}

			// The call order fixes the indices: Overview 0, Ladders 1, Action 2, Promotion 3.
			addTab("RankedTabOverview", OverviewButton, OverviewPanel, null);
			addTab("RankedTabLadders", LaddersButton, LaddersPanel, LaddersScroll, onShowLaddersPanel);
			addTab("RankedTabAction", ActionButton, ActionPanel, ActionScroll, onShowActionPanel);
			addTab(PromotionPanel);
		}

		/// <summary>
		/// Unsubscribes from ClientController events so a destroyed panel receives no further
		/// callbacks.
		/// </summary>
		protected override void OnDestroy()
		{
			cleanup();
			base.OnDestroy();
		}

		/// <summary>
		/// Stores the restore params on the instance. An existing instance gets them before it is
		/// shown, so Show can read them; a new instance can only receive them after the base call
		/// has created it.
		/// </summary>
		public static bool InstantiateAndShow(RankedPanel prefab, Transform parent, object rankedParams, bool pushed, bool immediate = false)
		{
			if (instance != null)
			{
				instance.panelParams = rankedParams as RankedPanelParams;
				return InstantiateAndShow(EPanel.Ranked, prefab, parent, pushed, immediate);
			}

			bool retVal = InstantiateAndShow(EPanel.Ranked, prefab, parent, pushed, immediate);
			if (retVal)
			{
				instance.panelParams = rankedParams as RankedPanelParams;
			}
			return retVal;
		}

		public override void Show(bool immediate = false, object param = null)
		{
			base.Show(immediate, param);
			// Removing before adding keeps one subscription per handler, however many times Show
			// runs.
			ClientController.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
			ClientController.Instance.OnMatchMakingDataChanged += onMatchMakingDataChanged;
			ClientController.Instance.RankingUpdated -= onRankingUpdated;
			ClientController.Instance.RankingUpdated += onRankingUpdated;

			int requestedTabIndex = -1;

			// On the first Show, takes the season from params or the current season, and the tier
			// and league from params or the player's ranking; a saved tab index is clamped to
			// 0..3.
			if (!initializing)
			{
				initializing = true;
				SeasonDatabase seasondb = MTSingleton<WorldDatabase>.Instance.seasondb;
				if (XDebug.Verify(seasondb != null))
				{
					if (panelParams != null)
					{
						selectedSeasonIndex = panelParams.SelectedSeasonIndex;
					}
					else
					{
						SeasonData season = seasondb.GetCurrent();
						if (season != null)
						{
							selectedSeasonIndex = season.Index;
						}
					}
				}

				if (panelParams != null)
				{
					selectedTier = panelParams.Tier;
					selectedLeague = panelParams.League;
					requestedTabIndex = panelParams.Tab.Clamp(0, tabs.Count - 1);
				}
				else
				{
					var ranking = ClientController.Instance.Ranking;
					if (ranking != null)
					{
						selectedTier = ranking.GetRankTier(selectedSeasonIndex);
						selectedLeague = ranking.GetLeague(selectedSeasonIndex);
					}
				}

				// update() fills the season dropdowns before the setOption calls look for the
				// saved options. A dropdown whose options are not loaded yet, or that has no
				// match, keeps its value.
				update();

				setOption(LaddersSeasons, (SeasonOption o) => o.Season.Index == selectedSeasonIndex);
				setOption(ActionSeasons, (SeasonOption o) => o.Season.Index == selectedSeasonIndex);
				setOption(LaddersTiers, (TierOption o) => o.Tier == selectedTier);
				setOption(ActionTiers, (TierOption o) => o.Tier == selectedTier);
				setOption(LaddersLeagues, (LeagueOption o) => o.LeagueId == selectedLeague);
				setOption(ActionLeagues, (LeagueOption o) => o.LeagueId == selectedLeague);

				initialized = true;
			}

			// A pending promotion takes over the panel, and the requested tab is not applied.
			if (!tryInitiatePromotion() && tabs.IsValidIdx(requestedTabIndex))
			{
				if (tabs[requestedTabIndex].Toggle != null)
				{
					tabs[requestedTabIndex].Toggle.isOn = true;
				}
				setTab(tabs[requestedTabIndex], true);
			}

			if (XDebug.Verify(ContextMenu != null))
			{
				ContextMenu.Hide(true);
			}

			// In standalone mode the match panel is not initialized. Otherwise it is set up and
			// shown, then reflects any queue in progress (auto-ready queues as MatchOnDeck) or
			// shows the intro.
			if (ClientController.Instance.IsStandAlone)
			{
				update();
			}
			else
			{
				MatchPanelInstance.Init(matchType, null, onBackClicked, cancelMatch, AllowAiMatch, AllowExpandedWindow, AllowCasualPlayersInRanked);
				MatchPanelInstance.Show(true);
				if (IsMatchmaking)
				{
					if (ClientController.Instance.MatchTriggerAutoReady)
					{
						onMatchMakingDataChanged(ClientController.MatchMakingEvent.MatchOnDeck, matchType);
					}
					else
					{
						onMatchMakingDataChanged(ClientController.MatchMakingEvent.StatusUpdate, matchType);
					}
				}
				else
				{
					MatchPanelInstance.ShowIntro(MatchIntro);
				}
				update();
			}
		}

		private void onRankingUpdated(object sender, EventArgs args)
		{
			tryInitiatePromotion();
		}

		/// <summary>
		/// Detects a fresh promotion: the player is ranked this season but their rank tier differs
		/// from their league's tier. It then shows the promotion tab, starts the join flow and
		/// returns true, so Show skips the normal tab selection.
		/// </summary>
		private bool tryInitiatePromotion()
		{
			int seasonIdx = MTSingleton<WorldDatabase>.Instance.seasondb?.GetCurrent()?.Index ?? -1;

			// Are we in a league?
			bool hasRanking = Ranking.HasRanking(ClientController.Instance.Ranking, seasonIdx);

			// Are we in a different tier based on what we're ranked and leagued in?
			RankTier tier = Ranking.GetRankTier(ClientController.Instance.Ranking, seasonIdx);
			RankTier leagueTier = Ranking.GetLeagueTier(ClientController.Instance.Ranking, seasonIdx);

			// If so, that means we just ranked up
			if (hasRanking && tier != leagueTier)
			{
				setTab(getTabData(PromotionPanel), true);
				initPromotion();
				return true;
			}

			return false;
		}

		public override void Hide(bool immediate = false)
		{
			cleanup();
			base.Hide(immediate);
		}

		/// <summary>
		/// Runs from both Hide and OnDestroy; removing a handler that is not subscribed has no
		/// effect.
		/// </summary>
		private void cleanup()
		{
			if (ClientController.IsInstantiated)
			{
				ClientController.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
			}

			if (ClientController.IsInstantiated)
			{
				ClientController.Instance.RankingUpdated -= onRankingUpdated;
			}
		}

		/// <summary>
		/// Entering a list tab rebuilds its season dropdown, which starts the season, tier and
		/// league chain, then tries to draw the list at once if all dropdowns were set up before.
		/// </summary>
		private void onShowLaddersPanel()
		{
			updateLadders();
			getAndShowLadderData();
		}

		private void onShowActionPanel()
		{
			updateAction();
			getAndShowLadderData();
		}

		/// <summary>
		/// Returns the selected option as T, or null when the dropdown is missing or empty, its
		/// value is out of range, or the option is of another type.
		/// </summary>
		private T getCurrentOption<T>(Dropdown dropdown) where T : Dropdown.OptionData
		{
			if (!XDebug.Verify(dropdown != null))
			{
				return null;
			}

			if (dropdown.options == null || dropdown.options.Count == 0 || (!XDebug.Verify(dropdown.value < dropdown.options.Count)))
			{
				return null;
			}

			T option = dropdown.options[dropdown.value] as T;

			if (!XDebug.Verify(option != null))
			{
				return null;
			}

			return option;
		}

		/// <summary>
		/// Selects the first option the predicate accepts; with no match the value is left
		/// unchanged.
		/// </summary>
		private void setOption<T>(ProxyDropdown dropdown, Predicate<T> optionMatcher) where T : Dropdown.OptionData
		{
			int idx = dropdown.Instance.options.FindIndex(o => optionMatcher(o as T));
			if (idx >= 0)
			{
				dropdown.Value = idx;
			}
		}

		/// <summary>
		/// Each flag is set once its kind of dropdown has been filled. They are shared by both
		/// tabs, so list data is drawn only after seasons, tiers and leagues have each been
		/// initialized at least once.
		/// </summary>
		private bool initializedSeasonsDropdown, initializedLeaguesDropdown, initializedTiersDropdown;

		/// <summary>
		/// Does nothing unless a list tab is current. The Instance reads discard their results, so
		/// any effect comes from the property access itself.
		/// </summary>
		private void getAndShowLadderData()
		{
			if (currentTab == LaddersPanel)
			{
				var dummy = LaddersSeasons.Instance;
				dummy = LaddersTiers.Instance;
				dummy = LaddersLeagues.Instance;
			}
			else if (currentTab == ActionPanel)
			{
				var dummy = ActionSeasons.Instance;
				dummy = ActionTiers.Instance;
				dummy = ActionLeagues.Instance;
			}
			else
			{
				return;
			}

			if (!initializedSeasonsDropdown || !initializedLeaguesDropdown || !initializedTiersDropdown)
			{
				return;
			}

			updateLadderOrActionData();
		}

		/// <summary>
		/// Routes a data refresh to the list of the current tab; on other tabs it does nothing.
		/// </summary>
		private void updateLadderOrActionData()
		{
			if (currentTab == LaddersPanel)
			{
				updateLadderData();
			}
			else if (currentTab == ActionPanel)
			{
				updateActionData();
			}
		}

		/// <summary>
		/// Ctrl+C copying is checked every frame; the deck text refresh is throttled to once per
		/// UpdateInterval while the panel is active.
		/// </summary>
		private void Update()
		{
			updateKeyboardInput();

			if (IsActive() && Time.time > nextUpdate)
			{
				updateSelectedDeck();
				nextUpdate = Time.time + UpdateInterval;
			}
		}

		/// <summary>
		/// Game id of the match row under the pointer, or DBID.Invalid; set by OnPointerEnter and
		/// cleared by OnPointerExit.
		/// </summary>
		private DBID selectedRankedMatchEntryId;

		private void updateKeyboardInput()
		{
			// Copies the localized match id text of the hovered row to the system clipboard, logs
			// it and plays a sound.
			if (InputController.IsControlC && selectedRankedMatchEntryId != DBID.Invalid)
			{
				string str = Localization.GetFormatted("MatchId", selectedRankedMatchEntryId.GetHostAndIncrementor());
				XDebug.Log(str);
				GUIUtility.systemCopyBuffer = str;
				BrisaTec.Util.GlobalSingleton<AudioData>.Instance.UiOptionsClose?.Play2D();
			}
		}

		/// <summary>
		/// Refresh entry points: new season data rebuilds everything, while new league data only
		/// redraws the current list.
		/// </summary>
		public void OnReceiveSeasonData()
		{
			update();
		}

		public void OnReceiveLeagueData()
		{
			updateLadderOrActionData();
		}

		/// <summary>
		/// Clears any context-menu modal state, applies the saved params once, then refreshes the
		/// overview and both season dropdowns.
		/// </summary>
		void update()
		{
			ModalStates.Instance.Clear(ModalState.ContextMenu);

			if (panelParams != null)
			{
				selectedTier = panelParams.Tier;
				selectedLeague = panelParams.League;

				initialScrollTarget = panelParams.ScrollPos;
				hasInitiallyScrolled = false;

				// Reopening the saved profile panel waits until the next frame, and first stores
				// this panel's current params on the panel stack so going back returns here.
				if (panelParams.PlayerProfilePanelParams != null)
				{
					var capturePlayerProfilePanelParams = panelParams.PlayerProfilePanelParams;
					DoNextFrame(() =>
					{
						ClientController.Instance.PanelStack.SetValue(EPanel.Ranked, GetPanelParams());
						MainMenu2.Instance.ShowPanel(EPanel.PlayerProfileDetails, false, capturePlayerProfilePanelParams);
					});
				}

				// Clearing the params makes later calls use the live selection instead of applying
				// the saved one again.
				panelParams = null;
			}

			updateOverview();
			updateLadders();
			updateAction();
		}

		/// <summary>
		/// Fills the static season text from WorldDatabase, then asks RankingCache for the season's
		/// info to fill the welcome text, the rank fields and the match panel state.
		/// </summary>
		private void updateOverview()
		{
			SeasonData seasonData = MTSingleton<WorldDatabase>.Instance.GetSeasonData();
			if (seasonData == null)
			{
				return;
			}

			if (XDebug.Verify(SeasonName != null && seasonData.Name != null))
			{
				SeasonName.text = Localization.Get(seasonData.Name);
			}
			if (XDebug.Verify(SeasonStart != null && seasonData.Start != DateTime.MinValue))
			{
				SeasonStart.text = seasonData.Start.ToString(Localization.Get("SeasonDateFmt"));
			}
			if (XDebug.Verify(SeasonEnd != null && seasonData.End != DateTime.MinValue))
			{
				SeasonEnd.text = seasonData.End != DateTime.MaxValue ? seasonData.End.ToString(Localization.Get("SeasonDateFmt")) : Localization.Get("TBD"); // Display open-ended seasons as TBD
			}
			// season info is available globally at ClientController.RankingCache
			ClientController.Instance.RankingCache.GetSeason(DBID.Invalid, (seasonInfo) =>
			{
				if (IsDestroyed())
				{
					return; // late response.
				}
				if (!isActiveAndEnabled)
				{
					return; // show called, but panel not yet activated
				}
				if (seasonInfo == null)
				{
					return;
				}

				if (XDebug.Verify(!string.IsNullOrEmpty(seasonInfo.Welcome)))
				{
					updateRulesText(seasonInfo.Welcome);
				}

				int seasonIdx = MTSingleton<WorldDatabase>.Instance.seasondb?.GetCurrent()?.Index ?? -1;
				var ranking = ClientController.Instance.Ranking;
				bool hasRanking = Ranking.HasRanking(ranking, seasonIdx);
				// Unranked players use Start colours.
				RankTier rankTier = hasRanking ? ranking.GetRankTier(seasonIdx) : RankTier.Start;

				if (XDebug.Verify(LeagueName != null))
				{
					string leagueName = Localization.Get("unassigned");
					if (hasRanking)
					{
						leagueName = ranking.GetLeagueName(seasonInfo, seasonIdx);
						LeagueName.color = Ranking.GetRankColor(rankTier);
					}
					LeagueName.text = leagueName;
				}

				if (XDebug.Verify(Rank != null))
				{
					Rank.text = hasRanking ? ranking.GetRankCode(seasonIdx) : Localization.Get("unranked");
					Rank.color = Ranking.GetRankColor(rankTier);
				}

				if (XDebug.Verify(RankPoints != null))
				{
					RankPoints.text = Ranking.GetRankPointsShort(ranking, seasonIdx);
					RankPoints.color = Ranking.GetRankColor(rankTier);
				}

				if (XDebug.Verify(Record != null))
				{
					Record.text = Ranking.GetRecordText(ranking, seasonIdx);
					Record.color = Ranking.GetRankColor(rankTier);
				}

				// On the promotion screen the match panel is left alone; the promotion flow
				// switches back to Overview when it finishes.
				if (currentTab == PromotionPanel)
				{
					return;
				}

				// Validate player level & deck usability, from the perspective of the server.
				bool playerIsMinLevel = ClientController.Instance.PlayerLevel >= 5;
				bool isDeckUsable = ClientController.Instance.IsEquippedDeckUsable;

				if (!playerIsMinLevel || !isDeckUsable)
				{
					if (XDebug.Verify(ErrorText != null))
					{ 
						if (!playerIsMinLevel)
						{
							ErrorText.gameObject.SetActive(true);
							ErrorText.text = Localization.GetFormatted("Ranked_InvalidLevel", 5);
						}
						else if (!isDeckUsable)
						{
							ErrorText.gameObject.SetActive(true);
							ErrorText.text = Localization.Get("Ranked_InvalidDeck");
						}
						else
						{
							ErrorText.gameObject.SetActive(false);
						}
					}
					MatchPanelInstance.Init(matchType, null, onBackClicked, cancelMatch, AllowAiMatch, AllowExpandedWindow, AllowCasualPlayersInRanked);
					MatchPanelInstance.ShowIntro(MatchIntro);
					return;
				}
				else
				{
					if (XDebug.Verify(ErrorText != null))
					{
						ErrorText.gameObject.SetActive(false);
					}
					// With both checks passed, clickEnterQueue is wired in as the enter-queue
					// action.
					MatchPanelInstance.Init(matchType, clickEnterQueue, onBackClicked, cancelMatch, AllowAiMatch, AllowExpandedWindow, AllowCasualPlayersInRanked);
				}

				if (IsMatchmaking)
				{
					onMatchMakingDataChanged(ClientController.MatchMakingEvent.StatusUpdate, matchType);
				}
				else
				{
					MatchPanelInstance.ShowIntro(MatchIntro);
				}
			});
		}

		/// <summary>
		/// Builds the season welcome text from a localized format string and reward previews for a
		/// win (true) and a loss (false).
		/// </summary>
		private void updateRulesText(string formatStr)
		{
			if (XDebug.Verify(SeasonWelcome != null && formatStr != null))
			{
				var gs = MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings.GameSettings;
				var uiData = GameDatabase.UiData;

				BaseGameMode.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, MatchType.Ranked, ClientController.Instance.PlayerData, true, out var winCoinReward, out var winHasCardForReward, 
					out var cardsForWin, out var emblemsForWin, out var totalCardsForWin);

				// The coin colour is highlighted when that outcome also grants a card. Emblem text
				// is empty for zero emblems; card text is filled whenever totalCards is zero or
				// more.
				Color32 winRewardColor = winHasCardForReward ? uiData.UiCostHighlightColor : uiData.UiCostLowlightColor;
				var winEmblemRewardString = emblemsForWin > 0 ? Localization.GetFormatted("RulesEmblem18", emblemsForWin) : "";
				var winCardRewardString = totalCardsForWin >= 0 ? Localization.GetFormatted("RulesSingleCard18", totalCardsForWin, gs.DailyWinRewards) : "";

				BaseGameMode.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, MatchType.Ranked, ClientController.Instance.PlayerData, false, out var lossCoinReward, out var lossHasCardForReward, 
					out var cardsForLoss, out var emblemsForLoss, out var totalCardsForLoss);

				Color32 lossRewardColor = lossHasCardForReward ? uiData.UiCostHighlightColor : uiData.UiCostLowlightColor;
				var lossEmblemRewardString = emblemsForLoss > 0 ? Localization.GetFormatted("RulesEmblem18", emblemsForLoss) : "";
				var lossCardRewardString = totalCardsForLoss >= 0 ? Localization.GetFormatted("RulesSingleCard18", totalCardsForLoss, gs.DailyWinRewards) : "";

				// The ten arguments go in a fixed order that the format string's placeholders
				// refer to by position, so reordering them changes which value appears where.
				SeasonWelcome.text = Localization.Format(formatStr,
					cardsForWin,
					winCoinReward,
					winRewardColor.ToHtmlColorString(),
					cardsForLoss,
					lossCoinReward,
					lossRewardColor.ToHtmlColorString(),
					winEmblemRewardString,
					winCardRewardString,
					lossEmblemRewardString,
					lossCardRewardString);
			}
		}

		/// <summary>
		/// Negated so that seasons sort by descending Index, newest first.
		/// </summary>
		private int compareSeasonOption(Dropdown.OptionData a, Dropdown.OptionData b)
		{
			var first = a as SeasonOption;
			var second = b as SeasonOption;
			return -first.Season.Index.CompareTo(second.Season.Index);
		}

		/// <summary>
		/// Orders tiers by ascending enum value.
		/// </summary>
		private int compareTierOption(Dropdown.OptionData a, Dropdown.OptionData b)
		{
			var first = a as TierOption;
			var second = b as TierOption;

			if (first.Tier < second.Tier)
			{
				return -1;
			}
			if (first.Tier > second.Tier)
			{
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Refills a tier dropdown from the season's tiers. An invalid selectedTier is replaced by
		/// the first tier, and the callback runs for index 0. Otherwise the saved tier's index is
		/// selected; when the dropdown already holds that index, the callback is called directly so
		/// the league step still runs.
		/// </summary>
		private void initializeTiersDropdown(SeasonInfo seasonInfo, ProxyDropdown dropdown, UnityEngine.Events.UnityAction<int> onValueChange)
		{
			if (XDebug.Verify(dropdown != null && seasonInfo != null && seasonInfo.Tiers != null && seasonInfo.Tiers.Count > 0))
			{
				var options = new List<Dropdown.OptionData>();
				foreach (var tier in seasonInfo.Tiers)
				{
					options.Add(new TierOption(tier.Key));
				}
				options.Sort(compareTierOption);

				if (XDebug.Verify(options != null && options.Count > 0))
				{
					dropdown.Instance.ClearOptions();
					dropdown.Instance.AddOptions(options);
					dropdown.SetValueChanged(onValueChange);

					if (!Ranked.IsValidTier(selectedTier))
					{
						selectedTier = (options[0] as TierOption).Tier;
						onValueChange(0);
					}
					else
					{
						var idx = options.FindIndex(ii => (ii as TierOption).Tier == selectedTier);
						if (idx == dropdown.Value)
						{
							onValueChange(idx);
						}
						else
						{
							dropdown.Value = idx;
						}
					}
				}
				// Set only after the verification passes, so a season with no tiers leaves the
				// lists blocked.
				initializedTiersDropdown = true;
			}
		}

		/// <summary>
		/// Puts the given current league first and sorts the rest by display text.
		/// </summary>
		private int compareLeagueOption(Dropdown.OptionData a, Dropdown.OptionData b, DBID current)
		{
			var first = a as LeagueOption;
			var second = b as LeagueOption;

			if (first.LeagueId == current)
			{
				return -1;
			}
			if (second.LeagueId == current)
			{
				return 1;
			}
			// alpha.
			return string.Compare(first.text, second.text);
		}

		/// <summary>
		/// Refills the league dropdown for the tier picked in the tier dropdown and selects
		/// selectedLeague. Because the sort puts that league first, a league that is found lands at
		/// index 0, the same index used when no league is selected.
		/// </summary>
		private void initializeLeaguesDropdown(SeasonInfo seasonInfo, ProxyDropdown tiersDropdown, ProxyDropdown leagueDropdown, UnityEngine.Events.UnityAction<int> onValueChange)
		{
			var tierOption = getCurrentOption<TierOption>(tiersDropdown.Instance);
			if (!XDebug.Verify(tierOption != null))
			{
				return;
			}
			RankTier tier = tierOption.Tier;

			var tierInfo = seasonInfo.GetTier(tier);
			if (!XDebug.Verify(tierInfo != null && tierInfo.Leagues != null && tierInfo.Leagues.Count > 0))
			{
				return;
			}

			var options = new List<Dropdown.OptionData>();
			foreach (var league in tierInfo.Leagues)
			{
				options.Add(new LeagueOption(seasonInfo, tier, league.Key, league.Value.Name));
			}
			options.Sort((a, b) => compareLeagueOption(a, b, selectedLeague));

			leagueDropdown.Instance.ClearOptions();
			leagueDropdown.Instance.AddOptions(options);
			leagueDropdown.SetValueChanged(onValueChange);

			int leagueIdx = 0;
			if (selectedLeague != DBID.Invalid)
			{
				leagueIdx = options.FindIndex(a => (a as LeagueOption).LeagueId == selectedLeague);
			}
			// Calling the callback directly when the index is unchanged keeps selectedLeague and
			// the list refresh running even without a value change.
			if (leagueDropdown.Value == leagueIdx)
			{
				onValueChange(leagueIdx);
			}
			else
			{
				leagueDropdown.Value = leagueIdx;
			}

			initializedLeaguesDropdown = true;
		}

		/// <summary>
		/// Lists every season in the database, labelling the active one with the "Active" key,
		/// sorts them newest first, then selects selectedSeasonIndex and starts the chain through
		/// the callback.
		/// </summary>
		private void initializeSeasonsDropdown(ProxyDropdown seasonsDropdown, UnityEngine.Events.UnityAction<int> onValueChange)
		{
			var options = new List<Dropdown.OptionData>();
			SeasonData activeSeason = MTSingleton<WorldDatabase>.Instance.GetSeasonData();
			foreach (var season in MTSingleton<WorldDatabase>.Instance.seasondb.bydbid)
			{
				options.Add(new SeasonOption(season.Value, Localization.Get(season.Value.Dbid == activeSeason.Dbid ? "Active" : season.Value.Name)));
			}
			options.Sort(compareSeasonOption);

			seasonsDropdown.Instance.ClearOptions();
			seasonsDropdown.Instance.AddOptions(options);
			seasonsDropdown.SetValueChanged(onValueChange);

			int seasonIdx = options.FindIndex(a => (a as SeasonOption).Season.Index == selectedSeasonIndex);
			if (seasonsDropdown.Value == seasonIdx)
			{
				onValueChange(seasonIdx);
			}
			else
			{
				seasonsDropdown.Value = seasonIdx;
			}

			initializedSeasonsDropdown = true;
		}

		void updateLadders()
		{
			initializeSeasonsDropdown(LaddersSeasons, changeLadderSeason);
		}

		/// <summary>
		/// Fetches the selected league, sizes the ladder content to rows × spacing, applies the
		/// one-time initial scroll, then draws the visible rows. A zero-height viewport means
		/// layout is not done yet, so the call is repeated on the next frame.
		/// </summary>
		void updateLadderData()
		{
			if (!XDebug.Verify(LaddersScroll != null && LadderEntryPrefab != null))
			{
				return;
			}
			if (LaddersScroll.viewport.rect.height <= 0)
			{
				this.DoNextFrame(updateLadderData);
				return;
			}
			if (currentTab != LaddersPanel)
			{
				return;
			}
			// Nothing is drawn without a valid tier and a chosen league.
			if (!Ranked.IsValidTier(selectedTier) || (selectedLeague == DBID.Invalid))
			{
				return;
			}

			ClientController.Instance.RankingCache.GetLeague(selectedLeague, league =>
			{
				if (IsDestroyed())
				{
					return; // late response.
				}
				if (!isActiveAndEnabled)
				{
					return; // show called, but panel not yet activated
				}

				// A missing league or ladder gives zero rows and zero content height.
				int numLadderEntries = league == null || league.Ladder == null ? 0 : league.Ladder.Count;
				LaddersScroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, numLadderEntries * LadderEntrySpacing);

				if (!hasInitiallyScrolled)
				{
					if (initialScrollTarget >= 0)
					{
						LaddersScroll.verticalNormalizedPosition = initialScrollTarget;
					}
					else
					{
						scrollLadderToMe(league);
					}
					hasInitiallyScrolled = true;
				}

				onLaddersScroll(Vector2.zero);
			});
		}

		/// <summary>
		/// Moves the ladder so the player's own row is in view; nothing happens when the player is
		/// not on the ladder.
		/// </summary>
		void scrollLadderToMe(LeagueInfo league)
		{
			if (league == null || league.Ladder == null)
			{
				return;
			}

			var ladderEntry = league.FindLadderEntry(ClientController.Instance.AccountId);
			if (ladderEntry == null)
			{
				return;
			}

			int myIdx = league.Ladder.IndexOf(ladderEntry);
			if (myIdx < 0)
			{
				myIdx = 0;
			}

			if (XDebug.Verify(LaddersScroll != null))
			{
				// Inverted because a normalized position of 1 is the top. Example: row 30 of 120
				// gives 0.75.
				LaddersScroll.verticalNormalizedPosition = 1 - ((float)myIdx / (float)league.Ladder.Count);
			}
		}

		/// <summary>
		/// Places a row at x 0 and the given y inside the scroll content.
		/// </summary>
		private static void setAnchoredPosition(Transform transform, float y)
		{
			RectTransform rt = transform.GetComponent<RectTransform>();
			if (XDebug.Verify(rt != null))
			{
				rt.anchoredPosition = new Vector2(0, y);
			}
		}

		/// <summary>
		/// Draws only the ladder rows near the viewport and reuses pooled entries slot by slot;
		/// xOffsetY is how far the content has scrolled up. Example: spacing 25, offset 300 and
		/// viewport 200 give startIdx 300/25-1 = 11 and endIdx 500/25+2 = 22 (capped at the last
		/// row), so rows 11 to 22 use pool slots 0 to 11 and any remaining pooled rows are hidden.
		/// </summary>
		private void onLaddersScroll(Vector2 value)
		{
			if (!XDebug.Verify(LaddersScroll != null && LadderEntryPrefab != null))
			{
				return;
			}

			if (LaddersScroll.viewport.rect.height <= 0)
			{
				return;
			}

			if (currentTab != LaddersPanel)
			{
				return;
			}
			if (!Ranked.IsValidTier(selectedTier) || (selectedLeague == DBID.Invalid))
			{
				return;
			}

			ClientController.Instance.RankingCache.GetLeague(selectedLeague, league =>
			{
				if (IsDestroyed())
				{
					return; // late response.
				}
				if (!isActiveAndEnabled)
				{
					return; // show called, but panel not yet activated
				}

				int numLadderEntries = league == null || league.Ladder == null ? 0 : league.Ladder.Count;
				// Rows are coloured by the league's tier, falling back to selectedTier when the
				// league is missing.
				RankTier tier = league == null ? selectedTier : league.Tier;

				float xOffsetY = LaddersScroll.content.anchoredPosition.y;
				float xOffsetYMax = xOffsetY + LaddersScroll.viewport.rect.height;

				int startIdx = (((int)(xOffsetY / LadderEntrySpacing)) - 1).Max(0);
				// With zero entries endIdx becomes -1, so the loop binds nothing, Ladder is not
				// indexed, and the whole pool is hidden.
				int endIdx = (((int)(xOffsetYMax / LadderEntrySpacing)) + 2).Min(numLadderEntries - 1);

				// perm is the pool slot, counted separately from the row index ii.
				int perm = 0;
				for (int ii = startIdx; ii <= endIdx; ++ii)
				{
					if (perm < ladderEntries.Count)
					{
						var entry = ladderEntries[perm];
						entry.gameObject.SetActive(true);
						entry.SetData(this, ii, tier, league.Ladder[ii]);
						setAnchoredPosition(entry.transform, -ii * LadderEntrySpacing);
					}
					else
					{
						var entry = Instantiate(LadderEntryPrefab, LaddersScroll.content);
						entry.SetData(this, ii, tier, league.Ladder[ii]);
						setAnchoredPosition(entry.transform, -ii * LadderEntrySpacing);
						ladderEntries.Add(entry);
						entry.gameObject.SetActive(true);
					}
					++perm;
				}

				while (perm < ladderEntries.Count)
				{
					ladderEntries[perm].gameObject.SetActive(false);
					++perm;
				}
			});
		}

		/// <summary>
		/// Same flow as updateLadderData for the match list, except that the default initial scroll
		/// is the top (position 1).
		/// </summary>
		void updateActionData()
		{
			if (!XDebug.Verify(ActionScroll != null && MatchEntryPrefab != null))
			{
				return;
			}
			if (ActionScroll.viewport.rect.height <= 0)
			{
				this.DoNextFrame(updateActionData);
				return;
			}
			if (currentTab != ActionPanel)
			{
				return;
			}
			if (!Ranked.IsValidTier(selectedTier) || (selectedLeague == DBID.Invalid))
			{
				return;
			}

			ClientController.Instance.RankingCache.GetLeague(selectedLeague, league =>
			{
				if (IsDestroyed())
				{
					return; // late response.
				}
				if (!isActiveAndEnabled)
				{
					return; // show called, but panel not yet activated
				}

				int numLadderEntries = league == null || league.Matches == null ? 0 : league.Matches.Count;
				ActionScroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, numLadderEntries * ActionEntrySpacing);
				if (!hasInitiallyScrolled)
				{
					if (initialScrollTarget >= 0)
					{
						ActionScroll.verticalNormalizedPosition = initialScrollTarget;
					}
					else
					{
						ActionScroll.verticalNormalizedPosition = 1;
					}
					hasInitiallyScrolled = true;
				}

				onActionScroll(Vector2.zero);
			});
		}

		/// <summary>
		/// Finds the latest-timed match that includes the player and scrolls to it, using the same
		/// inverted normalized position as the ladder; with no such match it goes to the top.
		/// </summary>
		void scrollActionToMe(LeagueInfo league)
		{
			if (league == null || league.Matches == null)
			{
				return;
			}

			int idx = -1;
			for (int ii = 0; ii < league.Matches.Count; ++ii)
			{
				var match = league.Matches[ii];
				for (int jj = 0; jj < match.Players.Length; ++jj)
				{
					if (match.Players[jj].Id == ClientController.Instance.AccountId)
					{
						// Compared by Time so that the newest of the player's matches wins; break
						// leaves only the inner player loop.
						if (idx == -1 || match.Time > league.Matches[idx].Time)
						{
							idx = ii;
							break;
						}
					}
				}
			}
			if (idx < 0)
			{
				idx = 0;
			}

			if (XDebug.Verify(ActionScroll != null))
			{
				ActionScroll.verticalNormalizedPosition = 1 - ((float)idx / (float)league.Matches.Count);
			}
		}

		/// <summary>
		/// Match-list counterpart of onLaddersScroll, with the same windowing, pooling and
		/// empty-list behaviour.
		/// </summary>
		private void onActionScroll(Vector2 value)
		{
			if (!XDebug.Verify(ActionScroll != null && MatchEntryPrefab != null))
			{
				return;
			}

			if (ActionScroll.viewport.rect.height <= 0)
			{
				return;
			}

			if (currentTab != ActionPanel)
			{
				return;
			}
			if (!Ranked.IsValidTier(selectedTier) || (selectedLeague == DBID.Invalid))
			{
				return;
			}

			ClientController.Instance.RankingCache.GetLeague(selectedLeague, league =>
			{
				if (IsDestroyed())
				{
					return; // late response.
				}
				if (!isActiveAndEnabled)
				{
					return; // show called, but panel not yet activated
				}

				RankTier tier = league == null ? selectedTier : league.Tier;
				int numLadderEntries = league == null || league.Matches == null ? 0 : league.Matches.Count;

				float xOffsetY = ActionScroll.content.anchoredPosition.y;
				float xOffsetYMax = xOffsetY + ActionScroll.viewport.rect.height;

				int startIdx = (((int)(xOffsetY / ActionEntrySpacing)) - 1).Max(0);
				int endIdx = (((int)(xOffsetYMax / ActionEntrySpacing)) + 2).Min(numLadderEntries - 1);

				int perm = 0;
				for (int ii = startIdx; ii <= endIdx; ++ii)
				{
					if (perm < matchEntries.Count)
					{
						var entry = matchEntries[perm];
						entry.gameObject.SetActive(true);
						entry.SetData(this, ii, tier, league.Matches[ii]);
						setAnchoredPosition(entry.transform, -ii * ActionEntrySpacing);
					}
					else
					{
						var entry = Instantiate(MatchEntryPrefab, ActionScroll.content);
						entry.SetData(this, ii, tier, league.Matches[ii]);
						setAnchoredPosition(entry.transform, -ii * ActionEntrySpacing);
						matchEntries.Add(entry);
						entry.gameObject.SetActive(true);
					}
					++perm;
				}

				while (perm < matchEntries.Count)
				{
					matchEntries[perm].gameObject.SetActive(false);
					++perm;
				}
			});
		}

		/// <summary>
		/// Hover tracking for the Ctrl+C copy. Exit clears the id only when it matches the stored
		/// one, so entering a new row before leaving the old one keeps the new id.
		/// </summary>
		public void OnPointerEnter(RankedMatchEntry rankedMatchEntry, PointerEventData eventData)
		{
			selectedRankedMatchEntryId = rankedMatchEntry.GameId;
		}

		public void OnPointerExit(RankedMatchEntry rankedMatchEntry, PointerEventData eventData)
		{
			if (selectedRankedMatchEntryId == rankedMatchEntry.GameId)
			{
				selectedRankedMatchEntryId = DBID.Invalid;
			}
		}

		/// <summary>
		/// Records the picked season, fetches its SeasonInfo and refills the tier dropdown, passing
		/// along the tier handler so the chain continues.
		/// </summary>
		void changeSeasonDropdown(ProxyDropdown seasonDropdown, ProxyDropdown tierDropdown, UnityEngine.Events.UnityAction<int> onChange)
		{
			var option = getCurrentOption<SeasonOption>(seasonDropdown.Instance);
			if (option != null)
			{
				selectedSeasonIndex = option.Season.Index;
				ClientController.Instance.RankingCache.GetSeason(option.Season.Dbid, seasonInfo =>
				{
					if (IsDestroyed() || !isActiveAndEnabled)
					{
						return;
					} // late or too early response.

					initializeTiersDropdown(seasonInfo, tierDropdown, onChange);
				});
			}
		}

		/// <summary>
		/// Fetches the season again, takes the picked tier if it is valid and tints both captions
		/// with its rank colour, then refills the leagues with the league handler.
		/// </summary>
		void changeTierDropdown(ProxyDropdown seasonDropdown, ProxyDropdown tierDropdown, ProxyDropdown leagueDropdown, UnityEngine.Events.UnityAction<int> onChange)
		{
			var option = getCurrentOption<SeasonOption>(seasonDropdown.Instance);
			if (option != null)
			{
				ClientController.Instance.RankingCache.GetSeason(option.Season.Dbid, seasonInfo =>
				{
					if (IsDestroyed() || !isActiveAndEnabled)
					{
						return;
					} // late or too early response.

					var tierOption = getCurrentOption<TierOption>(tierDropdown.Instance);
					if (tierOption != null && Ranked.IsValidTier(tierOption.Tier))
					{
						selectedTier = tierOption.Tier;
						tierDropdown.Instance.captionText.color = Ranking.GetRankColor(selectedTier);
						leagueDropdown.Instance.captionText.color = Ranking.GetRankColor(selectedTier);
					}
					initializeLeaguesDropdown(seasonInfo, tierDropdown, leagueDropdown, onChange);
				});
			}
		}

		/// <summary>
		/// Per-tab handlers that tie each step of the chain to that tab's own three dropdowns.
		/// </summary>
		void changeLadderSeason(int arg)
		{
			changeSeasonDropdown(LaddersSeasons, LaddersTiers, changeLadderTier);
		}
		void changeActionSeason(int arg)
		{
			changeSeasonDropdown(ActionSeasons, ActionTiers, changeActionTier);
		}

		void changeLadderTier(int arg)
		{
			changeTierDropdown(LaddersSeasons, LaddersTiers, LaddersLeagues, changeLadderLeague);
		}
		void changeActionTier(int arg)
		{
			changeTierDropdown(ActionSeasons, ActionTiers, ActionLeagues, changeActionLeague);
		}

		/// <summary>
		/// Stores the picked league id, then getAndShowLadderData redraws the list if its tab is
		/// current.
		/// </summary>
		void changeLadderLeague(int arg)
		{
			var leagueOption = getCurrentOption<LeagueOption>(LaddersLeagues.Instance);
			if (XDebug.Verify(leagueOption != null))
			{
				// selected tier is already updated (see changeTierDropdown)
				selectedLeague = leagueOption.LeagueId;
			}

			getAndShowLadderData();
		}
		void changeActionLeague(int arg)
		{
			var leagueOption = getCurrentOption<LeagueOption>(ActionLeagues.Instance);
			if (XDebug.Verify(leagueOption != null))
			{
				// selected tier is already updated (see changeTierDropdown)
				selectedLeague = leagueOption.LeagueId;
			}

			getAndShowLadderData();
		}

		void updateAction()
		{
			initializeSeasonsDropdown(ActionSeasons, changeActionSeason);
		}

		/// <summary>
		/// The response handler is registered before JoinLeague is sent, so a reply never arrives
		/// without a handler in place.
		/// </summary>
		void sendJoinLeague()
		{
			ulong trackingToken = ClientController.Instance.GetResponseToken();
			ClientController.Instance.RegisterMessageHandler(this, trackingToken, (r, i) => handleJoinLeagueResponse(trackingToken, r));
			ClientController.Instance.Send(new JoinLeague_ClFe(trackingToken));
		}

		/// <summary>
		/// A response that carries a league refreshes the panel. With no league yet while the
		/// promotion tab is current, the handler is registered again under the same token to wait
		/// for a later response. Any other message type shows a failure text and drops the token.
		/// </summary>
		private void handleJoinLeagueResponse(ulong token, NetMessage untypedResponse)
		{
			XDebug.Log("Received join league response:{0}", untypedResponse);
			switch (untypedResponse.EMessage)
			{
				case EMessage.JoinRanked:
					var response = untypedResponse as JoinLeague_FeCl;
					if (XDebug.Verify(response != null))
					{
						if (response.League != DBID.Invalid)
						{
							update();
						}
						else if (currentTab == PromotionPanel)
						{
							ClientController.Instance.RegisterMessageHandler(this, token, (r, i) => handleJoinLeagueResponse(token, r));
						}
					}
					break;
				default:
					XDebug.Verify(false, "Unexpected response");
					PromotionStatusText.Text = Localization.Get("Failed!");
					ClientController.Instance.UnregisterMessageHandler(token);
					break;
			}
		}

		/// <summary>
		/// Shows the new tier's name. Once the current season's info arrives and the panel is still
		/// up, it starts the dot animation and the timed join sequence, each as a single running
		/// coroutine.
		/// </summary>
		void initPromotion()
		{
			if (XDebug.Verify(PromotionText != null))
			{
				var myTier = MyRankTier;
				PromotionText.Text = Localization.GetFormatted("PromotionText", Ranking.GetTierName(myTier));
			}

			var seasonData = MTSingleton<WorldDatabase>.Instance.GetSeasonData();
			if (XDebug.Verify(PromotionStatusText != null))
			{
				if (XDebug.Verify(seasonData != null))
				{
					ClientController.Instance.RankingCache.GetSeason(seasonData.Dbid, (seasonInfo) =>
					{
						if (IsDestroyed())
						{
							return; // late response.
						}
						if (!isActiveAndEnabled)
						{
							return; // too early response
						}

						this.SafeStartSingleCoroutine(ref promotionTextUpdate, updatePromotionText());
						this.SafeStartSingleCoroutine(ref promotionMessageUpdate, updatePromotionMessages(seasonInfo));
					});
				}
			}
		}

		/// <summary>
		/// True when the text ends with three dots.
		/// </summary>
		bool endsWithEllipses(string str)
		{
			return str.Length >= 3 && string.Compare(str, str.Length - 3, "...", 0, 3) == 0;
		}

		/// <summary>
		/// Cycles the trailing dots while keeping the length fixed: two characters are cut and two
		/// are added back as dots and spaces. dotCount goes 1, 2, 0, so text ending in x... becomes
		/// x.. (plus a space), then x..., then x. (plus two spaces).
		/// </summary>
		string replaceDots(string str)
		{
			dotCount = (dotCount + 1) % 3;
			return (str.Substring(0, str.Length - 2) + "..".Substring(0, dotCount) + "  ".Substring(0, 2 - dotCount));
		}

		/// <summary>
		/// Animates the status text every UpdateInterval while the promotion tab is current; only
		/// text ending in three dots is animated.
		/// </summary>
		IEnumerator updatePromotionText()
		{
			while (currentTab == PromotionPanel)
			{
				if (lookingText != null && endsWithEllipses(lookingText))
				{
					PromotionStatusText.Text = replaceDots(lookingText);
				}
				yield return new WaitForSeconds(UpdateInterval);
			}
			promotionTextUpdate = null;
		}

		/// <summary>
		/// Shows the selected deck text, or clears it when MatchPanel provides none.
		/// </summary>
		void updateSelectedDeck()
		{
			if (MatchPanel.GetSelectedDeckText(IsMatchmaking, out var deckText))
			{
				MatchPanelInstance.SetSelectedDeckText(deckText);
			}
			else
			{
				MatchPanelInstance.SetSelectedDeckText(null);
			}
		}

		/// <summary>
		/// True once the player is ranked this season and their league tier matches their rank
		/// tier, which is the state the promotion flow waits for.
		/// </summary>
		bool hasValidLeague()
		{
			var ranking = ClientController.Instance.Ranking;
			int seasonIdx = MTSingleton<WorldDatabase>.Instance.seasondb?.GetCurrent()?.Index ?? -1;

			// Are we in a league?
			bool hasRanking = Ranking.HasRanking(ranking, seasonIdx);

			// Are we in a different tier based on what we're ranked and leagued in?
			var tier = Ranking.GetRankTier(ranking, seasonIdx);
			var leagueTier = Ranking.GetLeagueTier(ranking, seasonIdx);

			return hasRanking && tier == leagueTier;
		}

		/// <summary>
		/// Timed promotion script: shows the looking text, sends the join request after one second,
		/// polls every UpdateInterval until hasValidLeague, announces the league name and the
		/// joined state, then refreshes and returns to Overview.
		/// </summary>
		IEnumerator updatePromotionMessages(SeasonInfo currentSeasonInfo)
		{
			PromotionStatusText.Text = lookingText = Localization.Get("PromotionLooking");
			yield return new WaitForSeconds(1);

			sendJoinLeague();
			yield return new WaitForSeconds(1);

			while (!hasValidLeague())
			{
				yield return new WaitForSeconds(UpdateInterval);
			}

			var leagueName = ClientController.Instance.Ranking.GetLeagueName(currentSeasonInfo, currentSeasonInfo.Index);
			PromotionStatusText.Text = lookingText = Localization.GetFormatted("PromotionJoining", leagueName);

			yield return new WaitForSeconds(1);
			PromotionStatusText.Text = lookingText = Localization.Get("PromotionJoined");

			yield return new WaitForSeconds(0.5f);

			update();
			OverviewButton.isOn = true;
			setTab(getTabData(OverviewPanel), true);
			promotionMessageUpdate = null;
		}

		/// <summary>
		/// Clears this panel's main-menu load-in modal state.
		/// </summary>
		void onBackClicked()
		{
			ModalStates.Instance.Clear(ModalState.MainMenuLoadInPanel, instance);
		}

		/// <summary>
		/// Joins the ranked queue only if the panel is active and the player accepts any coin-limit
		/// warning; the handler is registered under matchToken before the join request is sent.
		/// </summary>
		void clickEnterQueue()
		{
			if (IsActive())
			{
				ShowCoinLimitWarningIfNeeded(MatchType.Ranked, MainMenu2.Instance.LoadInPanelParent, (continueAnyway) =>
				{
					if (continueAnyway)
					{
						matchToken = ClientController.Instance.GetResponseToken();
						ClientController.Instance.RegisterMessageHandler(this, matchToken, (u, i) => matchResponseFromServer(u, i));
						ClientController.Instance.JoinMatchmakingQueue(MatchType.Ranked, matchToken, null, DBID.Invalid);
					}
				});
			}
		}

		/// <summary>
		/// Decides on the warning using the larger of the win and loss coin rewards for the match
		/// type.
		/// </summary>
		public static void ShowCoinLimitWarningIfNeeded(MatchType matchType, Transform parent, Action<bool> callback)
		{
			BaseGameMode.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, matchType, 
				ClientController.Instance.PlayerData, true, out var winCoinReward, out _, out _, out _, out _);

			BaseGameMode.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, matchType, 
				ClientController.Instance.PlayerData, false, out var lossCoinReward, out _, out _, out _, out _);

			CoinLimitWarning.ShowIfNeeded(winCoinReward.Max(lossCoinReward), parent, callback);
		}

		/// <summary>
		/// Keeps listening on matchToken for further queue responses; skipped once cancelMatch has
		/// reset the token to 0.
		/// </summary>
		private void reregisterMatchHandler()
		{
			if (matchToken != 0)
			{
				ClientController.Instance.RegisterMessageHandler(this, matchToken, (u, i) => matchResponseFromServer(u, i));
			}
		}

		/// <summary>
		/// Leaves the queue only when one is active, and in either case drops the pending response
		/// handler.
		/// </summary>
		void cancelMatch()
		{
			if (IsMatchmaking)
			{
				ClientController.Instance.CancelMatchQueue();
			}
			if (matchToken != 0)
			{
				ClientController.Instance.UnregisterMessageHandler(matchToken);
				matchToken = 0;
			}
		}

		/// <summary>
		/// Ignores other match types, refreshes the deck text and forwards the event with the
		/// current queue state.
		/// </summary>
		void onMatchMakingDataChanged(ClientController.MatchMakingEvent matchMakingEvent, MatchType eventMatchType)
		{
			if (eventMatchType != matchType)
			{
				return;
			}

			if (MatchPanel.GetSelectedDeckText(IsMatchmaking, out var deckText))
			{
				MatchPanelInstance.SetSelectedDeckText(deckText);
			}
			else
			{
				MatchPanelInstance.SetSelectedDeckText(null);
			}

			MatchPanelInstance.OnMatchMakingDataChanged(matchMakingEvent, IsMatchmaking);
		}

		/// <summary>
		/// An error message cancels the queue. A JoinRanked status is shown with a Cancel button, a
		/// league assignment refreshes the panel, and the handler is registered again to keep
		/// receiving updates.
		/// </summary>
		void matchResponseFromServer(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
		{
			switch (untypedResponse.EMessage)
			{
				case EMessage.Error:
					cancelMatch();
					break;
				case EMessage.JoinRanked:
					if (XDebug.Verify(MatchPanelInstance != null))
					{
						var response = untypedResponse as JoinLeague_FeCl;
						if (XDebug.Verify(response != null))
						{
							if (response.Status != null)
							{
								MatchPanelInstance.SetMessageText(response.Status, 0.5f, false, false, "Cancel", new UnityAction(cancelMatch));
							}
							if (response.League != DBID.Invalid)
							{
								update();
							}
						}
						reregisterMatchHandler();
					}
					break;
			}
		}

		/// <summary>
		/// Shows a hidden panel and runs its OnShow; a panel that is already visible is left alone,
		/// so selecting it again does not fetch its data again.
		/// </summary>
		void showTab(TabData tabData, bool immediate)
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

		void hideTab(TabData tabData, bool immediate)
		{
			if (tabData.Panel.IsActive())
			{
				tabData.Panel.Hide(immediate);
			}
		}

		/// <summary>
		/// currentTab is set before showTab, so OnShow callbacks, which check currentTab, see the
		/// new tab; every other tab is hidden.
		/// </summary>
		void setTab(TabData tab, bool immediate)
		{
			foreach (var data in tabs)
			{
				if (data == tab)
				{
					currentTab = data.Panel;
					showTab(data, immediate);
				}
				else
				{
					hideTab(data, immediate);
				}
			}
		}

		/// <summary>
		/// Toggles that are not registered as tabs are ignored.
		/// </summary>
		void onTabClicked(XToggle toggle, bool immediate = false)
		{
			var tabData = getTabData(toggle);
			if (tabData != null)
			{
				setTab(tabData, immediate);
			}
		}

		/// <summary>
		/// Turns a past UTC time into a localized age, using the largest unit that fits; MinValue
		/// means no time and gives the localized current text, or null. Example: 90 days gives
		/// ageinmonths with 90/30 = 3, 400 days gives ageinyear, and 1.5 hours gives ageinhour.
		/// </summary>
		internal static string getAgeString(DateTime last, string current)
		{
			if (last == DateTime.MinValue)
			{
				return current != null ? Localization.Get(current) : null;
			}

			var duration = DateTime.UtcNow - last;
			if (duration.TotalDays >= 2 * 365)
			{
				return Localization.GetFormatted("ageinyears", (int)duration.TotalDays / 365);
			}
			if (duration.TotalDays >= 365)
			{
				return Localization.Get("ageinyear");
			}
			if (duration.TotalDays >= 60)
			{
				return Localization.GetFormatted("ageinmonths", (int)duration.TotalDays / 30);
			}
			if (duration.TotalDays >= 30)
			{
				return Localization.Get("ageinmonth");
			}
			if (duration.TotalDays >= 2)
			{
				return Localization.GetFormatted("ageindays", (int)duration.TotalDays);
			}
			if (duration.TotalDays >= 1)
			{
				return Localization.Get("ageinday");
			}
			if (duration.TotalHours >= 2)
			{
				return Localization.GetFormatted("ageinhours", (int)duration.TotalHours);
			}
			if (duration.TotalHours >= 1)
			{
				return Localization.Get("ageinhour");
			}
			if (duration.TotalMinutes >= 2)
			{
				return Localization.GetFormatted("ageinminutes", ((int)duration.TotalMinutes).Max(1));
			}
			return Localization.Get("ageinminute");
		}

		/// <summary>
		/// Builds the player context menu. Social entries need another player who is not a mob and
		/// a social manager, and follow is offered only when that player is not blocked. Watch
		/// appears when the entry has a game id and views from that player's side; profile is
		/// always present.
		/// </summary>
		public void OnClickPlayer(PlayerEntryContext playerEntry, RectTransform clickedTransform, PointerEventData data)
		{
			if (!XDebug.Verify(playerEntry != null && clickedTransform != null && ContextMenu != null))
			{
				return;
			}

			DBID accountId = playerEntry.Id;
			bool isWatchable = playerEntry.GameId != DBID.Invalid;
			bool isProfileable = true;
			bool isSocializable = accountId != ClientController.Instance.AccountId && !playerEntry.IsMob && ClientController.Instance.Social != null;
			bool isChallengeable = isSocializable && ClientSocialManager.Instance.CanChallenge(accountId);
			bool isBlockable = isSocializable && !ClientController.Instance.Social.IsBlocking(accountId);
			bool isUnblockable = isSocializable && ClientController.Instance.Social.IsBlocking(accountId);
			bool isFollowable = isSocializable && isBlockable && !ClientController.Instance.Social.IsFollowing(accountId);
			bool isUnfollowable = isSocializable && ClientController.Instance.Social.IsFollowing(accountId);

			var options = new List<STuple<string, Action<MatchEntryContext>, bool>>();
			if (isWatchable)
			{
				options.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Watch", e => onClickContextWatch(e, accountId), isWatchable));
			}
			options.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Profile", e => onClickContextProfile(e), isProfileable));
			if (isChallengeable)
			{
				options.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Challenge", ctx => ClientSocialManager.Instance.ConfirmChallenge(accountId, act => onClickContextSocialAction(ctx, act)), isChallengeable));
			}
			if (isFollowable)
			{
				options.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Follow", ctx => onClickContextSocialAction(ctx, SocialAction.Follow), isFollowable));
			}
			if (isUnfollowable)
			{
				options.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Unfollow", ctx => onClickContextSocialAction(ctx, SocialAction.Unfollow), isUnfollowable));
			}
			if (isBlockable)
			{
				options.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Block", ctx => ClientSocialManager.Instance.ConfirmBlock(accountId, () => onClickContextSocialAction(ctx, SocialAction.Block)), isBlockable));
			}
			if (isUnblockable)
			{
				options.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Unblock", ctx => onClickContextSocialAction(ctx, SocialAction.Unblock), isUnblockable));
			}
			ContextMenu.Show(clickedTransform.position, playerEntry, options);
		}

		private void onClickContextWatch(MatchEntryContext entry, DBID pov)
		{
			WatchMatch(entry, pov);
		}

		/// <summary>
		/// Works only when online and not standalone: registers a handler, sends its token with the
		/// replay request, and hands a Replay reply to ClientController with the chosen point of
		/// view.
		/// </summary>
		internal void WatchMatch(MatchEntryContext entry, DBID pov)
		{
			if (!ClientController.Instance.IsStandAlone && ClientController.Instance.IsLoggedIn)
			{
				if (XDebug.Verify(entry != null))
				{
					var token = ClientController.Instance.RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
					{
						switch (untypedResponse.EMessage)
						{
							case EMessage.Error:
								{
									var r = untypedResponse as ErrorMessage;
									string err = (r == null) ? "Cast error" : r.Error;
									XDebug.LogWarning("WatchMatch() error=" + err);
								}
								return;
							case EMessage.Replay:
								ClientController.Instance.HandleReplayMessage(untypedResponse as Replay_FeCl, pov);
								return;
							default:
								XDebug.Verify(false, "Unexpected response");
								break;
						}
					});
					ClientController.Instance.Send(new Replay_ClFe(token, entry.GameId));
				}
			}
		}

		private void onClickContextProfile(MatchEntryContext entry)
		{
			// We never show profiles for ranked bots. This is only sent for players.
			var playerEntry = entry as PlayerEntryContext;
			if (XDebug.Verify(playerEntry != null))
			{
				// Saving this panel's params before switching panels lets back navigation restore
				// the tab, selection and scroll.
				ClientController.Instance.PanelStack.SetValue(EPanel.Ranked, GetPanelParams());
				MainMenu2.Instance.ShowPanel(EPanel.PlayerProfileDetails, false, new ShowPlayerProfileParams(playerEntry, "MatchHistoryPanel", true));
			}
		}

		/// <summary>
		/// Works only outside standalone mode: passes the player's name, id and picture, with the
		/// current UTC time, to the social manager.
		/// </summary>
		private void onClickContextSocialAction(MatchEntryContext entry, SocialAction action)
		{
			if (!XDebug.Verify(!ClientController.Instance.IsStandAlone))
			{
				return;
			}

			// We currently never pass MatchEntryContext's that aren't PlayerEntryContext
			var playerEntry = entry as PlayerEntryContext;
			if (!XDebug.Verify(playerEntry != null))
			{
				return;
			}

			ClientSocialManager.Instance.PerformSocialAction(action, playerEntry.Name, playerEntry.Id, playerEntry.Pic, DateTime.UtcNow);
		}
	}
}
