/*
 * Per-player match data. CardCount pairs a card GUID with a fixed count, and PlayerSetup gathers a
 * player's identity, limits, deck contents, rating values and mission data. ConfigureDeck copies a
 * Deck into the setup and, given a collection and the unlocked relics, records in phantom the
 * cards and modifiers the player does not own.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Serialization;

using BrisaTec;

namespace BrisaTec.Ccg
{
	[System.Serializable]
	public class CardCount
	{
		/// <summary>
		/// Both fields are readonly, so a different count needs a new CardCount.
		/// </summary>
		public readonly GUID cardguid;		// guid
		public readonly uint count;

		private CardCount()
		{
		}

		public CardCount(GUID _cardguid, uint n)
		{
			this.cardguid = _cardguid;
			this.count = n;
		}

		/// <summary>
		/// Copies both values; a null other throws NullReferenceException.
		/// </summary>
		public CardCount(CardCount other)
		{
			this.cardguid = other.cardguid;
			this.count = other.count;
		}
	}

	[System.Serializable]
	public class PlayerSetup
	{
		public DBID id;
		[OmitIfDefault]
		public PlayerSetupFlags flags;
		public DBID controller;
		public string name;
		public GUID mobGuid;
		public bool isAi;
		public int handsize;
		public int HandCountMax;
		public int TurnTime;
		public int Level;
		public int health;
		public int PlayerModifiersMax = 5;
		public int initiative;
		public GUID portrait;
		public DBID deckId;
		public string deckName;
		public DeckFlags deckFlags;
		public DeckCardback cardback;
		public DBID LeagueId;

		[DoNotTransmit]
		public int RP;	//rating score
		[DoNotTransmit]
		public int RPgc;	//rating score gained or lost
		[DoNotTransmit]
		public int MMR;
		[DoNotTransmit]
		public int Ante;

		public MatchType MatchType;
		public DBID MatchGroupId;

		public List<CardCount> deck = new List<CardCount>();
		/// <summary>
		/// Maps each GUID the deck uses but the player lacks to the missing amount. ConfigureDeck
		/// leaves it null when nothing is missing, never an empty dictionary.
		/// </summary>
		public Dictionary<GUID, uint> phantom;
		public List<GUID> deckOrdered;
		public List<GUID> playerModifiers = new List<GUID>();

		public GUID[] StartingInPlayCards;

		[OmitIfDefault]
		public CardBurnStyle CardBurnStyle;

		public AIData AIData;
		public MissionState MissionState;
		public List<GUID> DailyMissionCollection;

		public List<GUID> ActiveAchievements;

		//Note: Never do a deep copy of ServerPlayer.
		[NonSerialized, OmitFromChecksum]
		public IServerPlayer ServerPlayer;

		/// <summary>
		/// Clone is shallow for the deck, phantom, deckOrdered, playerModifiers,
		/// StartingInPlayCards, AIData and DailyMissionCollection fields, which are shared with the
		/// original; only MissionState is deep-copied. ActiveAchievements, DailyMissionCollection
		/// and portrait are set on lines not listed in order; ActiveAchievements is likewise
		/// shared with the original.
		/// </summary>
		public PlayerSetup Clone()
		{
			return new PlayerSetup()
			{
				id = id,
				flags = flags,
				controller = controller,
				name = name,
				portrait = portrait,
				mobGuid = mobGuid,
				isAi = isAi,
				handsize = handsize,
				HandCountMax = HandCountMax,
				TurnTime = TurnTime,
				Level = Level,
				health = health,
				PlayerModifiersMax = PlayerModifiersMax,
				initiative = initiative,
				deckId = deckId,
				deckName = deckName,
				deckFlags = deckFlags,
				cardback = cardback,
				LeagueId = LeagueId,
				RP = RP,	//rating
				RPgc = RPgc, //rating score gained or lost
				MMR = MMR,
				Ante = Ante,
				MatchType = MatchType,
				MatchGroupId = MatchGroupId,
				deck = deck,
				phantom = phantom,
				deckOrdered = deckOrdered,
				playerModifiers = playerModifiers,
				StartingInPlayCards = StartingInPlayCards,
				CardBurnStyle = CardBurnStyle,
				AIData = AIData,
				MissionState = MissionState != null ? MissionState.Clone() : null,
				DailyMissionCollection = DailyMissionCollection,
				ActiveAchievements = ActiveAchievements,
				ServerPlayer = ServerPlayer
			};
		}

		/// <summary>
		/// Assigns new lists to deck and playerModifiers and sets phantom to null, so lists shared
		/// with a clone are not modified. Cards come from deck.Cards as GUID-to-count pairs, and a
		/// null Cards or PlayerModifiers gives an empty list.
		/// </summary>
		public void ConfigureDeck(Deck deck)
		{
			deckId = deck.Dbid;
			deckName = deck.Name;
			deckFlags = deck.Flags;

			cardback = deck.Cardback;
			this.deck = new List<CardCount>();
			if (null != deck.Cards)
			{
				foreach (var kvp in deck.Cards)
				{
					this.deck.Add(new CardCount(kvp.Key, kvp.Value));
				}
			}

			playerModifiers = deck.PlayerModifiers == null
				? new List<GUID>()
				: new List<GUID>(deck.PlayerModifiers);
			phantom = null;
		}

		public void ConfigureDeck(Deck deck, ICardCollection collection, HashSet<GUID> unlockedRelics)
		{
			ConfigureDeck(deck);

			phantom = null;
			if (collection != null)
			{
				foreach (var kvp in this.deck)
				{
					uint count = collection.GetCardCount(kvp.cardguid);
					// Computes the missing copies: wanting 3 and owning 1 gives 2, while owning 4
					// gives 0, and a zero is not recorded. The comparison keeps the unsigned
					// subtraction from wrapping.
					uint phantomCount = count >= kvp.count ? 0 : kvp.count - count;

					if (phantomCount > 0)
					{
						if (null == phantom)
							phantom = new Dictionary<GUID, uint>();

						// Card GUIDs are unique here because they come from dictionary keys;
						// Dictionary.Add would throw on a GUID already present.
						phantom.Add(kvp.cardguid, phantomCount);
					}
				}
			}

			if (unlockedRelics != null && playerModifiers != null)
			{
				foreach (GUID relicGuid in playerModifiers)
				{
					// A modifier that is not unlocked counts as one missing copy. A modifier
					// listed twice, or one whose GUID is also a missing card, makes Add throw.
					if (!unlockedRelics.Contains(relicGuid))
					{
						if (null == phantom)
							phantom = new Dictionary<GUID, uint>();

						phantom.Add(relicGuid, 1);
					}
				}
			}
		}

		/// <summary>
		/// A minimal setup with a name and fixed limits; every other field keeps its default, so
		/// deck is empty and phantom is null.
		/// </summary>
		public static PlayerSetup CreateDummy()
		{
			return new PlayerSetup()
			{
				name = "Dummy",
				handsize = 7,
				HandCountMax = 9,
				health = 20,
				PlayerModifiersMax = 5,
			};
		}
	}
}
