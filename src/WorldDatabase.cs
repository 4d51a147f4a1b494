/*
 * Holds static game data tables loaded from JSON resources: rarities, map areas and map nodes,
 * plus chapter records. Each database's LoadFromResource reads its named resource with versioning
 * enabled and then calls PostSerialize. PostSerialize computes a CRC32 checksum over the loaded
 * object, logs it and passes the object to WorldDatabase.Backup. Lookups go by GUID, by name or,
 * for rarities, by enum value used as a list index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Security.Cryptography;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Rarity info.
	/// </summary>
	[Serializable]
	public class RarityData
	{
		public CardRarity rarity;
		public string name;
		public int unmake;
		public int make;
		public int prestige;

		public static string GetStringKey(CardRarity rarity)
		{
			// For example, a rarity whose enum value is 2 gives the key Rarity2.
			return $"Rarity{(int) rarity}";
		}
	}

	/// <summary>
	/// Rarity "database"
	/// </summary>
	[Serializable]
	public class RarityDatabase
	{
		public List<RarityData> data;

		[NonSerialized, OmitFromChecksum] const string filename = "RarityDb";
		[NonSerialized, OmitFromChecksum] public uint checksum;

		/// <summary>
		/// Expects exactly four rarities stored in enum order, so that Get can index by value. Each
		/// needs a name, positive make, unmake and prestige, and an unmake of at most half of make;
		/// make 100 allows unmake up to 50. A failed entry check does not stop the checksum and
		/// backup.
		/// </summary>
		private void PostSerialize()
		{
			if (XDebug.Verify(data != null && data.Count == 4))
			{
				for (int i = 0; i != 4; ++i)
				{
					XDebug.Verify(data[i] != null && (int) data[i].rarity == i && !string.IsNullOrEmpty(data[i].name)
							&& data[i].make > 0 && data[i].unmake > 0 && data[i].unmake*2 <= data[i].make && data[i].prestige > 0);
				}
			}

			checksum = CRC32.AddObject(this);
			XDebug.Log("RarityDb count: {0}   crc: {1:x}", data.Count, checksum);
			WorldDatabase.Backup(filename, this, checksum);
		}

		public static RarityDatabase LoadFromResource(WorldDatabase wdb)
		{
			RarityDatabase db = Util.Json.FromJsonResouceFile<RarityDatabase>(filename, true, Util.Json.OptionFlags.PerformVersioning);
			// PostSerialize runs only after the JSON is read, because the checksum and backup
			// cover the loaded data.
			db.PostSerialize();
			return db;
		}

		public RarityData Get(CardRarity rarity)
		{
			int i = (int) rarity;
			// Relies on the order checked in PostSerialize; an out-of-range value returns null.
			if (!XDebug.Verify(i >= 0 && i < data.Count, "Invalid rarity: {0}", rarity))
				return null;
			return data[i];
		}
	}

	/// <summary>
	/// Area info.
	/// </summary>
	[Serializable]
	public class AreaData
	{
		public GUID guid;
		public string name;
		public string prefab;
	}

	/// <summary>
	/// Area "database".
	/// </summary>
	[Serializable]
	public class AreaDatabase
	{
		public Dictionary<GUID, AreaData> byguid;

		[NonSerialized, OmitFromChecksum] const string filename = "AreaDb";
		[NonSerialized, OmitFromChecksum] public uint checksum;
		[NonSerialized, OmitFromChecksum] public Dictionary<string, AreaData> byname;

		private void PostSerialize()
		{
			checksum = CRC32.AddObject(this);
			XDebug.Log("AreaDb areas: {0}   crc: {1:x}", byguid.Count, checksum);
			WorldDatabase.Backup(filename, this, checksum);
		}

		public static AreaDatabase LoadFromResource(WorldDatabase wdb)
		{
			AreaDatabase db = Util.Json.FromJsonResouceFile<AreaDatabase>(filename, true, Util.Json.OptionFlags.PerformVersioning);
			db.PostSerialize();
			return db;
		}

		public AreaData Get(GUID guid)
		{
			AreaData data;
			if (byguid.TryGetValue(guid, out data))
				return data;
			return null;
		}

		public AreaData Get(string name)
		{
			AreaData data;

			// The name index is built on the first name lookup and reused afterwards. A duplicate
			// area name makes Dictionary.Add throw at that point.
			if (byname == null)
			{
				byname = new Dictionary<string, AreaData>();
				foreach (KeyValuePair<GUID, AreaData> kvp in byguid)
				{
					byname.Add(kvp.Value.name, kvp.Value);
				}
			}

			if (byname.TryGetValue(name, out data))
				return data;
			return null;
		}
	}

	/// <summary>
	/// Map nodes.
	/// </summary>
	[Serializable]
	public class NodeData
	{
		public GUID guid;
		public string name;
		public GUID area;
		public float x;
		public float y;
		public float zoffs;
		public NodeFunc nodefunc;
		public string param0;

		/// <summary>
		/// Looks the area up through the shared WorldDatabase instance on each access, and gives
		/// null when no area is set.
		/// </summary>
		public AreaData Area { get { return (area != GUID.Invalid)? MTSingleton<WorldDatabase>.Instance.GetArea(area) : null; } }
	}

	/// <summary>
	/// Map node "database"
	/// </summary>
	[Serializable]
	public class NodeDatabase
	{
		public Dictionary<GUID, NodeData> byguid;

		[NonSerialized, OmitFromChecksum] const string filename = "NodeDb";
		[NonSerialized, OmitFromChecksum] public uint checksum;
		[NonSerialized, OmitFromChecksum] public Dictionary<string, NodeData> nodesByName;

		private void PostSerialize()
		{
			checksum = CRC32.AddObject(this);
			XDebug.Log("NodeDb areas: {0}   crc: {1:x}", byguid.Count, checksum);
			// Unlike AreaDatabase, this builds the name index during load. Two nodes with the same
			// name make Dictionary.Add throw there.
			nodesByName = new Dictionary<string, NodeData>();
			foreach (KeyValuePair<GUID, NodeData> kvp in byguid)
			{
				nodesByName.Add(kvp.Value.name, kvp.Value);
			}
			WorldDatabase.Backup(filename, this, checksum);
		}

		public static NodeDatabase LoadFromResource(WorldDatabase wdb)
		{
			NodeDatabase db = Util.Json.FromJsonResouceFile<NodeDatabase>(filename, true, Util.Json.OptionFlags.PerformVersioning);
			db.PostSerialize();
			return db;
		}
	}

	/// <summary>
	/// Chapter record whose number and name come from the serialized data. Episodes, Hide and
	/// DevOnly are marked NonSerialized, so they are not read from it and keep their defaults after
	/// loading.
	/// </summary>
	[Serializable]
	public class ChapterData
	{
		public int Chapter;
		public string Name;
		[NonSerialized, OmitFromChecksum]
		public List<MissionData> Episodes;
		[NonSerialized, OmitFromChecksum]
		public bool Hide;
		[NonSerialized, OmitFromChecksum]
		public bool DevOnly;
	}
}
