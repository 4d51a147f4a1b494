/*
 * Draft pool identifiers: the rarity pools, plus the Path, Power, MobPath and MobPower pools.
 */
namespace BrisaTec.Ccg
{
  public enum DraftPool
  {
    Common,
    Uncommon,
    Rare,
    Path,
    Power,
    MobPath,
    MobPower
  }
}
