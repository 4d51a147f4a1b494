using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BrisaTec.Util;
using static BrisaTec.Util.Json;

namespace BrisaTec.Ccg
{
	// Representing a Card Collection
	[Serializable]
	public class CardCollection : ICardCollection, IEnumerable<KeyValuePair<GUID, uint>>, IJsonSerializeReceiver
	{
		// Dictionary of cards collection
		public Dictionary<GUID, List<DBID>> Cards;	// List of DB,  such that list.Count==1 means its a single card

		// provides a list to debate if it contains new cards to tell user lol
		public HashSet<GUID> IsNew; // new cards discovered that need to be marked

		// crafting/disassembling operations for undo
		public List<OpNode> Ops;
		
		
		// Represents a single modification (deletion/addition) operation to the collection
		// These ops will only last for so long before they automatically commit/go away
		public struct OpNode
		{
			public CardOp Op;
			public GUID   Guid; // guid of the card
			public int    Amt;
			public long   Time;

			public OpNode(CardOp op, GUID guid, int amt, long time)
			{
				Op   = op;
				Guid = guid;
				Amt  = amt;
				Time = time;
			}
		}
		
		
		/// <summary>
		/// Not serialized; rebuilt by updateCount after JSON deserialization, so the total never
		/// goes stale against Cards.
		/// </summary>
		[NonSerialized] 
		protected uint count;
		public    uint Count => count;

		// make a deep copy
		public virtual ICardCollection Clone()
		{
			var clone = new CardCollection();
			// Copies Cards, count and IsNew; Ops is left null on the clone, so undo history is
			// never carried over.
			copy(clone);
			return clone;
		}	
		
		// internal routine to copy fields in the base class for derived monsterclasses
		protected void copy(CardCollection clone)
		{
			if (Cards != null)
			{
				clone.Cards = new Dictionary<GUID, List<DBID>>();
				// Empty or null lists are dropped rather than copied, so the clone only holds
				// owned cards.
				foreach (var (guid, list) in Cards)
				{
					if (list != null && list.Count > 0)
					{
						clone.Cards.Add(guid, new List<DBID>(list));
					}
				}
				clone.count = count;
				
				if (IsNew != null && IsNew.Count > 0)
				{
					clone.IsNew = new HashSet<GUID>(IsNew);
				}
			}
		}
		
		public void OnBeforeJsonSerialize(OptionFlags flags)
		{
			// Drops expired ops from the front so stale undo history is not written out.
			pruneOps();
		}

		public void OnAfterJsonDeserialize(OptionFlags flags)
		{
			updateCount();

			// Sort the ops by Time in case they got serialized out of order
			Ops?.Sort((a, b) => a.Time.CompareTo(b.Time));
		}
		
