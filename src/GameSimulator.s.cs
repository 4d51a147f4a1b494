/*
 * Sets up, starts, resumes and advances a two-team card game simulation, and queues the matching
 * view work on a Presentation whose callbacks run later. A new game goes through SetupGame, which
 * builds teams, players and scripts and then queues player, team and lane view setup, and then
 * through BeginGame, which presents the players, deals opening hands and starts the first turn.
 * Moves go through ApplyAction: it checks the actor, player and game phase, sets
 * sgame.ActingPlayer and CurrentGameAction, dispatches to a per-type handler, processes the
 * trigger queue and ends the game when a player is dead. ValidateAction runs the same path on a
 * clone, and BeginTurn and EndTurn bracket each turn.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
    public partial class GameSimulator
    {

        /// <summary>
        /// Setup both local simulation and presentation of two players and teams.
        /// </summary>
        /// <param name="sgame">Simulation and presentation game state.</param>
        static void initPlayersAndTeams(SGame sgame, DBID localController, Presentation presentation, bool resume) {
            // View objects are set up only when the presentation is active. The queued lambdas run
            // later, so the values they need (current player, setup and per-player snapshots) are
            // captured into locals now, from the simulation as it stands at this call.
            if (presentation.IsActive) {
                int currentPlayer = sgame.CurrentPlayerIdx;
                GameSetup gameSetup = sgame.GameSetup;
                // One PlayerInit is built per simulated player, indexed by player position. Each
                // player's iid is then blocked on every presentation channel before the init
                // sequence is queued.
                PlayerInit[] playerInits = new PlayerInit[sgame.players.Count];
                for (int i = 0; i < sgame.players.Count; ++i) {
                    playerInits[i] = new PlayerInit(i, sgame.GetPlayer(i), localController);
                    presentation.Block(playerInits[i].iid, PresentationChannel.All);
                }
                // The queued callback first calls Init on each player view from its snapshot. It
                // then makes the player whose index equals the captured current player the in-view
                // player, so that assignment happens only after that view has been initialized.
                presentation.Sequence(IID.Invalid, 0f, ()=> {
                    foreach (PlayerInit init in playerInits) {
                        Player player = GameController.GetPlayer(init.playerIndex);
                        player.Init(
                            gameSetup,
                            init.iid,
                            init.playerIndex,
                            init.setupData,
                            init.isAi,
                            init.isLocal,
                            init.playerModifierSlotStartIid,
                            init.libraryIid,
                            init.graveyardIid,
                            init.curHealth,
                            init.libraryCount);

                        // This needs to be done to Init(), because
                        // the view must be constructed before
                        // UIGameState.CurrentInViewPlayer is set.
                        if (init.playerIndex == currentPlayer) {
                            GameController.Instance.CurrentInViewPlayer = player;
                        }
                    }

                    // Tell the CardTracker to initialize all of
                    // the library cards
                    if (!resume) {
                        // Library tracking is seeded here only for a new game. On resume this call
                        // is skipped, and the card lists captured in PlayerInit are not used.
                        foreach (PlayerInit init in playerInits) {
                            GameController.Instance.CardTracker.InitLibrary(init.playerIndex, init.libraryCardList, init.deckCardList);
                        }
                    }
                });

                for (int ti = 0; ti < sgame.teams.Length; ++ti) {
                    // The loop variable is copied so that each queued lambda captures its own team
                    // index rather than the shared ti, which would hold the final count by the
                    // time the callbacks run.
                    int teamIndex = ti;
                    // Lane iids are treated as consecutive from the first lane's iid. Each lane's
                    // iid is that start plus its index, so a start of 40 gives lane 2 the iid 42.
                    IID laneIidStart = sgame.teams[ti].lanes.GetLaneEntity(0).Iid;
                    int laneCount = sgame.teams[ti].lanes.Count;
                    presentation.Sequence(IID.Invalid, 0f, ()=> {
                        // Each step of the team and lane view setup is guarded by XDebug.Verify. A
                        // failed check skips the rest of that team's view setup instead of
                        // throwing.
                        bool hasTeamView = GameController.IsInstantiated && GameController.Instance.Teams != null && teamIndex < GameController.Instance.Teams.Count;
                        if (XDebug.Verify(hasTeamView)) {
                            Team view = GameController.Instance.Teams[teamIndex];
                            bool hasView = view != (Team)null;
                            if (XDebug.Verify(hasView)) {
                                view.Init(gameSetup, teamIndex, laneCount);
                                bool hasLanes = view.Lanes != (Lanes)null;
                                if (XDebug.Verify(hasLanes)) {
                                    // The loop runs over the view's own lane count. The
                                    // simulation's laneCount is passed into view.Init just above,
                                    // before the lanes are read.
                                    for (int laneIndex = 0; laneIndex < view.Lanes.Count; ++laneIndex) {
                                        IID laneIid = new IID(laneIidStart.value + (uint)laneIndex);
                                        Lane laneView = view.Lanes.Get(laneIndex);
                                        bool hasLaneView = laneView != (Lane)null;
                                        if (XDebug.Verify(hasLaneView)) {
                                            // The default owner is looked up on the controller's
                                            // SGame when the callback runs, not on the sgame
                                            // argument captured at queue time.
                                            int defaultOwner = GameController.Instance.SGame.GetDefaultPlayerIndexFromTeamAndLaneIndex(view.TeamIndex, laneIndex);
                                            bool isShared = view.IsSharedLane(laneIndex);
                                            laneView.Init(view.TeamIndex, defaultOwner, laneIndex, laneIid, isShared);
                                        }
                                    }
                                }
                            }
                        }
                    });
                }
            } else if (sgame.IsPopulateOnReload) {
                // Tell the CardTracker to initialize all of the library cards
                for (int i = 0; i < sgame.players.Count; ++i) {
                    // With no active presentation, the card tracker is still seeded when
                    // IsPopulateOnReload is set. Each player's tracked library list and setup deck
                    // are passed in under the loop index i.
                    SPlayer player = sgame.GetPlayer(i);
                    PlayerSetup setupData = player.SetupData;
                    List<SLibCard> cardList = player.library.GetCardTrackerList();
                    List<CardCount> deckCardList = setupData.deck;
                    GameController.Instance.CardTracker.InitLibrary(i, cardList, deckCardList);
                }
            }
        }

        /// <summary>
        /// Queues the start-of-game marquee on the game iid's marquee channel. Nothing is queued
        /// when the presentation is inactive.
        /// </summary>
        static void presentPlayers(SGame sgame, Presentation presentation, bool newGame) {
            if (presentation.IsActive) {
                // Setup of delays for displaying the marquee.
                float dealingTime = BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData.TimeBetweenDrawsInitial;
                float displayDelay = 3;
                // A new game shows the marquee for 1 second plus the time to deal the largest
                // starting hand, capped at 2. For example, a hand of 4 with 0.3 s between draws
                // gives 1 + 1.2 = 2.2, which is clamped to 2. A resumed game always uses 1 second.
                // The display starts after a 3 second delay.
                float displayTime = newGame ? XMath.Min(2f, 1 + getMaxStartingHandSize(sgame) * dealingTime) : 1f;
                presentation.Sequence(Globals.GameIid, PresentationChannel.Marquee, displayDelay, displayTime, () => {
                    GameController.Instance.DisplayStartGameMarquee(displayTime);
                });
            }
        }

        /// <summary>
        /// Rebuilds the session triggers from every player's daily missions and active
        /// achievements. The existing script's session triggers are cleared first, a script is
        /// created on demand when none exists, and session triggers are initialized once all
        /// players are done. SetupGame calls this for both new and resumed games.
        /// </summary>
        static void setupSessionScript(SGame sgame) {
            ScenarioScript sgameScript = sgame.ScenarioScript;
            if (sgameScript != null) {
                sgameScript.ClearSessionTriggers();
            }
            foreach (PlayerSetup ps in sgame.GameSetup.players) {
                if (ps.DailyMissionCollection != null) {
                    foreach (GUID dailyMissionGuid in ps.DailyMissionCollection) {
                        // A script is created for a daily mission only when XDebug.Verify finds
                        // the mission in the database and no script exists yet.
                        if (XDebug.Verify(DailyMissionDatabase.Instance.Get(dailyMissionGuid) != null) && sgameScript == null) {
                            sgameScript = new ScenarioScript();
                            sgame.SetScenarioScript(sgameScript);
                        }
                        SDailyMissionState.InitializeScript(sgameScript, sgame.GameSetup, ps, dailyMissionGuid);
                    }
                }
                if (ps.ActiveAchievements != null) {
                    foreach (GUID achievementGuid in ps.ActiveAchievements) {
                        // Achievements create the scenario script whenever none exists, with no
                        // database check.
                        if (sgameScript == null) {
                            sgameScript = new ScenarioScript();
                            sgame.SetScenarioScript(sgameScript);
                        }
                        AchievementSpec.InitializeScript(sgameScript, sgame.GameSetup, ps, achievementGuid);
                    }
                }
            }
            // InitializeSessionTriggers runs once, after every player's missions and achievements
            // have been registered.
            if (sgameScript != null) {
                sgameScript.InitializeSessionTriggers();
            }
        }

        /// <summary>
        /// Prepares the simulation and queues the intro presentation. When resume is true, the
        /// scenario script, teams and players already in sgame are kept, and only the session
        /// script and view setup are redone.
        /// </summary>
        public static void SetupGame(SGame sgame, DBID localController, bool resume = false)
        {
            // Create Scenario and Players
            if (!resume) {
                if (sgame.GameSetup.Scenario != null) {
                    // The game's scenario script is set from Clone() of the setup's scenario, not
                    // from the setup's instance.
                    sgame.SetScenarioScript(sgame.GameSetup.Scenario.Clone());
                }
                for (int i = 0; i < sgame.teams.Length; ++i) {
                    sgame.teams[i] = new STeam(sgame, i);
                }
                // Players are added in setup order, so player index i always matches
                // GameSetup.players[i]. The isAi flag is copied from the setup.
                for (int i = 0; i < sgame.GameSetup.players.Count; ++i) {
                    PlayerSetup setupData = sgame.GameSetup.players[i];
                    SPlayer player = new SPlayer(sgame, i, setupData);
                    player.IsAi = setupData.isAi;
                    sgame.players.Add(player);
                }
                // Initiative is rolled only after every player exists, and before the scenario
                // script's Initialize runs.
                sgame.RollInitiative();

                if (sgame.ScenarioScript != null) {
                    sgame.ScenarioScript.Initialize();
                }
            }

            // Session triggers are rebuilt on both the new and the resumed path, after the
            // scenario script, if any, has been set.
            setupSessionScript(sgame);

            // The presentation is built and disposed in a using block, so everything
            // initPlayersAndTeams queues belongs to this intro presentation.
            using (Presentation presentation = Presentation.Build(sgame, "GameSimulator.IntroGame")) {
                initPlayersAndTeams(sgame, localController, presentation, resume);
            }
        }

        /// <summary>
        /// Starts play after SetupGame has run. The order is: marquee, Start on each player, a
        /// trigger pass, each player drawing its starting hand, merging the presentation's
        /// children, the BeginGame script event, and then the first turn with its own trigger pass.
        /// </summary>
        public static void BeginGame(SGame sgame) {
            using (Presentation presentation = Presentation.Build(sgame, "GameSimulator.BeginGame")) {

                presentPlayers(sgame, presentation, true);

                foreach (SPlayer splayer in sgame.players) {
                    splayer.Start(sgame, presentation);
                }

                // Triggers raised by the players' Start calls are processed before any card is
                // drawn.
                ProcessTriggerQueue(sgame, false);

                foreach (SPlayer splayer in sgame.players) {
                    // Each player draws StartingHandSize cards from its library. Null, IID.Invalid
                    // and 0.5f are passed as the remaining arguments.
                    splayer.DrawCardsFromLibrary(sgame, splayer.StartingHandSize, null, IID.Invalid, 0.5f);
                }

                presentation.MergeChildren();

                ScenarioScript.FireEvent(GameScriptContext.BeginGame(sgame, presentation));

                // The first turn begins with draw set to false. The trigger pass that follows runs
                // with true, unlike the earlier passes in this method.
                BeginTurn(sgame, false);
                ProcessTriggerQueue(sgame, true);
            }
        }

        /// <summary>
        /// Resumes a game from the current sgame state after the sgame has been unpacked from its wire format.
        /// </summary>
        public static bool ResumeGame(SGame sgame) {
            // A null game fails the check and returns false, with nothing reset or presented.
            if (!XDebug.Verify(sgame != null)) {
                return false;
            }

            // Resuming is allowed only in the Play phase, while a decision is pending, or once the
            // game is over. Any other phase is logged with its value and returns false.
            if (!XDebug.Verify(sgame.GamePhase == GamePhaseT.Play
                               || sgame.IsDecisionPending
                               || sgame.GamePhase == GamePhaseT.GameOver,
                               "Unexpected game state:{0}", sgame.GamePhase)) {
                return false;
            }

            // The effect invocation base is reset before anything is presented.
            GamePerformer.ResetEffectInvocationBase(sgame);

            // Only view work is done here, and the simulation state is not advanced. Without
            // presentation the method still returns true after the reset.
            if (sgame.IsPresentation) {
                using (Presentation presentation = new Presentation("GameSimulator.ResumeGame")) {
                    presentPlayers(sgame, presentation, false);

                    foreach (SPlayer player in sgame.players) {
                        player.Present(sgame, presentation);
                    }

                    foreach (STeam team in sgame.teams) {
                        team.Present(sgame, presentation);
                    }

                    // Time is brought up to the current point before PostPresent, so each player's
                    // post-present work is queued after every player and team has been presented.
                    presentation.UpdateTimeToCurrent(0f);
                    foreach (SPlayer player in sgame.players) {
                        player.PostPresent(sgame, presentation);
                    }

                    // For a finished game, the between-turns modal is cleared after 0.1 s, and 2 s
                    // later the end-game flow runs with the winner's index. FindIndex gives -1
                    // when no player is marked as the winner.
                    if (sgame.GamePhase == GamePhaseT.GameOver) {
                        presentation.UpdateTimeToCurrent(0f);
                        presentation.Sequence(Globals.GameIid, 0.1f, ()=> {
                            ModalStates.Instance.Clear(ModalState.BetweenTurns);
                        });

                        int winnerIndex = sgame.players.FindIndex((SPlayer p) => p.IsWinner);
                        presentation.Sequence(IID.Invalid, 2, ()=> {
                            if (!ModalStates.Instance.IsActive(ModalState.GameEnd)) {
                                // If no game results have arrived, DontExpectResults is set before
                                // OnEndGame. The end flow is skipped entirely when the GameEnd
                                // modal is already active.
                                if (!GameController.Instance.ReceivedGameResults) {
                                    // this will forcibly clear the PVP game end wait if the decision was already made before the game state was saved
                                    GameController.Instance.DontExpectResults = true;
                                }
                                GameController.Instance.OnEndGame(winnerIndex);
                            }
                        });
                    } else {
                        // For a game still in play, OnBeginTurn is called immediately rather than
                        // queued. The queued callback then clears the between-turns modal and runs
                        // the begin-turn presentation with true, where BeginTurn passes false.
                        GameController.Instance.OnBeginTurn();
                        presentation.UpdateTimeToCurrent(0f);
                        presentation.Sequence(Globals.GameIid, 0.1f, ()=> {
                            ModalStates.Instance.Clear(ModalState.BetweenTurns);
                            GameController.Instance.OnBeginTurnPresentation(true);
                        });
                        // The hard-end check comes last, after the begin-turn sequence has been
                        // queued.
                        checkAndPresentHardEnd(sgame, presentation); // Verify hard end after possibly switching to endgame.
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Maps each action type to the phases it may be taken in. Concede and Retry are accepted
        /// in every phase. Discard and EndTurn are accepted in any phase except None and GameOver.
        /// A type with no case is logged through XDebug.Verify(false, ...) and returns that call's
        /// result.
        /// </summary>
        public static bool IsValidActionTypeInGamePhase(GameAction.Type actionType, GamePhaseT gamePhase) {
            switch (actionType) {
                case GameAction.Type.Attack:
                case GameAction.Type.Move:
                case GameAction.Type.SwapMove:
                    return (gamePhase == GamePhaseT.Play
                            || gamePhase == GamePhaseT.GameOver);
                case GameAction.Type.Burn:
                    return (gamePhase == GamePhaseT.Play);
                case GameAction.Type.CastArtifact:
                case GameAction.Type.CastSpell:
                case GameAction.Type.Summon:
                case GameAction.Type.EnchantLane:
                    return (gamePhase == GamePhaseT.Play
                            || gamePhase == GamePhaseT.GameOver
                            );
                case GameAction.Type.ActivateAbility:
                    return (gamePhase == GamePhaseT.Play
                            || gamePhase == GamePhaseT.GameOver);
                case GameAction.Type.DiscardEffect:
                    return (gamePhase == GamePhaseT.DiscardEffect);
                case GameAction.Type.Discard:
                case GameAction.Type.EndTurn:
                    return (gamePhase != GamePhaseT.GameOver
                            && gamePhase != GamePhaseT.None);
                case GameAction.Type.DivinationChoice:
                    return (gamePhase == GamePhaseT.Divination
                            || gamePhase == GamePhaseT.DivinationAndDraw);
                case GameAction.Type.ShuffleHandCardsIntoLibrary:
                    return (gamePhase == GamePhaseT.DrawCardAndShuffle);
                case GameAction.Type.ActivateTriggeredAbility:
                    return (gamePhase == GamePhaseT.ActivateTargetedAbility);
                case GameAction.Type.Pillage:
                    return (gamePhase == GamePhaseT.Pillage);
                case GameAction.Type.Concede:
                case GameAction.Type.Retry:
                    return (true);
                case GameAction.Type.ForceDecision:
                    // ForceDecision is accepted in each phase that waits on a player's choice,
                    // including out-of-turn card play.
                    return (gamePhase == GamePhaseT.Divination
                            || gamePhase == GamePhaseT.DivinationAndDraw
                            || gamePhase == GamePhaseT.DrawCardAndShuffle
                            || gamePhase == GamePhaseT.ActivateTargetedAbility
                            || gamePhase == GamePhaseT.Pillage
                            || gamePhase == GamePhaseT.DiscardEffect
                            || gamePhase == GamePhaseT.PlayCardOutOfTurn);
                case GameAction.Type.NoActionOutOfTurn:
                case GameAction.Type.CastArtifactOutOfTurn:
                case GameAction.Type.CastSpellOutOfTurn:
                case GameAction.Type.SummonOutOfTurn:
                case GameAction.Type.EnchantLaneOutOfTurn:
                    return gamePhase == GamePhaseT.PlayCardOutOfTurn;
                default:
                    return XDebug.Verify(false, string.Format("Unhandled game action: {0}", actionType));
            }
        }

        /// <summary>
        /// Generate and apply a game action, including its simulation and its presentation.
        /// Anything that queues actions per actor per game instance -- such as AIs and grid
        /// players -- should pass in the sgame object of that instance to have the correct
        /// action queued.
        ///
        /// Null is returned if successful; other wise an error message will be returned.
        /// </summary>
        public static string ApplyAction(SGame sgame, int player, GameAction action, bool isLocalUIAction = false, ISEntity actor = null) {
            // Checks run in this order: actor type, then player index range, then game phase. Each
            // failure returns an error string before any game state is touched.
            if (action.actor.type == ActionTarget.Type.None) {
                return string.Format("ApplyAction - invalid actor");
            }

            // An untyped-source actor is accepted only for ActivateTriggeredAbility. Every other
            // action type with such an actor is rejected.
            if (action.actor.type == ActionTarget.Type.UntypedSource && action.type != GameAction.Type.ActivateTriggeredAbility) {
                return string.Format("ApplyAction - invalid actor");
            }

            if (player < 0 || player >= sgame.players.Count) {
                return string.Format("ApplyAction - invalid player");
            }
            SPlayer splayer = sgame.GetPlayer(player);

            if (!IsValidActionTypeInGamePhase(action.type, sgame.GamePhase)) {
                return string.Format("action {0} not allowed in game phase {1}.", action.type, sgame.GamePhase);
            }

            // The previous acting player is saved and restored after the handler, so calls nested
            // inside a handler leave the outer ActingPlayer as they found it.
            int prevActingPlayer = sgame.ActingPlayer;

            sgame.ActingPlayer = splayer.Index;

            // make sure this is assigned before we present.
            sgame.CurrentGameAction = action;
            // CurrentGameAction is set before any handler runs. The human-readable LastAction text
            // is built only for presentation games and is an empty string otherwise.
            sgame.LastAction = sgame.IsPresentation ? action.GetDesc(sgame) : "";

            string retval = null;
            using (Presentation presentation = Presentation.Build(sgame, "")) {
                switch (action.type) {
                case GameAction.Type.Burn:
                    retval = ApplyBurnAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.CastArtifact:
                    retval = ApplyCastArtifactAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.CastSpell:
                    retval = ApplyCastSpellAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.ActivateAbility:
                    retval = ApplyActivateAbilityAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.ActivateTriggeredAbility:
                    retval = ApplyActivateTriggeredAbilityAction(sgame, action, presentation, isLocalUIAction, actor);
                    break;
                case GameAction.Type.Summon:
                    retval = ApplySummonAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.EnchantLane:
                    retval = ApplyEnchantLaneAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.Attack:
                    retval = ApplyAttackAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.Move:
                    retval = ApplyMoveAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.SwapMove:
                    retval = ApplySwapMoveAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.DivinationChoice:
                    retval = DivinationEffect.ApplyDivinationChoiceAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.ShuffleHandCardsIntoLibrary:
                    retval = DrawCardAndShuffleEffect.ApplyShuffleHandCardsIntoLibraryAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.Discard:
                    retval = ApplyDiscard(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.DiscardEffect:
                    retval = DiscardEffect.ApplyDiscardEffectAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.Pillage:
                    retval = PillageEffect.ApplyPillageAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.EndTurn:
                    // EndTurn clears ActingPlayer before its handler runs, matching the clearing
                    // that EndTurn itself does before end-of-turn triggers are worked out.
                    sgame.ActingPlayer = -1;
                    retval = ApplyEndTurnAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.Concede:
                    retval = ApplyConcedeAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.Retry:
                    retval = ApplyRetryAction(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.ForceDecision:
                    retval = ApplyForceDecision(sgame, action, presentation, isLocalUIAction);
                    break;
                case GameAction.Type.NoActionOutOfTurn:
                case GameAction.Type.CastArtifactOutOfTurn:
                case GameAction.Type.CastSpellOutOfTurn:
                case GameAction.Type.SummonOutOfTurn:
                case GameAction.Type.EnchantLaneOutOfTurn:
                    retval = PlayCardOutOfTurnEffect.ApplyAction(sgame, action, presentation, isLocalUIAction);
                    break;
                default:
                    retval = "invalid game action type";
                    break;
                }
                // The trigger queue is processed only when the handler returned null. An error
                // from the queue then replaces the null result.
                if (retval == null) {
                    // process deferred results only on success
                    retval = ProcessTriggerQueue(sgame, true);
                }
                if (retval == null) {
                    // On full success, the game ends as soon as any player is no longer alive. On
                    // any error, the presentation queued for this action is cancelled instead.
                    if (!sgame.AreAllPlayersAlive()) {
                        EndGame(sgame, isLocalUIAction);
                    }
                } else {
                    presentation.Cancel();
                }
                // ActingPlayer is restored on every path through the switch, both on success and
                // on failure.
                sgame.ActingPlayer = prevActingPlayer;
            }

            return retval;
        }

        /// <summary>
        /// Generate the simulation result of applying an action to a deep clone of the sgame.
        /// Putative moves generated by wireformat users would pass their live sgame object to
        /// this method along with the generated action.  An exception to always cloning the sgame
        /// for validation is when a move is from a trusted source, such as an AI sim or the
        /// host validating a client. In these cases it is perfectly legit to call the regular
        /// ApplyAction().
        ///
        /// A null return is success, otherwise an error message is returned.
        /// validatedSGame is the deep clone of the cloned sgame and should be used instead of cloning
        /// the input sgame to create another simulation, such as an AI look-ahead.
        /// argument postchecksum has the simulated post-move checksum of validatedSGame.
        /// </summary>
        public static string ValidateAction(SGame sgame, int player, GameAction action, out SGame validatedSGame, out uint postchecksum) {
            // The action is applied to a validation clone, never to the caller's sgame. A failed
            // clone returns an error with a checksum of 0.
            validatedSGame = sgame.CloneForValidation();
            if (validatedSGame == null) {
                postchecksum = 0;
                return "ValidateAction(): Error cloning game prior to ApplyAction().";
            }

            // The clone is flagged as a validation run before the action is applied to it.
            validatedSGame.IsValidateAction = true;

            GamePerformer.ResetEffectInvocationBase(sgame);

            // The action is applied as a non-local-UI action. Its error is returned unchanged,
            // with a checksum of 0.
            string error = ApplyAction(validatedSGame, player, action, false);
            if (error != null) {
                postchecksum = 0;
                return error;
            }

            SGame simGameError1 = validatedSGame.Clone(true, false);
            if (simGameError1 == null) {
                postchecksum = 0;
                return "ValidateAction(): Error cloning game post ApplyAction().";
            }
            // The reported checksum is taken from validatedSGame after the action, with a seed of
            // 0 and no flags. The caller keeps that clone through the out parameter.
            postchecksum = validatedSGame.Checksum(0, ChecksumFlags.None);
            return null;
        }

        /// <summary>
        /// Copies every entry of the action's value store into the context's store, creating that
        /// store if needed. A key already present is overwritten. The context is passed by ref, so
        /// a store created here stays on the caller's context.
        /// </summary>
        static void CopyActionValueStoreToContext(GameAction action, ref SActivationContext context) {
            foreach (var kv in action.EnumerateValueStore()) {
                context.GetOrCreateValueStore()[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Do the simulation and presentation as appropriate for beginning a turn.
        /// </summary>
        public static string BeginTurn(SGame sgame, bool draw) {
            // Queues the begin-turn marquee, checks and sets the phase, begins the play phase for
            // players and then teams, runs triggers around Blight, queues the begin-turn view
            // update, and fires the BeginTurn script event. It returns null on success and an
            // error string for a bad phase.
            using (Presentation presentation = Presentation.Build(sgame, "BeginTurn")) {
                if (sgame.IsPresentation) {
                    const float BeginTurnDispBeginDelay = 0.25f, BeginTurnDispDuration = 2;

                    // The marquee starts 0.25 s after the current presentation time and runs for 2
                    // s. On turn 0 only the in-view player is switched and no marquee is shown.
                    presentation.UpdateTimeToCurrent(BeginTurnDispBeginDelay);
                    int currentPlayer = sgame.CurrentPlayerIdx;
                    presentation.Sequence(Globals.GameIid, PresentationChannel.Marquee, 0, BeginTurnDispDuration, () => {
                        GameController.Instance.CurrentInViewPlayer = GameController.GetPlayer(currentPlayer);
                        if (sgame.turn > 0) {
                            GameController.Instance.DisplayBeginTurnMarquee(BeginTurnDispDuration);
                        }
                    });
                }

                // A turn may begin from None (the first turn), Play or EndTurn. Any other phase
                // returns an error before the phase is changed.
                if (sgame.GamePhase != GamePhaseT.None
                    && sgame.GamePhase != GamePhaseT.Play
                    && sgame.GamePhase != GamePhaseT.EndTurn) {
                    return "Unexpected game phase";
                }

                sgame.GamePhase = GamePhaseT.Play;

                // No player is acting while the begin-turn steps run.
                sgame.ActingPlayer = -1;

                // Players whose turn it is begin their play phase before all other players. This
                // ordering is repeated for teams, and mirrored in EndTurn.
                for (int i = 0; i < sgame.players.Count; ++i) {
                    SPlayer player = sgame.players[i];
                    if (player.IsCurrentTurn) {
                        player.BeginPlayPhase(sgame, true, draw);
                    }
                }

                for (int i = 0; i < sgame.players.Count; ++i) {
                    SPlayer player = sgame.players[i];
                    if (!player.IsCurrentTurn) {
                        player.BeginPlayPhase(sgame, false, draw);
                    }
                }

                // The code indexes the other team as 1 - ci, so with two teams a current team of 0
                // gives 1 and a current team of 1 gives 0.
                int ci = sgame.CurrentTeam;
                sgame.teams[ci].BeginPlayPhase(sgame, true);
                sgame.teams[1-ci].BeginPlayPhase(sgame, false);

                // Triggers from the begin-play-phase steps are processed before Blight. Blight's
                // own triggers get a second pass before anything is presented.
                ProcessTriggerQueue(sgame, false);

                sgame.teams[ci].Blight(sgame);

                ProcessTriggerQueue(sgame, false);

                if (sgame.IsPresentation) {
                    GameController.Instance.OnBeginTurn();
                    // Time is advanced on every presentation item except the game's marquee and
                    // emote channels, so the begin-turn marquee queued above is not cut short.
                    presentation.UpdateTimeToCurrent((iid, ch) => iid != Globals.GameIid || (ch != PresentationChannel.Marquee && ch != PresentationChannel.Emote));
                    presentation.Sequence(Globals.GameIid, PresentationChannel.None, 0f, () => {
                        ModalStates.Instance.Clear(ModalState.BetweenTurns);
                        GameController.Instance.OnBeginTurnPresentation(false);
                    });
                }

                // The BeginTurn script event fires once for each player whose turn it is, after
                // the turn has been set up.
                for (int i = 0; i < sgame.players.Count; ++i) {
                    SPlayer player = sgame.players[i];
                    if (player.IsCurrentTurn) {
                        ScenarioScript.FireEvent(GameScriptContext.BeginTurn(sgame, player, presentation));
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Do the simulation and presentation as appropriate for ending a turn.
        /// </summary>
        public static string EndTurn(SGame sgame, Presentation presentation, bool isLocalUIAction) {
            // Ends the turn for players and then teams, processes triggers, and fires the EndTurn
            // script event. Only the Play and EndTurn phases are accepted. Unlike BeginTurn, this
            // method uses the caller's presentation rather than building its own.
            if (sgame.GamePhase != GamePhaseT.Play
                && sgame.GamePhase != GamePhaseT.EndTurn) {
                return "Unexpected game phase";
            }
            if (presentation.IsActive) {
                presentation.DebugDesc = "ApplyEndTurnAction";
                presentation.UpdateTimeToCurrent(0f);
                // An empty 0.1 s sequence on all channels acts as a short pause at the end of the
                // turn.
                presentation.Sequence(Globals.GameIid, PresentationChannel.All, 0f, 0.1f, () => {
                    // player.EndTurn() handles performing the end-of-turn specific modal state assertion.
                });
            }

            // The end-of-turn trigger calculation will use this
            // value, so it needs to be cleared before.
            sgame.ActingPlayer = -1;

            // Players whose turn it is end their play phase first, then every other player, then
            // the current team and then the other team.
            for (int i = 0; i < sgame.players.Count; ++i) {
                SPlayer player = sgame.players[i];
                if (player.IsCurrentTurn) {
                    player.EndPlayPhase(sgame, true);
                }
            }

            for (int i = 0; i < sgame.players.Count; ++i) {
                SPlayer player = sgame.players[i];
                if (!player.IsCurrentTurn) {
                    player.EndPlayPhase(sgame, false);
                }
            }

            int ci = sgame.CurrentTeam;
            sgame.teams[ci].EndPlayPhase(sgame, true);
            sgame.teams[1-ci].EndPlayPhase(sgame, false);

            // A single trigger pass covers everything that the player and team end-of-phase steps
            // raised.
            ProcessTriggerQueue(sgame, false);

            for (int i = 0; i < sgame.players.Count; ++i) {
                SPlayer player = sgame.players[i];
                if (player.IsCurrentTurn) {
                    ScenarioScript.FireEvent(GameScriptContext.EndTurn(sgame, player, presentation));
                }
            }

            return null;
        }

        /// <summary>
        /// Rejects the burn unless the acting player passes the turn check and may burn, and the
        /// card is found, is in hand, gives a gem type the player can add, is burnable and has its
        /// burn available. Only then does the burn happen, followed by withdrawing any ready end
        /// turn.
        /// </summary>
        static string ApplyBurnAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction) {
            SPlayer actingPlayer = GetActingPlayerAndCheckTurn(sgame, action);
            if (actingPlayer == null) {
                return "invalid Burn action: invalid acting player";
            }

            if (!actingPlayer.IsBurnActionAvailable) {
                return "invalid Burn action: current player may not burn";
            }

            // get source from actor
            SCard card = GetTargetCard(actingPlayer, action.actor);
            if (card == null) {
                return "invalid Burn action: invalid card";
            }

            // A negative hand index means the card is not in the player's hand. This case is also
            // logged with the game id.
            if (actingPlayer.GetIndexInHand(card) < 0) {
                XDebug.Log("Error: invalid Burn action: card [{0}] is not in hand. GameId={1}", card.Name, sgame.GameId);
                return "invalid Burn action: card is not in hand";
            }

            if (!actingPlayer.CanAddManaGemOfType(card.CardData.burn))
            {
                return "invalid Burn action: cannot add mana gem of type";
            }
            
            if (!card.IsBurnable)
            {
                return "invalid Burn action: unburnable";
            }

            if (card.BurnState != BurnState.Available)
            {
                return "invalid Burn action: missing burn gem";
            }

            // Any burn that succeeds also withdraws a pending ready end turn.
            actingPlayer.Burn(sgame, card, presentation, isLocalUIAction);

            cancelSoftEndTurn(sgame, actingPlayer, presentation);

            return null;
        }

        /// <summary>
        /// Resets a player's end-turn stage from Ready back to None, and queues the view's
        /// CancelEndTurnReady when the presentation is active. Players in any other stage are left
        /// unchanged. The player index is captured for the queued callback, which is verified to
        /// find a view and a true result.
        /// </summary>
        static void cancelSoftEndTurn(SGame sgame, SPlayer splayer, Presentation presentation) {
            if (splayer.EndTurnStage == EndTurnStage.Ready) {
                splayer.EndTurnStage = EndTurnStage.None;

                // PRESENTATION READY FOR MOVE
                int playerIndex = splayer.Index;
                if (presentation.IsActive) {
                    presentation.Sequence(splayer.Iid, PresentationChannel.None, 0f, 0f, ()=> {
                        Player player = GameController.GetPlayer(playerIndex);
                        if (XDebug.Verify(player != (Player)null)) {
                            bool result = player.CancelEndTurnReady();
                            XDebug.Verify(result);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// An in-turn artifact cast. The acting player comes from the action and must pass the turn
        /// check before the shared cast logic runs.
        /// </summary>
        static string ApplyCastArtifactAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction) {
            SPlayer actingPlayer = GetActingPlayerAndCheckTurn(sgame, action);
            if (actingPlayer == null) {
                return "invalid CastArtifact action: invalid acting player";
            }
            return ApplyCastArtifactCommon(sgame, actingPlayer, action, presentation, isLocalUIAction);
        }

        /// <summary>
        /// An out-of-turn artifact cast. The caller supplies the player, with no turn check here,
        /// and only null is rejected before the same shared cast logic runs.
        /// </summary>
        public static string ApplyCastArtifactOutOfTurn(SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction) {
            if (splayer == null) {
                return "invalid CastArtifactOutOfTurn action: invalid acting player";
            }
            return ApplyCastArtifactCommon(sgame, splayer, action, presentation, isLocalUIAction);
        }
    }
}
