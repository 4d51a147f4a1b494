/*
 * Picks one sub-handler by weight and forwards to it. Each entry holds a GUID and a weight.
 * InternalPostProcess resolves valid GUIDs to handlers through CrucibleEventTable.Instance.ByGuid.
 * Validate rejects duplicate GUIDs, unresolved valid GUIDs and an empty list. InitializeNodeState
 * picks with an Rng seeded from the node's EventSeed, while Evaluate picks with the context's Rng.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class CrucibleEventOneOf : CrucibleEventTableHandler
	{
		public readonly List< Entry > Entries = new List< Entry >( );

		public struct Entry
		{
			public BrisaTec.GUID Guid;
			[NonSerialized] public CrucibleEventTableHandler Handler;
			public int Weight;
		}

		private CrucibleEventOneOf( ) : base( null )
		{ }

		// Constructors

		public CrucibleEventOneOf( CrucibleEventTableHandlerBaseArguments baseArgs )
			: base( baseArgs )
		{
		}

		public void Add( BrisaTec.GUID subentryGuid, int weight )
		{
			Entries.Add( new Entry( ) { Guid = subentryGuid, Weight = weight } );
		}

		public override void InitializeNodeState( CrucibleNodeState nodeState )
		{
			base.InitializeNodeState( nodeState );
			// Seeding from the node rather than from the context makes this pick separately from
			// the one Evaluate makes; the 64-bit EventSeed is cast down to uint.
			var rng = new Rng( (uint)nodeState.EventSeed );
			var handler = PickHandler( rng );
			if( handler != null )
				handler.InitializeNodeState( nodeState );
		}

		public override void Evaluate( SCrucibleEventContext context )
		{
			var handler = PickHandler( context.Rng );
			if( handler != null )
				handler.Evaluate( context );
		}

		private CrucibleEventTableHandler PickHandler( Rng rng )
		{
			Picker<Entry> picker = new Picker<Entry>( GetWeight );
			picker.AddRange( Entries );
			// An entry whose GUID is invalid or unresolved still takes part in the pick but yields
			// a null handler, which both callers treat as doing nothing.
			return picker.Pick( rng ).Handler;
		}

		private static int GetWeight( Entry entry )
		{
			return entry.Weight;
		}

		protected override void InternalPostProcess( )
		{
			base.InternalPostProcess( );

			//Transform into Valid nodes
			var ctDic = CrucibleEventTable.Instance.ByGuid;
			for( int entryIdx = 0; entryIdx < Entries.Count; ++entryIdx )
			{
				Entry entry = Entries[entryIdx];

				// Entries with an invalid GUID keep a null Handler and log no warning.
				if( entry.Guid.IsValid )
				{
					//update all our entries
					CrucibleEventTableHandler handler;
					if( XDebug.Verify( ctDic.TryGetValue( Entries[entryIdx].Guid, out handler ) ) )
					{
						Entries[entryIdx] = new Entry( )
						{
							Guid = Entries[entryIdx].Guid,
							Handler = handler,
							Weight = Entries[entryIdx].Weight
						};
					}
					else
					{
						XDebug.LogWarning( "{0} failed to find subentry guid: {1}", this, Entries[entryIdx].Guid );
					}
				}
			}
		}

		public override bool Validate( )
		{
			bool allValid = base.Validate( );
			if( allValid == false )
				return allValid;

			allValid = true;

			//Cloned? Check!
			//Firstly, all guids are unique.
			HashSet< GUID > entrySet = new HashSet< GUID >( );
			foreach( Entry entry in Entries )
			{
				// HashSet.Add returns false for a repeat, so for entries A, A the second logs a
				// warning and the result becomes false.
				if( XDebug.Verify( entrySet.Add( entry.Guid ) ) == false )
				{
					XDebug.LogWarning( "{0} duplicate guid entry: {1}", this, entry.Guid );
					allValid = false;
				}

				if( entry.Guid.IsValid && entry.Handler == null )
				{
					allValid = false;
				}
			}

			//Don't allow empty ones...
			allValid &= Entries.Count > 0;

			return allValid;
		}

		public override string ToString( )
		{
			return String.Format( "CrucibleEventOneOf({0}[{1}])", this.Name, this.Guid );
		}
	}
}
