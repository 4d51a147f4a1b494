/*
 * Drives a card-collection filter bar: toggles for ownership, gem colour, cost, type, rarity,
 * crafting and card sets, plus a text search field, each of which calls back a shared
 * ToggleFilterFunc when the user changes it. InitButtons attaches listeners once, guarded by the
 * initialized flag, and resets values on every call; the optional InitButton methods require it to
 * have run first. GetFilterInfo snapshots the current state into flags, a copy of the selected
 * sets and parsed search text. The static ApplyFilter then tests one card at a time against that
 * snapshot and adds matches and completion counts to a CardFilterResult, which UpdateCounts turns
 * into an "owned/total" label. A layout pass collapses or expands the five filter groups to fit
 * the available width, favouring the most recently used group; it runs from a 0.1 s coroutine, on
 * resize and on header clicks.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;
using System.Collections;
using TMPro;
using System.Runtime.CompilerServices;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Most methods use the serialized references directly and only guard them with XDebug.Verify,
	/// returning early when it reports false.
	/// </summary>
	public class CardFilters : MonoBehaviour
	{
		#region Members

		public RectTransform SafeArea;
		public Animator MiscGroupAnimator;
		public Animator GemGroupAnimator;
		public Animator CostGroupAnimator;
		public Animator TypeGroupAnimator;
		public Animator RarityGroupAnimator;

		[FormerlySerializedAs("MiscGroupExpand")]
		public XButton MiscGroupButton;
		[FormerlySerializedAs("GemGroupExpand")]
		public XButton GemGroupButton;
		[FormerlySerializedAs("CostGroupExpand")]
		public XButton CostGroupButton;
		[FormerlySerializedAs("TypeGroupExpand")]
		public XButton TypeGroupButton;
		[FormerlySerializedAs("RarityGroupExpand")]
		public XButton RarityGroupButton;

		public Toggle toggleCompact;
		public Toggle toggleShowVariants;

		public Toggle filterUnownedCards;
		public Toggle filterZero;
		public Toggle filterCrafting;
		public Toggle filterWild;
		public XToggle[] GemButtons;
		public XToggle[] CostButtons;
		public XToggle[] TypeButtons;
		public XToggle[] RarityButtons;

		public HorizontalLayoutGroup SectionsLayout;

		public XButton filterSet;
		public XPanel setPanel;
		private RectTransform sectionsLayoutRectTransform;

		/// <summary>
		/// A counter rather than a bool, so nested programmatic changes stay suppressed until the
		/// outermost one finishes. Every listener returns early while it is above zero, so isOn
		/// changes made by setAll neither re-enter onGroupToggle nor trigger extra del calls.
		/// </summary>
		private int ignoreToggle;
		public int IgnoreToggle
		{
			get { return ignoreToggle; }
			set { ignoreToggle = value; }
		}

		public ProxyInputField SearchFilter;

		public Text filterCount;

		public bool IsSearchFieldFocused
		{
			get { return SearchFilter != null && SearchFilter.Instance.isFocused; }
		}

		/// <summary>
		/// Set only at the end of the first InitButtons. It stops repeated InitButtons calls from
		/// stacking duplicate listeners and gates OnEnable, InitButtonCompact and
		/// InitButtonShowVariants.
		/// </summary>
		private bool initialized;
		/// <summary>
		/// Set before anything is verified, so the panel list is built at most once, even when the
		/// build fails.
		/// </summary>
		private bool setPanelInitialized;
		private XScrollList setPanelScrollList;

		public Color GroupNameColorUnfiltered = Color.white;
		public Color GroupNameColorFiltered = Color.grey;

		public delegate void ToggleFilterFunc();

		private ToggleFilterFunc toggleFunc;

		/// <summary>
		/// Together with lastClickedToggle, this detects a double press on the same group toggle in
		/// onGroupToggle.
		/// </summary>
		private float lastClick;
		private Toggle lastClickedToggle;

		/// <summary>
		/// Holds the unowned toggle's value while the crafting toggle forces it on, so that value
		/// can be restored when crafting is switched off.
		/// </summary>
		private bool showUnowned;

		private Coroutine updateExpandedGroupsCoroutine;
		/// <summary>
		/// Each stored delegate is kept so the next Init call can remove it before attaching a
		/// replacement.
		/// </summary>
		private UnityAction<bool> toggleCompactStoredOnValueChanged;
		private UnityAction<bool> toggleShowVariantsStoredOnValueChanged;

		/// <summary>
		/// Holds the card sets that stay visible. InitButtons seeds it from the sets whose date
		/// window includes the current time, and the set panel edits it. GetFilterInfo copies it,
		/// so later panel clicks do not change a snapshot already handed out.
		/// </summary>
		public HashSet<CardSet> FilterSet = new HashSet<CardSet>();

		private enum GroupType
		{
			Misc,
			Gem,
			Cost,
			Type,
			Rarity
		}

		/// <summary>
		/// Bundles the parts of one collapsible group. The Animator's Expanded bool is the target
		/// state and AnimateRectSize.Value is the current progress, read against 0 as collapsed and
		/// 1 as expanded. A group whose target is off but whose Value is still above 0 counts as
		/// collapsing.
		/// </summary>
		private struct GroupInfo
		{
			public Animator GroupAnimator;
			public XButton GroupButton;
			public RectTransform GroupSizer;
			public AnimateRectSize GroupAnimateSize;

			public bool IsCollapsing
			{
				get
				{
					return !GroupAnimator.GetBool(AnimatorParamExpanded) && GroupAnimateSize.Value > 0f;
				}
			}

			public bool IsExpanding
			{
				get
				{
					return GroupAnimator.GetBool(AnimatorParamExpanded) && GroupAnimateSize.Value < 1f;
				}
			}
		}

		/// <summary>
		/// Hashed once, so the many GetBool and SetBool calls do not hash the parameter name each
		/// time.
		/// </summary>
		private static readonly int AnimatorParamExpanded = Animator.StringToHash("Expanded");

		private Dictionary<GroupType, GroupInfo> groupInfos = new Dictionary<GroupType, GroupInfo>();
		/// <summary>
		/// A priority list. Index 0 is the least recently used group and is collapsed first; the
		/// last entry is expanded first and is never collapsed by the fit pass.
		/// </summary>
		private List<GroupType> orderedGroups = new List<GroupType>();

		#endregion

		#region Init

		/// <summary>
		/// Shows or hides the toggle, attaches the listener on the first init only, and then
		/// assigns the value. Because assigning isOn raises onValueChanged when the value differs,
		/// resetting a toggle on a later InitButtons call can run the listener and so del.
		/// </summary>
		private void initButton(Toggle toggle, bool active, bool on, UnityAction<bool> listener)
		{
			if (toggle != null)
			{
				toggle.SetGameObjectActive(active);

				if (!initialized)
					toggle.onValueChanged.AddListener(listener);

				toggle.isOn = on;
			}
		}

		/// <summary>
		/// Measures the group's expanded width and configures the width animation from the header
		/// button's width (collapsed) to that width (expanded). The width is the sum of the active
		/// children, plus spacing between them, plus horizontal padding. For example, three active
		/// 40-wide children with spacing 5 and padding 10 give 120 + 10 + 10 = 140.
		/// </summary>
		private void initGroupSizer(GroupType groupType, XButton groupButton, Animator groupAnimator)
		{
			if (!XDebug.Verify(groupButton != null))
				return;

			if (!XDebug.Verify(groupAnimator != null))
				return;

			Transform groupSizer = groupAnimator.transform.Find("GroupSizer");
			if (!XDebug.Verify(groupSizer != null))
				return;

			HorizontalLayoutGroup panel = groupSizer.gameObject.GetComponentInChildren<HorizontalLayoutGroup>();
			if (XDebug.Verify(panel != null))
			{
				int visibleChildren = 0;
				float width = 0;
				foreach (Transform child in panel.transform)
				{
					if (child.gameObject.activeSelf)
					{
						++visibleChildren;
						width += (child as RectTransform).rect.width;
					}
				}

				float newWidth = width + ((visibleChildren > 0) ? (visibleChildren - 1) * panel.spacing : 0) + panel.padding.horizontal;
				(groupSizer.transform as RectTransform).SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, newWidth);
			}

			RectTransform groupSizerRect = groupSizer.GetComponent<RectTransform>();
			Vector2 minSize = groupButton.transform.GetComponent<RectTransform>().sizeDelta;
			Vector2 maxSize = groupSizerRect.sizeDelta;

			AnimateRectSize groupAnimateSize = groupSizer.gameObject.GetComponent<AnimateRectSize>();
			if (!XDebug.Verify(groupAnimateSize != null))
				return;

			groupAnimateSize.AnimateWidth = true;
			groupAnimateSize.WidthStart = minSize.x;
			groupAnimateSize.WidthEnd = maxSize.x;

			// init
			if (groupInfos.ContainsKey(groupType))
				return;

			// Only the first call for each group gets past the ContainsKey check, so the click
			// action and the initial name style are set once. Later calls, such as those from
			// InitButtonCompact, only refresh the measured widths.
			groupInfos.Add(groupType, new GroupInfo
			{
				GroupAnimator = groupAnimator,
				GroupButton = groupButton,
				GroupSizer = groupSizerRect,
				GroupAnimateSize = groupAnimateSize
			});

			groupButton.SetClickAction(() => onClickExpandGroupButton(groupType));

			updateGroupName(groupType, false);
		}

		public void InitButtons(ToggleFilterFunc del, ICardCollection collection, Deck deck, bool draftFilter)
		{
			// Resets the priority on every init. Misc ends up last, so it is expanded first, and
			// Type comes first, so it is collapsed first.
			orderedGroups = new List<GroupType>
			{
				GroupType.Type,
				GroupType.Rarity,
				GroupType.Cost,
				GroupType.Gem,
				GroupType.Misc,
			};

			// Kept so Apply, called when the set panel changes, can re-run the same callback.
			toggleFunc = del;

			//Extra Icons
			//Deckify
			toggleCompact.SetGameObjectActive(false);
			// Both stay hidden until InitButtonCompact or InitButtonShowVariants enables them.
			toggleShowVariants.SetGameObjectActive(false);

			//1 row
			//Misc
			initButton(filterUnownedCards, !draftFilter, false, (bool a) => onSingleToggle(filterUnownedCards, del));
			initButton(filterZero, draftFilter, true, (bool a) => onSingleToggle(filterZero, del));
			//Gem
			foreach (XToggle toggle in GemButtons)
				initButton(toggle, true, true, (bool a) => onGroupToggle(GroupType.Gem, toggle, del, GemButtons));

			//2 row
			//Cost
			foreach (XToggle toggle in CostButtons)
				initButton(toggle, true, true, (bool a) => onGroupToggle(GroupType.Cost, toggle, del, CostButtons));
			//Type
			foreach (XToggle toggle in TypeButtons)
				initButton(toggle, true, true, (bool a) => onGroupToggle(GroupType.Type, toggle, del, TypeButtons));
			//Rarity
			foreach (XToggle toggle in RarityButtons)
				initButton(toggle, true, true, (bool a) => onGroupToggle(GroupType.Rarity, toggle, del, RarityButtons));

			//Filter Set
			if (filterSet != null && !initialized)
			{
				// Done only on the first init, so later InitButtons calls keep the user's set
				// selection. A set is selected when the current UTC time lies strictly between its
				// NotBefore and NotAfter values.
				filterSet.SetClickAction<PointerEventData>(onClickSetButton);
				
				// initialize selected sets based on current time
				DateTime t = DateTime.UtcNow;
				
				foreach (CardSetData cardSetData in ClientController.Instance.GameSettings.CurrentCardSetData)
				{
					if (cardSetData.NotBefore < t && t < cardSetData.NotAfter)
					{
						FilterSet.Add(cardSetData.CardSet);
					}
				}
			}
			//Crafting
			if (filterCrafting != null)
			{
				filterCrafting.SetGameObjectActive(!draftFilter);

				if (!initialized)
				{
					// When crafting is switched on, this saves the unowned toggle's value and
					// forces it on; when switched off, it restores the saved value. Assigning
					// filterUnownedCards.isOn fires that toggle's own listener, which calls del as
					// well. During the first InitButtons the initialized check skips this step.
					filterCrafting.onValueChanged.AddListener((bool value) =>
						{
							if (ignoreToggle > 0)
								return;

							if (EventSystem.current.currentSelectedGameObject == filterCrafting.gameObject)
								EventSystem.current.SetSelectedGameObject(null);

							if (initialized && XDebug.Verify(filterUnownedCards != null))
							{
								if (value)
								{
									// remember original value
									showUnowned = filterUnownedCards.isOn;
									// force the show unowned on
									filterUnownedCards.isOn = true;
								}
								else
								{
									// restore to original value
									filterUnownedCards.isOn = showUnowned;
								}
							}
							
							del();
						});
				}

				// Resetting to off on each init fires the listener if crafting was on, which also
				// restores the unowned toggle.
				filterCrafting.isOn = false;
			}
			//Wild
			initButton(filterWild, false, true, (bool a) => onSingleToggle(filterWild, del));
			// Once the field is null, the W hotkey and getFlags skip it, and later InitButtons
			// calls pass null to initButton, which does nothing. Within this class, the variants
			// toggle is then the only source of ShowWild.
			filterWild = null;	// do not allow use of the Wild filter

			//Search Filter
			if (SearchFilter != null)
			{
				SearchFilter.Instance.text = "";

				if (!initialized)
				{
					// Ending an edit refreshes immediately. Each keystroke only schedules a
					// debounced refresh.
					ProxyInputField.VerifySetEndEditHandler(SearchFilter, (string value) => onFilterTextEndEdit(del));
					ProxyInputField.VerifySetValueChangedHandler(SearchFilter, (string value) => onFilterTextValueChanged(del));
				}
			}

			//expanded group buttons
			initGroupSizer(GroupType.Misc, MiscGroupButton, MiscGroupAnimator);
			initGroupSizer(GroupType.Gem, GemGroupButton, GemGroupAnimator);
			initGroupSizer(GroupType.Cost, CostGroupButton, CostGroupAnimator);
			initGroupSizer(GroupType.Type, TypeGroupButton, TypeGroupAnimator);
			initGroupSizer(GroupType.Rarity, RarityGroupButton, RarityGroupAnimator);

			// apply in a secondary loop because this is rather expensive
			if (isActiveAndEnabled)
				this.SafeStartSingleCoroutine(ref updateExpandedGroupsCoroutine, runUpdateExpandedGroups());

			initialized = true;
		}

		/// <summary>
		/// Unity stops a GameObject's coroutines when it is deactivated, so the fit loop is
		/// restarted on each enable after init.
		/// </summary>
		private void OnEnable()
		{
			if (initialized)
				this.SafeStartSingleCoroutine(ref updateExpandedGroupsCoroutine, runUpdateExpandedGroups());
		}

		#region Sizing Animation

		/// <summary>
		/// Expands the clicked group and moves it to the end of orderedGroups, which makes it the
		/// one group the fit pass will not collapse. Other groups are collapsed if it no longer
		/// fits.
		/// </summary>
		private void onClickExpandGroupButton(GroupType groupType)
		{
			groupInfos[groupType].GroupAnimator.SetBool(AnimatorParamExpanded, true);

			// set this group as highest priority to expand first
			orderedGroups.Remove(groupType);
			orderedGroups.Add(groupType);

			updateExpandedGroups(true);
		}

		/// <summary>
		/// Runs until stopped, re-checking the fit every 0.1 s with a single reused WaitForSeconds
		/// instance.
		/// </summary>
		private IEnumerator runUpdateExpandedGroups()
		{
			WaitForSeconds delay = new WaitForSeconds(0.1f);
			while (true)
			{
				updateExpandedGroups(allowExpand: true);
				yield return delay;
			}
		}

		/// <summary>
		/// Estimates the final width of the section row, then collapses or expands groups to fit
		/// it. Widths of groups still animating are counted at their end values: a collapsing group
		/// at its collapsed width and an expanding group at its full width. For example, with
		/// parent 800 and estimate 850, avail is -50. Collapsing Type with a diff of 120 brings
		/// avail to 70. The expand pass then opens a closed group only when avail is strictly
		/// greater than its diff, so Type stays closed.
		/// </summary>
		private void updateExpandedGroups(bool allowExpand)
		{
			if (!XDebug.Verify(SectionsLayout != null))
				return;

			if (sectionsLayoutRectTransform == null)
				sectionsLayoutRectTransform = SectionsLayout.GetComponent<RectTransform>();

			if (!XDebug.Verify(sectionsLayoutRectTransform != null))
				return;

			// Forces an immediate rebuild so that minWidth reflects the children's current sizes
			// in this frame, not the previous layout.
			LayoutRebuilder.ForceRebuildLayoutImmediate(SectionsLayout.transform as RectTransform);

			float parentWidth = sectionsLayoutRectTransform.rect.width;
			float childrenWidth = SectionsLayout.minWidth;

			// calculate childrenWidth
			for (int i = 0; i < orderedGroups.Count; i++)
			{
				GroupInfo groupInfo;
				if (!groupInfos.TryGetValue(orderedGroups[i], out groupInfo))
					continue;

				if (groupInfo.IsCollapsing)
				{
					float diff = groupInfo.GroupAnimateSize.Target.sizeDelta.x - groupInfo.GroupAnimateSize.WidthStart;
					if (diff > 0)
						childrenWidth -= diff;
				}
				else if (groupInfo.IsExpanding)
				{
					float diff = groupInfo.GroupAnimateSize.WidthEnd - groupInfo.GroupAnimateSize.Target.sizeDelta.x;
					if (diff > 0)
						childrenWidth += diff;
				}
			}

			float avail = parentWidth - childrenWidth;

			// if i cant fit, collapse other groups one at a time
			if (avail < 0)
			{
				// don't collapse the last element (since presumably the user last clicked it)
				for (int i = 0; i < orderedGroups.Count - 1; i++)
				{
					GroupInfo groupInfo;
					if (!groupInfos.TryGetValue(orderedGroups[i], out groupInfo))
						continue;

					float groupDiff = groupInfo.GroupAnimateSize.WidthEnd - groupInfo.GroupAnimateSize.WidthStart;
					if (groupInfo.GroupAnimator.GetBool(AnimatorParamExpanded) && avail < 0)
					{
						groupInfo.GroupAnimator.SetBool(AnimatorParamExpanded, false);
						avail += groupDiff;
					}
				}
			}
			// if i can fit (maybe) and allowExpand, then expand
			if (allowExpand && avail > 0)
			{
				// Walks from the most recent group backwards, so recently used groups get the free
				// space first.
				for (int i = orderedGroups.Count - 1; i >= 0; i--)
				{
					GroupInfo groupInfo;
					if (!groupInfos.TryGetValue(orderedGroups[i], out groupInfo))
						continue;

					float groupDiff = groupInfo.GroupAnimateSize.WidthEnd - groupInfo.GroupAnimateSize.WidthStart;
					if (!groupInfo.GroupAnimator.GetBool(AnimatorParamExpanded) && avail > groupDiff)
					{
						groupInfo.GroupAnimator.SetBool(AnimatorParamExpanded, true);
						avail -= groupDiff;
					}
				}
			}
		}

		/// <summary>
		/// Unity calls this when the RectTransform's size changes, so the fit is re-checked on
		/// every resize.
		/// </summary>
		private void OnRectTransformDimensionsChange()
		{
			updateExpandedGroups(allowExpand: true);
		}

		#endregion

		#endregion

		#region Buttons

		//Deckify
		//Compact
		public void InitButtonCompact(Action<bool> onCompactClicked, bool initialValue)
		{
			if (!XDebug.Verify(initialized))
				return;

			toggleCompact.SetGameObjectActive(true);

			if (toggleCompactStoredOnValueChanged != null)
				toggleCompact.onValueChanged.RemoveListener(toggleCompactStoredOnValueChanged);

			toggleCompactStoredOnValueChanged = (bool value) =>
			{
				if (EventSystem.current.currentSelectedGameObject == toggleCompact.gameObject)
					EventSystem.current.SetSelectedGameObject(null);
				onCompactClicked?.Invoke(value);
			};

			toggleCompact.onValueChanged.AddListener(toggleCompactStoredOnValueChanged);

			toggleCompact.isOn = initialValue;

			// reinit ui sizer since this is a new button
			initGroupSizer(GroupType.Misc, MiscGroupButton, MiscGroupAnimator);
		}

		//Show variants
		public void InitButtonShowVariants(Action<bool> onShowVariantsClicked, bool initialValue)
		{
			if (!XDebug.Verify(initialized))
				return;

			toggleShowVariants.SetGameObjectActive(true);

			if (toggleShowVariantsStoredOnValueChanged != null)
				toggleShowVariants.onValueChanged.RemoveListener(toggleShowVariantsStoredOnValueChanged);

			toggleShowVariantsStoredOnValueChanged = (bool value) =>
			{
				if (EventSystem.current.currentSelectedGameObject == toggleShowVariants.gameObject)
					EventSystem.current.SetSelectedGameObject(null);
				onShowVariantsClicked?.Invoke(value);
			};

			toggleShowVariants.onValueChanged.AddListener(toggleShowVariantsStoredOnValueChanged);

			toggleShowVariants.isOn = initialValue;

			// reinit ui sizer since this is a new button
			initGroupSizer(GroupType.Misc, MiscGroupButton, MiscGroupAnimator);
		}

		/// <summary>
		/// Flips the toggle, which runs its onGroupToggle listener. It then clicks the group
		/// header, if interactable, so the group expands and moves to the front of the priority. An
		/// index beyond the array or a null entry is skipped by Verify, but the header is still
		/// clicked.
		/// </summary>
		private void keyToggleButton(GroupType groupType, Toggle[] buttons, int index)
		{
			if (XDebug.Verify(index < buttons.Length && buttons[index] != null))
				buttons[index].isOn = !buttons[index].isOn;

			XButton groupButton = groupInfos[groupType].GroupButton;
			if (groupButton.interactable)
				groupButton.Click();
		}

		/// <summary>
		/// Returns false for an index beyond the array or a null entry, so missing buttons simply
		/// leave their flag unset.
		/// </summary>
		private bool isToggleButtonOn(Toggle[] buttons, int index)
		{
			return XDebug.Verify(index < buttons.Length && buttons[index] != null) && buttons[index].isOn;
		}

		/// <summary>
		/// Maps hotkeys to filter toggles. While a modal disables selection, the search field is
		/// made non-interactive and nothing else runs. Unmodified letter and digit keys act only
		/// when the search field is not focused. Shift combinations and Ctrl+F are not gated by
		/// focus; Ctrl+F focuses the search field.
		/// </summary>
		public void Update()
		{
			if (ModalStates.Instance.IsSelectionDisabled())
			{
				// if we are showing a model, disable the input field so that hot keys don't conflict
				if (SearchFilter != null && SearchFilter.Instance.Interactable)
					SearchFilter.Instance.Interactable = false;
				return;
			}

			bool searchFilterCanReceiveInput = false;
			if (SearchFilter != null)
			{
				searchFilterCanReceiveInput = SearchFilter.Instance.isFocused;
				if (!SearchFilter.Instance.Interactable)
					SearchFilter.Instance.Interactable = true;
			}

			// button keys shouldn't listen when we are focused on the search filter
			if (!InputController.IsAnyModifier && !searchFilterCanReceiveInput)
			{
				if (Input.GetKeyDown(KeyCode.B))
					keyToggleButton(GroupType.Gem, GemButtons, 0);
				if (Input.GetKeyDown(KeyCode.Y))
					keyToggleButton(GroupType.Gem, GemButtons, 1);
				if (Input.GetKeyDown(KeyCode.R))
					keyToggleButton(GroupType.Gem, GemButtons, 2);
				if (Input.GetKeyDown(KeyCode.G))
					keyToggleButton(GroupType.Gem, GemButtons, 3);
				if (Input.GetKeyDown(KeyCode.O))
					keyToggleButton(GroupType.Gem, GemButtons, 4);
				if (Input.GetKeyDown(KeyCode.P))
					keyToggleButton(GroupType.Gem, GemButtons, 5);
				if (Input.GetKeyDown(KeyCode.Keypad1) || Input.GetKeyDown(KeyCode.Alpha1))
					keyToggleButton(GroupType.Cost, CostButtons, 0);
				if (Input.GetKeyDown(KeyCode.Keypad2) || Input.GetKeyDown(KeyCode.Alpha2))
					keyToggleButton(GroupType.Cost, CostButtons, 1);
				if (Input.GetKeyDown(KeyCode.Keypad3) || Input.GetKeyDown(KeyCode.Alpha3))
					keyToggleButton(GroupType.Cost, CostButtons, 2);
				if (Input.GetKeyDown(KeyCode.Keypad4) || Input.GetKeyDown(KeyCode.Alpha4))
					keyToggleButton(GroupType.Cost, CostButtons, 3);
				if (Input.GetKeyDown(KeyCode.Keypad5) || Input.GetKeyDown(KeyCode.Alpha5))
					keyToggleButton(GroupType.Cost, CostButtons, 4);
				if (Input.GetKeyDown(KeyCode.Keypad6) || Input.GetKeyDown(KeyCode.Alpha6))
					keyToggleButton(GroupType.Cost, CostButtons, 5);
				if (Input.GetKeyDown(KeyCode.M))
					keyToggleButton(GroupType.Type, TypeButtons, 0);
				if (Input.GetKeyDown(KeyCode.S))
					keyToggleButton(GroupType.Type, TypeButtons, 1);
				if (Input.GetKeyDown(KeyCode.E))
					keyToggleButton(GroupType.Type, TypeButtons, 2);
				if (Input.GetKeyDown(KeyCode.A))
					keyToggleButton(GroupType.Type, TypeButtons, 3);
				if (Input.GetKeyDown(KeyCode.C))
					keyToggleButton(GroupType.Rarity, RarityButtons, 0);
				if (Input.GetKeyDown(KeyCode.U))
					keyToggleButton(GroupType.Rarity, RarityButtons, 1);
				if (Input.GetKeyDown(KeyCode.L))
				{
					if (filterUnownedCards != null && filterUnownedCards.gameObject.activeSelf)
						filterUnownedCards.isOn = !filterUnownedCards.isOn;
				}
				if (Input.GetKeyDown(KeyCode.Keypad0) || Input.GetKeyDown(KeyCode.Alpha0))
				{
					if (filterZero != null && filterZero.gameObject.activeSelf)
						filterZero.isOn = !filterZero.isOn;
				}
				if (Input.GetKeyDown(KeyCode.W))
				{
					if (filterWild != null)
						filterWild.isOn = !filterWild.isOn;
				}
			}

			// these operations require the shift key
			if (InputController.IsShiftModifier && !InputController.IsControlModifier && !InputController.IsAltModifier)
			{
				if (Input.GetKeyDown(KeyCode.R))
					keyToggleButton(GroupType.Rarity, RarityButtons, 2);
				if (Input.GetKeyDown(KeyCode.M))
					keyToggleButton(GroupType.Rarity, RarityButtons, 4);
				if (Input.GetKeyDown(KeyCode.C))
				{
					if (filterCrafting != null)
						filterCrafting.isOn = !filterCrafting.isOn;
				}
				if (Input.GetKeyDown(KeyCode.A))
				{
					if (toggleShowVariants != null)
						toggleShowVariants.isOn = !toggleShowVariants.isOn;
				}
			}

			if (InputController.IsControlModifier && Input.GetKeyDown(KeyCode.F))
			{
				if (SearchFilter != null)
				{
					SearchFilter.Instance.Select();
					SearchFilter.Instance.ActivateInputField();
				}
			}
		}

		/// <summary>
		/// The cache is static, so destroying any instance empties it for all of them. The clear is
		/// done under a lock on the dictionary itself.
		/// </summary>
		public void OnDestroy()
		{
			lock (cachedCardText)
			{
				cachedCardText.Clear();
			}
		}

		/// <summary>
		/// Returns true only when no modal disables selection and the search field reports that its
		/// edit was canceled; otherwise it returns false.
		/// </summary>
		public bool TryEscape()
		{
			if (!ModalStates.Instance.IsSelectionDisabled())
			{
				bool searchWasCanceled = false;
				if (SearchFilter != null)
					searchWasCanceled = SearchFilter.Instance.wasCanceled;

				if (searchWasCanceled)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Compares every toggle except the given one and null entries with state. It returns true
		/// for a list containing nothing else, such as an empty array.
		/// </summary>
		private bool isAllOn(Toggle toggle, Toggle[] toggleList, bool state)
		{
			foreach (var t in toggleList)
			{
				if (t != null && t != toggle && t.isOn != state)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Raises ignoreToggle around the isOn assignments so their listeners return early. The
		/// finally block restores the counter even when an assignment throws.
		/// </summary>
		private void setAll(Toggle toggle, bool toggleState, Toggle[] toggleList, bool otherState)
		{
			try
			{
				++ignoreToggle;

				toggle.isOn = toggleState;
				foreach (var t in toggleList)
				{
					if (t != null && t != toggle)
						t.isOn = otherState;
				}
			}
			finally
			{
				--ignoreToggle;
			}
		}

		/// <summary>
		/// Records the click for double-press detection and re-runs the filter. Unlike group
		/// toggles, a single toggle has no all-or-none rules.
		/// </summary>
		private void onSingleToggle(Toggle toggle, ToggleFilterFunc del)
		{
			if (ignoreToggle > 0)
				return;

			if (EventSystem.current.currentSelectedGameObject == toggle.gameObject)
				EventSystem.current.SetSelectedGameObject(null);

			lastClick = Time.time;
			lastClickedToggle = toggle;
			del();
		}

		/// <summary>
		/// True while a debounced text refresh is waiting to run.
		/// </summary>
		public bool HasPendingFilterOperation { get; private set; }

		private string lastFilterText;
		/// <summary>
		/// Records the text that was actually applied, so a later request with identical text can
		/// return early.
		/// </summary>
		private void doRefreshData(string filterText, ToggleFilterFunc del)
		{
			HasPendingFilterOperation = false;
			lastFilterText = filterText;

			del?.Invoke();
		}

		private IEnumerator delayedRefreshTextFilter(string filterText, ToggleFilterFunc del)
		{
			yield return new WaitForSeconds(0.4f);
			doRefreshData(filterText, del);
		}

		private Coroutine delayedRequestResults;
		/// <summary>
		/// Skips the request when the text equals the last applied text, which starts as null, so
		/// the first change always proceeds. Otherwise it cancels any pending refresh and either
		/// applies now or waits 0.4 s. For example, typing "ab" and then "abc" within 0.4 s
		/// restarts the wait and produces one del call, for "abc".
		/// </summary>
		private void refreshTextFilter(bool forceRefresh, bool immediate, ToggleFilterFunc del)
		{
			if (forceRefresh)
				lastFilterText = null;

			string filterText = SearchFilter.Text;

			// request persists
			if (lastFilterText != null && lastFilterText.Equals(filterText))
				return;

			this.SafeStopCoroutine(ref delayedRequestResults);
			if (!immediate)
			{
				HasPendingFilterOperation = true;
				this.SafeStartSingleCoroutine(ref delayedRequestResults, delayedRefreshTextFilter(filterText, del));
			}
			else
			{
				doRefreshData(filterText, del);
			}
		}

		private void onFilterTextEndEdit(ToggleFilterFunc del)
		{
			if (ignoreToggle > 0 || ModalStates.Instance.IsSelectionDisabled())
				return;

			refreshTextFilter(forceRefresh: false, immediate: true, del: del);
		}

		private void onFilterTextValueChanged(ToggleFilterFunc del)
		{
			if (ignoreToggle > 0 || ModalStates.Instance.IsSelectionDisabled())
				return;

			refreshTextFilter(forceRefresh: false, immediate: false, del: del);
		}

		/// <summary>
		/// Runs after the toggle has changed, so toggle.isOn is already the new value. A second
		/// press on the same toggle within the double-press window keeps only that toggle on.
		/// Turning one off while all others are on also keeps only that one on, and turning off the
		/// last one on turns them all on again, so a group never ends up empty. For example, with
		/// four rarities on, clicking Rare leaves only Rare on; clicking Rare again restores all
		/// four.
		/// </summary>
		private void onGroupToggle(GroupType groupType, Toggle toggle, ToggleFilterFunc del, params Toggle[] toggleList)
		{
			if (ignoreToggle > 0)
				return;

			if (EventSystem.current.currentSelectedGameObject == toggle.gameObject)
				EventSystem.current.SetSelectedGameObject(null);

			// set as most recently clicked group
			orderedGroups.Remove(groupType);
			orderedGroups.Add(groupType);

			if (lastClickedToggle == toggle && Time.time - lastClick < InputNormalizer.DoublePressTimeSensitivity)
				setAll(toggle, true, toggleList, false);
			else
			{
				lastClick = Time.time;
				lastClickedToggle = toggle;

				if (!toggle.isOn && isAllOn(toggle, toggleList, true))
					setAll(toggle, true, toggleList, false);
				else if (!toggle.isOn && isAllOn(toggle, toggleList, false))
					setAll(toggle, true, toggleList, true);
			}

			// Leaving the clicked toggle out of the check is enough here: after the rules above,
			// the clicked toggle can only be off when the others are mixed, which still reads as
			// filtered.
			updateGroupName(groupType, !isAllOn(toggle, toggleList, true));

			del();
		}

		/// <summary>
		/// Marks a filtered group with its own button colour and an underlined label. The button's
		/// colours are a struct copy, so it must be written back for the change to take effect.
		/// </summary>
		private void updateGroupName(GroupType groupType, bool filtered)
		{
			GroupInfo groupInfo = groupInfos[groupType];

			var btnColors = groupInfo.GroupButton.colors;
			btnColors.normalColor = (filtered ? GroupNameColorFiltered : GroupNameColorUnfiltered);
			groupInfo.GroupButton.colors = btnColors;

			TextMeshProUGUI textMesh = groupInfo.GroupButton.GetComponentInChildren<TextMeshProUGUI>();
			if (XDebug.Verify(textMesh != null))
			{
				if (filtered)
					textMesh.fontStyle |= FontStyles.Underline;
				else
					textMesh.fontStyle &= ~FontStyles.Underline;
			}
		}

		/// <summary>
		/// Re-runs the callback stored by InitButtons; it does nothing before the first init.
		/// </summary>
		public void Apply()
		{
			toggleFunc?.Invoke();
		}

		#endregion

		#region Public Interface

		/// <summary>
		/// Builds the flag set from the current toggle state. The unowned and zero toggles count
		/// only while their GameObject is active. Each button array maps by index to a fixed flag.
		/// The variants toggle turns on both ShowWild and ShowPrestige.
		/// </summary>
		private EditorFilterFlags getFlags()
		{
			EditorFilterFlags flags = 0;

			if (filterUnownedCards != null && filterUnownedCards.gameObject.activeSelf && filterUnownedCards.isOn)
				flags |= EditorFilterFlags.ShowUnowned;

			if (filterZero != null && filterZero.gameObject.activeSelf && filterZero.isOn)
				flags |= EditorFilterFlags.HideZero;

			if (isToggleButtonOn(GemButtons, 0))
				flags |= EditorFilterFlags.ShowMana0;
			if (isToggleButtonOn(GemButtons, 1))
				flags |= EditorFilterFlags.ShowMana1;
			if (isToggleButtonOn(GemButtons, 2))
				flags |= EditorFilterFlags.ShowMana2;
			if (isToggleButtonOn(GemButtons, 3))
				flags |= EditorFilterFlags.ShowMana3;
			if (isToggleButtonOn(GemButtons, 4))
				flags |= EditorFilterFlags.ShowMana4;
			if (isToggleButtonOn(GemButtons, 5))
				flags |= EditorFilterFlags.ShowMana5;

			if (isToggleButtonOn(TypeButtons, 0))
				flags |= EditorFilterFlags.ShowCreatures;
			if (isToggleButtonOn(TypeButtons, 1))
				flags |= EditorFilterFlags.ShowSpells;
			if (isToggleButtonOn(TypeButtons, 2))
				flags |= EditorFilterFlags.ShowLaneEnchantments;
			if (isToggleButtonOn(TypeButtons, 3))
				flags |= EditorFilterFlags.ShowArtifacts;

			if (isToggleButtonOn(RarityButtons, 0))
				flags |= EditorFilterFlags.ShowCommons;
			if (isToggleButtonOn(RarityButtons, 1))
				flags |= EditorFilterFlags.ShowUncommons;
			if (isToggleButtonOn(RarityButtons, 2))
				flags |= EditorFilterFlags.ShowRares;
			if (isToggleButtonOn(RarityButtons, 3))
				flags |= EditorFilterFlags.ShowMythics;

			if (isToggleButtonOn(CostButtons, 0))
				flags |= EditorFilterFlags.ShowCost1;
			if (isToggleButtonOn(CostButtons, 1))
				flags |= EditorFilterFlags.ShowCost2;
			if (isToggleButtonOn(CostButtons, 2))
				flags |= EditorFilterFlags.ShowCost3;
			if (isToggleButtonOn(CostButtons, 3))
				flags |= EditorFilterFlags.ShowCost4;
			if (isToggleButtonOn(CostButtons, 4))
				flags |= EditorFilterFlags.ShowCost5;
			if (isToggleButtonOn(CostButtons, 5))
				flags |= EditorFilterFlags.ShowCost6Plus;

			if (filterCrafting != null && filterCrafting.isOn)
				flags |= EditorFilterFlags.ShowCraftingMake;

			if (filterWild != null && filterWild.isOn)
				flags |= EditorFilterFlags.ShowWild;

			if (toggleShowVariants != null && toggleShowVariants.isOn)
			{
				flags |= EditorFilterFlags.ShowWild;
				flags |= EditorFilterFlags.ShowPrestige;
			}

			return flags;
		}

		/// <summary>
		/// Copies FilterSet, so later set-panel edits do not change the returned snapshot. The raw
		/// search text is stored alongside the parsed form.
		/// </summary>
		public FilterInfo GetFilterInfo()
		{
			return new FilterInfo
			{
				FilterFlags = getFlags(),
				FilterSet = new HashSet<CardSet>(FilterSet),
				SearchString = FilterInfo.Parse(SearchFilter.Instance.text),
				dbgSearchString = SearchFilter.Instance.text,
				Essence = ClientController.Instance.Essence
			};
		}

		/// <summary>
		/// A static cache keyed by card GUID, shared by all instances and emptied in OnDestroy.
		/// </summary>
		internal static Dictionary<GUID, string> cachedCardText = new Dictionary<GUID, string>();

		/// <summary>
		/// Edits the builder in place and returns its text. The three sequence replacements must
		/// run before the generic marker removals that follow, because once those markers are gone
		/// the sequences would no longer match. Newlines and non-breaking spaces become plain
		/// spaces, so search terms can span them.
		/// </summary>
		internal static string formSearchableString(StringBuilder strb)
		{
			// white space
			strb.Replace("\\2\u001A\\0", "#");
			strb.Replace("\\2\u0001\\0", "@");
			strb.Replace("\\2\u000F\\0", "$");

			strb.Replace("\\0", "");
			strb.Replace("\\1", "");
			strb.Replace("\\2", "");
			strb.Replace("\n", " ");
			strb.Replace("\u00A0", " ");	// space after ability name

			return strb.ToString();
		}
		/// <summary>
		/// Tests one card against a filter snapshot. Each section below can only clear show, and
		/// the search evaluation runs only while show is still true, so a card must pass every
		/// section. It returns early for null input or hidden cards, which are then neither listed
		/// nor counted.
		/// </summary>
		public static void ApplyFilter(EditorCardInfo info, FilterInfo filter, CardFilterResult result)
		{
			if (info == null)
				return;

			if (result == null)
				return;

			CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(info.cardguid);
			if (cardData.Hide)
			{
				// ignore variant
				return;
			}

			bool show = true;

			bool isWild = (cardData.type == CardType.Wild);
			bool isPrestige = cardData.IsVanity;

#region Quantity

			bool showUnowned = (filter.FilterFlags & EditorFilterFlags.ShowUnowned) != 0;
			bool showCraftingMake = ((filter.FilterFlags & EditorFilterFlags.ShowCraftingMake) != 0);
			// When making cards, a non-Wild card is hidden once its count reaches the per-deck
			// maximum for its rarity; with a maximum of 3, a count of 3 hides it and 2 shows it.
			// When unmaking, cards at or below the maximum are hidden, leaving only surplus
			// copies.
			if (showCraftingMake)
			{
				// if making, only show cards we can make
				if (!isWild && (int)info.Count >= GameDatabase.GetMaxCountInDeckByRarity(cardData.rarity))
					show = false;
			}
			else if ((filter.FilterFlags & EditorFilterFlags.ShowCraftingUnmake) != 0)
			{
				// if unmaking, only show cards we can un-make
				if (!isWild && (int)info.Count <= GameDatabase.GetMaxCountInDeckByRarity(cardData.rarity))
					show = false;
			}

			if (isPrestige && (filter.FilterFlags & EditorFilterFlags.ShowPrestige) == 0)
				show = false;

			// A Wild card needs the ShowWild flag and at least one copy.
			if (isWild)
			{
				if ((filter.FilterFlags & EditorFilterFlags.ShowWild) == 0)
					show = false;
				else if (info.Count <= 0)
					show = false;
			}

#endregion

#region Set

			// A null set means no set restriction; an empty set hides every card.
			if (filter.FilterSet != null && !filter.FilterSet.Contains(cardData.set))
				show = false;

#endregion

#region Gems

			// When exactly one of the masked flags is set, the matching branch shows only cards
			// that cost or burn that colour. Otherwise a card is hidden if any colour it costs or
			// burns is not selected, while colourless cards pass. With Red and Green selected, a
			// Red and Blue card is hidden; with only Red selected, it is shown.
			int countManaFlags = BitMath.CountSetBits((uint)filter.FilterFlags & 126u);
			if (countManaFlags == 1)
			{
				if ((filter.FilterFlags & EditorFilterFlags.ShowMana0) != 0 && cardData.GetCost(ManaType.Blue) <= 0 && cardData.burn != ManaType.Blue)
					show = false;
				else if ((filter.FilterFlags & EditorFilterFlags.ShowMana1) != 0 && cardData.GetCost(ManaType.Yellow) <= 0 && cardData.burn != ManaType.Yellow)
					show = false;
				else if ((filter.FilterFlags & EditorFilterFlags.ShowMana2) != 0 && cardData.GetCost(ManaType.Red) <= 0 && cardData.burn != ManaType.Red)
					show = false;
				else if ((filter.FilterFlags & EditorFilterFlags.ShowMana3) != 0 && cardData.GetCost(ManaType.Green) <= 0 && cardData.burn != ManaType.Green)
					show = false;
				else if ((filter.FilterFlags & EditorFilterFlags.ShowMana4) != 0 && cardData.GetCost(ManaType.Orange) <= 0 && cardData.burn != ManaType.Orange)
					show = false;
				else if ((filter.FilterFlags & EditorFilterFlags.ShowMana5) != 0 && cardData.GetCost(ManaType.Purple) <= 0 && cardData.burn != ManaType.Purple)
					show = false;
			}
			else
			{
				if (cardData.GetCost(ManaType.Blue) > 0 || cardData.burn == ManaType.Blue)
					if ((filter.FilterFlags & EditorFilterFlags.ShowMana0) == 0)
						show = false;
				if (cardData.GetCost(ManaType.Yellow) > 0 || cardData.burn == ManaType.Yellow)
					if ((filter.FilterFlags & EditorFilterFlags.ShowMana1) == 0)
						show = false;
				if (cardData.GetCost(ManaType.Red) > 0 || cardData.burn == ManaType.Red)
					if ((filter.FilterFlags & EditorFilterFlags.ShowMana2) == 0)
						show = false;
				if (cardData.GetCost(ManaType.Green) > 0 || cardData.burn == ManaType.Green)
					if ((filter.FilterFlags & EditorFilterFlags.ShowMana3) == 0)
						show = false;
				if (cardData.GetCost(ManaType.Orange) > 0 || cardData.burn == ManaType.Orange)
					if ((filter.FilterFlags & EditorFilterFlags.ShowMana4) == 0)
						show = false;
				if (cardData.GetCost(ManaType.Purple) > 0 || cardData.burn == ManaType.Purple)
					if ((filter.FilterFlags & EditorFilterFlags.ShowMana5) == 0)
						show = false;
			}

#endregion

#region Type

			// Path and Power cards appear only when the ShowPathsAndPowers flag is set.
			if (cardData.type == CardType.Path || cardData.type == CardType.Power)
			{
				if ((filter.FilterFlags & EditorFilterFlags.ShowPathsAndPowers) == 0)
					show = false;
			}

			if (cardData.type == CardType.Creature && (filter.FilterFlags & EditorFilterFlags.ShowCreatures) == 0)
				show = false;
			if (cardData.type == CardType.Spell && (filter.FilterFlags & EditorFilterFlags.ShowSpells) == 0)
				show = false;
			if (cardData.type == CardType.LaneEnchantment && (filter.FilterFlags & EditorFilterFlags.ShowLaneEnchantments) == 0)
				show = false;
			if (cardData.type == CardType.Artifact && (filter.FilterFlags & EditorFilterFlags.ShowArtifacts) == 0)
				show = false;

#endregion

#region HideZero

			// Hides cards that have no copies left to add: owning 2 with 2 already in the deck
			// hides the card.
			if (show)
				if ((filter.FilterFlags & EditorFilterFlags.HideZero) != 0)
					if (info.CountInCollection <= info.CountInDeck)
						show = false;

#endregion

#region Rarity

			if (show)
				if ((filter.FilterFlags & EditorFilterFlags.ShowCommons) == 0 && cardData.rarity == CardRarity.Common)
					show = false;
			if (show)
				if ((filter.FilterFlags & EditorFilterFlags.ShowUncommons) == 0 && cardData.rarity == CardRarity.Uncommon)
					show = false;
			if (show)
				if ((filter.FilterFlags & EditorFilterFlags.ShowRares) == 0 && cardData.rarity == CardRarity.Rare)
					show = false;
			// The ShowMythics flag governs cards of rarity Epic.
			if (show)
				if ((filter.FilterFlags & EditorFilterFlags.ShowMythics) == 0 && cardData.rarity == CardRarity.Epic)
					show = false;

#endregion

#region Cost

			// Costs of 6 or more share the ShowCost6Plus flag, so a cost of 7 is shown only when
			// it is set. A cost of 0 or below is never hidden by this section.
			int cost = cardData.ConvertedManaCost;
			if (show)
				if ((filter.FilterFlags & EditorFilterFlags.ShowCost1) == 0 && cost == 1)
					show = false;
			if (show)
				if ((filter.FilterFlags & EditorFilterFlags.ShowCost2) == 0 && cost == 2)
					show = false;
			if (show)
				if ((filter.FilterFlags & EditorFilterFlags.ShowCost3) == 0 && cost == 3)
					show = false;
			if (show)
				if ((filter.FilterFlags & EditorFilterFlags.ShowCost4) == 0 && cost == 4)
					show = false;
			if (show)
				if ((filter.FilterFlags & EditorFilterFlags.ShowCost5) == 0 && cost == 5)
					show = false;
			if (show)
				if ((filter.FilterFlags & EditorFilterFlags.ShowCost6Plus) == 0 && cost >= 6)
					show = false;

#endregion

#region search

			if (show && filter.SearchString != null)
			{
				// The search result replaces show outright, but this line is reached only when
				// every earlier test passed.
				show = filter.Eval(info);
			}

#endregion

			if (show)
			{
				// The completion totals include every shown non-Wild card, whether or not it is
				// listed. Owned copies are capped at the per-deck maximum, so with a maximum of 3,
				// owning 5 adds 3 to owned and 3 to total.
				uint count = GameDatabase.GetMaxCountInDeckByRarity(info.Data.rarity);

				if (info.isOwned || showUnowned || showCraftingMake)
					result.MatchingCards.Add(info);

				if (info.Data.type != CardType.Wild)
				{
					result.ForCompletionOwned += Math.Min(info.Count, count);
					result.ForCompletionTotal += count;
				}
			}
		}

		/// <summary>
		/// Recomputes the owned part from fresh card info for each listed match, capped at the
		/// rarity maximum like ApplyFilter does. The total is taken from the results as they are,
		/// and the label is written as "owned/total".
		/// </summary>
		public void UpdateCounts(CardFilterResult results, Func<GUID, EditorCardInfo> getCardInfo)
		{
			if (results == null || getCardInfo == null)
				return;

			uint countForCompletionOwned = 0;

			foreach (var foundCard in results.MatchingCards)
			{
				var collectionCard = getCardInfo.Invoke(foundCard.cardguid);
				if (collectionCard != null)
				{
					if (collectionCard.Data.type != CardType.Wild)
					{
						uint count = GameDatabase.GetMaxCountInDeckByRarity(foundCard.Data.rarity);
						countForCompletionOwned += (Math.Min(collectionCard.Count, count));
					}
				}
			}

			if (results != null)
			{
				if (filterCount != null)
					filterCount.text = string.Format("{0}/{1}", countForCompletionOwned, results.ForCompletionTotal);
			}
		}

		#endregion

		#region Set Panel

		/// <summary>
		/// Builds the set list on first use with one toggle item per CardSet value except Test.
		/// Each item's state is read from FilterSet only at build time. It returns true only when
		/// both the panel and its scroll list exist.
		/// </summary>
		private bool initSetPanel()
		{
			if (!setPanelInitialized)
			{
				setPanelInitialized = true;

				if (XDebug.Verify(setPanel != null))
				{
					setPanelScrollList = setPanel.GetComponentInChildren<XScrollList>();
					if (XDebug.Verify(setPanelScrollList != null))
					{
						setPanelScrollList.ClearItems();

						foreach (CardSet e in EnumUtil.GetValues<CardSet>())
						{
							if (e != CardSet.Test) // test set does not have cards
							{
								var item = setPanelScrollList.AddItem(CardSetData.GetSetStringKey(e), (int)e, true) as XScrollListToggleItem;
								if (XDebug.Verify(item != null))
								{
									item.Toggled = FilterSet.Contains(e);
								}
							}
						}

						setPanelScrollList.OnClick = onClickSetItem;
						InputNormalizer.Normalize(setPanelScrollList.ScrollRect, 1f);
					}
				}
			}

			return XDebug.Verify(setPanel != null && setPanelScrollList != null);
		}

		private void onClickSetButton(PointerEventData pointerEventData)
		{
			// Building is deferred to the first click; each later click only shows or hides the
			// panel.
			if (initSetPanel())
				setPanel.Toggle();
		}

		private void onClickSetItem(XScrollListItem item)
		{
			var toggle = item as XScrollListToggleItem;
			// Passes the value returned by Toggle() on the clicked item as the enable flag for
			// that set.
			if (XDebug.Verify(toggle != null))
				FilterCardSet((CardSet)toggle.Value, toggle.Toggle());
		}

		/// <summary>
		/// Calls Apply only when membership actually changes, so repeated enables or disables of
		/// the same set do not re-run the filter.
		/// </summary>
		private void FilterCardSet(CardSet cardSet, bool enable)
		{
			if (enable)
			{
				if (!FilterSet.Contains(cardSet))
				{
					FilterSet.Add(cardSet);
					this.Apply();
				}
			}
			else
			{
				if (FilterSet.Contains(cardSet))
				{
					FilterSet.Remove(cardSet);
					this.Apply();
				}
			}
		}

		/// <summary>
		/// Hides the set panel when the user clicks elsewhere.
		/// </summary>
		public void OnClickAway(PointerEventData eventData)
		{
			if (XDebug.Verify(setPanel != null))
				setPanel.Hide(false); 
		}

		#endregion
	}
}
