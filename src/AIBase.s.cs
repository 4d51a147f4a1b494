/*
 * Implements a card-game AI base class that searches for a move and publishes the chosen
 * GameAction. Think runs the search on a worker thread and ThinkCoroutine runs it in time slices
 * on the caller's thread. Both call innerThink repeatedly, then chooseAction, and set ready last,
 * so a caller polls IsReady before reading BestAction. The static ListActions path enumerates the
 * legal actions for the current game phase and passes each to an IActionEvaluator with a weight
 * and a score modifier. EvalScore reduces a game state to one float from a given player's point of
 * view, using coefficients from AIData.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Subclasses supply Think, one search step, and ChooseAction, which commits a result; this class
  /// handles scheduling, error capture, diagnostics, action enumeration and scoring.
  /// </summary>
  public abstract class SAIBase
  {
    /// <summary>
    /// Filters and weights candidate actions during enumeration. The bool Eval methods decide
    /// whether a card, ability or lane is explored at all. The uint overloads return a weight for
    /// one concrete target, where 0 drops that target, and a score modifier that is passed straight
    /// to AddAction.
    /// </summary>
    public interface IActionEvaluator
    {
      IRng Rng { get; }

      /// <summary>
      /// ListActions calls this once per player before any Eval or AddAction call for that player.
      /// </summary>
      void Init(SGame sg, SPlayer pl);

      /// <summary>
      /// The Play and PlayCardOutOfTurn branches of ListActions loop on this until it returns None,
      /// so an implementation must eventually return None or enumeration never ends.
      /// </summary>
      AIDecisionType GetNextDecisionType();

      bool EvalBurn(SGame sg, SPlayer pl, SCard card);
      bool EvalSummon(SGame sg, SPlayer pl, SCard card, int lane);
      bool EvalCastSpell(SGame sg, SPlayer pl, SCard card);
      uint EvalCastSpell(SGame sg, SPlayer pl, SCard card, ISEntity target, out float scoremod);
      bool EvalCastLane(SGame sg, SPlayer pl, SCard card, int lane);
      uint EvalMove(SGame sg, SPlayer pl, SCreature creature, out float scoremod);
      bool EvalActivateAbility(SGame sg, SPlayer pl, SCreature creature, SCardAbility ability);
      uint EvalActivateAbility(SGame sg, SPlayer pl, SCreature creature, SCardAbility ability, ISEntity target, out float scoremod);
      bool EvalActivateAbility(SGame sg, SPlayer pl, SPlayerModifier artifact, SCardAbility ability);
      uint EvalActivateAbility(SGame sg, SPlayer pl, SPlayerModifier artifact, SCardAbility ability, ISEntity target, out float scoremod);
      bool EvalActivateAbility(SGame sg, SPlayer pl, SRelic srelic, SCardAbility ability);
      uint EvalActivateAbility(SGame sg, SPlayer pl, SRelic srelic, SCardAbility ability, ISEntity target, out float scoremod);
      bool EvalActivateTriggeredAbility(SGame sg, SPlayer pl, ISEntity sentity, SCardAbility ability);
      uint EvalActivateTriggeredAbility(SGame sg, SPlayer pl, ISEntity sentity, SCardAbility ability, ISEntity target, out float scoremod);
      uint EvalEndTurn(SGame sg, SPlayer pl, out float scoremod);
      
      /// <summary>
      /// Receives every candidate that survives the Eval gates, together with the weight and
      /// modifier computed for it.
      /// </summary>
      void AddAction(SGame sg, SPlayer pl, GameAction action, uint weight, float scoreModifier);
    }



    protected AIData aiData;
    protected int me;

    /// <summary>
    /// Preloaded in init with a Ready end-turn when the player has not yet readied, so a usable
    /// action exists even if the search produces nothing.
    /// </summary>
    protected GameAction bestAction;
    protected float bestScore;
    /// <summary>
    /// These flags are volatile because the worker thread in Think writes them and another thread
    /// reads them.
    /// </summary>
    protected volatile bool isThinking;
    protected volatile bool hasBestAction;
    protected volatile bool ready;
    /// <summary>
    /// Holds the last exception caught from Think or ChooseAction; only Clear resets it.
    /// </summary>
    protected Exception thinkError;
    protected SAILongTermMemory longTermMemory;

    public bool IsReady => ready;
    public GameAction BestAction => bestAction;
    public bool HasBestAction => hasBestAction;


    // diagnostic data
    private bool isThreaded;
    /// <summary>
    /// Baseline taken at init; MaxMemory reports the peak above this value, not absolute usage.
    /// </summary>
    private long memoryAtStart;
    private long maxMemory;
    private long timeSpent;
    protected long totalMovesConsidered;
    /// <summary>
    /// movesConsidered and turnsConsidered have halfDepths + 1 entries, one per search depth from 0
    /// to halfDepths inclusive, as printed by GetDiagnostics.
    /// </summary>
    protected int[] movesConsidered;
    protected int movesRejected;
    protected int duplicateStates;
    protected int[] turnsConsidered;
    public int bestDepth;
    protected float scoreModifier;
    protected string moveList;
    public long MaxMemory => maxMemory - memoryAtStart;
    public long TimeSpent => timeSpent;
    public long MovesConsidered => totalMovesConsidered;
    public long FirstMovesImproved { get; protected set; }
    public Exception ThinkError => thinkError;



    /// <summary>
    /// DefaultEvalWeight is the weight given to candidates that the evaluator does not weight
    /// itself, which covers most of the listings below.
    /// </summary>
    protected static uint DefaultEvalWeight = 10U;
    protected static uint DefaultMoveWeight = 3U;
    protected static uint DefaultVeryLowWeight = 1U;
    protected static float DefaultMoveModifier = -0.1f;

    protected SAIBase(AIData aiData, SGame gs, int me, SAILongTermMemory longtermMemory)
    {
      init(aiData, gs, me, longtermMemory);
    }

    public virtual void Init(AIData aiData, SGame gs, int me, SAILongTermMemory longtermMemory)
    {
      init(aiData, gs, me, longtermMemory);
    }

    /// <summary>
    /// Shared by the constructor and Init so that reuse resets exactly the same state. ready is
    /// cleared so that a caller waits for the next think to finish.
    /// </summary>
    private void init(AIData aiData, SGame gs, int me, SAILongTermMemory longtermMemory)
    {
      this.aiData = aiData;
      this.me = me;
      this.longTermMemory = longtermMemory;

      SPlayer curp = gs.players[me];

      // A player that has already readied end turn gets no preloaded action, and hasBestAction
      // stays false until ChooseAction succeeds.
      if (!curp.EndTurnReady)
      {
        bestAction = GameAction.BuildEndTurn(curp, EndTurnStage.Ready);
        hasBestAction = true;
      }
      else
      {
        hasBestAction = false;
      }

      ready = false;

      initDiagnosticData();
    }

    /// <summary>
    /// Clears the flags for another think cycle but leaves bestAction and the diagnostic counters
    /// untouched.
    /// </summary>
    public virtual void Clear()
    {
      ready = false;
      hasBestAction = false;
      thinkError = null;
    }

    private void initDiagnosticData()
    {
      // Passing false reads the heap size without forcing a collection, so the baseline includes
      // uncollected garbage.
      maxMemory = memoryAtStart = GC.GetTotalMemory(false);
      timeSpent = 0L;
      totalMovesConsidered = 0L;
      FirstMovesImproved = 0L;
      movesConsidered = new int[aiData.halfDepths + 1];
      turnsConsidered = new int[aiData.halfDepths + 1];
      for (int i = 0; i < aiData.halfDepths; ++i)
      {
        movesConsidered[i] = 0;
        turnsConsidered[i] = 0;
      }
      movesRejected = 0;
      duplicateStates = 0;
      bestDepth = 0;
      scoreModifier = 0f;
      moveList = null;
    }

    /// <summary>
    /// Performs one search step; returning false ends the thinking loops early.
    /// </summary>
    protected abstract bool Think();

    /// <summary>
    /// Runs on a worker thread. Each iteration performs one step. The loop stops on cancellation,
    /// when a step fails, or once both the time budget and the move minimum are met. For example,
    /// with thinktime 500 and mincount 1000, a run at 600 ms with 800 moves keeps going.
    /// Cancellation is only checked between steps.
    /// </summary>
    public void Think(long thinktime, long mincount, CancellationToken cancellationToken)
    {
      Stopwatch timer = new Stopwatch();
      timer.Start();
      isThinking = true;

      isThreaded = true;

      while (!cancellationToken.IsCancellationRequested)
      {
        if (!innerThink())
          break;

        if (timer.ElapsedMilliseconds >= thinktime && totalMovesConsidered >= mincount)
          break;
      }

      // Runs even after cancellation or an error, so whatever the search has found so far is
      // committed.
      chooseAction();     // try to force out an action

      isThinking = false;

      timer.Stop();
      timeSpent += timer.ElapsedMilliseconds;

      // We must do this because writing the ready memory must complete before reading from it.
      Thread.MemoryBarrier();

      ready = true;
    }

    /// <summary>
    /// Single-threaded alternative for frame-driven callers. It runs steps for roughly timeSlice
    /// milliseconds and then yields null. The slice is checked only after each step, so one long
    /// step can overrun it. It takes no cancellation token and does not issue a memory barrier.
    /// </summary>
    public IEnumerator ThinkCoroutine(long thinktime, long mincount, long timeSlice)
    {
      Stopwatch timer = new Stopwatch();
      timer.Start();
      isThinking = true;

      isThreaded = false;

      bool ok = true;

      // Uses the same stop rule as the threaded version: keep going while either the time budget
      // or the move minimum is unmet.
      while (ok && (timer.ElapsedMilliseconds < thinktime || totalMovesConsidered < mincount))
      {
        long start = timer.ElapsedMilliseconds;

        while (timer.ElapsedMilliseconds - start <= timeSlice)
        {
          if (!innerThink())
          {
            XDebug.Log("innerThink returned false");
            ok = false;
            break;
          }
        }

        yield return null;
      }

      chooseAction();     // try to force out an action

      isThinking = false;

      timer.Stop();
      timeSpent += timer.ElapsedMilliseconds;

      ready = true;
    }

    /// <summary>
    /// Records peak memory before each step. Any exception is logged, stored in thinkError and
    /// reported as false, which ends both thinking loops.
    /// </summary>
    public bool innerThink()
    {
      try
      {
        TrackMemoryUsage();
        if (!Think())
          return false;
      }
      catch (Exception ex)
      {
        XDebug.LogWarning("AI exception {0}", ex);
        thinkError = ex;
        return false;
      }
      return true;
    }

    /// <summary>
    /// hasBestAction becomes true only when ChooseAction returns true. Otherwise it keeps its
    /// earlier value, such as the end-turn preloaded by init. Exceptions are stored, not rethrown.
    /// </summary>
    public void chooseAction()
    {
      try
      {
        if (ChooseAction())
          hasBestAction = true;
      }
      catch (Exception ex)
      {
        XDebug.LogWarning("AI exception {0}", ex);
        thinkError = ex;
      }
    }
    protected abstract bool ChooseAction();

    /// <summary>
    /// Prints one line per depth from 0 to halfDepths, followed by moveList when a subclass has set
    /// it.
    /// </summary>
    public virtual string GetDiagnostics()
    {
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat("Threaded:{0}  Max memory used:{1:n0}  Time spent thinking:{2:n0} msec  Best score:{3}  Score modifier:{4}  Best depth:{5}\n",
        isThreaded, MaxMemory, timeSpent, bestScore, scoreModifier, bestDepth);
      sb.AppendFormat(" Moves rejected: {0:n0}   Duplicate game states discarded: {1:n0}\n", movesRejected, duplicateStates);
      for (int i = 0; i <= aiData.halfDepths; ++i)
        sb.AppendFormat(" {0}: Moves considered: {1:n0}  Turns considered: {2:n0}\n", i, movesConsidered[i], turnsConsidered[i]);
      sb.AppendFormat("First moves improved:{0}\n", FirstMovesImproved);
      if (moveList != null)
        sb.Append(moveList);

      return sb.ToString();
    }

    protected void TrackMemoryUsage()
    {
      // Peak tracking compares stats tagged "AI" from MemoryChecker against a maximum that started
      // at the GC heap size.
      MemoryStats stats = MemoryChecker.UpdateMemoryStats("AI");
      if (stats.usedMemorySize > maxMemory)
        maxMemory = stats.usedMemorySize;
    }

    /// <summary>
    /// True on the player's own turn, or during an out-of-turn phase when the phase state names
    /// this player as the acting player.
    /// </summary>
    protected static bool isPlayersTurn(SGame gs, int playerIndex)
    {
      if (gs.IsPlayersTurn(playerIndex))
        return true;

      if (gs.GamePhase == GamePhaseT.PlayCardOutOfTurn)
      {
        PlayCardOutOfTurnPhaseState pcotps = gs.CurrentPhaseState as PlayCardOutOfTurnPhaseState;
        if (XDebug.Verify(pcotps != null) && pcotps.actingPlayerIndex == playerIndex)
          return true;
      }

      return false;
    }

    #region Action Evaluator

    /// <summary>
    /// When it is not this AI's turn, candidates are listed for every player whose turn it
    /// currently is, so the search can model the other side's responses.
    /// </summary>
    protected void ListActions(SGame gs, IActionEvaluator evaluator)
    {
      if (isPlayersTurn(gs, me))
        ListActions(gs, me, evaluator, aiData);
      else
      {
        // Enumerate for other players in simultaneous turns situations.
        for (int i = 0; i < gs.players.Count; ++i)
          if (isPlayersTurn(gs, i))
            ListActions(gs, i, evaluator, aiData);
      }
    }

    /// <summary>
    /// Evaluates TargetsMin and TargetsMax for each CastSpell ability with no target bound. It
    /// returns true if any ability needs more than one target and reports the largest minimum and
    /// maximum among those abilities, never below 1. For example, abilities (1..3) and (2..2) give
    /// true, min 2 and max 3.
    /// </summary>
    private static bool isMultiTargetSpell(SGame gs, SCard scard, out int minTargets, out int maxTargets)
    {
      XDebug.Verify(gs.ActingPlayer == scard.owner);
      SActivationContext ctxt = new SActivationContext(gs, scard, Trigger.CastSpell, NullSEntity.Instance, null);
      bool hasMultiTarget = false;
      minTargets = maxTargets = 1;
      foreach (SCardAbility cardAbility in scard.Abilities.GetAbilitiesForTrigger(scard.CardData, Trigger.CastSpell))
      {
        int targetMax = (int)cardAbility.TargetsMax.Evaluate(ref ctxt);
        int targetMin = (int)cardAbility.TargetsMin.Evaluate(ref ctxt);
        if (targetMax > 1 || targetMin > 1)
        {
          hasMultiTarget = true;
          if (targetMax > maxTargets)
            maxTargets = targetMax;
          if (targetMin > minTargets)
            minTargets = targetMin;
        }
      }

      return hasMultiTarget;
    }

    /// <summary>
    /// An out-of-range index returns without listing anything. A player who has readied end turn,
    /// or in four-player games only during the EndTurn phase, gets just end-of-turn options: one
    /// discard per hand card when over the hand limit, otherwise a Hard end-turn. All other cases
    /// dispatch on the phase.
    /// </summary>
    public static void ListActions(SGame gs, int playerIndex, IActionEvaluator evaluator, AIData aiData)
    {
      if (!XDebug.Verify(playerIndex >= 0 && playerIndex < gs.players.Count))
        return;

      SPlayer curp = gs.players[playerIndex];

      evaluator.Init(gs, curp);

      if (curp.EndTurnReady && (!gs.IsFourPlayer || gs.GamePhase == GamePhaseT.EndTurn))
      {
        if (curp.hand.Count > curp.HandCountMax)
          listDiscardChoices(gs, curp, evaluator, true);
        else
          evaluator.AddAction(gs, curp, GameAction.BuildEndTurn(curp, EndTurnStage.Hard), DefaultEvalWeight, 0);
      }
      else
      {
        switch (gs.GamePhase)
        {
          case GamePhaseT.Divination:
          case GamePhaseT.DivinationAndDraw:
            listDivinationChoices(gs, curp, evaluator);
            break;
          case GamePhaseT.DrawCardAndShuffle:
            listDrawCardAndShuffleChoices(gs, curp, evaluator);
            break;
          case GamePhaseT.ActivateTargetedAbility:
            listActivateTargetedAbilityChoices(gs, curp, evaluator);
            break;
          case GamePhaseT.Pillage:
            listPillageChoices(gs, curp, evaluator);
            break;
          case GamePhaseT.DiscardEffect:
            listDiscardEffectChoices(gs, curp, evaluator);
            break;
          case GamePhaseT.PlayCardOutOfTurn:
          {
            // Each decision type the evaluator returns re-lists the whole hand. A no-action option
            // is always appended afterwards so that passing is a candidate.
            while (evaluator.GetNextDecisionType() != AIDecisionType.None)
            {
              listPlayCardOutOfTurnActions(gs, curp, evaluator);
            }
            evaluator.AddAction(gs, curp, GameAction.BuildNoActionOutOfTurn(curp), DefaultEvalWeight, 0f);
            break;
          }
          case GamePhaseT.GameOver:
            break;
          default:
            XDebug.LogError("Need to implement AI handling");
            break;
          case GamePhaseT.Play:
          {
            // Nothing at all is listed, not even end turn, when normal turn actions are not
            // allowed.
            if (gs.CanPerformNormalTurnActions(playerIndex))
            {
              // temporarily set the player to acting so getting targets goes right
              gs.ActingPlayer = playerIndex;

              if (gs.IsPlayerAlive(playerIndex))
              {
                // The evaluator picks which category to list next; Act lists creature, artifact
                // and relic actions together.
                bool deciding = true;
                while (deciding)
                {
                  switch (evaluator.GetNextDecisionType())
                  {
                    case AIDecisionType.None:
                      deciding = false;
                      break;
                    case AIDecisionType.Burn:
                      listBurnActions(gs, curp, evaluator);
                      break;
                    case AIDecisionType.Play:
                      listPlayActions(gs, curp, evaluator);
                      break;
                    case AIDecisionType.Act:
                      listCreatureActions(gs, curp, evaluator, aiData);
                      listArtifactActions(gs, curp, evaluator);
                      listRelicActions(gs, curp, evaluator);
                      break;
                  }
                }
              }

              // Always add an "End Turn" option so if leftover actions are chosen, the opponent is not allowed to take actions.  (For example, in a Twitch seamless battle, you do not want to suddenly join in the worst/disruptive part of someone's turn.)
              float scoreModifier;
              // Four-player games use the Ready stage and others use Hard, the same distinction as
              // the end-of-turn branch above.
              uint weight = evaluator.EvalEndTurn(gs, curp, out scoreModifier);
              EndTurnStage endTurnStage = gs.IsFourPlayer ? EndTurnStage.Ready : EndTurnStage.Hard;
              evaluator.AddAction(gs, curp, GameAction.BuildEndTurn(curp, endTurnStage), weight, scoreModifier);
            }
            break;
          }
        }
      }
    }

    #region Discard

    /// <summary>
    /// Produces one single-card discard per hand card; the evaluator chooses among them.
    /// </summary>
    private static void listDiscardChoices(SGame gs, SPlayer curp, IActionEvaluator evaluator, bool endOfTurn)
    {
      {
        for (int i = 0; i < curp.hand.Count; ++i)
        {
          ActionTarget target = ActionTarget.BuildCard(curp.hand[i]);
          GameAction endTurn = GameAction.BuildDiscard(curp, new ActionTarget[1] { target }, endOfTurn);
          evaluator.AddAction(gs, curp, endTurn, DefaultEvalWeight, 0f);
        }
      }
    }

    #endregion

    #region PC: Divination

    /// <summary>
    /// Choices are built for the phase's acting player rather than curp, one per candidate card.
    /// </summary>
    private static void listDivinationChoices(SGame gs, SPlayer curp, IActionEvaluator evaluator)
    {
      DivinationPhaseState phasestate = gs.CurrentPhaseState as DivinationPhaseState;
      if (!XDebug.Verify(phasestate != null && phasestate.Candidates != null && phasestate.Candidates.Count > 0))
        return;

      SPlayer acting = gs.GetPlayer(phasestate.actingPlayerIndex);
      if (!XDebug.Verify(acting != null))
        return;

      foreach (SCard scard in phasestate.Candidates)
      {
        evaluator.AddAction(gs, acting, GameAction.BuildDivinationChoice(acting, scard), DefaultEvalWeight, 0f);
      }
    }

    #endregion

    #region PC: DrawCardAndShuffle

    /// <summary>
    /// Builds choices for the phase's target player, whose hand must hold at least minCount cards.
    /// With exactly one card required, each hand card is one option.
    /// </summary>
    private static void listDrawCardAndShuffleChoices(SGame gs, SPlayer curp, IActionEvaluator evaluator)
    {
      DrawCardAndShufflePhaseState phasestate = gs.CurrentPhaseState as DrawCardAndShufflePhaseState;
      if (!XDebug.Verify(phasestate != null && phasestate.minCount > 0 && !(phasestate.maxCount < phasestate.minCount)))
        return;

      if (!XDebug.Verify(gs.GetPlayer(phasestate.actingPlayerIndex) != null))
        return;

      SPlayer target = gs.GetPlayer(phasestate.targetPlayerIndex);
      if (!XDebug.Verify(target != null))
        return;

      if (!XDebug.Verify(target.hand.Count >= phasestate.minCount))
        return;

      if (phasestate.minCount == 1 && phasestate.maxCount == 1)
      {
        List<SCard> discardCount = new List<SCard>(1);
        for (int i = 0; i < target.hand.Count; ++i)
        {
          discardCount.Clear();
          discardCount.Add(target.hand[i]);
          GameAction discardAction = GameAction.BuildShuffleHandCardsIntoLibrary(target, discardCount);
          evaluator.AddAction(gs, target, discardAction, DefaultEvalWeight, 0f);
        }
      }
      else
      {
        // For ranges, each pass draws a random count between minCount and maxCount and shuffles
        // the card order. It then grows a selection one card at a time and emits an action at
        // every size from minCount upward. For example, with minCount 2 and a drawn count of 3, a
        // pass emits a 2-card action and a 3-card action.
        List<int> cardIndices = new List<int>(target.hand.Count);
        for (int i = 0; i < target.hand.Count; ++i)
          cardIndices.Add(i);
        List<SCard> discardCount = new List<SCard>(phasestate.maxCount);
        for (int i = 0; i < target.hand.Count; ++i)
        {
          int discards = evaluator.Rng.GenerateInt(phasestate.minCount, phasestate.maxCount);
          discardCount.Clear();
          Algorithm.Shuffle(cardIndices, evaluator.Rng);
          for (int j = 0; j < discards; ++j)
          {
            discardCount.Add(target.hand[cardIndices[j]]);
            if (discardCount.Count < phasestate.minCount)
              continue;
            GameAction discardAction = GameAction.BuildShuffleHandCardsIntoLibrary(target, discardCount);
            evaluator.AddAction(gs, target, discardAction, DefaultEvalWeight, 0f);
          }
        }
      }
    }

    #endregion

    #region PC: ActivateTargetedAbility

    /// <summary>
    /// The actor is looked up by instance id. If it is no longer present, the phase state builds a
    /// source to stand in its place. The ability index is the first ability on that source with a
    /// matching guid, and a negative index aborts.
    /// </summary>
    private static void listActivateTargetedAbilityChoices(SGame gs, SPlayer curp, IActionEvaluator evaluator)
    {
      ActivateTargetedAbilityPhaseState phasestate = gs.CurrentPhaseState as ActivateTargetedAbilityPhaseState;
      if (!XDebug.Verify(phasestate != null))
        return;

      SPlayer acting = gs.GetPlayer(phasestate.actingPlayerIndex);
      if (!XDebug.Verify(acting != null))
        return;

      ISEntity sactor = gs.GetEntity(phasestate.actorIID);
      if (sactor == null)
        sactor = phasestate.BuildUntypedSource();
      int index = sactor.Abilities.GetFirstAbilityWithGuid(sactor.CardData, phasestate.ability.Data.guid);
      if (!XDebug.Verify(index >= 0))
        return;

      SCardAbility sAbility = phasestate.ability;
      if (evaluator.EvalActivateTriggeredAbility(gs, acting, sactor, sAbility))
        considerActivateTriggeredAbilityActions(gs, acting, sactor, sAbility, index, evaluator);
    }


    #endregion

    #region PC: Pillage

    /// <summary>
    /// Offers one pillage per player-modifier slot index of the acting player, all using the same
    /// source and target.
    /// </summary>
    private static void listPillageChoices(SGame gs, SPlayer curp, IActionEvaluator evaluator)
    {
      PillagePhaseState phasestate = gs.CurrentPhaseState as PillagePhaseState;
      if (!XDebug.Verify(phasestate != null))
        return;

      SPlayer acting = gs.GetPlayer(phasestate.actingPlayerIndex);
      ISEntity sactor = gs.GetEntity(phasestate.SourceIid);
      ISEntity target = gs.GetEntity(phasestate.TargetPlayerModifierIid);
      if (XDebug.Verify(acting != null) && XDebug.Verify(sactor != null) && XDebug.Verify(target != null))
        for (int i = 0; i < acting.PlayerModifiers.Length; ++i)
          evaluator.AddAction(gs, acting, GameAction.BuildPillage(sactor.BuildActionTarget(), target.BuildActionTarget(), i), DefaultEvalWeight, 0f);
    }
    #endregion

    #region PC: Discard an affect based on actor

    /// <summary>
    /// With a count of one, each card in the target's hand is a separate option. Otherwise a single
    /// action takes the first count cards after sorting by rating, so the target's hand must hold
    /// at least count cards.
    /// </summary>
    private static void listDiscardEffectChoices(SGame gs, SPlayer curp, IActionEvaluator evaluator)
    {
      DiscardEffectPhaseState phasestate = gs.CurrentPhaseState as DiscardEffectPhaseState;
      if (!XDebug.Verify(phasestate != null))
        return;

      SPlayer acting = gs.GetPlayer(phasestate.actingPlayerIndex);
      SPlayer target = gs.GetPlayer(phasestate.targetPlayerIndex);
      if (XDebug.Verify(acting != null) && XDebug.Verify(target != null))
      {
        if (phasestate.count == 1)
        {
          foreach (SCard scard in target.hand)
          {
            evaluator.AddAction(gs, acting, GameAction.BuildDiscardEffect(acting, new ActionTarget[1] { scard.BuildActionTarget() }), DefaultEvalWeight, 0f);
          }
        }
        else
        {
          // The relation is computed from curp. Friendly targets lose their lowest-rated cards,
          // hostile targets lose their highest-rated cards, and any other relation keeps hand
          // order.
          Relation relation = gs.GetRelation(curp.Index, target);

          List <SCard>cards = new List<SCard>(target.hand);
          if (relation.IsRelationFriendly())
            cards.Sort(SCardComparerRankingAscending);
          else if (relation.IsRelationHostile())
            cards.Sort(SCardComparerRankingDescending);

          ActionTarget[] targets = new ActionTarget[phasestate.count];
          for (int i = 0; i < phasestate.count; ++i)
          {
            targets[i] = cards[i].BuildActionTarget();
          }
          evaluator.AddAction(gs, acting, GameAction.BuildDiscardEffect(acting, targets.ToArray()), DefaultEvalWeight, 0f);
        }
      }
    }

    /// <summary>
    /// The sign of the rating difference gives the order. For ratings 3 and 1 the result is 2 ×
    /// 10000 = 20000, so the first card sorts after the second.
    /// </summary>
    private static int SCardComparerRankingAscending(SCard a, SCard b)
    {
      return (int)(a.CardData.rating - b.CardData.rating) * 10000;
    }

    private static int SCardComparerRankingDescending(SCard a, SCard b)
    {
      return SCardComparerRankingAscending(b, a);
    }



    #endregion

    /// <summary>
    /// Lists nothing when no burn is available or no mana gem can be added. Each hand card
    /// qualifies only if it is valid, face-revealed to its owner, burnable, has a burn mana type
    /// that can still be added, and is approved by the evaluator.
    /// </summary>
    private static void listBurnActions(SGame gs, SPlayer curp, IActionEvaluator evaluator)
    {
      {
        if (!curp.IsBurnActionAvailable || !curp.CanAddManaGem)
          return;
        for (int i = 0; i < curp.hand.Count; ++i)
        {
          if (SCard.IsValid(curp.hand[i])
            && curp.hand[i].IsCardFaceRevealed(curp.Index)
            && curp.hand[i].IsBurnable
            && curp.CanAddManaGemOfType(curp.hand[i].CardData.burn)
            && evaluator.EvalBurn(gs, curp, curp.hand[i]))
          {
            evaluator.AddAction(gs, curp, GameAction.BuildBurn(curp.hand[i]), DefaultEvalWeight, 0f);
          }
        }
      }
    }

    /// <summary>
    /// Covers valid, revealed, affordable hand cards. Creatures may go to each empty lane in the
    /// player's range where summoning is allowed. Spells and items are weighted per target. Lane
    /// enchantments may go to lanes that are empty or whose enchantment can be clobbered. Artifacts
    /// go to their designated slot, or to every slot when GetCastPlayerModifierSlotIndex returns a
    /// negative index.
    /// </summary>
    private static void listPlayActions(SGame gs, SPlayer curp, IActionEvaluator evaluator)
    {
      {
        gs.ActingPlayer = curp.Index;
        STeam team = curp.Team;
        for (int i = 0; i < curp.hand.Count; ++i)
        {
          SCard scard = curp.hand[i];
          if (SCard.IsValid(scard) && scard.IsCardFaceRevealed(curp.Index) && curp.CanPayCastingCost(scard))
          {
            if (scard.CardData.type == CardType.Creature)
            {
              curp.GetLaneIndexes(out int left, out int right);
              for (int lane = left; lane <= right; ++lane)
              {
                if (!SCard.IsValid(team.lanes[lane].creature) && curp.CanSummonInLane(scard, lane) && evaluator.EvalSummon(gs, curp, scard, lane))
                {
                  evaluator.AddAction(gs, curp, GameAction.BuildSummon(scard, team.TeamIndex, lane), DefaultEvalWeight, 0f);
                }
              }
            }
            else if (scard.CardData.type == CardType.Spell || scard.CardData.type == CardType.Item)
            {
              if (evaluator.EvalCastSpell(gs, curp, scard))
              {
                // A spell that needs at least two targets is only logged and yields no action.
                // Otherwise each target returned for the cast trigger becomes its own
                // single-target action with a nonzero weight.
                if (isMultiTargetSpell(gs, scard, out int minTargets, out int maxTargets) && minTargets > 1)
                {
                  XDebug.LogError("NYI - handle multitarget spells");
                }
                else
                {
                  if (scard.CardData.TryGetCastSpellOrItemTrigger(out Trigger castTrigger))
                    foreach (ISEntity sentity in gs.GetTargets(scard, castTrigger))
                    {
                      uint weight = evaluator.EvalCastSpell(gs, curp, scard, sentity, out float scoreModifier);
                      if (weight > 0)
                        evaluator.AddAction(gs, curp, GameAction.BuildCastSpell(scard, new ActionTarget[1] { sentity.BuildActionTarget() }), weight, scoreModifier);
                    }
                }
              }
            }
            else if (scard.CardData.type == CardType.LaneEnchantment)
            {
              curp.GetLaneIndexes(out int left, out int right);
              for (int lane = left; lane <= right; ++lane)
              {
                SLaneEnchantment slaneenchant = team.lanes[lane].enchantment;
                if ((!SCard.IsValid(slaneenchant) || scard.CanClobber(slaneenchant)) && evaluator.EvalCastLane(gs, curp, scard, lane))
                {
                  evaluator.AddAction(gs, curp, GameAction.BuildEnchantLane(scard, curp.TeamIndex, lane), DefaultEvalWeight, 0f);
                }
              }
            }
            else if (scard.CardData.type == CardType.Artifact)
            {
              int index = curp.GetCastPlayerModifierSlotIndex(scard);
              if (index < 0)
              {
                for (int slot = 0; slot < curp.PlayerModifiersMax; ++slot)
                {
                  evaluator.AddAction(gs, curp, GameAction.BuildCastArtifact(scard, curp.PlayerModifierSlots[slot]), DefaultEvalWeight, 0f);
                }
              }
              else
              {
                evaluator.AddAction(gs, curp, GameAction.BuildCastArtifact(scard, curp.PlayerModifierSlots[index]), DefaultEvalWeight, 0f);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Mirrors listPlayActions but builds out-of-turn actions. Lane legality for enchantments comes
    /// from CanEnchantLane instead of the empty-or-clobber test.
    /// </summary>
    private static void listPlayCardOutOfTurnActions(SGame gs, SPlayer curp, IActionEvaluator evaluator)
    {
      {
        gs.ActingPlayer = curp.Index;
        STeam team = curp.Team;
        for (int i = 0; i < curp.hand.Count; ++i)
        {
          SCard scard = curp.hand[i];
          if (SCard.IsValid(scard) && scard.IsCardFaceRevealed(curp.Index) && curp.CanPayCastingCost(scard))
          {
            if (scard.CardData.type == CardType.Creature)
            {
              curp.GetLaneIndexes(out int left, out int right);
              for (int lane = left; lane <= right; ++lane)
              {
                if (!SCard.IsValid(team.lanes[lane].creature)
                  && curp.CanSummonInLane(scard, lane)
                  && evaluator.EvalSummon(gs, curp, scard, lane))
                {
                  evaluator.AddAction(gs, curp, GameAction.BuildSummonOutOfTurn(scard, team.TeamIndex, lane), DefaultEvalWeight, 0f);
                }
              }
            }
            else if (scard.CardData.type == CardType.Spell || scard.CardData.type == CardType.Item)
            {
              if (evaluator.EvalCastSpell(gs, curp, scard))
              {
                if (isMultiTargetSpell(gs, scard, out int minTargets, out int maxTargets)
                  && minTargets > 1)
                {
                  XDebug.LogError("NYI - handle multitarget spells");
                }
                else
                {
                  if (scard.CardData.TryGetCastSpellOrItemTrigger(out Trigger castTrigger))
                    foreach (ISEntity sentity in gs.GetTargets(scard, castTrigger))
                    {
                      uint weight = evaluator.EvalCastSpell(gs, curp, scard, sentity, out float scoreModifier);
                      if (weight > 0)
                        evaluator.AddAction(gs, curp, GameAction.BuildCastSpellOutOfTurn(scard, new ActionTarget[1] { sentity.BuildActionTarget() }), weight, scoreModifier);
                    }
                }
              }
            }
            else if (scard.CardData.type == CardType.LaneEnchantment)
            {
              curp.GetLaneIndexes(out int left, out int right);
              for (int lane = left; lane <= right; ++lane)
              {
                if (curp.CanEnchantLane(scard, lane)
                  && evaluator.EvalCastLane(gs, curp, scard, lane))
                {
                  evaluator.AddAction(gs, curp, GameAction.BuildEnchantLaneOutOfTurn(scard, curp.TeamIndex, lane), DefaultEvalWeight, 0f);
                }
              }
            }
            else if (scard.CardData.type == CardType.Artifact)
            {
              int index = curp.GetCastPlayerModifierSlotIndex(scard);
              if (index < 0)
              {
                for (int slot = 0; slot < curp.PlayerModifiersMax; ++slot)
                {
                  evaluator.AddAction(gs, curp, GameAction.BuildCastArtifactOutOfTurn(scard, curp.PlayerModifierSlots[slot]), DefaultEvalWeight, 0f);
                }
              }
              else
              {
                evaluator.AddAction(gs, curp, GameAction.BuildCastArtifactOutOfTurn(scard, curp.PlayerModifierSlots[index]), DefaultEvalWeight, 0f);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Lanes outside the team's lane list abort the listing. Each valid creature in the player's
    /// own lane range is then expanded.
    /// </summary>
    private static void listCreatureActions(SGame gs, SPlayer curp, IActionEvaluator evaluator, AIData aiData)
    {
      if (!XDebug.Verify(gs != null && curp != null))
        return;

      STeam team = curp.Team;
      if (!XDebug.Verify(team != null && team.lanes.IsValid))
        return;

      curp.GetLaneIndexes(out int left, out int right);

      if (!XDebug.Verify(left >= 0 && right < team.lanes.Count))
        return;

      for (int lane = left; lane <= right; ++lane)
      {
        SCreature actor = team.lanes[lane].creature;
        if (SCreature.IsValid(actor))
          listCreatureActions(gs, curp, actor, evaluator, aiData);
      }
    }

    private static void listArtifactActions(SGame gs, SPlayer curp, IActionEvaluator evaluator)
    {
      {
        // Empty slots are skipped. Only abilities with the Activate trigger are considered, and
        // their index within the full ability array is what the action records.
        for (int artifactsIndex = 0; artifactsIndex < curp.PlayerModifiers.Length; ++artifactsIndex)
        {
          SPlayerModifier playerModifier = curp.PlayerModifiers[artifactsIndex];
          if (playerModifier == null)
            continue;

          SCardAbility[] abilities = playerModifier.Abilities.GetAbilities(playerModifier.CardData);
          for (int abilityIndex = 0; abilityIndex < abilities.Length; ++abilityIndex)
          {
            SCardAbility sAbility = abilities[abilityIndex];
            if (!sAbility.Data.triggerFlags.HasTrigger(Trigger.Activate))
              continue;

            if (playerModifier.CanActivateAbility(gs, sAbility) && evaluator.EvalActivateAbility(gs, curp, playerModifier, sAbility))
              considerActivateAbilityActions(gs, curp, playerModifier, sAbility, abilityIndex, evaluator);
          }
        }
      }
    }

    private static void listRelicActions(SGame gs, SPlayer curp, IActionEvaluator evaluator)
    {
      // Only the player's single Power relic is examined, using the same Activate-trigger filter
      // as artifacts.
      SRelic relic = curp.Power;
      if (relic != null)
      {
        SCardAbility[] abilities = relic.Abilities.GetAbilities(relic.CardData);
        for (int abilityIndex = 0; abilityIndex < abilities.Length; ++abilityIndex)
        {
          SCardAbility sAbility = abilities[abilityIndex];
          if (!sAbility.Data.triggerFlags.HasTrigger(Trigger.Activate))
            continue;

          if (relic.CanActivateAbility(gs, sAbility) && evaluator.EvalActivateAbility(gs, curp, relic, sAbility))
            considerActivateAbilityActions(gs, curp, relic, sAbility, abilityIndex, evaluator);
        }
      }
    }

    #region Creature Actions

    /// <summary>
    /// Moves are listed only when AIData enables them and the creature can move. EvalMove is
    /// consulted once for the mover. An empty destination gets a plain move. A destination with a
    /// movable occupant gets a swap whose weight and modifier average both creatures' values; for
    /// example, weights 10 and 3 give (10 + 3) / 2 = 6 in integer division.
    /// </summary>
    private static void listCreatureActions(SGame gs, SPlayer curp, SCreature creature, IActionEvaluator evaluator, AIData aiData)
    {
      if (!XDebug.Verify(aiData != null && SCreature.IsValid(creature)))
        return;

      if (aiData.considerMoving && creature.CanMove(gs))
      {
        uint weight = evaluator.EvalMove(gs, curp, creature, out float scoreModifier);
        if (weight > 0)
        {
          STeam team = curp.Team;
          var dest = creature.GetMoveDestinations(gs);
          foreach (int d in dest)
          {
            SCreature occupant = team.lanes[d].creature;
            if (occupant == null)
              evaluator.AddAction(gs, curp, GameAction.BuildMove(creature, team.TeamIndex, d), weight, scoreModifier);
            else if (occupant.CanMove(gs))
            {
              uint weight2 = evaluator.EvalMove(gs, curp, occupant, out float scoreModifier2);
              weight = (weight + weight2) / 2;
              if (weight > 0)
                evaluator.AddAction(gs, curp, GameAction.BuildSwapMove(creature, occupant), weight, (scoreModifier + scoreModifier2) / 2f);
            }
          }
        }
      }

      {
        // Every ability is offered to CanActivateAbility and then the evaluator; no trigger filter
        // is applied here.
        SCardAbility[] abilities = creature.Abilities.GetAbilities(creature.CardData);
        if (XDebug.Verify(abilities != null))
          for (int i = 0; i < abilities.Length; ++i)
          {
            SCardAbility ability = abilities[i];
            if ((creature.CanActivateAbility(gs, curp, ability, i, false)) && evaluator.EvalActivateAbility(gs, curp, creature, ability))
              considerActivateAbilityActions(gs, curp, creature, ability, i, evaluator);
          }

        if (creature.CanAttack(gs))
          considerAttackActions(gs, curp, creature, evaluator);
      }
    }

    /// <summary>
    /// Yields up to three candidates against the opposite player: the facing lane and its two
    /// neighbours. CanAttackLane decides which of them are valid.
    /// </summary>
    private static void considerAttackActions(SGame gs, SPlayer player, SCreature attacker, IActionEvaluator evaluator)
    {
      int oppi = gs.GetOppositePlayerIndex(player.Index);
      int lane = attacker.lane;
      SPlayer opponent = gs.players[oppi];
      STeam oteam = opponent.Team;

      if (attacker.CanAttackLane(gs, oteam.TeamIndex, lane))
        evaluator.AddAction(gs, player, GameAction.BuildAttack(attacker, SGame.GetAttackTarget(opponent, lane)), DefaultEvalWeight, 0);
      if (attacker.CanAttackLane(gs, oteam.TeamIndex, lane - 1))
        evaluator.AddAction(gs, player, GameAction.BuildAttack(attacker, SGame.GetAttackTarget(opponent, lane - 1)), DefaultEvalWeight, 0);
      if (attacker.CanAttackLane(gs, oteam.TeamIndex, lane + 1))
        evaluator.AddAction(gs, player, GameAction.BuildAttack(attacker, SGame.GetAttackTarget(opponent, lane + 1)), DefaultEvalWeight, 0);
    }

    // These use creature context
    #region Activate Abilities

    private static void considerActivateAbilityActions(SGame gs, SPlayer curp, SCreature creature, SCardAbility ability, int abilityIndex, IActionEvaluator evaluator)
    {
      // The candidate targets come from the game for this creature's ability; a zero weight drops
      // a target.
      foreach (ISEntity starget in gs.GetTargets(curp, creature, ability, abilityIndex, null))
      {
        uint weight = evaluator.EvalActivateAbility(gs, curp, creature, ability, starget, out float scoreModifier);
        if (weight == 0)
          continue;

        evaluator.AddAction(gs, curp, GameAction.BuildActivateAbility(creature, starget.BuildActionTarget(), abilityIndex), weight, scoreModifier);
      }
    }
    #endregion

    private static void considerActivateTriggeredAbilityActions(SGame gs, SPlayer curp, ISEntity sactor, SCardAbility ability, int abilityIndex, IActionEvaluator evaluator)
    {
      // The pending phase's ValueStore is passed to target lookup so targets can depend on values
      // stored for this activation; it is null outside that phase type.
      SValueStore? valueStore = (gs.CurrentPhaseState as ActivateTargetedAbilityPhaseState)?.ValueStore;
      foreach (ISEntity starget in gs.GetTargets(curp, sactor, ability, abilityIndex, valueStore))
      {
        uint weight = evaluator.EvalActivateTriggeredAbility(gs, curp, sactor, ability, starget, out float scoreModifier);
        if (weight <= 0)
          continue;

        evaluator.AddAction(gs, curp, GameAction.BuildActivateTriggeredAbility(sactor.BuildActionTarget(), starget.BuildActionTarget(), abilityIndex), weight, scoreModifier);
      }
    }

    #region Activate Abilities

    private static void considerActivateAbilityActions(SGame gs, SPlayer curp, SPlayerModifier artifact, SCardAbility ability, int abilityIndex, IActionEvaluator evaluator)
    {
      foreach (ISEntity target in gs.GetTargets(curp, artifact, ability, abilityIndex, null))
      {
        uint weight = evaluator.EvalActivateAbility(gs, curp, artifact, ability, target, out float scoreModifier);
        if (weight == 0)
          continue;

        evaluator.AddAction(gs, curp, GameAction.BuildActivateAbility(artifact, target.BuildActionTarget(), abilityIndex), weight, scoreModifier);
      }
    }
    #endregion

    #region Activate Abilities
    private static void considerActivateAbilityActions(SGame gs, SPlayer curp, SRelic relic, SCardAbility ability, int abilityIndex, IActionEvaluator evaluator)
    {
      foreach (ISEntity starget in gs.GetTargets(curp, relic, ability, abilityIndex, null))
      {
        uint weight = evaluator.EvalActivateAbility(gs, curp, relic, ability, starget, out float scoreModifier);
        if (weight == 0)
          continue;

        evaluator.AddAction(gs, curp, GameAction.BuildActivateAbility(relic, starget.BuildActionTarget(), abilityIndex), weight, scoreModifier);
      }
    }
    #endregion

    #endregion

    #endregion

    #region Score

    /// <summary>
    /// Sums over all players according to their relation to pov. A dead self or dead opponent adds
    /// a fixed score, and other dead players add nothing. A living self or opponent adds M·health^P
    /// + B, with health floored at 0; for example, M 1, P 1, B 0 and health 20 give +20. The mana,
    /// hand, modifier and (self or opponent only) lane subscores are added for self and allies and
    /// subtracted for everyone else.
    /// </summary>
    protected float EvalScore(SGame gs, int pov)
    {
      float score = 0f;

      for (int pi = 0; pi < gs.players.Count; ++pi)
      {
        SPlayer spi = gs.players[pi];
        Relation rel = gs.GetRelation(pov, pi);
        bool self = rel == Relation.Owner;
        bool mine = rel == Relation.Owner || rel == Relation.Ally;
        bool opponent = rel == Relation.Opponent;
        if (!gs.IsPlayerAlive(spi.Index))
        {
          if (self)
            score += aiData.scoreIfDead;
          else if (opponent)
            score += aiData.scoreIfOpponentDead;
          continue;
        }
        if (self)
        {
          int health = XMath.Max(0, spi.CurHealth);
          score += aiData.scorePerHealthM * health.Pow(aiData.scorePerHealthP) + aiData.scorePerHealthB;
        }
        else if (opponent)
        {
          int health = XMath.Max(0, spi.CurHealth);
          score += aiData.scorePerOppHealthM * health.Pow(aiData.scorePerOppHealthP) + aiData.scorePerOppHealthB;
        }
        float subscore = 0f;
        subscore += evalScoreForMana(spi);
        subscore += evalScoreForCardsInHand(spi);
        subscore += evalScoreForPlayerModifiers(spi);
        if (self || opponent)
          subscore += evalScoreForLanes(spi);
        score += mine ? subscore : -subscore;
      }

      return score;
    }

    private float evalScoreForMana(SPlayer curp)
    {
      float score = 0f;
      // Walks the first seven ManaType values, 0 through 6, scoring each by maximum mana with the
      // same power curve as health.
      for (ManaType mtype = 0; (int)mtype < 7; ++mtype)
      {
        int count = curp.GetMaxMana(mtype);
        score += aiData.scorePerManaGemM * count.Pow(aiData.scorePerManaGemP) + aiData.scorePerManaGemB;
      }

      return score;
    }

    /// <summary>
    /// Known cards score rating × 0.2 times the playable or unplayable coefficient, depending on
    /// whether the cost can be paid now. Cards with null or invalid data use the mean of those two
    /// coefficients times scorePerUnknownCard; for example, 1 and 0.5 give 0.75 × unknown × 0.2.
    /// </summary>
    private float evalScoreForCardsInHand(SPlayer curp)
    {
      float score = 0f;
      for (int hc = 0; hc < curp.HandCount; ++hc)
      {
        CardData cardData = curp.hand[hc].CardData;
        if (cardData != null && cardData != CardData.Invalid)
        {
          if (curp.CanPayCastingCost(curp.hand[hc]))
            score += aiData.scorePerPlayableCard * aiData.GetRating(curp.hand[hc].CardData) * 0.2f;
          else
            score += aiData.scorePerUnplayableCard * aiData.GetRating(curp.hand[hc].CardData) * 0.2f;
        }
        else
          score += (aiData.scorePerPlayableCard + aiData.scorePerUnplayableCard) * 0.5f * aiData.scorePerUnknownCard * 0.2f;
      }
      return score;
    }

    /// <summary>
    /// Each slot is followed through its SubEntity chain while entries hold a card. Every card adds
    /// rating × 0.2 scaled by the lane-card coefficient.
    /// </summary>
    private float evalScoreForPlayerModifiers(SPlayer player)
    {
      float score = 0f;

      if (player.PlayerModifiers != null)
      {
        float modPerCard = aiData.scorePerCardInLane;
        for (int i = 0; i < player.PlayerModifiers.Length; ++i)
        {
          for (SPlayerModifier sc = player.PlayerModifiers[i]; sc != null && sc.HasCard; sc = sc.SubEntity as SPlayerModifier)
          {
            CardData cardData = sc.CardData;
            float mult = modPerCard * aiData.GetRating(cardData) * 0.2f;
            score += mult;
          }
        }
      }

      return score;
    }

    /// <summary>
    /// A creature's multiplier is its rating plus weighted health and attack gains over the printed
    /// values, plus weighted energy, floored at 0.5. For example, rating 3, health 5 against
    /// printed 4 and a health weight of 0.5 give 3.5, and with a lane coefficient of 10 that adds
    /// 10 × 3.5 × 0.2 = 7.
    /// </summary>
    private float evalScoreForLanes(SPlayer player)
    {
      float score = 0f;

      float cardPerLane = aiData.scorePerCardInLane;
      STeam team = player.Team;
      for (int lane = 0; lane < team.lanes.Count; ++lane)
      {
        SCreature ocreature = team.lanes[lane].creature;
        if (SCard.IsValid(ocreature))
        {
          float mult = aiData.GetRating(ocreature.scard.CardData);
          float healthBonus = ocreature.CurHealth - ocreature.CardData.health;
          float attackBonus = ocreature.Attack - ocreature.CardData.attack;
          mult += healthBonus * aiData.scorePerCreatureHealthBuff;
          mult += attackBonus * aiData.scorePerCreatureAttackBuff;
          mult += ocreature.Energy * aiData.scorePerEnergy;
          mult = System.Math.Max(mult, 0.5f);
          score += cardPerLane * mult * 0.2f;
        }

        SLaneEnchantment oenchant = team.lanes[lane].enchantment;
        if (SCard.IsValid(oenchant))
        {
          float enchantmentMult = cardPerLane * aiData.GetRating(oenchant.scard.CardData) * 0.2f;
          // When the lane also has a creature, a NoOccupy enchantment adds its raw AiQuant, and
          // any other enchantment adds the occupied-enchantment bonus.
          if (ocreature != null)
          {
            if (oenchant.scard.CardData.AiStyle == AiStyle.NoOccupy)
              enchantmentMult += oenchant.scard.CardData.AiQuant;
            else
              enchantmentMult += cardPerLane * aiData.scorePerOccupiedEnchantment * 0.2f;
          }

          score += enchantmentMult;
        }
      }

      return score;
    }

    #endregion


  }
}
