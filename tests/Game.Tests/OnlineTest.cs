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
        // J17, J24: both players queue for a casual 1v1, are put on deck, ready up, and the match is
        // played to its end: each move is sent as the combat scene sends it, and every move reaches
        // the client as the server's echo, in order, its own with its token; the result comes to both.
        [Fact]
        public void CasualMatchIsQueuedReadiedAndPlayedThroughEchoes()
        {
            using (var server = new TestServer())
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

                    peer.Send(new EnterMatchmakingQueue_ClFe(1, MatchType.Versus, peer.Data.DeckList.Equipped, MatchFlags.AllowPlayer));
                    peer.Expect<EnterMatchmakingQueue_FeCl>(m => m.Token == 1);
                    MatchOnDeck_FeCl onDeck = peer.Expect<MatchOnDeck_FeCl>();
                    TestClient.Step(() => c.IsMatchOnDeck, "the match on deck");
                    Assert.Equal(onDeck.GameId, c.MatchOnDeckGameId);
                    Assert.Equal(2, c.MatchPlayerCount);

                    c.MatchReady(true);
                    peer.Expect<MatchOnDeckUpdate_FeCl>(m => m.ReadyCount == 1 && m.PlayerTotal == 2);
                    peer.Send(new MatchOnDeck_ClFe(onDeck.GameId, true));
                    GameSetup setup = peer.Expect<StartMultiplayerGame_FeCl>().GameSetup;
                    TestClient.Step(() => c.IsInGame && c.GameId == onDeck.GameId, "the match to start");
                    Assert.True(c.GetGameSetup().UseTrueClientServer);
                    Assert.False(c.InMatchQueue);

                    PlayStats stats = c.PlayerData.PlayStats;
                    var game = new OnlineGame(c, peer);
                    int first = game.Game.CurrentPlayerIdx;
                    game.EndTurn(first);
                    game.EndTurn(1 - first);
                    game.Concede(game.PeerSeat);

                    Assert.Equal(Enumerable.Range(0, 5), game.Echoes.Select(e => e.Index));
                    Assert.All(game.Echoes, e => Assert.Equal(e.Player == game.ClientSeat ? game.Tokens[e.Index] : 0UL, e.Token));
                    GameResult result = game.Result();
                    Assert.True(result.IsWinner(c.AccountId));
                    Assert.True(peer.Expect<GameResultMessage_FeCl>().GameResult.GetPlayerResult(peer.Id).IsLoser);
                    Assert.NotEqual(stats, c.PlayerData.PlayStats);
                }
            }
        }
    }

    // A match as the combat scene plays it online. The scene holds the game controller, not started
    // (the board is not written); the game is made from the setup the client got, as the scene makes
    // it, each of the client's moves checked on it and sent as GamePerformer sends it (ClientController.
    // SendGameAction), the peer's moves sent as frames. The game moves on only when the server's echo
    // of the move has reached the client's message handling (its MessageHandler table).
    sealed class OnlineGame
    {
        public readonly SGame Game;
        public readonly int ClientSeat, PeerSeat;
        public readonly List<GameActionMessage_FeCl> Echoes = new List<GameActionMessage_FeCl>();
        public readonly Dictionary<int, ulong> Tokens = new Dictionary<int, ulong>();
        readonly ClientController client;
        readonly Peer peer;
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

        public OnlineGame(ClientController client, Peer peer)
        {
            this.client = client;
            this.peer = peer;
            TestClient.Step(() => GameController.IsInstantiated && !client.IsSceneChanging, "the combat scene");
            GameSetup setup = client.GetGameSetup();
            Game = new SGame(setup, true);
            GameSimulator.SetupGame(Game, client.AccountId);
            client.EnterGame(setup);
            GameSimulator.BeginGame(Game);
            ClientSeat = setup.FindPlayerIndex(client.AccountId);
            PeerSeat = setup.FindPlayerIndex(peer.Id);
            client.MessageHandler.Register(EMessage.GameAction, message => Echoes.Add((GameActionMessage_FeCl)message));
            client.MessageHandler.Register(EMessage.GameResult, message => result = ((GameResultMessage_FeCl)message).GameResult);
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
            int index = Echoes.Count;
            uint pre = Game.Checksum();
            Assert.Null(GameSimulator.ValidateAction(Game, seat, action, out SGame after, out uint post));
            if (Game.GetPlayer(seat).SetupData.controller == client.AccountId)
            {
                Tokens[index] = client.SendGameAction(index, seat, action, pre, post, 0);
            }
            else
            {
                peer.Send(new GameActionMessage(0, Game.GameId, index, seat, action, pre, post, 0, 0));
            }
            TestClient.Step(() => Echoes.Count > index, "the echo of move " + index);
            GameActionMessage_FeCl echo = Echoes[index];
            Assert.Equal(new[] { index, seat }, new[] { echo.Index, echo.Player });
            Assert.Equal(pre, echo.PreChecksum);
            Assert.Equal(post, echo.PostChecksum);
            Assert.Equal(index, peer.Expect<GameActionMessage_FeCl>().Index);
            Assert.Null(GameSimulator.ApplyAction(Game, seat, action));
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
        readonly ClientServerConnection connection = new ClientServerConnection(Json.OptionFlags.DoNotMask | Json.OptionFlags.Transmit);
        readonly List<NetMessage> received = new List<NetMessage>();

        public Peer(ClientController client)
        {
            Assert.Equal(ClientServerConnection.ConnectResult.Pending,
                connection.Connect(Network.GetServerUrl("wss://{0}/ws/", client.ServerAddress), ClientController.ValidateServerCertificate));
            TestClient.Step(() => connection.IsConnected, "the peer's connection");
            Send(new CreateGuestAccountMessage_ClFe(1));
            var guest = Expect<CreateGuestAccountResponseMessage_FeCl>();
            Send(new LoginAsGuestMessage_ClFe(2, guest.AccountId, guest.Password, null));
            Id = Expect<LoginResponseMessage>().Id;
            Send(new GetPlayerDataMessage(3));
            Data = Expect<PlayerDataMessage>().Data;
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
                ClientServerConnection.ReceivedMessage next;
                while ((next = connection.ReceiveMessage()).Message != null)
                {
                    if (next.Seq != 0)
                    {
                        connection.SendUnreliable(new SeqAckMessage(next.Seq));
                    }
                    received.Add(next.Message);
                }
                found = received.OfType<T>().FirstOrDefault(m => match == null || match(m));
                return found != null;
            }, "the peer to get " + typeof(T).Name);
            received.Remove(found);
            return found;
        }

        public void Dispose()
        {
            connection.Close(false);
            connection.Dispose();
        }
    }
}
