namespace BrisaTec.Ccg
{
  /// <summary>
  /// Card families as the Eval language names them; each value is the CardType of that family, so
  /// CardTypeCreature compares equal to an entity's CardType.
  /// </summary>
  public static class VCardFamily
  {
    public enum Type
    {
      Creature = CardType.Creature,
      Spell = CardType.Spell,
      LaneEnchantment = CardType.LaneEnchantment,
      Artifact = CardType.Artifact,
      Item = CardType.Item,
      Brand = CardType.Brand,
      Path = CardType.Path,
      Power = CardType.Power,
      Player = CardType.Player,
      Wild = CardType.Wild,
    }
  }
}
