// Game server stand-in (not the real server): games against the AI. It starts story, practice, brawl, trials and
// puzzle games and gauntlet bouts from the game's shared code (MissionController, Practice, Brawl, Trials, Puzzle,
// GauntletState, SDraft), keeps its own copy of each game and applies every action the client sends with
// GameSimulator, checking the client's checksums; at game over it computes the rewards with the game's reward code
// (BaseGameMode, SRewardsController) and applies them to the account. A game left unfinished stays in PlayerData
// (SavedGameState, SavedPuzzleState, the gauntlet stage) until it is resumed, finished or reset.
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;

namespace GameServer
{
    public partial class Server
    {
        // Deals and draws the games' random choices; "--seed N" makes them the same in every run (for tests).
        Rng gameRng;

        partial void RegisterGames()
        {
            uint seed;
            gameRng = new Rng(uint.TryParse(Option("seed"), out seed) ? seed : Rng.GetClockSeed());

            // The rules read their constants from the GameDatabase scene object; the server builds it as the
            // PostDownloadInitialLoad scene holds it (settings at their defaults, no prefabs).
            if (!GameDatabase.IsInstantiated)
            {
                GameDatabase database = new GameObject("GameDatabase").AddComponent<GameDatabase>();
                database.prefabs = new GameDatabase.Prefabs();
                database.uiData = new GameDatabase.UIData();
                database.gameData = new GameData();
                database.worldData = new WorldData();
            }

            On<StartSinglePlayerGameMessage_ClFe>(startSinglePlayerGame);
            On<EnterGameMessage>(enterGame);
            On<GameActionMessage>(gameAction);
            On<GameErrorMessage_ClFe>(gameError);
            On<ExitGameMessage_ClFe>(exitGame);
            On<ResumeGameMessage_ClFe>(resumeGame);
            On<ResetSaveStateMessage>(resetSaveState);
            On<GetGauntletState_ClFe>(getGauntletState);
            On<GauntletAction_ClFe>(gauntletAction);
            On<GauntletActionSendDeck_ClFe>(gauntletSendDeck);
            On<DraftPick_ClFe>(draftPick);
        }

        #region Starting a game

        void startSinglePlayerGame(Session s, StartSinglePlayerGameMessage_ClFe m)
        {
            Account account = s.Account;
            PlayerData data = account.Data;
            GameSetup setup = null;
            SGame game = null;
            string error = null;

            switch (m.MatchType)
            {
                case MatchType.Story:
                    setup = buildStory(account, m.MissionGuid, out error);
                    break;
                case MatchType.Practice:
                    {
                        Deck deck = data.DeckList?.Get(m.DeckId);
                        Deck practiceDeck = data.DeckList?.Get(m.DeckId2);
                        if (deck == null || practiceDeck == null)
                        {
                            error = "InvalidDeck";
                            break;
                        }
                        PlayerSetup opponent = new PlayerSetup { name = practiceDeck.Name };
                        opponent.ConfigureDeck(practiceDeck);
                        setup = Practice.BuildGameSetup(gameRng, GameSettings, playerSetup(account, deck), opponent, Localization.English);
                    }
                    break;
                case MatchType.Brawl:
                case MatchType.Trials:
                    {
                        Deck deck = data.DeckList?.Get(m.DeckId);
                        if (deck == null)
                        {
                            error = "InvalidDeck";
                            break;
                        }
                        setup = m.MatchType == MatchType.Brawl
                            ? Brawl.BuildGameSetup(gameRng, GameSettings, playerSetup(account, deck), data.PlayStats.BrawlLevelModifier, Localization.English)
                            : Trials.BuildGameSetup(gameRng, GameSettings, playerSetup(account, deck), Localization.English);
                    }
                    break;
                case MatchType.Puzzle:
                    {
                        PuzzleData puzzleData = WorldDatabase.GetPuzzleData(m.MissionGuid);
                        if (puzzleData == null || !Puzzle.IsUnlocked(data.PuzzleProgress, m.MissionGuid))
                        {
                            error = "InvalidPuzzle";
                            break;
                        }
                        game = Puzzle.BuildGame(gameRng, puzzleData, account.Id, Localization.English);
                        setup = game?.GameSetup;
                    }
                    break;
                default:
                    error = "InvalidMatchType";
                    break;
            }
            if (error == null && setup == null)
            {
                error = "InternalError";
            }
            if (error != null)
            {
                s.Error(m, error);
                return;
            }

            joinScript(account, setup);
            storeGame(account, game == null ? newGame(setup) : resumedGame(account, game), new GameHistory(), true);
            s.Send(new StartSinglePlayerGameMessage_FeCl(account.Id, game == null ? setup : null, game));
        }

