using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class CrucibleEventTable : MTSingleton< CrucibleEventTable >, ISingleton
	{
		#region ISingleton

		public ISingleton Init( )	// Init() is unique for each singleton type
		{
			CrucibleEventTable instance = Json.FromJsonResouceFile< CrucibleEventTable >( filename, true, Json.OptionFlags.PerformVersioning );
			// The instance must be pending before post-processing, since handlers resolve their
			// sub-entry GUIDs through CrucibleEventTable.Instance.ByGuid.
			setPendingInstance( instance );
			//In two passes, perform intialzation. This will allow us to cross reference later (updates are easier)
			foreach( CrucibleEventTableHandler ceth in instance.ByGuid.Values )
			{
				ceth.PostProcess( );
			}
			// Validation runs only after every handler is post-processed, so checks see resolved
			// links regardless of dictionary order.
			foreach( CrucibleEventTableHandler ceth in instance.ByGuid.Values )
			{
				ceth.Validate( );
			}

			return instance;
		}

		#endregion

		//Gets made serialized and deserialized by json
		//Data, and by design are only meant to be read by the data in the crucible or its listeners
		public readonly Dictionary< GUID, CrucibleEventTableHandler > ByGuid = new Dictionary< GUID, CrucibleEventTableHandler >( );

		private const string filename = "CrucibleEventDb";
	}
}
