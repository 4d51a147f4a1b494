using System.Collections.Generic;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// The experimental Monte Carlo AI (AIType MonteCarloExperimental): SAI2's search, but in its
  /// playouts this AI's own side takes the move that scores best at once (EvalScore after it)
  /// instead of a random one; other players still move at random.
  /// </summary>
  public class SAI3 : SAI2
  {
    public SAI3(AIData aiData, SGame gs, int me, ulong rngseed, SAILongTermMemory longtermMemory) : base(aiData, gs, me, rngseed, longtermMemory)
    {
    }

    protected override Move PickPlayoutMove(SGame state, List<Move> moves)
    {
      if (moves[0].player != me)
        return base.PickPlayoutMove(state, moves);

      Move best = null;
      float bestMoveScore = 0f;
      foreach (Move move in moves)
      {
        SGame next = Apply(state, move);
        if (next == null)
          continue;
        float score = EvalScore(next, me) + move.scoreModifier;
        if (best == null || score > bestMoveScore)
        {
          best = move;
          bestMoveScore = score;
        }
      }
      return best ?? base.PickPlayoutMove(state, moves);
    }
  }
}