        // As the stand-alone story start (ClientController.buildStandAloneStory): an invalid guid is the first combat
        // mission in progress; only a mission in progress or complete is played.
        GameSetup buildStory(Account account, GUID mission, out string error)
        {
            PlayerData data = account.Data;
            error = null;
            loadMissions(account);
            MissionState missions = data.Missions;
            MissionData missionData = null;
            if (missions != null)
            {
                missionData = mission == GUID.Invalid
                    ? (missions.HasCombatMission ? missions.GetFirstInProgress(true) : null)
                    : MTSingleton<WorldDatabase>.Instance.GetMission(mission);
            }
            if (missionData == null || !(missions.IsInProgress(missionData.Guid) || missions.IsComplete(missionData.Guid)))
            {
                error = "InvalidMission";
                return null;
            }
            return MissionController.BuildGameSetup(gameRng, GameSettings, account.Id, data.Level, data.Difficulty, missionData, Localization.English);
        }

        // The missions the account's player data enables, through the client's own load pass.
        static void loadMissions(Account account)
        {
            if (account.Data.Missions == null)
            {
                account.Data.Missions = new MissionState();
            }
            MissionController.OnLoad(account.Data, account.Id);
        }

        // The account's side of a game with one of its decks, as the game modes' BuildGameSetup takes it.
        static PlayerSetup playerSetup(Account account, Deck deck)
        {
            PlayerData data = account.Data;
            PlayerSetup player = new PlayerSetup { id = account.Id, name = data.Name, portrait = data.Portrait, Level = data.Level };
            player.ConfigureDeck(deck, data.Collection, data.PlayerModifiers);
            return player;
        }

        // The account plays its daily missions of this match type in the game's script, and the server's copy reports
        // their progress to the account.
        void joinScript(Account account, GameSetup setup)
        {
            PlayerSetup player = setup.GetPlayer(account.Id);
            if (player == null)
            {
                return;
            }
            player.DailyMissionCollection = new AccountProgress(this, account).Missions.GetActiveDailyAndBreadcrumbMissionGuids(setup.MatchType);
            player.ServerPlayer = new GamePlayer(this, account);
        }

        // The server's copy of a new game, made as GameRecord.Validate makes it. The seed is set here: the scene
        // draws a seed of its own for a setup without one.
        SGame newGame(GameSetup setup)
        {
            setup.rngSeed = gameRng.GenerateUint(1u, 1000000u);
            SGame game = new SGame(setup, true);
            GameSimulator.SetupGame(game, DBID.Invalid, false);
            GameSimulator.BeginGame(game);
            return game;
        }

        // The server's copy of a game it sends the client to go on from (a saved puzzle, a resumed or resynced game):
        // the game as the client reads it from the message, set up as GameController resumes it. (A game's value
        // stores come back from JSON with their numbers and ids in other types, which their checksums tell apart; the
        // server goes on from what the client has.)
        SGame resumedGame(Account account, SGame sent)
        {
            SGame game;
            Json.Parse(Json.Write(sent, Json.MessageToClientFlags), out game, out string _, Json.MessageReadFlags);
            game = game.CloneForValidation();
            PlayerSetup player = game.GameSetup.GetPlayer(account.Id);
            if (player != null)
            {
                player.ServerPlayer = new GamePlayer(this, account);
            }
            GameSimulator.SetupGame(game, DBID.Invalid, true);
            return game;
        }

        void enterGame(Session s, EnterGameMessage m)
        {
            if (findGame(s.Account, m.GameId) == null)
            {
                s.Error(m, "GameNotFound");
            }
        }

        #endregion

        #region Where a game is kept

        // The account's unfinished game with this id: the saved game, the saved puzzle or the gauntlet bout.
        static GameRecord findGame(Account account, DBID gameId)
        {
            PlayerData data = account.Data;
            if (data.SavedGameState != null && data.SavedGameState.GameId == gameId)
            {
                return new GameRecord(data.SavedGameState, data.SavedGameHistory);
            }
            if (data.SavedPuzzleState != null && data.SavedPuzzleState.GameId == gameId)
            {
                return new GameRecord(data.SavedPuzzleState, account.SavedPuzzleHistory);
            }
            GauntletState.GauntletStage stage = gauntletBout(data);
            if (stage != null && stage.GameState != null && stage.GameState.GameId == gameId)
            {
                return new GameRecord(stage.GameState, stage.GameHistory);
            }
            return null;
        }

