/*
 * Runs the pause menu that opens over either a running match or the main menu. OnEnable rewires
 * the buttons each time the object becomes active, choosing between concede, exit-game, suspend,
 * quit and logout actions based on the GameController and MainMenu2 singletons. ToggleEscapeMenu
 * opens the menu and registers it as the SettingsMenu modal state with closeMenu as its callback.
 * Elsewhere the menu is closed by clearing that state. showMenu fades the main canvas group,
 * particles and glows, and hooks completion handlers that hide the glows and, for a full close,
 * hide submenus and deactivate the object. The options, guide and missions/achievements submenus
 * hide the main menu while they are open, and the options and guide panels show it again when they
 * close.
 */
using System;
using System.Collections;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Moona;

namespace BrisaTec.Ccg
{
    public class EscapeMenu : MonoBehaviour
    {
        /// <summary>
        /// Hide only fades the main menu out, which is used while a submenu covers it.
        /// HideAndDisable also hides submenus and deactivates the object once the fade-out
        /// completes.
        /// </summary>
        private enum ShowMenuStyle
        {
            Show,
            Hide,
            HideAndDisable
        }

        /// <summary>
        /// Boxed frame that hosts the missions and achievements panels. Its IsOn tells hideSubMenus
        /// whether those panels may be showing.
        /// </summary>
        public LerpToggleCanvasGroup SubmenuParentBoxedCanvas;
        public Transform SubmenuParentBoxed;
        public TextMeshProUGUI SubmenuBoxedTitle;
        public ProxyButton SubmenuButton;
        public Transform SubmenuParent;
        public Transform Glows;
        public LerpToggleCanvasGroup LerpToggleCanvasGroup;
        public ParticleSystem[] ParticleSystems;
        public ProxyButton Options;
        public ProxyButton Missions;
        public ProxyButton Concede;
        public ProxyButton Resume;
        public ProxyButton Suspend;
        public ProxyButton Guide;
        public Text MatchId;
        [Header("Prefabs")]
        public GuidePanel GuidePrefab;

        /// <summary>
        /// Created on the first ClickGuide and reused afterwards.
        /// </summary>
        private GuidePanel guidePanel;

        /// <summary>
        /// Original MatchId color, captured in Start and restored after the copy flash.
        /// </summary>
        private Color matchIdColor;

        /// <summary>
        /// Handle for the color-restore coroutine, passed by ref so repeated copies go through a
        /// single tracked coroutine.
        /// </summary>
        private Coroutine matchIdCoroutine;

        #region implementation

        // Use this for initialization
        private void Start()
        {
            if (XDebug.Verify(MatchId != null))
            {
                matchIdColor = MatchId.color;
            }
        }

