/*
 * Drives one achievement row. Initialize stores a spec and its player state, and UpdateDisplay
 * renders the title, the stars and the next unclaimed level's reward and progress, or a completed
 * look once every level is claimed. ClaimReward may first pass through a coin limit warning, then
 * freezes the matching top bar currency counter and sends the claim request. OnClaimed plays an
 * effect, releases the counter through the shared counterToken and redraws. Throughout,
 * RewardClaimed is used as the index of the next level to claim.
 */
using System;
using BrisaTec;
using BrisaTec.Util;
using EventId = BrisaTec.Ccg.Events.EventId;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class AchievementSlug : MonoBehaviour
    {
        public Text Title;
        public Text Instructions;
        public Image RewardIcon;
        public Text RewardAmount;
        public Image[] Stars;
        public ProgressBar ProgressBar;
        public GameObject ProgressCanvasGroup;
        public ProxyButton ClaimButton;
        public GameObject RewardsAndStatusCanvasGroup;
        public GameObject CompleteCanvasGroup;
        public Image Background;
        public Color BackgroundColor;
        public Sprite BackgroundInProgress;
        public Sprite BackgroundComplete;
        public Sprite StarFilled;
        public Sprite StarEmpty;

        public AchievementSpec AchievementSpec { get; private set; }
        public SAchievementState AchievementState { get; private set; }

        /// <summary>
        /// These fall back to invalid, zero and false while no state is set, so they can be read
        /// before Initialize.
        /// </summary>
        public GUID Guid { get { return AchievementState == null ? GUID.Invalid : AchievementState.Guid; } }
        public long CurrentValue { get { return AchievementState == null ? 0 : AchievementState.Progress; } }
        public bool IsComplete { get { return AchievementState == null ? false : AchievementState.IsComplete; } }

        /// <summary>
        /// Token returned by the top bar counter's DisableAnimation. Passing it to
        /// ReenableAnimation releases the freeze only if no later disable has superseded it, and a
        /// successful release zeroes it.
        /// </summary>
        int counterToken;

        public void Initialize(AchievementSpec achievementSpec, SAchievementState achievementState)
        {
            AchievementSpec = achievementSpec;
            AchievementState = achievementState;

            // Both fields are stored either way, but the display is only refreshed when spec and
            // state are both present.
            if (XDebug.Verify(AchievementSpec != null, new ParamGuard()) &&
                XDebug.Verify(AchievementState != null, new ParamGuard()))
            {
                UpdateDisplay();
            }
        }

        public void OnDisable()
        {
            // Releases the counter freeze if this row is disabled in the middle of a claim, so the
            // top bar is not left holding this row's token.
            var counter = GetTopBarRewardCounter();
            if (counter != null)
            {
                counter.ReenableAnimation(ref counterToken);
            }
        }

        public void UpdateDisplay()
        {
            if (XDebug.Verify(AchievementState != null, new ParamGuard()) &&
                XDebug.Verify(AchievementSpec != null, new ParamGuard()))
            {
                Title.text = Localization.Get(AchievementSpec.Name);
                // The threshold shown belongs to the next unclaimed level, clamped to the last
                // level once all are claimed: with 3 levels and RewardClaimed 3, index Min(3, 2) =
                // 2 is used.
                Instructions.text = Localization.GetFormatted(AchievementSpec.Instructions, AchievementSpec.Levels[System.Math.Min(AchievementState.RewardClaimed, AchievementSpec.Levels.Length - 1)].Threshold);

                if (Stars != null)
                {
                    for (int i = 0; i < Stars.Length; ++i)
                    {
                        // Stars count completed levels, not claimed ones: with LevelCompleted 2,
                        // stars 0 and 1 are filled and the rest are empty.
                        if (i < AchievementState.LevelCompleted)
                        {
                            Stars[i].sprite = StarFilled;
                        }
                        else
                        {
                            Stars[i].sprite = StarEmpty;
                        }
                    }
                }
                
                // A RewardClaimed below the level count means a level is still waiting to be
                // claimed, and it indexes that level's spec; otherwise the row shows the completed
                // layout.
                if (AchievementState.RewardClaimed < AchievementSpec.Levels.Length)
                {
                    var levelSpec = AchievementSpec.Levels[AchievementState.RewardClaimed];
                    RewardIcon.sprite = GetCurrencyIcon(levelSpec.RewardCurrency);
                    RewardAmount.text = levelSpec.RewardAmount.ToString();
                    ProgressBar.CurrentValue = AchievementState.Progress;
                    ProgressBar.MaximumValue = levelSpec.Threshold;

                    RewardsAndStatusCanvasGroup.SetActive(true);
                    CompleteCanvasGroup.SetActive(false);

					// The claim button appears only when no GameController scene singleton exists
					// and progress has reached the threshold, e.g. progress 50 against threshold
					// 50; otherwise the progress bar is shown instead.
					if (SceneSingleton<GameController>.Instance == null && ProgressBar.CurrentValue >= ProgressBar.MaximumValue)
                    {
                        ProgressCanvasGroup.SetActive(false);
                        ClaimButton.gameObject.SetActive(true);
                    }
                    else
                    {
                        ProgressCanvasGroup.SetActive(true);
                        ClaimButton.gameObject.SetActive(false);
                    }

                    Background.sprite = BackgroundInProgress;
                    Background.color = BackgroundColor;
                }
                else
                {
                    RewardsAndStatusCanvasGroup.SetActive(false);
                    CompleteCanvasGroup.SetActive(true);

                    Background.sprite = BackgroundComplete;
                    Background.color = Color.white;
                }
            }
        }

        public void ClaimReward()
        {
            if (XDebug.Verify(ClaimButton != null, new ParamGuard()))
            {
                // The button stays non-interactable until the warning is declined or the server
                // responds, so a second tap cannot send another claim in the meantime.
                ClaimButton.Instance.interactable = false;
            }
            
            // freeze reward counter animation during msg request
            int amountRewared = 0;
            if (AchievementState.RewardClaimed < AchievementSpec.Levels.Length)
            {
                var levelSpec = AchievementSpec.Levels[AchievementState.RewardClaimed];
                // Only gold rewards count toward the coin limit check; any other currency passes
                // 0.
                if (levelSpec.RewardCurrency == Currency.Gold)
                {
                    amountRewared = levelSpec.RewardAmount;
                }
            }

            CoinLimitWarning.ShowIfNeeded(amountRewared, SceneSingleton<MainMenu2>.Instance?.LoadInPanelParent, continueAnyway =>
            {
                if (continueAnyway)
                {
                    // The reward currency's counter is frozen before the request, so a changed
                    // target does not start animating until the claim effect finishes. The token
                    // is kept so the freeze can be released later.
                    var counter = GetTopBarRewardCounter();
                    if (counter != null)
                    {
                        counterToken = counter.DisableAnimation();
                    }

                    // request rewards
                    GlobalSingleton<ClientController>.Instance.ClaimAchievementReward(AchievementState.Guid, this, OnClaimed);
                }
                else if (ClaimButton != null)
                {
                    ClaimButton.Instance.interactable = true;
                }
            });
        }

        void OnClaimed(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
        {
            // The button is restored first, for every kind of response.
            if (XDebug.Verify(ClaimButton != null, new ParamGuard()))
            {
                ClaimButton.Instance.interactable = true;
            }

            if (untypedResponse is SuccessMessage)
            {
                // A zero contact time means the counter release below runs after a zero delay, and
                // the effect gets the same contact time.
                float contactTime = 0;

                var fxRootPrefab = GlobalSingleton<GameDatabase>.Instance.prefabs.AchievementClaimFx;
                if (fxRootPrefab != null)
                {
                    var fxRoot = FxRoot.CreateFromPrefab(fxRootPrefab);
                    if (fxRoot != null)
                    {
                        // start at reward icon
                        var fxParams = new FxParams();
                        fxParams.Source = new FxEntity(RewardIcon.gameObject);

                        fxRoot.Initialize(fxParams);
                        fxRoot.ContactTime = contactTime;
                        fxRoot.StartFx();
                    }
                    else
                    {
                        XDebug.LogWarning("failed to create fx from GameDatabase.AchievementClaimFx");
                    }
                }
                else
                {
                    XDebug.LogWarning("GameDatabase.AchievementClaimFx is null");
                }

                // The counter is looked up now, using the current RewardClaimed, and released
                // after the contact time through OnClaimFx.
                var counter = GetTopBarRewardCounter();
                this.DoAfterDelay(contactTime, () => OnClaimFx(counter));
                
                UpdateDisplay();
            }
            else if (!(untypedResponse is ErrorMessage))
            {
                // A response that is neither a success nor an ErrorMessage releases the counter
                // freeze and is logged; an ErrorMessage only gets the button restored above.
                var counter = GetTopBarRewardCounter();
                if (counter != null)
                {
                    counter.ReenableAnimation(ref counterToken);
                }

                XDebug.LogWarning("Unhandled achievement claim response: {0}", untypedResponse);
            }
        }
        
        void OnClaimFx(AnimatedNumberCounter counter)
        {
            if (counter != null)
            {
                counter.ReenableAnimation(ref counterToken);
            }
        }

        AnimatedNumberCounter GetTopBarRewardCounter()
        {
            // Returns null when no TopBar exists or RewardClaimed is past the last level, so
            // callers must check for null. An unhandled currency is logged and also yields null.
            if (!SceneSingleton<TopBar>.IsInstantiated)
            {
                return null;
            }

            AnimatedNumberCounter counter = null;
            
            if (AchievementSpec.Levels.IsValidIdx(AchievementState.RewardClaimed))
            {
                var levelSpec = AchievementSpec.Levels[AchievementState.RewardClaimed];

                switch (levelSpec.RewardCurrency)
                {
                    case Currency.Gold:    counter = TopBar.Instance.GoldCounter;    break;
                    case Currency.Mythril: counter = TopBar.Instance.PremiumCounter; break;
                    case Currency.Essence: counter = TopBar.Instance.EssenceCounter; break;
                    default: XDebug.LogWarning("Unhandled reward currency: {0}", levelSpec.RewardCurrency); break;
                }
            }

            return counter;
        }
        
        public static Sprite GetCurrencyIcon(Currency currency)
        {
            // Currencies without a dedicated icon get the placeholder icon from the game database.
            switch (currency)
            {
                case Currency.Gold   : return GlobalSingleton<GameDatabase>.Instance.uiData.GoldCurrencyIcon;
                case Currency.Mythril: return GlobalSingleton<GameDatabase>.Instance.uiData.MythrilCurrencyIcon;
                case Currency.Essence: return GlobalSingleton<GameDatabase>.Instance.uiData.EssenceCurrencyIcon;
                default              : return GlobalSingleton<GameDatabase>.Instance.uiData.PlaceholderCurrencyIcon;
            }
        }
    }
}