        static GauntletState.GauntletStage gauntletBout(PlayerData data)
        {
            GauntletState gauntlet = data.GauntletState;
            return gauntlet != null && gauntlet.InCombat ? gauntlet.Stages[gauntlet.Stage] : null;
        }

        // Keeps the game where its kind is saved; a new game takes the place of the one saved there and sets the
        // in-progress flag the client sets (ClientController.handleStartSinglePlayerGameMessage).
        static void storeGame(Account account, SGame game, GameHistory history, bool start)
        {
            PlayerData data = account.Data;
            if (start && game.MatchType != MatchType.Gauntlet)
            {
                dropGames(account, game.MatchType);
            }
            switch (game.MatchType)
            {
                case MatchType.Puzzle:
                    data.SavedPuzzleState = game;
                    account.SavedPuzzleHistory = history;
                    break;
                case MatchType.Gauntlet:
                    GauntletState.GauntletStage stage = gauntletBout(data);
                    stage.GameState = game;
                    stage.GameHistory = history;
                    break;
                default:
                    data.SavedGameState = game;
                    data.SavedGameHistory = history;
                    break;
            }
            if (!start)
            {
                return;
            }
            switch (game.MatchType)
            {
                case MatchType.Story:
                    data.SetFlag(PlayerDataStatusFlags.StoryGameInProgress, true);
                    data.InProgressGuid = game.GameSetup.MissionGuid;
                    break;
                case MatchType.Practice:
                    data.SetFlag(PlayerDataStatusFlags.PracticeGameInProgress, true);
                    break;
                case MatchType.Brawl:
                    data.SetFlag(PlayerDataStatusFlags.BrawlGameInProgress, true);
                    break;
                case MatchType.Puzzle:
                    data.SetFlag(PlayerDataStatusFlags.PuzzleGameInProgress, true);
                    data.InProgressPuzzleGuid = game.GameSetup.MissionGuid;
                    break;
                case MatchType.Trials:
                    data.SetFlag(PlayerDataStatusFlags.TrialsInProgress, true);
                    break;
            }
        }

        // Drops the saved games of a match type (None: all), as the client's clearInProgressGames does.
        static void dropGames(Account account, MatchType matchType)
        {
            PlayerData data = account.Data;
            if (matchType != MatchType.Puzzle)
            {
                data.SetFlag(PlayerDataStatusFlags.StoryGameInProgress | PlayerDataStatusFlags.PracticeGameInProgress
                    | PlayerDataStatusFlags.BrawlGameInProgress | PlayerDataStatusFlags.TrialsInProgress, false);
                data.SavedGameState = null;
                data.SavedGameHistory = null;
                data.InProgressGuid = GUID.Invalid;
            }
            if (matchType == MatchType.None || matchType == MatchType.Puzzle)
            {
                data.SetFlag(PlayerDataStatusFlags.PuzzleGameInProgress, false);
                data.SavedPuzzleState = null;
                account.SavedPuzzleHistory = null;
                data.InProgressPuzzleGuid = GUID.Invalid;
            }
        }

        void exitGame(Session s, ExitGameMessage_ClFe m)
        {
            // An unfinished game stays saved for ResumeGame.
            s.Send(new ExitGameMessage_FeCl(m.Token, s.Account.Id));
        }

        void resumeGame(Session s, ResumeGameMessage_ClFe m)
        {
            PlayerData data = s.Account.Data;
            GameRecord record = m.MatchType == MatchType.Puzzle
                ? (data.SavedPuzzleState != null ? new GameRecord(data.SavedPuzzleState, s.Account.SavedPuzzleHistory) : null)
                : (data.SavedGameState != null && (m.MatchType == MatchType.None || m.MatchType == data.SavedGameState.MatchType)
                    ? new GameRecord(data.SavedGameState, data.SavedGameHistory) : null);
            if (record == null)
            {
                s.Error(m, "NoSavedGame");
                return;
            }
            sendResume(s, m.Token, record);
        }

