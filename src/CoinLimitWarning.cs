/*
 * Shows a warning panel when a gold gain would push the player's gold above a fixed cap, unless
 * the player has chosen to hide it until a stored time. ShowIfNeeded either creates and shows the
 * panel or calls the callback with true at once. The panel's Okay and Cancel buttons lead to one
 * handler. That handler may store a new suppression time, then hides the panel, reports the choice
 * and clears its modal state. Static helpers add up the most gold a loot table or reward set can
 * grant.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class CoinLimitWarning : XPanel
	{
		/// <summary>
		/// PlayerPrefs key holding the time, as a millisecond timestamp string, before which the
		/// warning stays hidden.
		/// </summary>
		const string PlayerPrefsHideKey = "CoinLimitWarningHide";
		const long LimitGold = 50000;

		public static void ShowIfNeeded(int goldDelta, Transform parent, System.Action<bool> callback)
		{
			// read when this warning will be shown again
			DateTime whenCanShowAgain = DateTime.MinValue;
			if (PlayerPrefs.GetString(PlayerPrefsHideKey) is string str)
			{
				// A value that does not parse leaves whenCanShowAgain at MinValue, so the warning
				// is not suppressed.
				if (long.TryParse(str, out long timestampMilliseconds))
				{
					whenCanShowAgain = XTime.TimestampMillisecondsToDateTime(timestampMilliseconds);
				}
			}

			DateTime now = DateTime.UtcNow;
			// Shows only if the stored suppression time has passed and gold after the change
			// exceeds the cap, e.g. gold 49000 with goldDelta 2000 gives 51000 > 50000, so the
			// warning shows.
			bool showWarning = (now > whenCanShowAgain && GlobalSingleton<ClientController>.Instance.PlayerData.Gold + goldDelta > LimitGold);
			if (showWarning)
			{
				var prefab = GlobalSingleton<GameDatabase>.Instance.prefabs.CoinLimitWarning;
				var instance = Instantiate<CoinLimitWarning>(prefab, parent);
				instance.Init(callback);
				instance.Show(immediate: false);
			}
			else
			{
				// Nothing to warn about, so the caller is told to proceed as if Okay had been
				// pressed.
				callback?.Invoke(true);
			}
		}

		// UI references

		public ProxyToggle HideForDaysToggle;
		public ProxyToggle HideForeverToggle;
		public ProxyButton OkayButton;
		public ProxyButton CancelButton;
		public Text Text;

		System.Action<bool> Callback;
		/// <summary>
		/// Set after the first Okay or Cancel, so later clicks can't report a choice twice.
		/// </summary>
		bool IsDismissed;

		void Init(System.Action<bool> callback)
		{
			Callback = callback;

			// update localized text
			if (XDebug.Verify(Text != null)) 
			{
				// The message uses the max variant once current gold has already reached the cap,
				// before the delta is added.
				bool atMax = (GlobalSingleton<ClientController>.Instance.PlayerData.Gold >= LimitGold);
				string textToken = (atMax ? "CoinLimitWarningTextMax" : "CoinLimitWarningText");
				Text.text = Localization.GetFormatted(textToken, Localization.GetFormattedNumber(GlobalSingleton<ClientController>.Instance.PlayerData.Gold), Localization.GetFormattedNumber(LimitGold));
			}

			// listen for button clicks
			ProxyButton.VerifySetButtonClickHandler(OkayButton, OnOkayClicked);
			ProxyButton.VerifySetButtonClickHandler(CancelButton, OnCancelClicked);
		}

		public override void Show(bool immediate = false)
		{
			base.Show(immediate);
			// Registers this panel in the modal state with OnCancelClicked as its handler.
			// OnOptionClicked clears it later.
			ModalStates.Instance.Set(ModalState.CointLimitWarning, this, OnCancelClicked);
		}

		void OnOkayClicked() => OnOptionClicked(isOkay: true);
		void OnCancelClicked() => OnOptionClicked(isOkay: false);

		void OnOptionClicked(bool isOkay)
		{
			if (IsDismissed)
				return;

			// if user has requested to hide this warning, store this expiration in user prefs
			if (HideForDaysToggle.isOn)
			{
				// The days toggle is checked first, so if both toggles are on, the three-day hide
				// wins over hiding forever.
				var whenCanShowAgain = DateTime.UtcNow + TimeSpan.FromDays(3.0);
				PlayerPrefs.SetString(PlayerPrefsHideKey, XTime.ToTimestampMilliseconds(whenCanShowAgain).ToString());
			}
			else if (HideForeverToggle.isOn)
			{
				// "Forever" is stored as roughly one hundred years from now.
				var whenCanShowAgain = DateTime.UtcNow + TimeSpan.FromDays(100.0 * 365.0);
				PlayerPrefs.SetString(PlayerPrefsHideKey, XTime.ToTimestampMilliseconds(whenCanShowAgain).ToString());
			}

			// hide this panel and go
			Hide();
			// The callback runs after Hide, and before the modal state is cleared and the panel is
			// marked dismissed.
			Callback?.Invoke(isOkay);
			ModalStates.Instance.Clear(ModalState.CointLimitWarning, this);
			IsDismissed = true;
		}

		/// <summary>
		/// Removing the key lets the warning show again on the next ShowIfNeeded.
		/// </summary>
		public static void ClearPreferences()
		{
			PlayerPrefs.DeleteKey(PlayerPrefsHideKey);
		}

		// utilites: calculate max gold player can earn in this match

		public static int CalculateGoldRewardMax(LootTable lootTable)
		{
			return CalculateGoldRewardMax(lootTable, DateTime.UtcNow, new HashSet<LootTable>());
		}

		/// <summary>
		/// Counts only gold entries whose window strictly contains now. Pick-all gold entries are
		/// summed, and pick-one gold entries add only their largest QuantityMax. E.g. pick-all 100
		/// and 50 with pick-one 30 and 80 gives 150 + 80 = 230. A table already in seen adds 0.
		/// </summary>
		static int CalculateGoldRewardMax(LootTable lootTable, DateTime now, HashSet<LootTable> seen)
		{
			int goldRewardMax = 0;

			if (XDebug.Verify(seen.Add(lootTable))) // guard against recursion
			{
				if (lootTable.PickAllEntries != null)
				{
					foreach (LootTableEntry entry in lootTable.PickAllEntries)
					{
						if ((now > entry.DateBegin && now < entry.DateEnd) && entry.Guid == Item.Gold)
						{
							goldRewardMax += entry.QuantityMax;
						}
					}
				}
				if (lootTable.PickOneEntries != null)
				{
					int goldRewardOneMax = 0;
					foreach (LootTableEntry entry in lootTable.PickOneEntries)
					{
						if ((now > entry.DateBegin && now < entry.DateEnd) && entry.Guid == Item.Gold)
						{
							goldRewardOneMax = XMath.Max(goldRewardOneMax, entry.QuantityMax);
						}
					}
					goldRewardMax += goldRewardOneMax;
				}
			}

			return goldRewardMax;
		}

		/// <summary>
		/// Sums the values of gold-type rewards only. A null rewards object gives 0.
		/// </summary>
		public static int CalculateGoldRewardMax(Rewards rewards)
		{
			int max = 0;
			if (rewards != null)
			{
				foreach (Rewards.Reward r in rewards.rewards)
				{
					if (r.type == Rewards.Type.Gold)
					{
						max += r.value.iValue;
					}
				}
			}
			return max;
		}
	}
}
