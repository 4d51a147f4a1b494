/*
 * Builds a tabbed guide window. Awake wires the search field and close button, finds the
 * ToggleGroup, and then creates four tabs whose toggles show the matching sub-panel and hide the
 * others. The glossary tab is filled from ability data flagged as glossary entries, sorted by
 * localized name and split across columns, and the rules tab is filled from numbered localization
 * keys. Each enable renders a fixed example card into a RawImage, creating the card only the first
 * time. When a fade ends with the panel inactive, user settings are saved and OnClosed is raised.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;
using BrisaTec;
using UnityEngine.Events;

namespace BrisaTec.Ccg {
	public class GuidePanel : XPanel {

		public event Action OnClosed;

		public Toggle TabPrefab;
		public RectTransform TabContainer;
		public ProxyInputField SearchInputField;
		public ProxyButton CloseButton;
		public GuideEntry GuideEntryPrefab;
		public GuideKeywordEntry GuideKeywordEntryPrefab;
		public XPanel Glossary;
		public XPanel Factions;
		public XPanel Rules;
		public XPanel CardGuide;
		public RawImage CardGuideImageA;
		public Color KeywordColor = Color.white;

		private struct TabData {
			public Toggle Tab;
			public XPanel Panel;
		}

		private ToggleGroup tabsToggleGroup;
		private List<TabData> Tabs = new List<TabData>();
		private BaseCard cardGuideA;

		protected override void Awake() {
			ProxyInputField.VerifySetButtonActive(SearchInputField, false);
			ProxyInputField.VerifySetEndEditHandler(SearchInputField, onSearchTextEndEdit);
			ProxyInputField.VerifySetValueChangedHandler(SearchInputField, onSearchTextValueChanged);

			if (XDebug.Verify(TabContainer != null)) {
				// This must run before init, because addTab puts every new tab into this group.
				tabsToggleGroup = TabContainer.GetComponentInParent<ToggleGroup>();
			}
			ProxyButton.VerifySetButtonClickHandler(CloseButton, onCloseButton);

			init();
		}

		private void addTab(string tabName, XPanel panel) {
			var tabData = Instantiate(TabPrefab, TabContainer);
			Tabs.Add(new TabData { Tab = tabData, Panel = panel });
			foreach (var text in tabData.GetComponentsInChildren<TMPro.TextMeshProUGUI>()) {
				text.text = tabName;
			}
			// The toggle's value is ignored because onTabValueChanged rescans all tabs, so one
			// handler serves every tab.
			tabData.onValueChanged.AddListener((value) => { onTabValueChanged(); });
			if (XDebug.Verify(tabsToggleGroup != null)) {
				var toggle = tabData.GetComponent<Toggle>();
				if (XDebug.Verify(toggle != null)) {
					toggle.group = tabsToggleGroup;
				}
			}
		}

		private void init() {
			addTab(Localization.Get("GuideTabGlossary"), Glossary);
			addTab(Localization.Get("GuideTabRules"), Rules);
			addTab(Localization.Get("GuideTabFactions"), Factions);
			addTab(Localization.Get("GuideTabCard"), CardGuide);
			// Tabs are indexed in the order they were added, so index 0 is the glossary tab.
			// Turning it on raises onValueChanged, which runs onTabValueChanged if the value
			// actually changes.
			Tabs[0].Tab.isOn = true;

			addGuideGlossary();

			var rulesScrollRect = Rules != null ? Rules.transform.GetComponentInChildren<ScrollRect>() : null;
			if (XDebug.Verify(rulesScrollRect != null)) {
				addGuideEntries("GuideRules", GuideEntryPrefab, rulesScrollRect.content.transform);
			}
		}

		protected override void OnEnable() {
			base.OnEnable();

			if (XDebug.Verify(CardGuideImageA != null)) {
				// The card is created once and cached, and later enables only render it again.
				if (cardGuideA == null) {
					var cardDataA = CardDatabase.Instance.GetCardData(new GUID(71156249580506694ul));
					if (XDebug.Verify(cardDataA != null)) {
						cardGuideA = CardTooltip.instantiateCard(cardDataA);
						CardTooltip.initCard(transform, cardGuideA, cardDataA);

						var revealedIcon = (cardGuideA as Card).revealedIcon;
						if (revealedIcon != null) {
							MonoBehaviourUtil.SetGameObjectActive(revealedIcon, true);
						}
						if (cardGuideA.GalleryButton != null) {
							MonoBehaviourUtil.SetGameObjectActive(cardGuideA.GalleryButton, true);
						}
					}
				}
				if (XDebug.Verify(cardGuideA != null)) {
					cardGuideA.gameObject.SetActive(true);
					cardGuideA.StartCoroutine(CardTooltip.renderCard(CardGuideImageA, cardGuideA));
				}
			}
		}

		public override void OnFadeEnd() {
			base.OnFadeEnd();
			// IsActive is checked so that saving and OnClosed happen only once the panel is no
			// longer active.
			if (!IsActive()) {
				if (ClientController.IsInstantiated && ClientController.Instance.HasPlayerData) {
					ClientController.Instance.SaveUserSettings();
				}
				if (OnClosed != null) {
					OnClosed();
				}
			}
		}

		private void onCloseButton() {
			Hide();
		}

		private void addGuideGlossary() {
			if (!XDebug.Verify(Glossary != null)) {
				return;
			}
			if (!XDebug.Verify(GuideKeywordEntryPrefab != null)) {
				return;
			}
			var scrollRect = Glossary.transform.GetComponentInChildren<ScrollRect>();
			if (!XDebug.Verify(scrollRect != null)) {
				return;
			}
			var transforms = scrollRect.content.transform.GetComponentsInChildren<VerticalLayoutGroup>();
			if (XDebug.Verify(transforms != null && transforms.Length > 0)) {
				// sort all the entries in the database that are for the glossary by name
				var dbEntries = new List<CardAbilityData>();
				foreach (var data in CardAbilityDatabase.Instance.byname.Values) {
					if (data.GlossaryEntry && !string.IsNullOrEmpty(data.name) && !string.IsNullOrEmpty(data.tooltip)) {
						dbEntries.Add(data);
					}
				}
				dbEntries.Sort((a, b) => Localization.Get(a.name).CompareTo(Localization.Get(b.name)));

				// then instantiate them all and add them to the list
				for (int i = 0; i < dbEntries.Count; ++i) {
					var dbEntry = dbEntries[i];
					// Entries are split into contiguous runs, one per column, each of size
					// ceil(count / columns). With 10 entries and 3 columns the size is (10 + 2) /
					// 3 = 4, so entries 0-3, 4-7 and 8-9 go to columns 0, 1 and 2.
					var parent = transforms[i / ((dbEntries.Count + transforms.Length - 1) / transforms.Length)];
					var name = Localization.Get(dbEntry.name);
					// A "<tooltip>Extended" localization key is used when present, and otherwise
					// the regular tooltip text.
					if (!Localization.TryGet(dbEntry.tooltip + "Extended", out string description)) {
						description = Localization.Get(dbEntry.tooltip);
					}
                    // this will translate x, y, and z ({0}, {1}, and {2}) to just X, Y, Z
                    name = string.Format(name, new object[] { "X", "Y", "Z", "W" });
                    // Placeholders {0} to {3} become X, Y, Z and W, and any higher index would
                    // make string.Format throw.
                    description = string.Format(description, new object[] { "X", "Y", "Z", "W" });

                    // The escape pairs \1 and \0 become an opening color tag in KeywordColor and
                    // its closing tag.
                    description = description
						.Replace("\\1", string.Format("<color=#{0}>", ColorUtility.ToHtmlStringRGB(KeywordColor)))
						.Replace("\\0", "</color>");
					var entryScript = Instantiate(GuideKeywordEntryPrefab, parent.transform);
					entryScript.Init(name, description, CardAbilities.GetAbilityIcon(dbEntry), dbEntry.guid);
				}
			}
		}

		private void addGuideEntries(string entryPrefix, GuideEntry entryPrefab, Transform parent) {
			if (!XDebug.Verify(entryPrefab != null)) {
				return;
			}
			// Keys are read as prefix1, prefix2 and so on. The loop stops at the first missing
			// key, so a gap in the numbering hides every later entry.
			for (int i = 1; Localization.TryGet(entryPrefix + i, out var text); ++i) {
				var entryScript = Instantiate(entryPrefab, parent);
				entryScript.Text.text = text;
			}
		}

		private string getSearchText(ProxyInputField proxyInputField) {
			if (XDebug.Verify(proxyInputField != null) && !string.IsNullOrEmpty(proxyInputField.Text)) {
				// Returns lower-cased text, or an empty string when the field is missing or blank.
				return proxyInputField.Text.ToLowerInvariant();
            } else {
				return string.Empty;
			}
		}

		private void onTabValueChanged() {
			// Each toggle change reapplies visibility to every tab, so after a switch only the
			// panel whose toggle is on stays shown.
			foreach (var tab in Tabs) {
				if (tab.Tab.isOn) {
					tab.Panel.Show();
				} else {
					tab.Panel.Hide();
				}
			}
		}

		private void onSearchTextEndEdit(string searchText) {
		}

		private void onSearchTextValueChanged(string searchText) {
		}
	}
}
