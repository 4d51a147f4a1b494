/*
 * Shows a queue of rewards one at a time on the overlay canvas and calls a completion callback
 * once the queue is used up. Instantiate creates the single instance, and Initialize records the
 * rewards and mutes the top bar counter animations for pending gold, essence, premium and booster
 * rewards. Show then merges duplicate booster rewards, sorts the list by reward type and calls
 * showInternal. showInternal pops rewards from the front until one can be displayed, shows it and
 * returns; EnableClickAfterDelay then arms a modal state whose end function runs HideEffects with
 * showInternal as its callback. Each click or auto-advance hides the current effects, waits for
 * every hide to finish and resumes the queue. The fields showingReward, levelupState and the
 * pending counters carry state from one step to the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;

namespace BrisaTec.Ccg {
    /// <summary>
    /// Scene singleton that owns every reward visual and passes pointer clicks on its own object on
    /// to the full screen overlay. Instantiate creates a new one only while no instance exists.
    /// </summary>
    public class RewardsController : Util.SceneSingleton<RewardsController>, IPointerClickHandler {
        public float GoldHideAnimationLength = 0.5f;

        /// <summary>
        /// Daily mission widgets created by instanceDailyMission during the current step.
        /// HideEffects animates each one out and then sets the list back to null, so it holds only
        /// the widgets of the step on screen.
        /// </summary>
        public List<DailyMission> DailyMissions { get; set; }

        /// <summary>
        /// When set, HideEffects hands the DailyMissions list to this action instead of animating
        /// each mission out itself, and it does not wait for those missions before running its
        /// callback.
        /// </summary>
        public Action<List<DailyMission>> DailyMissionAnimateOutOverride { get; set; }

        public float AnimTime = 0.6f;
        /// <summary>
        /// Delay is the wait before the last reward can be clicked away. RewardDelay is the shorter
        /// wait used while more rewards or level-up steps remain. RewardAutoDelay is added to
        /// auto-advance times, so a text reward in the middle of the queue clears itself after that
        /// many seconds unless it is clicked first.
        /// </summary>
        public float Delay = 1.5f;
        public float RewardDelay = 0.2f;
        public float RewardAutoDelay = 2.0f;
        /// <summary>
        /// Seconds that HideEffects waits after switching off the Enabled parameter of the emblem,
        /// portrait and cardback animators before it treats each of them as hidden. A value shorter
        /// than the real animation lets the next reward start while the old one is still fading.
        /// </summary>
        public float EmblemHideAnimationLength = 1f;
        public float PortraitHideAnimationLength = 0.5f;
        public float CardbackHideAnimationLength = 0.5f;
        /// <summary>
        /// Label showing how many copies a card reward gives; it is hidden for a single copy and by
        /// HideEffects.
        /// </summary>
        public TypogenicText CardCount;
        public TypogenicText AddedToDeck;
        /// <summary>
        /// Panel behind the reward text; setRewardText turns it on and HideEffects turns it off.
        /// </summary>
        public LerpToggleBase RewardPanel;
        public TypogenicText RewardText;
        public GameObject Fireworks;
        /// <summary>
        /// Card and path power effect animators; the Sideways parameter is cleared for card rewards
        /// and set for path power rewards.
        /// </summary>
        public Animator CardVfx;
        public Animator PathPowerVfx;
        public Animator EmblemAnimator;
        public Animator PortraitAnimator;
        public Animator CardbackAnimator;
        /// <summary>
        /// Prefab for the rank widget, which is created under RewardTarget for each rank-up reward.
        /// </summary>
        public RewardsControllerRankLevel RankLevelControllerPrefab;
        public RectTransform RewardTarget;
        public Transform CardTarget;
        public Transform CardPackTarget;
        public TypogenicText CardPackText;
        public LerpToggleBase CardPackTextLerpToggle;
        /// <summary>
        /// Parent for the gold and essence effect objects.
        /// </summary>
        public Transform GoldSpawnTarget;
        public LerpToggleCanvasGroup LerpToggleCanvasGroup;
        public RewardsControllerDailyProgress DailyProgressController;
        public RewardsControllerMiscProgress XpProgressControllerPrefab;

        /// <summary>
        /// Runs once showInternal finds nothing left to show. showInternal does not destroy the
        /// controller itself; Hide does that after the effects are hidden.
        /// </summary>
        private Action OnRewardsComplete = null;

        /// <summary>
        /// Queue of rewards still to show; showInternal removes entries from its front.
        /// NoRewardsText is a localization key for an empty queue, and it is cleared after it has
        /// been shown once.
        /// </summary>
        private Rewards Rewards = null;
        private string NoRewardsText = null;

        /// <summary>
        /// Number of gold, essence, premium and booster rewards whose display is not yet finished.
        /// HideEffects lowers these counts and turns the matching top bar counter animation back on
        /// when one reaches zero.
        /// </summary>
        private int pendingRewardsGold = 0;
        private int pendingRewardsEssence = 0;
        private int pendingRewardsPremium = 0;
        private int pendingRewardsBoosters = 0;
        /// <summary>
        /// Reward currently on screen. HideEffects reads its type to settle the pending counters
        /// and then clears it.
        /// </summary>
        private Rewards.Reward showingReward = null;
        /// <summary>
        /// Set by Initialize; Show destroys the object if this is still false.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// Gold and essence effects of the current step. HideEffects hides them and drops the
        /// reference at once, leaving the effect objects to finish their own hide animation.
        /// </summary>
        private RewardGold rewardGoldFx = null;
        private RewardEssence rewardEssenceFx = null;
        /// <summary>
        /// Tokens returned by DisableAnimation on the top bar counters. They are handed back by ref
        /// to ReenableAnimation, either in HideEffects when a pending count hits zero or in
        /// OnDisable.
        /// </summary>
        private int goldCounterToken;
        private int essenceCounterToken;
        private int premiumCounterToken;
        private int boosterCounterToken;

        /// <summary>
        /// Rank and misc progress widgets for the current step. HideEffects hides each one and sets
        /// its field to null, so the next reward can create a new one.
        /// </summary>
        private RewardsControllerRankLevel rankLevelController = null;
        private RewardsControllerMiscProgress miscProgressController = null;
        /// <summary>
        /// Position in the multi-step level-up display.
        /// </summary>
        private LevelupState levelupState = LevelupState.None;
        /// <summary>
        /// The card is destroyed and rebuilt for each card reward. The path card is created once
        /// and reused. showInternal destroys both when the queue runs out. cardPack holds the
        /// booster pack until HideEffects destroys it.
        /// </summary>
        private Card card = null;
        private PathCard pathcard = null;
        private CardPack cardPack = null;

        /// <summary>
        /// Steps of a level-up reward in the order they are shown. showInternal compares states
        /// with &lt; and &lt;=, so the declaration order is what orders the steps; reordering the
        /// members changes which steps appear.
        /// </summary>
        enum LevelupState {
            None,
            Level,
            Hp,
            MinDeck,
            ArtifactSlots,
            RelicSlots,
            PuzzleModeUnlocked,
            GauntletModeUnlocked,
            TwoVsTwoModeUnlocked,
            RankedModeUnlocked,
            ArenaModeUnlocked,
        }
        
        /// <summary>
        /// Creates the controller from the prefab under the overlay canvas and initializes it. This
        /// happens only when no instance exists and the overlay camera and its canvas are present.
        /// Otherwise nothing is created, and whatever Instance already holds, possibly null, is
        /// returned.
        /// </summary>
        public static RewardsController Instantiate(string noRewardsText, Rewards rewards, Action onRewardsComplete) {
            if (XDebug.Verify(!IsInstantiated)
                && XDebug.Verify(OverlayCamera.IsInstantiated)
                && XDebug.Verify(OverlayCamera.Instance.Canvas != null)) {
                Transform parent = OverlayCamera.Instance.Canvas.transform;
                SetInstance(UnityEngine.Object.Instantiate<RewardsController>(GameDatabase.Instance.prefabs.RewardsController, parent, false));
                Instance.Initialize(noRewardsText, rewards, onRewardsComplete);
            }
            
            return Instance;
        }

        /// <summary>
        /// Instance is whatever Instantiate left. An already existing controller is therefore shown
        /// with the rewards it was initialized with, not the ones passed here.
        /// </summary>
        public static void InstantiateAndShow(string noRewardsText, Rewards rewards, Action onRewardsComplete) {
            Instantiate(noRewardsText, rewards, onRewardsComplete);
            if (Instance != null) {
                Instance.Show();
            } else if (Instance != null) {
                UnityEngine.Object.Destroy(Instance.gameObject);
            }
        }

        /// <summary>
        /// Parameter hashes are computed once, so the animator calls below do not hash the names on
        /// every use.
        /// </summary>
        private static readonly int AnimatorParamEmblemCount = Animator.StringToHash("EmblemCount");
        private static readonly int AnimatorParamEnabled = Animator.StringToHash("Enabled");
        /// <summary>
        /// Stores the queue, the callback and the empty-queue text, then scans the rewards for
        /// positive gold, essence, premium and booster amounts. For each one it turns off the
        /// matching top bar counter animation and counts the reward as pending, so that counter
        /// animates again only after HideEffects has shown and hidden every such reward. For
        /// example, gold rewards of 50 and 0 give pendingRewardsGold 1, because the zero amount is
        /// skipped. Nothing is counted when the top bar does not exist.
        /// </summary>
        private void Initialize(string noRewardsText, Rewards rewards, Action onRewardsComplete) {
            // A second call on the same instance does nothing.
            if (XDebug.Verify(!initialized)) {
                Rewards = rewards;
                OnRewardsComplete = onRewardsComplete;
                NoRewardsText = noRewardsText;
                
                if (Rewards != null && TopBar.IsInstantiated) {
                    foreach(Rewards.Reward r in Rewards) {
                        switch(r.type) {
                            case Rewards.Type.Gold: {
                                if (r.value.iValue > 0) {
                                    goldCounterToken = TopBar.Instance.GoldCounter.DisableAnimation();
                                    pendingRewardsGold++;
                                }
                                break;
                            }
                            case Rewards.Type.Essence: {
                                if (r.value.iValue > 0) {
                                    essenceCounterToken = TopBar.Instance.EssenceCounter.DisableAnimation();
                                    pendingRewardsEssence++;
                                }
                                break;
                            }
                            case Rewards.Type.Premium: {
                                if (r.value.iValue > 0) {
                                    premiumCounterToken = TopBar.Instance.PremiumCounter.DisableAnimation();
                                    pendingRewardsPremium++;
                                }
                                break;
                            }
                            case Rewards.Type.Item: {
                                // Only booster items are counted here; other items do not touch
                                // the booster counter.
                                if (r.value.iValue > 0 && Item.IsBooster(new GUID(r.value.ulValue))) {
                                    boosterCounterToken = TopBar.Instance.BoosterCounter.DisableAnimation();
                                    pendingRewardsBoosters++;
                                }
                                break;
                            }
                        }
                    }
                }
                initialized = true;
            }
        }

        // OnDisable is premptively called before the object is destroyed by this script, we need to re-enable the top bar in this case
        // For example, when the player exits and the Game Scene is re-loaded, this object is no longer valid
        private void OnDisable() {
             // Each token is passed by ref to ReenableAnimation. This runs when the object is
             // disabled or destroyed, so it also covers counters whose pending count never reached
             // zero in HideEffects.
             if (TopBar.Instance != null) {
                 TopBar.Instance.GoldCounter.ReenableAnimation(ref goldCounterToken);
                 TopBar.Instance.EssenceCounter.ReenableAnimation(ref essenceCounterToken);
                 TopBar.Instance.PremiumCounter.ReenableAnimation(ref premiumCounterToken);
                 TopBar.Instance.BoosterCounter.ReenableAnimation(ref boosterCounterToken);
             }
        }
        
        // Returns the sorting order of the reward type. The given order will be the order
        // that the rewards is shown to the user.
        int rewardSortOrder(Rewards.Reward reward) {
            // The numeric value of Rewards.Type sets the order, so moving a member in that enum
            // changes the display order.
            return (int)reward.type;
        }
        
        /// <summary>
        /// Prepares the queue and starts showing it. An empty or null queue shows the NoRewardsText
        /// message through a Nothing reward when that text is set, and otherwise goes straight to
        /// completion. A non-empty queue has its duplicate boosters merged and is sorted by type.
        /// Fireworks are turned on only when there are real rewards.
        /// </summary>
        public void Show()
        {
            // An uninitialized controller is destroyed without running the completion callback.
            if (!initialized) {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            
            // Cancels any click timer left from an earlier Show, so it cannot clear the modal
            // state in the middle of this run.
            StopAllCoroutines();

            bool showFireworks = true;
            if(Rewards == null || Rewards.Empty) {
                showFireworks = false;
                if(NoRewardsText != null) {
                    if(Rewards == null) {
                        // A null queue gets a new Rewards object so the Nothing flag has somewhere
                        // to go.
                        Rewards = new Rewards();
                    }
                    Rewards.AddFlag(Rewards.Type.Nothing);
                }
            } else {
                // Hook for merging multiple rewards of the same type, i.e. booster rewards,
                // before sorting.
                Dictionary<GUID, Rewards.Reward> itemRewards = new Dictionary<GUID, Rewards.Reward>();
                // Later duplicates are collected here and removed after the loop, because a list
                // cannot be changed while it is being enumerated.
                List<Rewards.Reward> mergableRewards = new List<Rewards.Reward>();
                foreach (Rewards.Reward reward in Rewards.rewards) {
                    switch (reward.type) {
                        case Rewards.Type.Item: {
                            GUID itemGuid = new GUID(reward.value.ulValue);
                            if (Item.IsBooster(itemGuid)) {
                                // Merge booster quantities to show as one reward to user.
                                Rewards.Reward tempReward;
                                // The first reward for a booster GUID stays in the list and takes
                                // on the counts of later ones. For example, booster rewards of 1
                                // and 2 for the same GUID become one reward of 3, and the second
                                // entry is removed.
                                if (itemRewards.TryGetValue(itemGuid, out tempReward)) {
                                    tempReward.value.iValue += reward.value.iValue;
                                    mergableRewards.Add(reward);
                                } else {
                                    itemRewards[itemGuid] = reward;
                                }
                            }
                            break;
                        } // end of case.
                    }
                } // end of foreach.
                foreach(Rewards.Reward reward in mergableRewards) {
                    Rewards.rewards.Remove(reward);
                }

                // Sort the rewards, but not the level up reward - this is always at the end.
                int lvlUpIdx = Rewards.rewards.FindIndex((ii) => {
                    return ii.type == Rewards.Type.LevelUp;
                });
                // The list is split only when LevelUp lies strictly inside it; the parts before
                // and after it are sorted separately and joined around it. For example, Gold,
                // LevelUp, Cards, Essence gives index 1, so Gold is sorted alone, Cards and
                // Essence are sorted together, and LevelUp stays second. When LevelUp is first,
                // last or absent (index -1), the whole list is sorted and LevelUp moves to
                // wherever its type value places it.
                if (lvlUpIdx > 0 && lvlUpIdx < Rewards.rewards.Count - 1) {
                    // GetRange returns new lists, so assigning startOfList below replaces the
                    // queue's list instead of editing it.
                    List<Rewards.Reward> startOfList = Rewards.rewards.GetRange(0, lvlUpIdx);
                    Rewards.Reward lvlUp = Rewards.rewards[lvlUpIdx];
                    List<Rewards.Reward> endOfList = Rewards.rewards.GetRange(lvlUpIdx + 1, Rewards.rewards.Count - lvlUpIdx - 1);
                    if (XDebug.Verify(startOfList != null && endOfList != null)) {
                        startOfList.Sort(delegate(Rewards.Reward a, Rewards.Reward b) {
                            return rewardSortOrder(a).CompareTo(rewardSortOrder(b));
                        });
                        endOfList.Sort(delegate(Rewards.Reward a, Rewards.Reward b) {
                            return rewardSortOrder(a).CompareTo(rewardSortOrder(b));
                        });
                        Rewards.rewards = startOfList;
                        Rewards.rewards.Add(lvlUp);
                        Rewards.rewards.AddRange(endOfList);
                    }
                } else {
                    Rewards.rewards.Sort(delegate(Rewards.Reward a, Rewards.Reward b) {
                        return rewardSortOrder(a).CompareTo(rewardSortOrder(b));
                    });
                }
            }
            if(XDebug.Verify(Fireworks != null)) {
                Fireworks.gameObject.SetActive(showFireworks);
            }
            // Shows the first reward that can be displayed, or completes at once if none remain.
            showInternal();
        }
        
        /// <summary>
        /// Pops rewards from the front of the queue until one can be displayed. Each case that
        /// displays something sets up its visuals, records the reward in showingReward, arms
        /// EnableClickAfterDelay and returns, leaving the rest of the queue for the next call.
        /// Cases whose value is zero or whose data fails a check end with break, so that reward is
        /// dropped and the loop moves on. The next call comes from the modal end function once
        /// HideEffects has finished. When the queue is empty, the card objects are destroyed and
        /// OnRewardsComplete runs.
        /// </summary>
        private void showInternal()
        {
            if(Rewards != null) {
                while(!Rewards.Empty) {
                    Rewards.Reward r = Rewards.rewards[0];
                    // The reward is removed before it is shown; the level-up case puts it back at
                    // the front to show its next step.
                    Rewards.rewards.RemoveAt(0);

                    switch(r.type)
                    {
                        case Rewards.Type.Nothing: {
                            if(XDebug.Verify(NoRewardsText != null)) {
                                showRewardText(r, Localization.Get(NoRewardsText));
                                // Cleared so the message is shown only once.
                                NoRewardsText = null;
                                return;
                            }
                            break;
                        }

                        case Rewards.Type.GauntletLevel: {
                            // The value is a zero-based level index, checked against the level
                            // count. The name key uses the one-based number, so a value of 0 reads
                            // GauntletLevel_Name1.
                            if(XDebug.Verify(r.value.iValue < MTSingleton<WorldDatabase>.Instance.gauntletdb.GetNumLevels())) {
                                int level = r.value.iValue + 1;
                                string name = Localization.Get(string.Format("GauntletLevel_Name{0}", level));

                                showRewardText(r, Localization.GetFormatted("GainedGauntletLevel", name));
                                return;
                            }
                            break;
                        }

                        case Rewards.Type.Experience: {
                            // Experience of zero or less is dropped.
                            if(r.value.iValue > 0) {
                                if(showNumericReward(r, ref r.value.iValue, "GainedXP")) {
                                    return;
                                }
                            }
                            break;
                        }

                        case Rewards.Type.LevelUp: {
                            // The old level is packed into ulValue and the new level into iValue.
                            // The check requires 1 <= old < max level and old < new <= max level.
                            int oldLevel = (int)r.value.ulValue;
                            int newLevel = r.value.iValue;
                            if(XDebug.Verify(oldLevel >= 1 && oldLevel < WorldDatabase.Instance.MaxPlayerLevel && newLevel > oldLevel && !(newLevel > WorldDatabase.Instance.MaxPlayerLevel))) {
                                PlayerLevelData oldLevelData = MTSingleton<WorldDatabase>.Instance.GetPlayerLevelData(oldLevel);
                                PlayerLevelData newLevelData = MTSingleton<WorldDatabase>.Instance.GetPlayerLevelData(newLevel);
                                if(XDebug.Verify(oldLevelData != null && newLevelData != null)) {
                                    // Each pass shows one step and puts the reward back at the
                                    // front, so the next showInternal call pops it again and picks
                                    // the next step whose condition holds; steps whose value did
                                    // not grow are skipped. For example, going from level 2 to 3
                                    // with more hit points and nothing else changed shows Level,
                                    // Hp, PuzzleModeUnlocked and GauntletModeUnlocked. On the
                                    // fifth pass no branch matches, the state resets to None and
                                    // the reward is dropped.
                                    if(levelupState == LevelupState.None) {
                                        levelupState = LevelupState.Level;
                                        showRewardText(r, Localization.Get("GainedLevel"));
                                        Rewards.rewards.Insert(0, r);
                                        return;
                                    } else if(levelupState <= LevelupState.Level && newLevelData.HitPoints > oldLevelData.HitPoints) {
                                        levelupState = LevelupState.Hp;
                                        showRewardText(r, Localization.GetFormatted("GainedHP", newLevelData.HitPoints - oldLevelData.HitPoints));
                                        Rewards.rewards.Insert(0, r);
                                        return;
                                    } else if(levelupState <= LevelupState.Hp && newLevelData.MinDeck > oldLevelData.MinDeck) {
                                        levelupState = LevelupState.MinDeck;
                                        showRewardText(r, Localization.GetFormatted("MinDeckSizeIncreased", newLevelData.MinDeck));
                                        Rewards.rewards.Insert(0, r);
                                        return;
                                    } else if(levelupState <= LevelupState.MinDeck && newLevelData.ArtifactSlots > oldLevelData.ArtifactSlots) {
                                        levelupState = LevelupState.ArtifactSlots;
                                        showRewardText(r, Localization.GetFormatted("GainedArtifactSlot", newLevelData.ArtifactSlots, (newLevelData.ArtifactSlots - oldLevelData.ArtifactSlots)));
                                        Rewards.rewards.Insert(0, r);
                                        return;
                                    } else if(levelupState <= LevelupState.ArtifactSlots && newLevelData.RelicSlots > oldLevelData.RelicSlots) {
                                        levelupState = LevelupState.RelicSlots;
                                        showRewardText(r, Localization.GetFormatted("GainedRelicSlot", newLevelData.RelicSlots, (newLevelData.RelicSlots - oldLevelData.RelicSlots)));
                                        Rewards.rewards.Insert(0, r);
                                        return;
                                    } else if(levelupState < LevelupState.PuzzleModeUnlocked && newLevel == 3) {
                                        levelupState = LevelupState.PuzzleModeUnlocked;
                                        showRewardText(r, Localization.Get("PuzzleModeUnlocked"));
                                        Rewards.rewards.Insert(0, r);
                                        return;
                                    } else if(levelupState < LevelupState.GauntletModeUnlocked && newLevel == 3) {
                                        levelupState = LevelupState.GauntletModeUnlocked;
                                        showRewardText(r, Localization.Get("GauntletModeUnlocked"));
                                        Rewards.rewards.Insert(0, r);
                                        return;
                                    } else if(levelupState < LevelupState.TwoVsTwoModeUnlocked && newLevel == 4) {
                                        levelupState = LevelupState.TwoVsTwoModeUnlocked;
                                        showRewardText(r, Localization.Get("TwoVsTwoModeUnlocked"));
                                        Rewards.rewards.Insert(0, r);
                                        return;
                                    } else if(levelupState < LevelupState.RankedModeUnlocked && newLevel == 5) {
                                        levelupState = LevelupState.RankedModeUnlocked;
                                        showRewardText(r, Localization.Get("RankedModeUnlocked"));
                                        Rewards.rewards.Insert(0, r);
                                        return;
                                    } else if(levelupState < LevelupState.ArenaModeUnlocked && newLevel == 6) {
                                        levelupState = LevelupState.ArenaModeUnlocked;
                                        showRewardText(r, Localization.Get("ArenaModeUnlocked"));
                                        Rewards.rewards.Insert(0, r);
                                        return;
                                    }
                                }
                            }
                            // Reached when no step is left or a check failed. Resetting the state
                            // lets a later LevelUp reward start again from the first step.
                            levelupState = LevelupState.None;
                            break;
                        }

                        case Rewards.Type.Maat: {
                            // Maat of zero or less is dropped, because showNumericReward is given
                            // no minus format.
                            if(showNumericReward(r, ref r.value.iValue, "GainedMaat")) {
                                return;
                            }
                            break;
                        }
                        
                        case Rewards.Type.Emblem: {
                            if(r.value.iValue > 0) {
                                // HideEffects later checks the Enabled flag to know whether the
                                // emblem needs hiding.
                                EmblemAnimator.SetInteger(AnimatorParamEmblemCount, r.value.iValue);
                                EmblemAnimator.SetBool(AnimatorParamEnabled, true);

                                // When more rewards follow, auto-advance waits one second on top
                                // of RewardAutoDelay, which is 3 seconds with the default values.
                                EnableClickAfterDelay(1.0f + RewardAutoDelay);

                                showingReward = r;
                                r.value.iValue = 0;
                                return;
                            }
                            break;
                        }

                        case Rewards.Type.Gold: {
                            if (r.value.iValue > 0) {
                                // The effect is placed under GoldSpawnTarget and shows the amount.
                                // Auto-advance waits for its show animation plus RewardAutoDelay.
                                rewardGoldFx = Instantiate(GameDatabase.Instance.prefabs.RewardGoldFx, GoldSpawnTarget);
                                rewardGoldFx.Initialize(r.value.iValue);
                                showingReward = r;
                                EnableClickAfterDelay(rewardGoldFx.ShowAnimationLength + RewardAutoDelay);
                                return;
                            }
                            break;
                        }

                        case Rewards.Type.MaxTrickleGoldPerDayReached: {
                            // Shown regardless of the value it holds.
                            showRewardText(r, Localization.Get("MaxTrickleGoldPerDayReached"));
                            return;
                        }
                        
                        case Rewards.Type.DailyMissionsUnlocked: {
                            if (r.value.iValue > 0) {
                                showRewardText(r, Localization.Get("DailyMissionsUnlocked"));
                                return;
                            }
                            break;
                        }

                        case Rewards.Type.Essence: {
                            if (r.value.iValue > 0) {
                                rewardEssenceFx = Instantiate(GameDatabase.Instance.prefabs.RewardEssenceFx, GoldSpawnTarget);
                                rewardEssenceFx.Initialize(r.value.iValue);
                                showingReward = r;
                                EnableClickAfterDelay(rewardEssenceFx.ShowAnimationLength + RewardAutoDelay);
                                return;
                            }

                            break;
                        }

                        case Rewards.Type.Premium: {
                            if (showNumericReward(r, ref r.value.iValue, "RewardPremium")) {
                                return;
                            }
                            break;
                        }

                        case Rewards.Type.RP: {
                            // RP uses basis 10, so the value is shown as its quotient and
                            // remainder by 10. For example, 25 gives 2 and 5 with the plus text,
                            // -25 gives 2 and 5 with the minus text, and 0 uses the plus text.
                            if (showNumericReward(r, ref r.value.iValue, "RewardPlusRP", "RewardMinusRP", 10)) {
                                return;
                            }
                            break;
                        }

                        case Rewards.Type.RankUp: {
                            if(r.value.iValue > 0) {
                                // The rank comes from ulValue and the level from iValue; a level
                                // of zero drops the reward.
                                int newRank = (int)r.value.ulValue;
                                int newLevel = r.value.iValue;

                                if (XDebug.Verify(RankLevelControllerPrefab != null)) {
                                    if (XDebug.Verify(RewardTarget != null)) {
                                        // Only one rank widget exists at a time; HideEffects
                                        // clears the field before the next reward.
                                        if (XDebug.Verify(rankLevelController == null)) {
                                            rankLevelController = Instantiate(RankLevelControllerPrefab, RewardTarget);
                                            rankLevelController.Show(newRank, newLevel);
                                        }
                                    }
                                }

                                // No auto-advance, so the rank widget stays until it is clicked
                                // away.
                                EnableClickAfterDelay(0f);

                                showingReward = r;
                                r.value.iValue = 0;
                                return;
                            }
                            break;
                        }

                        case Rewards.Type.Cards: {
                            GUID cardGuid = new GUID(r.value.ulValue);
                            // The count and the new-card flag are taken from the low seven bits of
                            // iValue and jValue. A count of 1 hides the count label.
                            uint count = (uint)(r.value.iValue & 0x7f);
                            bool newCard = ((r.value.jValue & 0x7f) > 0);
                            CardData data = CardDatabase.Instance.GetCardData(cardGuid);
                            
                            if (XDebug.Verify(cardGuid != GUID.Invalid && data != null)) {
                                if (XDebug.Verify(this.CardCount != null)) {
                                    if (count == 1) {
                                        CardCount.gameObject.SetActive(false);
                                    } else {
                                        CardCount.gameObject.SetActive(true);
                                        this.CardCount.Text = Localization.GetFormatted("RewardCardCount", count);
                                    }
                                }

                                if (XDebug.Verify(AddedToDeck != null)) {
                                    AddedToDeck.gameObject.SetActive(newCard);
                                    AddedToDeck.Text = Localization.Get("Added to deck");
                                }

                                if (XDebug.Verify(this.CardTarget != null)) {
                                    // Any card left from an earlier card reward is destroyed
                                    // before the new one is built and matched to CardTarget's
                                    // position, rotation and scale.
                                    Util.GameObjectUtil.SafeDestroy(ref this.card);
                                    if (this.card == null) {
                                        this.card = Card.Instantiate(data);
                                        card.transform.position = this.CardTarget.position;
                                        card.transform.rotation = this.CardTarget.rotation;
                                        card.transform.SetParent(this.CardTarget);
                                        card.transform.localScale = new Vector3(card.transform.localScale.x * this.CardTarget.localScale.x,
                                            card.transform.localScale.y * this.CardTarget.localScale.y,
                                            card.transform.localScale.z * this.CardTarget.localScale.z);
                                    }

                                    uint max = uint.MaxValue;
                                    this.card.Init(IID.Invalid, data, BurnState.Available, 0, 0, max, max, false);
                                    card.SetDisplayOnly(null);
                                    card.SetPrestigeShowText(BaseCard.PrestigeShowTextOption.Show);
                                    card.ShowCard(0, false);
                                    card.ShowCard(1, true);
                                    if (CardVfx != null) {
                                        Util.MonoBehaviourUtil.SetGameObjectActive(CardVfx, true);
                                        CardVfx.SetBool("Sideways", false); //clear the sideways state if it got put there by a previous path power reward
                                    }
                                }

                                showingReward = r;
                                // No auto-advance; the card waits for a click.
                                EnableClickAfterDelay(0);
                                return;
                            }

                            break;
                        }

                        case Rewards.Type.DailyMissionGuidAdd: {
                            GUID dailyMissionGuid = new GUID(r.value.ulValue);

                            if (XDebug.Verify(ClientController.IsInstantiated && ClientController.Instance.DailyMissionCollection != null)) {
                                // Checks that the mission exists in the client collection. A
                                // missing mission only trips the verify here, but
                                // instanceDailyMission then returns null and the reward is
                                // dropped.
                                if (ClientController.Instance.DailyMissionCollection.Get(dailyMissionGuid) == null) {
                                    XDebug.Verify(false);
                                }
                            }

                            if (XDebug.Verify(instanceDailyMission(dailyMissionGuid) != null)) {
                                showingReward = r;
                                EnableClickAfterDelay(0f);
                                return;
                            }

                            break;
                        }

                        case Rewards.Type.DailyMissionProgress: {
                            // progress, delta and completed come from iValue, jValue and kValue. A
                            // mission missing from the database, or a missing progress widget,
                            // drops the reward with a break.
                            int progress = r.value.iValue;
                            int delta = r.value.jValue;
                            bool completed = (r.value.kValue != 0);
                            GUID dailyMissionGuid = new GUID(r.value.ulValue);

                            DailyMissionData data = MTSingleton<DailyMissionDatabase>.Instance.Get(dailyMissionGuid);
                            if (data == null) {
                                XDebug.LogWarning("Failed to find daily mission: {0}", dailyMissionGuid);
                                break;
                            }

                            if (!XDebug.Verify(DailyProgressController != null)) {
                                break;
                            }

                            // A new mission widget is made for each progress reward and added to
                            // DailyMissions, so HideEffects animates it out along with the others.
                            DailyMission missionInstance = instanceDailyMission(dailyMissionGuid);
                            if (XDebug.Verify(missionInstance != null)) {
                                this.DailyProgressController.Show(missionInstance, progress, delta, ((int)data.Threshold), completed);

                                showingReward = r;
                                EnableClickAfterDelay(0f);
                                return;
                            }
                            break;
                        } // end of case:

                        case Rewards.Type.Portrait: {
                            if(r.value.iValue > 0) {
                                GUID portrait = new GUID(r.value.ulValue);

                                // Set the portrait resource.
                                RewardsControllerPortrait rwPortrait = PortraitAnimator.gameObject.GetComponent<RewardsControllerPortrait>();
                                if(XDebug.Verify(rwPortrait != null)) {
                                    rwPortrait.SetPortrait(portrait);
                                }
                                // Turning Enabled on shows the portrait; HideEffects turns it off
                                // and waits PortraitHideAnimationLength.
                                PortraitAnimator.SetBool(AnimatorParamEnabled, true);

                                EnableClickAfterDelay(0f);

                                showingReward = r;
                                r.value.iValue = 0;
                                return;
                            }
                            break;
                        } // end of case.

                        case Rewards.Type.Cardback: {
                            if(r.value.iValue > 0) {
                                // Set the cardback resource.
                                RewardsControllerCardback rwCardback = CardbackAnimator.gameObject.GetComponent<RewardsControllerCardback>();
                                if(XDebug.Verify(rwCardback != null)) {
                                    GUID cardback = new GUID(r.value.ulValue);
                                    rwCardback.SetCardback(cardback);
                                }
                                // HideEffects turns this flag off and waits
                                // CardbackHideAnimationLength before moving on.
                                CardbackAnimator.SetBool(AnimatorParamEnabled, true);

                                EnableClickAfterDelay(0f);

                                showingReward = r;
                                r.value.iValue = 0;
                                return;
                            }

                            break;
                        }

                        case Rewards.Type.PlayerModifier: {
                            if(r.value.iValue > 0) {
                                GUID modifier = new GUID(r.value.ulValue);
                                // Only a ulValue above 1 is shown as a path power card. Other
                                // values, and a zero iValue, fall through and drop the reward.
                                if (r.value.ulValue > 1) {  //path power animation
                                    CardData data = CardDatabase.Instance.GetCardData(modifier);

                                    if (XDebug.Verify(modifier != GUID.Invalid && data != null)) {
                                        if (XDebug.Verify(this.CardTarget != null)) {
                                            // The path card is created once and reused by later
                                            // path power rewards; only Init and the display calls
                                            // run each time.
                                            if (pathcard == null) {
                                                pathcard = PathCard.Instantiate();
                                                pathcard.transform.position = this.CardTarget.position;
                                                pathcard.transform.rotation = this.CardTarget.rotation;
                                                pathcard.transform.SetParent(this.CardTarget);
                                                pathcard.transform.localScale = new Vector3(pathcard.transform.localScale.x * this.CardTarget.localScale.x,
                                                    pathcard.transform.localScale.y * this.CardTarget.localScale.y,
                                                    pathcard.transform.localScale.z * this.CardTarget.localScale.z);
                                            }
                                            pathcard.Init(IID.Invalid, data, 0, 0);
                                            pathcard.Setup(null);
                                            pathcard.SetDisplayOnly(null);
                                            pathcard.SetPrestigeShowText(BaseCard.PrestigeShowTextOption.Show);
                                            pathcard.ShowCard(0, false);
                                            pathcard.ShowCard(1, true);
                                            if (PathPowerVfx != null) {
                                                Util.MonoBehaviourUtil.SetGameObjectActive(PathPowerVfx, true);
                                                PathPowerVfx.SetBool("Sideways", true);
                                            }
                                        }

                                        EnableClickAfterDelay(0);

                                        showingReward = r;
                                        r.value.iValue = 0;
                                        return;
                                    }
                                }
                            }
                            break;
                        }

                        case Rewards.Type.Item: {
                            GUID itemGuid = new GUID(r.value.ulValue);
                            int count = r.value.iValue;

                            // Only boosters with a positive count are shown; other items are
                            // dropped here.
                            if(Item.IsBooster(itemGuid) && count > 0) {
                                cardPack = Instantiate(GameDatabase.Instance.prefabs.CardPack, CardPackTarget, false);
                                cardPack.Initialize(new GUID(r.value.ulValue));
                                // The pack and all its children are moved to this controller's
                                // layer.
                                CcgUtil.SetLayerRecursively(cardPack.gameObject, gameObject.layer);
                                cardPack.AnimateShow();
                                // Uses the count form of the key, with the pack count already
                                // merged in Show.
                                CardPackText.Text = Localization.GetFormattedCount("RewardPackCore", r.value.iValue);
                                if(CardPackTextLerpToggle != null) {
                                    CardPackTextLerpToggle.IsOn = true;
                                }

                                EnableClickAfterDelay(0f);

                                showingReward = r;
                                r.value.iValue = 0;
                                return;
                            }
                            break;
                        } // end of case.
                    }
                }
            }

            // Reached only once the queue is empty. The card objects are destroyed here because
            // HideEffects only calls ShowCard on them and leaves them in place.
            Util.GameObjectUtil.SafeDestroy(ref this.card);
            Util.GameObjectUtil.SafeDestroy(ref this.pathcard);

            // Nothing left to show, complete
            if (OnRewardsComplete != null) {
                OnRewardsComplete();
            }
        } // end of showInternal().

        /// <summary>
        /// Starts hiding everything the current step put on screen and runs callback once every
        /// hide has finished. Each visible effect sets its own flag or count, and each finish
        /// handler clears it and calls tryCallCallbackIfAllHidden, which runs callback only when
        /// all are clear. The last call at the end covers a step with nothing to hide, in which
        /// case callback runs at once. showInternal is passed here to move to the next reward, and
        /// Hide passes an action that destroys the controller.
        /// </summary>
        private void HideEffects(Action callback)
        {
            bool isEmblemHiding = false;
            bool isPortraitHiding = false;
            bool isCardbackHiding = false;
            bool isCardPackHiding = false;
            bool isCardPackTextHiding = false;
            bool isRewardGoldFxHiding = false;
            bool isRewardEssenceFxHiding = false;
            int isDailyMissionsHiding = 0;
            bool isCardHiding = false;
            bool isPathCardHiding = false;
            bool isRankLevelHiding = false;
            bool isMiscProgressHiding = false;

            // The flags are locals captured by the lambdas, so every handler sees and changes the
            // same values.
            Action tryCallCallbackIfAllHidden = () =>
            {
                if (!isEmblemHiding && !isPortraitHiding && !isCardbackHiding && !isCardPackHiding 
                    && !isCardPackTextHiding && isDailyMissionsHiding == 0 && !isCardHiding && !isPathCardHiding 
                    && !isRankLevelHiding && !isRewardGoldFxHiding && !isRewardEssenceFxHiding 
                    && !isMiscProgressHiding && callback != null) {
                    callback();
                }
            };

            // The animator's Enabled flag shows whether the emblem was displayed in this step. The
            // wait uses the configured hide length, not the animator's state.
            if(EmblemAnimator.GetBool(AnimatorParamEnabled))
            {
                isEmblemHiding = true;
                Util.MonoBehaviourUtil.DoAfterDelay(this, EmblemHideAnimationLength, () =>
                {
                    isEmblemHiding = false;
                    tryCallCallbackIfAllHidden();
                });

                EmblemAnimator.SetBool(AnimatorParamEnabled, false);
            }

            if(PortraitAnimator.GetBool(AnimatorParamEnabled))
            {
                isPortraitHiding = true;
                Util.MonoBehaviourUtil.DoAfterDelay(this, PortraitHideAnimationLength, () =>
                {
                    isPortraitHiding = false;
                    tryCallCallbackIfAllHidden();
                });

                PortraitAnimator.SetBool(AnimatorParamEnabled, false);
            }

            if(CardbackAnimator.GetBool(AnimatorParamEnabled))
            {
                isCardbackHiding = true;
                Util.MonoBehaviourUtil.DoAfterDelay(this, CardbackHideAnimationLength, () =>
                {
                    isCardbackHiding = false;
                    tryCallCallbackIfAllHidden();
                });

                CardbackAnimator.SetBool(AnimatorParamEnabled, false);
            }

            if(RewardPanel != null) {
                RewardPanel.IsOn = false;
            }
            
            if (CardVfx != null) {
                Util.MonoBehaviourUtil.SetGameObjectActive(CardVfx, false);
            }

            if (PathPowerVfx != null) {
                Util.MonoBehaviourUtil.SetGameObjectActive(PathPowerVfx, false);
            }

            SafeSetActive(CardCount, false);
            SafeSetActive(AddedToDeck, false);

            // The gold counter stays muted until the hide animation ends. The count goes up by one
            // here and down again in the delayed action, while the switch at the end removes this
            // reward's own count. For example, with one pending gold reward the count goes from 1
            // to 2 here, to 1 at the switch, and to 0 when the delay ends, which turns the counter
            // animation back on.
            if (rewardGoldFx != null) {
                isRewardGoldFxHiding = true;
                rewardGoldFx.Hide();
                if (showingReward != null
                    && showingReward.type == Rewards.Type.Gold
                    && TopBar.IsInstantiated) {
                    ++pendingRewardsGold;
                    Util.MonoBehaviourUtil.DoAfterDelay(this, rewardGoldFx.HideAnimationLength, () => {
                        if (--pendingRewardsGold == 0) {
                            TopBar.Instance.GoldCounter.ReenableAnimation(ref goldCounterToken);
                        }
                    });
                }

                Util.MonoBehaviourUtil.DoAfterDelay(this, rewardGoldFx.HideAnimationLength, () => {
                    isRewardGoldFxHiding = false;
                    tryCallCallbackIfAllHidden();
                });

                // The field is cleared at once; the delayed actions do not refer to it.
                rewardGoldFx = null;
            }

            if (rewardEssenceFx != null) {
                isRewardEssenceFxHiding = true;
                rewardEssenceFx.Hide();
                if (showingReward != null
                    && showingReward.type == Rewards.Type.Essence
                    && TopBar.IsInstantiated) {
                    ++pendingRewardsEssence;
                    Util.MonoBehaviourUtil.DoAfterDelay(this, rewardEssenceFx.HideAnimationLength, () => {
                        if (--pendingRewardsEssence == 0) {
                            TopBar.Instance.EssenceCounter.ReenableAnimation(ref essenceCounterToken);
                        }
                    });
                }

                Util.MonoBehaviourUtil.DoAfterDelay(this, rewardEssenceFx.HideAnimationLength, () => {
                    isRewardEssenceFxHiding = false;
                    tryCallCallbackIfAllHidden();
                });

                rewardEssenceFx = null;
            }

            // The card is not destroyed here. The wait uses its LerpToggle transition time after
            // the ShowCard(0, true) call.
            if (card != null) {
                if (XDebug.Verify(card.gameObject != null)) {
                    isCardHiding = true;
                    Util.MonoBehaviourUtil.DoAfterDelay(this, card.LerpToggle.TransitionSec, () =>
                    {
                        isCardHiding = false;
                        tryCallCallbackIfAllHidden();
                    });
                    card.ShowCard((0), true);
                }
            }

            if (pathcard != null) {
                if (XDebug.Verify(pathcard.gameObject != null)) {
                    isPathCardHiding = true;
                    Util.MonoBehaviourUtil.DoAfterDelay(this, pathcard.LerpToggle.TransitionSec, () =>
                    {
                        isPathCardHiding = false;
                        tryCallCallbackIfAllHidden();
                    });
                    pathcard.ShowCard((0), true);
                }
            }

            // Hide is called and the field is cleared right away, while the finish check waits
            // HideDelay seconds.
            if (rankLevelController != null) {
                isRankLevelHiding = true;
                Util.MonoBehaviourUtil.DoAfterDelay(this, rankLevelController.HideDelay, () =>
                {
                    isRankLevelHiding = false;
                    tryCallCallbackIfAllHidden();
                });
                rankLevelController.Hide();
                rankLevelController = null;
            }

            if (DailyMissions != null) {
                if (DailyMissionAnimateOutOverride != null) {
                    DailyMissionAnimateOutOverride(DailyMissions);
                } else {
                    // Each mission raises the hiding count before it animates out. Its handler
                    // removes itself from AnimatedOut before lowering the count, so one event ends
                    // the wait for exactly one mission.
                    Action<DailyMission> removeDailyMission = (dailyMission) =>
                    {
                        ++isDailyMissionsHiding;
                        EventHandler onAnimatedOut = null;
                        onAnimatedOut = (sender, args) =>
                        {
                            dailyMission.AnimatedOut -= onAnimatedOut;
                            --isDailyMissionsHiding;
                            tryCallCallbackIfAllHidden();
                        };

                        dailyMission.AnimatedOut += onAnimatedOut;
                        dailyMission.AnimateOut();
                    };

                    foreach(DailyMission dailyMission in DailyMissions) {
                        removeDailyMission(dailyMission);
                    }
                }

                // Cleared in both branches, so the next step starts with no missions.
                DailyMissions = null;
            }

            if (cardPack != null) {
                isCardPackHiding = true;
                EventHandler onCardPackHidden = null;
                // A local copy is captured because the field is set to null right after
                // AnimateHide; the handler then destroys the right pack.
                CardPack cardPackLocal = cardPack;
                onCardPackHidden = (sender, args) =>
                {
                    cardPackLocal.AnimatedHidden -= onCardPackHidden;
                    Destroy(cardPackLocal.gameObject);
                    isCardPackHiding = false;
                    tryCallCallbackIfAllHidden();
                };

                cardPack.AnimatedHidden += onCardPackHidden;
                cardPack.AnimateHide();
                cardPack = null;
            }

            // Waits only when the text is on. The handler ignores completions that report IsOn
            // true and unsubscribes after the off transition.
            if (CardPackTextLerpToggle != null && CardPackTextLerpToggle.IsOn) {
                isCardPackTextHiding = true;
                EventHandler<LerpCompleteArgs> onCardPackTextLerpComplete = null;
                onCardPackTextLerpComplete = (sender, args) =>
                {
                    if (!args.IsOn) {
                        CardPackTextLerpToggle.OnLerpComplete -= onCardPackTextLerpComplete;
                        isCardPackTextHiding = false;
                        tryCallCallbackIfAllHidden();
                    }
                };

                CardPackTextLerpToggle.SetIsOnWithComplete(false, onCardPackTextLerpComplete);
            }

            // Same pattern as the rank widget: hide now, clear the field, and finish after
            // HideDelay.
            if (miscProgressController != null) {
                isMiscProgressHiding = true;
                Util.MonoBehaviourUtil.DoAfterDelay(this, miscProgressController.HideDelay, () =>
                {
                    isMiscProgressHiding = false;
                    tryCallCallbackIfAllHidden();
                });
                miscProgressController.Hide();
                miscProgressController = null;
            }

            // Removes the shown reward from its pending count; when the count hits zero the top
            // bar counter animation is turned back on. As in Initialize, only booster items count
            // for the booster counter.
            if (showingReward != null && TopBar.IsInstantiated) {
                switch (showingReward.type) {
                    case Rewards.Type.Gold: {
                        if (--pendingRewardsGold == 0) {
                            TopBar.Instance.GoldCounter.ReenableAnimation(ref goldCounterToken);
                        }
                        break;
                    }

                    case Rewards.Type.Essence: {
                        if (--pendingRewardsEssence == 0) {
                            TopBar.Instance.EssenceCounter.ReenableAnimation(ref essenceCounterToken);
                        }
                        break;
                    }

                    case Rewards.Type.Premium: {
                        if (--pendingRewardsPremium == 0) {
                            TopBar.Instance.PremiumCounter.ReenableAnimation(ref premiumCounterToken);
                        }
                        break;
                    }

                    case Rewards.Type.Item: {
                        GUID guid = new GUID(showingReward.value.ulValue);
                        if (Item.IsBooster(guid)) {
                            if (--pendingRewardsBoosters == 0) {
                                TopBar.Instance.BoosterCounter.ReenableAnimation(ref boosterCounterToken);
                            }
                        }
                        break;
                    }
                }
            }

            // Cleared before the final check, so the next step starts without a current reward.
            showingReward = null;
            tryCallCallbackIfAllHidden();
        }

        /// <summary>
        /// Event handler that removes itself from AnimatedOut and destroys the mission's object.
        /// The sender must be a DailyMission.
        /// </summary>
        private void DailyMissionAnimatedOut(object untypedDailyMission, EventArgs unused)
        {
            DailyMission dailyMission = untypedDailyMission as DailyMission;
            if (XDebug.Verify(dailyMission != null)) {
                dailyMission.AnimatedOut -= DailyMissionAnimatedOut;
                Destroy(dailyMission.gameObject);
            }
        }

        /// <summary>
        /// Hides all current effects and destroys this controller once every hide has finished;
        /// OnDisable then turns the top bar counters back on.
        /// </summary>
        public void Hide()
        {
            HideEffects(() =>
            {
                Destroy(this.gameObject);
            });
        }
        
        /// <summary>
        /// Skips null references, so optional labels can be left unset.
        /// </summary>
        private static void SafeSetActive<T>(T monoBehaviour, bool active) where T : MonoBehaviour
        {
            if (monoBehaviour != null) {
                monoBehaviour.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Builds the text for a numeric reward from the value divided by basis and its remainder,
        /// then shows it. Without a minus format, zero and negative values return false so the
        /// caller drops the reward. With one, negative values use the minus format with the
        /// absolute value, and zero uses the normal format. A basis below 1 fails the verify and is
        /// reset to 1, which avoids a division by zero.
        /// </summary>
        private bool showNumericReward(Rewards.Reward reward, ref int value, string formatString, string minusFormatString = null, int basis = 1) {
            if (value <= 0 && minusFormatString == null) {
                return false; // discard damned 0 values
            }

            if (!XDebug.Verify(basis > 0)) {
                basis = 1;
            }

            string text;
            if (minusFormatString == null || value >= 0) {
                text = Localization.GetFormatted(formatString, value / basis, value % basis);
            } else {
                int absValue = Util.XMath.Abs(value);
                text = Localization.GetFormatted(minusFormatString, absValue / basis, absValue % basis);
            }

            showRewardText(reward, text);
            return true;
        }

        /// <summary>
        /// Turns the reward panel on before setting the text.
        /// </summary>
        private void setRewardText(string text) {
            if(XDebug.Verify(RewardText != null)) {
                if(XDebug.Verify(RewardPanel != null)) {
                    RewardPanel.IsOn = true;
                }
                RewardText.Text = text;
            }
        }

        /// <summary>
        /// Shared by every text reward: it plays the rewards sound if one is set, shows the text,
        /// records the reward and allows auto-advance after RewardAutoDelay.
        /// </summary>
        private void showRewardText(Rewards.Reward reward, string text) {
			AudioData.Instance.RewardsText?.Play2D();

			setRewardText(text);
            showingReward = reward;
            EnableClickAfterDelay(RewardAutoDelay);
        }

        /// <summary>
        /// Builds a mission widget from the client's account data for the GUID. It is placed under
        /// the progress controller's container, or under this object when that container is
        /// missing. The widget is added to DailyMissions, set up for display only with reroll,
        /// claim and timer off, and animated in. Returns null when the collection or the account is
        /// missing.
        /// </summary>
        private DailyMission instanceDailyMission(GUID dailyMissionGuid) {
            CDailyMissionCollection collection = ClientController.Instance.DailyMissionCollection;
            if (!XDebug.Verify(collection != null)) {
                return null;
            }

            CDailyMission account = collection.Get(dailyMissionGuid);
            if (!XDebug.Verify(account != null)) {
                return null;
            }

            Transform missionContainer;
            if (XDebug.Verify(DailyProgressController != null && DailyProgressController.DailyMissionContainer != null)) {
                missionContainer = DailyProgressController.DailyMissionContainer;
            } else {
                missionContainer = transform;
            }

            DailyMission dailyMission = Instantiate(GameDatabase.Instance.prefabs.DailyMission, missionContainer);
            if (XDebug.Verify(dailyMission != null)) {
                if (DailyMissions == null) {
                    DailyMissions = new List<DailyMission>();
                }

                DailyMissions.Add(dailyMission);
                dailyMission.Initialize(account);
                dailyMission.SetGlowBorder(true);
                dailyMission.RerollButtonAvailable = false;
                dailyMission.IsClaimEnabled = false;
                dailyMission.EnableTimer(false);
                dailyMission.AnimateIn();
            }
            return dailyMission;
        }

        /// <summary>
        /// Restarts the click timer for the current reward. With rewards left in the queue or a
        /// level-up in progress, clicking is allowed after RewardDelay and the reward clears itself
        /// autoadvance seconds later. The last reward waits Delay and then stays until it is
        /// clicked. The level-up check is needed because that reward is put back into the queue
        /// only after this call. With the default values, a text reward in the middle of the queue
        /// can be clicked after 0.2 seconds and clears at 2.2.
        /// </summary>
        private void EnableClickAfterDelay(float autoadvance) {
            // Stopping the coroutines first keeps only one timer running for the current reward.
            StopAllCoroutines();
            if((Rewards != null && !Rewards.Empty) || levelupState != LevelupState.None) {
                StartCoroutine(enableClickAfterDelay(RewardDelay, autoadvance));
            } else {
                StartCoroutine(enableClickAfterDelay(Delay));
            }
        }

        /// <summary>
        /// Sets the DisplayReward modal state at once. After the delay it registers the end
        /// function that hides the current effects and then shows the next reward, and it allows a
        /// click to clear the state. A positive autoClickDelay clears the state after that many
        /// more seconds.
        /// </summary>
        private IEnumerator enableClickAfterDelay(float delay, float autoClickDelay = 0) {
            ModalStates.Instance.Set(ModalState.DisplayReward);

            yield return new WaitForSeconds(delay);

            ModalStates.Instance.SetEndFunction(ModalState.DisplayReward, () => {
                // Stops this timer before hiding, so a pending auto clear cannot fire during the
                // hide.
                StopAllCoroutines();
                HideEffects( showInternal );
            });

            // Clicks clear the state only after this has run at the end of the wait.
            ModalStates.Instance.EnableClickToClear(ModalState.DisplayReward);

            // Zero is passed for the last reward and for widget rewards, so those stay until they
            // are clicked.
            if (autoClickDelay > 0) {
                yield return new WaitForSeconds(autoClickDelay);
                ModalStates.Instance.Clear(ModalState.DisplayReward);
            }
        }
        
        /// <summary>
        /// Forwards clicks on the reward display to the full screen overlay whenever the overlay
        /// accepts clicks.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (XDebug.Verify(FullScreenOverlay.IsInstantiated)) {
                if (FullScreenOverlay.Instance.IsClickEnabled) {
                    FullScreenOverlay.Instance.OnPointerClick(eventData);
                }
            }
        }
    } // end of class: RewardsController
}
