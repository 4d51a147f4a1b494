/*
 * Validates player actions against the synchronised simulation state, applies them to a clone,
 * cross-checks checksums, then records, transmits and installs the new state through the
 * GameController. In true client-server mode a local action is only validated and sent, and any
 * failure callback is kept under the returned token until GameError passes a server error to
 * handleClientServerGameError, which runs it and rolls back card visuals. GameError otherwise logs
 * client and server states for checksum disputes. Update drives the presentation queue, checks
 * presentation against simulation once things are idle after an action, and plays idle thinking
 * emotes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Constructing an instance replaces the static Instance, so the most recently constructed
  /// performer is the one static helpers such as ResetEffectInvocationBase act on.
  /// </summary>
  [Serializable]
  public class GamePerformer
  {
    /// <summary>
    /// Set by Perform once validation passes and cleared by Update after it runs
    /// validatePresentation, so validation runs at most once per settled batch of actions.
    /// </summary>
    private bool                   needsValidatePresentation = false;
    public static GamePerformer    Instance {get; private set;}
    public static bool             IsInstantiated {get {return Instance != null;}}
    /// <summary>
    /// Cleared together with the EffectInvocationBase reset in ResetEffectInvocationBase.
    /// </summary>
    public readonly List<ActivationResult> EffectInvocationResults = new List<ActivationResult>();
    /// <summary>
    /// Advanced at the start of Update; its emptiness gates both presentation validation and idle
    /// emotes.
    /// </summary>
    private readonly PresentationQueue presentationQueue = new PresentationQueue();

    public GamePerformer()
    {
      Instance = this;
    }

    /// <summary>
    /// Sends only when the player is local, this is not a replay, the client is not in true
    /// client-server mode and is in a game; otherwise the token stays 0. The action is recorded in
    /// History in every case, followed by one end-turn entry for each turn crossed: pre Turn 3 and
    /// post Turn 5 adds turns 3 and 4, and equal turns add none.
    /// </summary>
    public ulong TransmitAndRecordAction(bool isReplay, Player player, GameAction gameAction,
                                         uint prechecksum, uint postchecksum, SGame preSGame, SGame postSGame, int movesConsidered = 0)
    {
      ulong token = 0;

      if (player.IsLocal && !isReplay && !GlobalSingleton<ClientController>.Instance.TrueClientServer
          && GlobalSingleton<ClientController>.Instance.IsInGame)
      {
        // Read before History.Add, so the index sent is the position this action is about to take.
        var preCount = SceneSingleton<GameController>.Instance.History.GameActionCount;
        token = GlobalSingleton<ClientController>.Instance.SendGameAction(
                  preCount, player.Index, gameAction, prechecksum, postchecksum, movesConsidered);
      }

      // History stores the pre-action state with the action; GameError reads nodes at index and
      // index+1 as the pre and post states of a disputed action.
      SceneSingleton<GameController>.Instance.History.Add(token, player.AccountId,
                                 gameAction, prechecksum, postchecksum, preSGame, movesConsidered);

      for (var i=preSGame.Turn; i<postSGame.Turn; ++i)
      {
        SceneSingleton<GameController>.Instance.History.AddEndTurn(i);
      }

      return token;
    }

    /// <summary>
    /// Performs validation only. Returns null on success or an error string.
    /// </summary>
    public string ValidateAction(Player player, GameAction gameAction)
    {
      // Verify logs the failure; the string returned is the error for a null player.
      if (!BrisaTec.XDebug.Verify(player != null)) return "null player";

      // Only the validation result is returned; the predicted post state and its checksum are
      // discarded and the synched state is not replaced.
      var preSGame = SceneSingleton<GameController>.Instance.SynchedSGame;
      SGame postSGame;

      // Validate
      UInt32 postAppliedChecksum;
      return GameSimulator.ValidateAction(preSGame, player.Index, gameAction,
                                          out postSGame, out postAppliedChecksum);
    }

    /// <summary>
    /// Maps tokens returned by SendGameAction to failure callbacks. Entries leave through
    /// ClearOnFailAction or when handleClientServerGameError fires them; Dictionary.Add throws if a
    /// token is already present.
    /// </summary>
    private Dictionary<ulong, Action<string>> onFailActions = new Dictionary<ulong, Action<string>>();

    /// <summary>
    /// Logs the error, runs the optional callback, and returns the same string so callers can write
    /// return performFail(...).
    /// </summary>
    private string performFail(string error, Action<string> onFail)
    {
      XDebug.LogWarning(error);
      if (onFail != null) onFail(error);
      return error;
    }

    /// <summary>
    /// Dictionary.Remove does nothing when the token is absent.
    /// </summary>
    public void ClearOnFailAction(ulong token)
    {
      onFailActions.Remove(token);
    }

    /// <summary>
    /// Performs validation, and if that passes, performs a game action on the Synched SGame.
    /// Also broadcasts the action to the client / server.
    /// </summary>
    public string Perform(Player player, GameAction gameAction,
                          bool isLocalAction = true, bool isLocalUIAction = true,
                          uint expectedPreChecksum = 0,
                          uint expectedPostChecksum = 0,
                          bool isReplay = false,
                          int movesConsidered=0,
                          Action<string> onFail = null)
    {
      // Every failure exit goes through performFail, so onFail is called exactly once on any
      // failed path.
      if (!XDebug.Verify(player != null)) return performFail("Argument null: player", onFail);

      // Validation yields both a predicted post state and its checksum; the later apply step on a
      // clone must reproduce that checksum.
      var preActionGame = SceneSingleton<GameController>.Instance.SynchedSGame;

      SGame postSGame;
      UInt32 postAppliedChecksum;

      string error = GameSimulator.ValidateAction(preActionGame, player.Index, gameAction,
                                                  out postSGame, out postAppliedChecksum);
      if (error != null)
        return performFail(string.Format("GamePerformer.Perform action {0} validate failed: {1}", gameAction, error), onFail);

      var preAction = preActionGame.GetPlayer(player.Index);
      // Raised before the checksum checks, so even if a later step fails, the next idle Update
      // still compares presentation to simulation.
      needsValidatePresentation = true;

      var preActionChecksum = preActionGame.Checksum();
      // The pre-checksum is checked only for remote actions with a nonzero expected value. A
      // remote action expecting 1234 while the synched state gives 1235 fails here, sends a
      // GameErrorMessage_ClFe with 0 in the post-checksum slot, and returns an error.
      if (!XDebug.Verify(isLocalAction || expectedPreChecksum == 0 || preActionChecksum == expectedPreChecksum,
                    "Prechecksum mismatch. GameId:{0}  Player:{1}  Action:{2}  PreChecksum:{3}  Expected:{4}",
                    preActionGame.GameId, player, gameAction, preActionChecksum, expectedPreChecksum))
      {
        // In a replay no error message is sent; the failure is only logged and returned.
        if (!SceneSingleton<GameController>.Instance.IsReplay)
          GlobalSingleton<ClientController>.Instance.Send(new GameErrorMessage_ClFe(0,
                                                                                    preActionGame.GameId,
                                                                                    SceneSingleton<GameController>.Instance.History.GameActionCount,
                                                                                    preActionChecksum,
                                                                                    0,
                                                                                    GlobalSingleton<ClientController>.Instance.GameSyncCounter));
        return performFail("Checksum mismatch", onFail);
      }

      // In true client-server mode a local live action stops here: it is sent with its predicted
      // post-checksum but is not applied, recorded or installed locally, and null (success) is
      // returned even when not in a game and nothing was sent.
      if (isLocalAction && !isReplay && GlobalSingleton<ClientController>.Instance.TrueClientServer)
      {
        if (GlobalSingleton<ClientController>.Instance.IsInGame)
        {
          var actionCount = SceneSingleton<GameController>.Instance.History.GameActionCount;
          ulong sentToken = GlobalSingleton<ClientController>.Instance.SendGameAction(
                              actionCount, player.Index, gameAction, preActionChecksum, postAppliedChecksum, movesConsidered);
          // A zero token means nothing was sent, so no callback is kept.
          if (sentToken != 0 && onFail != null) onFailActions.Add(sentToken, onFail);
        }
        return null;
      }

      // Apply
      var postSGameNew = preActionGame.Clone();
      // Applying to a clone leaves the synched state untouched if ApplyAction fails.
      error = GameSimulator.ApplyAction(postSGameNew, player.Index, gameAction, isLocalUIAction, null);
      if (!XDebug.Verify(error == null)) return performFail(string.Format("GamePerformer.Perform action {0} ApplyAction failed: {1}", gameAction, error), onFail);

      var validatedChecksum = postSGameNew.Checksum();
      // Apply must reproduce the checksum predicted by validation; on mismatch both states are
      // printed for comparison, the validation state only if it exists.
      if (!XDebug.Verify(validatedChecksum == postAppliedChecksum))
      {
        var sb = new StringBuilder();
        if (postSGame != null)
        {
          sb.Append("Validation Game:");
          postSGame.Print(sb, 0, 0);
          XDebug.LogWarning(sb.ToString());
        }
        sb.Clear();
        sb.Append("Applied Game:");
        postSGameNew.Print(sb, 0, 0);
        XDebug.LogWarning(sb.ToString());
        return performFail("Validate checksum didn't match Apply checksum", onFail);
      }

      // Like the pre-check, this applies only to remote actions with a nonzero expected
      // post-checksum.
      if (!XDebug.Verify(isLocalAction || expectedPostChecksum == 0 || postAppliedChecksum == expectedPostChecksum,
        "Postchecksum mismatch. GameId:{0}  Player:{1}  Action:{2}  PreChecksum:{3}  Expected:{4}",
        preActionGame.GameId, player, gameAction, postAppliedChecksum, expectedPostChecksum))
      {
        GlobalSingleton<ClientController>.Instance.Send(new GameErrorMessage_ClFe(0,
          preActionGame.GameId,
          SceneSingleton<GameController>.Instance.History.GameActionCount,
          preActionChecksum,
          postAppliedChecksum,
          GlobalSingleton<ClientController>.Instance.GameSyncCounter));
        return performFail("Checksum mismatch", onFail);
      }

      // Index is the History count before recording, which is the index this action receives.
      XDebug.Log("GamePerformer.Perform: {0}, Index={1}, Action={2}, PreChecksum={3}, PostChecksum={4}, isLocalAction={5}, MovesConsidered={6}",
                 player, SceneSingleton<GameController>.Instance.History.GameActionCount, gameAction, preActionChecksum, postAppliedChecksum, isLocalAction, movesConsidered);
      // Metrics receives the pre-action game, the pre-action player and the action.
      SceneSingleton<GameController>.Instance.Metrics.PerformAction(preActionGame, preAction, gameAction);
      
      // The token is nonzero only when TransmitAndRecordAction actually sent the action, so only
      // then is the callback kept for a later server error.
      ulong token = TransmitAndRecordAction(isReplay, player, gameAction, preActionChecksum, postAppliedChecksum, preActionGame, postSGameNew, movesConsidered);
      if (token != 0 && onFail != null) onFailActions.Add(token, onFail);
      // The action is already recorded before the new state is installed; visual history and the
      // OnApplyAction notification follow.
      SceneSingleton<GameController>.Instance.SetNextGameState(postSGameNew);
      SceneSingleton<GameController>.Instance.AddVisualHistory(player.AccountId, gameAction);
      SceneSingleton<GameController>.Instance.OnApplyAction();

      // The AI is given the post-action state.
      if (player.AI != null)
        player.AI.OnPerformedAction(gameAction, postSGameNew);
      // A replay reaching game over flags the controller not to expect results.
      if (postSGameNew.IsGameOver && isReplay)
        SceneSingleton<GameController>.Instance.DontExpectResults = true;

      return null;
    }

    /// <summary>
    /// Outside live play only events that allow replay proceed. In live play local events are sent
    /// to the server when in a game, and remote events are not re-sent. The simulation side runs on
    /// the synched state as the server player, and the presentation Perform runs only if SPerform
    /// returns true.
    /// </summary>
    public void Perform(IGameEvent gameEvent, bool isLocalEvent = true)
    {
      if (!XDebug.Verify(GameController.IsGameValid)) return;
      if (!XDebug.Verify(gameEvent != null)) return;

      if (!SceneSingleton<GameController>.Instance.IsLive)
      {
        if (!gameEvent.CanPerformDuringReplay)
          return;
      }
      else if (isLocalEvent && GlobalSingleton<ClientController>.Instance.IsInGame)
      {
        GlobalSingleton<ClientController>.Instance.SendGameEvent(gameEvent);
      }

      if (gameEvent.SPerform(SceneSingleton<GameController>.Instance.SynchedSGame, ClientController.ServerPlayer, SceneSingleton<GameController>.Instance.History,
                             SceneSingleton<GameController>.Instance.IsLive, isLocalEvent))
      {
        gameEvent.Perform();
      }
    }

    /// <summary>
    /// Returns early once the GameController is gone. With no game record in true client-server
    /// mode the error goes to handleClientServerGameError; otherwise the record's state is taken as
    /// the server side and diagnostics are chosen by the error text's prefix.
    /// </summary>
    public void GameError(ulong token, string error, int index, int player, GameAction action, UInt32 preChecksum, UInt32 postChecksum, GameRecord gameRecord, int cindex=-1, SGame cgame=null)
    {
      if (!XDebug.Verify(error != null)) return;

      // this can happen when gameover triggers results
      if (!SceneSingleton<GameController>.IsInstantiated) return;

      if (gameRecord == null && GlobalSingleton<ClientController>.Instance.TrueClientServer)
      {
        handleClientServerGameError(token, error, index, player, action, preChecksum, postChecksum);
        return;
      }
      if (!XDebug.Verify(gameRecord != null)) return;

      var serverSGame = gameRecord.GameState;
      if (!XDebug.Verify(serverSGame != null)) return;

      XDebug.LogWarning(error);
      if (error.StartsWith("Prechecksum mismatch"))
      {
        XDebug.Log("Prechecksum mismatch (preChecksum={0:x}; postChecksum={1:x}", preChecksum, postChecksum);
        // At index 0 with empty history there is no recorded node, so the current client state is
        // logged against the server's.
        if (index == 0 && SceneSingleton<GameController>.Instance.History.GameActionCount == 0)
        {
          var clientSGame = SceneSingleton<GameController>.Instance.SGame;
          if (!XDebug.Verify(serverSGame != null && clientSGame != null)) return;
          clientSGame.DebugLog("Client game state");
          serverSGame.DebugLog("Server game state");
        }
        else if (!XDebug.Verify(index >= 0 && SceneSingleton<GameController>.Instance.History.GameActionCount > index))
        {
          var historyNode = SceneSingleton<GameController>.Instance.History.GameAction(SceneSingleton<GameController>.Instance.History.GameActionCount - 1);
          if (!XDebug.Verify(historyNode != null && historyNode.SGame != null && serverSGame != null)) return;
          historyNode.SGame.DebugLog(string.Format("Client game state for index {0}", SceneSingleton<GameController>.Instance.History.GameActionCount - 1));
          serverSGame.DebugLog(string.Format("Server game state for index {0}", index));
        }
        else
        {
          // Prechecksum mismatch
          var historyNode = SceneSingleton<GameController>.Instance.History.GameAction(index);
          if (!XDebug.Verify(historyNode != null && historyNode.SGame != null && serverSGame != null)) return;
          historyNode.SGame.DebugLog("Client game state");
          serverSGame.DebugLog("Server game state");
          var sb = new StringBuilder();
          historyNode.SGame.Print(sb, 0, 0);
          ClientController.LogToServer(LogLevel.Error, "Prechecksum mismatch pregamestate gameId={0} index={1} count={2}\n==============================================================\n{3}", historyNode.SGame.GameId, index, SceneSingleton<GameController>.Instance.History.GameActionCount, sb.ToString());

          var clientSGame = SceneSingleton<GameController>.Instance.SGame;
          if (!XDebug.Verify(clientSGame != null)) return;
          sb.Clear();
          clientSGame.Print(sb, 0, 0);
          ClientController.LogToServer(LogLevel.Error, "Prechecksum mismatch local client game state gameId={0}\n==============================================================\n{1}", clientSGame.GameId, sb.ToString());
        }
      }
      else if (error.StartsWith("Postchecksum mismatch."))
      {
        XDebug.Log("Postchecksum mismatch (preChecksum={0:x}; postChecksum={1:x}", preChecksum, postChecksum);
        // With an in-range index, three states go to the server log: the node at index (pre), the
        // current client state, and the node at index+1 (post) if one was recorded.
        if (XDebug.Verify(index >= 0 && SceneSingleton<GameController>.Instance.History.GameActionCount > index))
        {
          {
            var historyNode = SceneSingleton<GameController>.Instance.History.GameAction(index);
            if (XDebug.Verify(historyNode != null && historyNode.SGame != null && serverSGame != null))
            {
              historyNode.SGame.DebugLog("Client game state");
              serverSGame.DebugLog("Server game state");
              var sb = new StringBuilder();
              historyNode.SGame.Print(sb, 0, 0);
              ClientController.LogToServer(LogLevel.Error, "Postchecksum mismatch pregamestate gameId={0} index={1} count={2}\n==============================================================\n{3}", historyNode.SGame.GameId, index, SceneSingleton<GameController>.Instance.History.GameActionCount, sb.ToString());
            }
          }
          {
            var clientSGame = SceneSingleton<GameController>.Instance.SGame;
            if (XDebug.Verify(clientSGame != null))
            {
              var sb = new StringBuilder();
              clientSGame.Print(sb, 0, 0);
              ClientController.LogToServer(LogLevel.Error, "Postchecksum mismatch local client game state gameId={0}\n==============================================================\n{1}", clientSGame.GameId, sb.ToString());
            }
          }
          // For example, index 4 with a History count of 6 also logs node 5; with a count of 5
          // there is no post node.
          if (index+1 < SceneSingleton<GameController>.Instance.History.GameActionCount)
          {
            var historyNode = SceneSingleton<GameController>.Instance.History.GameAction(index+1);
            if (XDebug.Verify(historyNode != null && historyNode.SGame != null))
            {
              var sb = new StringBuilder();
              historyNode.SGame.Print(sb, 0, 0);
              ClientController.LogToServer(LogLevel.Error, "Postchecksum mismatch postgamestate gameId={0} index={1} count={2}\n==============================================================\n{3}", historyNode.SGame.GameId, index+1, SceneSingleton<GameController>.Instance.History.GameActionCount, sb.ToString());
            }
          }
        }
        else
        {
          // Out-of-range index: the last recorded node and the server state are logged side by
          // side.
          var historyNode = SceneSingleton<GameController>.Instance.History.GameAction(SceneSingleton<GameController>.Instance.History.GameActionCount - 1);
          if (!XDebug.Verify(historyNode != null && historyNode.SGame != null && serverSGame != null)) return;
          historyNode.SGame.DebugLog(string.Format("Client game state for index {0}", SceneSingleton<GameController>.Instance.History.GameActionCount - 1));
          serverSGame.DebugLog(string.Format("Server game state for index {0}", index));
          var sb = new StringBuilder();
          historyNode.SGame.Print(sb, 0, 0);
          ClientController.LogToServer(LogLevel.Error, "Postchecksum mismatch gameId={0} index={1} count={2}\n==============================================================\n{3}", historyNode.SGame.GameId, index, SceneSingleton<GameController>.Instance.History.GameActionCount, sb.ToString());
        }
      }
      else if (error.StartsWith("HandleGameError"))
      {
        // A server reply to a client error report. The client state is taken from the first
        // available source: the history node at index, the supplied cgame when cindex equals
        // index, the last history node, or finally the current state.
        XDebug.Log("Server response to GameError from client (index={0}; preChecksum={1:x}; postChecksum={2:x}", index, preChecksum, postChecksum);
        // Verify wraps only the index >= 0 test; a count not above index falls through without a
        // verify failure.
        if (XDebug.Verify(index >= 0) && SceneSingleton<GameController>.Instance.History.GameActionCount > index)
        {
          var historyNode = SceneSingleton<GameController>.Instance.History.GameAction(index);
          if (XDebug.Verify(historyNode != null && historyNode.SGame != null && serverSGame != null))
            historyNode.SGame.DebugLog("Client game state");
        }
        else if (cindex == index && cgame != null)
        {
          cgame.DebugLog(string.Format("Client game state for index {0}", cindex));
        }
        else if (SceneSingleton<GameController>.Instance.History.GameActionCount > 0)
        {
          var historyNode = SceneSingleton<GameController>.Instance.History.GameAction(SceneSingleton<GameController>.Instance.History.GameActionCount - 1);
          if (XDebug.Verify(historyNode != null && historyNode.SGame != null && serverSGame != null))
            historyNode.SGame.DebugLog(string.Format("Client game state for index {0}", SceneSingleton<GameController>.Instance.History.GameActionCount - 1));
        }
        else
        {
          var clientSGame = SceneSingleton<GameController>.Instance.SGame;
          if (XDebug.Verify(serverSGame != null && clientSGame != null))
            clientSGame.DebugLog("Client game state");
        }
        // The server state is logged in every branch here.
        if (serverSGame != null) serverSGame.DebugLog(string.Format("Server game state for index {0}", index));
      }
    }

    /// <summary>
    /// Runs the stored failure callback for the token, then undoes local visuals according to the
    /// rejected action's type.
    /// </summary>
    public void handleClientServerGameError(ulong token, string error, int index, int playerIndex, GameAction action, UInt32 preChecksum, UInt32 postChecksum)
    {
      if (!XDebug.Verify(GameController.IsGameValid)) return;

      var player = GameController.GetPlayer(playerIndex);
      if (!XDebug.Verify(player != null)) return;

      if (onFailActions.TryGetValue(token, out var onFail))
      {
        // Removing the entry before calling means each token's callback fires at most once.
        onFailActions.Remove(token);
        onFail(error);
      }
      
      switch (action.type)
      {
        // Unlike the cast cases below, a burned card snaps back whenever it is still in hand, with
        // no PendingCast check.
        case GameAction.Type.Burn:
        {
          var card = SceneSingleton<GameController>.Instance.TryGetObject<Card>(action.actor.iid);
          if (card != null && card.IsInHand)
            card.SnapBackToHand();
        }
        break;

        case GameAction.Type.CastArtifact:
        {
          var card = SceneSingleton<GameController>.Instance.TryGetObject<Card>(action.actor.iid);
          if (card != null && card.IsInHand && card.PendingCast)
            card.SnapBackToHand();
        }
        break;

        case GameAction.Type.CastSpell:
        {
          var card = SceneSingleton<GameController>.Instance.TryGetObject<Card>(action.actor.iid);
          if (card != null && card.IsInHand && card.PendingCast)
            card.SnapBackToHand();
        }
        break;

        case GameAction.Type.Summon:
        {
          var card = SceneSingleton<GameController>.Instance.TryGetObject<Card>(action.actor.iid);
          if (card != null && card.IsInHand && card.PendingCast)
            card.SnapBackToHand();
        }
        break;

        case GameAction.Type.EnchantLane:
        {
          var card = SceneSingleton<GameController>.Instance.TryGetObject<Card>(action.actor.iid);
          if (card != null && card.IsInHand && card.PendingCast)
            card.SnapBackToHand();
        }
        break;

        // These actions rebuild each player's phase presentation from the current SGame; the using
        // block disposes the presentation after every player has been presented.
        case GameAction.Type.ActivateTriggeredAbility:
        case GameAction.Type.DivinationChoice:
        case GameAction.Type.ShuffleHandCardsIntoLibrary:
        {
          var sGame = SceneSingleton<GameController>.Instance.SGame;
          using (var presentation = new Presentation("GameSimulator.ResumeGame"))
          {
            foreach(var player_ in sGame.players)
              player_.PresentPhaseState(sGame, presentation, false);
          }
        }
        break;

        // These action types need no rollback here.
        case GameAction.Type.Attack:
        case GameAction.Type.ActivateAbility:
        case GameAction.Type.Move:
        case GameAction.Type.SwapMove:
          break;

        // The presentation player's EndTurnStage is copied back from the simulation player.
        case GameAction.Type.EndTurn:
        {
          var sPlayer = SceneSingleton<GameController>.Instance.SGame.GetPlayer(playerIndex);
          player.EndTurnStage = sPlayer.EndTurnStage;
          break;
        }
        
        // Any other type is only logged as an error.
        default:
          XDebug.LogError("Unhandled game error action type: {0}", action.type);
          break;
      }
    }

    public bool PresentationQueueEmpty
    {
      get {return presentationQueue.Empty;}
    }

    /// <summary>
    /// Start of the current idle window, reset after presentation validation and after each idle
    /// emote.
    /// </summary>
    private DateTime idleTimestampBegin = DateTime.UtcNow;
    /// <summary>
    /// The last emote index chosen, passed as the exclusion for the next pick; -1 before any emote.
    /// </summary>
    private int idleEmoteIndexLast = -1;
    
    /// <summary>
    /// True only if every creature in every team's lanes is idle in play. With no creatures, or
    /// when the controller or Teams is null (Verify fails), it returns true.
    /// </summary>
    private bool allIsIdle()
    {
      if (XDebug.Verify(SceneSingleton<GameController>.Instance != null))
      {
        if (XDebug.Verify(SceneSingleton<GameController>.Instance.Teams != null))
        {
          foreach (var team in SceneSingleton<GameController>.Instance.Teams)
          {
            foreach (var creature in team.Lanes.Creatures)
            {
              if (!creature.IdleInPlay)
                return false;
            }
          }
        }
      }

      return true;
    }

    /// <summary>
    /// Order matters: the queue is advanced first, so the emptiness checks below see this update's
    /// state.
    /// </summary>
    public void Update()
    {
      presentationQueue.Update();

      bool idle = allIsIdle();

      // Castable highlights are refreshed and the presentation is checked against simulation only
      // when creatures are idle, the queue is empty and an action was performed since the last
      // check.
      if (idle && needsValidatePresentation && presentationQueue.Empty)
      {
        SceneSingleton<GameController>.Instance.CurrentInViewPlayer.Hand.UpdateCastableHighlights();

        validatePresentation();

        needsValidatePresentation = false;

        ResetIdleEmoteTimer();
      }

      // The recorder is updated only outside live play.
      if (!GameRecorder.IsLive)
        GameRecorder.Instance.Update();

      SceneSingleton<GameController>.Instance.ProcessDestroyQueue();

      if (GameController.IsGameValid && SceneSingleton<GameController>.Instance.IsLive)
      {

        var localPlayer  = SceneSingleton<GameController>.Instance?.LocalPlayer;
        if (XDebug.Verify(localPlayer != null))
        {
          var localPlayerIndex = localPlayer.Index;
          // Emotes fire only against a human opponent; the loop stops at the first non-AI opponent
          // or opponent ally.
          var otherPlayersAreHumans = false;
          foreach (var player in SceneSingleton<GameController>.Instance.Players)
          {
            var relation = SceneSingleton<GameController>.Instance.GetRelation(localPlayerIndex, player.Index);
            if (relation == Relation.Opponent || relation == Relation.OpponentAlly)
            {
              if (!player.IsAi)
              {
                otherPlayersAreHumans = true;
                break;
              }
            }
          }

          // Every condition must hold: idle, empty queue, the local player's turn, timer running,
          // game on, end turn not Ready, a human opponent, turn time above the music tension
          // threshold, and the idle timeout elapsed. With a 20-second timeout and a reset at t,
          // the first emote is possible just after t+20s.
          if (   idle
                  && presentationQueue.Empty
                  && SceneSingleton<GameController>.Instance.IsPlayersTurn(localPlayerIndex)
                  && !SceneSingleton<GameController>.Instance.IsTurnTimerPaused()
                  && SceneSingleton<GameController>.Instance.SGame.IsGameOn
                  && localPlayer.EndTurnStage != EndTurnStage.Ready
                  && otherPlayersAreHumans
                  && SceneSingleton<GameController>.Instance.GetTurnTimeRemaining() > GlobalSingleton<AudioData>.Instance.MusicController.TimerWarningTensionStartTime
                  && DateTime.UtcNow > idleTimestampBegin + GlobalSingleton<GameDatabase>.Instance.uiData.IdleEmoteTimeout)
          {
            // A negative index skips the emote without resetting the timer, so it is tried again
            // on the next Update.
            var weightedIndex = Localization.GetWeightedIndexExcludingIndexes("EmoteText_Thinking", idleEmoteIndexLast);
            if (XDebug.Verify(weightedIndex >= 0))
            {
              ResetIdleEmoteTimer();
              idleEmoteIndexLast = weightedIndex;
              // Sent as a local event, so in live play it goes to the server when in a game, like
              // any other local event.
              Perform(new EmoteEvent(localPlayerIndex, (int)EmoteClass.Thinking, weightedIndex), true);
            }
          }
        }
      }
    }

    public void ResetIdleEmoteTimer()
    {
      idleTimestampBegin = DateTime.UtcNow;
    }

    /// <summary>
    /// Does nothing without an instance; otherwise the base becomes the game's EffectInvocationId,
    /// or 0 when no game is given, and the results list is cleared.
    /// </summary>
    public static void ResetEffectInvocationBase(SGame sgame=null)
    {
      if (!IsInstantiated) return;

      var performer = Instance;
      performer.EffectInvocationBase = sgame != null ? sgame.EffectInvocationId : 0;
      performer.EffectInvocationResults.Clear();
    }

    /// <summary>
    /// Static and never cleared in this class: after the first mismatch every later
    /// validatePresentation call returns at once, for all instances.
    /// </summary>
    static bool s_presentationMismatch;
    public int EffectInvocationBase;

    /// <summary>
    /// Compares presentation and simulation in both directions, skipping ids pending destruction:
    /// each entity must exist on the other side with the same Iid and ActionTargetType, and each
    /// player and team must pass its own Validate. A pass reports every mismatch it meets before
    /// the flag stops later passes.
    /// </summary>
    private void validatePresentation()
    {
      if (s_presentationMismatch) return;

      var sGame = SceneSingleton<GameController>.Instance.SynchedSGame;
      foreach (var pEntity in SceneSingleton<GameController>.Instance.Entities)
      {
        if (SceneSingleton<GameController>.Instance.PendingDestruction.Contains(pEntity.Iid)) continue;

        // GetEntity returns an SEntity, which is cast to ISEntity; a failed lookup or cast leaves
        // null and counts as a mismatch.
        ISEntity sEntity = sGame.GetEntity<SEntity>(pEntity.Iid) as ISEntity;
        if (!XDebug.Verify((sEntity != null
                              && sEntity.Iid == pEntity.Iid
                              && sEntity.ActionTargetType == pEntity.ActionTargetType),
                            "SEntity lookup mismatch (Presentation:{0}  SGame:{1}", pEntity.Desc, sEntity == null ? "null" : sEntity.Desc))
        {
          s_presentationMismatch = true;
        }
      }

      foreach (var sKVP in sGame.Entities)
      {
        ISEntity sEntity = sKVP.Value as ISEntity;
        // The pending-destruction check uses the entity's own Iid, while the presentation lookup
        // below uses the dictionary key; the Verify then requires the two to match.
        if (SceneSingleton<GameController>.Instance.PendingDestruction.Contains(sEntity.Iid)) continue;

        IEntity pEntity = SceneSingleton<GameController>.Instance.TryGetObject<Entity>(sKVP.Key) as IEntity;
        if (!XDebug.Verify(pEntity != null
                              && sEntity.Iid == pEntity.Iid
                              && sEntity.ActionTargetType == pEntity.ActionTargetType,
                           "Entity lookup mismatch (IID:{0}  SGame:{1}  Presentation:{2}",
                           sKVP.Key, sEntity.Desc, pEntity == null ? "null" : pEntity.Desc))
        {
          s_presentationMismatch = true;
        }
      }

      foreach (var sPlayer in sGame.players)
      {
        // A missing presentation player or team is logged through Verify but does not set the
        // mismatch flag; only a failed Validate does.
        var pPlayer = GameController.GetPlayer(sPlayer.Index);
        if (XDebug.Verify(pPlayer != null))
        {
          if (!pPlayer.Validate(sPlayer))
            s_presentationMismatch = true;
        }
      }
      foreach (var sTeam in sGame.teams)
      {
        var pTeam = GameController.GetTeam(sTeam.TeamIndex);
        if (XDebug.Verify(pTeam != null))
        {
          if (!pTeam.Validate(sTeam))
            s_presentationMismatch = true;
        }
      }
    }
  }
}
