using System.Collections.Generic;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Enumerates pairs of card GUID and count.
  /// </summary>
  public interface ICardCollection : IEnumerable<KeyValuePair<GUID, uint>>
  {
    uint Count { get; }
    /// <summary>
    /// UniqueCount counts distinct GUIDs, while Count counts copies.
    /// </summary>
    uint UniqueCount { get; }

    uint GetCardCount(GUID cardguid);

    // add all variants together, used when crafting cards
    uint GetCardCountAllVariants(GUID cardguid);

    bool AddCard(GUID cardguid, uint num); // returns true if succeeded, fails if we'd go < 0
    bool SetCardCount(GUID cardguid, uint num); // returns true if succeeded, fails if we'd go < 0
    /// <summary>
    /// Returns false when the removal cannot be done.
    /// </summary>
    bool RemoveCard(GUID cardguid, uint num); // returns true if succeeded
    bool GetIsNew(GUID cardguid);
    void SetIsNew(GUID cardguid, bool value);
    /// <summary>
    /// Clears the new mark on every card.
    /// </summary>
    bool ClearNew(); // returns true if any cards were marked new

    /// <summary>
    /// Returns a separate collection instance.
    /// </summary>
    ICardCollection Clone();
  }
}
