using System.Collections.Generic;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Grants count rolls of the loot table named by ActionValue, as rewards in the result. A
	/// positive PurchaseCap limits how many units one purchase may take. Rolls never repeat an
	/// item, so a table with nothing left to hand out fails the purchase. A refund takes
	/// RefundPenaltyMythril per unit and keeps what was granted.
	/// </summary>
	public class StoreActionGrantLootTablePurchaseCap : IStoreActionHandler
	{
		public PurchaseResult Validate( IServerSettings serverSettings, IPlayerData playerData, StoreSkuData storeData, int count, bool isRefund, SRewardsController rewardsController, ref List<NetMessage> updateMessages )
		{
			return InternalPerform( serverSettings, playerData, storeData, count, isRefund, rewardsController, ref updateMessages, false );
		}

		public PurchaseResult Perform( IServerSettings serverSettings, IPlayerData playerData, StoreSkuData storeData, int count, bool isRefund, SRewardsController rewardsController, ref List<NetMessage> updateMessages )
		{
			return InternalPerform( serverSettings, playerData, storeData, count, isRefund, rewardsController, ref updateMessages, true );
		}

		private PurchaseResult InternalPerform( IServerSettings serverSettings, IPlayerData playerData, StoreSkuData storeData, int count, bool isRefund, SRewardsController rewardsController, ref List<NetMessage> updateMessages, bool perform )
		{
			if( count <= 0 || ( storeData.PurchaseCap > 0 && count > storeData.PurchaseCap ) )
			{
				XDebug.Verify( false, "Invalid quantity {0} (cap {1})", count, storeData.PurchaseCap );
				return PurchaseResult.Failed( "Store_InvalidQuantity" );
			}

			LootTable lootTable = null;
			foreach( LootTable table in MTSingleton< LootTableDatabase >.Instance.ByGuid.Values )
			{
				if( table.Name == storeData.ActionValue )
				{
					lootTable = table;
					break;
				}
			}

			if( lootTable == null )
			{
				XDebug.Verify( false, "Failed to find loot table {0}", storeData.ActionValue );
				return PurchaseResult.Failed( "Store_SubitemNotFound" );
			}

			if( !perform )
			{
				return new PurchaseResult( PurchaseResult.ResolutionT.Succeeded, count );
			}

			if( isRefund )
			{
				playerData.Premium -= storeData.RefundPenaltyMythril * count;
				return new PurchaseResult( PurchaseResult.ResolutionT.Succeeded, count );
			}

			List< Item > items = new List< Item >();
			HashSet< GUID > granted = new HashSet< GUID >();
			Rng rng = new Rng( ( uint )System.DateTime.UtcNow.Ticks );
			for( int i = count; i > 0; --i )
			{
				if( lootTable.GenerateItems( items, serverSettings, playerData, rng, granted ) != LootTableResult.Success )
				{
					return PurchaseResult.Failed( "Store_SubitemNotFound" );
				}
			}

			Rewards rewards = new Rewards();
			rewards.AddLootTableResults( items, true );
			return new PurchaseResult( PurchaseResult.ResolutionT.Succeeded, rewards ) { Count = count };
		}
	}
}
