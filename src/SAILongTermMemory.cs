using System.Collections.Generic;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// What an AI remembers for the whole match, across its thinks: the states its own actions have
  /// led to, as the AI itself sees them (its limited-information view, checksummed without IIDs).
  /// The Monte Carlo AIs skip a move that would lead back to one of them, so the AI does not
  /// undo and redo the same moves (a creature moved back and forth) until its time runs out.
  /// </summary>
  public class SAILongTermMemory
  {
    private readonly HashSet<uint> visitedStates = new HashSet<uint>();

    public void OnPerformedAction(int player, GameAction action, SGame gs)
    {
      if (gs == null)
        return;
      SGame view = gs.Clone(true, true, player);
      if (view != null)
        lock (visitedStates)
          visitedStates.Add(StateKey(view));
    }

    public bool HasVisited(SGame gs)
    {
      lock (visitedStates)
        return visitedStates.Contains(StateKey(gs));
    }

    public static uint StateKey(SGame gs)
    {
      return gs.Checksum(0, ChecksumFlags.IgnoreIid);
    }
  }
}
