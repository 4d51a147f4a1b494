using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // Games against the AI through ClientController as ApplicationInitialize creates
    // it, on the shipped data, against the game server stand-in. The client simulates each match (Match below)
    // and the server checks every action and answers the result.
    public class SinglePlayerTest
    {
        // The server's deals are the same in every run with this seed (the matches' outcomes too).
        const string Seed = "5";

        // The story's first mission is started from the story, played to its end, and the client's
        // player data shows the mission complete, its follow-up in progress and the mission's gold.
        [Fact]
        public void StoryMissionIsPlayedToItsEndAndAdvancesTheStory()
        {
            using (var server = new TestServer("--seed", Seed))
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                PlayerData data = client.Client.PlayerData;
                Assert.True(data.Missions.IsInProgress(MissionDatabase.Story001Guid));
                int gold = data.Gold;

                Match.AddScene();
                Assert.True(client.Client.BeginStoryMission(MissionDatabase.Story001Guid, 0));
                Match match = Match.Enter(client);
                Assert.Equal(MatchType.Story, match.Game.MatchType);
                Assert.Equal(MissionDatabase.Story001Guid, match.Game.GameSetup.MissionGuid);
                Assert.True(client.Client.StoryGameInProgress);

                match.PlayToEnd();
                Assert.True(match.Game.GetPlayer(0).IsWinner);
                Assert.True(data.Missions.IsComplete(MissionDatabase.Story001Guid));
                MissionData mission = WorldDatabase.Instance.GetMission(MissionDatabase.Story001Guid);
                Assert.True(data.Missions.IsInProgress(mission.FollowedBy));
                int missionGold = mission.Rewards.Where(r => r.type == Rewards.Type.Gold).Sum(r => r.value.iValue);
                Assert.True(missionGold > 0);
                TestClient.Step(() => data.Gold == gold + missionGold, "the mission's gold");
            }
        }

        // Practice against the deck the player chose, the equipped deck on the player's side.
        [Fact]
        public void PracticeIsPlayedAgainstTheChosenDeck()
        {
            using (var server = new TestServer("--seed", Seed))
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                Deck chosen = client.Client.DeckList.Get(client.Client.PlayerData.DeckList.Equipped);

                Match.AddScene();
                client.Client.BeginSinglePlayerPractice(chosen.Dbid);
                Match match = Match.Enter(client);
                Assert.Equal(MatchType.Practice, match.Game.MatchType);
                PlayerSetup opponent = match.Game.GameSetup.players[1];
                Assert.True(opponent.isAi);
                Assert.Equal(chosen.Cards.Select(c => c.Key), opponent.deck.Select(c => c.cardguid));

                match.PlayToEnd();
                Assert.NotNull(match.Result.GetPlayerResult(client.Client.AccountId));
            }
        }

        // A brawl against a mob at the player's level; its rewards preview offers the first daily win's card
        // (with no error logged); its result is recorded in the play stats.
        [Fact]
        public void BrawlIsPlayedAgainstAMob()
        {
            using (var server = new TestServer("--seed", Seed))
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                PlayStats before = client.Client.PlayerData.PlayStats;
                // As BrawlPanel asks for the preview.
                BaseGameMode.GetRewardsPreview(StandaloneSettingsHandle.Instance.ServerSettings, MatchType.Brawl, client.Client.PlayerData, true, out _, out _, out _, out _, out int card);
                Assert.Equal(0, card);
                Assert.Empty(client.Errors);

                Match.AddScene();
                client.Client.BeginSinglePlayerBrawl();
                Match match = Match.Enter(client);
                Assert.Equal(MatchType.Brawl, match.Game.MatchType);
                Assert.True(match.Game.GameSetup.players[1].mobGuid.IsValid);

                match.PlayToEnd();
                Assert.Equal(MatchType.Brawl, match.Result.GetPlayerResult(client.Client.AccountId).MatchType);
                Assert.NotEqual(before, client.Client.PlayerData.PlayStats);
            }
        }

        // A puzzle starts from its saved state (the game the server sends), and solving it completes it.
        [Fact]
        public void PuzzleStartsFromItsSavedStateAndIsCompleted()
        {
            using (var server = new TestServer("--seed", Seed))
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                PuzzleData puzzle = WorldDatabase.PuzzleDatabase.Data[0];
                SGame saved = Puzzle.LoadGame(puzzle);

                Match.AddScene();
                client.Client.BeginPuzzleGame(puzzle.guid);
                Match match = Match.Enter(client);
                Assert.True(match.Resumed);
                Assert.Equal(MatchType.Puzzle, match.Game.MatchType);
                Assert.Equal(saved.Turn, match.Game.Turn);
                Assert.Equal(saved.players.Select(p => p.CurHealth), match.Game.players.Select(p => p.CurHealth));

                match.PlayToEnd();
                Assert.True(match.Game.GetPlayer(0).IsWinner);
                Assert.True(Puzzle.IsCompleted(client.Client.PlayerData.PuzzleProgress, puzzle.guid));
            }
        }

        // A brawl left in the middle is kept by the server and resumed where it was; reset drops it.
        [Fact]
        public void SuspendedGameIsResumedAndReset()
        {
            using (var server = new TestServer("--seed", Seed))
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                Match.AddScene();
                client.Client.BeginSinglePlayerBrawl();
                Match match = Match.Enter(client);
                for (int i = 0; i < 6; ++i)
                {
                    match.Act();
                }
                int turn = match.Game.Turn;
                int[] health = match.Game.players.Select(p => p.CurHealth).ToArray();
                int[] hands = match.Game.players.Select(p => p.hand.Count).ToArray();
                match.Leave(client);

                bool failed = false;
                client.Client.ContinueSavedGame(() => failed = true);
                Match resumed = Match.Enter(client);
                Assert.False(failed);
                Assert.True(resumed.Resumed);
                Assert.Equal(turn, resumed.Game.Turn);
                Assert.Equal(health, resumed.Game.players.Select(p => p.CurHealth));
                Assert.Equal(hands, resumed.Game.players.Select(p => p.hand.Count));
                Assert.Equal(6, resumed.History.GameActionCount);

                // The server goes on from the same game: the next moves are taken, with no resync.
                int counter = client.Client.GameSyncCounter;
                resumed.Act();
                resumed.Act();
                for (int i = 0; i < 10; ++i)
                {
                    EngineHost.Step();
                }
                Assert.Equal(counter, client.Client.GameSyncCounter);
                resumed.Leave(client);

                bool reset = false;
                client.Client.ResetInProgressGames(client.Client, () => reset = true);
                TestClient.Step(() => reset, "the reset");
                Assert.False(client.Client.BrawlGameInProgress);
                client.Client.ContinueSavedGame(() => failed = true);
                TestClient.Step(() => failed, "the resume to fail");
            }
        }

        // An action whose checksum the server's copy does not give is refused, and the client
        // reloads the server's game (one reload for the sync counter), then plays on to the result.
        [Fact]
        public void TamperedActionIsAnsweredWithAResync()
        {
            using (var server = new TestServer("--seed", Seed))
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                Match.AddScene();
                client.Client.BeginSinglePlayerPractice(client.Client.PlayerData.DeckList.Equipped);
                Match match = Match.Enter(client);
                match.Act();
                int counter = client.Client.GameSyncCounter;

                int turn = match.Game.Turn;
                match.Act(tamper: true);
                Match resynced = Match.Enter(client, reload: true);
                Assert.Equal(counter + 1, client.Client.GameSyncCounter);
                Assert.True(resynced.Resumed);
                Assert.Equal(turn, resynced.Game.Turn);
                Assert.Equal(1, resynced.History.GameActionCount);

                resynced.PlayToEnd();
                Assert.NotNull(resynced.Result);
            }
        }

        // A gauntlet entered with gold is drafted pick by pick, the drafted deck sent, a bout played
        // against the server's opponent, and the reward collected ends the run.
        [Fact]
        public void GauntletIsDraftedPlayedAndItsRewardCollected()
        {
            using (var server = new TestServer("--seed", Seed))
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController controller = client.Client;
                int gold = controller.PlayerData.Gold;
                bool? started = null;
                controller.StartGauntlet(true, ok => started = ok);
                TestClient.Step(() => started != null, "the gauntlet to start");
                Assert.True(started);
                GauntletState gauntlet = controller.GauntletState;
                Assert.Equal(GauntletState.EState.Drafting, gauntlet.State);
                TestClient.Step(() => controller.PlayerData.Gold == gold - controller.GameSettings.GauntletEntryFeeGold, "the entry fee");

                // The draft screen's picks (Draft.SendPick, Draft.handleDraftResponse).
                SDraft draft = gauntlet.DraftState;
                int picks = 0;
                while (!draft.Done)
                {
                    int index = Enumerable.Range(0, draft.CurrentOptions.Count).First(i => (draft.CurrentPicks & (1u << i)) == 0);
                    DraftResponse response = null;
                    ulong token = controller.RegisterMessageHandler(controller, (message, context) => response = ((DraftResponse_FeCl)message).Response);
                    controller.Send(new DraftPick_ClFe(token, draft.Round, draft.CurrentOptions[index], index));
                    TestClient.Step(() => response != null, "the pick's response");
                    Assert.Null(response.Error);
                    draft.Round = response.Round;
                    draft.CurrentOptions = new List<GUID>(response.CurrentOptions);
                    draft.CurrentPicks = response.CurrentPicks;
                    draft.HandlePickResponse(response);
                    Assert.Equal(response.DraftDone, draft.Done);
                    ++picks;
                }
                Assert.Equal(picks, (int)gauntlet.Collection.Count);

                // As GauntletPanel.draftDone and the editor's done.
                gauntlet.Deck = draft.ConstructDeck();
                gauntlet.Deck.Cardback = controller.FavoriteCardback;
                bool? sent = null;
                GauntletPanel.SendDeck(ok => sent = ok);
                TestClient.Step(() => sent != null, "the deck to be taken");
                Assert.True(sent);
                Assert.Equal(GauntletState.EState.OnDeck, gauntlet.State);

                Match.AddScene();
                bool? bout = null;
                controller.BeginGauntletBout(ok => bout = ok);
                TestClient.Step(() => bout != null, "the bout");
                Assert.True(bout);
                Assert.True(gauntlet.InCombat);
                controller.LoadCombatScene("Gauntlet", null, null, null);
                Match match = Match.Enter(client);
                Assert.Equal(MatchType.Gauntlet, match.Game.MatchType);
                Assert.Equal(gauntlet.CurrentOpponentArt, match.Game.GameSetup.players[1].portrait);
                match.PlayToEnd();
                Assert.Equal(GauntletState.EState.OnDeck, gauntlet.State);
                match.Leave(client);

                // As GauntletPanel.CollectReward.
                GauntletActionRewards_FeCl rewards = null;
                ulong collect = controller.RegisterMessageHandler(controller, (message, context) => rewards = (GauntletActionRewards_FeCl)message);
                controller.Send(new GauntletAction_ClFe(collect, GauntletState.EAction.CollectReward, 0));
                TestClient.Step(() => rewards != null, "the reward");
                bool? state = null;
                controller.RetrieveGauntletState(() => state = true);
                TestClient.Step(() => state != null && !controller.GauntletState.InProgress, "the run to end");
            }
        }

        // The older tutorial menu's play button loads the next lesson's setup (Tutorial01) for the combat
        // scene; the client is not logged in (a lesson needs no server) and a game starts from the setup.
        [Fact]
        public void TutorialLessonSetupIsLoaded()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                PlayerPrefs.SetInt("TutorialLevel", 0);
                GameObject menuObject = new GameObject("TutorialMenu");
                menuObject.SetActive(false);
                TutorialMenuController menu = menuObject.AddComponent<TutorialMenuController>();
                menu.LessonCarousels = new List<GameObject>();
                menu.CompletionMarks = new List<GameObject>();

                Match.AddScene();
                menu.OnPlayClicked();
                GameSetup lesson = GameSetup.LoadFromResource(TutorialMenuController.GetTutorialBaseName(1));
                Match match = Match.Enter(client);
                Assert.Equal(lesson.checksum, CombatSceneParameters.Instance.GameSetup.checksum);
                Assert.Equal(lesson.players.Count, match.Game.players.Count);
                Assert.True(match.Game.IsGameOn);
            }
        }
    }

    // Plays the match the client was given as GameController and GamePerformer play it, without the combat
    // scene's presentation (the scene is the engine's): the scene holds a GameController (disabled, its Start
    // builds the board) with its GamePerformer; the game is set up and begun with GameSimulator, or resumed
    // from the game the client was given; each seat's move is chosen by the game's AI classes as AI.cs builds
    // them, validated and applied as GamePerformer.Perform does, and sent with its checksums by ClientController.
    sealed class Match
    {
        public readonly GameController Controller;
        public readonly bool Resumed;
        public GameResult Result;
        readonly SAILongTermMemory[] memory = { new SAILongTermMemory(), new SAILongTermMemory() };
        ulong seed = 1;

        public SGame Game
        {
            get { return Controller.synchedSgame; }
        }

        public GameHistory History
        {
            get { return Controller.History; }
        }

        public static void AddScene()
        {
            EngineHost.AddScene("combat", () =>
            {
                GameController controller = new GameObject("GameController").AddComponent<GameController>();
                controller.enabled = false;
                controller.gamePerformer = new GamePerformer();
            });
        }

        // Waits for the combat scene (a reload after a resync waits for the new one) and sets the game up.
        public static Match Enter(TestClient client, bool reload = false)
        {
            GameController old = GameController.Instance;
            TestClient.Step(() => GameController.IsInstantiated && (!reload || GameController.Instance != old) && !client.Client.IsSceneChanging, "the combat scene");
            return new Match(GameController.Instance);
        }

        Match(GameController controller)
        {
            Controller = controller;
            CombatSceneParameters parameters = CombatSceneParameters.Instance;
            GameSetup setup = parameters.GameSetup;
            DBID local = setup.players[parameters.PlayerIndex].id;
            SGame game;
            if (parameters.SGame == null)
            {
                game = new SGame(setup, true);
                GameSimulator.SetupGame(game, local, false);
                controller.History = new GameHistory();
                controller.History.Init(0);
                ClientController.Instance.EnterGame(setup);
                GameSimulator.BeginGame(game);
            }
            else
            {
                Resumed = true;
                game = parameters.SGame;
                game.IsSimulation = true;
                parameters.SGame = null;
                GameSimulator.SetupGame(game, local, true);
                controller.History = parameters.History ?? new GameHistory();
                controller.History.Init(parameters.ResumeTurnTimeOffset);
                parameters.History = null;
                GameSimulator.ResumeGame(game);
                ClientController.Instance.EnterGame(setup);
                ClientController.Instance.FlushPregameActionQueue();
            }
            controller.synchedSgame = controller.previewSgame = game;
            ClientController.Instance.MessageHandler.Register(EMessage.GameResult, onResult);
        }

        // One move of the seat that can act, chosen by its AI; tamper sends it with a wrong post checksum.
        public void Act(bool tamper = false)
        {
            SGame game = Game;
            int seat = Enumerable.Range(0, game.players.Count).First(i => game.CanPerformAnyAction(i));
            GameAction action = think(game, seat);

            Assert.Null(GameSimulator.ValidateAction(game, seat, action, out SGame _, out uint postChecksum));
            uint preChecksum = game.Checksum();
            SGame next = game.Clone();
            Assert.Null(GameSimulator.ApplyAction(next, seat, action, false, null));
            Assert.Equal(postChecksum, next.Checksum());

            PlayerSetup player = game.GameSetup.players[seat];
            ulong token = ClientController.Instance.SendGameAction(History.GameActionCount, seat, action, preChecksum, tamper ? postChecksum ^ 1 : postChecksum, 0);
            History.Add(token, player.id, action, preChecksum, postChecksum, game);
            for (int turn = game.Turn; turn < next.Turn; ++turn)
            {
                History.AddEndTurn(turn);
            }
            Controller.synchedSgame = Controller.previewSgame = next;
            memory[seat].OnPerformedAction(seat, action, next);
            EngineHost.Step();
        }

        // As AI.buildAi, with a fixed number of moves considered instead of a time.
        GameAction think(SGame game, int seat)
        {
            AIData aiData = game.GameSetup.players[seat].AIData ?? AIData.Default;
            SGame gs = game.Clone(true, true, seat);
            gs.IsPreview = false;
            gs.IsNonOmniscient = true;
            SAIBase sai;
            switch (aiData.aiType)
            {
                case AIType.MonteCarloExperimental:
                    sai = new SAI3(aiData, gs, seat, ++seed, memory[seat]);
                    break;
                case AIType.Tutorial01:
                    sai = new AITutorial01(aiData, gs, seat, ++seed);
                    break;
                default:
                    sai = new SAI2(aiData, gs, seat, ++seed, memory[seat]);
                    break;
            }
            sai.Think(0, Math.Min(aiData.AIThinkMin, 50), new BrisaTec.Ccg.CancellationTokenSource().Token);
            Assert.Null(sai.ThinkError);
            Assert.True(sai.HasBestAction);
            return sai.BestAction;
        }

        // Plays until the server's result has arrived.
        public void PlayToEnd()
        {
            for (int actions = 0; !Game.IsGameOver; ++actions)
            {
                Assert.True(actions < 500, "no end after 500 actions");
                Act();
            }
            TestClient.Step(() => Controller.ReceivedGameResults, "the game's result");
            ClientController.Instance.MessageHandler.Unregister(EMessage.GameResult, onResult);
        }

        void onResult(NetMessage message)
        {
            Result = ((GameResultMessage_FeCl)message).GameResult;
        }

        // Leaves the game as the escape menu's Suspend and the end screen do (GameController.ExitGameAfterFade).
        public void Leave(TestClient client)
        {
            ClientController.Instance.EndCombat();
            Controller.ExitGame();
            TestClient.Step(() => !GameController.IsInstantiated && !client.Client.IsSceneChanging, "the menu");
        }
    }
}
