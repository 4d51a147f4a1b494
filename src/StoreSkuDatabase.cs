/*
 * Defines a store SKU, with prices per currency, refund penalty, purchase cap, offer duration,
 * action and the action's parameter. It also defines the database that loads every SKU from the
 * StoreSku JSON resource, keyed by GUID. After loading, each SKU parses its ActionValue into
 * ActionValueInt; the database then computes a CRC32 checksum, logs it and backs itself up. Get
 * returns a SKU by GUID and logs a warning when the GUID is absent.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class StoreSkuData
	{
		public GUID Guid;
		public string Name;
		public int PriceGold;
		public int PriceMythril;
		public int PriceEmblem;
		public decimal PriceUsd;
		public int RefundPenaltyMythril;
		public string Description;
		public int PurchaseCap;
		public TimeSpan OfferDuration;
		public StoreAction Action;
		public string ActionValue;

		/// <summary>
		/// Not serialized. PostProcess derives it from ActionValue, and it is 0 when ActionValue is
		/// not an integer.
		/// </summary>
		[NonSerialized] public int ActionValueInt;

		public uint ShortId
		{
			get
			{
				// Takes the low 32 bits of the GUID's 64-bit value, so two distinct GUIDs can
				// share a ShortId.
				return Guid.ToUInt64().GetLowDword();
			}
		}

		public bool IsFree
		{
			get
			{
				// A SKU counts as free only when all four prices are zero, so one with only a
				// dollar price is not free.
				return PriceGold == 0
					&& PriceMythril == 0
					&& PriceEmblem == 0
					&& PriceUsd == 0m;
			}
		}

		public void PostProcess()
		{
			int.TryParse( ActionValue, out ActionValueInt );
		}

		public int GetPrice( Currency currency )
		{
			switch( currency )
			{
			case Currency.Gold: return PriceGold;
			case Currency.Mythril: return PriceMythril;
			case Currency.Emblem: return PriceEmblem;
			// Essence and unhandled currencies both report a price of 0 after a failed verify.
			case Currency.Essence: XDebug.Verify( false, "Store items don't cost essence" ); return 0;

			default:
				XDebug.Verify( false, "Unhandled currency: {0}", currency );
				return 0;
			}
		}
	}

	public class StoreSkuDatabase : MTSingleton< StoreSkuDatabase >, ISingleton
	{
		[OmitFromChecksum] private const string filename = "StoreSku";

		public Dictionary<GUID, StoreSkuData> ByGuid = new Dictionary<GUID, StoreSkuData>();

		[OmitFromChecksum] public uint checksum;

		public ISingleton Init()
		{
			return LoadFromResource();
		}

		public static StoreSkuDatabase LoadFromResource()
		{
			StoreSkuDatabase newInst = Json.FromJsonResouceFile< StoreSkuDatabase >( filename, true, Json.OptionFlags.PerformVersioning );
			setPendingInstance( newInst );
			newInst.PostProcess();

			return newInst;
		}

		public StoreSkuData Get( GUID guid, string debugSource = "" )
		{
			StoreSkuData item;
			if( !ByGuid.TryGetValue( guid, out item ) )
			{
				XDebug.LogWarning( "StoreData: GUID[{0}, 0x{1}] not found. Source:{2}", guid, guid.value.ToString( "X" ), debugSource );
			}

			// Returns null when the GUID is missing, after the warning.
			return item;
		}

		private void PostProcess()
		{
			foreach( var sd in ByGuid.Values )
			{
				sd.PostProcess();
			}

			checksum = CRC32.AddObject( this );

			XDebug.Log( "StoreDatabase count: {0}   crc: {1:x}", ByGuid.Count, checksum );

			GameDatabase.Backup( this, filename, checksum );
		}
	}
}
