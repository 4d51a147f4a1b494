/*
 * Keeps one owner's per-deck summaries in a dictionary keyed by deck DBID, together with the
 * equipped deck id and a persistence sequence number. AddDigest copies a deck's display fields
 * into a new Entry. ApplyGameResult on an Entry updates its last-used time and its per-mode
 * record. Remove deletes an entry and, when that entry was equipped, picks a replacement. Count,
 * Digests, enumeration, Contains and Get all read the same Decks dictionary.
 */
namespace BrisaTec.Ccg
{
  public class DbDeckList : IDeckList, BrisaTec.ISequencedPersistenceData, System.Collections.Generic.IEnumerable<DbDeckList.Entry>
  {
    public const uint DeckListVersion = 2;
    public long     PersistenceSequenceNumber;
    public uint     Version;
    public BrisaTec.DBID Owner, Equipped;
    /// <summary>
    /// Digests returns this same instance, so a change made through either name is seen through
    /// both.
    /// </summary>
    public readonly System.Collections.Generic.Dictionary<BrisaTec.DBID, Entry> Decks = new System.Collections.Generic.Dictionary<BrisaTec.DBID, Entry>();

    public int Count { get { return Digests.Count; } }

    public class Entry
    {
      private Entry() {}

      public Entry(BrisaTec.DBID dbid, string name, BrisaTec.GUID art, DeckCardback cardback, DeckType deckType, long lastUsed, long lastModified, uint count,
          BrisaTec.GUID pathCard, BrisaTec.GUID powerCard, uint cardColorFlags, DeckFlags flags)
      {
        Dbid = dbid;
        Name = name;
        Art = art;
        Cardback = cardback;
        DeckType = deckType;
        LastUsed = lastUsed;
        LastModified = lastModified;
        Count = count;
        PathCard = pathCard;
        PowerCard = powerCard;
        Flags = flags;
        CardColorFlags = cardColorFlags;
      }

      /// <summary>
      /// Remove reads both of these flags when it chooses a replacement for the equipped deck.
      /// </summary>
      public bool IsPhantom { get { return (Flags & DeckFlags.Phantom) != 0; } }
      public bool IsStandardLegal { get { return (Flags & DeckFlags.StandardLegal) != 0; } }

      /// <summary>
      /// DbDeckList's deck win/loss records are only kept up-to-date for non-AI games.
      /// </summary>
      public bool ApplyGameResult(GameResultPlayer playerResult)
      {
        // A null result returns false without touching LastUsed or Record; any non-null result
        // returns true.
        if (!XDebug.Verify(playerResult != null))
          return false;
        // LastUsed is updated even when the mode is Nil and nothing is tallied.
        LastUsed = BrisaTec.Util.XTime.Seconds;
        var mode = playerResult.CompactGameMode;
        if (mode != CompactGameMode.Nil)
        {
          // Record stays null until the first result whose mode is not Nil, so code that reads it
          // must handle null.
          if (Record == null)
            Record = new System.Collections.Generic.Dictionary<CompactGameMode, WinLossTie>();
          WinLossTie bucket;
          // Each mode gets its own WinLossTie bucket, which starts at zero the first time that
          // mode is seen.
          if (!Record.TryGetValue(mode, out bucket))
          {
            bucket = new WinLossTie();
            Record.Add(mode, bucket);
          }
          bucket.RecordResult(playerResult);
        }
        return true;
      }
      public BrisaTec.DBID                                                    Dbid;
      public string                                                       Name;
      public BrisaTec.GUID                                                    Art;
      public DeckCardback                                                 Cardback;
      public long                                                         LastUsed;
      public long                                                         LastModified;
      public DeckType                                                     DeckType;
      public uint                                                         Count;
      public BrisaTec.GUID                                                    PathCard, PowerCard;
      public uint                                                         CardColorFlags;
      public DeckFlags                                                    Flags;
      /// <summary>
      /// Per-mode win, loss and tie tallies, filled in by ApplyGameResult.
      /// </summary>
      public System.Collections.Generic.Dictionary<CompactGameMode, WinLossTie> Record;
    }

    public System.Collections.Generic.Dictionary<BrisaTec.DBID, Entry> Digests { get { return Decks; } }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public System.Collections.Generic.IEnumerator<Entry> GetEnumerator()
    {
      // The order is the dictionary's enumeration order, not an order by LastUsed.
      return Digests.Values.GetEnumerator();
    }

    BrisaTec.DBID IDeckList.Equipped
    {
      get { return Equipped; }
      set { Equipped = value; }
    }

    public bool Contains(BrisaTec.DBID dbid)
    {
      return Digests.ContainsKey(dbid);
    }

    private DbDeckList() {}

    public DbDeckList(BrisaTec.DBID owner)
    {
      Owner = owner;
      // A new list starts with no deck equipped.
      Equipped = BrisaTec.DBID.Invalid;
    }

    long BrisaTec.ISequencedPersistenceData.PersistenceSequenceNumber { get { return PersistenceSequenceNumber; } set { PersistenceSequenceNumber = value; } }

    public void AddDigest(DbDeck deck, DeckType deckType, long lastModified)
    {
      // A new entry starts with LastUsed 0 and no Record; Dictionary.Add throws if this DBID is
      // already present.
      Digests.Add(deck.Dbid, new Entry(deck.Dbid, deck.Name, deck.Art, deck.Cardback, deckType, 0, lastModified, deck.Count, deck.PathCard, deck.PowerCard, deck.CardColorFlags, deck.Flags));
    }

    public bool Remove(BrisaTec.DBID deckId)
    {
      // An unknown id returns false and leaves Equipped as it was.
      if (!Digests.Remove(deckId))
        return false;
      if (Equipped == deckId)
      {
        // Equipped is cleared first so that it stays Invalid when FindBest returns null.
        Equipped = BrisaTec.DBID.Invalid;
        // The comparison treats a standard-legal, non-phantom deck as greater than any other deck,
        // and between two decks of the same class treats the later LastUsed as greater. For
        // example, a legal deck with LastUsed 0 outranks a phantom deck used more recently.
        var best = BrisaTec.Util.Algorithm.FindBest(Digests.Values, (a, b) =>
            {
              var aLegal = a.IsStandardLegal && !a.IsPhantom;
              var bLegal = b.IsStandardLegal && !b.IsPhantom;
              if (aLegal && !bLegal)
                return 1;
              if (!aLegal && bLegal)
                return -1;
              return a.LastUsed.CompareTo(b.LastUsed);
            });
        if (best != null)
          Equipped = best.Dbid;
      }
      return true;
    }

    public Entry Get(BrisaTec.DBID deckId)
    {
      Entry result;
      // A missing id leaves result null, and that null is returned.
      Digests.TryGetValue(deckId, out result);
      return result;
    }
  }
}