        void sendResume(Session s, ulong token, GameRecord record)
        {
            s.Send(new ResumeGameMessage_FeCl(token, record.GameState.GameId, record, 0,
                new GameAuxInfo(record.GameState.Turn, TimeSpan.Zero, TimeSpan.Zero), new PlayerGameAuxInfo(TimeSpan.Zero, TimeSpan.Zero)));
            storeGame(s.Account, resumedGame(s.Account, record.GameState), record.History, false);
        }

        void resetSaveState(Session s, ResetSaveStateMessage m)
        {
            dropGames(s.Account, m.MatchType);
            s.Send(new ResetSaveStateMessage(m.Token, m.MatchType));
        }

        #endregion

        #region Playing

        // One action of the game, checked against the server's copy as GameRecord.Validate checks a recorded one.
        void gameAction(Session s, GameActionMessage m)
        {
            Account account = s.Account;
            GameRecord record = findGame(account, m.GameId);
            if (record == null)
            {
                s.Error(m, "GameNotFound");
                return;
            }
            SGame game = record.GameState;
            GameHistory history = record.History;

            uint preChecksum = game.Checksum(0);
            if (m.Index != history.GameActionCount || m.PreChecksum != preChecksum)
            {
                gameErrorReply(s, m, "Prechecksum mismatch", preChecksum, 0, record);
                return;
            }
            if (!game.GameSetup.players.IsValidIdx(m.Player) || game.GameSetup.players[m.Player].controller != account.Id)
            {
                gameErrorReply(s, m, "HandleGameError: not the player's seat", preChecksum, 0, record);
                return;
            }

            string error = GameSimulator.ValidateAction(game, m.Player, m.Action, out SGame _, out uint _);
            SGame next = null;
            if (error == null)
            {
                next = game.CloneForValidation();
                error = GameSimulator.ApplyAction(next, m.Player, m.Action, false);
            }
            if (error != null)
            {
                gameErrorReply(s, m, "HandleGameError: " + error, preChecksum, 0, record);
                return;
            }
            uint postChecksum = next.Checksum(0);
            if (m.PostChecksum != postChecksum)
            {
                gameErrorReply(s, m, "Postchecksum mismatch.", preChecksum, postChecksum, record);
                return;
            }

            // Recorded as GamePerformer.TransmitAndRecordAction records it.
            history.Add(m.Token, game.GameSetup.players[m.Player].id, m.Action, preChecksum, postChecksum, null, m.MovesConsidered);
            for (int turn = game.Turn; turn < next.Turn; ++turn)
            {
                history.AddEndTurn(turn);
            }
            storeGame(account, next, history, false);

            if (next.IsGameOver)
            {
                endGame(s, next);
            }
        }

        // The client's game and the server's disagree: the client reloads the server's game.
        void gameErrorReply(Session s, GameActionMessage m, string error, uint preChecksum, uint postChecksum, GameRecord record)
        {
            s.Send(new GameErrorMessage_FeCl(m.Token, m.GameId, error, m.Index, m.Player, m.Action, preChecksum, postChecksum, m.GameSyncCounter, record));
            storeGame(s.Account, resumedGame(s.Account, record.GameState), record.History, false);
        }

        // The client found its game out of step (GamePerformer.Perform): it gets the server's game.
        void gameError(Session s, GameErrorMessage_ClFe m)
        {
            GameRecord record = findGame(s.Account, m.GameId);
            if (record == null)
            {
                s.Error(m, "GameNotFound");
                return;
            }
            s.Send(new GameErrorMessage_FeCl(m.Token, m.GameId, "HandleGameError", m.Index, -1, GameAction.Invalid, m.PreChecksum, m.PostChecksum, m.GameSyncCounter, record));
            storeGame(s.Account, resumedGame(s.Account, record.GameState), record.History, false);
        }

