namespace BrisaTec.Ccg
{
  public enum EndTurnStage
  {
    /// <summary>
    /// None is 0 and means no stage.
    /// </summary>
    None,
    Ready, // Unlocked, player can gently end their turn with the button
    Hard, // Forcing endturn, ignoring any castingcost check system
    Timer // Timer is running
  }
}
