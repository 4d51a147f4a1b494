using BrisaTec.Ccg;

namespace BrisaTec.Util
{
  /// <summary>
  /// Mana colours as the Eval language names them; each value is the ManaType of that colour, so
  /// ManaColorRed compares equal to a card's BurnColor.
  /// </summary>
  public static class ManaUtil
  {
    public enum ManaColor
    {
      Blue = ManaType.Blue,
      Yellow = ManaType.Yellow,
      Red = ManaType.Red,
      Green = ManaType.Green,
      Orange = ManaType.Orange,
      Purple = ManaType.Purple,
    }
  }
}
