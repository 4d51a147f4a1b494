/*
 * Stores a player's deck in the persistence layer and converts it to and from the Deck type. The
 * stored deck carries cards, player modifiers, cardback and flags, while usage times and the win
 * record come from a DbDeckList.Entry digest when ToDeck builds a Deck. AddCard caps additions by
 * rarity, SetCardMax adjusts the Phantom and StandardLegal flags, and OnAfterJsonDeserialize
 * repairs fields after loading.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using OmitIfNullOrEmpty = global::OmitIfEmpty;


namespace BrisaTec.Ccg
{
	public class DbDeck : ISequencedPersistenceData, IPersistenceData, IJsonSerializeReceiver, IDeck
	{
		public long PersistenceSequenceNumber;
		public DBID Dbid;
		public DBID Owner;
		public string Name;
		public GUID Art;
		public DeckCardback Cardback;
		public List<GUID> PlayerModifiers;
		public CardList Cards;
		public DeckFlags Flags;

		DbDeck()
		{
		}

		public DbDeck(DBID dbid, DBID owner, string name, GUID art, DeckCardback cardback, List<GUID> playerModifiers, CardList cards, DeckFlags flags)
		{
			this.Dbid = dbid;
			this.Owner = owner;
			this.Name = name;
			this.Art = art;
			this.Cardback = cardback;
			// The modifiers are copied into a new list, so later edits to the caller's list do not
			// reach the deck.
			this.PlayerModifiers = (playerModifiers != null) ? new List<GUID>(playerModifiers) : null;
			this.Cards = cards.CloneCardList();
			this.Flags = flags;
		}

		public bool IsPhantom
		{
			get { return (this.Flags & DeckFlags.Phantom) != 0; }
		}

		public bool IsStandardLegal
		{
			get { return (this.Flags & DeckFlags.StandardLegal) != 0; }
		}

		long ISequencedPersistenceData.PersistenceSequenceNumber
		{
			get { return this.PersistenceSequenceNumber; }
			set { this.PersistenceSequenceNumber = value; }
		}

		#region IDeck

		public uint CardColorFlags
		{
			get { return this.Cards != null ? this.Cards.CardColorFlags : 0U; }
		}

		public GUID PathCard
		{
			get { return Deck.FindFirstPlayerModifierOfType(this.PlayerModifiers, CardType.Path); }
		}

		public GUID PowerCard
		{
			get { return Deck.FindFirstPlayerModifierOfType(this.PlayerModifiers, CardType.Power); }
		}

		public uint Count
		{
			get { return this.Cards != null ? this.Cards.Count : 0U; }
		}

		#endregion

		/// <summary>
		/// With a null digest, both usage times are 0 and the record is null. Cards are copied GUID
		/// by GUID into a new CardList, and a GUID already present in the new list fails the check
		/// and keeps its first count.
		/// </summary>
		public Deck ToDeck(DbDeckList.Entry digest)
		{
			long lastUsed = 0L;
			long lastModified = 0L;
			Dictionary<CompactGameMode, WinLossTie> record = null;
			if (digest != null)
			{
				lastUsed = digest.LastUsed;
				lastModified = digest.LastModified;
				record = digest.Record;
			}

			var deck = new Deck(this.Dbid, this.Name, this.Art, this.Cardback, lastUsed, lastModified, this.Count, this.Flags, this.PathCard, this.PowerCard, this.CardColorFlags, record);

			if (this.PlayerModifiers != null)
			{
				deck.PlayerModifiers = new List<GUID>(this.PlayerModifiers);
			}
			if (this.Cards != null)
			{
				deck.Cards = new CardList();
				foreach (var kvp in this.Cards)
				{
					GUID guid = kvp.Key;
					uint count = kvp.Value;
					if (XDebug.Verify(kvp.Key == guid && deck.Cards.GetCardCount(kvp.Key) == 0U))
					{
						deck.Cards.SetCardCount(kvp.Key, count);
					}
				}
			}
			return deck;
		}

		public static DbDeck FromDeck(Deck deck, DBID owner)
		{
			// An invalid owner gives null. A deck without a Dbid gets a freshly generated deck
			// DBID, and one that has a Dbid keeps it.
			if (!XDebug.Verify(owner != DBID.Invalid))
			{
				return null;
			}
			var dbDeck = new DbDeck(deck.Dbid == DBID.Invalid ? DBID.Generate(DBID.Class.Deck) : deck.Dbid, owner, deck.Name, deck.Art, deck.Cardback, deck.PlayerModifiers, deck.Cards, deck.Flags);
			return dbDeck;
		}

		/// <summary>
		/// Both overloads create the list on first use through ref, so callers can start with a
		/// null list.
		/// </summary>
		static void addToPruneList(ref List<GUID> pruneList, GUID guid)
		{
			if (pruneList == null)
			{
				pruneList = new List<GUID>();
			}
			pruneList.Add(guid);
		}

		static void addToPruneList(ref List<STuple<GUID, uint>> pruneList, GUID guid, uint count)
		{
			if (pruneList == null)
			{
				pruneList = new List<STuple<GUID, uint>>();
			}
			pruneList.Add(new STuple<GUID, uint>(guid, count));
		}

		public uint GetCardCount(GUID cardguid)
		{
			return this.Cards != null ? this.Cards.GetCardCount(cardguid) : 0U;
		}

		/// <summary>
		/// Returns false when there are no cards or the count is already at or below num. Otherwise
		/// the deck is marked Phantom, and a StandardLegal deck with fewer than 40 cards loses that
		/// flag and is logged. The result is true only if a flag changed: with count 3 and num 2 on
		/// a deck that is already phantom and not standard legal, it returns false.
		/// </summary>
		public bool SetCardMax(ILog log, GUID cardguid, uint num)
		{
			if (this.Cards == null)
			{
				return false;
			}
			uint current = this.Cards.GetCardCount(cardguid);
			if (current <= num)
			{
				return false;
			}

			bool changed = false;
			if (!this.IsPhantom)
			{
				this.Flags |= DeckFlags.Phantom;
				changed = true;
			}
			if (this.IsStandardLegal && this.Cards.Count < 40U)
			{
				this.Flags &= ~DeckFlags.StandardLegal;
				log.Log(string.Format("SetCardMax() Deck not legal. DeckId:{0}; Name:{1}", this.Dbid, this.Name));
				changed = true;
			}
			return changed;
		}

		public uint AddCard(GUID cardguid, uint num, bool limitByRarity = true)
		{
			if (this.Cards == null)
			{
				this.Cards = new CardList();
			}

			// The cap counts every variant of the card. With a rarity maximum of 3, 2 copies held
			// and num 5, num becomes min(5, 3 - 2) = 1; with 3 copies held it becomes 0. The
			// subtraction cannot wrap, since it only runs when current is below the maximum.
			// Missing card data fails the check and leaves num uncapped.
			if (limitByRarity)
			{
				var data = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid, "");
				if (XDebug.Verify(data != null))
				{
					var maxByRarichy = GameDatabase.GetMaxCountInDeckByRarity(data.rarity);
					var current = this.Cards.GetCardCountAllVariants(cardguid);
					if (current >= maxByRarichy)
						num = 0;
					else
					{
						num = XMath.Min(num, maxByRarichy - current);
					}
				}
			}
			// Returns the clamped count on success and 0 when the card list refuses the add.
			if (!this.Cards.AddCard(cardguid, num))
			{
				return 0U;
			}
			return num;
		}

		public void OnBeforeJsonSerialize(Json.OptionFlags flags)
		{
		}

		public void OnAfterJsonDeserialize(Json.OptionFlags flags)
		{
			if (this.Cards == null)
			{
				this.Cards = new CardList();
			}
			// Each cardback part whose GUID the world database does not know is reset to
			// GUID.Invalid, checked separately.
			if (!MTSingleton<WorldDatabase>.Instance.GetCardbacks().ByGuid.ContainsKey(this.Cardback.CardbackBackground))
			{
				this.Cardback.CardbackBackground = GUID.Invalid;
			}
			if (!MTSingleton<WorldDatabase>.Instance.GetCardbacks().ByGuid.ContainsKey(this.Cardback.CardbackTrim))
			{
				this.Cardback.CardbackTrim = GUID.Invalid;
			}
			RelicsData.CheckDefaultEquippedPlayerModifiers(ref this.PlayerModifiers);
		}
	}
}
