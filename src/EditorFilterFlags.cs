/*
 * Deck editor filter bits, one for each mana, type, rarity, cost or display option, plus combined
 * masks built from them.
 */
namespace BrisaTec.Ccg
{
  [System.FlagsAttribute]
  public enum EditorFilterFlags : int
  {
    ShowUnowned = 0x00000001,
    ShowMana0 = 0x00000002,
    ShowMana1 = 0x00000004,
    ShowMana2 = 0x00000008,
    ShowMana3 = 0x00000010,
    ShowMana4 = 0x00000020,
    ShowMana5 = 0x00000040,
    ShowCreatures = 0x00000080,
    ShowSpells = 0x00000100,
    ShowLaneEnchantments = 0x00000200,
    ShowArtifacts = 0x00000400,
    ShowCommons = 0x00000800,
    ShowUncommons = 0x00001000,
    ShowRares = 0x00002000,
    ShowMythics = 0x00004000,
    ShowCost1 = 0x00008000,
    ShowCost2 = 0x00010000,
    ShowCost3 = 0x00020000,
    ShowCost4 = 0x00040000,
    ShowCost5 = 0x00080000,
    ShowCost6Plus = 0x00100000,
    ShowCraftingUnmake = 0x00200000,
    ShowCraftingMake = 0x00400000,
    HideZero = 0x00800000,
    ShowPathsAndPowers = 0x01000000,
    ShowWild = 0x02000000,
    ShowPrestige = 0x04000000,

    /// <summary>
    /// -1 has every bit set, including bits that no single flag uses.
    /// </summary>
    All = -1,
    /// <summary>
    /// AllMana is 0x7E, the six ShowMana bits from ShowMana0 through ShowMana5.
    /// </summary>
    AllMana = ShowMana0 | ShowMana1 | ShowMana2 | ShowMana3 | ShowMana4 | ShowMana5,
    /// <summary>
    /// AllTypes is 0x780; ShowWild and ShowPathsAndPowers are not part of it.
    /// </summary>
    AllTypes = ShowCreatures | ShowSpells | ShowLaneEnchantments | ShowArtifacts,
    /// <summary>
    /// AllRarities is 0x7800, from ShowCommons through ShowMythics.
    /// </summary>
    AllRarities = ShowCommons | ShowUncommons | ShowRares | ShowMythics,
    /// <summary>
    /// AllCosts is 0x1F8000, covering ShowCost1 through ShowCost6Plus.
    /// </summary>
    AllCosts = ShowCost1 | ShowCost2 | ShowCost3 | ShowCost4 | ShowCost5 | ShowCost6Plus
  }
}
