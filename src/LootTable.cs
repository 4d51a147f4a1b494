/*
 * Turns loot table definitions into Item objects appended to a caller's list, returning Success,
 * NotUnique or InternalError. StandardLootTable grants every in-date PickAllEntries entry, then
 * draws one PickOneEntries entry from the weighted picker built by PostProcess. PostProcess must
 * therefore run first whenever PickOneEntries is set. Each entry resolves, in a fixed order, to
 * one of Item's fixed GUIDs, a booster, a card, a portrait, a card back or a nested loot table run
 * repeatedly. An optional validateUnique set, shared down the whole call, rejects repeated cards,
 * portraits and card backs. A rejection rolls back a nested table's output and makes the pick-one
 * loop retry without that entry. The other classes filter by what the player already owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
public abstract class LootTable
{
	public GUID Guid;
	public string Name;
    /// <summary>
    /// Every in-date entry here is granted; pick-one entries instead go through a weighted draw
    /// using Weight.
    /// </summary>
    public List<LootTableEntry> PickAllEntries;
    public List<LootTableEntry> PickOneEntries;

	public abstract LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null);
		
	public virtual void PostProcess()
	{
	}
}

public class StandardLootTable : LootTable
{
	/// <summary>
	/// Built by PostProcess; null until then, and shared by every call on this table.
	/// </summary>
	protected Picker<LootTableEntry> picker;

	// Nesting path of the calling table, handed to a nested table for the length of one call.
	[ThreadStatic]
	private static HashSet<GUID> currentPath;

    public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null)
    {
        // The game server has no client controller: there its own clock is the server time.
        var serverTime = GlobalSingleton<ClientController>.IsInstantiated ? GlobalSingleton<ClientController>.Instance.ServerTimeUtc : DateTime.UtcNow;

		// A parent table sets currentPath just before calling a nested table, so the nested call
		// reuses the parent's path set to detect cycles; a top-level call starts a new set.
		HashSet<GUID> recursionGuard = currentPath ?? new HashSet<GUID>();  // rain-007
		// Cleared at once so the hand-off reaches only this call and not tables invoked later on
		// the same thread.
		currentPath = null;
		recursionGuard.Add(Guid);
		
        if (PickAllEntries != null)
        {
            foreach (var entry in PickAllEntries)
            {
				// DateTime.MinValue and DateTime.MaxValue mean an open end; entries outside the
				// window are skipped.
				if (entry.DateBegin != DateTime.MinValue && entry.DateBegin > serverTime)
				{
					continue;
				}
				
				if (entry.DateEnd != DateTime.MaxValue && entry.DateEnd < serverTime)
				{
					continue;
				}

                bool success = internalGenerateItems(generatedItems, serverSettings, playerData, rng, entry, recursionGuard, validateUnique) == LootTableResult.Success;
    			// A failing entry is only reported; the loop goes on and the items already added
    			// stay in the list.
    			XDebug.Verify(success);
            }
        }
        
        if (PickOneEntries != null)
        {
        	// The first attempts use the shared picker's Pick; only after a NotUnique does the
        	// loop switch to a Picker of its own.
        	var inner = picker;
        	
        	var pickFunc = new System.Func<IRng, LootTableEntry>(inner.Pick);

        	for (int i = 0; i < 10000; i++)  // hard limit
			{
				var lootTableEntry = pickFunc(rng);
				
				if (!XDebug.Verify(lootTableEntry != null))
				{
					return LootTableResult.InternalError;
				}

				var result = internalGenerateItems(generatedItems, serverSettings, playerData, rng, lootTableEntry, recursionGuard, validateUnique);

				switch (result)
				{
				case LootTableResult.Success:
					return LootTableResult.Success;

				case LootTableResult.InternalError:
					return LootTableResult.InternalError;

				// Example: entries A, B, C and A is rejected. A new Picker built from the shared
				// one drops A, and later draws use PickAndRemove. If B and then C are also
				// rejected, the count reaches 0 and NotUnique is returned.
				case LootTableResult.NotUnique:
					if (ReferenceEquals(inner, picker))
					{
						inner = new Picker<LootTableEntry>(picker);
						inner.Remove(lootTableEntry);
						pickFunc = inner.PickAndRemove;
					}
					
					if (inner.Count == 0)
					{
						return LootTableResult.NotUnique;
					}
					break;

				default:
					XDebug.LogWarning("Unhandled loot table result: {0}", result);
					return LootTableResult.InternalError;
				}
			}
			
			// Reached only after 10000 draws, each rejected without the picker running empty.
			XDebug.LogWarning("loot table pick one {0}[{1}] loop max reached", Name, Guid);
			
			return LootTableResult.InternalError;
        }
        
		return LootTableResult.Success;
    }

    LootTableResult internalGenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, LootTableEntry entry,
			HashSet<GUID> recursionGuard, HashSet<GUID> validateUnique)
    {
        // The rolled quantity is a count for the fixed GUIDs, boosters and cards, and a repeat
        // count for nested tables. It is ignored for portraits and card backs.
        int quantity = rng.GenerateInt(entry.QuantityMin, entry.QuantityMax);
        
        // Branch order matters: a GUID is tried against these fixed types first, then boosters,
        // cards, portraits and card backs, and only then as a loot table.
        if (entry.Guid == Item.Gold || entry.Guid == Item.Essence || entry.Guid == Item.Premium || entry.Guid == Item.Karma2)
        {
            var item = new Item(DBID.Generate(DBID.Class.Other), entry.Guid);
            XDebug.Verify(quantity >= 0);
            item.Quantity = quantity;
            generatedItems.Add(item);
        }
        else if (Item.IsBooster(entry.Guid))
        {
            XDebug.Verify(quantity >= 0);
            // Boosters become separate items of quantity 1; for example, a roll of 3 adds three
            // items.
            for (var i = 0; i < quantity; ++i)
            {
                var item = new Item(DBID.Generate(DBID.Class.Other), entry.Guid);
                item.Quantity = 1;
                generatedItems.Add(item);
            }
        }
        else if (MTSingleton<CardDatabase>.Instance.byguid.TryGetValue(entry.Guid, out var card))
        {
			// Uniqueness is checked before anything is added, so a rejection here leaves the list
			// unchanged.
			if (validateUnique != null && !validateUnique.Add(entry.Guid)) return LootTableResult.NotUnique;
			
            var item = new Item(DBID.Generate(DBID.Class.Card), entry.Guid);
            XDebug.Verify(quantity >= 0);
            item.Quantity = quantity;
            generatedItems.Add(item);
        }
		else if (MTSingleton<WorldDatabase>.Instance.playerportraitdb.ByGuid.TryGetValue(entry.Guid, out var portrait))
		{
			if (validateUnique != null && !validateUnique.Add(entry.Guid)) return LootTableResult.NotUnique;
			
			var item = new Item(DBID.Generate(DBID.Class.Other), entry.Guid);
			item.Quantity = 1;
			
			generatedItems.Add(item);
		}
		else if (MTSingleton<WorldDatabase>.Instance.cardbackdb.ByGuid.ContainsKey(entry.Guid))
		{
			if (validateUnique != null && !validateUnique.Add(entry.Guid)) return LootTableResult.NotUnique;
			
			var item = new Item(DBID.Generate(DBID.Class.Other), entry.Guid);
			item.Quantity = 1;
			
			generatedItems.Add(item); 
		}
        else
        {
            // When Get returns null, nothing is added and Success is returned.
            var lootTable = MTSingleton<LootTableDatabase>.Instance.Get(entry.Guid);

            if (lootTable != null)
            {
				// Add fails when the table is already on the current path, so a cycle is reported
				// by Verify and the entry is skipped with Success.
				bool noRecursiveLoot = recursionGuard.Add(lootTable.Guid);
				
				if (XDebug.Verify(noRecursiveLoot))
				{
					int generatedItemsCountBefore = generatedItems.Count;
					
					// Rolls back everything added since this entry began, including output from
					// earlier successful repeats, and frees those GUIDs in validateUnique.
					System.Action revertAll = () =>
					{
						// rain-007: we need to cleanup/revert things in case of <NotUnique>
						
						if (validateUnique != null)
						{
							for (int i = generatedItemsCountBefore; i < generatedItems.Count; i++)
							{
								validateUnique.Remove(generatedItems[i].ItemTypeGuid);
							}
						}
						
						generatedItems.RemoveRange(generatedItemsCountBefore, generatedItems.Count - generatedItemsCountBefore);
					};

					int LootTableLoopCount = 0;
					int productsGenerated = 0;
					
					while (productsGenerated < quantity)
					{
						// Hands the path to the nested call through the thread-static field, which
						// that call clears on entry.
						currentPath = recursionGuard;
						var result = lootTable.GenerateItems(generatedItems, serverSettings, playerData, rng, validateUnique);
						currentPath = null;
						
						switch (result)
						{
						case LootTableResult.Success:
							productsGenerated++;
							break;
						
						case LootTableResult.NotUnique:
							// The whole entry is undone and the table popped from the path before
							// NotUnique propagates, so an enclosing pick-one loop can retry
							// cleanly.
							revertAll();
							recursionGuard.Remove(lootTable.Guid);
							return result;
						
						case LootTableResult.InternalError:
							// Unlike with NotUnique, items added before the error are kept.
							recursionGuard.Remove(lootTable.Guid);
							return result;
						
						default:
							XDebug.LogWarning("Unhandled loot table result: {0}", result);
							return LootTableResult.InternalError;
						}
						
						LootTableLoopCount++;
					}
					
					// Popped after success so a sibling entry may use the same table again; only
					// cycles along one path are refused.
					recursionGuard.Remove(lootTable.Guid);
				}
            }
        }
        
        return LootTableResult.Success;
    }
    
	/// <summary>
	/// Must run before GenerateItems whenever PickOneEntries is set, since the pick-one loop draws
	/// from this picker.
	/// </summary>
	public override void PostProcess()
	{
		if (PickOneEntries != null)
		{
			picker = new Picker<LootTableEntry>(entry => entry.Weight);
			picker.AddRange(PickOneEntries);
		}
	}
}

public class UniqueCardLootTable : LootTable
{
    /// <summary>
    /// Picks one card entry from PickOneEntries, preferring cards the player owns in no variant and
    /// that validateUnique has not yet seen; it never returns NotUnique.
    /// </summary>
    public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null)
    {
		System.Func<LootTableEntry, bool> filter = lootTableEntry =>
		{
			// Without player data or a collection no entry passes, which leads to the fallback
			// over all entries.
			if (playerData == null || playerData.Collection == null)
			{
				return false;
			}
			
			bool alreadyOwned = playerData.Collection.GetCardCount(lootTableEntry.Guid) != 0;
			
			if (!alreadyOwned)
			{
				// Also check if a variant of the card is already owned, so we don't bother the player with the same card,
				// which often makes no sense and confuses people (a promo Roan is of no use to a player who has the normal Roan already).
				
				var cardVariant = MTSingleton<CardDatabase>.Instance.GetCardDataVariant(lootTableEntry.Guid, true);
				
				if (cardVariant != lootTableEntry.Guid)
				{
					alreadyOwned |= playerData.Collection.GetCardCount(cardVariant) != 0;
				}
			}
			
			return !alreadyOwned && (validateUnique == null || !validateUnique.Contains(lootTableEntry.Guid));
		};
		
    	// Where is deferred, so the filter runs again when AddRange enumerates the result.
    	var cards = PickOneEntries.Where(filter);
    	
    	if (!cards.Any())
    	{
    		// If every entry is filtered out, all entries become candidates again, so an owned or
    		// already seen card can be granted.
    		cards = PickOneEntries;
    	}
    	
		var picker = new Picker<LootTableEntry>(GetWeight);
		picker.AddRange(cards);
		
		var entry = picker.Pick(rng);
		
		CardData cardData;
		// The chosen entry must be a known card; otherwise the result is InternalError and nothing
		// is added.
		if (!XDebug.Verify(entry != null && MTSingleton<CardDatabase>.Instance.byguid.TryGetValue(entry.Guid, out cardData)))
		{
			// Should not be possible
			
			return LootTableResult.InternalError;
		}
		
		if (validateUnique != null)
		{
			validateUnique.Add(entry.Guid);
		}
		
		var item = new Item(DBID.Generate(DBID.Class.Card), entry.Guid);
		generatedItems.Add(item);
		
		return LootTableResult.Success;
    }
    
    private static int GetWeight(LootTableEntry entry)
    {
    	return entry.Weight;
    }
}

public class PortraitLootTable : StandardLootTable
{
	public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null)
	{
		LootTableResult result = base.GenerateItems(generatedItems, serverSettings, playerData, rng, validateUnique);
		
		if (result == LootTableResult.Success)
		{
			// The scan covers the whole list, including items the caller added before this call,
			// and moves the index forward only when nothing was removed.
			for (int i = 0; i < generatedItems.Count;)
			{
				if (playerData.UnlockedPlayerPortraits.Contains(generatedItems[i].ItemTypeGuid))
				{
					generatedItems.RemoveAt(i);
				}
				else
				{
					i++;
				}
			}
		}
		
		return result;
	}
}

public class UnownedPortraitLootTable : LootTable
{
	public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null)
	{
		// If no portrait remains, nothing is added and Success is still returned.
		var unowedPlayerPortraits = PickOneEntries.Where(lootTableEntry => !playerData.UnlockedPlayerPortraits.Contains(lootTableEntry.Guid) && (validateUnique == null || !validateUnique.Contains(lootTableEntry.Guid)));

		if (unowedPlayerPortraits.Any())
		{
			var portraitPicker = new Picker<LootTableEntry>(GetWeight);
			portraitPicker.AddRange(unowedPlayerPortraits);
	
			var portraitLootTableEntry = portraitPicker.Pick(rng);
	
			if (validateUnique != null)
			{
				validateUnique.Add(portraitLootTableEntry.Guid);
			}
	
			var item = new Item(DBID.Generate(DBID.Class.Other), portraitLootTableEntry.Guid);

			generatedItems.Add(item);
		}

		return LootTableResult.Success;
	}

	private static int GetWeight(LootTableEntry entry)
	{
		return entry.Weight;
	}
}

public class CardbackLootTable : StandardLootTable
{
	public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null)
	{
		LootTableResult result = base.GenerateItems(generatedItems, serverSettings, playerData, rng, validateUnique);
		
		if (result == LootTableResult.Success)
		{
			for (int i = 0; i < generatedItems.Count;)
			{
				// As in PortraitLootTable, owned card backs are stripped from the entire list, not
				// only from this call's output.
				if (playerData.UnlockedCardbacks.Contains(generatedItems[i].ItemTypeGuid))
				{
					generatedItems.RemoveAt(i);
				}
				else
				{
					i++;
				}
			}
		}
		
		return result;
	}
}

public class UnownedCardbackLootTable : LootTable
{
	public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null)
	{
		// Entries the player has unlocked or that validateUnique already holds are excluded; an
		// empty result adds nothing but still yields Success.
		var unownedCardbacks = PickOneEntries.Where(lootTableEntry => !playerData.UnlockedCardbacks.Contains(lootTableEntry.Guid) && (validateUnique == null || !validateUnique.Contains(lootTableEntry.Guid)));

		if (unownedCardbacks.Any())
		{
			var cardbackPicker = new Picker<LootTableEntry>(GetWeight);
			cardbackPicker.AddRange(unownedCardbacks);
	
			var cardbackLootTableEntry = cardbackPicker.Pick(rng);
	
			if (validateUnique != null)
			{
				validateUnique.Add(cardbackLootTableEntry.Guid);
			}
	
			var item = new Item(DBID.Generate(DBID.Class.Other), cardbackLootTableEntry.Guid);

			generatedItems.Add(item);
		}

		return LootTableResult.Success;
	}
	
	private static int GetWeight(LootTableEntry entry)
	{
		return entry.Weight;
	}
}

public class UnownedRelicLootTable : LootTable
{
	public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null)
	{
		var unownedRelics = PickOneEntries.Where(lootTableEntry =>
		{
			// Unique relics shouldn't be able to appear multiple times in a 2v2 match.
			// PickOneEntries only contains unique relics, that's why it is safe to check it against PlayerModifiers.
			
			var cardData = MTSingleton<CardDatabase>.Instance.GetCardData(lootTableEntry.Guid);
			
			// A relic qualifies only if its card data exists, it is in the current rotation, the
			// player does not hold it in PlayerModifiers and validateUnique has not seen it.
			return cardData != null && CardSetData.IsInCurrentRotation(serverSettings.GameSettings, cardData) && !playerData.PlayerModifiers.Contains(lootTableEntry.Guid) && (validateUnique == null || !validateUnique.Contains(lootTableEntry.Guid));
		});

		if (unownedRelics.Any())
		{
			var relicPicker = new Picker<LootTableEntry>(GetWeight);
			relicPicker.AddRange(unownedRelics);
	
			var relicLootTableEntry = relicPicker.Pick(rng);
	
			if (validateUnique != null)
			{
				validateUnique.Add(relicLootTableEntry.Guid);
			}
			
			var item = new Item(DBID.Generate(DBID.Class.Other), relicLootTableEntry.Guid);

			generatedItems.Add(item);
		}

		return LootTableResult.Success;
	}
	
	private static int GetWeight(LootTableEntry entry)
	{
		return entry.Weight;
	}
}

public class LootTableEntry
{
	public GUID Guid;
	
	/// <summary>
	/// Passed as the bounds to IRng.GenerateInt each time the entry is granted.
	/// </summary>
	public int QuantityMin;
	public int QuantityMax;
	public int Weight;

    /// <summary>
    /// MinValue and MaxValue leave the window open; StandardLootTable checks these dates for
    /// PickAllEntries.
    /// </summary>
    public DateTime DateBegin = DateTime.MinValue;
    public DateTime DateEnd = DateTime.MaxValue;
}
}
