/*
 * Loads the store display entries from the StoreDisplay JSON resource and links each entry to its
 * store SKU by GUID. It then computes a CRC32 checksum, logs it and backs the data up. The
 * StoreSkuDatabase singleton must already be loaded, because linking reads its ByGuid table.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class StoreDisplayData
	{
		public string Name;
		public GUID ItemLinkGuid;
		public string ProductDescription;
		public string ProductArt;
		public string ProductArtHighlight;
		public string DisplayName;
		public string ProductPrefab;
		public List<Currency> CurrencyFilter;
		public string ExtraText;
		public string DisplayPrefab;
		public string InfoText;

		/// <summary>
		/// Not read from JSON but filled in by PostProcess. It stays null when ItemLinkGuid is
		/// GUID.Invalid or matches no SKU.
		/// </summary>
		[NonSerialized]
		public StoreSkuData ItemLink;
	}

	public class StoreDisplayDatabase : MTSingleton< StoreDisplayDatabase >, ISingleton
	{
		[OmitFromChecksum] private const string filename = "StoreDisplay";

		public List<StoreDisplayData> Entries = new List<StoreDisplayData>();

		[OmitFromChecksum] public uint checksum;

		public ISingleton Init()
		{
			return LoadFromResource();
		}

		public static StoreDisplayDatabase LoadFromResource()
		{
			StoreDisplayDatabase newInst = Json.FromJsonResouceFile< StoreDisplayDatabase >( filename, true, Json.OptionFlags.PerformVersioning );
			setPendingInstance( newInst );
			newInst.PostProcess();

			return newInst;
		}

		private void PostProcess()
		{
			foreach( var displayData in Entries )
			{
				// Entries with GUID.Invalid are skipped without a warning. Only a valid GUID with
				// no matching SKU fails the verify, and loading continues either way.
				if( displayData.ItemLinkGuid != GUID.Invalid && !MTSingleton< StoreSkuDatabase >.Instance.ByGuid.TryGetValue( displayData.ItemLinkGuid, out displayData.ItemLink ) )
				{
					XDebug.Verify( false, "Failed to find store sku {0} for store display entry: {1}", displayData.ItemLinkGuid, displayData.Name );
				}
			}

			// The checksum is taken after linking, then logged and handed to the backup together
			// with the data.
			checksum = CRC32.AddObject( this );

			XDebug.Log( "StoreDisplayDatabase count: {0}   crc: {1:x}", Entries.Count, checksum );

			GameDatabase.Backup( this, filename, checksum );
		}

		public StoreDisplayData GetByName( string key )
		{
			// This is a linear scan. It returns null when no entry has the name, and the first
			// match when names repeat.
			return Entries.FirstOrDefault( ii => ii.Name == key );
		}
	}
}
