/*
 * Holds one crucible run: its layout, deck, loss counts, node states, current node and game, start
 * time and completion flag.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class CrucibleState
	{
		public DBID Id;
		public GUID LayoutGuid;
		public Deck Deck;

		public int LossCount;
		public int LossCountCap;

		public List< CrucibleNodeState > Nodes = new List< CrucibleNodeState >( );
		public int CurrentNodeId;
		public DBID CurrentSGameId;

		public DateTime StartTime;
		public bool IsComplete;



		public CrucibleState( )
		{
			// Deserialization
		}

		public CrucibleState( DBID id, GUID layoutGuid, Deck deck )
		{
			Id = id;
			LayoutGuid = layoutGuid;
			Deck = deck;
			// Only this constructor stamps the start time, in UTC; the parameterless one leaves it
			// to deserialization.
			StartTime = DateTime.UtcNow;
		}
	}
}
