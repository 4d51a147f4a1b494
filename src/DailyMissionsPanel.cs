/*
 * Runs a single shared panel that lists the player's daily missions, breadcrumb missions and the
 * bonus pool, singles and weekly chest tiles. The static Show creates the panel from its prefab
 * when needed and initializes it once, then fades it in through the lerp toggle; Hide fades it
 * out, and onClosed raises Closed and deactivates the object when the fade-out ends. Initialize
 * builds three reusable daily tiles, and Reinitialize, which also runs on each GetPlayerData
 * message, rebuilds the breadcrumb tiles and binds every tile to the client's mission collection.
 * Update keeps the countdown, the throttled refresh request and the reroll buttons current. Claims
 * and rerolls go through ClientController callbacks that rebind tiles, play reward effects and
 * store the last-viewed checksum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Tile focus is tied to ModalStates: FocusTile sets the DailyMissionFocused state with a clear
    /// callback, so anything that clears that state also unfocuses the tile.
    /// </summary>
    public class DailyMissionsPanel : MonoBehaviour
    {
        public BonusPoolMission BonusPoolMission;
        public DailySinglesMission DailySinglesMission;
        public WeeklyChestMission WeeklyChestMission;

        // == Refresh Info ==
        public Text RewardsRefreshTimeText;

        public ScrollRect ScrollRect;
        public Transform DailyMissionParent;
        public LerpToggleBase CanvasGroupLerpToggle;

        public float DailyMissionAddToPanelAnimTime;

        public event EventHandler Closing;
        public event EventHandler Closed;

        public ProxyButton AchievementsButton;
        public ProxyButton LevelRewardsButton;
        public ProxyButton MaatRewardsButton;

        /// <summary>
        /// Checks only the static reference; Show also checks whether that instance still exists in
        /// the scene before reusing it.
        /// </summary>
        public static bool IsInstantiated
        {
            get { return Instance != null; }
        }

        // Indexes for Scroll Placement
        private const int bonusPoolIndex = 0;
        /// <summary>
        /// Sibling positions within each tile's parent; new mission tiles are always inserted at
        /// dailyMissionsIndex, so they land after the bonus pool and singles tiles.
        /// </summary>
        private const int dailySinglesIndex = 1;
        private const int dailyMissionsIndex = 2;


        /// <summary>
        /// Local UTC time of the last refresh request; MinValue lets the first eligible Update send
        /// a request straight away.
        /// </summary>
        private DateTime nextDailyMissionRequestTime = DateTime.MinValue;

        /// <summary>
        /// Makes Initialize run its setup only once, however often it is called.
        /// </summary>
        private bool HasStartedInitializing;
        public static DailyMissionsPanel Instance;

        public DateTime RewardsServerTime
        {
            // Every rewards-time property below reads this value, so the countdown and the
            // last-refresh lookup share the same one-second offset from server time.
            get { return ClientController.Instance.ServerTimeUtc - TimeSpan.FromSeconds(1.0); }
        }

        public DateTime LastRewardsRefreshServerTime
        {
            get
            {
                return ClientController.Instance.GameSettings.GetLastRewardsRefreshTime(RewardsServerTime);
            }
        }

        public DateTime NextRewardsRefreshServerTime
        {
            // A rewards period is one day long: if the last refresh was 10:00 and
            // RewardsServerTime is 22:30, the next refresh is 10:00 the following day.
            get { return LastRewardsRefreshServerTime + TimeSpan.FromDays(1.0); }
        }

        public TimeSpan NextRewardsRefreshCountDown
        {
            get { 
                var diff = NextRewardsRefreshServerTime - RewardsServerTime;
                // Clamped to zero so the countdown text never shows a negative time when the
                // last-refresh lookup lags; with the numbers above the result is 11h30m.
                if (diff >= TimeSpan.Zero) return diff;
                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// The three daily tiles are created once in Initialize and only rebound afterwards;
        /// breadcrumb tiles are destroyed and rebuilt on every Reinitialize and added by
        /// AddBreadcrumbMission.
        /// </summary>
        private List<DailyMission> DailyMissions = new List<DailyMission>();
        private List<DailyMission> BreadcrumbMissions = new List<DailyMission>();

        /// <summary>
        /// Token returned by the gold counter's DisableAnimation during a claim; it is passed by
        /// ref to ReenableAnimation at fx contact and again in OnDisable.
        /// </summary>
        int animatedNumberCounterToken;

        // == Tile Focus State
        private GameObject focusedTile;
        /// <summary>
        /// Callback that undoes the current tile's focus; focusTile calls it before switching to
        /// another tile or back to none.
        /// </summary>
        Action unfocusFxn;

        private void Awake()
        {
            // The matching unsubscribe is in OnDestroy.
            if (XDebug.Verify(CanvasGroupLerpToggle != null))
            {
                CanvasGroupLerpToggle.OnLerpComplete += onClosed;
            }
        }

        public static DailyMissionsPanel Show(Transform parent)
        {
            // A fresh instance is built when none exists or the stored one is no longer in the
            // scene; otherwise the existing one is reused.
            if (Instance == null || !Instance.ExistsInScene())
            {
                Instance = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.DailyMissionsPanel, parent, false);
                // Activated before Initialize, so OnEnable has already run when the tiles are
                // built.
                Instance.setActive(true);
                Instance.Initialize();
            }

            // Needed for a reused instance, because onClosed deactivates the object after each
            // fade-out.
            Instance.setActive(true);
            Instance.Show();

            return Instance;
        }

        private void setActive(bool active)
        {
            gameObject.SetActive(active);
        }

        public void Initialize()
        {
            if (!HasStartedInitializing)
            {
                HasStartedInitializing = true;

                // Puts the bonus pool first and daily singles second, with the weekly chest moved
                // to the end.
                BonusPoolMission.transform.SetSiblingIndex(bonusPoolIndex);
                DailySinglesMission.transform.SetSiblingIndex(dailySinglesIndex);

                // WEDNESDAY HACKS :'(
                WeeklyChestMission.transform.SetAsLastSibling();

                // Setup the daily missions. ( size hard coded to 3 )
                for (int i = 0; i < 3; i++)
                {
                    DailyMission dailyMission = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.DailyMission, DailyMissionParent);
                    // Each new tile goes to index 2 and pushes earlier ones down: tiles A, B, C
                    // end at 4, 3 and 2, so the on-screen order is C, B, A.
                    dailyMission.transform.SetSiblingIndex(dailyMissionsIndex);
                    dailyMission.Details.gameObject.SetActive(false);
                    DailyMissions.Add(dailyMission);
                }

                // Reversing the list [A, B, C] to [C, B, A] makes list order match on-screen
                // order, so DailyMissions[i] is the i-th tile shown.
                DailyMissions.Reverse();  // Modern day hack

                // Each player-data message rebuilds the panel through Reinitialize; OnDestroy
                // unregisters the handler.
                ClientController.Instance.MessageHandler.Register(EMessage.GetPlayerData, onPlayerDataLoaded);

                // assuming these are loaded in by now
                if (ClientController.Instance.HasDailyMissionCollection)
                {
                    // If the collection has not arrived yet, the first GetPlayerData message binds
                    // the tiles instead.
                    Reinitialize();
                }

                // The three navigation buttons are shown only when MainMenu2 exists, since their
                // handlers open panels through it.
                ProxyButton.VerifySetButtonActive(AchievementsButton, MainMenu2.IsInstantiated);
                ProxyButton.VerifySetButtonClickHandler(AchievementsButton, onClickAchievements);

                ProxyButton.VerifySetButtonActive(LevelRewardsButton, MainMenu2.IsInstantiated);
                ProxyButton.VerifySetButtonClickHandler(LevelRewardsButton, onClickLevelRewards);

                ProxyButton.VerifySetButtonActive(MaatRewardsButton, MainMenu2.IsInstantiated);
                ProxyButton.VerifySetButtonClickHandler(MaatRewardsButton, onClickMaatRewards);
            }
        }

        /// <summary>
        /// Safe to call repeatedly: breadcrumb tiles are destroyed and rebuilt, while the three
        /// daily tiles are reused and addHandlers keeps a single subscription per tile.
        /// </summary>
        public void Reinitialize()
        {
            foreach (var breadcrumb in BreadcrumbMissions)
            {
                Destroy(breadcrumb.gameObject);
            }
            BreadcrumbMissions.Clear();

            CDailyMissionCollection missionCollection = ClientController.Instance.DailyMissionCollection;
            // With no collection, the breadcrumbs are already cleared and the daily tiles keep
            // whatever they last showed.
            if (!XDebug.Verify(missionCollection != null)) return;

            if (missionCollection.BreadcrumbMissions != null)
            {
                // Setup breadcrumb missions
                foreach (var breadCrumb in missionCollection.BreadcrumbMissions)
                {
                    DailyMission breadcrumbMission = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.DailyMission, DailyMissionParent);
                    // Breadcrumbs are also inserted at index 2, so they sit before the daily
                    // tiles, with later breadcrumbs ahead of earlier ones.
                    breadcrumbMission.transform.SetSiblingIndex(dailyMissionsIndex);
                    BreadcrumbMissions.Add(breadcrumbMission);
                    initializePanel(breadcrumbMission, breadCrumb);
                }
            }

            // A slot missing from either list is skipped, so if the server sends fewer than three
            // missions the extra tiles keep their previous binding.
            for (int i = 0; i < NUM_DAILY_MISSIONS; i++)
            {
                if (!XDebug.Verify(this.DailyMissions != null)) continue;
                if (!XDebug.Verify(this.DailyMissions.IsValidIdx(i))) continue;

                if (!XDebug.Verify(missionCollection.DailyMissions.IsValidIdx(i))) continue;

                initializePanel(this.DailyMissions[i], missionCollection.DailyMissions[i]);
            }
        }

        private void OnDestroy()
        {
            if (CanvasGroupLerpToggle != null)
            {
                CanvasGroupLerpToggle.OnLerpComplete -= onClosed;
            }

            // Skipped when ClientController is no longer instantiated, so teardown does not touch
            // it.
            if (GlobalSingleton<ClientController>.IsInstantiated)
            {
                ClientController.Instance.MessageHandler.Unregister(EMessage.GetPlayerData, onPlayerDataLoaded);
            }
        }

        private void OnEnable()
        {
            // The DailyMission modal state is entered only once mission data exists; OnDisable
            // clears it along with the focus state.
            if (ClientController.Instance.HasDailyMissionCollection)
            {
                ModalStates.Instance.Set(ModalState.DailyMission);
            }
        }

        private void OnDisable()
        {
            // Nothing is cleared once the application has quit.
            if (!ClientController.HasApplicationQuit)
            {
                ModalStates.Instance.Clear(ModalState.DailyMissionFocused);
                ModalStates.Instance.Clear(ModalState.DailyMission);

                if (TopBar.IsInstantiated)
                {
                    // Restores the gold counter animation if the panel closes before a claim's fx
                    // reaches its contact point.
                    TopBar.Instance.GoldCounter.ReenableAnimation(ref animatedNumberCounterToken);
                }
            }
        }

        public void OnPointerClickBackground()
        {
            // Clearing the focus state invokes onDailyMissionFocusedCleared, which shows every
            // tile again.
            ModalStates.Instance.Clear(ModalState.DailyMissionFocused);
        }

        private void onDailyMissionFocusedCleared()
        {
            focusTile(null, null);
        }

        private void Show()
        {
            ModalStates.Instance.Clear(ModalState.DailyMissionFocused);

            // Scrolls back to the start; focusTile moves it to the middle.
            ScrollRect.horizontalNormalizedPosition = 0;
            Instance.CanvasGroupLerpToggle.IsOn = true;
        }

        public void Hide(bool immediate = false)
        {
            ModalStates.Instance.Clear(ModalState.DailyMissionFocused);

            // Only a visible panel raises Closing and fades out, and onClosed finishes the close
            // when the fade ends.
            if (IsActive())
            {
                if (Closing != null)
                    Closing(this, EventArgs.Empty);

                if (immediate)
                {
                    CanvasGroupLerpToggle.SnapTo(0f);
                }
                else
                {
                    CanvasGroupLerpToggle.IsOn = false;
                }
            }
            else if (immediate && !CanvasGroupLerpToggle.IsLerpComplete)
            {
                CanvasGroupLerpToggle.SnapTo(0f);
            }
        }
        public void FocusTile(GameObject newFocusTile, Action newUnfocusFxn)
        {
            // Only one tile can be focused at a time; a request while one is focused fails the
            // check and is ignored.
            if (!XDebug.Verify(!ModalStates.Instance.IsActive(ModalState.DailyMissionFocused))) return;

            // Registers onDailyMissionFocusedCleared, so clearing this state from anywhere
            // unfocuses the tile.
            ModalStates.Instance.Set(ModalState.DailyMissionFocused, null, onDailyMissionFocusedCleared);

            focusTile(newFocusTile, newUnfocusFxn);
        }

        private void focusTile(GameObject newFocusTile, Action newUnfocusFxn)
        {
            // same tile, same unfocus action
            if (focusedTile == newFocusTile) return;

            // first, if there is a different tile focused, unfocus it
            if (unfocusFxn != null) unfocusFxn();

            // now we can focus the next tile
            focusedTile = newFocusTile;
            unfocusFxn = newUnfocusFxn;

            // Shows only the focused tile among DailyMissionParent's children, or all of them when
            // focus is null.
            for (int i = 0; i < DailyMissionParent.childCount; i++)
            {
                GameObject child = DailyMissionParent.GetChild(i).gameObject;
                child.gameObject.SetActive(focusedTile == null || child == focusedTile);
            }

            ScrollRect.horizontalNormalizedPosition = 0.5f;
        }

        private const int NUM_DAILY_MISSIONS = 3;

        private void Update()
        {
            // Refresh our times
            RewardsRefreshTimeText.text = Localization.GetCountdownTimer("RewardsRefresh", NextRewardsRefreshCountDown);

            // Minimum gap between refresh requests: after a request at 12:00:00 UTC, the next one
            // may go out only after 12:00:05.
            TimeSpan refreshTimerThreshold = TimeSpan.FromSeconds(5.0);

            var collection = ClientController.Instance.DailyMissionCollection;
            if (collection == null) return;

            // Requests new missions only when some slot has no valid mission, the collection was
            // last refreshed before the current rewards period began, and the throttle gap has
            // passed.
            if (collection.DailyMissions.Count(dm => !dm.Guid.IsValid) > 0
                && collection.LastDailyMissionsRefresh < LastRewardsRefreshServerTime 
                && nextDailyMissionRequestTime < DateTime.UtcNow - refreshTimerThreshold)
            {
                SDailyMissionCollection.RefreshDailyMissions();
                // Stores local UTC time, matching the DateTime.UtcNow comparison above.
                nextDailyMissionRequestTime = DateTime.UtcNow;
            }

            // Recomputed every frame from settings and server time, and applied to the breadcrumb
            // tiles as well as the daily ones.
            bool rerollAvailable = ClientController.Instance.DailyMissionCollection.IsRerollAvailable(
                ClientController.Instance.GameSettings,
                ClientController.Instance.ServerTimeUtc);

            foreach (var dailyMission in DailyAndBreadcrumbMissions)
            {
                dailyMission.RerollButton.interactable = rerollAvailable;
            }
        }

        public bool IsActive()
        {
            // Reports false during a fade-out, because the toggle is already off; Hide relies on
            // this to avoid raising Closing twice.
            if (!gameObject.activeSelf) return false;

            if (!CanvasGroupLerpToggle.IsOn)
            {
                return false;
            }

            return true;
        }

        private void onPlayerDataLoaded(NetMessage unused)
        {
            Reinitialize();
        }

        private void onClosed(object sender, LerpCompleteArgs args)
        {
            // Only the end of a fade-out closes the panel; the end of a fade-in is ignored.
            if (!args.IsOn)
            {
                if (Closed != null)
                    Closed(this, EventArgs.Empty);

                setActive(false);
            }
        }

        /// <summary>
        /// Yields the daily tiles in display order, then the breadcrumbs in the order they were
        /// added.
        /// </summary>
        public IEnumerable<DailyMission> DailyAndBreadcrumbMissions
        {
            get
            {
                foreach (var dailyMission in DailyMissions)
                {
                    yield return dailyMission;
                }

                foreach (var breadcrumbMission in BreadcrumbMissions)
                {
                    yield return breadcrumbMission;
                }
            }
        }

        private void addHandlers(DailyMission dailyMission)
        {
            // Subscribes only when no handler is attached, so rebinding the same tile never stacks
            // duplicate calls.
            if (dailyMission.ClaimClicked == null)
            {
                dailyMission.ClaimClicked += onClaimClicked;
            }

            if (dailyMission.RerollClicked == null)
            {
                dailyMission.RerollClicked += onRerollClicked;
            }
        }

        private void removeHandlers(DailyMission dailyMission)
        {
            // Used before a breadcrumb tile is destroyed.
            dailyMission.ClaimClicked -= onClaimClicked;
            dailyMission.RerollClicked -= onRerollClicked;
        }

        private void onRerollClicked(object untypedDailyMission, EventArgs unused)
        {
            DailyMission dailyMission = untypedDailyMission as DailyMission;
            // The sender must be the DailyMission tile itself; anything else fails the check and
            // is ignored.
            if (!XDebug.Verify(dailyMission != null, "Failed to cast {0} as DailyMission", untypedDailyMission)) return;

            showRerollConfirmation(dailyMission);
        }

        private void onClaimClicked(object untypedDailyMission, EventArgs unused)
        {
            DailyMission dailyMission = untypedDailyMission as DailyMission;
            if (!XDebug.Verify(dailyMission != null, "Failed to cast {0} as daily mission", untypedDailyMission)) return;

            claim(dailyMission);
        }

        /// <summary>
        /// Handlers are attached before the tile receives its mission state.
        /// </summary>
        private void initializePanel(DailyMission dailyMission, CDailyMission missionState)
        {
            addHandlers(dailyMission);
            dailyMission.Initialize(missionState);
        }

        private void showRerollConfirmation(DailyMission dailyMission)
        {
            // The confirmation goes under the panel's own parent unless MainMenu2 provides its
            // load-in parent.
            Transform parent = base.transform.parent;
            if (MainMenu2.IsInstantiated)
            {
                parent = MainMenu2.Instance.LoadInPanelParent;
            }

            DailyMissionRerollConfirmation instance = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.DailyMissionRerollConfirmation, parent, false);
            // The confirmation gets this panel and the tile so the reroll can be requested from
            // there.
            instance.Initialize(this, dailyMission);
        }

        public void Reroll(DailyMission dailyMission)
        {
            // On success the same tile is rebound to the mission named in the response; any other
            // response is shown as an error dialog.
            ClientController.Instance.DailyMissionReroll(dailyMission.Guid, (untypedMessage, callbackContext) =>
            {
                DailyMissionRerollResponse_FeCl rerollSuccess = untypedMessage as DailyMissionRerollResponse_FeCl;
                if (rerollSuccess != null)
                {
                    CDailyMissionCollection missionCollection = ClientController.Instance.DailyMissionCollection;
                    if (XDebug.Verify(missionCollection != null))
                    {
                        CDailyMission cDailyMission = missionCollection.Get(rerollSuccess.Mission.Guid);
                        if (XDebug.Verify(dailyMission != null && cDailyMission != null))
                        {
                            initializePanel(dailyMission, cDailyMission);
                        }

                        updateLastViewedChecksum();
                    }
                }
                else
                {
                    ErrorMessage error = untypedMessage as ErrorMessage;
                    if (error != null)
                    {
                        GameDialog.Show(error.Error, Localization.Get("OK"));
                    }
                    else
                    {
                        // Unknown response types are logged through the failed check and reported
                        // as an internal error.
                        XDebug.Verify(false, "Unhandled reroll response: {0}", untypedMessage);
                        GameDialog.Show("InternalError", Localization.Get("OK"));
                    }
                }
            });
        }

        private void claim(DailyMission dailyMission)
        {
            if (!XDebug.Verify(dailyMission != null)) return;

            // Set before the coin-limit check and cleared when the player declines or the server
            // responds.
            dailyMission.IsClaiming = true;


            // Without mission data the gold amount checked is 0; without MainMenu2 the warning
            // gets a null parent.
            CoinLimitWarning.ShowIfNeeded(dailyMission.Data?.RewardGold ?? 0, MainMenu2.Instance?.LoadInPanelParent ?? null,
                /*continue anyway=*/ (bool continueAnyway) =>
            {
                if (continueAnyway)
                {
                    // The gold counter's animation stays off until the reward fx reaches contact,
                    // in onClaimFxContact, or until OnDisable.
                    animatedNumberCounterToken = TopBar.Instance.GoldCounter.DisableAnimation();

                    ClientController.Instance.ClaimDailyMissionReward(dailyMission.Guid, this, (untypedMessage, callbackContext) =>
                    {
                        DailyMissionClaimResponse_FeCl claimSuccess = untypedMessage as DailyMissionClaimResponse_FeCl;
                        if (claimSuccess != null)
                        {
                            // Check our stupid local vars that were set externally:
                            if (!XDebug.Verify(dailyMission != null)) return;

                            // for regular daily missions:
                            if (!RemoveCompletedBreadCrumbMission())
                            {
                                dailyMission.UpdateDisplay(true);
                            }

                            bool hasGoldReward = false;
                            bool hasOtherReward = false;
                            if (claimSuccess.Rewards != null)
                            {
                                foreach (var reward in claimSuccess.Rewards)
                                {
                                    // Rewards are split into two flags: [Gold 0, Card] gives no
                                    // gold flag but sets the other flag, while [Gold 50] sets only
                                    // the gold flag.
                                    if (reward.type == Rewards.Type.Gold)
                                    {
                                        if (reward.value.iValue > 0)
                                        {
                                            hasGoldReward = true;
                                        }
                                    }
                                    else if (reward.type != Rewards.Type.Gold)
                                    {
                                        hasOtherReward = true;
                                    }
                                }
                            }

                            if (hasGoldReward)
                            {
                                float contactDelay = 0.0f;
                                FxRoot dailyMissionReward = GlobalSingleton<GameDatabase>.Instance.prefabs.DailyMissionReward;
                                if (dailyMissionReward != null)
                                {
                                    FxParams fxParams = new FxParams(new FxEntity(dailyMission.GoldIcon.gameObject));
                                    Transform fxEntity = null;
                                    var fxInst = FxRoot.PlayFromPrefab(dailyMissionReward, fxParams, fxEntity);
                                    // The counter re-enables at the fx's contact time; without the
                                    // prefab the delay stays 0 and it re-enables at once.
                                    contactDelay = fxInst.ContactTime;
                                }
                                else
                                {
                                    XDebug.LogWarning("GameDatabase.DailyMissionReward is null.");
                                }
                                this.DoAfterDelay(contactDelay, onClaimFxContact);
                            }

                            if (hasOtherReward)
                            {
                                // Non-gold rewards open the rewards screen, which hides itself
                                // when dismissed, and the whole reward list is applied to the
                                // client.
                                RewardsController.Instantiate(null, claimSuccess.Rewards, () => { RewardsController.Instance.Hide(); });
                                ClientController.Instance.ApplyRewards(claimSuccess.Rewards);
                                RewardsController.Instance.Show();
                            }

                            updateLastViewedChecksum();
                        }
                        else
                        {
                            ErrorMessage error = untypedMessage as ErrorMessage;
                            if (error != null)
                            {
                                // Only this error branch marks the message handled before showing
                                // the localized error.
                                callbackContext.MarkMessageHandled();
                                GameDialog.ShowOk(Localization.Get(error.Error), null);
                            }
                            else
                            {
                                GameDialog.ShowOk(Localization.Get("InternalError"), null);
                                XDebug.LogError("Unhandled claim response: {0}", untypedMessage);
                            }
                        }

                        // Reached after both success and error, so the tile leaves the claiming
                        // state either way.
                        dailyMission.IsClaiming = false;
                    });
                }
                else
                {
                    dailyMission.IsClaiming = false;
                }
            });
        }

        private void onClaimFxContact()
        {
            TopBar.Instance.GoldCounter.ReenableAnimation(ref animatedNumberCounterToken);
        }

        public void UpdateProgress(GUID guid)
        {
            // The mission may also be shown by the rewards screen, so its tiles are updated too
            // when that screen is in the scene.
            updateProgress(guid, DailyAndBreadcrumbMissions);

            RewardsController rewardsController = RewardsController.Instance;
            if (rewardsController.ExistsInScene())
            {
                updateProgress(guid, rewardsController.DailyMissions);
            }
        }

        /// <summary>
        /// Updates only the first tile with a matching Guid; a null list is ignored.
        /// </summary>
        private static void updateProgress(GUID guid, IEnumerable<DailyMission> dailyMissions)
        {
            if (dailyMissions != null)
            {
                foreach (var dailyMission in dailyMissions)
                {
                    if (dailyMission.Guid == guid)
                    {
                        dailyMission.UpdateProgress();
                        break;
                    }
                }
            }
        }

        public bool RemoveCompletedBreadCrumbMission()
        {
            foreach (var breadcrumb in BreadcrumbMissions)
            {
                if (breadcrumb.Guid == GUID.Invalid)
                {
                    removeHandlers(breadcrumb);
                    breadcrumb.AnimateDestroy();
                    // Returning right after Remove keeps the foreach from continuing over the list
                    // it just changed, which would throw.
                    BreadcrumbMissions.Remove(breadcrumb);
                    return true;
                }
            }

            return false;
        }

        public void AddBreadcrumbMission(GUID guid)
        {
            // The tile is added only when the collection knows the Guid, but the checksum is
            // stored either way.
            CDailyMission cDailyMission = ClientController.Instance.DailyMissionCollection.Get(guid);
            if (XDebug.Verify(cDailyMission != null))
            {
                DailyMission breadcrumbMission = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.DailyMission, DailyMissionParent);
                breadcrumbMission.transform.SetSiblingIndex(dailyMissionsIndex);
                BreadcrumbMissions.Add(breadcrumbMission);
                initializePanel(breadcrumbMission, cDailyMission);
            }

            updateLastViewedChecksum();
        }

        private void updateLastViewedChecksum()
        {
            // Storing the current checksum marks the present mission set as viewed.
            ClientController.Instance.LastViewedDailyMissions = ClientController.Instance.CurrentDailyMissionsChecksum;
        }

        private void onClickAchievements()
        {
            // The buttons are hidden without MainMenu2, so this check only catches a click that
            // arrives anyway.
            if (!XDebug.Verify(MainMenu2.IsInstantiated)) return;

            MainMenu2.Instance.ShowPanel(EPanel.Achievements);
        }

        private void onClickLevelRewards()
        {
            if (!XDebug.Verify(MainMenu2.IsInstantiated)) return;

            // Opens the player's own profile details, with the string naming the sub-panel to
            // show.
            MainMenu2.Instance.ShowPanel(EPanel.PlayerProfileDetails, false, new ShowPlayerProfileParams(ClientController.Instance.AccountId, true, "PlayerLevelPanel"));
        }

        private void onClickMaatRewards()
        {
            if (!XDebug.Verify(MainMenu2.IsInstantiated)) return;

            // Same as the level rewards button, but names a different sub-panel.
            MainMenu2.Instance.ShowPanel(EPanel.PlayerProfileDetails, false, new ShowPlayerProfileParams(ClientController.Instance.AccountId, true, "MaatPanel") );
        }
    }
}
