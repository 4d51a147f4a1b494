/*
 * Maps StoreAction values to handlers, one shared handler instance per action. StaticInitialize
 * must run before Instance is read, and calling it again keeps the first instance.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	public class StoreActionHandlerCollection
	{
		public static StoreActionHandlerCollection Instance { get; private set; }

		private readonly Dictionary<StoreAction, IStoreActionHandler> Handlers = new Dictionary<StoreAction, IStoreActionHandler>();

		private StoreActionHandlerCollection()
		{
			Handlers.Add( StoreAction.GrantMythril, new StoreActionGrantMythril() );
			Handlers.Add( StoreAction.GrantPack, new StoreActionGrantPack() );
			Handlers.Add( StoreAction.GrantLootTablePurchaseCap, new StoreActionGrantLootTablePurchaseCap() );
		}

		public static void StaticInitialize()
		{
			if( Instance == null )
			{
				Instance = new StoreActionHandlerCollection();
			}
		}

		public IStoreActionHandler Get( StoreAction storeAction )
		{
			IStoreActionHandler result;
			// TryGetValue leaves result null for an action with no registered handler, so callers
			// must check for null.
			Handlers.TryGetValue( storeAction, out result );
			return result;
		}
	}
}
