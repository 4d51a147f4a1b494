/*
 * Marks a node as a chest event and, after loading, looks up its loot table by GUID so that
 * Validate can check the table exists.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class CrucibleEventChest : CrucibleEventTableHandler
	{
		public GUID LootTableGuid;
		private LootTable lootTable;

		private CrucibleEventChest( ) : base( null )
		{ }

		// Constructors

		public CrucibleEventChest( CrucibleEventTableHandlerBaseArguments baseArguments
			, GUID lootTableGuid )
			: base( baseArguments )
		{
			LootTableGuid = lootTableGuid;
		}

		public override void InitializeNodeState( CrucibleNodeState nodeState )
		{
			base.InitializeNodeState( nodeState );
			nodeState.EventHint = CrucibleEventHint.Chest;
		}

		public override void Evaluate( SCrucibleEventContext context )
		{
		}

		protected override void InternalPostProcess( )
		{
			base.InternalPostProcess( );
			lootTable = LootTableDatabase.Instance.Get( LootTableGuid );
		}

		public override bool Validate( )
		{
			if( !base.Validate() )
				return false;

			// Relies on PostProcess having run first; before that, lootTable is still null and
			// this check fails.
			return XDebug.Verify( lootTable != null );
		}
	}
}
