/*
 * Card type identifiers with fixed integer values, plus Invalid as -1 for no valid type.
 */
using System.IO;

namespace BrisaTec.Ccg
{
  public enum CardType
  {
    Creature = 0,
    Spell = 1,
    LaneEnchantment = 2,
    Artifact = 3,
    Item = 4,
    Brand = 5,
    Path = 6,
    Power = 7,
    Player = 8,
    Wild = 9,
    Event = 10,

    NumCardTypes = Brand,
    Invalid = -1,
  }
}
