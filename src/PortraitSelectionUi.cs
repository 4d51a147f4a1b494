/*
 * A portrait picker panel that fills a scroll view with the player's unlocked portraits first and
 * then the remaining non-hidden ones. It starts on the portrait now in use and keeps the OK button
 * and caption in step with the portrait under the scroll view's cursor. OK asks ClientController
 * to change the profile and makes the panel non-interactable. The reply callback then runs a short
 * delayed coroutine that re-enables the panel and pops it from MainMenu2.
 */
using System.Collections;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using Moona;

namespace BrisaTec.Ccg {
	public class PortraitSelectionUi : XBandPanel<PortraitSelectionUi> {
		public PortraitSlug PortraitSlugPrefab;
		public PortraitScrollView PortraitScrollView;
		public TMPro.TMP_Text Caption;
		public ProxyButton OKButton;

		public MObject SelectSound;

		private bool initialized;

		/// <summary>
		/// This panel never adds to this list itself; it is handed to the scroll view in init, and
		/// its indexes are used as scroll view positions by Select and Current.
		/// </summary>
		private List<PortraitSlug> portraitSlugs = new List<PortraitSlug>();

		/// <summary>
		/// Handle of the pending delayed-hide coroutine, kept so that Hide can stop it and a new OK
		/// reply replaces it.
		/// </summary>
		private Coroutine delayedHidePanelCoroutine = null;

		private void init() {
			if (!initialized) {
				if (XDebug.Verify(PortraitScrollView != null)) {
					PortraitScrollView.AutoSelectOnScroll = false;
					PortraitScrollView.OnCurrentChanged += onCurrentScrollChanged;
					PortraitScrollView.Init(portraitSlugs);
				}
				ProxyButton.VerifySetButtonClickHandler(OKButton, ClickOk);
				initialized = true;
			}
		}

		public override void Show(bool immediate = false, object param = null) {
			EnableOffscreenMove = false;
			PortraitScrollView.Interactable = true;
			Interactable = true;
			// init must run before initSlugs so that the scroll view already has the slug list and
			// the change handler when slugs are added.
			init();
			initSlugs();
			base.Show(immediate, param);
		}

		public override void Hide(bool immediate = false) {
			// A hide that comes before the profile reply's delay ends cancels the pending pop.
			MonoBehaviourUtil.SafeStopCoroutine(this, ref delayedHidePanelCoroutine);
			PortraitScrollView.Interactable = false;
			if (!immediate && !PanelHidden) {
				// The scroll view's hide animation takes the fade time if the panel has an
				// XPanelFade, and otherwise the panel's MoveTime, so that it lasts as long as the
				// panel's own hide.
				float animTime = this.MoveTime;
				XPanelFade fade = GetComponent<XPanelFade>();
				if (fade != null) {
					animTime = fade.FadeTime;
				}

				PortraitScrollView.DoHideAnimation(animTime, null);
			}

			base.Hide(immediate);
		}

		void popPanel(){
			if(MainMenu2.IsInstantiated) {
				MainMenu2.Instance.PopPanel(EPanel.PortraitSelect);
			}
        }

		private void initSlugs() {
			if (XDebug.Verify(PortraitScrollView != null)) { 
				PortraitScrollView.Clear();
				GUID currentPortrait = ClientController.Instance.Portrait;

				// Get the player's unlocked portraits
				HashSet<GUID> addedGuids = new HashSet<GUID>();
				foreach (PlayerPortraitData icon in WorldDatabase.Instance.GetPlayerPortraits()) {
					// First pass: unlocked portraits, even hidden ones, in database order; the
					// GUID set drops duplicate database entries.
					if(!addedGuids.Contains(icon.Portrait) && ClientController.Instance.PlayerData.UnlockedPlayerPortraits.Contains(icon.Portrait)) { 
						addedGuids.Add(icon.Portrait);
						PortraitSlug slug = PortraitScrollView.AddSlug(PortraitSlugPrefab);
						if (XDebug.Verify(slug != null)) {
							slug.Init(this, icon.Portrait, true);
							slug.Selected = slug.Art == currentPortrait;
						}
					}
				}

				// Get all the other non-hidden portraits
				foreach (PlayerPortraitData icon in WorldDatabase.Instance.GetPlayerPortraits()) {
					// Second pass: locked portraits, unless Hidden; hidden locked portraits never
					// appear.
					if (!addedGuids.Contains(icon.Portrait) && !icon.Hidden) {
						addedGuids.Add(icon.Portrait);
						PortraitSlug slug = PortraitScrollView.AddSlug(PortraitSlugPrefab);
						if (XDebug.Verify(slug != null)) {
							slug.Init(this, icon.Portrait, false);
							
						}
					}
				}

				PortraitScrollView.Show(immediate: true);

				// If the current portrait is not in the list, no position is selected.
				int index = portraitSlugs.FindIndex(ii => ii.Art == currentPortrait);
				if (index >= 0) {
					PortraitScrollView.Select(index, false);
				}
			}
		}

		private void onCurrentScrollChanged() {
			var slug = PortraitScrollView.CurrentSlug;
			// A missing slug counts as locked, so OK is disabled; the short-circuit on locked
			// keeps slug.Art from being read when slug is null.
			bool locked = slug != null ? slug.IsLocked : true;

			if (XDebug.Verify(OKButton != null)) {
				// OK is enabled only for an unlocked portrait other than the one already in use.
				OKButton.Instance.Interactable = !locked && slug.Art != ClientController.Instance.Portrait;
			}

			if (slug != null) { 
				if(XDebug.Verify(Caption != null)) { 
					PlayerPortraitData portrait = slug.Data;
					if (XDebug.Verify(portrait != null)) {
						string name = Localization.Get(portrait.Name);
						string description = name;
						if (locked) {
							// For a locked portrait, the caption names the player level that
							// rewards it. A negative result means no level grants it, and then
							// only the name is shown.
							int levelUnlocked = WorldDatabase.Instance.FindPlayerLevelReward(Rewards.Type.Portrait, portrait.Portrait);
							if (levelUnlocked >= 0) {
								description = Localization.GetFormatted("PortraitSelectionCaption", name, levelUnlocked);
							}
						}

						Caption.text = description;

					}
				}
            }				
		}

		private IEnumerator delayedHidePanel(SetPlayerProfileDataMessage message) {
			if (!XDebug.Verify(message != null)) {
				Interactable = true;
				yield return null;
			}

			yield return new WaitForSeconds(0.5f);

			Interactable = true;
			popPanel();
		}

		private  void ClickOk() {
			if (XDebug.Verify(PortraitScrollView != null)) {
				int current = PortraitScrollView.Current;
				if (!XDebug.Verify(current >= 0 && current < portraitSlugs.Count)) {
					return;
				}

				GUID setGuid = portraitSlugs[current].Art;

				// Refresh the highlight
				foreach (PortraitSlug slug in portraitSlugs) {
					// Marks only the chosen portrait as selected, before the server answers.
					slug.Selected = (slug.Art == setGuid);
				}

				SelectSound?.Play2D();

				// The panel is locked only when ChangePlayerProfile accepts the request; the reply
				// re-enables it through delayedHidePanel.
				if (ClientController.Instance.ChangePlayerProfile(setGuid, (NetMessage untypedMessage) => {

					MonoBehaviourUtil.SafeStartCoroutine(this, ref delayedHidePanelCoroutine, delayedHidePanel(untypedMessage as SetPlayerProfileDataMessage));

				}
				)) {
					Interactable = false;
				}
			}
		}
    }
}