        // Game over: the result, the rewards of the game's reward code applied to the account, and the game no longer
        // saved (as the stand-alone ClientController.OnGameEnd does it).
        void endGame(Session s, SGame game)
        {
            Account account = s.Account;
            PlayerData data = account.Data;
            GameSetup setup = game.GameSetup;
            GameResult result = new GameResult(game.GameId, game.MatchType, game.turn);
            for (int i = 0; i < game.players.Count; ++i)
            {
                PlayerSetup player = setup.players[i];
                result.Add(new GameResultPlayer(player.id, player.flags, player.MatchType, player.name, player.portrait, player.mobGuid,
                    player.deckId, player.RP, player.Level, game.players[i].IsWinner, game.players[i].IsLoser, false, null));
            }
            GameResultPlayer own = result.GetPlayerResult(account.Id);

            AccountProgress progress = new AccountProgress(this, account);
            Rewards rewards = BaseGameMode.GetRewards(gameRng, setup, SettingsHandle.ServerSettings, DateTime.UtcNow, result, progress.Player);
            progress.Rewards.Apply(rewards, ref progress.Updates, own.MatchType, "Game");
            own.Rewards = rewards;

            if (own.IsWinner)
            {
                data.PlayStats.RecordWin(own.MatchType);
            }
            else if (game.MatchType == MatchType.Brawl)
            {
                data.PlayStats.RecordBrawlLoss();
            }

            switch (game.MatchType)
            {
                case MatchType.Puzzle:
                    dropGames(account, MatchType.Puzzle);
                    break;
                case MatchType.Gauntlet:
                    // The bout's stage was settled by its reward; the game itself is not kept.
                    foreach (GauntletState.GauntletStage stage in data.GauntletState.Stages)
                    {
                        if (stage != null && stage.Id == game.GameId)
                        {
                            stage.GameState = null;
                            stage.GameHistory = null;
                        }
                    }
                    break;
                default:
                    dropGames(account, game.MatchType);
                    break;
            }

            progress.Finish(s);
            s.Send(new GameResultMessage_FeCl(result));
        }

        // The account's seat in the server's copy of a game: the game's script reports daily mission progress here.
        sealed class GamePlayer : IServerPlayer
        {
            readonly Server server;
            readonly Account account;

            public GamePlayer(Server server, Account account)
            {
                this.server = server;
                this.account = account;
            }

            public DBID AccountId => account.Id;

            public void DailyMissionProgressIncrement(GUID dailyMissionGuid, long incrementAmount)
            {
                AccountProgress progress = new AccountProgress(server, account);
                SDailyMission mission = progress.Missions.Get(dailyMissionGuid);
                if (mission != null)
                {
                    mission.IncrementProgress(ref progress.Updates, incrementAmount);
                    progress.Finish(null);
                }
            }

            // No achievement is put in the games' scripts (PlayerSetup.ActiveAchievements).
            public void AchievementProgressIncrement(GUID achievementGuid, long incrementAmount)
            {
            }
        }

        #endregion

        #region Gauntlet and draft

        void getGauntletState(Session s, GetGauntletState_ClFe m)
        {
            PlayerData data = s.Account.Data;
            if (data.GauntletState == null)
            {
                data.GauntletState = new GauntletState();
            }
            s.Send(new GetGauntletState_FeCl(m.Token, data.GauntletState));
        }

