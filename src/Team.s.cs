/*
 * A thin per-team view over the game that holds no lane data of its own. It maps a team index to
 * its primary player according to the game mode and forwards every lane operation to that player's
 * own lanes. The game back-reference, team index and cached primary player are not serialized, so
 * OnAfterJsonDeserialize must restore them before any lane call. Static helpers also work out the
 * defending player for an attack in a given lane.
 */
using System.Text;
using BrisaTec;
using BrisaTec.Util;
using DeckByteStream = System.IO.MemoryStream;

namespace BrisaTec.Ccg
{
	public class STeam
	{
		#region Non-serialized

		// Back reference.
		[System.NonSerialized] SGame sgame;

		// Team index.
		[System.NonSerialized] int teamIndex;

		// Primary player index of this team. Calcurated and cached so that
		// deserialization is a bit faster.
		[System.NonSerialized] int cachedPrimaryPlayerIndex;

		#endregion

		public int TeamIndex { get { return teamIndex; } }
        // Only for deserialization.
		STeam() {}

		public STeam(SGame sgame, int teamIndex)
		{
			this.sgame = sgame;
			this.teamIndex = teamIndex;
			cachedPrimaryPlayerIndex = GetPrimaryPlayer(sgame, teamIndex);
		}

		/// <summary>
		/// Binds the copy to the given game and reuses the cached primary index instead of
		/// recomputing it.
		/// </summary>
		public STeam Clone(SGame sgame)
		{
			return new STeam() {
				sgame = sgame,
				teamIndex = teamIndex,
				cachedPrimaryPlayerIndex = cachedPrimaryPlayerIndex
			};
		}

		public int PrimaryPlayerIndex
		{
			get {
				return cachedPrimaryPlayerIndex;
			}
		}

		/// <summary>
		/// In free-for-all each team is one player, so the indices match. In two-headed giant team
		/// t holds players 2t and 2t+1, and 2t is primary: team 1 maps to player 2. Any other mode
		/// logs an error and yields -1.
		/// </summary>
		public static int GetPrimaryPlayer(SGame sgame, int teamIndex)
		{
			switch (sgame.GameMode) {
			case GameMode.FreeForAll:
				return teamIndex;
			case GameMode.TwoHeadedGiant:
				return teamIndex * 2;
			default:
				XDebug.LogError("Invalid game mode");
				return -1;
			}
		}

		public static int GetDefendingPlayer(SGame sgame, int attackingPlayer, int lane)
		{
			GameMode gameMode = sgame.GameMode;
			switch (gameMode) {
			// Assumes two players: player 0 is defended by player 1, and any other index is
			// defended by player 0.
			case GameMode.FreeForAll:
				return attackingPlayer == 0 ? 1 : 0;
			case GameMode.TwoHeadedGiant: {
				// Lanes below 6 face the defending team's first player and lanes above 6 its
				// second; lane 6 picks the seat that matches the attacker's. Example: attacker 3
				// is on team 1 in the second seat, so at lane 6 the result is 0*2 + 1 = 1.
				int attackingTeam = attackingPlayer / 2;
				int defendingTeam = attackingTeam == 0 ? 1 : 0;
				if (lane < 6) {
					// Attacking left half: defending left player.
					return defendingTeam * 2;
				} else if (lane > 6) {
					// Attacking right half: defending right player.
					return defendingTeam * 2 + 1;
				} else {
					// Attacking lane 6: defending counterpart.
					return defendingTeam * 2 + (attackingPlayer == attackingTeam * 2 ? 0 : 1);
				}
			}
			default:
				XDebug.LogError("Invalid game mode");
				return -1;
			}
		}

		// Delegate to the primary team's lanes.
		internal SLanes lanes
		{
			// Resolved through the game on each access, so after Clone the lanes come from the new
			// game.
			get {
				return sgame.players[PrimaryPlayerIndex].OwnLanes;
			}
		}

		public bool CanControl(SGame sgame, int playerIndex, int laneIndex)
		{
			return lanes.CanControl(sgame, playerIndex, laneIndex);
		}

		public SLaneEntity GetLaneEntity(int laneIndex)
		{
			return lanes.GetLaneEntity(laneIndex);
		}

		public void AddCreatureToLane(SCreature creature, int laneIdx)
		{
			lanes.SetCreature(laneIdx, creature);
		}

		public void RemoveCreatureFromLane(SCreature creature)
		{
			lanes.RemoveCreature(creature);
		}

		public SCreature GetCreatureFromLane(int laneIdx)
		{
			return lanes.GetCreature(laneIdx);
		}

		public SLaneEnchantment GetEnchantmentFromLane(int laneIdx)
		{
			return lanes.GetEnchantment(laneIdx);
		}

		public void AddEnchantmentToLane(SLaneEnchantment enchantment, int laneIdx)
		{
			lanes.SetEnchantment(laneIdx, enchantment);
		}

		public void RemoveEnchantmentFromLane(SLaneEnchantment enchantment)
		{
			lanes.RemoveEnchantment(enchantment);
		}

		public void BeginPlayPhase(SGame sgame, bool isActiveTurn)
		{
			lanes.BeginPlayPhase(sgame, isActiveTurn);
		}

		public void EndPlayPhase(SGame sgame, bool isActiveTurn)
		{
			lanes.EndPlayPhase(sgame, isActiveTurn);
		}

		public void FinalizeEndTurn(SGame sgame, bool isActiveTurn)
		{
			lanes.FinalizeEndTurn(sgame, isActiveTurn);
		}

		public void Blight(SGame sgame)
		{
			lanes.Blight(sgame);
		}

		public void Present(SGame sgame, Presentation presentation)
		{
			// Inside each lane the enchantment is presented before the creature, and empty slots
			// are skipped.
			if (!presentation.IsActive) {
				return;
			}
			SLanes lanes = this.lanes;
			for (int i = 0; i < lanes.Count; ++i) {
				if (lanes[i].enchantment != null) {
					lanes[i].enchantment.Present(sgame, presentation);
				}
				if (lanes[i].creature != null) {
					lanes[i].creature.Present(sgame, presentation);
				}
			}
		}

		/// <summary>
		/// Restores the fields that serialization skips; it always reports success.
		/// </summary>
		public bool OnAfterJsonDeserialize(SGame sgame, int teamIndex)
		{
			this.sgame = sgame;
			this.teamIndex = teamIndex;
			cachedPrimaryPlayerIndex = GetPrimaryPlayer(sgame, teamIndex);
			return true;
		}

#region Checksum & Debug print
		/** Checksum code, used to verify that all important data were recorded
		 * If you change something, add/remove here as well */
		public uint Checksum(uint crc, ChecksumFlags checksumFlags)
		{
			// Leaves the checksum unchanged, so a team adds nothing to it.
			return crc;
		}

		/** Output function for the checksum codes */
		public uint Print(StringBuilder strb, uint crc, ChecksumFlags checksumFlags)
		{
			return crc;
		}
#endregion // Checksum & Debug Print
	} // class STeam
}
