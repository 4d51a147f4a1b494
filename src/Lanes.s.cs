/*
 * Holds one team's board lanes. An SLanes value keeps one SLane slot per lane, each with at most
 * one creature and one enchantment. A parallel list of SLaneEntity objects lets a lane itself act
 * as an action target. Init or the first JSON step builds both lists, but only for the primary
 * player; other players keep a null list, and IsValid reports false for them. After a JSON load,
 * OnAfterJsonDeserialize1Self must run before OnAfterJsonDeserialize2Post, because the second
 * walks the lane list without a null check. Turn hooks, Checksum and Print walk the lanes in index
 * order, creature before enchantment.
 */
using System;
using System.Collections.Generic;
using System.Text;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// A lane as a targetable entity, identified by team and lane index. It carries no card, card
	/// data or value store, and Checksum passes the running value through unchanged, so a lane adds
	/// nothing to state hashes.
	/// </summary>
	public class SLaneEntity : SEntity, ISEntity
	{
		private SGame sgame;
		private IID iid;
		private int team;
		private int lane;

		public SLaneEntity( SGame sgame, int team, int lane )
		{
			// Asks the game for a static IID keyed by the lane type, the team and the lane index.
			this.iid = sgame.CreateStaticIID( SGame.StaticIIDType.Lane, team, lane );
			this.sgame = sgame;
			this.team = team;
			this.lane = lane;
		}

		public override ISEntity				ISEntity					{ get { return this; } }
		public IID								Iid							{ get { return this.iid; } }
		public string							Desc						{ get { return string.Format( "SLaneEntity [Team:{0} Index:{1} IID:{2}]", team, lane, iid ); } }
		public SGame							SGame						{ get { return this.sgame; } }
		/// <summary>
		/// The owning player is resolved by the game from the lane's team and index, unlike
		/// GetTeamIndex, which ignores its argument and returns the stored team.
		/// </summary>
		public int								GetPlayerIdx( SGame sgame )	{ return sgame.getPlayerIdx( ActionTarget.Type.Lane, team, lane ); }
		public int								GetTeamIndex( SGame sgame )	{ return team; }
		public int								TeamIndex					{ get { return this.team; } }
		public bool								HasCard						{ get { return false; } }
		public SCard							SCard						{ get { return null; } }
		public GUID								CardGuid					{ get { return GUID.Invalid; } }
		public CardData							CardData					{ get { return null; } }
		public TargetZone						Zone						{ get { return TargetZone.InPlay; } }
		/// <summary>
		/// Builds a new SAbilities on each access, so nothing added through it is kept on the lane.
		/// </summary>
		public SAbilities						Abilities					{ get { return new SAbilities(); } }
		public bool								HasEffectFlag( CardEffectFlagSet flag )		{ return false; } 
		public int								Lane						{ get { return this.lane; } }
		public ActionTarget.Type				ActionTargetType			{ get { return ActionTarget.Type.Lane; } }
		public ActionTarget						BuildActionTarget()			{ return ActionTarget.BuildLane( team, lane ); }
		public uint								Checksum( uint cur, ChecksumFlags checksumFlags )				{ return cur; }
		public void								OnAddOrRemoveAbilities( ref AddOrRemoveAbilityContext context )	{}

		bool									ISEntity.ImplementsValuesStore							{ get { return false; } }
		SValueStore								ISEntity.ValueStoreImmutable							{ get { return default( SValueStore ); } }
		SValueStore								ISEntity.ValueStoreMutable								{ get { return default( SValueStore ); } }

		public override string ToString()
		{
			return string.Format( "SLaneEntity (team:{0}, IID:{1}, index:{2})", team, iid, lane );
		}
	}

	/// <summary>
	/// One lane slot. Reading it through a list indexer returns a copy of the struct, so SLanes
	/// changes a slot by writing a whole new SLane back rather than setting fields in place.
	/// </summary>
	[Serializable]
	public struct SLane
	{
		public SCreature						creature;
		public SLaneEnchantment					enchantment;

		public SLane( SCreature creature, SLaneEnchantment enchantment )
		{
			this.creature		= creature;
			this.enchantment	= enchantment;
		}

		/// <summary>
		/// First load step: forwards to the creature, then to the enchantment, skips empty slots,
		/// and stops at the first occupant that returns false.
		/// </summary>
		public bool OnAfterJsonDeserialize1Self( SGame sgame, SPlayer splayer )
		{
			if( null != creature )										{ if( !creature.OnAfterJsonDeserialize1Self( sgame, splayer ) )			{ return false; } }
			if( null != enchantment )									{ if( !enchantment.OnAfterJsonDeserialize1Self( sgame, splayer ) )		{ return false; } }
			return true;
		}

		/// <summary>
		/// Follows the same creature-then-enchantment order and early exit as the first step.
		/// </summary>
		public bool OnAfterJsonDeserialize2Post( SGame sgame, SPlayer splayer )
		{  
			if( null != creature )										{ if( !creature.OnAfterJsonDeserialize2Post( sgame, splayer ) )			{ return false; } }
			if( null != enchantment )									{ if( !enchantment.OnAfterJsonDeserialize2Post( sgame, splayer ) )		{ return false; } }
			return true;
		}
	}

	[Serializable]
	public struct SLanes
	{
		/// <summary>
		/// NonSerialized keeps the list out of binary serialization, while SerializeToJson includes
		/// it in JSON. The list is null for non-primary players and for a default SLanes value.
		/// </summary>
		[NonSerialized]					[SerializeToJson]
		private List<SLane>						lanes;

		/// <summary>
		/// Never saved; Init or the first JSON step rebuilds it with one entity per lane, and Clone
		/// shares it by reference.
		/// </summary>
		[NonSerialized]
		private List<SLaneEntity>				laneEntities;

		public const int						IndexInvalid				= -1;

		/// <summary>
		/// Count, the indexer and IsValidIdx all read lanes, so they need IsValid to be true first.
		/// </summary>
		public int								Count						{ get { return lanes.Count; } }
		public SLane							this[ int ii ]				{ get {	return lanes[ii]; } } 
		public bool								IsValid						{ get { return null != lanes; } }
		/// <summary>
		/// With three lanes, indexes 0 to 2 pass, while -1 and 3 fail.
		/// </summary>
		public bool								IsValidIdx( int ii )		{ return ii >= 0 && ii < lanes.Count; }

		/// <summary>
		/// Setup for a fresh game: gives the primary player LanesPerSide empty slots and one
		/// matching entity per lane, each tagged with that player's team. Returns without touching
		/// either list when the game is missing.
		/// </summary>
		public void Init( SPlayer player )
		{
			SGame sgame = player.SGame;
			if( !XDebug.Verify( sgame != null ) )											{ return; }

			if( !player.IsPrimaryPlayer )													{ return; } // Lanes are only stored in the 0 index.

			int team = sgame.GetTeamIndex( player.Index );
			int lanesPerSide = sgame.LanesPerSide;

			this.lanes		= new List<SLane>( lanesPerSide );
			this.laneEntities = new List<SLaneEntity>( lanesPerSide );

			for( int laneIdx = 0; laneIdx < lanesPerSide; ++laneIdx )
			{
				this.lanes.Add( new SLane( null, null ) );
				this.laneEntities.Add( new SLaneEntity( sgame, team, laneIdx ) );
			}

		}

		/// <summary>
		/// Rebuilds the runtime side after a JSON load. A save without lanes gets LanesPerSide
		/// empty slots. Entities are then recreated from the loaded slot count, so a save with two
		/// lanes yields two entities whatever LanesPerSide is. If a slot fails, the method returns
		/// false before entities exist for that lane or any later lane.
		/// </summary>
		public bool OnAfterJsonDeserialize1Self( SPlayer player )
		{
			SGame sgame = player.SGame;
			if( !XDebug.Verify( sgame != null ) )											{ return false; }

			if( !player.IsPrimaryPlayer )													{ return true; } // Lanes are only stored in the 0 index.

			int team = sgame.GetTeamIndex( player.Index );

			if( null == lanes )
			{
				int lanesPerSide = sgame.LanesPerSide;
				this.lanes		= new List<SLane>( lanesPerSide );
				for( int laneIdx = 0; laneIdx < lanesPerSide; ++laneIdx )
				{
					this.lanes.Add( new SLane(null, null) );
				}
			}

			this.laneEntities = new List<SLaneEntity>( this.lanes.Count );

			for( int laneIdx = 0; laneIdx < lanes.Count; ++laneIdx )
			{
				if( !lanes[ laneIdx ].OnAfterJsonDeserialize1Self( sgame, player ) ) { return false; }
				this.laneEntities.Add( new SLaneEntity( sgame, team, laneIdx ) );

			}

			return true;
		}

		public bool OnAfterJsonDeserialize2Post( SPlayer player )
		{
			SGame sgame = player.SGame;

			if( !player.IsPrimaryPlayer )													{ return true; } // Lanes are only stored in the 0 index.

			// Iterates lanes without a null check, so the first step must already have set them
			// for the primary player.
			foreach( SLane lane in lanes )													{ if( !lane.OnAfterJsonDeserialize2Post( sgame, player ) ) { return false; } }

			return true;
		}

		/// <summary>
		/// Asks the game whether playerIndex may control this lane, passing the lane's owner and
		/// team taken from the stored entity. An out-of-range index fails verification and returns
		/// false.
		/// </summary>
		public bool CanControl( SGame sgame, int playerIndex, int laneIndex )
		{
			if( !XDebug.Verify( IsValidIdx( laneIndex ) ) )		{ return false; }

			SLaneEntity le = this.laneEntities[ laneIndex ];
			return sgame.CanControl( playerIndex, le.GetPlayerIdx( sgame ), le.TeamIndex, laneIndex );
		}

		/// <summary>
		/// Only a null entity list is checked here; the caller must pass an in-range laneIndex.
		/// </summary>
		public SLaneEntity GetLaneEntity( int laneIndex )
		{
			if( !XDebug.Verify( this.laneEntities != null ) )	{ return null; }
			
			return this.laneEntities[ laneIndex ];
		}

		/// <summary>
		/// An out-of-range index returns null without a verification failure. A creature whose IID
		/// is invalid fails verification and is also reported as null.
		/// </summary>
		public SCreature GetCreature( int ii )
		{
			if( !IsValidIdx( ii ) )										{ return null; }
			else
			{
				SCreature creature = lanes[ ii ].creature;
				if( null != creature )
				{
					if( !XDebug.Verify( creature.Iid.IsValid ) )		{ return null; }
				}
				return creature;
			}
		}

		/// <summary>
		/// Places a creature in an empty slot, keeps any enchantment already there, and records the
		/// lane on the creature so RemoveCreature can find it later. An invalid index, a null
		/// creature or an occupied slot leaves everything unchanged.
		/// </summary>
		public void SetCreature( int ii, SCreature creature )
		{
			if( !XDebug.Verify( IsValidIdx(ii) && null != creature ) )				{ return; }
			if( !XDebug.Verify( null == lanes[ii].creature ) )						{ return; } // Lane already has a creature. Shouldn't happen.

			this.lanes[ ii ]		= new SLane( creature, lanes[ii].enchantment );
			creature.lane			= ii;
		}

		/// <summary>
		/// Finds the slot through creature.lane and clears it only if that slot holds this same
		/// creature; the enchantment stays.
		/// </summary>
		public void RemoveCreature( SCreature creature )
		{
			if( !XDebug.Verify( null != creature && IsValidIdx( creature.lane ) ) )			{ return; }
			if( !XDebug.Verify( lanes[creature.lane].creature == creature ) )				{ return; }

			this.lanes[ creature.lane ]	= new SLane( null, lanes[ creature.lane ].enchantment );
			// Shifts the stored lane down by 20. For example, lane 2 becomes -18, which IsValidIdx
			// rejects, so removing the same creature a second time fails the first check.
			creature.lane				-= 20;
		}

		/// <summary>
		/// Follows the same rules as GetCreature, but for the enchantment slot.
		/// </summary>
		public SLaneEnchantment GetEnchantment( int ii )
		{
			if( !IsValidIdx( ii ) )										{ return null; }
			else
			{
				SLaneEnchantment enchantment = lanes[ ii ].enchantment;
				if( null != enchantment )
				{
					if( !XDebug.Verify( enchantment.Iid.IsValid ) )		{ return null; }
				}
				return enchantment;
			}
		}

		/// <summary>
		/// Enchantment counterpart of SetCreature: keeps the lane's creature and records the lane
		/// on the enchantment.
		/// </summary>
		public void SetEnchantment( int ii, SLaneEnchantment enchantment )
		{
			if( !XDebug.Verify( IsValidIdx(ii) && null != enchantment ) )				{ return; }
			if( !XDebug.Verify( null == lanes[ii].enchantment ) )						{ return; } // Lane already has an enchantment. Shouldn't happen.

			this.lanes[ ii ]		= new SLane( lanes[ii].creature, enchantment );
			enchantment.lane		= ii;
		}

		public void RemoveEnchantment( SLaneEnchantment enchantment )
		{
			if( !XDebug.Verify( null != enchantment && IsValidIdx( enchantment.lane ) ) )			{ return; }
			if( !XDebug.Verify( lanes[enchantment.lane].enchantment == enchantment ) )				{ return; }

			this.lanes[ enchantment.lane ]	= new SLane( lanes[ enchantment.lane ].creature, null );
			// Applies the same shift as for creatures; for example, lane 0 becomes -20.
			enchantment.lane				-= 20;
		}

		/// <summary>
		/// Copies the slot list and clones each occupant that has a valid IID; an occupant with an
		/// invalid IID becomes an empty slot in the copy. A default source gives a clone whose two
		/// lists are both null.
		/// </summary>
		public SLanes Clone( SGame sgame )
		{
			SLanes clone = new SLanes();

			if( lanes != null )
			{
				clone.lanes = new List<SLane>( lanes.Count );
				clone.laneEntities = this.laneEntities; // laneEntities can be shared between at least Clone and SActionCloneState

				for( int lane = 0; lane < lanes.Count; ++lane)
				{
					SLane origLane = this.lanes[ lane ];
					SCreature creature = ( null != origLane.creature && origLane.creature.Iid.IsValid ) ? origLane.creature.Clone( sgame ) : null;
					SLaneEnchantment enchantment = ( null != origLane.enchantment && origLane.enchantment.Iid.IsValid ) ? origLane.enchantment.Clone( sgame ) : null;
					clone.lanes.Add( new SLane( creature, enchantment ) );
				}
			}

			return clone;
		}

		/// <summary>
		/// Lazy sequence of the creatures in occupied slots, in lane order; it is empty when lanes
		/// is null.
		/// </summary>
		public IEnumerable<SCreature>			Creatures
		{
			get
			{
				if( null != lanes )
				{
					foreach( SLane lane in lanes )
					{
						if( lane.creature != null )
						{
							yield return lane.creature;
						}
					}
				}
			}
		}

		/// <summary>
		/// In each lane, the creature's hook runs before the enchantment's.
		/// </summary>
		public void BeginPlayPhase( SGame sgame, bool activeTurn )
		{
			if( null != lanes )
			{
				for( int ii = 0; ii < lanes.Count; ++ii )
				{
					SCreature	creature = lanes[ ii ].creature;		if( null != creature ) { creature.BeginPlayPhase( sgame, activeTurn ); }

					SLaneEnchantment enchantment = lanes[ ii ].enchantment;
					if( null != enchantment ) { enchantment.BeginPlayPhase( sgame, activeTurn ); }
				}
			}
		}

		/// <summary>
		/// Applies only to creatures; enchantments are skipped.
		/// </summary>
		public void Blight( SGame sgame )
		{
			if( null != lanes )
			{
				for( int ii = 0; ii < lanes.Count; ++ii )
				{
					SCreature	creature = lanes[ ii ].creature;		if( null != creature ) { creature.Blight( sgame ); }
				}
			}
		}

		/// <summary>
		/// The end-of-phase hooks run for every lane before any regeneration starts, and
		/// regeneration happens only on the active turn.
		/// </summary>
		public void EndPlayPhase( SGame sgame, bool activeTurn )
		{
			if( null != lanes )
			{
				for( int ii = 0; ii < lanes.Count; ++ii )
				{ 
					SCreature	creature = lanes[ ii ].creature;		if( null != creature ) { creature.EndPlayPhase( sgame, activeTurn ); }

					SLaneEnchantment enchantment = lanes[ ii ].enchantment;		
					if( null != enchantment ) { enchantment.EndPlayPhase( sgame, activeTurn ); }
				}

				if( activeTurn )
				{
					foreach( SCreature creature in Creatures )
					{
						creature.Regenerate(sgame);
					}
				}
			}
		}

		/// <summary>
		/// Finalizes only on the active turn; on the other turn nothing is called.
		/// </summary>
		public void FinalizeEndTurn( SGame sgame, bool isActiveTurn )
		{
			if( null != lanes && isActiveTurn )
			{
				foreach( SCreature creature in Creatures )
				{
					creature.FinalizeEndTurn(sgame, isActiveTurn);
				}
			}
		}

		/// <summary>
		/// Folds each creature, then each enchantment, into crc in lane order. Empty slots add
		/// nothing, and the lane index itself is not hashed, only the occupants in sequence.
		/// </summary>
		public uint Checksum( uint crc, ChecksumFlags checksumFlags )
		{
			if( null != lanes )
			{
				for( int ii = 0; ii < lanes.Count; ++ii )
				{
					if( lanes[ ii ].creature != null )
					{
						crc = lanes[ ii ].creature.Checksum( crc, checksumFlags );
					}

					if( lanes[ ii ].enchantment != null )
					{
						crc = lanes[ ii ].enchantment.Checksum( crc, checksumFlags );
					}
				}
			}

			return crc;
		}

		/// <summary>
		/// Writes a readable dump while passing crc through each occupant's Print, in the same lane
		/// order and creature-then-enchantment order as Checksum. Empty lanes print nothing, and a
		/// null lane list prints not even the header.
		/// </summary>
		public uint Print( StringBuilder strb, uint cur, ChecksumFlags checksumFlags )
		{
			uint crc = cur;

			if( null != lanes )
			{
				strb.Append( "Lanes:\n" );

				for( int ii = 0; ii < lanes.Count; ++ii )
				{
					SCreature creature = lanes[ ii ].creature;
					SLaneEnchantment enchantment = lanes[ ii ].enchantment;

					if( creature != null || enchantment != null )
					{
						strb.AppendFormat( "Lane: {0}\n", ii );

						if( creature != null )
						{
							strb.Append( "Creature:\n" );
							crc = creature.Print( strb, crc, checksumFlags );
						}

						if( enchantment != null )
						{
							strb.Append( "Lane enchantment:\n" );
							crc = enchantment.Print( strb, crc, checksumFlags );
						}
					}
				}
			}

			return crc;
		}
	}

}
