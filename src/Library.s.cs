/*
 * Describes cards held in a player's library. SLibSetupCard is a starting deck entry. SLibCard
 * records a card's GUID, IID, burn state, flags and a per-player reveal bitmask, and resolves its
 * CardData from the card database. SLibCardEntity exposes a library card as a targetable entity
 * with its own persistent abilities. After a JSON load, SLibCard.OnAfterJsonDeserialize1Self
 * assigns any missing IID and reloads the card data.
 */
using UnityEngine;
using System;
using System.Text;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	// SLibSetupCard - This is a simple description of a starting library card.
	[Serializable]
	public struct SLibSetupCard
	{
		public readonly GUID						cardguid;
		public readonly bool						phantom;

		public SLibSetupCard( GUID guid, bool phant )
		{
			this.cardguid						= guid;
			this.phantom						= phant;
		}
	}

	// SLibCard - Signifies a card (card GUID) known to be in library (based on IID).
	// revealed - A bit set of all the players that actually know the cards location.
	[Serializable]
	public struct SLibCard
	{
		public GUID								Guid						{ get { return this.cardguid; } }
		/// <summary>
		/// Resolved from cardguid by the main constructor, and again by the first JSON step.
		/// </summary>
		public CardData							Data						{ get; private set; }
		public CardFlags						Flags						{ get { return this.flags; } }


		public SLibCard( SLibCard other )
		{
			this.iid							= other.iid;
			this.revealed						= other.revealed;
			this.BurnState						= other.BurnState;
			this.cardguid						= other.cardguid;
			this.flags							= other.flags;
			this.Data							= other.Data;
		}

		/// <summary>
		/// Looks the data up only for a valid GUID and falls back to CardData.Invalid, so Data is
		/// never null after this constructor. By default, revealed marks no player.
		/// </summary>
		public 									SLibCard( IID iid, GUID cardguid, BurnState burnState, uint revealed = 0, CardFlags flags  = CardFlags.None )
		{
			this.iid							= iid;
			this.cardguid						= cardguid;
			this.flags							= flags;

			Data = null;
			if( cardguid != GUID.Invalid )
			{
				Data = MTSingleton< CardDatabase >.Instance.GetCardData( cardguid, "SLibCard" );
			}
			if( null == Data )
			{
				Data = CardData.Invalid;
			}
			this.BurnState						= burnState;
			this.revealed						= revealed;
		}


		/// <summary>
		/// Hashes the GUID, IID, reveal mask and burn state (cast to float) in that order. CardData
		/// is not hashed. Flags are added only when set, so a card with CardFlags.None hashes as if
		/// it had no flags field.
		/// </summary>
		public uint Checksum( uint cur, ChecksumFlags checksumFlags )
		{
			uint crc = cur;

			crc = CRC32.Add(		this.Guid, crc );
			crc = CRC32.Add(		this.iid.value, crc );
			crc = CRC32.Add(		this.revealed, crc );
			crc = CRC32.Add(		(float) BurnState, crc );

			if( this.flags != CardFlags.None )
			{
				crc = CRC32.Add(	(uint) flags, crc );
			}

			return crc;
		}

		/// <summary>
		/// Adds the same fields in the same order as Checksum, so both return the same value for
		/// the same starting crc. Each output line shows the running crc in hex just after that
		/// field is added.
		/// </summary>
		public uint Print( StringBuilder strb, uint cur, ChecksumFlags checksumFlags )
		{
			uint crc = cur;

			strb.AppendFormat(	"Guid: {0} [{1:x}]\n", Guid, ( crc = CRC32.Add(		this.Guid, crc ) ) );
			strb.AppendFormat(	"IID: {0} [{1:x}]\n", this.iid.value, ( crc = CRC32.Add(		this.iid.value, crc ) ) );
			strb.AppendFormat(	"revealed: {0} [{1:x}]\n", this.revealed, ( crc = CRC32.Add(		this.revealed, crc ) ) );
			strb.AppendFormat(	"BurnState: {0} [{1:x}]\n", this.BurnState, ( crc = CRC32.Add(		(float) BurnState, crc ) ) );

			if( this.flags != CardFlags.None )
			{
				strb.AppendFormat( "Flags: {0} [{1:x}]\n", flags, ( crc = CRC32.Add( (uint) flags, crc ) ) );
			}

			return crc;
		}

		/// <summary>
		/// Gives a card saved without an IID a newly generated one, then reloads Data. Unlike the
		/// constructor, a GUID missing from the database fails the load instead of falling back to
		/// CardData.Invalid.
		/// </summary>
		public bool OnAfterJsonDeserialize1Self( SGame sgame )
		{
			if( iid == IID.Invalid )	{ iid = sgame.GenerateIID();}

			Data = MTSingleton<CardDatabase>.Instance.GetCardData( cardguid, "Library::OnAfterJsonDeserialize" );
			if( !XDebug.Verify< GUID >( null != Data, "Card Database GUID[{0}] not found", cardguid ) ) { return false; }

			return true;
		}

		public bool OnAfterJsonDeserialize2Post()
		{
			return true;
		}

		/// <summary>
		/// Tests bit playerIndex of the mask. For example, revealed = 5 sets bits 0 and 2, so the
		/// result is true for players 0 and 2 and false for player 1.
		/// </summary>
		public bool IsRevealed( int playerIndex )
		{
			return ( revealed & ( 1 << playerIndex ) ) != 0;
		}

		[SerializeToJson]			private	GUID								cardguid;
		[OmitIfDefault]				public	uint								revealed;
		[OmitIfDefault]				public	BurnState							BurnState;

		[SerializeToJson]			[OmitIfDefault]
									public	CardFlags							flags;

									/// <summary>
									/// Replaced with a generated IID in the first JSON step when it
									/// loads as IID.Invalid.
									/// </summary>
									public	IID									iid;

		private static	int			fieldCount			=	 Extensions.GetFieldCount( typeof( SLibCard ) );
	}

	public class SLibCardEntity : SEntity, ISEntity
	{
		private IID								iid;
		private int								playerIndex;
		private CardData						cardData;
		private SAbilities						abilities;
		private BurnState						burnState;

		public IID								Iid							{ get { return this.iid; } }
		public string							Desc						{ get { return string.Format( "SLibCardEntity [Player:{0} IID:{1} GUID:{2}]", playerIndex, Iid, CardGuid ); } }

		public SGame							SGame						{ get { return null; } } // Not available, as the cardEntity may be actioned without an SGame.
		public int								GetPlayerIdx( SGame sgame )	{ return playerIndex; }
		/// <summary>
		/// Needs the sgame argument, unlike GetPlayerIdx, which ignores it.
		/// </summary>
		public int								GetTeamIndex( SGame sgame )	{ return sgame.GetTeamIndex( playerIndex ); }
		public bool								HasCard						{ get { return false; } }
		public SCard							SCard						{ get { return null; } }
		public GUID								CardGuid					{ get { return CardData.guid; } }
		public CardData							CardData					{ get { return cardData; } }
		public TargetZone						Zone						{ get { return TargetZone.Library; } }
		public SAbilities						Abilities					{ get { return abilities; } }
		public bool								HasEffectFlag( CardEffectFlagSet flag )		{ return false; } 
		public int								Lane						{ get { return -1; } }
		public ActionTarget.Type				ActionTargetType			{ get { return ActionTarget.Type.LibraryCard; } }
		public ActionTarget						BuildActionTarget()			{ return ActionTarget.BuildLibraryCard( iid, playerIndex, cardData.guid ); }

		public void								OnAddOrRemoveAbilities( ref AddOrRemoveAbilityContext context ) {}

		bool									ISEntity.ImplementsValuesStore							{ get { return false; } }
		SValueStore								ISEntity.ValueStoreImmutable							{ get { return default( SValueStore ); } }
		SValueStore								ISEntity.ValueStoreMutable								{ get { return default( SValueStore ); } }

		public uint								Checksum( uint cur, ChecksumFlags checksumFlags )		{ return cur; } // Invariant.
		public override ISEntity				ISEntity												{ get { return this; } }

		/// <summary>
		/// Asks the stored abilities for the list that applies to this card's data.
		/// </summary>
		public SCardAbility[]					GetAbilities()											{ return Abilities.GetAbilities( this.CardData ); }
		public BurnState						BurnState												{ get { return burnState; } }

		/// <summary>
		/// Looks the card data up by GUID, then forwards to the other constructor.
		/// </summary>
		public SLibCardEntity( SGame sgame, int playerIndex, IID iid, GUID guid, BurnState burnState, SCardAbility[] persistOutOfPlayAbilities )
			: this( sgame, playerIndex, iid, MTSingleton< CardDatabase >.Instance.GetCardData( guid, "" ), burnState, persistOutOfPlayAbilities )
		{}

		/// <summary>
		/// Adds persistent out-of-play abilities only when the IID is valid and card data exists;
		/// otherwise the abilities field keeps its default value.
		/// </summary>
		public SLibCardEntity( SGame sgame, int playerIndex, IID iid, CardData cardData, BurnState burnState, SCardAbility[] persistOutOfPlayAbilities )
		{
			this.iid							= iid;
			this.playerIndex					= playerIndex;
			this.cardData						= cardData;
			this.burnState						= burnState;

			if( iid != IID.Invalid && cardData != null )
			{
				abilities.AddPersistOutOfPlayAbilities( sgame, this, this.CardData, persistOutOfPlayAbilities );
			}
		}

		/// <summary>
		/// Adds more persistent abilities later, without the IID and card-data check that the
		/// constructor applies.
		/// </summary>
		public void								AddPersistOutOfPlayAbilities( SGame sgame, SCardAbility[] persistOutOfPlayAbilities )		{ abilities.AddPersistOutOfPlayAbilities( sgame, this, this.CardData, persistOutOfPlayAbilities ); }
		public bool								AddAbility( SCardAbility ability, ref AddOrRemoveAbilityContext context )					{ return abilities.AddAbility( this.CardData, ability, ref context ); }
	}

}