        private void OnEnable()
        {
            // Without the main canvas group the menu cannot fade in or out, so it deactivates
            // itself instead of showing half-wired.
            if (!XDebug.Verify(LerpToggleCanvasGroup != null))
            {
                gameObject.SetActive(false);
                return;
            }

            if (XDebug.Verify(SubmenuParentBoxedCanvas != null))
            {
                // Snaps the boxed submenu frame shut without animation, so reopening the menu
                // never shows a leftover missions or achievements frame.
                SubmenuParentBoxedCanvas.SnapTo(0.0f);
            }

            if (GameController.IsGameValid)
            {
                ProxyButton.VerifySetButtonClickHandler(Options, ToggleOptionsPanel);
                ProxyButton.VerifySetButtonInteractable(Options, true);

                // Concede only makes sense while a live match is in progress. Otherwise the same
                // button is relabelled and exits the game.
                if (SceneSingleton<GameController>.Instance.IsLive && SceneSingleton<GameController>.Instance.SGame.IsGameOn)
                {
                    if (SceneSingleton<GameController>.Instance.IsSinglePlayer)
                    {
                        ProxyButton.VerifySetButtonActive(Suspend, true);
                        ProxyButton.VerifySetButtonClickHandler(Suspend, ClickSuspend);
                        ProxyButton.VerifySetButtonInteractable(Suspend, true);
                    }
                    else
                    {
                        ProxyButton.VerifySetButtonActive(Suspend, false);
                    }

                    Concede.Text = "Concede";
                    ProxyButton.VerifySetButtonClickHandler(Concede, ClickConcede);
                    ProxyButton.VerifySetButtonInteractable(Concede, true);
                }
                else
                {
                    // Outside a live, running match, Suspend is both disabled and hidden.
                    ProxyButton.VerifySetButtonInteractable(Suspend, false);
                    ProxyButton.VerifySetButtonActive(Suspend, false);
                    Concede.Text = "ExitGame";
                    ProxyButton.VerifySetButtonClickHandler(Concede, ClickQuit);
                    ProxyButton.VerifySetButtonInteractable(Concede, true);
                }

                // Missions are offered only in a live game. Otherwise the handler is cleared so a
                // stale click does nothing.
                if (SceneSingleton<GameController>.Instance.IsLive)
                {
                    ProxyButton.VerifySetButtonClickHandler(Missions, ToggleMissionsPanel);
                    ProxyButton.VerifySetButtonInteractable(Missions, true);
                }
                else
                {
                    ProxyButton.VerifySetButtonClickHandler(Missions, null);
                    ProxyButton.VerifySetButtonInteractable(Missions, false);
                }
            }
            else if (XDebug.Verify(SceneSingleton<MainMenu2>.IsInstantiated))
            {
                ProxyButton.VerifySetButtonClickHandler(Options, ToggleOptionsPanel);
                ProxyButton.VerifySetButtonInteractable(Options, true);
                ProxyButton.VerifySetButtonActive(Missions, false);
                Suspend.Text = "Menu_Quit";
                ProxyButton.VerifySetButtonActive(Suspend, true);
                ProxyButton.VerifySetButtonClickHandler(Suspend, SceneSingleton<MainMenu2>.Instance.QuitMenuClick);
                ProxyButton.VerifySetButtonInteractable(Suspend, true);
                Concede.Text = "Menu_Logout";
                // IsInstantiated is already true in this branch, so this effectively reduces to
                // the login state, and logout is greyed out when logged out.
                var interactable = SceneSingleton<MainMenu2>.IsInstantiated && GlobalSingleton<ClientController>.Instance.IsLoggedIn;
                // The escape menu is closed before logging out so the modal state does not outlive
                // the menu.
                ProxyButton.VerifySetButtonClickHandler(Concede, () =>
                {
                    ClickClose();
                    SceneSingleton<MainMenu2>.Instance.OnClickLogoutButton();
                });
                ProxyButton.VerifySetButtonInteractable(Concede, interactable);
            }
            // Resume and Guide are wired the same way in every context.
            ProxyButton.VerifySetButtonClickHandler(Resume, ToggleEscapeMenu);
            ProxyButton.VerifySetButtonInteractable(Resume, true);
            ProxyButton.VerifySetButtonActive(Guide, true);
            ProxyButton.VerifySetButtonClickHandler(Guide, ClickGuide);
            ProxyButton.VerifySetButtonInteractable(Guide, true);
        }

        private void OnDestroy()
        {
            // Both handlers may still be registered if the object is destroyed mid-fade, so they
            // are removed here.
            LerpToggleCanvasGroup.OnLerpComplete -= OnHideAndDisable;
            LerpToggleCanvasGroup.OnLerpComplete -= OnGlowsFaded;
        }
        #endregion

        #region event handlers
        public void ClickClose()
        {
            ModalStates.Instance.Clear(ModalState.SettingsMenu);
        }
        /// <summary>
        /// Acts as a toggle. If the menu's modal state is active, clearing it closes the menu.
        /// Otherwise any card zoom is dismissed first so only this modal is open. Activating the
        /// object runs OnEnable, which wires the buttons before the fade-in starts.
        /// </summary>
        public void ToggleEscapeMenu()
        {
            if (ModalStates.Instance.IsActive(ModalState.SettingsMenu))
            {
                ModalStates.Instance.Clear(ModalState.SettingsMenu);
                return;
            }

            if (ModalStates.Instance.IsActive(ModalState.CardZoom))
            {
                ModalStates.Instance.Clear(ModalState.CardZoom);
            }

            gameObject.SetActive(true);
            showMenu(ShowMenuStyle.Show);

            ModalStates.Instance.Set(ModalState.SettingsMenu, null, closeMenu);
        }

