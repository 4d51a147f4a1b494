/*
 * Names fixed item-type GUIDs, maps the string keys in ItemLookup to them, and keeps in CardPacks
 * the types that count as boosters, which IsBooster checks. An Item instance pairs a database id
 * with an item-type GUID and a quantity. Loot generation creates these instances, and ToString
 * formats all three values for logs.
 */
using System.Collections.Generic;
using BrisaTec;

namespace BrisaTec.Ccg {
public class Item
{
    public static readonly GUID Gold = new GUID(0x00_00_00_00_00_00_03_E8);
    public static readonly GUID Essence = new GUID(0x00_00_00_00_00_00_03_F2);
	public static readonly GUID Premium = new GUID(0x00_00_00_00_00_00_03_FC);
    public static readonly GUID Experience = new GUID(0x00_00_00_00_00_00_05_DC);
    public static readonly GUID Maat = new GUID(0x00_00_00_00_00_00_05_FA);
    public static readonly GUID Karma2 = new GUID(0x00_00_00_00_00_00_06_0E);
    public static readonly GUID CoreBoosterPack = new GUID(0x00_00_00_00_00_00_07_D0);
    
    public static readonly GUID CardSetRarityBase = new GUID(0x00_00_00_00_00_00_0B_B8); // 3000
    
    /// <summary>
    /// Static field initializers run in textual order, so this dictionary must stay below the GUID
    /// fields it reads; note that the key "Mythril" maps to Premium.
    /// </summary>
    public static readonly Dictionary<string, GUID> ItemLookup = new Dictionary<string, GUID>
    {
        { "Gold", Gold },
		{ "Experience", Experience },
		{ "Maat", Maat },
		{ "Karma2", Karma2 },
		{ "Essence", Essence },
		{ "Mythril", Premium },
        { "CoreBoosterPack", CoreBoosterPack }
    };

    public static bool IsBooster(GUID itemGuid)
    {
        return CardPacks.Contains(itemGuid);
    }

    public static readonly HashSet<GUID> CardPacks = new HashSet<GUID>() {
        CoreBoosterPack
    };


    public DBID DbId;
    public GUID ItemTypeGuid;
    public int Quantity;

    Item() : this(DBID.Invalid, GUID.Invalid, 0)
    {
    }

    /// <summary>
    /// Shorthand for a single unit: the quantity defaults to 1.
    /// </summary>
    public Item(DBID dbId, GUID itemTypeGuid) : this(dbId, itemTypeGuid, 1)
    {
    }

    public Item(DBID dbId, GUID itemTypeGuid, int quantity)
    {
        DbId = dbId;
        ItemTypeGuid = itemTypeGuid;
        Quantity = quantity;
    }
    
	public override string ToString()
	{
		return string.Format("Item({0},Ty:{1},Q:{2})", DbId, ItemTypeGuid, Quantity);
	}
}
}
