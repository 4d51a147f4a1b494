/*
 * Shows a searchable, tabbed list of players and reports the one the user picks through a
 * callback. Init builds one tab per requested source and the first tab becomes active. Typing in
 * the search field, switching tabs or re-enabling the panel all go through refreshData.
 * refreshData either debounces a server search (All and Online) or reads the local social lists at
 * once, and a request counter drops stale server replies. Results are filtered by an optional
 * selector into playerData, then shown in a scroll view that reuses row objects and activates only
 * the rows near the viewport.
 */
using System.Collections;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class FindPlayerDialog : XPanel
	{
		/// <summary>
		/// Returns whether the player is listed at all, and through the out values whether the row
		/// can be clicked and what status text it shows.
		/// </summary>
		public delegate bool PlayerSelectDelegate(NameIdPair player, out bool interactable, out string statusText);
		
		
		public enum FindPlayerSource
		{
			All,
			Online,
			Followers,
			Following,
			Favorite,
			Guild,
		}
		
		
		/// <summary>
		/// One row's worth of data after the selector has run; rows are rebuilt from this list on
		/// every update.
		/// </summary>
		private struct PlayerDesc
		{
			public DBID AccountId;
			
			public string Name;
			
			public bool Interactable;
			
			public string Status;
			
			
			public PlayerDesc(DBID accountId, string name, bool interactable, string status)
			{
				AccountId = accountId;
				Name = name;
				Interactable = interactable;
				Status = status;
			}
		}


		public Toggle TabPrefab;
		public RectTransform TabContainer;
		public ScrollRect PlayerScroll;
		public float PlayerScrollEntrySpacing = 2f;
		public ProxyInputField SearchInputField;
		public ProxyButton SelectButton;
		public FindPlayerEntry PlayerEntryPrefab;
		public TMPro.TextMeshProUGUI TitleText;
		public Text StatusText;


		/// <summary>
		/// Tab toggles created by Init; destroyed and cleared when Init is called again.
		/// </summary>
		private List<Toggle> Tabs = new List<Toggle>();
		private List<PlayerDesc> playerData = new List<PlayerDesc>();
		/// <summary>
		/// Row objects reused across updates; it only grows, and rows past the current data count
		/// are hidden by onScroll rather than destroyed.
		/// </summary>
		private List<FindPlayerEntry> playerEntries = new List<FindPlayerEntry>();
		
		private PlayerSelectDelegate selectorFunc;
		private ToggleGroup tabsToggleGroup;
		private System.Action<NameIdPair> onSelect;
		/// <summary>
		/// Vertical distance between row tops, fixed in Awake from the prefab height plus
		/// PlayerScrollEntrySpacing.
		/// </summary>
		private float entrySpacing;
		private Coroutine delayedRequestResults;
		private FindPlayerSource currentSource;
		private FindPlayerEntry currentSelectedPlayer;
		/// <summary>
		/// Filter text the current results were built for; null forces the next refresh to run even
		/// if the text is unchanged.
		/// </summary>
		private string lastFilterText;
		/// <summary>
		/// Bumped on every real refresh so that server replies to older requests are ignored.
		/// </summary>
		private int findPlayerRequestNumber;
		private bool initialized;
		
		
		/// <summary>
		/// For example, with a 40-unit-tall prefab and the default spacing of 2, rows are placed
		/// every 42 units.
		/// </summary>
		private float getEntrySpacing()
		{
			float baseSpacing = PlayerScrollEntrySpacing;
			
			if (XDebug.Verify(PlayerEntryPrefab != null))
			{
				RectTransform entryTransform = PlayerEntryPrefab.GetComponent<RectTransform>();
				
				if (XDebug.Verify(entryTransform))
				{
					baseSpacing += entryTransform.rect.height;
				}
			}
			
			return baseSpacing;
		}
		
		
		#region XPanel Implementation
		
		protected override void Awake()
		{
			entrySpacing = getEntrySpacing();
			
			// The two handlers differ in timing: end-edit refreshes at once, value-changed may
			// debounce a network search.
			ProxyInputField.VerifySetEndEditHandler(SearchInputField, onFilterTextEndEdit);
			ProxyInputField.VerifySetValueChangedHandler(SearchInputField, onFilterTextValueChanged);
			
			if (XDebug.Verify(TabContainer != null))
			{
				// The ToggleGroup is looked up on or above the container so that only one tab can
				// be on at a time.
				tabsToggleGroup = TabContainer.GetComponentInParent<ToggleGroup>();
			}
			
			if (XDebug.Verify(PlayerScroll != null))
			{
				PlayerScroll.onValueChanged.AddListener(onScroll);
			}
		}
		
		private void setStatusText(string text)
		{
			if (XDebug.Verify(StatusText != null))
			{
				StatusText.text = text;
			}
		}

		private void addTab(string tabName, FindPlayerSource source)
		{
			Toggle newTab = Instantiate<Toggle>(TabPrefab, TabContainer);
			
			Tabs.Add(newTab);
			
			foreach (TMPro.TextMeshProUGUI label in newTab.GetComponentsInChildren<TMPro.TextMeshProUGUI>())
			{
				label.text = tabName;
			}
			
			// The lambda captures this tab's source, so every tab reports its own source however
			// many are added.
			newTab.onValueChanged.AddListener((bool value) => {
				onTabValueChanged(source);
			});
			
			if (XDebug.Verify(tabsToggleGroup != null))
			{
				Toggle toggleComponent = newTab.GetComponent<Toggle>();
				
				if (XDebug.Verify(toggleComponent != null))
				{
					toggleComponent.group = tabsToggleGroup;
				}
			}
			
			// Only the first tab added is switched on, which fires onValueChanged and sets
			// currentSource to that tab's source.
			newTab.isOn = Tabs.Count == 1;
		}
		
		/// <summary>
		/// Any source without a case falls back to "---" as its label.
		/// </summary>
		private string getTabLabel(FindPlayerSource source)
		{
			switch (source)
			{
			case FindPlayerSource.All:
				return Localization.Get("FindPlayerTabAll");
			case FindPlayerSource.Online:
				return Localization.Get("FindPlayerTabOnline");
			case FindPlayerSource.Following:
				return Localization.Get("FindPlayerTabFollowing");
			case FindPlayerSource.Followers:
				return Localization.Get("FindPlayerTabFollowers");
			case FindPlayerSource.Favorite:
				return Localization.Get("FindPlayerTabFavorite");
			case FindPlayerSource.Guild:
				return Localization.Get("FindPlayerTabGuild");
			default:
				return "---";
			}
		}
		
		#endregion XPanel Implementation
		
		public void Init(string titleText, string buttonText, System.Action<NameIdPair> onSelect, IEnumerable<FindPlayerSource> availableSources, PlayerSelectDelegate selector = null)
		{
			if (XDebug.Verify(TitleText != null))
			{
				TitleText.text = titleText;
			}
			
			// Each tab is copied to a local because the foreach variable cannot be passed by ref.
			foreach (Toggle tab in Tabs)
			{
				Toggle oldTab = tab;
				MonoBehaviourUtil.SafeDestroyGameObject(ref oldTab);
			}
			
			Tabs.Clear();
			
			if (XDebug.Verify(SelectButton != null))
			{
				SelectButton.Text = buttonText;
			}
			
			this.selectorFunc = selector;
			this.onSelect = onSelect;
			
			ProxyButton.VerifySetButtonClickHandler(SelectButton, onSelectButton);
			// Select stays disabled until SelectPlayer finds a matching row.
			ProxyButton.VerifySetButtonInteractable(SelectButton, false);
			setStatusText(Localization.Get("FindPlayerStatusIdle"));
			
			foreach (FindPlayerSource source in availableSources)
			{
				addTab(getTabLabel(source), source);
			}
			
			// Until this is set, OnEnable skips the refresh, since no source or selector has been
			// configured yet.
			initialized = true;
		}
		
		public override void Show(bool immediate = false)
		{
			base.Show(immediate);
			
			if (XDebug.Verify(SearchInputField != null))
			{
				// Focuses the search field so the user can type straight away.
				SearchInputField.Instance.Select();
			}
		}
		
		protected override void OnEnable()
		{
			base.OnEnable();
			
			if (initialized)
			{
				// Forced so results are fetched again even if the filter text did not change while
				// the panel was hidden.
				refreshData(forceRefresh:true, immediate:false);
			}
		}
		
		public void SelectPlayer(DBID accountId)
		{
			if (currentSelectedPlayer != null)
			{
				currentSelectedPlayer.SetSelected(false);
			}

			// Searches every cached row by account id; when none matches, the selection becomes
			// null and the button is disabled.
			currentSelectedPlayer = playerEntries.Find(entry => accountId == entry.AccountId);
			
			if (currentSelectedPlayer != null)
			{
				currentSelectedPlayer.SetSelected(true);
			}
			
			ProxyButton.VerifySetButtonInteractable(SelectButton, currentSelectedPlayer != null);

		}
		
		private void onSelectButton()
		{
			if (XDebug.Verify(currentSelectedPlayer != null))
			{
				onSelect?.Invoke(new NameIdPair(currentSelectedPlayer.AccountId, currentSelectedPlayer.Name));
			}
		}
		
		private string getFilterText(ProxyInputField proxyInputField)
		{
			if (XDebug.Verify(proxyInputField != null) && !string.IsNullOrEmpty(proxyInputField.Text))
			{
				return proxyInputField.Text.ToLowerInvariant();
			}
			
			return string.Empty;
		}
		
		#region Scroll Handling
		
		private void updateData(List<NameIdPair> inData)
		{
			// Selection is dropped first because rows are about to show other players, and a kept
			// highlight would mark the wrong one.
			SelectPlayer(DBID.Invalid);
			
			if (inData != null && inData.Count > 0)
			{
				// With a selector, only players it accepts are kept; without one, every player is
				// listed, clickable and with empty status.
				if (selectorFunc != null)
				{
					playerData.Clear();
					
					foreach (NameIdPair player in inData)
					{
						bool showPlayer = selectorFunc(player, out bool interactable, out string statusText);
						if (showPlayer)
						{
							playerData.Add(new PlayerDesc(player.AccountId, player.Name, interactable, statusText));
						}
					}
				}
				else
				{
					playerData.Clear();
					
					foreach (NameIdPair player in inData)
					{
						playerData.Add(new PlayerDesc(player.AccountId, player.Name, true, string.Empty));
					}
				}
			}
			else
			{
				playerData.Clear();
			}
			
			updateData<FindPlayerEntry, PlayerDesc>(PlayerScroll, PlayerEntryPrefab, playerData, playerEntries, setPlayerEntry);
		}
		
		private void setPlayerEntry(FindPlayerEntry playerEntry, PlayerDesc playerDesc, int index)
		{
			playerEntry.SetData(this, playerDesc.AccountId, playerDesc.Name, playerDesc.Interactable, playerDesc.Status);
		}
		
		/// <summary>
		/// Places row i at y = -i * entrySpacing, creating rows only when the cache is shorter than
		/// the data, then sizes the content to fit every row and runs one visibility pass.
		/// </summary>
		private void updateData<T, U>(ScrollRect scrollRect, T entryPrefab, List<U> data, List<T> entriesCache, System.Action<T, U, int> setData)
			where T : MonoBehaviour
		{
			if (!XDebug.Verify(scrollRect != null && entryPrefab != null && data != null && entriesCache != null && setData != null))
				return;
			
			int index = 0;
			
			while (index < data.Count)
			{
				if (index >= entriesCache.Count)
				{
					T newEntry = GameObject.Instantiate<T>(entryPrefab, scrollRect.content);
					
					setData(newEntry, data[index], index);
					setAnchoredPosition(newEntry.transform, -index * entrySpacing);
					
					entriesCache.Add(newEntry);
				}
				else
				{
					T cachedEntry = entriesCache[index];
					
					setData(cachedEntry, data[index], index);
					setAnchoredPosition(cachedEntry.transform, -index * entrySpacing);
				}
				
				++index;
			}
			
			// Content height is count * spacing, e.g. 10 rows at 42 gives 420, so the scroll range
			// covers the whole list even though most rows are inactive.
			scrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, data.Count * entrySpacing);
			
			onScroll(scrollRect, entryPrefab, data, entriesCache, setData, Vector2.zero);
		}
		
		private void onScroll(Vector2 delta)
		{
			onScroll(PlayerScroll, PlayerEntryPrefab, playerData, playerEntries, setPlayerEntry, delta);
		}
		
		/// <summary>
		/// Activates only rows inside a window around the viewport, padded by one row above and two
		/// below.
		/// </summary>
		private void onScroll<T, U>(ScrollRect scrollRect, T entryPrefab, List<U> data, List<T> entriesCache, System.Action<T, U, int> setData, Vector2 value)
			where T : MonoBehaviour
		{
			if (!XDebug.Verify(scrollRect != null && entryPrefab != null && data != null && entriesCache != null && setData != null))
				return;
			
			// A viewport with no height has not been laid out yet, so visibility is left as it is.
			if (scrollRect.viewport.rect.height <= 0)
				return;
			
			int dataCount = data.Count;
			float scrollTop = scrollRect.content.anchoredPosition.y;
			float scrollBottom = scrollTop + scrollRect.viewport.rect.height;
			
			// Example with spacing 42, top 100 and viewport height 300: first = max(0, 2 - 1) = 1,
			// last = min(count - 1, 9 + 2) = 11. With no data, last is -1 and every cached row is
			// hidden.
			int firstVisibleIndex = XMath.Max(0, (int)(scrollTop / entrySpacing) - 1);
			int lastVisibleIndex = XMath.Min((dataCount - 1), (int)(scrollBottom / entrySpacing) + 2);
			
			for (int index = 0; index < entriesCache.Count; ++index)
			{
				T entry = entriesCache[index];
				bool showEntry = index >= firstVisibleIndex && index <= lastVisibleIndex;
				
				// SetActive is called only when the state actually changes.
				if (entry.gameObject.activeSelf != showEntry)
				{
					entry.gameObject.SetActive(showEntry);
				}
			}
		}
		
		private static void setAnchoredPosition(Transform transform, float y)
		{
			RectTransform rectTransform = transform.GetComponent<RectTransform>();
			
			if (XDebug.Verify(rectTransform != null))
				rectTransform.anchoredPosition = new Vector2(0, y);
		}
		
		#endregion Scroll Handling
		
		private void onFindPlayerResponse(NetMessage untypedResponse)
		{
			SocialFindPlayerResults_FeCl feResults = untypedResponse as SocialFindPlayerResults_FeCl;

			if (XDebug.Verify(feResults != null))
			{
				// The results are copied into a new list before sorting, and sorted by name using
				// string.CompareTo.
				List<NameIdPair> results = new List<NameIdPair>(feResults.Results);
				
				results.Sort((NameIdPair a, NameIdPair b) => a.Name.CompareTo(b.Name));
				
				updateData(results);
				// The empty check uses playerData after the selector, so a reply whose players
				// were all rejected also reads as no results.
				setStatusText((playerData.Count > 0) ? string.Empty : Localization.Get("FindPlayerStatusNoResults"));
			}
		}
		
		private void doRefreshData(string filterText)
		{
			lastFilterText = filterText;
			// Captured by the reply handler below; if another refresh bumps the counter before the
			// reply arrives, the reply is discarded.
			int requestNumber = findPlayerRequestNumber;
			ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
			
			if (social != null)
			{
				// Upper bound on players the server is asked to return per search.
				const uint FIND_PLAYER_MAX_RESULTS = 20;
				
				switch (currentSource)
				{
				case FindPlayerSource.All:
					// Clears the list at once so old results are not shown while the search is
					// pending.
					updateData(null);
					
					if (!string.IsNullOrEmpty(filterText))
					{
						setStatusText(Localization.Get("FindPlayerStatusPending"));
						
						ulong responseId = GlobalSingleton<ClientController>.Instance.RegisterMessageHandler(this, (NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext) => {
							if (requestNumber == findPlayerRequestNumber)
								onFindPlayerResponse(untypedResponse);
						});
						
						GlobalSingleton<ClientController>.Instance.Send(new SocialFindPlayer_ClFe(
							responseId,
							filterText,
							FIND_PLAYER_MAX_RESULTS,
							false));
					}
					else
						setStatusText(Localization.Get("FindPlayerStatusIdle"));
					break;
				
				case FindPlayerSource.Online:
					updateData(null);
					
					if (!string.IsNullOrEmpty(filterText))
					{
						setStatusText(Localization.Get("FindPlayerStatusPending"));

						ulong responseId = GlobalSingleton<ClientController>.Instance.RegisterMessageHandler(this, (NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext) => {
							if (requestNumber == findPlayerRequestNumber)
								onFindPlayerResponse(untypedResponse);
						});
						
						// Same request as the All tab except for the final argument, which is true
						// here.
						GlobalSingleton<ClientController>.Instance.Send(new SocialFindPlayer_ClFe(
							responseId,
							filterText,
							FIND_PLAYER_MAX_RESULTS,
							true));
					}
					else
						setStatusText(Localization.Get("FindPlayerStatusIdle"));
					break;
				
				case FindPlayerSource.Followers:
				{
					List<ClientSocialFriend> results = new List<ClientSocialFriend>();
					
					// Local lists are filtered by the same filter text and sorted by
					// DefaultSortFriend, so these tabs answer at once with no network round trip.
					social.GetFollowersData(results, (string name) => ClientSocial.DefaultNameFilter(name, filterText), ClientSocial.DefaultSortFriend);
					
					// This local deliberately shares the field's name, so the status check below
					// must use this.playerData.
					List<NameIdPair> playerData = results.ConvertAll((ClientSocialFriend entry) => new NameIdPair(entry.AccountId, entry.Name));
					
					updateData(playerData);
					setStatusText((this.playerData.Count > 0) ? string.Empty : Localization.Get("FindPlayerStatusNoResults"));
					break;
				}

				case FindPlayerSource.Following:
				{
					List<ClientSocialFriend> results = new List<ClientSocialFriend>();
					
					social.GetFollowingData(results, (string name) => ClientSocial.DefaultNameFilter(name, filterText), ClientSocial.DefaultSortFriend);
					
					List<NameIdPair> playerData = results.ConvertAll((ClientSocialFriend entry) => new NameIdPair(entry.AccountId, entry.Name));
					
					updateData(playerData);
					setStatusText((this.playerData.Count > 0) ? string.Empty : Localization.Get("FindPlayerStatusNoResults"));
					break;
				}

				case FindPlayerSource.Favorite:
				{
					List<ClientSocialFriend> results = new List<ClientSocialFriend>();
					
					// Favorites are taken from the following list and kept only where IsFavorite
					// is set.
					social.GetFollowingData(results, (string name) => ClientSocial.DefaultNameFilter(name, filterText), ClientSocial.DefaultSortFriend);
					
					List<NameIdPair> playerData = new List<NameIdPair>();
					
					foreach (ClientSocialFriend entry in results)
					{
						if (entry.IsFavorite)
							playerData.Add(new NameIdPair(entry.AccountId, entry.Name));
					}
					
					updateData(playerData);
					setStatusText((this.playerData.Count > 0) ? string.Empty : Localization.Get("FindPlayerStatusNoResults"));
					break;
				}

				case FindPlayerSource.Guild:
				{
					List<ClientSocialFriend> results = new List<ClientSocialFriend>();
					
					List<NameIdPair> playerData = results.ConvertAll((ClientSocialFriend entry) => new NameIdPair(entry.AccountId, entry.Name));
					
					updateData(playerData);
					setStatusText((this.playerData.Count > 0) ? string.Empty : Localization.Get("FindPlayerStatusNoResults"));
					break;
				}
				}
			}
		}
		
		private void onTabValueChanged(FindPlayerSource source)
		{
			// Stored even while hidden so that OnEnable refreshes the right source.
			currentSource = source;
			
			if (isActiveAndEnabled)
				refreshData(forceRefresh:true, immediate:false);
		}
		
		private IEnumerator delayedRefreshData(string filterText)
		{
			const float REQUEST_DELAY = 1.0f;
			
			// Debounce: restarting this coroutine on each keystroke means only the text left after
			// one second without typing is sent.
			yield return new WaitForSeconds(REQUEST_DELAY);
			
			doRefreshData(filterText);
		}
		
		private void refreshData(bool forceRefresh, bool immediate)
		{
			if (forceRefresh)
				lastFilterText = null;
			
			string filterText = getFilterText(SearchInputField);
			
			// Skips work when the text matches what the current results were built for, e.g. after
			// end-edit following a value change.
			if (lastFilterText != null && lastFilterText.Equals(filterText))
				return;
			
			// Stopping the pending coroutine and bumping the counter cancels both a waiting
			// delayed search and any reply still in flight.
			MonoBehaviourUtil.SafeStopCoroutine(this, ref delayedRequestResults);
			++findPlayerRequestNumber;
			
			// Only server-backed sources are debounced; local tabs and end-edit go straight to
			// doRefreshData.
			if (!immediate && (currentSource == FindPlayerSource.All || currentSource == FindPlayerSource.Online))
			{
				updateData(null);
				
				const int MIN_CHAR_BEFORE_NETREQ = 2;

				// Texts shorter than two characters do not start a delayed search; end-edit still
				// searches for any non-empty text.
				if (!string.IsNullOrEmpty(filterText) && filterText.Length >= MIN_CHAR_BEFORE_NETREQ)
				{
					setStatusText(Localization.Get("FindPlayerStatusPending"));
					
					MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref delayedRequestResults, delayedRefreshData(filterText));
				}
				else
				{
					setStatusText(Localization.Get("FindPlayerStatusIdle"));
					
					// Recorded so repeated value changes with the same short text return early.
					lastFilterText = filterText;
				}
			}
			else
				doRefreshData(filterText);
		}
		
		private void onFilterTextEndEdit(string filterText)
		{
			refreshData(forceRefresh:false, immediate:true);
		}
		
		private void onFilterTextValueChanged(string filterText)
		{
			refreshData(forceRefresh:false, immediate:false);
		}
	}
}
