/*
 * Identifies something an action can point at (a card, creature, lane, player, modifier, relic,
 * library, graveyard and so on) as a small value. That value is an IID, a player index, a kind and
 * a kind-specific index. Factory methods build it in two ways: from the S-prefixed objects,
 * reading the player index through the game, or from the other set of objects, which expose
 * PlayerIdx directly. Two targets are equal only when all four fields match. GetName resolves a
 * target against an SGame to produce readable debug text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[Serializable]
	[Readable]
	public struct ActionTarget : IEquatable<ActionTarget>
	{
		public enum Type
		{
			None,
			Card,
			LibraryCard,
			Creature,
			LaneEnchantment,
			Lane,
			Player,
			PlayerModifier,
			PlayerModifierSlot,
			Library,
			Graveyard,
			Brand,
			Path,
			Power,
			UntypedSource
		}

		/// <summary>
		/// Shared placeholder meaning no target. BuildActionTargets returns it in a one-element
		/// array when it has nothing to build.
		/// </summary>
		public static ActionTarget None = new ActionTarget(IID.Invalid, -1, Type.None, 0);

		public IID iid;

		[SerializeToJson]
		private int playerIdx;

		public Type type;

		/// <summary>
		/// Meaning depends on type: the lane for creatures, lane enchantments, lanes and optionally
		/// players; the slot index for modifiers, brands and modifier slots; the low 32 bits of the
		/// card GUID for library cards; and -1 or 0 when unused.
		/// </summary>
		public int index;

		public int PlayerIdx => playerIdx;

		public int TeamIdx => playerIdx;

		public static ActionTarget BuildCard(SCard scard)
		{
			return new ActionTarget(scard.Iid, scard.owner, Type.Card, -1);
		}

		public static ActionTarget BuildLibraryCard(IID iid, int playerIdx, GUID guid)
		{
			// The low 32 bits of the GUID go into index. Two library-card targets with the same
			// IID and player but different low GUID bits therefore compare unequal.
			return new ActionTarget(iid, playerIdx, Type.LibraryCard, (int)BitMath.GetLowDword(guid.value));
		}

		public static ActionTarget BuildCreature(SCreature screature)
		{
			return new ActionTarget(screature.Iid, screature.GetPlayerIdx(screature.SGame), Type.Creature, screature.lane);
		}

		public static ActionTarget BuildLaneEnchantment(SLaneEnchantment enchantment)
		{
			return new ActionTarget(enchantment.Iid, enchantment.GetPlayerIdx(enchantment.SGame), Type.LaneEnchantment, enchantment.lane);
		}

		public static ActionTarget BuildLane(int laneTeam, int laneIdx)
		{
			return new ActionTarget(IID.Invalid, laneTeam, Type.Lane, laneIdx);
		}

		public static ActionTarget BuildPlayer(SPlayer splayer, int laneIdx = -1)
		{
			return new ActionTarget(splayer.Iid, splayer.Index, Type.Player, laneIdx);
		}

		public static ActionTarget BuildPlayerModifier(SPlayerModifier playerModifier)
		{
			return new ActionTarget(playerModifier.Iid, playerModifier.GetPlayerIdx(playerModifier.SGame), Type.PlayerModifier, playerModifier.SlotIndex);
		}

		public static ActionTarget BuildBrand(SPlayerModifier playerModifier)
		{
			return new ActionTarget(playerModifier.Iid, playerModifier.GetPlayerIdx(playerModifier.SGame), Type.Brand, playerModifier.SlotIndex);
		}

		public static ActionTarget BuildPlayerModifierSlot(SGame sgame, SPlayerModifierSlot slot)
		{
			return new ActionTarget(slot.Iid, slot.GetPlayerIdx(sgame), Type.PlayerModifierSlot, slot.SlotIndex);
		}

		public static ActionTarget BuildRelic(SRelic relic)
		{
			// A relic becomes a Path target when its card type is Path, and a Power target for
			// every other card type.
			return new ActionTarget(relic.Iid, relic.GetPlayerIdx(relic.SGame), relic.CardData.type == CardType.Path ? Type.Path : Type.Power, -1);
		}

		public static ActionTarget BuildGraveyard(SGame sgame, SGraveyard graveyard)
		{
			return new ActionTarget(graveyard.Iid, graveyard.GetPlayerIdx(sgame), Type.Graveyard, -1);
		}

		public static ActionTarget BuildLibrary(SGame sgame, SLibrary library)
		{
			return new ActionTarget(library.Iid, library.GetPlayerIdx(sgame), Type.Library, -1);
		}

		public static ActionTarget BuildUntypedSource(IID iid, int playerIdx)
		{
			return new ActionTarget(iid, playerIdx, Type.UntypedSource, 0);
		}

		public static ActionTarget BuildCard(BaseCard card)
		{
			return new ActionTarget(card.Iid, card.PlayerIdx, Type.Card, -1);
		}

		public static ActionTarget BuildCreature(Creature creature)
		{
			return new ActionTarget(creature.Iid, creature.PlayerIdx, Type.Creature, creature.Lane);
		}

		public static ActionTarget BuildLaneEnchantment(LaneEnchantment enchantment)
		{
			return new ActionTarget(enchantment.Iid, enchantment.PlayerIdx, Type.LaneEnchantment, enchantment.Lane);
		}

		public static ActionTarget BuildPlayer(Player player, int laneIdx = -1)
		{
			return new ActionTarget(player.Iid, player.Index, Type.Player, laneIdx);
		}

		public static ActionTarget BuildPlayerModifier(PlayerModifier playerModifier)
		{
			return new ActionTarget(playerModifier.Iid, playerModifier.PlayerIdx, Type.PlayerModifier, playerModifier.Index);
		}

		public static ActionTarget BuildBrand(PlayerModifier brand)
		{
			return new ActionTarget(brand.Iid, brand.PlayerIdx, Type.Brand, brand.Index);
		}

		public static ActionTarget BuildPlayerModifierSlot(PlayerModifierSlot slot)
		{
			return new ActionTarget(slot.Iid, slot.PlayerIdx, Type.PlayerModifierSlot, slot.SlotIndex);
		}

		public static ActionTarget BuildRelic(RelicObject relic)
		{
			return new ActionTarget(relic.Iid, relic.PlayerIdx, relic.ActionTargetType, -1);
		}

		public static ActionTarget BuildGraveyard(Graveyard graveyard)
		{
			return new ActionTarget(graveyard.Iid, graveyard.PlayerIdx, Type.Graveyard, -1);
		}

		public static ActionTarget BuildLibrary(Library library)
		{
			return new ActionTarget(library.Iid, library.PlayerIdx, Type.Library, -1);
		}

		/// <summary>
		/// Private, so every target is made through a factory, and each factory fixes how index is
		/// filled for its kind.
		/// </summary>
		private ActionTarget(IID _iid, int _playerIdx, Type _type, int _index)
		{
			iid = _iid;
			playerIdx = _playerIdx;
			type = _type;
			index = _index;
		}

		public string GetName(SGame sgame)
		{
			// Each kind resolves differently. Cards go through the player's GetCardFromIid,
			// library cards are matched by IID in the library list, and creatures and lane
			// enchantments are found by lane on the owner's team. The remaining kinds are
			// formatted from the stored fields with no lookup.
			switch (type)
			{
				case Type.None:
					return "none";
				case Type.Card:
					{
						SCard cardFromIid = sgame.GetPlayer(playerIdx).GetCardFromIid(sgame, iid);
						if (cardFromIid == null)
						{
							return $"missing card in hand [player:{playerIdx} IID:{iid}]";
						}
						return $"{cardFromIid.Name} [IID:{cardFromIid.Iid}]";
					}
				case Type.LibraryCard:
					{
						SPlayer player = sgame.GetPlayer(playerIdx);
						var cardiid = iid;
						// The IID is copied into a local because a lambda inside a struct instance
						// method cannot capture this.
						int libraryIndex = player.library.FindIndex(ii => ii.iid == cardiid);
						if (libraryIndex < 0)
						{
							return $"invalid library card IID: {iid} [player:{playerIdx} IID:{iid}]";
						}
						SLibCard sLibCard = player.library[libraryIndex];
						return $"{sLibCard.Data.name} [{sLibCard.Guid}] index: {libraryIndex}";
					}
				case Type.Creature:
					{
						// The lookup uses index as the lane, not the IID, so the text shows the
						// IID of whatever currently occupies that lane.
						SCreature creatureFromLane = sgame.GetPlayer(playerIdx).Team.GetCreatureFromLane(index);
						if (creatureFromLane == null)
						{
							return $"missing creature in lane [player:{playerIdx} lane:{index} IID:{iid}]";
						}
						return $"{creatureFromLane.Name} [IID:{creatureFromLane.Iid}]";
					}
				case Type.LaneEnchantment:
					{
						SLaneEnchantment enchantmentFromLane = sgame.GetPlayer(playerIdx).Team.GetEnchantmentFromLane(index);
						if (enchantmentFromLane == null)
						{
							return $"missing lane enchantment in lane [player:{playerIdx} lane:{index} IID:{iid}]";
						}
						return $"{enchantmentFromLane.Name} [IID:{enchantmentFromLane.Iid}]";
					}
				case Type.Lane:
					return $"lane {index}";
				case Type.Player:
					{
						SPlayer targetPlayer = sgame.GetPlayer(playerIdx);
						if (targetPlayer == null)
						{
							return $"missing player [player:{playerIdx} IID:{iid}]";
						}
						return $"{targetPlayer.Name} [IID:{targetPlayer.Iid}]";
					}
				case Type.PlayerModifier:
					return $"Player[{playerIdx}.Modifier[{index}] IID:{iid}";
				case Type.PlayerModifierSlot:
					return $"Player[{playerIdx}.ModifierSlot[{index}] IID:{iid}";
				case Type.Brand:
					return $"Player[{playerIdx}.Brand[{index}] IID:{iid}";
				case Type.Path:
					return $"Player[{playerIdx}.Path IID:{iid}";
				case Type.Power:
					return $"Player[{playerIdx}.Power IID:{iid}";
				case Type.Library:
					return $"Player[{playerIdx}.Library IID:{iid}";
				case Type.Graveyard:
					return $"Player[{playerIdx}.Graveyard IID:{iid}";
				case Type.UntypedSource:
					return $"Player[{playerIdx}.UntypedSource IID:{iid}";
				// A kind not listed here logs an error and yields null, so callers may receive
				// null instead of a name.
				default:
					XDebug.LogError("Unhandled ActionTarget.Type");
					return null;
			}
		}

		public override bool Equals(object obj)
		{
			if (obj is ActionTarget)
			{
				return Equals((ActionTarget)obj);
			}
			return false;
		}

		/// <summary>
		/// Compares IID, player index, kind and index, and all four must match.
		/// </summary>
		public bool Equals(ActionTarget actionTarget)
		{
			if (iid == actionTarget.iid && playerIdx == actionTarget.playerIdx && type == actionTarget.type)
			{
				return index == actionTarget.index;
			}
			return false;
		}

		public static bool operator ==(ActionTarget at1, ActionTarget at2)
		{
			return at1.Equals(at2);
		}

		public static bool operator !=(ActionTarget at1, ActionTarget at2)
		{
			return !(at1 == at2);
		}

		public override int GetHashCode()
		{
			// Folds the same four fields used by Equals into one hash, so equal targets always
			// hash alike.
			return Algorithm.HashCombine(Algorithm.HashCombine(Algorithm.HashCombine(iid.GetHashCode(), playerIdx), type.GetHashCode()), index);
		}

		public override string ToString()
		{
			return $"ActionTarget(iid:{iid}, type:{type}, potidx: {playerIdx}, idx: {index})";
		}

		/// <summary>
		/// Makes two passes over the sequence: the first counts non-null entities to size the
		/// array, and the second fills it. The sequence must therefore yield the same items both
		/// times. Null entries are skipped. A null or all-null input yields a one-element array
		/// holding None, never an empty array.
		/// </summary>
		public static ActionTarget[] BuildActionTargets(IEnumerable<IEntity> entities)
		{
			int count = 0;
			if (entities != null)
			{
				foreach (IEntity entity in entities)
				{
					if (entity != null)
					{
						count++;
					}
				}
			}
			if (count == 0)
			{
				return new ActionTarget[1]
				{
					None
				};
			}
			ActionTarget[] array = new ActionTarget[count];
			int i = 0;
			foreach (IEntity entity2 in entities)
			{
				if (entity2 == null)
				{
					continue;
				}
				array[i] = entity2.BuildActionTarget();
				i++;
			}
			return array;
		}
	}
}