        void gauntletAction(Session s, GauntletAction_ClFe m)
        {
            Account account = s.Account;
            PlayerData data = account.Data;
            if (data.GauntletState == null)
            {
                data.GauntletState = new GauntletState();
            }
            GauntletState gauntlet = data.GauntletState;

            switch (m.Action)
            {
                case GauntletState.EAction.Start:
                    {
                        // Entry with gold (Value 0) is the only entry this stand-in knows.
                        int fee = GameSettings.GauntletEntryFeeGold;
                        if (m.Value != 0 || gauntlet.InProgress || data.Gold < fee)
                        {
                            s.Error(m, "GauntletStartFailed");
                            return;
                        }
                        if (!gauntlet.Begin(new Rng(gameRng.GenerateUint()), null))
                        {
                            s.Error(m, "InternalError");
                            return;
                        }
                        gauntlet.DraftState.GenerateOptions();
                        data.Gold -= fee;
                        data.SetFlag(PlayerDataStatusFlags.GauntletInProgress, true);
                        s.Send(new PropertyChange_FeCl<int>(Property.Gold, data.Gold));
                        s.Send(new GetGauntletState_FeCl(m.Token, gauntlet));
                    }
                    break;

                case GauntletState.EAction.Next:
                    {
                        if (gauntlet.State != GauntletState.EState.OnDeck || !gauntlet.IsDeckValid || m.Value != gauntlet.Stage)
                        {
                            s.Error(m, "GauntletNextFailed");
                            return;
                        }
                        GameSetup setup = GauntletBout.BuildGameSetup(gameRng, GameSettings, account, gauntlet, out string name, out GUID art);
                        if (setup == null)
                        {
                            s.Error(m, "InternalError");
                            return;
                        }
                        GauntletState.GauntletStage stage = new GauntletState.GauntletStage(gauntlet.Level, gauntlet.Stage, setup.id)
                        {
                            Name = name,
                            Art = art,
                            State = GauntletState.GauntletStage.EState.InProgress,
                        };
                        if (!gauntlet.HandleNextBout(stage))
                        {
                            s.Error(m, "InternalError");
                            return;
                        }
                        joinScript(account, setup);
                        storeGame(account, newGame(setup), new GameHistory(), true);
                        GauntletState.GauntletStage sent = new GauntletState.GauntletStage(stage.StageLevel, stage.StageIndex, stage.Id)
                        {
                            Name = stage.Name,
                            Art = stage.Art,
                            State = stage.State,
                        };
                        s.Send(new GauntletActionNextBout_FeCl(m.Token, sent, setup));
                    }
                    break;

                case GauntletState.EAction.Continue:
                    {
                        GauntletState.GauntletStage stage = gauntletBout(data);
                        if (stage == null || stage.GameState == null)
                        {
                            s.Error(m, "NoSavedGame");
                            return;
                        }
                        sendResume(s, m.Token, new GameRecord(stage.GameState, stage.GameHistory));
                    }
                    break;

                case GauntletState.EAction.CollectReward:
                    {
                        if (gauntlet.State != GauntletState.EState.Complete && gauntlet.State != GauntletState.EState.OnDeck)
                        {
                            s.Error(m, "GauntletNotComplete");
                            return;
                        }
                        AccountProgress progress = new AccountProgress(this, account);
                        Rewards rewards = gauntlet.GetFinalRewards(SettingsHandle.ServerSettings, progress.Player, gameRng);
                        progress.Rewards.Apply(rewards, ref progress.Updates, MatchType.Gauntlet, "Gauntlet");
                        // The run ends, as GauntletState.Reset ends it; the level reached stays.
                        data.GauntletState = new GauntletState { Level = gauntlet.Level };
                        data.SetFlag(PlayerDataStatusFlags.GauntletInProgress, false);
                        progress.Finish(s);
                        s.Send(new GauntletActionRewards_FeCl(m.Token, rewards ?? new Rewards()));
                    }
                    break;

                default:
                    s.Error(m, "InvalidAction");
                    break;
            }
        }

        void gauntletSendDeck(Session s, GauntletActionSendDeck_ClFe m)
        {
            GauntletState gauntlet = s.Account.Data.GauntletState;
            string error = null;
            if (gauntlet == null || !(gauntlet.State == GauntletState.EState.OnDeck
                || (gauntlet.State == GauntletState.EState.Drafting && gauntlet.DraftState != null && gauntlet.DraftState.Done)))
            {
                error = "NotDrafted";
            }
            else
            {
                error = gauntlet.SetDeck(m.Deck, m.PlayerModifiers, m.Name, m.Art, m.Cardback, new AccountProgress(this, s.Account).Player);
            }
            s.Send(new GauntletAction_FeCl(m.Token, GauntletState.EAction.Deck, error == null ? 1 : 0));
        }

        // A pick in the gauntlet's draft: the card is added, and once the round's picks are made the next round's
        // options are drawn.
        void draftPick(Session s, DraftPick_ClFe m)
        {
            GauntletState gauntlet = s.Account.Data.GauntletState;
            SDraft draft = gauntlet != null && gauntlet.State == GauntletState.EState.Drafting ? gauntlet.DraftState : null;
            if (draft == null)
            {
                s.Error(m, "NotDrafting");
                return;
            }

            DraftResponse response = new DraftResponse();
            if (draft.Done || m.Round != draft.Round || draft.CurrentOptions == null || !draft.CurrentOptions.IsValidIdx(m.Index)
                || draft.CurrentOptions[m.Index] != m.CardGuid || (draft.CurrentPicks & (1u << m.Index)) != 0)
            {
                response.Error = "InvalidPick";
            }
            else
            {
                response.PickedCard = m.CardGuid;
                draft.HandlePickResponse(response);
                draft.CurrentPicks |= 1u << m.Index;
                if (draft.PickedCount >= draft.ConcurrentPicks || draft.PickedCount >= draft.CurrentOptions.Count)
                {
                    draft.Round++;
                    response.PickRoundDone = true;
                    if (draft.Done)
                    {
                        draft.CurrentOptions = new List<GUID>();
                        draft.CurrentPicks = 0;
                    }
                    else
                    {
                        draft.GenerateOptions();
                    }
                }
            }
            response.TargetRounds = draft.TargetRounds;
            response.Round = draft.Round;
            response.CurrentOptions = draft.CurrentOptions ?? new List<GUID>();
            response.CurrentPicks = draft.CurrentPicks;
            response.ConcurrentPicks = response.CurrentOptions.Count > 0 ? draft.ConcurrentPicks : 0;
            response.Selections = draft.Collection;
            response.DraftDone = draft.Done;
            s.Send(new DraftResponse_FeCl(m.Token, response));
        }

