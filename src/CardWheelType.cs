namespace BrisaTec.Ccg
{
  // Parameters passed to CardWheel when it shows.
  public enum CardWheelType
  {
    /// <summary>
    /// GraveyardZoom is 0 and is the default wheel type.
    /// </summary>
    GraveyardZoom,
    LibraryZoom,
    HandTargeting,
    GraveyardTargeting,
    LibraryTargeting,
    Divination,
    DrawCardAndShuffle,
    EndOfTurnDiscard,
    OpponentDataSelection,
  }
}
