/*
 * Keeps a BonusPoolProgressBar showing what is left of today's PvE and PvP bonus and the
 * persistent bonus while this component is enabled. On enable it pushes the current player data
 * through the same handlers the client calls on property changes, then registers them. On disable
 * it unregisters them, unless the client reports the application has quit.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Daily missions tile for the bonus pools: what is left of today's PvE and PvP bonus and the
	/// persistent bonus, kept current while the tile is shown (as the top bar's pool bar is).
	/// </summary>
	public class BonusPoolMission : MonoBehaviour
	{
		public BonusPoolProgressBar BonusPoolProgressBar;

		private void OnEnable()
		{
			PlayerData playerData = ClientController.Instance.PlayerData;
			// Seeding before registering makes the bar right at once, even if no property change
			// ever arrives.
			onPveBonusChanged(Property.PveBonusEarnedToday, playerData.PveBonusEarnedToday);
			onPvpBonusChanged(Property.PvpBonusEarnedToday, playerData.PvpBonusEarnedToday);
			onPersistentBonusChanged(Property.PersistentBonus, playerData.PersistentBonus);
			ClientController.Instance.RegisterPropertyChangeHandler(Property.PveBonusEarnedToday, onPveBonusChanged);
			ClientController.Instance.RegisterPropertyChangeHandler(Property.PvpBonusEarnedToday, onPvpBonusChanged);
			ClientController.Instance.RegisterPropertyChangeHandler(Property.PersistentBonus, onPersistentBonusChanged);
		}

		private void OnDisable()
		{
			if (!ClientController.HasApplicationQuit)
			{
				ClientController.Instance.UnregisterPropertyChangeHandler(Property.PveBonusEarnedToday, onPveBonusChanged);
				ClientController.Instance.UnregisterPropertyChangeHandler(Property.PvpBonusEarnedToday, onPvpBonusChanged);
				ClientController.Instance.UnregisterPropertyChangeHandler(Property.PersistentBonus, onPersistentBonusChanged);
			}
		}

		/// <summary>
		/// The remaining pool is the daily allowance minus what was earned, floored at zero. For
		/// example, with PveBonusPerDay 100, earning 40 leaves 60, and earning 130 leaves 0.
		/// </summary>
		private void onPveBonusChanged(Property property, int value)
		{
			if (XDebug.Verify(BonusPoolProgressBar != null))
				BonusPoolProgressBar.PvePool = XMath.Max(ClientController.Instance.GameSettings.PveBonusPerDay - value, 0);
		}

		private void onPvpBonusChanged(Property property, int value)
		{
			if (XDebug.Verify(BonusPoolProgressBar != null))
				BonusPoolProgressBar.PvpPool = XMath.Max(ClientController.Instance.GameSettings.PvpBonusPerDay - value, 0);
		}

		/// <summary>
		/// The persistent bonus is shown as it is, with nothing subtracted.
		/// </summary>
		private void onPersistentBonusChanged(Property property, int value)
		{
			if (XDebug.Verify(BonusPoolProgressBar != null))
				BonusPoolProgressBar.PersistentPool = value;
		}
	}
}
