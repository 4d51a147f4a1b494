using System;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Raised by GameController.RaiseOnBurned: the player who burned a card and the mana type the
  /// card's burn gave.
  /// </summary>
  public class BurnEventArgs : EventArgs
  {
    public readonly Player Player;
    public readonly ManaType Burn;

    public BurnEventArgs(Player player, ManaType burn)
    {
      Player = player;
      Burn = burn;
    }
  }
}
