/*
 * Gates and opens a chest whose rewards come from one fixed loot table. The accessor reads and
 * writes the chest state (emblems, last open time, energy timestamp, seed) on the client
 * controller's player data. Energy is measured as time elapsed since EnergyTimestamp, capped at a
 * maximum. Opening requires no cooldown and enough emblems. A successful open spends the energy
 * cost by moving EnergyTimestamp forward, records LastOpen, replaces the seed and deducts the
 * emblem cost.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	internal class StoreWeeklyChestDataAccessor : IStoreWeeklyChestDataAccessor
	{
		public int Emblems
		{
			get { return GlobalSingleton< ClientController >.Instance.PlayerData.Emblems; }
			set { GlobalSingleton< ClientController >.Instance.LocalUpdateEmblems( value ); }
		}

		public DateTime LastOpen
		{
			get { return GlobalSingleton< ClientController >.Instance.PlayerData.WeeklyChestLastOpen; }
			set { GlobalSingleton< ClientController >.Instance.PlayerData.WeeklyChestLastOpen = value; }
		}
		public DateTime EnergyTimestamp
		{
			get { return GlobalSingleton< ClientController >.Instance.PlayerData.WeeklyChestEnergyTimestamp; }
			set { GlobalSingleton< ClientController >.Instance.PlayerData.WeeklyChestEnergyTimestamp = value; }
		}
		public ulong ChestSeed
		{
			get { return GlobalSingleton< ClientController >.Instance.PlayerData.WeeklyChestSeed; }
			set { GlobalSingleton< ClientController >.Instance.PlayerData.WeeklyChestSeed = value; }
		}
		public GameSettings GameSettings
		{
			get { return GlobalSingleton< ClientController >.Instance.GameSettings; }
		}
	}

	public class SStoreWeeklyChest
	{
		private const string ErrorNotEnoughEmblems = "WeeklyChestNotEnoughEmblems";
		private const string ErrorOnCooldown = "WeeklyChestOnCooldown";

		private readonly IStoreWeeklyChestDataAccessor DataAccess;

		public readonly LootTable LootTable;

		public bool IsOnCooldown( DateTime serverTimeUtc )
		{
			return isOnCooldownInternal( serverTimeUtc );
		}

		public TimeSpan GetCooldown( DateTime serverTimeUtc )
		{
			return getCooldownInternal( serverTimeUtc );
		}

		public SStoreWeeklyChest( IStoreWeeklyChestDataAccessor dataAccess )
		{
			ArgumentNull.ThrowIf( dataAccess, "dataAccess" );
			DataAccess = dataAccess;
			// The loot table is resolved once, at construction, from a fixed GUID.
			LootTable = MTSingleton< LootTableDatabase >.Instance.Get( new GUID( 668970731049259562ul ) );
		}

		public string CanOpen()
		{
			return CanOpenInternal( DateTime.UtcNow );
		}

		private bool isOnCooldownInternal( DateTime now )
		{
			TimeSpan cooldown = getCooldownInternal( now );

			return cooldown > TimeSpan.FromSeconds( 0 );
		}

		private TimeSpan getCooldownInternal( DateTime now )
		{
			// This is the moment stored energy reaches one chest's cost: now, plus the cost, minus
			// the energy available now. For example, a 3-day cost with 1 day available gives now +
			// 2 days; it falls at or before now when enough energy is stored.
			DateTime nextAvailableEnergyToOpen = now + DataAccess.GameSettings.WeeklyChestEnergyCost - AvailableEnergy( now );

			// LastOpen is clamped to now, so a timestamp in the future counts as now. The later of
			// that and the energy time decides.
			DateTime chestAvailableTime = XTime.Max( XTime.Min( DataAccess.LastOpen, now ), nextAvailableEnergyToOpen );

			// The chosen time is passed through GetLastRewardsRefreshTime, and one day is added.
			// The cooldown is the gap from now to that result, and a positive gap means the chest
			// is on cooldown.
			chestAvailableTime = DataAccess.GameSettings.GetLastRewardsRefreshTime( chestAvailableTime );
			chestAvailableTime += TimeSpan.FromDays( 1 ); // refreshes every day
			return chestAvailableTime - now;
		}

		private TimeSpan AvailableEnergy( DateTime now )
		{
			// Available energy is the time since EnergyTimestamp, capped at WeeklyChestMaxEnergy.
			return XTime.Min( now - DataAccess.EnergyTimestamp, DataAccess.GameSettings.WeeklyChestMaxEnergy );
		}

		private string CanOpenInternal( DateTime now )
		{
			// Cooldown is checked before emblems, so a chest on cooldown reports ErrorOnCooldown
			// even when emblems are also short. Null means the chest can be opened.
			if( isOnCooldownInternal( now ) )
			{
				return ErrorOnCooldown;
			}

			if( DataAccess.Emblems < DataAccess.GameSettings.WeeklyChestEmblemCost )
			{
				return ErrorNotEnoughEmblems;
			}

			return null;
		}

		public WeeklyChestOpenResponse_FeCl OpenChest( IServerSettings serverSettings, IPlayerData playerData )
		{
			DateTime now = DateTime.UtcNow;

			string canOpenError = CanOpenInternal( now );
			Rewards rewards = null;

			if( canOpenError == null )
			{
				// Only the low 32 bits of the stored seed feed the Rng. A new seed drawn from that
				// Rng is stored after a successful roll.
				Rng rng = new Rng( ( uint )DataAccess.ChestSeed );

				List< Item > _items = new List< Item >();

				if( XDebug.Verify( LootTable.GenerateItems( _items, serverSettings, playerData, rng, null ) == LootTableResult.Success ) )
				{
					rewards = new Rewards();
					rewards.AddLootTableResults( _items, true );

					rewards.ConvertCoinToPacksAtCoinCap( playerData );

					DataAccess.ChestSeed = rng.GenerateUlong();

					TimeSpan availableEnergy = AvailableEnergy( now );
					// The remaining energy is stored as an earlier timestamp. For example, 5 days
					// available minus a 3-day cost leaves 2 days, so EnergyTimestamp becomes now
					// minus 2 days.
					availableEnergy -= DataAccess.GameSettings.WeeklyChestEnergyCost;
					DataAccess.EnergyTimestamp = now - availableEnergy;
					DataAccess.LastOpen = now;

					DataAccess.Emblems -= DataAccess.GameSettings.WeeklyChestEmblemCost;
				}
				else
				{
					// A failed loot roll changes no state and reports InternalError with null
					// rewards.
					canOpenError = "InternalError";
				}
			}

			// The response carries the time used and the current EnergyTimestamp, with null
			// rewards whenever canOpenError is set.
			return new WeeklyChestOpenResponse_FeCl( 0, rewards, now, DataAccess.EnergyTimestamp, canOpenError );
		}
	}
}
