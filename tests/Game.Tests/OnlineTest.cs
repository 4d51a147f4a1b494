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
    // Online play against the game server stand-in: matchmaking, online matches, ranked, arena,
    // spectating and replays, through ClientController as ApplicationInitialize creates it. The other
    // player is a plain connection of the test (Peer). The combat scene is not written: its part of a
    // match (the moves it sends, the game it keeps) is played by OnlineGame with the client's own send.
    public class OnlineTest
    {
        // The server's deals are the same in every run with this seed.
        const string Seed = "5";

        // Both players queue for a casual 1v1, are put on deck, ready up, and the match is
        // played to its end: each move is sent as the combat scene sends it, and every move reaches
        // the client as the server's echo, in order, its own with its token; the result comes to both.
        [Fact]
        public void CasualMatchIsQueuedReadiedAndPlayedThroughEchoes()
        {
            using (var server = new TestServer("--seed", Seed))
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController c = client.Client;
                c.SetPlayerPrefs_AllowAiMatch(MatchType.Versus, false);
                OnlineGame.AddScene();
                using (var peer = new Peer(c))
                {
                    c.JoinMatchmakingQueue(MatchType.Versus, 0, null, DBID.Invalid);
                    TestClient.Step(() => c.MatchSessionId.IsValid, "the queue entry");
                    Assert.Equal(c.PlayerData.DeckList.Equipped, c.MatchSelectedDeckId);

                    MatchOnDeck_FeCl onDeck = peer.Queue(MatchType.Versus);
                    TestClient.Step(() => c.IsMatchOnDeck, "the match on deck");
                    Assert.Equal(onDeck.GameId, c.MatchOnDeckGameId);
                    Assert.Equal(2, c.MatchPlayerCount);

                    c.MatchReady(true);
                    peer.Expect<MatchOnDeckUpdate_FeCl>(m => m.ReadyCount == 1 && m.PlayerTotal == 2);
                    peer.Ready(onDeck);
                    TestClient.Step(() => c.IsInGame && c.GameId == onDeck.GameId, "the match to start");
                    Assert.True(c.GetGameSetup().UseTrueClientServer);
                    Assert.False(c.InMatchQueue);

                    PlayStats stats = c.PlayerData.PlayStats;
                    OnlineGame game = OnlineGame.Enter(c, peer);
                    int first = game.Game.CurrentPlayerIdx;
                    game.EndTurn(first);
                    game.EndTurn(1 - first);
                    game.Concede(game.SeatOf(peer.Id));

                    Assert.Equal(Enumerable.Range(0, 5), game.Echoes.Select(e => e.Index));
                    int mine = game.SeatOf(c.AccountId);
                    Assert.All(game.Echoes, e => Assert.Equal(e.Player == mine ? game.Tokens[e.Index] : 0UL, e.Token));
                    Assert.True(game.Result().IsWinner(c.AccountId));
                    Assert.True(peer.Expect<GameResultMessage_FeCl>().GameResult.GetPlayerResult(peer.Id).IsLoser);
                    Assert.NotEqual(stats, c.PlayerData.PlayStats);
                    c.EndCombat();
                }
            }
        }

        // A move the server's game does not take (another's seat, out of order, from another state) is
        // answered with the game's record to resync from, and reaches no one; the game goes on.
        [Fact]
        public void RefusedMovesAreAnsweredWithTheRecordAndNotEchoed()
        {
            using (var server = new TestServer("--seed", Seed))
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController c = client.Client;
                using (var peer = new Peer(c))
                {
                    OnlineGame game = startCasual(c, peer);
                    int theirs = game.SeatOf(peer.Id), mine = game.SeatOf(c.AccountId);
                    SGame g = game.Game;
                    uint pre = g.Checksum();
                    var refused = new[]
                    {
                        new GameActionMessage(1, g.GameId, 0, mine, GameAction.BuildEndTurn(g.GetPlayer(mine), EndTurnStage.Ready), pre, 0, 0, 0),
                        new GameActionMessage(2, g.GameId, 3, theirs, GameAction.BuildEndTurn(g.GetPlayer(theirs), EndTurnStage.Ready), pre, 0, 0, 0),
                        new GameActionMessage(3, g.GameId, 0, theirs, GameAction.BuildEndTurn(g.GetPlayer(theirs), EndTurnStage.Ready), pre ^ 1, 0, 0, 0),
                    };
                    var errors = new List<string>();
                    foreach (GameActionMessage move in refused)
                    {
                        peer.Send(move);
                        GameErrorMessage_FeCl error = peer.Expect<GameErrorMessage_FeCl>(m => m.Token == move.Token);
                        errors.Add(error.Error);
                        Assert.Equal(pre, error.GameRecord.GameState.Checksum());
                        Assert.Equal(0, error.GameRecord.History.GameActionCount);
                    }
                    Assert.Equal(new[] { "NotYourSeat", "OutOfOrder", "ChecksumMismatch" }, errors);
                    game.EndTurn(g.CurrentPlayerIdx);
                    Assert.Equal(new[] { 0, 1 }, game.Echoes.Select(e => e.Index));
                    game.Concede(theirs);
                    game.Result();
                    c.EndCombat();
                }
            }
        }

        // The other seat is told when a player's socket drops and when the player is back.
        [Fact]
        public void DropAndReturnAreToldToTheOtherSeat()
        {
            using (var server = new TestServer("--seed", Seed))
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController c = client.Client;
                using (var peer = new Peer(c))
                {
                    OnlineGame game = startCasual(c, peer);
                    DBID dropped = DBID.Invalid, back = DBID.Invalid;
                    c.MessageHandler.Register(EMessage.Disconnect, message => dropped = ((DisconnectMessage_FeCl)message).Player.AccountId);
                    c.MessageHandler.Register(EMessage.ReconnectOther, message => back = ((ReconnectOtherMessage_FeCl)message).Player.AccountId);
                    server.Command("drop " + peer.Id);
                    TestClient.Step(() => dropped == peer.Id, "the drop notice");
                    peer.Reconnect();
                    TestClient.Step(() => back == peer.Id, "the return notice");
                    game.Concede(game.SeatOf(peer.Id));
                    Assert.True(game.Result().IsWinner(c.AccountId));
                    c.EndCombat();
                }
            }
        }

        // Both queue for a casual 1v1 (no AI), ready, and the client enters the match.
        static OnlineGame startCasual(ClientController c, Peer peer)
        {
            c.SetPlayerPrefs_AllowAiMatch(MatchType.Versus, false);
            OnlineGame.AddScene();
            c.JoinMatchmakingQueue(MatchType.Versus, 0, null, DBID.Invalid);
            TestClient.Step(() => c.MatchSessionId.IsValid, "the queue entry");
            MatchOnDeck_FeCl onDeck = peer.Queue(MatchType.Versus);
            TestClient.Step(() => c.IsMatchOnDeck, "the match on deck");
            c.MatchReady(true);
            peer.Ready(onDeck);
            return OnlineGame.Enter(c, peer);
        }

        // The client challenges a friend as ally for 2v2, the friend accepts, the challenge goes to
        // the queue; with no other team there the two are matched against AI seats (the client's own
        // AI runs them) and the four-player match starts with the two as a team.
        [Fact]
        public void TwoVersusTwoWithAnAllyAgainstAi()
        {
            using (var server = new TestServer("--seed", Seed))
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController c = client.Client;
                ClientSocialManager social = ClientSocialManager.Instance;
                OnlineGame.AddScene();
                using (var peer = new Peer(c))
                {
                    TestClient.Step(() => c.Social != null, "the social graph");
                    social.Follow(peer.Data.Name, peer.Id, peer.Data.Portrait, DateTime.UtcNow, MatchType.None, DBID.Invalid);
                    TestClient.Step(() => c.Social.IsFollowing(peer.Id), "the follow");
                    social.Challenge(SocialAction.Challenge2v2Ally, peer.Data.Name, peer.Id, peer.Data.Portrait);
                    TestClient.Step(() => social.IsChallenging(peer.Id), "the challenge");
                    Challenge challenge = c.Social.CurrentChallenge;
                    Assert.Equal(MatchType.TwoHG, challenge.MatchType);
                    Assert.True(challenge.Slots.Single().IsAlly);
                    SocialAction_FeCl challenged = peer.Expect<SocialAction_FeCl>(m => m.Action == SocialAction.Challenge2v2AllyBy);
                    peer.Send(new SocialAction_ClFe(5, c.AccountId, SocialAction.AcceptChallenge, challenged.GameId));
                    TestClient.Step(() => challenge.Slots.Single().Accepted, "the challenge accepted");

                    // As Casual2v2Panel.EnterQueue queues a current challenge.
                    c.Send(new QueueChallengeGame_ClFe(c.GetResponseToken(), challenge.MatchGroupId));
                    peer.Expect<QueueChallengeGame_FeCl>();
                    TestClient.Step(() => c.InMatchQueue && c.MatchSessionId.IsValid, "the queue entry");
                    Assert.Equal(MatchType.TwoHG, c.MatchQueueMatchType);
                    MatchOnDeck_FeCl onDeck = peer.Expect<MatchOnDeck_FeCl>();
                    TestClient.Step(() => c.IsMatchOnDeck, "the match on deck");
                    Assert.Equal(2, c.MatchPlayerCount);
                    Assert.Null(c.Social.CurrentChallenge);
                    c.MatchReady(true);
                    GameSetup setup = peer.Ready(onDeck);
                    TestClient.Step(() => c.IsInGame && c.GameId == onDeck.GameId, "the match to start");

                    Assert.True(setup.IsFourPlayer);
                    Assert.Equal(new[] { c.AccountId, peer.Id }, setup.players.Take(2).Select(p => p.id));
                    Assert.All(setup.players.Skip(2), p => Assert.True(p.isAi && p.controller == c.AccountId));
                    OnlineGame game = OnlineGame.Enter(c, peer);
                    Assert.Equal(game.Game.GetPlayer(0).TeamIndex, game.Game.GetPlayer(1).TeamIndex);
                    c.EndCombat();
                }
            }
        }

        // Both players join the season's league, queue for ranked and play; the winner's ranking
        // counts the win with the RP the server gave, and the league the client loads afterwards
        // (RankingCache: GetRankedInfo, GetRankedSeasonInfo) has both on its ladder and the match.
        [Fact]
        public void RankedResultMovesTheLeague()
        {
            using (var server = new TestServer("--seed", Seed))
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController c = client.Client;
                c.SetPlayerPrefs_AllowAiMatch(MatchType.Ranked, false);
                OnlineGame.AddScene();
                using (var peer = new Peer(c))
                {
                    JoinLeague_FeCl joined = null;
                    ulong token = c.GetResponseToken();
                    c.RegisterMessageHandler(null, token, (message, context) => joined = message as JoinLeague_FeCl);
                    c.Send(new JoinLeague_ClFe(token));
                    TestClient.Step(() => joined != null, "the league");
                    int season = WorldDatabase.Instance.GetSeasonData().Index;
                    Assert.Equal(season, joined.Season);
                    Assert.Equal(joined.League, c.Ranking.GetLeague(season));
                    peer.Send(new JoinLeague_ClFe(2));
                    Assert.Equal(joined.League, peer.Expect<JoinLeague_FeCl>().League);

                    c.JoinMatchmakingQueue(MatchType.Ranked, 0, null, DBID.Invalid);
                    TestClient.Step(() => c.MatchSessionId.IsValid, "the queue entry");
                    MatchOnDeck_FeCl onDeck = peer.Queue(MatchType.Ranked);
                    TestClient.Step(() => c.IsMatchOnDeck, "the match on deck");
                    c.MatchReady(true);
                    GameSetup setup = peer.Ready(onDeck);
                    Assert.Equal(MatchType.Versus, setup.MatchType);
                    Assert.All(setup.players, p => Assert.Equal(MatchType.Ranked, p.MatchType));
                    OnlineGame game = OnlineGame.Enter(c, peer);
                    game.Concede(game.SeatOf(peer.Id));
                    Assert.True(game.Result().IsWinner(c.AccountId));
                    TestClient.Step(() => c.Ranking.Data[0].RP > 0, "the RP");
                    Assert.Equal(1, c.Ranking.Data[0].W);

                    LeagueInfo league = null;
                    c.RankingCache.GetLeague(joined.League, l => league = l);
                    TestClient.Step(() => league != null, "the league's ladder");
                    Assert.Equal(new[] { c.AccountId, peer.Id }, league.Ladder.Select(e => e.Id));
                    Assert.Equal(new[] { 1, 0 }, league.Ladder.Select(e => e.W));
                    Assert.Equal(c.Ranking.Data[0].RP, league.Ladder[0].RP);
                    Assert.Equal(setup.id, league.Matches.Single().GameId);
                    Assert.False(league.Matches[0].IsLive);
                    SeasonInfo info = null;
                    c.RankingCache.GetSeason(season, s => info = s);
                    TestClient.Step(() => info != null, "the season");
                    Assert.Equal(2, info.GetLeague(joined.League, out RankTier tier).Count);
                    c.EndCombat();
                }
            }
        }

        // An arena run is started (free entry), drafted pick by pick as the draft screen picks,
        // its deck built and sent as the arena panel does, and its first bout queued; against the AI
        // seat the server gives, the bout is won and the run books the win; its reward ends the run.
        [Fact]
        public void ArenaIsDraftedAndItsFirstBoutWon()
        {
            using (var server = new TestServer("--seed", Seed))
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController c = client.Client;
                OnlineGame.AddScene();
                bool started = false;
                c.StartArena(0, ok => started = ok);
                TestClient.Step(() => started, "the arena draft");
                ArenaState arena = c.ArenaState;
                SDraft draft = arena.DraftState;
                while (!draft.Done)
                {
                    // As Draft.Pick sends a pick and Draft.handleDraftResponse takes the answer.
                    DraftResponse response = null;
                    ulong token = c.RegisterMessageHandler(null, (message, context) => response = ((DraftResponse_FeCl)message).Response);
                    c.Send(new DraftPick_ClFe(token, draft.Round, draft.CurrentOptions[0], 0));
                    TestClient.Step(() => response != null, "the draft's answer");
                    Assert.Null(response.Error);
                    draft.Round = response.Round;
                    draft.CurrentOptions = new List<GUID>(response.CurrentOptions);
                    draft.CurrentPicks = response.CurrentPicks;
                    draft.HandlePickResponse(response);
                }
                Assert.Equal(draft.TargetRounds, (int)arena.Collection.Count);

                // As ArenaPanel.edit builds the deck from the draft, and its SendDeck sends it.
                arena.Deck = draft.ConstructDeck();
                arena.Deck.Cardback = c.FavoriteCardback;
                bool? valid = null;
                ArenaPanel.SendDeck(ok => valid = ok);
                TestClient.Step(() => valid != null, "the deck's check");
                Assert.True(valid);
                Assert.True(arena.IsReady);

                Assert.True(c.BeginArenaBout(0));
                TestClient.Step(() => c.IsMatchOnDeck, "the bout on deck");
                Assert.Equal(MatchType.Arena, c.MatchQueueMatchType);
                c.MatchReady(true);
                TestClient.Step(() => c.IsInGame, "the bout");
                OnlineGame game = OnlineGame.Enter(c);
                int ai = 1 - game.SeatOf(c.AccountId);
                Assert.True(game.Game.GameSetup.players[ai].isAi);
                Assert.Equal(c.AccountId, game.Game.GameSetup.players[ai].controller);
                game.Concede(ai);
                Assert.True(game.Result().IsWinner(c.AccountId));
                TestClient.Step(() => arena.Wins == 1, "the bout's result");
                Assert.Equal(1, arena.Stage);
                Assert.Equal(ArenaState.ArenaStage.EState.Won, arena.Stages[0].State);
                c.EndCombat();

                // The run's reward collected as ArenaPanel.CollectReward asks for it; the run is over.
                ArenaActionRewards_FeCl collected = null;
                ulong collect = c.RegisterMessageHandler(null, (message, context) => collected = message as ArenaActionRewards_FeCl);
                c.Send(new ArenaAction_ClFe(collect, ArenaState.EAction.CollectReward, 0));
                TestClient.Step(() => collected != null, "the arena's reward");
                Assert.NotNull(collected.Rewards);
                bool retrieved = false;
                c.RetrieveArenaState(() => retrieved = true);
                TestClient.Step(() => retrieved, "the arena state");
                Assert.False(c.ArenaState.InProgress);
            }
        }

        // A bout result that grants a bonus draft (the stand-in grants none, so it is handed to the
        // client as its message loop hands on a push): the run keeps the bonus draft and moves on a stage.
        [Fact]
        public void ArenaBoutResultThatGrantsABonusDraftIsKept()
        {
            using (var server = new TestServer("--seed", Seed))
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController c = client.Client;
                bool started = false;
                c.StartArena(0, ok => started = ok);
                TestClient.Step(() => started, "the arena draft");
                var lost = new ArenaState.ArenaStage(0, DBID.Invalid) { State = ArenaState.ArenaStage.EState.Lost };
                TestClient.Receive(c, new ArenaActionBoutResult_FeCl(0, lost, ArenaState.EState.BonusDraft, 0, 2, 0));
                Assert.Equal(ArenaState.EState.BonusDraft, c.ArenaState.State);
                Assert.Equal(1, c.ArenaState.Stage);
            }
        }

        // The client follows a player and watches that player's match live: the record so
        // far, then each move as it is made (as the scene books them, GameRecorder.AddHistory), then the
        // broadcast's end. Afterwards the match is in the player's history, and its replay re-simulates
        // through GameRecorder to the match's final state.
        [Fact]
        public void LiveMatchIsWatchedThenReplayedFromHistory()
        {
            using (var server = new TestServer("--seed", Seed))
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController c = client.Client;
                OnlineGame.AddScene();
                using (var peer = new Peer(c))
                using (var other = new Peer(c))
                {
                    bool followed = false;
                    ClientSocialManager.Instance.SocialActionResponse += (action, gameId, relation, error) => followed |= action == SocialAction.Follow && error == null;
                    TestClient.Step(() => c.Social != null, "the social graph");
                    ClientSocialManager.Instance.Follow(peer.Data.Name, peer.Id, peer.Data.Portrait, DateTime.UtcNow, MatchType.None, DBID.Invalid);
                    TestClient.Step(() => followed, "the follow");

                    peer.Enqueue(MatchType.Versus);
                    MatchOnDeck_FeCl onDeck = other.Queue(MatchType.Versus);
                    peer.Send(new MatchOnDeck_ClFe(peer.Expect<MatchOnDeck_FeCl>().GameId, true));
                    GameSetup setup = other.Ready(onDeck);
                    peer.Expect<StartMultiplayerGame_FeCl>();
                    var game = new OnlineGame(setup, c, peer, other);
                    game.EndTurn(game.Game.CurrentPlayerIdx);

                    TestClient.Step(() => ClientSocialManager.Instance.CanWatch(peer.Id), "the followed player's game");
                    ClientSocialManager.Instance.WatchMatch(peer.Id);
                    TestClient.Step(() => c.ReplayType == ReplayType.Spectate && GameController.IsInstantiated && !c.IsSceneChanging, "the live game");
                    Assert.Equal(setup.id, c.GameId);
                    GameController watching = GameController.Instance;
                    watching.previewSgame = beginReplay();
                    Assert.Equal(game.Game.Checksum(), watching.previewSgame.Checksum());

                    bool ended = false;
                    c.MessageHandler.Register(EMessage.EndBroadcast, message => ended = true);
                    game.ClientSees = true;
                    game.EndTurn(game.Game.CurrentPlayerIdx);
                    game.Concede(game.SeatOf(other.Id));
                    Assert.Equal(new[] { 2, 3, 4 }, game.Echoes.Select(e => e.Index));
                    foreach (GameActionMessage_FeCl echo in game.Echoes)
                    {
                        GameRecorder.Instance.AddHistory(echo.Index, echo.Player, setup.players[echo.Player].id, echo.Action, echo.PreChecksum, echo.PostChecksum);
                    }
                    Assert.Equal(5, GameRecorder.Instance.History.GameActionCount);
                    TestClient.Step(() => ended, "the broadcast's end");

                    MatchHistory history = null;
                    c.MessageHandler.Register(EMessage.GetMatchHistory, message => history = ((GetMatchHistoryMessage_FeCl)message).MatchHistory);
                    c.Send(new GetMatchHistoryMessage_ClFe(peer.Id));
                    TestClient.Step(() => history != null, "the player's match history");
                    MatchEntry entry = history.Matches.Single(m => m.GameId == setup.id);
                    Assert.Equal(BaseMatchEntry.WinLoseMagic, entry.Result);

                    bool replaying = false;
                    ulong token = c.RegisterMessageHandler(null, (message, context) => replaying = c.HandleReplayMessage(message as Replay_FeCl, peer.Id));
                    c.Send(new Replay_ClFe(token, entry.GameId));
                    TestClient.Step(() => replaying && GameController.IsInstantiated && GameController.Instance != watching && !c.IsSceneChanging, "the replay");
                    Assert.Equal(ReplayType.Replay, c.ReplayType);
                    SGame replayed = beginReplay(CombatSceneParameters.Instance.History.GameActionCount);
                    Assert.True(replayed.IsGameOver);
                    Assert.Equal(game.Game.Checksum(), replayed.Checksum());
                    c.EndCombat();
                }
            }
        }

        // What the combat scene does with a replay or a live game: GameRecorder re-simulates the record
        // it was given up to the action (or to its end, watching a live game).
        static SGame beginReplay(int upTo = -1)
        {
            CombatSceneParameters scene = CombatSceneParameters.Instance;
            return GameRecorder.Instance.BeginReplay(scene.SGame, scene.History, scene.ReplayType, scene.ReplaySpeed, upTo, scene.ReplayToTurn, DBID.Invalid, scene.IgnoreChecksums);
        }
    }

    // A match as the combat scene plays it online. The scene holds the game controller, not started
    // (the board is not written); the game is made from the match's setup as the scene makes it; a
    // move of the client's seats is checked on it and sent as GamePerformer sends it (ClientController.
    // SendGameAction), a peer's move goes out as its frame. The game moves on once the server's echo
    // of the move has reached every player and, when it plays or watches, the client's message
    // handling (its MessageHandler table).
    sealed class OnlineGame
    {
        public readonly SGame Game;
        public readonly List<GameActionMessage_FeCl> Echoes = new List<GameActionMessage_FeCl>();
        public readonly Dictionary<int, ulong> Tokens = new Dictionary<int, ulong>();
        public bool ClientSees;
        int moves;
        readonly ClientController client;
        readonly Peer[] peers;
        GameResult result;

        public static void AddScene()
        {
            EngineHost.AddScene("combat", () =>
            {
                GameController controller = new GameObject("GameController").AddComponent<GameController>();
                controller.enabled = false;
                controller.gamePerformer = new GamePerformer();
            });
        }

        // Waits for the client's combat scene and enters the match there, as GameController.Start does.
        public static OnlineGame Enter(ClientController client, params Peer[] peers)
        {
            TestClient.Step(() => GameController.IsInstantiated && !client.IsSceneChanging, "the combat scene");
            GameSetup setup = client.GetGameSetup();
            var game = new OnlineGame(setup, client, peers) { ClientSees = true };
            client.EnterGame(setup);
            return game;
        }

        public OnlineGame(GameSetup setup, ClientController client, params Peer[] peers)
        {
            this.client = client;
            this.peers = peers;
            Game = new SGame(setup, true);
            GameSimulator.SetupGame(Game, client.AccountId);
            GameSimulator.BeginGame(Game);
            client.MessageHandler.Register(EMessage.GameAction, message => Echoes.Add((GameActionMessage_FeCl)message));
            client.MessageHandler.Register(EMessage.GameResult, message => result = ((GameResultMessage_FeCl)message).GameResult);
        }

        public int SeatOf(DBID player)
        {
            return Game.GameSetup.FindPlayerIndex(player);
        }

        public void EndTurn(int seat)
        {
            Act(seat, GameAction.BuildEndTurn(Game.GetPlayer(seat), EndTurnStage.Ready));
            Act(seat, GameAction.BuildEndTurn(Game.GetPlayer(seat), EndTurnStage.Hard));
        }

        public void Concede(int seat)
        {
            Act(seat, new GameAction { type = GameAction.Type.Concede, actor = ActionTarget.BuildPlayer(Game.GetPlayer(seat)) });
            Assert.True(Game.IsGameOver);
        }

        public void Act(int seat, GameAction action)
        {
            int index = moves;
            uint pre = Game.Checksum();
            Assert.Null(GameSimulator.ValidateAction(Game, seat, action, out SGame after, out uint post));
            DBID controller = Game.GetPlayer(seat).SetupData.controller;
            if (controller == client.AccountId)
            {
                Tokens[index] = client.SendGameAction(index, seat, action, pre, post, 0);
            }
            else
            {
                peers.Single(p => p.Id == controller).Send(new GameActionMessage(0, Game.GameId, index, seat, action, pre, post, 0, 0));
            }
            foreach (Peer peer in peers)
            {
                GameActionMessage_FeCl echo = peer.Expect<GameActionMessage_FeCl>();
                Assert.Equal(new[] { index, seat }, new[] { echo.Index, echo.Player });
                Assert.Equal(new[] { pre, post }, new[] { echo.PreChecksum, echo.PostChecksum });
            }
            if (ClientSees)
            {
                TestClient.Step(() => Echoes.Any(e => e.Index == index), "the client to get move " + index);
            }
            Assert.Null(GameSimulator.ApplyAction(Game, seat, action));
            moves++;
        }

        // The result, once the client has taken it in (its rewards applied, the game controller told).
        public GameResult Result()
        {
            TestClient.Step(() => result != null, "the result");
            Assert.True(GameController.Instance.ReceivedGameResults);
            return result;
        }
    }

    // The other player: a plain connection of the test to the server the client uses, speaking the
    // client's JSON frames. It logs in as a new guest and has its player data.
    sealed class Peer : IDisposable
    {
        public readonly DBID Id;
        public readonly PlayerData Data;
        readonly List<NetMessage> received = new List<NetMessage>();
        readonly string address;
        ClientServerConnection connection;
        ulong reconnectToken;

        public Peer(ClientController client)
        {
            address = client.ServerAddress;
            connect();
            Send(new CreateGuestAccountMessage_ClFe(1));
            var guest = Expect<CreateGuestAccountResponseMessage_FeCl>();
            Send(new LoginAsGuestMessage_ClFe(2, guest.AccountId, guest.Password, null));
            LoginResponseMessage login = Expect<LoginResponseMessage>();
            Id = login.Id;
            reconnectToken = login.ReconnectToken;
            Send(new GetPlayerDataMessage(3));
            Data = Expect<PlayerDataMessage>().Data;
        }

        void connect()
        {
            connection = new ClientServerConnection(Json.OptionFlags.DoNotMask | Json.OptionFlags.Transmit);
            Assert.Equal(ClientServerConnection.ConnectResult.Pending,
                connection.Connect(Network.GetServerUrl("wss://{0}/ws/", address), ClientController.ValidateServerCertificate));
            TestClient.Step(() => connection.IsConnected, "the peer's connection");
        }

        // After the server dropped the socket: back on a new one with the reconnect token, as the
        // client's reconnect does.
        public void Reconnect()
        {
            // A closed connection counts as closed once what it received before is read.
            TestClient.Step(() =>
            {
                receive();
                return connection.IsClosed;
            }, "the peer's socket to close");
            connection.Dispose();
            connect();
            Send(new LoginWithReconnectTokenMessage(Id, reconnectToken, DBID.Invalid, 0, 0, 0));
            reconnectToken = Expect<ReconnectResponseMessage>().ReconnectToken;
        }

        // Enters the queue for the match type with the equipped deck, a player's match only.
        public void Enqueue(MatchType type)
        {
            Send(new EnterMatchmakingQueue_ClFe(10, type, Data.DeckList.Equipped, MatchFlags.AllowPlayer));
            Expect<EnterMatchmakingQueue_FeCl>(m => m.Token == 10 && m.MatchType == type);
        }

        // Enters the queue and waits for the match on deck.
        public MatchOnDeck_FeCl Queue(MatchType type)
        {
            Enqueue(type);
            return Expect<MatchOnDeck_FeCl>();
        }

        // Readies for the match on deck and waits for its start: the match's setup.
        public GameSetup Ready(MatchOnDeck_FeCl onDeck)
        {
            Send(new MatchOnDeck_ClFe(onDeck.GameId, true));
            return Expect<StartMultiplayerGame_FeCl>().GameSetup;
        }

        public void Send(NetMessage message)
        {
            connection.SendUnreliable(message);
        }

        // Runs the client's frames until a message of the type (and the condition) has come; the
        // ones before it stay for later.
        public T Expect<T>(Func<T, bool> match = null) where T : NetMessage
        {
            T found = null;
            TestClient.Step(() =>
            {
                receive();
                found = received.OfType<T>().FirstOrDefault(m => match == null || match(m));
                return found != null;
            }, "the peer to get " + typeof(T).Name);
            received.Remove(found);
            return found;
        }

        // Takes what has come off the connection (acknowledging the reliable ones) into received.
        void receive()
        {
            ClientServerConnection.ReceivedMessage next;
            while ((next = connection.ReceiveMessage()).Message != null)
            {
                if (next.Seq != 0)
                {
                    connection.SendUnreliable(new SeqAckMessage(next.Seq));
                }
                received.Add(next.Message);
            }
        }

        public void Dispose()
        {
            connection.Close(false);
            connection.Dispose();
        }
    }
}
