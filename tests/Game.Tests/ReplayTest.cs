using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using Xunit;

using static Game.Tests.TestGame;

namespace Game.Tests
{
    public class ReplayTest
    {
        // Replay / resume: a match recorded as the game records it (action, pre- and post-checksum per
        // node), written to JSON and read back as a replay message's game record is, replays through
        // GameRecord.Validate to the same final state; the saved state itself reads back identical and
        // goes on the same way; a record whose checksum was altered is refused.
        [Fact]
        public void RecordedMatchReplaysToTheSameState()
        {
            TestCards.Load();
            var setup = new GameSetup { gameMode = GameMode.FreeForAll, rngSeed = 42 };
            setup.players.Add(Player(1));
            setup.players.Add(Player(2));
            var game = new SGame(setup, simulation: true);
            GameSimulator.SetupGame(game, DBID.Invalid);
            GameSimulator.BeginGame(game);
            var history = new GameHistory();

            SPlayer first = game.GetPlayer(game.CurrentPlayerIdx);
            SPlayer second = game.GetOppositePlayer(first.Index);
            Act(game, history, first, GameAction.BuildBurn(InHand(first, TestCards.Bolt)));
            Act(game, history, first, GameAction.BuildSummon(InHand(first, TestCards.Grunt), first.TeamIndex, 2));
            Act(game, history, first, GameAction.BuildEndTurn(first, EndTurnStage.Ready));
            Act(game, history, first, GameAction.BuildEndTurn(first, EndTurnStage.Hard));
            Act(game, history, second, GameAction.BuildBurn(InHand(second, TestCards.Grunt)));
            Act(game, history, second, GameAction.BuildEndTurn(second, EndTurnStage.Ready));
            Act(game, history, second, GameAction.BuildEndTurn(second, EndTurnStage.Hard));
            SCreature grunt = first.Team.GetCreatureFromLane(2);
            Act(game, history, first, GameAction.BuildAttack(grunt, ActionTarget.BuildPlayer(second, grunt.lane)));
            Assert.Equal(8, second.CurHealth);

            string json = Json.Write(new GameRecord(game, history));
            Assert.True(Json.Parse(json, out GameRecord record));

            SGame replayed = GameRecord.Validate(record.GameState.GameSetup, record.History, DBID.Invalid);
            Assert.NotNull(replayed);
            Assert.Equal(game.Checksum(), replayed.Checksum());

            // The saved state reads back the same and, on a simulation clone as the AI and the
            // validation use it, goes on as the original does.
            Assert.Equal(game.Checksum(), record.GameState.Checksum());
            SGame resumed = record.GameState.Clone(true);
            SPlayer resumedFirst = resumed.GetPlayer(first.Index);
            GameAction burn = GameAction.BuildBurn(InHand(resumedFirst, TestCards.Grunt));
            Assert.Null(GameSimulator.ApplyAction(resumed, first.Index, burn));
            Assert.Null(GameSimulator.ApplyAction(game, first.Index, burn));
            Assert.Equal(game.Checksum(), resumed.Checksum());

            record.History.GameAction(4).PostChecksum ^= 1;
            Assert.Null(GameRecord.Validate(record.GameState.GameSetup, record.History, DBID.Invalid));
        }

        static PlayerSetup Player(ulong id)
        {
            var player = new PlayerSetup { id = new DBID(id), name = "P" + id, isAi = true, handsize = 8, HandCountMax = 10, health = 10 };
            player.deck.Add(new CardCount(new GUID(TestCards.Grunt), 6));
            player.deck.Add(new CardCount(new GUID(TestCards.Bolt), 6));
            return player;
        }

        // As GamePerformer.Perform: validate on a clone, apply, check the checksums agree, record.
        static void Act(SGame game, GameHistory history, SPlayer player, GameAction action)
        {
            uint pre = game.Checksum();
            Assert.Null(GameSimulator.ValidateAction(game, player.Index, action, out _, out uint post));
            Assert.Null(GameSimulator.ApplyAction(game, player.Index, action));
            Assert.Equal(post, game.Checksum());
            history.Add(0, player.SetupData.id, action, pre, post, null);
        }
    }
}