        /// <summary>
        /// Submenus fade out with animation, then the main menu fades. The object is deactivated
        /// only when that fade completes (see OnHideAndDisable).
        /// </summary>
        private void closeMenu()
        {
            hideSubMenus(false);
            showMenu(ShowMenuStyle.HideAndDisable);
        }

        /// <summary>
        /// With immediate set to true, everything snaps hidden. With it false, panels animate out.
        /// Missions and achievements are only hidden when the boxed frame is on, while options and
        /// guide are hidden whenever they exist.
        /// </summary>
        private void hideSubMenus(bool immediate)
        {
            if (SubmenuParentBoxedCanvas.IsOn)
            {
                if (DailyMissionsPanel.Instance != null)
                {
                    DailyMissionsPanel.Instance.Hide(immediate);
                }

                if (AchievementPanel.Instance != null)
                {
                    AchievementPanel.Instance.Hide(immediate);
                }
            }

            if (!immediate)
            {
                SubmenuParentBoxedCanvas.IsOn = false;
            }
            else
            {
                SubmenuParentBoxedCanvas.SnapTo(0);
            }

            if (OptionsPanel.Instance != null)
            {
                OptionsPanel.Instance.Hide(immediate);
            }
            if (guidePanel != null)
            {
                guidePanel.Hide(immediate);
            }
        }

