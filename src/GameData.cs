using System;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Gameplay constants assigned on the GameDatabase in the scene.
	/// </summary>
	[Serializable]
	public class GameData
	{
		/// <summary>
		/// Cap on a player's colored mana gems; clear gems do not count.
		/// </summary>
		public int MaxManaGems = 10;

		/// <summary>
		/// Regeneration every creature gets, unless its own card regenerates more.
		/// </summary>
		public int AutomaticRegeneration = 0;

		/// <summary>
		/// Copies of a card a deck may hold, indexed by the int value of CardRarity.
		/// </summary>
		public uint[] MaxCountInDeckByRarity = { 4, 3, 2, 1 };
	}
}
