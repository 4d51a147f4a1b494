/*
 * A puzzle list panel that makes one slug per puzzle in the database and tracks a selected slug
 * and a hover-highlighted slug. Locked slugs can never be selected or highlighted. The description
 * and reward area follows the highlighted slug, or the selected one when nothing is highlighted. A
 * puzzle is started by OK or by a double click on the same slug. Starting first goes through the
 * coin limit warning and then calls ClientController.BeginPuzzleGame. Puzzles listed in
 * ClientController.PuzzleCompleted get a completion effect the next time the list is built.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	public class PuzzlePanel : XBandPanel<PuzzlePanel> {
		public Color32 DefaultSlugColor = new Color32(0, 0, 0, 255);
		public Color32 SelectedSlugColor = new Color32(45, 45, 45, 255);
		public Color32 LockedSlugColor = new Color32(0, 0, 0, 255);
		public XScrollList ScrollList ;
		public float ScrollVelocity = 0.05f;
		public Text DescriptionText;
		public UnityEngine.UI.Image RewardImage;
		public UnityEngine.UI.Image ClaimCheck;
		public Text RewardText;
		public ProxyButton OKButton;
		public ProxyButton BackButton;
		public Material ArtMaterial;
		public Material InvalidArtMaterial;
		public Sprite LockImage;
		public Sprite CheckImage;
		public FxRoot CompleteFx;
		public Color RewardTextColorClaimed;
		public Color RewardTextColorUnclaimed;

		public PuzzleSlug Selected { get; private set; }
		public PuzzleSlug Highlighted { get; private set; }

		private bool initialized;
		/// <summary>
		/// Time and slug of the last click, used by onClick to detect a double click.
		/// </summary>
		private float lastClickTime;
		private PuzzleSlug lastClickSlug;

		private Coroutine completeFxCoroutine = null;

		private void init() {
			if (!initialized) {
				if (XDebug.Verify(DescriptionText != null)) {
					DescriptionText.text = Localization.Get("PuzzleRules");
				}

				if (XDebug.Verify(ScrollList != null && ScrollList.Content != null)) {
					ScrollList.OnClick = onClick;
				}

				ProxyButton.VerifySetButtonClickHandler(OKButton, ClickOk);
				ProxyButton.VerifySetButtonActive(BackButton, false);
				initialized = true;
			}
		}

		public override void Show(bool immediate = false, object param = null) {
			ScrollList.Interactable = true;
			init();
			
			initSlugs(param);
			base.Show(immediate, param);
		}

		public override void Hide(bool immediate = false) {
			ScrollList.Interactable = false;
			base.Hide(immediate);
		}

		private void Update() {
        }

		void popPanel() {
			if(MainMenu2.IsInstantiated) { 
				MainMenu2.Instance.PopPanel(EPanel.Puzzle);
			}
        }

		private void initSlugs(object param) {
			if (!XDebug.Verify(ScrollList != null && ScrollList.Content != null)) {
				return;
			}

			ScrollList.ClearItems();
			HashSet<GUID> addedGuids = new HashSet<GUID>();
			PuzzleSlug firstSlugSelectable = null;
			PuzzleSlug firstSlug = null;

			GUID selectGuid = GUID.Invalid;
			if (param != null) {
				// A non-null param must be a puzzle GUID; it chooses which puzzle to preselect.
				if (XDebug.Verify(param is GUID)) {
					selectGuid = (GUID)param;
				}
			}

			int index = 0;
			foreach (PuzzleData puzzle in WorldDatabase.PuzzleDatabase.Data) {
				if (!addedGuids.Contains(puzzle.guid)) {
					addedGuids.Add(puzzle.guid);

					// Every list index is the count of distinct puzzles added before it, so
					// duplicate GUIDs skip both the item and the index.
					var scrollListItem = ScrollList.AddItem(puzzle.name, index, true);
					PuzzleSlug slug = scrollListItem as PuzzleSlug;
					if (XDebug.Verify(slug != null)) {
						bool unlocked = Puzzle.IsUnlocked(ClientController.Instance.PuzzleProgress, puzzle.guid);
						bool completed = Puzzle.IsCompleted(ClientController.Instance.PuzzleProgress, puzzle.guid);
						slug.Init(this, puzzle, unlocked, completed);

						if (ClientController.Instance.PuzzleCompleted.Contains(puzzle.guid)) {
							if (XDebug.Verify(CompleteFx != null)) {
								MonoBehaviourUtil.SafeStartCoroutine(this, ref completeFxCoroutine, completeFx(slug));
							}
						}

						// With a GUID param, only the matching slug is a candidate. Without one,
						// the first unlocked, uncompleted puzzle in database order is the
						// candidate.
						if (selectGuid != GUID.Invalid) {
							if (selectGuid == puzzle.guid) {
								firstSlugSelectable = slug;
							}
                        } else { 
						    if (unlocked && !completed && firstSlugSelectable == null) {
							    firstSlugSelectable = slug;
						    }
                        }

						// This is reassigned on every pass, so after the loop it holds the last
						// slug added. That slug is the fallback when no candidate was found.
						firstSlug = slug;
					}

					index++;
				}
			}

			highlight(null);
			// select ignores a locked slug, so a requested but locked puzzle leaves nothing
			// selected.
			select(firstSlugSelectable != null ? firstSlugSelectable : firstSlug);

			if (Selected != null) { 
				ScrollList.ScrollIntoView(Selected, ScrollVelocity);
			}
		}

		private void updateDescription(PuzzleSlug slug) {
			if (!XDebug.Verify(slug != null && slug.Data != null)) {
				return;
			}

			if (XDebug.Verify(DescriptionText != null)) {
				string name = Localization.Get(slug.Data.name);
				// The description key is the puzzle's name key plus "desc", formatted with the
				// localized name.
				string desc = Localization.GetFormatted(slug.Data.name + "desc", name);
				DescriptionText.text = desc;
			}

			if (XDebug.Verify(RewardImage != null && RewardText != null)) {
				bool hasRewards = false;
				if (slug.Data.Rewards != null) { 
					int gold = 0;
					// Sums the values of all Gold rewards. For example, two Gold rewards of 50 and
					// 25 show 75; rewards of other types add nothing.
					foreach (var reward in slug.Data.Rewards) {
						if (reward.type == Rewards.Type.Gold) {
							gold += reward.value.iValue;
						}
					}

					if (gold >= 0) {
						RewardImage.gameObject.SetActive(true);
						// Completed puzzles show the reward grayed out with the claimed colour and
						// the check mark.
						RewardImage.color = slug.IsComplete ? Color.gray : Color.white;
						RewardText.gameObject.SetActive(true);
						RewardText.text = gold.ToString();
						RewardText.color = slug.IsComplete ? RewardTextColorClaimed : RewardTextColorUnclaimed;

						if (XDebug.Verify(ClaimCheck != null)) { 
							ClaimCheck.gameObject.SetActive(slug.IsComplete);
						}

						hasRewards = true;
					}
				}

				if (!hasRewards) {
					RewardImage.gameObject.SetActive(false);
					RewardText.gameObject.SetActive(false);
				}
			}
		}

		private void highlight(PuzzleSlug slug) {

			// Don't highlight if it's locked
			if (Highlighted == slug || (slug != null && slug.IsLocked)) {
				return;
			}

			if (Highlighted != null) {
				// The slug losing the highlight falls back to Selected if it is the selected one,
				// and to Normal otherwise.
				Highlighted.State = (Highlighted == Selected) ? SlugState.Selected : SlugState.Normal;
			}

			Highlighted = slug;

			if (Highlighted != null) {
				Highlighted.State = SlugState.Highlighted;

				updateDescription(Highlighted);
			} else {
				// Clearing the highlight puts the selected puzzle's description back.
				if (Selected != null) {
					updateDescription(Selected);
				}
			}
		}

		public void OnPointerEnter(PuzzleSlug slug) {
 			highlight(slug);
		}

		/// <summary>
		/// Only the slug that owns the highlight may clear it, so a late exit from one slug does
		/// not wipe another's highlight.
		/// </summary>
		public void OnPointerExit(PuzzleSlug slug) {
			if(Highlighted == slug) {
				highlight(null);
			}
		}

		private void select(PuzzleSlug slug) {
			// Don't select if it's locked
			if (Selected == slug || (slug != null && slug.IsLocked)) {
				return;
			}

			if (Selected != null) {
				// The slug losing selection stays Highlighted if the pointer is still on it.
				Selected.State = (Highlighted == Selected) ? SlugState.Highlighted : SlugState.Normal;
			}

			Selected = slug;

			if (Selected != null) {
				Selected.State = SlugState.Selected;
				updateDescription(Selected);
			}

			if (XDebug.Verify(OKButton != null)) {
				OKButton.Instance.Interactable = !slug.IsLocked;
			}
		}

		private void onClick(XScrollListItem item) {
			if (!XDebug.Verify(item != null)) {
				return;
			}

			PuzzleSlug slug = (item as PuzzleSlug);
			if (!XDebug.Verify(slug != null)) {
				return;
			}

			// A second click on the same unlocked slug within the double-press time starts the
			// puzzle. In that case the click time is not updated, and select is not called.
			if (Time.time - lastClickTime < InputNormalizer.DoublePressTimeSensitivity && lastClickSlug == slug && !slug.IsLocked) {
				if (XDebug.Verify(slug.Guid != GUID.Invalid)) {
					startPuzzle(slug.Guid);
					return;
				}
			}

			lastClickSlug = slug;
			lastClickTime = Time.time;
			select(slug);
		}

		private void ClickOk() {
			if (!XDebug.Verify(Selected != null && Selected.Guid != GUID.Invalid)) {
				return;
			}

			startPuzzle(Selected.Guid);
		}

		private void ClickBack() {
			popPanel();
		}

		private void startPuzzle(GUID puzzleGuid) {

			ShowCoinLimitWarningIfNeeded(puzzleGuid, MainMenu2.Instance.LoadInPanelParent, (bool continueAnyway) => { 

				if(continueAnyway) {
					Interactable = false;

					if (XDebug.Verify(ClientController.IsInstantiated)) {
						// Clearing the completed set stops completion effects from earlier games
						// replaying when the list is next built.
						ClientController.Instance.PuzzleCompleted.Clear();

						ClientController.Instance.BeginPuzzleGame(puzzleGuid);
				    }
				}

			});

		}

		/// <summary>
		/// The cap passed to the warning comes from the puzzle's rewards. An unknown GUID leaves it
		/// at 0, and the callback's bool tells whether to go on.
		/// </summary>
		public static void ShowCoinLimitWarningIfNeeded(GUID puzzleGuid, Transform parent, Action<bool> callback) {
			int goldRewardMax = 0;

			PuzzleData data;
			if (MTSingleton<WorldDatabase>.Instance.puzzledb.byguid.TryGetValue(puzzleGuid, out data)) {
				goldRewardMax = CoinLimitWarning.CalculateGoldRewardMax(data?.Rewards);
			}

			CoinLimitWarning.ShowIfNeeded(goldRewardMax, parent, callback);
		}

		private IEnumerator completeFx(PuzzleSlug slug) {
			// The short delay lets the freshly built list settle. The panel is then checked again
			// in case it was closed or the slug destroyed.
			yield return new WaitForSeconds(0.25f);

			if (!IsActive() || slug == null) {
				yield break;
			}

			FxRoot fx = FxRoot.CreateFromPrefab(CompleteFx, null);
			if (fx != null) { 
				// The effect is parented to the slug so that it moves with it while the list
				// scrolls.
				fx.transform.SetParent(slug.transform);
				FxParams fxParams = new FxParams();
				fxParams.Source = new FxEntity(slug.gameObject);
				fx.Initialize(fxParams);

				fx.StartFx();
            }
		}
	}
}
