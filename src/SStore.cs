using System.Collections.Generic;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Server-side store rules, also run by the client in standalone play: looks up the SKU, checks
	/// and takes the price, then lets the SKU's store action grant it.
	/// </summary>
	public static class SStore
	{
		public static PurchaseResult ProcessPurchaseWithGold( IServerSettings serverSettings, IPlayerData playerData, GUID storeItemGuid, int count, bool isRefund, SRewardsController rewardsController, ref List<NetMessage> updateMessages )
		{
			return processPurchase( Currency.Gold, serverSettings, playerData, storeItemGuid, count, isRefund, rewardsController, ref updateMessages );
		}

		public static PurchaseResult ProcessPurchaseWithMythril( IServerSettings serverSettings, IPlayerData playerData, GUID storeItemGuid, int count, bool isRefund, SRewardsController rewardsController, ref List<NetMessage> updateMessages )
		{
			return processPurchase( Currency.Mythril, serverSettings, playerData, storeItemGuid, count, isRefund, rewardsController, ref updateMessages );
		}

		/// <summary>
		/// Real money is only ever taken by a payment provider, and the game server grants the SKU
		/// once the provider has confirmed the transaction. Nothing here can confirm a payment, so
		/// this answers unpaid.
		/// </summary>
		public static PurchaseResult ProcessPurchaseWithUsd( IServerSettings serverSettings, IPlayerData playerData, GUID storeItemGuid, int count, bool isRefund, SRewardsController rewardsController, ref List<NetMessage> updateMessages )
		{
			return PurchaseResult.Failed( "ErrorPaymentStandalone" );
		}

		private static PurchaseResult processPurchase( Currency currency, IServerSettings serverSettings, IPlayerData playerData, GUID storeItemGuid, int count, bool isRefund, SRewardsController rewardsController, ref List<NetMessage> updateMessages )
		{
			StoreSkuData storeData = MTSingleton< StoreSkuDatabase >.Instance.Get( storeItemGuid, "SStore" );
			if( storeData == null )
			{
				return PurchaseResult.Failed( Globals.NotFoundErrorKey );
			}

			if( count <= 0 )
			{
				return PurchaseResult.Failed( "Store_InvalidQuantity" );
			}

			StoreActionHandlerCollection.StaticInitialize();
			IStoreActionHandler handler = StoreActionHandlerCollection.Instance.Get( storeData.Action );
			if( !XDebug.Verify( handler != null, "No store action handler for {0}", storeData.Action ) )
			{
				return PurchaseResult.Failed( Globals.InternalErrorKey );
			}

			// A SKU with no price in this currency is not sold for it, unless it is free.
			int price = storeData.GetPrice( currency ) * count;
			if( price <= 0 && !storeData.IsFree )
			{
				return PurchaseResult.Failed( "Store_NotForSale" );
			}

			if( !isRefund && getBalance( currency, playerData ) < price )
			{
				return PurchaseResult.Failed( currency == Currency.Gold ? "Store_NotEnoughGold" : "Store_NotEnoughMythril" );
			}

			PurchaseResult result = handler.Validate( serverSettings, playerData, storeData, count, isRefund, rewardsController, ref updateMessages );
			if( result.Resolution != PurchaseResult.ResolutionT.Succeeded )
			{
				return result;
			}

			result = handler.Perform( serverSettings, playerData, storeData, count, isRefund, rewardsController, ref updateMessages );
			if( result.Resolution == PurchaseResult.ResolutionT.Succeeded )
			{
				// The price is taken once the action has granted the SKU, and given back on refund.
				setBalance( currency, playerData, getBalance( currency, playerData ) + ( isRefund ? price : -price ) );
			}

			return result;
		}

		private static int getBalance( Currency currency, IPlayerData playerData )
		{
			return currency == Currency.Gold ? playerData.Gold : playerData.Premium;
		}

		private static void setBalance( Currency currency, IPlayerData playerData, int value )
		{
			if( currency == Currency.Gold )
			{
				playerData.Gold = value;
			}
			else
			{
				playerData.Premium = value;
			}
		}
	}
}