        /// <summary>
        /// Shared by open, close and submenu transitions. Particles play, or stop and clear at
        /// once. Glows switch on immediately but switch off only after the fade-out finishes. The
        /// match id text is refreshed on every call.
        /// </summary>
        private void showMenu(ShowMenuStyle style)
        {
            var isOn = style == ShowMenuStyle.Show;
            if (ParticleSystems != null)
            {
                foreach (var ps in ParticleSystems)
                {
                    if (isOn)
                    {
                        ps.Play();
                    }
                    else
                    {
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                }
            }
            if (isOn)
            {
                Glows.gameObject.SetActive(true);
            }
            else
            {
                // Registered before IsOn changes so the glow object is deactivated when the
                // fade-out completes rather than cutting the fade short.
                LerpToggleCanvasGroup.AddOnCompleteHandlerAndCallIfComplete(OnGlowsFaded);
            }
            LerpToggleCanvasGroup.IsOn = isOn;
            if (style == ShowMenuStyle.HideAndDisable)
            {
                LerpToggleCanvasGroup.AddOnCompleteHandlerAndCallIfComplete(OnHideAndDisable);
            }
            if (XDebug.Verify(MatchId != null))
            {
                if (GameController.IsGameValid)
                {
                    MatchId.text = Localization.GetFormatted("MatchId", SceneSingleton<GameController>.Instance.SGame.GameId.GetHostAndIncrementor());
                    // In a game, the same match id text is mirrored onto the GameController's
                    // panel, which is shown here. OnHideAndDisable later schedules it to hide.
                    if (XDebug.Verify(SceneSingleton<GameController>.Instance.MatchIdText != null && SceneSingleton<GameController>.Instance.MatchIdPanel != null))
                    {
                        SceneSingleton<GameController>.Instance.MatchIdText.text = MatchId.text;
                        SceneSingleton<GameController>.Instance.MatchIdPanel.Show(false);
                    }
                }
                else
                {
                    // Outside a game there is no match id, so the label is blanked.
                    MatchId.text = "";
                }
            }
        }

        private void OnGlowsFaded(object sender, LerpCompleteArgs args)
        {
            // Acts only on a completed fade-out and unsubscribes itself there. A fade-in
            // completion leaves it registered.
            if (!args.IsOn)
            {
                LerpToggleCanvasGroup.OnLerpComplete -= OnGlowsFaded;
                Glows.gameObject.SetActive(false);
            }
        }

        // This is registered when the menu is closed but animation still in progress, so the animation isn't cut off prematurely.
        private void OnHideAndDisable(object sender, LerpCompleteArgs args)
        {
            // Because the fade-out has already finished, submenus are snapped hidden, and
            // deactivation means the next open re-runs OnEnable.
            if (!args.IsOn)
            {
                LerpToggleCanvasGroup.OnLerpComplete -= OnHideAndDisable;
                hideSubMenus(true);
                gameObject.SetActive(false);
            }

            // Runs on any completion while registered, not just fade-out, and schedules the match
            // id panel shown by showMenu to hide.
            if (GameController.IsGameValid && SceneSingleton<GameController>.Instance.MatchIdPanel != null)
            {
                SceneSingleton<GameController>.Instance.MatchIdPanel.HideAfterDelay(10);
            }
        }
        #endregion

        #region buttons
        /// <summary>
        /// Always opens rather than toggles. The main menu fades out and the options panel is
        /// created under SubmenuParent, and its Closing event brings the menu back.
        /// </summary>
        public void ToggleOptionsPanel()
        {
            showMenu(ShowMenuStyle.Hide);
            OptionsPanel.InstantiateAndShow(GlobalSingleton<GameDatabase>.Instance.prefabs.OptionsPanel, SubmenuParent, false);
            OptionsPanel.Instance.Closing += OnOptionsPanelClosing;
        }

        private void OnOptionsPanelClosing(object sender, EventArgs args)
        {
            // Unsubscribes itself so each opening of the options panel restores the menu exactly
            // once. ToggleOptionsPanel subscribes again on the next open.
            OptionsPanel.Instance.Closing -= OnOptionsPanelClosing;
            showMenu(ShowMenuStyle.Show);
        }

        /// <summary>
        /// Opens the boxed frame with daily missions and shows the switch button. Achievements are
        /// snapped hidden so the frame holds only missions. The weekly chest tile is made
        /// non-interactable while viewed from this menu.
        /// </summary>
        public void ToggleMissionsPanel()
        {
            showMenu(ShowMenuStyle.Hide);
            SubmenuParentBoxedCanvas.IsOn = true;
            ProxyButton.VerifySetButtonActive(SubmenuButton, true);
            ProxyButton.VerifySetButtonClickHandler(SubmenuButton, toggleDailyMissionAchievements);
            if (AchievementPanel.IsInstantiated)
            {
                AchievementPanel.Instance.Hide(true);
            }

            DailyMissionsPanel.Show(SubmenuParentBoxed);
            DailyMissionsPanel.Instance.WeeklyChestMission.TileInteractable = false;
            SubmenuBoxedTitle.text = Localization.Get("DailyMissionsTitle");
            ProxyButton.VerifySetButtonText(SubmenuButton, "Menu_ShowAchievements");
        }

        /// <summary>
        /// Swaps whichever panel is active for the other and updates the title and button text to
        /// match. If neither panel is active, nothing happens.
        /// </summary>
        private void toggleDailyMissionAchievements()
        {
            if (DailyMissionsPanel.IsInstantiated && DailyMissionsPanel.Instance.IsActive())
            {
                DailyMissionsPanel.Instance.Hide(false);
                AchievementPanel.Show(SubmenuParentBoxed);
                SubmenuBoxedTitle.text = Localization.Get("AchievementPanelTitle");
                ProxyButton.VerifySetButtonText(SubmenuButton, "Menu_ShowMissions");
            }
            else if (AchievementPanel.IsInstantiated && AchievementPanel.Instance.IsActive())
            {
                AchievementPanel.Instance.Hide(false);
                DailyMissionsPanel.Show(SubmenuParentBoxed);
                SubmenuBoxedTitle.text = Localization.Get("DailyMissionsTitle");
                ProxyButton.VerifySetButtonText(SubmenuButton, "Menu_ShowAchievements");
            }
        }

        public void ClickQuit()
        {
            // The menu is open when its buttons are clicked, so this toggle closes it.
            ToggleEscapeMenu(); // Close.
            if (XDebug.Verify(SceneSingleton<GameController>.IsInstantiated))
            {
                SceneSingleton<GameController>.Instance.ExitGameAfterFade();
            }
        }

        public void ClickConcede()
        {
            ToggleEscapeMenu(); // Close.
            // FrontPlayer is used as the local player. The emote index is a weighted pick from the
            // "ConcedeEmote" localization entry and is attached to the concede action.
            var localPlayer = SceneSingleton<GameController>.Instance.FrontPlayer;
            var emoteId = Localization.GetWeightedIndex("ConcedeEmote");
            var gameAction = GameAction.BuildConcede(localPlayer, emoteId);
            GamePerformer.Instance.Perform(localPlayer, gameAction, true, true);
        }

        /// <summary>
        /// Follows the same close-then-exit path as ClickQuit.
        /// </summary>
        public void ClickSuspend()
        {
            ToggleEscapeMenu(); // Close.
            if (XDebug.Verify(SceneSingleton<GameController>.IsInstantiated))
            {
                SceneSingleton<GameController>.Instance.ExitGameAfterFade();
            }
        }

        public void ClickGuide()
        {
            // Without a prefab there is no guide to show, so the click is ignored.
            if (!XDebug.Verify(GuidePrefab != null))
            {
                return;
            }

            if (guidePanel == null)
            {
                // Hidden immediately after creation so the Show below starts from the hidden
                // state. OnClosed is subscribed only here, once per panel, and brings the main
                // menu back when the guide closes.
                guidePanel = Instantiate(GuidePrefab, SubmenuParent);
                guidePanel.Hide(true);
                guidePanel.OnClosed += () =>
                {
                    showMenu(ShowMenuStyle.Show);
                };
            }
            guidePanel.Show(false);
            showMenu(ShowMenuStyle.Hide);
        }

        /// <summary>
        /// Resets the animator state of every Button under this object.
        /// </summary>
        private void ResetButtons()
        {
            foreach (var button in GetComponentsInChildren<Button>())
            {
                ResetButton(button);
            }
        }

        /// <summary>
        /// All four triggers are cleared so none left pending fires later. If no state is given, an
        /// interactable button is set to its normal trigger and a non-interactable one to its
        /// disabled trigger. Buttons without an Animator are skipped.
        /// </summary>
        private static void ResetButton(Button button, string state = null)
        {
            var anim = button.GetComponent<Animator>();
            if (anim != null)
            {
                anim.ResetTrigger(button.animationTriggers.disabledTrigger);
                anim.ResetTrigger(button.animationTriggers.highlightedTrigger);
                anim.ResetTrigger(button.animationTriggers.normalTrigger);
                anim.ResetTrigger(button.animationTriggers.pressedTrigger);
                if (state == null)
                {
                    if (button.interactable)
                    {
                        state = button.animationTriggers.normalTrigger;
                    }
                    else
                    {
                        state = button.animationTriggers.disabledTrigger;
                    }
                }
                anim.SetTrigger(state);
            }
        }
        #endregion

        private void Update()
        {
            // Polled every frame while the menu is enabled, so the copy shortcut works only while
            // the menu is active.
            if (InputController.IsControlC)
            {
                OnClickMatchId();
            }
        }
        /// <summary>
        /// Flashes the label yellow, logs it, copies it to the system clipboard and plays a UI
        /// sound. After half a second the original color is restored.
        /// </summary>
        public void OnClickMatchId()
        {
            if (XDebug.Verify(MatchId != null))
            {
                MatchId.color = Color.yellow;
                XDebug.Log(MatchId.text);
                GUIUtility.systemCopyBuffer = MatchId.text;
                GlobalSingleton<AudioData>.Instance.UiOptionsClose?.Play2D(0f, -1f, 1f, 0f);
                this.SafeStartSingleCoroutine(ref matchIdCoroutine, restoreMatchIdColor());
            }
        }
        private IEnumerator restoreMatchIdColor()
        {
            yield return new WaitForSeconds(.5f);
            // The object may have been disabled or removed during the wait, so the color is
            // restored only if it is still active and in the scene.
            if (this.isActiveAndEnabled && this.gameObject != null && gameObject.ExistsInScene())
            {
                MatchId.color = matchIdColor;
            }
        }
    }
}
