/*
 * Handles store SKUs whose ActionValue names an item. Validate only checks the quantity and looks
 * up the item. Perform also adds one new Item per unit to the inventory, or, on refund, deducts
 * RefundPenaltyMythril per unit from Premium. Both entry points share one routine that differs
 * only by the perform flag.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	public class StoreActionGrantPack : IStoreActionHandler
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
			if( count <= 0 )
			{
				XDebug.Verify( false, "Invalid quantity {0}", count );
				return PurchaseResult.Failed( "Store_InvalidQuantity" );
			}

			GUID itemGuid;
			// ActionValue is the key into Item.ItemLookup. A missing key fails before anything
			// changes, for Validate and Perform alike.
			if( !Item.ItemLookup.TryGetValue( storeData.ActionValue, out itemGuid ) )
			{
				XDebug.Verify( false, "Failed to find item {0}", storeData.ActionValue );
				return PurchaseResult.Failed( "Store_SubitemNotFound" );
			}

			if( perform )
			{
				if( isRefund )
				{
					// A refund takes no items back and only deducts the penalty. For example, a
					// penalty of 50 with count 2 subtracts 100.
					playerData.Premium -= storeData.RefundPenaltyMythril * count;
				}
				else
				{
					for( int i = count; i > 0; --i )
					{
						// Each unit gets its own freshly generated DBID, so a count of N adds N
						// distinct items.
						playerData.Inventory.Add( new Item( DBID.Generate( DBID.Class.Other ), itemGuid ) );
					}
				}
			}

			return new PurchaseResult( PurchaseResult.ResolutionT.Succeeded, count );
		}
	}
}
