using System;
using System.Collections;
using System.Collections.Generic;

using BrisaTec;
using BrisaTec.Util;


namespace BrisaTec.Ccg {


[Serializable]
public class GauntletDatabase {
	public struct GauntletLevel {
		public GauntletLevelData levelData;
		public List<GauntletData> stages;
	}

	public List<GauntletData> data;

	[NonSerialized] [OmitFromChecksum] public List<GauntletLevel> levels;

	[NonSerialized] [OmitFromChecksum] const string filename = "GauntletDb";
	[NonSerialized] [OmitFromChecksum] public uint checksum;

	void PostSerialize() {
		checksum = CRC32.AddObject( this, 0 );
		XDebug.Log( "GauntletDb: {0} rows   crc: {1:x}", data.Count, checksum );
		WorldDatabase.Backup( filename, this, checksum );
	}



	public void PostProcess( WorldDatabase wdb ) {
		#if !UNITY_SERVER
		levels = new List<GauntletLevel>();
		foreach ( var json in wdb.gauntletleveldb.data ) {
			var level = new GauntletLevel();
			level.levelData = json;
			level.stages = new List<GauntletData>();
			foreach ( var data2 in data ) {
				if ( data2.Level == json.Level ) {
					level.stages.Add( data2 );
				}
			}
			levels.Add( level );
		}
		#endif
	}



	public static GauntletDatabase LoadFromResource( WorldDatabase wdb ) {
		var vdb = Json.FromJsonResouceFile< GauntletDatabase >( filename, true, Json.OptionFlags.PerformVersioning );
		vdb.PostSerialize();
		return vdb;
	}



	public GauntletData GetStage( int level, int stage ) {
		--level;
		if ( XDebug.Verify( levels != null && level >= 0 && level < levels.Count && stage >= 0 && stage < levels[ level ].stages.Count ) ) {
			return levels[ level ].stages[ stage ];
		}
		return null;
	}



	public int GetNumStagesInLevel( int level ) {
		--level;
		if ( XDebug.Verify( levels != null && level >= 0 && level < levels.Count ) ) {
			return levels[ level ].stages.Count;
		}
		return 0;
	}



	public GauntletLevelData GetLevel( int level ) {
		--level;
		if ( XDebug.Verify( levels != null && level >= 0 && level < levels.Count && levels[ level ].levelData.Level == ( level + 1 ) ) ) {
			return levels[ level ].levelData;
		}
		return null;
	}



	public int GetNumLevels() {
		if ( XDebug.Verify( levels != null ) ) {
			return levels.Count;
		}
		return 0;
	}



}


[Serializable]
public class ArenaData {
	public int WinCount;
	public GUID Reward;
}

[Serializable]
public class ArenaDatabase {
	public List<ArenaData> data = new List<ArenaData>();

	[NonSerialized] [OmitFromChecksum] const string filename = "ArenaDb";
	[NonSerialized] [OmitFromChecksum] public uint checksum;

	void PostSerialize() {
		checksum = CRC32.AddObject( this, 0 );
		XDebug.Log( "ArenaDb: {0} rows   crc: {1:x}", data.Count, checksum );
		WorldDatabase.Backup( filename, this, checksum );
	}



	public void PostProcess( WorldDatabase wdb ) {
	}



	public static ArenaDatabase LoadFromResource( WorldDatabase wdb ) {
		var vdb = Json.FromJsonResouceFile< ArenaDatabase >( filename, true, Json.OptionFlags.PerformVersioning );
		vdb.PostSerialize();
		return vdb;
	}



