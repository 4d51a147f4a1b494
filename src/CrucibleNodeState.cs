/*
 * Holds one node's tile, mob and event GUIDs and the seed that a one-of event uses to pick its
 * sub-handler during initialization.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class CrucibleNodeState
	{
		public BrisaTec.GUID TileGuid;
		public BrisaTec.GUID MobGuid;
		public BrisaTec.GUID EventGuid;
		public UInt64 EventSeed;

		public bool IsComplete;

		/// <summary>
		/// Left at None by both constructors; a handler's InitializeNodeState sets it.
		/// </summary>
		public CrucibleEventHint EventHint;



		public CrucibleNodeState( )
		{
			// Deserialization
		}

		public CrucibleNodeState( BrisaTec.GUID tileGuid, BrisaTec.GUID mobGuid, BrisaTec.GUID eventGuid, UInt64 eventSeed )
		{
			TileGuid = tileGuid;
			MobGuid = mobGuid;
			EventGuid = eventGuid;
			EventSeed = eventSeed;
		}
	}
}
