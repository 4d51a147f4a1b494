using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// A player's items (booster packs and the like), one entry per item grant; several entries
	/// may share an item type.
	/// </summary>
	[Serializable]
	public class Inventory
	{
		public List<Item> Items = new List<Item>();

		public int Count => Items.Count;

		public void Add(Item item)
		{
			Items.Add(item);
		}
	}
}
