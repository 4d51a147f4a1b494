/*
 * Tallies wins, losses and ties for one game mode and tracks the current and best winning streaks.
 * Clone deep-copies a per-mode map of these tallies.
 */
namespace BrisaTec.Ccg
{
  public class WinLossTie
  {
    public uint W;
    public uint L;
    public uint T;
    public uint S; // current streak
    public uint mS; // max streak

    public WinLossTie()
    {
      W = L = T = S = mS = 0;
    }

    public WinLossTie(WinLossTie other)
    {
      W = other.W;
      L = other.L;
      T = other.T;
      S = other.S;
      mS = other.mS;
    }

    public void RecordResult(GameResultPlayer playerResult)
    {
      if (playerResult.IsWinner)
      {
        ++W;
        // A run of win, win, tie, loss gives S values of 1, 2, 2, 0 and an mS of 2, because a tie
        // leaves the streak alone.
        ++S;
        mS = BrisaTec.Util.XMath.Max(S, mS);
      }
      else if (playerResult.IsLoser)
      {
        ++L;
        S = 0;
      }
      else
        ++T; // tie or stalemate
    }

    public static System.Collections.Generic.Dictionary<CompactGameMode, WinLossTie> Clone(
        System.Collections.Generic.Dictionary<CompactGameMode, WinLossTie> other)
    {
      // Null or empty input gives null, the same as a Record that was never created.
      if (other == null || other.Count == 0)
        return null;
      var buf = new System.Collections.Generic.Dictionary<CompactGameMode, WinLossTie>();
      foreach (var kv in other)
        buf.Add(kv.Key, new WinLossTie(kv.Value));
      return buf;
    }
  }
}
