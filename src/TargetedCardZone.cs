namespace BrisaTec.Ccg
{
  /// <summary>
  /// Zones as the Eval language names them; each value is the TargetZone it stands for, so
  /// TargetZoneHand compares equal to an entity's Zone.
  /// </summary>
  public static class TargetedCardZone
  {
    public enum Zone
    {
      InPlay = TargetZone.InPlay,
      Hand = TargetZone.Hand,
      Graveyard = TargetZone.Graveyard,
      Library = TargetZone.Library,
    }
  }
}