        // A gauntlet bout: the account's gauntlet deck against an AI from the gauntlet mobs, its deck drafted from the
        // same draft parameters in the mob's colors.
        sealed class GauntletBout : BaseGameMode
        {
            public static GameSetup BuildGameSetup(Rng rng, GameSettings gameSettings, Account account, GauntletState gauntlet, out string name, out GUID art)
            {
                name = null;
                art = GUID.Invalid;
                GauntletMobDatabase mobs = MTSingleton<WorldDatabase>.Instance.GetGauntletMobs();
                if (!XDebug.Verify(mobs != null && mobs.Data != null && mobs.Data.Count > 0))
                {
                    return null;
                }
                GauntletMobData mob = mobs.Data[rng.GenerateInt(mobs.Data.Count)];

                PlayerData data = account.Data;
                PlayerSetup player = new PlayerSetup { id = account.Id, name = data.Name, portrait = data.Portrait, Level = data.Level, MatchType = MatchType.Gauntlet };
                player.ConfigureDeck(gauntlet.Deck);
                if (!initializePlayer(gameSettings, player))
                {
                    return null;
                }
                player.TurnTime = 0;

                Deck deck = draftDeck(rng, mob);
                if (!XDebug.Verify(deck != null))
                {
                    return null;
                }
                deck.Cardback = mob.Cardback;
                PlayerSetup opponent = new PlayerSetup
                {
                    id = DBID.Generate(DBID.Class.Player, 1),
                    controller = account.Id,
                    name = NameGenerator.Generate(rng, mob.NameStyle, mob.NameTraits, gauntlet.Level),
                    portrait = mob.Portrait,
                    isAi = true,
                    Level = data.Level,
                    handsize = Globals.HandSize,
                    HandCountMax = Globals.HandSizeMax,
                    TurnTime = 0,
                    health = gameSettings.DefaultPlayerHealth,
                    MatchType = MatchType.Gauntlet,
                };
                opponent.ConfigureDeck(deck);
                opponent.AIData = new AIData();
                opponent.AIData.aiType = AIType.Default;
                opponent.AIData.Initialize();

                name = opponent.name;
                art = mob.Portrait;
                GameSetup setup = new GameSetup(DBID.Generate(DBID.Class.Game), 0, MatchType.Gauntlet, GameMode.FreeForAll);
                setup.players.Add(player);
                setup.players.Add(opponent);
                return setup;
            }

            // The mob drafts as a player would, taking the offered cards of its colors first.
            static Deck draftDeck(Rng rng, GauntletMobData mob)
            {
                HashSet<ManaType> colors = new HashSet<ManaType>();
                for (int i = 0; i < mob.Mana.Length; ++i)
                {
                    if (mob.Mana[i])
                    {
                        colors.Add((ManaType)i);
                    }
                }
                SDraft draft = new SDraft(new Rng(rng.GenerateUint()), SDraftParameters.GetOrLoadFromResource("DraftParameters"),
                    new HashSet<GUID>(), new CardList(), colors, null, 0);
                while (!draft.Done)
                {
                    draft.GenerateOptions();
                    if (draft.CurrentOptions.Count == 0)
                    {
                        return null;
                    }
                    List<GUID> picks = draft.CurrentOptions.FindAll(guid => colors.Contains(MTSingleton<CardDatabase>.Instance.GetCardData(guid).burn));
                    picks.AddRange(draft.CurrentOptions.FindAll(guid => !picks.Contains(guid)));
                    int count = draft.ConcurrentPicks;
                    for (int i = 0; i < count && i < picks.Count; ++i)
                    {
                        draft.HandlePickResponse(new DraftResponse { PickedCard = picks[i] });
                    }
                    draft.Round++;
                }
                return draft.ConstructDeck();
            }
        }

        #endregion
    }
}
