#define NEW_REWARDS_ANIMATION
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class DailyMission : MonoBehaviour
	{
		/// <summary>
		/// The border around the mission art that appears when the mission is not complete.
		/// </summary>
		public GameObject NormalBorder;
		/// <summary>
		/// The border around the mission art that appears when the mission is complete.
		/// </summary>
		public GameObject GlowBorder;
		/// <summary>
		/// The entire 'Details' box, which includes the mission's title, text label (e.g. 'Win 5 times'), and progress bar.
		/// </summary>
		public CanvasGroup Details;
		/// <summary>
		/// The area to display the time until the mission is available, when the mission has been claimed.
		/// </summary>
		public CanvasGroup AvailableIn;
		private static readonly int AnimatorParamShow = Animator.StringToHash("Show");
		private static readonly int AnimatorParamIn = Animator.StringToHash("In");
		private static readonly int AnimatorParamOut = Animator.StringToHash("Out");
		private static readonly int AnimatorParamDestroy = Animator.StringToHash("Destroy");
		private static readonly int AnimatorParamProgressBar = Animator.StringToHash("ProgressBar");
		private static readonly int AnimatorParamComplete = Animator.StringToHash("Complete");
		private static readonly int AnimatorParamUpdate = Animator.StringToHash("Update");

		public Text Title;
		public Text Instructions;
		public ProgressBar Progress;
		public Text Reward;
		public Text AvailableInCountdown;
		public Text Timer;
		public Button RerollButton;
		public ProxyButton ClaimButton;
		public Animator Animator;
		public Image GoldIcon;
		public Color DefaultTitleColor;
		public Color EliteTitleColor;
		public Color TimerColor;
		public Color ExpiredTimerColor;
		private bool _IsClaiming;
		/// <summary>
		/// For consumers of the DailyMission script to customize whether claiming is enabled/disabled
		/// </summary>
		
		public bool IsClaimEnabled
		{
			get { return _IsClaimEnabled; }
			set
			{
				_IsClaimEnabled = value;
				UpdateIsClaimEnabled();
			}
		}

		private bool _IsClaimEnabled = true;

		/// <summary>
		/// For external scripts to set/query if a claim is currently in progress
		/// </summary>

		public bool IsClaiming
		{
			get { return _IsClaiming; }
			set
			{
				_IsClaiming = value;
				UpdateIsClaimEnabled();
			}
		}

		public EventHandler ClaimClicked;
		public EventHandler RerollClicked;
		public EventHandler AnimatedOut;

		private CDailyMission state;
		private Coroutine UpdateAvailableInCoroutine;
		private Coroutine updateTimerCoroutine;
		private uint lastChecksum = 0;
		private bool timerEnabled;

		public GUID Guid { get { return state != null ? state.Guid : GUID.Invalid; } }

		public DailyMissionData Data
		{
			get
			{
				if (state == null || state.Guid == GUID.Invalid)
					return null;
				return MTSingleton<DailyMissionDatabase>.Instance.Get(state.Guid);
			}
		}
		public long CurrentValue { get { return state != null ? state.CurrentValue : 0; } }
		public DateTime Expiration { get { return state != null ? state.Expiration : default(DateTime); } }

		public bool IsValid
		{
			get { return Guid != GUID.Invalid; }
		}

		public bool IsComplete
		{
			get { return IsValid ? state.IsComplete : false; }
		}

		public bool RerollButtonAvailable { get { return RerollButton.gameObject.activeSelf; } set { RerollButton.gameObject.SetActive(value); } }

		public void Initialize(CDailyMission state)
		{
			uint newChecksum = state.Checksum(0);
			var animateUpdate = lastChecksum != 0 && newChecksum != lastChecksum;
			lastChecksum = newChecksum;
			this.state = state;
			UpdateDisplay(animateUpdate);
		}

		private void Awake()
		{
			// Border should be hidden by default so that it doesn't appear when swapping from challenge-only
			// to full control.
			SetGlowBorder(false);
		}

		public void SetGlowBorder(bool value)
		{
			if (XDebug.Verify(NormalBorder != null))
				NormalBorder.SetActive(!value);
			if (XDebug.Verify(GlowBorder != null))
				GlowBorder.SetActive(value);
		}

		public void EnableTimer(bool value)
		{
			if (XDebug.Verify(Timer != null))
			{
				Timer.SetGameObjectActive(value);
				timerEnabled = value;
			}
		}
		public void UpdateDisplay(bool animateUpdate)
		{
			if (gameObject.activeInHierarchy)
				MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref UpdateAvailableInCoroutine, doUpdateAvailableIn());
			if (animateUpdate)
				Animator.SetTrigger(AnimatorParamUpdate);
			onMissionGuidChanged();
			lastChecksum = state.Checksum(0);
		}
		
		private void OnEnable()
		{
			MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref UpdateAvailableInCoroutine, doUpdateAvailableIn());
			MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref updateTimerCoroutine, doUpdateTimer());
		}
		
		private void OnDisable()
		{
			MonoBehaviourUtil.SafeStopCoroutine(this, ref UpdateAvailableInCoroutine);
			MonoBehaviourUtil.SafeStopCoroutine(this, ref updateTimerCoroutine);
		}
		
		private void OnDestroy()
		{
			MonoBehaviourUtil.SafeStopCoroutine(this, ref UpdateAvailableInCoroutine);
			MonoBehaviourUtil.SafeStopCoroutine(this, ref updateTimerCoroutine);
		}
		
		private void onMissionGuidChanged()
		{
			MonoBehaviourUtil.SafeStopCoroutine(this, ref updateTimerCoroutine);

			if (Guid.IsValid)
			{
				if (XDebug.Verify(Data != null))
				{
					Details.gameObject.SetActive(true);
					Progress.gameObject.SetActive(true);
					GoldIcon.gameObject.SetActive(true);
					RerollButton.gameObject.SetActive(true);
					ClaimButton.gameObject.SetActive(true);

					Title.text = Localization.Get(Data.Name);
					Title.color = Data.Type == DailyMissionType.Elite ? EliteTitleColor : DefaultTitleColor;
					Instructions.text = Localization.GetFormatted(Data.Instructions, Data.Threshold);

					if (XDebug.Verify(Timer != null))
					{
						Timer.SetGameObjectActive(false);
						if (Data.Type == DailyMissionType.Elite && !IsComplete)
							MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref updateTimerCoroutine, doUpdateTimer());
					}

					RerollButtonAvailable = (Data.Type == DailyMissionType.Daily);

					UpdateProgress();

					// Use the normal gold icon for 'gold' claims, or the wild card
					// icon when using a 'structured reward'.

					GoldIcon.sprite = GameDatabase.UiData.RewardsCoin;
					Reward.text = Data.RewardGold.ToString();
					if (Data.RewardGold <= 0 && Data.Rewards != null)
					{
						foreach (var reward in Data.Rewards)
						{
							if (reward.type == Rewards.Type.Cards && reward.value.iValue > 0)
							{
								var cardGuid = new GUID(reward.value.ulValue);

								CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(cardGuid);
								if (cardData != null && cardData.type == CardType.Wild)
								{
									GoldIcon.sprite = GlobalSingleton<GameDatabase>.Instance.GetWildCardIcon(cardData.set, cardData.rarity, cardData.burn);
									Reward.text = reward.value.iValue.ToString();
								}
							}
						}
					}
				}
			}
			else
			{
				if (ClientController.Instance.HasPlayerData && ClientController.Instance.PlayerData.GetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked))
				{
					Details.gameObject.SetActive(false);
					Progress.gameObject.SetActive(true);
					GoldIcon.gameObject.SetActive(true);
					RerollButton.gameObject.SetActive(true);
					ClaimButton.gameObject.SetActive(true);
				}
				else
				{
					Details.gameObject.SetActive(true);
					Progress.gameObject.SetActive(false);
					GoldIcon.gameObject.SetActive(false);
					RerollButton.gameObject.SetActive(false);
					ClaimButton.gameObject.SetActive(false);

					Title.text = Localization.Get("MainMenu_DailyMissionsLockedTitle");
					Title.color = DefaultTitleColor;
					Instructions.text = Localization.Get("MainMenu_DailyMissionsLocked");
				}

				if (XDebug.Verify(Timer != null))
					Timer.SetGameObjectActive(false);
			}
		}

		private IEnumerator doUpdateTimer()
		{
			while (true)
			{
				// Timer only shows on incomplete elite missions (with a valid expiration)
				if (Data != null && Timer != null && Data.Type == DailyMissionType.Elite && !IsComplete && Expiration != default(DateTime))
				{
					if (timerEnabled)
						Timer.SetGameObjectActive(true);

					var now = DateTime.UtcNow;
					if (now >= Expiration)
					{
						// Mission has expired
						Timer.text = "0:00";
						Timer.color = ExpiredTimerColor;
						yield break;
					}
					else
					{
						Timer.text = Localization.GetCountdownTimer("EliteMissionExpiry", Expiration - now);
						Timer.color = TimerColor;
					}

					yield return new WaitForSeconds(1.0f);
					continue;
				}

				break;
			}

			Timer.SetGameObjectActive(false);
		}
		
		/// <summary>
		/// Update the display for mission progress, (also updates the claim availability if progress is at max)
		/// </summary>
		public void UpdateProgress()
		{
			if (XDebug.Verify(Guid != GUID.Invalid && Data != null))
			{
				Progress.MaximumValue = Data.Threshold;
				Progress.CurrentValue = XMath.Clamp(CurrentValue, 0L, Data.Threshold);

				UpdateIsClaimEnabled();
			}
		}

		/// <summary>
		/// Function to update whether claiming (Claim button appears after completing) is enabled on the UI.
		/// full screen overlay being available is the 'modal' representing whether any other parts of the UI are interactable.
		/// </summary>
		private void UpdateIsClaimEnabled()
		{
			// Gamecontroller being instantiated currently means we are on the gameplay screen, so interacting with this UI directly is disabled
			bool screenBlocked = GameController.Instance != null;

			// Complete: Swap out progress bar for claim button, and enable it if that's enabled.
			if (state != null && state.IsComplete && !screenBlocked && IsClaimEnabled)
			{
				ClaimButton.gameObject.SetActive(true);
				Progress.gameObject.SetActive(false);

				// Don't recognize input until the current action resolves, if one
				// is in progress.
				
				if (IsClaiming)
					ClaimButton.Interactable = false;
				else
					ClaimButton.Interactable = true;
			}
			// In progress: Swap out claim button for progress, disabled either way
			else
			{
				ClaimButton.gameObject.SetActive(false);
				Progress.gameObject.SetActive(true);
			}	
		}

		/// <summary>
		/// Function to call when pressing the Claim button.
		/// </summary>
		public void Claim()
		{
			if (ClaimClicked != null)
				ClaimClicked(this, EventArgs.Empty);
		}

		/// <summary>
		/// Function to call when pressing the Reroll button.
		/// </summary>
		public void Reroll()
		{
			if (RerollClicked != null)
				RerollClicked(this, EventArgs.Empty);
		}

		public void Show()
		{
			if (!gameObject.activeSelf)
				gameObject.SetActive(true);

			Animator.ResetTrigger(AnimatorParamIn);
			Animator.ResetTrigger(AnimatorParamOut);
			Animator.ResetTrigger(AnimatorParamDestroy);
			Animator.SetTrigger(AnimatorParamShow);
		}

		public TimeSpan GetNextRefreshCountDown()
		{
			if (Guid.IsValid)
				return TimeSpan.Zero;

			int index = 0;
			for (int i = 0; i < ClientController.Instance.DailyMissionCollection.DailyMissions.Count; i++)
			{
				if (ClientController.Instance.DailyMissionCollection.DailyMissions[i] == state)
					break;

				if (!ClientController.Instance.DailyMissionCollection.DailyMissions[i].Guid.IsValid)
					index++;
			}

			return DailyMissionsPanel.Instance.NextRewardsRefreshCountDown + TimeSpan.FromDays(index);
		}
		private IEnumerator doUpdateAvailableIn()
		{
			yield return TempObject.WaitForFixedUpdate;

			// This state is need for the DailyMissionAd panel, since it requires its DailyMissionState not to change even
			// after claiming is enabled again

			// This is only displayed on daily missions that are complete and got claimed
			if ((state != null && Data != null && Data.Type != DailyMissionType.Daily) || (ClientController.Instance.HasPlayerData && ClientController.Instance.PlayerData.GetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked)))
			{
				var refreshIn = GetNextRefreshCountDown();
				if (refreshIn > TimeSpan.Zero)
				{
					AvailableIn.gameObject.SetActive(true);
					while (refreshIn > TimeSpan.Zero)
					{
						var ceilingTotalDays = (int)Math.Ceiling(refreshIn.TotalDays);
						AvailableInCountdown.text = Localization.GetFormattedCount("DailyMissionDays", ceilingTotalDays);
						yield return new WaitForSeconds(refreshIn.Milliseconds / 1000f);
						refreshIn = GetNextRefreshCountDown();
					}
				}

				AvailableIn.gameObject.SetActive(false);

			}
			else
			{
				AvailableIn.gameObject.SetActive(false);
			}

			UpdateAvailableInCoroutine = null;
		}

		public void AnimateIn()
		{
			if (!gameObject.activeSelf)
				gameObject.SetActive(true);

			Animator.ResetTrigger(AnimatorParamShow);
			Animator.ResetTrigger(AnimatorParamOut);
			Animator.ResetTrigger(AnimatorParamDestroy);
			Animator.SetTrigger(AnimatorParamIn);
		}
		
		public void AnimateProgressBar()
		{
			Animator.SetTrigger(AnimatorParamProgressBar);
		}

		public void AnimateComplete()
		{
			Animator.SetTrigger(AnimatorParamComplete);
#if NEW_REWARDS_ANIMATION
			if (DailyMissionsPanel.IsInstantiated)
				EnableTimer(true);
#endif
		}

		public void AnimateOut()
		{
			Animator.ResetTrigger(AnimatorParamShow);
			Animator.ResetTrigger(AnimatorParamIn);
			Animator.ResetTrigger(AnimatorParamDestroy);
			Animator.SetTrigger(AnimatorParamOut);
		}

		public void OnAnimatedOut()
		{
			gameObject.SetActive(false);

			if (AnimatedOut != null)
				AnimatedOut(this, EventArgs.Empty);
		}

		public void AnimateDestroy()
		{
			if (!gameObject.activeSelf)
				gameObject.SetActive(true);

			Animator.ResetTrigger(AnimatorParamShow);
			Animator.ResetTrigger(AnimatorParamIn);
			Animator.ResetTrigger(AnimatorParamOut);
			Animator.SetTrigger(AnimatorParamDestroy);
		}

		public void OnAnimatedDestroy()
		{
			Destroy(gameObject);
		}
	}
}