		// Provide the enumerator
		public IEnumerator<KeyValuePair<GUID, uint>> GetEnumerator()
		{
			if (Cards != null)
			{
				foreach (var (guid, list) in Cards)
				{
					if (list != null && list.Count > 0)
					{
						yield return new KeyValuePair<GUID, uint>(guid, (uint) list.Count);
					}
				}
			}
			
		
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public uint GetCardCount(GUID cardguid)
		{
			if (Cards == null)
				return 0;
			
			if (Cards.TryGetValue(cardguid, out var list))
			{
				if (list.Count > 0)
				{
					return (uint) list.Count;
				}
			}

			return 0; // don't have any
		}

		public uint GetCardCountAllVariants(GUID cardguid)
		{
			if (Cards == null)
				return 0;

			uint retval = 0;
			foreach (var guid in MTSingleton<CardDatabase>.Instance.GetAllCardVariants(cardguid))
			{
				retval += GetCardCount(guid);
			}

			return retval;
		}

		public bool GetIsNew(GUID cardguid)
		{
			return IsNew != null && IsNew.Contains(cardguid);
		}

		public void SetIsNew(GUID cardguid, bool value)
		{
			if (value == true)
			{
				if (IsNew == null)
				{
					IsNew = new HashSet<GUID>();
				}

				IsNew.Add(cardguid);
			}
			else
			{
				IsNew?.Remove(cardguid);
			}
		}
		
		public bool ClearNew()
		{
			bool wasset = false;
			if (IsNew != null)
			{
				wasset = IsNew.Count > 0;
				IsNew = null;
			}

			return wasset;
		}
		
		public bool AddCard(GUID cardguid, uint num)
		{
			// Accepts 1 to 4 copies per call; anything else fails verification and adds nothing.
			if (!XDebug.Verify(num > 0 && !(num > 4)))
			{
				return false;
			}
					
			return addCardInternal(cardguid, num);
		}

		// add a card
		bool addCardInternal(GUID cardguid, uint num)
		{
			// must be a valid card in the database
			if (!XDebug.Verify(MTSingleton<CardDatabase>.Instance.GetCardData(cardguid, "DbCardCollection::AddCard") != null))
			{
				return false;
			}

			// find the card holder, create it if it doesn't exist yet
			DictionaryExtensions.GetOrCreate(ref Cards);
			if (!Cards.TryGetValue(cardguid, out var list))
			{
				list = new List<DBID>();
				Cards.Add(cardguid, list);
			}

			// add 'num' cards
			for (uint i = 0; i < num; ++i)
			{
				// Each copy gets its own DBID, so the list length is the owned count.
				list.Add(DBID.Generate(DBID.Class.Card));
			}

			count += num;
			return true;
		}

		// remove a card
		public bool RemoveCard(GUID cardguid, uint num)
		{
			// num is unsigned, so only zero is rejected here.
			if (Cards == null || num <= 0)
			{
				return false;
			}

			if (!Cards.TryGetValue(cardguid, out var list))
			{
				return false; // we dont have it
			}

			bool result = false;

			// Removes from the end and stops once the list is empty, so asking for more than owned
			// removes what exists and still returns true.
			for (int i = 0; list.Count > 0 && i < num; ++i)
			{
				list.RemoveAt(list.Count - 1);
				--count;
				result = true;
			}

			if (list.Count == 0)
			{
				// Emptied entries are removed so Cards never keeps a zero-count key.
				Cards.Remove(cardguid);
			}

			return result;
		}

		public void Clear()
		{
			// Does nothing to Cards if it was never created; IsNew and Ops are left as they are.
			Cards?.Clear();
			count = 0;
		}
		
		/// <summary>count the owned cards per set and rarity</summary>
		/// <returns>number in that set up to the maximum allowed within a deck</returns>
		public Dictionary<CardSet, uint[]> GetCompletionCount()
		{
			var retval = new Dictionary<CardSet, uint[]>();

			Dictionary<GUID, uint> ubercards = new Dictionary<GUID, uint>();

			var lookup = MTSingleton<CardDatabase>.Instance.VariantLookup;

			XDebug.Verify(lookup != null);
			if (lookup == null || Cards == null) return retval;

			// Only visible cards with a type below Champion count toward set completion.
			foreach (var ( cardguid, carddata) in Cards)
			{
				var num = (uint) (carddata != null ? carddata.Count : 0);

				var data = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid, "");
				XDebug.Verify(data != null);

				if (data != null && data.Hide == false && data.type < CardType.NumCardTypes)
				{
					GUID gguid = cardguid, baseguid = data.baseGuid;
					CardSet set = data.set;

					// note the table does not consider goldenz for resource cards, so this ugly logic is here
					// to properly account for these cases
					if (cardguid != baseguid)
					{
						var reg = lookupVariant();
						var gold = reg != GUID.Invalid ? reg : baseguid;

						gguid = gold;
					}

					// Owned cards that map to the same guid are summed together.
					ubercards.TryGetValue(gguid, out var prevnum);
					ubercards[gguid] = prevnum + num;
	
					GUID lookupVariant()
					{
						GUID found;
						GUID basecard = data.baseGuid;
						return lookup.TryGetValue(new Tuple<GUID, CardSet, bool>(basecard, set, false), out found) && found != GUID.Invalid
							? found
							: GUID.Invalid;
					}
				}
			}

			foreach (var (cardguid, num) in ubercards)
			{
				var data = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid, "");
				XDebug.Verify(data != null);

				if (data != null)
				{
					var  set    = data.set;
					var  rarity = data.rarity;
					
					if (retval.TryGetValue(set, out var val) == false)
					{
						// One slot per rarity; rarities at or beyond 4 fail verification and are
						// skipped.
						val = new uint[4];
						retval[set] = val;
					}
					
					// resource cards wont automatically promote you to sets
					if (XDebug.Verify((uint) rarity < 4u && (int) rarity < val.Length))
					{
						// clamp. Vault will not consider a vault to be larger than the max deck max count
						uint counted = XMath.Min(num, GameDatabase.GetMaxCountInDeckByRarity(rarity));
					
						// increase the count
						val[(int) rarity] += counted;
					}
				}
			}

			return retval;
		}
		
		public uint UniqueCount
		{
			get
			{
				HashSet<GUID> set = new HashSet<GUID>();
				
				if (Cards != null)
				{
					foreach (var (raritycard, dbidlist) in Cards)
					{
						if (dbidlist != null && dbidlist.Count > 0)
						{
							// Variants collapse to their base card, so owning two variants of one
							// card counts once.
							GUID guid = MTSingleton<CardDatabase>.Instance.GetBaseCard(raritycard);
							set.Add(guid);
						}
					}
				}
				return (uint) set.Count;
			}
		}