	public GUID GetRewards( int winCount ) {
		if ( XDebug.Verify( data != null && winCount >= 0 && winCount < data.Count ) ) {
			return data[ winCount ].Reward;
		}
		return GUID.Invalid;
	}

}

[Serializable]
public class PlayerPortraitData {
	public string Name;
	public GUID Portrait;
	[OmitIfDefault] public bool DefaultUnlocked;
	[OmitIfDefault] public int RandomLootWeight;
	[OmitIfDefault] public bool Hidden;
	[OmitIfDefault] public string EmoteFont;
	[OmitIfDefault] public int EmoteFontSize;
	[OmitIfDefault] public uint EmoteColor;
	[OmitIfDefault] public string[] Emotes;
}


[Serializable]
public class PlayerPortraitDatabase : IEnumerable<PlayerPortraitData>, IEnumerable {
	public List<PlayerPortraitData> Data;

	[NonSerialized] [OmitFromChecksum] private static PlayerPortraitDatabase instance;
	[NonSerialized] [OmitFromChecksum] const string filename = "PlayerPortraitDb";

	PlayerPortraitDatabase() {
		instance = this;
	}

	void GenerateRandomPortraitLootTable() {
		var randomLootTable = MTSingleton< LootTableDatabase >.Instance.Get( MTSingleton< LootTableDatabase >.Instance.RandomPortraitTable );
		var randomUnownedLootTable = MTSingleton< LootTableDatabase >.Instance.Get( MTSingleton< LootTableDatabase >.Instance.RandomUnownedPortraitTable );
		if ( XDebug.Verify( randomLootTable != null ) && XDebug.Verify( randomUnownedLootTable != null ) ) {
			foreach ( var portrait in Data ) {
				if ( portrait.RandomLootWeight > 0 ) {
					randomLootTable.PickOneEntries.Add( CreatePortraitLootTableEntry( portrait ) );
					randomUnownedLootTable.PickOneEntries.Add( CreatePortraitLootTableEntry( portrait ) );
				}
			}
			randomLootTable.PostProcess();
			randomUnownedLootTable.PostProcess();
		}
	}
	static LootTableEntry CreatePortraitLootTableEntry( PlayerPortraitData portraitEntry ) {
		return new LootTableEntry { Guid = portraitEntry.Portrait, QuantityMin = 1, QuantityMax = 1, Weight = portraitEntry.RandomLootWeight };
	}

	[NonSerialized] [OmitFromChecksum] public Dictionary< GUID, PlayerPortraitData > ByGuid;
	void PostSerialize() {
		ByGuid = new Dictionary< GUID, PlayerPortraitData >();
		foreach ( var data in Data ) {
			if ( !ByGuid.ContainsKey( data.Portrait ) ) {
				ByGuid.Add( data.Portrait, data );
			} else {
				XDebug.LogWarning( "Duplicate portrait framing guid: {0}", data.Portrait );
			}
		}
		checksum = CRC32.AddObject( this, 0 );
		XDebug.Log( "PlayerPortraitDb count: {0}   crc: {1:x}", Data.Count, checksum );
		WorldDatabase.Backup( filename, this, checksum );
		GenerateRandomPortraitLootTable();
	}

	[NonSerialized] [OmitFromChecksum] public uint checksum;
	public static PlayerPortraitDatabase LoadFromResource( WorldDatabase wdb ) {
		var vdb = Json.FromJsonResouceFile< PlayerPortraitDatabase >( filename, true, Json.OptionFlags.PerformVersioning );
		vdb.PostSerialize();
		return vdb;
	}

	IEnumerator IEnumerable.GetEnumerator() {
		return ((IEnumerable)Data).GetEnumerator();
	}

	public IEnumerator< PlayerPortraitData > GetEnumerator() {
		return ((IEnumerable<PlayerPortraitData>)Data).GetEnumerator();
	}

	public PlayerPortraitData Get( GUID guid ) {
		PlayerPortraitData data;
		ByGuid.TryGetValue( guid, out data );
		return data;
	}
}




[Serializable]
public class CardbackData {
	public GUID Guid;
	public string Name;
	public string File;
	public CardbackType Type;
	public bool DefaultUnlocked;
	public int RandomLootWeight;
	public bool Hidden;
	public uint TintColor0;
	public uint TintColor1;
	public uint TintColor2;
	public string TintFile;
}

[Serializable]
public class CardbackDatabase : IEnumerable<CardbackData>, IEnumerable {
	public List<CardbackData> Data = new List<CardbackData>();
	public GUID RhinoDevCardback;
	public GUID PartnerCardback;
	public GUID PartnerCardtrim;

