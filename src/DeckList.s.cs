/*
 * Holds a player's full Deck objects in a list, together with the equipped deck id, and finds
 * decks by a linear scan on Dbid. Get, HasDeck, GetDeckName and EquippedDeck all go through that
 * scan, and the digest methods build DeckDigest objects from the stored decks.
 */
namespace BrisaTec.Ccg
{
  public class DeckList : IDeckList
  {
    public System.Collections.Generic.List<Deck> Decks = new System.Collections.Generic.List<Deck>();
    public DBID Equipped;

    DBID IDeckList.Equipped
    {
      get { return Equipped; }
      set { Equipped = value; }
    }

    public int Count { get { return Decks.Count; } }

    public bool Add(Deck deck)
    {
      // Rejects null decks and decks with no name; duplicate Dbids are not checked, so later
      // lookups find only the first match.
      if (!XDebug.Verify(deck != null && !string.IsNullOrEmpty(deck.Name)))
        return false;
      Decks.Add(deck);
      return true;
    }

    public bool Remove(DBID deckId)
    {
      // An Invalid id is rejected up front, so it never matches a deck or clears Equipped.
      if (!XDebug.Verify(Decks != null && deckId != DBID.Invalid))
        return false;
      var idx = FindIndex(deckId);
      if (idx < 0)
        return false;
      // Unlike DbDeckList.Remove, this chooses no replacement deck; Equipped simply becomes
      // Invalid.
      if (Equipped == deckId)
        Equipped = DBID.Invalid;
      Decks.RemoveAt(idx);
      return true;
    }

    public bool HasDeck(DBID deckId)
    {
      return Get(deckId) != null;
    }

    public int FindIndex(DBID deckId)
    {
      // Returns -1 when no deck has this id.
      return Decks.FindIndex(ii => ii.Dbid == deckId);
    }

    public Deck Get(DBID deckId)
    {
      return Decks.Find(ii => ii.Dbid == deckId);
    }

    public string GetDeckName(DBID deckId)
    {
      var deck = Get(deckId);
      return deck != null ? deck.Name : null;
    }

    public Deck EquippedDeck
    {
      get { return Equipped != DBID.Invalid ? Get(Equipped) : null; }
    }

    public DeckDigest GetEquippedDeckDigest()
    {
      var equipped = EquippedDeck;
      return equipped != null ? equipped.GetDigest() : null;
    }

    public System.Collections.Generic.List<DeckDigest> GetDigests()
    {
      var result = new System.Collections.Generic.List<DeckDigest>();
      if (Decks != null)
      {
        foreach (var deck in Decks)
        {
          // Null slots in the list are skipped instead of producing null digests.
          if (deck != null)
            result.Add(deck.GetDigest());
        }
      }
      return result;
    }

    public void Init(System.Collections.Generic.List<Deck> decks)
    {
      // The caller's list is stored as it is, not copied, so later changes the caller makes to it
      // show up here.
      Decks = decks;
    }
  }
}
