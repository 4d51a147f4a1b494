/*
 * Validates and applies a store action that credits the player's Premium balance by the SKU's
 * integer action value times the purchase count, or debits the same amount on refund. Validate and
 * Perform share one routine: both run the same checks and return the same result for the same
 * inputs, but only Perform changes the balance.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	internal class StoreActionGrantMythril : IStoreActionHandler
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
			// ActionValueInt is parsed from the SKU's ActionValue string at load. A value that is
			// not an integer leaves it at 0, so such a SKU always fails here.
			if( storeData.ActionValueInt <= 0 )
			{
				XDebug.Verify( false, "storeData: {0}[{1}] is granting {2} mythril. Must be positive", storeData.Name, storeData.Guid, storeData.ActionValueInt );
				return PurchaseResult.Failed( "InternalError" );
			}

			if( count <= 0 )
			{
				XDebug.Verify( false, "storeData: {0}[{1}] is granting {2} mythril. Invalid count", storeData.Name, storeData.Guid, storeData.ActionValueInt );
				return PurchaseResult.Failed( "InternalError" );
			}

			if( perform )
			{
				// The sign of the change comes from isRefund. For example, ActionValueInt 500,
				// count 3 and a refund change Premium by 500 * -1 * 3 = -1500.
				playerData.Premium += ( storeData.ActionValueInt * ( isRefund ? -1 : 1 )* count );
			}

			return new PurchaseResult( PurchaseResult.ResolutionT.Succeeded, count );
		}
	}
}