	[NonSerialized] [OmitFromChecksum] const string filename = "CardbackDb";
	[NonSerialized] [OmitFromChecksum] public uint checksum;

	[NonSerialized] [OmitFromChecksum] public Dictionary< GUID, CardbackData > ByGuid;

	static LootTableEntry CreateCardbackLootTableEntry( CardbackData cardbackEntry ) {
		return new LootTableEntry { Guid = cardbackEntry.Guid, QuantityMin = 1, QuantityMax = 1, Weight = cardbackEntry.RandomLootWeight };
	}

	void GenerateRandomCardbackLootTable() {
		var randomLootTable = MTSingleton< LootTableDatabase >.Instance.Get( MTSingleton< LootTableDatabase >.Instance.RandomCardbackTable );
		var randomUnownedLootTable = MTSingleton< LootTableDatabase >.Instance.Get( MTSingleton< LootTableDatabase >.Instance.RandomUnownedCardbackTable );

		if ( XDebug.Verify( ( randomLootTable != null ) && ( randomUnownedLootTable != null ) ) ) {
			foreach ( var cardback in Data ) {
				if ( cardback.RandomLootWeight > 0 ) {
					randomLootTable.PickOneEntries.Add( CreateCardbackLootTableEntry( cardback ) );
					randomUnownedLootTable.PickOneEntries.Add( CreateCardbackLootTableEntry( cardback ) );
				}
			}
			randomLootTable.PostProcess();
			randomUnownedLootTable.PostProcess();
		}
	}

	void GenerateSingleCardbackLootTables() {
		if ( !XDebug.Verify( MTSingleton< LootTableDatabase >.IsInstantiated ) ) {
			// no dbs, bail
			return;
		}
		foreach ( var cardback in Data ) {
			if ( string.IsNullOrEmpty( cardback.Name ) ) {
				continue;
			}
			var table = new StandardLootTable {
				// byte swap the normal guid to get the cardback single use loot table guid
				Guid = new GUID( BitMath.SwapBytes( cardback.Guid.value ) ),
				Name = $"CardbackSingle{cardback.Name}",
				PickAllEntries = new List< LootTableEntry > {
					new LootTableEntry {
						Guid = cardback.Guid,
						QuantityMin = 1,
						QuantityMax = 1,
						Weight = 1
					}
				}
			};
			MTSingleton< LootTableDatabase >.Instance.ByGuid.Add( table.Guid, table );
			table.PostProcess();
		}
	}

	void PostSerialize() {
		ByGuid = new Dictionary< GUID, CardbackData >();
		foreach ( var data in Data ) {
			ByGuid.Add( data.Guid, data );
		}
		checksum = CRC32.AddObject( this, 0 );
		XDebug.Log( "CardbackDb count: {0}   crc: {1:x}", Data.Count, checksum );
		WorldDatabase.Backup( filename, this, checksum );
		GenerateRandomCardbackLootTable();
		GenerateSingleCardbackLootTables();
	}

	public static CardbackDatabase LoadFromResource( WorldDatabase wdb ) {
		var vdb = Json.FromJsonResouceFile< CardbackDatabase >( filename, true, Json.OptionFlags.PerformVersioning );
		vdb.PostSerialize();
		return vdb;
	}

	IEnumerator IEnumerable.GetEnumerator() {
		return ((IEnumerable)Data).GetEnumerator();
	}

	public IEnumerator< CardbackData > GetEnumerator() {
		return ((IEnumerable<CardbackData>)Data).GetEnumerator();
	}

