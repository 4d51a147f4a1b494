using System;
using System.Collections.Generic;
using System.Text;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// The Monte Carlo AI (AIType Default and MonteCarlo). The first think step lists the moves
  /// open now (SAIBase.ListActions), applies each to its own clone of the game and drops those
  /// that fail, that lead to a state already reached, or that score below aiPruneThreshold. Every
  /// later step plays one of them out, the one with the fewest playouts so far: from its state,
  /// random moves picked by their weights, up to aiData.halfDepths turn changes or the game's
  /// end, scored with EvalScore. The move with the best mean playout score is chosen.
  /// </summary>
  public class SAI2 : SAIBase
  {
    /// <summary>
    /// Guards a playout against a move list that never offers an end of turn.
    /// </summary>
    protected const int MaxPlayoutActions = 200;

    protected class Move
    {
      public int player;
      public GameAction action;
      public uint weight;
      public float scoreModifier;
    }

    protected class Candidate
    {
      public Move move;
      public SGame state;
      public float immediateScore;
      public float totalScore;
      public int playouts;
      public int depth;

      public float Score => playouts > 0 ? totalScore / playouts : immediateScore;
    }

    /// <summary>
    /// Collects what ListActions offers. Every move is allowed; moves weigh DefaultEvalWeight,
    /// moving DefaultMoveWeight (and a small score penalty), ending the turn DefaultVeryLowWeight,
    /// so a playout spends its turn before it ends it.
    /// </summary>
    protected class Evaluator : IActionEvaluator
    {
      static readonly AIDecisionType[] decisionOrder = { AIDecisionType.Burn, AIDecisionType.Play, AIDecisionType.Act };

      public readonly List<Move> Moves = new List<Move>();
      readonly IRng rng;
      int nextDecision;
      bool outOfTurn;

      public Evaluator(IRng rng)
      {
        this.rng = rng;
      }

      public IRng Rng => rng;

      public void Init(SGame sg, SPlayer pl)
      {
        nextDecision = 0;
        outOfTurn = sg.GamePhase == GamePhaseT.PlayCardOutOfTurn;
      }

      public AIDecisionType GetNextDecisionType()
      {
        // Out of turn only cards can be played, and the hand is listed once.
        if (outOfTurn)
          return nextDecision++ == 0 ? AIDecisionType.Play : AIDecisionType.None;
        return nextDecision < decisionOrder.Length ? decisionOrder[nextDecision++] : AIDecisionType.None;
      }

      public bool EvalBurn(SGame sg, SPlayer pl, SCard card) => true;
      public bool EvalSummon(SGame sg, SPlayer pl, SCard card, int lane) => true;
      public bool EvalCastSpell(SGame sg, SPlayer pl, SCard card) => true;
      public bool EvalCastLane(SGame sg, SPlayer pl, SCard card, int lane) => true;
      public bool EvalActivateAbility(SGame sg, SPlayer pl, SCreature creature, SCardAbility ability) => true;
      public bool EvalActivateAbility(SGame sg, SPlayer pl, SPlayerModifier artifact, SCardAbility ability) => true;
      public bool EvalActivateAbility(SGame sg, SPlayer pl, SRelic srelic, SCardAbility ability) => true;
      public bool EvalActivateTriggeredAbility(SGame sg, SPlayer pl, ISEntity sentity, SCardAbility ability) => true;

      public uint EvalCastSpell(SGame sg, SPlayer pl, SCard card, ISEntity target, out float scoremod)
      {
        scoremod = 0f;
        return DefaultEvalWeight;
      }

      public uint EvalMove(SGame sg, SPlayer pl, SCreature creature, out float scoremod)
      {
        scoremod = DefaultMoveModifier;
        return DefaultMoveWeight;
      }

      public uint EvalActivateAbility(SGame sg, SPlayer pl, SCreature creature, SCardAbility ability, ISEntity target, out float scoremod)
      {
        scoremod = 0f;
        return DefaultEvalWeight;
      }

      public uint EvalActivateAbility(SGame sg, SPlayer pl, SPlayerModifier artifact, SCardAbility ability, ISEntity target, out float scoremod)
      {
        scoremod = 0f;
        return DefaultEvalWeight;
      }

      public uint EvalActivateAbility(SGame sg, SPlayer pl, SRelic srelic, SCardAbility ability, ISEntity target, out float scoremod)
      {
        scoremod = 0f;
        return DefaultEvalWeight;
      }

      public uint EvalActivateTriggeredAbility(SGame sg, SPlayer pl, ISEntity sentity, SCardAbility ability, ISEntity target, out float scoremod)
      {
        scoremod = 0f;
        return DefaultEvalWeight;
      }

      public uint EvalEndTurn(SGame sg, SPlayer pl, out float scoremod)
      {
        scoremod = 0f;
        return DefaultVeryLowWeight;
      }

      public void AddAction(SGame sg, SPlayer pl, GameAction action, uint weight, float scoreModifier)
      {
        Moves.Add(new Move { player = pl.Index, action = action, weight = weight, scoreModifier = scoreModifier });
      }
    }

    protected readonly SGame root;
    protected readonly Rng rng;
    protected readonly Evaluator evaluator;
    protected List<Candidate> candidates;
    private Candidate leader;

    public SAI2(AIData aiData, SGame gs, int me, ulong rngseed, SAILongTermMemory longtermMemory) : base(aiData, gs, me, longtermMemory)
    {
      root = gs;
      rng = new Rng((uint)rngseed);
      evaluator = new Evaluator(rng);
    }

    protected override bool Think()
    {
      if (candidates == null)
        return expand();
      // A single move needs no playout.
      if (candidates.Count <= 1)
        return false;
      // A finished game plays no moves, so when every move ends the game playouts add nothing.
      if (candidates.TrueForAll(c => c.state.IsGameOver))
        return false;

      Candidate candidate = candidates[0];
      foreach (Candidate c in candidates)
        if (c.playouts < candidate.playouts)
          candidate = c;

      candidate.totalScore += Playout(candidate.state, out int depth) + candidate.move.scoreModifier;
      ++candidate.playouts;
      candidate.depth = Math.Max(candidate.depth, depth);

      Candidate best = findBest();
      if (best != leader)
      {
        leader = best;
        ++FirstMovesImproved;
      }
      return true;
    }

    protected override bool ChooseAction()
    {
      Candidate best = findBest();
      if (best == null)
        return false;

      StringBuilder sb = new StringBuilder();
      foreach (Candidate c in candidates)
        sb.AppendFormat(" {0} {1}: score {2} ({3} playouts)\n", c == best ? "*" : " ", c.move.action.GetDesc(root), c.Score, c.playouts);
      moveList = sb.ToString();

      bestAction = best.move.action;
      bestScore = best.Score;
      bestDepth = best.depth;
      scoreModifier = best.move.scoreModifier;
      return true;
    }

    private Candidate findBest()
    {
      Candidate best = null;
      if (candidates != null)
        foreach (Candidate c in candidates)
          if (best == null || c.Score > best.Score)
            best = c;
      return best;
    }

    /// <summary>
    /// Builds the candidates from the moves open in the root state.
    /// </summary>
    private bool expand()
    {
      candidates = new List<Candidate>();
      evaluator.Moves.Clear();
      ListActions(root, evaluator);

      HashSet<uint> seen = new HashSet<uint>();
      foreach (Move move in evaluator.Moves)
      {
        SGame state = Apply(root, move);
        if (state == null)
          continue;
        uint key = SAILongTermMemory.StateKey(state);
        if (!seen.Add(key) || (longTermMemory != null && longTermMemory.HasVisited(state)))
        {
          ++duplicateStates;
          continue;
        }
        float score = EvalScore(state, me) + move.scoreModifier;
        if (score < aiData.aiPruneThreshold)
        {
          ++movesRejected;
          continue;
        }
        candidates.Add(new Candidate { move = move, state = state, immediateScore = score });
      }
      leader = findBest();
      return candidates.Count > 1;
    }

    /// <summary>
    /// The move applied to a clone of state, or null (counted as rejected) when it fails.
    /// </summary>
    protected SGame Apply(SGame state, Move move)
    {
      SGame next = state.Clone(true);
      string error = GameSimulator.ApplyAction(next, move.player, move.action);
      ++totalMovesConsidered;
      if (error != null)
      {
        ++movesRejected;
        return null;
      }
      return next;
    }

    /// <summary>
    /// Plays on from a clone of state and scores where it stops; depth is the number of turn
    /// changes played. A finished game's score is scaled by quickKillScoreFactor once per turn
    /// played, so a quicker win scores higher.
    /// </summary>
    protected float Playout(SGame state, out int depth)
    {
      state = state.Clone(true);
      depth = 0;
      int turn = state.Turn;
      for (int step = 0; step < MaxPlayoutActions && !state.IsGameOver && depth < aiData.halfDepths; ++step)
      {
        int player = -1;
        for (int i = 0; i < state.players.Count && player < 0; ++i)
          if (state.CanPerformAnyAction(i))
            player = i;
        if (player < 0)
          break;

        evaluator.Moves.Clear();
        ListActions(state, player, evaluator, aiData);
        SGame next = null;
        while (next == null && evaluator.Moves.Count > 0)
        {
          Move move = PickPlayoutMove(state, evaluator.Moves);
          evaluator.Moves.Remove(move);
          next = Apply(state, move);
        }
        if (next == null)
          break;
        state = next;
        ++movesConsidered[depth];

        if (state.Turn != turn)
        {
          turn = state.Turn;
          ++depth;
          ++turnsConsidered[depth];
        }
      }

      float score = EvalScore(state, me);
      if (state.IsGameOver)
        score *= (float)Math.Pow(aiData.quickKillScoreFactor, depth);
      return score;
    }

    /// <summary>
    /// A random move, each as likely as its weight.
    /// </summary>
    protected virtual Move PickPlayoutMove(SGame state, List<Move> moves)
    {
      uint total = 0;
      foreach (Move m in moves)
        total += m.weight;
      uint pick = rng.GenerateUint(total);
      foreach (Move m in moves)
      {
        if (pick < m.weight)
          return m;
        pick -= m.weight;
      }
      return moves[moves.Count - 1];
    }
  }
}
