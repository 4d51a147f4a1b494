namespace BrisaTec.Ccg
{
  public interface IDeck
  {
    uint Count { get; }

    uint GetCardCount(GUID cardguid);
    /// <summary>
    /// Sets a maximum count for one card and reports problems to log.
    /// </summary>
    bool SetCardMax(ILog log, GUID cardguid, uint num); // returns true if succeeded, fails if we'd hit zero
    /// <summary>
    /// Returns a uint count. By default the count is capped by rarity.
    /// </summary>
    uint AddCard(GUID cardguid, uint num, bool limitByRarity = true);
  }
}