	public CardbackData Get( GUID guid ) {
		CardbackData data;
		ByGuid.TryGetValue( guid, out data );
		return data;
	}
}




[Serializable]
public class PreconDeckData {
	public GUID Guid;
	public string Name;
	public string Desc;
	public Deck Deck;
}

[Serializable]
public class PreconDecksDatabase : IEnumerable<PreconDeckData>, IEnumerable {
	public List<PreconDeckData> Data;

	[NonSerialized] [OmitFromChecksum] const string filename = "PreconDecksDb";
	[NonSerialized] [OmitFromChecksum] public uint checksum;

	[NonSerialized] [OmitFromChecksum] public Dictionary< GUID, PreconDeckData > ByGuid;
	void PostSerialize() {
		ByGuid = new Dictionary< GUID, PreconDeckData >();
		foreach ( var data in Data ) {
			ByGuid.Add( data.Guid, data );
		}
		checksum = CRC32.AddObject( this, 0 );
		XDebug.Log( "{0} count: {1}   crc: {2:x}", filename, Data.Count, checksum );
		WorldDatabase.Backup( filename, this, checksum );
	}

	public static PreconDecksDatabase LoadFromResource( WorldDatabase wdb ) {
		var vdb = Json.FromJsonResouceFile< PreconDecksDatabase >( filename, true, Json.OptionFlags.PerformVersioning );
		vdb.PostSerialize();
		return vdb;
	}

	IEnumerator IEnumerable.GetEnumerator() {
		return ((IEnumerable)Data).GetEnumerator();
	}

	public IEnumerator< PreconDeckData > GetEnumerator() {
		return ((IEnumerable<PreconDeckData>)Data).GetEnumerator();
	}

	public PreconDeckData Get( GUID guid ) {
		PreconDeckData data;
		ByGuid.TryGetValue( guid, out data );
		return data;
	}
}





[Serializable]
public class TagsDatabase {
	public Dictionary< string, int > Tags = new Dictionary< string, int >();

	[NonSerialized] [OmitFromChecksum] const string filename = "TagsDb";
	[NonSerialized] [OmitFromChecksum] public uint checksum;

	void PostSerialize() {
		checksum = CRC32.AddObject( this, 0 );
		XDebug.Log( "{0} count: {1}   crc: {2:x}", filename, Tags.Count, checksum );
		WorldDatabase.Backup( filename, this, checksum );
	}

	public static TagsDatabase LoadFromResource( WorldDatabase wdb ) {
		var vdb = Json.FromJsonResouceFile< TagsDatabase >( filename, true, Json.OptionFlags.PerformVersioning );
		vdb.PostSerialize();
		return vdb;
	}
}


[Serializable]
public class PuzzleData {
	public GUID guid;
	public int index;
	public int group;
	public int subindex;
	public int cue;
	public GUID art;
	public string name;
	public string guide;
	public Rewards Rewards;

	[NonSerialized] public SGame sgame;

}


[Serializable]
public class PuzzleDatabase {
	public List<PuzzleData> Data;
	public Dictionary< int, int > Rules;

	[NonSerialized] [OmitFromChecksum] const string filename = "PuzzleDb";
	[NonSerialized] [OmitFromChecksum] public uint checksum;
	[NonSerialized] [OmitFromChecksum] public Dictionary<GUID, PuzzleData> byguid;
	void PostSerialize() {
		checksum = CRC32.AddObject( this, 0 );
		XDebug.Log( "PuzzleDb entries: {0}   crc: {1:x}", Data.Count, checksum );
		byguid = new Dictionary<GUID, PuzzleData>();
		foreach ( var pData in Data ) {
			byguid.Add(pData.guid,pData);
		}
		WorldDatabase.Backup( filename, this, checksum );
	}

	public static PuzzleDatabase LoadFromResource( WorldDatabase wdb ) {
		var vdb = Json.FromJsonResouceFile< PuzzleDatabase >( filename, true, Json.OptionFlags.PerformVersioning );
		vdb.PostSerialize();
		return vdb;
	}
}

}
