/*
 * Groups sub-handlers, referenced by GUID, that all run together. Once the table has loaded,
 * InternalPostProcess resolves each GUID through CrucibleEventTable.Instance.ByGuid and Validate
 * reports any GUID left unresolved. InitializeNodeState and Evaluate then forward, in list order,
 * to each resolved sub-handler.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class CrucibleEventAllOf : CrucibleEventTableHandler
	{
		public readonly List< Entry > Entries = new List< Entry >( );

		private CrucibleEventAllOf( ) : base( null )
		{ }

		// Constructors

		public CrucibleEventAllOf( CrucibleEventTableHandlerBaseArguments baseArgs )
			: base( baseArgs )
		{
		}

		/// <summary>
		/// Only the GUID is stored here; Handler stays null until InternalPostProcess runs.
		/// </summary>
		public void Add( BrisaTec.GUID subentryGuid )
		{
			Entries.Add( new Entry( ) { Guid = subentryGuid } );
		}

		public override void InitializeNodeState( CrucibleNodeState nodeState )
		{
			base.InitializeNodeState( nodeState );

			foreach( Entry entry in Entries )
			{
				// Entries whose GUID did not resolve are skipped rather than failing.
				if( entry.Handler != null )
					entry.Handler.InitializeNodeState( nodeState ); // recursive
			}
		}

		public override void Evaluate( SCrucibleEventContext context )
		{
			foreach( Entry entry in Entries )
			{
				if( entry.Handler != null )
					entry.Handler.Evaluate( context ); // recursive
			}
		}

		protected override void InternalPostProcess( )
		{
			//Transform into Valid nodes
			for( int entryIdx = 0; entryIdx < Entries.Count; ++entryIdx )
			{
				CrucibleEventTableHandler handler;
				CrucibleEventTable.Instance.ByGuid.TryGetValue( Entries[entryIdx].Guid, out handler );
				// Entry is a struct, so the whole list slot is replaced; setting Handler on the
				// copy read from the list would leave the list unchanged. On a missed lookup,
				// TryGetValue leaves handler null.
				Entries[entryIdx] = new Entry( ) { Guid = Entries[entryIdx].Guid, Handler = handler };
			}
		}

		public override bool Validate( )
		{
			bool allValid = base.Validate( );
			// If the base check fails, missing sub-handlers are not logged.
			if( allValid == false )
				return allValid;

			allValid = true;
			foreach( Entry entry in Entries )
			{
				if( entry.Handler == null )
				{
					XDebug.LogWarning( "Failed to find CrucibleEventHandler with GUID: {0} in {1}", entry.Guid, this );
					allValid = false;
				}
			}

			return allValid;
		}

		public override string ToString( )
		{
			return String.Format( "CrucibleEventAllOf({0})[{1}]", this.Name, this.Guid );
		}

		public struct Entry
		{
			public BrisaTec.GUID Guid;
			[NonSerialized] public CrucibleEventTableHandler Handler;
		}
	}
}