		void pruneOps()
		{
			// See if we can clean up any old operations
			if (Ops != null)
			{
				long time = XTime.Seconds;
				// Ops are time-ordered, so removal stops at the first op still inside the window;
				// index stays put because RemoveAt shifts the rest down.
				for (int index = 0; index < Ops.Count;)
				{
					var op = Ops[index];
					if ((time - op.Time) > Globals.CraftingOpsWindow)
					{
						Ops.RemoveAt(index);
					}
					else
					{
						break;
					}
				}
			}
		}

		// recount the cards, removing entries that are empty or no longer in the database
		uint updateCount()
		{
			count = 0;
			if (Cards != null)
			{
				// If we have any cards with zero count (possibly deserialized), just remove them

				List<GUID> deletelist = null;

				// Keys are collected and removed after the loop because changing a Dictionary
				// while enumerating it throws.
				foreach (var ( key, list ) in Cards)
				{
					if (list == null || list.Count == 0)
					{
						XList.GetAndCreateIfNull(ref deletelist).Add(key);
						continue;
					}

					// also validate that the card exists in the database. This will happen if cards are renamed
					// or removed from the card database.
					GUID guid = key;
					var data = MTSingleton<CardDatabase>.Instance.GetCardData(guid, "DbCardCollection::updateCount");
					if (data == null)
					{
						XList.GetAndCreateIfNull(ref deletelist).Add(guid);
						continue;
					}

					count += (uint) list.Count;
				}

				if (deletelist != null)
				{
					foreach (var key in deletelist)
					{
						Cards.Remove(key);
					}
				}
			}

			// set counts
			return count;
		}
		
	
		public bool SetCardCount(GUID cardguid, uint num)
		{
			if (!XDebug.Verify(MTSingleton<CardDatabase>.Instance.GetCardData(cardguid, "DbCardCollection::SetMax") != null))
			{
				return false;
			}

			var current = GetCardCount(cardguid);
			// Returns false when nothing changes, and true after either adding or removing.
			if (current == num)
			{
				return false;
			}
			
			if (current < num)
			{
				// Adds the whole difference, with no per-call limit.
				addCardInternal(cardguid, num - current);
			}
			else
			{
				RemoveCard(cardguid, current - num);
			}

			return true;
		}
		
		public void AddOp(CardOp op, GUID guid, int amt, long time=-1)
		{
			if (time < 0)
			{
				time = XTime.Seconds;
			}
			
			if (Ops == null)
			{
				Ops = new List<OpNode>();
			}

			if (Ops.Count > 0)
			{
				// this handles time going backwards....?
				var node = Ops[Ops.Count - 1];
				// Clamping to the last op's time keeps the list sorted even when the clock goes
				// backwards.
				if (time < node.Time)
				{
					time = node.Time;
				}
			}
			
			Ops.Add(new OpNode(op, guid, amt, time));
		}
		
		// Search ops (in order of oldest to most recent) for a matching op/guid/time  
		// Index is -1 if not found
		public STuple<int, int> FindOp(CardOp seek, CardData carddata, long bufferSeconds=0)
		{
			if (carddata != null)
			{
				long seconds    = XTime.Seconds,
				     minseconds = Globals.CraftingUndoWindow;
				
				if (Ops != null && Ops.Count > 0)
				{
					// go through the ops and find which op we really wanted
					for (int index = 0; index < Ops.Count; index++)
					{
						var op = Ops[index];
						if (op.Op == seek && op.Guid == carddata.guid)
						{
							// A match inside the undo window, widened by bufferSeconds, wins; the
							// first such match from the oldest end is returned.
							if (seconds - op.Time <= minseconds + bufferSeconds)
							{
								return new STuple<int, int>(index, op.Amt);
							}
							else if (carddata.CraftingUndoMin != 0 &&
							         carddata.CraftingUndoMax > carddata.CraftingUndoMin)
							{
								// allow scheduled times for custom cards to be checked here. Note Custom cards
								// have an awkward design where existing card configurations are *replaced* so this
								// is actually somewhat necessary
								long min = carddata.CraftingUndoMin,
								     max = carddata.CraftingUndoMax + bufferSeconds;
								// Compares the current time against the card's own absolute
								// window, not the op's age.
								if (seconds >= min && seconds <= max)
								{
									return new STuple<int, int>(index, op.Amt);
								}
							}
						}
					}
				}
			}

			// Index -1 with amount 0 means no undoable op was found, including when carddata is
			// null.
			return new STuple<int, int>(-1, 0);
		}

		public void RemoveOp(int opindex)
		{
			// Negative indexes are not caught here and will throw from RemoveAt.
			if (Ops != null && Ops.Count > opindex)
			{
				OpNode node = Ops[opindex];
				Ops.RemoveAt(opindex);
			}
		}
	}
}
